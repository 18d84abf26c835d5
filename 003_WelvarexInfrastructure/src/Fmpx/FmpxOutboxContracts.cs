using System.Collections.Generic;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Result of queueing a message in the server's outbox.
/// </summary>
public sealed record FmpxOutboxSubmitResult(
    string QueueId,
    string MessageId,
    FmpxOutboxState State,
    bool Duplicate,
    ulong QueuedAtMs);

/// <summary>
/// Per-recipient delivery status.
/// </summary>
public sealed record FmpxRecipientStatus(
    string Address,
    FmpxRecipientState State,
    uint SmtpCode,
    string EnhancedCode,
    string Reason);

/// <summary>
/// Outbox queue status payload.
/// </summary>
public sealed record FmpxOutboxStatus(
    string QueueId,
    string MessageId,
    FmpxOutboxState State,
    uint Attempts,
    ulong NextAttemptAtMs,
    string LastError,
    IReadOnlyList<FmpxRecipientStatus> Recipients,
    ulong UpdatedAtMs)
{
    /// <summary>
    /// True once the entry has reached a terminal state (Sent, Partial, Failed, Cancelled).
    /// </summary>
    public bool IsFinal => State is FmpxOutboxState.Sent
            or FmpxOutboxState.Failed
            or FmpxOutboxState.Partial
            or FmpxOutboxState.Cancelled;
}

/// <summary>
/// Outbound send budgeting counters.
/// </summary>
public sealed record FmpxSendLimits(
    bool SendingEnabled,
    bool SendingReady,
    uint DailyLimit,
    uint DailyUsed,
    uint HourlyLimit,
    uint HourlyUsed,
    uint MaxRecipients,
    ulong MaxMessageBytes,
    ulong MaxAttachmentBytes,
    ulong WindowResetsAtMs);
