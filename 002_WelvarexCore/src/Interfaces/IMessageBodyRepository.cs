/*
 * Stores message bodies and their attachments, with lookups either by message id or by a single
 * attachment id.
 */
using Welvarex.Core.Entities;

namespace Welvarex.Core.Interfaces;

public interface IMessageBodyRepository
{
    Task<MessageBody?> GetBodyAsync(Guid messageId, CancellationToken cancellationToken);
    /// <summary>
    /// A body and its attachment list are saved together in one call.
    /// </summary>
    Task SaveBodyAsync(MessageBody body, IReadOnlyList<Attachment> attachments, CancellationToken cancellationToken);
    Task<IReadOnlyList<Attachment>> GetAttachmentsAsync(Guid messageId, CancellationToken cancellationToken);
    Task<Attachment?> GetAttachmentAsync(Guid attachmentId, CancellationToken cancellationToken);
    /// <summary>
    /// localPath is nullable, so a stored path can be cleared as well as set.
    /// </summary>
    Task SetAttachmentPathAsync(Guid attachmentId, string? localPath, CancellationToken cancellationToken);
}
