using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;

namespace Welvarex.Application.UseCases.Messages;

/// <summary>
/// BodyUnavailable is true when fetching the body threw; Body may then still hold whatever copy was
/// already stored, or be null.
/// </summary>
public sealed record MessageDetails(
    Message Message,
    MessageBody? Body,
    SanitizedHtml? Html,
    IReadOnlyList<Attachment> Attachments,
    bool BodyUnavailable);

public sealed class GetMessageDetailsUseCase
{
    private readonly IMessageRepository _messages;
    private readonly IMessageBodyService _bodies;
    private readonly IMessageBodyRepository _bodyRepository;
    private readonly IHtmlSanitizer _sanitizer;
    private readonly IMailActionService _actions;
    private readonly IEventBus _events;

    public GetMessageDetailsUseCase(
        IMessageRepository messages,
        IMessageBodyService bodies,
        IMessageBodyRepository bodyRepository,
        IHtmlSanitizer sanitizer,
        IMailActionService actions,
        IEventBus events)
    {
        _messages = messages;
        _bodies = bodies;
        _bodyRepository = bodyRepository;
        _sanitizer = sanitizer;
        _actions = actions;
        _events = events;
    }

    /// <summary>
    /// Returns null only when the message does not exist. Body failures are reported through
    /// BodyUnavailable instead of being thrown, but cancellation still propagates.
    /// </summary>
    public async Task<MessageDetails?> ExecuteAsync(
        Guid messageId, bool allowExternalImages, bool markAsRead, CancellationToken cancellationToken = default)
    {
        var message = await _messages.GetByIdAsync(messageId, cancellationToken).ConfigureAwait(false);
        if (message is null)
        {
            return null;
        }

        MessageBody? body = null;
        var unavailable = false;
        try
        {
            body = await _bodies.EnsureBodyAsync(messageId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed or half-written download must not strand the reader on a spinner: keep the
            // headers, report the body as unavailable and let the reader fall back to the preview.
            unavailable = true;
            // This lookup is not guarded, so a failure here does propagate to the caller.
            body = await _bodyRepository.GetBodyAsync(messageId, cancellationToken).ConfigureAwait(false);
        }

        var attachments = await _bodyRepository
            .GetAttachmentsAsync(messageId, cancellationToken)
            .ConfigureAwait(false);

        // Whitespace-only HTML counts as absent and is never passed to the sanitizer.
        SanitizedHtml? html = string.IsNullOrWhiteSpace(body?.Html)
            ? null
            : _sanitizer.Sanitize(body!.Html!, allowExternalImages);

        // Opening a message reads it. Done here rather than in the UI so every caller behaves the
        // same. Failures are swallowed: reading the pane must not depend on the server answering.
        if (markAsRead && !message.IsRead)
        {
            try
            {
                await _actions
                    .SetFlagAsync(new[] { message.Id }, MessageFlags.Seen, true, cancellationToken)
                    .ConfigureAwait(false);

                // The local flag and the folder event change only after the server call succeeds;
                // on failure the message is returned still unread.
                message.Flags |= MessageFlags.Seen;
                _events.Publish(new FolderChangedEvent(message.AccountId, message.FolderId));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
        }

        return new MessageDetails(message, body, html, attachments, unavailable);
    }
}
