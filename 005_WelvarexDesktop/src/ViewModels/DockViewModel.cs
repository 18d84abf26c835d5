using CommunityToolkit.Mvvm.ComponentModel;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Holds the bottom dock state: the active tab plus the tools behind it — search results,
/// the sync activity view and the live console.
/// </summary>
public sealed partial class DockViewModel : ObservableObject
{
    /// <summary>
    /// Starts on SyncActivity, the first DockTabKind member.
    /// </summary>
    [ObservableProperty] private DockTabKind _activeTab;

    public SearchResultsViewModel Search { get; }
    public SyncActivityViewModel SyncActivity { get; }
    public ConsoleViewModel Console { get; }

    /// <summary>
    /// The dock only holds the three tools. It does not dispose SyncActivity or Console; their
    /// owner must.
    /// </summary>
    public DockViewModel(SearchResultsViewModel search, SyncActivityViewModel syncActivity, ConsoleViewModel console)
    {
        Search = search;
        SyncActivity = syncActivity;
        Console = console;
    }
}
