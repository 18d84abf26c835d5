/*
 * Builds the one-row bar along the bottom of the window, filling its labels from the shell view
 * model, its status object and its message list. A single local Refresh rewrites every label at
 * once. It runs on construction, on any property change of the status or message list, and when
 * the shell's IsSyncing changes. The theme button swaps its icon on each ThemeChanged event, and
 * the layout button opens a preset menu that is built fresh on every click.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>Bottom status bar: connection state, counts, layout and theme toggles.</summary>
public sealed class StatusBarView : Border
{
    public StatusBarView(MainWindowViewModel shell)
    {
        Height = 24;
        Background = Palette.ToolbarBg;
        BorderBrush = Palette.Border;
        BorderThickness = new Avalonia.Thickness(0, 1, 0, 0);

        var status = shell.Status;
        var dot = new Border { Width = 8, Height = 8, CornerRadius = new Avalonia.CornerRadius(4), VerticalAlignment = VerticalAlignment.Center };
        var connection = Ui.Text(string.Empty, Palette.TextSecondary, 11);
        var folder = Ui.Text(string.Empty, Palette.TextSecondary, 11);
        var messages = Ui.Text(string.Empty, Palette.TextSecondary, 11);
        var unread = Ui.Text(string.Empty, Palette.TextSecondary, 11);
        var lastSync = Ui.Text(string.Empty, Palette.TextMuted, 11);
        var outbox = Ui.Text(string.Empty, Palette.Warning, 11, italic: true);

        void Refresh()
        {
            // Any connection state not listed here gets the muted brush.
            dot.Background = status.Overall switch
            {
                ConnectionStatus.Connected => Palette.Success,
                ConnectionStatus.Connecting => Palette.Warning,
                ConnectionStatus.Error => Palette.Error,
                _ => Palette.TextMuted
            };
            // While a sync runs the connection text is replaced, so status.ConnectionText shows
            // only between syncs.
            connection.Text = shell.IsSyncing ? "Syncing…" : status.ConnectionText;
            var list = shell.MessageList;
            folder.Text = list.Folder?.DisplayName ?? "No folder";
            // The plural suffix is dropped only for exactly one: 1 gives "1 message", while 0 and
            // 2 give "0 messages" and "2 messages".
            messages.Text = $"{list.TotalCount} message{(list.TotalCount == 1 ? string.Empty : "s")}";
            unread.Text = $"{list.UnreadCount} unread";
            lastSync.Text = status.LastSyncText;
            // With nothing pending the label is both emptied and hidden, so it takes no space
            // after lastSync. With 3 pending it shows "outbox: 3".
            outbox.Text = status.OutboxPending > 0 ? $"outbox: {status.OutboxPending}" : string.Empty;
            outbox.IsVisible = status.OutboxPending > 0;
        }

        status.PropertyChanged += (_, _) => Refresh();
        shell.MessageList.PropertyChanged += (_, _) => Refresh();
        // Only IsSyncing changes on the shell trigger a redraw; the folder name and counts arrive
        // through the message list's own event.
        shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainWindowViewModel.IsSyncing)) Refresh(); };
        Refresh();

        var theme = ToolButton.Icon(IconKind.Sun, "Toggle theme", shell.ToggleTheme, null);
        theme.Height = 20;
        theme.MinHeight = 20;
        void UpdateThemeIcon() =>
            theme.SetContent(shell.Theme.Current == AppTheme.Light ? IconKind.Moon : IconKind.Sun, null);
        shell.Theme.ThemeChanged += (_, _) => UpdateThemeIcon();
        UpdateThemeIcon();

        // The constructor action does nothing; the menu opens from the Click handler below
        // instead.
        var layout = ToolButton.Icon(IconKind.Layout, "Layout", () => { }, null);
        layout.Height = 20;
        layout.MinHeight = 20;
        // The entry list is rebuilt on every click with one entry per LayoutPreset value, so the
        // comparison with shell.Layout.Preset reflects the preset current at that moment.
        layout.Click += (_, _) => MenuBuilder.ShowBelow(layout,
            Enum.GetValues<LayoutPreset>().Select(p => new MenuEntry(p.ToString(), IconKind.None,
                () => shell.Layout.ApplyPreset(p), null, true,
                shell.Layout.Preset == p)).ToList());

        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Avalonia.Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { dot, connection } },
                 Sep(),
                folder,
                 Sep(),
                messages,
                 Sep(),
                unread,
                 Sep(),
                lastSync,
                 outbox
            }
        };

        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { layout, theme }
        };

        // "*,Auto" gives the left group whatever width the second column's content does not take.
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { left, Ui.Col(right, 1, 1) }
        };
    }

    /// <summary>
    /// Each separator is a 1-pixel-wide, 12-pixel-high bar in the border colour, centred vertically
    /// between the left-hand labels.
    /// </summary>
    internal static Control Sep() => new Border
    {
        Width = 1, Height = 12, Background = Palette.Border, VerticalAlignment = VerticalAlignment.Center
    };
}
