using Welvarex.Notifications.Contracts;

namespace Welvarex.NotificationHost;

/// <summary>Which sound a toast plays, and whether a chosen file may be played at all.</summary>
internal static class SoundPlanner
{
    /// <summary>The same limit the settings page applies when a sound is chosen.</summary>
    public const long MaxWavBytes = 20 * 1024 * 1024;

    /// <summary>The custom sound, or null for the built-in one.</summary>
    public static string? Resolve(NotificationConfig config, ToastNotification toast) =>
        string.IsNullOrEmpty(config.DefaultSoundPath) ? null : config.DefaultSoundPath;

    /// <summary>True for an existing file of at most 20 MB that starts with a RIFF/WAVE header.</summary>
    public static bool IsPlayableWav(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < 12 || info.Length > MaxWavBytes) return false;
            Span<byte> header = stackalloc byte[12];
            using (FileStream stream = info.OpenRead()) stream.ReadExactly(header);
            return header[..4].SequenceEqual("RIFF"u8) && header[8..].SequenceEqual("WAVE"u8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
