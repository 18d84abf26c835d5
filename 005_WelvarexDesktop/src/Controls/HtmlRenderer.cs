using System.Globalization;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using AngleSharp.Html.Parser;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Welvarex.Desktop.Controls;

/// <summary>
/// Lays sanitised mail HTML out as native controls (there is no web view): paragraphs of styled,
/// selectable text, headings, lists, quotes, tables as proportional grids, and pictures. Links go
/// through the callback (http, https and mailto only). A <c>cid:</c> picture is the local file
/// the resolver names; a remote picture stays a "blocked" box unless images are allowed. The
/// dark form keeps the message's layout but drops its backgrounds and its dark text colours.
/// </summary>
public sealed partial class HtmlRenderer
{
    private const double BaseSize = 14;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly IBrush LightPaper = Brushes.White;
    private static readonly IBrush DarkPaper = new SolidColorBrush(Color.Parse("#1E2026"));
    private static readonly IBrush LightText = new SolidColorBrush(Color.Parse("#202124"));
    private static readonly IBrush DarkText = new SolidColorBrush(Color.Parse("#E3E6EB"));
    private static readonly IBrush LightLink = new SolidColorBrush(Color.Parse("#1A5FB4"));
    private static readonly IBrush DarkLink = new SolidColorBrush(Color.Parse("#8AB4F8"));
    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#8A909A"));

    /// <summary>Elements that carry nothing to show.</summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
    {
        "head", "title", "style", "script", "noscript", "template", "meta", "link", "iframe", "object", "embed", "svg", "button", "input", "select", "textarea",
    };

    /// <summary>Elements that start and end a block of their own.</summary>
    private static readonly HashSet<string> Blocks = new(StringComparer.Ordinal)
    {
        "p", "div", "center", "section", "article", "header", "footer", "main", "nav", "aside", "address", "figure", "figcaption",
        "form", "fieldset", "dl", "dt", "dd", "li", "h1", "h2", "h3", "h4", "h5", "h6", "tr", "td", "th", "tbody", "thead", "tfoot", "caption",
    };

    private readonly Action<string> _openLink;
    private readonly bool _imagesAllowed;
    private readonly Func<string, string?>? _resolveInlineImage;
    private readonly bool _dark;

    public HtmlRenderer(Action<string> openLink, bool imagesAllowed, Func<string, string?>? resolveInlineImage = null, bool dark = false)
    {
        _openLink = openLink;
        _imagesAllowed = imagesAllowed;
        _resolveInlineImage = resolveInlineImage;
        _dark = dark;
    }

    /// <summary>The message's own page colour (light form only); null means the default paper.</summary>
    public IBrush? BodyBackground { get; private set; }

    public static IBrush PaperBackgroundFor(bool dark) => dark ? DarkPaper : LightPaper;

    public Control Render(string html)
    {
        var document = new HtmlParser().ParseDocument(html);
        var root = new StackPanel { Background = Brushes.Transparent };
        if (document.Body is not { } body) return root;

        BodyBackground = BackgroundOf(body);
        var flow = new Flow(root, this);
        Walk(body, flow, new TextStyle(false, false, false, false, false, BaseSize, null, null, TextAlignment.Left));
        flow.Break();
        root.ContextMenu = CopyMenu(root, Regex.Replace(body.TextContent, @"[ \t\r\f]+", " ").Trim());
        return root;
    }

    /// <summary>Plain-text bodies: wrapped text, addresses as links, quoted lines muted.</summary>
    public static Control RenderPlainText(string text, Action<string> openLink, bool dark)
    {
        var block = new InlineText(openLink) { FontSize = 13, Foreground = dark ? DarkText : LightText };
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var quoted = line.StartsWith('>');
            var at = 0;
            foreach (Match match in WebAddress().Matches(line))
            {
                Plain(line[at..match.Index]);
                var address = match.Value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + match.Value : match.Value;
                var run = block.Add(match.Value, address);
                run.Foreground = dark ? DarkLink : LightLink;
                run.TextDecorations = TextDecorations.Underline;
                at = match.Index + match.Length;
            }

            Plain(line[at..] + (i < lines.Length - 1 ? "\n" : string.Empty));

            void Plain(string part)
            {
                if (part.Length == 0) return;
                var run = block.Add(part);
                if (quoted) run.Foreground = Muted;
            }
        }

