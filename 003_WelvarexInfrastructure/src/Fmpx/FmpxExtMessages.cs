/*
 * Converts FMPX messages for the outbox, send limits, sender identities, subscriptions, plans,
 * domains and payments to and from field-numbered wire bytes, using ProtoWriter to build them and
 * ProtoReader to parse them. Each encoder chains field writes and ends with ToArray. Nested
 * records and list items are built by their own ProtoWriter and embedded as length-delimited
 * messages. Each decoder starts every field at an empty, zero or Unspecified default and walks the
 * fields in a Next loop. It keeps a value only when both the field number and the wire type match,
 * and passes over everything else, so absent fields give defaults and unknown fields are
 * tolerated. Several request encoders put a ctx value in field 1 that the matching decoders skip.
 */
namespace Welvarex.Infrastructure.Fmpx;

/// <summary>Codecs for the FMPX outbox, sender, subscription, domain and payment messages.</summary>
public static class FmpxExtMessages
{
    /// <summary>
    /// The ctx goes in field 1, ahead of the message. The list properties To, Cc, Bcc, UploadIds
    /// and References go through Strings, the repeated form. DecodeOutboxSubmit rebuilds each list
    /// by appending one entry per occurrence of fields 4, 5, 6, 10 and 12.
    /// </summary>
    public static byte[] EncodeOutboxSubmit(uint ctx, FmpxOutboxSubmit m) =>
        new ProtoWriter()
            .UInt(1, ctx).String(2, m.ClientMsgId).String(3, m.From)
            .Strings(4, m.To).Strings(5, m.Cc).Strings(6, m.Bcc)
            .String(7, m.Subject).String(8, m.BodyText).String(9, m.BodyHtml)
            .Strings(10, m.UploadIds).String(11, m.InReplyTo).Strings(12, m.References)
            .ToArray();

