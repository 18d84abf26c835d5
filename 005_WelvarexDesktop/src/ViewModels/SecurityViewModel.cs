using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Drives the Security tab: the two-factor lifecycle, a recovery e-mail, and
/// the password itself.
/// </summary>
public sealed class SecurityViewModel
{
    private readonly ISecurityService _security;

    /// <summary>
    /// The new password, held while a completed change still waits for a
    /// reconnect under it.
    /// </summary>
    private string? _pendingPassword;

    private readonly IDialogService? _dialogs;

    /// <summary>True when the service asked for the current address's code.</summary>
    public bool OldCodeNeeded { get; private set; }

    /// <summary>
    /// Codes shown once after enabling two-factor authentication.
    /// </summary>
    public IReadOnlyList<string> RecoveryCodes { get; private set; } = [];

    /// <summary>
    /// Which section the visible message belongs to, so a failure in one
    /// section is not shown against another.
    /// </summary>
    public string NoticeSection { get; private set; } = string.Empty;

    /// <summary>
    /// The dialog service is optional; without one, ForgotPasswordAsync reports false and shows
    /// nothing.
    /// </summary>
    public SecurityViewModel(Account account, ISecurityService security, IDialogService? dialogs = null)
    {
        Account = account;
        _security = security;
        _dialogs = dialogs;
    }

    /// <summary>
    /// Opens the password recovery dialog for this account, when a dialog
    /// service is available.
    /// </summary>
    public async Task<bool> ForgotPasswordAsync()
    {
        if (_dialogs is null) return false;
        // ConfigureAwait(true) here and throughout resumes on the captured context, so state
        // changes and Changed happen there.
        return await _dialogs.ShowPasswordRecoveryAsync(Account.Email, Account.FmpxHost, Account.FmpxPort).ConfigureAwait(true);
    }

    public Account Account { get; }
    public event System.Action? Changed;

    /// <summary>The current two-factor state, or <see langword="null"/> before it is loaded.</summary>
    public TwoFactorStatus? TwoFactor { get; private set; }

    /// <summary>The current recovery e-mail state, or <see langword="null"/> before it is loaded.</summary>
    public RecoveryEmailStatus? RecoveryEmail { get; private set; }

    /// <summary>The enrollment awaiting its confirming code, if any.</summary>
    public TwoFactorEnrollment? Enrollment { get; private set; }

    /// <summary>Whether a code has been sent to the recovery address.</summary>
    public bool EmailCodeSent { get; private set; }

    /// <summary>True when a changed password waits for a reconnect.</summary>
    public bool NeedsReconnect => _pendingPassword is not null;

    /// <summary>True while a server call is running.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>A confirmation to show the user, or <see langword="null"/>.</summary>
    public string? Notice { get; private set; }

    /// <summary>True when <see cref="Notice"/> reports a failure.</summary>
    public bool IsError { get; private set; }

    /// <summary>
    /// Reads both states. A failure here is shown but does not clear either
    /// state already known.
    /// </summary>
    public async Task LoadAsync() => await RunAsync(string.Empty, async () =>
    {
        // Each state is assigned only after its call returns. If the first call throws,
        // RecoveryEmail is not read at all and keeps its earlier value.
        TwoFactor = await _security.GetTwoFactorAsync(Account.Id).ConfigureAwait(true);
        RecoveryEmail = await _security.GetRecoveryEmailAsync(Account.Id).ConfigureAwait(true);
        // A change already pending on the server reopens the code panel after a reload.
        EmailCodeSent = RecoveryEmail?.PendingChange == true;
        // Null tells RunAsync there is no result message, so the notice stays cleared.
        return null;
    }).ConfigureAwait(true);

    /// <summary>
    /// Changes the password; a code from the authenticator app is required
    /// when two-factor authentication is enabled.
    /// </summary>
    public async Task<bool> ChangePasswordAsync(string current, string next, string confirm, string? otp)
    {
        // The checks run in this order and only the first failure is shown. A mismatched
        // confirmation is reported before a reused password.
        if (string.IsNullOrEmpty(current)) return Say("password", "Enter your current password.", error: true);
        if (string.IsNullOrEmpty(next)) return Say("password", "Enter a new password.", error: true);
        if (next != confirm) return Say("password", "The new password and its confirmation differ.", error: true);
        // This is ordinal, case-sensitive equality. A new password that differs only in letter
        // case passes.
        if (next == current) return Say("password", "The new password must differ from the current one.", error: true);
        // While TwoFactor is still null, no code is required here and the service decides.
        if (TwoFactor is { Enabled: true } && string.IsNullOrWhiteSpace(otp))
        {
            return Say("password", "Enter the code from your authenticator app.", error: true);
        }

        // This is set only inside the work. A result that is not done, or a caught exception,
        // leaves it false.
        var changed = false;
        await RunAsync("password", async () =>
        {
            var result = await _security.ChangePasswordAsync(Account.Id, current, next, otp).ConfigureAwait(true);
            if (result.Result.IsDone)
            {
                changed = true;

                // Not signed in again under the new password: keep it for ReconnectAsync.
                _pendingPassword = result.SignedIn ? null : next;
            }
            return result.Result;
        }).ConfigureAwait(true);

        return changed;
    }

