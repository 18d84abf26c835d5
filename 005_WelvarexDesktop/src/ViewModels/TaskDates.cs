using Welvarex.Core.Entities;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Task date framing. Due dates are shown in LOCAL time: what someone wants
/// from "3pm Friday" is 3pm wherever they are, not 3pm UTC.
/// </summary>
public static class TaskDates
{
    /// <summary>The reminder choices offered, in minutes. 0 = at the due time.</summary>
    public static readonly int?[] ReminderChoices = [null, 0, 5, 15, 30, 60, 1440];

    /// <summary>How a due date reads: "Today", "Tomorrow", a weekday, then a date.</summary>
    public static string Describe(TaskItem task, DateTime? now = null)
    {
        if (task.DueUtc is not { } dueUtc)
            return string.Empty;

        var due = dueUtc.ToLocalTime();
        var today = (now ?? DateTime.Now).Date;

        // This counts local calendar days, not elapsed time: a task due at 23:30 is "Yesterday" at
        // 00:10 the next day. Two to six days ahead show a weekday, and anything else shows a
        // date.
        var word = (due.Date - today).Days switch
        {
            0 => "Today",
            1 => "Tomorrow",
            -1 => "Yesterday",
            > 1 and < 7 => due.ToString("dddd"),
            _ => due.Year == today.Year ? due.ToString("d MMM") : due.ToString("d MMM yyyy"),
        };

        return task.HasDueTime ? $"{word}, {due:HH:mm}" : word;
    }

    /// <summary>Overdue means the moment has passed (or the day, for date-only tasks).</summary>
    public static bool IsOverdue(TaskItem task, DateTime? now = null)
    {
        if (task.IsDone || task.DueUtc is not { } dueUtc)
            return false;

        var due = dueUtc.ToLocalTime();
        var current = now ?? DateTime.Now;
        // Timed tasks become overdue the moment the due time passes, while date-only tasks become
        // overdue from the following local day.
        return task.HasDueTime ? due < current : due.Date < current.Date;
    }

    /// <summary>The due date's LOCAL day, for logbook grouping.</summary>
    public static DateTime? LocalDay(TaskItem task) =>
        task.DueUtc is { } dueUtc ? dueUtc.ToLocalTime().Date : null;

    /// <summary>UTC from a local day plus an optional local time of day.</summary>
    public static DateTime? ToUtc(DateTime? day, TimeSpan? time)
    {
        if (day is not { } date)
            return null;
        // Marking the value Local makes ToUniversalTime apply the machine's zone offset, including
        // daylight saving for that date.
        return DateTime.SpecifyKind(date.Date + (time ?? TimeSpan.Zero), DateTimeKind.Local).ToUniversalTime();
    }

    public static string ReminderText(int? minutes) => minutes switch
    {
        null => "No reminder",
        0 => "At due time",
        < 60 => $"{minutes} minutes before",
        60 => "1 hour before",
        1440 => "1 day before",
        _ => $"{minutes} minutes before",
    };

    /// <summary>
    /// The next occurrence of a repeating task: same local time a day, week,
    /// month or year on from the old due date. Keeping the date-only or timed
    /// shape is why the time is preserved in local terms, not UTC.
    /// </summary>
    public static DateTime? Next(DateTime? dueUtc, Recurrence recurrence)
    {
        if (dueUtc is not { } value)
            return null;

        var local = value.ToLocalTime();
        var next = recurrence switch
        {
            Recurrence.Daily => local.AddDays(1),
            Recurrence.Weekly => local.AddDays(7),
            Recurrence.Monthly => local.AddMonths(1),
            Recurrence.Yearly => local.AddYears(1),
            _ => local,
        };

        // Converting back through the local zone keeps the same clock time when a daylight-saving
        // change falls between the dates.
        next = DateTime.SpecifyKind(next, DateTimeKind.Local);
        return next.ToUniversalTime();
    }
}
