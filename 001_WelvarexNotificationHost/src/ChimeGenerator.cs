/*
 * Synthesizes a two-note bell chime into a sample buffer, then writes it out as a 16-bit mono PCM
 * WAV file in memory and returns the bytes.
 */
namespace Welvarex.NotificationHost;

/// <summary>fallback chime when the built-in sound is missing</summary>
internal static class ChimeGenerator
{
    public static byte[] Create()
    {
        // two bright bell notes: quick, recognizable, and easy to scale by volume
        (double freq, double at, double seconds)[] notes =
        [
            (1046.5, 0.00, 0.28),
            (1568.0, 0.11, 0.42),
        ];
        const int rate = 44100;
        // At 44100 Hz, 24696 samples are 0.56 s. The second note starts at sample 4851 and runs
        // 18522 samples, ending at 23373, so it stays inside the buffer.
        const int sampleCount = 24696;
        var samples = new double[sampleCount];
        foreach (var (freq, at, seconds) in notes)
        {
            int start = (int)(at * rate);
            int count = (int)(seconds * rate);
            for (int i = 0; i < count && start + i < sampleCount; i++)
            {
                double t = i / (double)rate;
                // 6ms attack and an exponential decay, as a bell actually rings
                double attack = Math.Min(1.0, i / (rate * 0.006));
                double decay = Math.Exp(-t * 7.5);
                // Where the notes overlap their samples add, and each is capped at 0.42, so the
                // sum stays within the clamp applied when writing.
                samples[start + i] += Math.Sin(2 * Math.PI * freq * t) * attack * decay * 0.42;
            }
        }

        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        int dataSize = sampleCount * 2;
        writer.Write("RIFF"u8);
        // The RIFF size counts everything after this field: the 36 header bytes that follow plus
        // 49392 data bytes.
        writer.Write(36 + dataSize);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataSize);
        foreach (double sample in samples)
            writer.Write((short)(Math.Clamp(sample, -1.0, 1.0) * short.MaxValue));
        return stream.ToArray();
    }
}
