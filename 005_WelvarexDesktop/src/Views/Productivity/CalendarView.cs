/*
 * Builds the calendar screen as an Avalonia grid: a sidebar with a mini month, a quick-add box and
 * the calendar list, a toolbar, and a content area showing a month, week, day or agenda layout of
 * the view model's occurrences. Refresh discards and rebuilds the sidebar, toolbar and content
 * from the view model's current state each time the view model raises Changed. Only a few fields
 * carry state across rebuilds: the mini month being shown, the last cursor day, and the hour
 * grid's scroll offset. User actions such as moving, resizing, adding, editing and deleting are
 * passed to async view-model methods, in some cases after a confirm or editor dialog. The view
 * model's LoadAsync is awaited whenever the view becomes visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Views.Productivity;

public sealed partial class CalendarView : Grid
{
    /// <summary>
    /// Gives access to the calendar view model, the dialog service used for confirmations, and the
    /// target for toasts.
    /// </summary>
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// Supplies the range, view kind, search text and occurrences; its Changed event is what drives
    /// every rebuild.
    /// </summary>
    private readonly CalendarViewModel _vm;
    /// <summary>
    /// Long-lived containers: their children are cleared and rebuilt on every Refresh, but the
    /// controls themselves stay in the layout.
    /// </summary>
    private readonly StackPanel _sidebar = new() { Margin = new Thickness(12) };
    private readonly Border _content = new();
    private readonly StackPanel _toolbar = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    /// <summary>
    /// Created once and re-added to the rebuilt toolbar; BuildToolbar sets its text to the range
    /// title each time.
    /// </summary>
    private readonly TextBlock _title = Kit.Label(string.Empty, 18, Palette.TextPrimary, FontWeight.SemiBold);
    private readonly LoadingIndicator _loading = Kit.Loading();
    /// <summary>
    /// First day of the month shown in the mini calendar, kept apart from the cursor so the mini
    /// month can be paged without moving the main view.
    /// </summary>
    private DateTime _miniMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Starts at MinValue so the first Refresh always counts as a cursor change and lines the mini
    /// month up with the cursor.
    /// </summary>
    private DateTime _lastCursor = DateTime.MinValue;
    /// <summary>
    /// Scroll viewer of the most recently built week or day grid; it stays set after switching to
    /// month or agenda, so its offset is still read on later refreshes.
    /// </summary>
    private ScrollViewer? _hours;
    /// <summary>
    /// A value of -1 means no offset has been saved yet, and BuildTimeGrid then opens the hour grid
    /// at 06:30.
    /// </summary>
    private double _savedScroll = -1;
    /// <summary>
    /// Pixels per hour; minutes become pixels as minutes / 60 * 52, so 90 minutes is 78 px and a
    /// full day is 1248 px.
    /// </summary>
    private const double HourHeight = 52;
    /// <summary>
    /// Width of the hour-label column, used as the first column of the day headers, the all-day
    /// band and the hour grid so their day columns line up.
    /// </summary>
    private const double GutterWidth = 56;

    public CalendarView(MainWindowViewModel shell)
    {
        _shell = shell;
        _vm = shell.Calendar;
        Background = Palette.PanelBg;
        // Three columns: a 264 px sidebar, a 1 px divider, and the remaining width for the header
        // and content.
        ColumnDefinitions = new ColumnDefinitions("264,1,*");
        Children.Add(new ScrollViewer { Content = _sidebar });
        Children.Add(Ui.Col(Kit.VDivider(), 1));

        // Rows hold, in order, the header, the loading indicator and the view content, which takes
        // the remaining height.
        var right = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(20, 14, 20, 10) };
        header.Children.Add(_toolbar);
        header.Children.Add(Ui.Col(BuildRightBar(), 2));
        // Held in a viewer (no bar) so a week or day title wider than the page is cut at its edge;
        // otherwise its width would widen the column below and push the grid past the window.
        right.Children.Add(new ScrollViewer { Content = header, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        right.Children.Add(Ui.Row(_loading));
        right.Children.Add(Ui.Row(_content, 2));
        Children.Add(Ui.Col(right, 2));

        // Each notification rebuilds the whole screen, so a Changed raised by a drag, toggle or
        // edit costs a full rebuild of the sidebar, toolbar and content.
        _vm.Changed += () => Ui.Post(Refresh);
        // Only IsLoading is handled here; every other property change reaches the screen through
        // Changed.
        _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(_vm.IsLoading)) _loading.IsVisible = _vm.IsLoading; };
        // The load runs each time IsVisible turns true, not only the first time the view is shown.
        PropertyChanged += async (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible) await _vm.LoadAsync();
        };
        // Builds the screen immediately from whatever the view model holds before any load has
        // finished.
        Refresh();
    }

    /// <summary>
    /// Built once from the constructor and not from Refresh, so the search box survives rebuilds
    /// with its text and focus intact.
    /// </summary>
    private Control BuildRightBar()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        var search = Kit.Search("Search events");
        search.Width = 210;
        search.Text = _vm.Search;
        // The comparison skips the assignment when the view model already holds the same text.
        search.Input.TextChanged += (_, _) => { if (_vm.Search != search.Text) _vm.Search = search.Text; };
        panel.Children.Add(search);
        panel.Children.Add(Kit.Primary("New event", IconKind.Plus, () => EditEventAsync(_vm.NewEvent(DefaultStart())), "New event"));
        return panel;
    }

    /// <summary>Next whole hour kept inside the day.</summary>
    private DateTime DefaultStart()
    {
        // Today starts at the next whole hour: at 14:20 that gives 15:00, and at 23:40 Math.Min
        // keeps it at 23:00 on the same day; any other day starts at 09:00.
        var day = _vm.Cursor.Date;
        var hour = day == DateTime.Today ? Math.Min(23, DateTime.Now.Hour + 1) : 9;
        return day.AddHours(hour);
    }

    // ----------------------------------------------------------------------------------- chrome

    private void BuildToolbar()
    {
        // Cleared first because Refresh calls this on every rebuild, and the buttons would
        // otherwise pile up.
        _toolbar.Children.Clear();
        _toolbar.Children.Add(Kit.Secondary("Today", action: _vm.GoToday));
        // Previous reuses the right chevron turned by 180 degrees.
        _toolbar.Children.Add(Kit.IconButton(IconKind.ChevronRight, "Previous", () => _vm.Step(-1), compact: false).Rotated(180));
        _toolbar.Children.Add(Kit.IconButton(IconKind.ChevronRight, "Next", () => _vm.Step(1), compact: false));
        _title.Text = _vm.RangeTitle;
        _title.Margin = new Thickness(6, 0, 12, 0);
        _toolbar.Children.Add(_title);
        // One toggle button for each view kind; IsOn marks the view that is currently active.
        foreach (var (kind, label) in new[]
        {
            (CalendarViewKind.Month, "Month"), (CalendarViewKind.Week, "Week"),
            (CalendarViewKind.Day, "Day"), (CalendarViewKind.Agenda, "Agenda"),
        })
        {
            var target = kind;
            _toolbar.Children.Add(new KitButton(label, action: () => _vm.View = target, toggle: true) { IsOn = _vm.View == kind });
        }
    }

    private void BuildSidebar()
    {
        // The quick-add box and calendar rows are recreated on each rebuild, so their handlers
        // always refer to the current calendar list.
        _sidebar.Children.Clear();

        // ---- Mini month ----
        _sidebar.Children.Add(BuildMini());

        // ---- Quick add ----
        var quick = Kit.Input("Quick event, e.g. Lunch 12:30");
        quick.Margin = new Thickness(0, 16, 0, 0);
        var quickError = Kit.Label(string.Empty, 11, Pd.Danger);
        // Only Enter submits; QuickAddAsync reports success as a bool, and on failure the view
        // model's Error is shown, or nothing when Error is null.
        quick.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            if (await _vm.QuickAddAsync(quick.Text ?? string.Empty))
            {
                quick.Text = string.Empty;
                quickError.Text = string.Empty;
                Kit.Toast(_shell, ToastKind.Success, "Event added");
            }
            else quickError.Text = _vm.Error ?? string.Empty;
        };
        _sidebar.Children.Add(Kit.Caption("Quick event"));
        _sidebar.Children.Add(quick);
        _sidebar.Children.Add(quickError);

        // ---- Calendars ----
        _sidebar.Children.Add(Kit.Caption("My calendars"));
        // One row for each calendar, in the order the view model lists them.
        foreach (var calendar in _vm.Calendars) _sidebar.Children.Add(CalendarRow(calendar));
        // Passing null makes the editor build a new calendar instead of changing an existing one.
        var create = Kit.Ghost("Create calendar", IconKind.Plus, () => EditCalendarAsync(null));
        create.Margin = new Thickness(0, 6, 0, 0);
        create.HorizontalAlignment = HorizontalAlignment.Left;
        _sidebar.Children.Add(create);
    }

    private Control CalendarRow(CalendarInfo calendar)
    {
        // Columns hold the colour dot, the name (which trims with an ellipsis) and the options
        // button.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // The colour dot is filled when the calendar is shown.
        var dot = new Border
        {
            Width = 16, Height = 16, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1.5),
            BorderBrush = Pd.Brush(calendar.Color),
            Background = calendar.IsVisible ? Pd.Brush(calendar.Color) : Brushes.Transparent,
            Child = calendar.IsVisible ? new Icon(IconKind.Check, 10) { Brush = Pd.OnAccent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } : null,
        };
        grid.Children.Add(dot);
        // A hidden calendar keeps its coloured outline but shows an empty dot and a muted name.
        grid.Children.Add(Ui.Col(Kit.Label(calendar.Name, 13, calendar.IsVisible ? Palette.TextPrimary : Palette.TextMuted)
            .Also(t => t.TextTrimming = TextTrimming.CharacterEllipsis), 1));

        // The button gets a no-op action, and its menu is opened from Click so that the button
        // itself can serve as the menu's anchor.
        var more = Kit.IconButton(IconKind.More, "Calendar options", () => { }, compact: true);
        // Each entry is a label, an icon, an action and a flag; Delete is the only entry that
        // passes true as the flag.
        more.Click += (_, _) => Kit.Menu(more,
            ("Edit", IconKind.Edit, () => EditCalendarAsync(calendar), false),
            ("Make default", IconKind.Check, () => MakeDefaultAsync(calendar), false),
            (string.Empty, IconKind.None, () => { }, false),
            ("Delete", IconKind.Trash, () => DeleteCalendarAsync(calendar), true));
        grid.Children.Add(Ui.Col(more, 2));

        var tile = new Tile { Padding = new Thickness(8, 3, 4, 3), Child = grid, Margin = new Thickness(0, 1) };
        // A press anywhere on the tile toggles the calendar's visibility, unless it started inside
        // the options button; the returned task is not awaited.
        tile.Pressed += (_, e) => { if (!Kit.Within(e.Source, more)) _ = _vm.ToggleCalendarAsync(calendar); };
        return tile;
    }

    /// <summary>
    /// Marks one calendar as the default and clears that mark on every other one.
    /// </summary>
    private async Task MakeDefaultAsync(CalendarInfo calendar)
    {
        // ToList takes a snapshot before IsDefault is changed, so the loop does not enumerate a
        // query whose filter reads the flag it is clearing; each former default is saved on its
        // own before the chosen calendar.
        foreach (var other in _vm.Calendars.Where(c => c.IsDefault && c.Id != calendar.Id).ToList())
        {
            other.IsDefault = false;
            await _vm.SaveCalendarAsync(other);
        }

        calendar.IsDefault = true;
        await _vm.SaveCalendarAsync(calendar);
    }

    private async Task DeleteCalendarAsync(CalendarInfo calendar)
    {
        // CanDelete decides; when it refuses, a warning toast is shown and nothing is deleted.
        if (!_vm.CanDelete(calendar))
        {
            Kit.Toast(_shell, ToastKind.Warning, "Keep at least one calendar");
            return;
        }

        // The count only covers events the view model currently holds for this calendar, and that
        // number appears in the confirmation text.
        var events = _vm.Events.Count(e => e.CalendarId == calendar.Id);
        if (await _shell.Dialogs.ConfirmAsync("Delete calendar", $"“{calendar.Name}” and its {events} events will be deleted.", "Delete", destructive: true))
            await _vm.DeleteCalendarAsync(calendar);
    }

    private Control BuildMini()
    {
        var box = new StackPanel();
        // Header columns: the month name in the current culture, then the previous and next
        // buttons.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        head.Children.Add(Kit.Label(_miniMonth.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture), 13, Palette.TextPrimary, FontWeight.SemiBold));
        // Paging changes only _miniMonth and calls Refresh directly; the cursor does not move, so
        // Refresh leaves the paged month in place.
        head.Children.Add(Ui.Col(Kit.IconButton(IconKind.ChevronRight, "Previous month", () => { _miniMonth = _miniMonth.AddMonths(-1); Refresh(); }, compact: true).Rotated(180), 1));
        head.Children.Add(Ui.Col(Kit.IconButton(IconKind.ChevronRight, "Next month", () => { _miniMonth = _miniMonth.AddMonths(1); Refresh(); }, compact: true), 2));
        box.Children.Add(head);

        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        for (var c = 0; c < 7; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // Row 0 holds the weekday initials and rows 1 to 6 hold six weeks of days.
        for (var r = 0; r < 7; r++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // The grid opens on the week start that contains the 1st; 42 cells cover any month,
        // because a month never spans more than six weeks.
        var start = CalendarViewModel.StartOfWeek(_miniMonth);
        for (var c = 0; c < 7; c++)
            grid.Children.Add(Ui.Col(
                Kit.Label(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetShortestDayName(start.AddDays(c).DayOfWeek),
                    10.5, Palette.TextMuted, FontWeight.SemiBold).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center), c));

        // Cell i goes to row 1 + i / 7 and column i % 7; for example, i = 17 lands in row 3,
        // column 3.
        for (var i = 0; i < 42; i++)
        {
            var day = start.AddDays(i);
            // Days from the neighbouring months are muted.
            var other = day.Month != _miniMonth.Month;
            var today = day == DateTime.Today;
            var selected = day == _vm.Cursor.Date;
            // Today's white-on-accent colour wins over the muted colour for other months; both
            // today and the selected day are bold.
            var number = Kit.Label(day.Day.ToString(), 11.5,
                today ? Pd.OnAccent : other ? Palette.TextMuted : Palette.TextPrimary,
                today || selected ? FontWeight.SemiBold : FontWeight.Normal);
            number.HorizontalAlignment = HorizontalAlignment.Center;
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(number);
            // The 4 px dot appears only on days with events, using the on-accent colour over
            // today's filled circle.
            stack.Children.Add(new Border
            {
                Width = 4, Height = 4, CornerRadius = new CornerRadius(2),
                Background = _vm.HasEvents(day) ? (today ? Pd.OnAccent : Pd.Accent) : Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, 0, 0),
            });
            // Today's accent fill takes priority over the soft fill of the selected day.
            var cell = new Border
            {
                Height = 32, CornerRadius = new CornerRadius(16), Margin = new Thickness(1),
                Background = today ? Pd.Accent : selected ? Pd.AccentSoft : Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = stack,
            };
            var target = day;
            // Selecting a day moves the cursor and also pages the mini month to that day's month,
            // so pressing a muted day from a neighbouring month switches to that month.
            cell.PointerPressed += (_, _) => { _vm.Cursor = target; _miniMonth = new DateTime(target.Year, target.Month, 1); };
            grid.Children.Add(Ui.Col(Ui.Row(cell, 1 + i / 7), i % 7));
        }

        box.Children.Add(grid);
        return box;
    }

    private void Refresh()
    {
        // Only the date part is compared: moving the cursor from March 3 to March 10 leaves a
        // March mini month alone, while moving it to April 2 pages it to April.
        if (_vm.Cursor.Date != _lastCursor.Date)
        {
            _lastCursor = _vm.Cursor;
            if (_vm.Cursor.Year != _miniMonth.Year || _vm.Cursor.Month != _miniMonth.Month)
                _miniMonth = new DateTime(_vm.Cursor.Year, _vm.Cursor.Month, 1);
        }

        // Saves the previous time grid's offset before the content is replaced; when no time grid
        // has been built yet, the earlier saved value is kept.
        _savedScroll = _hours?.Offset.Y ?? _savedScroll;
        BuildSidebar();
        BuildToolbar();
        // The default arm covers Month as well as any other view value.
        _content.Child = _vm.View switch
        {
            CalendarViewKind.Week => BuildTimeGrid(7),
            CalendarViewKind.Day => BuildTimeGrid(1),
            CalendarViewKind.Agenda => BuildAgenda(),
            _ => BuildMonth(),
        };
    }

    /// <summary>The on-screen colour for an event: its own, else its calendar's.</summary>
    private string ColorOf(CalendarEvent e) => e.Color.Length > 0 ? e.Color : _vm.CalendarOf(e.CalendarId).Color;

    /// <summary>
    /// Counts an occurrence on a day when it starts before the next midnight and either ends after
    /// this midnight or starts on this day; an event from 22:00 the night before up to 00:00
    /// therefore appears only on the earlier day.
    /// </summary>
    private static bool Covers(CalendarEvent.Occurrence o, DateTime day)
        => o.Start < day.AddDays(1) && (o.End > day || o.Start.Date == day);

    /// <summary>One event rendered as a small chip in a day cell, in its colour.</summary>
    private Border Chip(CalendarEvent.Occurrence o, Visual space, Action<Avalonia.Point, Avalonia.Point> onDrop, bool showTime = true)
    {
        // showTime is false in the all-day band; timed chips elsewhere show their start as HH:mm
        // in the event colour.
        var colour = ColorOf(o.Event);
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        if (showTime && !o.IsAllDay)
            stack.Children.Add(Kit.Label(o.Start.ToString("HH:mm"), 10.5, Pd.Brush(colour), FontWeight.SemiBold));
        // An empty title is shown as "(No title)", as it is in every other place an event is
        // drawn.
        var title = Kit.Label(o.Event.Title.Length == 0 ? "(No title)" : o.Event.Title, 11.5, Palette.TextPrimary, FontWeight.Medium);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(title);

        // A 20% tint of the event colour fills the chip, with a 3 px bar in the full colour along
        // its left edge.
        var chip = new Border
        {
            Background = Pd.Tint(colour, 0.20), BorderBrush = Pd.Brush(colour), BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 2), Cursor = new Cursor(StandardCursorType.Hand),
            Child = stack, Margin = new Thickness(0, 1),
        };
        // The chip is wired through Drag.Attach with the space visual, a ShowDetails action and
        // the onDrop callback; BuildMonth passes its grid as space, and DropOnMonthAsync tests the
        // drop point against the cells' Bounds.
        Drag.Attach(chip, space, () => ShowDetails(chip, o), onDrop);
        return chip;
    }

    private Control BuildMonth()
    {
        // RangeStart is the first day of the 42-cell grid; all occurrences up to RangeEnd are
        // fetched once and then filtered per cell.
        var start = _vm.RangeStart;
        var occurrences = _vm.Between(start, _vm.RangeEnd);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,*,*,*,*,*,*"),
        };
        // Day names are taken from the first row of dates, so each heading matches the weekday of
        // its column.
        for (var c = 0; c < 7; c++)
        {
            var name = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(start.AddDays(c).DayOfWeek);
            grid.Children.Add(Ui.Col(
                Kit.Label(name, 11, Palette.TextMuted, FontWeight.SemiBold).Also(t => t.Margin = new Thickness(10, 0, 0, 8)), c));
        }

        // Filled during the loop below; the drop callbacks capture the array and read it only when
        // a drop happens, after all 42 cells exist.
        var cells = new Border[42];
        for (var i = 0; i < 42; i++)
        {
            var day = start.AddDays(i);
            // Days outside the cursor's month get a hover-overlay background and a muted number.
            var current = day.Month == _vm.Cursor.Month;
            var today = day == DateTime.Today;

            var stack = new StackPanel { Spacing = 1 };
            var dayNumber = new Border
            {
                MinWidth = 22, Height = 22, CornerRadius = new CornerRadius(11), HorizontalAlignment = HorizontalAlignment.Left,
                Background = today ? Pd.Accent : Brushes.Transparent, Margin = new Thickness(0, 0, 0, 2),
                Child = Kit.Label(day.Day.ToString(), 12, today ? Pd.OnAccent : current ? Palette.TextPrimary : Palette.TextMuted, FontWeight.SemiBold).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            var target = day;
            // Marking the press handled keeps it from reaching the cell's handler, which would
            // otherwise open a new event as well.
            dayNumber.PointerPressed += (_, e) => { e.Handled = true; _vm.ShowDay(target); };
            stack.Children.Add(dayNumber);

            // A multi-day occurrence is listed in every cell it covers.
            var onDay = occurrences.Where(o => Covers(o, day)).ToList();
            // The start passed in is the grid start shifted back by how far this cell lies after
            // the occurrence's start date: a Tuesday event grabbed in its Thursday cell and
            // dropped on Saturday moves to start on Thursday, a two-day shift either way.
            foreach (var o in onDay.Take(3)) stack.Children.Add(Chip(o, grid, (_, p) => DropOnMonthAsync(o, p, cells, start - (day - o.Start.Date))));
            // At most three chips are shown; five events, for example, give three chips and "+2
            // more", which opens that day.
            if (onDay.Count > 3)
            {
                var more = Kit.Label($"+{onDay.Count - 3} more", 11, Palette.TextSecondary);
                more.Cursor = new Cursor(StandardCursorType.Hand);
                more.Margin = new Thickness(4, 1, 0, 0);
                more.PointerPressed += (_, e) => { e.Handled = true; _vm.ShowDay(target); };
                stack.Children.Add(more);
            }

            var cell = new Border
            {
                BorderBrush = Palette.Border, BorderThickness = new Thickness(0.5), Padding = new Thickness(5, 4, 5, 2),
                Background = current ? Brushes.Transparent : Palette.HoverOverlay, Child = stack, MinHeight = 80, ClipToBounds = true,
            };
            // A single press on an empty part of the cell plans an event at 09:00 that day.
            cell.PointerPressed += (_, e) =>
            {
                // Only a left press opens the editor, for a new event at 09:00 on that cell's day.
                if (e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed) _ = EditEventAsync(_vm.NewEvent(target.AddHours(9)));
            };
            cells[i] = cell;
            grid.Children.Add(Ui.Col(Ui.Row(cell, 1 + i / 7), i % 7));
        }

        return new Border
        {
            BorderBrush = Palette.Border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            ClipToBounds = true, Margin = new Thickness(20, 0, 20, 20), Padding = new Thickness(0, 8, 0, 0),
            Child = grid,
        };
    }

    /// <summary>Drops an occurrence on the month grid, keeping its time of day.</summary>
    private async Task DropOnMonthAsync(CalendarEvent.Occurrence o, Avalonia.Point p, Border[] cells, DateTime start)
    {
        // The first cell whose bounds hold the point wins; a drop outside every cell does nothing.
        for (var i = 0; i < cells.Length; i++)
        {
            if (!cells[i].Bounds.Contains(p)) continue;
            // The new start is the target day plus the occurrence's original time of day.
            await _vm.MoveAsync(o, start.AddDays(i) + o.Start.TimeOfDay);
            return;
        }
    }

    /// <summary>Day / Week: all-day strip on top, a hourly grid below, today's time marked.</summary>
    private Control BuildTimeGrid(int days)
    {
        // RangeStart is the first day shown: the week start for the week view, the cursor day for
        // the day view.
        var start = _vm.RangeStart;
        var occurrences = _vm.Between(start, start.AddDays(days));

        // Star columns for each day: 7 days give "*,*,*,*,*,*,*" and 1 day gives "*".
        var definitions = "*" + string.Concat(Enumerable.Repeat(",*", days - 1));

        // ---------- Header ----------
        var head = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), Margin = new Thickness(0, 0, 0, 10) };
        // The gutter width comes first, for example "56,*,*,...", so the headers sit above the
        // hour columns.
        var dayHeaders = new Grid { ColumnDefinitions = new ColumnDefinitions($"{GutterWidth},{definitions}") };
        for (var i = 0; i < days; i++)
        {
            var day = start.AddDays(i);
            var today = day == DateTime.Today;
            var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 2, Margin = new Thickness(0, 4, 0, 6) };
            box.Children.Add(Kit.Label(day.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture).ToUpperInvariant(), 10.5, today ? Pd.Accent : Palette.TextMuted, FontWeight.SemiBold).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center));
            box.Children.Add(new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15), HorizontalAlignment = HorizontalAlignment.Center,
                Background = today ? Pd.Accent : Brushes.Transparent,
                Child = Kit.Label(day.Day.ToString(), 15, today ? Pd.OnAccent : Palette.TextPrimary, FontWeight.SemiBold).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center),
            });
            var target = day;
            box.Cursor = new Cursor(StandardCursorType.Hand);
            // In the week view, pressing a header switches to that day; in the day view the press
            // does nothing.
            box.PointerPressed += (_, _) => { if (days > 1) _vm.ShowDay(target); };
            dayHeaders.Children.Add(Ui.Col(box, i + 1));
        }
        head.Children.Add(dayHeaders);

        // All-day band.
        var allDayGrid = new Grid { ColumnDefinitions = new ColumnDefinitions($"{GutterWidth},{definitions}"), MinHeight = 0 };
        // Decides whether the all-day band is shown or a plain divider takes its place.
        var anyAllDay = false;
        for (var i = 0; i < days; i++)
        {
            var day = start.AddDays(i);
            var column = new StackPanel { Margin = new Thickness(2, 0) };
            foreach (var o in occurrences.Where(o => o.IsAllDay && Covers(o, day)))
            {
                anyAllDay = true;
                // All-day chips get a drop callback that does nothing, so dragging them moves
                // nothing.
                column.Children.Add(Chip(o, allDayGrid, (_, _) => { }, showTime: false));
            }
            allDayGrid.Children.Add(Ui.Col(column, i + 1));
        }
        if (anyAllDay)
        {
            // The label is placed in column 0, the gutter.
            allDayGrid.Children.Add(Kit.Label("all-day", 10, Palette.TextMuted).Also(t => t.Margin = new Thickness(8, 4, 0, 0)));
            head.Children.Add(Ui.Row(new Border
            {
                BorderBrush = Palette.Border, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 4),
                Child = allDayGrid,
            }, 1));
        }
        else head.Children.Add(Ui.Row(Kit.Divider(), 1));

        // ---------- Hourly grid ----------
        var hourGrid = new Grid { ColumnDefinitions = new ColumnDefinitions($"{GutterWidth},*"), Height = 24 * HourHeight };
        var canvas = new Canvas { Height = 24 * HourHeight };
        // Labels run from 01:00 to 23:00, with 00:00 left out; each is raised 8 px so it sits
        // across its hour line.
        for (var h = 1; h < 24; h++)
        {
            var label = Kit.Label($"{h:00}:00", 10.5, Palette.TextMuted);
            Canvas.SetTop(label, h * HourHeight - 8);
            Canvas.SetLeft(label, 8);
            canvas.Children.Add(label);
        }
        hourGrid.Children.Add(canvas);

        // One column per day: hour lines plus a canvas that takes clicks to start an event.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions(definitions), Height = 24 * HourHeight };
        for (var d = 0; d < days; d++)
        {
            var day = start.AddDays(d);
            var column = new Canvas { Height = 24 * HourHeight };
            // Today's column gets the hover-overlay tint.
            if (day == DateTime.Today) column.Background = Palette.HoverOverlay;
            else column.Background = Brushes.Transparent;

            // Each hour block draws a top border (except the first) and a faint line across its
            // middle for the half hour; the panel ignores hits so presses reach the canvas.
            var lines = new StackPanel { IsHitTestVisible = false };
            for (var h = 0; h < 24; h++)
                lines.Children.Add(new Border
                {
                    Height = HourHeight,
                    BorderBrush = Palette.Border, BorderThickness = new Thickness(0, h == 0 ? 0 : 1, 0, 0),
                    Child = new Border { Height = 1, Background = Palette.Border, Opacity = 0.3, VerticalAlignment = VerticalAlignment.Center },
                });

            var currentDay = day;
            column.PointerPressed += (_, e) =>
            {
                // Presses already handled elsewhere, and presses other than a left press, are
                // ignored.
                if (e.Handled || !e.GetCurrentPoint(column).Properties.IsLeftButtonPressed) return;
                // Floors to the half hour: a press at y = 300 px is 346 minutes, which floors to
                // 330, so the new event starts at 05:30.
                var minutes = Snap(e.GetPosition(column).Y / HourHeight * 60, 30, floor: true);
                _ = EditEventAsync(_vm.NewEvent(currentDay.AddMinutes(minutes)));
            };

            // Only timed occurrences are laid out here; all-day ones were drawn in the band above.
            LayoutDay(column, occurrences.Where(o => !o.IsAllDay && Covers(o, day)).ToList(), day, columns, start);

            // Today's current time line.
            if (day == DateTime.Today)
            {
                // Now as a pixel offset: 14:30 is 870 minutes, which gives 754 px.
                var y = DateTime.Now.TimeOfDay.TotalMinutes / 60 * HourHeight;
                var line = new Border { Height = 2, Background = Pd.Danger };
                // A canvas does not stretch its children, so the line's width has to follow the
                // column's bounds.
                FollowWidth(line, column);
                Canvas.SetTop(line, y - 1);
                column.Children.Add(line);
                var dot = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = Pd.Danger };
                // The dot is moved 4 px left so it sticks out past the column edge, and is centred
                // vertically on the line.
                Canvas.SetLeft(dot, -4);
                Canvas.SetTop(dot, y - 4.5);
                column.Children.Add(dot);
            }

            // Only the first column draws a left border, and every column draws a right one, so
            // neighbouring columns share a single line.
            var cell = new Border { BorderBrush = Palette.Border, BorderThickness = new Thickness(d == 0 ? 1 : 0, 0, 1, 0), Child = new Grid { Children = { lines, column } } };
            columns.Children.Add(Ui.Col(cell, d));
        }

        hourGrid.Children.Add(Ui.Col(columns, 1));

        // Stored so that the next Refresh saves this viewer's offset before rebuilding.
        var scroll = new ScrollViewer { Content = hourGrid, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        _hours = scroll;
        // Keep the scroll position, so editing an event does not snap the view back.
        var initial = _savedScroll >= 0 ? _savedScroll : 6.5 * HourHeight;
        // Posted after attachment so the offset is set once the viewer is in the tree; the value
        // was fixed when the grid was built.
        scroll.AttachedToVisualTree += (_, _) => Ui.Post(() => scroll.Offset = new Avalonia.Vector(0, initial));
        head.Children.Add(Ui.Row(scroll, 2));

        return new Border { Margin = new Thickness(20, 0, 20, 0), Child = head };
    }

    /// <summary>Keeps a horizontal line as wide as the canvas (the time-grid "now" marker).</summary>
    private static void FollowWidth(Control line, Canvas canvas)
        => canvas.PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) line.Width = canvas.Bounds.Width; };

    /// <summary>
    /// Rounds, or floors, to the step and clamps to 0 through 1425 minutes (23:45): 50 minutes
    /// rounds to 45 with a step of 15 and floors to 30 with a step of 30, and 1440 clamps to 1425.
    /// </summary>
    private static double Snap(double minutes, int step, bool floor = false)
        => Math.Clamp((floor ? Math.Floor(minutes / step) : Math.Round(minutes / step)) * step, 0, 24 * 60 - 15);

    /// <summary>
    /// Places this day's timed events, splitting the width where they overlap.
    /// </summary>
    private void LayoutDay(Canvas canvas, List<CalendarEvent.Occurrence> events, DateTime day, Grid daysGrid, DateTime rangeStart)
    {
        // Sort by start; overlapping events share a "cluster" and split its width.
        var placed = new List<(CalendarEvent.Occurrence o, int lane, int lanes)>();
        var cluster = new List<(CalendarEvent.Occurrence o, int lane)>();
        var laneEnds = new List<DateTime>();
        var clusterEnd = DateTime.MinValue;
        // Every event in a finished cluster gets that cluster's lane count; Math.Max keeps the
        // count at 1 or more, and the lane lists are cleared for the next cluster.
        void Flush()
        {
            var lanes = Math.Max(1, laneEnds.Count);
            placed.AddRange(cluster.Select(c => (c.o, c.lane, lanes)));
            cluster.Clear();
            laneEnds.Clear();
        }

        // Ties on start put the longer event first, so it takes the lower lane.
        foreach (var o in events.OrderBy(o => o.Start).ThenByDescending(o => o.End))
        {
            // A new cluster starts once an event begins at or after the latest end so far;
            // clusterEnd is not reset, but it only grows and the new event starts after it.
            if (cluster.Count > 0 && o.Start >= clusterEnd) Flush();
            // Reuses the first lane whose last event has ended by this start; when none has, a new
            // lane is opened.
            var lane = laneEnds.FindIndex(end => end <= o.Start);
            if (lane < 0) { lane = laneEnds.Count; laneEnds.Add(o.End); }
            else laneEnds[lane] = o.End;
            cluster.Add((o, lane));
            clusterEnd = clusterEnd > o.End ? clusterEnd : o.End;
        }
        // Flushes the last cluster, which the loop never closes by itself.
        Flush();

        foreach (var (o, lane, lanes) in placed)
        {
            // Clips to this day, so an event carried over from the previous day starts at the top
            // and one that runs past midnight stops at the bottom.
            var from = o.Start < day ? day : o.Start;
            var to = o.End > day.AddDays(1) ? day.AddDays(1) : o.End;
            var top = (from - day).TotalMinutes / 60 * HourHeight;
            // The 2 px gap keeps neighbouring blocks apart; the 22 px floor keeps short events
            // visible (a 30-minute event is 24 px).
            var height = Math.Max(22, (to - from).TotalMinutes / 60 * HourHeight - 2);
            var colour = ColorOf(o.Event);

            var content = new StackPanel { Spacing = 1, Margin = new Thickness(0, 0, 0, 6) };
            content.Children.Add(Kit.Label(o.Event.Title.Length == 0 ? "(No title)" : o.Event.Title, 12, Palette.TextPrimary, FontWeight.SemiBold)
                .Also(t => t.TextTrimming = TextTrimming.CharacterEllipsis));
            // The time line needs about 49 minutes of height and the location about 70, so a
            // 60-minute event (50 px) shows its time but not its location.
            if (height >= 40) content.Children.Add(Kit.Label($"{o.Start:HH:mm} – {o.End:HH:mm}", 10.5, Palette.TextSecondary));
            if (height >= 58 && o.Event.Location.Length > 0)
                content.Children.Add(Kit.Label(o.Event.Location, 10.5, Palette.TextMuted).Also(t => t.TextTrimming = TextTrimming.CharacterEllipsis));

            // A small handle at the bottom drags the end time; the rest of the block moves the event.
            var resize = new Border { Height = 7, Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Bottom, Cursor = new Cursor(StandardCursorType.SizeNorthSouth) };
            var block = new Border
            {
                Background = Pd.Tint(colour, 0.24), BorderBrush = Pd.Brush(colour), BorderThickness = new Thickness(3, 0, 0, 0),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 3, 4, 0), Cursor = new Cursor(StandardCursorType.Hand),
                Height = height, ClipToBounds = true,
                Child = new Grid { Children = { content, resize } },
            };

            void UpdateMetrics()
            {
                // Width splits the column by lanes: a 200 px column with 2 lanes gives 96 px
                // blocks at left offsets 2 and 102.
                var colW = Math.Max(30, canvas.Bounds.Width);
                block.Width = Math.Max(24, colW / lanes - 4);
                Canvas.SetLeft(block, colW / lanes * lane + 2);
            }
            // The column width is not known at build time, so the block is placed again each time
            // the canvas bounds change.
            canvas.PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) UpdateMetrics(); };
            UpdateMetrics();
            Canvas.SetTop(block, top + 1);

            var grabTop = top + 1;
            Drag.Attach(block, daysGrid, () => ShowDetails(block, o), (startPoint, end) =>
            {
                // Finds the target column from the drop X over equal column widths: 700 px over 7
                // columns is 100 px each, so X = 350 lands in column 3.
                var colWidth = Math.Max(1, daysGrid.Bounds.Width / Math.Max(1, daysGrid.ColumnDefinitions.Count));
                var index = Math.Clamp((int)Math.Floor(end.X / Math.Max(1, colWidth)), 0, daysGrid.ColumnDefinitions.Count - 1);
                var grabbedAt = startPoint.Y;              // where the press began
                var delta = grabbedAt - grabTop;          // distance from the block's top to that point
                var newTop = Snap((end.Y - delta) / HourHeight * 60, 15);
                // Counts columns from rangeStart, so dropping in another column moves the event to
                // that day.
                var newStart = rangeStart.AddDays(index).AddMinutes(newTop);
                // Subtracting the part clipped off at the top restores the true start: an event
                // that began at 22:00 the day before, dropped at 03:00, gets a new start of 01:00.
                _ = _vm.MoveAsync(o, newStart - (from - o.Start));
            });
            Drag.Attach(resize, daysGrid, () => ShowDetails(block, o), (origin, end) =>
            {
                // The new end is snapped to 15 minutes and always stays on this block's own day,
                // wherever the pointer is released.
                var endMinutes = Snap(end.Y / HourHeight * 60, 15);
                _ = _vm.ResizeAsync(o, day.AddMinutes(endMinutes));
            });

            canvas.Children.Add(block);
        }
    }

    /// <summary>
    /// Lists each day from RangeStart for AgendaDays days, skipping empty days and repeating a
    /// multi-day event under every day it covers.
    /// </summary>
    private Control BuildAgenda()
    {
        var occurrences = _vm.Between(_vm.RangeStart, _vm.RangeEnd);
        if (occurrences.Count == 0)
        {
            // The empty-state title changes with whether search text is set.
            return Kit.Empty(IconKind.Calendar, _vm.Search.Length > 0 ? "No matching events" : "Nothing planned", $"No events in the next {CalendarViewModel.AgendaDays} days.", Kit.Primary("New event", IconKind.Plus, () => EditEventAsync(_vm.NewEvent(DefaultStart()))));
        }

        var list = new StackPanel { Spacing = 4, Margin = new Thickness(20, 0, 20, 24), HorizontalAlignment = HorizontalAlignment.Left };
        for (var day = 0; day < CalendarViewModel.AgendaDays; day++)
        {
            var date = _vm.RangeStart.AddDays(day);
            var dayEvents = occurrences.Where(o => Covers(o, date)).ToList();
            if (dayEvents.Count == 0) continue;
            var today = date == DateTime.Today;

            var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 14, 0, 6) };
            heading.Children.Add(new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Background = today ? Pd.Accent : Palette.ElevatedBg,
                Child = Kit.Label(date.Day.ToString(), 14, today ? Pd.OnAccent : Palette.TextPrimary, FontWeight.SemiBold).Also(t => t.HorizontalAlignment = HorizontalAlignment.Center),
            });
            heading.Children.Add(Kit.Label(today ? $"Today · {date:dddd, d MMMM}" : date.ToString("dddd, d MMMM", System.Globalization.CultureInfo.CurrentCulture), 13, Palette.TextPrimary, FontWeight.SemiBold));
            list.Children.Add(heading);

            foreach (var o in dayEvents) list.Children.Add(AgendaRow(o));
        }

        var scroll = new ScrollViewer { Content = list };
        Kit.Fit(list, scroll, 900, 48);
        return scroll;
    }

    private Control AgendaRow(CalendarEvent.Occurrence o)
    {
        var colour = ColorOf(o.Event);
        // Columns hold the time text, a 4 px colour bar, the title and location, and the calendar
        // name pill.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("92,6,*,Auto") };
        grid.Children.Add(Kit.Label(o.IsAllDay ? "All day" : $"{o.Start:HH:mm} – {o.End:HH:mm}", 12, Palette.TextSecondary));
        grid.Children.Add(Ui.Col(new Border { Width = 4, CornerRadius = new CornerRadius(2), Background = Pd.Brush(colour), Margin = new Thickness(0, 1, 0, 1) }, 1));

        var info = new StackPanel { Spacing = 2, Margin = new Thickness(10, 0, 0, 0) };
        info.Children.Add(Kit.Label(o.Event.Title.Length == 0 ? "(No title)" : o.Event.Title, 13.5, Palette.TextPrimary, FontWeight.SemiBold));
        if (o.Event.Location.Length > 0) info.Children.Add(Kit.Label(o.Event.Location, 12, Palette.TextMuted));
        grid.Children.Add(Ui.Col(info, 2));
        grid.Children.Add(Ui.Col(Kit.Pill(_vm.CalendarOf(o.Event.CalendarId).Name, Palette.TextSecondary, Palette.ElevatedBg), 3));

        var tile = new Tile { Padding = new Thickness(10, 8), Child = grid, Raised = true, Margin = new Thickness(0, 2) };
        tile.Pressed += (_, _) => ShowDetails(tile, o);
        return tile;
    }

    // ---------------------------------------------------------------------- detail popup

    private void ShowDetails(Control anchor, CalendarEvent.Occurrence o)
    {
        var e = o.Event;
        var colour = ColorOf(e);

        var body = new StackPanel { Width = 320, Spacing = 10 };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        header.Children.Add(new Border { Width = 5, CornerRadius = new CornerRadius(3), Background = Pd.Brush(colour), Margin = new Thickness(0, 2, 12, 2) });
        var titles = new StackPanel { Spacing = 3 };
        titles.Children.Add(Kit.Label(e.Title.Length == 0 ? "(No title)" : e.Title, 16, Palette.TextPrimary, FontWeight.SemiBold).Also(t => t.TextWrapping = TextWrapping.Wrap));
        titles.Children.Add(Kit.Label(CalendarViewModel.TimeText(o), 12, Palette.TextSecondary));
        header.Children.Add(Ui.Col(titles, 1));
        body.Children.Add(header);

        // Adds one icon and text row to the popup body, wrapping long text at 280 px.
        void Line(IconKind icon, string text)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(new Icon(icon, 14) { Brush = Palette.TextMuted, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
            row.Children.Add(new TextBlock { Text = text, Foreground = Palette.TextPrimary, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 280 });
            body.Children.Add(row);
        }

        if (e.Location.Length > 0) Line(IconKind.MapPin, e.Location);
        if (e.Recurrence != Recurrence.None) Line(IconKind.Repeat, CalendarViewModel.RecurrenceText(e.Recurrence));
        if (e.ReminderMinutes.HasValue) Line(IconKind.Bell, TaskDates.ReminderText(e.ReminderMinutes));
        Line(IconKind.Calendar, _vm.CalendarOf(e.CalendarId).Name);
        if (e.Description.Length > 0) Line(IconKind.Edit, e.Description);

        var flyout = new Flyout { Placement = PlacementMode.Pointer };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        // The popup is hidden before the delete or edit flow starts; neither task is awaited.
        actions.Children.Add(Kit.DangerButton("Delete", IconKind.Trash, () => { flyout.Hide(); _ = DeleteEventAsync(e); }));
        actions.Children.Add(Kit.Primary("Edit", IconKind.Edit, () => { flyout.Hide(); _ = EditEventAsync(e); }));
        body.Children.Add(actions);
        flyout.Content = new Border { Padding = new Thickness(6), Child = body };
        flyout.ShowAt(anchor);
    }

    private async Task DeleteEventAsync(CalendarEvent e)
    {
        // Repeating events get an extra warning that all of their repeats go with them.
        var extra = e.Recurrence == Recurrence.None ? string.Empty : " All repeats of this event will be deleted.";
        if (await _shell.Dialogs.ConfirmAsync("Delete event", "“" + (e.Title.Length == 0 ? "(No title)" : e.Title) + "” will be deleted." + extra, "Delete", destructive: true))
            await _vm.DeleteEventAsync(e);
    }

    // --------------------------------------------------------------------- editor dialog

    private static Control Swatches(string? selected, Action<string> pick, bool allowDefault, string defaultColor)
    {
        var strip = new WrapPanel();
        var current = selected ?? string.Empty;
        var rings = new List<(string colour, Border ring)>();
        foreach (var c in allowDefault ? new[] { string.Empty }.Concat(Pd.CalendarColors) : Pd.CalendarColors)
        {
            var shown = c.Length == 0 ? defaultColor : c;
            var dot = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Pd.Brush(shown),
                Child = c.Length == 0 ? new Icon(IconKind.Calendar, 12) { Brush = Pd.OnAccent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } : null,
            };
            var ring = new Border
            {
                Padding = new Thickness(2), CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent, Margin = new Thickness(0, 0, 6, 0),
                Child = dot, Cursor = new Cursor(StandardCursorType.Hand),
            };
            var value = c;
            // Reports the pick, then redraws the rings so that only the chosen one is outlined.
            ring.PointerPressed += (_, _) => { current = value; pick(value); Apply(); };
            ToolTip.SetTip(ring, c.Length == 0 ? "Calendar colour" : c);
            rings.Add((c, ring));
            strip.Children.Add(ring);
        }
        void Apply()
        {
            foreach (var (colour, ring) in rings)
                ring.BorderBrush = string.Equals(colour, current, StringComparison.OrdinalIgnoreCase) ? Palette.TextPrimary : Brushes.Transparent;
        }
        Apply();
        return strip;
    }

    // ------------------------------------------------------------------- calendar editor

    /// <summary>Adds or renames a calendar and sets its colour.</summary>
    private async Task EditCalendarAsync(CalendarInfo? existing)
    {
        var isNew = existing == null;
        // A new calendar cycles through the palette by the current count: with 3 calendars it
        // takes the palette colour at index 3, wrapping at the palette's length.
        var calendar = existing ?? new CalendarInfo { Color = Pd.CalendarColors[_vm.Calendars.Count % Pd.CalendarColors.Length] };
        var name = Kit.Input("Calendar name", calendar.Name);
        var color = calendar.Color;

        var body = new StackPanel { Spacing = 14 };
        body.Children.Add(Kit.Field("Name", name, IconKind.Calendar));
        // The calendar's own colour is the starting choice, and no "use default" swatch is offered
        // here.
        body.Children.Add(Kit.Field("Colour", Swatches(color, c => color = c, allowDefault: false, defaultColor: calendar.Color), IconKind.None));

        var dialog = new KitDialog(isNew ? "New calendar" : "Edit calendar", body, isNew ? "Create" : "Save",
            () => string.IsNullOrWhiteSpace(name.Text) ? "Give the calendar a name." : null, width: 420);
        dialog.Opened += (_, _) => name.Focus();
        // On cancel nothing changes, and an existing calendar object is left untouched.
        if (!await KitDialog.ShowAsync(this, dialog)) return;

        // Changes are written to the object only after confirmation; an empty colour choice keeps
        // the earlier colour.
        calendar.Name = name.Text.Trim();
        calendar.Color = color.Length == 0 ? calendar.Color : color;
        await _vm.SaveCalendarAsync(calendar);
    }
}
