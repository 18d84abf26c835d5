using System.Text.RegularExpressions;

namespace Welvarex.Desktop.Mail;

/// <summary>
/// Cleans HTML that arrived broken, so that a message displays the way other mail
/// programs show it.
/// </summary>
public static partial class HtmlRepair
{
    /// <summary>
    /// Repairs <paramref name="html"/>: restores mis-decoded characters, removes Outlook
    /// conditional blocks and Office-prefixed tags, removes hidden preheader blocks, fixes
    /// protocol-relative picture and link addresses and links that start with "www.", fits
    /// over-wide tables, shortens runs of line breaks and removes empty wrapper tags.
    /// Returns the repaired markup and a short list of what was done.
    /// </summary>
    public static HtmlRepairResult Fix(string html)
    {
        var notes = new List<string>();
        var working = html;

        // Text that went through an encoding mix-up is put back the right way round first,
        // so everything below works with readable words and not “Ã©” in their place.
        if (FixGarbledCharacters(working) is { } unscrambled)
        {
            working = unscrambled;
            notes.Add("garbled characters restored");
        }

        // Both patterns remove at least their own markers on any match, so a shorter string is
        // enough to tell that either one applied.
        var before = working.Length;
        // Removed as raw text before parsing, because the parser would keep the content between
        // the downlevel-revealed markers in the document.
        working = ConditionalComment().Replace(working, string.Empty);
        working = DownlevelRevealed().Replace(working, string.Empty);
        if (working.Length != before)
        {
            notes.Add("Outlook conditional blocks removed");
        }

        var parser = new AngleSharp.Html.Parser.HtmlParser();
        var document = parser.ParseDocument(working);
        var counts = new Dictionary<string, int>();
        void Count(string what) => counts[what] = counts.GetValueOrDefault(what) + 1;

        // Tags that came in as prefix:name — Word writes <o:p> and <v:shape>
        foreach (var element in document.All.Where(e => e.LocalName.Contains(':')).ToList())
        {
            Unwrap(element);
            Count("Office markup removed");
        }

        // Preheader text and tiny-font spacer runs — invisible, but shown as stray text
        foreach (var element in document.Body?.QuerySelectorAll("[style]").ToList() ?? [])
        {
            if (element.Parent is null)
            {
                continue;
            }

            // The height rule counts only when height:0 comes before overflow:hidden within the
            // same style value.
            if (HiddenStyle().IsMatch(element.GetAttribute("style") ?? string.Empty))
            {
                element.Remove();
                Count("hidden blocks removed");
            }
        }

        // Picture addresses
        foreach (var image in document.QuerySelectorAll("img").ToList())
        {
            var source = image.GetAttribute("src")?.Trim();
            if (source is { Length: > 0 })
            {
                var fixedSource = source.StartsWith("//", StringComparison.Ordinal) ? "https:" + source : source;
                // Compared with the untrimmed value, so a source that only had spaces around it is
                // also rewritten and counted.
                if (fixedSource != image.GetAttribute("src"))
                {
                    image.SetAttribute("src", fixedSource);
                    Count("picture addresses fixed");
                }
            }

            // An empty alt is added silently and is not counted in the notes.
            if (image.GetAttribute("alt") is null)
            {
                image.SetAttribute("alt", string.Empty);
            }
        }

        // Link addresses
        foreach (var link in document.QuerySelectorAll("a[href]").ToList())
        {
            // Never null here, because the selector only returns links that have an href.
            var target = link.GetAttribute("href")!.Trim();
            var fixedTarget = target.StartsWith("//", StringComparison.Ordinal)
                ? "https:" + target
                : target.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                    ? "https://" + target
                    : target;
            if (fixedTarget != link.GetAttribute("href"))
            {
                link.SetAttribute("href", fixedTarget);
                Count("link addresses fixed");
            }
        }

        // Tables wider than a reading width
        foreach (var table in document.QuerySelectorAll("table").ToList())
        {
            // The width passes when it is plain digits, with or without a trailing px. "960px"
            // becomes 100%, while "700" and "90%" are left alone.
            if (int.TryParse(table.GetAttribute("width")?.Trim().TrimEnd('p', 'x'), out var width)
                && width > 700
                && !(table.GetAttribute("width") ?? string.Empty).EndsWith('%'))
            {
                table.SetAttribute("width", "100%");
                Count("over-wide tables fitted");
            }
        }

        // Runs of empty lines
        foreach (var lineBreak in document.QuerySelectorAll("br").ToList())
        {
            // A break removed while shortening an earlier run is detached and skipped.
            if (lineBreak.Parent is null)
            {
                continue;
            }

            // Counts the breaks that follow this one. Whitespace-only text between them is
            // ignored, and any other node ends the run.
            var run = 0;
            var after = lineBreak.NextSibling;
            while (after is not null
                && (after is AngleSharp.Dom.IElement { LocalName: "br" }
                    || (after is AngleSharp.Dom.IText text && string.IsNullOrWhiteSpace(text.Data))))
            {
                if (after is AngleSharp.Dom.IElement)
                {
                    run++;
                }

                after = after.NextSibling;
            }

            // Only runs of four or more breaks in all are shortened, down to two. Five breaks give
            // run 4, so three are removed and two remain. Whitespace text between them stays.
            if (run >= 3)
            {
                var removed = 0;
                var sibling = lineBreak.NextSibling;
                while (sibling is not null && removed < run - 1)
                {
                    var next = sibling.NextSibling;
                    if (sibling is AngleSharp.Dom.IElement { LocalName: "br" })
                    {
                        sibling.Parent?.RemoveChild(sibling);
                        removed++;
                    }

                    sibling = next;
                }

                Count("blank-line runs shortened");
            }
        }

        // Empty wrapper tags left behind by broken markup, innermost first, repeated so
        // that wrappers emptied by an earlier pass go too.
        for (var pass = 0; pass < 4; pass++)
        {
            var changed = false;
            foreach (var element in document.Body?.QuerySelectorAll("*")
                .Reverse()
                .ToList() ?? [])
            {
                // Any child node, even whitespace text, keeps the element. It may carry one
                // attribute at most, and a style attribute only when empty. So an empty <span
                // class="x"> goes, but <span style="color:red"> stays.
                var removable = EmptyWrappers.Contains(element.LocalName)
                                && element.ChildNodes.Length == 0
                                && element.Attributes.Length <= 1
                                && element.GetAttribute("style") is null or "";
                if (removable && element.Parent is not null)
                {
                    element.Remove();
                    changed = true;
                    Count("empty tags removed");
                }
            }

            if (!changed)
            {
                break;
            }
        }

        // Rewriting the document can change the markup even when nothing above applied;
        // only in that case is a tag-structure repair reported.
        foreach (var (what, times) in counts)
        {
            // Repeated actions are merged, so three hidden blocks give "hidden blocks removed
            // (3)".
            notes.Add(times > 1 ? $"{what} ({times})" : what);
        }

        // Serialises from the html element, so a doctype is not part of the result.
        var repaired = document.DocumentElement.OuterHtml;
        // Compared with the input as given, ignoring all whitespace and letter case, so mere
        // re-spacing or re-casing by the serialiser is not reported.
        if (notes.Count == 0 && !string.Equals(Normalise(repaired), Normalise(html), StringComparison.Ordinal))
        {
            notes.Add("tag structure repaired");
        }

        return new HtmlRepairResult(repaired, notes);
    }

