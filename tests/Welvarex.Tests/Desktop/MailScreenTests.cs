/*
 * Drives the mail screens end to end through the shell view model that the program's own container
 * builds, with a recording dialog service in place of windows. Each test gets a fresh fixture and
 * shell from InitializeAsync, runs its steps on the headless UI thread through OnUi, and polls
 * with Until for results that the view models post in the background. Server state is read back
 * through MailFixture to check what a screen action did to real mailboxes. DisposeAsync shuts the
 * shell down before the fixture, so nothing syncs against a mailbox that is gone.
 */
using MailKit;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Welvarex.Application.UseCases.Accounts;
using Welvarex.Application.UseCases.Messages;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Bootstrap;
using Welvarex.Desktop.ViewModels;
using Welvarex.Tests.Mail;

namespace Welvarex.Tests.Desktop;

/// <summary>
/// The mail screens' jobs through the view models as the program joins them (AppBootstrapper, shell
/// started), against the mail stand-ins, on the headless UI thread. Windows are the one stand-in: the
/// dialog service answers as each test tells it. Serial with the other UI tests, so apart from the
/// mail tests that share alice's mailbox.
/// </summary>
[Collection(nameof(ControlsTests))]
public sealed class MailScreenTests : IAsyncLifetime
{
    /// <summary>
    /// Registered as the IDialogService singleton, so every dialog a view model opens reaches this
    /// object; tests set its answers before the call that asks.
    /// </summary>
    private readonly Screens _screens = new();
    private MailFixture _m = null!;
    private MainWindowViewModel _shell = null!;
    /// <summary>
    /// Completes on the first "IDLE" connection status; continuations run asynchronously so the
    /// waiting test does not resume inside the event bus's publish call.
    /// </summary>
    private readonly TaskCompletionSource _idle = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IDisposable? _idleWatch;

    public async Task InitializeAsync()
    {
        // Set before Build, so the variable is already present while the container and the shell
        // start.
        Environment.SetEnvironmentVariable("WELVAREX_DISABLE_UPDATES", "1");
        // The fixture supplies the data directory, and Build's configuration callback swaps in the
        // recording dialog service.
        _m = await MailFixture.CreateAsync(dir => AppBootstrapper.Build(s => s.AddSingleton<IDialogService>(_screens), dir));
        // Subscribed before the shell starts so the push session's first IDLE report cannot be
        // missed; the settings test waits on it.
        _idleWatch = _m.Get<IEventBus>().Subscribe<ConnectionStatusEvent>(e => { if (e.Detail == "IDLE") _idle.TrySetResult(); });
        // The shell is resolved and started on the UI thread because its view models post their
        // updates there.
        await OnUi(async () =>
        {
            _shell = _m.Get<MainWindowViewModel>();
            await _shell.InitializeAsync();
        });
    }

    public async Task DisposeAsync()
    {
        // Stops watching first, then shuts the shell down on the UI thread, and only then disposes
        // the fixture, whose mailboxes the shell may still be using.
        _idleWatch?.Dispose();
        await OnUi(() => _shell.ShutdownAsync());
        await _m.DisposeAsync();
    }

    [Fact]
    public Task Account_sync_fills_the_tree_the_list_the_activity_dock_and_the_log() => OnUi(async () =>
    {
        var account = _shell.Accounts.Accounts.Single();
        // The tree lists the six role folders in this fixed order right after start-up.
        Assert.Equal(["Inbox", "Drafts", "Sent", "Archive", "Spam", "Trash"], account.Folders.Select(f => f.Name));
        _shell.Accounts.SelectFolder(Folder(FolderRole.Inbox));
        // Appended on the server after start-up, so it only reaches the list through the syncs
        // below.
        await MailFixture.AppendAsync("Quarterly numbers");

        await _shell.Accounts.SyncAsync(account);
        await _shell.SyncAllAsync();

        // The list fills in the background after a sync, so this polls rather than reading it at
        // once.
        await Until(() => _shell.MessageList.Items.Any(r => r.Message.Subject == "Quarterly numbers"));
        // "never" is the dock's text for an account that has not synchronised yet.
        Assert.NotEqual("never", _shell.Dock.SyncActivity.Accounts.Single().LastSync);
        // The console line carries the account id, which ties it to this account.
        await Until(() => _shell.Dock.Console.Lines.Any(l => l.Text.Contains($"{_m.Account.Id} synchronised")));
    });

