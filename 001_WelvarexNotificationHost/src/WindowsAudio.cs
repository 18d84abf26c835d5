/*
 * Plays an audio file to completion by sending MCI command strings to winmm, all through one fixed
 * alias. It returns a bool, which SoundEngine uses to count the sounds that actually played.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Welvarex.NotificationHost;

/// <summary>plays a sound file synchronously through the Media Control Interface, which
/// needs no format library</summary>
internal static class WindowsAudio
{
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendStringW(
        string command, StringBuilder? returnValue, int returnLength, nint callback);

    /// <returns>false when audio could not be played</returns>
    public static bool Play(string path, int volume)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // Closes any device still open under the shared alias, so the open command below can
            // reuse the alias.
            mciSendStringW("close welvarexnotify", null, 0, 0);
            // Files ending in .mp3 go to the mpegvideo device, and every other file is opened as
            // waveaudio.
            string type = path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ? "mpegvideo" : "waveaudio";
            if (mciSendStringW(
                    $"open \"{path}\" type {type} alias welvarexnotify",
                    null, 0, 0) != 0)
                return false;
            // mci volume is 0..1000
            mciSendStringW(
                $"setaudio welvarexnotify volume to {Math.Clamp(volume, 0, 100) * 10}",
                null, 0, 0);
            // The wait flag blocks until playback ends, so the calling thread is held for the
            // whole sound.
            bool ok = mciSendStringW("play welvarexnotify wait", null, 0, 0) == 0;
            mciSendStringW("close welvarexnotify", null, 0, 0);
            return ok;
        }
        catch (DllNotFoundException)
        {
            // A missing winmm.dll yields false instead of throwing.
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }
}
