using Welvarex.Core.DTOs;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// The outcome of a start or status request as it came off the wire.
/// </summary>
/// <param name="Ok">Whether the request was accepted at all.</param>
/// <param name="Reason">Lower-case refusal reason; empty when none was given.</param>
/// <param name="RetryAfterSeconds">Suggested wait when a reason is rate_limited.</param>
/// <param name="RegistrationId">Identifier of the registration, empty when none was created.</param>
/// <param name="Address">Mailbox address under registration ("user@domain").</param>
/// <param name="PaymentUrl">External payment page URL.</param>
/// <param name="AmountMinor">Price in the smallest currency unit.</param>
/// <param name="Currency">Three-letter currency code.</param>
/// <param name="ExpiresUnix">Unix time when the registration expires; zero when unknown.</param>
/// <param name="State">Lower-case state string from the switchboard.</param>
public sealed record FmpxRegisterResult(
    bool Ok,
    string Reason,
    int RetryAfterSeconds,
    string RegistrationId,
    string Address,
    string PaymentUrl,
    long AmountMinor,
    string Currency,
    long ExpiresUnix,
    string State);

/// <summary>
/// Body codecs for the FMPX REGISTER conversation. Field numbers and wire types are the
/// whole contract.
/// </summary>
public static class FmpxRegisterMessages
{
    /// <summary>
    /// Encodes a REGISTER_START request body from the caller's form input.
    /// </summary>
    /// <param name="r">The registration request.</param>
    /// <returns>The encoded body bytes ready to wrap in an FMPX frame.</returns>
    public static byte[] EncodeStart(RegistrationRequest r) =>
        new ProtoWriter()
            .String(1, r.Username)
            .String(2, r.Domain)
            .String(3, r.Password)
            .String(4, r.PersonalEmail)
            .String(5, r.ActivationType)
            .ToArray();

    /// <summary>
    /// Encodes a REGISTER_STATUS request body naming an existing registration.
    /// </summary>
    /// <param name="registrationId">Identifier of the registration to inspect.</param>
    /// <returns>The encoded body bytes.</returns>
    public static byte[] EncodeStatus(string registrationId) =>
        new ProtoWriter().String(1, registrationId).ToArray();

    /// <summary>
    /// Decodes a REGISTER_INFO reply, ignoring unknown fields for forward compatibility.
    /// </summary>
    /// <param name="data">The reply body.</param>
    /// <returns>The decoded availability information.</returns>
    public static FmpxRegisterInfo DecodeInfo(ReadOnlySpan<byte> data)
    {
        // Defaults stand when the reply omits a field: registration reads as closed and both lists
        // stay empty.
        var enabled = false;
        var domains = new List<string>();
        var plans = new List<FmpxRegisterPlan>();

        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            // Matching on field and wire type together means a known field number arriving with an
            // unexpected wire type falls through to Skip instead of being misread.
            switch (reader.Field, reader.Type)
            {
                case (1, WireType.Varint): enabled = reader.ReadBool(); break;
                // Field 2 repeats: every occurrence appends one domain, in wire order.
                case (2, WireType.LengthDelimited): domains.Add(reader.ReadString()); break;
                // Field 3 repeats too; each occurrence is a nested plan message decoded from its
                // own length-delimited bytes.
                case (3, WireType.LengthDelimited): plans.Add(DecodePlan(reader.ReadBytes())); break;
                default: reader.Skip(); break;
            }
        }

        // An empty body yields a disabled result with no domains and no plans.
        return new FmpxRegisterInfo(enabled, domains, plans);
    }

    /// <summary>
    /// Decodes one activation plan sub-message.
    /// </summary>
    /// <param name="data">The plan sub-message bytes.</param>
    /// <returns>The decoded plan.</returns>
    private static FmpxRegisterPlan DecodePlan(ReadOnlySpan<byte> data)
    {
        // A plan that omits a field keeps an empty string or a zero amount here.
        var type = string.Empty;
        var currency = string.Empty;
        var period = string.Empty;
        long amount = 0;

        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field, reader.Type)
            {
                case (1, WireType.LengthDelimited): type = reader.ReadString(); break;
                case (2, WireType.Varint): amount = (long)reader.ReadVarint(); break;
                case (3, WireType.LengthDelimited): currency = reader.ReadString(); break;
                case (4, WireType.LengthDelimited): period = reader.ReadString(); break;
                default: reader.Skip(); break;
            }
        }

        return new FmpxRegisterPlan(type, amount, currency, period);
    }

    /// <summary>
    /// Decodes a REGISTER_START/STATUS reply, ignoring unknown fields for forward compatibility.
    /// </summary>
    /// <param name="data">The reply body.</param>
    /// <returns>The decoded result.</returns>
    public static FmpxRegisterResult DecodeResult(ReadOnlySpan<byte> data)
    {
        // Absent fields keep these defaults, and Map reads them: a zero expiry means no expiry
        // time, an empty state falls back on Ok, and a missing ok reads as refused.
        var ok = false;
        var reason = string.Empty;
        var registrationId = string.Empty;
        var address = string.Empty;
        var paymentUrl = string.Empty;
        var currency = string.Empty;
        var state = string.Empty;
        var retry = 0;
        long amount = 0;
        long expires = 0;

        var reader = new ProtoReader(data);
        while (reader.Next())
        {
            switch (reader.Field, reader.Type)
            {
                // Each case assigns, so when a scalar field repeats, the last occurrence wins.
                case (1, WireType.Varint): ok = reader.ReadBool(); break;
                case (2, WireType.LengthDelimited): reason = reader.ReadString(); break;
                case (3, WireType.Varint): retry = (int)reader.ReadVarint(); break;
                case (4, WireType.LengthDelimited): registrationId = reader.ReadString(); break;
                case (5, WireType.LengthDelimited): address = reader.ReadString(); break;
                case (6, WireType.LengthDelimited): paymentUrl = reader.ReadString(); break;
                case (7, WireType.Varint): amount = (long)reader.ReadVarint(); break;
                case (8, WireType.LengthDelimited): currency = reader.ReadString(); break;
                case (9, WireType.Varint): expires = (long)reader.ReadVarint(); break;
                case (10, WireType.LengthDelimited): state = reader.ReadString(); break;
                default: reader.Skip(); break;
            }
        }

        // Arguments follow field numbers 1 to 10, which matches the record's parameter order.
        return new FmpxRegisterResult(ok, reason, retry, registrationId, address, paymentUrl, amount, currency, expires, state);
    }
}
