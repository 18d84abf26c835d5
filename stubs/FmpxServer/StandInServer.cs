// Stand-in for the FMPX server (the vendor's own server, which can't be had): the connection loop,
// sign-in and sessions, and the mail side (change log, fetch, attachments, uploads, outbox).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Welvarex.Infrastructure.Fmpx;

namespace FmpxStandIn;

sealed partial class StandInServer
{
    private const int MaxFrameBytes = 4 << 20;
    private const int ChunkBytes = 32 * 1024;
    private const uint MaxRecipients = 50;
    private const ulong MaxMessageBytes = 25UL << 20;

    /// <summary>One lock over all state: every request runs under it, so handlers stay plain code.</summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly string[] _domains;
    private readonly string _paidFile;
    private readonly List<Session> _sessions = [];
    private readonly Dictionary<string, Token> _tokens = new();
    private readonly Dictionary<string, Upload> _uploads = new();
    private readonly Dictionary<string, (User User, FmpxOutboxStatus Status)> _queue = new();
    private uint _lastCtx;

    public StandInServer(string usersFile, string paidFile)
    {
        _paidFile = paidFile;
        var seed = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(usersFile),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip })!;
        _domains = seed.Domains;
        foreach (var s in seed.Users)
        {
            var user = AddUser(s.Login, s.Password, s.RecoveryEmail ?? "");
            if (s.DomainDaysLeft is { } days)
                user.DomainExpiry = DateTimeOffset.UtcNow.AddDays(days).AddHours(1);
            foreach (var m in s.Inbox ?? [])
                Deliver(user, "INBOX", m.From, [user.Login], [], m.Subject, m.Text, "",
                    (m.Attachments ?? []).Select(a => (a.Name, a.Type, Encoding.UTF8.GetBytes(a.Text))).ToList(), []);
        }
    }

    private User AddUser(string login, string password, string recoveryEmail)
    {
        var user = new User(login, (ulong)_users.Count + 1) { Password = password, RecoveryEmail = recoveryEmail, RecoveryVerified = recoveryEmail.Length > 0 };
        _users[login] = user;
        Console.WriteLine($"user {login}");
        return user;
    }

    private User? Find(string login) => _users.GetValueOrDefault(login.Trim());

    private IEnumerable<Session> SessionsOf(User user) => _sessions.Where(s => s.User == user);

    private static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static long NowUnix => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>The expiry a refresh token issued now is given: 30 days on.</summary>
    private static long TokenExpiresUnix => NowUnix + 30 * 86400;

    private static FmpxFrame PushFrame(FmpxOpcode opcode, byte[] body) => new(opcode, FmpxFlags.None, 0, body);

    /// <summary>Reads frames until the client goes away. Replies go out before the pushes a request caused,
    /// so a client learns its own request succeeded before, say, its session is revoked.</summary>
    public async Task ServeAsync(Stream stream, string ip)
    {
        var conn = new Conn(stream, ip);
        try
        {
            while (await FmpxFrame.ReadAsync(stream, MaxFrameBytes, CancellationToken.None).ConfigureAwait(false) is { } frame)
            {
                var pushes = new List<Push>();
                IReadOnlyList<FmpxFrame> replies;
                try
                {
                    lock (_gate)
                        replies = Handle(conn, frame, pushes);
                }
                catch (Exception e) when (e is Refusal or ProtoFormatException)
                {
                    var (code, reason) = e is Refusal r ? (r.Code, r.Reason) : (FmpxErrorCode.Malformed, "malformed");
                    replies = [new FmpxFrame(FmpxOpcode.Error, FmpxFlags.Response | FmpxFlags.Error, frame.StreamId,
                        FmpxMessages.EncodeError(code, reason))];
                }
                foreach (var reply in replies)
                    await conn.SendAsync(reply).ConfigureAwait(false);
                foreach (var push in pushes)
                    await push.To.SendAsync(push.Frame).ConfigureAwait(false);
            }
        }
        finally
        {
            lock (_gate)
                _sessions.RemoveAll(s => s.Conn == conn);
        }
    }

    private IReadOnlyList<FmpxFrame> Handle(Conn conn, FmpxFrame frame, List<Push> pushes)
    {
        FmpxFrame[] Reply(FmpxOpcode opcode, byte[]? body) =>
            body is null ? [] : [new FmpxFrame(opcode, FmpxFlags.Response, frame.StreamId, body)];

        var body = frame.Payload;
        switch (frame.Opcode)
        {
            case FmpxOpcode.Hello:
                return Reply(FmpxOpcode.HelloAck, FmpxMessages.EncodeHelloAck(new FmpxHelloAck(RandomNumberGenerator.GetBytes(32),
                    NowUnix, 30, new FmpxLimits(8, 16, 32, 2, MaxFrameBytes), "stand-in")));
            case FmpxOpcode.Auth:
                return Reply(FmpxOpcode.AuthOk, Auth(conn, new Fields(body), pushes));
            case FmpxOpcode.AccountSelect:
                return Reply(frame.Opcode, Select(conn, new Fields(body)));
            case FmpxOpcode.Ping:
                return Reply(FmpxOpcode.Pong, []);
            case FmpxOpcode.AttachChunk:
                return Reply(FmpxOpcode.AttachBegin, Chunk(conn, frame.StreamId, body));
            case FmpxOpcode.RecoveryStart or FmpxOpcode.RecoveryFinish or FmpxOpcode.RegisterInfo
                or FmpxOpcode.RegisterStart or FmpxOpcode.RegisterStatus:
                return Reply(frame.Opcode, BeforeSignIn(frame.Opcode, new Fields(body), pushes));
        }

        // Everything else belongs to a signed-in session: ctx in field 1, bound to this connection.
        var fields = new Fields(body);
        var ctx = (uint)fields.UInt(1);
        var session = _sessions.FirstOrDefault(s => s.Ctx == ctx && s.Conn == conn)
            ?? throw new Refusal(FmpxErrorCode.Unauthenticated, "session_expired");
        var user = session.User;
        switch (frame.Opcode)
        {
            case FmpxOpcode.FetchAttachment:
                return FetchAttachment(user, fields)
                    .Select(chunk => new FmpxFrame(FmpxOpcode.AttachData, FmpxFlags.Response, frame.StreamId, chunk)).ToList();
            case FmpxOpcode.ChangePassword:
                return Reply(FmpxOpcode.ChangePasswordResult, ChangePassword(user, body, pushes));
            case FmpxOpcode.AttachBegin:
                conn.Uploads[frame.StreamId] = new Upload(user, fields.Str(2), fields.Str(3), fields.UInt(4));
                return [];
        }
        return Reply(frame.Opcode, frame.Opcode switch
        {
            FmpxOpcode.Ack => null,
            FmpxOpcode.AccountDeselect => Deselect(session),
            FmpxOpcode.Sync => Sync(user, fields.UInt(2), (int)Math.Clamp(fields.UInt(3), 1, 1000)),
            FmpxOpcode.FetchMail => FmpxMessages.EncodeFetchMailResult(ctx, FindMail(user, fields.Str(2), fields.UInt(3)).Message),
            FmpxOpcode.OutboxSubmit => Submit(user, body, pushes),
            FmpxOpcode.OutboxStatus or FmpxOpcode.OutboxRetry => OutboxStatus(user, ctx, body),
            FmpxOpcode.SendLimitsGet => SendLimits(user),
            FmpxOpcode.SenderIdentitiesList => FmpxExtMessages.EncodeSenderIdentities(
                [new FmpxSenderIdentity("primary", user.Login, user.LocalPart, true, true, true)]),
            _ => Account(session, frame.Opcode, fields, body, pushes) ?? Billing(session, frame.Opcode, fields, body),
        });
    }

    // ---- sign-in and sessions ----

    private byte[] Auth(Conn conn, Fields q, List<Push> pushes)
    {
        var device = q.Str(2);
        User user;
        if (q.Has(11))
        {
            user = Refreshed(q, device);
        }
        else
        {
            user = Find(q.Str(4)) is { } found && found.Password == q.Str(5)
                ? found : throw new Refusal(FmpxErrorCode.Unauthenticated, "authentication failed");
            if (user.Totp is not null && q.Str(9).Length == 0)
                throw new Refusal(FmpxErrorCode.Unauthenticated, "two_factor_required");
            if (user.Totp is not null && !SecondFactor(user, q.Str(9)))
                throw new Refusal(FmpxErrorCode.Unauthenticated, "two_factor_invalid");
            // A new device while the account is in use elsewhere: the other devices are asked.
            if (!user.Devices.ContainsKey(device) && SessionsOf(user).Any(s => s.Device != device))
                AskApproval(user, device, q.Str(7), q.Str(6), conn.Ip, pushes);
            user.Devices[device] = q.Bytes(8);
        }
        var session = NewSession(user, device, conn);
        Console.WriteLine($"{user.Login} signed in ({(q.Has(11) ? "refresh token" : "password")}), ctx {session.Ctx}");
        return FmpxMessages.EncodeAuthOk(new FmpxAuthOk(session.Ctx, session.Id, user.Id, NowUnix + 3600, ["mail"],
            user.Login, NewToken(user, device), TokenExpiresUnix));
    }

    /// <summary>Renewal on the same connection: the account keeps its ctx when it is already bound here.</summary>
    private byte[] Select(Conn conn, Fields q)
    {
        var device = q.Str(2);
        var user = Refreshed(q, device);
        var session = _sessions.FirstOrDefault(s => s.Conn == conn && s.User == user) ?? NewSession(user, device, conn);
        return FmpxMessages.EncodeAccountSelectResult(new FmpxAccountSelectResult(session.Ctx, session.Id, user.Id,
            (ulong)user.Log.Count, NewToken(user, device), TokenExpiresUnix));
    }

    private Session NewSession(User user, string device, Conn conn)
    {
        var session = new Session(++_lastCtx, Guid.NewGuid().ToString("N"), user, device, conn);
        _sessions.Add(session);
        return session;
    }

    /// <summary>A refresh token is good for the device it was issued to, signed with that device's key within five
    /// minutes of now. Earlier tokens stay good until the password changes or the device is revoked.</summary>
    private User Refreshed(Fields q, string device)
    {
        var tokenText = q.Str(11);
        if (!_tokens.TryGetValue(tokenText, out var token) || token.Device != device)
            throw new Refusal(FmpxErrorCode.Unauthenticated, "");
        if (token.Revoked is not null || !token.User.Devices.TryGetValue(device, out var spki))
            throw new Refusal(FmpxErrorCode.Unauthenticated, token.Revoked ?? "device_revoked");
        var timestamp = q.Int(12);
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out _);
            if (Math.Abs(NowUnix - timestamp) <= 300 && key.VerifyData(FmpxSignatures.RefreshMessage(tokenText, timestamp),
                    q.Bytes(3), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return token.User;
        }
        catch (CryptographicException)
        {
        }
        throw new Refusal(FmpxErrorCode.Unauthenticated, "bad_signature");
    }

    private string NewToken(User user, string device)
    {
        var text = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _tokens[text] = new Token(user, device);
        return text;
    }

    private byte[] Deselect(Session session)
    {
        _sessions.Remove(session);
        return [];
    }

    /// <summary>Ends the matching sessions with a SessionRevoked push; their requests fail from then on.</summary>
    private void EndSessions(Func<Session, bool> which, string reason, List<Push> pushes)
    {
        foreach (var s in _sessions.Where(which).ToList())
        {
            pushes.Add(new Push(s.Conn, PushFrame(FmpxOpcode.SessionRevoked, FmpxMessages.EncodeSessionNotice(s.Ctx, s.Id, reason))));
            _sessions.Remove(s);
        }
    }

    // ---- mail ----

    /// <summary>Stores a message in a mailbox with the next UID, logs the change and pushes it to the owner's sessions.</summary>
    private void Deliver(User user, string mailbox, string from, IReadOnlyList<string> to, IReadOnlyList<string> cc,
        string subject, string text, string html, IReadOnlyList<(string Name, string Type, byte[] Data)> files, List<Push> pushes)
    {
        var uid = user.UidNext.GetValueOrDefault(mailbox, 1u);
        user.UidNext[mailbox] = uid + 1;
        var infos = files.Select((f, i) => new FmpxAttachmentInfo($"{i + 1}", f.Name, f.Type, (ulong)f.Data.Length)).ToList();
        user.Mail.Add((new FmpxMessage(mailbox, uid, from, to, cc, subject, NowUnix, text, html, infos), files.Select(f => f.Data).ToList()));
        var size = (ulong)(Encoding.UTF8.GetByteCount(text) + Encoding.UTF8.GetByteCount(html) + files.Sum(f => f.Data.Length));
        var change = new FmpxChange((ulong)user.Log.Count + 1, FmpxChangeType.MailNew, mailbox, uid, from, subject, NowUnix, size);
        user.Log.Add(change);
        foreach (var s in SessionsOf(user))
            pushes.Add(new Push(s.Conn, PushFrame(FmpxOpcode.MailNew, FmpxMessages.EncodeMailNew(s.Ctx, change))));
    }

    /// <summary>Changes after the cursor; a cursor past the head (the store was lost) asks the client to start over.</summary>
    private static byte[] Sync(User user, ulong cursor, int limit)
    {
        if (cursor > (ulong)user.Log.Count)
            return FmpxMessages.EncodeSyncResponse(new FmpxSyncResponse([], 0, false, true));
        var page = user.Log.Skip((int)cursor).Take(limit).ToList();
        var next = page.Count > 0 ? page[^1].Cursor : cursor;
        return FmpxMessages.EncodeSyncResponse(new FmpxSyncResponse(page, next, next < (ulong)user.Log.Count, false));
    }

    private static (FmpxMessage Message, List<byte[]> Files) FindMail(User user, string mailbox, ulong uid) =>
        user.Mail.FirstOrDefault(m => m.Message.Mailbox == mailbox && m.Message.Uid == uid) is { Message: not null } found
            ? found : throw new Refusal(FmpxErrorCode.NotFound, "message_not_found");

    /// <summary>AttachData frames of at most 32 KiB, contiguous from offset 0, the last one marked.</summary>
    private static List<byte[]> FetchAttachment(User user, Fields q)
    {
        var (message, files) = FindMail(user, q.Str(2), q.UInt(3));
        var index = message.Attachments.ToList().FindIndex(a => a.Id == q.Str(4));
        if (index < 0)
            throw new Refusal(FmpxErrorCode.NotFound, "attachment_not_found");
        var data = files[index];
        var chunks = new List<byte[]>();
        for (var offset = 0; offset == 0 || offset < data.Length; offset += ChunkBytes)
        {
            var length = Math.Min(ChunkBytes, data.Length - offset);
            chunks.Add(FmpxMessages.EncodeAttachData(message.Attachments[index].Id, (ulong)offset,
                data.AsSpan(offset, length), offset + length >= data.Length));
        }
        return chunks;
    }

    /// <summary>Collects an upload's chunks; the last one gets the single reply with the upload id.</summary>
    private byte[]? Chunk(Conn conn, uint streamId, byte[] body)
    {
        var (offset, data, last) = FmpxMessages.DecodeAttachData(body);
        if (!conn.Uploads.TryGetValue(streamId, out var upload))
            throw new Refusal(FmpxErrorCode.InvalidArgument, "unknown_upload");
        if (offset != (ulong)upload.Data.Length)
        {
            conn.Uploads.Remove(streamId);
            throw new Refusal(FmpxErrorCode.InvalidArgument, "upload_out_of_order");
        }
        upload.Data.Write(data);
        if (!last)
            return null;
        conn.Uploads.Remove(streamId);
        if ((ulong)upload.Data.Length != upload.Size)
            throw new Refusal(FmpxErrorCode.InvalidArgument, "upload_size_mismatch");
        var id = Guid.NewGuid().ToString("N");
        _uploads[id] = upload;
        return ServerMessages.AttachEndResult(id, upload.Size);
    }

    /// <summary>
    /// Delivers at once: to each local user's INBOX (To and Cc visible, Bcc not), a copy to the sender's Sent;
    /// addresses without a local user fail as a real relay would report them. Sending needs an active subscription.
    /// </summary>
    private byte[] Submit(User user, byte[] body, List<Push> pushes)
    {
        var m = FmpxExtMessages.DecodeOutboxSubmit(body);
        if (user.Outbox.TryGetValue(m.ClientMsgId, out var known))
            return FmpxExtMessages.EncodeOutboxSubmitResult(known.Result with { Duplicate = true });
        if (!SubscriptionActive(user))
            throw new Refusal(FmpxErrorCode.PermissionDenied, "subscription_required");
        var recipients = m.To.Concat(m.Cc).Concat(m.Bcc).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (recipients.Count == 0)
            throw new Refusal(FmpxErrorCode.InvalidArgument, "no_recipients");
        if (recipients.Count > MaxRecipients)
            throw new Refusal(FmpxErrorCode.InvalidArgument, "too_many_recipients");
        var uploads = m.UploadIds.Select(id => _uploads.GetValueOrDefault(id) is { } u && u.User == user
            ? u : throw new Refusal(FmpxErrorCode.NotFound, "unknown_upload")).ToList();
        foreach (var id in m.UploadIds)
            _uploads.Remove(id);
        var files = uploads.Select(u => (u.Name, u.Type, u.Data.ToArray())).ToList();

        var results = new List<FmpxRecipientStatus>();
        foreach (var address in recipients)
        {
            if (Find(address) is { } local)
            {
                Deliver(local, "INBOX", user.Login, m.To, m.Cc, m.Subject, m.BodyText ?? "", m.BodyHtml ?? "", files, pushes);
                results.Add(new FmpxRecipientStatus(address, FmpxRecipientState.Delivered, 250, "2.0.0", ""));
            }
            else
            {
                results.Add(new FmpxRecipientStatus(address, FmpxRecipientState.Failed, 550, "5.1.1", "no such user"));
            }
        }
        Deliver(user, "Sent", user.Login, m.To, m.Cc, m.Subject, m.BodyText ?? "", m.BodyHtml ?? "", files, pushes);
        user.SentAt.Add(DateTimeOffset.UtcNow);

        var delivered = results.Count(r => r.State == FmpxRecipientState.Delivered);
        var state = delivered == results.Count ? FmpxOutboxState.Delivered
            : delivered > 0 ? FmpxOutboxState.Partial : FmpxOutboxState.Failed;
        var queueId = Guid.NewGuid().ToString("N");
        var messageId = $"<{Guid.NewGuid():N}@{user.Domain}>";
        var result = new FmpxOutboxSubmitResult(queueId, messageId, FmpxOutboxState.Queued, false, (ulong)NowMs);
        var status = new FmpxOutboxStatus(queueId, messageId, state, 1, 0, state == FmpxOutboxState.Failed ? "no_such_user" : "",
            results, (ulong)NowMs);
        user.Outbox[m.ClientMsgId] = (result, status);
        _queue[queueId] = (user, status);
        Console.WriteLine($"{user.Login} sent \"{m.Subject}\" to {string.Join(", ", recipients)}: {state}");
        return FmpxExtMessages.EncodeOutboxSubmitResult(result);
    }

    private byte[] OutboxStatus(User user, uint ctx, byte[] body) =>
        _queue.TryGetValue(FmpxExtMessages.DecodeQueueRequestId(body), out var item) && item.User == user
            ? FmpxExtMessages.EncodeOutboxStatus(ctx, item.Status)
            : throw new Refusal(FmpxErrorCode.NotFound, "unknown_queue_item");

    private byte[] SendLimits(User user)
    {
        var now = DateTimeOffset.UtcNow;
        var midnight = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
        return FmpxExtMessages.EncodeSendLimits(new FmpxSendLimits(SubscriptionActive(user), true,
            500, (uint)user.SentAt.Count(t => t >= midnight), 100, (uint)user.SentAt.Count(t => t >= now.AddHours(-1)),
            MaxRecipients, MaxMessageBytes, MaxMessageBytes, (ulong)midnight.AddDays(1).ToUnixTimeMilliseconds()));
    }
}
