/*
 * Gets a message body, which may be null, and downloads an attachment by id, returning a string.
 */
using Welvarex.Core.Entities;

namespace Welvarex.Core.Interfaces;

public interface IMessageBodyService
{
    Task<MessageBody?> EnsureBodyAsync(Guid messageId, CancellationToken cancellationToken);
    Task<string> DownloadAttachmentAsync(Guid attachmentId, CancellationToken cancellationToken = default);
}
