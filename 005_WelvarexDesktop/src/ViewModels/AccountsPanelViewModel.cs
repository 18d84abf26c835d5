using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Application.Services;
using Welvarex.Application.UseCases.Accounts;
using Welvarex.Application.UseCases.Synchronization;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Controls;

namespace Welvarex.Desktop.ViewModels;

/// <summary>A folder row in the list — a view over a folder-tree node.</summary>
public sealed partial class FolderNodeViewModel : ObservableObject
{
    /// <summary>The underlying domain folder — refreshed in place on every reload.</summary>
    public MailFolder Folder { get; private set; }

    public AccountNodeViewModel Account { get; }

    public FolderNodeViewModel(MailFolder folder, AccountNodeViewModel account)
    {
        Folder = folder;
        Account = account;
        // The backing field is set directly, so no change notification fires while the node is
        // being built.
        _unread = folder.UnreadCount;
        // Visual nesting: folders below the root delimiter render indented.
        Indent = folder.Role == FolderRole.Unknown && folder.Delimiter != '\0'
            ? folder.FullName.Count(c => c == folder.Delimiter) : 0;
    }

    /// <summary>Update this node in place instead of replacing it so the
    /// selection, the expansion state and any bindings stay intact.</summary>
    public void Update(MailFolder folder)
    {
        Folder = folder;
        Unread = folder.UnreadCount;
        // Name is derived from Folder, so it has to be announced by hand after Folder is swapped.
        OnPropertyChanged(nameof(Name));
    }

    public string Name => Folder.DisplayName;

    /// <summary>Indentation in folder-hierarchy depth.</summary>
    public int Indent { get; }

    public IconKind Icon => Folder.Role switch
    {
        FolderRole.Inbox => IconKind.Inbox,
        FolderRole.Sent => IconKind.Sent,
        FolderRole.Drafts => IconKind.Drafts,
        FolderRole.Archive => IconKind.Archive,
        FolderRole.Spam => IconKind.Spam,
        FolderRole.Trash => IconKind.Trash,
        _ => IconKind.Folder,
    };

    [ObservableProperty] private int _unread;
    [ObservableProperty] private bool _isSelected;
}

/// <summary>One configured account with its (possibly nested) folder tree.</summary>
public sealed partial class AccountNodeViewModel : ObservableObject
{
    public Account Account { get; private set; }

    public AccountNodeViewModel(Account account)
    {
        Account = account;
    }

    public string Email => Account.Email;

    public string Title =>
        string.IsNullOrWhiteSpace(Account.DisplayName) ? Account.Email : Account.DisplayName;

    /// <summary>Update this node in place for the same reason as folders.</summary>
    public void Update(Account account)
    {
        Account = account;
        // Email and Title are derived from Account and do not notify on their own.
        OnPropertyChanged(nameof(Email));
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>Folders flattened in display order (well-known first, then the
    /// hierarchy alphabetically).</summary>
    public ObservableCollection<FolderNodeViewModel> Folders { get; } = new();

    [ObservableProperty] private ConnectionStatus _status;
    [ObservableProperty] private string _statusDetail = "Not connected";

    /// <summary>Whether this account's sub-tree is expanded in the list.</summary>
    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private int _unread;

    /// <summary>True when this account should be shown under the current
    /// account filter — its whole subtree hides otherwise.</summary>
    [ObservableProperty] private bool _isMatch = true;

    /// <summary>Matches the address or display name; an empty filter matches everything.</summary>
    public bool Matches(string filter) =>
        string.IsNullOrWhiteSpace(filter) ||
        Account.Email.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase) ||
        Account.DisplayName.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase);

    public void SetStatus(ConnectionStatus status, string detail)
    {
        Status = status;
        // The detail text is used only for Error. Any status not listed here shows as "Offline".
        StatusDetail = status switch
        {
            ConnectionStatus.Connected => "Connected",
            ConnectionStatus.Connecting => "Connecting…",
            ConnectionStatus.Error => string.IsNullOrWhiteSpace(detail)
                ? "Connection error"
                : $"Connection error: {detail}",
            _ => "Offline",
        };
    }

    /// <summary>The account's inbox unread count, falling back to 0.</summary>
    public void RecomputeUnread() =>
        Unread = Folders.FirstOrDefault(f => f.Folder.Role == FolderRole.Inbox)?.Unread ?? 0;
}

/// <summary>
/// The redesigned accounts column: a single ordered, indented, expandable list
/// of everything — accounts first, then each account's folders in their
/// hierarchy, sorted alphabetically.
/// </summary>
public sealed partial class AccountsPanelViewModel : ObservableObject, IDisposable
{
    private readonly ListAccountsUseCase _list;
    private readonly RemoveAccountUseCase _remove;
    private readonly SynchronizeUseCase _sync;
    public IDialogService Dialogs => _dialogs;
    private readonly IDialogService _dialogs;
    private readonly IEventBus _events;

    private int _reloadVersion;

