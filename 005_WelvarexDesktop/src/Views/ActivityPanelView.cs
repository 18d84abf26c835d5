/*
 * Builds the bottom dock with two pages, a per-account sync status list and a log console, and
 * keeps the visible page in step with the dock view model's ActiveTab. Tab clicks write the parsed
 * tab kind into ActiveTab, and an ActiveTab change notification calls ShowTab, which selects the
 * strip entry and shows only the matching page. Both pages are built once in the constructor and
 * stacked in one grid cell, so switching tabs only changes visibility. Sync cards and console
 * filter buttons refresh their text and colors from view model events, and the console filter
 * buttons reach boolean view model properties by name through reflection.
 */
namespace Welvarex.Desktop.Views;

using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

/// <summary>The bottom dock (<c>Sync Activity</c> / <c>Log</c>), bound to <see cref="DockViewModel"/>. The activity tab mirrors every running sync's
/// state, progress and folder; the console tab is a live, filterable log stream with copy.</summary>
public sealed class ActivityPanelView : Border
{
    private readonly DockViewModel _vm;
    private readonly TabStrip _tabs;
    /// <summary>
    /// One prebuilt page per tab kind; ShowTab hides every entry except the one whose key equals
    /// the requested tab.
    /// </summary>
    private readonly Dictionary<DockTabKind, Control> _pages = [];

    public ActivityPanelView(MainWindowViewModel shell)
    {
        _vm = shell.Dock;
        Background = Palette.PanelBg;
        BorderBrush = Palette.Border;
        BorderThickness = new Avalonia.Thickness(0, 1, 0, 0);

        // Tab ids are the enum member names taken with nameof, which lets the SelectionChanged
        // handler turn an id back into a DockTabKind with Enum.TryParse.
        _tabs = new TabStrip([
            new TabDescriptor(nameof(DockTabKind.SyncActivity), "Sync Activity", IconKind.Sync),
            new TabDescriptor(nameof(DockTabKind.Console), "Log", IconKind.Terminal),
        ]);
        _tabs.AddTrailing(ToolButton.Icon(IconKind.Close, "Hide panel", shell.Layout.ToggleDock));

        _pages[DockTabKind.SyncActivity] = BuildSyncActivity();
        _pages[DockTabKind.Console] = BuildConsole();

        // All pages share one grid cell and start hidden, so nothing shows until ShowTab runs at
        // the end of the constructor.
        var pages = new Grid();
        foreach (var page in _pages.Values)
        {
            page.IsVisible = false;
            pages.Children.Add(page);
        }

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
        };
        root.Children.Add(_tabs);
        root.Children.Add(Ui.Row(pages, 1));
        Child = root;

