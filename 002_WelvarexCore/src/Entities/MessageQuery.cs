using Welvarex.Core.Enums;

namespace Welvarex.Core.Entities;

/// <summary>
/// Criteria for the message list. An object rather than a parameter list because the
/// smart mailboxes are just saved instances of this shape.
/// </summary>
public sealed class MessageQuery
{
    public Guid? AccountId { get; set; }

    /// <summary>Null searches every folder.</summary>
    public Guid? FolderId { get; set; }

    public string? Text { get; set; }
    /// <summary>
    /// An FTS5 MATCH expression with the user's terms already quoted. Kept apart from
    /// <see cref="Text"/>, which is the phrase text as the user typed it.
    /// </summary>
    public string? FtsExpression { get; set; }
    public MessageReadFilter ReadFilter { get; set; } = MessageReadFilter.All;
    public bool StarredOnly { get; set; }
    public bool WithAttachmentsOnly { get; set; }
    public bool HasLinksOnly { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public DateTime? DateFromUtc { get; set; }
    public DateTime? DateToUtc { get; set; }
    public MessageSortOrder Sort { get; set; } = MessageSortOrder.Newest;
    public int Offset { get; set; }
    /// <summary>
    /// Offset and Limit page the results. With the default limit of 100, the third page starts at
    /// Offset 200.
    /// </summary>
    public int Limit { get; set; } = 100;
}
