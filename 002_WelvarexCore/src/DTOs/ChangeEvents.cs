/*
 * Immutable records that carry change notifications (outbox state, per-account sync errors, toast
 * requests) and premium subscription data: status, entitlements and plans.
 */
using Welvarex.Core.Enums;

namespace Welvarex.Core.DTOs;

public sealed record OutboxChangedEvent(Guid OutboxId, OutboxState State, string? Error = null);
public sealed record SyncErrorEvent(Guid AccountId, string? Message);
public sealed record ToastRequestedEvent(ToastKind Kind, string Title, string? Message = null);

public sealed record PremiumEntitlements(bool Sending, bool Forwarding, int MaxForwards, int StorageGb);

public sealed record PremiumStatus(
    bool Active,
    string? Status,
    string? PlanId,
    DateTimeOffset? ExpiresAt,
    PremiumEntitlements Entitlements,
    bool Stale);

/// <param name="PriceMinor">Price in minor units, e.g. 1990 = 19.90.</param>
public sealed record PremiumPlan(
    string PlanId,
    string Title,
    int PeriodDays,
    long PriceMinor,
    string Currency,
    bool Purchasable)
{
    /// <summary>
    /// Decimal division with the "0.##" format drops trailing zeros, so 1990 with currency "EUR"
    /// gives "19.9 EUR" and 2000 gives "20 EUR".
    /// </summary>
    public string PriceText => $"{PriceMinor / 100m:0.##} {Currency}";
}
