/*
 * Runs the main mail window. It holds the child view models and a tab strip with six fixed section
 * tabs followed by any open message tabs, and it routes commands and bus events to the use cases.
 * InitializeAsync runs a fixed order: it prepares storage, settings, theme, layout and accounts,
 * marks itself initialized, restores saved tabs, and only then starts background services and
 * restores drafts. The visible-pane flags are derived from IsInitialized, account state, ActiveTab
 * and Section, and NotifyShellState re-raises all of them together. Message actions act on the
 * targets chosen by Targets and Current, and read and star changes push entries onto an undo/redo
 * pair of stacks.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Application.UseCases.Accounts;
using Welvarex.Application.UseCases.Messages;
using Welvarex.Application.UseCases.Synchronization;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;

namespace Welvarex.Desktop.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly MessageActionsUseCase _actions;
    private readonly ComposeMessageUseCase _compose;
    private readonly DraftUseCases _drafts;
    private readonly ListAccountsUseCase _listAccounts;
    private readonly SynchronizeUseCase _sync;
    private readonly ISyncCoordinator _coordinator;
    private readonly IOutboxProcessor _outbox;
    private readonly IDatabaseInitializer _database;
    private readonly IDialogService _dialogs;
    private readonly IEventBus _events;
    /// <summary>
    /// Factories return a new view model per call, so each compose window and each message tab gets
    /// its own instance, separate from the shared Preview.
    /// </summary>
    private readonly Func<ComposeViewModel> _composeFactory;
    private readonly Func<PreviewViewModel> _previewFactory;
    private readonly IComposeAccess _composeAccess;
    /// <summary>
    /// Message id waiting to be selected once a folder switch finishes loading. OpenMessageAsync
    /// sets it and OnFolderSelectedAsync consumes and clears it.
    /// </summary>
    private Guid? _pendingSelectMessage;
    private readonly ReminderPump _reminders;

    /// <summary>
    /// Either one of the fixed section tabs or a message tab. Its change handler keeps Section
    /// aligned, loads message tabs lazily and persists the tab list.
    /// </summary>
    [ObservableProperty] private WorkspaceTab _activeTab;
    [ObservableProperty] private AppSection _section = AppSection.Mail;
    [ObservableProperty] private bool _isInitialized;
    [ObservableProperty] private bool _canUndo;
    [ObservableProperty] private bool _canRedo;
    [ObservableProperty] private bool _isSyncing;

    /// <summary>
    /// Cap used by TabTitle. A 45-character subject becomes 39 characters plus an ellipsis, which
    /// is 40 in total.
    /// </summary>
    public const int MaxTabTitleLength = 40;

    public AccountsPanelViewModel Accounts { get; }
    public MessageListViewModel MessageList { get; }
    public PreviewViewModel Preview { get; }
    public DockViewModel Dock { get; }
    public LayoutViewModel Layout { get; }
    public CommandPaletteViewModel Palette { get; }
    public CommandRegistry Commands { get; }
    public StatusBarViewModel Status { get; }
    public ToastService Toasts { get; }
    public Desktop.Themes.ThemeManager Theme { get; }
    public AppSettings Settings { get; }
    public ContactsViewModel Contacts { get; }
    public TasksViewModel Tasks { get; }
    public NotesViewModel Notes { get; }
    public CalendarViewModel Calendar { get; }
    public UpdateViewModel Update { get; }
    public DomainViewModel Domain { get; }

    public IDialogService Dialogs => _dialogs;
    public ObservableCollection<WorkspaceTab> Tabs { get; }

    public bool HasAccounts => Accounts.HasAccounts;
    /// <summary>
    /// Requires Accounts.IsLoaded as well, so the welcome page does not show during the brief
    /// moment before accounts have loaded, when HasAccounts is still false.
    /// </summary>
    public bool ShowWelcome => IsInitialized && Accounts.IsLoaded && !Accounts.HasAccounts;
    private bool ShowTabs => IsInitialized && Accounts.HasAccounts;
    /// <summary>
    /// With ShowTabs true, an open message tab takes precedence; otherwise Section picks exactly
    /// one of the workspace, search, contacts, tasks, notes or calendar panes.
    /// </summary>
    public bool ShowWorkspace => ShowTabs && !ActiveTab.IsMessage && Section == AppSection.Mail;
    public bool ShowSearchPage => ShowTabs && !ActiveTab.IsMessage && Section == AppSection.Search;
    public bool ShowMessageTab => ShowTabs && ActiveTab.IsMessage;
    public bool ShowPlaceholder => false;
    public bool ShowContacts => ShowTabs && !ActiveTab.IsMessage && Section == AppSection.Contacts;
    public bool ShowTasks => ShowTabs && !ActiveTab.IsMessage && Section == AppSection.Tasks;
    public bool ShowNotes => ShowTabs && !ActiveTab.IsMessage && Section == AppSection.Notes;
    public bool ShowCalendar => ShowTabs && !ActiveTab.IsMessage && Section == AppSection.Calendar;
    /// <summary>
    /// Reads Current, which depends on the active tab's viewer, the shared Preview and the list
    /// selection. Several handlers below re-raise this flag when any of those change.
    /// </summary>
    public bool HasSelection => Current is not null;
    public string PlaceholderTitle => Section.ToString();

    public MainWindowViewModel(
        AccountsPanelViewModel accounts, MessageListViewModel messageList, PreviewViewModel preview,
        DockViewModel dock, LayoutViewModel layout, CommandPaletteViewModel palette, CommandRegistry commands,
        StatusBarViewModel status, ToastService toasts, Desktop.Themes.ThemeManager theme, AppSettings settings,
        MessageActionsUseCase actions, ComposeMessageUseCase compose, DraftUseCases drafts,
        ListAccountsUseCase listAccounts, SynchronizeUseCase sync, ISyncCoordinator coordinator,
        IOutboxProcessor outbox, IDatabaseInitializer database, IDialogService dialogs, IEventBus events,
        Func<ComposeViewModel> composeFactory, Func<PreviewViewModel> previewFactory, IComposeAccess composeAccess,
        ContactsViewModel contacts, TasksViewModel tasks, NotesViewModel notes, CalendarViewModel calendar,
        ReminderPump reminders, UpdateViewModel update, DomainViewModel domain)
    {
        _composeAccess = composeAccess;
        Contacts = contacts;
        Tasks = tasks;
        Notes = notes;
        Calendar = calendar;
        _reminders = reminders;
        Update = update;
        Domain = domain;
        Accounts = accounts;
        MessageList = messageList;
        Preview = preview;
        Dock = dock;
        Layout = layout;
        Palette = palette;
        Commands = commands;
        Status = status;
        Toasts = toasts;
        Theme = theme;
        Settings = settings;
        _actions = actions;
        _compose = compose;
        _drafts = drafts;
        _listAccounts = listAccounts;
        _sync = sync;
        _coordinator = coordinator;
        _outbox = outbox;
        _database = database;
        _dialogs = dialogs;
        _events = events;
        _composeFactory = composeFactory;
        _previewFactory = previewFactory;

        // One tab per section, in this order. SetSection, OnSectionChanged and CloseTab find a
        // section's tab with First, so each section they receive needs a tab here.
        Tabs =
        [
            new WorkspaceTab(AppSection.Mail, "Mail", Welvarex.Desktop.Controls.IconKind.Mail),
            new WorkspaceTab(AppSection.Contacts, "Contacts", Welvarex.Desktop.Controls.IconKind.Contacts),
            new WorkspaceTab(AppSection.Calendar, "Calendar", Welvarex.Desktop.Controls.IconKind.Calendar),
            new WorkspaceTab(AppSection.Tasks, "Tasks", Welvarex.Desktop.Controls.IconKind.Tasks),
            new WorkspaceTab(AppSection.Notes, "Notes", Welvarex.Desktop.Controls.IconKind.Edit),
            new WorkspaceTab(AppSection.Search, "Search", Welvarex.Desktop.Controls.IconKind.Search),
        ];
        // Assigns the backing field directly so the generated OnActiveTabChanged, which notifies
        // and saves tabs, does not run during construction.
        _activeTab = Tabs[0];

        // A folder selection loads that folder's list, then either selects a pending message or
        // clears the preview.
        Accounts.FolderSelected += async (_, folder) => await OnFolderSelectedAsync(folder);
        Accounts.AccountSettingsRequested += (a, node) =>
        {
            // Welvarex-protocol accounts open the security dialog instead of account settings.
            if (node.Account.Protocol == AccountProtocol.Welvarex)
            {
                _ = _dialogs.ShowSecurityAsync(node.Account);
                return;
            }
            _dialogs.OpenSettings("accounts");
        };
        // The shared Preview follows the list selection, and a null row clears it through
        // ShowAsync(null).
        MessageList.SelectionChanged += async (_, row) => await Preview.ShowAsync(row?.Id);
        // HasSelection is computed rather than stored, so changes to its inputs have to be
        // forwarded by hand.
        MessageList.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MessageListViewModel.SelectedRows)) OnPropertyChanged(nameof(HasSelection));
        };
        Preview.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(PreviewViewModel.HasMessage) or nameof(PreviewViewModel.Message))
                OnPropertyChanged(nameof(HasSelection));
        };
        // Loading accounts, or gaining or losing them, can switch the window between the welcome
        // page and the tabbed shell.
        Accounts.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AccountsPanelViewModel.HasAccounts) or nameof(AccountsPanelViewModel.IsLoaded))
                NotifyShellState();
        };
        // Search hits in the dock open as message tabs rather than selecting in the list.
        Dock.Search.OpenRequested += async (_, row) => await OpenMessageTabAsync(row.Message);
        Layout.Changed += (_, _) => Dock.ActiveTab = Layout.State.DockTab;
        // Bus handlers post their work through Ui.Post instead of running it inline in the
        // publisher's call.
        events.Subscribe<AccountsChangedEvent>((AccountsChangedEvent changed) =>
            Desktop.Controls.Ui.Post(() => { _ = TrackRecentAccountsAsync(); }));
        events.Subscribe<LoginApprovalRequestedEvent>((LoginApprovalRequestedEvent ev) =>
            Desktop.Controls.Ui.Post(() => dialogs.ShowLoginApproval(ev.Request)));

        // Runs last because registrations capture method groups on MessageList and Layout, which
        // must already be assigned.
        RegisterCommands();
    }

    /// <summary>
    /// Raises every derived flag at once, so callers do not have to work out which flags one input
    /// change affects.
    /// </summary>
    private void NotifyShellState()
    {
        OnPropertyChanged(nameof(HasAccounts));
        OnPropertyChanged(nameof(ShowWelcome));
        OnPropertyChanged(nameof(ShowWorkspace));
        OnPropertyChanged(nameof(ShowSearchPage));
        OnPropertyChanged(nameof(ShowMessageTab));
        OnPropertyChanged(nameof(ShowPlaceholder));
        OnPropertyChanged(nameof(ShowContacts));
        OnPropertyChanged(nameof(ShowTasks));
        OnPropertyChanged(nameof(ShowNotes));
        OnPropertyChanged(nameof(ShowCalendar));
        OnPropertyChanged(nameof(HasSelection));
    }

    /// <summary>
    /// Selecting a section tab updates Section. Its handler then finds ActiveTab.Section equal to
    /// the new value and stops, so the two handlers do not loop. Message tabs have no Section and
    /// keep the current one.
    /// </summary>
    partial void OnActiveTabChanged(WorkspaceTab value)
    {
        if (value.Section is { } section && Section != section) Section = section;
        NotifyShellState();
        if (value.IsMessage) _ = EnsureTabLoadedAsync(value);
        SaveTabs();
    }

    /// <summary>
    /// When Section changes while a message tab or another section's tab is active, the matching
    /// section tab is activated. For example, setting Contacts while a message tab is open switches
    /// to the Contacts tab.
    /// </summary>
    partial void OnSectionChanged(AppSection value)
    {
        OnPropertyChanged(nameof(PlaceholderTitle));
        if (ActiveTab.Section != value)
            ActiveTab = Tabs.First(t => t.Section == value);
        NotifyShellState();
    }

    partial void OnIsInitializedChanged(bool value) => NotifyShellState();

    // ---- startup -------------------------------------------------------

    public async Task InitializeAsync()
    {
        // Each await resumes on the captured context (ConfigureAwait(true)), so the properties set
        // between steps are changed on the same context that started initialization.
        await _database.InitializeAsync(CancellationToken.None).ConfigureAwait(true);
        await Settings.LoadAsync().ConfigureAwait(true);
        Theme.Apply(await Settings.GetThemeAsync().ConfigureAwait(true));
        await Layout.LoadAsync().ConfigureAwait(true);
        Dock.ActiveTab = Layout.State.DockTab;
        await Accounts.ReloadAsync().ConfigureAwait(true);
        await Dock.SyncActivity.LoadAsync().ConfigureAwait(true);
        // Raising IsInitialized enables SaveTabs. It is set before RestoreTabsAsync, which guards
        // its own writes with _restoringTabs.
        IsInitialized = true;
        NotifyShellState();
        await RestoreTabsAsync().ConfigureAwait(true);
        await TrackRecentAccountsAsync().ConfigureAwait(true);
        // Background sync, the outbox and reminders start only after accounts and tabs are in
        // place.
        await _coordinator.StartAsync(CancellationToken.None).ConfigureAwait(true);
        await _outbox.StartAsync(CancellationToken.None).ConfigureAwait(true);
        _reminders.Start();
        // Automatic update and domain checks are skipped only when the variable is exactly "1".
        if (Environment.GetEnvironmentVariable("WELVAREX_DISABLE_UPDATES") != "1")
        {
            Update.StartAutomaticChecks();
            Domain.StartAutomaticChecks();
        }
        await RestoreDraftsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Pending note edits are flushed first, then the outbox and the sync coordinator are stopped,
    /// in the reverse of their start order.
    /// </summary>
    public async Task ShutdownAsync()
    {
        await Notes.FlushAsync().ConfigureAwait(true);
        await _outbox.StopAsync().ConfigureAwait(true);
        await _coordinator.StopAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Opens at most three drafts, each in its own compose dialog offering only accounts that can
    /// send. The toast reports the full count, so with five drafts three windows open and the toast
    /// says 5. Non-cancellation errors are swallowed so startup still completes.
    /// </summary>
    private async Task RestoreDraftsAsync()
    {
        try
        {
            var drafts = await _drafts.GetAllAsync(CancellationToken.None).ConfigureAwait(true);
            if (drafts.Count == 0) return;
            var accounts = (await _listAccounts.ExecuteAsync(CancellationToken.None).ConfigureAwait(true))
                .Select(a => a.Account).Where(a => a.CanSend).ToList();
            foreach (var draft in drafts.Take(3))
                OpenDraft(draft, accounts);
            _events.Publish(new ToastRequestedEvent(ToastKind.Info, "Drafts restored",
                $"{drafts.Count} unsent draft(s) from your last session."));
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    private void OpenDraft(Draft draft, IReadOnlyList<Account> accounts)
    {
        var compose = _composeFactory();
        compose.LoadDraft(draft, accounts);
        _dialogs.OpenCompose(compose);
    }

    // ---- navigation ----------------------------------------------------

    private async Task OnFolderSelectedAsync(FolderNodeViewModel? folder)
    {
        // A null folder node passes a null folder to LoadFolderAsync.
        await MessageList.LoadFolderAsync(folder?.Folder);
        // The pending id is used once. If the message is not in the loaded list, Selected becomes
        // null.
        if (_pendingSelectMessage is { } id)
        {
            _pendingSelectMessage = null;
            MessageList.Selected = MessageList.Items.FirstOrDefault(i => i.Id == id);
        }
        else
        {
            await Preview.ShowAsync(null);
        }
    }

    // ---- workspaces (tabs) ----------------------------------------------

    public void SetSection(AppSection section)
    {
        // Setting ActiveTab first lets its handler set Section. The following assignment then has
        // no effect when the value is already equal, because the generated setter skips equal
        // values.
        ActiveTab = Tabs.First(t => t.Section == section);
        Section = section;
        // Switching to Search also asks the view to focus the global search box.
        if (section == AppSection.Search) FocusGlobalSearchRequested?.Invoke(this, EventArgs.Empty);
    }

    public void ActivateTab(WorkspaceTab tab)
    {
        // Section tabs go through SetSection so Search still gets its focus request; message tabs
        // are activated directly.
        if (tab.Section is { } section) SetSection(section);
        else ActiveTab = tab;
    }

    internal static string TabTitle(string? subject)
    {
        // Null or whitespace subjects become "Message", and line breaks turn into spaces so the
        // title stays on one line.
        var text = string.IsNullOrWhiteSpace(subject) ? "Message" : subject.Trim().ReplaceLineEndings(" ");
        // Longer text keeps its first 39 characters, trims trailing spaces and adds "…". If
        // character 39 is a space, the result is 39 characters long.
        return text.Length <= MaxTabTitleLength ? text : text[..(MaxTabTitleLength - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Each message tab owns its own viewer. Restored tabs start as "Message" and are retitled when
    /// the viewer's Subject arrives; an empty Subject leaves the title unchanged.
    /// </summary>
    private WorkspaceTab CreateMessageTab(Guid messageId, string? subject)
    {
        var viewer = _previewFactory();
        var tab = new WorkspaceTab(messageId, TabTitle(subject), viewer);
        viewer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PreviewViewModel.Subject) && !string.IsNullOrEmpty(viewer.Subject))
                tab.Title = TabTitle(viewer.Subject);
            else if (e.PropertyName is nameof(PreviewViewModel.HasMessage) or nameof(PreviewViewModel.Message) && ReferenceEquals(tab, ActiveTab))
                OnPropertyChanged(nameof(HasSelection));
        };
        return tab;
    }

    public async Task OpenMessageTabAsync(Message message)
    {
        // Reuses an existing tab for the same message id, so one message never gets two tabs.
        var tab = Tabs.FirstOrDefault(t => t.MessageId == message.Id)
            ?? CreateMessageTab(message.Id, message.Subject);
        if (!Tabs.Contains(tab)) Tabs.Add(tab);
        // When the tab is already active, assigning ActiveTab would not raise a change, so loading
        // is started here explicitly.
        if (ReferenceEquals(ActiveTab, tab)) await EnsureTabLoadedAsync(tab).ConfigureAwait(true);
        else ActiveTab = tab;
        SaveTabs();
    }

    public Task OpenSelectedMessageTabAsync()
    {
        var message = MessageList.Selected?.Message;
        return message is null ? Task.CompletedTask : OpenMessageTabAsync(message);
    }

    private async Task EnsureTabLoadedAsync(WorkspaceTab tab)
    {
        // IsLoaded is set before the await, so a second call made during loading returns early.
        if (tab.Viewer is null || tab.IsLoaded || tab.MessageId is not { } messageId) return;
        tab.IsLoaded = true;
        await tab.Viewer.ShowAsync(messageId).ConfigureAwait(true);
        // A viewer that ends with neither a message nor an error closes its own tab; CloseTab
        // ignores tabs that are not closable.
        if (!tab.Viewer.HasMessage && !tab.Viewer.HasError) CloseTab(tab);
    }

    public void CloseTab(WorkspaceTab tab)
    {
        // Non-closable tabs are left alone, and a tab that is not in the list returns early.
        if (!tab.IsClosable) return;
        var index = Tabs.IndexOf(tab);
        if (index < 0) return;
        var wasActive = ReferenceEquals(tab, ActiveTab);
        Tabs.RemoveAt(index);
        // The left neighbour is chosen if it is a message tab, otherwise the current Section's
        // tab. With six section tabs plus M1 and M2, closing active M2 at index 7 activates M1;
        // closing M1 at index 6 finds Search there and falls back to the Section tab.
        if (wasActive)
            ActiveTab = index > 0 && Tabs[index - 1].IsMessage ? Tabs[index - 1] : Tabs.First(t => t.Section == Section);
        SaveTabs();
    }

    public void CloseActiveTab() => CloseTab(ActiveTab);

    public void CycleTab(int delta)
    {
        var index = Tabs.IndexOf(ActiveTab);
        // Adding Count keeps the modulo non-negative: from index 0 with delta -1 and 7 tabs, (0 -
        // 1 + 7) % 7 = 6, the last tab. This holds for delta values down to -Count.
        ActivateTab(Tabs[(index + delta + Tabs.Count) % Tabs.Count]);
    }

    /// <summary>
    /// Persisted shape: open message ids in tab order, plus the Id of the active tab.
    /// </summary>
    private sealed record TabsState(List<Guid> Messages, string Active);

    private void SaveTabs()
    {
        // Skipped while restoring and before initialization, so the stored state is not
        // overwritten by construction or by half-restored tabs.
        if (_restoringTabs || !IsInitialized) return;
        // Only message tabs are stored because the section tabs are rebuilt by the constructor.
        // The active Id may belong to a section tab.
        var state = new TabsState(Tabs.Where(t => t.IsMessage).Select(t => t.MessageId!.Value).ToList(), ActiveTab.Id);
        // The write is not awaited, and the same key is read back by RestoreTabsAsync.
        _ = Settings.SetAsync("ui.tabs.v1", System.Text.Json.JsonSerializer.Serialize(state));
    }

    private bool _restoringTabs;

    private async Task RestoreTabsAsync()
    {
        try
        {
            var json = await Settings.GetAsync("ui.tabs.v1").ConfigureAwait(true);
            if (string.IsNullOrEmpty(json)) return;
            var state = System.Text.Json.JsonSerializer.Deserialize<TabsState>(json);
            if (state is null) return;
            // The flag suppresses SaveTabs for the ActiveTab change below. The finally block
            // resets it even if adding tabs throws.
            _restoringTabs = true;
            try
            {
                // Duplicate ids are dropped and at most 20 tabs are restored.
                foreach (var id in state.Messages.Distinct().Take(20))
                    Tabs.Add(CreateMessageTab(id, null)); // loads lazily when activated
                // The saved Id may match a section tab or a restored message tab. An unmatched Id
                // leaves Mail active.
                var active = Tabs.FirstOrDefault(t => t.Id == state.Active);
                if (active is not null) ActiveTab = active;
            }
            finally { _restoringTabs = false; }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { }
    }

    public async Task OpenMessageAsync(Message message)
    {
        // Searches every account's folders for the message's folder; if none matches, nothing
        // happens.
        var node = Accounts.Accounts.SelectMany(a => a.Folders).FirstOrDefault(f => f.Folder.Id == message.FolderId);
        if (node is null) return;
        SetSection(AppSection.Mail);
        // In the same folder, filters are cleared and the list is reloaded with the selection
        // kept, so the message is present to be selected.
        if (ReferenceEquals(Accounts.SelectedFolder, node))
        {
            MessageList.ClearFilters();
            await MessageList.ReloadAsync(resetSelection: false);
            MessageList.Selected = MessageList.Items.FirstOrDefault(i => i.Id == message.Id);
        }
        else
        {
            // For another folder, the id is stored and the folder is selected. The FolderSelected
            // handler selects the message after the folder loads.
            _pendingSelectMessage = message.Id;
            Accounts.SelectFolder(node);
        }
    }

    // ---- compose actions -------------------------------------------------

    public async Task ComposeAsync(ComposeKind kind = ComposeKind.New, Message? sourceMessage = null, string? recipient = null)
    {
        var accounts = (await _listAccounts.ExecuteAsync(CancellationToken.None).ConfigureAwait(true))
            .Select(a => a.Account)
            .ToList();
        // With no accounts at all, the account wizard opens instead of a compose window.
        if (accounts.Count == 0)
        {
            _dialogs.OpenAccountWizard();
            return;
        }
        // New messages ignore any source. Reply and forward use the explicit message or else
        // Current, and return silently when neither exists.
        var source = kind == ComposeKind.New ? null : sourceMessage ?? Current;
        if (kind != ComposeKind.New && source is null) return;
        var senders = accounts.Where(a => a.CanSend).ToList();
        if (senders.Count == 0)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Warning, "No account can send mail",
                "Your accounts have no outgoing (SMTP) server. Add one or use a Welvarex (FMPX) account."));
            return;
        }
        // Sender preference order is the source's account, then the selected folder's account,
        // then the first sender. If the preferred account cannot send, the first sender is used;
        // for example, a reply from receive-only account A with sender B picks B.
        var preferred = source?.AccountId ?? Accounts.SelectedFolder?.Folder.AccountId ?? senders[0].Id;
        var accountId = senders.Any(a => a.Id == preferred) ? preferred : senders[0].Id;
        var sender = senders.First(a => a.Id == accountId);
        // When access is refused for premium reasons, the purchase dialog is shown and access is
        // checked again. Closing the dialog or failing the second check aborts silently.
        var access = await _composeAccess.CheckAsync(sender, CancellationToken.None).ConfigureAwait(true);
        if (!access.Allowed)
        {
            if (!access.NeedsPremium)
            {
                _events.Publish(new ToastRequestedEvent(ToastKind.Warning, "Cannot write from this account", access.Message));
                return;
            }
            if (!await _dialogs.ShowPremiumPurchaseAsync(sender).ConfigureAwait(true)) return;
            if (!(await _composeAccess.CheckAsync(sender, CancellationToken.None).ConfigureAwait(true)).Allowed) return;
        }
        try
        {
            // Creating the draft can fail, and any non-cancellation error becomes an error toast
            // instead of an open dialog.
            var draft = await _compose.ExecuteAsync(kind, accountId, source?.Id, CancellationToken.None).ConfigureAwait(true);
            var compose = _composeFactory();
            compose.Initialize(draft, senders);
            if (!string.IsNullOrWhiteSpace(recipient))
                compose.To = recipient;
            _dialogs.OpenCompose(compose);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Error, "Could not start the message", ex.Message));
        }
    }

    public Task ReplyAsync(Message? message = null) => ComposeAsync(ComposeKind.Reply, message);
    public Task ReplyAllAsync(Message? message = null) => ComposeAsync(ComposeKind.ReplyAll, message);
    public Task ForwardAsync(Message? message = null) => ComposeAsync(ComposeKind.Forward, message);

    /// <summary>The message action commands operate on: the open tab, or the preview/selection.</summary>
    private Message? Current => ActiveTab.IsMessage ? ActiveTab.Viewer?.Message : Preview.Message ?? MessageList.Selected?.Message;

    /// <summary>A concrete target wins; otherwise a multi-selection; otherwise the current message.</summary>
    private IReadOnlyList<Message> Targets(Message? explicitTarget)
    {
        if (explicitTarget is not null) return [explicitTarget];
        // A multi-selection applies only in the list view. A single selected row falls through to
        // Current.
        if (!ActiveTab.IsMessage && MessageList.SelectedRows.Count > 1) return MessageList.SelectedRows.Select(r => r.Message).ToList();
        return Current is { } current ? [current] : [];
    }

    // ---- message actions (global, optimistic + undo) --------------------

    public async Task ToggleReadAsync(Message? target = null)
    {
        var messages = Targets(target);
        if (messages.Count == 0) return;
        // If any target is unread, all become read; otherwise all become unread.
        var makeRead = messages.Any(m => !m.IsRead);
        var before = messages.Select(m => (message: m, wasRead: m.IsRead)).ToList();
        await SetReadAsync(messages, makeRead);
        Push(new UndoEntry(makeRead ? "Mark as read" : "Mark as unread",
            async () =>
            {
                // Undo groups by each message's prior state, so mixed states are restored with at
                // most two calls. For [read, unread] marked read, undo sets the first read and the
                // second unread. Redo reapplies the single value to all.
                foreach (var group in before.GroupBy(b => b.wasRead))
                    await SetReadAsync(group.Select(b => b.message).ToList(), group.Key);
            },
            () => SetReadAsync(messages, makeRead)));
    }

    private async Task SetReadAsync(IReadOnlyList<Message> messages, bool read)
    {
        // Persists the change first, then refreshes only the rows that are present in the current
        // list.
        await _actions.SetReadAsync(messages, read, CancellationToken.None);
        RefreshRows(messages);
    }

    private void RefreshRows(IEnumerable<Message> messages)
    {
        foreach (var message in messages)
            MessageList.Items.FirstOrDefault(i => i.Id == message.Id)?.Refresh(message);
    }

    public async Task ToggleStarAsync(Message? target = null)
    {
        var messages = Targets(target);
        if (messages.Count == 0) return;
        // The direction comes from the first message only: for [starred, unstarred], both become
        // unstarred.
        await SetStarAsync(messages, !messages[0].IsStarred, recordUndo: true);
    }

    private async Task SetStarAsync(IReadOnlyList<Message> messages, bool starred, bool recordUndo)
    {
        var before = messages.Select(m => (message: m, wasStarred: m.IsStarred)).ToList();
        await _actions.SetStarredAsync(messages, starred, CancellationToken.None);
        RefreshRows(messages);
        // Undo and redo call back with recordUndo false, so replaying an entry neither pushes a
        // new entry nor clears the redo stack.
        if (recordUndo)
            Push(new UndoEntry(starred ? "Star" : "Unstar",
                async () =>
                {
                    foreach (var group in before.GroupBy(b => b.wasStarred))
                        await SetStarAsync(group.Select(b => b.message).ToList(), group.Key, false);
                },
                () => SetStarAsync(messages, starred, false)));
    }

    public async Task DeleteAsync(Message? target = null)
    {
        var messages = Targets(target);
        if (messages.Count == 0) return;
        var ids = messages.Select(m => m.Id).ToHashSet();
        // The selected index is captured before reload so a neighbouring row can take its place.
        var index = MessageList.Selected is null ? 0 : MessageList.Items.IndexOf(MessageList.Selected);
        var selectionAffected = MessageList.Selected is { } current && ids.Contains(current.Id);
        try
        {
            await _actions.DeleteAsync(messages, CancellationToken.None);
            // Open tabs for deleted messages are closed before the list reloads.
            CloseTabsOf(ids);
            await MessageList.ReloadAsync(resetSelection: true);
            // If the deleted set included the selection, the same index is reselected, clamped to
            // the last row. Deleting row 5 of 6 leaves 5 rows, so row 4 is selected. No undo entry
            // is recorded.
            if (!selectionAffected) return;
            if (MessageList.Items.Count > 0)
                MessageList.Selected = MessageList.Items[Math.Min(index, MessageList.Items.Count - 1)];
            else
                await Preview.ShowAsync(null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Error, "Could not delete the message", "The server could not be reached."));
        }
    }

    private void CloseTabsOf(ISet<Guid> messageIds)
    {
        // Iterates over a snapshot because CloseTab removes items from Tabs.
        foreach (var tab in Tabs.Where(t => t.MessageId is { } id && messageIds.Contains(id)).ToList())
            CloseTab(tab);
    }

    public Task ArchiveAsync(Message? target = null) => MoveToRoleAsync(FolderRole.Archive, "Archive", target);
    public Task MoveToSpamAsync(Message? target = null) => MoveToRoleAsync(FolderRole.Spam, "Spam", target);

    private async Task MoveToRoleAsync(FolderRole role, string label, Message? explicitTarget)
    {
        var targets = Targets(explicitTarget);
        if (targets.Count == 0) return;
        // The destination folder is looked up in the first target's account only, so a
        // multi-selection moves everything there.
        var accountId = targets[0].AccountId;
        var node = Accounts.Accounts.FirstOrDefault(a => a.Account.Id == accountId)
            ?.Folders.FirstOrDefault(f => f.Folder.Role == role);
        if (node is null)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Warning, $"No {label} folder", "This account has no such folder on the server."));
            return;
        }
        // The original explicit target is passed on, and MoveAsync recomputes the same targets.
        await MoveAsync(node.Folder.Id, explicitTarget);
    }

    // ---- folders ---------------------------------------------------------

    public async Task MoveAsync(Guid targetFolderId, Message? explicitTarget = null)
    {
        var messages = Targets(explicitTarget);
        if (messages.Count == 0) return;
        try
        {
            await _actions.MoveAsync(messages, targetFolderId, CancellationToken.None);
            CloseTabsOf(messages.Select(m => m.Id).ToHashSet());
            await MessageList.ReloadAsync(resetSelection: true);
            await Preview.ShowAsync(null);
        }
        catch (Welvarex.Core.Exceptions.OperationNotSupportedException ex)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Warning, "Could not move the message", ex.Message));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Error, "Could not move the message", "The server could not be reached."));
        }
    }

    public IReadOnlyList<MailFolder> MoveTargets()
    {
        // Without a current message or a matching account, the list is empty; otherwise it is
        // every folder in that account except the message's own.
        if (Current is not { } message) return new List<MailFolder>();
        var node = Accounts.Accounts.FirstOrDefault(a => a.Account.Id == message.AccountId);
        return node?.Folders.Select(f => f.Folder).Where(f => f.Id != message.FolderId).ToList() ?? new List<MailFolder>();
    }

    public async Task MarkAllReadAsync()
    {
        // Acts on the selected folder rather than on the selected messages.
        if (Accounts.SelectedFolder?.Folder is not { } folder) return;
        await _actions.MarkAllReadAsync(folder.Id, folder.AccountId, CancellationToken.None);
        await MessageList.ReloadAsync(resetSelection: true);
    }

    // ---- undo / redo ----------------------------------------------------

    private readonly Stack<UndoEntry> _undo = new();
    /// <summary>
    /// Linear history: Push clears the redo stack, so a new action after an undo discards the
    /// undone branch.
    /// </summary>
    private readonly Stack<UndoEntry> _redo = new();

    private void Push(UndoEntry entry)
    {
        _undo.Push(entry);
        _redo.Clear();
        UpdateUndoState();
    }

    private void UpdateUndoState()
    {
        CanUndo = _undo.Count > 0;
        CanRedo = _redo.Count > 0;
    }

    public async Task UndoAsync()
    {
        if (_undo.Count == 0) return;
        // The entry is popped before its Undo delegate runs and is pushed onto redo only after
        // that delegate completes.
        var entry = _undo.Pop();
        await entry.Undo();
        _redo.Push(entry);
        UpdateUndoState();
        _events.Publish(new ToastRequestedEvent(ToastKind.Info, "Undone", entry.Description));
    }

    public async Task RedoAsync()
    {
        if (_redo.Count == 0) return;
        var entry = _redo.Pop();
        // Redo moves the entry back to the undo stack and, unlike undo, publishes no toast.
        await entry.Redo();
        _undo.Push(entry);
        UpdateUndoState();
    }

    // ---- synchronization -------------------------------------------------

    [ObservableProperty] private IReadOnlyList<string> _recentAccounts = Array.Empty<string>();

    public async Task SyncAllAsync()
    {
        // The IsSyncing guard stops overlapping runs, and finally clears it even after a failure.
        if (IsSyncing) return;
        if (!Accounts.HasAccounts)
        {
            _dialogs.OpenAccountWizard();
            return;
        }

        IsSyncing = true;
        try
        {
            await _sync.SyncAllAsync(CancellationToken.None);
            // The outbox is processed after mail sync, in the same run.
            await _sync.ProcessOutboxAsync(CancellationToken.None);
            _events.Publish(new ToastRequestedEvent(ToastKind.Success, "Synchronization complete"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _events.Publish(new ToastRequestedEvent(ToastKind.Error, "Synchronization failed",
                "Open View > Activity Log for details."));
        }
        finally { IsSyncing = false; }
    }

    public void ToggleTheme()
    {
        Theme.Toggle();
        // The new theme is saved without awaiting the write.
        _ = Settings.SetThemeAsync(Theme.Current);
    }

    public void OpenCommandPalette() => _ = OpenCommandPaletteAsync();

    private async Task OpenCommandPaletteAsync()
    {
        // Draft commands are refreshed before the palette opens so they reflect stored drafts. A
        // refresh failure is ignored and the palette still opens.
        try { await RefreshDraftCommandsAsync(); } catch (Exception ex) when (ex is not OperationCanceledException) { }
        Palette.Open();
    }

    private async Task TrackRecentAccountsAsync()
    {
        try
        {
            var current = (await _listAccounts.ExecuteAsync(CancellationToken.None)).Select(a => a.Account.Email).ToList();
            var stored = System.Text.Json.JsonSerializer.Deserialize<List<string>>(await Settings.GetAsync("accounts.recent") ?? "[]") ?? new List<string>();
            // Current emails come first, then stored ones, deduplicated without case and capped at
            // five. For current [a] and stored [b, A, c], merged is [a, b, c] and RecentAccounts
            // is [b, c]. Five current accounts leave no room for recent ones.
            var merged = current.Concat(stored).Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToList();
            await Settings.SetAsync("accounts.recent", System.Text.Json.JsonSerializer.Serialize(merged));
            RecentAccounts = merged.Where(e => !current.Contains(e, StringComparer.OrdinalIgnoreCase)).ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    public event EventHandler? FocusSearchRequested;
    public event EventHandler? FocusGlobalSearchRequested;

    /// <summary>Focus the account-scoped search (Search pane or Mail filter).</summary>
    public void FocusSearch()
    {
        // In the Search section's page, this focuses the global box; otherwise it switches to Mail
        // if needed and asks for the scoped filter.
        if (Section == AppSection.Search && !ActiveTab.IsMessage)
        {
            FocusGlobalSearchRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (ActiveTab.IsMessage || Section != AppSection.Mail) SetSection(AppSection.Mail);
        FocusSearchRequested?.Invoke(this, EventArgs.Empty);
    }

    public void SelectNext(int delta) => MessageList.SelectNext(delta);

    public void ShowDock(DockTabKind tab)
    {
        Dock.ActiveTab = tab;
        Layout.ShowDock(tab);
    }

    // ---- command registry -------------------------------------------------

    private void RegisterCommands()
    {
        // Enablement predicate shared by the message commands, which follows HasSelection and
        // therefore Current.
        bool HasMsg() => HasSelection;
        var r = Commands;

        r.Register("sync.all", "Sync All Accounts", "Mail", () => SyncAllAsync(), "Ctrl+Shift+S");
        r.Register("compose.new", "Compose New Message", "Mail", () => ComposeAsync(), "Ctrl+N");
        r.Register("compose.reply", "Reply", "Message", () => ReplyAsync(), "Ctrl+R", HasMsg);
        r.Register("compose.replyall", "Reply All", "Message", () => ReplyAllAsync(), "Ctrl+Shift+R", HasMsg);
        r.Register("compose.forward", "Forward", "Message", () => ForwardAsync(), "Ctrl+Shift+F", HasMsg);
        r.Register("message.toggleRead", "Mark Read / Unread", "Message", () => ToggleReadAsync(), "Ctrl+Q", HasMsg);
        r.Register("message.star", "Toggle Star", "Message", () => ToggleStarAsync(), null, HasMsg);
        r.Register("message.archive", "Archive Message", "Message", () => ArchiveAsync(), null, HasMsg);
        r.Register("message.delete", "Delete Message", "Message", () => DeleteAsync(), "Delete", HasMsg);
        r.Register("message.openTab", "Open Message in New Tab", "Message", () => OpenSelectedMessageTabAsync(), "Enter", () => MessageList.Selected is not null);
        r.Register("message.selectAll", "Select All Messages", "Message", MessageList.SelectAll, "Ctrl+A");
        r.Register("message.markAllRead", "Mark All as Read", "Mail", () => MarkAllReadAsync(), null, () => Accounts.SelectedFolder is not null);
        r.Register("message.spam", "Move to Spam", "Message", () => MoveToSpamAsync(), null, HasMsg);
        r.Register("edit.undo", "Undo", "Edit", () => UndoAsync(), null, () => CanUndo);
        r.Register("edit.redo", "Redo", "Edit", () => RedoAsync(), null, () => CanRedo);
        r.Register("go.nextMessage", "Next Message", "Go", () => SelectNext(1));
        r.Register("go.previousMessage", "Previous Message", "Go", () => SelectNext(-1));
        r.Register("app.about", "About Welvarex", "App", ShowAbout);
        r.Register("tab.close", "Close Tab", "Go", CloseActiveTab, "Ctrl+W", () => ActiveTab.IsClosable);
        r.Register("tab.next", "Next Tab", "Go", () => CycleTab(1), "Ctrl+Tab");
        r.Register("tab.previous", "Previous Tab", "Go", () => CycleTab(-1), "Ctrl+Shift+Tab");
        // One "go" command per enum value, each of which relies on SetSection finding a tab for
        // that section.
        foreach (var section in Enum.GetValues<AppSection>())
            r.Register($"go.{section}", $"Go to {section}", "Go", () => SetSection(section));
        r.Register("app.settings", "Open Settings", "App", () => _dialogs.OpenSettings(), "Ctrl+,");
        r.Register("app.accountSettings", "Open Account Settings", "App", () => _dialogs.OpenSettings("accounts"));
        r.Register("app.addAccount", "Add Email Account", "App", () => _dialogs.OpenAccountWizard());
        r.Register("app.theme", "Change Theme", "App", ToggleTheme);
        r.Register("search.messages", "Search Messages", "Search", FocusSearch, "Ctrl+F");
        r.Register("search.global", "Search All Accounts…", "Search", () => SetSection(AppSection.Search));
        r.Register("view.preview", "Toggle Message Pane", "View", Layout.TogglePreview);
        r.Register("view.folders", "Toggle Folder Pane", "View", Layout.ToggleFolders);
        r.Register("view.dock", "Toggle Activity Log", "View", Layout.ToggleDock);
        r.Register("view.console", "Show Log", "View", () => ShowDock(DockTabKind.Console));
        r.Register("view.sync", "Show Sync Activity", "View", () => ShowDock(DockTabKind.SyncActivity));
        // One layout command per preset value.
        foreach (var preset in Enum.GetValues<LayoutPreset>())
            r.Register($"layout.{preset}", $"Layout: {preset}", "View", () => Layout.ApplyPreset(preset));

        // Dynamic commands — computed on demand, cheap (no I/O).
        r.AddProvider(DraftCommands);
        // MoveCommands is rebuilt from the current message on each call, while DraftCommands
        // returns the cache filled by RefreshDraftCommandsAsync.
        r.AddProvider(MoveCommands);
    }

    /// <summary>
    /// The dialog result is not awaited, and the cancel button is hidden.
    /// </summary>
    public void ShowAbout() => _ = _dialogs.ConfirmAsync(
        "Welvarex Desktop",
        "A fast, private desktop mail client.\n" +
        "IMAP/SMTP · FMPX · offline-first · local full-text search.",
        "OK", showCancel: false);

    private IEnumerable<AppCommand> MoveCommands()
    {
        if (!HasSelection) return [];
        // Command ids embed the folder id, so each destination folder gets a distinct command.
        return MoveTargets().Select(f =>
            new AppCommand($"move.{f.Id}", "Move to: " + f.FullName, "Message", null,
                () => MoveAsync(f.Id)));
    }

    /// <summary>
    /// Empty until the first refresh, then replaced as a whole list on each refresh.
    /// </summary>
    private List<AppCommand> _draftCache = [];
    private IEnumerable<AppCommand> DraftCommands() => _draftCache;

    public async Task RefreshDraftCommandsAsync()
    {
        var drafts = await _drafts.GetAllAsync(CancellationToken.None);
        var accounts = (await _listAccounts.ExecuteAsync(CancellationToken.None)).Select(a => a.Account).ToList();
        // Each command captures the account list from refresh time, with all accounts and not only
        // those that can send. A blank subject shows as "(no subject)".
        _draftCache = drafts.Select(d =>
            new AppCommand($"draft.{d.Id}", "Open Draft: " + (string.IsNullOrWhiteSpace(d.Payload.Subject) ? "(no subject)" : d.Payload.Subject),
                "Drafts", null, () => OpenDraft(d, accounts))).ToList();
    }

    public void Dispose()
    {
        // Stopping services is left to ShutdownAsync; Dispose only releases these child objects.
        Accounts.Dispose();
        MessageList.Dispose();
        Status.Dispose();
        _reminders.Dispose();
        Toasts.Dispose();
    }
}
