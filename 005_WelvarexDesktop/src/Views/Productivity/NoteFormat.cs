/*
 * Reads and writes the note text format line by line. Parse splits a line into an optional
 * alignment wrapper, a block marker and the remaining text, and Compose writes such a Line back.
 * This lets ToggleLines parse a line, change one field and recompose it. Render walks the same
 * lines into Avalonia controls, treating fenced code as one block and passing inline spans through
 * the Span regex in Inline. Plain uses Parse and Strip to produce an excerpt. The three generated
 * regexes are the single definition of the syntax shared by all of them.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Views.Productivity;

/// <summary>
/// The Markdown of notes: "#", "##", "###" headings, "- " bullets, "1. " numbers, "- [ ] " /
/// "- [x] " checklist items, "> " quotes, ``` code blocks, **bold**, *italic*, &lt;u&gt;underline&lt;/u&gt;,
/// `code` and [links](https://…). A line is aligned by wrapping it in &lt;p align="center"&gt; or
/// "right" … &lt;/p&gt;.
/// </summary>
public static partial class NoteFormat
{
    /// <summary>One line taken apart: alignment wrapper, block kind, its number or tick, and the text.</summary>
    private readonly record struct Line(string Align, string Kind, string Number, bool Ticked, string Text);

    /// <summary>The text without markup, on one line, for list excerpts.</summary>
    public static string Plain(string markdown)
    {
        // Fence lines are dropped, but the code between them stays as text. Example: "# Hi" and "-
        // **bold** and `x`" become "Hi bold and x".
        var lines = markdown.Replace("\r\n", "\n").Split('\n')
            .Where(l => !l.TrimStart().StartsWith("```", StringComparison.Ordinal))
            .Select(l => Strip(Parse(l).Text));
        return Regex.Replace(string.Join(' ', lines), @"\s+", " ").Trim();
    }

    /// <summary>
    /// Applies a block kind (h1, h2, h3, bullet, number, check, quote) or an alignment (left,
    /// center, right) to every line of the block. When all of them already have it, it is taken
    /// off instead. Blank lines of a longer block are left alone.
    /// </summary>
    public static string ToggleLines(string block, string kind)
    {
        var raw = block.Split('\n');
        var lines = raw.Select(l => Parse(l.TrimEnd('\r'))).ToArray();
        // In a multi-line block a blank plain line is skipped, so it gets no marker and does not
        // count in numbering. A single line is always a target, so an empty line can still become
        // a heading or bullet.
        var targets = Enumerable.Range(0, lines.Length)
            .Where(i => lines.Length == 1 || lines[i].Text.Length > 0 || lines[i].Kind.Length > 0).ToList();
        var alignment = kind is "left" or "center" or "right";
        var value = alignment ? (kind == "left" ? string.Empty : kind) : kind;
        // If every target already carries the requested kind or alignment, the value becomes empty
        // and the command removes it instead, so a second press undoes the first. Requesting left
        // is the same as removing any alignment.
        if (value.Length > 0 && targets.All(i => (alignment ? lines[i].Align : lines[i].Kind) == value)) value = string.Empty;

        var number = 1;
        foreach (var i in targets)
        {
            // Numbers restart from 1 across the targets and skip blank lines; a tick survives only
            // when the line stays a checklist item. Example: "a", "", "b" with number gives "1.
            // a", "", "2. b".
            lines[i] = alignment ? lines[i] with { Align = value }
                : lines[i] with { Kind = value, Number = $"{number++}", Ticked = value == "check" && lines[i].Ticked };
        }

        // Each line's own trailing CR is put back, so CRLF text keeps its line endings after the
        // change.
        return string.Join('\n', lines.Select((l, i) => Compose(l) + (raw[i].EndsWith('\r') ? "\r" : string.Empty)));
    }

    /// <summary>
    /// A read-only rendering. Ticking a checklist box calls <paramref name="toggleCheckLine"/>
    /// with the line's index (lines counted after CRLF is folded to LF); links open in the browser.
    /// </summary>
    public static Control Render(string markdown, Action<int> toggleCheckLine)
    {
        var panel = new StackPanel { Spacing = 4 };
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            // A fence opens a code block that runs to the next fence line, and any text after the
            // backticks is ignored. Without a closing fence the block takes the rest of the note.
            if (lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                var end = i + 1;
                while (end < lines.Length && !lines[end].TrimStart().StartsWith("```", StringComparison.Ordinal)) end++;
                panel.Children.Add(new Border
                {
                    Background = Palette.ElevatedBg,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 8),
                    Child = new SelectableTextBlock
                    {
                        Text = string.Join('\n', lines[(i + 1)..Math.Min(end, lines.Length)]),
                        FontFamily = Typography.Mono,
                        FontSize = 12.5,
                        Foreground = Palette.TextPrimary,
                    },
                });
                // Setting i to the closing fence and letting the loop increment skips that fence
                // line.
                i = end;
                continue;
            }

            var line = Parse(lines[i]);
            // A copy of i is captured because the loop variable keeps changing. The callback
            // receives the index in the LF-split line array, which counts fence and code lines
            // too.
            var index = i;
            // Heading kinds are the only ones starting with h, so they alone get the larger size
            // and semibold weight.
            var text = Inline(line.Text, line.Kind switch { "h1" => 24, "h2" => 19, "h3" => 16, _ => 14 }, line.Kind.StartsWith('h'));
            text.TextAlignment = line.Align switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left };
            // An empty plain line becomes a small spacer, while an empty bullet, number or quote
            // still draws its marker.
            panel.Children.Add(line.Kind switch
            {
                "check" => Marked(new CheckBox { IsChecked = line.Ticked, MinHeight = 0, Margin = new Thickness(0, 0, 6, 0) }
                    .Also(box => box.IsCheckedChanged += (_, _) => toggleCheckLine(index)), Crossed(text, line.Ticked)),
                "bullet" => Marked(Marker("•"), text),
                "number" => Marked(Marker(line.Number + "."), text),
                "quote" => new Border { BorderBrush = Pd.Accent, BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 2, 0, 2), Child = text.Also(t => t.Foreground = Palette.TextSecondary) },
                _ when line.Text.Length == 0 => new Border { Height = 6 },
                _ => text,
            });
        }

        return panel;
    }

    private static Line Parse(string line)
    {
        var align = string.Empty;
        // The wrapper must cover the whole line. Its value is lowercased, and left is stored as no
        // alignment, so Compose writes no wrapper for it.
        if (Aligned().Match(line) is { Success: true } wrapped)
        {
            align = wrapped.Groups[1].Value.ToLowerInvariant() == "left" ? string.Empty : wrapped.Groups[1].Value.ToLowerInvariant();
            line = wrapped.Groups[2].Value;
        }

        // Lines without a block marker keep their full text, including any leading spaces.
        if (Block().Match(line) is not { Success: true } block) return new Line(align, string.Empty, string.Empty, false, line);
        var marker = block.Groups["m"].Value;
        // The match length includes the space after the marker, so rest starts at the text itself.
        var rest = line[block.Length..];
        // The character at marker[3] sits between the brackets: a space means unticked, x or X
        // means ticked. The regex tries the checklist form before the plain dash, so "- [ ]" never
        // parses as a bullet. A numbered marker such as "12." keeps "12" as its Number.
        return marker switch
        {
            "#" or "##" or "###" => new Line(align, "h" + marker.Length, string.Empty, false, rest),
            ">" => new Line(align, "quote", string.Empty, false, rest),
            _ when marker.StartsWith("- [", StringComparison.Ordinal) => new Line(align, "check", string.Empty, marker[3] != ' ', rest),
            "-" or "*" => new Line(align, "bullet", string.Empty, false, rest),
            _ => new Line(align, "number", marker.TrimEnd('.'), false, rest),
        };
    }

    private static string Compose(Line line)
    {
        var prefix = line.Kind switch
        {
            "h1" => "# ",
            "h2" => "## ",
            "h3" => "### ",
            "bullet" => "- ",
            "number" => line.Number + ". ",
            "check" => line.Ticked ? "- [x] " : "- [ ] ",
            "quote" => "> ",
            _ => string.Empty,
        };
        // Alignment wraps marker and text together in the form Aligned expects, so parsing a
        // composed line gives back the same Line.
        return line.Align.Length > 0 ? $"<p align=\"{line.Align}\">{prefix}{line.Text}</p>" : prefix + line.Text;
    }

    /// <summary>Inline markers removed, links reduced to their text.</summary>
    private static string Strip(string text) =>
        Span().Replace(text, m => m.Groups["b"].Success ? m.Groups["b"].Value : m.Groups["u"].Success ? m.Groups["u"].Value
            : m.Groups["i"].Success ? m.Groups["i"].Value : m.Groups["c"].Success ? m.Groups["c"].Value : m.Groups["lt"].Value);

    private static InlineText Inline(string text, double size, bool heading)
    {
        var block = new InlineText(Links.Open) { FontSize = size, Foreground = Palette.TextPrimary, FontWeight = heading ? FontWeight.SemiBold : FontWeight.Normal };
        var at = 0;
        // Text between matches is added unstyled, and each match adds one run styled by whichever
        // group captured. Example: "**a** and *b*" gives a bold a, a plain " and ", then an italic
        // b.
        foreach (Match m in Span().Matches(text))
        {
            if (m.Index > at) block.Add(text[at..m.Index]);
            if (m.Groups["b"].Success) block.Add(m.Groups["b"].Value).FontWeight = FontWeight.Bold;
            else if (m.Groups["u"].Success) block.Add(m.Groups["u"].Value).TextDecorations = TextDecorations.Underline;
            else if (m.Groups["i"].Success) block.Add(m.Groups["i"].Value).FontStyle = FontStyle.Italic;
            else if (m.Groups["c"].Success) block.Add(m.Groups["c"].Value).Also(r => { r.FontFamily = Typography.Mono; r.Background = Palette.ElevatedBg; });
            else block.Add(m.Groups["lt"].Value, m.Groups["lu"].Value).Also(r => { r.Foreground = Pd.Accent; r.TextDecorations = TextDecorations.Underline; });
            at = m.Index + m.Length;
        }

        // Any tail after the last span is added plain; text with no spans becomes a single plain
        // run.
        if (at < text.Length) block.Add(text[at..]);
        return block;
    }

    private static Control Marker(string text) => new TextBlock { Text = text, FontSize = 14, Foreground = Palette.TextSecondary, Margin = new Thickness(4, 0, 8, 0) };

    /// <summary>
    /// The marker is pinned to the top so it stays beside the first line when the text wraps.
    /// </summary>
    private static Control Marked(Control marker, Control text) => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        Children = { marker.Also(m => m.VerticalAlignment = VerticalAlignment.Top), Ui.Col(text.Also(t => t.VerticalAlignment = VerticalAlignment.Center), 1) },
    };

    private static InlineText Crossed(InlineText text, bool ticked)
    {
        if (ticked)
        {
            text.Foreground = Palette.TextMuted;
            text.TextDecorations = TextDecorations.Strikethrough;
        }

        return text;
    }

    /// <summary>
    /// Matching ignores case, so an upper-case tag is accepted; Parse lowercases the captured
    /// value.
    /// </summary>
    [GeneratedRegex(@"^<p align=""(left|center|right)"">(.*)</p>$", RegexOptions.IgnoreCase)]
    private static partial Regex Aligned();

    /// <summary>A block marker needs a space (or the line end) after it, so "*word*" is not a bullet.</summary>
    [GeneratedRegex(@"^(?<m>#{1,3}|- \[[ xX]\]|[-*]|\d+\.)(?: |$)|^(?<m>>) ?")]
    private static partial Regex Block();

    /// <summary>
    /// Bold is tried before italic at each position, so ** is not read as two italic markers.
    /// Italic and code spans cannot contain their own delimiter, and a link URL ends at whitespace
    /// or a closing parenthesis.
    /// </summary>
    [GeneratedRegex(@"\*\*(?<b>.+?)\*\*|<u>(?<u>.+?)</u>|\*(?<i>[^*]+)\*|`(?<c>[^`]+)`|\[(?<lt>[^\]]+)\]\((?<lu>[^)\s]+)\)")]
    private static partial Regex Span();
}
