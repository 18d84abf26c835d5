/*
 * Runs a forgot-password flow: check the typed address, ask the recovery service to send a code
 * (or skip sending when an authenticator code is used), then check the code and new password
 * locally before submitting them. Pages learn of state changes only through Changed, not through
 * property notifications. Both service calls go through RunAsync, which refuses overlapping calls
 * and turns known failures into an error Notice. Step moves from Identify to Verify to Done, and a
 * rejected code sends it back to Identify.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Desktop.ViewModels;

/// <summary>The forgot-password flow, host/port already known, no account needed.</summary>
public sealed class PasswordRecoveryViewModel
{
    public const int MinPasswordLength = 10;
    /// <summary>
    /// Cooldown started after each successful send, so ResendAt becomes the send time plus 60
    /// seconds.
    /// </summary>
    private static readonly TimeSpan ResendDelay = TimeSpan.FromSeconds(60);
    private readonly IPasswordRecoveryService _recovery;

    public PasswordRecoveryViewModel(IPasswordRecoveryService recovery, string host, int port, string login)
    {
        _recovery = recovery;
        Host = host;
        Port = port;
        Login = login?.Trim() ?? string.Empty;
    }

    /// <summary>Raised when the page should refresh. CanExecute isn't observable here.</summary>
    public event Action? Changed;

    public string Host { get; }
    public int Port { get; }
    public string Login { get; private set; }

    public RecoveryStep Step { get; private set; }
    public RecoveryMethod Method { get; private set; }

    public bool IsBusy { get; private set; }
    public string? Notice { get; private set; }

    /// <summary>True when <see cref="Notice"/> is a failure rather than an instruction.</summary>
    public bool IsError { get; private set; }

    /// <summary>When a fresh code may be requested again; <c>null</c> before one was sent.</summary>
    public DateTimeOffset? ResendAt { get; private set; }

    /// <summary>
    /// False before any code has been sent, because ResendAt is null then, and false while a call
    /// is running.
    /// </summary>
    public bool CanResend => ResendAt is { } at && DateTimeOffset.UtcNow >= at && !IsBusy;

    /// <summary>
    /// Rounded up so a locked resend never shows 0; for example, 12.3 seconds left shows 13, and a
    /// passed deadline clamps to 0.
    /// </summary>
    public int ResendSeconds => ResendAt is { } at
        ? (int)Math.Max(0, Math.Ceiling((at - DateTimeOffset.UtcNow).TotalSeconds))
        : 0;

    public void SelectMethod(RecoveryMethod method)
    {
        // Choosing the current method again keeps the notice and raises no event.
        if (Method == method) return;
        Method = method;
        Notice = null;
        Changed?.Invoke();
    }

    /// <summary>Continue from the address box.</summary>
    public async Task ContinueAsync(string login)
    {
        login = login.Trim();
        // Shape check only: at least 3 characters, with an '@' at neither end, so "a@b" passes.
        if (login.Length < 3 || !login.Contains('@') || login.StartsWith('@') || login.EndsWith('@'))
        {
            Fail("Enter your full Welvarex address, for example name@welvarex.example.");
            return;
        }
        // Stored before branching so that the later FinishAsync uses the trimmed address on both
        // paths.
        Login = login;
        if (Method == RecoveryMethod.Totp)
        {
            // No e-mail to send, go straight to the code step.
            Step = RecoveryStep.Verify;
            Notice = null;
            Changed?.Invoke();
            return;
        }
        await SendCodeAsync(moveOn: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Does nothing during the cooldown or before the first send, and keeps the current step.
    /// </summary>
    public Task ResendAsync() => CanResend ? SendCodeAsync(moveOn: false) : Task.CompletedTask;

    /// <returns><c>true</c> when the password was changed.</returns>
    public async Task<bool> ResetAsync(string code, string password, string confirm)
    {
        // Spaces and hyphens are removed, so "1234-5678" becomes "12345678"; a null code counts as
        // empty.
        code = new string((code ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        if (code.Length == 0)
        {
            Fail(Method == RecoveryMethod.Email
                ? "Enter the 8-digit code from the e-mail."
                : "Enter the current code from your authenticator app.");
            return false;
        }
        if (password.Length < MinPasswordLength)
        {
            Fail($"The new password must be at least {MinPasswordLength} characters.");
            return false;
        }
        if (!string.Equals(password, confirm, StringComparison.Ordinal))
        {
            Fail("The two passwords do not match.");
            return false;
        }

        var result = await RunAsync(() =>
            _recovery.FinishAsync(Host, Port, Login, Method, code, password, CancellationToken.None)).ConfigureAwait(true);
        // Null means RunAsync already set an error notice, or another call was still running.
        if (result is null) return false;
        if (result.IsDone)
        {
            Step = RecoveryStep.Done;
            Notice = null;
            IsError = false;
            Changed?.Invoke();
            return true;
        }
        // Rejected: go back to the address step and allow a new code right away.
        if (result.Outcome == SecurityOutcome.Rejected)
        {
            // With ResendAt cleared, the next code goes out through ContinueAsync on the address
            // step. Other failures stay on Verify.
            Step = RecoveryStep.Identify;
            ResendAt = null;
        }
        Fail(result.Message);
        return false;
    }

    public void Back()
    {
        // Only acts on Verify; Identify and Done are left unchanged.
        if (Step != RecoveryStep.Verify) return;
        Step = RecoveryStep.Identify;
        Notice = null;
        Changed?.Invoke();
    }

    private async Task SendCodeAsync(bool moveOn)
    {
        var result = await RunAsync(() => _recovery.StartAsync(Host, Port, Login, CancellationToken.None)).ConfigureAwait(true);
        if (result is null)
        {
            return;
        }
        if (!result.IsDone)
        {
            Fail(result.Message);
            return;
        }
        ResendAt = DateTimeOffset.UtcNow + ResendDelay;
        // Resends pass false, which keeps the current step.
        if (moveOn) Step = RecoveryStep.Verify;
        Notice = result.Message;
        IsError = false;
        Changed?.Invoke();
    }

    private async Task<SecurityResult?> RunAsync(Func<Task<SecurityResult>> action)
    {
        // An overlapping call returns null without touching Notice, so the caller shows nothing
        // new.
        if (IsBusy) return null;
        IsBusy = true;
        Notice = null;
        IsError = false;
        Changed?.Invoke();
        try
        {
            // ConfigureAwait(true) resumes on the caller's captured context, so the state updates
            // and Changed that follow run there.
            return await action().ConfigureAwait(true);
        }
        catch (WelvarexException ex)
        {
            Notice = ex.Message;
            IsError = true;
            return null;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or System.Net.Sockets.SocketException
            or InvalidOperationException)
        {
            Notice = "Could not reach the server. Check your connection and try again.";
            IsError = true;
            return null;
        }
        finally
        {
            // Runs on success too, so one successful call raises Changed here and again from the
            // caller's own update.
            IsBusy = false;
            Changed?.Invoke();
        }
    }

    private void Fail(string message)
    {
        Notice = message;
        IsError = true;
        Changed?.Invoke();
    }
}
