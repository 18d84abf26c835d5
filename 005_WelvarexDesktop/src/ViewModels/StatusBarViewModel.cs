using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Application.UseCases.Messages;
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Controls;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Bottom status bar: network state, outbox, sync progress and last sync. Everything is updated
/// from events; nothing runs in the background while nothing happens.
/// </summary>
public sealed partial class StatusBarViewModel : ObservableObject, IDisposable
{
    private readonly INetworkMonitor _network;
    private readonly OutboxUseCases _outboxUseCases;
    private readonly IAccountRepository _accounts;
    private readonly List<IDisposable> _subscriptions = new();
    private readonly Dictionary<Guid, ConnectionStatus> _status = new();
    [ObservableProperty] private ConnectionStatus _overall;
    [ObservableProperty] private string _connectionText = "Offline";
    [ObservableProperty] private string _syncText = "idle";
    [ObservableProperty] private string _lastSyncText = "Last sync: never";
    [ObservableProperty] private int _outboxPending;

    public StatusBarViewModel(IEventBus events, INetworkMonitor network, OutboxUseCases outbox, IAccountRepository accounts)
    {
        _network = network;
        _outboxUseCases = outbox;
        _accounts = accounts;
        // Bus handlers post to the UI thread before touching bound properties, because the events
        // may be published from other threads.
        _subscriptions.Add(events.Subscribe<ConnectionStatusEvent>(e => Ui.Post(() => OnStatus(e))));
        _subscriptions.Add(events.Subscribe<SyncProgressEvent>(e => Ui.Post(() => OnProgress(e.Progress))));
        _subscriptions.Add(events.Subscribe<OutboxChangedEvent>(_ => Ui.Post(() => RefreshOutboxAsync())));
        // A change to the account list may carry updated LastSyncUtc values — refresh them from
        // the repository rather than waiting for the next progress event.
        _subscriptions.Add(events.Subscribe<AccountsChangedEvent>(changed => Ui.Post(() => _ = RefreshLastSyncAsync())));
        network.AvailabilityChanged += (_, _) => Ui.Post(Recompute);
        Recompute();
        _ = RefreshOutboxAsync();
        _ = RefreshLastSyncAsync();
    }

    /// <summary>
    /// Shows the most recent successful sync across all accounts (never for a brand-new store).
    /// Called once on startup and again whenever the account list changes.
    /// </summary>
    public async Task RefreshLastSyncAsync()
    {
        try
        {
            var accounts = await _accounts.GetAllAsync().ConfigureAwait(true);
            // DefaultIfEmpty keeps Max from throwing when no account has synced yet. In that case
            // it yields default(DateTime), which the next line shows as "never".
            var last = accounts.Where(a => a.LastSyncUtc.HasValue).Select(a => a.LastSyncUtc!.Value).DefaultIfEmpty().Max();
            LastSyncText = last == default ? "Last sync: never" : "Last sync: " + FormatSyncTime(last);
        }
        catch (Exception e) when (e is not OperationCanceledException) { }
    }

    /// <summary>
    /// A sync from today shows only the time, e.g. "14:05". Older ones use the culture's short date
    /// and time.
    /// </summary>
    private static string FormatSyncTime(DateTime utc)
    {
        var local = utc.ToLocalTime();
        return local.Date == DateTime.Now.Date
            ? local.ToString("HH:mm")
            : local.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    }

    public async Task RefreshOutboxAsync()
    {
        // Sent, dead and cancelled items are left out, so the count covers only mail still waiting to go.
        try { OutboxPending = (await _outboxUseCases.ListAsync().ConfigureAwait(true)).Count(i => i.State is not (Core.Enums.OutboxState.Sent or Core.Enums.OutboxState.Dead or Core.Enums.OutboxState.Cancelled)); }
        catch (Exception e) when (e is not OperationCanceledException) { }
    }

    private void OnStatus(ConnectionStatusEvent e)
    {
        // The latest event per account overwrites the previous one; entries are never removed
        // here.
        _status[e.AccountId] = e.Status;
        Recompute();
    }

    private void Recompute()
    {
        // A failure wins, then connecting; only when every account is connected say so.
        if (!_network.IsOnline)
        {
            Overall = ConnectionStatus.Offline;
            ConnectionText = "Offline · changes are queued";
            return;
        }
        // Before any account has reported, the bar says "Ready".
        if (_status.Count == 0) { Overall = ConnectionStatus.Connected; ConnectionText = "Ready"; return; }
        // A mix of Connected and Offline with no failure and no attempt in progress ends up
        // Offline.
        Overall = _status.Values.Any(s => s == ConnectionStatus.Failed) ? ConnectionStatus.Failed
            : _status.Values.Any(s => s == ConnectionStatus.Connecting) ? ConnectionStatus.Connecting
            : _status.Values.All(s => s == ConnectionStatus.Connected) ? ConnectionStatus.Connected
            : ConnectionStatus.Offline;
        ConnectionText = Overall switch
        {
            ConnectionStatus.Connected => "Connected",
            ConnectionStatus.Connecting => "Connecting…",
            ConnectionStatus.Failed => "Connection problem",
            _ => "Offline",
        };
    }

    private void OnProgress(SyncProgress p)
    {
        SyncText = p.IsActive
            ? $"syncing {p.FolderName} · {p.Loaded} loaded"
            : $"synced · {p.Loaded} new · {p.Errors} errors";
        // Progress that is still running leaves the last sync time alone.
        if (!p.IsActive && p.LastSyncUtc is { } sync)
            LastSyncText = "Last sync: " + FormatSyncTime(sync);
    }

    public void Dispose()
    {
        foreach (var s in _subscriptions) s.Dispose();
    }
}
