using System.Globalization;
using System.Text;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;

namespace Welvarex.Application.Services;

/// <summary>The user's search turned into filters plus the full-text part.</summary>
public sealed record ParsedSearch(MessageQuery Query, string? FtsExpression);

/// <summary>
/// Reads the search box: <c>from:</c>, <c>to:</c>, <c>subject:</c>, <c>is:read|unread|starred</c>,
/// <c>has:attachment|link</c>, <c>before:</c> and <c>after:</c> (dates as yyyy-MM-dd, local days)
/// become filters; everything else is full-text. Quotes keep a phrase or a value with spaces
/// together. An operator it doesn't know is searched as text.
/// </summary>
public static class SearchQueryParser
{
    public static ParsedSearch Parse(string? text, MessageQuery filters)
    {
        var query = Copy(filters);
        var free = new List<string>();
        var subject = new List<string>();

        foreach (var token in Tokenize(text ?? string.Empty))
        {
            var colon = token.IndexOf(':');
            var key = colon > 0 ? token[..colon].ToLowerInvariant() : string.Empty;
            var value = colon > 0 ? token[(colon + 1)..].Trim('"') : string.Empty;
            if (colon > 0 && value.Length > 0 && Apply(query, key, value, subject)) continue;
            free.Add(token.Trim('"'));
        }

        query.Text = free.Count == 0 ? null : string.Join(' ', free);
        var parts = new List<string>();
        if (query.Text is not null && FtsQueryBuilder.Build(query.Text) is { } body) parts.Add(body);
        if (subject.Count > 0 && FtsQueryBuilder.Build(string.Join(' ', subject)) is { } subjectTerms)
            parts.Add("subject : (" + subjectTerms + ")");
        return new ParsedSearch(query, parts.Count == 0 ? null : string.Join(' ', parts));
    }

    private static bool Apply(MessageQuery query, string key, string value, List<string> subject)
    {
        switch (key, value.ToLowerInvariant())
        {
            case ("from", _): query.From = value; return true;
            case ("to", _): query.To = value; return true;
            case ("subject", _): subject.Add(value); return true;
            case ("is", "unread"): query.ReadFilter = MessageReadFilter.Unread; return true;
            case ("is", "read"): query.ReadFilter = MessageReadFilter.Read; return true;
            case ("is", "starred" or "flagged"): query.StarredOnly = true; return true;
            case ("has", "attachment" or "attachments"): query.WithAttachmentsOnly = true; return true;
            case ("has", "link" or "links"): query.HasLinksOnly = true; return true;
            case ("before" or "after", _):
                if (!DateTime.TryParseExact(value, ["yyyy-MM-dd", "yyyy/MM/dd"], CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal, out var day))
                    return false;
                // before: is exclusive of its day, after: starts with the day after.
                if (key == "before") query.DateToUtc = day.ToUniversalTime();
                else query.DateFromUtc = day.AddDays(1).ToUniversalTime();
                return true;
            default:
                return false;
        }
    }

    /// <summary>Splits on white space outside quotes; quotes stay on the token.</summary>
    private static IEnumerable<string> Tokenize(string text)
    {
        var current = new StringBuilder();
        var quoted = false;
        foreach (var c in text)
        {
            if (c == '"') quoted = !quoted;
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (current.Length > 0) yield return current.ToString();
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        if (current.Length > 0) yield return current.ToString();
    }

    private static MessageQuery Copy(MessageQuery q) => new()
    {
        AccountId = q.AccountId,
        FolderId = q.FolderId,
        Text = q.Text,
        FtsExpression = q.FtsExpression,
        ReadFilter = q.ReadFilter,
        StarredOnly = q.StarredOnly,
        WithAttachmentsOnly = q.WithAttachmentsOnly,
        HasLinksOnly = q.HasLinksOnly,
        From = q.From,
        To = q.To,
        DateFromUtc = q.DateFromUtc,
        DateToUtc = q.DateToUtc,
        Sort = q.Sort,
        Offset = q.Offset,
        Limit = q.Limit,
    };
}

/// <summary>
/// Turns free text into an FTS5 MATCH expression: each word becomes a quoted prefix term and all
/// must match. Quoting keeps FTS5 operators and punctuation in the user's text from being read
/// as syntax. Null when the text has no word.
/// </summary>
public static class FtsQueryBuilder
{
    public static string? Build(string text)
    {
        var terms = new List<string>();
        var word = new StringBuilder();
        foreach (var c in text + " ")
        {
            if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '.' || c == '-')
            {
                word.Append(c);
                continue;
            }
            var term = word.ToString().Trim('.', '-');
            word.Clear();
            if (term.Length > 0) terms.Add("\"" + term + "\"*");
        }
        return terms.Count == 0 ? null : string.Join(' ', terms);
    }
}
