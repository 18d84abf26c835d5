/*
 * Opens a resizable modal window that shows fixed text in a monospaced, selectable view with copy,
 * save and line-wrap actions. All three buttons work on the same captured source string and text
 * block, and Escape closes the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.Views.Productivity;

namespace Welvarex.Desktop.Views;

public sealed class SourceWindow : BaseModalWindow
{
    public SourceWindow(string title, string source, string suggestedFileName, IDialogService dialogs) {
        Title = title;
        Width = 900; Height = 700;
        MinWidth = 480; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var text = new SelectableTextBlock {
            Text = source,
            FontFamily = Typography.Mono,
            FontSize = 12.5,
            Foreground = Palette.TextPrimary,
            TextWrapping = TextWrapping.NoWrap,
            Margin = new Thickness(16, 12),
        };

        // Clipboard is null-checked; when it is null, Copy does nothing.
        var copyButton = Kit.Secondary("Copy", IconKind.Copy, async () => {
            var clipboard = Clipboard;
            if (clipboard is not null) await clipboard.SetTextAsync(source);
        });
        var saveButton = Kit.Secondary("Save as .eml…", IconKind.Save, async () => {
            // A null path from the save dialog skips writing; otherwise the text is written
            // unchanged to the chosen file.
            var target = await dialogs.PickSaveFileAsync(suggestedFileName);
            if (target is not null) await System.IO.File.WriteAllTextAsync(target, source);
        });
        // The button's own action is empty because the toggle has to refer to wrap itself, which
        // it can only do from a handler attached after the button exists.
        var wrap = new KitButton("Wrap lines", IconKind.AlignLeft, KitStyle.Secondary, () => { });
        wrap.Click += (_, _) => {
            // wrapping is true when the text switches from NoWrap to Wrap, and IsOn follows it, so
            // the toggle is on exactly while lines wrap.
            var wrapping = text.TextWrapping == TextWrapping.NoWrap;
            text.TextWrapping = wrapping ? TextWrapping.Wrap : TextWrapping.NoWrap;
            wrap.IsOn = wrapping;
        };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(16, 10) };
        var titleText = Kit.Label(title, 13, Palette.TextPrimary, FontWeight.SemiBold);
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        header.Children.Add(titleText);
        // The title takes the star column and trims with an ellipsis, while the buttons keep their
        // natural width in the Auto column.
        header.Children.Add(Ui.Col(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { wrap, copyButton, saveButton } }, 1));

        Content = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Children = {
            new Border { BorderBrush = Palette.Border, BorderThickness = new Thickness(0, 0, 0, 1), Background = Palette.PanelBg, Child = header },
            Ui.Row(new ScrollViewer { Content = text, Background = Palette.InputBg, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 1),
        } };

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) { Close(); e.Handled = true; } };
    }
}
