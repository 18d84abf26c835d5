/*
 * Stores task items. includeDone defaults to false, and every CancellationToken is optional, so
 * callers can leave both out.
 */
using Welvarex.Core.Entities;

namespace Welvarex.Core.Interfaces;

public interface ITaskRepository
{
    Task<IReadOnlyList<TaskItem>> ListAsync(bool includeDone = false, CancellationToken cancellationToken = default);
    Task SaveAsync(TaskItem task, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