    /// <summary>Completes a deferred change by connecting under the new password.</summary>
    public async Task<bool> ReconnectAsync(string? otp)
    {
        // With no pending password this returns false without touching the notice.
        var password = _pendingPassword;
        if (password is null) return false;
        var ok = false;
        await RunAsync("password", async () =>
        {
            var result = await _security.ReconnectAsync(Account.Id, password, otp).ConfigureAwait(true);
            if (result.IsDone)
            {
                // The password is cleared only on success, so a failed reconnect can be retried
                // with the same password.
                _pendingPassword = null;
                ok = true;
            }
            return result;
        }).ConfigureAwait(true);
        return ok;
    }

    /// <summary>Enables two-factor authentication; the user then confirms a code.</summary>
    public async Task BeginTwoFactorAsync()
    {
        // Earlier codes are cleared before the call, so they are gone even if enrollment fails.
        RecoveryCodes = [];
        await RunAsync("twofactor", async () =>
        {
            Enrollment = await _security.BeginTwoFactorAsync(Account.Id).ConfigureAwait(true);
            // The status is read again so TwoFactor reflects the state after enrollment began.
            TwoFactor = await _security.GetTwoFactorAsync(Account.Id).ConfigureAwait(true);
            return null;
        }).ConfigureAwait(true);
    }

    /// <summary>Confirms the first code; the service returns new recovery codes.</summary>
    public async Task<bool> ConfirmTwoFactorAsync(string code)
    {
        // A code of only whitespace counts as missing. Otherwise the code is sent untrimmed.
        if (string.IsNullOrWhiteSpace(code))
        {
            return Say("twofactor", "Enter the 6-digit code from the app.", error: true);
        }
        var ok = false;
        await RunAsync("twofactor", async () =>
        {
            var confirmation = await _security.ConfirmTwoFactorAsync(Account.Id, code).ConfigureAwait(true);
            if (confirmation.Result.IsDone)
            {
                ok = true;
                Enrollment = null;
                // These codes stay visible until DismissRecoveryCodes, a new enrollment or a
                // successful disable clears them.
                RecoveryCodes = confirmation.RecoveryCodes;
                TwoFactor = await _security.GetTwoFactorAsync(Account.Id).ConfigureAwait(true);
            }
            return confirmation.Result;
        }).ConfigureAwait(true);
        return ok;
    }

    /// <summary>Clears the message shown to the user.</summary>
    public void ClearNotice()
    {
        // IsError and NoticeSection keep their values; the next message sets them again.
        Notice = null;
        Changed?.Invoke();
    }

    /// <summary>Abandons an enrollment that was started but never confirmed.</summary>
    public void CancelEnrollment()
    {
        Enrollment = null;
        Notice = null;
        Changed?.Invoke();
    }

    /// <summary>Removes the codes panel once the user has acknowledged them.</summary>
    public void DismissRecoveryCodes()
    {
        RecoveryCodes = [];
        Changed?.Invoke();
    }

