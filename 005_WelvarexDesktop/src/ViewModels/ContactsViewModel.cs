/*
 * Runs the address book screen: LoadAsync asks the repository for contacts matching Search and
 * keeps them in _all. Rebuild then applies Filter and SortIndex locally to fill Items, and
 * reselects the contact being edited by its Id. Edit copies one contact into the bound properties
 * and row collections. SaveAsync validates those values and writes them back into that same
 * contact object, saves it and reloads the list. The _filling flag stops selection changes made by
 * code from reloading the editor, and Changed tells the view to refresh.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;
using Welvarex.Core.ValueObjects;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Browses and edits the local address book: search, favourites, groups, edit and save.
/// </summary>
public sealed partial class ContactsViewModel : ObservableObject
{
    private readonly IContactRepository _repository;
    /// <summary>
    /// True while code, not the user, changes Selected, so that OnSelectedChanged leaves the editor
    /// as it is.
    /// </summary>
    private bool _filling;

    /// <summary>Initializes a new instance of the <see cref="ContactsViewModel"/> class.</summary>
    public ContactsViewModel(IContactRepository repository)
    {
        _repository = repository;
    }

    /// <nodoc/>
    public ObservableCollection<Contact> Items { get; } = new();

    /// <nodoc/>
    public ObservableCollection<EditableText> ExtraEmails { get; } = new();

    /// <nodoc/>
    public ObservableCollection<EditableText> ExtraPhones { get; } = new();

    /// <nodoc/>
    public ObservableCollection<EditableField> CustomFields { get; } = new();

    /// <summary>Raised when the list or the contact being shown changes.</summary>
    public event Action? Changed;

    [ObservableProperty]
    private Contact? _selected;

    [ObservableProperty]
    private string _search = string.Empty;

    [ObservableProperty]
    private ContactFilter _filter;

    [ObservableProperty]
    private string _filterGroup = string.Empty;

    [ObservableProperty]
    private int _sortIndex;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _phone = string.Empty;

    [ObservableProperty]
    private string _notes = string.Empty;

    [ObservableProperty]
    private string _company = string.Empty;

    [ObservableProperty]
    private string _jobTitle = string.Empty;

    [ObservableProperty]
    private string _website = string.Empty;

    [ObservableProperty]
    private string _address = string.Empty;

    [ObservableProperty]
    private DateTime? _birthday;

    [ObservableProperty]
    private string _group = string.Empty;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private string _status = string.Empty;

    /// <summary>A contact counts as recent for this long after it was added.</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromDays(30);

    /// <summary>Whether the contact being edited can be deleted.</summary>
    public bool CanDelete => !_isNew;

    /// <nodoc/>
    public int TotalCount => _all.Count;

    /// <nodoc/>
    public int FavoriteCount => _all.Count(c => c.IsFavorite);

    /// <summary>Groups in use and how many contacts belong to each.</summary>
    public IReadOnlyList<(string Name, int Count)> Groups => _all
        .Where(c => c.Group.Length > 0)
        .GroupBy(c => c.Group, StringComparer.OrdinalIgnoreCase)
        .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
        .Select(g => (g.Key, g.Count()))
        .ToList();

    /// <summary>
    /// The contact the editor was filled from. It is often the same object held in _all, so
    /// SaveAsync writing to it also changes the listed instance.
    /// </summary>
    private Contact _current = new();
    private bool _isNew = true;
    /// <summary>
    /// The last repository result, already narrowed by Search but not by Filter or sort.
    /// </summary>
    private IReadOnlyList<Contact> _all = Array.Empty<Contact>();

    /// <summary>Loads the contacts matching the current search and filter.</summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // Only the search text reaches the repository; filter and sort changes are handled by
            // Rebuild without a new query.
            _all = await _repository.ListAsync(Search);
            Rebuild();
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Rebuild()
    {
        // The Id is read before Items is refilled, so the edited contact can be reselected
        // afterwards; if the filter now hides it, Selected becomes null.
        var keep = _current.Id;

        IEnumerable<Contact> shown = _all;
        shown = Filter switch
        {
            ContactFilter.Favorites => shown.Where(c => c.IsFavorite),
            ContactFilter.Recent => shown.Where(
                c => DateTime.UtcNow - c.CreatedUtc <= RecentWindow),
            ContactFilter.Group => shown.Where(
                c => string.Equals(c.Group, FilterGroup, StringComparison.OrdinalIgnoreCase)),
            _ => shown
        };

        // Index 1 lists contacts with a company first (false sorts before true), by company, then
        // by name: companies "Beta", "", "acme" give acme, Beta, blank. Index 2 lists the newest
        // first; any other value sorts by display name.
        shown = SortIndex switch
        {
            1 => shown.OrderBy(c => c.Company.Length == 0)
                .ThenBy(c => c.Company, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase),
            2 => shown.OrderByDescending(c => c.CreatedUtc),
            _ => shown.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
        };

        // Selecting in the rebuilt list must not call Edit, or it would overwrite edits still in
        // progress.
        _filling = true;
        Items.Clear();
        foreach (var contact in shown)
        {
            Items.Add(contact);
        }

        Selected = Items.FirstOrDefault(c => c.Id == keep);
        _filling = false;

        // These counts come from _all, so they ignore the filter but do reflect the search.
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(FavoriteCount));
        OnPropertyChanged(nameof(Groups));
        Changed?.Invoke();
    }

    /// <summary>Starts a new contact.</summary>
    public void New()
    {
        // Clears the selection without loading a blank contact into the editor through
        // OnSelectedChanged.
        _filling = true;
        Selected = null;
        _filling = false;
        // A contact started under a group filter gets that group, so it matches the filter after
        // saving. It is set before Edit, whose Changed builds the editor from these fields.
        Edit(new Contact { Group = Filter == ContactFilter.Group ? FilterGroup : string.Empty }, isNew: true, editing: true);
    }

    /// <summary>Edits the selected contact.</summary>
    public void BeginEdit()
    {
        if (Selected is not null)
        {
            Edit(Selected, isNew: false, editing: true);
        }
    }

    /// <summary>Discards the edits being made.</summary>
    public void CancelEdit()
    {
        if (_isNew)
        {
            // A cancelled new contact leaves a blank, non-editing form, dropping any group preset
            // from New.
            Edit(new Contact(), isNew: true, editing: false);
            return;
        }

        // The editor is refilled from the stored object, since edits only live in the bound
        // properties until SaveAsync. If the contact is no longer listed, the editor falls back to
        // _current.
        Edit(_all.FirstOrDefault(c => c.Id == _current.Id) ?? _current, isNew: false, editing: false);
    }

    /// <summary>
    /// Copies values into the editor only; the contact object itself is not changed here.
    /// </summary>
    private void Edit(Contact contact, bool isNew, bool editing)
    {
        _current = contact;
        _isNew = isNew;

        Name = contact.Name;
        Email = contact.Email;
        Phone = contact.Phone;
        Notes = contact.Notes;
        Company = contact.Company;
        JobTitle = contact.JobTitle;
        Website = contact.Website;
        Address = contact.Address;
        Birthday = contact.Birthday;
        Group = contact.Group;

        ExtraEmails.Clear();
        // Extra addresses are stored one per line. Blank lines are dropped and trimming removes
        // stray "\r", so "a@x\n\nb@y" gives two rows.
        foreach (var line in contact.ExtraEmails.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            ExtraEmails.Add(new EditableText(line.Trim()));
        }

        ExtraPhones.Clear();
        foreach (var line in contact.ExtraPhones.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            ExtraPhones.Add(new EditableText(line.Trim()));
        }

        CustomFields.Clear();
        foreach (var (label, value) in contact.Fields)
        {
            CustomFields.Add(new EditableField(label, value));
        }

        Error = null;
        Status = string.Empty;
        IsEditing = editing;
        // CanDelete depends on the plain _isNew field, so its change has to be raised by hand.
        OnPropertyChanged(nameof(CanDelete));
        Changed?.Invoke();
    }

    /// <summary>The saved contact being shown, or <see langword="null"/> for a new one.</summary>
    public Contact? Current => _isNew
        ? null
        : _all.FirstOrDefault(c => c.Id == _current.Id) ?? _current;

    /// <nodoc/>
    public Guid CurrentId => _current.Id;

    /// <summary>Saves the contact being edited.</summary>
    /// <returns><see langword="true"/> when something was saved.</returns>
    public async Task<bool> SaveAsync()
    {
        var name = Name.Trim();
        var email = Email.Trim();
        var extras = ExtraEmails.Select(e => e.Value.Trim())
            .Where(e => e.Length > 0).ToList();

        // A contact needs at least a name, a main address or one non-blank extra address.
        if (name.Length == 0 && email.Length == 0 && extras.Count == 0)
        {
            Error = "Enter a name or an e-mail address.";
            return false;
        }

        // Checks the main address, if one is given, and then each extra address. The first invalid
        // one stops the save before anything is written.
        foreach (var address in extras.Prepend(email).Where(a => a.Length > 0))
        {
            if (!EmailAddress.TryParse(address, out _))
            {
                Error = "The e-mail address is not valid.";
                return false;
            }
        }

        // Moves the first extra address into the main slot: a blank main address with extras "a@x"
        // and "b@y" saves "a@x" as main and keeps "b@y" as an extra.
        if (email.Length == 0 && extras.Count > 0)
        {
            email = extras[0];
            extras.RemoveAt(0);
        }

        _current.Name = name;
        _current.Email = email;
        _current.Phone = Phone.Trim();
        _current.Notes = Notes.Trim();
        _current.Company = Company.Trim();
        _current.JobTitle = JobTitle.Trim();
        _current.Website = Website.Trim();
        _current.Address = Address.Trim();
        // Only the date part of the birthday is kept.
        _current.Birthday = Birthday?.Date;
        _current.Group = Group.Trim();
        _current.ExtraEmails = Contact.JoinLines(extras);
        _current.ExtraPhones = Contact.JoinLines(ExtraPhones.Select(p => p.Value));
        // Each custom field is stored on its own line as label, tab, value, and rows with a blank
        // label are dropped. Tabs in labels and line breaks in values become spaces, so label
        // "Pet" with value "cat\ndog" is stored as "Pet\tcat dog".
        _current.CustomFields = string.Join('\n', CustomFields
            .Where(f => f.Label.Trim().Length > 0)
            .Select(f => f.Label.Trim().Replace('\t', ' ')
                + '\t' + f.Value.Trim().Replace('\n', ' ')));

        // If this throws, _current already holds the new values, but _isNew and the editing state
        // stay as they were.
        await _repository.SaveAsync(_current);

        _isNew = false;
        OnPropertyChanged(nameof(CanDelete));
        Error = null;
        // The reload reselects the saved contact by its Id without going through Edit; only after
        // that does the form leave edit mode.
        await LoadAsync();
        IsEditing = false;
        Status = "Saved";
        return true;
    }

    /// <summary>Switches a contact's favourite star and saves it.</summary>
    public async Task ToggleFavoriteAsync(Contact contact)
    {
        // The flag is flipped in memory before the save, and then the whole contact is saved, not
        // just the flag.
        contact.IsFavorite = !contact.IsFavorite;
        await _repository.SaveAsync(contact);
        await LoadAsync();
    }

    /// <summary>Deletes the contact being edited.</summary>
    public async Task DeleteAsync()
    {
        // An unsaved contact has nothing stored to delete.
        if (_isNew)
        {
            return;
        }

        await _repository.DeleteAsync(_current.Id);

        _isNew = true;
        // Resets the edited contact so the reload cannot reselect the deleted one. New then clears
        // the editor, and the next line leaves the blank form out of edit mode.
        _current = new Contact();
        await LoadAsync();
        New();
        IsEditing = false;
    }

    /// <summary>
    /// Each change of the search text starts a reload, which is not awaited.
    /// </summary>
    partial void OnSearchChanged(string value) => _ = LoadAsync();

    /// <summary>
    /// A selection made by the user opens that contact read-only, and any unsaved editor values are
    /// replaced.
    /// </summary>
    partial void OnSelectedChanged(Contact? value)
    {
        if (!_filling && value is not null)
        {
            Edit(value, isNew: false, editing: false);
        }
    }

    /// <summary>
    /// Filter, group and sort changes only reorder or narrow _all; they do not query the repository
    /// again.
    /// </summary>
    partial void OnFilterChanged(ContactFilter value) => Rebuild();

    partial void OnFilterGroupChanged(string value) => Rebuild();

    partial void OnSortIndexChanged(int value) => Rebuild();

    partial void OnIsEditingChanged(bool value) => Changed?.Invoke();
}
