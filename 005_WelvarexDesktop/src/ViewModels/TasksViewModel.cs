/*
 * Keeps one snapshot of every task loaded from the repository and derives from it the filtered,
 * sorted rows on screen, the sidebar counts and the list names. Each write goes through the
 * repository and then reloads the whole snapshot with LoadAsync, which ends in Rebuild. Filter
 * property changes call Rebuild directly without touching storage. Rebuild refills Items, drops
 * selected ids that are no longer shown, raises change notices for the counts and Lists, and fires
 * Changed, which selection and calendar changes also fire.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;

namespace Welvarex.Desktop.ViewModels;

public sealed partial class TasksViewModel : ObservableObject
{
    private readonly ITaskRepository _repository;

    [ObservableProperty] private TaskView _view;
    [ObservableProperty] private TaskLayout _layout;
    [ObservableProperty] private string _listFilter = string.Empty;
    [ObservableProperty] private string _search = string.Empty;
    /// <summary>
    /// A value of -1 turns the priority filter off; any value of 0 or more must equal the task's
    /// priority cast to int.
    /// </summary>
    [ObservableProperty] private int _priorityFilter = -1;
    [ObservableProperty] private string _newTitle = string.Empty;
    [ObservableProperty] private DateTime? _newDue;
    [ObservableProperty] private bool _showCompleted = true;
    [ObservableProperty] private bool _selectMode;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private DateTime _calendarMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    public TasksViewModel(ITaskRepository repository) => _repository = repository;
    public event Action? Changed;

    /// <summary>
    /// Replaced as a whole on each load rather than edited in place; the counts and Lists are
    /// recomputed from it on every read.
    /// </summary>
    private IReadOnlyList<TaskItem> _all = [];
    public IReadOnlyList<TaskItem> All => _all;
    public ObservableCollection<TaskRowViewModel> Items { get; } = [];
    public HashSet<Guid> Selection { get; } = [];

    /// empty lists created by the user, so the list appears before it has tasks
    private readonly HashSet<string> _extraLists = new(StringComparer.OrdinalIgnoreCase);

    public int InboxCount => _all.Count(t => !t.IsDone);
    /// <summary>
    /// The due day only has to be on or before today, so overdue tasks count here too; tasks
    /// without a due date fall in neither Today nor Upcoming.
    /// </summary>
    public int TodayCount => _all.Count(t => !t.IsDone && TaskDates.LocalDay(t) is { } d && d <= DateTime.Today);
    public int UpcomingCount => _all.Count(t => !t.IsDone && TaskDates.LocalDay(t) is { } d && d > DateTime.Today);
    public int CompletedCount => _all.Count(t => t.IsDone);
    /// <summary>
    /// Names from tasks and from _extraLists are merged case-insensitively, blank names dropped,
    /// and each count covers open tasks only; an open "Work" task and a done "work" task give one
    /// entry with count 1.
    /// </summary>
    public IReadOnlyList<(string Name, int Count)> Lists =>
        _all.Select(t => t.ListName).Concat(_extraLists).Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Select(n => (n, _all.Count(t => !t.IsDone && string.Equals(t.ListName, n, StringComparison.OrdinalIgnoreCase))))
            .ToList();

    /// a list the user made, even an empty one
    public void AddList(string name)
    {
        // Whitespace-only names are ignored. Setting ListFilter and View each rebuild through
        // their change hooks, and the explicit Rebuild still refreshes Lists when both already
        // held those values.
        if (name.Trim().Length == 0) return;
        _extraLists.Add(name.Trim());
        ListFilter = name.Trim();
        View = TaskView.List;
        Rebuild();
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            _all = await _repository.ListAsync(true);
            Rebuild();
        }
        finally { IsLoading = false; }
    }

    private bool Matches(TaskItem t)
    {
        var today = DateTime.Today;
        var due = TaskDates.LocalDay(t);
        // Today shows tasks due today or earlier that are either open or were completed on the
        // local current day.
        var inView = View switch
        {
            TaskView.Today => due is { } d && d <= today && (!t.IsDone || t.CompletedUtc?.ToLocalTime().Date == today),
            TaskView.Upcoming => !t.IsDone && due is { } d && d > today,
            TaskView.Completed => t.IsDone,
            TaskView.List => string.Equals(t.ListName, ListFilter, StringComparison.OrdinalIgnoreCase),
            _ => true
        };
        if (!inView) return false;
        // Hiding completed tasks applies to every view except Completed itself.
        if (t.IsDone && View != TaskView.Completed && !ShowCompleted) return false;
        if (PriorityFilter >= 0 && (int)t.Priority != PriorityFilter) return false;
        var term = Search.Trim();
        return term.Length == 0
            || t.Title.Contains(term, StringComparison.OrdinalIgnoreCase)
            || t.Notes.Contains(term, StringComparison.OrdinalIgnoreCase)
            || t.ListName.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    private void Rebuild()
    {
        // Open tasks come before done ones, then by SortOrder, then dated tasks before undated,
        // earliest due, highest priority, and oldest created.
        var rows = _all.Where(Matches)
            .OrderBy(t => t.IsDone).ThenBy(t => t.SortOrder)
            .ThenBy(t => t.DueUtc is null).ThenBy(t => t.DueUtc)
            .ThenByDescending(t => t.Priority).ThenBy(t => t.CreatedUtc)
            .ToList();
        Items.Clear();
        foreach (var task in rows) Items.Add(new TaskRowViewModel(task, SaveRowAsync));
        // The selection is trimmed to visible rows, so bulk actions only touch tasks the user can
        // see.
        Selection.RemoveWhere(id => rows.All(t => t.Id != id));
        OnPropertyChanged(nameof(InboxCount)); OnPropertyChanged(nameof(TodayCount));
        OnPropertyChanged(nameof(UpcomingCount)); OnPropertyChanged(nameof(CompletedCount));
        OnPropertyChanged(nameof(Lists));
        Changed?.Invoke();
    }

    /// <summary>Adds a task typed inline in the current list; Today opens with it due today.</summary>
    public async Task<bool> AddAsync()
    {
        var title = NewTitle.Trim();
        if (title.Length == 0) { Error = "Type what has to be done."; return false; }
        // The picked date's time is dropped and read as local midnight before converting to UTC;
        // without a date, the Today view defaults it to today. Only the List view puts the task
        // into a list.
        var due = NewDue is { } d ? DateTime.SpecifyKind(d.Date, DateTimeKind.Local).ToUniversalTime() : (DateTime?)null;
        if (due is null && View == TaskView.Today)
            due = DateTime.Today.ToUniversalTime();
        var task = new TaskItem { Title = title, DueUtc = due, ListName = View == TaskView.List ? ListFilter : string.Empty };
        await SaveNewAsync(task);
        NewTitle = string.Empty; NewDue = null; Error = null;
        return true;
    }

    public async Task SaveNewAsync(TaskItem task)
    {
        var max = _all.Count == 0 ? 0d : _all.Max(t => t.SortOrder);
        // Existing orders 1, 2, 3 give the new task 4; if the highest order is 0 or below, the new
        // task gets 0 and falls back to the later sort keys.
        task.SortOrder = max > 0 ? max + 1 : 0;
        await _repository.SaveAsync(task);
        await LoadAsync();
    }

    public async Task SaveTaskAsync(TaskItem task)
    {
        await _repository.SaveAsync(task);
        await LoadAsync();
    }

    private async Task SaveRowAsync(TaskRowViewModel row) => await CompleteAsync(row.Task, row.IsDone);

    public async Task CompleteAsync(TaskItem task, bool done)
    {
        task.IsDone = done;
        // Reopening clears the completion time; completing does not set it here.
        if (!done) task.CompletedUtc = null;
        await _repository.SaveAsync(task);
        // a recurring task comes back on its next date when finished
        if (done && task.Recurrence != Recurrence.None && task.DueUtc is { } due)
        {
            // The finished task stays saved as done and a copy is saved with the due date
            // TaskDates.Next computes; tasks without a due date do not recur.
            await _repository.SaveAsync(new TaskItem
            {
                Title = task.Title, Notes = task.Notes, DueUtc = TaskDates.Next(task.DueUtc, task.Recurrence),
                HasDueTime = task.HasDueTime, Priority = task.Priority, ListName = task.ListName,
                ReminderMinutes = task.ReminderMinutes, Recurrence = task.Recurrence, SortOrder = task.SortOrder
            });
        }
        await LoadAsync();
    }

    public async Task DeleteAsync(TaskRowViewModel row) => await DeleteAsync(row.Task);

    public async Task DeleteAsync(TaskItem task)
    {
        await _repository.DeleteAsync(task.Id);
        await LoadAsync();
    }

    public async Task SetPriorityAsync(TaskItem task, TaskPriority priority)
    {
        task.Priority = priority;
        await SaveTaskAsync(task);
    }

    /// the board columns: 0 To do, 1 In progress, 2 Done
    public async Task MoveToColumnAsync(TaskItem task, int column)
    {
        // Dropping on Done goes through CompleteAsync so recurrence applies; a task already done
        // is left untouched.
        if (column == 2)
        {
            if (!task.IsDone) await CompleteAsync(task, true);
            return;
        }
        task.IsDone = false;
        // Columns 0 and 1 both reopen the task; only column 1 marks it in progress.
        task.InProgress = column == 1;
        await SaveTaskAsync(task);
    }

    /// the weekly columns: drop a task on a day to set its date
    public async Task MoveToDayAsync(TaskItem task, DateTime day)
    {
        // The task keeps its local time of day on the new date; a task with no due date gets
        // midnight.
        var time = task.DueUtc?.ToLocalTime().TimeOfDay ?? TimeSpan.Zero;
        task.DueUtc = TaskDates.ToUtc(day, time);
        await SaveTaskAsync(task);
    }

    /// moves a task to a position in the open list and renumbers the others
    public async Task MoveAsync(TaskItem task, int targetIndex)
    {
        // Only open tasks among the shown rows are reordered, and targetIndex counts within them,
        // clamped to range; moving C to 0 in A, B, C saves C=1, A=2, B=3. A task not among them
        // changes nothing.
        var open = Items.Select(r => r.Task).Where(t => !t.IsDone).ToList();
        var from = open.FindIndex(t => t.Id == task.Id);
        if (from < 0) return;
        open.RemoveAt(from);
        open.Insert(Math.Clamp(targetIndex, 0, open.Count), task);
        for (var i = 0; i < open.Count; i++)
        {
            open[i].SortOrder = i + 1;
            await _repository.SaveAsync(open[i]);
        }
        await LoadAsync();
    }

    public void ToggleSelected(Guid id)
    {
        if (!Selection.Remove(id)) Selection.Add(id);
        Changed?.Invoke();
    }

    /// <summary>
    /// Switching select mode either way starts with an empty selection.
    /// </summary>
    partial void OnSelectModeChanged(bool value) { Selection.Clear(); Changed?.Invoke(); }
    partial void OnCalendarMonthChanged(DateTime value) => Changed?.Invoke();

    public async Task BulkAsync(Func<TaskItem, Task> action)
    {
        // The selected tasks are copied out first because CompleteAsync reloads _all after each
        // task.
        foreach (var task in _all.Where(t => Selection.Contains(t.Id)).ToList()) await action(task);
        Selection.Clear();
        await LoadAsync();
    }
    // Goes through CompleteAsync, as the board's Done column does, so a recurring task gets its
    // next occurrence; a task already done is left alone.
    public Task BulkCompleteAsync() => BulkAsync(t => t.IsDone ? Task.CompletedTask : CompleteAsync(t, true));
    public Task BulkDeleteAsync() => BulkAsync(t => _repository.DeleteAsync(t.Id));
    /// <summary>
    /// Priority is saved per task without a reload each time; the single reload comes at the end of
    /// BulkAsync.
    /// </summary>
    public Task BulkPriorityAsync(TaskPriority priority) => BulkAsync(t => { t.Priority = priority; return _repository.SaveAsync(t); });

    /// removes every finished task
    public async Task ClearCompletedAsync()
    {
        // Deletes every done task in the snapshot, including ones the current filters hide.
        foreach (var task in _all.Where(t => t.IsDone).ToList()) await _repository.DeleteAsync(task.Id);
        await LoadAsync();
    }

    /// <summary>
    /// Every filter change rebuilds the rows from the existing snapshot without reloading from the
    /// repository.
    /// </summary>
    partial void OnViewChanged(TaskView value) => Rebuild();
    partial void OnListFilterChanged(string value) => Rebuild();
    partial void OnLayoutChanged(TaskLayout value) => Rebuild();
    partial void OnSearchChanged(string value) => Rebuild();
    partial void OnPriorityFilterChanged(int value) => Rebuild();
    partial void OnShowCompletedChanged(bool value) => Rebuild();
}
