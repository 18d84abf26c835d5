using Welvarex.Notifications.Contracts;

namespace Welvarex.Infrastructure.Notifications;

/// <summary>
/// Stands in where the notification host is not used (off Windows, or WELVAREX_DISABLE_NOTIFICATION_HOST=1):
/// never available, so notifications fall back to the in-app toast and the OS notifier.
/// </summary>
public sealed class NullNotificationHost : IDesktopNotificationHost
{
    public event Action<ActionMessage>? ActionReceived { add { } remove { } }

    public event Action<bool>? ConnectionChanged { add { } remove { } }

    public bool IsAvailable => false;

    public NotificationConfig Config { get; private set; } = new();

    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;

    public Task ConfigureAsync(NotificationConfig config, CancellationToken cancellationToken = default)
    {
        Config = config;
        return Task.CompletedTask;
    }

    public Task ShowAsync(ToastNotification toast, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task DismissAsync(string notificationId, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task TestSoundAsync(string? path, int volume, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task ShutdownHostAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
