/*
 * Extends the mail notification sink with control of a notification host. Callers can start, stop
 * and shut the host down, push a NotificationConfig, dismiss a toast by id and play a test sound.
 * Events report user actions and changes in the connection state.
 */
using Welvarex.Notifications.Contracts;

namespace Welvarex.Infrastructure.Notifications;

/// <summary>
/// Сервісний шар поверх <see cref="IMailNotificationSink"/>: керує хостом сповіщень,
/// його подіями та конфігурацією.
/// </summary>
public interface IDesktopNotificationHost : IMailNotificationSink
{
    event Action<ActionMessage>? ActionReceived;

    event Action<bool>? ConnectionChanged;

    NotificationConfig Config { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync();

    Task ConfigureAsync(NotificationConfig config, CancellationToken cancellationToken = default);

    Task DismissAsync(string notificationId, CancellationToken cancellationToken = default);

    Task TestSoundAsync(string? path, int volume, CancellationToken cancellationToken = default);

    Task ShutdownHostAsync(CancellationToken cancellationToken = default);
}
