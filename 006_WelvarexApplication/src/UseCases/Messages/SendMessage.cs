using Welvarex.Application.Services;
using Welvarex.Application.Validators;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Application.UseCases.Messages;

/// <summary>
/// Validates an outgoing message and enqueues it for SMTP delivery.
/// </summary>
public sealed class SendMessageUseCase
{
    private readonly OutgoingMessageValidator _validator;
    private readonly IOutboxRepository _outbox;
    private readonly IDraftRepository _drafts;
    private readonly IOutboxProcessor _processor;
    private readonly IAppPaths _paths;
    private readonly IClock _clock;
    private readonly MessageIdGenerator _ids;
    private readonly IEventBus _events;
    private readonly IAccountRepository _accounts;

    public SendMessageUseCase(
        OutgoingMessageValidator validator,
        IOutboxRepository outbox,
        IDraftRepository drafts,
        IOutboxProcessor processor,
        IAppPaths paths,
        IClock clock,
        MessageIdGenerator ids,
        IEventBus events,
        IAccountRepository accounts)
    {
        _validator = validator;
        _outbox = outbox;
        _drafts = drafts;
        _processor = processor;
        _paths = paths;
        _clock = clock;
        _ids = ids;
        _events = events;
        _accounts = accounts;
    }

    /// <summary>
    /// The order matters: validation and the sending check come before any files are copied, and
    /// the draft is deleted only after the outbox item is stored.
    /// </summary>
    public async Task<OutboxItem> ExecuteAsync(OutgoingMessage message, CancellationToken cancellationToken)
    {
        var validation = _validator.Validate(message);
        if (!validation.IsValid)
        {
            throw new AccountValidationException(validation.Errors);
        }

        var account = await _accounts.GetByIdAsync(message.AccountId, cancellationToken).ConfigureAwait(false);
        // An unknown account passes this check; only a known account without an outgoing server is
        // rejected here.
        if (account is not null && !account.CanSend)
        {
            throw new SendingNotAvailableException(
                account.Email + " has no outgoing (SMTP) server, so it cannot send mail. Add one in the account settings or send from another account.");
        }

        // An id already set is kept; a new one is generated from the sender address only when
        // missing.
        message.MessageId ??= _ids.Generate(message.From.Address);

        // Attachments are staged outside the compose form (which the user can discard at any time)
        // so delivery does not depend on files that may no longer exist.
        StageAttachments(message);

        // The outbox item reuses the message id, so the item, the draft being deleted and the
        // staging folder share one id.
        var item = new OutboxItem
        {
            Id = message.Id,
            AccountId = message.AccountId,
            MessageId = message.MessageId,
            Payload = message,
            State = OutboxState.Queued,
            CreatedUtc = _clock.UtcNow,
            UpdatedUtc = _clock.UtcNow,
            NextAttemptUtc = _clock.UtcNow
        };

        // If enqueueing throws, the draft is kept and the staged copies remain on disk.
        await _outbox.EnqueueAsync(item, cancellationToken).ConfigureAwait(false);

        // Once queued the local draft copy would only be noise.
        await _drafts.DeleteAsync(message.Id, cancellationToken).ConfigureAwait(false);

        _events.Publish(new OutboxChangedEvent(item.Id, item.State, null));
        _processor.Trigger();

        return item;
    }

    private void StageAttachments(OutgoingMessage message)
    {
        if (message.Attachments.Count == 0)
        {
            return;
        }

        // One folder per message, named by its id as 32 hex digits without hyphens.
        var folder = Path.Combine(_paths.OutboxStagingDirectory, message.Id.ToString("N"));
        Directory.CreateDirectory(folder);

        foreach (var attachment in message.Attachments)
        {
            // A forwarded message's attachments are already staged; copying them again would only
            // waste space and keep two copies alive for as long as the queued message exists.
            var current = Path.GetDirectoryName(Path.GetFullPath(attachment.FilePath));
            // Compares the exact text of the full directory paths with ordinal rules.
            if (string.Equals(current, folder, StringComparison.Ordinal))
            {
                continue;
            }

            // Keep the attachment's own name: it is what the recipient sees.
            var name = Path.GetFileName(attachment.FileName);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = "attachment";
            }

            // The GUID prefix keeps same-named files apart: two report.pdf attachments become
            // <guid1>_report.pdf and <guid2>_report.pdf.
            var stagedPath = Path.Combine(folder, $"{Guid.NewGuid():N}_{name}");
            // Throws if the source file is gone; the send then fails before anything is queued.
            File.Copy(attachment.FilePath, stagedPath, overwrite: true);

            // The payload is changed in place, so the queued message points at the staged copy and
            // keeps the cleaned name.
            attachment.FilePath = stagedPath;
            attachment.FileName = name;
        }
    }
}

/// <summary>
/// Draft persistence. The local draft is always saved first; the server copy is best-effort.
/// </summary>
public sealed class DraftUseCases
{
    private readonly IDraftRepository _drafts;
    private readonly ISmtpSendService _smtp;
    private readonly IClock _clock;

    public DraftUseCases(IDraftRepository drafts, ISmtpSendService smtp, IClock clock)
    {
        _drafts = drafts;
        _smtp = smtp;
        _clock = clock;
    }

    /// <summary>
    /// Returns false only when the server push fails. A failure to save locally still throws, and
    /// then no push is attempted.
    /// </summary>
    public async Task<bool> SaveAsync(OutgoingMessage message, bool pushToServer, CancellationToken cancellationToken)
    {
        await _drafts.SaveAsync(
            new Draft { Id = message.Id, AccountId = message.AccountId, Payload = message, UpdatedUtc = _clock.UtcNow },
            cancellationToken).ConfigureAwait(false);

        if (!pushToServer)
        {
            return true;
        }

        try
        {
            await _smtp.SaveDraftAsync(message, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Local copy is safe; the push can be retried later.
            return false;
        }
    }

    public Task<IReadOnlyList<Draft>> GetAllAsync(CancellationToken cancellationToken) =>
        _drafts.GetAllAsync(cancellationToken);

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken) =>
        _drafts.DeleteAsync(id, cancellationToken);
}