    public AccountsPanelViewModel(
        ListAccountsUseCase list,
        RemoveAccountUseCase remove,
        SynchronizeUseCase sync,
        IDialogService dialogs,
        IEventBus events)
    {
        _list = list;
        _remove = remove;
        _sync = sync;
        _dialogs = dialogs;
        _events = events;

        _subscriptions.Add(events.Subscribe<AccountsChangedEvent>(_ => Ui.Post(ScheduleReload)));
        _subscriptions.Add(events.Subscribe<FolderChangedEvent>(_ => Ui.Post(ScheduleReload)));
        _subscriptions.Add(events.Subscribe<ConnectionStatusEvent>(e => Ui.Post(() => OnStatus(e))));
    }

    /// <summary>
    /// Debounce reloads: bursts of account and folder change events are
    /// coalesced into a single reload.
    /// </summary>
    private void ScheduleReload()
    {
        // Only the first event in a burst starts a timer; later ones are dropped until it fires.
        // For example, five events within 100 ms give one reload about 250 ms after the first.
        if (_reloadScheduled) return;
        _reloadScheduled = true;

        _ = Task.Delay(250).ContinueWith(_ => Ui.Post(() =>
        {
            // Cleared before the reload starts, so an event that arrives during the reload
            // schedules another one rather than being lost.
            _reloadScheduled = false;
            _ = ReloadAsync();
        }), TaskScheduler.Default);
    }
    private bool _reloadScheduled;

    /// <summary>Reload accounts + folders, preserving the current selection.</summary>
    public async Task ReloadAsync()
    {
        // Each call claims a new version, and only the call that started last may apply its
        // snapshot. An older call that finishes later is discarded by the check below.
        var version = Interlocked.Increment(ref _reloadVersion);

        IReadOnlyList<AccountWithFolders> accounts;
        try
        {
            accounts = await _list.ExecuteAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            // On failure the current tree, selection and IsLoaded stay as they were, and no error
            // is surfaced here.
            return;
        }

        // A newer reload started while this one was in flight — the newer
        // one will rebuild the list, so applying this older snapshot would
        // clobber the user's selection or add stale accounts.
        if (version != _reloadVersion)
        {
            return;
        }

        // Read after the await and the stale check, so it reflects the selection at apply time,
        // not at request time.
        var selectedId = SelectedFolder?.Folder.Id;

        MergeAccounts(accounts);

        HasAccounts = Accounts.Count > 0;
        IsLoaded = true;

        // Re-resolve the selection against the merged tree, or — when no
        // folder is selected — default to the first inbox (or any folder).
        if (selectedId is { } preserved)
        {
            // Matched by Id because the node may differ from the one held in SelectedFolder.
            var reselected = Accounts.SelectMany(a => a.Folders).FirstOrDefault(f => f.Folder.Id == preserved);
            if (reselected is null)
            {
                // Selected folder no longer exists (deleted or moved) — clear
                // it; the default selection below picks a new one.
                SelectFolder(null);
            }
            else if (!ReferenceEquals(reselected, SelectedFolder))
            {
                // Assigned directly rather than through SelectFolder, so FolderSelected is not
                // raised for what is still the same folder Id.
                SelectedFolder = reselected;
                reselected.IsSelected = true;
            }
        }

        // Also reached on the first load and after the selection was cleared above.
        if (SelectedFolder is null)
        {
            var first = Accounts.SelectMany(a => a.Folders)
                .FirstOrDefault(f => f.Folder.Role == FolderRole.Inbox);
            // Used when no account has an inbox. With no folders at all this stays null, and
            // SelectFolder(null) then does nothing if nothing was selected.
            first ??= Accounts.SelectMany(a => a.Folders).FirstOrDefault();
            SelectFolder(first);
        }
    }

