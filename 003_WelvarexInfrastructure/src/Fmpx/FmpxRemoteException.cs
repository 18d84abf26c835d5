/*
 * Represents an error returned by the server, keeping its code, reason string and optional retry
 * delay alongside a user-facing message that Describe builds once in the constructor. The Is…
 * properties let callers branch on known reasons without parsing the message text. Describe is
 * public and static, so the same wording can be produced without an exception instance.
 */
namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// An error that came back from the server over FMPX. Surfaced as a
/// <see cref="Core.Exceptions.WelvarexException"/> so the existing error toasts
/// work unchanged.
/// </summary>
public sealed class FmpxRemoteException : Core.Exceptions.WelvarexException
{
    /// <summary>Machine-readable code (<see cref="FmpxErrorCode"/> value).</summary>
    public FmpxErrorCode Code { get; }

    /// <summary>Specific reason such as <c>authentication failed</c>.</summary>
    public string Reason { get; }

    /// <summary>How long the client must wait before retrying, if the server
    /// said so on this error; <c>null</c> when it did not.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// The message is fixed here from the arguments, so it matches Code and Reason for the
    /// exception's whole life.
    /// </summary>
    public FmpxRemoteException(FmpxErrorCode code, string reason, TimeSpan? retryAfter)
        : base(Describe(code, reason, retryAfter))
    {
        Code = code;
        Reason = reason;
        RetryAfter = retryAfter;
    }

    /// <summary>Sign-in states that arrive as UNAUTHENTICATED with a specific reason.
    /// The credentials are valid, so these need a second factor or a new sign-in
    /// rather than a "wrong password" message.</summary>
    public bool IsTwoFactorRequired => Code == FmpxErrorCode.Unauthenticated && Reason == "two_factor_required";
    /// <summary>
    /// Each of these four requires both the Unauthenticated code and an exact reason, so the same
    /// reason under another code leaves all of them false.
    /// </summary>
    public bool IsTwoFactorInvalid => Code == FmpxErrorCode.Unauthenticated && Reason == "two_factor_invalid";
    public bool IsPasswordChanged => Code == FmpxErrorCode.Unauthenticated && Reason == "password_changed";
    public bool IsDeviceRevoked => Code == FmpxErrorCode.Unauthenticated && Reason == "device_revoked";

    /// <summary>Reasons meaning sending needs a Premium subscription.</summary>
    public bool IsPremiumRequired => Reason is "subscription_required" or "sending_disabled";

    /// <summary>Reasons meaning a service is not ready right now and a later retry may succeed.</summary>
    public bool IsTryLater => Reason is "sending_not_ready" or "vmail_unavailable" or "domain_setup_pending"
        or "payments_unavailable" or "domain_dns_missing" or "dns_provider_unavailable"
        or "dkim_unavailable" or "db_unavailable" or "payment_provider_unavailable";

    /// <summary>
    /// Like IsPremiumRequired and IsTryLater, this and IsMailboxBlocked test the reason alone, so
    /// they hold under any error code.
    /// </summary>
    public bool IsOrderPending => Reason == "order_pending";

    public bool IsMailboxBlocked => Reason == "mailbox_blocked";

