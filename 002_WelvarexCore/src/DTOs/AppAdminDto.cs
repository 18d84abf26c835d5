/*
 * Defines immutable records passed around for account registration, two-factor authentication and
 * recovery email status. They only carry values, except for the computed HasEmail property on
 * RecoveryEmailStatus.
 */
using System;
using System.Collections.Generic;

namespace Welvarex.Core.DTOs;

//Registration
public sealed record RegistrationInfo(bool Enabled, IReadOnlyList<string> Domains,
                                      IReadOnlyList<RegistrationPlan> Plans);

public sealed record RegistrationRequest(string Username, string Domain, string Password,
                                         string PersonalEmail, string ActivationType);

/// <summary>
/// Result of placing a registration order.
/// </summary>
public sealed record RegistrationOrder(
    bool Ok, RegistrationProblem Problem, string Message, TimeSpan? RetryAfter,
    string RegistrationId, string Address, string PaymentUrl, long AmountMinor, string Currency,
    DateTimeOffset? ExpiresAt, RegistrationState State, string Reason);

//Two-factor auth
public sealed record TwoFactorStatus(bool Enabled, bool EnrollmentPending, int RecoveryCodesRemaining);

/// <summary>
/// Holds the enrollment secret alongside an otpauth URI string; the record does not build or check
/// either one from the other.
/// </summary>
public sealed record TwoFactorEnrollment(string Secret, string OtpAuthUri);

//Recovery email
public sealed record RecoveryEmailStatus(string MaskedEmail, bool Verified, bool PendingChange)
{
    /// <summary>
    /// True for any non-empty masked email; a null or empty MaskedEmail reads as no recovery email,
    /// whatever Verified or PendingChange say.
    /// </summary>
    public bool HasEmail => !string.IsNullOrEmpty(MaskedEmail);
}
