/*
 * Translates MailKit message summaries into Message entities and converts flag sets between
 * MailKit's and the domain's MessageFlags in both directions. Map builds one Message from a
 * summary's envelope, references, preview text and flags, using MapFlags for the flags and
 * ToAddresses for the recipient lists. Only Seen, Answered, Flagged, Deleted and Draft cross in
 * either direction, and any other bit is dropped. No state is shared, so the methods can be called
 * in any order.
 */
using Welvarex.Core.Entities;
using Welvarex.Core.ValueObjects;
using Welvarex.Shared.Constants;
using Welvarex.Shared.Helpers;
using MailKit;
using MimeKit;

namespace Welvarex.Infrastructure.Imap;

/// <summary>
/// Converts the library's IMAP models into domain entities.
/// </summary>
public static class EnvelopeMapper
{
    /// <summary>
    /// A null flag set yields None, and Seen plus Recent maps to just Seen because Recent is never
    /// checked.
    /// </summary>
    public static Core.Enums.MessageFlags MapFlags(MessageFlags? flags)
    {
        var result = Core.Enums.MessageFlags.None;
        if (flags is null) return result;
        if (flags.Value.HasFlag(MessageFlags.Seen)) result |= Core.Enums.MessageFlags.Seen;
        if (flags.Value.HasFlag(MessageFlags.Answered)) result |= Core.Enums.MessageFlags.Answered;
        if (flags.Value.HasFlag(MessageFlags.Flagged)) result |= Core.Enums.MessageFlags.Flagged;
        if (flags.Value.HasFlag(MessageFlags.Deleted)) result |= Core.Enums.MessageFlags.Deleted;
        if (flags.Value.HasFlag(MessageFlags.Draft)) result |= Core.Enums.MessageFlags.Draft;
        return result;
    }

    /// <summary>
    /// Mirrors MapFlags, so these five flags survive a round trip unchanged.
    /// </summary>
    public static MessageFlags ToKit(Core.Enums.MessageFlags flags)
    {
        var result = MessageFlags.None;
        if (flags.HasFlag(Core.Enums.MessageFlags.Seen)) result |= MessageFlags.Seen;
        if (flags.HasFlag(Core.Enums.MessageFlags.Flagged)) result |= MessageFlags.Flagged;
        if (flags.HasFlag(Core.Enums.MessageFlags.Answered)) result |= MessageFlags.Answered;
        if (flags.HasFlag(Core.Enums.MessageFlags.Deleted)) result |= MessageFlags.Deleted;
        if (flags.HasFlag(Core.Enums.MessageFlags.Draft)) result |= MessageFlags.Draft;
        return result;
    }

    /// <summary>
    /// With no envelope, Subject is empty, From is null, and To and Cc are empty lists. Mapping the
    /// same summary twice gives two different Ids.
    /// </summary>
    public static Message Map(IMessageSummary summary, Guid accountId, Guid folderId)
    {
        var env = summary.Envelope;
        // Only the first From mailbox is kept, and a whitespace-only display name becomes null.
        var from = env?.From.Mailboxes.FirstOrDefault();

        // The date falls back from the envelope date to InternalDate and then to the current UTC
        // time. Bare IDs become "<abc@host>".
        var message = new Message
        {
            Id = Guid.NewGuid(),
            AccountId = accountId,
            FolderId = folderId,
            Uid = summary.UniqueId.Id,
            MessageIdHeader = env?.MessageId is { Length: > 0 } mid ? WrapId(mid) : null,
            InReplyTo = env?.InReplyTo is { Length: > 0 } irt ? WrapId(irt) : null,
            References = summary.References is { Count: > 0 } refs
                ? string.Join(' ', refs.Select(WrapId))
                : null,
            Subject = env?.Subject ?? string.Empty,
            From = from is null ? null : new EmailAddress(from.Address, string.IsNullOrWhiteSpace(from.Name) ? null : from.Name),
            To = ToAddresses(env?.To),
            Cc = ToAddresses(env?.Cc),
            DateUtc = (env?.Date ?? summary.InternalDate)?.UtcDateTime ?? DateTime.UtcNow,
            Size = summary.Size ?? 0,
            Snippet = TextSnippet.Create(summary.PreviewText, AppConstants.SnippetLength),
            Flags = MapFlags(summary.Flags),
            Importance = Core.Enums.MessageImportance.Normal,
            HasAttachments = summary.Attachments?.Any() == true,
        };
        return message;
    }

    /// <summary>
    /// A null list gives an empty list rather than null.
    /// </summary>
    private static List<EmailAddress> ToAddresses(InternetAddressList? list) =>
        list?.Mailboxes.Select(m => new EmailAddress(m.Address, string.IsNullOrWhiteSpace(m.Name) ? null : m.Name)).ToList()
        ?? new List<EmailAddress>();

    /// <summary>MailKit returns bare IDs; the standard form wraps them in angle brackets.</summary>
    private static string WrapId(string id) => id.StartsWith('<') ? id : $"<{id}>";
}
