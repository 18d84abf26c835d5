using System.Collections.Generic;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>One change in a folder delta response.</summary>
public sealed record FmpxChange(
    ulong Cursor,
    FmpxChangeType Type,
    string Mailbox,
    ulong Uid,
    string From,
    string Subject,
    long ReceivedUnix,
    ulong Size);

/// <summary>Result of a folder delta request.</summary>
public sealed record FmpxSyncResponse(
    IReadOnlyList<FmpxChange> Changes,
    ulong NextCursor,
    bool HasMore,
    bool ResetRequired);

/// <summary>Metadata about a message attachment.</summary>
public sealed record FmpxAttachmentInfo(
    string Id,
    string FileName,
    string ContentType,
    ulong Size);

/// <summary>Parsed representation of a full message.</summary>
public sealed record FmpxMessage(
    string Mailbox,
    ulong Uid,
    string From,
    IReadOnlyList<string> To,
    IReadOnlyList<string> Cc,
    string Subject,
    long DateUnix,
    string BodyText,
    string BodyHtml,
    IReadOnlyList<FmpxAttachmentInfo> Attachments);

/// <summary>Result of submitting an outbound message to FMPX.</summary>
public sealed record FmpxSendResult(
    string MessageId,
    bool Duplicate);
