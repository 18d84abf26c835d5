using Avalonia;
using Avalonia.Controls;
using Welvarex.Desktop.Controls;

namespace Welvarex.Desktop.Views.Productivity;

/// <summary>
/// The button of the productivity kit: a rounder, taller <see cref="ToolButton"/> whose
/// <see cref="KitStyle"/> maps onto the ToolButton variant classes, so hover, press and disabled
/// states come from the one shared theme.
/// </summary>
public sealed class KitButton : ToolButton
{
    /// <param name="tooltip">Shown on hover; with <paramref name="tip"/> and no tooltip the label is the tip.</param>
    /// <param name="toggle">A segment of a toggle group: flat until <see cref="IsOn"/>.</param>
    public KitButton(string? text, IconKind icon = IconKind.None, KitStyle style = KitStyle.Secondary, Action? action = null,
        string? tooltip = null, bool compact = false, bool tip = false, bool toggle = false)
        : base(icon, text, VariantOf(style, toggle, text), tooltip ?? (tip ? text : null))
    {
        Height = compact ? 28 : 32;
        MinHeight = Height;
        CornerRadius = new CornerRadius(8);
        Padding = text is null ? new Thickness(0) : new Thickness(compact ? 10 : 14, 0);
        // Icon-only buttons are square.
        if (text is null) Width = Height;
        // A danger action without a label is a red glyph rather than a red block.
        if (style == KitStyle.Danger && text is null) Classes.Add("ghost-danger");
        if (action is not null) Click += (_, _) => action();
    }

    /// <summary>Shown as pressed (the toolbar's "active" look).</summary>
    public bool IsOn
    {
        get => IsActive;
        set => IsActive = value;
    }

    private static ButtonVariant VariantOf(KitStyle style, bool toggle, string? text) => style switch
    {
        _ when toggle => ButtonVariant.Flat,
        KitStyle.Primary => ButtonVariant.Primary,
        KitStyle.Secondary => ButtonVariant.Outline,
        KitStyle.Danger when text is not null => ButtonVariant.Danger,
        _ => ButtonVariant.Flat,
    };
}
