/*
 * Numeric codes for subscription and payment states. Zero is Unspecified in both enums, so an
 * unset protobuf field reads as neither None nor Created.
 */
namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Стани підписки.
/// </summary>
public enum FmpxSubscriptionStatus
{
    Unspecified = 0,
    None = 1,
    Active = 2,
    Expired = 3,
    Canceled = 4,
}

/// <summary>
/// Стани платежів.
/// </summary>
public enum FmpxPaymentState
{
    Unspecified = 0,
    Created = 1,
    Awaiting = 2,
    Paid = 3,
    Activated = 4,
    Unmatched = 5,
    Failed = 6,
    Refunded = 7,
    Expired = 8,
    Canceled = 9,
}
