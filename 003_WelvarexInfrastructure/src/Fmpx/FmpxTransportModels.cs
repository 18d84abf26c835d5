/*
 * Immutable records describing sender identities, a subscription's status, and purchasable plans;
 * subscriptions and plans both embed the same entitlements record, so feature limits read
 * identically from either.
 */
namespace Welvarex.Infrastructure.Fmpx;

public sealed record FmpxSenderIdentity(
    string IdentityId,
    string Address,
    string DisplayName,
    bool IsPrimary,
    bool Verified,
    bool DomainReady);

public sealed record FmpxEntitlements(
    bool EmailSendingEnabled,
    bool EmailForwardingEnabled,
    uint MaxForwards,
    uint StorageLimitGb);

/// <summary>
/// Status and Active are stored separately, and nothing here keeps them consistent.
/// </summary>
public sealed record FmpxSubscriptionInfo(
    FmpxSubscriptionStatus Status,
    bool Active,
    string PlanId,
    ulong ExpiresAtMs,
    FmpxEntitlements Entitlements,
    bool Stale);

public sealed record FmpxPlan(
    string PlanId,
    string Title,
    uint PeriodDays,
    long PriceMinor,
    string Currency,
    FmpxEntitlements Entitlements,
    bool Purchasable);
