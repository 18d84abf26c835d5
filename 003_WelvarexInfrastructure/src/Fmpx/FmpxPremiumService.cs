/*
 * Provides premium operations for FMPX accounts: subscription status, plans, sending limits,
 * purchases, payment history and auto-renew cancellation. Every public call first goes through
 * ClientAsync, which loads the account and rejects missing or non-FMPX accounts. It then takes the
 * client from FmpxSessionManager.GetClientAsync, which this class does not dispose. Server records
 * are mapped to Core types, and FromMs turns zero timestamps into null. A purchase runs as
 * BeginPurchaseAsync, then CheckPaymentAsync polling the order, then WaitForActivationAsync
 * polling the subscription until it shows as active.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Welvarex premium over the FMPX protocol: subscriptions, payments, sending limits and
/// forwarders.
/// </summary>
public sealed class FmpxPremiumService : IPremiumService
{
    private readonly IAccountRepository _accounts;
    private readonly FmpxSessionManager _sessions;
    private readonly TimeSpan _activationDelay;
    private readonly int _activationAttempts;

    public FmpxPremiumService(IAccountRepository accounts, FmpxSessionManager sessions,
        TimeSpan? activationDelay = null, int activationAttempts = 4)
    {
        _accounts = accounts;
        _sessions = sessions;
        // The default pause between activation polls is 2.5 s.
        _activationDelay = activationDelay ?? TimeSpan.FromSeconds(2.5);
        // The attempt count is clamped to at least 1 so the status is always read once. With the
        // defaults there are 4 polls and 3 pauses, about 7.5 s of waiting.
        _activationAttempts = Math.Max(1, activationAttempts);
    }

    public async Task<PremiumStatus> GetStatusAsync(Guid accountId, bool refresh, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        return Map(await client.GetSubscriptionAsync(refresh, cancellationToken).ConfigureAwait(false));
    }

    public async Task<IReadOnlyList<PremiumPlan>> ListPlansAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        var plans = await client.ListPlansAsync(cancellationToken).ConfigureAwait(false);
        return plans.Select(p => new PremiumPlan(p.PlanId, p.Title, (int)p.PeriodDays, p.PriceMinor,
            p.Currency, p.Purchasable)).ToList();
    }

    public async Task<SendingLimits> GetSendingLimitsAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        var limits = await client.GetSendLimitsAsync(cancellationToken).ConfigureAwait(false);
        // The daily counters are narrowed to int. The attachment size is capped at long.MaxValue
        // before the cast rather than being converted directly.
        return new SendingLimits(limits.SendingEnabled, limits.SendingReady, (int)limits.DailyLimit, (int)limits.DailyUsed,
            (long)Math.Min(limits.MaxAttachmentBytes, long.MaxValue));
    }

    public async Task<PaymentOrder> BeginPurchaseAsync(Guid accountId, string planId, string clientRequestId,
        CancellationToken cancellationToken)
    {
        // The plan is checked first and fails with a user-facing WelvarexException. A bad request
        // id is an ArgumentException.
        if (string.IsNullOrWhiteSpace(planId))
            throw new WelvarexException("Choose a plan first.");
        // The length must be 8 to 64 characters inclusive. This check runs only after the plan
        // check, so an empty plan is reported first.
        if (clientRequestId.Length is < 8 or > 64)
            throw new ArgumentException("The request id must be 8-64 characters.", nameof(clientRequestId));

        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        var session = await client.CreatePaymentSessionAsync(planId, clientRequestId, cancellationToken).ConfigureAwait(false);
        // The result is rejected unless it has an order id and an absolute https link. An http or
        // relative link fails here. The normalized AbsoluteUri is what the caller receives.
        if (string.IsNullOrEmpty(session.OrderId) || !Uri.TryCreate(session.PaymentUrl, UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps)
        {
            throw new WelvarexException("The payment service did not return a valid payment link.");
        }

        return new PaymentOrder(session.OrderId, url.AbsoluteUri, Map(session.State), FromMs(session.ExpiresAtMs),
            session.AmountMinor, session.Currency);
    }

    public async Task<PaymentProgress> CheckPaymentAsync(Guid accountId, string orderId, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        var status = await client.GetPaymentStatusAsync(orderId, cancellationToken).ConfigureAwait(false);
        return new PaymentProgress(status.OrderId, Map(status.State), status.Reason);
    }

    public async Task<PremiumStatus> WaitForActivationAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // Each pass forces a server refresh. With 4 attempts, attempt 3 returns whatever status it
        // reads, so the caller can receive an inactive status. Cancellation during the delay
        // throws rather than returning.
        for (var attempt = 0; ; attempt++)
        {
            var status = await GetStatusAsync(accountId, refresh: true, cancellationToken).ConfigureAwait(false);
            if (status.Active || attempt + 1 >= _activationAttempts)
                return status;
            await Task.Delay(_activationDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<IReadOnlyList<PaymentTransaction>> ListTransactionsAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        try
        {
            var transactions = await client.GetPaymentTransactionsAsync(50, cancellationToken).ConfigureAwait(false);
            return transactions.Select(t => new PaymentTransaction(
                t.Id, t.Plan, t.Description, t.Amount, t.Currency, t.Status, t.Provider,
                FromMs(t.CreatedAtMs), FromMs(t.PaidAtMs), t.AutoRenew, t.CanCancel, FromMs(t.CancelAvailableAtMs))).ToList();
        }
        catch (FmpxRemoteException exception) when (exception.Code is
            FmpxErrorCode.RateLimited or FmpxErrorCode.Unavailable or FmpxErrorCode.Internal)
        {
            throw new WelvarexException("The payment history is temporarily unavailable. Try again later.", exception);
        }
    }

    public async Task<SecurityResult> CancelAutoRenewAsync(Guid accountId, string paymentId, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await client.CancelSubscriptionAsync(paymentId, cancellationToken).ConfigureAwait(false);
            if (result.Ok)
            {
                // An Ok result with the reason "already_cancelled" still counts as success and
                // only changes the wording.
                return SecurityResult.Done(result.Reason == "already_cancelled"
                    ? "Auto-renewal was already cancelled. Premium stays active until the end of the paid period."
                    : "Auto-renewal is cancelled. Premium stays active until the end of the paid period.");
            }

            // Only "cancel_too_early" carries a wait, taken from RetryAfterSeconds and shown
            // through WaitText(int). Every other refusal becomes ServiceUnavailable.
            return result.Reason == "cancel_too_early"
                ? new SecurityResult(SecurityOutcome.RateLimited,
                    "Auto-renewal can be cancelled 3 days after the payment. " + WaitText(result.RetryAfterSeconds),
                    result.RetryAfterSeconds > 0 ? TimeSpan.FromSeconds(result.RetryAfterSeconds) : null)
                : new SecurityResult(SecurityOutcome.ServiceUnavailable,
                    "The subscription could not be cancelled right now. Try again later.");
        }
        catch (FmpxRemoteException exception) when (exception.Code == FmpxErrorCode.NotFound)
        {
            return new SecurityResult(SecurityOutcome.ServiceUnavailable, "This payment was not found. Refresh the list.");
        }
        catch (FmpxRemoteException exception) when (exception.Code == FmpxErrorCode.Conflict)
        {
            return new SecurityResult(SecurityOutcome.ServiceUnavailable, "This payment has no active subscription. Refresh the list.");
        }
        catch (FmpxRemoteException exception) when (exception.Code is
            FmpxErrorCode.RateLimited or FmpxErrorCode.Unavailable or FmpxErrorCode.Internal)
        {
            return new SecurityResult(SecurityOutcome.ServiceUnavailable, "The service is temporarily unavailable. Try again later.");
        }
    }

    /// <summary>
    /// Rounds up to days or hours, and everything under an hour reads as a few minutes. For
    /// example, 7200 s gives "2 h", 90000 s (1.04 d) gives "2 d" and 1800 s gives "a few minutes".
    /// </summary>
    private static string WaitText(int seconds)
    {
        if (seconds <= 0)
            return "Try again later.";
        var span = TimeSpan.FromSeconds(seconds);
        return span.TotalDays >= 1 ? $"Available in {Math.Ceiling(span.TotalDays):0} d."
            : span.TotalHours >= 1 ? $"Available in {Math.Ceiling(span.TotalHours):0} h."
            : "Available in a few minutes.";
    }

    /// <summary>
    /// The account lookup and protocol check run before any session is requested. A missing account
    /// throws WelvarexException, and a non-FMPX account throws OperationNotSupportedException.
    /// </summary>
    private async Task<FmpxClient> ClientAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var account = await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false)
                      ?? throw new WelvarexException("Account not found.");
        if (account.Protocol != AccountProtocol.Fmpx)
            throw new OperationNotSupportedException("Premium is available for Welvarex (FMPX) accounts only.");
        return await _sessions.GetClientAsync(accountId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The status enum is passed on as its name through ToString. The forward and storage limits
    /// are narrowed to int.
    /// </summary>
    private static PremiumStatus Map(FmpxSubscriptionInfo s) => new(
        s.Active, s.Status.ToString(), s.PlanId, FromMs(s.ExpiresAtMs),
        new PremiumEntitlements(s.Entitlements.EmailSendingEnabled, s.Entitlements.EmailForwardingEnabled,
            (int)s.Entitlements.MaxForwards, (int)s.Entitlements.StorageLimitGb), s.Stale);

    /// <summary>
    /// Zero means "no timestamp" and maps to null rather than to the Unix epoch.
    /// </summary>
    internal static DateTimeOffset? FromMs(ulong ms) => ms == 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Min(ms, long.MaxValue / 2));

    /// <summary>
    /// Any state not listed maps to PaymentStage.Unknown instead of throwing.
    /// </summary>
    internal static PaymentStage Map(FmpxPaymentState state) => state switch
    {
        FmpxPaymentState.Created => PaymentStage.Created,
        FmpxPaymentState.Awaiting => PaymentStage.Awaiting,
        FmpxPaymentState.Paid => PaymentStage.Paid,
        FmpxPaymentState.Activated => PaymentStage.Activated,
        FmpxPaymentState.Unmatched => PaymentStage.Unmatched,
        FmpxPaymentState.Failed => PaymentStage.Failed,
        FmpxPaymentState.Refunded => PaymentStage.Refunded,
        FmpxPaymentState.Expired => PaymentStage.Expired,
        FmpxPaymentState.Canceled => PaymentStage.Canceled,
        _ => PaymentStage.Unknown,
    };
}
