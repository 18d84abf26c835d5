/*
 * Immutable positional records that only carry data between callers and contain no logic, so any
 * checks on their values happen in the code that creates or reads them. Being records, they
 * compare by value across every member.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Authentication;

namespace Welvarex.Infrastructure.Fmpx;

public sealed record FmpxTwoFactorStatus(
	bool Enabled,
	bool EnrollmentPending,
	uint RecoveryCodesRemaining);

public sealed record FmpxTwoFactorEnrollment(string SecretBase32, string OtpAuthUri);

/// <summary>
/// RecoveryCodes is typed as a read-only list, so holders of this record can read it but not add to
/// it through this property.
/// </summary>
public sealed record FmpxTwoFactorConfirmed(
	bool Ok,
	IReadOnlyList<string> RecoveryCodes);

public sealed record FmpxOpResult(
	bool Ok,
	string Reason,
	int RetryAfterSeconds);

public sealed record FmpxLoginApproval(
	uint Ctx,
	string RequestId,
	string Code,
	string Ip,
	string DeviceName,
	string Platform,
	long CreatedUnix,
	long ExpiresUnix);

public sealed record FmpxRecoveryEmail(
	string MaskedEmail,
	bool Verified,
	bool PendingChange);
