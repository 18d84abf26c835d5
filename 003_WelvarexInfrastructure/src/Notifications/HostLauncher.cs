using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Welvarex.Notifications.Contracts;

namespace Welvarex.Infrastructure.Notifications;

/// <summary>
/// Starts the notification host, which ships next to the application, and keeps its sign-in autostart entry
/// in step with the setting.
/// </summary>
public sealed class HostLauncher : IHostLauncher
{
    private const string HostName = "Welvarex.NotificationHost";

    private readonly IAutostart _autostart;
    private readonly ILogger<HostLauncher> _logger;

    public HostLauncher(IAutostart autostart, ILogger<HostLauncher> logger)
    {
        _autostart = autostart;
        _logger = logger;
    }

    /// <summary>Whether the host starts at sign-in; set from the stored setting before the host starts.</summary>
    public bool AutostartEnabled { get; set; } = true;

    public static string HostExecutable =>
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? HostName + ".exe" : HostName);

    public void EnsureStarted()
    {
        // Keeps the autostart entry pointing at the current executable, also after an update.
        SyncAutostart();

        // The host's guardian holds this mutex for as long as it runs (HostPaths.GuardianMutex in the host).
        if (Mutex.TryOpenExisting($"Local\\Welvarex.NotificationHost.Guardian{ProtocolInfo.InstanceSuffix}", out Mutex? guardian))
        {
            guardian.Dispose();
            return;
        }

        try
        {
            if (!File.Exists(HostExecutable))
            {
                _logger.LogWarning("Notification host not found at {Path}", HostExecutable);
                return;
            }

            // Started without arguments it runs as the guardian, which exits at once if another one won the race.
            // The child inherits WELVAREX_NOTIFICATION_HOME and so meets this application on the same pipe.
            using Process? process = Process.Start(new ProcessStartInfo(HostExecutable)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            _logger.LogWarning("Could not start the notification host: {Error}", ex.GetType().Name);
        }
    }

    public void SyncAutostart()
    {
        try
        {
            _autostart.Set(AutostartEnabled, HostExecutable);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            _logger.LogWarning("Could not update the notification host autostart: {Error}", ex.GetType().Name);
        }
    }
}
