using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Controls;

/// <summary>A tab of a <see cref="TabStrip"/>; the id is what SelectionChanged reports.</summary>
public sealed record TabDescriptor(string Id, string Title, IconKind Icon);

/// <summary>
/// One flat tab item: glyph, label and badge over a two-pixel accent bar that marks the selected
/// tab. The strip listens to PointerPressed itself.
/// </summary>
public sealed class TabItemView : Border
{
    private readonly Icon _icon;
    private readonly TextBlock _label;
    private readonly Badge _badge = new();
    private readonly Border _bar;
    private bool _selected;
    private bool _hover;

    public TabItemView(TabDescriptor tab, double height)
    {
        Height = height;
        Padding = new Thickness(10, 0);
        Cursor = new Cursor(StandardCursorType.Hand);
        _icon = new Icon(tab.Icon, 13) { VerticalAlignment = VerticalAlignment.Center };
        _label = Ui.Text(tab.Title, Palette.TextSecondary, 11);
        _bar = new Border { Height = 2, VerticalAlignment = VerticalAlignment.Bottom };
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _icon, _label, _badge },
        };
        Child = new Grid { Children = { content, _bar } };
        PointerEntered += (_, _) => { _hover = true; Refresh(); };
        PointerExited += (_, _) => { _hover = false; Refresh(); };
        Refresh();
    }

    public bool IsSelected
    {
        get => _selected;
        set { _selected = value; Refresh(); }
    }

    /// <summary>Zero or less hides the badge.</summary>
    public int BadgeCount { set => _badge.Count = value; }

    private void Refresh()
    {
        Background = _hover && !_selected ? Palette.HoverOverlay : Brushes.Transparent;
        _bar.Background = _selected ? Palette.Accent : Brushes.Transparent;
        _label.Foreground = _selected ? Palette.TextPrimary : Palette.TextSecondary;
        _icon.Brush = _selected ? Palette.AccentText : Palette.TextSecondary;
    }
}
