/*
 * Builds the contacts screen as a five-column grid: a sidebar of filters and groups, a list of
 * contact rows, and a detail area that shows a read-only profile, an editor, or an empty state.
 * Everything visible is rebuilt from ContactsViewModel in Refresh, which runs once in the
 * constructor and afterwards each time the view model raises Changed. The sidebar keeps its first
 * two controls across refreshes so the search box holds focus. The detail area is replaced only
 * when a key built from editing state, contact id and update time differs from the one last shown.
 * Editor inputs write straight back into view model properties through setter callbacks, and
 * saving, cancelling, deleting and loading are all delegated to the view model.
 */
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views.Productivity;

/// <summary>
/// <para>
/// Contacts workspace: grouped list, profile detail and a real editor.
/// </para>
/// </summary>
public sealed class ContactsView : Grid
{
    /// <summary>
    /// Kept for actions outside the contacts view model: composing mail, copying to the clipboard
    /// and showing confirmation dialogs.
    /// </summary>
    private readonly MainWindowViewModel _shell;
    private readonly ContactsViewModel _vm;
    private readonly StackPanel _sidebar;
    /// <summary>
    /// Holds one row per item in _vm.Items; Refresh clears it and fills it again on every call.
    /// </summary>
    private readonly StackPanel _rows = new() { Margin = new Thickness(6, 0, 6, 8) };
    /// <summary>
    /// Its text is set on every Refresh to the filter name followed by the item count.
    /// </summary>
    private readonly TextBlock _listTitle = Kit.Label(string.Empty, 13, Palette.TextPrimary, FontWeight.SemiBold);
    /// <summary>
    /// Its Child is swapped between editor, profile and empty state, and only when _shownKey
    /// changes.
    /// </summary>
    private readonly Border _detailHost;
    private readonly Grid _empty;
    private readonly LoadingIndicator _loading = Kit.Loading();
    /// <summary>
    /// Starts empty so the first Refresh always builds a detail panel, because every key Refresh
    /// computes begins with a non-empty prefix.
    /// </summary>
    private string _shownKey = string.Empty;
    /// <summary>
    /// Set by BuildList, which the constructor calls before its first Refresh, so Refresh can
    /// dereference it without a null check.
    /// </summary>
    private Control? _emptyList;
    /// <summary>
    /// Updates the error text of the editor currently shown; each BuildEditor call replaces it so
    /// it points at that editor's own error block.
    /// </summary>
    private Action? _editorError;

