using Ganss.Xss;
using Welvarex.Core.Entities;

namespace Welvarex.Infrastructure.Security;

/// <summary>
/// Cleans message HTML with the HtmlSanitizer package (scripts, handlers and unsafe URLs go).
/// Unless external images are allowed, every URL the viewer would load by itself (img src,
/// background, CSS url(...)) is removed and counted, so the preview can offer to load them;
/// cid: references to inline attachments and plain links are kept.
/// </summary>
public sealed class HtmlSanitizerAdapter : Core.Interfaces.IHtmlSanitizer
{
    public SanitizedHtml Sanitize(string html, bool allowExternalImages)
    {
        var blocked = 0;
        var sanitizer = new HtmlSanitizer();
        sanitizer.AllowedSchemes.Add("cid");
        sanitizer.AllowedSchemes.Add("mailto");
        sanitizer.FilterUrl += (_, e) =>
        {
            if (allowExternalImages || e.SanitizedUrl is null
                || e.SanitizedUrl.StartsWith("cid:", StringComparison.OrdinalIgnoreCase)
                || e.SanitizedUrl.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                return;
            // A link's target is only fetched when the reader clicks it.
            if (e.Tag.LocalName is "a" or "area" && e.Tag.GetAttribute("href") == e.OriginalUrl)
                return;
            e.SanitizedUrl = null;
            blocked++;
        };
        return new SanitizedHtml(sanitizer.Sanitize(html), blocked);
    }
}
