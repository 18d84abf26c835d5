/*
 * Turns an outgoing message into a MimeMessage: headers are copied with angle brackets stripped
 * from message IDs, and bodies and attachments go through MimeKit's BodyBuilder, which picks the
 * multipart layout. Attachment files are read from disk at build time.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.ValueObjects;
using MailKit;
using MimeKit;
using MimeKit.Utils;

namespace Welvarex.Infrastructure.Mime;

/// <summary>
/// Compose domain → MIME: turns an <see cref="OutgoingMessage"/> into a serializable MimeMessage,
/// as used for drafts.
/// </summary>
public static class MimeMessageBuilder
{
    /// <summary>
    /// Date defaults to the current local time when not given; a missing sender throws before
    /// anything is built.
    /// </summary>
    public static MimeMessage Build(OutgoingMessage source, DateTimeOffset? date = null)
    {
        if (source.From is null) throw new InvalidOperationException("A sender is required.");

        var message = new MimeMessage { Subject = source.Subject ?? string.Empty, Date = date ?? DateTimeOffset.Now };
        message.From.Add(ToMailbox(source.From));
        message.To.AddRange(source.To.Select(ToMailbox));
        message.Cc.AddRange(source.Cc.Select(ToMailbox));
        message.Bcc.AddRange(source.Bcc.Select(ToMailbox));
        if (!string.IsNullOrWhiteSpace(source.MessageId)) message.MessageId = Strip(source.MessageId!);
        if (!string.IsNullOrWhiteSpace(source.InReplyTo)) message.InReplyTo = Strip(source.InReplyTo!);
        foreach (var reference in source.References.Where(r => !string.IsNullOrWhiteSpace(r)))
            message.References.Add(Strip(reference));

        var builder = new BodyBuilder();
        var hasText = !string.IsNullOrEmpty(source.TextBody);
        var hasHtml = !string.IsNullOrEmpty(source.HtmlBody);
        if (hasText) builder.TextBody = source.TextBody!;
        if (hasHtml) builder.HtmlBody = source.HtmlBody!;
        // An empty note is a valid draft.
        if (!hasText && !hasHtml) builder.TextBody = string.Empty;
        foreach (var att in source.Attachments)
        {
            // An unparseable content type falls back to application/octet-stream; each file is
            // read whole, so a missing path throws here.
            var type = ContentType.TryParse(att.ContentType, out var parsed) ? parsed : new ContentType("application", "octet-stream");
            if (att.IsInline)
            {
                // Inline parts become linked resources that the HTML can reference by Content-ID;
                // one is generated when absent.
                var linked = builder.LinkedResources.Add(att.FileName, File.ReadAllBytes(att.FilePath), type);
                linked.ContentId = Strip(att.ContentId ?? MimeUtils.GenerateMessageId());
            }
            else
            {
                builder.Attachments.Add(att.FileName, File.ReadAllBytes(att.FilePath), type);
            }
        }

        message.Body = builder.ToMessageBody();
        return message;
    }

    private static MailboxAddress ToMailbox(EmailAddress address) =>
        new(address.Name ?? string.Empty, address.Address);

    /// <summary>
    /// Example: " &lt;abc@host&gt; " becomes abc@host; MimeKit adds the brackets back when writing
    /// the headers.
    /// </summary>
    private static string Strip(string id) => id.Trim().Trim('<', '>');
}
