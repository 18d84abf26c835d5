namespace Welvarex.Notifications.Contracts;

/// <summary>Card layout. The numbers follow the order of the settings page's mode list.</summary>
public enum ToastMode
{
    Compact = 0,
    Expanded = 1,
}

/// <summary>Screen corner the toast stack grows from. The numbers follow the settings page's corner list.</summary>
public enum ToastCorner
{
    TopRight = 0,
    TopLeft = 1,
    BottomRight = 2,
    BottomLeft = 3,
}

/// <summary>What the user did with a toast. Close only closes the toast and is never sent to the application.</summary>
public enum NotificationActionKind
{
    None = 0,
    Open = 1,
    MarkRead = 2,
    Close = 3,
}
