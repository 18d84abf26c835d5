/*
 * Holds one shared set of brushes for the whole UI and recolors them in place when a palette is
 * applied, so anything holding these brush instances picks up new colors without being rebuilt.
 * Apply copies each base color from a PaletteDefinition and derives translucent overlay and soft
 * variants from some of them. It records the definition as Current and raises Changed last, once
 * every brush carries its new color. The static constructor applies the dark palette so the
 * brushes have colors before first use.
 */
using System;

namespace Welvarex.Desktop.Themes;

public static class Palette
{
    public static Avalonia.Media.IBrush Transparent => Avalonia.Media.Brushes.Transparent;

    public static event Action? Changed;

    /// <summary>
    /// Each brush is created once and never replaced; only its Color changes, which keeps existing
    /// references valid across theme switches.
    /// </summary>
    public static Avalonia.Media.SolidColorBrush WindowBg { get; } = new();
    public static Avalonia.Media.SolidColorBrush ToolbarBg { get; } = new();
    public static Avalonia.Media.SolidColorBrush PanelBg { get; } = new();
    public static Avalonia.Media.SolidColorBrush PanelHeaderBg { get; } = new();
    public static Avalonia.Media.SolidColorBrush ElevatedBg { get; } = new();
    public static Avalonia.Media.SolidColorBrush HoverBg { get; } = new();
    public static Avalonia.Media.SolidColorBrush PressedBg { get; } = new();
    public static Avalonia.Media.SolidColorBrush InputBg { get; } = new();
    public static Avalonia.Media.SolidColorBrush Border { get; } = new();
    public static Avalonia.Media.SolidColorBrush BorderStrong { get; } = new();
    public static Avalonia.Media.SolidColorBrush TextPrimary { get; } = new();
    public static Avalonia.Media.SolidColorBrush TextSecondary { get; } = new();
    public static Avalonia.Media.SolidColorBrush TextMuted { get; } = new();
    public static Avalonia.Media.SolidColorBrush Accent { get; } = new();
    public static Avalonia.Media.SolidColorBrush AccentHover { get; } = new();
    public static Avalonia.Media.SolidColorBrush AccentPressed { get; } = new();
    public static Avalonia.Media.SolidColorBrush AccentText { get; } = new();
    public static Avalonia.Media.SolidColorBrush OnAccent { get; } = new();
    public static Avalonia.Media.SolidColorBrush Success { get; } = new();
    public static Avalonia.Media.SolidColorBrush Warning { get; } = new();
    public static Avalonia.Media.SolidColorBrush Error { get; } = new();

    /// <summary>
    /// These derived brushes have no color of their own in the definition; Apply computes each from
    /// a base color plus a fixed alpha.
    /// </summary>
    public static Avalonia.Media.SolidColorBrush HoverOverlay { get; } = new();
    public static Avalonia.Media.SolidColorBrush PressedOverlay { get; } = new();
    public static Avalonia.Media.SolidColorBrush AccentSoft { get; } = new();
    public static Avalonia.Media.SolidColorBrush AccentVerySoft { get; } = new();
    public static Avalonia.Media.SolidColorBrush ErrorSoft { get; } = new();
    public static Avalonia.Media.SolidColorBrush SuccessSoft { get; } = new();
    public static Avalonia.Media.SolidColorBrush WarningSoft { get; } = new();

    public static PaletteDefinition Current { get; private set; } = PaletteDefinition.Dark;

    /// <summary>
    /// Property initializers run before this body, so every brush already exists when Apply writes
    /// to it.
    /// </summary>
    static Palette()
    {
        Apply(PaletteDefinition.Dark);
    }

    public static void Apply(PaletteDefinition p)
    {
        Current = p;
        WindowBg.Color = p.WindowBg;
        ToolbarBg.Color = p.ToolbarBg;
        PanelBg.Color = p.PanelBg;
        PanelHeaderBg.Color = p.PanelHeaderBg;
        ElevatedBg.Color = p.ElevatedBg;
        HoverBg.Color = p.HoverBg;
        PressedBg.Color = p.PressedBg;
        InputBg.Color = p.InputBg;
        Border.Color = p.Border;
        BorderStrong.Color = p.BorderStrong;
        TextPrimary.Color = p.TextPrimary;
        TextSecondary.Color = p.TextSecondary;
        TextMuted.Color = p.TextMuted;
        Accent.Color = p.Accent;
        AccentHover.Color = p.AccentHover;
        AccentPressed.Color = p.AccentPressed;
        AccentText.Color = p.AccentText;
        OnAccent.Color = p.OnAccent;
        Success.Color = p.Success;
        Warning.Color = p.Warning;
        Error.Color = p.Error;

        // Each alpha is a fraction of 255 rounded to a byte: 0.05 gives 13, 0.09 gives 23, 0.19
        // gives 48, 0.11 gives 28 and 0.15 gives 38.
        HoverOverlay.Color = WithAlpha(p.OverlayBase, 0.05);
        PressedOverlay.Color = WithAlpha(p.OverlayBase, 0.09);
        AccentSoft.Color = WithAlpha(p.Accent, 0.19);
        AccentVerySoft.Color = WithAlpha(p.Accent, 0.11);
        ErrorSoft.Color = WithAlpha(p.Error, 0.15);
        SuccessSoft.Color = WithAlpha(p.Success, 0.15);
        WarningSoft.Color = WithAlpha(p.Warning, 0.15);

        // Raised only after Current and every brush are updated, so handlers read a consistent
        // palette.
        Changed?.Invoke();
    }

    /// <summary>
    /// Keeps the color's RGB channels and discards its own alpha, replacing it with alpha scaled
    /// from 0–1 to 0–255, so callers are expected to pass values in that range.
    /// </summary>
    public static Avalonia.Media.Color WithAlpha(Avalonia.Media.Color color, double alpha)
        => Avalonia.Media.Color.FromArgb((byte)Math.Round(alpha * 255d), color.R, color.G, color.B);
}
