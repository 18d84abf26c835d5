/*
 * Builds the message list panel: a header with a title, a summary and clear, filter and sort
 * buttons, sitting above a multi-select row list that shares one grid cell with an empty-state
 * overlay and a loading indicator. The shell's MessageListViewModel holds all list state, and the
 * view updates its text and visibility from that view model's PropertyChanged events. Selection
 * goes back through a two-way SelectedItem binding and through SetSelectedRows. Double-tap, Enter
 * and the row context menus send commands to the shell. Scrolling near the bottom asks the view
 * model for another page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Dense, spreadsheet-like message list.
/// </summary>
public sealed class MessageListPanelView : Border
{
    /// <summary>
    /// _shell receives every message command, and _vm is read from shell.MessageList once, in the
    /// constructor.
    /// </summary>
    private readonly MainWindowViewModel _shell;
    private readonly MessageListViewModel _vm;
    private readonly RowListBox _list;

    public MessageListPanelView(MainWindowViewModel shell)
    {
        _shell = shell;
        _vm = shell.MessageList;
        DataContext = _vm;
        Background = Palette.PanelBg;

        var title = Ui.Text(_vm.Title, Palette.TextSecondary, 11, FontWeight.SemiBold);
        title.LetterSpacing = 0.6;
        var summary = Ui.Text(_vm.Summary, Palette.TextMuted, 11, wrap: true);
        // Both strings are re-read from the view model, so one handler can serve the six property
        // names below, whichever one changed.
        void RefreshTitle() { title.Text = _vm.Title; summary.Text = _vm.Summary; }
        var header = new PanelHeader("");
        // The header's built-in title block is hidden; headerGrid puts the custom title and
        // summary in column 0, and the button strip goes into column 1 further down.
        header.TitleBlock.IsVisible = false;
        var titleStack = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { title, summary }
        };
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { titleStack }
        };
        header.Child = headerGrid;
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MessageListViewModel.Title) or nameof(MessageListViewModel.Summary)
                or nameof(MessageListViewModel.TotalCount) or nameof(MessageListViewModel.UnreadCount)
                or nameof(MessageListViewModel.SearchText) or nameof(MessageListViewModel.HasActiveFilters))
                RefreshTitle();
        };

        var filter = new ToolButton(IconKind.Filter, null, ButtonVariant.Flat, "Filter") { Width = 24, Height = 22, MinHeight = 22 };
        // The filter and sort menus are rebuilt on each click, so their checked and enabled states
        // match the view model at that moment.
        filter.Click += (_, _) => MenuBuilder.ShowBelow(filter, FilterEntries());
        var sort = new ToolButton(IconKind.Sort, null, ButtonVariant.Flat, "Sort") { Width = 24, Height = 22, MinHeight = 22 };
        sort.Click += (_, _) => MenuBuilder.ShowBelow(sort, SortEntries());
        var clear = new ToolButton(IconKind.Close, "Clear", ButtonVariant.Flat, "Clear filters") { Height = 22, MinHeight = 22 };
        clear.Click += (_, _) => _vm.ClearFilters();

        // Clear is shown, and filter highlighted, only while a filter is active; calling this once
        // right after subscribing sets the right state before any change event arrives.
        void RefreshFilters()
        {
            filter.IsActive = _vm.HasActiveFilters;
            clear.IsVisible = _vm.HasActiveFilters;
        }
        _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MessageListViewModel.HasActiveFilters)) RefreshFilters(); };
        RefreshFilters();

        headerGrid.Children.Add(Ui.Col(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { clear, filter, sort }
        }, 1));

        // Each row template gets a star callback that calls shell.ToggleStarAsync for that row's
        // message and discards the returned task.
        _list = new RowListBox
        {
            ItemsSource = _vm.Items,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            SelectionMode = SelectionMode.Multiple,
            ItemTemplate = new FuncDataTemplate<MessageRowViewModel>((row, scope) =>
                row is null ? null : MessageRowTemplate.Build(row,
                    r => _ = _shell.ToggleStarAsync(r.Message)))
        };
        // The two-way binding keeps a single Selected item in step, while the SelectionChanged
        // handler below sends the full multi-selection; a null SelectedItems becomes an empty
        // list.
        _list.Bind(SelectingItemsControl.SelectedItemProperty,
            new Avalonia.Data.Binding(nameof(MessageListViewModel.Selected)) { Source = _vm, Mode = Avalonia.Data.BindingMode.TwoWay });
        // Every realized container gets its own newly built menu; its items pass no row and call
        // parameterless shell methods.
        _list.ContainerPrepared += (_, e) =>
        {
            // Context menus attach per realized row.
            if (e.Container is Control c) c.ContextMenu = BuildRowMenu();
        };
        _list.SelectionChanged += (_, _) =>
            _vm.SetSelectedRows(_list.SelectedItems?.OfType<MessageRowViewModel>().ToList() ?? new List<MessageRowViewModel>());
        // The list is focused before SelectAll so that later keys, such as Enter, go to it.
        _vm.SelectAllRequested += (_, _) => { _list.Focus(); _list.SelectAll(); };
        // IsFromButton stops a double-tap on a button inside a row, such as the star, from also
        // opening a tab.
        _list.DoubleTapped += (_, e) => { if (!IsFromButton(e.Source)) _ = _shell.OpenSelectedMessageTabAsync(); };
        _list.KeyDown += (_, e) =>
        {
            // Enter opens the selected message in a new tab.
            if (e.Key == Avalonia.Input.Key.Enter && e.KeyModifiers == Avalonia.Input.KeyModifiers.None)
            {
                _ = _shell.OpenSelectedMessageTabAsync();
                e.Handled = true;
            }
            else if (e.Key == Avalonia.Input.Key.A && e.KeyModifiers == Avalonia.Input.KeyModifiers.Control)
            {
                _list.SelectAll();
                e.Handled = true;
            }
        };

        var loading = new LoadingIndicator { VerticalAlignment = VerticalAlignment.Top };
        loading.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(MessageListViewModel.IsLoading)) { Source = _vm });

        var empty = new EmptyState(IconKind.Inbox, _vm.EmptyTitle, _vm.EmptyDescription)
        {
            IsHitTestVisible = false
        };
        // These casts rely on EmptyState's child being a StackPanel with the title at index 1 and
        // the description at index 2; any other layout throws here.
        var emptyTitle = (TextBlock)((StackPanel)empty.Child!).Children[1];
        var emptyDescription = (TextBlock)((StackPanel)empty.Child!).Children[2];
        void RefreshEmpty()
        {
            // The empty state stays hidden while loading, so a list with no items during its first
            // fetch shows the indicator rather than the empty message.
            empty.IsVisible = _vm.IsEmpty && !_vm.IsLoading;
            emptyTitle.Text = _vm.EmptyTitle;
            emptyDescription.Text = _vm.EmptyDescription;
        }
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MessageListViewModel.IsEmpty) or nameof(MessageListViewModel.IsLoading)
                or nameof(MessageListViewModel.EmptyTitle) or nameof(MessageListViewModel.SearchText))
                RefreshEmpty();
        };
        RefreshEmpty();

        // List, empty state and loading indicator overlap in row 1; the empty state isn't
        // hit-testable, so clicks reach the list underneath.
        Child = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                header,
                Ui.Row(new Grid { Children = { _list, empty, loading } }, 1)
            }
        };

        // Lazy paging: fetch the next page as the user scrolls toward the bottom.
        _list.TemplateApplied += (_, _) =>
        {
            // The ScrollViewer only exists once the list's template is applied (not yet when the
            // list is attached), so it is looked up then. If none is found, paging never triggers.
            var scroll = _list.FindDescendantOfType<ScrollViewer>();
            if (scroll is not null)
                scroll.ScrollChanged += (_, _) =>
                {
                    // Remaining distance = Extent − Offset − Viewport; for example 5000 − 4200 −
                    // 300 = 500, which is below 600, so a page is requested. The check runs on
                    // every ScrollChanged while in range, so LoadMoreAsync can be called many
                    // times in a row.
                    if (scroll.Extent.Height - scroll.Offset.Y - scroll.Viewport.Height < 600)
                        _vm.LoadMoreAsync();
                };
        };
    }

    private static bool IsFromButton(object? source)
    {
        // The walk starts at the event source itself and climbs visual parents, returning true at
        // the first Button and false at the root.
        for (Visual? v = source as Visual; v is not null; v = v.GetVisualParent())
            if (v is Button) return true;
        return false;
    }

    private ContextMenu BuildRowMenu()
    {
        var menu = new ContextMenu();
        // Add wraps each action in an async click handler and appends the item, so items appear in
        // call order.
        void Add(string header, IconKind icon, Func<Task> action)
        {
            var c = new MenuItem { Header = header, Icon = new Icon(icon, 14) };
            c.Click += async (_, _) => await action();
            menu.Items.Add(c);
        }
        Add("Open in New Tab", IconKind.Mail, () => _shell.OpenSelectedMessageTabAsync());
        menu.Items.Add(new Separator());
        Add("Reply", IconKind.Reply, () => _shell.ReplyAsync());
        Add("Reply All", IconKind.ReplyAll, () => _shell.ReplyAllAsync());
        Add("Forward", IconKind.Forward, () => _shell.ForwardAsync());
        menu.Items.Add(new Separator());
        Add("Mark read / unread", IconKind.MarkRead, () => _shell.ToggleReadAsync());
        Add("Star", IconKind.Star, () => _shell.ToggleStarAsync());
        Add("Archive", IconKind.Archive, () => _shell.ArchiveAsync());
        Add("Move to Spam", IconKind.Spam,  () => _shell.MoveToSpamAsync());
        menu.Items.Add(new Separator());
        Add("View source", IconKind.Code, () => _shell.Preview.ViewSourceAsync());
        Add("Delete", IconKind.Trash, () => _shell.DeleteAsync());
        return menu;
    }

    private IReadOnlyList<MenuEntry> FilterEntries()
    {
        // The local alias is what the entry lambdas capture; they read and write the view model
        // when clicked, not when the menu is built.
        var list = _vm;
        return new[]
        {
            new MenuEntry("All", IconKind.None, () => list.ReadFilter = MessageReadFilter.All, isChecked: list.ReadFilter == MessageReadFilter.All),
            new MenuEntry("Unread", IconKind.None, () => list.ReadFilter = MessageReadFilter.Unread, isChecked: list.ReadFilter == MessageReadFilter.Unread),
            new MenuEntry("Read", IconKind.None, () => list.ReadFilter = MessageReadFilter.Read, isChecked: list.ReadFilter == MessageReadFilter.Read),
            MenuEntry.Separator,
            new MenuEntry("Starred", IconKind.Star, () => list.StarredOnly = !list.StarredOnly, isChecked: list.StarredOnly),
            new MenuEntry("With attachments", IconKind.Attach, () => list.WithAttachmentsOnly = !list.WithAttachmentsOnly, isChecked: list.WithAttachmentsOnly),
            new MenuEntry("Has links", IconKind.Link, () => list.HasLinksOnly = !list.HasLinksOnly, isChecked: list.HasLinksOnly),
            MenuEntry.Separator,
            new MenuEntry("Clear filters", IconKind.Close, list.ClearFilters, isEnabled: list.HasActiveFilters),
        };
    }

    private IReadOnlyList<MenuEntry> SortEntries()
    { var list = _vm; MenuEntry Item(string title, MessageSortOrder order) =>
        new(title, IconKind.None, () => list.Sort = order, isChecked: list.Sort == order);
        return new[]
        {
            Item("Newest first", MessageSortOrder.DateNewest),
            Item("Oldest first", MessageSortOrder.DateOldest),
            Item("Sender", MessageSortOrder.Sender),
            Item("Subject", MessageSortOrder.Subject),
            Item("Importance", MessageSortOrder.Importance),
        };
    }
}

internal static class VisualTreeExtensions
{
    /// <summary>
    /// The search is depth-first: each child is tested, then its subtree is searched before the
    /// next sibling, and the first match is returned. For root → [A → [S], B] with S a
    /// ScrollViewer, S is found before B is tested; with no match, null is returned.
    /// </summary>
    public static T? FindDescendantOfType<T>(this Visual root) where T : class
    {
        foreach (var child in root.GetVisualChildren())
        {
            if (child is T t) return t;
            if (FindDescendantOfType<T>(child) is { } found) return found;
        }
        return null;
    }
}
