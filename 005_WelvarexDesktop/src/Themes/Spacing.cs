namespace Welvarex.Desktop.Themes;

/// <summary>
/// Shared layout sizes in Avalonia device-independent pixels. The padding steps go up by 4: Xs 4,
/// Sm 8, Md 12, Lg 16.
/// </summary>
public static class Spacing
{
    /// <summary>4px — icon gaps, tight padding</summary>
    public const double Xs = 4;
    /// <summary>8px — control padding</summary>
    public const double Sm = 8;
    /// <summary>12px — card padding, list row padding</summary>
    public const double Md = 12;
    /// <summary>16px — window content padding, page gutter</summary>
    public const double Lg = 16;
    /// <summary>3px — small radius (check, chip caret)</summary>
    public const double RadiusSmall = 3;
    /// <summary>4px — button/input/tab radius (--radius: 4px)</summary>
    public const double RadiusMedium = 4;
}
