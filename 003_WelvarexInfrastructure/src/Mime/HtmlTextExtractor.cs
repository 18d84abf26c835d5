using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit.Text;

namespace Welvarex.Infrastructure.Mime;

/// <summary>
/// Converts an HTML body to reasonable plain text: the visible text content,
/// with line breaks kept at block boundaries and script/style content dropped.
/// Used when a message arrives without an explicit text/plain part.
/// </summary>
public static class HtmlTextExtractor
{
    public static string ToText(string html)
    {
        var builder = new StringBuilder();
        var skipDepth = 0; // inside script/style blocks

        using var reader = new StringReader(html);
        var tokenizer = new HtmlTokenizer(reader);

        while (tokenizer.ReadNextToken(out var token))
        {
            if (token is HtmlTagToken tag)
            {
                if (tag.Id is HtmlTagId.Script or HtmlTagId.Style)
                {
                    // Nested script/style tags count up and closing tags count down. The clamp
                    // keeps a stray closing tag from making the depth negative, which would hide
                    // all later text.
                    skipDepth = Math.Max(0, skipDepth + (tag.IsEndTag ? -1 : 1));
                    continue;
                }

                if (skipDepth == 0 && tag.Id is
                    HtmlTagId.BlockQuote or HtmlTagId.Br or HtmlTagId.P or HtmlTagId.Div or HtmlTagId.TR or HtmlTagId.LI or
                    HtmlTagId.H1 or HtmlTagId.H2 or HtmlTagId.H3 or HtmlTagId.H4)
                {
                    // Opening and closing tags both add a break, so "<p>a</p><p>b</p>" gives
                    // "\na\n\nb\n", which trims to "a\n\nb".
                    builder.Append('\n');
                }

                continue;
            }

            if (skipDepth == 0 && token is HtmlDataToken data)
            {
                // Entities are decoded, so "&amp;" becomes "&".
                builder.Append(WebUtility.HtmlDecode(data.Data));
            }
        }

        // Collapse runs of blank lines.
        return Regex.Replace(builder.ToString(), @"\n{3,}", "\n\n").Trim();
    }
}
