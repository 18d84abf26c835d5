namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Which dock tab is showing. Values are stored as numbers in the saved layout, so entries may
/// only be appended; LayoutState.Normalised maps an unknown value back to SyncActivity.
/// </summary>
public enum DockTabKind
{
    /// <summary>
    /// SyncActivity is value 0, so default(DockTabKind) is SyncActivity.
    /// </summary>
    SyncActivity,
    Console,
}
