/*
 * MessageExporter turns a stored message, its optional body record and its attachment list into a
 * MimeKit message through Build, and the other public methods start from that result or from the
 * message itself. Build copies the addresses and threading headers, then lets BodyBuilder arrange
 * the text, HTML, linked pictures and attachments into multipart parts. BuildSource calls Build
 * without attachment data and lists the attachments as plain text after the MIME output.
 * AppendMboxAsync can be called again and again on one open stream: each call writes a separator
 * line, the escaped message and a closing blank line.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Welvarex.Core.ValueObjects;

namespace Welvarex.Desktop.Mail;

/// <summary>Attachments as the exporter needs to see them.</summary>
public sealed record ExportAttachment(
    string FileName, string ContentType, string? LocalPath, long Size,
    string? ContentId = null, bool IsInline = false);

/// <summary>
/// A message the program holds rebuilt as a MIME message — the same shape the sender
/// would have put on the wire: multipart/alternative with the text and HTML versions,
/// multipart/related inside for the pictures the HTML shows, multipart/mixed around
/// the rest. The headers are the ones Welvarex synced.
/// </summary>
public static class MessageExporter
{
    public static MimeKit.MimeMessage Build(
        Welvarex.Core.Entities.Message message,
        Welvarex.Core.Entities.MessageBody? body,
        IReadOnlyList<ExportAttachment> attachments,
        bool includeAttachmentData)
    {
        var mime = new MimeKit.MimeMessage();
        if (message.From is { } from)
        {
            mime.From.Add(Mailbox(from));
        }

        foreach (var address in message.To)
        {
            mime.To.Add(Mailbox(address));
        }

        foreach (var address in message.Cc)
        {
            mime.Cc.Add(Mailbox(address));
        }

        // Bcc and Reply-To are read from the body record, not the message, so with no body record
        // null is what ParseList receives.
        foreach (var address in EmailAddress.ParseList(body?.Bcc))
        {
            mime.Bcc.Add(Mailbox(address));
        }

        foreach (var address in EmailAddress.ParseList(body?.ReplyTo))
        {
            mime.ReplyTo.Add(Mailbox(address));
        }

        mime.Subject = message.Subject;
        mime.Date = new DateTimeOffset(DateTime.SpecifyKind(message.DateUtc, DateTimeKind.Utc));
        if (!string.IsNullOrWhiteSpace(message.MessageIdHeader))
        {
            // Angle brackets are trimmed so that a stored value with or without them is set as the
            // bare id.
            mime.MessageId = message.MessageIdHeader.Trim('<', '>');
        }

        if (!string.IsNullOrWhiteSpace(message.InReplyTo))
        {
            mime.InReplyTo = message.InReplyTo.Trim('<', '>');
        }

        var builder = new MimeKit.BodyBuilder
        {
            TextBody = body?.Text,
            HtmlBody = body?.Html,
        };

        foreach (var attachment in attachments)
        {
            // An attachment is skipped when data is not wanted or its local file is missing, so
            // BuildSource's MIME text holds only the body parts.
            if (!includeAttachmentData || attachment.LocalPath is null
                || !File.Exists(attachment.LocalPath))
            {
                continue;
            }

            // A content type that does not parse falls back to application/octet-stream.
            var content = MimeKit.ContentType.TryParse(attachment.ContentType, out var parsed)
                ? parsed
                : new MimeKit.ContentType("application", "octet-stream");
            // Only an inline attachment that also has a content id becomes a linked resource,
            // which BodyBuilder places beside the HTML in multipart/related; an inline one without
            // an id goes in as an ordinary attachment. Only the chosen branch reads the file, once
            // and whole into memory.
            MimeKit.MimeEntity entity = attachment.IsInline && !string.IsNullOrEmpty(attachment.ContentId)
                ? builder.LinkedResources.Add(attachment.FileName,
                    File.ReadAllBytes(attachment.LocalPath), content)
                : builder.Attachments.Add(attachment.FileName,
                    File.ReadAllBytes(attachment.LocalPath), content);
            if (attachment.IsInline && !string.IsNullOrEmpty(attachment.ContentId))
            {
                entity.ContentId = attachment.ContentId.Trim('<', '>');
            }
        }

        mime.Body = builder.ToMessageBody();
        return mime;
    }

    private static MimeKit.MailboxAddress Mailbox(EmailAddress address) =>
        new(string.IsNullOrWhiteSpace(address.Name) ? null : address.Name, address.Address);

    /// <summary>
    /// A readable look at the message, headers and all — what “Show original” gives the
    /// user. Built from what is stored, because the raw bytes of a message are not kept.
    /// </summary>
    public static string BuildSource(Welvarex.Core.Entities.Message message,
        Welvarex.Core.Entities.MessageBody? body, IReadOnlyList<ExportAttachment> attachments)
    {
        var mime = Build(message, body, attachments, includeAttachmentData: false);
        var text = new StringBuilder();
        text.AppendLine("# Reconstructed from the data stored on this computer: Welvarex keeps the headers, text, HTML and attachments of a message, not its raw bytes.");
        text.AppendLine();
        using (var stream = new MemoryStream())
        {
            var options = MimeKit.FormatOptions.Default.Clone();
            // CRLF line endings are used for this text view; the mbox writer below uses LF
            // instead.
            options.NewLineFormat = MimeKit.NewLineFormat.Dos;
            mime.WriteTo(options, stream);
            text.Append(Encoding.UTF8.GetString(stream.ToArray()));
        }

        if (attachments.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("--- Attachments (data not shown) ---");
            foreach (var attachment in attachments)
            {
                // "N0" with the invariant culture groups the digits, so a size of 1234567 shows as
                // "1,234,567 bytes".
                text.AppendLine($"{attachment.FileName}  [{attachment.ContentType}, {attachment.Size.ToString("N0", CultureInfo.InvariantCulture)} bytes{(attachment.IsInline ? ", inline" : string.Empty)}]");
            }
        }

        return text.ToString();
    }

    public static string SuggestedFileName(Welvarex.Core.Entities.Message message, string extension)
    {
        var subject = string.IsNullOrWhiteSpace(message.Subject) ? "message" : message.Subject.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid and control characters become '_', then leading and trailing spaces and dots are
        // trimmed; on Windows the subject "Re: a/b." becomes "Re_ a_b".
        var clean = new string(subject.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim(' ', '.');
        if (clean.Length > 80)
        {
            // The cut can leave a trailing space, which is trimmed; a name left empty by the
            // trimming falls back to "message".
            clean = clean[..80].TrimEnd();
        }

        return (clean.Length == 0 ? "message" : clean) + extension;
    }

    public static async Task WriteEmlAsync(string path, MimeKit.MimeMessage message,
        CancellationToken cancellationToken = default)
    {
        // File.Create replaces a file that already exists at the path.
        await using var stream = File.Create(path);
        await message.WriteToAsync(stream, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends one message to an mbox stream. The body is the MIME form with lines that
    /// begin “From ” escaped to “>From ”, so the next reader can tell them apart.
    /// </summary>
    public static async Task AppendMboxAsync(Stream stream,
        Welvarex.Core.Entities.Message info, MimeKit.MimeMessage message,
        CancellationToken cancellationToken = default)
    {
        // Spaces separate the fields of the separator line, so any inside the address become '_';
        // with no address MAILER-DAEMON stands in.
        var sender = info.From?.Address is { Length: > 0 } address
            ? address.Replace(' ', '_')
            : "MAILER-DAEMON";
        var date = info.DateUtc.ToString("ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture);
        await WriteLineAsync(stream, $"From {sender} {date}", cancellationToken).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var options = MimeKit.FormatOptions.Default.Clone();
        options.NewLineFormat = MimeKit.NewLineFormat.Unix;
        await message.WriteToAsync(options, ms, cancellationToken).ConfigureAwait(false);
        // With LF endings no line keeps a '\r'; the text after the final newline is an empty
        // element, written out as an empty line.
        foreach (var line in Encoding.UTF8.GetString(ms.ToArray()).Split('\n'))
        {
            // Any line that is zero or more '>' followed by "From " gains one more '>', so "From
            // x" becomes ">From x" and ">From x" becomes ">>From x", and a reader can reverse each
            // step by removing one '>'.
            var escaped = Regex.IsMatch(line, @"^>*From ") ? ">" + line : line;
            await WriteLineAsync(stream, escaped, cancellationToken).ConfigureAwait(false);
        }

        // The blank line ends this message before the next separator line.
        await WriteLineAsync(stream, string.Empty, cancellationToken).ConfigureAwait(false);
    }

    private static Task WriteLineAsync(Stream stream, string line,
        CancellationToken cancellationToken) =>
        stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), cancellationToken).AsTask();
}
