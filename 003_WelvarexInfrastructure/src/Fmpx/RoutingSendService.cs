/*
 * Sends mail and saves drafts by loading the account and routing on its protocol. FMPX messages go
 * to the FMPX sender, and all other accounts go to SMTP. FMPX drafts and accounts without SMTP are
 * refused with typed exceptions.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Smtp;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>Dispatches sending to SMTP or FMPX by the account's protocol.</summary>
public sealed class RoutingSendService : ISmtpSendService
{
    private readonly IAccountRepository _accounts;
    private readonly SmtpSendService _smtp;
    private readonly FmpxSendService _fmpx;

    public RoutingSendService(IAccountRepository accounts, SmtpSendService smtp, FmpxSendService fmpx)
    {
        _accounts = accounts;
        _smtp = smtp;
        _fmpx = fmpx;
    }

    public async Task SendAsync(OutgoingMessage message, CancellationToken cancellationToken)
    {
        // The account is reloaded on each call, so a deleted account fails here before any server
        // is contacted.
        var account = await _accounts.GetByIdAsync(message.AccountId, cancellationToken).ConfigureAwait(false)
            ?? throw new WelvarexException("The sending account no longer exists.");
        if (account.Protocol == AccountProtocol.Fmpx)
        {
            await _fmpx.SendAsync(message, cancellationToken).ConfigureAwait(false);
            return;
        }
        // Checked only on the SMTP path; FMPX accounts never reach it.
        if (!account.HasSmtp)
        {
            // An account without an outgoing server cannot send: say so plainly.
            throw new SendingNotAvailableException(account.Email + " has no outgoing (SMTP) server, so it cannot send mail.");
        }
        await _smtp.SendAsync(message, cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveDraftAsync(OutgoingMessage message, CancellationToken cancellationToken)
    {
        var account = await _accounts.GetByIdAsync(message.AccountId, cancellationToken).ConfigureAwait(false)
            ?? throw new WelvarexException("The account no longer exists.");
        if (account.Protocol == AccountProtocol.Fmpx)
        {
            // Refused rather than ignored, so callers can tell that the draft was not stored on a
            // server.
            throw new OperationNotSupportedException("FMPX accounts keep drafts on this computer only.");
        }
        await _smtp.SaveDraftAsync(message, cancellationToken).ConfigureAwait(false);
    }
}
