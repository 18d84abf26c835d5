/*
 * Exposes account security settings (password change, signing in again after token revocation,
 * two-factor setup and removal, and a recovery e-mail) by calling an FMPX session manager and
 * client, then turning their answers into SecurityResult-based DTOs. Each async public method
 * looks up the account in the repository and rejects a missing or non-Welvarex account. It then
 * calls the session manager directly, or gets an FmpxClient from it. A generic wrapper catches
 * server refusals raised as FmpxRemoteException. Those refusals, and non-Ok status results, go
 * through one shared table that maps reason strings to outcomes, user-facing text and optional
 * retry delays. Other exceptions, and every exception from the read-only queries and from starting
 * enrollment, reach the caller.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Turns FMPX security calls into SecurityResult outcomes for the UI. Every operation first checks
/// that the account exists and uses the Welvarex protocol.
/// </summary>
public sealed class FmpxSecurityService : ISecurityService
{
    /// <summary>
    /// Used only to read the account's protocol before any server call.
    /// </summary>
    private readonly IAccountRepository _accounts;
    /// <summary>
    /// Supplies both the direct password and reconnect calls and the per-account FmpxClient used by
    /// the two-factor and recovery e-mail methods.
    /// </summary>
    private readonly FmpxSessionManager _sessions;

    public FmpxSecurityService(IAccountRepository accounts, FmpxSessionManager sessions)
    {
        _accounts = accounts;
        _sessions = sessions;
    }

    // ----- password -----

    public async Task<PasswordChangeResult> ChangePasswordAsync(
        Guid accountId, string currentPassword, string newPassword, string? otpCode, CancellationToken cancellationToken)
    {
        // The password call goes straight to the session manager rather than through ClientAsync,
        // so the account check has to be done here explicitly.
        await EnsureFmpxAsync(accountId, cancellationToken).ConfigureAwait(false);
        // Guarded yields either the call's value or a caught refusal, never both. A refusal is
        // handled first because the value is only a default in that case.
        var (outcome, remote) = await Guarded(
                () => _sessions.ChangePasswordAsync(accountId, currentPassword, newPassword, otpCode, cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);
        // A refusal passes the exception itself to Failure so its RetryAfter and Message can be
        // used. The revoked flag is reported as false.
        if (remote != null) return new PasswordChangeResult(Failure(remote.Reason, remote), false);

        // The session manager returns the status result paired with a flag saying whether tokens
        // were revoked.
        var (result, revoked) = outcome;
        // Only the Ok branch passes the revoked flag through; every other status reports false.
        // For RateLimited with RetryAfterSeconds 90, Retry gives 90 s and the text reads "Try
        // again in 2 min". Statuses with no branch fall to Failure without an exception, so no
        // server message is used.
        return result.Status switch
        {
            FmpxChangePasswordStatus.Ok => new PasswordChangeResult(
                SecurityResult.Done(revoked
                    ? "Password changed."
                    : "Password changed. Sign in again with the new password."),
                revoked),
            FmpxChangePasswordStatus.BadCurrent => new PasswordChangeResult(
                new SecurityResult(SecurityOutcome.WrongPassword, "The current password is wrong."), false),
            FmpxChangePasswordStatus.TwoFactorRequired => new PasswordChangeResult(
                new SecurityResult(SecurityOutcome.OtpRequired,
                    "Enter the code from your authenticator app."), false),
            FmpxChangePasswordStatus.PolicyViolation => new PasswordChangeResult(
                new SecurityResult(SecurityOutcome.PolicyViolation, DescribePolicy(result.Reason)), false),
            FmpxChangePasswordStatus.RateLimited => new PasswordChangeResult(
                new SecurityResult(SecurityOutcome.RateLimited,
                    RateLimitedText(result.RetryAfterSeconds),
                    Retry(result.RetryAfterSeconds)), false),
            _ => new PasswordChangeResult(Failure(result.Reason), false)
        };
    }

    // ----- credentials (inline after the server revokes the tokens) -----

    public async Task<SecurityResult> ReconnectAsync(
        Guid accountId, string password, string? otpCode, CancellationToken cancellationToken)
    {
        await EnsureFmpxAsync(accountId, cancellationToken).ConfigureAwait(false);
        // Unlike the other operations, this does not use Guarded. Only the two filtered kinds of
        // FmpxRemoteException become results, and any other exception propagates.
        try
        {
            await _sessions.ReconnectAsync(accountId, password, otpCode, cancellationToken).ConfigureAwait(false);
            return SecurityResult.Done("Signed in.");
        }
        catch (FmpxRemoteException ex) when (ex.IsTwoFactorRequired || ex.IsTwoFactorInvalid)
        {
            // For a missing or invalid one-time code, the server's own exception message is shown
            // as is.
            return new SecurityResult(SecurityOutcome.WrongCode, ex.Message);
        }
        catch (FmpxRemoteException ex) when (ex.Code == FmpxErrorCode.Unauthenticated)
        {
            // An unauthenticated error gets fixed text, so the server's message does not reach the
            // UI.
            return new SecurityResult(SecurityOutcome.WrongPassword, "Wrong address or password.");
        }
    }

    // ----- two-factor authentication -----

    public async Task<TwoFactorStatus> GetTwoFactorAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // ClientAsync runs the account check before handing out the session's client.
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        var status = await client.GetTwoFactorStatusAsync(cancellationToken).ConfigureAwait(false);
        // RecoveryCodesRemaining is cast to int to fit the DTO.
        return new TwoFactorStatus(status.Enabled, status.EnrollmentPending, (int)status.RecoveryCodesRemaining);
    }

    public async Task<TwoFactorEnrollment> BeginTwoFactorAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        // This call is not wrapped in Guarded, so any refusal such as already_enabled reaches the
        // caller as an exception rather than a SecurityResult.
        var enrollment = await client.EnableTwoFactorAsync(cancellationToken).ConfigureAwait(false);
        // A null or empty secret is treated as an error because enrollment cannot continue without
        // it.
        if (string.IsNullOrEmpty(enrollment.SecretBase32))
            throw new WelvarexException("The server did not return a 2FA secret.");
        return new TwoFactorEnrollment(enrollment.SecretBase32, enrollment.OtpAuthUri);
    }

    public async Task<TwoFactorConfirmation> ConfirmTwoFactorAsync(
        Guid accountId, string code, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        // Refusals such as invalid_code or no_pending_enrollment come back as the second tuple
        // element instead of being thrown.
        var (confirmed, remote) = await Guarded(
                () => client.ConfirmTwoFactorAsync(code, cancellationToken), cancellationToken)
            .ConfigureAwait(false);
        // Recovery codes are handed out only on success, so both failure paths return an empty
        // array.
        if (remote != null)
            return new TwoFactorConfirmation(Failure(remote.Reason, remote), Array.Empty<string>());
        // A non-Ok answer without an exception is always reported as a wrong or expired code,
        // whatever the server's reason.
        return confirmed.Ok
            ? new TwoFactorConfirmation(SecurityResult.Done("Two-factor authentication is on."), confirmed.RecoveryCodes)
            : new TwoFactorConfirmation(
                new SecurityResult(SecurityOutcome.WrongCode, "The code is wrong or expired."),
                Array.Empty<string>());
    }

    public async Task<SecurityResult> DisableTwoFactorAsync(
        Guid accountId, string code, string currentPassword, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        // RunAsync covers the three cases: success text, a caught refusal, or a non-Ok result with
        // its reason.
        return await RunAsync(
                () => client.DisableTwoFactorAsync(code, currentPassword, cancellationToken),
                "Two-factor authentication is off.",
                cancellationToken)
            .ConfigureAwait(false);
    }

    // ----- recovery e-mail -----

    public async Task<RecoveryEmailStatus> GetRecoveryEmailAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        var status = await client.GetRecoveryEmailAsync(cancellationToken).ConfigureAwait(false);
        return new RecoveryEmailStatus(status.MaskedEmail, status.Verified, status.PendingChange);
    }

    /// <summary>
    /// oldCode comes after the token and is passed through unchanged. The server may refuse with
    /// old_email_code_required until it is supplied.
    /// </summary>
    public async Task<SecurityResult> RequestRecoveryEmailAsync(
        Guid accountId, string email, CancellationToken cancellationToken, string? oldCode = null)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        return await RunAsync(
                () => client.RequestRecoveryEmailAsync(email, cancellationToken, oldCode),
                "We sent an 8-digit code to that address.",
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<SecurityResult> ConfirmRecoveryEmailAsync(
        Guid accountId, string code, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        return await RunAsync(
                () => client.ConfirmRecoveryEmailAsync(code, cancellationToken),
                "The second e-mail is confirmed.",
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<SecurityResult> RemoveRecoveryEmailAsync(
        Guid accountId, string code, string currentPassword, CancellationToken cancellationToken)
    {
        var client = await ClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        return await RunAsync(
                () => client.RemoveRecoveryEmailAsync(code, currentPassword, cancellationToken),
                "The second e-mail was removed.",
                cancellationToken)
            .ConfigureAwait(false);
    }

    // ----- helpers -----

    private async Task EnsureFmpxAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // Every public operation passes through here, so a missing account or a non-Welvarex
        // account fails before any request reaches the server.
        var account = await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false)
                      ?? throw new WelvarexException("Account not found.");
        // Only the protocol is checked here; whether a session exists is left to the session
        // manager.
        if (account.Protocol != AccountProtocol.Welvarex)
            throw new OperationNotSupportedException(
                "Password and two-factor settings are available for Welvarex (FMPX) accounts only.");
    }

    /// <summary>
    /// GetClientAsync is reached only after EnsureFmpxAsync succeeds, so no session is asked for on
    /// a missing or non-Welvarex account.
    /// </summary>
    private async Task<FmpxClient> ClientAsync(Guid accountId, CancellationToken cancellationToken)
    {
        await EnsureFmpxAsync(accountId, cancellationToken).ConfigureAwait(false);
        return await _sessions.GetClientAsync(accountId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by operations whose client call returns FmpxOpResult. Only the success text differs
    /// between callers.
    /// </summary>
    private static async Task<SecurityResult> RunAsync(
        Func<Task<FmpxOpResult>> call,
        string doneText,
        CancellationToken cancellationToken)
    {
        var (result, remote) = await Guarded(call, cancellationToken).ConfigureAwait(false);
        // A thrown refusal keeps its exception so its RetryAfter can win over any seconds value.
        if (remote != null) return Failure(remote.Reason, remote);
        // A non-Ok result has no exception, so its retry delay comes from RetryAfterSeconds. A
        // value of 0 means there is no delay.
        return result.Ok
            ? SecurityResult.Done(doneText)
            : Failure(result.Reason, retryAfterSeconds: result.RetryAfterSeconds);
    }

    /// <summary>
    /// Turns a refusal (rate limit, wrong code, ...) into a normal outcome the UI renders, while
    /// letting real transport / server failures propagate.
    /// </summary>
    private static async Task<(T Result, FmpxRemoteException? Refusal)> Guarded<T>(
        Func<Task<T>> call,
        CancellationToken cancellationToken)
    {
        // The exception filter runs before unwinding. Exceptions that IsRefusal rejects, and
        // exceptions of other types, propagate unchanged.
        try
        {
            return (await call().ConfigureAwait(false), null);
        }
        catch (FmpxRemoteException ex) when (IsRefusal(ex))
        {
            // The Result slot holds only a default on this path, so callers must test Refusal
            // before reading it.
            return (default!, ex);
        }
    }

    private static bool IsRefusal(FmpxRemoteException ex)
    {
        // Any exception with the RateLimited code counts as a refusal whatever its reason. Other
        // exceptions count only if their reason is in this list. Reasons such as
        // two_factor_invalid are absent, so they propagate from Guarded even though Failure has
        // text for them; that text applies to non-Ok results.
        return ex.Code == FmpxErrorCode.RateLimited || ex.Reason is
            "invalid_code" or "rate_limited" or "otp_required" or "bad_current" or "not_enabled"
            or "too_many_attempts" or "no_pending_change" or "already_enabled"
            or "no_pending_enrollment" or "invalid_email" or "old_email_code_required"
            or "invalid_old_code" or "upstream_unavailable";
    }

    /// <summary>
    /// Serves both paths: a caught refusal passes remote, and a non-Ok result passes
    /// retryAfterSeconds.
    /// </summary>
    private static SecurityResult Failure(string reason, FmpxRemoteException? remote = null, int retryAfterSeconds = 0)
    {
        // The exception's RetryAfter is preferred. If remote is null, or its RetryAfter is null,
        // seconds are converted instead, and 0 gives no delay.
        var retry = remote?.RetryAfter ?? Retry(retryAfterSeconds);
        // Only the rate_limited case and the fallback with an exception carry the retry delay. For
        // an unknown reason such as foo_bar with no exception, the text reads "The server refused
        // the request: foo bar.".
        return reason switch
        {
            "invalid_code" or "two_factor_invalid" or "no_pending_enrollment" => new SecurityResult(
                SecurityOutcome.WrongCode,
                reason == "no_pending_enrollment"
                    ? "Start the setup again: the previous secret is no longer pending."
                    : "The code is wrong or expired. Check the clock on your phone."),
            "otp_required" or "two_factor_required" => new SecurityResult(
                SecurityOutcome.OtpRequired, "Enter the code from your authenticator app."),
            "bad_current" => new SecurityResult(SecurityOutcome.WrongPassword, "The password is wrong."),
            "rate_limited" => new SecurityResult(SecurityOutcome.RateLimited, RateLimitedText(retry), retry),
            "too_many_attempts" => new SecurityResult(
                SecurityOutcome.TooManyAttempts, "Too many wrong codes. Request a new code."),
            "no_pending_change" => new SecurityResult(
                SecurityOutcome.NoPendingChange,
                "The code expired (it lives 15 minutes). Request a new one."),
            "invalid_email" => new SecurityResult(
                SecurityOutcome.InvalidEmail, "Enter a valid e-mail address that differs from this mailbox."),
            "old_email_code_required" => new SecurityResult(
                SecurityOutcome.OldCodeRequired,
                "We sent a code to your current second e-mail. Enter it to continue."),
            "invalid_old_code" => new SecurityResult(
                SecurityOutcome.WrongCode,
                "The code from the current address is wrong or expired. Start the change again."),
            "not_enabled" => new SecurityResult(SecurityOutcome.NotEnabled, "Two-factor authentication is not enabled."),
            "already_enabled" => new SecurityResult(SecurityOutcome.AlreadyEnabled, "Two-factor authentication is already enabled."),
            "upstream_unavailable" => new SecurityResult(
                SecurityOutcome.ServerRefused, "The server could not send the e-mail. Try again later."),
            "unsupported_operation" or "unsupported" => new SecurityResult(
                SecurityOutcome.ServerRefused, "This operation is not supported by the server yet."),
            _ => remote != null
                ? new SecurityResult(SecurityOutcome.ServerRefused, remote.Message, retry)
                : new SecurityResult(SecurityOutcome.ServerRefused,
                    string.IsNullOrWhiteSpace(reason) ? "The server refused the request." : $"The server refused the request: {reason.Replace('_', ' ')}.")
        };
    }

    /// <summary>
    /// Zero or negative seconds mean no delay is known, which makes RateLimitedText show its
    /// generic message.
    /// </summary>
    private static TimeSpan? Retry(int seconds) => seconds > 0 ? TimeSpan.FromSeconds(seconds) : null;

    /// <summary>
    /// Used where the server returns the delay as whole seconds instead of an exception's TimeSpan.
    /// </summary>
    private static string RateLimitedText(int seconds) => RateLimitedText(Retry(seconds));

    private static string RateLimitedText(TimeSpan? wait)
    {
        // Without a delay the message names no wait time.
        if (wait is not { } delay) return "Too many attempts. Try again later.";
        // Both units round up. For example, 61 s gives TotalMinutes of about 1.02, which shows as
        // "2 min"; 45 s shows as "45 s"; 59.2 s shows as "60 s".
        var text = delay.TotalMinutes >= 1
            ? $"{Math.Ceiling(delay.TotalMinutes):0} min"
            : $"{Math.Ceiling(delay.TotalSeconds):0} s";
        return $"Too many attempts. Try again in {text}.";
    }

    // Password-policy reasons returned by the password-change endpoint.
    public static string DescribePolicy(string? reason) => reason switch
    {
        "too_short" => "The new password is too short (at least 10 characters).",
        "too_long" => "The new password is too long (at most 256 bytes).",
        "insufficient_variety" => "Use at least two kinds of characters: lower case, upper case, digits, symbols.",
        "contains_login" => "The password must not contain the first part of your address.",
        "invalid_encoding" or "invalid_characters" => "The password contains characters that are not allowed.",
        "breached_or_common" => "This password is too common or appears in known leaks. Choose another one.",
        "breach_check_unavailable" => "The password could not be checked against leaks right now. Try again later.",
        "reused" => "You used this password recently. Choose a new one.",
        "same_as_current" => "The new password must differ from the current one.",
        _ => string.IsNullOrWhiteSpace(reason)
            ? "The new password does not meet the requirements."
            : $"The new password does not meet the requirements ({reason.Replace('_', ' ')})."
    };
}
