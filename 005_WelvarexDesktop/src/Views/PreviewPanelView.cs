/*
 * Frames a MessageViewerView for the shell's Preview in a panel with palette colours and a
 * left-edge border.
 */
using Avalonia;
using Avalonia.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

public sealed class PreviewPanelView : Border
{
    public PreviewPanelView(MainWindowViewModel shell)
    {
        Background = Palette.PanelBg;
        BorderBrush = Palette.Border;
        BorderThickness = new Thickness(1, 0, 0, 0);
        Child = new MessageViewerView(shell, shell.Preview);
    }
}
