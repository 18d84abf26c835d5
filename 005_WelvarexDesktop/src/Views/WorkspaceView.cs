/*
 * Lays out folders, message list, preview and an activity dock in grids with draggable splitters,
 * and keeps the layout view model's State and the grid sizes in step in both directions.
 * ApplyLayout writes State into column widths, row heights and visibility each time State is
 * replaced. After each splitter drag, CaptureSizes reads the rendered sizes back and saves them
 * through SetState with fromUserResize set. The _applying flag makes a capture that starts during
 * ApplyLayout return at once. Hidden panes get zero size and zero minimum, so the visible panes
 * take their space.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Builds the message window out of the already-available panels, with resizable panes. The panels keep their
/// design untouched; the grids around them provide the division lines.
/// </summary>
public sealed class WorkspaceView : Grid
{
    private readonly ViewModels.LayoutViewModel _layout;
    private readonly Control _folders;
    private readonly Control _list;
    private readonly Control _preview;
    private readonly GridSplitter _splitFolders;
    private readonly GridSplitter _splitPreview;
    private readonly GridSplitter _splitDock;
    private readonly Control _dock;

    /// <summary>
    /// Kept as fields so ApplyLayout can resize and collapse each column without rebuilding the
    /// grid.
    /// </summary>
    private readonly ColumnDefinition _folderColumn = new(LayoutState.DefaultFolderWidth, GridUnitType.Pixel) { MinWidth = LayoutState.MinFolderWidth };
    private readonly ColumnDefinition _folderSplitterColumn = new(4, GridUnitType.Pixel);
    private readonly ColumnDefinition _listColumn = new(LayoutState.DefaultListRatio, GridUnitType.Star) { MinWidth = LayoutState.MinListWidth };
    private readonly ColumnDefinition _previewSplitterColumn = new(4, GridUnitType.Pixel);
    /// <summary>
    /// This 0.6 star is only the starting value; ApplyLayout replaces it with 1 minus ListRatio or
    /// with zero.
    /// </summary>
    private readonly ColumnDefinition _previewColumn = new(0.6, GridUnitType.Star) { MinWidth = LayoutState.MinPreviewWidth };
    private readonly RowDefinition _paneRow = new(1, GridUnitType.Star) { MinHeight = 120 };
    private readonly RowDefinition _dockSplitterRow = new(4, GridUnitType.Pixel);
    private readonly RowDefinition _dockRow = new(230, GridUnitType.Pixel);
    /// <summary>
    /// True only for the duration of ApplyLayout.
    /// </summary>
    private bool _applying;

    public WorkspaceView(ViewModels.MainWindowViewModel shell)
    {
        _layout = shell.Layout;
        _folders = new AccountsPanelView(shell.Accounts);
        _list = new MessageListPanelView(shell);
        _preview = new PreviewPanelView(shell);
        _dock = new ActivityPanelView(shell);

        // The pane grid gets no row setting, so it sits in row 0 of the outer grid above the dock
        // splitter.
        var panes = new Grid
        {
            ColumnDefinitions = { _folderColumn, _folderSplitterColumn, _listColumn, _previewSplitterColumn, _previewColumn },
        };
        _splitFolders = NewVerticalSplitter();
        _splitPreview = NewVerticalSplitter();
        panes.Children.Add(Ui.Col(_folders, 0));
        panes.Children.Add(Ui.Col(_splitFolders, 1));
        panes.Children.Add(Ui.Col(_list, 2));
        panes.Children.Add(Ui.Col(_splitPreview, 3));
        panes.Children.Add(Ui.Col(_preview, 4));

        RowDefinitions.AddRange([_paneRow, _dockSplitterRow, _dockRow]);
        // PreviousAndNext trades height between the pane row above and the dock row below.
        _splitDock = new GridSplitter { ResizeDirection = GridResizeDirection.Rows, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        _splitDock.Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
        Children.Add(panes);
        Children.Add(Ui.Row(_splitDock, 1));
        Children.Add(Ui.Row(_dock, 2));

        // Sizes are saved only when a drag ends, so a drag in progress causes no state writes.
        _splitFolders.DragCompleted += (_, _) => CaptureSizes();
        _splitPreview.DragCompleted += (_, _) => CaptureSizes();
        _splitDock.DragCompleted += (_, _) => CaptureSizes();
        _layout.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(_layout.State)) ApplyLayout(); };
        ApplyLayout();
    }

    private static GridSplitter NewVerticalSplitter()
    {
        var s = new GridSplitter { ResizeDirection = GridResizeDirection.Columns, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        s.Cursor = new Cursor(StandardCursorType.SizeWestEast);
        return s;
    }

    private void ApplyLayout()
    {
        var s = _layout.State;
        _applying = true;
        try
        {
            // The minimum drops to zero together with the width, so a hidden folder column is not
            // held open at MinFolderWidth.
            _folderColumn.MinWidth = s.FolderVisible ? LayoutState.MinFolderWidth : 0;
            _folderColumn.Width = new GridLength(s.FolderVisible ? s.FolderWidth : 0);
            _folderSplitterColumn.Width = new GridLength(s.FolderVisible ? 4 : 0);
            _folders.IsVisible = s.FolderVisible;
            _splitFolders.IsVisible = s.FolderVisible;

            if (s.PreviewVisible)
            {
                // With ListRatio 0.4, the list gets 0.4 star and the preview 0.6 star, dividing
                // the width left after the fixed columns 40 to 60.
                _listColumn.Width = new GridLength(s.ListRatio, GridUnitType.Star);
                _previewColumn.MinWidth = LayoutState.MinPreviewWidth;
                _previewColumn.Width = new GridLength(1 - s.ListRatio, GridUnitType.Star);
                _previewSplitterColumn.Width = new GridLength(4);
            }
            else
            {
                // With the preview hidden, the list's single star takes all the remaining width.
                _listColumn.Width = new GridLength(1, GridUnitType.Star);
                _previewColumn.MinWidth = 0;
                _previewColumn.Width = new GridLength(0);
                _previewSplitterColumn.Width = new GridLength(0);
            }
            _preview.IsVisible = s.PreviewVisible;
            _splitPreview.IsVisible = s.PreviewVisible;

            _dockRow.MinHeight = s.DockVisible ? LayoutState.MinDockHeight : 0;
            _dockRow.Height = new GridLength(s.DockVisible ? s.DockHeight : 0);
            _dockSplitterRow.Height = new GridLength(s.DockVisible ? 4 : 0);
            _dock.IsVisible = s.DockVisible;
            _splitDock.IsVisible = s.DockVisible;
        }
        finally { _applying = false; }
    }

    private void CaptureSizes()
    {
        // Skips captures while State is being applied, so the grid's own resizing is not saved
        // back as a user change.
        if (_applying) return;
        var s = _layout.State;

        // The measured width is used only for a visible, laid-out pane; a width of 1 or less keeps
        // the stored value.
        var folder = s.FolderVisible && _folders.Bounds.Width > 1 ? _folders.Bounds.Width : s.FolderWidth;
        var ratio = s.ListRatio;
        if (s.PreviewVisible && _list.Bounds.Width > 1 && _preview.Bounds.Width > 1)
            ratio = _list.Bounds.Width / (_list.Bounds.Width + _preview.Bounds.Width);
        var dock = s.DockVisible && _dock.Bounds.Height > 1 ? _dock.Bounds.Height : s.DockHeight;

        // The with-expression copies State and changes only these three sizes, so the visibility
        // flags carry over unchanged.
        _layout.SetState(s with { FolderWidth = folder, ListRatio = ratio, DockHeight = dock }, fromUserResize: true);
    }
}
