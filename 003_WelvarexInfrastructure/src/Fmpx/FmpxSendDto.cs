namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Стани листа в серверній черзі відправлення.
/// </summary>
public enum FmpxOutboxState
{
    /// <summary>
    /// Whole-message state; per-recipient results are in FmpxRecipientState.
    /// </summary>
    Unspecified = 0,
    Queued = 1,
    Sending = 2,
    Deferred = 3,
    Delivered = 4,
    Partial = 5,
    Failed = 6,
    Canceled = 7,
    Sent = Delivered,
    Cancelled = Canceled,
}

/// <summary>
/// Стани доставки окремому одержувачу.
/// </summary>
public enum FmpxRecipientState
{
    Unspecified = 0,
    Pending = 1,
    Delivered = 2,
    Deferred = 3,
    Failed = 4,
    Suppressed = 5,
    Bounced = Suppressed,
}
