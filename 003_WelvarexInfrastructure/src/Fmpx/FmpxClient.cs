/*
 * Wraps one framed FMPX connection in typed calls. ConnectAsync starts the connection and
 * completes the Hello handshake, then a password or refresh login stores the session context Ctx
 * and starts a periodic ping loop on a background task. Most calls put Ctx into an encoded
 * payload, send it as a single request with the 30-second RequestTimeout and decode the reply;
 * attachment upload and download use multi-frame calls instead. Server pushes reach OnPush through
 * the connection's Push event and are turned into the typed events. DisposeAsync cancels the
 * heartbeat, disposes the connection, and only then waits for the heartbeat task.
 */
using Welvarex.Core.Exceptions;

namespace Welvarex.Infrastructure.Fmpx;


/// Typed FMPX conversation over one connection: handshake, login, background heartbeat,
/// synchronisation, mail, attachments, recovery, security and subscription management.
public sealed class FmpxClient : IAsyncDisposable
{
    /// <summary>
    /// Sent in the Hello payload together with the device UUID and Platform.
    /// </summary>
    public const string ClientVersion = "welvarex-desktop/1.0";
    /// <summary>
    /// Sent in both the Hello and the password-auth payloads.
    /// </summary>
    public const string Platform = "windows";
    /// <summary>
    /// Payload size of each upload chunk: a 70,000-byte file goes out as chunks of 32,768, 32,768
    /// and 4,464 bytes, with only the last one marked final.
    /// </summary>
    private const int UploadChunkBytes = 32 * 1024;