    [Fact]
    public Task Message_list_filters_the_preview_counts_blocked_images_and_search_opens_a_tab() => OnUi(async () =>
    {
        await MailFixture.AppendAsync("Plain hello");
        await MailFixture.AppendAsync("With figures", attachment: true);
        await _m.SyncAsync();
        _shell.Accounts.SelectFolder(Folder(FolderRole.Inbox));
        // Only the two appended messages are in the inbox, so the count shows the list has caught
        // up.
        await Until(() => _shell.MessageList.Items.Count == 2);

        // Filters apply in the background; only the message appended with an attachment stays.
        _shell.MessageList.WithAttachmentsOnly = true;
        await Until(() => _shell.MessageList.Items.Count == 1);
        _shell.MessageList.ClearFilters();
        await Until(() => _shell.MessageList.Items.Count == 2);
        await _shell.Preview.ShowAsync(_shell.MessageList.Items.Single(r => r.Message.Subject == "Plain hello").Id);
        Assert.True(_shell.Preview.HasHtml);
        // The preview counts the remote images it kept out; the test expects one for this message.
        Assert.Equal(1, _shell.Preview.BlockedImages);

        // The query mixes sender and attachment operators with a free word, and only "With
        // figures" matches all three.
        _shell.Dock.Search.Query = "from:bob has:attachment figures";
        await _shell.Dock.Search.RunAsync();
        _shell.Dock.Search.Open(_shell.Dock.Search.Results.Single());
        // Opening a result opens a message tab whose title is the subject.
        await Until(() => _shell.ActiveTab is { IsMessage: true, Title: "With figures" });
    });

    /// <summary>The shell finds the target folder by its role in the tree; the store's moves are the mail tests' part.</summary>
    [Fact]
    public Task Archive_and_spam_go_to_the_folders_of_their_role_and_undo_takes_a_star_back_on_the_server() => OnUi(async () =>
    {
        foreach (var subject in new[] { "Keep", "Old news", "Offer" }) await MailFixture.AppendAsync(subject);
        // The fixture's sync result is indexed by subject, which the calls below use to pick
        // messages.
        var mail = await _m.SyncAsync();

        await _shell.ToggleStarAsync(mail["Keep"]);
        // Undo reverses the star, so the server's Flagged flag must be clear again afterwards.
        await _shell.UndoAsync();
        await _shell.ArchiveAsync(mail["Old news"]);
        await _shell.MoveToSpamAsync(mail["Offer"]);

        var server = await MailFixture.ServerAsync("alice");
        Assert.False(server["Keep"].Flags.HasFlag(MailKit.MessageFlags.Flagged));
        // The tree calls the folder "Spam" while the server's folder is "Junk", so the target is
        // found by its role, not its name.
        Assert.Equal(["INBOX", "Archive", "Junk"], new[] { "Keep", "Old news", "Offer" }.Select(s => server[s].Folder));
    });

