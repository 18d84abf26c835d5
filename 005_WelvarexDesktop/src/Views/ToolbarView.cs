/*
 * Builds the toolbar as a horizontal row of ToolButtons, each of which forwards to a command on
 * the shell view model. The two menu buttons build their entries on every click, so folder lists
 * and checked or enabled states reflect the shell's state at that moment. A local Refresh copies
 * CanUndo, CanRedo, HasSelection and IsSyncing from the shell into the button states. It runs once
 * at the end of construction and again whenever the shell raises PropertyChanged for one of those
 * four names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>
/// The toolbar at the right end of the document tabs: new message, undo and redo, the actions on
/// the current message (with a menu for the rest and for moving it to a folder), synchronise all
/// accounts, and a menu of pane toggles.
/// </summary>
public sealed class ToolbarView : StackPanel
{
    public ToolbarView(MainWindowViewModel shell)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 2;
        VerticalAlignment = VerticalAlignment.Center;
        Margin = new Thickness(8, 0, 6, 0);

        // Each async command is started and its task discarded, so the click handler returns at
        // once without awaiting the operation.
        var compose = ToolButton.Icon(IconKind.Compose, "New message (Ctrl+N)", () => _ = shell.ComposeAsync());
        var undo = ToolButton.Icon(IconKind.Undo, "Undo", () => _ = shell.UndoAsync());
        var redo = ToolButton.Icon(IconKind.Redo, "Redo", () => _ = shell.RedoAsync());
        var reply = ToolButton.Icon(IconKind.Reply, "Reply", () => _ = shell.ReplyAsync(), "Ctrl+R");
        var replyAll = ToolButton.Icon(IconKind.ReplyAll, "Reply all", () => _ = shell.ReplyAllAsync(), "Ctrl+Shift+R");
        var forward = ToolButton.Icon(IconKind.Forward, "Forward", () => _ = shell.ForwardAsync(), "Ctrl+Shift+F");
        // The button's own action is empty; the menu opens from the Click handler added to it
        // below. The "more" button further down works the same way.
        var messageMenu = ToolButton.Icon(IconKind.More, "More message actions", () => { });
        // The menus are built on each click, so the folder list and the enabled states are current.
        messageMenu.Click += (_, _) => MenuBuilder.ShowBelow(messageMenu,
            new MenuEntry("Mark read / unread", IconKind.MarkRead, () => _ = shell.ToggleReadAsync(), "Ctrl+Q"),
            new MenuEntry("Star", IconKind.Star, () => _ = shell.ToggleStarAsync()),
            new MenuEntry("Archive", IconKind.Archive, () => _ = shell.ArchiveAsync()),
            new MenuEntry("Move to Spam", IconKind.Spam, () => _ = shell.MoveToSpamAsync()),
            new MenuEntry("Move to a folder", IconKind.Move, children: shell.MoveTargets()
                .Select(f => new MenuEntry(f.DisplayName, IconKind.Folder, () => _ = shell.MoveAsync(f.Id))).ToList()),
            MenuEntry.Separator,
            new MenuEntry("Delete", IconKind.Delete, () => _ = shell.DeleteAsync(), "Delete"));
        var sync = ToolButton.Icon(IconKind.Sync, "Synchronize all accounts", () => _ = shell.SyncAllAsync(), "Ctrl+Shift+S");
        var more = ToolButton.Icon(IconKind.Layout, "More actions", () => { });
        // The checked marks are read from Layout.State when the menu opens. Mark All as Read is
        // enabled only while a folder is selected in Accounts, so the command never runs without a
        // target folder.
        more.Click += (_, _) => MenuBuilder.ShowBelow(more,
            new MenuEntry("Toggle Folder Pane", IconKind.SidebarLeft, shell.Layout.ToggleFolders, isChecked: shell.Layout.State.FolderVisible),
            new MenuEntry("Toggle Message Pane", IconKind.SidebarRight, shell.Layout.TogglePreview, isChecked: shell.Layout.State.PreviewVisible),
            new MenuEntry("Toggle Activity Log", IconKind.PanelBottom, shell.Layout.ToggleDock, isChecked: shell.Layout.State.DockVisible),
            MenuEntry.Separator,
            new MenuEntry("Mark All as Read", IconKind.MarkRead, () => _ = shell.MarkAllReadAsync(), isEnabled: shell.Accounts.SelectedFolder is not null),
            new MenuEntry("Command Palette…", IconKind.Command, shell.OpenCommandPalette, "Ctrl+Shift+P"));

        // The order of Children is the left-to-right order on screen, and the separators split the
        // buttons into groups: compose, undo/redo, message actions, then sync and the pane menu.
        Children.Add(compose);
        Children.Add(Separator());
        Children.Add(undo);
        Children.Add(redo);
        Children.Add(Separator());
        Children.Add(reply);
        Children.Add(replyAll);
        Children.Add(forward);
        Children.Add(messageMenu);
        Children.Add(Separator());
        Children.Add(sync);
        Children.Add(more);

        void Refresh()
        {
            undo.IsEnabled = shell.CanUndo;
            redo.IsEnabled = shell.CanRedo;
            // The chained assignment makes reply, reply all, forward and the message menu follow
            // the same flag, so all four switch on and off together with the selection.
            reply.IsEnabled = replyAll.IsEnabled = forward.IsEnabled = messageMenu.IsEnabled = shell.HasSelection;
            // The button stays lit while a synchronisation runs.
            sync.IsActive = shell.IsSyncing;
        }

        shell.PropertyChanged += (_, e) =>
        {
            // Only these four property names change a button, so other shell notifications skip
            // the refresh.
            if (e.PropertyName is nameof(MainWindowViewModel.CanUndo) or nameof(MainWindowViewModel.CanRedo)
                or nameof(MainWindowViewModel.HasSelection) or nameof(MainWindowViewModel.IsSyncing))
                Refresh();
        };
        // The first call sets the initial states, because no property change has been raised yet.
        Refresh();
    }

    /// <summary>
    /// Draws a 1 by 14 pixel vertical line with 4 pixels of margin on each side, so the groups are
    /// visually separated without taking much width.
    /// </summary>
    private static Border Separator() => new() { Width = 1, Height = 14, Background = Palette.Border, Margin = new Thickness(4, 0) };
}
