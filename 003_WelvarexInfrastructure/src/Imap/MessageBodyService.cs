using Welvarex.Core.Entities;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Mime;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;

namespace Welvarex.Infrastructure.Imap;

/// <summary>
/// Loads a message body on demand and persists it, then serves attachments from the local
/// cache (downloading from the server first when needed). All network work happens on a
/// fresh connection opened per operation — body fetch is a rare, user-driven action, and
/// keeping it off the long-lived sync connections avoids IMAP command serialization.
/// </summary>
public sealed class MessageBodyService : IMessageBodyService
{
    private readonly IMessageRepository _messages;
    private readonly IMessageBodyRepository _bodies;
    private readonly IFolderRepository _folders;
    private readonly IAccountRepository _accounts;
    private readonly IImapClientFactory _clients;
    private readonly IAppPaths _paths;

    public MessageBodyService(
        IMessageRepository messages,
        IMessageBodyRepository bodies,
        IFolderRepository folders,
        IAccountRepository accounts,
        IImapClientFactory clients,
        IAppPaths paths)
    {
        _messages = messages;
        _bodies = bodies;
        _folders = folders;
        _accounts = accounts;
        _clients = clients;
        _paths = paths;
    }

    /// <summary>Skip caching inline images larger than this so the cache can't be bloated by hostile mail.</summary>
    private const long MaxInlineImageBytes = 5 * 1024 * 1024;

    /// <inheritdoc />
    public async Task<MessageBody?> EnsureBodyAsync(Guid messageId, CancellationToken cancellationToken)
    {
        // A stored body is returned with no network work.
        var existing = await _bodies.GetBodyAsync(messageId, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            return existing;
        }

        var mime = await DownloadMimeAsync(messageId, cancellationToken).ConfigureAwait(false);
        // Null means the message row is gone. Missing folder or account rows throw instead.
        if (mime is null)
        {
            return null;
        }

        var parsed = MimeMessageParser.Parse(mime);
        var body = new MessageBody
        {
            MessageId = messageId,
            Text = parsed.Text,
            Html = parsed.Html,
            ReplyTo = parsed.ReplyTo,
            Bcc = parsed.Bcc,
            FetchedUtc = DateTime.UtcNow,
        };

        var attachments = parsed.Attachments.Select(a => new Attachment
        {
            MessageId = messageId,
            FileName = a.FileName,
            ContentType = a.ContentType,
            Size = a.Size,
            IsInline = a.IsInline,
            ContentId = a.ContentId,
            PartSpecifier = a.Index.ToString(),
        }).ToList();

        // Runs before SaveBodyAsync so the LocalPath values set here are saved with the attachment
        // rows.
        await CacheInlineImagesAsync(mime, attachments, cancellationToken).ConfigureAwait(false);

        await _bodies.SaveBodyAsync(body, attachments, cancellationToken).ConfigureAwait(false);
        return body;
    }

    /// <summary>
    /// Decodes each inline (cid:) image once while the MIME tree is in memory and points the
    /// attachment at that cache file, so the reader can render it with no further server
    /// round trips. Only bodies that actually display (inline images) are touched, and
    /// cached files are bounded by <see cref="MaxInlineImageBytes"/>.
    /// </summary>
    private async Task CacheInlineImagesAsync(MimeMessage mime, List<Attachment> attachments, CancellationToken ct)
    {
        var parts = MimeMessageParser.EnumerateAttachmentParts(mime).ToList();
        var inline = attachments.Where(a =>
            !string.IsNullOrEmpty(a.ContentId)
            && a.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase));