    [Fact]
    public Task Compose_refuses_no_recipient_and_oversize_files_sends_and_a_discarded_draft_is_gone() => OnUi(async () =>
    {
        await _shell.ComposeAsync();
        // OpenCompose only records the view model, so the test drives the compose screen through
        // it directly.
        var compose = _screens.Composed.Single();
        compose.Subject = "Plan";
        Assert.False(await compose.SendAsync());
        Assert.Equal("Add at least one recipient.", compose.Error);
        var big = Path.Combine(Path.GetTempPath(), $"welvarex-big-{Guid.NewGuid():N}.bin");
        // 26 MB of zeros is over the 25 MB limit in the expected error.
        File.WriteAllBytes(big, new byte[26 * 1024 * 1024]);
        // PickFilesAsync returns this list, so AttachFilesAsync receives the big file as if the
        // user had picked it.
        _screens.Picked = [big];
        await compose.AttachFilesAsync();
        File.Delete(big);
        // The refused file is not kept, so the attachment count stays 0.
        Assert.Equal(("Attachments exceed the 25 MB limit.", 0), (compose.Error, compose.Attachments.Count));

        compose.To = "Bob <bob@example.test>";
        Assert.True(await compose.SendAsync());
        // Syncs so alice's copy in Sent is on the server before both mailboxes are read.
        await _shell.SyncAllAsync();
        Assert.Equal("INBOX", (await MailFixture.ServerAsync("bob"))["Plan"].Folder);
        Assert.Equal("Sent", (await MailFixture.ServerAsync("alice"))["Plan"].Folder);

        await _shell.ComposeAsync();
        // The second compose window, since the first one above is still recorded at index 0.
        var draft = _screens.Composed[1];
        draft.Subject = "Half done";
        // Saved to the local store only, then changed again so that closing has unsaved edits to
        // ask about.
        await draft.SaveDraftAsync(toServer: false);
        draft.Body = "more";
        _screens.SaveChoice = ConfirmChoice.Discard;
        // Answering Discard lets the window close and leaves no stored draft, even though one was
        // saved earlier.
        Assert.True(await draft.ConfirmCloseAsync());
        Assert.Empty(await _m.Get<DraftUseCases>().GetAllAsync(default));
    });

    [Fact]
    public Task Compose_refuses_a_bad_address_beside_a_good_one_and_keeps_what_was_typed() => OnUi(async () =>
    {
        await _shell.ComposeAsync();
        var compose = _screens.Composed.Single();
        (compose.Subject, compose.To) = ("Plan", "bob@example.test; not-an-address");

        Assert.False(await compose.SendAsync());
        // The error names only the bad entry, and the To text is left as typed so the user can
        // correct it.
        Assert.Equal(("Invalid recipient: not-an-address", "bob@example.test; not-an-address"), (compose.Error, compose.To));
    });

