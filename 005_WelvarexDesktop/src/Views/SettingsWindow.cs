/*
 * Builds the modal settings window in code. A fixed left column holds navigation buttons, and a
 * scrolling right pane holds the current page, which is rebuilt from scratch each time a page is
 * chosen. Once the window opens, it loads the settings view model and then shows the requested
 * page. Controls on each page bind to the settings view model and its notification, account and
 * premium sub-models, while layout presets, dialogs, account removal and update state go through
 * the shell view model. The premium page redraws itself on its view model's change event, and
 * every page switch removes that subscription before building the next page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Escape closes the window. One page at a time lives in _page, and the navigation buttons are
/// keyed by page id so Show can highlight the matching one.
/// </summary>
public sealed class SettingsWindow : BaseModalWindow
{
    /// <summary>
    /// Settings model shared by every page; it is loaded when the window opens and reloaded after
    /// an account is removed.
    /// </summary>
    private readonly SettingsViewModel _vm;
    /// <summary>
    /// Shell view model, used here for layout presets, the account wizard and other dialogs, the
    /// account list that removal goes through, and update state for the About page.
    /// </summary>
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// The single host for page content; Show replaces its Content and fades it in.
    /// </summary>
    private readonly ContentControl _page = new();
    /// <summary>
    /// Keys are the page ids from the pages table, such as "general" or "premium". Show compares
    /// each key with the requested id to set IsActive, so an id not in the table leaves no button
    /// highlighted.
    /// </summary>
    private readonly Dictionary<string, ToolButton> _navButtons = new();

    protected override bool EscapeCloses => true;

    /// <summary>
    /// initialPage is a page id; null means "general". An id that Show's switch does not know still
    /// shows the General page, but with no navigation button active.
    /// </summary>
    public SettingsWindow(SettingsViewModel vm, MainWindowViewModel shell, string? initialPage = null)
    {
        _vm = vm;
        _shell = shell;
        DataContext = vm;
        Title = "Settings";
        Width = 760;
        Height = 560;
        MinWidth = 640;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Column 0 is a fixed 180-unit navigation strip; column 1 takes the remaining width for
        // the page.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("180,*") };

        var nav = new StackPanel { Margin = new Thickness(8), Spacing = 2 };
        // Each entry is (id, label, icon). The id is both the _navButtons key and the value Show
        // switches on, so a new page needs an entry here and a matching case in Show.
        var pages = new[]
        {
            ("general", "General", IconKind.Settings),
            ("notifications", "Notifications", IconKind.Bell),
            ("layout", "Layout", IconKind.Layout),
            ("accounts", "Accounts", IconKind.Account),
            ("premium", "Premium", IconKind.Sparkles),
            ("about", "About", IconKind.Info)
        };
        foreach (var (id, name, icon) in pages)
        {
            // C# gives each foreach iteration its own id variable, so each button's lambda opens
            // its own page, not the last one.
            var button = ToolButton.Labeled(icon, name, () => Show(id), ButtonVariant.Flat);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Height = 28;
            _navButtons[id] = button;
            nav.Children.Add(button);
        }

        // Only the right edge has a border (thickness 0,0,1,0), drawing the divider between
        // navigation and content; with no column set, it lands in column 0.
        root.Children.Add(new Border
        {
            Background = ModalTheme.Secondary,
            BorderBrush = ModalTheme.Border,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = nav
        });
        // The page host sits inside a ScrollViewer in column 1, so long pages such as
        // Notifications scroll rather than clip.
        root.Children.Add(Welvarex.Desktop.Controls.Ui.Col(new ScrollViewer
        {
            Content = new Border { Padding = new Thickness(16), Child = _page }
        }, 1));

        Content = root;
        // The first page is built only after LoadAsync completes, so pages that read loaded data,
        // such as the Accounts list, see it. Until then the content pane is empty.
        Opened += async (_, _) =>
        {
            await vm.LoadAsync();
            Show(initialPage ?? "general");
        };
    }

    /// <summary>
    /// Handler that PremiumPage attaches to Premium.Changed; it is kept so Show can detach it, and
    /// it is null whenever no premium page is subscribed.
    /// </summary>
    private Action? _premiumChanged;

    /// <summary>
    /// Switches the content pane to the page with the given id, rebuilding that page's controls and
    /// updating which navigation button is active.
    /// </summary>
    private void Show(string id)
    {
        // Detaching first stops a hidden premium page from rebuilding itself on later change
        // events. It also stops handlers from piling up, because PremiumPage attaches a new one
        // each time it is shown.
        if (_premiumChanged != null)
        {
            _vm.Premium.Changed -= _premiumChanged;
            _premiumChanged = null;
        }
        foreach (var (key, button) in _navButtons)
        {
            button.IsActive = key == id;
        }
        // Every call builds a fresh control tree and caches nothing, so a page always reflects the
        // view model state at the moment it is shown.
        _page.Content = id switch
        {
            "notifications" => Notifications(),
            "layout" => LayoutPage(),
            "accounts" => Accounts(),
            "premium" => PremiumPage(),
            "about" => About(_shell.Update),
            _ => General()
        };
        ModalMotion.FadeIn(_page);
    }

    /// <summary>
    /// Title at size 16 SemiBold, with an optional wrapping description below it; the 14-unit
    /// bottom margin separates it from the page body.
    /// </summary>
    private static Control Heading(string text, string? description = null)
    {
        var stack = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 14) };
        stack.Children.Add(Welvarex.Desktop.Controls.Ui.Text(text, Palette.TextPrimary, 16, FontWeight.SemiBold, false));
        if (description != null)
        {
            stack.Children.Add(new TextBlock { Text = description, Foreground = Palette.TextSecondary, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        }
        return stack;
    }

    /// <summary>
    /// Binds IsChecked two-way to the property named by path on an explicit source object rather
    /// than the DataContext, so the same helper serves the settings model, its notification model
    /// and each account row. The description appears only as a tooltip.
    /// </summary>
    private static CheckBox Check(string text, object source, string path, string? description = null)
    {
        var check = new CheckBox { Content = text };
        check.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(path, Avalonia.Data.BindingMode.TwoWay) { Source = source });
        if (description != null)
        {
            Avalonia.Controls.ToolTip.SetTip(check, description);
        }
        return check;
    }

    // ---------------------------------------------------------------- pages

    private Control General()
    {
        // General page: language, theme and external-image options, with a note under the image
        // switch.
        var page = new StackPanel { Spacing = 10 };
        page.Children.Add(Heading("General"));
        page.Children.Add(LanguagePicker());
        page.Children.Add(Check("Dark theme", _vm, nameof(SettingsViewModel.IsDark)));
        page.Children.Add(Check("Load external images automatically", _vm, nameof(SettingsViewModel.LoadExternalImages)));
        page.Children.Add(Welvarex.Desktop.Controls.Ui.Text("Remote images can reveal when you open a message. Leave this off unless you trust your senders.", Palette.TextMuted, 11, FontWeight.Normal, false));
        return page;
    }

    /// <summary>
    /// labels and values are parallel arrays: the combo shows labels[i], and values[i] is the
    /// preference string that gets saved.
    /// </summary>
    private static Control LanguagePicker()
    {
        var labels = new[] { "Automatic (system)", "English", "Русский" };
        var values = new[] { "auto", "en", "ru" };
        // The initial index is the stored preference's position in values. For example, "ru" gives
        // 2; an unrecognised preference gives -1 from IndexOf, which Math.Max turns into 0, the
        // automatic entry. The index is set before the handler below is attached, so building the
        // combo saves nothing.
        var combo = new ComboBox
        {
            ItemsSource = labels,
            SelectedIndex = Math.Max(0, Array.IndexOf(values, Localization.Loc.Preference)),
            MinWidth = 240,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Starts empty and gets text only after a different language has been saved.
        var note = Welvarex.Desktop.Controls.Ui.Text(string.Empty, Palette.TextMuted, 11, FontWeight.Normal, false);
        combo.SelectionChanged += (_, _) =>
        {
            // Ignores a cleared selection (index -1) and a choice equal to the stored preference,
            // so re-picking the current language neither saves nor shows the restart note.
            if (combo.SelectedIndex < 0 || values[combo.SelectedIndex] == Localization.Loc.Preference)
            {
                return;
            }
            // The handler saves the new value and shows a restart note; it does not switch the
            // displayed language itself.
            Localization.Loc.SavePreference(values[combo.SelectedIndex]);
            note.Text = "Restart Welvarex to apply the language.";
        };
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(FormHelpers.Labeled("Language", combo));
        stack.Children.Add(note);
        return stack;
    }

    /// <summary>
    /// Notifications page, bound mostly to the notification sub-model through three local helpers
    /// that all use notify as their binding source.
    /// </summary>
    private Control Notifications()
    {
        var notify = _vm.Notify;
        // Passes the current number of screens to the notification model before the monitor combo
        // below binds to MonitorOptions.
        notify.SetMonitors(Screens.All.Count);

        // byItem picks which property the binding targets: SelectedItem when the items are the
        // values themselves (MaxVisible), or SelectedIndex when the model stores a position
        // (CornerIndex, ModeIndex). The cast gives both branches of the conditional one common
        // type.
        Avalonia.Controls.ComboBox Options(System.Collections.IEnumerable items, string path, bool byItem = false)
        {
            var box = new Avalonia.Controls.ComboBox { ItemsSource = items, MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
            box.Bind(byItem ? (AvaloniaProperty)Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty
                            : Avalonia.Controls.Primitives.SelectingItemsControl.SelectedIndexProperty,
                new Avalonia.Data.Binding(path, Avalonia.Data.BindingMode.TwoWay) { Source = notify });
            return box;
        }
        // One-way text bound to a label property on notify; muted picks the dimmer colour.
        TextBlock Readout(string path, bool muted = true)
        {
            var text = new TextBlock { Foreground = muted ? Palette.TextMuted : Palette.TextSecondary, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(path) { Source = notify });
            return text;
        }
        // With TickFrequency 1 and snapping on, the bound value moves in whole steps, such as 2 to
        // 30 for seconds. The readout beside it shows the model's formatted label property, not
        // the raw slider value.
        Control Slider(double min, double max, string valuePath, string labelPath)
        {
            var slider = new Avalonia.Controls.Slider { Minimum = min, Maximum = max, TickFrequency = 1, IsSnapToTickEnabled = true, MinWidth = 200, MaxWidth = 280, HorizontalAlignment = HorizontalAlignment.Left };
            slider.Bind(Avalonia.Controls.Primitives.RangeBase.ValueProperty, new Avalonia.Data.Binding(valuePath, Avalonia.Data.BindingMode.TwoWay) { Source = notify });
            var label = Readout(labelPath, muted: false);
            label.Margin = new Avalonia.Thickness(10, 0, 0, 0);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(slider);
            row.Children.Add(label);
            return row;
        }

        var page = new StackPanel { Spacing = 10 };
        page.Children.Add(Heading("Notifications", "Desktop notifications for new mail, connection and sending errors. Per-account and per-folder switches are under Accounts."));
        page.Children.Add(Check("Enable desktop notifications", _vm, nameof(SettingsViewModel.NotificationsEnabled)));

        // ---- appearance
        page.Children.Add(Welvarex.Desktop.Controls.Ui.Text("Appearance", Palette.TextPrimary, 13, FontWeight.SemiBold, false));
        page.Children.Add(Welvarex.Desktop.Controls.Ui.Text("Notifications are Welvarex's own windows, shown above other windows without taking keyboard focus. They are made by a separate background process, so they keep working when the main window is minimised or closed.", Palette.TextMuted, 11, FontWeight.Normal, false));
        page.Children.Add(FormHelpers.Labeled("Position", Options(notify.CornerOptions, nameof(NotificationSettingsViewModel.CornerIndex))));
        // ItemsSource is bound rather than assigned once, so a replaced MonitorOptions list on the
        // model reaches the combo; the selected position is bound two-way to MonitorIndex.
        var monitors = new ComboBox { MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
        monitors.Bind(ItemsControl.ItemsSourceProperty, new Avalonia.Data.Binding(nameof(NotificationSettingsViewModel.MonitorOptions)) { Source = notify });
        monitors.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedIndexProperty, new Avalonia.Data.Binding(nameof(NotificationSettingsViewModel.MonitorIndex), Avalonia.Data.BindingMode.TwoWay) { Source = notify });
        page.Children.Add(FormHelpers.Labeled("Monitor", monitors));
        page.Children.Add(FormHelpers.Labeled("Style", Options(notify.ModeOptions, nameof(NotificationSettingsViewModel.ModeIndex))));
        // Display time runs from 2 to 30 in whole steps, with DurationLabel shown beside the
        // slider.
        page.Children.Add(FormHelpers.Labeled("Show for", Slider(2, 30, nameof(NotificationSettingsViewModel.DurationSeconds), nameof(NotificationSettingsViewModel.DurationLabel))));
        // Bound by item, so the selected entry itself is written to MaxVisible.
        page.Children.Add(FormHelpers.Labeled("Visible at once (the rest wait in a queue)", Options(notify.MaxVisibleOptions, nameof(NotificationSettingsViewModel.MaxVisible), byItem: true)));
        page.Children.Add(Check("Newest notification next to the screen corner", notify, nameof(NotificationSettingsViewModel.NewestNearCorner)));
        page.Children.Add(Check("Allow dragging notifications to another place", notify, nameof(NotificationSettingsViewModel.Draggable)));
        page.Children.Add(Welvarex.Desktop.Controls.Ui.Text("Hovering a notification pauses its timer. Swipe it sideways or press ✕ to close it.", Palette.TextMuted, 11, FontWeight.Normal, false));

        // ---- sound
        page.Children.Add(Welvarex.Desktop.Controls.Ui.HorizontalLine());
        page.Children.Add(Welvarex.Desktop.Controls.Ui.Text("Sound", Palette.TextPrimary, 13, FontWeight.SemiBold, false));
        page.Children.Add(Check("Play a sound for new mail", notify, nameof(NotificationSettingsViewModel.SoundEnabled)));
        page.Children.Add(FormHelpers.Labeled("Volume", Slider(0, 100, nameof(NotificationSettingsViewModel.Volume), nameof(NotificationSettingsViewModel.VolumeLabel))));
        // Button actions are plain Actions, so async model calls are started and their tasks
        // discarded; UseBuiltInSound is synchronous and is passed directly as a method group.
        var browse = ToolButton.Labeled(IconKind.Open, "Choose WAV…", () => _ = notify.BrowseSoundAsync(), ButtonVariant.Outline);
        var builtIn = ToolButton.Labeled(IconKind.None, "Use built-in", notify.UseBuiltInSound, ButtonVariant.Flat);
        var test = ToolButton.Labeled(IconKind.Bell, "Test sound", () => _ = notify.TestSoundAsync(), ButtonVariant.Outline);
        page.Children.Add(FormHelpers.Labeled("Sound file", new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Readout(nameof(NotificationSettingsViewModel.SoundLabel), muted: false),
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { browse, builtIn, test } }
            }
        }));

        // ---- background
        page.Children.Add(Welvarex.Desktop.Controls.Ui.HorizontalLine());
        // Bound to AutostartHost on the notification model rather than the settings model.
        page.Children.Add(Check("Start the notification service when I sign in to Windows", notify, nameof(NotificationSettingsViewModel.AutostartHost)));
        page.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                ToolButton.Labeled(IconKind.Bell, "Send test notification", () => _ = notify.SendTestAsync(), ButtonVariant.Accent)
            }
        });
        // Bound to the model's Status text, so it updates whenever the model changes that
        // property.
        page.Children.Add(Readout(nameof(NotificationSettingsViewModel.Status), muted: false));
        return page;
    }

    /// <summary>
    /// One button per LayoutPreset enum value, labelled with the value's name, so a new enum member
    /// gets a button with no change here.
    /// </summary>
    private Control LayoutPage()
    {
        var page = new StackPanel { Spacing = 8 };
        page.Children.Add(Heading("Layout presets", "Presets change real panel sizes and visibility. Sizes you set by dragging are remembered."));
        foreach (LayoutPreset preset in Enum.GetValues<LayoutPreset>())
        {
            // preset is the loop variable, so each button applies its own preset to the shell's
            // layout.
            var button = ToolButton.Labeled(IconKind.Layout, preset.ToString(), () => _shell.Layout.ApplyPreset(preset), ButtonVariant.Outline);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.MinWidth = 160;
            page.Children.Add(button);
        }
        return page;
    }

    /// <summary>
    /// Reads _vm.Accounts once while building. With no accounts, the page shows only an empty state
    /// whose button opens the account wizard.
    /// </summary>
    private Control Accounts()
    {
        var page = new StackPanel { Spacing = 10 };
        page.Children.Add(Heading("Accounts"));

        if (_vm.Accounts.Count == 0)
        {
            page.Children.Add(new EmptyState(
                IconKind.Mail,
                "No accounts connected",
                "Connect your email account to get started.",
                ToolButton.Labeled(IconKind.Plus, "Add Account", () => _shell.Dialogs.OpenAccountWizard(null), ButtonVariant.Accent)));
            // Returning early here keeps the trailing "Add account" button off the empty-state
            // page, where the empty state already offers one.
            return page;
        }

        foreach (var row in _vm.Accounts)
        {
            page.Children.Add(BuildAccountRow(row));
        }

        page.Children.Add(ToolButton.Labeled(IconKind.Plus, "Add account", () => _shell.Dialogs.OpenAccountWizard(null), ButtonVariant.Outline));
        return page;
    }

    /// <summary>
    /// Name and both switches bind two-way to the row; Save hands the whole row to
    /// SaveAccountAsync, and Folders opens the folder dialog for this account's id.
    /// </summary>
    private Control BuildAccountRow(AccountSettingsRowViewModel row)
    {
        var name = FormHelpers.Text(row, nameof(AccountSettingsRowViewModel.DisplayName), "Display name");
        var notify = Check("Notify about new mail", row, nameof(AccountSettingsRowViewModel.NotificationsEnabled));
        var sync = Check("Synchronise this account", row, nameof(AccountSettingsRowViewModel.SyncEnabled));
        var save = ToolButton.Labeled(IconKind.Save, "Save", () => _ = _vm.SaveAccountAsync(row), ButtonVariant.Accent);
        var folders = ToolButton.Labeled(IconKind.Folder, "Folders…", () => _ = _shell.Dialogs.ShowManageFoldersAsync(row.Account.Id), ButtonVariant.Outline);
        var remove = ToolButton.Labeled(IconKind.Trash, "Remove", () => _ = RemoveAsync(row), ButtonVariant.Flat);
        // The ghost-danger style class marks Remove as a destructive action.
        remove.Classes.Add("ghost-danger");

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { save, folders }
        };
        // The Security button exists only for Fmpx accounts and is added before Remove, so Remove
        // always stays last.
        if (row.Account.Protocol == AccountProtocol.Fmpx)
        {
            buttons.Children.Add(ToolButton.Labeled(IconKind.Lock, "Security…", () => _ = _shell.Dialogs.ShowSecurityAsync(row.Account), ButtonVariant.Outline));
        }
        buttons.Children.Add(remove);

        var content = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Welvarex.Desktop.Controls.Ui.Text(row.Email, Palette.TextPrimary, 13, FontWeight.SemiBold, false),
                Welvarex.Desktop.Controls.Ui.Text(row.Servers, Palette.TextMuted, 11, FontWeight.Normal, true),
                FormHelpers.Labeled("Display name", name),
                notify,
                sync,
                buttons
            }
        };

        return new Border
        {
            Background = Palette.PanelBg,
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12),
            Child = content
        };
    }

    /// <summary>
    /// Removal goes through the shell's account list, so the row's account is matched by id to a
    /// shell node. If none matches, nothing happens; otherwise the settings model is reloaded and
    /// the Accounts page rebuilt so the removed row disappears.
    /// </summary>
    private async Task RemoveAsync(AccountSettingsRowViewModel row)
    {
        var node = _shell.Accounts.Accounts.FirstOrDefault(a => a.Account.Id == row.Account.Id);
        if (node == null)
        {
            return;
        }
        await _shell.Accounts.RemoveAsync(node);
        await _vm.LoadAsync();
        Show("accounts");
    }

    // ---------------------------------------------------------------- premium

    private Control PremiumPage()
    {
        // Premium state and actions come from this sub-model, whose Changed event drives redraws.
        var vm = _vm.Premium;
        var host = new StackPanel { Spacing = 10 };

        // A snapshot of the Fmpx accounts taken once, when the page is built. Rebuild keeps using
        // it, so an account added while this page is open appears only after the page is shown
        // again.
        var fmpx = _vm.Accounts
            .Where(a => a.Account.Protocol == AccountProtocol.Fmpx)
            .Select(a => a.Account)
            .ToList();

        // Clears the page and rebuilds every control from the premium model's current state; it
        // runs once immediately and again after each Changed event.
        void Rebuild()
        {
            host.Children.Clear();
            host.Children.Add(Heading("Premium", "Sending mail and other extras for your Welvarex account. Plans, prices and payment links come from the server."));

            // Without an Fmpx account, the page shows only the heading and a hint pointing to
            // Accounts.
            if (fmpx.Count == 0)
            {
                host.Children.Add(Welvarex.Desktop.Controls.Ui.Text("Premium is available for Welvarex (FMPX) accounts. Add one under Accounts.", Palette.TextSecondary, 12, FontWeight.Normal, false));
                return;
            }
            if (fmpx.Count > 1)
            {
                // The initial index is the selected account's position in the snapshot. -1, when
                // nothing is selected or the selection is not in the list, is clamped to 0.
                var picker = new ComboBox
                {
                    ItemsSource = fmpx.Select(a => a.Email).ToList(),
                    SelectedIndex = Math.Max(0, fmpx.FindIndex(a => a.Id == vm.Account?.Id)),
                    MinWidth = 260,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // Selecting the account already chosen does nothing. SelectedIndex is set in the
                // initializer before this handler is attached, so a rebuild does not trigger a new
                // selection.
                picker.SelectionChanged += (_, _) =>
                {
                    if (picker.SelectedIndex >= 0 && fmpx[picker.SelectedIndex].Id != vm.Account?.Id)
                    {
                        _ = vm.SelectAccountAsync(fmpx[picker.SelectedIndex]);
                    }
                };
                host.Children.Add(FormHelpers.Labeled("Account", picker));
            }
            else
            {
                host.Children.Add(Welvarex.Desktop.Controls.Ui.Text(fmpx[0].Email, Palette.TextPrimary, 13, FontWeight.SemiBold, false));
            }

            // The loading indicator sits above the other sections while the model is busy.
            if (vm.IsBusy)
            {
                host.Children.Add(new LoadingIndicator());
            }

            var status = vm.Status;
            if (status != null)
            {
                host.Children.Add(PremiumStatusCard(status));
            }

            var limits = vm.Limits;
            if (limits != null)
            {
                // The cascade checks Enabled, then Ready, then whether a daily limit exists. For
                // example, Enabled and Ready with DailyLimit 50 and DailyUsed 12 reads "12 of 50
                // used today"; DailyLimit 0 shows no counts at all.
                var send = !limits.Enabled
                    ? "Sending mail: not included in your plan."
                    : !limits.Ready
                        ? "Sending mail: included, but the sending service is still being set up. Messages stay queued."
                        : limits.DailyLimit > 0
                            ? $"Sending mail: included · {limits.DailyUsed} of {limits.DailyLimit} used today."
                            : "Sending mail: included.";
                host.Children.Add(Welvarex.Desktop.Controls.Ui.Text(send, Palette.TextSecondary, 12, FontWeight.Normal, false));
            }

            // An open order takes precedence over everything else in this branch; plans are listed
            // only when the status is known and inactive.
            var order = vm.Order;
            if (order != null)
            {
                host.Children.Add(PremiumOrderCard(vm, order));
            }
            else if (status != null && !status.Active)
            {
                foreach (var plan in vm.Plans)
                {
                    host.Children.Add(PremiumPlanRow(vm, plan));
                }
                // The "no plans" text is held back while the model is busy, where the loading
                // indicator appears instead.
                if (vm.Plans.Count == 0 && !vm.IsBusy)
                {
                    host.Children.Add(Welvarex.Desktop.Controls.Ui.Text("No plans are available right now.", Palette.TextMuted, 12, FontWeight.Normal, false));
                }
            }

            // The notice is coloured as an error or as plain text according to IsError.
            if (!string.IsNullOrEmpty(vm.Notice))
            {
                host.Children.Add(new TextBlock
                {
                    Text = vm.Notice,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = vm.IsError ? Palette.Error : Palette.TextSecondary
                });
            }

            var account = vm.Account;
            // The payments section needs a selected account and either transactions or an error;
            // the error text appears only when there are no transactions to list.
            if (account != null && (vm.Transactions.Count > 0 || vm.TransactionsError != null))
            {
                host.Children.Add(Welvarex.Desktop.Controls.Ui.Text("Payments", Palette.TextPrimary, 13, FontWeight.SemiBold, false));
                if (vm.TransactionsError != null && vm.Transactions.Count == 0)
                {
                    host.Children.Add(Welvarex.Desktop.Controls.Ui.Text(vm.TransactionsError, Palette.TextMuted, 12, FontWeight.Normal, false));
                }
                foreach (var payment in vm.Transactions)
                {
                    host.Children.Add(PaymentRow(vm, payment));
                }
            }
        }

        // Rebuild is posted to the UI thread, so Changed may be raised from any thread; the redraw
        // runs later, not inside the event.
        void Refresh() => Avalonia.Threading.Dispatcher.UIThread.Post(Rebuild);

        // Stored in the field so Show can detach this handler when another page is chosen.
        _premiumChanged = Refresh;
        vm.Changed += _premiumChanged;
        Rebuild();

        // Selects the first Fmpx account when none is selected or the selected one is not in the
        // snapshot. This runs after subscribing, so the resulting Changed events redraw the page.
        if (fmpx.Count > 0 && (vm.Account == null || fmpx.All(a => a.Id != vm.Account.Id)))
        {
            _ = vm.SelectAccountAsync(fmpx[0]);
        }

        return host;
    }

    /// <summary>
    /// Active status lists its expiry and entitlements; inactive status shows just the heading
    /// line; a stale status in either case adds a warning line.
    /// </summary>
    private static Control PremiumStatusCard(PremiumStatus status)
    {
        var stack = new StackPanel { Spacing = 4 };
        if (status.Active)
        {
            stack.Children.Add(Welvarex.Desktop.Controls.Ui.Text("Premium is active", Palette.Success, 13, FontWeight.SemiBold, false));
            if (status.ExpiresAt is { } until)
            {
                // The expiry is converted to local time and shown in the short date format.
                stack.Children.Add(Welvarex.Desktop.Controls.Ui.Text($"Valid until {until.LocalDateTime:d}", Palette.TextSecondary, 12, FontWeight.Normal, false));
            }
            // For example, forwarding allowed with MaxForwards 5 reads "up to 5"; forwarding not
            // allowed reads "no".
            var forwarding = status.Entitlements.Forwarding ? $"up to {status.Entitlements.MaxForwards}" : "no";
            stack.Children.Add(Welvarex.Desktop.Controls.Ui.Text($"Sending: {(status.Entitlements.Sending ? "yes" : "no")} · Forwarding: {forwarding} · Storage: {status.Entitlements.StorageGb} GB", Palette.TextMuted, 11, FontWeight.Normal, false));
        }
        else
        {
            stack.Children.Add(Welvarex.Desktop.Controls.Ui.Text("Premium is not active", Palette.TextPrimary, 13, FontWeight.SemiBold, false));
        }
        if (status.Stale)
        {
            stack.Children.Add(Welvarex.Desktop.Controls.Ui.Text("Showing the last known state; the subscription service is not reachable.", Palette.Warning, 11, FontWeight.Normal, false));
        }
        return Card(stack);
    }

    /// <summary>
    /// Buy is disabled when the plan is not purchasable or the model is busy. That state is read
    /// when the row is built and refreshed when Rebuild redraws the page.
    /// </summary>
    private static Control PremiumPlanRow(PremiumViewModel vm, PremiumPlan plan)
    {
        var buy = ToolButton.Labeled(IconKind.Sparkles, plan.Purchasable ? "Buy" : "Unavailable", () => _ = vm.BuyAsync(plan), ButtonVariant.Accent);
        buy.IsEnabled = plan.Purchasable && !vm.IsBusy;

        var info = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                Welvarex.Desktop.Controls.Ui.Text(plan.Title, Palette.TextPrimary, 13, FontWeight.SemiBold, false),
                Welvarex.Desktop.Controls.Ui.Text($"{plan.PeriodDays} days · {plan.PriceText}", Palette.TextSecondary, 12, FontWeight.Normal, false)
            }
        };
        // Star and Auto columns keep the plan text on the left and the button at the right edge.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(info);
        row.Children.Add(Welvarex.Desktop.Controls.Ui.Col(buy, 1));
        return Card(row);
    }

    private static Control PaymentRow(PremiumViewModel vm, PaymentTransaction payment)
    {
        // Known plan codes get readable names, an empty or blank code shows "Premium", and any
        // other code is shown as it is.
        var plan = payment.Plan switch { "yearly" => "Yearly", "monthly" => "Monthly", _ => string.IsNullOrWhiteSpace(payment.Plan) ? "Premium" : payment.Plan };
        // Uses the paid date when present, otherwise the creation date; both may be null.
        var date = payment.PaidAt ?? payment.CreatedAt;
        // Only "completed" counts as ok and is drawn in the success colours; an unknown status
        // string is shown as it is, in neutral colours.
        var (state, ok) = payment.Status switch
        {
            "completed" => ("Paid", true),
            "pending" or "processing" => ("Pending", false),
            "failed" => ("Failed", false),
            "cancelled" => ("Cancelled", false),
            _ => (payment.Status, false)
        };

        var top = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                Welvarex.Desktop.Controls.Ui.Text($"{plan} · {payment.Amount} {payment.Currency}".TrimEnd(), Palette.TextPrimary, 13, FontWeight.SemiBold, false),
                Productivity.Kit.Pill(state, ok ? Palette.Success : Palette.TextSecondary, ok ? Palette.SuccessSoft : Palette.PanelBg, IconKind.None)
            }
        };
        var detailsLine = new StackPanel
        {
            Spacing = 2,
            Children = { top }
        };
        // Which provider, and when
        var details = string.Join(" · ", new[]
        {
            payment.Provider,
            date?.LocalDateTime.ToString("g")
        }.Where(t => !string.IsNullOrEmpty(t)));
        if (details.Length > 0)
        {
            detailsLine.Children.Add(Welvarex.Desktop.Controls.Ui.Text(details, Palette.TextMuted, 11, FontWeight.Normal, false));
        }

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(detailsLine);

        // Auto-renewing payments get a cancel button, disabled until CanCancel. When a
        // CancelAvailableAt time exists, it appears both as the button's tooltip and as an extra
        // line under the details.
        if (payment.AutoRenew)
        {
            var cancel = ToolButton.Labeled(IconKind.Close, "Cancel auto-renewal", () => _ = vm.CancelAutoRenewAsync(payment), ButtonVariant.Outline);
            cancel.IsEnabled = payment.CanCancel && !vm.IsBusy;
            if (!payment.CanCancel && payment.CancelAvailableAt is { } from)
            {
                Avalonia.Controls.ToolTip.SetTip(cancel, $"Available from {from.LocalDateTime:g}");
            }
            row.Children.Add(Welvarex.Desktop.Controls.Ui.Col(cancel, 1));
            if (!payment.CanCancel && payment.CancelAvailableAt is { } when)
            {
                detailsLine.Children.Add(Welvarex.Desktop.Controls.Ui.Text($"Auto-renewal can be cancelled from {when.LocalDateTime:g}.", Palette.TextSecondary, 11, FontWeight.Normal, false));
            }
        }
        return Card(row);
    }

    private static Control PremiumOrderCard(PremiumViewModel vm, PaymentOrder order)
    {
        var open = ToolButton.Labeled(IconKind.Open, "Open payment page", vm.OpenPaymentLink, ButtonVariant.Outline);
        var check = ToolButton.Labeled(IconKind.Check, "I have paid", () => _ = vm.CheckPaymentAsync(), ButtonVariant.Accent);
        check.IsEnabled = !vm.IsBusy;

        var stack = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Welvarex.Desktop.Controls.Ui.Text("Waiting for payment", Palette.TextPrimary, 13, FontWeight.SemiBold, false),
                Welvarex.Desktop.Controls.Ui.Text($"Order {order.OrderId} · {(decimal)order.AmountMinor / 100m:0.##} {order.Currency}", Palette.TextMuted, 11, FontWeight.Normal, true)
            }
        };
        if (order.ExpiresAt is { } expires)
        {
            stack.Children.Add(Welvarex.Desktop.Controls.Ui.Text($"The order stays open until {expires.LocalDateTime:g}.", Palette.TextSecondary, 12, FontWeight.Normal, false));
        }
        stack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { open, check }
        });
        return Card(stack);
    }

    /// <summary>
    /// Shared bordered panel for the premium cards, with the same look as the account rows.
    /// </summary>
    private static Border Card(Control child)
    {
        return new Border
        {
            Background = Palette.PanelBg,
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12),
            Child = child
        };
    }

    /// <summary>
    /// Shows the current version, runtime and OS descriptions from RuntimeInformation, followed by
    /// the update section.
    /// </summary>
    private static Control About(UpdateViewModel update)
    {
        var page = new StackPanel { Spacing = 6 };
        page.Children.Add(Heading("Welvarex Desktop"));
        page.Children.Add(Welvarex.Desktop.Controls.Ui.Text("Version " + update.CurrentVersion, Palette.TextPrimary, 13, FontWeight.SemiBold, false));
        page.Children.Add(Welvarex.Desktop.Controls.Ui.Text("IMAP / SMTP desktop client · offline-first · local full-text search", Palette.TextSecondary, 12, FontWeight.Normal, false));
        page.Children.Add(Welvarex.Desktop.Controls.Ui.Text("Runtime: " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription, Palette.TextMuted, 11, FontWeight.Normal, true));
        page.Children.Add(Welvarex.Desktop.Controls.Ui.Text("OS: " + System.Runtime.InteropServices.RuntimeInformation.OSDescription, Palette.TextMuted, 11, FontWeight.Normal, true));
        page.Children.Add(UpdateSection(update));
        return page;
    }

    /// <summary>
    /// Refresh copies the update model's state into the controls. It runs once at build and again,
    /// posted to the UI thread, on each PropertyChanged, so the section follows checks and
    /// downloads while it is shown.
    /// </summary>
    private static Control UpdateSection(UpdateViewModel update)
    {
        var section = new StackPanel { Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };
        var status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Palette.TextSecondary };
        // The offered release's notes, under the offer (the section is the only place an offer is shown).
        var notes = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Palette.TextSecondary };
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6 };
        var check = ToolButton.Labeled(IconKind.Sync, "Check for updates", () => _ = update.CheckAsync(manual: true), ButtonVariant.Outline);
        var install = ToolButton.Labeled(IconKind.Download, "Update now", () => _ = update.InstallAsync(), ButtonVariant.Accent);

        void Refresh()
        {
            // Idle shows a fixed sentence; every other state shows the model's Message, coloured
            // red on failure and green when an update is available.
            status.Text = update.State == UpdateState.Idle ? "Updates are checked automatically." : update.Message;
            status.Foreground = update.State == UpdateState.Failed ? Palette.Error : update.State == UpdateState.Available ? Palette.Success : Palette.TextSecondary;
            // The bar appears only while downloading or installing; installing has no measurable
            // progress, so the bar becomes indeterminate, while downloading shows Progress on the
            // 0 to 1 scale.
            bar.IsVisible = update.State is UpdateState.Downloading or UpdateState.Installing;
            bar.IsIndeterminate = update.State == UpdateState.Installing;
            bar.Value = update.Progress;
            check.IsEnabled = !update.IsBusy;
            install.IsVisible = update.State == UpdateState.Available;
            notes.Text = update.Update?.Notes;
            // Release notes appear only alongside the install button, and only when the offered
            // update has non-empty notes.
            notes.IsVisible = install.IsVisible && !string.IsNullOrEmpty(notes.Text);
        }

        update.PropertyChanged += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
        section.Children.Add(Heading("Updates"));
        section.Children.Add(status);
        section.Children.Add(notes);
        section.Children.Add(bar);
        section.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { check, install }
        });
        Refresh();
        return section;
    }

    private static readonly AvaloniaProperty<bool?> ToggleButton_IsChecked = Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty;
}