    private static string Normalise(string value) =>
        Regex.Replace(value, @"\s+", string.Empty).ToLowerInvariant();

    /// <summary>Replaces <paramref name="element"/> with its own content.</summary>
    private static void Unwrap(AngleSharp.Dom.IElement element)
    {
        var parent = element.Parent;
        if (parent is null)
        {
            return;
        }

        // Moving the first child each time keeps the children in their original order, all placed
        // before the element.
        while (element.FirstChild is { } child)
        {
            parent.InsertBefore(child, element);
        }

        element.Remove();
    }

    /// <summary>
    /// Repairs text that has gone through the wrong character set, which happens when a
    /// message declares one encoding and is written in another. Returns null when there
    /// is nothing to repair or the repair would not make the text cleaner.
    /// </summary>
    public static string? FixGarbledCharacters(string text)
    {
        // A couple of stray capitals Ã are normal in readable text; this much damage is not.
        var suspicious = Mojibake().Matches(text).Count;
        if (suspicious < 2)
        {
            return null;
        }

        try
        {
            // .NET only knows code page 1252 once this provider is registered. It is registered on
            // every call.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Turns the text back into the bytes it was wrongly read from, then reads them as
            // UTF-8. "Ã©" becomes bytes C3 A9, which decode to "é".
            var raw = System.Text.Encoding.GetEncoding(1252, System.Text.EncoderFallback.ExceptionFallback,
                System.Text.DecoderFallback.ExceptionFallback).GetBytes(text);
            // A correct accented letter elsewhere usually turns into a byte that is not valid
            // UTF-8. The decode then throws and null is returned.
            var fixedText = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                throwOnInvalidBytes: true).GetString(raw);
            // Kept only when the repair leaves fewer suspicious pairs than the text had.
            return Mojibake().Matches(fixedText).Count < suspicious ? fixedText : null;
        }
        catch (Exception ex) when (ex is ArgumentException or System.Text.EncoderFallbackException
            or System.Text.DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>An Outlook conditional comment: &lt;!--[if mso]&gt;…&lt;![endif]--&gt;.</summary>
    [GeneratedRegex(@"<!--\[if[^\]]*\]>.*?<!\[endif\]-->", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ConditionalComment();

    /// <summary>The downlevel-revealed form: &lt;![if !vml]&gt;…&lt;![endif]&gt;.</summary>
    [GeneratedRegex(@"<!\[if[^\]]*\]>.*?<!\[endif\]>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DownlevelRevealed();

    /// <summary>
    /// Characters that only ever appear when text has been handled in the wrong encoding:
    /// the double-encoding itself, accented letters taken as UTF-8, and the stray
    /// punctuation shapes around quotes and dashes. Deliberately narrow — it has to point
    /// at an encoding mix-up and nothing else.
    /// </summary>
    [GeneratedRegex(
        """
        (Ã[\u0080-\u00BF]|Ð[\u0080-\u00BF]|Ñ[\u0080-\u00BF]|Â[\u0080-\u00BF]|â€[\u0080-\u00BF™œ”“˜¦])
        """,
        RegexOptions.CultureInvariant)]
    private static partial Regex Mojibake();

    /// <summary>Visually-hidden wrappers — preheader text, Outlook spam marks, flat 0px boxes.</summary>
    [GeneratedRegex(
        """
        display\s*:\s*none|mso-hide\s*:\s*all|visibility\s*:\s*hidden|(max-height|height)\s*:\s*0(px)?\s*;?[^"]*overflow\s*:\s*hidden
        """,
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex HiddenStyle();

    /// <summary>Tags that only ever wrap something and add nothing when empty.</summary>
    private static readonly HashSet<string> EmptyWrappers = new(StringComparer.OrdinalIgnoreCase)
    {
        "span", "font", "b", "i", "u", "strong", "em", "small", "center", "div", "p",
    };
}

/// <summary>The repaired markup and short notes on what was changed.</summary>
public sealed record HtmlRepairResult(string Html, IReadOnlyList<string> Notes)
{
    public bool Changed => Notes.Count > 0;

    /// <summary>The notes as one sentence, for the viewer's note line and the toast.</summary>
    public string Summary => Changed ? char.ToUpperInvariant(Notes[0][0]) + string.Join(", ", Notes)[1..] + "." : "No problems found.";
}
