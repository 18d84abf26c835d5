/*
 * Shows an integer as a small rounded pill. Setting Value fires a type-wide change handler that
 * forwards the new number to the write-only Count, which updates the text and the visibility.
 * UseMutedStyle swaps the colours and returns the same badge so it can be chained.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Controls;

/// <summary>Unread-count pill for the folder and reading lists.</summary>
public sealed class Badge : Border
{
    private readonly TextBlock _text;

    public static readonly StyledProperty<int> ValueProperty =
        AvaloniaProperty.Register<Badge, int>(nameof(Value));

    static Badge()
    {
        // The handler is registered once for the type in the static constructor, so every Badge
        // instance's Value changes reach its own Count.
        AvaloniaObjectExtensions.AddClassHandler<Badge>(ValueProperty.Changed, (b, e) => b.Count = (int)e.NewValue!);
    }

    public Badge()
    {
        _text = new TextBlock
        {
            FontSize = 10, FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Foreground = Palette.OnAccent, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            FontFamily = Typography.Mono
        };
        Child = _text;
        Background = Palette.Accent;
        CornerRadius = new Avalonia.CornerRadius(8);
        MinWidth = 16;
        Height = 16;
        Padding = new Avalonia.Thickness(5, 0);
        VerticalAlignment = VerticalAlignment.Center;
        // The badge stays hidden until a positive count arrives, because Value starts at 0 and
        // that default raises no change.
        IsVisible = false;
    }

    public int Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int Count
    {
        set
        {
            // For example, 1500 shows "999+" and 42 shows "42"; zero or a negative number is
            // written as text but hides the pill.
            _text.Text = value > 999 ? "999+" : value.ToString();
            IsVisible = value > 0;
        }
    }

    /// <summary>Muted style for "total" counters next to "unread" ones.</summary>
    public Badge UseMutedStyle()
    {
        Background = Palette.ElevatedBg;
        _text.Foreground = Palette.TextPrimary;
        return this;
    }
}
