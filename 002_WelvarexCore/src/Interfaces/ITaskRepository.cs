using Welvarex.Core.Entities;

namespace Welvarex.Core.Interfaces;

public interface ITaskRepository
{
    /// <summary>
    /// Pass includeDone false to leave finished tasks out of the list.
    /// </summary>
    Task<IReadOnlyList<TaskItem>> ListAsync(bool includeDone, CancellationToken cancellationToken);
    Task SaveAsync(TaskItem task, CancellationToken cancellationToken);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken);
}
