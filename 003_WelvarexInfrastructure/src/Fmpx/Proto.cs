using System.Buffers;
using System.Text;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// The minimal protobuf encoder the FMPX message bodies are written with. Scalars, strings and
/// bytes equal to their default (0, false, "" or empty) are omitted, as protobuf 3 does, and the
/// decoders read an absent field as that default. Null strings and lists are skipped. Repeated
/// strings and sub-messages are always written, even when empty.
/// </summary>
public sealed class ProtoWriter
{
    private readonly ArrayBufferWriter<byte> _buffer = new();

    public ProtoWriter UInt(int field, ulong value)
    {
        if (value != 0)
        {
            Tag(field, WireType.Varint);
            Varint(value);
        }
        return this;
    }

    /// <summary>
    /// A plain two's-complement varint, not zigzag: -1 takes ten bytes and reads back through
    /// <see cref="ProtoReader.ReadInt64"/>.
    /// </summary>
    public ProtoWriter Int(int field, long value) => UInt(field, unchecked((ulong)value));

    public ProtoWriter Bool(int field, bool value) => UInt(field, value ? 1UL : 0UL);

    public ProtoWriter String(int field, string? value) =>
        string.IsNullOrEmpty(value) ? this : Delimited(field, Encoding.UTF8.GetBytes(value));

    public ProtoWriter Strings(int field, IEnumerable<string>? values)
    {
        foreach (var value in values ?? [])
            Delimited(field, Encoding.UTF8.GetBytes(value ?? string.Empty));
        return this;
    }

    public ProtoWriter Bytes(int field, ReadOnlySpan<byte> value) => value.IsEmpty ? this : Delimited(field, value);

    public ProtoWriter Message(int field, byte[] message) => Delimited(field, message);

    public byte[] ToArray() => _buffer.WrittenSpan.ToArray();

    private ProtoWriter Delimited(int field, ReadOnlySpan<byte> value)
    {
        Tag(field, WireType.LengthDelimited);
        Varint((ulong)value.Length);
        _buffer.Write(value);
        return this;
    }

    private void Tag(int field, WireType type) => Varint(((ulong)(uint)field << 3) | (uint)type);

    private void Varint(ulong value)
    {
        var span = _buffer.GetSpan(10);
        var n = 0;
        while (value >= 0x80)
        {
            span[n++] = (byte)(value | 0x80);
            value >>= 7;
        }
        span[n++] = (byte)value;
        _buffer.Advance(n);
    }
}

/// <summary>
/// The matching decoder: <see cref="Next"/> reads a field key, then the caller reads that field's
/// value with the method that fits its wire type, or skips it.
/// </summary>
public ref struct ProtoReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _position;

    public ProtoReader(ReadOnlySpan<byte> data)
    {
        _data = data;
    }

    public int Field { get; private set; }

    public WireType Type { get; private set; }

    /// <summary>
    /// False at the end of the data. Wire types 3 and 4 (groups) and the unassigned 6 and 7 are
    /// not FMPX and throw, as does field number 0.
    /// </summary>
    public bool Next()
    {
        if (_position >= _data.Length)
            return false;
        var key = Varint();
        var type = (int)(key & 7);
        if (type is 3 or 4 or > 5 || key >> 3 is 0 or > int.MaxValue)
            throw new ProtoFormatException($"Unsupported protobuf field key {key}.");
        Field = (int)(key >> 3);
        Type = (WireType)type;
        return true;
    }

    public ulong ReadVarint() => Varint();

    public long ReadInt64() => unchecked((long)Varint());

    public bool ReadBool() => Varint() != 0;

    public string ReadString() => Encoding.UTF8.GetString(ReadBytes());

    /// <summary>A slice of the input: copy it if it must outlive the buffer.</summary>
    public ReadOnlySpan<byte> ReadBytes()
    {
        var length = Varint();
        if (length > (ulong)(_data.Length - _position))
            throw new ProtoFormatException("A length-delimited protobuf field runs past the end of the data.");
        var value = _data.Slice(_position, (int)length);
        _position += (int)length;
        return value;
    }

    public void Skip()
    {
        switch (Type)
        {
            case WireType.Varint: Varint(); break;
            case WireType.Fixed64: Advance(8); break;
            case WireType.LengthDelimited: ReadBytes(); break;
            case WireType.Fixed32: Advance(4); break;
        }
    }

    private void Advance(int count)
    {
        if (count > _data.Length - _position)
            throw new ProtoFormatException("A fixed-size protobuf field runs past the end of the data.");
        _position += count;
    }

    private ulong Varint()
    {
        ulong value = 0;
        for (var shift = 0; shift < 70; shift += 7)
        {
            if (_position >= _data.Length)
                throw new ProtoFormatException("A protobuf varint runs past the end of the data.");
            var b = _data[_position++];
            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80)
                return value;
        }
        throw new ProtoFormatException("A protobuf varint is longer than ten bytes.");
    }
}

/// <summary>A message body that is not valid protobuf: the peer did not speak FMPX.</summary>
public sealed class ProtoFormatException(string message) : FormatException(message);
