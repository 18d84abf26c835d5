using System.Reflection;
using System.Threading.Channels;

namespace Welvarex.NotificationHost;

/// <summary>Plays one notification sound at a time. Calls arriving while a sound
/// is already playing collapse into a single pending sound, so a burst of mail
/// does not produce an overlapping jangle. The volume is applied per call, so the settings
/// slider takes effect on the next sound without restarting the host.</summary>
internal sealed class SoundEngine : IDisposable
{
    private static readonly TimeSpan MinGap = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Capacity one with DropOldest means a new request replaces the one still waiting. A burst
    /// plays the current sound plus only the latest call.
    /// </summary>
    private readonly Channel<(string Path, int Volume)> _queue = Channel.CreateBounded<(string Path, int Volume)>(
        new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
    private readonly Func<string, int, bool> _player;
    private readonly string _defaultSoundPath;
    private readonly Thread _thread;

    public SoundEngine(string cacheDirectory, Func<string, int, bool>? player = null)
    {
        _player = player ?? WindowsAudio.Play;
        Directory.CreateDirectory(cacheDirectory);
        _defaultSoundPath = ExtractDefaultSound(cacheDirectory);
        // The sound runs on its own thread because the player blocks until the sound ends. It is a
        // background thread, so it never holds the process open.
        _thread = new Thread(Loop) { IsBackground = true, Name = "Welvarex sound" };
        _thread.Start();
    }

    /// <summary>the built-in pop; falls back to a generated chime if it is missing</summary>
    private static string ExtractDefaultSound(string cacheDirectory)
    {
        using var source = typeof(SoundEngine).Assembly
            .GetManifestResourceStream("Welvarex.NotificationHost.pop.mp3");
        if (source != null)
        {
            // only rewrite when the size differs, so launch stays cheap
            string popPath = Path.Combine(cacheDirectory, "default-pop.mp3");
            if (!File.Exists(popPath) || new FileInfo(popPath).Length != source.Length)
            {
                using var output = File.Create(popPath);
                source.CopyTo(output);
            }
            return popPath;
        }

        // built once; reruns only after the generator's shape has changed
        byte[] chime = ChimeGenerator.Create();
        string path = Path.Combine(cacheDirectory, "default-chime.wav");
        if (!File.Exists(path) || new FileInfo(path).Length != chime.Length)
            File.WriteAllBytes(path, chime);
        return path;
    }

    /// <summary>sounds actually started</summary>
    public int Played { get; private set; }

    public void Play(string? customPath, int volume)
    {
        // TryWrite fails only after Dispose, so late calls are dropped silently. A null path
        // passes through and selects the default sound in Loop.
        _queue.Writer.TryWrite((customPath!, Math.Clamp(volume, 0, 100)));
    }

    private void Loop()
    {
        var reader = _queue.Reader;
        try
        {
            while (true)
            {
                while (reader.TryRead(out var request))
                {
                    if (request.Volume == 0) continue; // volume zero is silence
                    string customPath = request.Path;
                    // A custom path that is null or rejected by SoundPlanner falls back to the
                    // extracted default sound.
                    string path = customPath != null && SoundPlanner.IsPlayableWav(customPath)
                        ? customPath
                        : _defaultSoundPath;
                    // Played counts only sounds the player reports as played. The gap below also
                    // follows a failed play.
                    if (_player(path, request.Volume)) Played++;
                    Thread.Sleep(MinGap); // never back-to-back
                }
                // The loop drains first, then blocks. WaitToReadAsync returns false only once the
                // writer is completed and nothing is left, which ends the thread.
                if (!reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult()) break;
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    public void Dispose()
    {
        // A request already waiting is still played before the loop exits.
        _queue.Writer.TryComplete();
    }
}
