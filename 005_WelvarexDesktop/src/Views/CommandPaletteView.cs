/*
 * Shows a command palette as a dimmed full-window overlay with a search box and a scrollable
 * result list, driven by a CommandPaletteViewModel. Typing reaches the view model's Query through
 * a two-way binding. The view model answers through PropertyChanged: IsOpen toggles visibility and
 * focus, and Results or SelectedIndex rebuild every row. Keys and clicks go back to the view model
 * as Close, Move, ExecuteSelected or Execute calls, so selection and execution state stay in the
 * view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.Controls;

namespace Welvarex.Desktop.Views;

public sealed class CommandPaletteView : Grid
{
    private readonly CommandPaletteViewModel _vm;
    private readonly TextBox _input;
    private readonly ItemsControl _items;

    public CommandPaletteView(CommandPaletteViewModel vm) {
        _vm = vm;
        IsVisible = false;
        Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(110, 0, 0, 0));

        var input = new TextBox { Watermark = "Type a command…" };
        input.Height = 30; input.MinHeight = 30;
        input.Margin = new Thickness(8);
        input.FontSize = 13;
        _input = input;
        _input.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("Query", Avalonia.Data.BindingMode.TwoWay) { Source = vm });

        _items = new ItemsControl();
        var scroller = new ScrollViewer { MaxHeight = 340, Content = _items };

        var card = new Border {
            Width = 560, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 70, 0, 0),
            Background = Palette.ElevatedBg, BorderBrush = Palette.BorderStrong, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Child = new StackPanel {
                Children = {
                    _input,
                    Ui.HorizontalLine(),
                    scroller,
                }
            }
        };
        Children.Add(card);

        PointerPressed += (_, e) => {
            // Only a press whose source is this grid itself, the dimmed backdrop, closes the
            // palette; presses inside the card come from its descendants and leave it open.
            if (ReferenceEquals(e.Source, this)) vm.Close();
        };
        // Each handled key is marked Handled so the text box does not also act on it, for example
        // by moving the caret on Up or Down; other keys fall through to normal typing.
        _input.KeyDown += (_, e) => {
            switch (e.Key) {
                case Key.Escape: vm.Close(); e.Handled = true; break;
                case Key.Enter: vm.ExecuteSelected(); e.Handled = true; break;
                case Key.Down: vm.Move(1); e.Handled = true; break;
                case Key.Up: vm.Move(-1); e.Handled = true; break;
            }
        };

        vm.PropertyChanged += (_, e) => {
            if (e.PropertyName == nameof(vm.IsOpen)) {
                IsVisible = vm.IsOpen;
                // Focus is posted to the dispatcher rather than requested directly, so it runs
                // after the visibility change has been processed.
                if (vm.IsOpen) Avalonia.Threading.Dispatcher.UIThread.Post(() => _input.Focus());
            } else if (e.PropertyName == nameof(vm.Results) || e.PropertyName == nameof(vm.SelectedIndex)) {
                Rebuild();
            }
        };
    }

    /// <summary>
    /// Throws away and recreates every row on each change, marking the row whose index equals
    /// SelectedIndex; with three results and SelectedIndex 1, only the middle row is selected.
    /// </summary>
    private void Rebuild() {
        var items = new List<Control>();
        for (int i = 0; i < _vm.Results.Count; i++) {
            var command = _vm.Results[i];
            var row = new HoverRow { Padding = new Thickness(12, 5), IsSelected = i == _vm.SelectedIndex };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            grid.Children.Add(Ui.Text(command.Category, Palette.TextMuted, 11).WithMinWidth(64));
            grid.Children.Add(Ui.Col(Ui.Text(command.Title, Palette.TextPrimary, 12), 1));
            grid.Children.Add(Ui.Col(Ui.Text(command.Shortcut ?? string.Empty, Palette.TextSecondary, 11, FontWeight.Normal, mono: true), 2));
            row.Child = grid;
            // The lambda captures the per-iteration command rather than i, so each row executes
            // its own entry.
            row.Pressed += (_, _) => _vm.Execute(command);
            items.Add(row);
        }
        if (items.Count == 0) items.Add(new Border { Padding = new Thickness(12, 10), Child = Ui.Text("No matching commands", Palette.TextMuted) });
        _items.ItemsSource = items;
    }
}

internal static class LayoutExtensions
{
    public static Avalonia.Controls.TextBlock WithMinWidth(this Avalonia.Controls.TextBlock block, double width) { block.MinWidth = width; return block; }
}
