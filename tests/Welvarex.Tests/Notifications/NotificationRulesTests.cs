/*
 * Tests config normalization, the WAV checks of SoundPlanner, and SoundEngine's fallback to the
 * built-in chime. Each test instance gets its own temporary directory, which Dispose deletes with
 * everything in it.
 */
using System.Collections.Concurrent;
using Welvarex.NotificationHost;
using Welvarex.Notifications.Contracts;

namespace Welvarex.Tests.Notifications;

public sealed class NotificationRulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("welvarex-notify-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Out-of-range values are clamped. In row one a duration of 0 becomes 2, MaxVisible 0 becomes
    /// 1, volume −5 becomes 0 and monitor −7 becomes −1. In row two 99 becomes 30, 20 becomes 8,
    /// 150 becomes 100, and monitor 3 is kept.
    /// </summary>
    [Theory]
    [InlineData(0, 0, -5, -7, 2, 1, 0, -1)]
    [InlineData(99, 20, 150, 3, 30, 8, 100, 3)]
    public void Normalized_brings_every_value_into_range(int duration, int maxVisible, int volume, int monitor,
        int wantDuration, int wantMaxVisible, int wantVolume, int wantMonitor)
    {
        var config = new NotificationConfig
        {
            DurationSeconds = duration, MaxVisible = maxVisible, Volume = volume, MonitorIndex = monitor,
            Corner = (ToastCorner)9, Mode = (ToastMode)5, DefaultSoundPath = null!,
        }.Normalized();

        Assert.Equal((wantDuration, wantMaxVisible, wantVolume, wantMonitor), (config.DurationSeconds, config.MaxVisible, config.Volume, config.MonitorIndex));
        // Undefined enum values fall back to BottomRight and Expanded, and a null sound path comes
        // back empty.
        Assert.Equal((ToastCorner.BottomRight, ToastMode.Expanded, ""), (config.Corner, config.Mode, config.DefaultSoundPath));
    }

    [Theory]
    [InlineData("wav", true)]
    [InlineData("text", false)]
    [InlineData("huge", false)]
    [InlineData("missing", false)]
    public void Only_riff_wave_files_up_to_20_MB_are_played(string kind, bool playable)
    {
        // The text case starts with RIFF, so the header alone must not pass. The huge case extends
        // a valid chime to one byte over MaxWavBytes, and the missing case writes no file.
        string path = Path.Combine(_dir, "sound.wav");
        if (kind == "text") File.WriteAllText(path, "RIFF0000 not a wave file");
        if (kind is "wav" or "huge") File.WriteAllBytes(path, ChimeGenerator.Create());
        if (kind == "huge") using (var file = File.OpenWrite(path)) file.SetLength(SoundPlanner.MaxWavBytes + 1);

        Assert.Equal(playable, SoundPlanner.IsPlayableWav(path));
    }

    [Fact]
    public void Test_sound_plays_the_chosen_wav_and_falls_back_to_the_built_in_chime()
    {
        string wav = Path.Combine(_dir, "custom.wav");
        File.WriteAllBytes(wav, ChimeGenerator.Create());
        var played = new BlockingCollection<string>();
        // The player delegate records each path it is given and reports success; TryTake waits up
        // to 5 seconds because the delegate may run after Play returns.
        using var engine = new SoundEngine(_dir, (path, _) => { played.Add(path); return true; });

        // Resolve yields the configured DefaultSoundPath for a plain toast, and that file is
        // played as is.
        engine.Play(SoundPlanner.Resolve(new NotificationConfig { DefaultSoundPath = wav }, new ToastNotification()), 50);
        Assert.True(played.TryTake(out string? first, 5000));
        // An MP3 is not a playable WAV, so the engine plays default-chime.wav, which it keeps in
        // the directory passed to it.
        engine.Play(Path.Combine(_dir, "song.mp3"), 50);
        Assert.True(played.TryTake(out string? second, 5000));

        Assert.Equal(wav, first);
        Assert.Equal(Path.Combine(_dir, "default-chime.wav"), second);
    }
}
