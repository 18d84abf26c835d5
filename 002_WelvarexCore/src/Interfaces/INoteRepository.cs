/*
 * Stores notes: list them, save one note, and delete one by its Guid.
 */
using Welvarex.Core.Entities;

namespace Welvarex.Core.Interfaces;

public interface INoteRepository
{
    Task<IReadOnlyList<Note>> ListAsync(CancellationToken cancellationToken);
    Task SaveAsync(Note note, CancellationToken cancellationToken);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken);
}
