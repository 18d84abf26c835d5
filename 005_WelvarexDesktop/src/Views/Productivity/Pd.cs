using Avalonia.Media;
using Welvarex.Core.Entities;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views.Productivity;

/// <summary>
/// Brushes of the productivity surfaces. The accent is the calendar teal of
/// <see cref="AccentColors"/>; danger, warning and on-accent text are the theme's own brushes, so
/// they follow a palette switch.
/// </summary>
public static class Pd
{
    /// <summary>Calendar swatches; a new calendar takes the next one by count.</summary>
    public static readonly string[] CalendarColors =
        [AccentColors.Default, "#3987F5", "#8C6FE0", "#E45B64", "#E6AD55", "#42B883", "#D4719B", "#2FB5C8"];

    public static IBrush Accent { get; } = Brush(AccentColors.Default);
    public static IBrush AccentSoft { get; } = Tint(AccentColors.Default, 0.18);
    public static IBrush OnAccent => Palette.OnAccent;
    public static IBrush Danger => Palette.Error;
    public static IBrush DangerSoft => Palette.ErrorSoft;
    public static IBrush Warn => Palette.Warning;

    /// <summary>A brush of a #RRGGBB colour; anything unreadable falls back to the accent colour.</summary>
    public static IBrush Brush(string hex) => new SolidColorBrush(ColorOf(hex));

    /// <summary>The colour at the given opacity (0..1), for soft fills behind coloured text.</summary>
    public static IBrush Tint(string hex, double alpha) => new SolidColorBrush(Palette.WithAlpha(ColorOf(hex), alpha));

    /// <summary>One swatch per name, the same in every run (string.GetHashCode is randomised per process).</summary>
    public static Color AvatarColor(string? name)
    {
        var hash = (name ?? string.Empty).ToLowerInvariant().Aggregate(17, (h, c) => unchecked(h * 31 + c));
        return ColorOf(CalendarColors[(int)((uint)hash % CalendarColors.Length)]);
    }

    public static IBrush PriorityBrush(TaskPriority priority) => priority switch
    {
        TaskPriority.Urgent => Danger,
        TaskPriority.High => Warn,
        TaskPriority.Low => Palette.TextMuted,
        _ => Palette.TextSecondary,
    };

    private static Color ColorOf(string? hex) =>
        Color.TryParse(hex, out var colour) ? colour : Color.Parse(AccentColors.Default);
}
