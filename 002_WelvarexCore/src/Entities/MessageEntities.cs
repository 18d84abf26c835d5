using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.ValueObjects;

namespace Welvarex.Core.DTOs;

/// <summary>
/// An attachment the user is about to send, as the compose layer describes it.
/// Unlike <see cref="Attachment"/> there is no message to belong to yet.
/// </summary>
public sealed class OutgoingAttachment
{
    public string FileName    { get; set; } = string.Empty;
    /// <summary>
    /// The generic binary type is the default until the compose layer sets something more specific.
    /// </summary>
    public string ContentType { get; set; } = "application/octet-stream";
    public string FilePath    { get; set; } = string.Empty;
    public bool IsInline      { get; set; }
    public string? ContentId  { get; set; }
}

/// <summary>
/// A message the user has composed and which is now queued to go out, with all of
/// its recipients, bodies and attachments.
/// </summary>
public sealed class OutgoingMessage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AccountId { get; set; }
    public ComposeKind Kind { get; set; } = ComposeKind.New;
    public EmailAddress? From { get; set; }
    public string? TextBody { get; set; }
    public string? HtmlBody { get; set; }

    /// <summary>
    /// The composer's own markup, stored with the message so a draft can be left and
    /// reopened without losing anything the user did. Null where the draft
    /// predates this.
    /// </summary>
    public string? EditorMarkup { get; set; }
    public string Subject { get; set; } = string.Empty;
    /// <summary>
    /// Recipient lists and attachments start empty, never null, unless a caller assigns null.
    /// </summary>
    public List<EmailAddress> To { get; set; } = new();
    public List<EmailAddress> Cc { get; set; } = new();
    public List<EmailAddress> Bcc { get; set; } = new();
    public List<OutgoingAttachment> Attachments { get; set; } = new();
    public string? MessageId { get; set; }
    public string? InReplyTo { get; set; }
    public List<string> References { get; set; } = new();
    public Guid? SourceMessageId { get; set; }

    /// <summary>
    /// This is derived from To, Cc and Bcc, so it is left out of JSON. Otherwise every address
    /// would be written twice. Duplicates across the three lists are kept: an address in both To
    /// and Cc appears twice.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<EmailAddress> AllRecipients => To.Concat(Cc).Concat(Bcc);
}
