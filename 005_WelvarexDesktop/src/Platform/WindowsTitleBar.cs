using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Media;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Platform;

/// <summary>
/// Colours the native Windows title bar (caption, caption text and border) after the current
/// palette, with the dark frame in the dark theme. Other systems keep their own decorations, so
/// this does nothing there.
/// </summary>
public static class WindowsTitleBar
{
    private const int DwmUseImmersiveDarkMode = 20;
    private const int DwmBorderColor = 34;
    private const int DwmCaptionColor = 35;
    private const int DwmTextColor = 36;

    public static void Apply(Window window)
    {
        if (!OperatingSystem.IsWindows() || window.TryGetPlatformHandle()?.Handle is not { } hwnd || hwnd == IntPtr.Zero)
        {
            return;
        }

        var palette = Palette.Current;
        var dark = palette == PaletteDefinition.Dark ? 1 : 0;
        // Attributes the running Windows version does not know return an error code and are
        // simply left at their defaults.
        Set(hwnd, DwmUseImmersiveDarkMode, dark);
        Set(hwnd, DwmCaptionColor, ColorRef(palette.ToolbarBg));
        Set(hwnd, DwmTextColor, ColorRef(palette.TextPrimary));
        Set(hwnd, DwmBorderColor, ColorRef(palette.Border));
    }

    /// <summary>COLORREF is 0x00BBGGRR.</summary>
    private static int ColorRef(Color c) => c.R | (c.G << 8) | (c.B << 16);

    private static void Set(IntPtr hwnd, int attribute, int value)
        => _ = DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int));

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
}
