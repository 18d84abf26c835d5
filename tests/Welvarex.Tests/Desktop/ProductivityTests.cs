using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Bootstrap;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Styles;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Views.Productivity;

namespace Welvarex.Tests.Desktop;

/// <summary>The contacts, calendar and tasks jobs through the view models the program's container builds.</summary>
[Collection(nameof(ControlsTests))]
public sealed class ProductivityTests : IAsyncDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("welvarex-prod-").FullName;
    private ServiceProvider? _provider;

    public ProductivityTests() => Environment.SetEnvironmentVariable("WELVAREX_DISABLE_UPDATES", "1");

    private async Task<ServiceProvider> StartAsync()
    {
        _provider = (ServiceProvider)AppBootstrapper.Build(dataDirectory: _dir);
        return await DataFolder.InitializedAsync(_provider);
    }

    public async ValueTask DisposeAsync()
    {
        if (_provider is not null) await _provider.DisposeAsync();
        DataFolder.Delete(_dir);
    }

    [Fact]
    public async Task A_contact_without_name_or_valid_address_is_refused_then_saved_in_its_group_with_extras_and_starred()
    {
        var provider = await StartAsync();
        var contacts = provider.GetRequiredService<ContactsViewModel>();
        await contacts.LoadAsync();
        contacts.FilterGroup = "Clients";
        contacts.Filter = ContactFilter.Group;
        contacts.New();
        Assert.Equal("Clients", contacts.Group);
        Assert.False(await contacts.SaveAsync());
        Assert.Equal("Enter a name or an e-mail address.", contacts.Error);

        contacts.Name = "Bob Stone";
        contacts.ExtraEmails.Add(new EditableText("bob@example.test"));
        contacts.ExtraEmails.Add(new EditableText("not an address"));
        Assert.False(await contacts.SaveAsync());
        contacts.ExtraEmails[1].Value = "bob@work.example";
        contacts.ExtraPhones.Add(new EditableText("+1 555 0102"));
        contacts.CustomFields.Add(new EditableField("Account", "A-1"));
        Assert.True(await contacts.SaveAsync());
        await contacts.ToggleFavoriteAsync(Assert.Single(contacts.Items));

        var reread = new ContactsViewModel(provider.GetRequiredService<IContactRepository>());
        await reread.LoadAsync();
        reread.Filter = ContactFilter.Favorites;
        var stored = Assert.Single(reread.Items);
        // A blank primary address takes the first extra one.
        Assert.Equal(("bob@example.test", "Clients"), (stored.Email, stored.Group));
        Assert.Equal(["bob@example.test", "bob@work.example"], stored.AllEmails);
        Assert.Equal(["+1 555 0102"], stored.AllPhones);
        Assert.Equal([("Account", "A-1")], stored.Fields);
    }

    [Fact]
    public async Task Quick_add_drag_resize_hide_and_calendar_delete_shape_the_days_shown()
    {
        var calendar = (await StartAsync()).GetRequiredService<CalendarViewModel>();
        await calendar.LoadAsync();
        var personal = Assert.Single(calendar.Calendars);
        var day = new DateTime(2030, 3, 14);
        calendar.Cursor = day;
        Assert.False(await calendar.QuickAddAsync("  "));
        Assert.True(await calendar.QuickAddAsync("Lunch 12:30"));
        Assert.True(await calendar.QuickAddAsync("Conference"));
        Assert.Equal([("Conference", true), ("Lunch", false)], calendar.OnDay(day).Select(o => (o.Event.Title, o.IsAllDay)));

        // Moving keeps the hour's length; the end handle never leaves less than 15 minutes.
        await calendar.MoveAsync(calendar.OnDay(day)[1], day.AddDays(1).AddHours(15));
        var moved = Assert.Single(calendar.OnDay(day.AddDays(1)));
        Assert.Equal((day.AddDays(1).AddHours(15), day.AddDays(1).AddHours(16)), (moved.Start, moved.End));
        await calendar.ResizeAsync(moved, day.AddDays(1).AddHours(15).AddMinutes(5));
        Assert.Equal(day.AddDays(1).AddHours(15.25), Assert.Single(calendar.OnDay(day.AddDays(1))).End);

        await calendar.SaveCalendarAsync(new CalendarInfo { Name = "Work", Color = "#E5534B" });
        await calendar.ToggleCalendarAsync(calendar.Calendars.Single(c => c.Id == personal.Id));
        Assert.Empty(calendar.OnDay(day));
        await calendar.DeleteCalendarAsync(calendar.Calendars.Single(c => c.Id == personal.Id));

        var reread = new CalendarViewModel(_provider!.GetRequiredService<ICalendarRepository>());
        await reread.LoadAsync();
        Assert.Equal(("Work", true), (Assert.Single(reread.Calendars).Name, reread.DefaultCalendar.IsDefault));
        Assert.Empty(reread.Events);
    }

    [Fact]
    public async Task Tasks_filter_by_view_and_priority_and_a_bulk_completed_daily_task_comes_back_tomorrow()
    {
        var tasks = (await StartAsync()).GetRequiredService<TasksViewModel>();
        await tasks.LoadAsync();
        Assert.False(await tasks.AddAsync());
        tasks.View = TaskView.Today;
        tasks.NewTitle = "Water plants";
        Assert.True(await tasks.AddAsync());
        var plants = Assert.Single(tasks.All);
        plants.Recurrence = Recurrence.Daily;
        await tasks.SetPriorityAsync(plants, TaskPriority.High);
        tasks.View = TaskView.Inbox;
        tasks.NewTitle = "Buy milk";
        tasks.NewDue = DateTime.Today.AddDays(3);
        await tasks.AddAsync();
        Assert.Equal((2, 1, 1), (tasks.InboxCount, tasks.TodayCount, tasks.UpcomingCount));
        tasks.PriorityFilter = (int)TaskPriority.High;
        Assert.Equal("Water plants", Assert.Single(tasks.Items).Title);

        tasks.SelectMode = true;
        tasks.ToggleSelected(plants.Id);
        await tasks.BulkCompleteAsync();
        Assert.Equal(1, tasks.CompletedCount);
        Assert.Contains(tasks.All, t => !t.IsDone && t.Title == "Water plants" && TaskDates.LocalDay(t) == DateTime.Today.AddDays(1));

        await tasks.MoveToColumnAsync(tasks.All.Single(t => t.Title == "Buy milk"), 1);
        await tasks.ClearCompletedAsync();
        Assert.Equal((0, 2), (tasks.CompletedCount, tasks.InboxCount));
        Assert.True(tasks.All.Single(t => t.Title == "Buy milk").InProgress);
    }

    [Fact]
    public Task Typing_in_the_tasks_search_box_filters_and_keeps_the_focus() => MailScreenTests.OnUi(async () =>
    {
        var shell = (await StartAsync()).GetRequiredService<MainWindowViewModel>();
        var app = Avalonia.Application.Current!;
        if (!app.Styles.OfType<FluentTheme>().Any()) { app.Styles.Add(new FluentTheme()); AppStyles.Install(app); }
        var window = new Window { Width = 1400, Height = 900, Content = new TasksView(shell) };
        window.Show();
        await shell.Tasks.LoadAsync();
        var search = window.GetVisualDescendants().OfType<SearchBox>().Single().Input;
        search.Focus();
        window.KeyTextInput("m");
        Dispatcher.UIThread.RunJobs();
        window.KeyTextInput("i");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("mi", search), (shell.Tasks.Search, window.FocusManager!.GetFocusedElement()));
        window.Close();
    });

    /// <summary>Clicked with the pointer, as a button takes the focus, on the program's themed notes view.</summary>
    [Fact]
    public Task Notes_toolbar_formats_the_selection_and_leaves_the_caret_after_a_new_marker() => MailScreenTests.OnUi(async () =>
    {
        var shell = (await StartAsync()).GetRequiredService<MainWindowViewModel>();
        var app = Avalonia.Application.Current!;
        if (!app.Styles.OfType<FluentTheme>().Any()) { app.Styles.Add(new FluentTheme()); AppStyles.Install(app); }
        var window = new Window { Width = 1400, Height = 900, Content = new NotesView(shell) };
        window.Show();
        await shell.Notes.LoadAsync();
        await shell.Notes.NewAsync();
        var body = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.AcceptsReturn);
        string Click(string tip, string text, int start, int end)
        {
            shell.Notes.Body = text;
            body.Focus();
            (body.SelectionStart, body.SelectionEnd) = (start, end);
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            var button = window.GetVisualDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == tip);
            var point = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
            return body.Text!;
        }

        Assert.Equal("**Weekly** plan", Click("Bold (Ctrl+B)", "Weekly plan", 0, 6));
        Assert.Equal("- one\n- two", Click("Bulleted list", "one\ntwo", 0, 7));
        Click("Bulleted list", "", 0, 0);
        window.KeyTextInput("x");
        Assert.Equal("- x", body.Text);
        window.Close();
    });
}