    [Fact]
    public Task Attachments_save_and_warn_and_messages_export_as_eml_and_mbox_and_the_sender_joins_contacts() => OnUi(async () =>
    {
        var body = new BodyBuilder { TextBody = "files" };
        body.Attachments.Add("notes.txt", "line one"u8.ToArray(), new ContentType("text", "plain"));
        body.Attachments.Add("setup.exe", "MZ"u8.ToArray(), new ContentType("application", "octet-stream"));
        var mime = new MimeMessage { Subject = "Files", Body = body.ToMessageBody() };
        mime.From.Add(new MailboxAddress("Bob Builder", "bob@example.test"));
        // Appended straight through an IMAP client so the message keeps its exact MIME parts, then
        // synced into the app.
        using (var client = await MailFixture.ConnectAsync("alice")) await client.Inbox.AppendAsync(mime);
        var message = (await _m.SyncAsync())["Files"];
        await _shell.Preview.ShowAsync(message.Id);
        var (text, exe) = (_shell.Preview.Attachments.Single(a => a.Name == "notes.txt"), _shell.Preview.Attachments.Single(a => a.Name == "setup.exe"));
        var dir = Directory.CreateTempSubdirectory("welvarex-export-").FullName;

        // The executable is flagged dangerous and cannot be viewed in the app, while the text file
        // can.
        Assert.True(exe.IsDangerous && !exe.CanView && text.CanView);
        // The decoded size, not that of the base64 text.
        Assert.Equal("2 B", exe.SizeText);
        // With confirmation refused, opening the dangerous file does nothing and nothing is
        // recorded as opened.
        _screens.Confirm = false;
        await exe.OpenAsync();
        Assert.Empty(_screens.Opened);
        // PickSaveFileAsync returns SavePath, so setting it chooses where the next save or export
        // writes.
        _screens.SavePath = Path.Combine(dir, "notes.txt");
        await text.SaveAsAsync();
        Assert.Equal("line one", File.ReadAllText(_screens.SavePath));
        // A UTF-8 text past the 2 MB shown is cut inside a letter and still reads as UTF-8.
        File.WriteAllText(_screens.SavePath, "a" + new string('я', 1_100_000));
        Assert.StartsWith("aяя", Welvarex.Desktop.Documents.DocumentReader.Read(_screens.SavePath, "notes.txt", "text/plain").Text);
        _screens.SavePath = Path.Combine(dir, "files.eml");
        await _shell.Preview.ExportMessageAsync();
        // The .eml export keeps both attachments under their file names.
        Assert.Equal(["notes.txt", "setup.exe"], (await MimeMessage.LoadAsync(_screens.SavePath)).Attachments.Select(a => a.ContentDisposition.FileName));
        _screens.SavePath = Path.Combine(dir, "inbox.mbox");
        await _shell.Preview.ExportFolderAsync();
        // An mbox file starts each message with a "From " line, so exactly one such line means one
        // message was exported from the folder.
        Assert.Single(File.ReadAllLines(_screens.SavePath), l => l.StartsWith("From ", StringComparison.Ordinal));
        await _shell.Preview.AddToAddressBookAsync();
        // The sender's display name is stored with the contact, found by its address.
        Assert.Equal("Bob Builder", (await _m.Get<IContactRepository>().ListAsync("bob@example.test", default)).Single().Name);
        Directory.Delete(dir, recursive: true);
    });

    /// <summary>The notify switch counts for mail the running push session sees next, without a restart.</summary>
    [Fact]
    public Task Account_settings_keep_name_and_switches_new_mail_follows_them_and_remove_asks_first() => OnUi(async () =>
    {
        // Keyed by subject; each entry is completed with the event's notification switch, and
        // other subjects are ignored because GetValueOrDefault gives null for them.
        var arrived = new Dictionary<string, TaskCompletionSource<bool>> { ["Before"] = new(), ["After"] = new() };
        using var watch = _m.Get<IEventBus>().Subscribe<NewMessagesEvent>(e =>
            { foreach (var m in e.Messages) arrived.GetValueOrDefault(m.Subject)?.TrySetResult(e.NotificationsEnabled); });
        // Mail that arrives once the push session is up; then that session is idling when the switches change.
        await _idle.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await MailFixture.AppendAsync("Before");
        Assert.True(await arrived["Before"].Task.WaitAsync(TimeSpan.FromSeconds(30)));
        // A short pause so the push session is idling again before the switches change.
        await Task.Delay(500);
        var settings = _m.Get<SettingsViewModel>();
        await settings.LoadAsync();
        var row = settings.Accounts.Single();
        (row.DisplayName, row.NotificationsEnabled) = (" Work ", false);
        // The name is saved trimmed: " Work " is read back as "Work" below.
        await settings.SaveAccountAsync(row);
        // The settings page lists folders by their server names, so the inbox is "INBOX" here.
        var inbox = (await settings.LoadFoldersAsync(_m.Account.Id)).Single(f => f.Name == "INBOX");
        inbox.NotificationsEnabled = false;
        await settings.SaveFolderAsync(inbox);

        await MailFixture.AppendAsync("After");
        // "After" still arrives, but the event reports notifications off, without restarting the
        // push session.
        Assert.False(await arrived["After"].Task.WaitAsync(TimeSpan.FromSeconds(30)));
        var stored = (await _m.Get<ListAccountsUseCase>().ExecuteAsync()).Single();
        Assert.Equal(("Work", false), (stored.Account.DisplayName, stored.Folders.Single(f => f.Role == FolderRole.Inbox).NotificationsEnabled));

        _screens.Confirm = false;
        // With confirmation refused the account stays; the next removal, confirmed, deletes it.
        await _shell.Accounts.RemoveAsync(_shell.Accounts.Accounts.Single());
        Assert.Single(await _m.Get<ListAccountsUseCase>().ExecuteAsync());
        _screens.Confirm = true;
        await _shell.Accounts.RemoveAsync(_shell.Accounts.Accounts.Single());
        Assert.Empty(await _m.Get<ListAccountsUseCase>().ExecuteAsync());
    });

