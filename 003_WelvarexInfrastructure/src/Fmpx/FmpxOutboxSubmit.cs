using System.Collections.Generic;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>Payload for relay outbox submit.</summary>
public sealed record FmpxOutboxSubmit(
    string ClientMsgId,
    string From,
    IReadOnlyList<string> To,
    IReadOnlyList<string> Cc,
    IReadOnlyList<string> Bcc,
    string Subject,
    string? BodyText,
    string? BodyHtml,
    IReadOnlyList<string> UploadIds,
    string? InReplyTo = null,
    IReadOnlyList<string>? References = null);
