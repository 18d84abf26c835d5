using Microsoft.Extensions.DependencyInjection;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Application.Services;
using Welvarex.Desktop.Bootstrap;
using Welvarex.Desktop.ViewModels;
using Welvarex.Infrastructure;
using Welvarex.Infrastructure.Database;
using Welvarex.Infrastructure.Repositories;
using Welvarex.Tests.Infrastructure;

namespace Welvarex.Tests.Desktop;

/// <summary>The view-model rules the shell's jobs rest on, through the container the program builds.</summary>
public sealed class ViewModelTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("welvarex-vm-").FullName;

    public ViewModelTests() => Environment.SetEnvironmentVariable("WELVAREX_DISABLE_UPDATES", "1");

    public void Dispose()
    {
        DataFolder.Delete(_dir);
    }

    /// <summary>Takes the server side of flag changes, so read and star need no mail server: each call, and the first
    /// one with its message ids.</summary>
    internal sealed class RecordedFlags : IMailActionService
    {
        public List<(MessageFlags Flag, bool Set, int Count)> Calls { get; } = [];
        public TaskCompletionSource<(MessageFlags, bool, Guid[])> Set { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task SetFlagAsync(IReadOnlyCollection<Guid> ids, MessageFlags flag, bool set, CancellationToken ct)
        { Calls.Add((flag, set, ids.Count)); Set.TrySetResult((flag, set, ids.ToArray())); return Task.CompletedTask; }
        public Task MoveAsync(IReadOnlyCollection<Guid> ids, Guid folderId, CancellationToken ct) => Task.CompletedTask;
        public Task DeleteAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct) => Task.CompletedTask;
        public Task MarkAllReadAsync(Guid folderId, CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>Ann's account on 127.0.0.1 port 1, without sync, its INBOX, and in it one message from Bob.</summary>
    internal static async Task<(Account Account, MailFolder Folder, Message Message)> SeedMessageAsync(IServiceProvider services, string subject)
    {
        var account = new Account { Email = "ann@example.org", ImapHost = "127.0.0.1", ImapPort = 1, SyncEnabled = false };
        await services.GetRequiredService<IAccountRepository>().SaveAsync(account, default);
        var folder = new MailFolder { AccountId = account.Id, FullName = "INBOX", Role = FolderRole.Inbox };
        await services.GetRequiredService<IFolderRepository>().SaveAsync(folder, default);
        var message = InfrastructureTests.NewMessage(account.Id, folder.Id, 1, subject, MessageFlags.None);
        await services.GetRequiredService<IMessageRepository>().SaveAsync(message, default);
        return (account, folder, message);
    }

    [Fact]
    public async Task Read_and_star_undo_per_message_redo_and_drive_command_availability()
    {
        var server = new RecordedFlags();
        var shell = AppBootstrapper.Build(s => s.AddSingleton<IMailActionService>(server), _dir).GetRequiredService<MainWindowViewModel>();
        bool Enabled(string id) => shell.Commands.Snapshot().Single(c => c.Id == id).IsEnabled;
        Assert.False(Enabled("edit.undo"));
        Assert.False(Enabled("compose.reply"));
        Assert.False(Enabled("tab.close"));

        var read = new Message { Flags = MessageFlags.Seen };
        var unread = new Message();
        shell.MessageList.SetSelectedRows([new MessageRowViewModel(read), new MessageRowViewModel(unread)]);
        await shell.ToggleReadAsync();
        await shell.ToggleStarAsync(unread);
        Assert.True(read.IsRead && unread.IsRead && unread.IsStarred);
        Assert.True(Enabled("edit.undo"));
        Assert.False(Enabled("edit.redo"));

        await shell.UndoAsync();
        await shell.UndoAsync();
        // Undoing "mark as read" gives each message back its own state.
        Assert.True(read.IsRead);
        Assert.False(unread.IsRead || unread.IsStarred);
        Assert.False(Enabled("edit.undo"));
        Assert.True(Enabled("edit.redo"));

        await shell.RedoAsync();
        Assert.True(unread.IsRead);
        await shell.ToggleStarAsync(read);
        Assert.False(shell.CanRedo);
        // Unstarring a mixed selection and undoing it gives each message back its own star.
        await shell.ToggleStarAsync();
        await shell.UndoAsync();
        Assert.True(read.IsStarred && !unread.IsStarred);
        Assert.Equal(
            [(MessageFlags.Seen, true, 2), (MessageFlags.Flagged, true, 1), (MessageFlags.Flagged, false, 1),
             (MessageFlags.Seen, true, 1), (MessageFlags.Seen, false, 1), (MessageFlags.Seen, true, 2), (MessageFlags.Flagged, true, 1),
             (MessageFlags.Flagged, false, 2), (MessageFlags.Flagged, true, 1), (MessageFlags.Flagged, false, 1)],
            server.Calls);
    }

    [Fact]
    public async Task A_message_tab_gets_a_capped_title_and_comes_back_on_the_next_start()
    {
        var provider = await DataFolder.InitializedAsync(AppBootstrapper.Build(dataDirectory: _dir));
        // Nothing listens on port 1, so the body fetch fails at once and the tab keeps its error.
        var (_, _, message) = await SeedMessageAsync(provider, "Quarterly figures for the northern region, final draft");

        var shell = provider.GetRequiredService<MainWindowViewModel>();
        await shell.InitializeAsync();
        await shell.OpenMessageTabAsync(message);
        Assert.Equal(message.Id, shell.ActiveTab.MessageId);
        Assert.Equal("Quarterly figures for the northern regi…", shell.ActiveTab.Title);
        // The open tabs are written in the background.
        var settings = provider.GetRequiredService<ISettingsStore>();
        await MailScreenTests.WaitFor(async () => (await settings.GetAsync("ui.tabs.v1"))?.Contains(message.Id.ToString()) == true);
        await shell.ShutdownAsync();
        shell.Dispose();
        await provider.DisposeAsync();

        await using var next = (ServiceProvider)AppBootstrapper.Build(dataDirectory: _dir);
        var restored = next.GetRequiredService<MainWindowViewModel>();
        await restored.InitializeAsync();
        Assert.Contains(restored.Tabs, t => t.IsMessage && t.MessageId == message.Id);
        await restored.ShutdownAsync();
        restored.Dispose();
    }

    [Fact]
    public async Task A_note_is_created_edited_trashed_and_restored_through_the_note_repository()
    {
        var factory = new SqliteConnectionFactory(new AppPaths(_dir));
        await new DatabaseInitializer(factory).InitializeAsync(default);
        var notes = new NotesViewModel(new NoteRepository(factory));
        await notes.LoadAsync();

        await notes.NewAsync();
        notes.Title = "Groceries";
        notes.Body = "- [ ] milk";
        await notes.SaveAsync();
        Assert.StartsWith("Saved ", notes.Status);
        var note = Assert.Single(notes.Items);

        notes.Body = "- [x] milk";
        await notes.FlushAsync();
        await notes.DeleteAsync();
        Assert.False(notes.HasOpenNote);
        Assert.Equal((0, 1), (notes.AllCount, notes.TrashCount));

        notes.Scope = NoteScope.Trash;
        notes.Selected = Assert.Single(notes.Items);
        await notes.RestoreAsync();

        var reread = new NotesViewModel(new NoteRepository(factory));
        await reread.LoadAsync();
        var stored = Assert.Single(reread.Items);
        Assert.Equal((note.Id, "Groceries", "- [x] milk", (DateTime?)null), (stored.Id, stored.Title, stored.Body, stored.DeletedUtc));
    }

    [Fact]
    public async Task Reminders_of_tasks_and_events_fire_once_in_their_window()
    {
        var factory = new SqliteConnectionFactory(new AppPaths(_dir));
        await new DatabaseInitializer(factory).InitializeAsync(default);
        var repository = new TaskRepository(factory);
        var calendar = new CalendarRepository(factory);
        await new TasksViewModel(repository).SaveNewAsync(new TaskItem { Title = "Water plants",
            DueUtc = TaskDates.ToUtc(DateTime.Today.AddDays(7), TimeSpan.FromHours(10)), HasDueTime = true, ReminderMinutes = 15 });

        // An event just after midnight reminds the evening before.
        var midnight = DateTime.Today.AddDays(8);
        var personal = new CalendarInfo { Name = "Personal" };
        await calendar.SaveCalendarAsync(personal, default);
        await calendar.SaveEventAsync(new CalendarEvent { CalendarId = personal.Id, Title = "Flight", StartUtc = CalendarViewModel.ToUtc(midnight.AddMinutes(10)),
            EndUtc = CalendarViewModel.ToUtc(midnight.AddHours(2)), ReminderMinutes = 30 }, default);
        var pump = new ReminderPump(repository, calendar, new ToastService(new EventBus()));
        var morning = DateTime.Today.AddDays(7).AddHours(9);
        Assert.Equal("Task reminder", Assert.Single(await pump.DueAsync(morning.AddMinutes(40), morning.AddMinutes(50))).Title);
        Assert.Empty(await pump.DueAsync(morning.AddMinutes(40), morning.AddMinutes(50)));
        Assert.Empty(await pump.DueAsync(morning.AddMinutes(45), morning.AddMinutes(60)));
        Assert.Equal("Event reminder", Assert.Single(await pump.DueAsync(midnight.AddMinutes(-30), midnight.AddMinutes(-15))).Title);
    }
}
