/*
 * Defines the outcomes of account-security operations and the records that carry them: a
 * SecurityResult holding an outcome, a message and an optional retry delay, plus results for
 * two-factor confirmation and password changes, and a login approval request.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Welvarex.Core.DTOs;

public enum SecurityOutcome
{
    Done,
    WrongCurrentPassword,
    WrongCode,
    TwoFactorRequired,
    PolicyViolation,
    RateLimited,
    NoPendingChange,
    TooManyAttempts,
    InvalidEmail,
    NotEnabled,
    AlreadyEnabled,
    OldCodeRequired,
    Failed,
    InvalidLogin,
    ServiceUnavailable,
    ServerRefused,
    Refused,
    TryAgain,
    CodeMismatch,
    /// <summary>
    /// Aliases share their target's value, so InvalidSecondFactor and SecondEmailRejected both
    /// equal WrongCode and cannot be told apart from it or from each other.
    /// </summary>
    WrongPassword = WrongCurrentPassword,
    OtpRequired = TwoFactorRequired,
    PasswordPolicy = PolicyViolation,
    InvalidSecondFactor = WrongCode,
    SecondEmailRejected = WrongCode,
    OldAddressCodeRequired = OldCodeRequired,
    Rejected = TooManyAttempts,
    Expired = TryAgain
}

public sealed record SecurityResult(
    SecurityOutcome Outcome,
    string Message,
    TimeSpan? RetryAfter = null)
{
    public bool IsDone => Outcome == SecurityOutcome.Done;
    /// <summary>
    /// Builds a success result whose message defaults to an empty string and whose RetryAfter stays
    /// null.
    /// </summary>
    public static SecurityResult Done(string message = "") => new(SecurityOutcome.Done, message);
}

public sealed record TwoFactorConfirmation(
    SecurityResult Result,
    IReadOnlyList<string> RecoveryCodes);

public sealed record PasswordChangeResult(SecurityResult Result, bool SignedIn);

public sealed record LoginApprovalRequest(
    Guid AccountId,
    string AccountEmail,
    string RequestId,
    string Code,
    string Ip,
    string DeviceName,
    string Platform,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt);
