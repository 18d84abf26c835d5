/*
 * Fetches a message's body and attachment list from the server on first use, caches them through
 * the body repository, and fills in the stored message's header from the fetched copy. The part id
 * saved for each attachment is what DownloadAttachmentAsync later sends back to the server.
 * Downloads land in a per-attachment folder under the attachment cache, at most two run at a time,
 * and the saved path is reused while the file exists.
 */
using System.IO;
using Welvarex.Application.Services;
using Welvarex.Core.Entities;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Welvarex.Core.ValueObjects;
using Welvarex.Shared.Constants;
using Welvarex.Shared.Helpers;
using Welvarex.Infrastructure.Fmpx;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Message body and attachment fetching over FMPX. A body is fetched whole in one
/// round trip, so there is no per-part download to retry.
/// </summary>
public sealed class FmpxMessageBodyService : IMessageBodyService
{
    private readonly IMessageRepository _messages;
    private readonly IMessageBodyRepository _bodies;
    private readonly IFolderRepository _folders;
    private readonly FmpxSessionManager _sessions;
    private readonly IAppPaths _paths;
    /// <summary>
    /// Shared by all downloads on this instance. Only the transfer itself holds it; the path checks
    /// and the repository update run outside it.
    /// </summary>
    private readonly SemaphoreSlim _downloads = new(initialCount: 2, maxCount: 2);

    public FmpxMessageBodyService(
        IMessageRepository messages,
        IMessageBodyRepository bodies,
        IFolderRepository folders,
        FmpxSessionManager sessions,
        IAppPaths paths)
    {
        _messages = messages;
        _bodies = bodies;
        _folders = folders;
        _sessions = sessions;
        _paths = paths;
    }

    public async Task<MessageBody?> EnsureBodyAsync(Guid messageId, CancellationToken cancellationToken)
    {
        var cached = await _bodies.GetBodyAsync(messageId, cancellationToken).ConfigureAwait(false);
        if (cached is not null) return cached;

        var message = await _messages.GetByIdAsync(messageId, cancellationToken).ConfigureAwait(false);
        // A missing message yields null, but a missing folder throws, because the folder's full
        // name is needed to address the message on the server.
        if (message is null) return null;
        var folder = await _folders.GetByIdAsync(message.FolderId, cancellationToken).ConfigureAwait(false)
            ?? throw new WelvarexException("Folder not found.");

        var client = await _sessions.GetClientAsync(message.AccountId, cancellationToken).ConfigureAwait(false);
        var remote = await client.FetchMailAsync(folder.FullName, message.Uid, cancellationToken).ConfigureAwait(false);

        var body = new MessageBody
        {
            MessageId = messageId,
            Text = string.IsNullOrEmpty(remote.BodyText) ? null : remote.BodyText,
            Html = string.IsNullOrEmpty(remote.BodyHtml) ? null : remote.BodyHtml,
            FetchedUtc = DateTime.UtcNow
        };

        // Blank names and types get defaults. Size is clamped before the checked cast, so a
        // reported ulong.MaxValue becomes long.MaxValue rather than overflowing. The server's
        // attachment id becomes the part specifier.
        var attachments = remote.Attachments
            .Select(a => new Welvarex.Core.Entities.Attachment
            {
                MessageId = messageId,
                FileName = string.IsNullOrWhiteSpace(a.FileName) ? "attachment" : a.FileName,
                ContentType = string.IsNullOrWhiteSpace(a.ContentType) ? "application/octet-stream" : a.ContentType,
                Size = checked((long)Math.Min(a.Size, (ulong)long.MaxValue)),
                PartSpecifier = a.Id
            })
            .ToList();

        // The body and attachment rows are saved before the header is enriched, so a failure in
        // EnrichHeaderAsync still leaves the body cached for the next call.
        await _bodies.SaveBodyAsync(body, attachments, cancellationToken).ConfigureAwait(false);
        await EnrichHeaderAsync(messageId, remote, body, attachments.Count, cancellationToken).ConfigureAwait(false);
        return body;
    }

