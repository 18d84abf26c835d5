namespace Welvarex.Desktop.Views;

using Avalonia.Controls;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Platform;
using Welvarex.Desktop.Themes;

/// <summary>Base window with the Welvarex chrome colors, font and icon, and the native title bar styling on Windows (re-applied when the palette changes).</summary>
public class AppWindow : Avalonia.Controls.Window
{
    public AppWindow()
    {
        Background = Palette.WindowBg;
        Foreground = Palette.TextPrimary;
        FontFamily = Typography.Ui;
        FontSize = 12;
        UseLayoutRounding = true;
        Icon = AppIcon.Window;

        // Styling is applied only once the window is open; subscribing here and unsubscribing on
        // Closed keeps the static Palette event from holding closed windows.
        Opened += (_, _) =>
        {
            WindowsTitleBar.Apply(this);
            Palette.Changed += OnPaletteChanged;
        };
        Closed += (_, _) => Palette.Changed -= OnPaletteChanged;
    }

    /// <summary>
    /// Posted rather than run inline inside the palette change notification.
    /// </summary>
    private void OnPaletteChanged() => Ui.Post(() => WindowsTitleBar.Apply(this));
}