    /// <summary>
    /// Arms are tried top to bottom, and the reason-only arms come first, so they win under any
    /// code: (Unauthenticated, mailbox_blocked) yields the blocked-mailbox text, not a sign-in
    /// message. Under Unauthenticated, an empty reason or "authentication failed" gives the plain
    /// wrong-password text, while any other reason is echoed, so locked gives "Wrong address or
    /// password (server said: locked)." RateLimited names the wait only when retryAfter has a
    /// value. InvalidArgument, Internal and Unavailable include the reason only when it is not
    /// blank, and anything left gets the generic text.
    /// </summary>
    public static string Describe(FmpxErrorCode code, string reason, TimeSpan? retryAfter) => (code, reason) switch
    {
        (_, "subscription_required") or (_, "sending_disabled")
            => "Sending mail requires Premium. Open Settings → Premium to upgrade.",
        (_, "sender_not_allowed")
            => "This sender address is not allowed for the account.",
        (_, "too_many_recipients")
            => "Too many recipients.",
        (_, "no_recipients")
            => "Add at least one recipient.",
        (_, "all_recipients_suppressed")
            => "None of the recipient addresses are valid.",
        (_, "send_limit_exceeded") or (_, "daily_limit") or (_, "hourly_limit")
            => "The sending limit has been reached. Try again later.",
        (_, "dkim_unavailable") or (_, "domain_dns_missing") or (_, "sending_not_ready")
        or (_, "domain_setup_pending") or (_, "dns_provider_unavailable") or (_, "db_unavailable")
            => "Sending is temporarily unavailable; the message stays queued and will be retried.",
        (_, "unknown_plan") or (_, "plan_not_purchasable")
            => "This plan is not available. Refresh the plan list.",
        (_, "order_pending")
            => "You already have an open order. Use its payment link or wait until it expires.",
        (_, "vmail_unavailable") or (_, "payments_unavailable") or (_, "payment_provider_unavailable")
            => "The payment service is temporarily unavailable. Try again later.",
        (_, "plan_unavailable")
            => "The order no longer exists at the payment provider. Create a new one.",
        (_, "already_active")
            => "Premium is already active.",
        (_, "domain_info_unavailable")
            => "The domain information is temporarily unavailable. Try again later.",
        (_, "domain_not_found")
            => "This domain was not found.",
        (_, "domain_not_renewable")
            => "This domain has no expiry date, so it cannot be renewed here.",
        (_, "mailbox_blocked")
            => "This mailbox is blocked and cannot send mail.",
        (_, "unknown_order")
            => "The order was not found.",
        (_, "unsupported_operation") or (_, "autorenew_unsupported") or (_, "history_unsupported") or (_, "telegram_link_unsupported")
            => "This operation is not supported yet.",

        (FmpxErrorCode.Unauthenticated, "two_factor_required")
            => "Enter the code from your authenticator app.",
        (FmpxErrorCode.Unauthenticated, "two_factor_invalid")
            => "The authentication code is wrong or expired.",
        (FmpxErrorCode.Unauthenticated, "password_changed")
            => "The password was changed. Sign in again.",
        (FmpxErrorCode.Unauthenticated, "device_revoked")
            => "This device was disconnected from the account.",
        (FmpxErrorCode.Unauthenticated, "" or "authentication failed")
            => "Wrong address or password.",
        (FmpxErrorCode.Unauthenticated, _)
            => $"Wrong address or password (server said: {reason}).",
        (FmpxErrorCode.RateLimited, _) when retryAfter is { } wait
            => $"Too many attempts. Try again in {FormatWait(wait)}.",
        (FmpxErrorCode.RateLimited, _)
            => "Too many attempts. Try again later.",
        (FmpxErrorCode.PermissionDenied, _)
            => "The account is not allowed to do this (it may require a password change in webmail).",
        (FmpxErrorCode.LimitExceeded, _)
            => "The server limit was exceeded (the item may be too large).",
        (FmpxErrorCode.NotFound, _)
            => "The item no longer exists on the server.",
        (FmpxErrorCode.InvalidArgument, _)
            => string.IsNullOrWhiteSpace(reason) ? "The server rejected the request." : $"The server rejected the request: {reason}.",
        (FmpxErrorCode.Unsupported, _)
            => "The server does not support this operation.",
        (FmpxErrorCode.Internal or FmpxErrorCode.Unavailable, _)
            => string.IsNullOrWhiteSpace(reason) ? "The mail backend is temporarily unavailable. Try again later." : $"The mail backend is temporarily unavailable ({reason}). Try again later.",
        _ => "The server reported an error.",
    };

    /// <summary>
    /// Rounds up and picks one unit. An hour or more gives hours, so 61 minutes reads "2 h". Ninety
    /// seconds or more gives minutes, so 100 seconds reads "2 min" and 59 minutes reads "59 min".
    /// Anything shorter gives seconds, never below 1, so 0.2 seconds reads "1 s".
    /// </summary>
    private static string FormatWait(TimeSpan wait)
    {
        // The :0 format prints the rounded-up value as a whole number without decimals.
        if (wait.TotalMinutes >= 60) return $"{Math.Ceiling(wait.TotalHours):0} h";
        if (wait.TotalSeconds >= 90) return $"{Math.Ceiling(wait.TotalMinutes):0} min";

        var seconds = Math.Max(1, Math.Ceiling(wait.TotalSeconds));
        return $"{seconds:0} s";
    }
}
