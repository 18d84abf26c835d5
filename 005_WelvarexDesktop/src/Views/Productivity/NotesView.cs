/*
 * Builds the notes screen as a five-column grid: a sidebar of scopes and folders, a list of note
 * tiles and an editor pane. Every read and write goes through NotesViewModel. Its Changed event
 * queues a full Refresh, while its PropertyChanged updates the loading bar, the status text and
 * the editor fields in place. The title and body boxes sync both ways, and the _syncing flag stops
 * an echo loop. Toolbar buttons and Ctrl shortcuts rewrite the body by replacing its selection.
 * Reading mode, and any trashed note, swaps the TextBox for Markdown rendered by NoteFormat.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Core.Entities;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views.Productivity;

/// <summary>
/// Productivity → Notes: a sidebar of scopes and folders, a searchable list and a Markdown editor.
///
/// The toolbar applies Markdown syntax to the selection rather than decorating text. In reading
/// mode that same Markdown renders through <see cref="NoteFormat"/>.
///
/// The body TextBox keeps its caret, selection and undo, so formatting a selection behaves the
/// way people expect: select a word, press Ctrl+B, it is wrapped in markers.
/// </summary>
public sealed partial class NotesView : Grid
{
    /// <summary>
    /// Supplies the notes view model and the confirmation dialogs used by the trash and delete
    /// actions.
    /// </summary>
    private readonly MainWindowViewModel _shell;
    private readonly NotesViewModel _vm;

    /// <summary>
    /// Its first two children, the new-note button and the search box, survive every rebuild;
    /// BuildSidebar replaces everything after them.
    /// </summary>
    private readonly StackPanel _sidebar;
    private readonly StackPanel _rows = new StackPanel { Margin = new Thickness(6, 0, 6, 8) };
    private readonly TextBlock _listTitle = Kit.Label(string.Empty, 13, Palette.TextPrimary, FontWeight.SemiBold);
    private readonly LoadingIndicator _loading = Kit.Loading();
    /// <summary>
    /// Shares a grid cell with the scrolling rows, so when shown it lies over them; it starts
    /// hidden.
    /// </summary>
    private readonly Border _emptyList = new Border { IsVisible = false };

    /// <summary>
    /// Stacks _noNote and _editor in one cell; SyncFields keeps exactly one of the two visible,
    /// based on HasOpenNote.
    /// </summary>
    private readonly Grid _editorRoot;
    private readonly Control _noNote;

    private readonly Grid _editor;
    private readonly TextBox _titleBox;
    private readonly TextBox _body;
    /// <summary>
    /// Holds either the editable _body or a ScrollViewer of rendered Markdown; its SizeChanged
    /// handler sets the width of both.
    /// </summary>
    private readonly Border _bodyHost = new Border();
    private readonly TextBlock _status = Kit.Label(string.Empty, 11, Palette.TextMuted);
    private readonly Border _folderHost = new Border();
    private readonly StackPanel _headerActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
    /// <summary>
    /// BuildToolbar fixes each button's enabled state when it runs, so the toolbar placed here must
    /// be rebuilt after _reading changes.
    /// </summary>
    private readonly Border _toolbarHost = new Border();

    /// <summary>
    /// When true, ShowBody renders Markdown instead of the TextBox, and every toolbar button is
    /// built disabled, undo and redo included.
    /// </summary>
    private bool _reading;
    /// <summary>
    /// Raised by SyncFields while it writes view model values into the boxes, so the TextChanged
    /// handlers don't write them straight back.
    /// </summary>
    private bool _syncing;
    private string _chromeKey = string.Empty;

    public NotesView(MainWindowViewModel shell)
    {
        _sidebar = new StackPanel { Margin = new Thickness(10, 12, 10, 12) };
        _shell = shell;
        _vm = shell.Notes;
        Background = Palette.PanelBg;
        // Sidebar 236 px, a 1 px divider, the 330 px list, another divider, then the editor taking
        // the remaining width; Ui.Col places children by these indexes.
        ColumnDefinitions = new ColumnDefinitions("236,1,330,1,*");

        Children.Add(new ScrollViewer { Content = _sidebar });
        Children.Add(Ui.Col(Kit.VDivider(), 1));

        Children.Add(Ui.Col(BuildList(), 2));
        Children.Add(Ui.Col(Kit.VDivider(), 3));

        // Editor.
        _titleBox = new TextBox
        {
            Watermark = "Untitled",
            FontSize = 26,
            FontWeight = FontWeight.SemiBold,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4),
            MinHeight = 0,
            Foreground = Palette.TextPrimary,
        };

        // Overriding these theme keys on the box itself keeps it transparent when focused or
        // hovered, so the title reads as a heading rather than a field.
        _titleBox.Resources["TextControlBackgroundFocused"] = Brushes.Transparent;
        _titleBox.Resources["TextControlBackgroundPointerOver"] = Brushes.Transparent;
        _titleBox.Resources["TextControlBorderBrushFocused"] = Brushes.Transparent;
        _titleBox.Resources["TextControlBorderBrushPointerOver"] = Brushes.Transparent;
        _titleBox.TextChanged += (_, _) =>
        {
            // Title is written only when it differs, and never while SyncFields is pushing the
            // view model's own value in.
            if (!_syncing && _vm.Title != (_titleBox.Text ?? string.Empty)) _vm.Title = _titleBox.Text ?? string.Empty;
        };

        _body = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            Watermark = "Start writing… use the toolbar or Markdown (# heading, - list, - [ ] task)",
            FontSize = 15,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 6, 0, 80),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Stretch,
            Foreground = Palette.TextPrimary,
        };

        _body.Resources["TextControlBackgroundFocused"] = Brushes.Transparent;
        _body.Resources["TextControlBackgroundPointerOver"] = Brushes.Transparent;
        _body.Resources["TextControlBorderBrushFocused"] = Brushes.Transparent;
        _body.Resources["TextControlBorderBrushPointerOver"] = Brushes.Transparent;
        _body.TextChanged += (_, _) =>
        {
            // The same guard as the title: only user edits that change the text reach the view
            // model.
            if (!_syncing && _vm.Body != (_body.Text ?? string.Empty)) _vm.Body = _body.Text ?? string.Empty;
        };
        // Ctrl+B, I, U and K in the body are handled by OnEditorKey; other keys reach the TextBox
        // unchanged.
        _body.KeyDown += OnEditorKey;
        // Left-aligned, the box and the reading view would shrink to their longest line: a click
        // beside a shorter line would miss the box and a centred line would not move. Both take the
        // editor's width up to the 760 cap.
        _bodyHost.SizeChanged += (_, e) =>
        {
            // The 56 matches the 32 + 24 side margins the body and reading panel use. A 900 px
            // host gives 844; a 1200 px host hits the 760 cap; a 40 px host clamps to 0.
            _body.Width = Math.Clamp(e.NewSize.Width - 56, 0, 760);
            // When the rendered view is shown, its panel follows the same width.
            if (_bodyHost.Child is ScrollViewer { Content: StackPanel reading }) reading.Width = _body.Width;
        };

        // BuildEditor adds _titleBox, _status and the hosts to its layout, so it must run after
        // those fields are assigned.
        _editor = BuildEditor();

        _noNote = Kit.Empty(IconKind.Edit, "Nothing open", "Pick a note from the list, or start a new one.",
            Kit.Primary("New note", IconKind.Plus, () => _ = _vm.NewAsync()));
        _editorRoot = new Grid();
        _editorRoot.Children.Add(_noNote);
        _editorRoot.Children.Add(_editor);
        Children.Add(Ui.Col(_editorRoot, 4));

        // Each Changed event queues Refresh through Ui.Post instead of rebuilding inside the
        // event.
        _vm.Changed += () => Ui.Post(Refresh);
        _vm.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(NotesViewModel.IsLoading):
                    _loading.IsVisible = _vm.IsLoading;
                    break;
                case nameof(NotesViewModel.Status):
                    _status.Text = _vm.Status;
                    break;
                // Title, Body and HasOpenNote changes flow back into the boxes and the editor's
                // visibility through SyncFields.
                case nameof(NotesViewModel.Title) or nameof(NotesViewModel.Body) or nameof(NotesViewModel.HasOpenNote):
                    SyncFields();
                    break;
            }
        };
        // Showing the view loads the notes, and hiding it flushes pending edits through
        // FlushAsync.
        PropertyChanged += async (_, e) =>
        {
            if (e.Property != IsVisibleProperty) return;
            if (IsVisible) await _vm.LoadAsync();
            else await _vm.FlushAsync();
        };

        KeyDown += (_, e) =>
        {
            // These fire anywhere inside the view; HasFlag also matches with Shift or Alt held,
            // and the returned tasks are not awaited.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key == Key.N) { _ = _vm.NewAsync(); e.Handled = true; }
            else if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && e.Key == Key.S) { _ = _vm.SaveAsync(); e.Handled = true; }
        };
        Refresh();
    }

    // ── Sidebar ──────────────────────────────────────────────────────────

    private void BuildSidebar()
    {
        // The button and the search box are made once and kept: a box made anew on each change
        // would lose the focus after the first letter typed.
        if (_sidebar.Children.Count > 2) _sidebar.Children.RemoveRange(2, _sidebar.Children.Count - 2);
        // The count is zero only on the first build; after that the two kept controls stay at the
        // top.
        if (_sidebar.Children.Count == 0)
        {
            var create = Kit.Primary("New note", IconKind.Plus, () => _ = _vm.NewAsync(), "New note (Ctrl+N)");
            create.HorizontalAlignment = HorizontalAlignment.Stretch;
            create.HorizontalContentAlignment = HorizontalAlignment.Center;
            _sidebar.Children.Add(create);

            var search = Kit.Search("Search notes");
            search.Margin = new Thickness(0, 10, 0, 6);
            search.Text = _vm.Search;
            // Comparing first avoids setting Search again when the text already matches.
            search.Input.TextChanged += (_, _) => { if (_vm.Search != search.Text) _vm.Search = search.Text; };
            _sidebar.Children.Add(search);
        }

        _sidebar.Children.Add(Kit.Caption("Notes"));
        _sidebar.Children.Add(Kit.SideItem(IconKind.Edit, "All notes", _vm.AllCount, _vm.Scope == NoteScope.All,
            () => _vm.Scope = NoteScope.All));
        _sidebar.Children.Add(Kit.SideItem(IconKind.Star, "Favorites", _vm.FavoriteCount, _vm.Scope == NoteScope.Favorites,
            () => _vm.Scope = NoteScope.Favorites));
        // Recent is passed a count of 0, unlike the other scopes.
        _sidebar.Children.Add(Kit.SideItem(IconKind.Clock, "Recent", 0, _vm.Scope == NoteScope.Recent,
            () => _vm.Scope = NoteScope.Recent));
        _sidebar.Children.Add(Kit.SideItem(IconKind.Archive, "Archived", _vm.ArchivedCount, _vm.Scope == NoteScope.Archived,
            () => _vm.Scope = NoteScope.Archived));
        _sidebar.Children.Add(Kit.SideItem(IconKind.Trash, "Trash", _vm.TrashCount, _vm.Scope == NoteScope.Trash,
            () => _vm.Scope = NoteScope.Trash));

        _sidebar.Children.Add(Kit.Caption("Folders"));
        foreach (var (folder, count) in _vm.Folders)
        {
            // Each item's click lambda captures its own copy of the folder name.
            var f = folder;
            _sidebar.Children.Add(Kit.SideItem(IconKind.Folder, f, count,
                _vm.Scope == NoteScope.Folder && string.Equals(_vm.ScopeFolder, f, StringComparison.OrdinalIgnoreCase),
                () => { _vm.ScopeFolder = f; _vm.Scope = NoteScope.Folder; }));
        }
        var newFolder = Kit.Ghost("New folder", IconKind.Plus, async () =>
        {
            var name = await KitDialog.PromptAsync(this, "New folder", "Folder name", "", "Save", "For example Work, Ideas");
            // A null result from the prompt creates nothing.
            if (name is not null) await _vm.NewFolderAsync(name);
        }, "Create a folder and start a note in it");
        newFolder.Margin = new Thickness(0, 6, 0, 0);
        newFolder.HorizontalAlignment = HorizontalAlignment.Left;
        _sidebar.Children.Add(newFolder);
    }

    // ── List ─────────────────────────────────────────────────────────────

    private Control BuildList()
    {
        // SortIndex indexes these labels: 0 Modified, 1 Created, 2 Title.
        var sort = Kit.Dropdown<string>(["Modified", "Created", "Title"], s => "Sort: " + s, _vm.SortIndex,
            i => _vm.SortIndex = i);
        sort.MinHeight = 28;
        sort.FontSize = 12;
        sort.Width = 132;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(14, 12, 12, 8),
        };
        header.Children.Add(_listTitle);
        header.Children.Add(Ui.Col(sort, 1));

        // Rows: header, loading bar, then the list taking the rest of the height.
        var gridOuter = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), Background = Palette.PanelBg };
        gridOuter.Children.Add(header);
        gridOuter.Children.Add(Ui.Row(_loading, 1));

        var list = new Grid();
        list.Children.Add(new ScrollViewer { Content = _rows });
        list.Children.Add(_emptyList);
        gridOuter.Children.Add(Ui.Row(list, 2));
        return gridOuter;
    }

    /// <summary>One note row: title, an excerpt with its Markdown flattened, and a meta line.</summary>
    private Control BuildRow(Note note)
    {
        // Only an open, already stored note can mark a row; while IsCurrentNew is true, no row is
        // highlighted.
        var selected = _vm.HasOpenNote && !_vm.IsCurrentNew && _vm.Current.Id == note.Id;
        var panel = new StackPanel { Spacing = 3 };

        var titleLine = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // A blank or whitespace-only title shows as "Untitled" in the muted colour.
        var title = Kit.Label(string.IsNullOrWhiteSpace(note.Title) ? "Untitled" : note.Title, 13.5,
            string.IsNullOrWhiteSpace(note.Title) ? Palette.TextMuted : Palette.TextPrimary, FontWeight.SemiBold);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        titleLine.Children.Add(title);
        if (note.IsFavorite)
            titleLine.Children.Add(Ui.Col(new Icon(IconKind.Star, 12) { Brush = Pd.Warn, Filled = true,
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }, 1));
        panel.Children.Add(titleLine);

        // NoteFormat.Plain flattens the Markdown; an empty result leaves out the excerpt line
        // entirely.
        var excerpt = NoteFormat.Plain(note.Body);
        if (excerpt.Length > 0)
        {
            var body = Kit.Label(excerpt, 12, Palette.TextSecondary);
            body.TextWrapping = TextWrapping.Wrap;
            // The height cap with trimming cuts a long excerpt off at an ellipsis.
            body.MaxHeight = 34;
            body.TextTrimming = TextTrimming.CharacterEllipsis;
            panel.Children.Add(body);
        }

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 2, 0, 0) };
        // UpdatedUtc is converted to local time, because Relative compares it against
        // DateTime.Now.
        meta.Children.Add(Kit.Label(Relative(note.UpdatedUtc.ToLocalTime()), 11, Palette.TextMuted));
        if (note.Folder.Length > 0) meta.Children.Add(Kit.Pill(note.Folder, Palette.TextSecondary, Palette.ElevatedBg, IconKind.Folder));
        // Plain substring tests: any "- [" adds the checklist icon and any "](" adds the link
        // icon, even inside code.
        if (note.Body.Contains("- [", StringComparison.Ordinal)) meta.Children.Add(new Icon(IconKind.Checklist, 12) { Brush = Palette.TextMuted });
        if (note.Body.Contains("](", StringComparison.Ordinal)) meta.Children.Add(new Icon(IconKind.Link, 12) { Brush = Palette.TextMuted });
        panel.Children.Add(meta);

        var tile = new Tile
        {
            Selected = selected,
            Padding = new Thickness(11, 9),
            Child = panel,
            Margin = new Thickness(0, 1),
        };
        tile.Pressed += (_, _) => _vm.Selected = note;
        // Marking the request handled stops it going further; the note's own menu opens on the
        // tile.
        tile.ContextRequested += (_, e) => { e.Handled = true; ShowNoteMenu(tile, note); };
        return tile;
    }

    /// <summary>
    /// A time today gives "HH:mm", the day before gives "Yesterday", an earlier day this year gives
    /// day and short month, and older dates add the year; month names follow the current culture.
    /// </summary>
    private static string Relative(DateTime local)
    {
        var now = DateTime.Now;
        if (local.Date == now.Date) return local.ToString("HH:mm");
        if (local.Date == now.Date.AddDays(-1)) return "Yesterday";
        return local.Year == now.Year ? local.ToString("d MMM") : local.ToString("d MMM yyyy");
    }

    private void ShowNoteMenu(Control anchor, Note note)
    {
        // Each entry is a label, an icon, an action and a flag that is true only on the
        // destructive entries.
        var items = new List<(string, IconKind, Action, bool)>();
        // A null DeletedUtc means the note is not in the trash, so it gets favourite, archive and
        // trash entries instead of restore and delete.
        if (note.DeletedUtc is null)
        {
            items.Add((note.IsFavorite ? "Remove from favorites" : "Add to favorites", IconKind.Star, () => _ = _vm.ToggleFavoriteAsync(note), false));
            items.Add((note.IsArchived ? "Unarchive" : "Archive", IconKind.Archive,
                () => { _vm.Selected = note; _ = _vm.SetArchivedAsync(!note.IsArchived); }, false));
            items.Add((string.Empty, IconKind.None, () => { }, false));
            items.Add(("Move to trash", IconKind.Trash, () => _ = TrashAsync(note), true));
        }
        else
        {
            items.Add(("Restore", IconKind.Undo, () => { _vm.Selected = note; _ = _vm.RestoreAsync(); }, false));
            items.Add(("Delete permanently", IconKind.Trash, () => _ = DeleteForeverAsync(note), true));
        }

        Kit.Menu(anchor, [.. items]);
    }

    /// <summary>
    /// Cancelling the confirmation returns before the selection changes; otherwise the note is
    /// selected, then deleted through the view model.
    /// </summary>
    private async Task TrashAsync(Note note)
    {
        // The quoted name falls back to "Untitled" for a blank title, as in the list.
        if (!await _shell.Dialogs.ConfirmAsync("Move to trash", $"“{(string.IsNullOrWhiteSpace(note.Title) ? "Untitled" : note.Title)}” goes to the Trash. You can restore it from there.", "Move to trash", danger: true))
            return;
        _vm.Selected = note;
        await _vm.DeleteAsync();
    }

    /// <summary>
    /// The same confirm, select, then act order as TrashAsync, ending in the permanent delete.
    /// </summary>
    private async Task DeleteForeverAsync(Note note)
    {
        if (!await _shell.Dialogs.ConfirmAsync("Delete permanently", "This note will be deleted for good. This cannot be undone.", "Delete", danger: true))
            return;
        _vm.Selected = note;
        await _vm.DeletePermanentlyAsync();
    }

    // ── Editor ───────────────────────────────────────────────────────────

    private Grid BuildEditor()
    {
        // Starts hidden; SyncFields shows it once a note is open.
        var editor = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), IsVisible = false };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(32, 18, 24, 6) };
        var titles = new StackPanel { Spacing = 2 };
        titles.Children.Add(_titleBox);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        meta.Children.Add(_folderHost);
        meta.Children.Add(_status);
        titles.Children.Add(meta);
        header.Children.Add(titles);

        header.Children.Add(Ui.Col(_headerActions, 1));
        editor.Children.Add(header);
        // Rows: the title header, the toolbar, then the body host filling the rest.
        editor.Children.Add(Ui.Row(_toolbarHost, 1));

        _bodyHost.Margin = new Thickness(0);
        editor.Children.Add(Ui.Row(_bodyHost, 2));
        return editor;
    }

    private Avalonia.Controls.Control BuildToolbar()
    {
        // A WrapPanel, so the buttons flow onto further rows when the editor is narrow.
        var bar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(28, 4, 24, 8) };
        // The enabled state is fixed from _reading when the toolbar is built, so it must be
        // rebuilt after reading mode changes. The buttons take no focus: the body would drop its
        // selection before they act on it.
        void Add(Control c) { c.Margin = new Thickness(0, 0, 2, 0); c.IsEnabled = !_reading; c.Focusable = false; bar.Children.Add(c); }
        void Sep() => bar.Children.Add(new Border { Width = 1, Height = 18, Background = Palette.Border, Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center });

        // Add resets IsEnabled from _reading, overriding enabled: true; Undo and Redo refocus the
        // body before acting on its undo history.
        Add(Kit.IconButton(IconKind.Undo, "Undo (Ctrl+Z)", () => { _body.Focus(); _body.Undo(); }, enabled: true));
        Add(Kit.IconButton(IconKind.Redo, "Redo (Ctrl+Y)", () => { _body.Focus(); _body.Redo(); }, enabled: true));
        Sep();

        // Its own action is empty; the Click handler below opens the heading menu.
        var heading = Kit.IconButton(IconKind.Heading, "Heading", () => { }, enabled: true);
        heading.Click += (_, _) =>
        {
            // The menu takes the focus and the body drops its selection, so it is read at the click.
            var range = Selection();
            // Each entry passes the range captured before the menu opened, so Lines works on the
            // original selection.
            Kit.Menu(heading,
            [
                ("Heading 1", IconKind.Heading, () => Lines("h1", range), false),
                ("Heading 2", IconKind.Heading, () => Lines("h2", range), false),
                ("Heading 3", IconKind.Heading, () => Lines("h3", range), false),
            ]);
        };
        Add(heading);
        Add(Kit.IconButton(IconKind.Bold, "Bold (Ctrl+B)", () => Wrap("**", "**", "bold")));
        Add(Kit.IconButton(IconKind.Italic, "Italic (Ctrl+I)", () => Wrap("*", "*", "italic")));
        Add(Kit.IconButton(IconKind.Underline, "Underline (Ctrl+U)", () => Wrap("<u>", "</u>", "underlined")));
        Sep();

        Add(Kit.IconButton(IconKind.List, "Bulleted list", () => Lines("bullet")));
        Add(Kit.IconButton(IconKind.ListNumbers, "Numbered list", () => Lines("number")));
        Add(Kit.IconButton(IconKind.Checklist, "Checklist", () => Lines("check")));
        Add(Kit.IconButton(IconKind.Quote, "Quote", () => Lines("quote")));
        Sep();

        Add(Kit.IconButton(IconKind.Link, "Link (Ctrl+K)", () => _ = InsertLinkAsync()));
        // With nothing selected this inserts a fenced block containing "code", with that word
        // selected.
        Add(Kit.IconButton(IconKind.Code, "Code block", () => Wrap("```\n", "\n```", "code")));
        Sep();

        Add(Kit.IconButton(IconKind.AlignLeft, "Align left", () => Lines("left")));
        Add(Kit.IconButton(IconKind.AlignCenter, "Align center", () => Lines("center")));
        Add(Kit.IconButton(IconKind.AlignRight, "Align right", () => Lines("right")));

        return bar;
    }

    private void OnEditorKey(object? sender, KeyEventArgs e)
    {
        // Without Ctrl the key is left alone; unlisted Ctrl keys such as Ctrl+C also return before
        // Handled is set, so the TextBox still handles them.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        switch (e.Key)
        {
            case Key.B: Wrap("**", "**", "bold"); break;
            case Key.I: Wrap("*", "*", "italic"); break;
            case Key.U: Wrap("<u>", "</u>", "underlined"); break;
            case Key.K: _ = InsertLinkAsync(); break;
            default: return;
        }
        e.Handled = true;
    }

    private (int Start, int End) Selection()
    {
        // Both ends are clamped to the text length and then ordered, so a backward drag from 10 to
        // 4 gives (4, 10).
        var start = Math.Clamp(_body.SelectionStart, 0, (_body.Text ?? string.Empty).Length);
        var end = Math.Clamp(_body.SelectionEnd, 0, (_body.Text ?? string.Empty).Length);
        return (Math.Min(start, end), Math.Max(start, end));
    }

    /// <summary>Wraps the selection in Markdown markers; with nothing selected, inserts a placeholder.</summary>
    private void Wrap(string prefix, string suffix, string placeholder)
    {
        // Example: in "make this bold", selecting "bold" (10..14) and pressing Ctrl+B writes
        // "**bold**" and reselects the inner word at 12..16. An empty caret at 5 inserts
        // "**bold**" and selects "bold" at 7..11.
        var (start, end) = Selection();
        var text = _body.Text ?? string.Empty;
        var picked = text[start..end];
        var inner = picked.Length == 0 ? placeholder : picked;

        // The body gets the focus back before the selection is set and replaced, since toolbar
        // buttons never take it.
        _body.Focus();
        _body.SelectionStart = start;
        _body.SelectionEnd = end;
        _body.SelectedText = prefix + inner + suffix;
        _body.SelectionStart = start + prefix.Length;
        _body.SelectionEnd = start + prefix.Length + inner.Length;
    }

    /// <summary>Applies a heading / list / quote / alignment to the selected lines.</summary>
    private void Lines(string kind, (int Start, int End)? range = null)
    {
        // A range passed in, from the heading menu, wins over the live selection.
        var (start, end) = range ?? Selection();
        var text = _body.Text ?? string.Empty;

        // Expands the selection to whole lines. Searching from start − 1 matters: with a caret at
        // 3 in "one\ntwo", searching from 3 would find that newline and pick "two" instead of
        // "one". Inside "two", at 5, the search finds the newline at 3, giving lineStart 4.
        var lineStart = start == 0 ? 0 : text.LastIndexOf('\n', Math.Max(0, start - 1)) + 1;
        // Searching from end means a selection ending just before a newline stops there; with no
        // newline after it, the line runs to the end of the text.
        var lineEnd = text.IndexOf('\n', end);
        if (lineEnd < 0) lineEnd = text.Length;

        // NoteFormat.ToggleLines rewrites only this block of whole lines for the given kind.
        var block = NoteFormat.ToggleLines(text[lineStart..lineEnd], kind);

        _body.Focus();
        _body.SelectionStart = lineStart;
        _body.SelectionEnd = lineEnd;
        _body.SelectedText = block;
        // The whole rewritten block stays selected, so pressing the same button again toggles the
        // same lines; a caret goes to the end of its line, after an inserted marker, so typing
        // keeps the marker.
        _body.SelectionStart = start == end ? lineStart + block.Length : lineStart;
        _body.SelectionEnd = lineStart + block.Length;
    }

    private async Task InsertLinkAsync()
    {
        // The selection is read before the prompt opens, because the dialog takes the focus.
        var (start, end) = Selection();
        var text = _body.Text ?? string.Empty;
        var picked = text[start..end];

        var url = await KitDialog.PromptAsync(this, "Insert link", "Web address", "https://", "Insert");
        // A blank or null answer inserts nothing.
        if (string.IsNullOrWhiteSpace(url)) return;

        // With nothing selected, the address itself becomes the label.
        var link = $"[{(picked.Length == 0 ? url : picked)}]({url})";

        _body.Focus();
        _body.SelectionStart = start;
        _body.SelectionEnd = end;
        // Selecting "docs" and entering an address replaces it with "[docs](address)".
        _body.SelectedText = link;
    }

    private void SyncFields()
    {
        _syncing = true;
        try
        {
            // Only differing values are written, so an echo of the user's own edit leaves the box
            // untouched.
            if ((_titleBox.Text ?? string.Empty) != _vm.Title) _titleBox.Text = _vm.Title;
            if ((_body.Text ?? string.Empty) != _vm.Body) _body.Text = _vm.Body;
        }
        finally { _syncing = false; }

        _editor.IsVisible = _vm.HasOpenNote;
        _noNote.IsVisible = !_vm.HasOpenNote;

        // In reading mode the rendered view is rebuilt from the new body.
        if (_reading) ShowBody();
    }

    /// <summary>
    /// Shows the rendered Markdown while reading or when the note is in the trash; otherwise
    /// shows the editable body.
    /// </summary>
    private void ShowBody()
    {
        // A trashed note always shows rendered and read-only, even outside reading mode; Render
        // gets ToggleLine to flip checkboxes.
        if (_reading || _vm.Current.DeletedUtc is not null)
        {
            var rendered = NoteFormat.Render(_vm.Body, ToggleLine);
            _bodyHost.Child = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Width = _body.Width,
                    MaxWidth = 760,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(32, 6, 24, 60),
                    Children = { rendered },
                },
            };
            return;
        }

        _body.MaxWidth = 760;
        _body.HorizontalAlignment = HorizontalAlignment.Left;
        _body.Margin = new Thickness(32, 0, 24, 0);
        // The box is only reattached when something else is showing, so a repeated call leaves the
        // child alone.
        if (!ReferenceEquals(_bodyHost.Child, _body)) _bodyHost.Child = _body;
    }

    /// <summary>Flips a checklist line between ticked and open, in reading mode.</summary>
    private void ToggleLine(int index)
    {
        // Line indexes count lines after CRLF is folded to LF; an index out of range does nothing.
        var lines = _vm.Body.Replace("\r\n", "\n").Split('\n');
        if (index < 0 || index >= lines.Length) return;

        // An open box is ticked first; otherwise "- [x]" and "- [X]" both untick. Every marker of
        // that kind on the line is flipped.
        lines[index] = lines[index].Contains("- [ ]", StringComparison.Ordinal)
            ? lines[index].Replace("- [ ]", "- [x]", StringComparison.Ordinal)
            : lines[index].Replace("- [x]", "- [ ]", StringComparison.OrdinalIgnoreCase);
        // The body comes back joined with LF only. Setting it fires PropertyChanged, which runs
        // SyncFields and, in reading mode, re-renders the note.
        _vm.Body = string.Join('\n', lines);
    }

    private async Task EmptyTrashAsync()
    {
        // The count in the message is TrashCount at the moment the dialog opens; cancelling
        // returns before anything is deleted.
        if (!await _shell.Dialogs.ConfirmAsync("Empty trash", $"{_vm.TrashCount} notes will be deleted for good.", "Empty trash", danger: true))
            return;
        await _vm.EmptyTrashAsync();
    }
}
