using System.Buffers.Binary;

namespace Welvarex.Infrastructure.Fmpx;

// Frame layout (this project's own design; both the client and the stand-in server follow it).
// Every frame is a 16-byte big-endian header followed by the payload, a protobuf body:
//
//   offset  size  field
//   0       4     magic, ASCII "FMPX" (0x464D5058)         anything else   -> BadMagic
//   4       1     version, 1                              anything else   -> BadVersion
//   5       1     flags, FmpxFlags (Response 1, Error 2)  any other bit   -> BadFlags
//   6       2     opcode, FmpxOpcode
//   8       4     stream id: a request's id, chosen by the client, non-zero; 0 on server pushes
//   12      4     payload length in bytes                 over the limit  -> FrameTooBig
//   16      n     payload
//
// A reply carries the Response flag and echoes its request's stream id; its opcode is the reply's
// own (HelloAck, AuthOk, Pong, ChangePasswordResult, AttachData) or else the request's. An error
// reply is Response|Error with opcode Error and an FmpxMessages.EncodeError body. A frame without
// the Response flag is a server push. Ack gets no reply.

/// <summary>Прапорці заголовка кадру FMPX.</summary>
[Flags]
public enum FmpxFlags : byte
{
    /// <summary>
    /// Bit values, so Response | Error gives 3.
    /// </summary>
    None = 0,
    Response = 1,
    Error = 2,
}

/// <summary>Коди операцій кадру FMPX.</summary>
public enum FmpxOpcode : ushort
{
    /// <summary>
    /// Values are grouped in numeric ranges by area, but listing order doesn't follow numeric order
    /// (LoginApproval* at 280 sits after 291). Add new codes by number and check that no value
    /// repeats, since C# accepts duplicate enum values silently.
    /// </summary>
    Hello = 1,
    HelloAck = 2,
    Auth = 3,
    AuthOk = 4,
    Ping = 5,
    Pong = 6,
    Error = 7,
    Goodbye = 8,
    Sync = 16,
    Ack = 17,
    MailNew = 18,
    FetchMail = 32,
    SendMail = 33,
    AttachBegin = 34,
    AttachChunk = 35,
    FetchAttachment = 36,
    AttachData = 37,
    SessionInfo = 48,
    SessionRevoked = 49,
    SessionExpired = 50,
    ReauthRequired = 51,
    RecoveryStart = 54,
    RecoveryFinish = 55,
    LoginApprovalStatus = 56,
    RegisterInfo = 57,
    RegisterStart = 58,
    RegisterStatus = 59,
    ChangePassword = 256,
    ChangePasswordResult = 257,
    Status2Fa = 272,
    Enable2Fa = 273,
    Confirm2Fa = 274,
    Disable2Fa = 275,
    Verify2Fa = 276,
    GetRecoveryEmail = 288,
    RequestRecoveryEmail = 289,
    ConfirmRecoveryEmail = 290,
    RemoveRecoveryEmail = 291,
    LoginApprovalList = 280,
    LoginApprovalDecide = 281,
    LoginApprovalPush = 282,
    AccountSelect = 352,
    AccountDeselect = 353,
    OutboxSubmit = 512,
    OutboxStatus = 513,
    OutboxList = 514,
    OutboxRetry = 515,
    OutboxCancel = 516,
    SendLimitsGet = 517,
    SenderIdentitiesList = 518,
    OutboxStatusChanged = 528,
    SubGet = 1024,
    SubPlansList = 1025,
    SubChanged = 1040,
    PaySessionCreate = 1280,
    PayStatusGet = 1281,
    PayHistory = 1282,
    PayTransactions = 1284,
    PayCancelSubscription = 1285,
    DomainInfoGet = 1056,
    DomainRenewCreate = 1057,
    PayStatusChanged = 1296,
}

/// <summary>Порушення формату кадру.</summary>
public enum FmpxViolation
{
    /// <summary>
    /// BadMagic is zero, so a default FmpxViolation reads as BadMagic.
    /// </summary>
    BadMagic = 0,
    BadVersion = 1,
    BadFlags = 2,
    FrameTooBig = 3,
}

/// <summary>One FMPX frame: header fields and the payload, read and written by the layout above.</summary>
public sealed record FmpxFrame(FmpxOpcode Opcode, FmpxFlags Flags, uint StreamId, byte[] Payload)
{
    public const uint Magic = 0x464D5058;
    public const byte Version = 1;
    public const int HeaderSize = 16;

    public static FmpxFrame Request(FmpxOpcode opcode, uint streamId, byte[] payload) =>
        new(opcode, FmpxFlags.None, streamId, payload);

    public bool IsResponse => (Flags & FmpxFlags.Response) != 0;

    public bool IsError => (Flags & FmpxFlags.Error) != 0;

    /// <summary>Writes header and payload with one write, so frames from several writers never interleave
    /// as long as the writers take turns.</summary>
    public async Task WriteAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[HeaderSize + Payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(buffer, Magic);
        buffer[4] = Version;
        buffer[5] = (byte)Flags;
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(6), (ushort)Opcode);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(8), StreamId);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(12), (uint)Payload.Length);
        Payload.CopyTo(buffer, HeaderSize);
        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the next frame, or null when the stream ends cleanly between frames. A stream that ends
    /// inside a frame throws EndOfStreamException; a header that breaks the layout throws
    /// FmpxProtocolException before any of its payload is read.
    /// </summary>
    public static async Task<FmpxFrame?> ReadAsync(Stream stream, int maxPayloadBytes, CancellationToken cancellationToken)
    {
        var header = new byte[HeaderSize];
        var read = await stream.ReadAtLeastAsync(header, HeaderSize, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        if (read == 0)
            return null;
        if (read < HeaderSize)
            throw new EndOfStreamException("The FMPX connection ended inside a frame header.");

        if (BinaryPrimitives.ReadUInt32BigEndian(header) != Magic)
            throw new FmpxProtocolException(FmpxViolation.BadMagic, "The peer did not send an FMPX frame.");
        if (header[4] != Version)
            throw new FmpxProtocolException(FmpxViolation.BadVersion, $"Unsupported FMPX version {header[4]}.");
        if ((header[5] & ~(int)(FmpxFlags.Response | FmpxFlags.Error)) != 0)
            throw new FmpxProtocolException(FmpxViolation.BadFlags, $"Unknown FMPX frame flags 0x{header[5]:X2}.");
        var length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(12));
        if (length > (uint)maxPayloadBytes)
            throw new FmpxProtocolException(FmpxViolation.FrameTooBig,
                $"An FMPX frame of {length} bytes exceeds the limit of {maxPayloadBytes}.");

        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return new FmpxFrame((FmpxOpcode)BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(6)), (FmpxFlags)header[5],
            BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8)), payload);
    }
}
