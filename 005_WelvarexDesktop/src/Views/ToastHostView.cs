/*
 * Stacks toast notifications in the bottom-right corner by binding an ItemsControl to the
 * service's Toasts collection and rendering each ToastViewModel through a template. Each card's
 * dismiss button calls back into the same service. Adding and removing toasts is therefore left to
 * the service, and the list follows that collection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Core.Enums;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.Controls;

namespace Welvarex.Desktop.Views;

public sealed class ToastHostView : ItemsControl
{
    /// <summary>
    /// Reports ItemsControl as its style key, so theme styles written for ItemsControl apply to
    /// this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ItemsControl);

    public ToastHostView(ToastService service) {
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(0, 0, 14, 34);
        Width = 340;
        IsHitTestVisible = true;
        ItemsSource = service.Toasts;
        // The template returns null for a null item, and Build creates a new card for every other
        // item.
        ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ToastViewModel>((toast, _) => toast is null ? null : Build(toast, service));
    }

    private static Control Build(ToastViewModel toast, ToastService service) {
        // Success, Warning and Error each get their own colour, and any other kind falls back to
        // the accent colour; the result tints both the left strip and the icon.
        var accent = toast.Kind switch {
            ToastKind.Success => Palette.Success,
            ToastKind.Warning => Palette.Warning,
            ToastKind.Error => Palette.Error,
            _ => Palette.Accent,
        };
        var copy = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children = {
            new Avalonia.Controls.TextBlock { Text = toast.Title, FontWeight = FontWeight.SemiBold, Foreground = Palette.TextPrimary, TextWrapping = TextWrapping.Wrap },
        } };
        // The message line is added only when there is a message, and it is capped at three lines.
        if (!string.IsNullOrEmpty(toast.Message)) {
            copy.Children.Add(new Avalonia.Controls.TextBlock { Text = toast.Message, Foreground = Palette.TextSecondary, FontSize = 11, TextWrapping = TextWrapping.Wrap, MaxLines = 3 });
        }
        var close = ToolButton.Icon(IconKind.Close, "Dismiss", () => service.Dismiss(toast));
        close.Height = 20; close.MinHeight = 20; close.Width = 20; close.VerticalAlignment = VerticalAlignment.Top;
        // The top margin spaces stacked toasts apart. The columns hold a 3-wide accent strip, the
        // icon, the text filling the rest, and the close button.
        var shell = new Border {
            Background = Palette.ElevatedBg,
            BorderBrush = Palette.BorderStrong,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 6, 0, 0),
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("3,Auto,*,Auto"), Children = {
                new Border { Background = accent, CornerRadius = new CornerRadius(3, 0, 0, 3) },
                Ui.Col(new Icon(toast.Icon, 16) { Brush = accent, Margin = new Thickness(10, 10, 0, 0), VerticalAlignment = VerticalAlignment.Top }, 1),
                Ui.Col(new Border { Padding = new Thickness(8, 8, 4, 8), Child = copy }, 2),
                Ui.Col(close, 3),
            } }
        };
        return shell;
    }
}
