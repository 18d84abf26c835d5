using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welvarex.Notifications.Contracts;

/// <summary>The wire format both ends share: UTF-8 JSON lines, camelCase, enums by name, like every other JSON
/// of the notification subsystem.</summary>
public static class PipeFraming
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static StreamReader CreateReader(Stream stream) =>
        new(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, leaveOpen: true);

    public static async Task WriteAsync(Stream stream, PipeMessage message, CancellationToken cancellationToken = default)
    {
        // JSON escapes newlines inside strings, so a line is always exactly one message.
        byte[] line = [.. JsonSerializer.SerializeToUtf8Bytes(message, Options), (byte)'\n'];
        await stream.WriteAsync(line, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The next message, or null at the end of the stream. Lines that are not a known message
    /// (an unknown type, a missing or misplaced discriminator, broken JSON) are skipped.</summary>
    public static async Task<PipeMessage?> ReadAsync(TextReader reader, CancellationToken cancellationToken = default)
    {
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            try
            {
                if (JsonSerializer.Deserialize<PipeMessage>(line, Options) is { } message) return message;
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
            }
        }
        return null;
    }
}
