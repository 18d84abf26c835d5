/*
 * Keeps a mail folder's message list in step with the selected folder, the search text and the
 * filters. Filter edits and folder-change events only start timers that hand a reload to Ui.Post.
 * ReloadAsync then queries either the search use case or the plain message use case, and merges
 * the result into Items. The fields _version, _loadCts and _debounceCts are shared by every path,
 * so a newer reload or timer supersedes an older one. LoadMoreAsync appends further pages, and the
 * selection methods move Selected through Items.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Application.UseCases.Messages;
using Welvarex.Application.UseCases.Search;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Controls;
using Welvarex.Shared.Constants;

namespace Welvarex.Desktop.ViewModels;

public sealed partial class MessageListViewModel : ObservableObject, IDisposable
{
    private readonly GetMessagesUseCase _get;
    private readonly SearchMessagesUseCase _search;
    private readonly IEventBus _events;
    private readonly IDisposable _folderSubscription;
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _debounceCts;
    /// <summary>
    /// Raised by each ReloadAsync call, so any response that finishes after a newer load has
    /// started is recognised by a mismatch and dropped.
    /// </summary>
    private int _version;
    private bool _loadingMore;
    /// <summary>
    /// While true, property setters still send change notifications but start no reload, so a batch
    /// of assignments costs one query.
    /// </summary>
    private bool _suppressReload;

    public ObservableCollection<MessageRowViewModel> Items { get; } = new();
    public IReadOnlyList<MessageRowViewModel> SelectedRows { get; private set; } = Array.Empty<MessageRowViewModel>();

    [ObservableProperty] private MailFolder? _folder;
    [ObservableProperty] private string _title = "MAIL";
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _unreadCount;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private MessageReadFilter _readFilter = MessageReadFilter.All;
    [ObservableProperty] private bool _starredOnly;
    [ObservableProperty] private bool _withAttachmentsOnly;
    [ObservableProperty] private bool _hasLinksOnly;
    [ObservableProperty] private string _fromFilter = string.Empty;
    [ObservableProperty] private DateTime? _dateFrom;
    [ObservableProperty] private DateTime? _dateTo;
    [ObservableProperty] private MessageSortOrder _sort;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private MessageRowViewModel? _selected;

    public MessageListViewModel(
        GetMessagesUseCase get,
        SearchMessagesUseCase search,
        IEventBus events)
    {
        _get = get;
        _search = search;
        _events = events;
        // Only events for the folder now on screen trigger a refresh; events for other folders are
        // ignored.
        _folderSubscription = events.Subscribe<FolderChangedEvent>(e =>
        {
            if (Folder is { } folder && folder.Id == e.FolderId)
                Ui.Post(ScheduleRefresh);
        });
    }

    public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText) || HasActiveFilters;

    /// <summary>Any filter besides the search text narrows the list; the sort order is not a filter.</summary>
    public bool HasActiveFilters => ReadFilter != MessageReadFilter.All || StarredOnly || WithAttachmentsOnly || HasLinksOnly
        || !string.IsNullOrWhiteSpace(FromFilter) || DateFrom is not null || DateTo is not null;

    /// <summary>
    /// A search shows only the match count, with a plural suffix: TotalCount 1 gives "1 match" and
    /// 3 gives "3 matches".
    /// </summary>
    public string Summary => IsSearching
        ? $"{TotalCount} match{(TotalCount == 1 ? string.Empty : "es")}"
        : $"{TotalCount} messages · {UnreadCount} unread";

    public string EmptyTitle => IsSearching ? "No results found" : "No messages";
    public string EmptyDescription => IsSearching ? "Try changing your search query or filters." : "This folder is currently empty.";

    /// <summary>Raised only for single-item selection; multi-selection goes through the view.</summary>
    public event EventHandler<MessageRowViewModel?>? SelectionChanged;
    public event EventHandler? SelectAllRequested;

    /// <summary>
    /// The view pushes its multi-selection here; Selected remains the single-item path.
    /// </summary>
    public void SetSelectedRows(IReadOnlyList<MessageRowViewModel> rows)
    {
        SelectedRows = rows;
        OnPropertyChanged(nameof(SelectedRows));
    }

    public void SelectAll() => SelectAllRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Typed fields (search text and sender) are debounced, while toggles, dates and sort reload at
    /// once.
    /// </summary>
    partial void OnSearchTextChanged(string value) => FiltersChanged(debounce: true);
    partial void OnReadFilterChanged(MessageReadFilter value) => FiltersChanged();
    partial void OnStarredOnlyChanged(bool value) => FiltersChanged();
    partial void OnWithAttachmentsOnlyChanged(bool value) => FiltersChanged();
    partial void OnHasLinksOnlyChanged(bool value) => FiltersChanged();
    partial void OnFromFilterChanged(string value) => FiltersChanged(debounce: true);
    partial void OnDateFromChanged(DateTime? value) => FiltersChanged();
    partial void OnDateToChanged(DateTime? value) => FiltersChanged();
    partial void OnSortChanged(MessageSortOrder value) => FiltersChanged();
    partial void OnSelectedChanged(MessageRowViewModel? value) => SelectionChanged?.Invoke(this, value);

    private void FiltersChanged(bool debounce = false)
    {
        OnPropertyChanged(nameof(HasActiveFilters));
        OnPropertyChanged(nameof(IsSearching));
        if (_suppressReload) return;

        // Sharing _debounceCts with ScheduleRefresh means a filter change and a pending folder
        // refresh cancel each other's timer, so only the latest one reloads.
        _debounceCts?.Cancel();
        var cts = _debounceCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancelling the token during this 250 ms wait throws, and the catch below skips
                // the reload, so fast typing yields one query.
                if (debounce) await Task.Delay(250, cts.Token).ConfigureAwait(false);
                Ui.Post(() => _ = ReloadAsync(resetSelection: true));
            }
            catch (OperationCanceledException) { }
        });
    }

    public void ClearFilters()
    {
        // Sort is not reset here, in line with it not counting as a filter; only one
        // FiltersChanged call runs after all eight assignments.
        _suppressReload = true;
        SearchText = string.Empty;
        ReadFilter = MessageReadFilter.All;
        StarredOnly = false;
        WithAttachmentsOnly = false;
        HasLinksOnly = false;
        FromFilter = string.Empty;
        DateFrom = null;
        DateTo = null;
        _suppressReload = false;
        FiltersChanged();
    }

    public async Task LoadFolderAsync(MailFolder? folder)
    {
        Folder = folder;
        Title = (folder?.DisplayName ?? "Mail").ToUpperInvariant();
        // The search text is cleared without its own reload, because ReloadAsync is awaited
        // directly below.
        _suppressReload = true;
        SearchText = string.Empty;
        _suppressReload = false;
        // Clearing Selected raises SelectionChanged with null before the new rows arrive.
        Selected = null;
        await ReloadAsync(resetSelection: true).ConfigureAwait(true);
    }

    private void ScheduleRefresh()
    {
        _debounceCts?.Cancel();
        var cts = _debounceCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                // The 300 ms wait bundles bursts of folder events into a single reload that keeps
                // the selection.
                await Task.Delay(300, cts.Token).ConfigureAwait(false);
                Ui.Post(() => _ = ReloadAsync(resetSelection: false));
            }
            catch (OperationCanceledException) { }
        });
    }

    public MessageQuery BuildQuery(int offset, int limit) => new()
    {
        FolderId = Folder?.Id,
        ReadFilter = ReadFilter,
        StarredOnly = StarredOnly,
        WithAttachmentsOnly = WithAttachmentsOnly,
        HasLinksOnly = HasLinksOnly,
        From = string.IsNullOrWhiteSpace(FromFilter) ? null : FromFilter,
        DateFromUtc = DateFrom?.ToUniversalTime(),
        DateToUtc = DateTo?.AddDays(1).ToUniversalTime(),
        Sort = Sort,
        Offset = offset,
        Limit = limit,
    };

    public async Task ReloadAsync(bool resetSelection)
    {
        // With no folder, any running load is cancelled and outdated by the version bump, and the
        // list is emptied.
        if (Folder is null)
        {
            _loadCts?.Cancel();
            Interlocked.Increment(ref _version);
            IsLoading = false;
            Items.Clear();
            TotalCount = UnreadCount = 0;
            IsEmpty = true;
            return;
        }

        _loadCts?.Cancel();
        var cts = _loadCts = new CancellationTokenSource();
        var version = Interlocked.Increment(ref _version);
        IsLoading = true;
        try
        {
            // A background refresh re-fetches at least as many rows as are loaded, e.g. 120
            // scrolled-in rows stay if that exceeds the page size; a reset fetches one page.
            var limit = resetSelection ? AppConstants.MessagePageSize : Math.Max(AppConstants.MessagePageSize, Items.Count);
            var query = BuildQuery(0, limit);
            (IReadOnlyList<Message> items, int total) result;
            // The search use case runs only when there is search text; filters alone go through
            // the plain query.
            if (IsSearching && !string.IsNullOrWhiteSpace(SearchText))
                result = await _search.ExecuteAsync(SearchText, query, cts.Token).ConfigureAwait(true);
            else
                result = await _get.ExecuteAsync(query, cts.Token).ConfigureAwait(true);
            if (version != _version) return;

            Merge(result.items, resetSelection);
            TotalCount = result.total;
            // The folder's stored count is shown first and then replaced by the query below; if
            // that query is cancelled, the stored value remains.
            UnreadCount = Folder.UnreadCount;
            await UpdateUnreadAsync(cts.Token).ConfigureAwait(true);
            IsEmpty = Items.Count == 0;
            NotifySummary();
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Only the newest load clears the spinner, so a superseded call cannot hide the
            // indicator of a running one.
            if (version == _version)
                IsLoading = false;
        }
    }

    private async Task UpdateUnreadAsync(CancellationToken ct)
    {
        // Limit 1 keeps the fetched rows small; only the returned Total is used, as the number of
        // unread messages in the folder.
        var unread = await _get.ExecuteAsync(new MessageQuery
        {
            FolderId = Folder!.Id,
            ReadFilter = MessageReadFilter.UnreadOnly,
            Limit = 1,
        }, ct).ConfigureAwait(true);
        UnreadCount = unread.Total;
    }

    private void NotifySummary()
    {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyDescription));
        OnPropertyChanged(nameof(IsSearching));
    }

    /// <summary>
    /// A reset rebuilds the rows and keeps the selection by Id if the message is still present.
    /// Otherwise rows are updated in place, so existing row objects survive. Example: Items [A,B,C]
    /// with target [C,A,D] removes B, moves C to the front, leaves A, then inserts D, giving
    /// [C,A,D].
    /// </summary>
    private void Merge(IReadOnlyList<Message> target, bool reset)
    {
        if (reset)
        {
            var selectedId = Selected?.Id;
            Items.Clear();
            foreach (var message in target)
                Items.Add(new MessageRowViewModel(message));
            Selected = selectedId is { } id ? Items.FirstOrDefault(i => i.Id == id) : null;
            return;
        }

        var existing = Items.ToDictionary(i => i.Id);
        var targetIds = target.Select(t => t.Id).ToHashSet();
        foreach (var removed in Items.Where(i => !targetIds.Contains(i.Id)).ToList())
            Items.Remove(removed);

        for (var index = 0; index < target.Count; index++)
        {
            if (existing.TryGetValue(target[index].Id, out var row))
            {
                row.Refresh(target[index]);
                var oldIndex = Items.IndexOf(row);
                // The index check keeps Move inside the current bounds while the list is still
                // shorter than the target.
                if (oldIndex != index && index < Items.Count)
                    Items.Move(oldIndex, index);
                continue;
            }

            Items.Insert(Math.Min(index, Items.Count), new MessageRowViewModel(target[index]));
        }
    }

    public async Task LoadMoreAsync()
    {
        // Returns at once while a page is loading, with no folder, or once every counted message
        // is loaded.
        if (_loadingMore || Folder is null || Items.Count >= TotalCount) return;
        _loadingMore = true;
        try
        {
            // The load is not cancellable; instead, if a reload started meanwhile, this page is
            // discarded, because its offset was based on the old list.
            var version = _version;
            var query = BuildQuery(Items.Count, AppConstants.MessagePageSize);
            (IReadOnlyList<Message> items, int total) result;
            if (IsSearching && !string.IsNullOrWhiteSpace(SearchText))
                result = await _search.ExecuteAsync(SearchText, query, CancellationToken.None).ConfigureAwait(true);
            else
                result = await _get.ExecuteAsync(query, CancellationToken.None).ConfigureAwait(true);
            if (version != _version) return;

            var known = Items.Select(i => i.Id).ToHashSet();
            // known.Add returns false for Ids already shown, so rows that shifted between pages
            // are not added twice.
            foreach (var message in result.items.Where(m => known.Add(m.Id)))
                Items.Add(new MessageRowViewModel(message));
        }
        finally
        {
            _loadingMore = false;
        }
    }

    public void SelectNext(int delta)
    {
        if (Items.Count == 0) return;
        var currentIndex = Selected is null ? -1 : Items.IndexOf(Selected);
        // The index is clamped, so with nothing selected, delta 1 picks index 0, and stepping past
        // either end stays on the first or last row.
        var nextIndex = Math.Clamp(currentIndex + delta, 0, Items.Count - 1);
        Selected = Items[nextIndex];
    }

    public void Dispose()
    {
        // Unsubscribing first stops folder events from scheduling new refreshes; the pending load
        // and timer are then cancelled.
        _folderSubscription.Dispose();
        _loadCts?.Cancel();
        _debounceCts?.Cancel();
    }
}