        foreach (var attachment in inline)
        {
            if (!int.TryParse(attachment.PartSpecifier, out var index) || index < 0 || index >= parts.Count)
            {
                continue;
            }

            var content = parts[index].Content;
            if (content is null)
            {
                continue;
            }

            try
            {
                // The Id in "N" form (32 hex digits, no hyphens) gives each attachment its own
                // folder, so two files with the same name do not overwrite each other.
                var directory = Path.Combine(_paths.AttachmentCacheDirectory, attachment.Id.ToString("N"));
                Directory.CreateDirectory(directory);
                var target = Path.GetFullPath(Path.Combine(directory, Welvarex.Application.Services.AttachmentSafetyChecker.SanitizeFileName(attachment.FileName)));
                // GetFullPath resolves any ".." left in the sanitized name, and the prefix test
                // keeps the write inside this attachment's directory. A name that resolves
                // elsewhere leaves the image uncached instead of failing the body load.
                if (!target.StartsWith(Path.GetFullPath(directory), StringComparison.Ordinal))
                {
                    continue;
                }

                await using (var stream = File.Create(target))
                {
                    await content.DecodeToAsync(stream, ct).ConfigureAwait(false);

                    // The size is known only after the full decode. Truncating to zero keeps no
                    // oversized file in the cache, and the empty file is what the check below
                    // reads.
                    if (stream.Length > MaxInlineImageBytes)
                    {
                        // Oversized: drop the file rather than trust/pin a huge decode.
                        stream.SetLength(0);
                    }
                }

                // An empty file means an oversized or empty part. LocalPath stays unset, so
                // opening it later goes through DownloadAttachmentAsync and the server.
                if (new FileInfo(target).Length > 0)
                {
                    attachment.LocalPath = target;
                }
            }
            catch (IOException)
            {
                // Best-effort: a decode/cache failure just leaves the attachment un-cached,
                // and the existing download-on-open path remains available.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <inheritdoc />
    public async Task<string> DownloadAttachmentAsync(Guid attachmentId, CancellationToken cancellationToken)
    {
        var attachment = await _bodies.GetAttachmentAsync(attachmentId, cancellationToken).ConfigureAwait(false)
            ?? throw new WelvarexException("Attachment not found.");

        // A recorded path counts only if the file still exists. A deleted cache file triggers a
        // fresh download.
        if (!string.IsNullOrEmpty(attachment.LocalPath) && File.Exists(attachment.LocalPath))
        {
            return attachment.LocalPath;
        }

        var mime = await DownloadMimeAsync(attachment.MessageId, cancellationToken).ConfigureAwait(false)
            ?? throw new WelvarexException("The message is no longer available on the server.");

        var parts = MimeMessageParser.EnumerateAttachmentParts(mime).ToList();
        if (!int.TryParse(attachment.PartSpecifier, out var index) || index < 0 || index >= parts.Count)
        {
            throw new WelvarexException("The attachment could not be located in the message.");
        }

        var directory = Path.Combine(_paths.AttachmentCacheDirectory, attachment.Id.ToString("N"));
        Directory.CreateDirectory(directory);
        var target = Path.GetFullPath(Path.Combine(directory, Welvarex.Application.Services.AttachmentSafetyChecker.SanitizeFileName(attachment.FileName)));
        if (!target.StartsWith(Path.GetFullPath(directory), StringComparison.Ordinal))
        {
            throw new WelvarexException("Unsafe attachment name.");
        }

        var content = parts[index].Content ?? throw new WelvarexException("The attachment has no content.");
        // File.Create overwrites any earlier partial or truncated file at this path.
        await using (var stream = File.Create(target))
        {
            await content.DecodeToAsync(stream, cancellationToken).ConfigureAwait(false);
        }

        await _bodies.SetAttachmentPathAsync(attachmentId, target, cancellationToken).ConfigureAwait(false);
        return target;
    }

    /// <summary>Connects to the account holding the message and fetches the raw MIME.</summary>
    private async Task<MimeMessage?> DownloadMimeAsync(Guid messageId, CancellationToken ct)
    {
        var message = await _messages.GetByIdAsync(messageId, ct).ConfigureAwait(false);
        if (message is null)
        {
            return null;
        }

        var folder = await _folders.GetByIdAsync(message.FolderId, ct).ConfigureAwait(false)
            ?? throw new WelvarexException("Folder not found.");
        var account = await _accounts.GetByIdAsync(message.AccountId, ct).ConfigureAwait(false)
            ?? throw new WelvarexException("Account not found.");

        var client = await _clients.ConnectAsync(account, ct).ConfigureAwait(false);
        try
        {
            var remote = await client.GetFolderAsync(folder.FullName, ct).ConfigureAwait(false);
            // Read-only access (IMAP EXAMINE) means fetching the body does not change flags on the
            // server.
            await remote.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
            var mime = await remote.GetMessageAsync(new UniqueId(message.Uid), ct).ConfigureAwait(false);
            // The clean logout ignores the caller's token once the message is in hand. If an
            // earlier step throws, it is skipped and only Dispose runs.
            await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false);
            return mime;
        }
        finally
        {
            client?.Dispose();
        }
    }
}
