/*
 * Turns declarative MenuEntry records into an Avalonia ContextMenu. Build walks the entries
 * through Items, which recurses into Children to make nested submenus, and ShowBelow builds a menu
 * and opens it under an anchor control. A null Header marks a separator rather than a clickable
 * item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Controls;

/// <summary>Declarative context-menu description — the view maps these
/// to a real ContextMenu.</summary>
public sealed record MenuEntry
{
    /// <summary>
    /// Callers name the optional arguments (action:, isChecked:, isEnabled:), so the constructor
    /// takes parameter names while the entry exposes properties.
    /// </summary>
    public MenuEntry(string? header, IconKind icon = IconKind.None, Action? action = null, string? gesture = null,
        bool isEnabled = true, bool isChecked = false, IReadOnlyList<MenuEntry>? children = null)
    {
        Header = header;
        Icon = icon;
        Execute = action;
        Gesture = gesture;
        IsEnabled = isEnabled;
        IsChecked = isChecked;
        Children = children;
    }

    public string? Header { get; init; }
    public IconKind Icon { get; init; }
    public Action? Execute { get; init; }
    public string? Gesture { get; init; }
    public bool IsEnabled { get; init; }
    public bool IsChecked { get; init; }
    public IReadOnlyList<MenuEntry>? Children { get; init; }

    /// <summary>
    /// A null Header is the only separator marker, so an entry built with a null header becomes a
    /// divider whatever its other fields hold.
    /// </summary>
    public bool IsSeparator => Header is null;
    /// <summary>
    /// The cast picks the entry constructor rather than the record's copy constructor.
    /// </summary>
    public static MenuEntry Separator { get; } = new((string?)null);
}

/// <summary>Turns MenuEntry descriptions into Avalonia MenuItems, recursively.</summary>
public static class MenuBuilder
{
    public static ContextMenu Build(IEnumerable<MenuEntry> entries)
    {
        var menu = new ContextMenu { Placement = PlacementMode.Bottom };
        foreach (var item in Items(entries)) menu.Items.Add(item);
        return menu;
    }

    /// <summary>
    /// Items are produced lazily, and the recursion on Children lets submenus nest to any depth.
    /// </summary>
    private static IEnumerable<Control> Items(IEnumerable<MenuEntry> entries)
    {
        foreach (var e in entries)
        {
            if (e.IsSeparator)
            {
                yield return new Separator { Background = Palette.Border, Margin = new Thickness(4, 2) };
                continue;
            }
            var item = new MenuItem
            {
                Header = e.Header,
                IsEnabled = e.IsEnabled,
                Foreground = Palette.TextPrimary,
            };
            // An explicit icon takes precedence over the checkmark, so a checked entry with its
            // own icon shows no check.
            if (e.Icon != IconKind.None) item.Icon = new Icon(e.Icon, 14);
            else if (e.IsChecked) item.Icon = new Icon(IconKind.Check, 14);
            // A gesture string that fails to parse is dropped, and the item still appears without
            // shortcut text.
            if (e.Gesture is { } g && TryParseGesture(g) is { } gesture) item.InputGesture = gesture;
            // An entry with children becomes a submenu, and its Execute is not wired to Click.
            if (e.Children is not null)
            {
                foreach (var child in Items(e.Children)) item.Items.Add(child);
            }
            else if (e.Execute is { } exec)
            {
                item.Click += (_, _) => exec();
            }
            yield return item;
        }
    }

    private static KeyGesture? TryParseGesture(string text)
    {
        // Only ArgumentException and FormatException turn into null; any other exception
        // propagates to the caller.
        try { return KeyGesture.Parse(text); } catch (Exception ex) when (ex is ArgumentException or FormatException) { return null; }
    }

    /// <summary>Opens the menu beneath the given anchor control.</summary>
    public static void ShowBelow(Control anchor, params IEnumerable<MenuEntry> entries)
    {
        var menu = Build(entries);
        // Build sets Bottom placement, and that placement is measured against this target, which
        // puts the menu beneath the anchor.
        menu.PlacementTarget = anchor;
        menu.Open(anchor);
    }
}
