using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Notifications;

/// <summary>
/// System notifications where the notification host is not used: notify-send on Linux desktops, nothing
/// elsewhere. Never throws; a missing notifier only leaves the in-app toast.
/// </summary>
public sealed class OsNotificationService : INotificationService
{
    private readonly ILogger<OsNotificationService> _logger;

    public OsNotificationService(ILogger<OsNotificationService> logger) => _logger = logger;

    public Task NotifyAsync(string title, string message, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsLinux()) return Task.CompletedTask;

        try
        {
            var info = new ProcessStartInfo("notify-send") { UseShellExecute = false };
            info.ArgumentList.Add("--app-name=Welvarex");
            info.ArgumentList.Add(title);
            info.ArgumentList.Add(message);
            using Process? process = Process.Start(info);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            _logger.LogDebug("No system notifier: {Error}", ex.GetType().Name);
        }
        return Task.CompletedTask;
    }
}
