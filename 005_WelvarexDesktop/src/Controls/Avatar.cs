using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Welvarex.Desktop.Controls;

/// <summary>
/// Initials badge with a deterministic background — same string always lands on the
/// same colour, so a row is recognisable at a glance.
/// </summary>
public sealed class Avatar : Border
{
    // 12 background hues, picked by seed hash.
    private static readonly string[] Palette12 =
        { "#3987F5", "#42B883", "#E6AD55", "#E45B64", "#8C6FE0", "#2FB5C8",
          "#D4719B", "#7BA845", "#E0824A", "#5B8DEF", "#9AA66B", "#C06BD1" };

    public Avatar(string seed, string initials, double size = 32)
    {
        Width = size;
        Height = size;
        CornerRadius = new CornerRadius(size / 2);

        // Stable hash of the seed — not string.GetHashCode(), which is randomised per process.
        int hash = seed.ToLowerInvariant().Aggregate(7, (acc, c) => acc * 31 + c);
        // The remainder maps the hash onto the twelve hues, index 0 to 11.
        int idx = Math.Abs(hash) % Palette12.Length;
        Background = new SolidColorBrush(Color.Parse(Palette12[idx]));

        Child = new TextBlock
        {
            Text = initials,
            Foreground = Brushes.White,
            FontWeight = FontWeight.SemiBold,
            FontSize = size * 0.38,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>First letter of the first two words of the name (or local-part of the address),
    /// uppercased. Falls back to "?".</summary>
    public static string InitialsOf(string? name, string? address)
    {
        // A blank name falls back to the address local part; with neither, "?" yields "?".
        var source = string.IsNullOrWhiteSpace(name) ? (address ?? "?").Split('@')[0] : name;
        var parts = source.Split(new[] { ' ', '.', '-', '_', ',' }, StringSplitOptions.RemoveEmptyEntries);
        // An address like "@host" leaves no parts, hence "?"; "mail-team" gives "MT".
        return parts.Length switch
        {
            0 => "?",
            1 => char.ToUpperInvariant(parts[0][0]).ToString(),
            _ => $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}"
        };
    }
}
