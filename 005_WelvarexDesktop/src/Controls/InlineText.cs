using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;

namespace Welvarex.Desktop.Controls;

/// <summary>
/// A wrapping, selectable paragraph built from styled runs, shared by the mail and note
/// renderers. Runs added with a link open it through the callback on a plain click (not after a
/// drag that selected text); the pointer shows a hand and the address as a tip over them.
/// </summary>
public sealed class InlineText : SelectableTextBlock
{
    private static Cursor? _hand;
    private readonly List<(int Start, int End, string Url)> _links = new();
    private readonly Action<string>? _open;
    private string? _hovered;

    public InlineText(Action<string>? open = null)
    {
        _open = open;
        TextWrapping = TextWrapping.Wrap;
        Inlines = new InlineCollection();
    }

    /// <summary>The control theme is the stock SelectableTextBlock's.</summary>
    protected override Type StyleKeyOverride => typeof(SelectableTextBlock);

    /// <summary>Characters added so far; a run's text positions follow on from here.</summary>
    public int Length { get; private set; }

    /// <summary>The last character added, or null while empty.</summary>
    public char? Last { get; private set; }

    public Run Add(string text, string? link = null)
    {
        var run = new Run(text);
        Inlines!.Add(run);
        if (link is not null) _links.Add((Length, Length + text.Length, link));
        Length += text.Length;
        if (text.Length > 0) Last = text[^1];
        return run;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var link = LinkAt(e.GetPosition(this));
        if (link == _hovered) return;
        _hovered = link;
        if (link is null) ClearValue(CursorProperty);
        else Cursor = _hand ??= new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(this, link);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (e.InitialPressMouseButton == MouseButton.Left && SelectionStart == SelectionEnd
            && LinkAt(e.GetPosition(this)) is { } url)
        {
            _open?.Invoke(url);
        }
    }

    private string? LinkAt(Point point)
    {
        if (_links.Count == 0) return null;
        var hit = TextLayout.HitTestPoint(point - new Point(Padding.Left, Padding.Top));
        if (!hit.IsInside) return null;
        foreach (var (start, end, url) in _links)
        {
            if (hit.TextPosition >= start && hit.TextPosition < end) return url;
        }

        return null;
    }
}
