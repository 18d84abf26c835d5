/*
 * Sync state is read, saved and deleted per folder by folderId, and GetAsync may return null.
 */
using Welvarex.Core.Entities;

namespace Welvarex.Core.Interfaces;

public interface ISyncStateRepository
{
    Task<SyncState?> GetAsync(Guid folderId, CancellationToken cancellationToken);
    Task SaveAsync(SyncState state, CancellationToken cancellationToken);
    Task DeleteAsync(Guid folderId, CancellationToken cancellationToken);
}