    /// <summary>
    /// Used for ordinary requests and for every read in the attachment calls; DeselectAsync uses
    /// its own 5-second limit instead.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Covers both the Hello exchange and the two login exchanges in AuthenticateAsync.
    /// </summary>
    private static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);

    private readonly FmpxConnection _connection;
    /// <summary>
    /// Supplies the device UUID, the SPKI public key sent at password login, and the signing used
    /// for refresh tokens.
    /// </summary>
    private readonly IDeviceIdentity _device;
    private readonly string _deviceName;
    private readonly TimeProvider _time;
    /// <summary>
    /// Set by each successful login and cleared by TakeLoginDomain, so it is handed out at most
    /// once per login.
    /// </summary>
    private FmpxDomainInfo? _loginDomain;
    /// <summary>
    /// 0 or 1, flipped with Interlocked.Exchange so the body of DisposeAsync runs once even when it
    /// is called concurrently.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Its token drives the heartbeat loop and each ping that loop sends; DisposeAsync cancels it
    /// before anything else.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Starts as a completed task so DisposeAsync can await it even if no login ever happened.
    /// </summary>
    private Task _heartbeat = Task.CompletedTask;

    private FmpxClient(FmpxConnection connection, IDeviceIdentity device, string deviceName,
        TimeProvider time, FmpxHelloAck hello)
    {
        _connection = connection; _device = device; _deviceName = deviceName;
        _time = time; Hello = hello;
        // Push frames from the connection are decoded by OnPush into the typed events below.
        _connection.Push += OnPush;
        // The lambda reads Closed at the moment the connection closes, so handlers attached after
        // construction still receive the error, which may be null.
        _connection.Closed += error => Closed?.Invoke(error);
    }

    /// Negotiated session parameters.
    public FmpxHelloAck Hello { get; }

    /// Current session context, 0 until login succeeds.
    public uint Ctx { get; private set; }

    /// True once the underlying connection has closed.
    public bool IsClosed => _connection.IsClosed;

    /// Raised when the server pushes a new-mail change.
    public event Action<FmpxChange>? MailNew;

    /// <summary>
    /// Raised for a ReauthRequired push, which carries no payload.
    /// </summary>
    public event Action? ReauthRequired;

    /// <summary>
    /// The flag is true when the push was SessionRevoked and false when it was SessionExpired; the
    /// notice is decoded from the push payload.
    /// </summary>
    public event Action<FmpxSessionNotice, bool>? SessionEnded;

    /// <summary>
    /// Raised for a Goodbye push; the client does not close or dispose itself when this happens.
    /// </summary>
    public event Action? Goodbye;

    /// <summary>
    /// Raised with the decoded approval request from a LoginApprovalPush.
    /// </summary>
    public event Action<FmpxLoginApproval>? LoginApprovalRequested;

    /// <summary>
    /// Forwarded from the connection's Closed event.
    /// </summary>
    public event Action<Exception?>? Closed;

    /// Opens the session and negotiates parameters; login is a separate call.
    public static async Task<FmpxClient> ConnectAsync(Stream stream, IDeviceIdentity device,
        string deviceName, TimeProvider? time = null, CancellationToken cancellationToken = default)
    {
        // The connection is started before the Hello control exchange, whose reply the exchange
        // awaits.
        var connection = new FmpxConnection(stream, 256 * 1024);
        connection.Start();
        try
        {
            var reply = await connection.ControlAsync(FmpxOpcode.Hello,
                FmpxMessages.EncodeHello(ClientVersion, device.DeviceUuid, Platform),
                HelloTimeout, cancellationToken).ConfigureAwait(false);
            // Any reply opcode other than HelloAck counts as a failed handshake.
            if (reply.Opcode != FmpxOpcode.HelloAck)
                throw new WelvarexException("The server did not answer the FMPX handshake.");

            var ack = FmpxMessages.DecodeHelloAck(reply.Payload);
            // Server limit is kept within 4,096 bytes and 4 MiB (4u << 20 = 4,194,304): an
            // advertised 1,000 becomes 4,096, 65,536 stays, 16 MiB becomes 4,194,304; the upper
            // bound also makes the int cast safe.
            connection.MaxFrameBytes = (int)Math.Clamp(ack.Limits.MaxFrameBytes, 4096u, 4u << 20);
            // Without an injected TimeProvider the system clock is used for refresh timestamps and
            // ping payloads.
            return new FmpxClient(connection, device, deviceName, time ?? TimeProvider.System, ack);
        }
        catch
        {
            // On any failure, including cancellation or a bad decode, the connection is disposed
            // before rethrowing, so the caller never holds an unowned open connection.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// Password login, optionally proving possession of the account's TOTP code.
    public async Task<FmpxAuthOk> LoginWithPasswordAsync(string login, string password,
        string? otpCode, CancellationToken cancellationToken)
    {
        // A null or whitespace-only OTP is sent as null; otherwise it is trimmed, so " 123456 " is
        // sent as "123456". Login and password go through unchanged.
        var payload = FmpxMessages.EncodePasswordAuth(
            _device.DeviceUuid, login, password, Platform, _deviceName, _device.PublicKeySpki,
            string.IsNullOrWhiteSpace(otpCode) ? null : otpCode.Trim());
        return await AuthenticateAsync(payload, cancellationToken).ConfigureAwait(false);
    }

    /// Refresh-token login, signed with the device key.
    public async Task<FmpxAuthOk> LoginWithRefreshAsync(string refreshToken,
        CancellationToken cancellationToken)
    {
        // Unix seconds from the injected clock; the signed message covers both the token and this
        // timestamp, and the same timestamp goes into the payload.
        var timestamp = _time.GetUtcNow().ToUnixTimeSeconds();
        var signature = _device.Sign(FmpxSignatures.RefreshMessage(refreshToken, timestamp));
        var payload = FmpxMessages.EncodeRefreshAuth(_device.DeviceUuid, refreshToken, timestamp, signature);
        return await AuthenticateAsync(payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by both logins: an AuthOk reply stores Ctx and the login domain and starts the
    /// heartbeat, while any other opcode throws and leaves Ctx unchanged.
    /// </summary>
    private async Task<FmpxAuthOk> AuthenticateAsync(byte[] payload, CancellationToken cancellationToken)
    {
        var reply = await _connection.ControlAsync(FmpxOpcode.Auth, payload, HelloTimeout, cancellationToken).ConfigureAwait(false);
        if (reply.Opcode != FmpxOpcode.AuthOk)
            throw new WelvarexException("The server answered the sign-in with an unexpected message.");

        var ok = FmpxMessages.DecodeAuthOk(reply.Payload);
        // Every later request that embeds Ctx depends on this value; before it is set, Ctx stays
        // 0.
        Ctx = ok.Ctx;
        _loginDomain = ok.Domain;
        // Called on every successful login, so a second login replaces the reference held in
        // _heartbeat with a new loop.
        StartHeartbeat();
        return ok;
    }

    /// Recovery needs no account session.
    public async Task<FmpxOpResult> RecoveryStartAsync(string login, CancellationToken cancellationToken)
    {
        // Sent without Ctx, so it works on a connection that has not logged in; the login is
        // trimmed.
        var reply = await _connection.RequestAsync(FmpxOpcode.RecoveryStart,
            FmpxSecurityMessages.EncodeRecoveryStart(login.Trim()), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeOpResult(reply.Payload);
    }

    public async Task<FmpxOpResult> RecoveryFinishAsync(string login, string method, string code,
        string newPassword, CancellationToken cancellationToken)
    {
        // Login and code are trimmed; method and newPassword are passed as given.
        var reply = await _connection.RequestAsync(FmpxOpcode.RecoveryFinish,
            FmpxSecurityMessages.EncodeRecoveryFinish(login.Trim(), method, code.Trim(), newPassword),
            RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeOpResult(reply.Payload);
    }

    public async Task<IReadOnlyList<FmpxPaymentTransaction>> GetPaymentTransactionsAsync(uint limit,
        CancellationToken cancellationToken)
    {
        // The limit is passed straight through to the server along with Ctx.
        var reply = await _connection.RequestAsync(FmpxOpcode.PayTransactions,
            FmpxSecurityMessages.EncodeTransactionsRequest(Ctx, limit), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeTransactions(reply.Payload);
    }

    public async Task<FmpxOpResult> CancelSubscriptionAsync(string paymentId, CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.PayCancelSubscription,
            FmpxSecurityMessages.EncodeCancelSubscription(Ctx, paymentId), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeOpResult(reply.Payload);
    }

    /// <summary>
    /// Builds the same signed refresh payload as LoginWithRefreshAsync but sends it as an
    /// AccountSelect request; Ctx, the login domain and the heartbeat are left as they were.
    /// </summary>
    public async Task<FmpxAccountSelectResult> RenewAsync(string refreshToken, CancellationToken cancellationToken)
    {
        var timestamp = _time.GetUtcNow().ToUnixTimeSeconds();
        var signature = _device.Sign(FmpxSignatures.RefreshMessage(refreshToken, timestamp));
        var payload = FmpxMessages.EncodeRefreshAuth(_device.DeviceUuid, refreshToken, timestamp, signature);
        var reply = await _connection.RequestAsync(FmpxOpcode.AccountSelect, payload, RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxMessages.DecodeAccountSelectResult(reply.Payload);
    }

    /// <summary>
    /// The cursor and the limit travel with Ctx; the caller reads the next cursor from the decoded
    /// response.
    /// </summary>
    public async Task<FmpxSyncResponse> SyncAsync(ulong cursor, uint limit, CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.Sync,
            FmpxMessages.EncodeSyncRequest(Ctx, cursor, limit), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxMessages.DecodeSyncResponse(reply.Payload);
    }

    /// <summary>
    /// One-way: the Ack frame gets a fresh stream id and is sent without waiting for any reply, so
    /// the task completes once the send does.
    /// </summary>
    public async Task AckAsync(ulong cursor, CancellationToken cancellationToken)
    {
        await _connection.SendAsync(FmpxFrame.Request(FmpxOpcode.Ack, _connection.NextStreamId(),
            FmpxMessages.EncodeAck(Ctx, cursor)), cancellationToken).ConfigureAwait(false);
    }

    public async Task<FmpxMessage> FetchMailAsync(string mailbox, ulong uid, CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.FetchMail,
            FmpxMessages.EncodeFetchMail(Ctx, mailbox, uid), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxMessages.DecodeFetchMailResult(reply.Payload);
    }

    public async Task<FmpxSendResult> SendMailAsync(string clientMessageId,
        IReadOnlyCollection<string> to, IReadOnlyCollection<string> cc, IReadOnlyCollection<string> bcc,
        string subject, string? bodyText, string? bodyHtml, IReadOnlyCollection<string> uploadIds,
        CancellationToken cancellationToken)
    {
        // uploadIds are the strings returned by UploadAttachmentAsync.
        var payload = FmpxMessages.EncodeSendMail(Ctx, clientMessageId, to, cc, bcc, subject, bodyText, bodyHtml, uploadIds);
        var reply = await _connection.RequestAsync(FmpxOpcode.SendMail, payload, RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxMessages.DecodeSendMailResult(reply.Payload);
    }

    public async Task<FmpxOutboxSubmitResult> SubmitOutboxAsync(FmpxOutboxSubmit submit, CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.OutboxSubmit,
            FmpxExtMessages.EncodeOutboxSubmit(Ctx, submit), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxExtMessages.DecodeOutboxSubmitResult(reply.Payload);
    }

    public async Task<FmpxOutboxStatus> GetOutboxStatusAsync(string queueId, CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.OutboxStatus,
            FmpxExtMessages.EncodeQueueRequest(Ctx, queueId), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxExtMessages.DecodeOutboxStatus(reply.Payload);
    }

    public async Task<FmpxOutboxStatus> RetryOutboxAsync(string queueId, CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.OutboxRetry,
            FmpxExtMessages.EncodeQueueRequest(Ctx, queueId), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxExtMessages.DecodeOutboxStatus(reply.Payload);
    }

    public async Task<FmpxSendLimits> GetSendLimitsAsync(CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.SendLimitsGet,
            FmpxExtMessages.EncodeCtxOnly(Ctx), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxExtMessages.DecodeSendLimits(reply.Payload);
    }

    public async Task<IReadOnlyList<FmpxSenderIdentity>> ListSenderIdentitiesAsync(CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.SenderIdentitiesList,
            FmpxExtMessages.EncodeCtxOnly(Ctx), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxExtMessages.DecodeSenderIdentities(reply.Payload);
    }

    /// Returns the domain information received at login, once.
    public FmpxDomainInfo? TakeLoginDomain()
    {
        // Read-and-clear: a second call returns null until the next successful login stores a new
        // value.
        var value = _loginDomain;
        _loginDomain = null;
        return value;
    }

    public async Task<FmpxDomainInfo> GetDomainInfoAsync(CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.DomainInfoGet,
            FmpxExtMessages.EncodeDomainInfoRequest(Ctx), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxExtMessages.DecodeDomainInfo(reply.Payload);
    }

    public async Task<FmpxDomainRenewSession> CreateDomainRenewAsync(string clientRequestId,
        CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.DomainRenewCreate,
            FmpxExtMessages.EncodeDomainRenewRequest(Ctx, clientRequestId), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxExtMessages.DecodeDomainRenewSession(reply.Payload);
    }

    public async Task<FmpxPasswordResult> ChangePasswordAsync(string currentPassword, string newPassword,
        string? otpCode, CancellationToken cancellationToken)
    {
        // The OTP is normalised as in LoginWithPasswordAsync; both passwords are sent untrimmed.
        var payload = FmpxSecurityMessages.EncodeChangePassword(Ctx, currentPassword, newPassword,
            string.IsNullOrWhiteSpace(otpCode) ? null : otpCode.Trim());
        var reply = await _connection.RequestAsync(FmpxOpcode.ChangePassword, payload, RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodePasswordResult(reply.Payload);
    }

    public async Task<FmpxTwoFactorStatus> GetTwoFactorStatusAsync(CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.Status2Fa,
            FmpxExtMessages.EncodeCtxOnly(Ctx), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeStatus(reply.Payload);
    }

    public async Task<FmpxTwoFactorEnrollment> EnableTwoFactorAsync(CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.Enable2Fa,
            FmpxExtMessages.EncodeCtxOnly(Ctx), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeEnrollment(reply.Payload);
    }

    public async Task<FmpxTwoFactorConfirmed> ConfirmTwoFactorAsync(string code, CancellationToken cancellationToken)
    {
        // The code is trimmed before encoding; the decoded result describes the confirmed
        // enrollment.
        var reply = await _connection.RequestAsync(FmpxOpcode.Confirm2Fa,
            FmpxSecurityMessages.EncodeCodeRequest(Ctx, code.Trim()), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeConfirmed(reply.Payload);
    }

    public async Task<FmpxOpResult> DisableTwoFactorAsync(string code, string currentPassword, CancellationToken cancellationToken)
    {
        // Needs both a fresh code, which is trimmed, and the current password, which is not.
        var reply = await _connection.RequestAsync(FmpxOpcode.Disable2Fa,
            FmpxSecurityMessages.EncodeDisable(Ctx, code.Trim(), currentPassword), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeOpResult(reply.Payload);
    }

    public async Task<FmpxRecoveryEmail> GetRecoveryEmailAsync(CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.GetRecoveryEmail,
            FmpxExtMessages.EncodeCtxOnly(Ctx), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeRecoveryEmail(reply.Payload);
    }

    public async Task<FmpxRegisterInfo> RegisterInfoAsync(CancellationToken cancellationToken)
    {
        // Sent with an empty payload and no Ctx, so it can be called before any login.
        var reply = await _connection.RequestAsync(FmpxOpcode.RegisterInfo, [], RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxRegisterMessages.DecodeInfo(reply.Payload);
    }

    public async Task<FmpxRegisterResult> RegisterStartAsync(Core.DTOs.RegistrationRequest request, CancellationToken cancellationToken)
    {
        // Like RegisterStatusAsync, this sends no Ctx; both calls decode the same result type.
        var reply = await _connection.RequestAsync(FmpxOpcode.RegisterStart,
            FmpxRegisterMessages.EncodeStart(request), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxRegisterMessages.DecodeResult(reply.Payload);
    }

    public async Task<FmpxRegisterResult> RegisterStatusAsync(string registrationId, CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.RegisterStatus,
            FmpxRegisterMessages.EncodeStatus(registrationId), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxRegisterMessages.DecodeResult(reply.Payload);
    }

    /// Pending sign-in requests that this session may approve or deny.
    public async Task<IReadOnlyList<FmpxLoginApproval>> ListLoginApprovalsAsync(CancellationToken cancellationToken)
    {
        // Only lists the pending requests; new ones may also arrive as LoginApprovalRequested
        // pushes.
        var reply = await _connection.RequestAsync(FmpxOpcode.LoginApprovalList,
            FmpxExtMessages.EncodeCtxOnly(Ctx), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeLoginApprovalList(reply.Payload);
    }

    public async Task<FmpxOpResult> DecideLoginApprovalAsync(string requestId, bool approve,
        CancellationToken cancellationToken)
    {
        // Approval or denial is sent as a flag next to the request id.
        var reply = await _connection.RequestAsync(FmpxOpcode.LoginApprovalDecide,
            FmpxSecurityMessages.EncodeLoginApprovalDecide(Ctx, requestId, approve),
            RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeOpResult(reply.Payload);
    }

    /// Begins moving the recovery email to `newEmail`.
    public async Task<FmpxOpResult> RequestRecoveryEmailAsync(string newEmail,
        CancellationToken cancellationToken, string? oldCode = null)
    {
        // oldCode comes after the cancellation token and is optional; when present it is trimmed,
        // and null stays null.
        var reply = await _connection.RequestAsync(FmpxOpcode.RequestRecoveryEmail,
            FmpxSecurityMessages.EncodeRequestRecoveryEmail(Ctx, newEmail.Trim(), oldCode?.Trim()),
            RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeOpResult(reply.Payload);
    }

    public async Task<FmpxOpResult> ConfirmRecoveryEmailAsync(string code, CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.ConfirmRecoveryEmail,
            FmpxSecurityMessages.EncodeCodeRequest(Ctx, code.Trim()), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeOpResult(reply.Payload);
    }

    public async Task<FmpxOpResult> RemoveRecoveryEmailAsync(string code, string currentPassword,
        CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.RemoveRecoveryEmail,
            FmpxSecurityMessages.EncodeRemoveRecoveryEmail(Ctx, code.Trim(), currentPassword),
            RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxSecurityMessages.DecodeOpResult(reply.Payload);
    }

    public async Task<FmpxSubscriptionInfo> GetSubscriptionAsync(bool refresh, CancellationToken cancellationToken)
    {
        // The refresh flag is sent to the server with Ctx.
        var reply = await _connection.RequestAsync(FmpxOpcode.SubGet,
            FmpxExtMessages.EncodeSubscriptionGet(Ctx, refresh), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxExtMessages.DecodeSubscriptionInfo(reply.Payload);
    }

    public async Task<IReadOnlyList<FmpxPlan>> ListPlansAsync(CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.SubPlansList,
            FmpxExtMessages.EncodeCtxOnly(Ctx), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxExtMessages.DecodePlansList(reply.Payload);
    }

    public async Task<FmpxPaymentSession> CreatePaymentSessionAsync(string planId, string clientRequestId,
        CancellationToken cancellationToken)
    {
        // The client request id is passed through with the plan id.
        var reply = await _connection.RequestAsync(FmpxOpcode.PaySessionCreate,
            FmpxExtMessages.EncodePaymentSessionCreate(Ctx, planId, clientRequestId),
            RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxExtMessages.DecodePaymentSession(reply.Payload);
    }

    public async Task<FmpxPaymentStatus> GetPaymentStatusAsync(string orderId, CancellationToken cancellationToken)
    {
        var reply = await _connection.RequestAsync(FmpxOpcode.PayStatusGet,
            FmpxExtMessages.EncodePaymentStatusRequest(Ctx, orderId), RequestTimeout, cancellationToken).ConfigureAwait(false);
        return FmpxExtMessages.DecodePaymentStatus(reply.Payload);
    }

    /// Uploads an attachment (ATTACH-BEGIN/DATA/END) and returns the opaque upload id to reference
    /// from <see cref="SendMailAsync"/>.
    public async Task<string> UploadAttachmentAsync(string fileName, string? contentType, Stream content,
        long size, CancellationToken cancellationToken)
    {
        // The begin frame declares the size; await using disposes the call on every exit,
        // including a failed chunk or a failed reply.
        await using var call = await _connection.BeginAsync(FmpxOpcode.AttachBegin,
            FmpxMessages.EncodeAttachBegin(Ctx, fileName, contentType, (ulong)size), cancellationToken).ConfigureAwait(false);

        var buffer = new byte[UploadChunkBytes];
        ulong offset = 0;
        var sentLast = false;
        // Ends after the first short read: an empty stream sends one empty final chunk, and a
        // 65,536-byte stream sends 32,768, 32,768 and then an empty final chunk, because full
        // reads never mark the end.
        while (!sentLast)
        {
            // ReadFullAsync fills the whole buffer unless the stream ends, which is what makes a
            // short read a reliable end marker.
            var read = await ReadFullAsync(content, buffer, cancellationToken).ConfigureAwait(false);
            sentLast = read < buffer.Length; // a short (or empty) read means EOF
            await call.SendAsync(FmpxOpcode.AttachChunk,
                FmpxMessages.EncodeAttachChunk(offset, buffer.AsSpan(0, read), sentLast), cancellationToken).ConfigureAwait(false);
            // Each chunk carries the byte offset where it starts: 0, then 32,768, then 65,536.
            offset += (ulong)read;
        }

        // One reply is read after the final chunk; only the upload id is used, and the second
        // tuple element is discarded.
        var reply = await call.ReadAsync(RequestTimeout, cancellationToken).ConfigureAwait(false);
        var (uploadId, _) = FmpxMessages.DecodeAttachEndResult(reply.Payload);
        // A null or empty id counts as rejection.
        if (string.IsNullOrEmpty(uploadId))
            throw new WelvarexException("The server did not accept the attachment.");
        return uploadId;
    }

    /// Streams attachment `attachmentId` (from the message's body structure) into `destination`.
    public async Task DownloadAttachmentAsync(string mailbox, ulong uid, string attachmentId,
        Stream destination, CancellationToken cancellationToken)
    {
        await using var call = await _connection.BeginAsync(FmpxOpcode.FetchAttachment,
            FmpxMessages.EncodeFetchAttachment(Ctx, mailbox, uid, attachmentId), cancellationToken).ConfigureAwait(false);
        // Running total of bytes written; each chunk's offset must equal it, so after a
        // 32,768-byte chunk at 0 the next must start at 32,768.
        ulong expected = 0;
        while (true)
        {
            // Each wait for a chunk gets its own RequestTimeout, so a long download is limited per
            // chunk, not as a whole.
            var reply = await call.ReadAsync(RequestTimeout, cancellationToken).ConfigureAwait(false);
            var (offset, data, last) = FmpxMessages.DecodeAttachData(reply.Payload);
            if (offset != expected)
                throw new WelvarexException("The attachment download arrived out of order.");
            // Data is written before the final flag is checked, so the final chunk's bytes are
            // kept; the destination is not flushed or rewound here.
            await destination.WriteAsync(data, cancellationToken).ConfigureAwait(false);
            expected += (ulong)data.Length;
            if (last)
                break;
        }
    }

    public async Task PingAsync(CancellationToken cancellationToken)
    {
        // The payload is the current Unix time in milliseconds; the reply is awaited and then
        // discarded.
        await _connection.RequestAsync(FmpxOpcode.Ping,
            FmpxMessages.EncodePing(_time.GetUtcNow().ToUnixTimeMilliseconds()),
            RequestTimeout, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeselectAsync(CancellationToken cancellationToken)
    {
        // Does nothing before login (Ctx is 0) or once the connection has closed; Ctx is not reset
        // afterwards.
        if (Ctx == 0 || IsClosed)
            return;
        try
        {
            await _connection.RequestAsync(FmpxOpcode.AccountDeselect,
                FmpxMessages.EncodeAccountDeselect(Ctx), TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or FmpxRemoteException)
        {
            // The connection is about to be dropped anyway.
        }
    }

    void StartHeartbeat()
    {
        // Uses the negotiated interval only when it lies between 1 and 300 seconds, otherwise 30:
        // 45 gives 45 seconds, while 0 or 600 give 30.
        var interval = TimeSpan.FromSeconds(Hello.HeartbeatIntervalSeconds is >= 1 and <= 300
            ? (int)Hello.HeartbeatIntervalSeconds : 30);
        // Runs on the thread pool so login returns at once; the task is kept so DisposeAsync can
        // wait for it.
        _heartbeat = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(interval);
            try
            {
                // The first ping goes out one interval after login; cancelling _lifetime ends both
                // the wait and any ping in progress, and that cancellation is swallowed.
                while (await timer.WaitForNextTickAsync(_lifetime.Token).ConfigureAwait(false))
                    await PingAsync(_lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                // Any other failure, such as a ping timing out, tears down the connection so the
                // session does not linger without a heartbeat.
                await _connection.DisposeAsync().ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Push opcodes not listed here are ignored; exceptions thrown by event handlers are not
    /// caught, and only decode errors are.
    /// </summary>
    void OnPush(FmpxFrame frame)
    {
        try
        {
            switch (frame.Opcode)
            {
                case FmpxOpcode.MailNew:
                    // A MailNew push with no change inside raises nothing.
                    var change = FmpxMessages.DecodeMailNew(frame.Payload).Change;
                    if (change is not null) MailNew?.Invoke(change);
                    break;
                case FmpxOpcode.ReauthRequired:
                    ReauthRequired?.Invoke();
                    break;
                case FmpxOpcode.SessionRevoked:
                    SessionEnded?.Invoke(FmpxMessages.DecodeSessionNotice(frame.Payload), true);
                    break;
                case FmpxOpcode.SessionExpired:
                    SessionEnded?.Invoke(FmpxMessages.DecodeSessionNotice(frame.Payload), false);
                    break;
                case FmpxOpcode.LoginApprovalPush:
                    LoginApprovalRequested?.Invoke(FmpxSecurityMessages.DecodeLoginApproval(frame.Payload));
                    break;
                case FmpxOpcode.Goodbye:
                    Goodbye?.Invoke();
                    break;
            }
        }
        catch (ProtoFormatException)
        {
            // Malformed push: ignore rather than tearing down the session.
        }
    }

    /// <summary>
    /// Returns the number of bytes read: the full buffer length, or less only when the stream
    /// reports end of data; if a stream yields 10,000 bytes and then 0, the result is 10,000.
    /// </summary>
    static async Task<int> ReadFullAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false);
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    public async ValueTask DisposeAsync()
    {
        // Later calls return at once, even while the first call is still running.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Cancelling first stops the heartbeat loop from pinging a connection that is about to be
        // disposed.
        _lifetime.Cancel();
        await _connection.DisposeAsync().ConfigureAwait(false);
        // Exceptions from the heartbeat task are discarded, since the client is going away.
        try { await _heartbeat.ConfigureAwait(false); } catch (Exception) { }
        // Disposed last because the heartbeat may still be using its token until the await above
        // completes.
        _lifetime.Dispose();
    }
}

/// Protocol-level failure the peer must be disconnected for.
public sealed class FmpxProtocolException(FmpxViolation violation, string message) : Exception(message)
{
    /// <summary>
    /// The kind of violation passed in at construction, kept next to the message.
    /// </summary>
    public FmpxViolation Violation { get; } = violation;
}