    /// <summary>
    /// Reconcile the account/folder tree with fresh data in place rather than
    /// throwing everything away — replacing the whole list on every reload
    /// reset the list's filter, sort and scroll state.
    /// </summary>
    private void MergeAccounts(IReadOnlyList<AccountWithFolders> data)
    {
        // Stale accounts are removed first so the insert positions below line up with the order of
        // the new data. ToList takes a snapshot so that removing does not change the sequence
        // being enumerated.
        foreach (var removed in Accounts.Where(a => data.All(d => d.Account.Id != a.Account.Id)).ToList())
        {
            Accounts.Remove(removed);
        }

        for (var index = 0; index < data.Count; index++)
        {
            var account = data[index].Account;
            var folders = data[index].Folders;
            var node = Accounts.FirstOrDefault(a => a.Account.Id == account.Id);
            if (node is null)
            {
                node = new AccountNodeViewModel(account);
                // A status can arrive before its account is in the list. Applying it here keeps a
                // new node from showing the default "Not connected".
                if (_statuses.TryGetValue(account.Id, out var known))
                {
                    node.SetStatus(known.status, known.detail);
                }

                // Clamped so the insert never goes past the end. Existing nodes are updated but
                // not moved, so their order is kept.
                Accounts.Insert(Math.Min(index, Accounts.Count), node);
            }
            else
            {
                node.Update(account);
            }

            // Sorted before filtering. Where keeps the order, so the result is role order first,
            // then full name without regard to case.
            var ordered = folders
                .OrderBy(f => FolderMapper.SortKey(f.Role))
                .ThenBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                // Non-selectable folders without a well-known role are dropped.
                .Where(f => f.IsSelectable || f.Role != FolderRole.Unknown)
                .ToList();

            foreach (var removedFolder in node.Folders.Where(n => ordered.All(f => f.Id != n.Folder.Id)).ToList())
            {
                node.Folders.Remove(removedFolder);
            }

            for (var position = 0; position < ordered.Count; position++)
            {
                var folder = ordered[position];
                var folderNode = node.Folders.FirstOrDefault(n => n.Folder.Id == folder.Id);
                if (folderNode is null)
                {
                    // The position is clamped in the same way as for accounts.
                    node.Folders.Insert(Math.Min(position, node.Folders.Count), new FolderNodeViewModel(folder, node));
                }
                else
                {
                    folderNode.Update(folder);
                    var currentIndex = node.Folders.IndexOf(folderNode);
                    // Moves only to a position that exists in the collection, so Move stays within
                    // its bounds.
                    if (currentIndex != position && position < node.Folders.Count)
                    {
                        node.Folders.Move(currentIndex, position);
                    }
                }
            }

            // Must run after the folders are merged, because it reads the Unread value of the
            // inbox node.
            node.RecomputeUnread();
        }

        // Reapplied so newly inserted accounts get IsMatch for the current filter, not the default
        // true.
        ApplyFilter();
    }

    [ObservableProperty] private FolderNodeViewModel? _selectedFolder;
    [ObservableProperty] private bool _hasAccounts;
    [ObservableProperty] private bool _isLoaded;

    [ObservableProperty] private string _accountFilter = string.Empty;
    [ObservableProperty] private bool _noFilterMatches;

    /// <summary>Filters accounts (and their whole folder subtree) by address/name.</summary>
    partial void OnAccountFilterChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        foreach (var account in Accounts)
        {
            account.IsMatch = account.Matches(AccountFilter);
        }

        // An empty list is not reported as "no matches". That state needs at least one account,
        // all of them filtered out.
        NoFilterMatches = Accounts.Count > 0 && Accounts.All(a => !a.IsMatch);
    }

    public event EventHandler<FolderNodeViewModel?>? FolderSelected;
    public event EventHandler<AccountNodeViewModel>? AccountSettingsRequested;

    /// <summary>Event-bus subscriptions released on dispose.</summary>
    private readonly List<IDisposable> _subscriptions = new();

    /// <summary>
    /// Last connection status seen per account, retained so a newly added
    /// node starts with the latest known status instead of the default.
    /// </summary>
    private readonly Dictionary<Guid, (ConnectionStatus status, string detail)> _statuses = new();

    public ObservableCollection<AccountNodeViewModel> Accounts { get; } = new();

    public void SelectFolder(FolderNodeViewModel? folder)
    {
        // Reselecting the same node, or null when nothing is selected, raises no event.
        if (ReferenceEquals(SelectedFolder, folder))
        {
            return;
        }

        if (SelectedFolder is not null)
        {
            SelectedFolder.IsSelected = false;
        }

        SelectedFolder = folder;
        if (folder is not null)
        {
            folder.IsSelected = true;
        }

        // Also raised with null when the selection is cleared.
        FolderSelected?.Invoke(this, folder);
    }

    public void ToggleExpanded(AccountNodeViewModel account)
    {
        account.IsExpanded = !account.IsExpanded;
    }

    public async Task SyncAsync(AccountNodeViewModel account)
    {
        try
        {
            // A cancelled sync ends silently with no toast. Any other exception becomes an error
            // toast.
            await _sync.SyncAccountAsync(account.Account.Id);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Error, "Synchronization failed", account.Email));
        }
    }

    public async Task RemoveAsync(AccountNodeViewModel account)
    {
        var confirmed = await _dialogs.ConfirmAsync(
            "Remove account",
            $"Remove {account.Email} and delete its locally cached mail? Messages on the server are not affected.",
            "Remove",
            destructive: true);
        if (!confirmed)
        {
            return;
        }

        // An exception here propagates to the caller, and the "removed" toast is not published.
        await _remove.ExecuteAsync(account.Account.Id);
        _events.Publish(new ToastRequestedEvent(ToastKind.Info, "Account removed", account.Email));
    }

    public void RequestAccountSettings(AccountNodeViewModel account)
    {
        AccountSettingsRequested?.Invoke(this, account);
    }

    private void OnStatus(ConnectionStatusEvent e)
    {
        // Retained even for an account that isn't in the list yet — the next
        // MergeAccounts pass picks this up when it inserts the node.
        _statuses[e.AccountId] = (e.Status, e.Detail);

        // The node may not exist yet. The status stored above covers that case.
        var node = Accounts.FirstOrDefault(a => a.Account.Id == e.AccountId);
        node?.SetStatus(e.Status, e.Detail);
    }

    public void Dispose()
    {
        foreach (var sub in _subscriptions)
        {
            sub.Dispose();
        }
    }
}