        // An id that does not parse as a DockTabKind is ignored; this handler only updates the
        // view model, and page visibility is changed by the ActiveTab handler below.
        _tabs.SelectionChanged += (_, id) =>
        {
            if (Enum.TryParse<DockTabKind>(id, out var kind))
                _vm.ActiveTab = kind;
        };
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DockViewModel.ActiveTab))
                ShowTab(_vm.ActiveTab);
        };
        // Applies the starting ActiveTab, because the handler above reacts only to later changes.
        ShowTab(_vm.ActiveTab);
    }

    /// <summary>
    /// Sets the strip selection to the enum name, the same form used for the tab ids, then shows
    /// the page for that tab and hides the rest.
    /// </summary>
    private void ShowTab(DockTabKind tab)
    {
        _tabs.SelectedId = tab.ToString();
        foreach (var (kind, page) in _pages)
            page.IsVisible = kind == tab;
    }

    // ----- sync activity -------------------------------------------------------

    private Control BuildSyncActivity()
    {
        var list = new ItemsControl
        {
            ItemsSource = _vm.SyncActivity.Accounts,
            ItemTemplate = new FuncDataTemplate<SyncAccountStatusViewModel>((row, _) => row is null ? null : BuildSyncRow(row)),
        };
        var empty = new EmptyState(IconKind.Sync, "No accounts", "Synchronisation activity appears here once an account is connected.");
        // Recomputed on every collection change, so the placeholder appears again when the last
        // account is removed.
        _vm.SyncActivity.Accounts.CollectionChanged += (_, _) => empty.IsVisible = _vm.SyncActivity.Accounts.Count == 0;
        empty.IsVisible = _vm.SyncActivity.Accounts.Count == 0;

        // The empty state is added after the scroll viewer in the same grid cell, so it draws on
        // top of the list while there are no accounts.
        var host = new Grid();
        host.Children.Add(new ScrollViewer { Content = new Border { Padding = new Avalonia.Thickness(10), Child = list } });
        host.Children.Add(empty);
        return host;
    }

    /// <summary>
    /// Builds one account card whose text blocks start empty and are filled by Refresh; Refresh
    /// reruns on any property change of the row, whichever property changed, while the email in the
    /// header is read once at build time.
    /// </summary>
    private static Control BuildSyncRow(SyncAccountStatusViewModel row)
    {
        var state = Ui.Text(string.Empty, Palette.TextSecondary, 11);
        var folder = Ui.Text(string.Empty, Palette.TextSecondary, 11);
        var counts = Ui.Text(string.Empty, Palette.TextSecondary, 11);
        var last = Ui.Text(string.Empty, Palette.TextMuted, 11);
        // The range is 0 to 100, so Progress is shown as a percentage: a value of 40 fills 40% of
        // the bar.
        var progress = new ProgressBar { Height = 3, MinHeight = 3, Minimum = 0, Maximum = 100, Foreground = Palette.AccentText, Background = Palette.ElevatedBg, CornerRadius = new Avalonia.CornerRadius(0) };

        void Refresh()
        {
            state.Text = row.State;
            // State "error" takes precedence over IsActive: an active row whose state is "error"
            // uses the error color, and an inactive row that is not in error uses the secondary
            // color.
            state.Foreground = row.State == "error" ? Palette.Error : row.IsActive ? Palette.Accent : Palette.TextSecondary;
            folder.Text = $"folder: {row.Folder}";
            counts.Text = $"loaded: {row.Loaded}   errors: {row.Errors}";
            // The counts line turns red as soon as Errors is above zero and goes back to secondary
            // when it returns to zero.
            counts.Foreground = row.Errors > 0 ? Palette.Error : Palette.TextSecondary;
            last.Text = $"last sync: {row.LastSync}";
            progress.Value = row.Progress;
        }
        row.PropertyChanged += (_, _) => Refresh();
        Refresh();

        var card = new Border
        {
            Background = Palette.ElevatedBg,
            BorderBrush = Palette.Border,
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(3),
            Padding = new Avalonia.Thickness(10, 8),
            Margin = new Avalonia.Thickness(0, 0, 0, 6),
        };
        var stack = new StackPanel { Spacing = 3 };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(Ui.Text(row.Email, Palette.TextPrimary, 12, FontWeight.SemiBold, false));
        header.Children.Add(Ui.Col(state, 1));
        stack.Children.Add(header);
        stack.Children.Add(folder);
        stack.Children.Add(counts);
        stack.Children.Add(last);
        stack.Children.Add(progress);
        card.Child = stack;
        return card;
    }

    // ----- console -------------------------------------------------------------

    private Control BuildConsole()
    {
        // Builds the log page: a filter bar of level toggles with Clear and Copy buttons on a
        // fixed row, and below it a list of console lines colored by log level that scrolls to the
        // newest line.
        var console = _vm.Console;

        var toggles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Avalonia.Thickness(8, 4) };
        // Each name must match a public boolean property of ConsoleViewModel, because Toggle looks
        // it up by reflection and reads it right away.
        toggles.Children.Add(Toggle("INFO", nameof(ConsoleViewModel.ShowInfo), Palette.TextPrimary));
        toggles.Children.Add(Toggle("DEBUG", nameof(ConsoleViewModel.ShowDebug), Palette.TextSecondary));
        toggles.Children.Add(Toggle("WARNING", nameof(ConsoleViewModel.ShowWarning), Palette.Warning));
        toggles.Children.Add(Toggle("ERROR", nameof(ConsoleViewModel.ShowError), Palette.Error));
        var clear = ToolButton.Labeled(IconKind.Trash, "Clear", console.Clear, ButtonVariant.Flat);
        var copy = ToolButton.Labeled(IconKind.File, "Copy", () =>
        {
            // The clipboard is resolved at click time from the view's top level; if there is none,
            // Copy does nothing, and the SetTextAsync task is not awaited.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                _ = clipboard.SetTextAsync(console.CopyAll());
        }, ButtonVariant.Flat);

        // The toggles take the remaining width, while Clear and Copy size to their content at the
        // right edge.
        var filters = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        filters.Children.Add(toggles);
        filters.Children.Add(Ui.Col(clear, 1));
        filters.Children.Add(Ui.Col(copy, 2));
        filters.Background = Palette.PanelBg;
        clear.Margin = new Avalonia.Thickness(0, 0, 4, 0);
        copy.Margin = new Avalonia.Thickness(0, 0, 8, 0);

        var lines = new ListBox
        {
            ItemsSource = console.Lines,
            Background = Palette.InputBg,
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(0),
            FontFamily = Typography.Mono,
            FontSize = 11,
            ItemTemplate = new FuncDataTemplate<ConsoleLineViewModel>((line, _) =>
            {
                if (line is null) return null;
                // Any level other than Error, Warning or Debug, such as Info, uses the primary
                // text color.
                var color = line.Entry.Level switch
                {
                    LogLevelKind.Error => Palette.Error,
                    LogLevelKind.Warning => Palette.Warning,
                    LogLevelKind.Debug => Palette.TextMuted,
                    _ => Palette.TextPrimary,
                };
                return new TextBlock
                {
                    Text = line.Text,
                    Foreground = color,
                    FontFamily = Typography.Mono,
                    FontSize = 11,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(8, 1),
                };
            }),
        };
        console.LineAdded += (_, _) =>
        {
            // The count check avoids asking for index -1 on an empty list, and the visibility
            // check keeps a hidden Log tab from scrolling.
            if (console.Lines.Count > 0 && lines.IsEffectivelyVisible)
                lines.ScrollIntoView(console.Lines.Count - 1);
        };

        var host = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        host.Children.Add(filters);
        host.Children.Add(Ui.Row(lines, 1));
        return host;
    }

    /// <summary>
    /// Makes an outline button whose active state mirrors a boolean console property; each click
    /// flips the property by reflection and then reads it back. Refresh runs only at build time and
    /// after a click, so a change to the property made elsewhere does not update the button.
    /// </summary>
    private ToolButton Toggle(string text, string property, IBrush color)
    {
        var console = _vm.Console;
        var info = typeof(ConsoleViewModel).GetProperty(property)!;
        var toggle = new ToolButton
        {
            Content = text,
            FontFamily = Typography.Mono,
            FontSize = 10,
            Height = 20,
            MinHeight = 20,
            Padding = new Avalonia.Thickness(6, 0),
            Foreground = color,
            Variant = ButtonVariant.Outline,
        };
        void Refresh() => toggle.IsActive = (bool)info.GetValue(console)!;
        toggle.Click += (_, _) => { info.SetValue(console, !(bool)info.GetValue(console)!); Refresh(); };
        Refresh();
        return toggle;
    }
}