        var root = new StackPanel { Background = Brushes.Transparent, Children = { block } };
        root.ContextMenu = CopyMenu(root, text);
        return root;
    }

    [GeneratedRegex(@"\b(?:https?://|mailto:|www\.)[^\s<>""]+[^\s<>"".,;:!?)\]]", RegexOptions.IgnoreCase)]
    private static partial Regex WebAddress();

    private static ContextMenu CopyMenu(Visual owner, string text)
    {
        var copy = new MenuItem { Header = "Copy as text", Icon = new Icon(IconKind.Copy, 14) };
        copy.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(owner)?.Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
        };
        return new ContextMenu { Items = { copy } };
    }

    // ---------------------------------------------------------------- the walk

    /// <summary>Inline formatting inherited down the tree.</summary>
    private readonly record struct TextStyle(bool Bold, bool Italic, bool Underline, bool Strike, bool Mono, double Size,
        IBrush? Foreground, string? Link, TextAlignment Align);

    private void Walk(INode node, Flow flow, TextStyle style)
    {
        foreach (var child in node.ChildNodes)
        {
            if (child is IText text) flow.Text(text.Data, style);
            else if (child is IElement element) Element(element, flow, style);
        }
    }

    private void Element(IElement element, Flow flow, TextStyle inherited)
    {
        var tag = element.LocalName;
        if (Skipped.Contains(tag) || Css(element, "display") == "none") return;
        var style = StyleOf(element, inherited);
        switch (tag)
        {
            case "br":
                flow.Text("\n", style, preserve: true);
                return;
            case "img":
                if (Picture(element, style.Align) is { } picture) flow.Add(picture);
                return;
            case "hr":
                flow.Add(new Border { Height = 1, Background = Muted, Margin = new Thickness(0, 8) });
                return;
            case "ul" or "ol":
                flow.Add(List(element, style, tag == "ol"));
                return;
            case "table":
                flow.Add(Table(element, style));
                return;
            case "blockquote":
                flow.Add(new Border
                {
                    BorderBrush = Muted, BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 0, 0, 0), Margin = new Thickness(0, 4),
                    Child = BlockOf(element, style with { Foreground = style.Foreground ?? Muted }),
                });
                return;
            case "pre":
                var pre = NewParagraph(style with { Mono = true });
                Format(pre.Add(element.TextContent.TrimEnd('\n'), style.Link), style with { Mono = true });
                flow.Add(pre);
                return;
        }

        if (!Blocks.Contains(tag))
        {
            Walk(element, flow, style);
            return;
        }

        flow.Break();
        Walk(element, flow, style);
        flow.Break();
        // Paragraphs and headings keep some air below them, as a browser's margins do.
        if (tag is "p" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6") flow.Gap();
    }

    /// <summary>The inline formatting an element adds through its tag and its attributes.</summary>
    private TextStyle StyleOf(IElement element, TextStyle style)
    {
        switch (element.LocalName)
        {
            case "b" or "strong" or "th": style = style with { Bold = true }; break;
            case "i" or "em" or "cite" or "var" or "dfn": style = style with { Italic = true }; break;
            case "u" or "ins": style = style with { Underline = true }; break;
            case "s" or "strike" or "del": style = style with { Strike = true }; break;
            case "code" or "tt" or "kbd" or "samp": style = style with { Mono = true }; break;
            case "small": style = style with { Size = style.Size * 0.85 }; break;
            case "big": style = style with { Size = style.Size * 1.2 }; break;
            case "center": style = style with { Align = TextAlignment.Center }; break;
            case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                double[] scale = [2.0, 1.5, 1.25, 1.1, 1.0, 0.9];
                style = style with { Bold = true, Size = BaseSize * scale[element.LocalName[1] - '1'] };
                break;
            case "a":
                var href = element.GetAttribute("href")?.Trim();
                if (Uri.TryCreate(href, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "mailto") style = style with { Link = href };
                break;
            case "font":
                if (element.GetAttribute("size") is { } size && int.TryParse(size, out var step))
                {
                    double[] sizes = [10, 13, 16, 18, 24, 32, 48];
                    style = style with { Size = sizes[Math.Clamp(step, 1, 7) - 1] };
                }

                break;
        }

        if (TextBrush(element.GetAttribute("color") ?? Css(element, "color")) is { } colour) style = style with { Foreground = colour };
        if ((element.GetAttribute("align") ?? Css(element, "text-align")) is { } align)
        {
            style = align.ToLowerInvariant() switch
            {
                "center" => style with { Align = TextAlignment.Center },
                "right" => style with { Align = TextAlignment.Right },
                "left" or "justify" => style with { Align = TextAlignment.Left },
                _ => style,
            };
        }

        if (Css(element, "font-weight") is { } weight) style = style with { Bold = weight is "bold" or "bolder" || (int.TryParse(weight, out var w) && w >= 600) };
        if (Css(element, "font-style") is { } italic) style = style with { Italic = italic is "italic" or "oblique" };
        if (Css(element, "text-decoration") is { } decoration)
        {
            style = style with { Underline = decoration.Contains("underline"), Strike = decoration.Contains("line-through") };
        }

        if (Css(element, "font-size") is { } fontSize && SizeOf(fontSize, style.Size) is { } pixels) style = style with { Size = pixels };
        return style;
    }

    private Control BlockOf(IElement element, TextStyle style)
    {
        var panel = new StackPanel();
        var flow = new Flow(panel, this);
        Walk(element, flow, style);
        flow.Break();
        return panel;
    }

    private Control List(IElement list, TextStyle style, bool ordered)
    {
        var panel = new StackPanel { Margin = new Thickness(6, 2, 0, 6) };
        var number = int.TryParse(list.GetAttribute("start"), out var start) ? start : 1;
        foreach (var item in list.Children.Where(c => c.LocalName == "li"))
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("24,*") };
            row.Children.Add(new TextBlock
            {
                Text = ordered ? $"{number++}." : "•",
                FontSize = style.Size,
                Foreground = style.Foreground ?? (_dark ? DarkText : LightText),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 6, 0),
            });
            row.Children.Add(Ui.Col(BlockOf(item, StyleOf(item, style)), 1));
            panel.Children.Add(row);
        }

        return panel;
    }

    /// <summary>
    /// Each row becomes a grid whose columns share the width in proportion to the cells' width
    /// attributes (pixels or per cent alike), so a layout table always fits the pane.
    /// </summary>
    private Control Table(IElement table, TextStyle style)
    {
        var panel = new StackPanel();
        var padding = int.TryParse(table.GetAttribute("cellpadding"), out var cellPadding) ? Math.Min(cellPadding, 16) : 2;
        var rows = table.Children
            .SelectMany(c => c.LocalName is "thead" or "tbody" or "tfoot" ? c.Children : Enumerable.Repeat(c, 1))
            .Where(c => c.LocalName == "tr");
        foreach (var row in rows)
        {
            var cells = row.Children.Where(c => c.LocalName is "td" or "th").ToList();
            if (cells.Count == 0) continue;
            var spans = cells.Select(c => int.TryParse(c.GetAttribute("colspan"), out var s) ? Math.Clamp(s, 1, 50) : 1).ToList();
            var widths = cells.Select(c => Number(c.GetAttribute("width") ?? Css(c, "width"))).ToList();
            var known = widths.Where(w => w > 0).Select(w => w!.Value).ToList();
            // Cells without a width share what per cent widths leave over, and never less than the average.
            var fallback = known.Count > 0 ? Math.Max(known.Average(), (100 - known.Sum()) / (cells.Count - known.Count)) : 1;

            var rowStyle = StyleOf(row, style);
            var grid = new Grid();
            var column = 0;
            for (var i = 0; i < cells.Count; i++)
            {
                for (var s = 0; s < spans[i]; s++)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition((widths[i] is > 0 ? widths[i]!.Value : fallback) / spans[i], GridUnitType.Star));
                }

                var cell = new Border
                {
                    Padding = new Thickness(padding),
                    Background = BackgroundOf(cells[i]),
                    Child = BlockOf(cells[i], StyleOf(cells[i], rowStyle)),
                };
                Grid.SetColumn(cell, column);
                Grid.SetColumnSpan(cell, spans[i]);
                grid.Children.Add(cell);
                column += spans[i];
            }

            panel.Children.Add(new Border { Background = BackgroundOf(row), Child = grid });
        }

        return new Border { Background = BackgroundOf(table), Child = panel };
    }

    // ---------------------------------------------------------------- pictures

    private Control? Picture(IElement element, TextAlignment align)
    {
        var source = element.GetAttribute("src")?.Trim() ?? string.Empty;
        var alt = element.GetAttribute("alt") ?? string.Empty;
        var image = new Image
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = align switch { TextAlignment.Center => HorizontalAlignment.Center, TextAlignment.Right => HorizontalAlignment.Right, _ => HorizontalAlignment.Left },
        };
        if (Number(element.GetAttribute("width") ?? Css(element, "width")) is double width and > 0) image.MaxWidth = width;
        if (Number(element.GetAttribute("height") ?? Css(element, "height")) is double height and > 0) image.MaxHeight = height;

        if (source.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))
        {
            var path = _resolveInlineImage?.Invoke(source[4..]);
            image.Source = path is not null && File.Exists(path) ? BitmapOf(() => File.OpenRead(path)) : null;
        }
        else if (source.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && source.IndexOf(";base64,", StringComparison.OrdinalIgnoreCase) is > 0 and var comma)
        {
            image.Source = BitmapOf(() => new MemoryStream(Convert.FromBase64String(source[(comma + 8)..])));
        }
        else if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (!_imagesAllowed) return Placeholder("Remote image blocked", alt.Length > 0 ? alt + "\n" + source : source, image.HorizontalAlignment);
            _ = LoadRemoteAsync(image, source);
            return image;
        }

        return image.Source is not null ? image : alt.Length > 0 ? Placeholder(alt, source, image.HorizontalAlignment) : null;
    }

    private static Control Placeholder(string text, string tip, HorizontalAlignment alignment)
    {
        var box = new Border
        {
            BorderBrush = Muted,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4),
            Margin = new Thickness(0, 2),
            HorizontalAlignment = alignment,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { new Icon(IconKind.Image, 14) { Brush = Muted }, new TextBlock { Text = text, Foreground = Muted, FontSize = 12 } },
            },
        };
        ToolTip.SetTip(box, tip);
        return box;
    }

    /// <summary>A picture that cannot be decoded is left out rather than failing the whole message.</summary>
    private static Bitmap? BitmapOf(Func<Stream> open)
    {
        try
        {
            using var stream = open();
            return new Bitmap(stream);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    private static async Task LoadRemoteAsync(Image image, string url)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            if (BitmapOf(() => new MemoryStream(bytes)) is { } bitmap) Ui.Post(() => image.Source = bitmap);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The host is unreachable: the picture's place stays empty.
        }
    }

    // ---------------------------------------------------------------- styles and colours

    /// <summary>One property of the inline style attribute, lower case, or null.</summary>
    private static string? Css(IElement element, string property)
    {
        if (element.GetAttribute("style") is not { } style) return null;
        foreach (var declaration in style.Split(';'))
        {
            var colon = declaration.IndexOf(':');
            if (colon > 0 && declaration[..colon].Trim().Equals(property, StringComparison.OrdinalIgnoreCase))
            {
                return declaration[(colon + 1)..].Replace("!important", string.Empty, StringComparison.OrdinalIgnoreCase).Trim().ToLowerInvariant();
            }
        }

        return null;
    }

    /// <summary>A background from bgcolor or the style; none in the dark form, which paints its own paper.</summary>
    private IBrush? BackgroundOf(IElement element)
    {
        if (_dark) return null;
        var value = element.GetAttribute("bgcolor") ?? Css(element, "background-color") ?? Css(element, "background")?.Split(' ')[0];
        return value is not null && Color.TryParse(value, out var colour) && colour.A > 0 ? new SolidColorBrush(colour) : null;
    }

    /// <summary>A text colour; in the dark form dark colours are dropped so the text stays readable.</summary>
    private IBrush? TextBrush(string? value)
    {
        if (value is null || !Color.TryParse(value, out var colour)) return null;
        var luminance = (0.299 * colour.R + 0.587 * colour.G + 0.114 * colour.B) / 255;
        return _dark && luminance < 0.5 ? null : new SolidColorBrush(colour);
    }

    /// <summary>The leading number of "600", "600px" or "50%".</summary>
    private static double? Number(string? value)
    {
        var match = value is null ? null : Regex.Match(value, @"^\s*(\d+(?:\.\d+)?)");
        return match is { Success: true } ? double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>A CSS font size in px, pt or em (relative to the current size), kept between 8 and 48.</summary>
    private static double? SizeOf(string value, double current)
    {
        if (Number(value) is not { } number) return null;
        var pixels = value.EndsWith("pt") ? number * 4 / 3 : value.EndsWith("em") || value.EndsWith('%') ? current * (value.EndsWith('%') ? number / 100 : number) : number;
        return Math.Clamp(pixels, 8, 48);
    }

    private InlineText NewParagraph(TextStyle style) => new(_openLink)
    {
        Foreground = _dark ? DarkText : LightText,
        FontSize = BaseSize,
        TextAlignment = style.Align,
    };

    private void Format(Run run, TextStyle style)
    {
        if (style.Bold) run.FontWeight = FontWeight.Bold;
        if (style.Italic) run.FontStyle = FontStyle.Italic;
        if (style.Mono) run.FontFamily = Themes.Typography.Mono;
        if (Math.Abs(style.Size - BaseSize) > 0.01) run.FontSize = style.Size;
        if (style.Link is not null) run.Foreground = _dark ? DarkLink : LightLink;
        else if (style.Foreground is not null) run.Foreground = style.Foreground;
        if (style.Underline || style.Link is not null) run.TextDecorations = TextDecorations.Underline;
        else if (style.Strike) run.TextDecorations = TextDecorations.Strikethrough;
    }

    /// <summary>
    /// Collects inline text into one paragraph at a time and adds block controls between them.
    /// White space collapses as in a browser.
    /// </summary>
    private sealed class Flow(Panel target, HtmlRenderer owner)
    {
        private InlineText? _paragraph;

        public void Text(string text, TextStyle style, bool preserve = false)
        {
            if (!preserve) text = Regex.Replace(text, @"\s+", " ");
            // Space at the start of a line, or after a space, shows nothing.
            if (!preserve && (_paragraph?.Last is null or ' ' or '\n')) text = text.TrimStart();
            if (text.Length == 0) return;
            if (_paragraph is null)
            {
                _paragraph = owner.NewParagraph(style);
                target.Children.Add(_paragraph);
            }

            owner.Format(_paragraph.Add(text, style.Link), style);
        }

        public void Add(Control control)
        {
            Break();
            target.Children.Add(control);
        }

        /// <summary>Ends the paragraph. A closing line break shows nothing, as in a browser.</summary>
        public void Break()
        {
            if (_paragraph is { Last: '\n' } paragraph)
            {
                paragraph.Inlines!.RemoveAt(paragraph.Inlines.Count - 1);
                if (paragraph.Inlines.Count == 0) target.Children.Remove(paragraph);
            }

            _paragraph = null;
        }

        public void Gap()
        {
            if (target.Children.Count > 0 && target.Children[^1] is not Spacer) target.Children.Add(new Spacer());
        }
    }

    private sealed class Spacer : Control
    {
        public Spacer() => Height = 10;
    }
}
