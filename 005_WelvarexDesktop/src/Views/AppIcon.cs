namespace Welvarex.Desktop.Views;

using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

/// <summary>The Welvarex mark, loaded once from the embedded desktop asset (<c>Assets/app.png</c>), as a bitmap and as a window icon.</summary>
public static class AppIcon
{
    private static readonly Uri Uri = new("avares://Welvarex.Desktop/Assets/app.png");

    private static Bitmap? _bitmap;
    private static WindowIcon? _window;

    /// <summary>
    /// Loaded on first use and reused afterwards; Window wraps this same bitmap.
    /// </summary>
    public static Bitmap Bitmap => _bitmap ??= new Bitmap(AssetLoader.Open(Uri));

    public static WindowIcon Window => _window ??= new WindowIcon(Bitmap);
}
