/*
 * Defines a toast window contract: show, reposition and close at a given opacity, report hovering,
 * and raise action and drag events.
 */
using Welvarex.Notifications.Contracts;

namespace Welvarex.NotificationHost;

internal interface IToastView
{
    ToastNotification Notification { get; }

    bool IsHovered { get; }

    event Action<IToastView, NotificationActionKind>? ActionRequested;

    event Action<IToastView, int, int, bool>? DragMoved;

    void Show(int x, int y, double opacity);

    void Update(int x, int y, double opacity);

    void Close();
}
