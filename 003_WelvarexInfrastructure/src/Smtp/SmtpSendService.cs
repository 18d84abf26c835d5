using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Imap;
using Welvarex.Infrastructure.Mime;
using Microsoft.Extensions.Logging;

namespace Welvarex.Infrastructure.Smtp;

/// <summary>
/// Submits and saves messages over standard SMTP.
/// https://datatracker.ietf.org/doc/html/rfc5321
/// https://datatracker.ietf.org/doc/html/rfc4409
/// </summary>
public sealed class SmtpSendService : ISmtpSendService
{
    private readonly IAccountRepository _accounts;
    private readonly ISmtpClientFactory _clients;
    private readonly IImapAppender _appender;
    private readonly ILogger<SmtpSendService> _logger;

    public SmtpSendService(
        IAccountRepository accounts,
        ISmtpClientFactory clients,
        IImapAppender appender,
        ILogger<SmtpSendService> logger)
    {
        _accounts = accounts;
        _clients = clients;
        _appender = appender;
        _logger = logger;
    }

    public async Task SendAsync(OutgoingMessage message, CancellationToken cancellationToken)
    {
        // A missing account throws a WelvarexException with no inner exception, which IsPermanent
        // treats as permanent, so the outbox item fails instead of retrying.
        var account = await _accounts
            .GetByIdAsync(message.AccountId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new WelvarexException("The sending account no longer exists.");

        // Built once and handed to both the SMTP send and the Sent-folder APPEND, so the copy the recipient has is the very same message we keep - not a re-render that could drift.
        var mime = MimeMessageBuilder.Build(message);

        // The client is disposed even when the send throws. QUIT is sent only after a successful
        // send.
        using (var smtp = await _clients.ConnectAsync(account, cancellationToken).ConfigureAwait(false))
        {
            await smtp.SendAsync(mime, cancellationToken).ConfigureAwait(false);
            await smtp.DisconnectAsync(quit: true).ConfigureAwait(false);
        }

        // The message is already delivered at this point. Failing to file the copy must not turn a successful send into a reported failure.
        try
        {
            // Filed as Seen. The result is ignored, so an account with no Sent folder still counts
            // as sent.
            await _appender
                .AppendAsync(account, FolderRole.Sent, mime, MessageFlags.Seen, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Message sent but could not be copied to the Sent folder: {Error}", ex.GetType().Name);
        }
    }

    public async Task SaveDraftAsync(OutgoingMessage message, CancellationToken cancellationToken)
    {
        var account = await _accounts.GetByIdAsync(message.AccountId, cancellationToken).ConfigureAwait(false)
            ?? throw new WelvarexException("The account no longer exists.");

        var mime = MimeMessageBuilder.Build(message);

        var appended = await _appender
            .AppendAsync(account, FolderRole.Drafts, mime, MessageFlags.Seen | MessageFlags.Draft, cancellationToken)
            .ConfigureAwait(false);

        // False means the account has no Drafts folder. Unlike Sent, a draft has nowhere else to
        // go, so this fails.
        if (!appended)
        {
            throw new WelvarexException("The server has no Drafts folder.");
        }
    }
}
