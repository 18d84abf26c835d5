using Avalonia.Controls;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Holds one message window per open tab and shows only the one for the active tab. Each window keeps its own
/// layout state, so switching tabs restores exactly what was being read or written.
/// </summary>
public sealed class MessageTabsHost : Grid
{
    private readonly ViewModels.MainWindowViewModel _shell;
    private readonly Dictionary<ViewModels.WorkspaceTab, MessageViewerView> _viewers = new();

    public MessageTabsHost(ViewModels.MainWindowViewModel shell)
    {
        _shell = shell;
        Background = Palette.PanelBg;
        // Any collection change triggers a full diff against Tabs, so the event arguments are not
        // needed.
        shell.Tabs.CollectionChanged += (_, _) => Sync();
        shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(shell.ActiveTab)) RefreshVisibility(); };
        Sync();
    }

    private void Sync()
    {
        // ToList takes a snapshot first, because removing entries from _viewers while enumerating
        // its Keys would throw.
        foreach (var tab in _viewers.Keys.Where(t => !_shell.Tabs.Contains(t)).ToList())
        {
            Children.Remove(_viewers[tab]);
            _viewers.Remove(tab);
        }
        // A tab without a Viewer gets no view.
        foreach (var tab in _shell.Tabs.Where(t => t.Viewer is not null && !_viewers.ContainsKey(t)))
        {
            var viewer = new MessageViewerView(_shell, tab.Viewer!);
            _viewers[tab] = viewer;
            Children.Add(viewer);
        }
        RefreshVisibility();
    }

    private void RefreshVisibility()
    {
        // Tabs are matched by reference identity. If the active tab has no viewer, every view is
        // hidden.
        foreach (var (tab, viewer) in _viewers) viewer.IsVisible = ReferenceEquals(tab, _shell.ActiveTab);
    }
}
