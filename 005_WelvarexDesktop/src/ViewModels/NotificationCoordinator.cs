/*
 * Subscribes to three event-bus events in its constructor and turns them into in-window toasts and
 * OS notifications. It keeps the subscriptions until Dispose. When the OS service is also an
 * available IMailNotificationSink, full ToastNotification payloads go there. Otherwise a plain
 * title and body go to NotifyAsync. The OS calls are fire-and-forget, so their tasks are discarded
 * unobserved. A per-account status map makes connection errors notify only on the transition into
 * Error.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Notifications;
using Welvarex.Notifications.Contracts;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Turns background-sync events into notifications, with rules applied before
/// anything is sent to the OS.
/// </summary>
public sealed class NotificationCoordinator : IDisposable
{
    /// <summary>Up to this many new messages get one notification each.</summary>
    public const int MaxIndividual = 3;

    private readonly INotificationService _os;
    private readonly AppSettings _settings;
    private readonly ToastService _toasts;
    private readonly List<IDisposable> _subscriptions = [];
    /// <summary>
    /// Records the last status reported for each account id.
    /// </summary>
    private readonly Dictionary<Guid, ConnectionStatus> _lastStatus = [];

    public NotificationCoordinator(IEventBus events, INotificationService os, AppSettings settings,
        ToastService toasts)
    {
        _os = os;
        _settings = settings;
        _toasts = toasts;

        _subscriptions.Add(events.Subscribe<NewMessagesEvent>(OnNewMessages));
        _subscriptions.Add(events.Subscribe<ConnectionStatusEvent>(OnStatus));
        _subscriptions.Add(events.Subscribe<ToastRequestedEvent>(OnToast));
    }

    /// <summary>
    /// Evaluated on every access, so a sink whose IsAvailable changes is honoured on the next
    /// event.
    /// </summary>
    private IMailNotificationSink? Rich =>
        _os as IMailNotificationSink is { IsAvailable: true } sink ? sink : null;

    private void OnNewMessages(NewMessagesEvent e)
    {
        // Both the event's own flag and the user setting must be true.
        if (!e.NotificationsEnabled || !_settings.NotificationsEnabled) return;

        // The full payload is handed over and built on the platform.
        if (Rich is { } rich)
        {
            // The rich path shows no in-window toast. The window toast appears only on the plain
            // path below.
            foreach (var item in BuildToasts(e))
                _ = rich.ShowAsync(item);
            return;
        }

        // Reads the first message, so the event must carry at least one. With one message, the
        // title is the sender and the body is the subject. With 4 messages, they read "4 new
        // messages" and "account · folder".
        var first = e.Messages[0];
        var title = e.Messages.Count == 1
            ? first.From?.Display ?? "New message"
            : $"{e.Messages.Count} new messages";
        var body = e.Messages.Count == 1
            ? first.Subject
            : $"{e.AccountEmail} · {e.FolderName}";

        _toasts.Show(ToastKind.Info, title, body);
        _ = _os.NotifyAsync(title, body);
    }

    /// <summary>
    /// One notification per message up to the group limit, otherwise one
    /// grouped notification.
    /// </summary>
    public static IReadOnlyList<ToastNotification> BuildToasts(NewMessagesEvent e)
    {
        // Up to 3 messages give one notification each, while 4 or more collapse into one. For
        // example, 3 give three toasts and 4 give one.
        if (e.Messages.Count > MaxIndividual)
        {
            return
            [
                new ToastNotification
                {
                    Category = "mail",
                    AccountId = e.AccountId.ToString("N"),
                    AccountName = e.AccountEmail,
                    SenderName = $"{e.Messages.Count} new messages",
                    Subject = e.FolderName,
                    Preview = string.Join(", ", e.Messages.Select(m => m.From?.Display ?? "?").Distinct().Take(4)),
                },
            ];
        }

        return e.Messages.Select(m => new ToastNotification
        {
            Id = m.Id.ToString("N"),
            Category = "mail",
            AccountId = e.AccountId.ToString("N"),
            AccountName = e.AccountEmail,
            SenderName = m.From?.Name ?? string.Empty,
            SenderEmail = m.From?.Address ?? string.Empty,
            Subject = m.Subject,
            Preview = m.Snippet,
            ReceivedUtc = m.DateUtc == default ? DateTime.UtcNow : m.DateUtc,
            MessageId = m.Id.ToString("N"),
        }).ToList();
    }

    private void OnStatus(ConnectionStatusEvent e)
    {
        // For an account not seen before, previous takes the enum's default value.
        _lastStatus.TryGetValue(e.AccountId, out var previous);
        // The status is stored before the filters below. So Error, Error, Connected, Error
        // notifies on the first and the fourth event only.
        _lastStatus[e.AccountId] = e.Status;

        if (e.Status != ConnectionStatus.Error) return;
        if (previous == ConnectionStatus.Error) return; // suppress duplicates while already in error

        if (!_settings.NotificationsEnabled) return;
        var detail = string.IsNullOrWhiteSpace(e.Detail)
            ? "Could not reach the mail server. Retrying automatically."
            : e.Detail;
        // The window toast is shown on both paths. Only the OS side depends on Rich.
        _toasts.Show(ToastKind.Error, "Connection error", detail);

        if (Rich is { } rich)
            _ = rich.ShowAsync(new ToastNotification
            {
                Category = "error",
                AccountId = e.AccountId.ToString("N"),
                SenderName = "Connection error",
                Subject = detail,
                Preview = detail,
            });
        else
            _ = _os.NotifyAsync("Welvarex", $"Connection error: {detail}");
    }

    private void OnToast(ToastRequestedEvent e)
    {
        // Errors also go to the system notifications; the ToastService
        // subscription shows them in the window.
        if (e.Kind != ToastKind.Error || !_settings.NotificationsEnabled) return;

        ShowError(e.Title, e.Message ?? string.Empty);
    }

    /// <summary>
    /// Shows a failure through whatever the platform has, rich when it can.
    /// </summary>
    private void ShowError(string title, string message)
    {
        if (Rich is { } rich)
        {
            _ = rich.ShowAsync(new ToastNotification
            {
                Category = "error",
                SenderName = title,
                Subject = message,
                Preview = message,
            });
            return;
        }
        _ = _os.NotifyAsync(title, message);
    }

    public void Dispose()
    {
        // Unsubscribes from all three events. The status map is left as is.
        foreach (var s in _subscriptions) s.Dispose();
    }
}
