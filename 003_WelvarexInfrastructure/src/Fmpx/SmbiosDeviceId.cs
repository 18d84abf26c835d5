using System.Security.Cryptography;
using System.Text;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// The FMPX <c>device_id</c>, derived from firmware identifiers read from the raw SMBIOS table.
/// </summary>
public static class SmbiosDeviceId
{
    /// <summary>Context string folded into the UUID: same machine, different device id than another client.</summary>
    private const string Context = "welvarex-fmpx-device-v1";

    /// <summary>
    /// Firmware placeholder values that identify no particular machine, so they are not
    /// treated as a usable serial.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "default string", "to be filled by o.e.m.", "none", "n/a",
        "not specified", "not applicable", "system serial number",
        "base board serial number", "unknown", "0", "123456789", "1234567890",
    };

    /// <summary>
    /// Parses a raw SMBIOS table (the concatenated 8-byte header + formatted area +
    /// string-set records returned by <c>GetSystemFirmwareTable('RSMB')</c>) and returns the device id.
    /// Returns <c>null</c> when the firmware exposes nothing usable.
    /// </summary>
    public static string? FromRawTable(ReadOnlySpan<byte> raw)
    {
        // The 8-byte header comes first and holds the table length at bytes 4..8, so a shorter
        // buffer yields no id.
        if (raw.Length < 8)
        {
            return null;
        }
        // The declared length is capped at the bytes actually present, so an oversized header
        // value cannot slice past the buffer.
        int tableLength = (int)Math.Min(BitConverter.ToUInt32(raw[4..8]), (uint)(raw.Length - 8));
        var table = raw.Slice(8, tableLength);

        // Fields not found stay empty but still take their slot in the joined string, so the
        // separator positions never shift.
        string biosSerial = string.Empty;
        string boardSerial = string.Empty;
        string chassisSerial = string.Empty;
        string productUuid = string.Empty;

        int offset = 0;
        while (offset + 4 <= table.Length)
        {
            byte type = table[offset];
            byte length = table[offset + 1];
            // Values read before the break are kept and still feed the id.
            if (type == 0x7F || length < 4 || offset + length > table.Length)
            {
                break; // end-of-table marker or corrupt record: stop walking
            }
            // The string set follows the formatted area and ends at a double zero; without one,
            // the scan stops at the last byte.
            int strEnd = offset + length;
            while (strEnd + 1 < table.Length && (table[strEnd] != 0 || table[strEnd + 1] != 0))
            {
                strEnd++;
            }
            var strings = Encoding.ASCII.GetString(table.Slice(offset + length, Math.Min(strEnd, table.Length) - (offset + length)))
                .Split('\0');

            // A length of at least 0x19 means the 16 bytes from offset 8 lie inside this record.
            if (type == 1 && length >= 0x19)
            {
                var uuid = table.Slice(offset + 8, 16);
                // An all-zero or all-ones UUID is a firmware placeholder, never unique.
                if (!uuid.ContainsAnyExcept((byte)0) || !uuid.ContainsAnyExcept((byte)0xFF))
                {
                    uuid = default;
                }
                productUuid = uuid.IsEmpty ? string.Empty : Convert.ToHexString(uuid);
            }
            else if (type == 2 && length >= 8)
            {
                biosSerial = StringAt(strings, table[offset + 4]);
                boardSerial = StringAt(strings, table[offset + 5]);
                chassisSerial = StringAt(strings, table[offset + 7]);
            }
            // Skips the double zero. A record without strings is followed directly by 00 00, so
            // the next record starts two bytes after its formatted area.
            offset = strEnd + 2;
        }

        bool boardUsable = !Placeholders.Contains(chassisSerial);
        // A placeholder here with no UUID gives null, even when the other serials were read.
        if (!boardUsable && productUuid.Length == 0)
        {
            return null;
        }

        // The context, the field order and the separator all feed the hash, so changing any of
        // them changes every device id.
        string joined = string.Join('|', Context, biosSerial, boardSerial,
            boardUsable ? chassisSerial : string.Empty, productUuid);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        // Sets the UUID version nibble to 5, e.g. 0xA3 becomes 0x53.
        digest[6] = (byte)((digest[6] & 0x0F) | 0x50);
        // Sets the variant bits to 10, e.g. 0xFF becomes 0xBF.
        digest[8] = (byte)((digest[8] & 0x3F) | 0x80);
        string hex = Convert.ToHexString(digest[..16]).ToLowerInvariant();
        // Only the first 16 digest bytes are used, printed as 8-4-4-4-12 lowercase hex.
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>The 1-based SMBIOS string reference: 0 means "no string"; out of range is ignored too.</summary>
    private static string StringAt(string[] strings, int index)
        => index <= 0 || index > strings.Length ? string.Empty : strings[index - 1].Trim();
}