    /// <summary>
    /// Create the workspace and wire it to the live view model.
    /// </summary>
    public ContactsView(MainWindowViewModel shell)
    {
        _shell = shell;
        _vm = shell.Contacts;
        Background = Palette.PanelBg;
        // The widths are the sidebar (236), a 1-pixel divider, the contact list (330), another
        // divider, and the detail area taking the remaining width.
        ColumnDefinitions = new ColumnDefinitions("236,1,330,1,*");

        _sidebar = new StackPanel { Margin = new Thickness(10, 12, 10, 12) };
        Children.Add(new ScrollViewer { Content = _sidebar, Background = Palette.PanelBg });
        Children.Add(Ui.Col(Kit.VDivider(), 1));

        Children.Add(Ui.Col(BuildList(), 2));
        Children.Add(Ui.Col(Kit.VDivider(), 3));

        _empty = new Grid { Background = Palette.PanelBg };
        Children.Add(Ui.Col(new Grid { Children = { (_detailHost = new Border()) } }, 4));

        // Refresh is passed to Ui.Post rather than run inside the Changed handler.
        _vm.Changed += () => Ui.Post(Refresh);
        _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ContactsViewModel.IsLoading)) _loading.IsVisible = _vm.IsLoading; };
        // The view model loads again each time this view becomes visible, not only the first time.
        PropertyChanged += async (_, e) => { if (e.Property == IsVisibleProperty && IsVisible) await _vm.LoadAsync(); };
        // Builds the sidebar, list and detail once before any Changed event arrives.
        Refresh();
    }

    private void BuildSidebar()
    {
        // The button and the search box are made once and kept: a box made anew on each change
        // would lose the focus after the first letter typed.
        if (_sidebar.Children.Count > 2) _sidebar.Children.RemoveRange(2, _sidebar.Children.Count - 2);
        // The panel is empty only on the first call, so the button and the search box are built
        // exactly once.
        if (_sidebar.Children.Count == 0)
        {
            var newContact = Kit.Primary("New contact", IconKind.Plus, () => _vm.New());
            newContact.HorizontalAlignment = HorizontalAlignment.Stretch;
            newContact.HorizontalContentAlignment = HorizontalAlignment.Center;
            _sidebar.Children.Add(newContact);
            var search = Kit.Search("Search contacts");
            search.Margin = new Thickness(0, 10, 0, 6);
            search.Text = _vm.Search;
            // Search is assigned only when it differs from the box, so text that already matches
            // is not written back.
            search.Input.TextChanged += (_, _) => { if (_vm.Search != search.Text) _vm.Search = search.Text; };
            _sidebar.Children.Add(search);
        }

        _sidebar.Children.Add(Kit.Caption("Contacts"));
        _sidebar.Children.Add(Kit.SideItem(IconKind.Contacts, "All contacts", _vm.TotalCount, _vm.Filter == ContactFilter.All, () => _vm.Filter = ContactFilter.All));
        _sidebar.Children.Add(Kit.SideItem(IconKind.Star, "Favorites", _vm.FavoriteCount, _vm.Filter == ContactFilter.Favorites, () => _vm.Filter = ContactFilter.Favorites));
        _sidebar.Children.Add(Kit.SideItem(IconKind.Clock, "Recently added", 0, _vm.Filter == ContactFilter.Recent, () => _vm.Filter = ContactFilter.Recent));

        _sidebar.Children.Add(Kit.Caption("Groups"));
        foreach (var (group, count) in _vm.Groups)
        {
            var copy = group;
            // A group item counts as selected only when the filter is Group and its name matches
            // FilterGroup ignoring case. Its click sets FilterGroup before Filter, so the group
            // name is already in place when the filter switches.
            _sidebar.Children.Add(Kit.SideItem(IconKind.Folder, copy, count,
                _vm.Filter == ContactFilter.Group && string.Equals(_vm.FilterGroup, copy, System.StringComparison.OrdinalIgnoreCase),
                () => { _vm.FilterGroup = copy; _vm.Filter = ContactFilter.Group; }));
        }

        // No group record is created here: the typed name becomes the group filter and a new
        // contact is started. A cancelled prompt returns null and changes nothing.
        var newGroup = Kit.Ghost("New group", IconKind.Plus, async () =>
        {
            var name = await KitDialog.PromptAsync(this, "New group", "Group name", "", "Save", "For example Family, Clients");
            if (name is null) return;
            _vm.FilterGroup = name;
            _vm.Filter = ContactFilter.Group;
            _vm.New();
        }, "Create a group and add its first contact");
        newGroup.Margin = new Thickness(0, 6, 0, 0);
        newGroup.HorizontalAlignment = HorizontalAlignment.Left;
        _sidebar.Children.Add(newGroup);
    }

    private Control BuildList()
    {
        // The dropdown index maps to the three labels in order (0 Name, 1 Company, 2 Newest), and
        // a new selection writes the index to SortIndex.
        var sort = Kit.Dropdown<string>(new[] { "Name", "Company", "Newest" }, s => "Sort: " + s, _vm.SortIndex, i => _vm.SortIndex = i);
        sort.MinHeight = 28;
        sort.FontSize = 12;
        sort.Width = 128;

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(14, 12, 12, 8), Children = { _listTitle, Ui.Col(sort, 1) } };

        // The placeholder shares a grid cell with the scroller and sits over it; Refresh shows it
        // only when the list has no items.
        _emptyList = Kit.Empty(IconKind.Contacts, "No contacts here", "Add a contact or change the filter.");
        _emptyList.IsVisible = false;

        // Three rows: the header with title and sort, the loading indicator, and the list filling
        // the remaining height.
        var list = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), Background = Palette.PanelBg, Children =
        {
            header,
            Ui.Row(_loading, 1),
            Ui.Row(new Grid { Children = { new ScrollViewer { Content = _rows }, _emptyList } }, 2),
        } };
        return list;
    }

    private Control BuildRow(Contact contact)
    {
        // While editing, a row is highlighted by CurrentId; otherwise by the Id of Current.
        // Contact 7 with the editor open on 7 is selected even when Current points elsewhere.
        var selected = (_vm.Current?.Id == contact.Id && !_vm.IsEditing) || (_vm.IsEditing && _vm.CurrentId == contact.Id);
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Label(contact.DisplayName, 13, Palette.TextPrimary, FontWeight.SemiBold));
        var detail = contact.Name.Length > 0 ? contact.Email : contact.Phone;
        if (contact.Company.Length > 0) detail = detail.Length > 0 ? detail + " · " + contact.Company : contact.Company;
        if (detail.Length > 0)
        {
            var sub = Kit.Label(detail, 11, Palette.TextMuted);
            sub.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(sub);
        }

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var avatar = Kit.Avatar(contact.DisplayName, 36);
        avatar.Margin = new Thickness(0, 0, 11, 0);
        grid.Children.Add(avatar);
        grid.Children.Add(Ui.Col(text, 1));
        // The star goes in the third, auto-sized column, and only for favorites.
        if (contact.IsFavorite)
            grid.Children.Add(Ui.Col(new Icon(IconKind.Star, 13) { Brush = Pd.Warn, Filled = true, VerticalAlignment = VerticalAlignment.Center }, 2));

        var row = new Tile
        {
            Selected = selected,
            Padding = new Thickness(9, 7),
            Child = grid,
            Margin = new Thickness(0, 1),
        };
        // A press only sets Selected on the view model; the highlight and detail follow from the
        // next Refresh.
        row.Pressed += (_, _) => _vm.Selected = contact;
        return row;
    }

    private void Refresh()
    {
        BuildSidebar();
        // For a Group filter the title uses the group name, e.g. "Family · 4"; any other value
        // falls back to "All contacts".
        _listTitle.Text = _vm.Filter switch
        {
            ContactFilter.Favorites => $"Favorites · {_vm.Items.Count}",
            ContactFilter.Recent => $"Recently added · {_vm.Items.Count}",
            ContactFilter.Group => $"{_vm.FilterGroup} · {_vm.Items.Count}",
            _ => $"All contacts · {_vm.Items.Count}",
        };

        // All rows are rebuilt from scratch so selection highlights and the favorite stars always
        // match the current items.
        _rows.Children.Clear();
        foreach (var contact in _vm.Items) _rows.Children.Add(BuildRow(contact));
        _emptyList!.IsVisible = _vm.Items.Count == 0;

        // Only rebuild the detail panel when something it shows actually changed, so editing a field or
        // typing a search never flashes it away.
        var key = _vm.IsEditing ? "edit:" + _vm.CurrentId : _vm.Current is { } c ? $"view:{c.Id}:{c.UpdatedUtc.Ticks}" : $"none:{_vm.TotalCount == 0}";
        if (key == _shownKey) return;
        _shownKey = key;
        // The editor takes precedence over a selected contact, which takes precedence over the
        // empty panel.
        _detailHost.Child = _vm.IsEditing ? BuildEditor() : _vm.Current is { } current ? BuildDetail(current) : BuildEmptyDetail();
    }

    private Control BuildEmptyDetail()
    {
        // An empty address book gets an invitation to add people; otherwise the text asks the user
        // to pick someone. Both offer a New contact button.
        return Kit.Empty(IconKind.Contacts,
            _vm.TotalCount == 0 ? "Your address book is empty" : "Select a contact",
            _vm.TotalCount == 0 ? "Add the people you write to, keep their details in one place." : "Pick someone from the list to see their details.",
            Kit.Primary("New contact", IconKind.Plus, () => _vm.New()));
    }

    private Control BuildDetail(Contact contact)
    {
        var body = new StackPanel { Spacing = 14, Margin = new Thickness(28, 24, 28, 28), HorizontalAlignment = HorizontalAlignment.Left };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        header.Children.Add(Kit.Avatar(contact.DisplayName, 68));
        var heading = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        heading.Children.Add(Kit.Label(contact.DisplayName, 22, Palette.TextPrimary, FontWeight.SemiBold));
        // Joins only the non-empty parts, so a title with no company shows the title alone,
        // without a separator.
        var role = string.Join(" · ", new[] { contact.JobTitle, contact.Company }.Where(s => s.Length > 0));
        if (role.Length > 0) heading.Children.Add(Kit.Label(role, 13, Palette.TextSecondary));
        if (contact.Group.Length > 0)
        {
            var group = Kit.Pill(contact.Group, Pd.Accent, Pd.AccentSoft, IconKind.Folder);
            group.HorizontalAlignment = HorizontalAlignment.Left;
            group.Margin = new Thickness(0, 4, 0, 0);
            heading.Children.Add(group);
        }
        header.Children.Add(heading);
        body.Children.Add(header);

        // One row of actions, shared by every detail screen.
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        // Gives every action button the same right and bottom margin so wrapped rows stay evenly
        // spaced.
        void Put(Control button) { button.Margin = new Thickness(0, 0, 8, 8); actions.Children.Add(button); }
        // The first e-mail is the one used for writing and copying; with no e-mail at all, neither
        // button is shown.
        var primaryEmail = contact.AllEmails.FirstOrDefault();
        if (primaryEmail is not null)
        {
            Put(Kit.Primary("Write email", IconKind.Compose, () => _shell.ComposeAsync(ComposeKind.New, null, primaryEmail)));
            Put(Kit.Secondary("Copy email", IconKind.Copy, () => Links.Copy(this, _shell, primaryEmail, "E-mail address")));
        }
        Put(Kit.Secondary("Edit", IconKind.Edit, () => _vm.BeginEdit()));
        // The label and the IsOn state both follow IsFavorite, so the button reads "Favorite" and
        // stays pressed for favorites.
        var favorite = new KitButton(contact.IsFavorite ? "Favorite" : "Add to favorites", IconKind.Star, KitStyle.Secondary, () => _vm.ToggleFavoriteAsync(contact)) { IsOn = contact.IsFavorite };
        Put(favorite);
        Put(Kit.DangerButton("Delete", IconKind.Trash, async () =>
        {
            // DeleteAsync runs only when the dialog returns true. It takes no contact argument, so
            // it acts on whatever the view model holds.
            if (await _shell.Dialogs.ConfirmAsync("Delete contact", $"{contact.DisplayName} will be removed from this computer.", "Delete", true))
                await _vm.DeleteAsync();
        }));
        body.Children.Add(actions);

        var communication = new StackPanel { Spacing = 10 };
        foreach (var email in contact.AllEmails)
            communication.Children.Add(InfoRow(IconKind.Mail, "E-mail", email, copy: email));
        foreach (var phone in contact.AllPhones)
            communication.Children.Add(InfoRow(IconKind.Phone, "Phone", phone, copy: phone));
        // Each section is added only when it has at least one row, so a contact without e-mail or
        // phone shows no empty "Contact" card.
        if (communication.Children.Count > 0) body.Children.Add(Section("Contact", IconKind.Mail, communication));

        var details = new StackPanel { Spacing = 10 };
        if (contact.Company.Length > 0) details.Children.Add(InfoRow(IconKind.Building, "Company", contact.Company));
        if (contact.JobTitle.Length > 0) details.Children.Add(InfoRow(IconKind.Account, "Job title", contact.JobTitle));
        if (contact.Website.Length > 0) details.Children.Add(InfoRow(IconKind.Globe, "Website", contact.Website, open: contact.Website));
        // Formatted as day, full month name and year in the current culture.
        if (contact.Birthday is { } birthday) details.Children.Add(InfoRow(IconKind.Gift, "Birthday", birthday.ToString("d MMMM yyyy")));
        if (contact.Address.Length > 0) details.Children.Add(InfoRow(IconKind.MapPin, "Address", contact.Address));
        foreach (var (label, value) in contact.Fields)
            details.Children.Add(InfoRow(IconKind.Tag, label, value));
        if (details.Children.Count > 0) body.Children.Add(Section("Details", IconKind.Profile, details));

        if (contact.Notes.Length > 0)
            body.Children.Add(Section("Notes", IconKind.Edit, new TextBlock { Text = contact.Notes, TextWrapping = TextWrapping.Wrap, Foreground = Palette.TextPrimary, FontSize = 13, LineHeight = 20 }));

        // CreatedUtc is converted to local time before formatting.
        body.Children.Add(Kit.Label($"Added {contact.CreatedUtc.ToLocalTime():d MMM yyyy} · stored on this computer only", 11, Palette.TextMuted));

        var scroll = new ScrollViewer { Content = body };
        Kit.Fit(body, scroll, 720);
        return scroll;
    }

    private Control Section(string title, IconKind icon, Control body)
    {
        var inner = new StackPanel();
        inner.Children.Add(Kit.SectionTitle(title, icon));
        inner.Children.Add(body);
        return Kit.Card(inner);
    }

    private Control InfoRow(IconKind icon, string label, string value, string? copy = null, string? open = null)
    {
        // Columns: a 26-pixel icon, a 110-pixel label, the value taking the remaining width, and
        // an optional copy button sized to fit.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("26,110,*,Auto") };
        grid.Children.Add(new Icon(icon, 15) { Brush = Palette.TextMuted, VerticalAlignment = VerticalAlignment.Center });
        grid.Children.Add(Ui.Col(Kit.Label(label, 12, Palette.TextSecondary), 1));
        // A value that opens a link is drawn in the accent color; plain values use the primary
        // text color.
        var text = new SelectableTextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Foreground = open is null ? Palette.TextPrimary : Pd.Accent, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        if (open is not null)
        {
            text.Cursor = new Cursor(StandardCursorType.Hand);
            // The selectable text marks its own presses handled, so the handler asks for those too.
            text.AddHandler(PointerPressedEvent, (_, _) => Links.Open(open), handledEventsToo: true);
        }
        grid.Children.Add(Ui.Col(text, 2));
        if (copy is not null)
            grid.Children.Add(Ui.Col(Kit.IconButton(IconKind.Copy, "Copy", () => Links.Copy(this, _shell, copy, label), compact: true), 3));
        return grid;
    }

    private Control BuildEditor()
    {
        // Hidden until the view model reports an error.
        var error = new TextBlock { Foreground = Pd.Danger, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var body = new StackPanel { Spacing = 14, Margin = new Thickness(28, 20, 28, 28), HorizontalAlignment = HorizontalAlignment.Left };

        // Removing the handler before adding it keeps one subscription, although BuildEditor runs
        // each time the editor is rebuilt; _editorError is replaced in between so the handler
        // updates the newest error block.
        _vm.PropertyChanged -= OnEditorPropertyChanged;
        _editorError = () => { error.Text = _vm.Error; error.IsVisible = !string.IsNullOrEmpty(_vm.Error); };
        _vm.PropertyChanged += OnEditorPropertyChanged;

        var title = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children =
        {
            Kit.Label(_vm.CanDelete ? "Edit contact" : "New contact", 20, Palette.TextPrimary, FontWeight.SemiBold),
            Ui.Col(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
            {
                Kit.Secondary("Cancel", IconKind.None, () => _vm.CancelEdit()),
                Kit.Primary("Save contact", IconKind.Check, () => _vm.SaveAsync()),
            } }, 1),
        } };
        body.Children.Add(title);
        body.Children.Add(error);

        // A 2 by 2 layout with a 16-pixel gutter column and a 14-pixel gap row: name and group on
        // top, company and job title below.
        var basics = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*"), RowDefinitions = new RowDefinitions("Auto,14,Auto") };
        var name = Kit.Input("Full name", _vm.Name, v => _vm.Name = v);
        var company = Kit.Input("Company", _vm.Company, v => _vm.Company = v);
        var jobTitle = Kit.Input("Job title", _vm.JobTitle, v => _vm.JobTitle = v);
        var group = Kit.Input("Group (optional)", _vm.Group, v => _vm.Group = v);
        basics.Children.Add(Kit.Field("Name", name, IconKind.Account));
        var groupWithSuggestions = new StackPanel { Children = { group } };
        var suggestions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var pair in _vm.Groups)
        {
            var groupName = pair.Item1;
            var chip = Kit.Pill(groupName, Palette.TextSecondary, Palette.ElevatedBg, IconKind.None);
            chip.Margin = new Thickness(0, 0, 6, 4);
            chip.Cursor = new Cursor(StandardCursorType.Hand);
            // A chip press sets the text of the group box to that group's name.
            chip.PointerPressed += (_, _) => group.Text = groupName;
            suggestions.Children.Add(chip);
        }
        groupWithSuggestions.Children.Add(suggestions);
        basics.Children.Add(Ui.Col(Kit.Field("Group", groupWithSuggestions, IconKind.Folder), 2));
        basics.Children.Add(Ui.Row(Kit.Field("Company", company, IconKind.Building), 2));
        basics.Children.Add(Ui.Col(Ui.Row(Kit.Field("Job title", jobTitle, IconKind.Tag), 2), 2));
        body.Children.Add(Section("Basics", IconKind.Profile, basics));

        var communication = new StackPanel { Spacing = 14 };
        var email = Kit.Input("name@example.com", _vm.Email, v => _vm.Email = v);
        communication.Children.Add(Kit.Field("Primary e-mail", email, IconKind.Mail));
        communication.Children.Add(Kit.Field("More e-mail addresses", MultiRows(_vm.ExtraEmails, "Another address", "Add e-mail"), IconKind.None));
        var phone = Kit.Input("+1 555 0100", _vm.Phone, v => _vm.Phone = v);
        communication.Children.Add(Kit.Field("Primary phone", phone, IconKind.Phone));
        communication.Children.Add(Kit.Field("More phone numbers", MultiRows(_vm.ExtraPhones, "Another number", "Add phone"), IconKind.None));
        body.Children.Add(Section("E-mail and phone", IconKind.Mail, communication));

        var extra = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*"), RowDefinitions = new RowDefinitions("Auto,14,Auto") };
        var website = Kit.Input("example.com", _vm.Website, v => _vm.Website = v);
        var birthday = Kit.DatePicker(_vm.Birthday, d => _vm.Birthday = d);
        var address = Kit.Input("Street, city, country", _vm.Address, v => _vm.Address = v, multiline: true);
        address.MinHeight = 60;
        extra.Children.Add(Kit.Field("Website", website, IconKind.Globe));
        extra.Children.Add(Ui.Col(Kit.Field("Birthday", birthday, IconKind.Gift), 2));
        extra.Children.Add(Ui.Col(Ui.Row(Kit.Field("Address", address, IconKind.MapPin), 2), 0, 3));
        body.Children.Add(Section("Details", IconKind.Globe, extra));

        var notes = new StackPanel { Spacing = 14 };
        var noteBox = Kit.Input("Anything worth remembering", _vm.Notes, v => _vm.Notes = v, multiline: true);
        noteBox.MinHeight = 90;
        notes.Children.Add(Kit.Field("Notes", noteBox, IconKind.Edit));
        notes.Children.Add(Kit.Field("Custom fields", CustomRows(), IconKind.None));
        body.Children.Add(Section("Notes and custom fields", IconKind.Tag, notes));

        // Runs once on build so an error already present on the view model shows without waiting
        // for the next change.
        _editorError();
        var scroll = new ScrollViewer { Content = body };
        Kit.Fit(body, scroll, 760);
        return scroll;
    }

    private void OnEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Error changes reach the editor; other property changes are ignored here.
        if (e.PropertyName == nameof(ContactsViewModel.Error)) _editorError?.Invoke();
    }

    private Control MultiRows(System.Collections.ObjectModel.ObservableCollection<EditableText> items, string placeholder, string addLabel)
    {
        var host = new StackPanel { Spacing = 8 };
        void Rebuild()
        {
            host.Children.Clear();
            // Iterates a snapshot of the collection so it can be changed while the rows are being
            // built.
            foreach (var item in items.ToList())
            {
                // Typing only changes the item's Value and does not raise CollectionChanged, so
                // the rows are not rebuilt and the box keeps its focus.
                var box = Kit.Input(placeholder, item.Value, v => item.Value = v);
                var remove = Kit.IconButton(IconKind.Close, "Remove", () => items.Remove(item), compact: true);
                var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { box } };
                remove.Margin = new Thickness(6, 0, 0, 0);
                line.Children.Add(Ui.Col(remove, 1));
                host.Children.Add(line);
            }
            // Adds an empty entry; the CollectionChanged handler below then rebuilds the rows,
            // showing the new input.
            var add = Kit.Ghost(addLabel, IconKind.Plus, () => items.Add(new EditableText("")));
            add.HorizontalAlignment = HorizontalAlignment.Left;
            host.Children.Add(add);
        }
        // Any add or remove rebuilds every row, so the inputs always match the collection's order
        // and count.
        items.CollectionChanged += (_, _) => Rebuild();
        Rebuild();
        return host;
    }

    private Control CustomRows()
    {
        var host = new StackPanel { Spacing = 8 };
        var items = _vm.CustomFields;
        void Rebuild()
        {
            host.Children.Clear();
            foreach (var item in items.ToList())
            {
                var label = Kit.Input("Label", item.Label, v => item.Label = v);
                var value = Kit.Input("Value", item.Value, v => item.Value = v);
                var remove = Kit.IconButton(IconKind.Close, "Remove", () => items.Remove(item), compact: true);
                // Columns: a 170-pixel label input, an 8-pixel gap, the value input filling the
                // rest, and the remove button.
                var line = new Grid { ColumnDefinitions = new ColumnDefinitions("170,8,*,Auto"), Children = { label, Ui.Col(value, 2) } };
                remove.Margin = new Thickness(6, 0, 0, 0);
                line.Children.Add(Ui.Col(remove, 3));
                host.Children.Add(line);
            }
            // New fields start with an empty label and value; the rebuild triggered by the
            // collection change shows them.
            var add = Kit.Ghost("Add field", IconKind.Plus, () => items.Add(new EditableField("", "")));
            add.HorizontalAlignment = HorizontalAlignment.Left;
            host.Children.Add(add);
        }
        items.CollectionChanged += (_, _) => Rebuild();
        Rebuild();
        return host;
    }
}
