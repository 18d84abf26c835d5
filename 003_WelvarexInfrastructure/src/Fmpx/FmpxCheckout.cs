/*
 * Immutable positional records carry domain renewal lookups, checkout sessions and payment status,
 * and as records they compare by value across every listed field.
 */
namespace Welvarex.Infrastructure.Fmpx;

public sealed record FmpxDomainInfo(
    uint Ctx,
    string Domain,
    bool Found,
    FmpxDomainState State,
    long ExpiresAtUnix,
    int DaysLeft,
    bool Expired,
    bool Renewable,
    long RenewPriceMinor,
    string RenewCurrency,
    int RenewPeriodYears,
    bool MailboxBlocked,
    string BlockReason);

/// <summary>
/// Has the same order, link, state, expiry and amount fields as FmpxPaymentSession, but ties the
/// order to a Domain and PeriodYears instead of a PlanId.
/// </summary>
public sealed record FmpxDomainRenewSession(
    string OrderId,
    string Domain,
    string PaymentUrl,
    FmpxPaymentState State,
    ulong ExpiresAtMs,
    long AmountMinor,
    string Currency,
    int PeriodYears);

public sealed record FmpxPaymentSession(
    string OrderId,
    string PlanId,
    string PaymentUrl,
    FmpxPaymentState State,
    ulong ExpiresAtMs,
    long AmountMinor,
    string Currency);

/// <summary>
/// Holds Reason and UpdatedAtMs where a session holds PaymentUrl and ExpiresAtMs.
/// </summary>
public sealed record FmpxPaymentStatus(
    string OrderId,
    string PlanId,
    FmpxPaymentState State,
    string Reason,
    ulong UpdatedAtMs,
    long AmountMinor,
    string Currency);
