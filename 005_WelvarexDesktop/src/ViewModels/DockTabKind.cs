namespace Welvarex.Desktop.ViewModels;

public enum DockTabKind
{
    /// <summary>
    /// SyncActivity is value 0, so default(DockTabKind) is SyncActivity.
    /// </summary>
    SyncActivity,
    Console,
}
