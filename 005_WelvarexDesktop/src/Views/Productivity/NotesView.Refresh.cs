using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views.Productivity;

/// <summary>The list, the sidebar and the editor chrome of the notes page, rebuilt from the view model.</summary>
public sealed partial class NotesView
{
    private void Refresh()
    {
        BuildSidebar();
        _loading.IsVisible = _vm.IsLoading;
        _status.Text = _vm.Status;

        var scope = _vm.Scope switch
        {
            NoteScope.Favorites => "Favorites",
            NoteScope.Recent => "Recent",
            NoteScope.Archived => "Archived",
            NoteScope.Trash => "Trash",
            NoteScope.Folder => _vm.ScopeFolder,
            _ => "All notes",
        };
        _listTitle.Text = $"{scope} · {_vm.Items.Count}";

        _rows.Children.Clear();
        if (_vm.Scope == NoteScope.Trash && _vm.TrashCount > 0)
        {
            var empty = Kit.Ghost("Empty trash", IconKind.Trash, () => _ = EmptyTrashAsync(), "Delete every note in the trash for good");
            empty.HorizontalAlignment = HorizontalAlignment.Left;
            empty.Margin = new Thickness(0, 0, 0, 6);
            _rows.Children.Add(empty);
        }
        foreach (var note in _vm.Items) _rows.Children.Add(BuildRow(note));

        _emptyList.IsVisible = _vm.Items.Count == 0;
        _emptyList.Child = _vm.Search.Trim().Length > 0
            ? Kit.Empty(IconKind.Search, "No matching notes", "Try a different word.")
            : _vm.Scope == NoteScope.Trash
                ? Kit.Empty(IconKind.Trash, "Trash is empty", "Notes you delete wait here until the trash is emptied.")
                : Kit.Empty(IconKind.Edit, "No notes yet", "Press New note to write the first one.");

        // The chrome is rebuilt only when something it shows changed, so typing never rebuilds the
        // toolbar under the caret.
        var current = _vm.Current;
        // Another note opens for editing, not in the reading mode the last one was left in.
        if (_vm.HasOpenNote && !_chromeKey.StartsWith(current.Id + ":", StringComparison.Ordinal)) _reading = false;
        var key = !_vm.HasOpenNote ? "none"
            : $"{current.Id}:{_vm.IsCurrentNew}:{current.IsFavorite}:{current.IsArchived}:{current.DeletedUtc is null}:{current.Folder}:{_reading}:"
              + string.Join('|', _vm.Folders.Select(f => f.Name));
        if (key == _chromeKey) return;
        _chromeKey = key;

        _headerActions.Children.Clear();
        _folderHost.Child = null;
        _toolbarHost.Child = null;
        if (!_vm.HasOpenNote) return;

        var trashed = current.DeletedUtc is not null;
        if (trashed)
        {
            _headerActions.Children.Add(Kit.Secondary("Restore", IconKind.Undo, () => _ = _vm.RestoreAsync()));
            _headerActions.Children.Add(Kit.DangerButton("Delete permanently", IconKind.Trash, () => _ = DeleteForeverAsync(current)));
            if (current.Folder.Length > 0)
                _folderHost.Child = Kit.Pill(current.Folder, Palette.TextSecondary, Palette.ElevatedBg, IconKind.Folder);
        }
        else
        {
            _headerActions.Children.Add(Kit.IconButton(_reading ? IconKind.Edit : IconKind.Eye,
                _reading ? "Back to editing" : "Show the formatted note", ToggleReading));
            _headerActions.Children.Add(Kit.IconButton(IconKind.Save, "Save now", () => _ = _vm.SaveAsync()));
            if (_vm.IsCurrentNew)
            {
                // A note never saved is simply dropped; there is nothing to put in the trash.
                _headerActions.Children.Add(Kit.IconButton(IconKind.Trash, "Discard", () => _ = _vm.DeleteAsync()));
            }
            else
            {
                var favorite = Kit.IconButton(IconKind.Star, current.IsFavorite ? "Remove from favorites" : "Add to favorites",
                    () => _ = _vm.ToggleFavoriteAsync(current));
                favorite.IsOn = current.IsFavorite;
                _headerActions.Children.Add(favorite);
                _headerActions.Children.Add(Kit.IconButton(IconKind.Archive, current.IsArchived ? "Unarchive" : "Archive",
                    () => _ = _vm.SetArchivedAsync(!current.IsArchived)));
                _headerActions.Children.Add(Kit.IconButton(IconKind.Trash, "Move to trash", () => _ = TrashAsync(current)));
            }
            _folderHost.Child = BuildFolderPicker(current.Folder);
            _toolbarHost.Child = BuildToolbar();
        }
        ShowBody();
    }

    private void ToggleReading()
    {
        _reading = !_reading;
        Refresh();
    }

    /// <summary>"No folder", each folder, then "New folder…", which asks for a name.</summary>
    private Control BuildFolderPicker(string folder)
    {
        var names = _vm.Folders.Select(f => f.Name).ToList();
        var items = new List<string> { "No folder" };
        items.AddRange(names);
        items.Add("New folder…");
        var index = folder.Length == 0 ? 0 : names.FindIndex(n => string.Equals(n, folder, StringComparison.OrdinalIgnoreCase)) + 1;

        var picker = Kit.Dropdown<string>(items, s => s, index, async i =>
        {
            if (i == items.Count - 1)
            {
                var name = await KitDialog.PromptAsync(this, "New folder", "Folder name", "", "Save", "For example Work, Ideas");
                if (name is not null) await _vm.MoveToFolderAsync(name);
                // A cancelled prompt leaves "New folder…" picked, so the picker is drawn again. The
                // key keeps the note's id, so the note stays in reading mode if it was.
                _chromeKey = _vm.Current.Id + ":";
                Refresh();
                return;
            }
            await _vm.MoveToFolderAsync(i == 0 ? string.Empty : names[i - 1]);
        });
        picker.MinHeight = 26;
        picker.FontSize = 11.5;
        picker.HorizontalAlignment = HorizontalAlignment.Left;
        ToolTip.SetTip(picker, "Move to a folder");
        return picker;
    }
}
