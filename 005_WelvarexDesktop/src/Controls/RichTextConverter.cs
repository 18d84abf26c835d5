using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvarex.Desktop.Controls;

/// <summary>
/// Turns the compose editor's light markup into the two bodies of a message:
/// <c>**bold**</c>, <c>*italic*</c>, <c>__underline__</c>, <c>[text](url)</c>,
/// <c>![alt](cid:id)</c> pictures, "- " list lines and "> " quote lines.
/// </summary>
public static partial class RichTextConverter
{
    /// <summary>The readable text: markers removed, links as "text (url)", pictures as "[alt]".
    /// List and quote lines keep their "- " and "> ", which read the same in plain text.</summary>
    public static string ToPlainText(string markup)
    {
        var text = Image().Replace(markup, m => m.Groups[1].Value.Length > 0 ? $"[{m.Groups[1].Value}]" : string.Empty);
        text = Link().Replace(text, m => m.Groups[1].Value == m.Groups[2].Value ? m.Groups[2].Value : $"{m.Groups[1].Value} ({m.Groups[2].Value})");
        text = Bold().Replace(text, "$1");
        text = Underline().Replace(text, "$1");
        return Italic().Replace(text, "$1");
    }

    /// <summary>An HTML body: paragraphs with line breaks, &lt;ul&gt; lists, &lt;blockquote&gt; quotes.</summary>
    public static string ToHtml(string markup)
    {
        var html = new StringBuilder();
        string? open = null;
        foreach (var line in markup.Replace("\r\n", "\n").Split('\n'))
        {
            var (block, content) = line.StartsWith("- ", StringComparison.Ordinal) ? ("ul", line[2..])
                : line.StartsWith('>') ? ("blockquote", line[1..].TrimStart(' '))
                : line.Trim().Length == 0 ? (null, string.Empty)
                : ("p", line);
            if (block != open)
            {
                if (open is not null) html.Append("</").Append(open).Append('>');
                if (block is not null) html.Append('<').Append(block).Append('>');
                open = block;
            }
            else if (block is "p" or "blockquote")
            {
                html.Append("<br>");
            }

            if (block == "ul") html.Append("<li>").Append(Inline(content)).Append("</li>");
            else if (block is not null) html.Append(Inline(content));
        }

        if (open is not null) html.Append("</").Append(open).Append('>');
        return html.ToString();
    }

    /// <summary>Escapes the text, then turns the inline markers into tags.</summary>
    private static string Inline(string text)
    {
        var html = WebUtility.HtmlEncode(text);
        html = Image().Replace(html, "<img src=\"$2\" alt=\"$1\">");
        html = Link().Replace(html, "<a href=\"$2\">$1</a>");
        html = Bold().Replace(html, "<strong>$1</strong>");
        html = Underline().Replace(html, "<u>$1</u>");
        return Italic().Replace(html, "<em>$1</em>");
    }

    [GeneratedRegex(@"!\[([^\]]*)\]\(([^)\s]+)\)")]
    private static partial Regex Image();

    [GeneratedRegex(@"\[([^\]]+)\]\(([^)\s]+)\)")]
    private static partial Regex Link();

    [GeneratedRegex(@"\*\*(.+?)\*\*")]
    private static partial Regex Bold();

    [GeneratedRegex(@"__(.+?)__")]
    private static partial Regex Underline();

    [GeneratedRegex(@"\*(.+?)\*")]
    private static partial Regex Italic();
}
