using Welvarex.Notifications.Contracts;

namespace Welvarex.Infrastructure.Notifications;

/// <summary>
/// Точка показу сповіщень про пошту.
/// </summary>
public interface IMailNotificationSink
{
    /// <summary>
    /// Check this before ShowAsync; when it is false, toasts have nowhere to go.
    /// </summary>
    bool IsAvailable { get; }

    Task ShowAsync(ToastNotification toast, CancellationToken cancellationToken = default);
}