    /// <summary>
    /// Once the body arrives, the cached row is completed from it: recipients,
    /// preview, the attachment flag and a missing subject.
    /// </summary>
    private async Task EnrichHeaderAsync(Guid messageId, FmpxMessage remote, MessageBody body, int attachmentCount, CancellationToken ct)
    {
        // If the message was deleted after the body was fetched, enrichment is skipped silently.
        var message = await _messages.GetByIdAsync(messageId, ct).ConfigureAwait(false);
        if (message is null) return;

        // To and Cc are replaced wholesale from the server copy, dropping any address that
        // EmailAddress.TryParse rejects.
        message.To = ToAddresses(remote.To);
        message.Cc = ToAddresses(remote.Cc);
        message.Snippet = TextSnippet.Create(body.Text, AppConstants.SnippetLength);
        // The attachment flag is only ever raised here, never cleared, and the subject is filled
        // only when it is blank.
        message.HasAttachments |= attachmentCount > 0;
        if (string.IsNullOrWhiteSpace(message.Subject)) message.Subject = remote.Subject;

        await _messages.SaveAsync(message, ct).ConfigureAwait(false);
    }

    private static List<EmailAddress> ToAddresses(IEnumerable<string> values)
    {
        var result = new List<EmailAddress>();
        foreach (var value in values)
        {
            if (EmailAddress.TryParse(value, out var address)) result.Add(address);
        }
        return result;
    }

    public async Task<string> DownloadAttachmentAsync(Guid attachmentId, CancellationToken cancellationToken)
    {
        var attachment = await _bodies.GetAttachmentAsync(attachmentId, cancellationToken).ConfigureAwait(false)
            ?? throw new WelvarexException("Attachment not found.");

        if (!string.IsNullOrEmpty(attachment.LocalPath) && File.Exists(attachment.LocalPath))
            return attachment.LocalPath;
        if (string.IsNullOrEmpty(attachment.PartSpecifier))
            throw new WelvarexException("The attachment cannot be located on the server.");

        var message = await _messages.GetByIdAsync(attachment.MessageId, cancellationToken).ConfigureAwait(false)
            ?? throw new WelvarexException("The message is no longer available.");
        var folder = await _folders.GetByIdAsync(message.FolderId, cancellationToken).ConfigureAwait(false)
            ?? throw new WelvarexException("Folder not found.");

        // Each attachment gets its own folder named by its id without hyphens, so two attachments
        // with the same file name never collide.
        var directory = Path.Combine(_paths.AttachmentCacheDirectory, attachment.Id.ToString("N"));
        Directory.CreateDirectory(directory);

        var safeName = AttachmentSafetyChecker.SanitizeFileName(attachment.FileName);
        var target = Path.GetFullPath(Path.Combine(directory, safeName));
        // After sanitizing, the full target path must still start with the folder's full path,
        // which rejects names that would resolve outside it.
        if (!target.StartsWith(Path.GetFullPath(directory), StringComparison.Ordinal))
            throw new WelvarexException("Unsafe attachment name.");

        await _downloads.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var client = await _sessions.GetClientAsync(message.AccountId, cancellationToken).ConfigureAwait(false);
            // The download goes to a .part file and is moved over the target only when complete,
            // so the final name never holds a half-written file.
            var partial = target + ".part";
            try
            {
                await using (var file = File.Create(partial))
                {
                    await client.DownloadAttachmentAsync(
                        folder.FullName, message.Uid, attachment.PartSpecifier!, file, cancellationToken).ConfigureAwait(false);
                }
                File.Move(partial, target, overwrite: true);
            }
            catch
            {
                // On any failure, including cancellation, the partial file is removed. An
                // IOException from that delete is ignored so the original error is the one
                // rethrown.
                try { File.Delete(partial); } catch (IOException) { }
                throw;
            }
        }
        finally
        {
            _downloads.Release();
        }

        await _bodies.SetAttachmentPathAsync(attachmentId, target, cancellationToken).ConfigureAwait(false);
        return target;
    }
}