    /// <summary>Switches two-factor authentication off using a current code.</summary>
    public async Task<bool> DisableTwoFactorAsync(string code, string password)
    {
        // Both values are always required here, whatever the two-factor state.
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrEmpty(password))
        {
            return Say("twofactor", "Enter the authenticator code and your password.", error: true);
        }
        var ok = false;
        await RunAsync("twofactor", async () =>
        {
            var result = await _security.DisableTwoFactorAsync(Account.Id, code, password).ConfigureAwait(true);
            if (result.IsDone)
            {
                ok = true;
                RecoveryCodes = [];
                TwoFactor = await _security.GetTwoFactorAsync(Account.Id).ConfigureAwait(true);
            }
            return result;
        }).ConfigureAwait(true);
        return ok;
    }

    /// <summary>The address waiting for the current address's code.</summary>
    private string _pendingEmail = string.Empty;

    /// <summary>The pending address as typed, for the confirm panel.</summary>
    public string PendingNewEmail => _pendingEmail;

    /// <summary>
    /// Asks for a code to be sent to a different recovery address.
    /// </summary>
    /// <remarks>
    /// The first request may be answered with
    /// <see cref="SecurityOutcome.OldAddressCodeRequired"/>. The caller shows
    /// the prompt and calls again with the code from the current address; the
    /// pending address is kept across that round trip.
    /// </remarks>
    public async Task<bool> RequestEmailAsync(string email, string? oldCode = null)
    {
        // This runs before the address is validated. While a code is expected, any call without
        // one is refused, even one for a different address.
        if (OldCodeNeeded && string.IsNullOrWhiteSpace(oldCode))
        {
            return Say("email", "Enter the code from the e-mail at the current address.", error: true);
        }
        // The address is trimmed before it is checked and sent. The comparison with the mailbox
        // ignores case.
        email = email.Trim();
        if (!LooksLikeEmail(email)) return Say("email", "Enter a valid e-mail address.", error: true);
        if (string.Equals(email, Account.Email, StringComparison.OrdinalIgnoreCase))
        {
            return Say("email", "The second e-mail must differ from this mailbox.", error: true);
        }

        var ok = false;
        await RunAsync("email", async () =>
        {
            var result = await _security.RequestRecoveryEmailAsync(Account.Id, email, oldCode: oldCode).ConfigureAwait(true);
            if (result.IsDone)
            {
                ok = true;
                OldCodeNeeded = false;
                EmailCodeSent = true;
            }
            else if (result.Outcome == SecurityOutcome.OldAddressCodeRequired)
            {
                // Returning null keeps this prompt as a non-error notice. Passing the result on
                // would make RunAsync mark it as a failure, since it is not done.
                OldCodeNeeded = true;
                _pendingEmail = email;
                Notice = result.Message;
                IsError = false;
                return null;
            }
            else if (result.Outcome is SecurityOutcome.SecondEmailRejected or SecurityOutcome.TooManyAttempts
                     && oldCode is not null)
            {
                // The code the user typed was the problem, not the request.
                OldCodeNeeded = result.Outcome == SecurityOutcome.SecondEmailRejected;
            }
            return result;
        }).ConfigureAwait(true);
        return ok;
    }

    /// <summary>Confirms the code sent to the recovery address.</summary>
    public async Task<bool> ConfirmEmailAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return Say("email", "Enter the code from the e-mail.", error: true);
        }
        var ok = false;
        await RunAsync("email", async () =>
        {
            var result = await _security.ConfirmRecoveryEmailAsync(Account.Id, code).ConfigureAwait(true);
            if (result.IsDone)
            {
                ok = true;
                EmailCodeSent = false;
                RecoveryEmail = await _security.GetRecoveryEmailAsync(Account.Id).ConfigureAwait(true);
            }
            else if (result.Outcome is SecurityOutcome.CodeMismatch or SecurityOutcome.TooManyAttempts)
            {
                // Both end the pending change, so the panel is dismissed.
                EmailCodeSent = false;
            }
            return result;
        }).ConfigureAwait(true);
        return ok;
    }

    /// <summary>Abandons a requested code without changing anything.</summary>
    public void CancelEmailCode()
    {
        EmailCodeSent = false;
        OldCodeNeeded = false;
        Notice = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Removes the recovery e-mail; the password confirms it, together with a
    /// code when two-factor authentication is on.
    /// </summary>
    public async Task<bool> RemoveEmailAsync(string code, string password)
    {
        // The password is always needed. The code is needed only when two-factor is known to be
        // on; otherwise it is passed on as given, possibly empty.
        if (string.IsNullOrEmpty(password))
        {
            return Say("email", "Enter your password to remove the second e-mail.", error: true);
        }
        if (TwoFactor is { Enabled: true } && string.IsNullOrWhiteSpace(code))
        {
            return Say("email", "Enter the code from your authenticator app.", error: true);
        }
        var ok = false;
        await RunAsync("email", async () =>
        {
            var result = await _security.RemoveRecoveryEmailAsync(Account.Id, code, password).ConfigureAwait(true);
            if (result.IsDone)
            {
                ok = true;
                EmailCodeSent = false;
                RecoveryEmail = await _security.GetRecoveryEmailAsync(Account.Id).ConfigureAwait(true);
            }
            return result;
        }).ConfigureAwait(true);
        return ok;
    }

    /// <summary>A cheap local check; the server validates the rest.</summary>
    private static bool LooksLikeEmail(string value) =>
        value.Length is > 3 and <= 254
        && !value.Contains(' ')
        && value.IndexOf('@') is var at && at > 0
        && at == value.LastIndexOf('@')
        && value.IndexOf('.', at) > at + 1
        && !value.EndsWith('.');

    /// <summary>
    /// This always returns false, so a validation failure can be returned directly as the method's
    /// result.
    /// </summary>
    private bool Say(string section, string text, bool error)
    {
        NoticeSection = section;
        Notice = text;
        IsError = error;
        Changed?.Invoke();
        return false;
    }

    /// <summary>
    /// The notice is cleared and the section set before any work, so an old message never lingers
    /// beside a new call. Exceptions outside the filter propagate, but finally still clears IsBusy
    /// and raises Changed.
    /// </summary>
    private async Task RunAsync(string section, Func<Task<SecurityResult?>> work)
    {
        IsBusy = true;
        Notice = null;
        NoticeSection = section;
        Changed?.Invoke();
        try
        {
            var result = await work().ConfigureAwait(true);
            if (result is not null)
            {
                Notice = result.Message;
                // Any outcome that is not done is shown as an error, including informational ones,
                // unless the work returns null.
                IsError = !result.IsDone;
            }
        }
        catch (Exception ex) when (ex is WelvarexException or IOException or TimeoutException)
        {
            // The net for a failure the service did not turn into a SecurityResult.
            Notice = ex.Message;
            IsError = true;
        }
        finally
        {
            // Changed is raised a second time so the view sees both the busy flag and the final
            // notice.
            IsBusy = false;
            Changed?.Invoke();
        }
    }
}
