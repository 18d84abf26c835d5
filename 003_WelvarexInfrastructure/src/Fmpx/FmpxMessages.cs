/*
 * Converts FMPX message bodies to and from a protobuf-style field encoding, building byte arrays
 * with ProtoWriter and walking fields with ProtoReader. Each decoder starts from default values
 * and loops over the fields. It accepts a field only when both its number and its wire type match,
 * and skips anything else, so unknown or mistyped fields are ignored rather than rejected. Scalar
 * fields keep the last value seen, while repeated fields such as permissions, recipients, changes
 * and attachments accumulate in wire order. Nested records like limits, changes, attachments and
 * domain info are encoded to their own byte arrays and embedded as length-delimited fields, with
 * matching encoder and decoder pairs sharing field numbers.
 */
namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Encoding and decoding of every FMPX message body. Each decoder accepts arbitrary bytes and
/// either returns a decoded object or throws <see cref="ProtoFormatException"/>.
/// </summary>
public static class FmpxMessages
{
    // --- Handshake & authentication ---

    public static byte[] EncodeHello(string clientVersion, string deviceUuid, string platform) =>
        new ProtoWriter()
            .String(1, clientVersion)
            .String(2, deviceUuid)
            .String(3, platform)
            .ToArray();

    /// <summary>
    /// Fields absent from the payload keep the defaults set below: an empty nonce, zero server time
    /// and heartbeat, FmpxLimits.Default and an empty gateway id. When field 4 is present, its
    /// bytes go to DecodeLimits, whose own per-limit defaults then cover any limit missing inside
    /// it.
    /// </summary>
    public static FmpxHelloAck DecodeHelloAck(ReadOnlySpan<byte> data)
    {
        var nonce = Array.Empty<byte>();
        long serverTime = 0;
        uint heartbeatSeconds = 0;
        var limits = FmpxLimits.Default;
        var gateway = string.Empty;

        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                // ToArray turns the read bytes into an array owned by the result, so the ack can
                // keep the nonce after the input span is gone.
                case 1 when reader.Type == WireType.LengthDelimited: nonce = reader.ReadBytes().ToArray(); break;
                case 2 when reader.Type == WireType.Varint: serverTime = reader.ReadInt64(); break;
                case 3 when reader.Type == WireType.Varint: heartbeatSeconds = (uint)reader.ReadVarint(); break;
                case 4 when reader.Type == WireType.LengthDelimited: limits = DecodeLimits(reader.ReadBytes()); break;
                case 5 when reader.Type == WireType.LengthDelimited: gateway = reader.ReadString(); break;
                // Any unlisted field number, or a listed number arriving with a different wire
                // type, is skipped so the reader stays aligned on the next field.
                default: reader.Skip(); break;
            }
        }

        return new FmpxHelloAck(nonce, serverTime, heartbeatSeconds, limits, gateway);
    }

    /// <summary>
    /// Each limit starts at a built-in value: 8 accounts, 16 streams, 32 pending, 2 downloads and
    /// 256 * 1024 = 262144 frame bytes. A matching varint field overwrites the value. For example,
    /// a payload holding only field 2 = 4 yields limits 8, 4, 32, 2, 262144.
    /// </summary>
    private static FmpxLimits DecodeLimits(ReadOnlySpan<byte> data)
    {
        uint accounts = 8, streams = 16, pending = 32, downloads = 2, frame = 256 * 1024;
        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            // Only varint fields carry limits, so any other wire type is skipped whatever its
            // field number.
            if (reader.Type != WireType.Varint)
            {
                reader.Skip();
                continue;
            }

            // The value is read before the switch, so a varint with an unknown field number is
            // consumed here and then dropped; no Skip call is needed for it.
            uint v = (uint)reader.ReadVarint();
            switch (reader.Field)
            {
                case 1: accounts = v; break;
                case 2: streams = v; break;
                case 3: pending = v; break;
                case 4: downloads = v; break;
                case 5: frame = v; break;
            }
        }

        return new FmpxLimits(accounts, streams, pending, downloads, frame);
    }

    /// <summary>
    /// Writes fields 2 and 4 to 9 in ascending order. Field 2 carries the device uuid, as in
    /// EncodeRefreshAuth.
    /// </summary>
    public static byte[] EncodePasswordAuth(
        string deviceUuid, string login, string password, string platform, string deviceName,
        byte[] devicePublicKeySpki, string otpCode) =>
        new ProtoWriter()
            .String(2, deviceUuid)
            .String(4, login)
            .String(5, password)
            .String(6, platform)
            .String(7, deviceName)
            .Bytes(8, devicePublicKeySpki)
            .String(9, otpCode)
            .ToArray();

    /// <summary>
    /// Shares only field 2 with EncodePasswordAuth. The signature goes in field 3 and the refresh
    /// token and timestamp in fields 11 and 12, so the two request shapes overlap in nothing but
    /// the device uuid.
    /// </summary>
    public static byte[] EncodeRefreshAuth(string deviceUuid, string refreshToken, long timestampUnix, byte[] signature) =>
        new ProtoWriter()
            .String(2, deviceUuid)
            .Bytes(3, signature)
            .String(11, refreshToken)
            .Int(12, timestampUnix)
            .ToArray();

    /// <summary>
    /// Field 5 may repeat, and each occurrence is appended to permissions in arrival order; every
    /// other field keeps only its last value. Domain stays null unless field 9 appears, in which
    /// case its bytes are handed to FmpxExtMessages.DecodeDomainInfo, the counterpart of the call
    /// in EncodeAuthOk.
    /// </summary>
    public static FmpxAuthOk DecodeAuthOk(ReadOnlySpan<byte> data)
    {
        uint ctx = 0; var sessionId = string.Empty; ulong userId = 0;
        long expires = 0;
        var permissions = new List<string>();
        var login = string.Empty; var refreshToken = string.Empty; long refreshExpires = 0;
        FmpxDomainInfo? domain = null;

        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1 when reader.Type == WireType.Varint: ctx = (uint)reader.ReadVarint(); break;
                case 2 when reader.Type == WireType.LengthDelimited: sessionId = reader.ReadString(); break;
                case 3 when reader.Type == WireType.Varint: userId = reader.ReadVarint(); break;
                case 4 when reader.Type == WireType.Varint: expires = reader.ReadInt64(); break;
                case 5 when reader.Type == WireType.LengthDelimited: permissions.Add(reader.ReadString()); break;
                case 6 when reader.Type == WireType.LengthDelimited: login = reader.ReadString(); break;
                case 7 when reader.Type == WireType.LengthDelimited: refreshToken = reader.ReadString(); break;
                case 8 when reader.Type == WireType.Varint: refreshExpires = reader.ReadInt64(); break;
                case 9 when reader.Type == WireType.LengthDelimited: domain = FmpxExtMessages.DecodeDomainInfo(reader.ReadBytes()); break;
                default: reader.Skip(); break;
            }
        }

        return new FmpxAuthOk(ctx, sessionId, userId, expires, permissions, login, refreshToken, refreshExpires, domain);
    }

    /// <summary>
    /// Reads the same six field numbers that EncodeAccountSelectResult writes. Head comes from
    /// field 4, and absent fields leave zero or empty values.
    /// </summary>
    public static FmpxAccountSelectResult DecodeAccountSelectResult(ReadOnlySpan<byte> data)
    {
        uint ctx = 0;
        var sessionId = string.Empty;
        ulong userId = 0, head = 0;
        var refresh = string.Empty;
        long refreshExpires = 0;
        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1 when reader.Type == WireType.Varint: ctx = (uint)reader.ReadVarint(); break;
                case 2 when reader.Type == WireType.LengthDelimited: sessionId = reader.ReadString(); break;
                case 3 when reader.Type == WireType.Varint: userId = reader.ReadVarint(); break;
                case 4 when reader.Type == WireType.Varint: head = reader.ReadVarint(); break;
                case 5 when reader.Type == WireType.LengthDelimited: refresh = reader.ReadString(); break;
                case 6 when reader.Type == WireType.Varint: refreshExpires = reader.ReadInt64(); break;
                default: reader.Skip(); break;
            }
        }

        return new FmpxAccountSelectResult(ctx, sessionId, userId, head, refresh, refreshExpires);
    }

    /// <summary>
    /// Unlike the other decoders, this one does not let a ProtoFormatException escape. A malformed
    /// payload stops the loop, and the code, message and retry value read up to that point are
    /// still returned.
    /// </summary>
    public static FmpxRemoteException DecodeError(ReadOnlySpan<byte> data)
    {
        var code = FmpxErrorCode.Unspecified;
        var message = string.Empty;
        uint retry = 0;

        try
        {
            var reader = new ProtoReader(data);
            while (reader.Next())
            {
                switch (reader.Field)
                {
                    // The varint is cast to int and then to FmpxErrorCode. A C# enum cast does not
                    // check that the number is a defined member, so an unknown code passes through
                    // as its raw value.
                    case 1 when reader.Type == WireType.Varint: code = (FmpxErrorCode)(int)reader.ReadVarint(); break;
                    case 2 when reader.Type == WireType.LengthDelimited: message = reader.ReadString(); break;
                    case 3 when reader.Type == WireType.Varint: retry = (uint)reader.ReadVarint(); break;
                    default: reader.Skip(); break;
                }
            }
        }
        catch (ProtoFormatException)
        {
            // A malformed error payload is itself diagnostic; surface what we could gather.
        }

        // A retry value of 0, whether absent or sent explicitly, gives null. Any other value is
        // taken as milliseconds, so 1500 becomes a TimeSpan of 1.5 seconds. EncodeError writes the
        // same field 3 from retryAfterMs, whose default of 0 round-trips to null.
        return new FmpxRemoteException(code, message, retry > 0 ? TimeSpan.FromMilliseconds(retry) : null);
    }

    // --- Sync (cursor based) ---

    public static byte[] EncodePing(long clientTimeUnixMs) =>
        new ProtoWriter().Int(1, clientTimeUnixMs).ToArray();

    public static byte[] EncodeSyncRequest(uint ctx, ulong cursor, uint limit) =>
        new ProtoWriter().UInt(1, ctx).UInt(2, cursor).UInt(3, limit).ToArray();

    /// <summary>
    /// Field 1 is not handled here even though EncodeSyncResponse writes ctx there, so it falls to
    /// the default branch and is skipped. A payload without field 3 gives a next cursor of 0, and
    /// both flags stay false unless their fields are present.
    /// </summary>
    public static FmpxSyncResponse DecodeSyncResponse(ReadOnlySpan<byte> data)
    {
        var changes = new List<FmpxChange>();
        ulong next = 0;
        bool more = false, reset = false;

        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                // Each field-2 occurrence is one nested change, decoded separately and appended in
                // wire order.
                case 2 when reader.Type == WireType.LengthDelimited: changes.Add(DecodeChange(reader.ReadBytes())); break;
                case 3 when reader.Type == WireType.Varint: next = reader.ReadVarint(); break;
                case 4 when reader.Type == WireType.Varint: more = reader.ReadBool(); break;
                case 5 when reader.Type == WireType.Varint: reset = reader.ReadBool(); break;
                default: reader.Skip(); break;
            }
        }

        return new FmpxSyncResponse(changes, next, more, reset);
    }

    /// <summary>
    /// Decodes one change record, used both for each entry of a sync response and for the push
    /// payload in DecodeMailNew. Its field numbers are the ones EncodeChange writes.
    /// </summary>
    public static FmpxChange DecodeChange(ReadOnlySpan<byte> data)
    {
        ulong cursor = 0, uid = 0, size = 0;
        var type = FmpxChangeType.Unspecified;
        var mailbox = string.Empty; var from = string.Empty; var subject = string.Empty;
        long received = 0;

        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1 when reader.Type == WireType.Varint: cursor = reader.ReadVarint(); break;
                // As with error codes, the enum cast does not check the number, so an unknown
                // change type is kept as its raw value.
                case 2 when reader.Type == WireType.Varint: type = (FmpxChangeType)(int)reader.ReadVarint(); break;
                case 3 when reader.Type == WireType.LengthDelimited: mailbox = reader.ReadString(); break;
                case 4 when reader.Type == WireType.Varint: uid = reader.ReadVarint(); break;
                case 5 when reader.Type == WireType.LengthDelimited: from = reader.ReadString(); break;
                case 6 when reader.Type == WireType.LengthDelimited: subject = reader.ReadString(); break;
                case 7 when reader.Type == WireType.Varint: received = reader.ReadInt64(); break;
                case 8 when reader.Type == WireType.Varint: size = reader.ReadVarint(); break;
                default: reader.Skip(); break;
            }
        }

        return new FmpxChange(cursor, type, mailbox, uid, from, subject, received, size);
    }

    /// <summary>Payload of a server-push <see cref="FmpxOpcode.MailNew"/> frame.</summary>
    public static byte[] EncodeMailNew(uint ctx, FmpxChange change) =>
        new ProtoWriter()
            .UInt(1, ctx)
            .Message(2, EncodeChange(change))
            .ToArray();

    /// <summary>
    /// Reads the pair written by EncodeMailNew: ctx from field 1 and the nested change from field
    /// 2, passed through DecodeChange.
    /// </summary>
    public static (uint Ctx, FmpxChange Change) DecodeMailNew(ReadOnlySpan<byte> data)
    {
        uint ctx = 0;
        FmpxChange? change = null;

        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1 when reader.Type == WireType.Varint: ctx = (uint)reader.ReadVarint(); break;
                case 2 when reader.Type == WireType.LengthDelimited: change = DecodeChange(reader.ReadBytes()); break;
                default: reader.Skip(); break;
            }
        }

        return (ctx, change!);
    }

    /// <summary>
    /// The change type is written as its underlying number and DecodeChange casts that number back,
    /// so enum values must stay the same on both sides for them to agree.
    /// </summary>
    public static byte[] EncodeChange(FmpxChange c) =>
        new ProtoWriter()
            .UInt(1, c.Cursor)
            .UInt(2, (ulong)c.Type)
            .String(3, c.Mailbox)
            .UInt(4, c.Uid)
            .String(5, c.From)
            .String(6, c.Subject)
            .Int(7, c.ReceivedUnix)
            .UInt(8, c.Size)
            .ToArray();

    /// <summary>
    /// ctx defaults to 0 and is written first. The changes follow as one field-2 message each, in
    /// list order, then the cursor and the two flags. For two changes the body is field 1, field 2,
    /// field 2, then fields 3, 4 and 5.
    /// </summary>
    public static byte[] EncodeSyncResponse(FmpxSyncResponse response, uint ctx = 0)
    {
        var writer = new ProtoWriter().UInt(1, ctx);
        foreach (var change in response.Changes)
        {
            writer.Message(2, EncodeChange(change));
        }
        return writer
            .UInt(3, response.NextCursor)
            .Bool(4, response.HasMore)
            .Bool(5, response.ResetRequired)
            .ToArray();
    }

    public static byte[] EncodeAck(uint ctx, ulong cursor) =>
        new ProtoWriter().UInt(1, ctx).UInt(2, cursor).ToArray();

    // --- Message body ---

    public static byte[] EncodeFetchMail(uint ctx, string mailbox, ulong uid) =>
        new ProtoWriter().UInt(1, ctx).String(2, mailbox).UInt(3, uid).ToArray();

    /// <summary>
    /// Only field 2 is read; the ctx that EncodeFetchMailResult writes in field 1 is skipped. If
    /// field 2 repeats, the last message wins. If it never appears, a ProtoFormatException is
    /// thrown instead of returning an empty message.
    /// </summary>
    public static FmpxMessage DecodeFetchMailResult(ReadOnlySpan<byte> data)
    {
        FmpxMessage? message = null;
        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            if (reader.Field == 2 && reader.Type == WireType.LengthDelimited)
            {
                message = DecodeMessage(reader.ReadBytes());
            }
            else
            {
                reader.Skip();
            }
        }

        return message ?? throw new ProtoFormatException("FetchMailResult has no message.");
    }

    /// <summary>
    /// Fields 4 and 5 repeat once for each To and Cc address, and field 10 repeats once for each
    /// attachment, all kept in wire order. The remaining fields take their last value or stay empty
    /// or zero.
    /// </summary>
    public static FmpxMessage DecodeMessage(ReadOnlySpan<byte> data)
    {
        var mailbox = string.Empty; var from = string.Empty; var subject = string.Empty;
        var bodyText = string.Empty; var bodyHtml = string.Empty;
        ulong uid = 0;
        long date = 0;
        var to = new List<string>(); var cc = new List<string>();
        var attachments = new List<FmpxAttachmentInfo>();

        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1 when reader.Type == WireType.LengthDelimited: mailbox = reader.ReadString(); break;
                case 2 when reader.Type == WireType.Varint: uid = reader.ReadVarint(); break;
                case 3 when reader.Type == WireType.LengthDelimited: from = reader.ReadString(); break;
                case 4 when reader.Type == WireType.LengthDelimited: to.Add(reader.ReadString()); break;
                case 5 when reader.Type == WireType.LengthDelimited: cc.Add(reader.ReadString()); break;
                case 6 when reader.Type == WireType.LengthDelimited: subject = reader.ReadString(); break;
                case 7 when reader.Type == WireType.Varint: date = reader.ReadInt64(); break;
                case 8 when reader.Type == WireType.LengthDelimited: bodyText = reader.ReadString(); break;
                case 9 when reader.Type == WireType.LengthDelimited: bodyHtml = reader.ReadString(); break;
                case 10 when reader.Type == WireType.LengthDelimited: attachments.Add(DecodeAttachmentInfo(reader.ReadBytes())); break;
                default: reader.Skip(); break;
            }
        }

        return new FmpxMessage(mailbox, uid, from, to, cc, subject, date, bodyText, bodyHtml, attachments);
    }

    /// <summary>
    /// Uses the same field numbers as DecodeMessage. To and Cc go through Strings, and
    /// DecodeMessage reads them back as repeated fields 4 and 5.
    /// </summary>
    public static byte[] EncodeMessage(FmpxMessage m)
    {
        var writer = new ProtoWriter()
            .String(1, m.Mailbox)
            .UInt(2, m.Uid)
            .String(3, m.From)
            .Strings(4, m.To)
            .Strings(5, m.Cc)
            .String(6, m.Subject)
            .Int(7, m.DateUnix)
            .String(8, m.BodyText)
            .String(9, m.BodyHtml);
        foreach (var a in m.Attachments)
        {
            // Each attachment is built inline with fields 1 to 4 in the layout
            // DecodeAttachmentInfo reads: id, file name, content type and size.
            writer.Message(10, new ProtoWriter().String(1, a.Id).String(2, a.FileName).String(3, a.ContentType).UInt(4, a.Size).ToArray());
        }

        return writer.ToArray();
    }

    public static byte[] EncodeFetchMailResult(uint ctx, FmpxMessage message) =>
        new ProtoWriter().UInt(1, ctx).Message(2, EncodeMessage(message)).ToArray();

    /// <summary>
    /// Absent fields leave empty strings and a size of 0, so an empty nested message still yields
    /// an attachment entry.
    /// </summary>
    private static FmpxAttachmentInfo DecodeAttachmentInfo(ReadOnlySpan<byte> data)
    {
        var id = string.Empty; var name = string.Empty; var contentType = string.Empty;
        ulong size = 0;
        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1 when reader.Type == WireType.LengthDelimited: id = reader.ReadString(); break;
                case 2 when reader.Type == WireType.LengthDelimited: name = reader.ReadString(); break;
                case 3 when reader.Type == WireType.LengthDelimited: contentType = reader.ReadString(); break;
                case 4 when reader.Type == WireType.Varint: size = reader.ReadVarint(); break;
                default: reader.Skip(); break;
            }
        }

        return new FmpxAttachmentInfo(id, name, contentType, size);
    }

    // --- Submission ---

    public static byte[] EncodeSendMail(
        uint ctx, string clientMsgId,
        IEnumerable<string> to, IEnumerable<string> cc, IEnumerable<string> bcc,
        string subject, string bodyText, string bodyHtml, IEnumerable<string> uploadIds) =>
        new ProtoWriter()
            .UInt(1, ctx)
            .String(2, clientMsgId)
            .Strings(3, to)
            .Strings(4, cc)
            .Strings(5, bcc)
            .String(6, subject)
            .String(7, bodyText)
            .String(8, bodyHtml)
            .Strings(9, uploadIds)
            .ToArray();

    /// <summary>
    /// The duplicate flag is false unless field 2 is present and true. EncodeSendMailResult writes
    /// these same two fields.
    /// </summary>
    public static FmpxSendResult DecodeSendMailResult(ReadOnlySpan<byte> data)
    {
        var id = string.Empty;
        bool duplicate = false;
        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1 when reader.Type == WireType.LengthDelimited: id = reader.ReadString(); break;
                case 2 when reader.Type == WireType.Varint: duplicate = reader.ReadBool(); break;
                default: reader.Skip(); break;
            }
        }

        return new FmpxSendResult(id, duplicate);
    }

    public static byte[] EncodeSendMailResult(FmpxSendResult result) =>
        new ProtoWriter().String(1, result.MessageId).Bool(2, result.Duplicate).ToArray();

    // --- Attachments ---

    public static byte[] EncodeAttachBegin(uint ctx, string fileName, string contentType, ulong size) =>
        new ProtoWriter().UInt(1, ctx).String(2, fileName).String(3, contentType).UInt(4, size).ToArray();

    /// <summary>
    /// Starts at field 2, so the offset, data and last flag share numbers with EncodeAttachData.
    /// DecodeAttachData reads exactly fields 2 to 4, which lets it accept bodies from either
    /// method, skipping the id that EncodeAttachData puts in field 1.
    /// </summary>
    public static byte[] EncodeAttachChunk(ulong offset, ReadOnlySpan<byte> data, bool last) =>
        new ProtoWriter().UInt(2, offset).Bytes(3, data).Bool(4, last).ToArray();

    /// <summary>
    /// Absent fields give an empty upload id and a size of 0.
    /// </summary>
    public static (string UploadId, ulong Size) DecodeAttachEndResult(ReadOnlySpan<byte> data)
    {
        var id = string.Empty;
        ulong size = 0;
        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1 when reader.Type == WireType.LengthDelimited: id = reader.ReadString(); break;
                case 2 when reader.Type == WireType.Varint: size = reader.ReadVarint(); break;
                default: reader.Skip(); break;
            }
        }

        return (id, size);
    }

    public static byte[] EncodeFetchAttachment(uint ctx, string mailbox, ulong uid, string attachmentId) =>
        new ProtoWriter().UInt(1, ctx).String(2, mailbox).UInt(3, uid).String(4, attachmentId).ToArray();

    /// <summary>
    /// Content defaults to an empty array, so a chunk without field 3 reads as zero bytes at its
    /// offset. Last stays false unless field 4 is present.
    /// </summary>
    public static (ulong Offset, byte[] Data, bool Last) DecodeAttachData(ReadOnlySpan<byte> data)
    {
        ulong offset = 0;
        var content = Array.Empty<byte>();
        bool last = false;

        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 2 when reader.Type == WireType.Varint: offset = reader.ReadVarint(); break;
                // ToArray gives the returned tuple its own array rather than a view of the input
                // span.
                case 3 when reader.Type == WireType.LengthDelimited: content = reader.ReadBytes().ToArray(); break;
                case 4 when reader.Type == WireType.Varint: last = reader.ReadBool(); break;
                default: reader.Skip(); break;
            }
        }

        return (offset, content, last);
    }

    /// <summary>
    /// Payload of an inbound attachment chunk. Distinct from <see cref="EncodeAttachChunk"/>: the
    /// attachment id rides here instead of in the envelope ctx slot.
    /// </summary>
    public static byte[] EncodeAttachData(string attachmentId, ulong offset, ReadOnlySpan<byte> data, bool last) =>
        new ProtoWriter()
            .String(1, attachmentId)
            .UInt(2, offset)
            .Bytes(3, data)
            .Bool(4, last)
            .ToArray();

    // --- Session housekeeping ---

    public static byte[] EncodeAccountDeselect(uint ctx) =>
        new ProtoWriter().UInt(1, ctx).ToArray();

    /// <summary>
    /// Reads the three fields EncodeSessionNotice writes; absent fields leave ctx 0 and empty
    /// strings.
    /// </summary>
    public static FmpxSessionNotice DecodeSessionNotice(ReadOnlySpan<byte> data)
    {
        uint ctx = 0;
        var sessionId = string.Empty;
        var reason = string.Empty;

        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1 when reader.Type == WireType.Varint: ctx = (uint)reader.ReadVarint(); break;
                case 2 when reader.Type == WireType.LengthDelimited: sessionId = reader.ReadString(); break;
                case 3 when reader.Type == WireType.LengthDelimited: reason = reader.ReadString(); break;
                default: reader.Skip(); break;
            }
        }

        return new FmpxSessionNotice(ctx, sessionId, reason);
    }

    // --- Encoding the remaining inbound side (server payloads) ---

    public static byte[] EncodeError(FmpxErrorCode code, string message, uint retryAfterMs = 0) =>
        new ProtoWriter().UInt(1, (ulong)code).String(2, message).UInt(3, retryAfterMs).ToArray();

    /// <summary>
    /// Writes fields in the order DecodeAuthOk reads them, with Permissions going through Strings
    /// as repeated field 5. Field 9 is written only when Domain is non-null, so DecodeAuthOk leaves
    /// Domain null for a result that had none.
    /// </summary>
    public static byte[] EncodeAuthOk(FmpxAuthOk ok)
    {
        var w = new ProtoWriter()
            .UInt(1, ok.Ctx)
            .String(2, ok.SessionId)
            .UInt(3, ok.UserId)
            .Int(4, ok.ExpiresAtUnix)
            .Strings(5, ok.Permissions)
            .String(6, ok.Login)
            .String(7, ok.RefreshToken)
            .Int(8, ok.RefreshExpiresUnix);
        if (ok.Domain is not null)
        {
            w.Message(9, FmpxExtMessages.EncodeDomainInfo(0, ok.Domain));
        }

        return w.ToArray();
    }

    /// <summary>
    /// Uses the same six field numbers as DecodeAccountSelectResult, with HeadCursor in field 4.
    /// </summary>
    public static byte[] EncodeAccountSelectResult(FmpxAccountSelectResult r) =>
        new ProtoWriter().UInt(1, r.Ctx).String(2, r.SessionId).UInt(3, r.UserId).UInt(4, r.HeadCursor)
            .String(5, r.RefreshToken).Int(6, r.RefreshExpiresUnix).ToArray();

    /// <summary>
    /// Builds the limits as a nested message in place. Its fields 1 to 5 are in the order
    /// DecodeLimits assigns them: accounts, streams, pending, downloads and frame bytes.
    /// </summary>
    public static byte[] EncodeHelloAck(FmpxHelloAck ack) =>
        new ProtoWriter()
            .Bytes(1, ack.Nonce)
            .Int(2, ack.ServerTimeUnix)
            .UInt(3, ack.HeartbeatIntervalSeconds)
            .Message(4, new ProtoWriter()
                .UInt(1, ack.Limits.MaxActiveAccounts)
                .UInt(2, ack.Limits.MaxParallelStreams)
                .UInt(3, ack.Limits.MaxPendingRequests)
                .UInt(4, ack.Limits.MaxDownloads)
                .UInt(5, ack.Limits.MaxFrameBytes)
                .ToArray())
            .String(5, ack.GatewayId)
            .ToArray();

    /// <summary>
    /// Uses the field layout DecodeSessionNotice reads: ctx, session id and reason in fields 1 to
    /// 3.
    /// </summary>
    public static byte[] EncodeSessionNotice(uint ctx, string sessionId, string reason) =>
        new ProtoWriter().UInt(1, ctx).String(2, sessionId).String(3, reason).ToArray();
}

/// <summary>
/// Result of DecodeSessionNotice; EncodeSessionNotice takes the same three values as separate
/// arguments.
/// </summary>
public sealed record FmpxSessionNotice(uint Ctx, string SessionId, string Reason);
