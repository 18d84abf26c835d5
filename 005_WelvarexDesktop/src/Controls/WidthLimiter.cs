/*
 * Measures and places a single child no wider than MaxContentWidth, offsetting it by Align within
 * the width it is given.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
namespace Welvarex.Desktop.Controls;

/// <summary>
/// Constrains its content to a maximum width, aligned left / center / right within the available
/// space.
/// </summary>
public sealed class WidthLimiter : Avalonia.Controls.Decorator
{
    public double MaxContentWidth { get; set; } = double.PositiveInfinity;
    public HorizontalAlignment Align { get; set; } = HorizontalAlignment.Left;

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = Math.Min(availableSize.Width, MaxContentWidth);
        Child?.Measure(new Size(width, availableSize.Height));
        var childSize = Child?.DesiredSize ?? new Size();
        // With infinite width, reports the child's own width; otherwise reports the capped width,
        // whatever the child wants.
        return new Size(double.IsInfinity(availableSize.Width) ? childSize.Width : width, childSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Child is null) return finalSize;
        var width = Math.Min(finalSize.Width, MaxContentWidth);
        // For example, 800 wide with a maximum of 600: Center gives x = 100, Right gives x = 200,
        // anything else 0.
        var x = Align switch
        {
            HorizontalAlignment.Center => (finalSize.Width - width) / 2,
            HorizontalAlignment.Right => finalSize.Width - width,
            _ => 0d
        };
        Child.Arrange(new Rect(Math.Max(0, x), 0, width, finalSize.Height));
        return finalSize;
    }
}
