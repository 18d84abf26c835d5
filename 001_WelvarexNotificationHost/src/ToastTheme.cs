/*
 * Defines the brush set for one color scheme and builds a light or a dark instance from fixed hex
 * colors. Callers choose between them through For, passing whether the dark scheme is wanted.
 */
using Avalonia.Media;

namespace Welvarex.NotificationHost;

/// <summary>the toast colors for one scheme; the teal stays constant, so every
/// notification looks the same while the surface around it follows the system</summary>
internal sealed class ToastTheme
{
    public required IBrush Card { get; init; }
    public required IBrush Border { get; init; }
    public required IBrush Text { get; init; }
    public required IBrush Secondary { get; init; }
    public required IBrush Muted { get; init; }
    public required IBrush Accent { get; init; }
    public required IBrush AccentText { get; init; }
    public required IBrush AccentSoft { get; init; }
    public required IBrush Hover { get; init; }
    public required IBrush Error { get; init; }

    /// <summary>soft shadow tint</summary>
    public required Color Shadow { get; init; }

    /// <summary>
    /// Light and Dark are computed properties, so each call builds a new theme with new brushes
    /// rather than returning one shared instance.
    /// </summary>
    public static ToastTheme For(bool dark) => dark ? Dark : Light;

    /// <summary>
    /// Each call wraps the parsed color in a new solid brush. The hex strings below are all
    /// six-digit RGB with no alpha.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));

    private static ToastTheme Light => new()
    {
        Card = Brush("#FFFFFF"),
        Border = Brush("#D5DAE2"),
        Text = Brush("#1D2330"),
        Secondary = Brush("#566074"),
        Muted = Brush("#8A93A4"),
        Accent = Brush("#175C5E"),
        AccentText = Brush("#12706F"),
        AccentSoft = Brush("#DCEEEE"),
        Hover = Brush("#E8EBF0"),
        Error = Brush("#C9404A"),
        Shadow = Color.FromArgb(90, 20, 30, 50),
    };

    /// <summary>
    /// The Accent fill matches the one in Light, while AccentText, AccentSoft and the surfaces
    /// change. The shadow here is pure black at alpha 150, against a tinted alpha of 90 in Light.
    /// </summary>
    private static ToastTheme Dark => new()
    {
        Card = Brush("#1E2129"),
        Border = Brush("#343A46"),
        Text = Brush("#E5E9F0"),
        Secondary = Brush("#929BAA"),
        Muted = Brush("#677082"),
        Accent = Brush("#175C5E"),
        AccentText = Brush("#4DB6B9"),
        AccentSoft = Brush("#1F3D40"),
        Hover = Brush("#2B303B"),
        Error = Brush("#E45B64"),
        Shadow = Color.FromArgb(150, 0, 0, 0),
    };
}
