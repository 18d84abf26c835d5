/*
 * Resolves the host's durable folder, its file paths and its mutex names once, and provides a
 * shared log writer that can be called from different threads.
 */
using Welvarex.Notifications.Contracts;

namespace Welvarex.NotificationHost;

internal static class HostPaths
{
    /// <summary>The holder mutex: taken once per session by whichever process wins the startup race.</summary>
    public static readonly string GuardianMutex =
        $"Local\\Welvarex.NotificationHost.Guardian{ProtocolInfo.InstanceSuffix}";

    /// <summary>Taken by the worker for as long as it serves connections.</summary>
    public static readonly string WorkerMutex =
        $"Local\\Welvarex.NotificationHost.Worker{ProtocolInfo.InstanceSuffix}";

    /// <summary>Durable host data. Honours WELVAREX_NOTIFICATION_HOME exactly like the application, so
    /// the two applications can be exercised against isolated preferences.</summary>
    public static string Home { get; }

    static HostPaths()
    {
        string? overridden = Environment.GetEnvironmentVariable("WELVAREX_NOTIFICATION_HOME");
        // An unset or empty variable falls back to the per-user local application data folder.
        Home = !string.IsNullOrEmpty(overridden)
            ? overridden
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Welvarex", "NotificationHost");
    }

    /// <summary>
    /// Recomputed on each access from Home, which is fixed once the static constructor has run.
    /// </summary>
    public static string ConfigFile => Path.Combine(Home, "config.json");
    public static string LogFile => Path.Combine(Home, "host.log");
}

/// <summary>Append-only host log. Best effort: losing a line is never worth crashing over.</summary>
internal static class HostLog
{
    private static readonly object Gate = new();

    public static void Write(string line)
    {
        try
        {
            // The lock serializes appends from different threads so lines don't interleave; I/O
            // and access errors drop the line silently.
            lock (Gate) System.IO.File.AppendAllText(HostPaths.LogFile,
                $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fffzzz}] {line}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
