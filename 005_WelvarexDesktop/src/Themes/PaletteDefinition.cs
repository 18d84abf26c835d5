/*
 * Describes one complete theme as a positional record of colors, with a dark and a light instance
 * built from fixed hex strings. Palette.Apply reads every member, pushing most straight into
 * brushes and using Accent, Error, Success, Warning and OverlayBase as bases for translucent
 * variants.
 */
namespace Welvarex.Desktop.Themes;

/// <summary>
/// All parameters share one type, so constructor arguments bind purely by position, and an argument
/// put in the wrong slot still compiles but silently swaps two colors. OnAccent comes after
/// OverlayBase here, not beside AccentText as in Palette.
/// </summary>
public sealed record PaletteDefinition(
    Avalonia.Media.Color WindowBg,
    Avalonia.Media.Color ToolbarBg,
    Avalonia.Media.Color PanelBg,
    Avalonia.Media.Color PanelHeaderBg,
    Avalonia.Media.Color ElevatedBg,
    Avalonia.Media.Color HoverBg,
    Avalonia.Media.Color PressedBg,
    Avalonia.Media.Color InputBg,
    Avalonia.Media.Color Border,
    Avalonia.Media.Color BorderStrong,
    Avalonia.Media.Color TextPrimary,
    Avalonia.Media.Color TextSecondary,
    Avalonia.Media.Color TextMuted,
    Avalonia.Media.Color Accent,
    Avalonia.Media.Color AccentHover,
    Avalonia.Media.Color AccentPressed,
    Avalonia.Media.Color AccentText,
    Avalonia.Media.Color Success,
    Avalonia.Media.Color Warning,
    Avalonia.Media.Color Error,
    Avalonia.Media.Color OverlayBase,
    Avalonia.Media.Color OnAccent)
{
    /// <summary>
    /// Parsed when the type is first used; Palette's Current initializer and static constructor
    /// both read it, so a malformed string here would fail type initialization.
    /// </summary>
    public static PaletteDefinition Dark { get; } = new(
        Avalonia.Media.Color.Parse("#17191F"),
        Avalonia.Media.Color.Parse("#20232B"),
        Avalonia.Media.Color.Parse("#1E2129"),
        Avalonia.Media.Color.Parse("#252933"),
        Avalonia.Media.Color.Parse("#2B303B"),
        Avalonia.Media.Color.Parse("#333948"),
        Avalonia.Media.Color.Parse("#3B4252"),
        Avalonia.Media.Color.Parse("#181B21"),
        Avalonia.Media.Color.Parse("#343A46"),
        Avalonia.Media.Color.Parse("#454D5C"),
        Avalonia.Media.Color.Parse("#E5E9F0"),
        Avalonia.Media.Color.Parse("#929BAA"),
        Avalonia.Media.Color.Parse("#677082"),
        Avalonia.Media.Color.Parse("#175C5E"),
        Avalonia.Media.Color.Parse("#1E7376"),
        Avalonia.Media.Color.Parse("#12494B"),
        Avalonia.Media.Color.Parse("#4DB6B9"),
        Avalonia.Media.Color.Parse("#42B883"),
        Avalonia.Media.Color.Parse("#E6AD55"),
        Avalonia.Media.Color.Parse("#E45B64"),
        Avalonia.Media.Colors.White,
        Avalonia.Media.Colors.White);

    /// <summary>
    /// Uses black as OverlayBase where Dark uses white, so Palette's hover and pressed overlays
    /// darken light surfaces instead of lightening dark ones; AccentText reuses the Accent value.
    /// </summary>
    public static PaletteDefinition Light { get; } = new(
        Avalonia.Media.Color.Parse("#EEF0F4"),
        Avalonia.Media.Color.Parse("#F7F8FA"),
        Avalonia.Media.Color.Parse("#FFFFFF"),
        Avalonia.Media.Color.Parse("#F1F3F6"),
        Avalonia.Media.Color.Parse("#E8EBF0"),
        Avalonia.Media.Color.Parse("#DDE1E8"),
        Avalonia.Media.Color.Parse("#D0D5DE"),
        Avalonia.Media.Color.Parse("#FFFFFF"),
        Avalonia.Media.Color.Parse("#D5DAE2"),
        Avalonia.Media.Color.Parse("#B9C0CC"),
        Avalonia.Media.Color.Parse("#1D2330"),
        Avalonia.Media.Color.Parse("#566074"),
        Avalonia.Media.Color.Parse("#8A93A4"),
        Avalonia.Media.Color.Parse("#175C5E"),
        Avalonia.Media.Color.Parse("#1D6C6F"),
        Avalonia.Media.Color.Parse("#12494B"),
        Avalonia.Media.Color.Parse("#175C5E"),
        Avalonia.Media.Color.Parse("#2E9E6B"),
        Avalonia.Media.Color.Parse("#C98A2B"),
        Avalonia.Media.Color.Parse("#D0454E"),
        Avalonia.Media.Colors.Black,
        Avalonia.Media.Colors.White);
}
