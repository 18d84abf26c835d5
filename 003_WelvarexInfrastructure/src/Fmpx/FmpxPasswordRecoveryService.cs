/*
 * Runs password recovery in two calls: StartAsync asks the server to send a recovery code, and
 * FinishAsync submits that code with the new password. Each call opens its own client through
 * FmpxSessionManager.OpenAsync and disposes it when the method returns. A server refusal can
 * arrive as a non-Ok result or as a thrown FmpxRemoteException. The two Failure overloads turn
 * both into a SecurityResult with user-facing text. Password-policy reasons are worded by
 * FmpxSecurityService.DescribePolicy.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Fmpx;

public sealed class FmpxPasswordRecoveryService : IPasswordRecoveryService
{
    private readonly FmpxSessionManager _sessions;
    public FmpxPasswordRecoveryService(FmpxSessionManager sessions) => _sessions = sessions;

    public async Task<SecurityResult> StartAsync(string host, int port, string login, CancellationToken cancellationToken)
    {
        // A login without '@' is rejected before any connection is opened, so "alice" returns
        // InvalidLogin without contacting the host.
        if (string.IsNullOrWhiteSpace(login) || !login.Contains('@'))
            return new SecurityResult(SecurityOutcome.InvalidLogin, "Enter your full Welvarex address.");

        // The await using disposes the client on every return path, including the caught-exception
        // branch. Only FmpxRemoteException is caught; any other exception propagates after
        // disposal.
        await using var client = await _sessions.OpenAsync(host, port, cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await client.RecoveryStartAsync(login, cancellationToken).ConfigureAwait(false);
            // The success text is chosen only from result.Ok, so the reply is the same whether or
            // not the address has a second e-mail.
            return result.Ok ? SecurityResult.Done(
                "If a second e-mail is set for this address, we sent an 8-digit code to it. It is valid for 15 minutes.")
                : Failure(result.Reason, result.RetryAfterSeconds);
        }
        catch (FmpxRemoteException exception)
        {
            return Failure(exception);
        }
    }

    public async Task<SecurityResult> FinishAsync(string host, int port, string login, RecoveryMethod method,
        string code, string newPassword, CancellationToken cancellationToken)
    {
        await using var client = await _sessions.OpenAsync(host, port, cancellationToken).ConfigureAwait(false);
        try
        {
            // Only EmailCode is sent as "email"; every other RecoveryMethod value is sent as
            // "2fa".
            var result = await client.RecoveryFinishAsync(login, method == RecoveryMethod.EmailCode ? "email" : "2fa",
                code, newPassword, cancellationToken).ConfigureAwait(false);
            return result.Ok ? SecurityResult.Done(
                "The password is changed. Every device was signed out; sign in with the new password.")
                : Failure(result.Reason, result.RetryAfterSeconds);
        }
        catch (FmpxRemoteException exception)
        {
            return Failure(exception);
        }
    }

    /// <summary>
    /// Blocked is reported the same way as RateLimited, through the "rate_limited" reason. A
    /// missing RetryAfter becomes 0, which the string overload treats as no known wait. Codes not
    /// listed pass the server's own reason string through.
    /// </summary>
    private static SecurityResult Failure(FmpxRemoteException exception) =>
        exception.Code switch
        {
            FmpxErrorCode.RateLimited or FmpxErrorCode.Blocked =>
                Failure("rate_limited", (int)(exception.RetryAfter?.TotalSeconds ?? 0)),
            FmpxErrorCode.Unsupported or FmpxErrorCode.Internal or FmpxErrorCode.Unavailable =>
                new SecurityResult(SecurityOutcome.ServiceUnavailable, "The service is temporarily unavailable. Try again later."),
            _ => Failure(exception.Reason, (int)(exception.RetryAfter?.TotalSeconds ?? 0)),
        };

    private static SecurityResult Failure(string reason, int retryAfterSeconds)
    {
        var wait = retryAfterSeconds > 0 ? TimeSpan.FromSeconds(retryAfterSeconds) : (TimeSpan?)null;
        // Policy reasons are checked before the switch, so a reason in PolicyReasons never falls
        // to the generic ServiceUnavailable arm.
        if (PolicyReasons.Contains(reason))
            return new SecurityResult(SecurityOutcome.PasswordPolicy, FmpxSecurityService.DescribePolicy(reason));
        // Any reason not listed here, including ones the server adds later, ends in the default
        // ServiceUnavailable result.
        return reason switch
        {
            "invalid_code" => new SecurityResult(SecurityOutcome.InvalidSecondFactor, "The code is wrong or expired."),
            "too_many_attempts" => new SecurityResult(SecurityOutcome.TooManyAttempts, "Too many wrong codes. Request a new code."),
            "rate_limited" => new SecurityResult(SecurityOutcome.RateLimited, WaitText(wait), wait),
            "invalid_login" => new SecurityResult(SecurityOutcome.InvalidLogin, "Enter your full Welvarex address."),
            _ => new SecurityResult(SecurityOutcome.ServiceUnavailable, "The request was not accepted. Check the details and try again."),
        };
    }

    /// <summary>
    /// Waits of a minute or more are rounded up to whole minutes, and shorter waits to whole
    /// seconds. For example, 90 s gives "2 min", 60 s gives "1 min" and 45 s gives "45 s".
    /// </summary>
    private static string WaitText(TimeSpan? wait) =>
        wait is null ? "Too many attempts. Try again later."
            : "Too many attempts. Try again in "
              + (wait.Value.TotalMinutes >= 1 ? $"{Math.Ceiling(wait.Value.TotalMinutes):0} min"
                 : $"{Math.Ceiling(wait.Value.TotalSeconds):0} s") + ".";

    /// <summary>
    /// Ordinal comparison makes the match exact and case-sensitive, so "Too_Short" is not treated
    /// as a policy reason.
    /// </summary>
    private static readonly HashSet<string> PolicyReasons = new(StringComparer.Ordinal)
    {
        "too_short", "too_long", "insufficient_variety", "contains_login", "invalid_encoding",
        "invalid_characters", "breached_or_common", "breach_check_unavailable", "reused", "same_as_current",
    };
}
