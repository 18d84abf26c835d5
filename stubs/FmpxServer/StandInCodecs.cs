// Stand-in for the FMPX server (the vendor's own server, which can't be had): the server-side codecs
// the client lacks (request decoders, a few reply encoders), and the TOTP codes its 2FA checks.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Welvarex.Infrastructure.Fmpx;

namespace FmpxStandIn;

/// <summary>
/// Reads any request body by field number, for the requests the client's codecs have no server-side
/// decoder for. A single field read twice keeps the last value, as the client's decoders do.
/// </summary>
sealed class Fields
{
    private readonly List<(int Field, ulong Number, byte[]? Bytes)> _items = [];

    public Fields(ReadOnlySpan<byte> data)
    {
        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            if (reader.Type == WireType.Varint) _items.Add((reader.Field, reader.ReadVarint(), null));
            else if (reader.Type == WireType.LengthDelimited) _items.Add((reader.Field, 0, reader.ReadBytes().ToArray()));
            else reader.Skip();
        }
    }

    public bool Has(int field) => _items.Exists(i => i.Field == field);
    public ulong UInt(int field) => _items.LastOrDefault(i => i.Field == field && i.Bytes is null).Number;
    public long Int(int field) => unchecked((long)UInt(field));
    public bool Bool(int field) => UInt(field) != 0;
    public byte[] Bytes(int field) => _items.LastOrDefault(i => i.Field == field && i.Bytes is not null).Bytes ?? [];
    public string Str(int field) => Encoding.UTF8.GetString(Bytes(field));
}

/// <summary>The reply encoders the client has only decoders for.</summary>
static class ServerMessages
{
    public static byte[] AttachEndResult(string uploadId, ulong size) =>
        new ProtoWriter().String(1, uploadId).UInt(2, size).ToArray();

    public static byte[] RegisterInfo(bool enabled, IEnumerable<string> domains, IEnumerable<FmpxRegisterPlan> plans)
    {
        var w = new ProtoWriter().Bool(1, enabled).Strings(2, domains);
        foreach (var p in plans)
            w.Message(3, new ProtoWriter().String(1, p.Type).UInt(2, (ulong)p.AmountMinor).String(3, p.Currency).String(4, p.Period).ToArray());
        return w.ToArray();
    }

    public static byte[] RegisterResult(FmpxRegisterResult r) =>
        new ProtoWriter().Bool(1, r.Ok).String(2, r.Reason).UInt(3, (ulong)Math.Max(0, r.RetryAfterSeconds))
            .String(4, r.RegistrationId).String(5, r.Address).String(6, r.PaymentUrl).UInt(7, (ulong)r.AmountMinor)
            .String(8, r.Currency).UInt(9, (ulong)r.ExpiresUnix).String(10, r.State).ToArray();

    /// <summary>LoginApproval: id=1 (varint), device=2, ip=3, country=4, os=5, browser=6, requested_at_ms=7,
    /// expires_at_ms=8, code=9, the layout of the client's DecodeLoginApproval.</summary>
    public static byte[] LoginApproval(Approval a) =>
        new ProtoWriter().UInt(1, a.Id).String(2, a.DeviceName).String(3, a.Ip).String(5, a.Platform)
            .String(6, "Welvarex desktop").Int(7, a.CreatedMs).Int(8, a.ExpiresMs).String(9, a.Code).ToArray();

    public static byte[] List(IEnumerable<byte[]> items)
    {
        var w = new ProtoWriter();
        foreach (var item in items)
            w.Message(1, item);
        return w.ToArray();
    }

    public static byte[] Transaction(FmpxPaymentTransaction t) =>
        new ProtoWriter().String(1, t.Id).String(2, t.Plan).String(3, t.Description).String(4, t.Amount)
            .String(5, t.Currency).String(6, t.Status).String(7, t.Provider).UInt(8, t.CreatedAtMs).UInt(9, t.PaidAtMs)
            .Bool(10, t.AutoRenew).Bool(11, t.CanCancel).UInt(12, t.CancelAvailableAtMs).ToArray();
}

/// <summary>RFC 6238 codes: HMAC-SHA1, 6 digits, 30-second steps, one step of clock skew allowed.</summary>
static class Totp
{
    public static bool Verify(byte[] key, string code)
    {
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        return Enumerable.Range(-1, 3).Any(d => Code(key, step + d) == code.Trim());
    }

    private static string Code(byte[] key, long step)
    {
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        var hash = HMACSHA1.HashData(key, counter);
        var value = (BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0xF)) & 0x7FFFFFFF) % 1_000_000;
        return value.ToString("D6");
    }

    public static string Base32(byte[] data)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var text = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            for (bits += 8; bits >= 5; bits -= 5)
                text.Append(alphabet[(buffer >> (bits - 5)) & 31]);
        }
        if (bits > 0)
            text.Append(alphabet[(buffer << (5 - bits)) & 31]);
        return text.ToString();
    }
}

/// <summary>A request refused with an FMPX error reply: the code and the reason the client compares.</summary>
sealed class Refusal(FmpxErrorCode code, string reason) : Exception(reason)
{
    public FmpxErrorCode Code { get; } = code;
    public string Reason { get; } = reason;
}
