/*
 * Wraps one account as an editable settings row. The display name and the alert and sync toggles
 * are copied into observable fields when the row is built, so edits stay on the row until code
 * writes them back to Account.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;

namespace Welvarex.Desktop.ViewModels;

public sealed partial class AccountSettingsRowViewModel : ObservableObject
{
    public Account Account { get; }
    public string Email => Account.Email;
    /// <summary>
    /// FMPX accounts show a single host:port. IMAP accounts also show the SMTP server, or a
    /// receive-only note when HasSmtp is false.
    /// </summary>
    public string Servers => Account.Protocol == AccountProtocol.Fmpx
        ? $"FMPX {Account.FmpxHost}:{Account.FmpxPort}"
        : Account.HasSmtp
            ? $"IMAP {Account.ImapHost}:{Account.ImapPort} · SMTP {Account.SmtpHost}:{Account.SmtpPort}"
            : $"IMAP {Account.ImapHost}:{Account.ImapPort} · no outgoing server (receive only)";

    [ObservableProperty] private string _displayName;
    [ObservableProperty] private bool _notificationsEnabled;
    [ObservableProperty] private bool _syncEnabled;

    public AccountSettingsRowViewModel(Account account)
    {
        Account = account;
        _displayName = account.DisplayName;
        _notificationsEnabled = account.NotificationsEnabled;
        _syncEnabled = account.SyncEnabled;
    }
}
