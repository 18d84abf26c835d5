using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Controls;

/// <summary>
/// Horizontal tab bar. Row of flat tab items: glyph + label + optional badge.
/// Emits SelectionChanged; the owner is responsible for translating the id into whatever
/// content it wants. A right-side slot holds extra trailing controls.
/// </summary>
public sealed class TabStrip : Border
{
    private readonly StackPanel _items;
    private readonly Dictionary<string, TabItemView> _views;
    private readonly Grid _layout;
    private readonly StackPanel _trailing;
    private string? _selectedId;

    public event EventHandler<string>? SelectionChanged;

    public TabStrip(IEnumerable<TabDescriptor> tabs, double height = 30)
    {
        _items = new StackPanel { Orientation = Orientation.Horizontal };
        _views = new Dictionary<string, TabItemView>();
        _layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        _trailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };

        Height = height;
        Background = Palette.PanelHeaderBg;
        BorderBrush = Palette.Border;
        BorderThickness = new Thickness(0, 0, 0, 1);

        foreach (var tab in tabs)
        {
            // One pixel shorter than the strip so the bottom border stays visible; a 30-high strip
            // gives 29-high items.
            var view = new TabItemView(tab, height: height - 1);
            view.PointerPressed += (_, e) =>
            {
                // Only the left button selects.
                if (e.GetCurrentPoint(view).Properties.IsLeftButtonPressed)
                    SelectedId = tab.Id;
            };
            // A repeated id replaces the earlier view here, so that view stays in the row but no
            // longer receives selection or badges.
            _views[tab.Id] = view;
            _items.Children.Add(view);
        }

        _layout.Children.Add(_items);
        // The trailing slot takes the Auto column; the tabs fill the rest.
        _layout.Children.Add(_trailing.Col(column: 1));
        Child = _layout;
    }

    public string? SelectedId
    {
        get => _selectedId;
        set
        {
            // Re-selecting the current tab raises no event.
            if (_selectedId == value) return;
            _selectedId = value;
            foreach (var (id, view) in _views)
                view.IsSelected = id == value;
            // Null clears every highlight silently; an id with no matching tab still raises the
            // event.
            if (value is not null) SelectionChanged?.Invoke(this, value);
        }
    }

    /// <summary>Sets the numeric badge on the tab with the given id, without raising an event.</summary>
    public void SetBadge(string id, int count)
    {
        if (_views.TryGetValue(id, out var view)) view.BadgeCount = count;
    }

    /// <summary>Adds content to the trailing (right-hand) slot.</summary>
    public void AddTrailing(Control control) => _trailing.Children.Add(control);
}
