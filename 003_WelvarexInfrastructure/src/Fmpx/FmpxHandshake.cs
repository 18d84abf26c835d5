using System.Security.Cryptography;
using System.Text.Json;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>Session limits announced by the gateway in <c>hello_ack</c>.</summary>
public sealed record FmpxLimits(
    uint MaxActiveAccounts,
    uint MaxParallelStreams,
    uint MaxPendingRequests,
    uint MaxDownloads,
    uint MaxFrameBytes)
{
    /// <summary>
    /// Arguments bind by position: 8 accounts, 16 streams, 32 pending requests, 2 downloads,
    /// 262144-byte frames (256 × 1024). Every parameter is uint, so reordering the record's
    /// parameters would silently swap these limits instead of failing to compile.
    /// </summary>
    public static readonly FmpxLimits Default = new(8u, 16u, 32u, 2u, 262144u);
}

/// <summary>Payload <c>hello_ack</c>.</summary>
public sealed record FmpxHelloAck(
    byte[] Nonce,
    long ServerTimeUnix,
    uint HeartbeatIntervalSeconds,
    FmpxLimits Limits,
    string GatewayId);

/// <summary>
/// Payload <c>auth_ok</c>, including the refresh token and an optional
/// <c>domain</c> object.
/// </summary>
public sealed record FmpxAuthOk(
    uint Ctx,
    string SessionId,
    ulong UserId,
    long ExpiresAtUnix,
    IReadOnlyList<string> Permissions,
    string Login,
    string RefreshToken,
    long RefreshExpiresUnix,
    FmpxDomainInfo? Domain = null);

/// <summary>
/// Response to <c>account_select</c>: a new <c>ctx</c> and session for another
/// mailbox, with <c>head_cursor</c> of that account.
/// </summary>
public sealed record FmpxAccountSelectResult(
    uint Ctx,
    string SessionId,
    ulong UserId,
    ulong HeadCursor,
    string RefreshToken,
    long RefreshExpiresUnix);
