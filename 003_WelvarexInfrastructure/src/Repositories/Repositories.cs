/*
 * Stores tasks, notes, calendars and calendar events in SQLite through Dapper, with one repository
 * per area. Each method opens its own connection from the factory, runs one command and disposes
 * the connection before returning. Reads load rows into private row classes holding text, integer
 * and real columns, then convert them to domain entities with DbConvert, and writes convert back
 * through DbConvert.ToDb. Every save is an upsert keyed on Id, so one call both creates and
 * updates, and several saves stamp times on the caller's object before writing.
 */
using System.Text.Json;
using Dapper;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Database;

namespace Welvarex.Infrastructure.Repositories;

public sealed class TaskRepository(ISqliteConnectionFactory factory) : ITaskRepository
{
    /// <summary>
    /// With includeDone false, only open tasks are returned. Ordering puts open tasks before done
    /// ones. Within each group, dated tasks come before undated ones, because (DueUtc IS NULL) is 0
    /// for them, then by the stored DueUtc, SortOrder and CreatedUtc. For example, open task A with
    /// a due date, open task B without one and done task C come back as A, B, C.
    /// </summary>
    public async Task<IReadOnlyList<TaskItem>> ListAsync(bool includeDone, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            "SELECT * FROM Tasks WHERE IsDone = 0 OR @IncludeDone = 1\r\n" +
            " ORDER BY IsDone, (DueUtc IS NULL), DueUtc, SortOrder, CreatedUtc",
            new { IncludeDone = includeDone ? 1 : 0 }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => new TaskItem
        {
            Id = Guid.Parse(r.Id),
            Title = r.Title,
            Notes = r.Notes,
            DueUtc = DbConvert.FromDbNullable(r.DueUtc),
            HasDueTime = r.HasDueTime != 0,
            IsDone = r.IsDone != 0,
            CreatedUtc = DbConvert.FromDb(r.CreatedUtc),
            CompletedUtc = DbConvert.FromDbNullable(r.CompletedUtc),
            Priority = (TaskPriority)Math.Clamp((int)r.Priority, 0, 3),
            ListName = r.ListName,
            InProgress = r.InProgress != 0,
            ReminderMinutes = r.ReminderMinutes is { } rm ? (int?)rm : null,
            Recurrence = (Recurrence)(int)r.Recurrence,
            SortOrder = r.SortOrder
        }).ToList();
    }

    public async Task SaveAsync(TaskItem task, CancellationToken cancellationToken)
    {
        // Keeps the completion time in step with IsDone and mutates the caller's object. A done
        // task keeps its existing CompletedUtc or gets the current time. Reopening a task clears
        // it, so completing it again records a new time.
        task.CompletedUtc = task.IsDone ? task.CompletedUtc ?? DateTime.UtcNow : null;
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // CreatedUtc is written on insert but is absent from the update list, so saving an
        // existing task keeps its first creation time.
        await connection.ExecuteAsync(new CommandDefinition(
            "INSERT INTO Tasks (Id, Title, Notes, DueUtc, HasDueTime, IsDone, CreatedUtc, CompletedUtc, Priority, ListName, InProgress, ReminderMinutes, Recurrence, SortOrder)\r\n" +
            "VALUES (@Id, @Title, @Notes, @DueUtc, @HasDueTime, @IsDone, @CreatedUtc, @CompletedUtc, @Priority, @ListName, @InProgress, @ReminderMinutes, @Recurrence, @SortOrder)\r\n" +
            "ON CONFLICT(Id) DO UPDATE SET Title = excluded.Title, Notes = excluded.Notes, DueUtc = excluded.DueUtc, HasDueTime = excluded.HasDueTime, IsDone = excluded.IsDone,\r\n" +
            "    CompletedUtc = excluded.CompletedUtc, Priority = excluded.Priority, ListName = excluded.ListName, InProgress = excluded.InProgress,\r\n" +
            "    ReminderMinutes = excluded.ReminderMinutes, Recurrence = excluded.Recurrence, SortOrder = excluded.SortOrder",
            new
            {
                Id = DbConvert.ToDb(task.Id),
                task.Title,
                task.Notes,
                DueUtc = DbConvert.ToDb(task.DueUtc),
                HasDueTime = DbConvert.ToDb(task.HasDueTime),
                IsDone = DbConvert.ToDb(task.IsDone),
                CreatedUtc = DbConvert.ToDb(task.CreatedUtc),
                CompletedUtc = DbConvert.ToDb(task.CompletedUtc),
                Priority = (int)task.Priority,
                task.ListName,
                InProgress = DbConvert.ToDb(task.InProgress),
                task.ReminderMinutes,
                Recurrence = (int)task.Recurrence,
                task.SortOrder
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Deleting an Id that is not present affects no rows and raises no error.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM Tasks WHERE Id = @Id", new { Id = DbConvert.ToDb(id) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Mirrors the Tasks columns as Dapper reads them by name: booleans as 0/1 longs, times as the
    /// text DbConvert produces, and SortOrder as a double.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Notes { get; set; } = "";
        public string? DueUtc { get; set; }
        public long HasDueTime { get; set; }
        public long IsDone { get; set; }
        public string CreatedUtc { get; set; } = "";
        public string? CompletedUtc { get; set; }
        public long Priority { get; set; } = 1;
        public string ListName { get; set; } = "";
        public long InProgress { get; set; }
        public long? ReminderMinutes { get; set; }
        public long Recurrence { get; set; }
        public double SortOrder { get; set; }
    }
}

/// <summary>
/// Persists notes; lists come back with the most recently updated first.
/// </summary>
public sealed class NoteRepository(ISqliteConnectionFactory factory) : INoteRepository
{
    public async Task<IReadOnlyList<Note>> ListAsync(CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Returns every row, including archived notes and those with DeletedUtc set; any filtering
        // is left to callers.
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            "SELECT * FROM Notes ORDER BY UpdatedUtc DESC", cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => new Note
        {
            Id = Guid.Parse(r.Id),
            Title = r.Title,
            Body = r.Body,
            CreatedUtc = DbConvert.FromDb(r.CreatedUtc),
            UpdatedUtc = DbConvert.FromDb(r.UpdatedUtc),
            Folder = r.Folder,
            IsFavorite = r.IsFavorite != 0,
            IsArchived = r.IsArchived != 0,
            DeletedUtc = DbConvert.FromDbNullable(r.DeletedUtc)
        }).ToList();
    }

    public async Task SaveAsync(Note note, CancellationToken cancellationToken)
    {
        // Every save, even one with no changes, sets UpdatedUtc to now on the caller's object,
        // which moves the note to the top of ListAsync.
        note.UpdatedUtc = DateTime.UtcNow;
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // As with tasks, CreatedUtc is kept from the first insert because the update list leaves
        // it out.
        await connection.ExecuteAsync(new CommandDefinition(
            "INSERT INTO Notes (Id, Title, Body, CreatedUtc, UpdatedUtc, Folder, IsFavorite, IsArchived, DeletedUtc)\r\n" +
            "VALUES (@Id, @Title, @Body, @CreatedUtc, @UpdatedUtc, @Folder, @IsFavorite, @IsArchived, @DeletedUtc)\r\n" +
            "ON CONFLICT(Id) DO UPDATE SET Title = excluded.Title, Body = excluded.Body, UpdatedUtc = excluded.UpdatedUtc,\r\n" +
            "    Folder = excluded.Folder, IsFavorite = excluded.IsFavorite, IsArchived = excluded.IsArchived, DeletedUtc = excluded.DeletedUtc",
            new
            {
                Id = DbConvert.ToDb(note.Id),
                note.Title,
                note.Body,
                CreatedUtc = DbConvert.ToDb(note.CreatedUtc),
                UpdatedUtc = DbConvert.ToDb(note.UpdatedUtc),
                note.Folder,
                IsFavorite = DbConvert.ToDb(note.IsFavorite),
                IsArchived = DbConvert.ToDb(note.IsArchived),
                DeletedUtc = DbConvert.ToDb(note.DeletedUtc)
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the row outright, unlike setting DeletedUtc, which keeps the note and only marks it.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM Notes WHERE Id = @Id", new { Id = DbConvert.ToDb(id) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Column-shaped form of a Notes row, with 0/1 longs for flags and DbConvert text for times.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public string CreatedUtc { get; set; } = "";
        public string UpdatedUtc { get; set; } = "";
        public string Folder { get; set; } = "";
        public long IsFavorite { get; set; }
        public long IsArchived { get; set; }
        public string? DeletedUtc { get; set; }
    }
}

/// <summary>
/// Persists calendars and their events; events refer to a calendar through CalendarId.
/// </summary>
public sealed class CalendarRepository(ISqliteConnectionFactory factory) : ICalendarRepository
{
    public async Task<IReadOnlyList<CalendarInfo>> ListCalendarsAsync(CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Default calendars come first, then the rest by name, ignoring case. So "beta", "Alpha"
        // and a default "Work" list as Work, Alpha, beta.
        var rows = await connection.QueryAsync<CalendarRow>(new CommandDefinition(
            "SELECT * FROM Calendars ORDER BY IsDefault DESC, Name COLLATE NOCASE", cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => new CalendarInfo
        {
            Id = Guid.Parse(r.Id),
            Name = r.Name,
            Color = r.Color,
            IsVisible = r.IsVisible != 0,
            IsDefault = r.IsDefault != 0
        }).ToList();
    }

    /// <summary>
    /// Writes only this calendar's row; the IsDefault flags of other calendars are not changed
    /// here.
    /// </summary>
    public async Task SaveCalendarAsync(CalendarInfo calendar, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "INSERT INTO Calendars (Id, Name, Color, IsVisible, IsDefault) VALUES (@Id, @Name, @Color, @IsVisible, @IsDefault)\r\n" +
            "ON CONFLICT(Id) DO UPDATE SET Name = excluded.Name, Color = excluded.Color, IsVisible = excluded.IsVisible, IsDefault = excluded.IsDefault",
            new
            {
                Id = DbConvert.ToDb(calendar.Id),
                calendar.Name,
                calendar.Color,
                IsVisible = DbConvert.ToDb(calendar.IsVisible),
                IsDefault = DbConvert.ToDb(calendar.IsDefault)
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task DeleteCalendarAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The command removes the calendar's events before the calendar itself, so no stored event
        // is left pointing at a missing CalendarId.
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM CalendarEvents WHERE CalendarId = @Id; DELETE FROM Calendars WHERE Id = @Id",
            new { Id = DbConvert.ToDb(id) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<CalendarEvent>> ListEventsAsync(CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Returns events from all calendars, hidden ones included, ordered by the stored StartUtc
        // value.
        var rows = await connection.QueryAsync<EventRow>(new CommandDefinition(
            "SELECT * FROM CalendarEvents ORDER BY StartUtc", cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => new CalendarEvent
        {
            Id = Guid.Parse(r.Id),
            CalendarId = Guid.Parse(r.CalendarId),
            Title = r.Title,
            Description = r.Description,
            Location = r.Location,
            StartUtc = DbConvert.FromDb(r.StartUtc),
            EndUtc = DbConvert.FromDb(r.EndUtc),
            IsAllDay = r.IsAllDay != 0,
            Recurrence = (Recurrence)(int)r.Recurrence,
            ReminderMinutes = r.ReminderMinutes is { } rm ? (int?)rm : null,
            UpdatedUtc = DbConvert.FromDb(r.UpdatedUtc),
            Color = r.Color
        }).ToList();
    }

    public async Task SaveEventAsync(CalendarEvent e, CancellationToken cancellationToken)
    {
        // Stamps the caller's event with the save time before writing, so the object matches the
        // stored row.
        e.UpdatedUtc = DateTime.UtcNow;
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // CalendarId is part of the update list, so saving an existing event under another
        // calendar moves it there.
        await connection.ExecuteAsync(new CommandDefinition(
            "INSERT INTO CalendarEvents (Id, CalendarId, Title, Description, Location, StartUtc, EndUtc, IsAllDay, Recurrence, ReminderMinutes, UpdatedUtc, Color)\r\n" +
            "VALUES (@Id, @CalendarId, @Title, @Description, @Location, @StartUtc, @EndUtc, @IsAllDay, @Recurrence, @ReminderMinutes, @UpdatedUtc, @Color)\r\n" +
            "ON CONFLICT(Id) DO UPDATE SET CalendarId = excluded.CalendarId, Title = excluded.Title, Description = excluded.Description, Location = excluded.Location,\r\n" +
            "    StartUtc = excluded.StartUtc, EndUtc = excluded.EndUtc, IsAllDay = excluded.IsAllDay, Recurrence = excluded.Recurrence,\r\n" +
            "    ReminderMinutes = excluded.ReminderMinutes, UpdatedUtc = excluded.UpdatedUtc, Color = excluded.Color",
            new
            {
                Id = DbConvert.ToDb(e.Id),
                CalendarId = DbConvert.ToDb(e.CalendarId),
                e.Title,
                e.Description,
                e.Location,
                StartUtc = DbConvert.ToDb(e.StartUtc),
                EndUtc = DbConvert.ToDb(e.EndUtc),
                IsAllDay = DbConvert.ToDb(e.IsAllDay),
                Recurrence = (int)e.Recurrence,
                e.ReminderMinutes,
                UpdatedUtc = DbConvert.ToDb(e.UpdatedUtc),
                e.Color
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes a single event; the calendar row and its other events are untouched.
    /// </summary>
    public async Task DeleteEventAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM CalendarEvents WHERE Id = @Id", new { Id = DbConvert.ToDb(id) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Column-shaped form of a Calendars row; IsVisible and IsDefault are stored as 0/1.
    /// </summary>
    private sealed class CalendarRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Color { get; set; } = "#65B5A6";
        public long IsVisible { get; set; }
        public long IsDefault { get; set; }
    }

    /// <summary>
    /// Column-shaped form of a CalendarEvents row, with DbConvert text for times and a nullable
    /// long for the optional reminder.
    /// </summary>
    private sealed class EventRow
    {
        public string Id { get; set; } = "";
        public string CalendarId { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Location { get; set; } = "";
        public string StartUtc { get; set; } = "";
        public string EndUtc { get; set; } = "";
        public long IsAllDay { get; set; }
        public long Recurrence { get; set; }
        public long? ReminderMinutes { get; set; }
        public string UpdatedUtc { get; set; } = "";
        public string Color { get; set; } = "";
    }
}
