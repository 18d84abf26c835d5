using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Application.UseCases.Accounts;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Welvarex.Core.ValueObjects;
using Welvarex.Desktop.Views;
using Welvarex.Shared.Constants;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// The "Add account" wizard: a Welvarex (FMPX) or IMAP/SMTP account from an address and a
/// password, with detected or manual servers, a connection test shown step by step (asking for a
/// one-time code when the server wants one), then saved. Also imports many accounts from a
/// <c>login:password</c> file with the same services, one account after the other.
/// </summary>
public sealed partial class AccountWizardViewModel : ObservableObject
{
    public const string NotTested = "Not tested yet. Press “Test connection” to check the settings before adding the account.";

    private readonly DiscoverSettingsUseCase _discover;
    private readonly TestAccountConnectionUseCase _test;
    private readonly AddAccountUseCase _add;
    private readonly IAccountRepository _accounts;
    private readonly IDialogService _dialogs;
    private readonly IEventBus _events;

    /// <summary>The passing report for the current field values; any edit drops it.</summary>
    private ConnectionTestReport? _report;
    /// <summary>The address the automatic servers were detected for.</summary>
    private string? _detectedFor;
    private CancellationTokenSource? _importCancel;
    private TaskCompletionSource<string?>? _importCode;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsWelvarex))] private NewAccountKind _kind;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _userName = string.Empty;
    [ObservableProperty] private bool _manualServers;
    [ObservableProperty] private string _imapHost = string.Empty;
    [ObservableProperty] private int _imapPort = 993;
    [ObservableProperty] private ConnectionSecurity _imapSecurity = ConnectionSecurity.Ssl;
    [ObservableProperty] private string _smtpHost = string.Empty;
    [ObservableProperty] private int _smtpPort = 465;
    [ObservableProperty] private ConnectionSecurity _smtpSecurity = ConnectionSecurity.Ssl;
    [ObservableProperty] private string _fmpxHost = AppConstants.FmpxDefaultHost;
    [ObservableProperty] private int _fmpxPort = AppConstants.FmpxDefaultPort;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = NotTested;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _isAwaitingCode;
    /// <summary>Shared by the wizard's test and the import's code prompt.</summary>
    [ObservableProperty] private string _oneTimeCode = string.Empty;

    [ObservableProperty] private bool _isImporting;
    [ObservableProperty] private int _importTotal;
    [ObservableProperty] private int _importDone;
    [ObservableProperty] private int _importAdded;
    [ObservableProperty] private int _importFailed;
    [ObservableProperty] private int _importSkipped;
    [ObservableProperty] private string _importCurrent = string.Empty;
    [ObservableProperty] private string _importSummary = string.Empty;
    [ObservableProperty] private string _importCodePrompt = string.Empty;
    [ObservableProperty] private bool _isAwaitingImportCode;

    public AccountWizardViewModel(DiscoverSettingsUseCase discover, TestAccountConnectionUseCase test,
        AddAccountUseCase add, IAccountRepository accounts, IDialogService dialogs, IEventBus events)
    {
        _discover = discover;
        _test = test;
        _add = add;
        _accounts = accounts;
        _dialogs = dialogs;
        _events = events;
    }

    public bool IsWelvarex => Kind == NewAccountKind.Welvarex;

    public IReadOnlyList<ConnectionSecurity> SecurityOptions { get; } =
        [ConnectionSecurity.Ssl, ConnectionSecurity.StartTls, ConnectionSecurity.None];

    /// <summary>The connection checklist of the last test.</summary>
    public ObservableCollection<TestStepViewModel> Steps { get; } = [];

    public ObservableCollection<string> ImportResults { get; } = [];

    /// <summary>An edit of what the test used makes its result stale.</summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName is nameof(Kind) or nameof(Email) or nameof(Password) or nameof(UserName)
            or nameof(ImapHost) or nameof(ImapPort) or nameof(ImapSecurity) or nameof(SmtpHost)
            or nameof(SmtpPort) or nameof(SmtpSecurity) or nameof(FmpxHost) or nameof(FmpxPort)
            && (_report is not null || Steps.Count > 0 || HasError))
        {
            _report = null;
            Steps.Clear();
            SetStatus(NotTested);
        }
    }

    private void SetStatus(string text, bool error = false)
    {
        Status = text;
        HasError = error;
    }

    /// <summary>Fills the IMAP and SMTP servers for the address; switches to Manual when nothing is found.</summary>
    public async Task<bool> DetectAsync()
    {
        var email = Email.Trim();
        if (IsWelvarex || email.Length == 0) return false;
        IsBusy = true;
        SetStatus("Detecting settings…");
        try
        {
            var found = await _discover.ExecuteAsync(email).ConfigureAwait(true);
            if (found?.Imap is null)
            {
                ManualServers = true;
                SetStatus("No server settings were found for this address. Enter them under Manual.", true);
                return false;
            }

            ImapHost = found.Imap.Host;
            ImapPort = found.Imap.Port;
            ImapSecurity = found.Imap.Security;
            SmtpHost = found.Smtp?.Host ?? string.Empty;
            SmtpPort = found.Smtp?.Port ?? SmtpPort;
            SmtpSecurity = found.Smtp?.Security ?? SmtpSecurity;
            if (UserName.Trim().Length == 0 && ExpandUserName(found.UserNameTemplate, email) is { } login && login != email)
            {
                UserName = login;
            }
            _detectedFor = email;
            SetStatus($"Server settings found ({found.Source}).");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetStatus("Unexpected error: " + ex.Message, true);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Runs every connection step with the form's values and shows each as a row.</summary>
    public async Task<bool> TestAsync()
    {
        if (IsBusy) return false;
        if (!EmailAddress.TryParse(Email, out _))
        {
            SetStatus("Enter a valid email address.", true);
            return false;
        }
        if (!IsWelvarex && !ManualServers && _detectedFor != Email.Trim() && !await DetectAsync().ConfigureAwait(true))
        {
            return false;
        }

        var account = NewAccount(Email.Trim(), Login(Email.Trim()));
        Steps.Clear();
        Steps.Add(new TestStepViewModel(IsWelvarex ? ConnectionTestStep.FmpxConnect : ConnectionTestStep.ImapConnect)
        {
            State = StepState.Running,
        });
        IsBusy = true;
        SetStatus("Checking the connection…");
        try
        {
            var code = OneTimeCode.Trim();
            var report = await _test.ExecuteAsync(account, Password, CancellationToken.None, code.Length > 0 ? code : null)
                .ConfigureAwait(true);
            Steps.Clear();
            foreach (var step in report.Steps)
            {
                Steps.Add(new TestStepViewModel(step.Step)
                {
                    State = step.Success ? StepState.Success : StepState.Failed,
                    Message = step.Message,
                });
            }

            IsAwaitingCode = report.RequiresOneTimeCode;
            if (report.Success)
            {
                _report = report;
                SetStatus("All checks passed.");
            }
            else if (report.RequiresOneTimeCode)
            {
                OneTimeCode = string.Empty;
                SetStatus(report.OneTimeCodeRejected
                    ? "The code was not accepted. Enter a new one-time code and test again."
                    : "Enter the one-time code from your authenticator app and test again.", true);
            }
            else
            {
                SetStatus(report.FirstFailure?.Message ?? "The connection failed.", true);
            }
            return report.Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Steps.Clear();
            SetStatus("Unexpected error: " + ex.Message, true);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Saves the account (testing it first when the current values are untested).</summary>
    public async Task<bool> AddAsync()
    {
        if (IsBusy) return false;
        var email = Email.Trim();
        if (await IsKnownAsync(email).ConfigureAwait(true))
        {
            SetStatus($"{email} is already added.", true);
            return false;
        }
        if (_report is null && !await TestAsync().ConfigureAwait(true))
        {
            return false;
        }

        IsBusy = true;
        try
        {
            await _add.ExecuteAsync(NewAccount(email, Login(email)), Password, _report).ConfigureAwait(true);
            SetStatus("Account added. Synchronisation started.");
            _events.Publish(new ToastRequestedEvent(ToastKind.Success, "Account added. Synchronisation started.", email));
            return true;
        }
        catch (AccountValidationException ex)
        {
            SetStatus(string.Join(" ", ex.Errors), true);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetStatus("Unexpected error: " + ex.Message, true);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>"Forgot password?" for the address on the Welvarex server.</summary>
    public Task<bool> ForgotPasswordAsync() => _dialogs.ShowPasswordRecoveryAsync(Email.Trim(), FmpxHost.Trim(), FmpxPort);

    /// <summary>Registers a new Welvarex address; once created it becomes this account's address.</summary>
    public async Task RegisterAsync()
    {
        var address = await _dialogs.ShowRegistrationAsync(FmpxHost.Trim(), FmpxPort).ConfigureAwait(true);
        if (!string.IsNullOrEmpty(address))
        {
            Email = address;
            SetStatus("Enter the password you chose for the new address, then add the account.");
        }
    }

    // ---- bulk import -----------------------------------------------------------------------

    /// <summary>
    /// Adds every <c>login:password</c> line of the file with the wizard's account type (and, for
    /// IMAP, its manual servers, or servers detected per address). Known addresses are skipped.
    /// </summary>
    public async Task ImportAsync(string path)
    {
        ImportResults.Clear();
        ImportTotal = ImportDone = ImportAdded = ImportFailed = ImportSkipped = 0;
        ImportSummary = string.Empty;
        using var cancel = _importCancel = new CancellationTokenSource();
        IsImporting = true;

        try
        {
            var entries = new List<(string Login, string Secret)>();
            var lines = await File.ReadAllLinesAsync(path, cancel.Token).ConfigureAwait(true);
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                var colon = line.IndexOf(':');
                if (line.Length == 0) continue;
                if (colon <= 0 || colon == line.Length - 1)
                {
                    // The line is not repeated: it may hold a password.
                    ImportResults.Add($"Line {i + 1}: ignored (expected login:password)");
                    continue;
                }
                entries.Add((line[..colon].Trim(), line[(colon + 1)..]));
            }
            ImportTotal = entries.Count;

            var known = (await _accounts.GetAllAsync(cancel.Token).ConfigureAwait(true))
                .Select(a => a.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var (login, secret) in entries)
            {
                cancel.Token.ThrowIfCancellationRequested();
                ImportCurrent = login;
                if (!known.Add(login))
                {
                    ImportSkipped++;
                    ImportResults.Add($"{login}: already added");
                }
                else if (await ImportOneAsync(login, secret, cancel.Token).ConfigureAwait(true) is { } error)
                {
                    ImportFailed++;
                    ImportResults.Add($"{login}: {error}");
                }
                else
                {
                    ImportAdded++;
                    ImportResults.Add($"{login}: added");
                }
                ImportDone++;
            }
            ImportSummary = ImportTotal == 0
                ? "The file has no login:password lines."
                : $"{ImportAdded} of {ImportTotal} accounts added."
                  + (ImportFailed > 0 ? $" {ImportFailed} could not be added; see the list above." : string.Empty)
                  + (ImportSkipped > 0 ? $" Already added before: {ImportSkipped}." : string.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ImportSummary = "The file could not be read: " + ex.Message;
        }
        catch (OperationCanceledException)
        {
            ImportSummary = $"Import cancelled. {ImportAdded} added, {ImportFailed} failed, {ImportSkipped} skipped.";
        }
        finally
        {
            _importCancel = null;
            ImportCurrent = string.Empty;
            IsImporting = false;
        }
    }

    /// <summary>Tests and adds one imported account; returns why it failed, or null when added.</summary>
    private async Task<string?> ImportOneAsync(string login, string secret, CancellationToken ct)
    {
        try
        {
            var account = NewAccount(login, IsWelvarex || ManualServers ? Login(login) : login);
            if (!IsWelvarex && !ManualServers)
            {
                var found = await _discover.ExecuteAsync(login, ct).ConfigureAwait(true);
                if (found?.Imap is null) return "no server settings were found for this address";
                account.ImapHost = found.Imap.Host;
                account.ImapPort = found.Imap.Port;
                account.ImapSecurity = found.Imap.Security;
                account.SmtpHost = found.Smtp?.Host ?? string.Empty;
                account.SmtpPort = found.Smtp?.Port ?? 0;
                account.SmtpSecurity = found.Smtp?.Security ?? ConnectionSecurity.Ssl;
                account.UserName = ExpandUserName(found.UserNameTemplate, login) ?? login;
            }

            string? code = null;
            while (true)
            {
                var report = await _test.ExecuteAsync(account, secret, ct, code).ConfigureAwait(true);
                if (report.Success)
                {
                    await _add.ExecuteAsync(account, secret, report, ct).ConfigureAwait(true);
                    return null;
                }
                if (!report.RequiresOneTimeCode) return report.FirstFailure?.Message ?? "the connection failed";
                code = await AskImportCodeAsync(login, report.OneTimeCodeRejected, ct).ConfigureAwait(true);
                ct.ThrowIfCancellationRequested();
                if (code is null) return "skipped without a one-time code";
            }
        }
        catch (AccountValidationException ex)
        {
            return string.Join(" ", ex.Errors);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return "Unexpected error: " + ex.Message;
        }
    }

    /// <summary>Waits for the code typed in the import window, or null when the account is skipped.</summary>
    private async Task<string?> AskImportCodeAsync(string login, bool rejected, CancellationToken ct)
    {
        OneTimeCode = string.Empty;
        ImportCodePrompt = rejected
            ? $"The code for {login} was not accepted. Enter a new one-time code."
            : $"{login} asks for a one-time code from its authenticator app.";
        var pending = _importCode = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        IsAwaitingImportCode = true;
        using var registration = ct.Register(() => pending.TrySetResult(null));
        try
        {
            return await pending.Task.ConfigureAwait(true);
        }
        finally
        {
            _importCode = null;
            IsAwaitingImportCode = false;
        }
    }

    public void SubmitImportCode()
    {
        var code = OneTimeCode.Trim();
        if (code.Length > 0) _importCode?.TrySetResult(code);
    }

    public void SkipImportAccount() => _importCode?.TrySetResult(null);

    /// <summary>Stops the import after the account in progress.</summary>
    public void Cancel() => _importCancel?.Cancel();

    // ---- helpers -----------------------------------------------------------------------------

    /// <summary>The login field, or the address when it is left empty.</summary>
    private string Login(string email) => UserName.Trim() is { Length: > 0 } login ? login : email;

    private Account NewAccount(string email, string login) => new()
    {
        Email = email,
        UserName = login,
        DisplayName = DisplayName.Trim() is { Length: > 0 } name ? name : email,
        Protocol = IsWelvarex ? AccountProtocol.Fmpx : AccountProtocol.Imap,
        FmpxHost = FmpxHost.Trim(),
        FmpxPort = FmpxPort,
        ImapHost = IsWelvarex ? string.Empty : ImapHost.Trim(),
        ImapPort = ImapPort,
        ImapSecurity = ImapSecurity,
        SmtpHost = IsWelvarex ? string.Empty : SmtpHost.Trim(),
        SmtpPort = SmtpPort,
        SmtpSecurity = SmtpSecurity,
    };

    /// <summary>Autoconfig's login placeholders, filled from the address.</summary>
    private static string? ExpandUserName(string? template, string email)
    {
        if (string.IsNullOrWhiteSpace(template)) return null;
        var at = email.IndexOf('@');
        return template
            .Replace("%EMAILADDRESS%", email, StringComparison.OrdinalIgnoreCase)
            .Replace("%EMAILLOCALPART%", at > 0 ? email[..at] : email, StringComparison.OrdinalIgnoreCase)
            .Replace("%EMAILDOMAIN%", at > 0 ? email[(at + 1)..] : string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<bool> IsKnownAsync(string email)
        => (await _accounts.GetAllAsync().ConfigureAwait(true))
            .Any(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
}
