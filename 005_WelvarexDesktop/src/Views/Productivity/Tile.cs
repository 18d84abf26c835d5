using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Views.Productivity;

/// <summary>
/// A selectable list or rail row of the productivity views, the counterpart of HoverRow: it
/// lights up under the pointer, shows the selection, and raises <see cref="Pressed"/> on a left
/// press (callers read <c>e.Source</c> to skip presses on inner buttons). A raised tile is drawn
/// as a card.
/// </summary>
public sealed class Tile : Border
{
    private bool _selected;
    private bool _raised;
    private bool _hover;

    public event EventHandler<PointerPressedEventArgs>? Pressed;

    public Tile()
    {
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        Cursor = new Cursor(StandardCursorType.Hand);
        PointerEntered += (_, _) => { _hover = true; Refresh(); };
        PointerExited += (_, _) => { _hover = false; Refresh(); };
        Refresh();
    }

    public bool Selected
    {
        get => _selected;
        set { _selected = value; Refresh(); }
    }

    public bool Raised
    {
        get => _raised;
        set { _raised = value; Refresh(); }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) Pressed?.Invoke(this, e);
    }

    private void Refresh()
    {
        // A transparent fill, not null, keeps the whole row hit-testable.
        Background = _selected ? Pd.AccentSoft
            : _hover ? (_raised ? Palette.HoverBg : Palette.HoverOverlay)
            : _raised ? Palette.PanelHeaderBg : Brushes.Transparent;
        BorderBrush = _raised ? Palette.Border : Brushes.Transparent;
    }
}
