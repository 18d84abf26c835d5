using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
namespace Welvarex.Desktop.Controls;

/// <summary>
/// A selectable, hoverable list row. Selection is exposed as the :selected pseudo-class; left clicks
/// raise Pressed, and double clicks additionally raise DoubleClicked.
/// </summary>

public sealed class HoverRow : Border
{
    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.Register<HoverRow, bool>(nameof(IsSelected));

    public event EventHandler<PointerPressedEventArgs>? Pressed;
    public event EventHandler? DoubleClicked;

    public HoverRow()
    {
        Cursor = new Cursor(StandardCursorType.Hand);
        // The app styles give the row its transparent background (so the whole row is
        // hit-testable) and the hover and selected fills; a local Background here would outrank
        // those styles and hide the selection.
    }

    public bool IsSelected
    {
        get => GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    /// <summary>
    /// The class handler keeps :selected in step however IsSelected is set, including by styles or
    /// bindings.
    /// </summary>
    static HoverRow()
    {
        IsSelectedProperty.Changed.AddClassHandler<HoverRow>((row, e) =>
            row.PseudoClasses.Set(":selected", (bool)e.NewValue!));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button counts, so right clicks raise neither event.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            Pressed?.Invoke(this, e);
            // On a double click, the second press raises Pressed again before DoubleClicked.
            if (e.ClickCount == 2) DoubleClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
