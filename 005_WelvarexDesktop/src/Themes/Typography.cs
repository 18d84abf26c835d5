/*
 * Shared font families, each a comma-separated fallback list tried in order, plus fixed sizes for
 * UI and monospace text.
 */
namespace Welvarex.Desktop.Themes;

public static class Typography
{
    public static Avalonia.Media.FontFamily Ui { get; } = new("Segoe UI Variable Text, Segoe UI, Inter, sans-serif");
    public static Avalonia.Media.FontFamily Mono { get; } = new("Cascadia Mono, Consolas, monospace");
    public const double BaseSize = 12;
    public const double SmallSize = 11;
    public const double MonoSize = 11;
}
