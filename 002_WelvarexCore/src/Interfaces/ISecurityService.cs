using Welvarex.Core.DTOs;

namespace Welvarex.Core.Interfaces;

public interface ISecurityService
{
    /// <summary>
    /// A password change always needs an OTP code, which is non-nullable here, unlike in
    /// ReconnectAsync.
    /// </summary>
    Task<PasswordChangeResult> ChangePasswordAsync(Guid accountId, string currentPassword, string newPassword, string otpCode, CancellationToken cancellationToken = default);
    /// <summary>
    /// The OTP code may be null for this call.
    /// </summary>
    Task<SecurityResult> ReconnectAsync(Guid accountId, string password, string? otpCode, CancellationToken cancellationToken = default);

    Task<TwoFactorStatus> GetTwoFactorAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task<TwoFactorEnrollment> BeginTwoFactorAsync(Guid accountId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Confirms the enrollment that BeginTwoFactorAsync started, using the code.
    /// </summary>
    Task<TwoFactorConfirmation> ConfirmTwoFactorAsync(Guid accountId, string code, CancellationToken cancellationToken = default);

    /// <summary>Turning 2FA off takes both a code and the account password.</summary>
    Task<SecurityResult> DisableTwoFactorAsync(Guid accountId, string code, string currentPassword, CancellationToken cancellationToken = default);

    Task<RecoveryEmailStatus> GetRecoveryEmailAsync(Guid accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Requests a recovery email change. When an existing address is replaced, the caller may pass
    /// its code as <paramref name="oldCode"/>.
    /// </summary>
    Task<SecurityResult> RequestRecoveryEmailAsync(Guid accountId, string email, CancellationToken cancellationToken = default, string? oldCode = null);
    /// <summary>
    /// Confirms a pending change made through RequestRecoveryEmailAsync.
    /// </summary>
    Task<SecurityResult> ConfirmRecoveryEmailAsync(Guid accountId, string code, CancellationToken cancellationToken = default);

    /// <summary>Removing the recovery email takes both the current code and the account password.</summary>
    Task<SecurityResult> RemoveRecoveryEmailAsync(Guid accountId, string code, string currentPassword, CancellationToken cancellationToken = default);
}
