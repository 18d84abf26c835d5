/*
 * Builds the task page in code and rebuilds most of it whenever the view model reports a change.
 * The constructor lays out a sidebar, a divider and a main column, then subscribes to the view
 * model. Each Changed event posts Refresh, which regenerates the sidebar entries, toolbar, bulk
 * bar, heading and one content control: a list, a three-column board or a 42-day month grid. User
 * actions on the generated controls write back to the view model or call its async methods, and
 * the resulting Changed event redraws the page. The page is also loaded each time it becomes
 * visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Core.Entities;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views.Productivity;

/// <summary>
/// Tasks page: a directory on the left, a toolbar, and three ways of looking
/// at the same open set — a list, a board, and the month laid out as a grid.
/// </summary>
public sealed partial class TasksView : Grid
{
    /// <summary>
    /// The shell gives access to the confirmation dialogs, and its Tasks view model holds every
    /// piece of state this page reads and changes.
    /// </summary>
    readonly MainWindowViewModel _shell;
    readonly TasksViewModel _vm;

    /// <summary>
    /// Its first two children, the New task button and the search box, are created once; everything
    /// after them is rebuilt on each refresh.
    /// </summary>
    readonly StackPanel _sidebar = new()
    {
        Margin = new Thickness(10, 12, 10, 12),
    };

    readonly Border _content = new();
    readonly TextBlock _title = Kit.Label(string.Empty, 20, Palette.TextPrimary, FontWeight.SemiBold);
    readonly TextBlock _subtitle = Kit.Label(string.Empty, 12, Palette.TextMuted, FontWeight.Normal);
    readonly StackPanel _toolbar = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The bulk action bar stays hidden until select mode is on and at least one task is selected.
    /// </summary>
    readonly Border _bulk = new() { IsVisible = false };
    readonly LoadingIndicator _loading = Kit.Loading();

    /// <summary>
    /// Assigned by BuildQuickAdd during the constructor, so it is set before any handler can run.
    /// </summary>
    TextBox _quickBox = null!;
    /// <summary>
    /// The board's three column panels from the latest BuildBoard, kept so a card's drop handler
    /// can find which column lies under the pointer.
    /// </summary>
    List<Border> _boardColumns = new();

    public TasksView(MainWindowViewModel shell)
    {
        _shell = shell;
        _vm = shell.Tasks;

        Background = Palette.PanelBg;
        // The 236-pixel sidebar, a 1-pixel divider, and the main area taking the remaining width.
        ColumnDefinitions = new ColumnDefinitions("236,1,*");

        Children.Add(new ScrollViewer { Content = _sidebar });
        Children.Add(Ui.Col(Kit.VDivider(), 1, 1));

        // Rows from top to bottom: heading with toolbar, quick-add row, bulk bar, loading
        // indicator, and the content that fills the rest.
        var main = new Grid
        {
            Margin = new Thickness(26, 20, 26, 0),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*"),
        };

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        head.Children.Add(new StackPanel { Spacing = 2, Children = { _title, _subtitle } });
        head.Children.Add(Ui.Col(_toolbar, 1, 1));
        main.Children.Add(head);

        main.Children.Add(Ui.Row(BuildQuickAdd(), 1, 1));

        _bulk.Margin = new Thickness(0, 0, 0, 10);
        main.Children.Add(Ui.Row(_bulk, 2, 1));

        main.Children.Add(Ui.Row(_loading, 3, 1));
        main.Children.Add(Ui.Row(_content, 4, 1));

        Children.Add(Ui.Col(main, 2, 1));

        // Every change in the view model leads to a full rebuild through Refresh, passed to
        // Ui.Post rather than called directly.
        _vm.Changed += () => Ui.Post(Refresh);
        _vm.PropertyChanged += (_, e) =>
        {
            // Only IsLoading is watched here; every other change reaches the page through Changed.
            if (e.PropertyName == nameof(TasksViewModel.IsLoading)) _loading.IsVisible = _vm.IsLoading;
        };
        PropertyChanged += async (_, e) =>
        {
            // Fires on each change of IsVisible, so the data loads again every time the page is
            // shown, not only the first time.
            if (e.Property == IsVisibleProperty && IsVisible)
                await _vm.LoadAsync();
        };

        KeyDown += (_, e) =>
        {
            // Ctrl+N opens the editor with no task, and the key is marked handled so no other
            // handler acts on it.
            if (e.Key == Key.N && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                _ = EditAsync(null);
                e.Handled = true;
            }
        };

        // Draws the page once with whatever the view model holds now, before any load has
        // finished.
        Refresh();
    }

    /// <summary>The box at the top: title, optional due date, Enter to add.</summary>
    Control BuildQuickAdd()
    {
        var box = Kit.Input("Add a task — press Enter");
        box.Margin = new Thickness(0, 14, 8, 12);
        // Kept in a field so code outside this method can reach the quick-add box.
        _quickBox = box;

        // Every edit is copied into NewTitle at once, so the view model already has the current
        // text when AddAsync runs.
        void Commit(object? _, TextChangedEventArgs __) => _vm.NewTitle = box.Text ?? string.Empty;
        box.TextChanged += Commit;

        // Choosing a date writes NewDue the same way.
        var date = Kit.DatePicker(null, d => _vm.NewDue = d);
        date.Width = 170;
        date.Margin = new Thickness(0, 14, 8, 12);

        async Task Add()
        {
            // The inputs are cleared only when AddAsync returns true. Clearing the box raises
            // TextChanged, which resets NewTitle to empty as well.
            if (await _vm.AddAsync())
            {
                box.Text = string.Empty;
                date.SelectedDate = null;
            }
        }

        box.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Marked handled before the await so the Enter key goes no further while the add
                // is still running.
                e.Handled = true;
                await Add();
            }
        };

        var add = Kit.Primary("Add", IconKind.Plus, () => _ = Add());
        add.Margin = new Thickness(0, 14, 8, 12);

        // Opens the editor for a new task and passes along the text typed so far.
        var details = Kit.Secondary("Details…", IconKind.Edit, () => EditAsync(null, box.Text));
        details.Margin = new Thickness(0, 14, 0, 12);

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        row.Children.Add(box);
        row.Children.Add(Ui.Col(date, 1, 1));
        row.Children.Add(Ui.Col(add, 2, 1));
        row.Children.Add(Ui.Col(details, 3, 1));
        return row;
    }

    // --- Sidebar -----------------------------------------------------------

    void BuildSidebar()
    {
        // The button and the search box are made once and kept: a box made anew on each change
        // would lose the focus after the first letter typed.
        if (_sidebar.Children.Count > 2) _sidebar.Children.RemoveRange(2, _sidebar.Children.Count - 2);
        // On the first call the panel is empty, so the button and search box are made; on later
        // calls the preceding RemoveRange has left exactly those two.
        if (_sidebar.Children.Count == 0)
        {
            var add = Kit.Primary("New task", IconKind.Plus, () => EditAsync(null));
            add.HorizontalAlignment = HorizontalAlignment.Stretch;
            add.HorizontalContentAlignment = HorizontalAlignment.Center;
            _sidebar.Children.Add(add);

            var search = Kit.Search("Search tasks");
            search.Margin = new Thickness(0, 10, 0, 6);
            // Starts from the view model's current search, so the box shows it when the page is
            // built.
            search.Text = _vm.Search;
            search.Input.TextChanged += (_, _) =>
            {
                // Writes back only when the value differs, which avoids setting Search again with
                // the text it already holds.
                if (_vm.Search != search.Text) _vm.Search = search.Text;
            };
            _sidebar.Children.Add(search);
        }

        _sidebar.Children.Add(Kit.Caption("Tasks"));

        // Each fixed view shows its count and is highlighted when it is the current View; clicking
        // sets View, which triggers a rebuild.
        _sidebar.Children.Add(Kit.SideItem(IconKind.Inbox2, "Inbox", _vm.InboxCount,
            _vm.View == TaskView.Inbox, () => _vm.View = TaskView.Inbox));
        _sidebar.Children.Add(Kit.SideItem(IconKind.Today, "Today", _vm.TodayCount,
            _vm.View == TaskView.Today, () => _vm.View = TaskView.Today));
        _sidebar.Children.Add(Kit.SideItem(IconKind.Calendar, "Upcoming", _vm.UpcomingCount,
            _vm.View == TaskView.Upcoming, () => _vm.View = TaskView.Upcoming));
        _sidebar.Children.Add(Kit.SideItem(IconKind.Check, "Completed", _vm.CompletedCount,
            _vm.View == TaskView.Completed, () => _vm.View = TaskView.Completed));

        _sidebar.Children.Add(Kit.Caption("Lists"));
        // Each list entry is a name and a count. An entry is highlighted only in List view with a
        // matching filter, compared without regard to case, so "work" highlights "Work".
        foreach (var (list, count) in _vm.Lists)
            _sidebar.Children.Add(Kit.SideItem(IconKind.Folder, list, count,
                _vm.View == TaskView.List && string.Equals(_vm.ListFilter, list, StringComparison.OrdinalIgnoreCase),
                () => { _vm.ListFilter = list; _vm.View = TaskView.List; }));

        // A null result from the prompt adds nothing.
        var newList = Kit.Ghost("New list", IconKind.Plus, async () =>
        {
            var name = await KitDialog.PromptAsync(this, "New list", "List name",
                placeholder: "For example Work, Home");
            if (name is not null) _vm.AddList(name);
        });
        newList.Margin = new Thickness(0, 6, 0, 0);
        newList.HorizontalAlignment = HorizontalAlignment.Left;
        _sidebar.Children.Add(newList);
    }

    // --- Toolbar -----------------------------------------------------------

    static readonly string[] PriorityNames = { "Low", "Normal", "High", "Urgent" };

    /// <summary>
    /// Rebuilt on every refresh so each button's IsOn state matches the current layout, select mode
    /// and filter.
    /// </summary>
    void BuildToolbar()
    {
        _toolbar.Children.Clear();

        // The dropdown index is the filter plus one: a filter of -1 shows item 0, "Any priority".
        // Picking item 3, "High", stores 2, which is High's position in PriorityNames.
        var priority = Kit.Dropdown(["Any priority", "Low", "Normal", "High", "Urgent"],
            s => s, _vm.PriorityFilter + 1, i => _vm.PriorityFilter = i - 1);
        priority.MinHeight = 30;
        priority.Width = 138;
        _toolbar.Children.Add(priority);

        foreach (var (layout, icon, label) in new[]
        {
            (TaskLayout.List, IconKind.List, "List"),
            (TaskLayout.Board, IconKind.Board, "Board"),
            (TaskLayout.Calendar, IconKind.Calendar, "Calendar"),
        })
        {
            var target = layout;
            // Each layout button stays on while its layout is active; a click sets Layout on the
            // view model.
            _toolbar.Children.Add(new KitButton(null, icon, KitStyle.Secondary,
                () => _vm.Layout = target, label, tip: true) { IsOn = _vm.Layout == layout });
        }

        var select = new KitButton(null, IconKind.Checklist, KitStyle.Secondary,
            () => _vm.SelectMode = !_vm.SelectMode, "Select several tasks", tip: true)
        { IsOn = _vm.SelectMode };
        _toolbar.Children.Add(select);

        // The menu needs this button as its anchor, and a lambda cannot use the local it is being
        // assigned to, so the menu is opened from a Click handler added after the button exists.
        var more = Kit.IconButton(IconKind.More, "More", () => { }, tip: true);
        more.Click += (_, _) => Kit.Menu(more, new (string, IconKind, Action, bool)[]
        {
            (_vm.ShowCompleted ? "Hide completed tasks" : "Show completed tasks", IconKind.Eye,
                () => _vm.ShowCompleted = !_vm.ShowCompleted, false),
            ("Clear completed tasks", IconKind.Trash,
                async () =>
                {
                    // With no completed tasks nothing is asked or cleared; otherwise the user must
                    // confirm first.
                    if (_vm.CompletedCount > 0 && await _shell.Dialogs.ConfirmAsync("Clear completed tasks",
                            $"{_vm.CompletedCount} completed tasks will be deleted.", "Clear", danger: true))
                        await _vm.ClearCompletedAsync();
                }, true),
        });
        _toolbar.Children.Add(more);
    }

    void BuildBulkBar()
    {
        // The count is read when the bar is built, and the delete confirmation below shows this
        // same number.
        var count = _vm.Selection.Count;
        _bulk.IsVisible = _vm.SelectMode && count > 0;
        if (!_bulk.IsVisible) return;

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        bar.Children.Add(Kit.Label($"{count} selected", 12, Palette.TextPrimary, FontWeight.SemiBold));

        bar.Children.Add(Kit.Secondary("Complete", IconKind.Check, () => _ = _vm.BulkCompleteAsync()));
        var priority = Kit.Secondary("Priority", IconKind.Flag, () => { });
        // As with the More button, the menu is attached after creation so it can anchor to the
        // button.
        priority.Click += (_, _) => Kit.Menu(priority, PriorityNames
            .Select((n, i) => (n, IconKind.Flag, (Action)(() => _ = _vm.BulkPriorityAsync((TaskPriority)i)), false))
            .ToArray());
        bar.Children.Add(priority);
        bar.Children.Add(Kit.DangerButton("Delete", IconKind.Trash, async () =>
        {
            // Only a confirmed dialog leads to BulkDeleteAsync.
            if (await _shell.Dialogs.ConfirmAsync("Delete tasks", $"{count} tasks will be deleted.", "Delete", true))
                await _vm.BulkDeleteAsync();
        }));

        _bulk.Child = Kit.Card(bar, 8);
    }

    // --- Refresh -----------------------------------------------------------

    void Refresh()
    {
        // Rebuilt in this order on every change; each one reads the current view model state.
        BuildSidebar();
        BuildToolbar();
        BuildBulkBar();

        (_title.Text, _subtitle.Text) = _vm.View switch
        {
            TaskView.Today => ("Today", $"{DateTime.Today:dddd, d MMMM}"),
            TaskView.Upcoming => ("Upcoming", "Open tasks with a later due date"),
            TaskView.Completed => ("Completed", $"{_vm.CompletedCount} finished"),
            TaskView.List => (_vm.ListFilter, "List"),
            _ => ("Inbox", $"{_vm.InboxCount} open"),
        };

        // The content is replaced with new controls each time, so any scroll viewer inside starts
        // over at the top. An unknown layout falls back to the list.
        _content.Child = _vm.Layout switch
        {
            TaskLayout.List => BuildList(),
            TaskLayout.Board => BuildBoard(),
            TaskLayout.Calendar => BuildCalendar(),
            _ => BuildList(),
        };
    }

    // --- List --------------------------------------------------------------

    Control BuildList()
    {
        // With no items the message depends on state: a non-empty search gives "No matching
        // tasks", and the Completed view gets its own hint text.
        if (_vm.Items.Count == 0)
            return Kit.Empty(IconKind.Tasks,
                _vm.Search.Length > 0 ? "No matching tasks" : "Nothing to do",
                _vm.View == TaskView.Completed ? "Finished tasks appear here." : "Add a task above — it takes a second.");

        var rows = new StackPanel { Spacing = 2 };
        rows.Margin = new Thickness(0, 0, 8, 20);
        // The rows are built from a copied list, not by enumerating Items itself.
        foreach (var item in _vm.Items.ToList())
            rows.Children.Add(BuildRow(item.Task, rows));

        return new ScrollViewer { Content = rows };
    }

    Control BuildRow(TaskItem task, StackPanel rows)
    {
        // A row counts as selected only in select mode; outside it, the selection set is ignored.
        var selected = _vm.SelectMode && _vm.Selection.Contains(task.Id);

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };

        // A grip in its own spot tells it apart from the rest of the row,
        // where a click opens the task.
        var grip = new Icon(IconKind.Sort, 13)
        {
            Brush = Palette.TextMuted,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = task.IsDone ? 0 : 0.7,
            IsHitTestVisible = false,
        };
        // The grip is hidden in select mode and on done tasks. The icon inside ignores hit
        // testing, so the transparent host receives the pointer.
        var gripHost = new Border { Background = Brushes.Transparent, Child = grip, Cursor = new Cursor(StandardCursorType.SizeAll), IsVisible = !_vm.SelectMode && !task.IsDone };
        gripHost.Margin = new Thickness(0, 0, 0, 0);
        row.Children.Add(gripHost);

        // The grip's press action does nothing. On drop, the row moves to the index found by
        // IndexAt at the drop point's Y position.
        Drag.Attach(gripHost, rows, () => { },
            (_, p) => _vm.MoveAsync(task, IndexAt(rows, p.Y)));

        row.Children.Add(Ui.Col(Check(task, selected), 1, 1));

        var body = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0) };
        var title = Kit.Label(task.Title, 13.5,
            task.IsDone ? Palette.TextMuted : Palette.TextPrimary, FontWeight.Medium);
        title.TextDecorations = task.IsDone ? TextDecorations.Strikethrough : null;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        body.Children.Add(title);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Overdue due dates are drawn in the danger colour; others use the secondary text colour.
        if (task.DueUtc is not null)
        {
            var overdue = TaskDates.IsOverdue(task);
            meta.Children.Add(Iconic(IconKind.Clock,
                TaskDates.Describe(task), overdue ? Pd.Danger : Palette.TextSecondary));
        }
        if (task.ListName.Length > 0)
            meta.Children.Add(Kit.Pill(task.ListName, Palette.TextSecondary, Palette.ElevatedBg, IconKind.Folder));
        // Reminder and repeat show as bare icons with no text.
        if (task.ReminderMinutes is not null)
            meta.Children.Add(Iconic(IconKind.Bell, string.Empty, Palette.TextMuted));
        if (task.Recurrence != Recurrence.None)
            meta.Children.Add(Iconic(IconKind.Repeat, string.Empty, Palette.TextMuted));
        // The metadata line is added only when at least one item went into it.
        if (meta.Children.Count > 0) body.Children.Add(meta);

        if (task.Notes.Length > 0)
        {
            // Line breaks are turned into spaces so the notes fit one trimmed line.
            var notes = Kit.Label(task.Notes.ReplaceLineEndings(" "), 11.5, Palette.TextMuted, FontWeight.Normal);
            notes.TextTrimming = TextTrimming.CharacterEllipsis;
            body.Children.Add(notes);
        }
        row.Children.Add(Ui.Col(body, 2, 1));

        // The flag appears on every open task, and on a done task only when its priority is not
        // Normal.
        if (task.Priority != TaskPriority.Normal || !task.IsDone)
        {
            var flag = new Icon(IconKind.Flag, 14)
            {
                Brush = Pd.PriorityBrush(task.Priority),
                Filled = (int)task.Priority >= (int)TaskPriority.High,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The tooltip indexes PriorityNames by the priority's numeric value.
            ToolTip.SetTip(flag, PriorityNames[(int)task.Priority] + " priority");
            row.Children.Add(Ui.Col(flag, 3, 1));
        }

        var tile = new Tile
        {
            Selected = selected,
            Padding = new Thickness(8, 8),
            Child = row,
            Opacity = task.IsDone ? 0.62 : 1,
            Tag = task.Id,
        };
        // Pressing a row toggles its selection in select mode and opens the editor otherwise.
        tile.Pressed += (_, e) =>
        {
            // The grip is for reordering; it must never open the task.
            if (Kit.Within(e.Source, gripHost)) return;
            if (_vm.SelectMode) _vm.ToggleSelected(task.Id);
            else _ = EditAsync(task);
        };
        // Right-click opens the task menu anchored to this row, and the request is marked handled.
        tile.ContextRequested += (_, e) =>
        {
            e.Handled = true;
            ShowTaskMenu(tile, task);
        };
        return tile;
    }

    /// <summary>
    /// Builds a small icon with an optional label in the same brush; an empty text leaves only the
    /// icon.
    /// </summary>
    static Control Iconic(IconKind icon, string text, IBrush? brush)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new Icon(icon, 12) { Brush = brush });
        if (text.Length > 0) panel.Children.Add(Kit.Label(text, 11.5, brush, FontWeight.Normal));
        return panel;
    }

    /// <summary>Where a row would go if dropped now.</summary>
    static int IndexAt(StackPanel rows, double y)
    {
        // Counts the rows whose vertical midpoint lies above y. With 40-pixel rows at Y 0, 40 and
        // 80, the midpoints are 20, 60 and 100, so y = 65 gives index 2: after the second row.
        var i = 0;
        foreach (Control child in rows.Children)
            if (child.Bounds.Y + child.Bounds.Height / 2 < y) i++;
        return i;
    }

    Control Check(TaskItem task, bool selected)
    {
        // Outside select mode the box is a round completion check, filled when the task is done.
        // In select mode it is a rounded square, filled when the task is selected.
        bool round = !_vm.SelectMode;
        bool filled = _vm.SelectMode ? selected : task.IsDone;

        var border = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(round ? 10 : 5),
            BorderThickness = new Thickness(1.6),
            BorderBrush = !_vm.SelectMode ? (task.IsDone ? Pd.Accent : Pd.PriorityBrush(task.Priority))
                            : selected ? Pd.Accent : Palette.BorderStrong,
            Background = filled ? Pd.Accent : Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            Child = filled
                ? new Icon(IconKind.Check, 12) { Brush = Pd.OnAccent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                : null,
        };

        // A click on the box toggles completion or selection, never opens the task.
        border.PointerPressed += (_, e) =>
        {
            // Marked handled so the press is not treated as a press on the row further up the
            // tree.
            e.Handled = true;
            if (_vm.SelectMode) _vm.ToggleSelected(task.Id);
            else _ = _vm.CompleteAsync(task, !task.IsDone);
        };

        return border;
    }

    void ShowTaskMenu(Control anchor, TaskItem task)
    {
        // The entries with an empty label and a no-op action sit between the three groups: edit
        // and done, the four priorities, and delete.
        Kit.Menu(anchor, new (string, IconKind, Action, bool)[]
        {
            ("Edit", IconKind.Edit, () => _ = EditAsync(task), false),
            (task.IsDone ? "Mark as not done" : "Mark as done", IconKind.Check, () => _ = _vm.CompleteAsync(task, !task.IsDone), false),
            (string.Empty, IconKind.None, () => { }, false),
            ("Priority: Urgent", IconKind.Flag, () => _ = _vm.SetPriorityAsync(task, TaskPriority.Urgent), false),
            ("Priority: High", IconKind.Flag, () => _ = _vm.SetPriorityAsync(task, TaskPriority.High), false),
            ("Priority: Normal", IconKind.Flag, () => _ = _vm.SetPriorityAsync(task, TaskPriority.Normal), false),
            ("Priority: Low", IconKind.Flag, () => _ = _vm.SetPriorityAsync(task, TaskPriority.Low), false),
            (string.Empty, IconKind.None, () => { }, false),
            ("Delete", IconKind.Trash, () => _ = ConfirmDeleteAsync(task), true),
        });
    }

    /// <summary>
    /// Deletes only after the user confirms in a dialog that names the task.
    /// </summary>
    async Task ConfirmDeleteAsync(TaskItem task)
    {
        if (await _shell.Dialogs.ConfirmAsync("Delete task", $"“{task.Title}” will be deleted.", "Delete", danger: true))
            await _vm.DeleteAsync(task);
    }

    // --- Board -------------------------------------------------------------

    Control BuildBoard()
    {
        // A done task always goes to Done, whatever its InProgress flag. Open tasks are split by
        // InProgress into To do and In progress.
        var all = _vm.Items.Select(i => i.Task).ToList();
        var columns = new[]
        {
            ("To do", IconKind.Dot, all.Where(t => !t.IsDone && !t.InProgress).ToList()),
            ("In progress", IconKind.Clock, all.Where(t => !t.IsDone && t.InProgress).ToList()),
            ("Done", IconKind.Check, all.Where(t => t.IsDone).ToList()),
        };

        // Three equal columns with 12-pixel gaps, so panel i sits in grid column i * 2: 0, 2 and
        // 4.
        var board = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*"),
            Margin = new Thickness(0, 0, 0, 20),
        };

        var panels = new List<Border>();
        for (var i = 0; i < 3; i++)
        {
            var (name, icon, items) = columns[i];

            var cards = new StackPanel { Spacing = 8 };
            cards.Margin = new Thickness(2, 0, 2, 8);
            foreach (var task in items)
                cards.Children.Add(BuildCard(task, board));

            // An empty column shows a "No tasks" label instead of staying blank.
            if (items.Count == 0)
                cards.Children.Add(Kit.Label("No tasks", 12, Palette.TextMuted, FontWeight.Normal));

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4, 0, 0, 10) };
            // Only the Done column's icon uses the accent colour.
            header.Children.Add(new Icon(icon, 14) { Brush = i == 2 ? Pd.Accent : Palette.TextSecondary });
            header.Children.Add(Kit.Label(name, 13, Palette.TextPrimary, FontWeight.SemiBold));
            header.Children.Add(Kit.Label(items.Count.ToString(), 12, Palette.TextMuted, FontWeight.Normal));

            var panel = new Border
            {
                Background = Palette.PanelHeaderBg,
                BorderBrush = Palette.Border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10),
                Child = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Children = { header, Ui.Row(new ScrollViewer { Content = cards }, 1, 1) } },
            };
            panels.Add(panel);
            board.Children.Add(Ui.Col(panel, i * 2, 1));
        }

        // Replaced on every build so drop handlers hit-test against the panels now on screen.
        _boardColumns = panels;
        return board;
    }

    Control BuildCard(TaskItem task, Grid board)
    {
        var stack = new StackPanel { Spacing = 6 };
        var title = Kit.Label(task.Title, 13, task.IsDone ? Palette.TextMuted : Palette.TextPrimary, FontWeight.Medium);
        title.TextWrapping = TextWrapping.Wrap;
        title.TextDecorations = task.IsDone ? TextDecorations.Strikethrough : null;
        stack.Children.Add(title);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        meta.Children.Add(new Icon(IconKind.Flag, 12) { Brush = Pd.PriorityBrush(task.Priority), Filled = (int)task.Priority >= (int)TaskPriority.High });
        if (task.DueUtc is not null)
            meta.Children.Add(Iconic(IconKind.Clock, TaskDates.Describe(task),
                TaskDates.IsOverdue(task) ? Pd.Danger : Palette.TextSecondary));
        if (task.ListName.Length > 0)
            meta.Children.Add(Kit.Pill(task.ListName, Palette.TextSecondary, Palette.ElevatedBg, IconKind.None));
        stack.Children.Add(meta);

        var card = new Border
        {
            Background = Palette.PanelBg,
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(11, 9),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = stack,
            Opacity = task.IsDone ? 0.7 : 1,
        };

        // Clicking a card opens the editor. Dropping it checks the three panels in order and moves
        // the task to the first one whose bounds contain the point, with index 0 for To do, 1 for
        // In progress and 2 for Done.
        Drag.Attach(card, board,
            () => EditAsync(task),
            (_, p) =>
            {
                for (var c = 0; c < _boardColumns.Count; c++)
                    if (_boardColumns[c].Bounds.Contains(p))
                    {
                        _vm.MoveToColumnAsync(task, c);
                        break;
                    }
            });

        // Cards offer the same context menu as list rows.
        card.ContextRequested += (_, e) =>
        {
            e.Handled = true;
            ShowTaskMenu(card, task);
        };

        return card;
    }

    // --- Calendar ----------------------------------------------------------

    Control BuildCalendar()
    {
        // The grid always covers 42 days, six weeks of seven, starting from the week start that
        // StartOfWeek returns for the first of the month.
        var month = _vm.CalendarMonth;
        var monthCells = new Border[42];
        var first = CalendarViewModel.StartOfWeek(new DateTime(month.Year, month.Month, 1));

        // Only tasks with a date can be placed on the grid.
        var dated = _vm.Items.Select(i => i.Task).Where(t => t.DueUtc is not null).ToList();
        // Tasks without a due date cannot be placed on the grid, so only their number is shown in
        // the header.
        var undated = _vm.Items.Count(i => i.Task.DueUtc is null);

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*") };
        header.Margin = new Thickness(0, 0, 0, 10);
        // The previous-month button is the right chevron turned 180 degrees. Both buttons move
        // CalendarMonth from the month being shown.
        header.Children.Add(ControlExtras.Rotated(Kit.IconButton(IconKind.ChevronRight, "Previous month", () => _vm.CalendarMonth = month.AddMonths(-1), tip: true), 180));
        header.Children.Add(Ui.Col(Kit.IconButton(IconKind.ChevronRight, "Next month", () => _vm.CalendarMonth = month.AddMonths(1), tip: true), 1, 1));
        var heading = Kit.Label(month.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture), 14, Palette.TextPrimary, FontWeight.SemiBold);
        heading.Margin = new Thickness(10, 0, 0, 0);
        header.Children.Add(Ui.Col(heading, 2, 1));
        if (undated > 0)
        {
            header.Children.Add(Ui.Col(Kit.Label($"{undated} without a due date are not shown", 12, Palette.TextMuted, FontWeight.Normal), 3, 1));
            // Aligns the label just added to the right end of the header.
            header.Children[header.Children.Count - 1].HorizontalAlignment = HorizontalAlignment.Right;
        }

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,*,*,*,*,*"),
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*"),
        };
        // Day names come from the first seven dates of the grid, so the header follows the same
        // week start as the cells.
        for (var i = 0; i < 7; i++)
        {
            var name = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat
                .GetAbbreviatedDayName(first.AddDays(i).DayOfWeek);
            grid.Children.Add(Ui.Col(Kit.Label(name, 11, Palette.TextMuted, FontWeight.SemiBold), i, 1));
            grid.Children[grid.Children.Count - 1].Margin = new Thickness(8, 0, 0, 6);
        }

        // Cell i goes in grid row 1 + i / 7 and column i % 7, since row 0 holds the day names. For
        // example, i = 9 gives row 2, column 2.
        for (var i = 0; i < 42; i++)
        {
            var day = first.AddDays(i);
            // Days from the neighbouring months get muted numbers and a hover-overlay background.
            var inMonth = day.Month == month.Month;

            var panel = new StackPanel { Spacing = 3 };
            // Today's number gets an accent circle with contrasting text.
            var today = day.Date == DateTime.Today;

            var number = new Border
            {
                Background = today ? Pd.Accent : Brushes.Transparent,
                CornerRadius = new CornerRadius(9),
                MinWidth = 18,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = Kit.Label(day.Day.ToString(), 11, today ? Pd.OnAccent : inMonth ? Palette.TextSecondary : Palette.TextMuted, FontWeight.SemiBold),
            };
            ((TextBlock)number.Child!).HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(number);

            // Tasks are matched to a cell by their local day. At most three are drawn, so five
            // tasks on one day give three pills and a "+2 more" label.
            var onDay = dated.Where(t => TaskDates.LocalDay(t) == day.Date).ToList();
            foreach (var task in onDay.Take(3))
            {
                var pill = new Border
                {
                    Background = Palette.ElevatedBg,
                    Padding = new Thickness(5, 2),
                    CornerRadius = new CornerRadius(5),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Opacity = task.IsDone ? 0.5 : 1,
                };
                var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                line.Children.Add(new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Pd.PriorityBrush(task.Priority), VerticalAlignment = VerticalAlignment.Center });
                var label = Kit.Label(task.Title, 11, Palette.TextPrimary, FontWeight.Normal);
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                label.TextDecorations = task.IsDone ? TextDecorations.Strikethrough : null;
                line.Children.Add(label);
                pill.Child = line;

                // Clicking a pill opens the editor. The drop handler reads monthCells only when a
                // drop happens, after all 42 cells have been stored; it moves the task to the date
                // of the first cell containing the point.
                Drag.Attach(pill, grid, () => EditAsync(task), (origin, p) =>
                {
                    for (var c = 0; c < 42; c++)
                    {
                        var target = monthCells[c];
                        if (target is not null && target.Bounds.Contains(p))
                        {
                            // Cell c stands for the date first plus c days, the same mapping used
                            // to build the grid.
                            _ = _vm.MoveToDayAsync(task, first.AddDays(c));
                            return;
                        }
                    }
                });

                panel.Children.Add(pill);
            }

            if (onDay.Count > 3)
                panel.Children.Add(Kit.Label($"+{onDay.Count - 3} more", 10.5, Palette.TextMuted, FontWeight.Normal));

            var cell = new Border
            {
                BorderBrush = Palette.Border,
                BorderThickness = new Thickness(0.5),
                Background = inMonth ? Brushes.Transparent : Palette.HoverOverlay,
                Padding = new Thickness(5, 4),
                Child = panel,
                MinHeight = 74,
            };
            // Stored by index so the pills' drop handlers can hit-test every cell.
            monthCells[i] = cell;
            grid.Children.Add(Ui.Col(Ui.Row(cell, 1 + (i / 7), 1), i % 7, 1));
        }

        // Clipping keeps the square cell borders inside the outer border's rounded corners.
        var clipped = new Border
        {
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Child = grid,
            Padding = new Thickness(0, 6, 0, 0),
            Margin = new Thickness(0, 0, 0, 20),
        };
        // The month header sits above the grid, which fills the remaining height.
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                header,
                Ui.Row(clipped, 1, 1),
            },
        };
        return layout;
    }
}
