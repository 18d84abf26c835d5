/*
 * Exports mail as a single EML file or a folder-wide MBOX archive, and builds raw message source
 * for preview. Each export path goes through LoadAsync, which collects a body and an attachment
 * list for one message; MessageExporter then turns them into output. Single-message export asks
 * for a target file, downloads missing attachments, writes the file and publishes a toast. Folder
 * export asks for a target, then pages through the folder on a pool thread, appending every
 * message to one open stream without downloading attachments.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Mail;

/// <summary>
/// Exports mail to the standard interchange formats: a single message as EML and a folder as one
/// MBOX archive. Attachments that were never downloaded are fetched first so the export is complete.
/// </summary>
public sealed class MessageExportService
{
    private readonly IMessageRepository _messages;
    private readonly IMessageBodyService _bodies;
    private readonly IMessageBodyRepository _bodyRepository;
    private readonly IFolderRepository _folders;
    private readonly IDialogService _dialogs;
    private readonly IEventBus _events;

    public MessageExportService(
        IMessageRepository messages, IMessageBodyService bodies, IMessageBodyRepository bodyRepository,
        IFolderRepository folders, IDialogService dialogs, IEventBus events)
    {
        _messages = messages;
        _bodies = bodies;
        _bodyRepository = bodyRepository;
        _folders = folders;
        _dialogs = dialogs;
        _events = events;
    }

    /// <summary>Loads a message body and its attachments, optionally downloading any uncached file.</summary>
    private async Task<(MessageBody Body, List<ExportAttachment> Attachments)> LoadAsync(
        Message message, bool downloadAttachments, CancellationToken ct)
    {
        MessageBody body;
        try
        {
            // Any failure here other than cancellation falls back to the body already stored in
            // the repository, so export goes on with whatever is cached.
            body = await _bodies.EnsureBodyAsync(message.Id, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            body = await _bodyRepository.GetBodyAsync(message.Id, ct).ConfigureAwait(false);
        }

        var attachments = new List<ExportAttachment>();
        var metadata = await _bodyRepository.GetAttachmentsAsync(message.Id, ct).ConfigureAwait(false);
        foreach (var attachment in metadata)
        {
            // A recorded path whose file no longer exists on disk counts as not cached.
            var path = attachment.LocalPath is not null && File.Exists(attachment.LocalPath) ? attachment.LocalPath : null;
            if (path is null && downloadAttachments)
            {
                try
                {
                    // A failed download leaves the path null, but the attachment is still listed
                    // with its name, type and size, so one bad file does not abort the export.
                    path = await _bodies.DownloadAttachmentAsync(attachment.Id, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    path = null;
                }
            }

            attachments.Add(new ExportAttachment(
                attachment.FileName, attachment.ContentType, path, attachment.Size, attachment.ContentId,
                attachment.IsInline));
        }

        return (body, attachments);
    }

    /// <summary>Builds the RFC 5322 source of a message, for preview and copy.</summary>
    public async Task<string> BuildSourceAsync(Message message, CancellationToken ct = default)
    {
        var (body, attachments) = await LoadAsync(message, downloadAttachments: false, ct).ConfigureAwait(false);
        return MessageExporter.BuildSource(message, body, attachments);
    }

    /// <summary>Saves a message as an .eml document, attachments included.</summary>
    public async Task ExportMessageAsync(Message message)
    {
        // ConfigureAwait(true) resumes on the calling context, which the later dialog and event
        // calls run under.
        var target = await _dialogs
            .PickSaveFileAsync(MessageExporter.SuggestedFileName(message, ".eml"))
            .ConfigureAwait(true);
        if (target is null)
        {
            return;
        }

        // Only IOException and UnauthorizedAccessException become an error toast; any other
        // exception propagates to the caller.
        try
        {
            var (body, attachments) = await LoadAsync(message, downloadAttachments: true, CancellationToken.None)
                .ConfigureAwait(true);
            await MessageExporter.WriteEmlAsync(target, MessageExporter.Build(message, body, attachments, true))
                .ConfigureAwait(true);

            _events.Publish(new ToastRequestedEvent(ToastKind.Success, "Message exported", target));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Error,
                "Could not export the message", "The file could not be written."));
        }
    }

    /// <summary>Saves every message of a folder as one MBOX archive.</summary>
    public async Task ExportFolderAsync(Guid folderId)
    {
        var folder = await _folders.GetByIdAsync(folderId, CancellationToken.None).ConfigureAwait(true);
        // A folder that cannot be found still exports, with the file name built from "messages".
        var name = folder?.DisplayName ?? "messages";

        // A Message with only Subject set is created just so SuggestedFileName can derive the
        // archive name from the folder name.
        var target = await _dialogs
            .PickSaveFileAsync(MessageExporter.SuggestedFileName(new Message { Subject = name }, ".mbox"))
            .ConfigureAwait(true);
        if (target is null)
        {
            return;
        }

        _events.Publish(new ToastRequestedEvent(ToastKind.Info, "Exporting messages…", name));
        try
        {
            // Task.Run moves the whole paging and writing loop off the calling context; the count
            // it returns feeds the success toast.
            var count = await Task.Run(() => WriteMboxAsync(folderId, target)).ConfigureAwait(true);
            _events.Publish(new ToastRequestedEvent(ToastKind.Success, $"{count} messages exported", target));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Error,
                "Could not export the messages", "The file could not be written."));
        }
    }

    private async Task<int> WriteMboxAsync(Guid folderId, string target)
    {
        var count = 0;
        // File.Create truncates an existing file. The await using disposes the stream when the
        // method exits, including when an exception escapes.
        await using var stream = File.Create(target);
        const int page = 200;
        var offset = 0;
        while (true)
        {
            var batch = await _messages.GetMessagesAsync(folderId, offset, page, CancellationToken.None)
                .ConfigureAwait(false);
            // An empty page ends the loop. With exactly 400 messages, the third query returns
            // nothing and stops here.
            if (batch.Count == 0)
            {
                break;
            }

            foreach (var message in batch)
            {
                var (body, attachments) = await LoadAsync(message, downloadAttachments: false, CancellationToken.None)
                    .ConfigureAwait(false);
                await MessageExporter
                    .AppendMboxAsync(stream, message, MessageExporter.Build(message, body, attachments, true))
                    .ConfigureAwait(false);
                count++;
            }

            // A short page means the folder is exhausted, which saves one query. With 450 messages
            // the pages hold 200, 200 and 50, and the 50 ends the loop.
            if (batch.Count < page)
            {
                break;
            }

            // Offset advances by the page size, so the pages are read at offsets 0, 200, 400 and
            // so on.
            offset += page;
        }

        return count;
    }
}
