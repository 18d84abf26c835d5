using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Controls;

/// <summary>
/// Central UI helpers shared across Desktop views: dispatcher posting, binding via path
/// string and fluent control setup.
/// </summary>
public static class Ui
{
    /// <summary>Post an action to the UI thread, running inline if already on it.</summary>
    public static void Post(Action action)
    {
        // Already on the UI thread, the action runs before Post returns, so its ordering against
        // earlier queued work differs from a real post.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action, default);
    }

    /// <summary>Async UI thread post — for async handlers that need await.</summary>
    public static Task InvokeAsync(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();

    /// <summary>Bind a control to a property using its string path.</summary>
    public static T Bnd<T>(this T target, AvaloniaProperty property, string path,
        IValueConverter? converter = null, BindingMode mode = BindingMode.Default) where T : AvaloniaObject
    {
        // The path resolves against the target's DataContext; Default takes the property's own
        // default mode.
        target.Bind(property, new Binding(path, mode) { Converter = converter });
        return target;
    }

    /// <summary>Bind with a typed converter func — no separate converter class needed
    /// for something simple.</summary>
    public static T Bnd<T, TIn, TOut>(this T target, AvaloniaProperty property, string path,
        Func<TIn, TOut> convert) where T : AvaloniaObject
    {
        // Wraps the delegate on each call, so each binding gets its own converter instance.
        target.Bind(property, new Binding(path, BindingMode.Default)
        {
            Converter = new FuncValueConverter<TIn, TOut>(v => convert(v)),
        });
        return target;
    }

    /// <summary>CSS class on a control — equivalent of XAML's Classes="cls".</summary>
    public static T Cls<T>(this T control, params string[] classes) where T : StyledElement
    {
        foreach (var c in classes)
            control.Classes.Add(c);
        return control;
    }

    /// <summary>Sets a tooltip on the control.</summary>
    public static T Tip<T>(this T control, string text) where T : Control
    {
        // Replaces any tip already set on the control.
        ToolTip.SetTip(control, text);
        return control;
    }

    /// <summary>Grid column span helper — nicer to read than two Set* calls per control.</summary>
    public static T Col<T>(this T control, int column, int span = 1) where T : Control
    {
        Grid.SetColumn(control, column);
        // Span is always set, so calling with the default resets an earlier wider span.
        Grid.SetColumnSpan(control, span);
        return control;
    }

    public static T Row<T>(this T control, int row = 1, int span = 1) where T : Control
    {
        Grid.SetRow(control, row);
        // Likewise resets any earlier row span to the given value.
        Grid.SetRowSpan(control, span);
        return control;
    }

    /// <summary>
    /// A null brush means the primary text colour; long text is cut with an ellipsis unless wrap
    /// is set.
    /// </summary>
    public static TextBlock Text(string text, IBrush? brush = null, double size = 12, FontWeight weight = FontWeight.Normal, bool mono = false,
        bool italic = false, bool wrap = false) =>
        new()
        {
            Text = text,
            Foreground = brush ?? Palette.TextPrimary,
            FontSize = size,
            FontWeight = weight,
            FontStyle = italic ? FontStyle.Italic : FontStyle.Normal,
            FontFamily = mono ? Typography.Mono : Typography.Ui,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };

    /// <summary>
    /// A one-pixel-high border stretched across the parent serves as a divider.
    /// </summary>
    public static Border HorizontalLine() => new()
    {
        Height = 1,
        Background = Palette.Border,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    public static Border VerticalLine() => new()
    {
        Width = 1,
        Background = Palette.Border,
        VerticalAlignment = VerticalAlignment.Stretch,
    };
}

/// <summary>
/// Reusable value converters referenced from XAML via Converter="{x:Static ui:Converters.X}".
/// </summary>
public static class Converters
{
    /// <summary>Create a one-off converter from a delegate without declaring a class.</summary>
    public static IValueConverter Create<TIn, TOut>(Func<TIn, TOut> convert) =>
        new FuncValueConverter<TIn, TOut>(v => convert(v));

    public static readonly IValueConverter Not = new FuncValueConverter<bool, bool>(v => !v);
    public static readonly IValueConverter BoolToFontWeight = new FuncValueConverter<bool, FontWeight>(v => v ? FontWeight.SemiBold : FontWeight.Normal);
    /// <summary>
    /// False dims to 40% opacity instead of hiding, so the layout does not shift.
    /// </summary>
    public static readonly IValueConverter BoolToOpacity = new FuncValueConverter<bool, double>(v => v ? 1.0 : 0.4);
    public static readonly IValueConverter NotNull = new FuncValueConverter<object?, bool>(v => v is not null);
    /// <summary>
    /// Whitespace-only text counts as not empty.
    /// </summary>
    public static readonly IValueConverter NotEmpty = new FuncValueConverter<string?, bool>(v => !string.IsNullOrEmpty(v));

    /// <summary>Positive integer → true (e.g. "show the retry band when there's a failure").</summary>
    public static readonly IValueConverter PositiveToBool = new FuncValueConverter<int, bool>(v => v > 0);
    /// <summary>Uppercase a string — used by section captions.</summary>
    public static readonly IValueConverter Upper = new FuncValueConverter<string?, string?>(v => v?.ToUpperInvariant());

    /// <summary>Depth-indented row padding: 8 plus 12 per nesting level on the left.</summary>
    public static readonly IValueConverter IndentToThickness = new FuncValueConverter<int, Avalonia.Thickness>(
        depth => new Avalonia.Thickness(8 + depth * 12, 0, 8, 0));
}