    /// <summary>
    /// Picks the single account's folder node by role, not by name.
    /// </summary>
    private FolderNodeViewModel Folder(FolderRole role) => _shell.Accounts.Accounts.Single().Folders.Single(f => f.Folder.Role == role);

    /// <summary>Runs a job on the headless UI thread, where the view models post their updates.</summary>
    internal static Task OnUi(Func<Task> job) => ControlsTests.Session.Dispatch(async () => { await job(); return 0; }, CancellationToken.None);

    /// <summary>
    /// Polls up to 200 × 50 ms, about 10 seconds, then asserts, so a condition that never holds
    /// fails here.
    /// </summary>
    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>Polls up to 100 × 50 ms for what is written in the background; asserts nothing, the caller's next steps tell.</summary>
    internal static async Task WaitFor(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(50);
    }

    /// <summary>The windows: answers questions as the test sets them and records what would open.</summary>
    internal sealed class Screens : IDialogService
    {
        /// <summary>
        /// Defaults: confirm dialogs answer yes and the save-or-discard question answers Cancel.
        /// </summary>
        public bool Confirm = true;
        public ConfirmChoice SaveChoice = ConfirmChoice.Cancel;
        public string? SavePath;
        public IReadOnlyList<string> Picked = [];
        public List<ComposeViewModel> Composed { get; } = [];
        public List<string> Opened { get; } = [];

        public Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK", bool danger = false, bool destructive = false, bool showCancel = true) => Task.FromResult(Confirm);
        public Task<ConfirmChoice> ConfirmSaveAsync(string title, string message) => Task.FromResult(SaveChoice);
        public Task<string?> PickSaveFileAsync(string suggestedName) => Task.FromResult(SavePath);
        public Task<IReadOnlyList<string>> PickFilesAsync(string title) => Task.FromResult(Picked);
        /// <summary>
        /// Records each compose window so a test can reach its view model by index.
        /// </summary>
        public void OpenCompose(ComposeViewModel viewModel) => Composed.Add(viewModel);
        /// <summary>
        /// Viewer, external open and open-with all record the path instead of showing anything.
        /// </summary>
        public void ShowAttachmentViewer(string path, string fileName, string contentType, Action saveAs, Action openExternal) => Opened.Add(path);
        public void OpenExternal(string target) => Opened.Add(target);
        public void OpenWith(string path) => Opened.Add(path);
        /// <summary>
        /// The remaining dialogs are no-ops, or answer false, null or a completed task.
        /// </summary>
        public void OpenAccountWizard(string? email = null) { }
        public void OpenSettings(string? page = null) { }
        public void ShowSource(string title, string source, string suggestedFileName) { }
        public Task<bool> ShowDomainRenewAsync(Account account) => Task.FromResult(false);
        public Task ShowSecurityAsync(Account account) => Task.CompletedTask;
        public Task<bool> ShowPasswordRecoveryAsync(string login, string host, int port) => Task.FromResult(false);
        public Task<string?> ShowRegistrationAsync(string host, int port) => Task.FromResult<string?>(null);
        public void ShowLoginApproval(LoginApprovalRequest request) { }
        public Task ShowUpdateAsync() => Task.CompletedTask;
        public void Quit() { }
        public Task<bool> ShowPremiumPurchaseAsync(Account account) => Task.FromResult(false);
        public Task ShowManageFoldersAsync(Guid accountId) => Task.CompletedTask;
    }
}
