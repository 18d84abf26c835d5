/*
 * Keeps one live sync-status row per account, fed by the event bus. The constructor only
 * subscribes, and rows exist only after LoadAsync runs, whether called directly or triggered by an
 * accounts-changed event. LoadAsync reconciles the rows with the repository by account id. It adds
 * missing accounts and drops ones that are gone, while existing rows keep their live state.
 * Progress and connection-status events update the matching row and are ignored for unknown
 * accounts. Every handler is routed through Ui.Post, and Dispose releases the three subscriptions.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Controls;

namespace Welvarex.Desktop.ViewModels;

/// <summary>One account's live sync state (the Sync tab row).</summary>
public sealed partial class SyncAccountStatusViewModel : ObservableObject
{
    [ObservableProperty] private string _folder = "—";
    [ObservableProperty] private int _loaded;
    [ObservableProperty] private int _errors;
    [ObservableProperty] private string _lastSync = "never";
    [ObservableProperty] private double _progress;   // 0..100
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private string _state = "idle";   // idle | syncing | offline | …

    public Guid AccountId { get; }
    public string Email { get; }

    public SyncAccountStatusViewModel(Guid accountId, string email)
    {
        AccountId = accountId;
        Email = email;
    }
}

/// <summary>The Sync workspace: one row per account, updated live from sync-progress events.</summary>
public sealed class SyncActivityViewModel : ObservableObject, IDisposable
{
    private readonly IAccountRepository _accounts;
    private readonly List<IDisposable> _subscriptions = new();

    public ObservableCollection<SyncAccountStatusViewModel> Accounts { get; } = new();

    public SyncActivityViewModel(IAccountRepository accounts, IEventBus events)
    {
        _accounts = accounts;

        _subscriptions.Add(events.Subscribe<SyncProgressEvent>(e => Ui.Post(() => OnProgress(e.Progress))));
        _subscriptions.Add(events.Subscribe<ConnectionStatusEvent>(e => Ui.Post(() => OnStatus(e))));
        // The reload task is discarded, so its completion and errors are not observed here.
        _subscriptions.Add(events.Subscribe<AccountsChangedEvent>(changed => Ui.Post(() => _ = LoadAsync())));
    }

    public async Task LoadAsync()
    {
        var accounts = await _accounts.GetAllAsync().ConfigureAwait(true);
        // Only accounts without a row are added; their LastSync comes from the repository value.
        foreach (var account in accounts.Where(a => Accounts.All(x => x.AccountId != a.Id)))
            Accounts.Add(new SyncAccountStatusViewModel(account.Id, account.Email)
            {
                LastSync = account.LastSyncUtc?.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "never",
            });
        // ToList copies the stale rows first, because removing from Accounts while enumerating it
        // would throw.
        foreach (var row in Accounts.Where(x => accounts.All(a => a.Id != x.AccountId)).ToList())
            Accounts.Remove(row);
    }

    private SyncAccountStatusViewModel? Find(Guid id) => Accounts.FirstOrDefault(a => a.AccountId == id);

    private void OnProgress(SyncProgress p)
    {
        var row = Find(p.AccountId);
        if (row is null) return;
        row.IsActive = p.IsActive;
        // This overwrites any state set earlier by a connection-status event.
        row.State = p.IsActive ? "syncing" : "idle";
        row.Folder = p.FolderName ?? "—";
        row.Loaded = p.Loaded;
        row.Errors = p.Errors;
        // Percent is scaled by 100, so 0.25 gives 25; a missing Percent shows 0 while active and
        // 100 when idle.
        row.Progress = (p.Percent ?? (p.IsActive ? 0 : 1)) * 100;
        // LastSync changes only when the progress carries a time, otherwise it keeps the last
        // shown value.
        if (p.LastSyncUtc is { } last)
            row.LastSync = last.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    }

    private void OnStatus(ConnectionStatusEvent e)
    {
        var row = Find(e.AccountId);
        // The status enum's name is shown lowercased.
        if (row is not null) row.State = e.Status.ToString().ToLowerInvariant();
    }

    public void Dispose()
    {
        foreach (var sub in _subscriptions)
            sub.Dispose();
    }
}
