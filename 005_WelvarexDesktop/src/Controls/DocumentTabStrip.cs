/*
 * Shows one tab item per entry in the shell's Tabs collection in a horizontally scrolling row,
 * followed by the "+" button, with a right-hand panel where the host can add its own controls. Any
 * change to the collection clears and rebuilds every item along with the tab-to-view map. A change
 * to ActiveTab only updates each existing item's selected flag. Each item is handed the shell's
 * ActivateTab and CloseTab, so clicks on a tab go straight back to the shell.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;
namespace Welvarex.Desktop.Controls;

/// <summary>
/// The browser-style document tab strip along the top of the window. A "+" button opens a menu of
/// quick actions, and a trailing area is available for the shell to add controls (e.g. a search box).
/// </summary>

public sealed class DocumentTabStrip : Border
{
    /// <summary>
    /// The bar is 34 high and each tab 28, so a tab leaves 6 units of the bar unfilled.
    /// </summary>
    public const double BarHeight = 34;
    public const double TabHeight = 28;

    private readonly MainWindowViewModel _shell;
    private readonly StackPanel _items;
    private readonly StackPanel _trailing;
    /// <summary>
    /// Keyed by the tab object and refilled on every rebuild, so views from before a rebuild are
    /// never reused.
    /// </summary>
    private readonly Dictionary<WorkspaceTab, DocumentTabItem> _views = new();
    private readonly ToolButton _add;

    public DocumentTabStrip(MainWindowViewModel shell)
    {
        _shell = shell;
        Height = BarHeight;
        Background = Palette.WindowBg;

        _items = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Stretch };
        _trailing = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        // The action given here does nothing; the menu is wired through Click below.
        _add = ToolButton.Icon(IconKind.Plus, "New tab", () => { });
        // The entry list is built anew on each click, so the check on the message list's selection
        // reflects that moment.
        _add.Click += (_, _) => MenuBuilder.ShowBelow(_add,
        [
            new MenuEntry("Open selected message in tab", IconKind.Mail, () => _ = shell.OpenSelectedMessageTabAsync(), "Enter", shell.MessageList.Selected is not null),
            new MenuEntry("New message", IconKind.Compose, () => _ = shell.ComposeAsync(ComposeKind.New), "Ctrl+N"),
            new MenuEntry("Search all accounts", IconKind.Search, () => shell.SetSection(AppSection.Search))
        ]);
        _add.Width = 26; _add.Height = 26; _add.MinHeight = 26;
        // The 1-unit bottom margin keeps the button off the 1-high border line drawn at the
        // strip's bottom.
        _add.Margin = new Thickness(2, 0, 0, 1);
        _add.VerticalAlignment = VerticalAlignment.Bottom;

        // The tab row scrolls horizontally when there are more tabs than fit.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _items,
            Padding = new Thickness(0)
        };

        // The scroller takes the star column and the trailing panel the Auto column, so extra tabs
        // scroll rather than push trailing controls out.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(scroll);
        row.Children.Add(Ui.Col(_trailing, 1));

        // Bottom border line under the whole strip.
        var bottom = new Border { Height = 1, Background = Palette.Border, VerticalAlignment = VerticalAlignment.Bottom };
        // Both children share one cell; the border line is added first, so the row draws over it.
        var host = new Grid();
        host.Children.Add(bottom);
        host.Children.Add(row);
        Child = host;

        shell.Tabs.CollectionChanged += OnTabsChanged;
        shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainWindowViewModel.ActiveTab)) RefreshSelection(); };
        Rebuild();
    }

    public void AddTrailing(Control control) => _trailing.Children.Add(control);

    private void OnTabsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        // Clearing also removes the "+" button, which is re-added after the loop so it always sits
        // after the last tab.
        _items.Children.Clear();
        _views.Clear();

        foreach (var tab in _shell.Tabs)
        {
            var view = new DocumentTabItem(tab, TabHeight, _shell.ActivateTab, _shell.CloseTab);
            _views[tab] = view;
            _items.Children.Add(view);
        }

        _items.Children.Add(_add);
        // New views get their selected state here, since ActiveTab may not have changed.
        RefreshSelection();
    }

    private void RefreshSelection()
    {
        foreach (var (tab, view) in _views)
            view.IsSelected = ReferenceEquals(tab, _shell.ActiveTab);
    }

    /// <summary>
    /// Returns null for a tab not yet in the map, such as one added before the rebuild runs.
    /// </summary>
    public DocumentTabItem? ViewOf(WorkspaceTab tab) => _views.GetValueOrDefault(tab);
}
