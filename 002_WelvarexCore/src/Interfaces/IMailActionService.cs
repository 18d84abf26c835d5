/*
 * Declares bulk mail actions that take a collection of message ids, so one call can flag, move or
 * delete many messages.
 */
using Welvarex.Core.Enums;

namespace Welvarex.Core.Interfaces;

public interface IMailActionService
{
    /// <summary>
    /// The set argument says whether the given flag is turned on or off.
    /// </summary>
    Task SetFlagAsync(IReadOnlyCollection<Guid> messageIds, MessageFlags flag, bool set, CancellationToken cancellationToken);
    Task MoveAsync(IReadOnlyCollection<Guid> messageIds, Guid targetFolderId, CancellationToken cancellationToken);
    Task DeleteAsync(IReadOnlyCollection<Guid> messageIds, CancellationToken cancellationToken);
    Task MarkAllReadAsync(Guid folderId, CancellationToken cancellationToken);
}
