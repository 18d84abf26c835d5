/*
 * Persists queued outgoing items. GetDueAsync, TryClaimAsync and RecoverInterruptedAsync take the
 * current UTC time from the caller rather than reading a clock themselves.
 */
using Welvarex.Core.Entities;

namespace Welvarex.Core.Interfaces;

public interface IOutboxRepository
{
    Task EnqueueAsync(OutboxItem item, CancellationToken cancellationToken);
    Task<OutboxItem?> GetAsync(Guid id, CancellationToken cancellationToken);
    Task<IReadOnlyList<OutboxItem>> GetAllAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<OutboxItem>> GetDueAsync(DateTime utcNow, int limit, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a bool, so a caller can tell whether its claim on the item succeeded before acting
    /// on it.
    /// </summary>
    Task<bool> TryClaimAsync(Guid id, DateTime utcNow, CancellationToken cancellationToken);
    Task UpdateAsync(OutboxItem item, CancellationToken cancellationToken);
    Task<int> RecoverInterruptedAsync(DateTime utcNow, CancellationToken cancellationToken);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken);
}
