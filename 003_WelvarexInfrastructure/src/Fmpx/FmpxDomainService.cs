using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// The mail domain of a Welvarex (FMPX) account: where it stands and its renewal, paid through a
/// payment order like a Premium purchase.
/// </summary>
public sealed class FmpxDomainService : IDomainService
{
    private readonly IAccountRepository _accounts;
    private readonly FmpxSessionManager _sessions;

    public FmpxDomainService(IAccountRepository accounts, FmpxSessionManager sessions)
    {
        _accounts = accounts;
        _sessions = sessions;
    }

    public async Task<DomainStatus> GetStatusAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        // The sign-in may already have carried the domain; it is handed out once, then asked for.
        var d = client.TakeLoginDomain() ?? await client.GetDomainInfoAsync(cancellationToken).ConfigureAwait(false);
        var state = d.Expired ? DomainState.Expired : d.State switch
        {
            FmpxDomainState.Active => DomainState.Active,
            FmpxDomainState.ExpiringSoon => DomainState.ExpiringSoon,
            FmpxDomainState.Expired => DomainState.Expired,
            _ => DomainState.Unknown,
        };
        return new DomainStatus(d.Domain, d.Found, state,
            d.ExpiresAtUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(d.ExpiresAtUnix) : null, d.DaysLeft, d.Renewable,
            d.RenewPriceMinor, d.RenewCurrency, d.RenewPeriodYears, d.MailboxBlocked, d.BlockReason);
    }

    public async Task<DomainRenewalOrder> BeginRenewalAsync(Guid accountId, string clientRequestId,
        CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        var session = await client.CreateDomainRenewAsync(clientRequestId, cancellationToken).ConfigureAwait(false);
        // As for a Premium purchase, only an order with an absolute https link is accepted.
        if (string.IsNullOrEmpty(session.OrderId) || !Uri.TryCreate(session.PaymentUrl, UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps)
        {
            throw new WelvarexException("The payment service did not return a valid payment link.");
        }

        return new DomainRenewalOrder(
            new PaymentOrder(session.OrderId, url.AbsoluteUri, FmpxPremiumService.Map(session.State),
                FmpxPremiumService.FromMs(session.ExpiresAtMs), session.AmountMinor, session.Currency),
            session.Domain, session.PeriodYears);
    }

    public async Task<PaymentProgress> CheckPaymentAsync(Guid accountId, string orderId, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        var status = await client.GetPaymentStatusAsync(orderId, cancellationToken).ConfigureAwait(false);
        return new PaymentProgress(status.OrderId, FmpxPremiumService.Map(status.State), status.Reason);
    }

    private async Task<FmpxClient> ClientAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var account = await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false)
                      ?? throw new WelvarexException("Account not found.");
        if (account.Protocol != AccountProtocol.Fmpx)
            throw new OperationNotSupportedException("Domains are managed for Welvarex (FMPX) accounts only.");
        return await _sessions.GetClientAsync(accountId, cancellationToken).ConfigureAwait(false);
    }
}
