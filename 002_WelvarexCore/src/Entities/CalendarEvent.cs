namespace Welvarex.Core.Entities;

/// <summary>
/// A calendar event, optionally recurring, belonging to the calendar named by
/// <see cref="CalendarId"/>.
///
/// <para>All times are stored UTC. Which calendar a date falls on is a local-time
/// question, decided where the date is asked, not where it is stored.</para>
/// </summary>
public sealed class CalendarEvent
{
    public Guid   Id       { get; set; } = Guid.NewGuid();
    public Guid   CalendarId { get; set; }

    public string Title       { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Location    { get; set; } = string.Empty;

    public DateTime StartUtc { get; set; }
    public DateTime EndUtc   { get; set; }
    public bool IsAllDay      { get; set; }

    public Recurrence Recurrence { get; set; } = Recurrence.None;

    /// <summary>
    /// Minutes before the event to notify; null for no reminder.
    /// </summary>
    public int? ReminderMinutes { get; set; }

    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>An override of the calendar's colour, as #RRGGBB.</summary>
    public string Color { get; set; } = string.Empty;

    /// <summary>
    /// The actual happenings of a (possibly recurring) event between two local times.
    ///
    /// <para>This is domain logic rather than a view concern: both the month grid and
    /// the day header ask the same question — where does this event fall on this day —
    /// and answering it twice in two files is how they come to disagree.</para>
    /// </summary>
    public IEnumerable<Occurrence> Occurrences(DateTime fromLocal, DateTime toLocal)
    {
        // Steps are added in local time, so a weekly 09:00 event keeps its wall-clock hour across
        // a daylight-saving change rather than shifting by an hour.
        var start  = StartUtc.ToLocalTime();
        var length = EndUtc - StartUtc;
        // An end before the start is treated as zero length, so such an event still shows as a
        // point at its start.
        if (length < TimeSpan.Zero) length = TimeSpan.Zero;

        if (Recurrence == Recurrence.None)
        {
            // The start is exclusive at toLocal and the end inclusive at fromLocal, so an event
            // ending exactly at fromLocal is still returned.
            if (start < toLocal && start + length >= fromLocal)
                yield return new Occurrence(this, start, start + length);
            yield break;
        }

        // A bounded `for` rather than while: walking an unbounded recurrence toward a
        // view year never ends, and a calendar that locks on a misdated event is worse
        // than one that silently drops it.
        for (var i = 0; i < 4000; i++)
        {
            // Each step counts from the original start, never from the previous step. Monthly from
            // 31 January gives the end of February, then 31 March, instead of sliding to the 28th.
            // The 4000-step cap covers about eleven years of a daily event.
            var s = Step(start, i);
            // Steps only move forward, so the first one at or past toLocal ends the walk.
            if (s >= toLocal) yield break;
            if (s + length >= fromLocal) yield return new Occurrence(this, s, s + length);
        }
    }

    private DateTime Step(DateTime start, int i) =>
        Recurrence switch
        {
            Recurrence.Daily   => start.AddDays(i),
            Recurrence.Weekly  => start.AddDays(7 * i),
            Recurrence.Monthly => start.AddMonths(i),
            Recurrence.Yearly  => start.AddYears(i),
            _                  => start
        };

    /// <summary>One happening of an event, in local time — a recurring event has many.</summary>
    public sealed record Occurrence(CalendarEvent Event, DateTime Start, DateTime End)
    {
        public bool IsAllDay => Event.IsAllDay;
    }
}
