/*
 * Draws the folder column by rebuilding a flat stack of rows from the view model each time
 * anything in it changes. The constructor builds the header, a two-way bound filter box and a
 * scroll area around _tree. It hooks the account collection and three view-model flags, then draws
 * once. Every change event funnels into Schedule, which posts a single Rebuild at background
 * priority. Rebuild drops all earlier handlers, clears the rows and subscribes again to exactly
 * the nodes it walks. Row presses and menu entries call straight back into the view model, and the
 * changes that follow trigger the next rebuild.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>
/// The folder column: an account filter over one indented list of every account with its
/// folders. An account row folds its folders away, shows its connection state and inbox unread
/// count, and carries a menu (synchronise, manage folders, settings, remove); a folder row
/// selects the folder.
/// </summary>
public sealed class AccountsPanelView : Border
{
    private readonly AccountsPanelViewModel _vm;
    private readonly StackPanel _tree = new() { Margin = new Thickness(4, 4, 4, 8) };
    /// <summary>
    /// Undo actions for every handler Rebuild attaches; running and clearing them at the start of
    /// each rebuild keeps exactly one subscription per watched node.
    /// </summary>
    private readonly List<Action> _unhook = new();
    /// <summary>
    /// True while a rebuild is posted but has not run yet; Schedule uses it to merge bursts of
    /// notifications into one redraw.
    /// </summary>
    private bool _pending;

    public AccountsPanelView(AccountsPanelViewModel vm)
    {
        _vm = vm;
        Background = Palette.PanelBg;

        var header = new PanelHeader("Folders")
            .AddAction(ToolButton.Icon(IconKind.Plus, "Add Email Account", () => vm.Dialogs.OpenAccountWizard()));

        var filter = new SearchBox("Search accounts…") { Margin = new Thickness(8, 8, 8, 4) };
        // Typing updates AccountFilter through the two-way binding; the panel never reads the box
        // itself and redraws only from the view model's IsMatch and NoFilterMatches values.
        filter.Input.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(nameof(AccountsPanelViewModel.AccountFilter))
        {
            Source = vm,
            Mode = Avalonia.Data.BindingMode.TwoWay,
        });

        Child = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Children =
            {
                header,
                Ui.Row(filter, 1),
                Ui.Row(new ScrollViewer { Content = _tree, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }, 2),
            },
        };

        vm.Accounts.CollectionChanged += OnTreeChanged;
        // Only these three flags change which empty state Rebuild shows, so all other view-model
        // properties are ignored here.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AccountsPanelViewModel.NoFilterMatches) or nameof(AccountsPanelViewModel.HasAccounts)
                or nameof(AccountsPanelViewModel.IsLoaded))
                Schedule();
        };
        // Draws once synchronously so the panel is not blank until the first change arrives.
        Rebuild();
    }

    private void OnTreeChanged(object? sender, NotifyCollectionChangedEventArgs e) => Schedule();

    private void OnNodeChanged(object? sender, PropertyChangedEventArgs e) => Schedule();

    /// <summary>Bursts of changes during a sync are drawn once.</summary>
    private void Schedule()
    {
        if (_pending) return;
        _pending = true;
        // The flag is cleared inside the posted callback, so a change arriving during or after
        // that rebuild posts a fresh one. If fifty notifications arrive during a sync before the
        // dispatcher idles, only the first one posts, and one Rebuild runs.
        Dispatcher.UIThread.Post(() => { _pending = false; Rebuild(); }, DispatcherPriority.Background);
    }

    private void Rebuild()
    {
        // Nodes are watched only while they are drawn, so removed accounts and folders are let go.
        foreach (var unhook in _unhook) unhook();
        _unhook.Clear();
        _tree.Children.Clear();

        // Before loading completes an empty list shows no empty state; the loop below simply draws
        // nothing.
        if (_vm.IsLoaded && !_vm.HasAccounts)
        {
            _tree.Children.Add(new EmptyState(IconKind.Account, "No accounts", "Add an account to see your folders.",
                ToolButton.Labeled(IconKind.Plus, "Add Email Account", () => _vm.Dialogs.OpenAccountWizard(), ButtonVariant.Accent)));
            return;
        }

        // Unlike the no-accounts case this does not return: accounts are still walked and watched
        // so the list redraws when the filter changes, but IsMatch skips their rows.
        if (_vm.NoFilterMatches)
        {
            _tree.Children.Add(new EmptyState(IconKind.Search, "No matching accounts"));
        }

        foreach (var account in _vm.Accounts)
        {
            Watch(account);
            // Folder collections of every account are hooked, even filtered-out or collapsed ones,
            // so a folder added during a sync still triggers a redraw.
            account.Folders.CollectionChanged += OnTreeChanged;
            _unhook.Add(() => account.Folders.CollectionChanged -= OnTreeChanged);
            if (!account.IsMatch) continue;

            _tree.Children.Add(AccountRow(account));
            // Collapsed accounts get no folder rows and their folders are not watched; the
            // account's own IsExpanded change brings them back.
            if (!account.IsExpanded) continue;
            foreach (var folder in account.Folders)
            {
                Watch(folder);
                _tree.Children.Add(FolderRow(folder));
            }
        }
    }

    private void Watch(INotifyPropertyChanged node)
    {
        node.PropertyChanged += OnNodeChanged;
        _unhook.Add(() => node.PropertyChanged -= OnNodeChanged);
    }

    private Control AccountRow(AccountNodeViewModel account)
    {
        // Rows are snapshots of the current values with nothing bound, so every change to status,
        // unread count or expansion relies on the next rebuild.
        var chevron = new Icon(account.IsExpanded ? IconKind.ChevronDown : IconKind.ChevronRight, 12)
        {
            Brush = Palette.TextSecondary,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The dot's colour follows the connection status; any status other than connected,
        // connecting or error falls back to the muted colour.
        var dot = new Border
        {
            Width = 7,
            Height = 7,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = account.Status switch
            {
                ConnectionStatus.Connected => Palette.Success,
                ConnectionStatus.Connecting => Palette.Warning,
                ConnectionStatus.Error => Palette.Error,
                _ => Palette.TextMuted,
            },
        };
        ToolTip.SetTip(dot, account.StatusDetail);
        var title = Ui.Text(account.Title, Palette.TextPrimary, 12, FontWeight.SemiBold);
        ToolTip.SetTip(title, account.Email);
        var badge = new Badge { Count = account.Unread }.UseMutedStyle();

        var row = new HoverRow
        {
            Height = 28,
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(0, 4, 0, 0),
            CornerRadius = new CornerRadius(4),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                Children = { chevron, Ui.Col(dot, 1), Ui.Col(title, 2), Ui.Col(badge, 3) },
            },
        };
        // Pressing anywhere on the row toggles expansion; the IsExpanded change that follows
        // reaches OnNodeChanged and redraws the folders in or out.
        row.Pressed += (_, _) => _vm.ToggleExpanded(account);
        // Menu actions that return tasks are started and discarded, so the menu closes at once and
        // their results are not awaited here.
        row.ContextMenu = MenuBuilder.Build(
        [
            new MenuEntry("Synchronize account", IconKind.Sync, () => _ = _vm.SyncAsync(account)),
            new MenuEntry("Manage Folders", IconKind.Folder, () => _ = _vm.Dialogs.ShowManageFoldersAsync(account.Account.Id)),
            new MenuEntry("Account settings…", IconKind.Settings, () => _vm.RequestAccountSettings(account)),
            MenuEntry.Separator,
            new MenuEntry("Remove Account", IconKind.Trash, () => _ = _vm.RemoveAsync(account)),
        ]);
        return row;
    }

    private Control FolderRow(FolderNodeViewModel folder)
    {
        // Example of the left padding: a folder at Indent 0 starts 20 pixels in, and one at Indent
        // 2 starts at 20 + 2 × 12 = 44.
        var row = new HoverRow
        {
            Height = 26,
            IsSelected = folder.IsSelected,
            CornerRadius = new CornerRadius(4),
            // Folders sit one step in from their account, and a step further per hierarchy level.
            Padding = new Thickness(20 + folder.Indent * 12, 0, 8, 0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new Icon(folder.Icon, 14) { Brush = folder.IsSelected ? Palette.AccentText : Palette.TextSecondary, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center },
                    Ui.Col(Ui.Text(folder.Name, Palette.TextPrimary, 12, folder.Unread > 0 ? FontWeight.SemiBold : FontWeight.Normal), 1),
                    Ui.Col(new Badge { Count = folder.Unread }, 2),
                },
            },
        };
        // The highlight comes from IsSelected at build time, so it moves only when the view
        // model's change notification causes the next rebuild.
        row.Pressed += (_, _) => _vm.SelectFolder(folder);
        return row;
    }
}
