using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Markdown notes kept in the local database: scopes (all, favourites, recent, archived, trash,
/// folders), search, sort, and one open note whose title and body are saved a moment after the
/// typing stops, when the view is hidden, and at shutdown.
/// </summary>
public sealed partial class NotesViewModel : ObservableObject
{
    /// <summary>How long typing must pause before the open note is saved.</summary>
    public static readonly TimeSpan AutosaveDelay = TimeSpan.FromSeconds(1.5);

    /// <summary>A note counts as recent for this long after its last save.</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromDays(7);

    private readonly INoteRepository _repository;
    private IReadOnlyList<Note> _all = [];
    /// <summary>Folders the user made that hold no saved note yet, so they show at once.</summary>
    private readonly HashSet<string> _extraFolders = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _autosave;
    private bool _isNew;
    private bool _dirty;
    /// <summary>Set while a note is copied into Title and Body, so that copy is not taken for typing.</summary>
    private bool _opening;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _body = string.Empty;
    [ObservableProperty] private bool _hasOpenNote;
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private NoteScope _scope;
    [ObservableProperty] private string _scopeFolder = string.Empty;
    /// <summary>0 Modified, 1 Created, 2 Title.</summary>
    [ObservableProperty] private int _sortIndex;

    public NotesViewModel(INoteRepository repository) => _repository = repository;

    /// <summary>Raised when the list, the counts or the open note change.</summary>
    public event Action? Changed;

    /// <summary>The open note; a blank one while nothing is open.</summary>
    public Note Current { get; private set; } = new();

    /// <summary>True while the open note has never been saved.</summary>
    public bool IsCurrentNew => _isNew;

    /// <summary>A new note with no text yet: not worth storing.</summary>
    private bool IsBlankNew => _isNew && Title.Trim().Length == 0 && Body.Trim().Length == 0;

    /// <summary>The notes of the current scope, search and sort.</summary>
    public IReadOnlyList<Note> Items { get; private set; } = [];

    /// <summary>Setting a note opens it; the note open before is saved first if it was changed.</summary>
    public Note? Selected
    {
        get => HasOpenNote && !_isNew ? Current : null;
        set
        {
            if (value is not null && HasOpenNote && value.Id == Current.Id && !_isNew) return;
            // Not awaited: the setter is synchronous, and the old note is a different object from
            // the one being opened, so the save can finish in the background.
            if (_dirty && !IsBlankNew) _ = PersistAsync(Current);
            if (value is null) Close(); else Open(value, isNew: false);
        }
    }

    public int AllCount => _all.Count(n => n.DeletedUtc is null && !n.IsArchived);
    public int FavoriteCount => _all.Count(n => n.DeletedUtc is null && n.IsFavorite);
    public int ArchivedCount => _all.Count(n => n.DeletedUtc is null && n.IsArchived);
    public int TrashCount => _all.Count(n => n.DeletedUtc is not null);

    /// <summary>Folders in use (plus ones just made) and how many live notes each holds.</summary>
    public IReadOnlyList<(string Name, int Count)> Folders =>
        _all.Where(n => n.DeletedUtc is null).Select(n => n.Folder).Concat(_extraFolders).Where(f => f.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .Select(f => (f, _all.Count(n => n.DeletedUtc is null && !n.IsArchived && string.Equals(n.Folder, f, StringComparison.OrdinalIgnoreCase))))
            .ToList();

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            _all = await _repository.ListAsync(CancellationToken.None).ConfigureAwait(true);
            // The open note is swapped for the fresh copy with its id, so later saves and list
            // actions work on one object. Title and Body keep what is being typed.
            if (HasOpenNote && !_isNew && _all.FirstOrDefault(n => n.Id == Current.Id) is { } fresh) Current = fresh;
            Rebuild();
        }
        finally { IsLoading = false; }
    }

    private bool Matches(Note n)
    {
        var inScope = Scope switch
        {
            NoteScope.Favorites => n.DeletedUtc is null && n.IsFavorite,
            NoteScope.Recent => n.DeletedUtc is null && DateTime.UtcNow - n.UpdatedUtc <= RecentWindow,
            NoteScope.Archived => n.DeletedUtc is null && n.IsArchived,
            NoteScope.Trash => n.DeletedUtc is not null,
            NoteScope.Folder => n.DeletedUtc is null && !n.IsArchived && string.Equals(n.Folder, ScopeFolder, StringComparison.OrdinalIgnoreCase),
            _ => n.DeletedUtc is null && !n.IsArchived,
        };
        var term = Search.Trim();
        return inScope && (term.Length == 0
            || n.Title.Contains(term, StringComparison.OrdinalIgnoreCase)
            || n.Body.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private void Rebuild()
    {
        var shown = _all.Where(Matches);
        Items = (SortIndex switch
        {
            1 => shown.OrderByDescending(n => n.CreatedUtc),
            2 => shown.OrderBy(n => n.Title.Length == 0).ThenBy(n => n.Title, StringComparer.CurrentCultureIgnoreCase),
            _ => shown.OrderByDescending(n => n.UpdatedUtc),
        }).ToList();
        OnPropertyChanged(nameof(AllCount)); OnPropertyChanged(nameof(FavoriteCount));
        OnPropertyChanged(nameof(ArchivedCount)); OnPropertyChanged(nameof(TrashCount));
        OnPropertyChanged(nameof(Folders));
        Changed?.Invoke();
    }

    private void Open(Note note, bool isNew) => Show(note, isNew, hasOpenNote: true);

    /// <summary>Leaves a blank note in place, so Title and Body are empty.</summary>
    private void Close() => Show(new Note(), isNew: false, hasOpenNote: false);

    private void Show(Note note, bool isNew, bool hasOpenNote)
    {
        _autosave?.Cancel();
        _opening = true;
        Current = note;
        _isNew = isNew;
        _dirty = false;
        Title = note.Title;
        Body = note.Body;
        HasOpenNote = hasOpenNote;
        _opening = false;
        Status = string.Empty;
        OnPropertyChanged(nameof(Selected));
        Changed?.Invoke();
    }

    /// <summary>Starts a blank note in the folder or favourites being shown; it is stored once it has text.</summary>
    public async Task NewAsync()
    {
        await FlushAsync().ConfigureAwait(true);
        // Archived and Trash would hide a fresh note, so those scopes fall back to All.
        if (Scope is NoteScope.Archived or NoteScope.Trash) Scope = NoteScope.All;
        Open(new Note
        {
            Folder = Scope == NoteScope.Folder ? ScopeFolder : string.Empty,
            IsFavorite = Scope == NoteScope.Favorites,
        }, isNew: true);
    }

    /// <summary>Makes a folder, shows it, and starts a note in it.</summary>
    public async Task NewFolderAsync(string name)
    {
        var folder = name.Trim();
        if (folder.Length == 0) return;
        _extraFolders.Add(folder);
        ScopeFolder = folder;
        Scope = NoteScope.Folder;
        await NewAsync().ConfigureAwait(true);
    }

    /// <summary>Saves the open note now. A note with no change, or a new one still blank, has nothing to save.</summary>
    public async Task SaveAsync()
    {
        _autosave?.Cancel();
        if (!HasOpenNote || !_dirty || IsBlankNew)
        {
            Status = "Nothing to save";
            return;
        }
        Status = "Saving…";
        await PersistAsync(Current).ConfigureAwait(true);
        Status = $"Saved {DateTime.Now:HH:mm:ss}";
    }

    /// <summary>Saves pending typing, if any; called when the view hides and at shutdown.</summary>
    public async Task FlushAsync()
    {
        _autosave?.Cancel();
        if (_dirty) await SaveAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Writes a note. For the open note the typed title and body go in first; the repository stamps
    /// UpdatedUtc on the object itself, so the list can be rebuilt without reading it back.
    /// </summary>
    private async Task PersistAsync(Note note)
    {
        if (ReferenceEquals(note, Current) && HasOpenNote)
        {
            note.Title = Title;
            note.Body = Body;
            _dirty = false;
            _isNew = false;
        }
        await _repository.SaveAsync(note, CancellationToken.None).ConfigureAwait(true);
        if (!_all.Contains(note)) _all = [.. _all.Where(n => n.Id != note.Id), note];
        Rebuild();
    }

    public async Task ToggleFavoriteAsync(Note note)
    {
        note.IsFavorite = !note.IsFavorite;
        await PersistAsync(note).ConfigureAwait(true);
    }

    public async Task SetArchivedAsync(bool archived)
    {
        if (!HasOpenNote) return;
        Current.IsArchived = archived;
        await PersistAsync(Current).ConfigureAwait(true);
    }

    /// <summary>Files the open note under a folder; an empty name takes it out of any folder.</summary>
    public async Task MoveToFolderAsync(string folder)
    {
        if (!HasOpenNote) return;
        Current.Folder = folder.Trim();
        if (Current.Folder.Length > 0) _extraFolders.Add(Current.Folder);
        // A new note still blank is not stored just for its folder; it goes in with its first text.
        if (IsBlankNew) { Rebuild(); return; }
        await PersistAsync(Current).ConfigureAwait(true);
    }

    /// <summary>Moves the open note to the trash and closes it; a new, unsaved note is just dropped.</summary>
    public async Task DeleteAsync()
    {
        if (!HasOpenNote) return;
        if (!_isNew)
        {
            Current.DeletedUtc = DateTime.UtcNow;
            await PersistAsync(Current).ConfigureAwait(true);
        }
        Close();
    }

    /// <summary>Takes the open note out of the trash; it stays open, now editable.</summary>
    public async Task RestoreAsync()
    {
        if (!HasOpenNote || Current.DeletedUtc is null) return;
        Current.DeletedUtc = null;
        await PersistAsync(Current).ConfigureAwait(true);
    }

    public async Task DeletePermanentlyAsync()
    {
        if (!HasOpenNote) return;
        if (!_isNew)
        {
            await _repository.DeleteAsync(Current.Id, CancellationToken.None).ConfigureAwait(true);
            _all = _all.Where(n => n.Id != Current.Id).ToList();
        }
        Close();
        Rebuild();
    }

    public async Task EmptyTrashAsync()
    {
        foreach (var note in _all.Where(n => n.DeletedUtc is not null).ToList())
            await _repository.DeleteAsync(note.Id, CancellationToken.None).ConfigureAwait(true);
        if (HasOpenNote && Current.DeletedUtc is not null) Close();
        await LoadAsync().ConfigureAwait(true);
    }

    partial void OnTitleChanged(string value) => Edited();
    partial void OnBodyChanged(string value) => Edited();

    /// <summary>Typing marks the note changed and restarts the autosave wait.</summary>
    private void Edited()
    {
        if (_opening || !HasOpenNote) return;
        _dirty = true;
        _autosave?.Cancel();
        var cts = _autosave = new CancellationTokenSource();
        _ = AutosaveAsync(cts.Token);
    }

    private async Task AutosaveAsync(CancellationToken cancellationToken)
    {
        // No ConfigureAwait(false): the save touches bound properties, so it resumes on the UI
        // thread that started the wait.
        try { await Task.Delay(AutosaveDelay, cancellationToken); }
        catch (OperationCanceledException) { return; }
        await SaveAsync();
    }

    partial void OnSearchChanged(string value) => Rebuild();
    partial void OnScopeChanged(NoteScope value) => Rebuild();
    partial void OnScopeFolderChanged(string value) => Rebuild();
    partial void OnSortIndexChanged(int value) => Rebuild();
}
