using MimeKit;

namespace Welvarex.Infrastructure.Mime;

/// <summary>
/// Index is the position in EnumerateAttachmentParts order, so any lookup by index must enumerate
/// the same way.
/// </summary>
public sealed record ParsedAttachment(string FileName, string ContentType, long Size, bool IsInline, string? ContentId, int Index);

public sealed record ParsedMessageBody(string? Text, string? Html, IReadOnlyList<ParsedAttachment> Attachments,
    string? ReplyTo = null, string? Bcc = null);

/// <summary>
/// Decoding MIME: extracts the text/html body and the attachments from a parsed
/// <see cref="MimeMessage"/> so stored messages can be reopened and exported faithfully.
/// </summary>
public static class MimeMessageParser
{
    public static ParsedMessageBody Parse(MimeMessage message)
    {
        var html = message.HtmlBody;
        var text = message.TextBody;
        // Text is derived from the HTML only when the text is null or whitespace-only. Otherwise
        // it stays as received, possibly null.
        if (string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(html))
        {
            text = HtmlTextExtractor.ToText(html);
        }

        var attachments = new List<ParsedAttachment>();
        foreach (var (part, index) in EnumerateAttachmentParts(message).Select((p, i) => (p, i)))
        {
            attachments.Add(new ParsedAttachment(
                FileNameOf(part),
                part.ContentType.MimeType,
                SizeOf(part),
                !part.IsAttachment,
                part.ContentId,
                index));
        }

        return new ParsedMessageBody(
            text,
            html,
            attachments,
            NullIfEmpty(message.ReplyTo?.ToString()),
            NullIfEmpty(message.Bcc?.ToString()));
    }

    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// All leaf parts that should be offered as downloadable attachments: explicit attachments
    /// plus inline parts carrying a filename (inline images, etc.), excluding the text bodies.
    /// </summary>
    public static IEnumerable<MimePart> EnumerateAttachmentParts(MimeMessage message)
    {
        foreach (var entity in message.BodyParts)
        {
            // Multipart containers and attached messages are skipped. Only leaf MIME parts are
            // considered.
            if (entity is not MimePart part) continue;
            if (part.IsAttachment)
            {
                yield return part;
            }
            else if (!string.IsNullOrEmpty(part.ContentId) && !part.ContentType.IsMimeType("text", "*"))
            {
                yield return part;
            }
            else if (!part.ContentType.IsMimeType("text", "*") && !part.ContentType.IsMimeType("multipart", "*") && part.FileName is not null)
            {
                yield return part;
            }
        }
    }

    public static string FileNameOf(MimePart part)
    {
        // The order of preference is the disposition filename, then the Content-Type name, then
        // "attachment" plus the extension for the MIME type, else plain "attachment".
        var name = part.FileName ?? part.ContentType.Name;
        if (string.IsNullOrWhiteSpace(name))
        {
            var ext = MimeKit.MimeTypes.TryGetExtension(part.ContentType.MimeType, out var e) ? e : null;
            name = string.IsNullOrEmpty(ext) ? "attachment" : "attachment" + ext;
        }

        return name;
    }

    private static long SizeOf(MimePart part)
    {
        // A declared size wins even if the content differs; otherwise the decoded content is
        // measured. 0 means the size is unknown.
        if (part.ContentDisposition?.Size is { } size) return size;
        if (part.Content is null) return 0;
        using var measure = new MimeKit.IO.MeasuringStream();
        part.Content.DecodeTo(measure);
        return measure.Length;
    }
}