    /// <summary>
    /// Reverses EncodeOutboxSubmit except for field 1, the ctx, which falls to the default branch
    /// and is skipped. The returned submit therefore carries no ctx.
    /// </summary>
    public static FmpxOutboxSubmit DecodeOutboxSubmit(ReadOnlySpan<byte> data)
    {
        // Because the defaults are empty strings, an absent field and an empty field decode the
        // same way.
        string clientMsgId = "", from = "", subject = "", body = "", html = "", inReplyTo = "";
        // Repeated fields accumulate in wire order. For example, To = [a, b] is written as two
        // field-4 entries and rebuilt as [a, b].
        var to = new List<string>(); var cc = new List<string>(); var bcc = new List<string>();
        var uploads = new List<string>(); var refs = new List<string>();
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                // A scalar string seen twice keeps the later value, because each occurrence
                // overwrites the local. A field whose number matches but whose wire type is wrong
                // fails the when guard and drops to default, where it is skipped rather than
                // misread.
                case 2 when r.Type == WireType.LengthDelimited: clientMsgId = r.ReadString(); break;
                case 3 when r.Type == WireType.LengthDelimited: from = r.ReadString(); break;
                case 4 when r.Type == WireType.LengthDelimited: to.Add(r.ReadString()); break;
                case 5 when r.Type == WireType.LengthDelimited: cc.Add(r.ReadString()); break;
                case 6 when r.Type == WireType.LengthDelimited: bcc.Add(r.ReadString()); break;
                case 7 when r.Type == WireType.LengthDelimited: subject = r.ReadString(); break;
                case 8 when r.Type == WireType.LengthDelimited: body = r.ReadString(); break;
                case 9 when r.Type == WireType.LengthDelimited: html = r.ReadString(); break;
                case 10 when r.Type == WireType.LengthDelimited: uploads.Add(r.ReadString()); break;
                case 11 when r.Type == WireType.LengthDelimited: inReplyTo = r.ReadString(); break;
                case 12 when r.Type == WireType.LengthDelimited: refs.Add(r.ReadString()); break;
                // Unknown field numbers, including the ctx in field 1, are passed over here.
                default: r.Skip(); break;
            }
        }
        return new FmpxOutboxSubmit(clientMsgId, from, to, cc, bcc, subject, body, html, uploads, inReplyTo, refs);
    }

    /// <summary>
    /// Reads the reply to an outbox submit, which has no ctx, so field 1 is the queue id. Absent
    /// fields leave both ids empty, the state Unspecified, the duplicate flag false and the queued
    /// time zero.
    /// </summary>
    public static FmpxOutboxSubmitResult DecodeOutboxSubmitResult(ReadOnlySpan<byte> data)
    {
        string queueId = "", messageId = "";
        var state = FmpxOutboxState.Unspecified;
        var dup = false;
        ulong queuedAt = 0;
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1 when r.Type == WireType.LengthDelimited: queueId = r.ReadString(); break;
                case 2 when r.Type == WireType.LengthDelimited: messageId = r.ReadString(); break;
                // The varint is cast straight to the enum. A number the enum does not declare
                // becomes an undeclared FmpxOutboxState value rather than throwing, so comparisons
                // against named members can all fail.
                case 3 when r.Type == WireType.Varint: state = (FmpxOutboxState)r.ReadVarint(); break;
                case 4 when r.Type == WireType.Varint: dup = r.ReadBool(); break;
                case 5 when r.Type == WireType.Varint: queuedAt = r.ReadVarint(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxOutboxSubmitResult(queueId, messageId, state, dup, queuedAt);
    }

    /// <summary>
    /// Mirrors DecodeOutboxSubmitResult with the same field numbers. The state enum is widened to
    /// ulong for the varint write.
    /// </summary>
    public static byte[] EncodeOutboxSubmitResult(FmpxOutboxSubmitResult r) =>
        new ProtoWriter()
            .String(1, r.QueueId).String(2, r.MessageId)
            .UInt(3, (ulong)r.State).Bool(4, r.Duplicate).UInt(5, r.QueuedAtMs)
            .ToArray();

    /// <summary>
    /// Writes the ctx in field 1 and the queue id in field 2, the layout DecodeQueueRequestId
    /// expects.
    /// </summary>
    public static byte[] EncodeQueueRequest(uint ctx, string queueId) =>
        new ProtoWriter().UInt(1, ctx).String(2, queueId).ToArray();

    /// <summary>
    /// Returns the first field-2 string it finds, unlike the other decoders, where the last
    /// occurrence wins. With no field 2 the result is an empty string, so a caller cannot tell a
    /// missing id from an empty one.
    /// </summary>
    public static string DecodeQueueRequestId(ReadOnlySpan<byte> data)
    {
        var r = new ProtoReader(data);
        while (r.Next())
        {
            if (r.Field == 2 && r.Type == WireType.LengthDelimited) return r.ReadString();
            r.Skip();
        }
        return string.Empty;
    }

    /// <summary>
    /// Field numbering starts at 2 because EncodeOutboxStatus puts the ctx in field 1. That field
    /// is skipped, so the decoded status has no ctx.
    /// </summary>
    public static FmpxOutboxStatus DecodeOutboxStatus(ReadOnlySpan<byte> data)
    {
        string queueId = "", messageId = "", lastError = "";
        var state = FmpxOutboxState.Unspecified;
        uint attempts = 0;
        ulong nextAttempt = 0, updated = 0;
        var recipients = new List<FmpxRecipientStatus>();
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 2 when r.Type == WireType.LengthDelimited: queueId = r.ReadString(); break;
                case 3 when r.Type == WireType.LengthDelimited: messageId = r.ReadString(); break;
                case 4 when r.Type == WireType.Varint: state = (FmpxOutboxState)r.ReadVarint(); break;
                // The attempt count is read as a 64-bit varint and cast to uint. In the default
                // unchecked context the upper bits are dropped: 4294967301 (2^32 + 5) becomes 5.
                case 5 when r.Type == WireType.Varint: attempts = (uint)r.ReadVarint(); break;
                case 6 when r.Type == WireType.Varint: nextAttempt = r.ReadVarint(); break;
                case 7 when r.Type == WireType.LengthDelimited: lastError = r.ReadString(); break;
                // Each field-8 entry is a nested recipient message. ReadBytes passes its payload
                // to DecodeRecipient, and the list grows by one per occurrence in wire order.
                case 8 when r.Type == WireType.LengthDelimited: recipients.Add(DecodeRecipient(r.ReadBytes())); break;
                case 9 when r.Type == WireType.Varint: updated = r.ReadVarint(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxOutboxStatus(queueId, messageId, state, attempts, nextAttempt, lastError, recipients, updated);
    }

    /// <summary>
    /// Writes fields 1 to 7 in one chain, then appends each recipient as its own field-8 message,
    /// then adds field 9. Wire order does not matter to DecodeOutboxStatus, because it dispatches
    /// on the field number.
    /// </summary>
    public static byte[] EncodeOutboxStatus(uint ctx, FmpxOutboxStatus s)
    {
        var w = new ProtoWriter()
            .UInt(1, ctx).String(2, s.QueueId).String(3, s.MessageId)
            .UInt(4, (ulong)s.State).UInt(5, s.Attempts).UInt(6, s.NextAttemptAtMs).String(7, s.LastError);
        // Each recipient gets a fresh ProtoWriter, so its fields are numbered from 1 inside the
        // nested message, independent of the outer numbering.
        foreach (var rcp in s.Recipients)
            w.Message(8, new ProtoWriter().String(1, rcp.Address).UInt(2, (ulong)rcp.State)
                .UInt(3, rcp.SmtpCode).String(4, rcp.EnhancedCode).String(5, rcp.Reason).ToArray());
        return w.UInt(9, s.UpdatedAtMs).ToArray();
    }

    /// <summary>
    /// Matches the nested layout written inside EncodeOutboxStatus. The SMTP code is narrowed from
    /// the 64-bit varint to uint, so larger values lose their upper bits.
    /// </summary>
    private static FmpxRecipientStatus DecodeRecipient(ReadOnlySpan<byte> data)
    {
        string address = "", enhanced = "", reason = "";
        var state = FmpxRecipientState.Unspecified;
        uint code = 0;
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1 when r.Type == WireType.LengthDelimited: address = r.ReadString(); break;
                case 2 when r.Type == WireType.Varint: state = (FmpxRecipientState)r.ReadVarint(); break;
                case 3 when r.Type == WireType.Varint: code = (uint)r.ReadVarint(); break;
                case 4 when r.Type == WireType.LengthDelimited: enhanced = r.ReadString(); break;
                case 5 when r.Type == WireType.LengthDelimited: reason = r.ReadString(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxRecipientStatus(address, state, code, enhanced, reason);
    }

    /// <summary>
    /// Writes only field 1. EncodeDomainInfoRequest builds identical bytes for the same ctx.
    /// </summary>
    public static byte[] EncodeCtxOnly(uint ctx) =>
        new ProtoWriter().UInt(1, ctx).ToArray();

    /// <summary>
    /// Every field of this message is a varint, so the wire type is checked first. Any non-varint
    /// field is skipped, and unknown varint fields are read and discarded in the default branch
    /// instead of being skipped.
    /// </summary>
    public static FmpxSendLimits DecodeSendLimits(ReadOnlySpan<byte> data)
    {
        // Both flags default to false, so an empty payload decodes as sending disabled and not
        // ready, with every limit and counter zero.
        var sendingEnabled = false;
        var sendingReady = false;
        uint dailyLimit = 0, dailyUsed = 0, hourlyLimit = 0, hourlyUsed = 0, maxRecipients = 0;
        ulong maxMessage = 0, maxAttachment = 0, resetsAt = 0;
        var r = new ProtoReader(data);
        while (r.Next())
        {
            if (r.Type != WireType.Varint) { r.Skip(); continue; }
            switch (r.Field)
            {
                case 1: sendingEnabled = r.ReadBool(); break;
                case 2: sendingReady = r.ReadBool(); break;
                // The count fields are narrowed to uint. The byte sizes and the reset time in
                // fields 8 to 10 keep the full ulong that was read.
                case 3: dailyLimit = (uint)r.ReadVarint(); break;
                case 4: dailyUsed = (uint)r.ReadVarint(); break;
                case 5: hourlyLimit = (uint)r.ReadVarint(); break;
                case 6: hourlyUsed = (uint)r.ReadVarint(); break;
                case 7: maxRecipients = (uint)r.ReadVarint(); break;
                case 8: maxMessage = r.ReadVarint(); break;
                case 9: maxAttachment = r.ReadVarint(); break;
                case 10: resetsAt = r.ReadVarint(); break;
                default: r.ReadVarint(); break;
            }
        }
        return new FmpxSendLimits(sendingEnabled, sendingReady, dailyLimit, dailyUsed, hourlyLimit,
            hourlyUsed, maxRecipients, maxMessage, maxAttachment, resetsAt);
    }

    /// <summary>
    /// Field numbers match DecodeSendLimits one to one, so a round trip keeps every property, since
    /// the counts are already uint.
    /// </summary>
    public static byte[] EncodeSendLimits(FmpxSendLimits l) =>
        new ProtoWriter()
            .Bool(1, l.SendingEnabled).Bool(2, l.SendingReady)
            .UInt(3, l.DailyLimit).UInt(4, l.DailyUsed).UInt(5, l.HourlyLimit).UInt(6, l.HourlyUsed)
            .UInt(7, l.MaxRecipients).UInt(8, l.MaxMessageBytes).UInt(9, l.MaxAttachmentBytes).UInt(10, l.WindowResetsAtMs)
            .ToArray();

    /// <summary>
    /// The payload is a list of field-1 entries, each an embedded identity. Wire order becomes list
    /// order, and an empty payload gives an empty list, not null.
    /// </summary>
    public static IReadOnlyList<FmpxSenderIdentity> DecodeSenderIdentities(ReadOnlySpan<byte> data)
    {
        var list = new List<FmpxSenderIdentity>();
        var r = new ProtoReader(data);
        while (r.Next())
        {
            if (r.Field == 1 && r.Type == WireType.LengthDelimited) { list.Add(DecodeIdentity(r.ReadBytes())); continue; }
            r.Skip();
        }
        return list;
    }

    /// <summary>
    /// Parses one identity as written by EncodeSenderIdentities. The three flags default to false
    /// when absent.
    /// </summary>
    private static FmpxSenderIdentity DecodeIdentity(ReadOnlySpan<byte> data)
    {
        string id = "", addr = "", display = "";
        bool primary = false, verified = false, domainReady = false;
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1 when r.Type == WireType.LengthDelimited: id = r.ReadString(); break;
                case 2 when r.Type == WireType.LengthDelimited: addr = r.ReadString(); break;
                case 3 when r.Type == WireType.LengthDelimited: display = r.ReadString(); break;
                case 4 when r.Type == WireType.Varint: primary = r.ReadBool(); break;
                case 5 when r.Type == WireType.Varint: verified = r.ReadBool(); break;
                case 6 when r.Type == WireType.Varint: domainReady = r.ReadBool(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxSenderIdentity(id, addr, display, primary, verified, domainReady);
    }

    /// <summary>
    /// Writes each identity as its own field-1 embedded message, the repeated layout
    /// DecodeSenderIdentities reads back.
    /// </summary>
    public static byte[] EncodeSenderIdentities(IEnumerable<FmpxSenderIdentity> items)
    {
        var w = new ProtoWriter();
        foreach (var i in items)
            w.Message(1, new ProtoWriter().String(1, i.IdentityId).String(2, i.Address).String(3, i.DisplayName)
                .Bool(4, i.IsPrimary).Bool(5, i.Verified).Bool(6, i.DomainReady).ToArray());
        return w.ToArray();
    }

    // ── Subscription + Plans + Domain ──
    public static byte[] EncodeSubscriptionGet(uint ctx, bool refresh) =>
        new ProtoWriter().UInt(1, ctx).Bool(2, refresh).ToArray();

    /// <summary>
    /// Unlike most request decoders here, this one reads the ctx from field 1 and returns it
    /// together with the refresh flag. They default to zero and false.
    /// </summary>
    public static (uint Ctx, bool Refresh) DecodeSubscriptionGet(ReadOnlySpan<byte> data)
    {
        uint c = 0; var refresh = false;
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1 when r.Type == WireType.Varint: c = (uint)r.ReadVarint(); break;
                case 2 when r.Type == WireType.Varint: refresh = r.ReadBool(); break;
                default: r.Skip(); break;
            }
        }
        return (c, refresh);
    }

    /// <summary>
    /// Fields 5, 6 and 8 are not read and fall to default. Field 7 is a nested entitlements
    /// message.
    /// </summary>
    public static FmpxSubscriptionInfo DecodeSubscriptionInfo(ReadOnlySpan<byte> data)
    {
        var status = FmpxSubscriptionStatus.Unspecified;
        bool active = false, stale = false;
        string plan = "";
        ulong expires = 0;
        // Entitlements start as all false and zero, so a payload without field 7 still yields a
        // usable value rather than null.
        FmpxEntitlements ent = new(false, false, 0, 0);
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1 when r.Type == WireType.Varint: status = (FmpxSubscriptionStatus)r.ReadVarint(); break;
                case 2 when r.Type == WireType.Varint: active = r.ReadBool(); break;
                case 3 when r.Type == WireType.LengthDelimited: plan = r.ReadString(); break;
                case 4 when r.Type == WireType.Varint: expires = r.ReadVarint(); break;
                // If field 7 appears twice, the later message replaces the first entirely; the two
                // are not merged.
                case 7 when r.Type == WireType.LengthDelimited: ent = DecodeEntitlements(r.ReadBytes()); break;
                case 9 when r.Type == WireType.Varint: stale = r.ReadBool(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxSubscriptionInfo(status, active, plan, expires, ent, stale);
    }

    /// <summary>
    /// EncodeEntitlements runs for every info, and its bytes are passed as field 7, the field
    /// DecodeSubscriptionInfo reads them from.
    /// </summary>
    public static byte[] EncodeSubscriptionInfo(FmpxSubscriptionInfo s) =>
        new ProtoWriter()
            .UInt(1, (ulong)s.Status).Bool(2, s.Active).String(3, s.PlanId).UInt(4, s.ExpiresAtMs)
            .Message(7, EncodeEntitlements(s.Entitlements)).Bool(9, s.Stale)
            .ToArray();

    /// <summary>
    /// Used by both subscription info and plans. All four fields are varints, so non-varint fields
    /// are skipped up front and unknown varints are consumed in default.
    /// </summary>
    private static FmpxEntitlements DecodeEntitlements(ReadOnlySpan<byte> data)
    {
        bool send = false, fwd = false;
        uint maxFwd = 0, storage = 0;
        var r = new ProtoReader(data);
        while (r.Next())
        {
            if (r.Type != WireType.Varint) { r.Skip(); continue; }
            switch (r.Field)
            {
                case 1: send = r.ReadBool(); break;
                case 2: fwd = r.ReadBool(); break;
                // Both limits are narrowed to uint from the 64-bit read, so values beyond uint
                // range lose their upper bits.
                case 3: maxFwd = (uint)r.ReadVarint(); break;
                case 4: storage = (uint)r.ReadVarint(); break;
                default: r.ReadVarint(); break;
            }
        }
        return new FmpxEntitlements(send, fwd, maxFwd, storage);
    }

    /// <summary>
    /// Counterpart of DecodeEntitlements, used for subscription info field 7 and plan field 6.
    /// </summary>
    private static byte[] EncodeEntitlements(FmpxEntitlements e) =>
        new ProtoWriter().Bool(1, e.EmailSendingEnabled).Bool(2, e.EmailForwardingEnabled)
            .UInt(3, e.MaxForwards).UInt(4, e.StorageLimitGb).ToArray();

    /// <summary>
    /// Uses the same repeated-entry layout as the sender identities: each field-1 entry is one
    /// embedded plan, decoded in wire order.
    /// </summary>
    public static IReadOnlyList<FmpxPlan> DecodePlansList(ReadOnlySpan<byte> data)
    {
        var list = new List<FmpxPlan>();
        var r = new ProtoReader(data);
        while (r.Next())
        {
            if (r.Field == 1 && r.Type == WireType.LengthDelimited) { list.Add(DecodePlan(r.ReadBytes())); continue; }
            r.Skip();
        }
        return list;
    }

    /// <summary>
    /// The price is read with ReadInt64 to pair with the Int write in EncodePlansList. The period
    /// is an unsigned varint narrowed to uint.
    /// </summary>
    private static FmpxPlan DecodePlan(ReadOnlySpan<byte> data)
    {
        string id = "", title = "", currency = "";
        uint days = 0;
        long price = 0;
        bool purchasable = false;
        FmpxEntitlements ent = new(false, false, 0, 0);
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1 when r.Type == WireType.LengthDelimited: id = r.ReadString(); break;
                case 2 when r.Type == WireType.LengthDelimited: title = r.ReadString(); break;
                case 3 when r.Type == WireType.Varint: days = (uint)r.ReadVarint(); break;
                case 4 when r.Type == WireType.Varint: price = r.ReadInt64(); break;
                case 5 when r.Type == WireType.LengthDelimited: currency = r.ReadString(); break;
                case 6 when r.Type == WireType.LengthDelimited: ent = DecodeEntitlements(r.ReadBytes()); break;
                case 7 when r.Type == WireType.Varint: purchasable = r.ReadBool(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxPlan(id, title, days, price, currency, ent, purchasable);
    }

    /// <summary>
    /// Writes each plan as a nested field-1 message whose own field 6 holds nested entitlements, so
    /// the entitlements sit two levels deep.
    /// </summary>
    public static byte[] EncodePlansList(IEnumerable<FmpxPlan> plans)
    {
        var w = new ProtoWriter();
        foreach (var p in plans)
            w.Message(1, new ProtoWriter().String(1, p.PlanId).String(2, p.Title)
                .UInt(3, p.PeriodDays).Int(4, p.PriceMinor).String(5, p.Currency)
                .Message(6, EncodeEntitlements(p.Entitlements)).Bool(7, p.Purchasable).ToArray());
        return w.ToArray();
    }

    public static byte[] EncodeDomainInfoRequest(uint ctx) =>
        new ProtoWriter().UInt(1, ctx).ToArray();

    /// <summary>
    /// Reads the ctx from field 1, unlike most response decoders here. The signed fields 5, 6, 9
    /// and 11 are read with ReadInt64, and the day and year counts are then narrowed to int.
    /// </summary>
    public static FmpxDomainInfo DecodeDomainInfo(ReadOnlySpan<byte> data)
    {
        uint ctx = 0;
        string domain = "", blockReason = "", currency = "";
        bool found = false, expired = false, renewable = false, mailboxBlocked = false;
        var state = FmpxDomainState.Unspecified;
        long expiresAt = 0, priceMinor = 0;
        int daysLeft = 0, periodYears = 0;
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1 when r.Type == WireType.Varint: ctx = (uint)r.ReadVarint(); break;
                case 2 when r.Type == WireType.LengthDelimited: domain = r.ReadString(); break;
                case 3 when r.Type == WireType.Varint: found = r.ReadBool(); break;
                case 4 when r.Type == WireType.Varint: state = (FmpxDomainState)r.ReadVarint(); break;
                case 5 when r.Type == WireType.Varint: expiresAt = r.ReadInt64(); break;
                // In the default unchecked context the int cast keeps only the low 32 bits, so an
                // out-of-range value changes silently instead of failing.
                case 6 when r.Type == WireType.Varint: daysLeft = (int)r.ReadInt64(); break;
                case 7 when r.Type == WireType.Varint: expired = r.ReadBool(); break;
                case 8 when r.Type == WireType.Varint: renewable = r.ReadBool(); break;
                case 9 when r.Type == WireType.Varint: priceMinor = r.ReadInt64(); break;
                case 10 when r.Type == WireType.LengthDelimited: currency = r.ReadString(); break;
                case 11 when r.Type == WireType.Varint: periodYears = (int)r.ReadInt64(); break;
                case 12 when r.Type == WireType.Varint: mailboxBlocked = r.ReadBool(); break;
                case 13 when r.Type == WireType.LengthDelimited: blockReason = r.ReadString(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxDomainInfo(ctx, domain, found, state, expiresAt, daysLeft, expired, renewable,
            priceMinor, currency, periodYears, mailboxBlocked, blockReason);
    }

    /// <summary>
    /// Signed values are written with Int and unsigned ones with UInt, matching DecodeDomainInfo's
    /// choice of ReadInt64 or ReadVarint field for field.
    /// </summary>
    public static byte[] EncodeDomainInfo(uint ctx, FmpxDomainInfo d) =>
        new ProtoWriter()
            .UInt(1, ctx).String(2, d.Domain).Bool(3, d.Found).UInt(4, (ulong)d.State)
            .Int(5, d.ExpiresAtUnix).Int(6, d.DaysLeft).Bool(7, d.Expired).Bool(8, d.Renewable)
            .Int(9, d.RenewPriceMinor).String(10, d.RenewCurrency).Int(11, d.RenewPeriodYears)
            .Bool(12, d.MailboxBlocked).String(13, d.BlockReason)
            .ToArray();

    public static byte[] EncodeDomainRenewRequest(uint ctx, string clientRequestId) =>
        new ProtoWriter().UInt(1, ctx).String(2, clientRequestId).ToArray();

    /// <summary>
    /// Returns only the client request id from field 2, and the ctx in field 1 is skipped. A
    /// repeated field 2 keeps its last value, and an absent one yields an empty string.
    /// </summary>
    public static string DecodeDomainRenewRequest(ReadOnlySpan<byte> data)
    {
        var id = "";
        var r = new ProtoReader(data);
        while (r.Next())
        {
            if (r.Field == 2 && r.Type == WireType.LengthDelimited) { id = r.ReadString(); continue; }
            r.Skip();
        }
        return id;
    }

    /// <summary>
    /// Field 1 holds the ctx written by EncodeDomainRenewSession and is skipped; fields 2 to 9 fill
    /// the session. The expiry is read unsigned, while the amount and period are read signed,
    /// matching UInt versus Int in the encoder.
    /// </summary>
    public static FmpxDomainRenewSession DecodeDomainRenewSession(ReadOnlySpan<byte> data)
    {
        string order = "", domain = "", url = "", currency = "";
        var state = FmpxPaymentState.Unspecified;
        ulong expires = 0;
        long amount = 0;
        int period = 0;
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 2 when r.Type == WireType.LengthDelimited: order = r.ReadString(); break;
                case 3 when r.Type == WireType.LengthDelimited: domain = r.ReadString(); break;
                case 4 when r.Type == WireType.LengthDelimited: url = r.ReadString(); break;
                case 5 when r.Type == WireType.Varint: state = (FmpxPaymentState)r.ReadVarint(); break;
                case 6 when r.Type == WireType.Varint: expires = r.ReadVarint(); break;
                case 7 when r.Type == WireType.Varint: amount = r.ReadInt64(); break;
                case 8 when r.Type == WireType.LengthDelimited: currency = r.ReadString(); break;
                case 9 when r.Type == WireType.Varint: period = (int)r.ReadInt64(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxDomainRenewSession(order, domain, url, state, expires, amount, currency, period);
    }

    /// <summary>
    /// The ctx takes field 1, which moves the order id to field 2. In EncodePaymentSession, which
    /// has no ctx, the order id is field 1.
    /// </summary>
    public static byte[] EncodeDomainRenewSession(uint ctx, FmpxDomainRenewSession s) =>
        new ProtoWriter()
            .UInt(1, ctx).String(2, s.OrderId).String(3, s.Domain).String(4, s.PaymentUrl)
            .UInt(5, (ulong)s.State).UInt(6, s.ExpiresAtMs).Int(7, s.AmountMinor)
            .String(8, s.Currency).Int(9, s.PeriodYears)
            .ToArray();

    // ── Payment sessions ──
    public static byte[] EncodePaymentSessionCreate(uint ctx, string planId, string clientRequestId) =>
        new ProtoWriter().UInt(1, ctx).String(2, planId).String(3, clientRequestId).ToArray();

    /// <summary>
    /// Returns the plan id and the client request id from fields 2 and 3; the ctx in field 1 is
    /// dropped. Missing fields yield empty strings.
    /// </summary>
    public static (string PlanId, string Crid) DecodePaymentSessionCreate(ReadOnlySpan<byte> data)
    {
        string plan = "", crid = "";
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 2 when r.Type == WireType.LengthDelimited: plan = r.ReadString(); break;
                case 3 when r.Type == WireType.LengthDelimited: crid = r.ReadString(); break;
                default: r.Skip(); break;
            }
        }
        return (plan, crid);
    }

    /// <summary>
    /// Field 1 is the order id because EncodePaymentSession writes no ctx. Field 6 is neither
    /// written nor read, so the amount sits at field 7.
    /// </summary>
    public static FmpxPaymentSession DecodePaymentSession(ReadOnlySpan<byte> data)
    {
        string order = "", plan = "", url = "", currency = "";
        var state = FmpxPaymentState.Unspecified;
        ulong expires = 0;
        long amount = 0;
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1 when r.Type == WireType.LengthDelimited: order = r.ReadString(); break;
                case 2 when r.Type == WireType.LengthDelimited: plan = r.ReadString(); break;
                case 3 when r.Type == WireType.LengthDelimited: url = r.ReadString(); break;
                case 4 when r.Type == WireType.Varint: state = (FmpxPaymentState)r.ReadVarint(); break;
                case 5 when r.Type == WireType.Varint: expires = r.ReadVarint(); break;
                case 7 when r.Type == WireType.Varint: amount = r.ReadInt64(); break;
                case 8 when r.Type == WireType.LengthDelimited: currency = r.ReadString(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxPaymentSession(order, plan, url, state, expires, amount, currency);
    }

    /// <summary>
    /// Writes no ctx, so the order id is field 1, unlike EncodePaymentStatus and
    /// EncodeDomainRenewSession.
    /// </summary>
    public static byte[] EncodePaymentSession(FmpxPaymentSession s) =>
        new ProtoWriter()
            .String(1, s.OrderId).String(2, s.PlanId).String(3, s.PaymentUrl)
            .UInt(4, (ulong)s.State).UInt(5, s.ExpiresAtMs).Int(7, s.AmountMinor).String(8, s.Currency)
            .ToArray();

    /// <summary>
    /// Same two-field shape as EncodeQueueRequest, with the ctx in field 1 and the order id in
    /// field 2.
    /// </summary>
    public static byte[] EncodePaymentStatusRequest(uint ctx, string orderId) =>
        new ProtoWriter().UInt(1, ctx).String(2, orderId).ToArray();

    /// <summary>
    /// Field 1 is the ctx written by EncodePaymentStatus and is skipped. The reason defaults to
    /// empty, and the state stays Unspecified when field 4 is missing.
    /// </summary>
    public static FmpxPaymentStatus DecodePaymentStatus(ReadOnlySpan<byte> data)
    {
        string order = "", plan = "", reason = "", currency = "";
        var state = FmpxPaymentState.Unspecified;
        ulong updated = 0;
        long amount = 0;
        var r = new ProtoReader(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 2 when r.Type == WireType.LengthDelimited: order = r.ReadString(); break;
                case 3 when r.Type == WireType.LengthDelimited: plan = r.ReadString(); break;
                case 4 when r.Type == WireType.Varint: state = (FmpxPaymentState)r.ReadVarint(); break;
                case 5 when r.Type == WireType.LengthDelimited: reason = r.ReadString(); break;
                case 6 when r.Type == WireType.Varint: updated = r.ReadVarint(); break;
                case 7 when r.Type == WireType.Varint: amount = r.ReadInt64(); break;
                case 8 when r.Type == WireType.LengthDelimited: currency = r.ReadString(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxPaymentStatus(order, plan, state, reason, updated, amount, currency);
    }

    /// <summary>
    /// Mirrors DecodePaymentStatus with the ctx prepended. The amount goes through Int and the
    /// update time through UInt, matching ReadInt64 and ReadVarint on the read side.
    /// </summary>
    public static byte[] EncodePaymentStatus(uint ctx, FmpxPaymentStatus s) =>
        new ProtoWriter()
            .UInt(1, ctx).String(2, s.OrderId).String(3, s.PlanId).UInt(4, (ulong)s.State)
            .String(5, s.Reason).UInt(6, s.UpdatedAtMs).Int(7, s.AmountMinor).String(8, s.Currency)
            .ToArray();
}
