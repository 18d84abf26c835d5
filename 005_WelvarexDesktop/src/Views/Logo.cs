using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Reusable brand-mark control.
/// </summary>
public static class Logo
{
    /// <summary>The app icon at the given edge length.</summary>
    public static Control Create(double size) => new Image
    {
        Width = size,
        Height = size,
        Source = AppIcon.Bitmap,
    };
}
