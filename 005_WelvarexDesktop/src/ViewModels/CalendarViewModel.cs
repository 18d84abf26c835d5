/*
 * Keeps the calendar list and all events in memory for a month, week, day or agenda view.
 * LoadAsync fills both from the repository and creates a default calendar when none exists. Each
 * event or calendar change is written to the repository first, and then the in-memory list is
 * patched or reloaded. Cursor and View select the visible range through RangeStart and RangeEnd.
 * Between, OnDay and HasEvents filter events by calendar visibility and the Search text. Views
 * listen to Changed, which fires on cursor, view or search changes and after data changes, and
 * then redraw from these queries.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;

namespace Welvarex.Desktop.ViewModels;

/// <summary>One or more weeks around a date, Thunderbird style.</summary>
public sealed partial class CalendarViewModel : ObservableObject
{
    /// <summary>
    /// Number of days the agenda covers from the cursor. RangeTitle shows AgendaDays - 1 as the
    /// last day because RangeEnd is exclusive.
    /// </summary>
    public const int AgendaDays = 60;

    private readonly ICalendarRepository _repository;
    /// <summary>
    /// Date the view is anchored on. The Month view uses only its year and month.
    /// </summary>
    [ObservableProperty] private DateTime _cursor = DateTime.Today;
    [ObservableProperty] private CalendarViewKind _view = CalendarViewKind.Month;
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _error;

    public ObservableCollection<CalendarInfo> Calendars { get; } = [];
    /// <summary>
    /// LoadAsync replaces this list wholesale; saves and deletes patch it in place. Events exposes
    /// the same list read-only.
    /// </summary>
    private List<CalendarEvent> _events = [];
    public IReadOnlyList<CalendarEvent> Events => _events;

    /// <summary>
    /// Single redraw signal for views. The three property hooks below raise it, and so does each
    /// data change.
    /// </summary>
    public event Action? Changed;
    partial void OnCursorChanged(DateTime value) => Changed?.Invoke();
    partial void OnViewChanged(CalendarViewKind value) => Changed?.Invoke();
    partial void OnSearchChanged(string value) => Changed?.Invoke();

    /// <summary>
    /// Matches a 24-hour time such as 9:05 or 14:30. Hours run 0–23 with an optional leading digit,
    /// minutes run 00–59, and word boundaries must surround the token.
    /// </summary>
    private static readonly Regex TimeToken = new(@"\b([01]?\d|2[0-3]):([0-5]\d)\b", RegexOptions.Compiled);

    public CalendarViewModel(ICalendarRepository repository) => _repository = repository;

    public static DayOfWeek FirstDay => CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

    public static DateTime StartOfWeek(DateTime date)
    {
        // Number of days to step back to reach the culture's first weekday; adding 7 keeps the
        // operand non-negative. Example: with Monday first, a Sunday gives (7 + 0 - 1) % 7 = 6, so
        // the week starts six days earlier.
        var offset = (7 + (int)date.DayOfWeek - (int)FirstDay) % 7;
        return date.Date.AddDays(-offset);
    }

    public async Task LoadAsync()
    {
        // The finally block clears IsLoading even when a repository call throws.
        IsLoading = true;
        try
        {
            var calendars = (await _repository.ListCalendarsAsync(CancellationToken.None)).ToList();
            if (calendars.Count == 0)
            {
                // A calendar is never empty — the desktop app owns the account level.
                var first = new CalendarInfo { Name = "Personal", Color = AccentColors.Default, IsDefault = true };
                await _repository.SaveCalendarAsync(first, CancellationToken.None);
                calendars.Add(first);
            }
            // The collection is cleared and refilled in place, so bound views keep the same
            // instance.
            Calendars.Clear();
            foreach (var c in calendars) Calendars.Add(c);
            // Events are loaded after calendars, and Changed fires once, only after both lists are
            // current.
            _events = (await _repository.ListEventsAsync(CancellationToken.None)).ToList();
            Changed?.Invoke();
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Prefers the calendar flagged default, then the first one. The unsaved fallback appears only
    /// while Calendars is empty, for example before LoadAsync.
    /// </summary>
    public CalendarInfo DefaultCalendar =>
        Calendars.FirstOrDefault(c => c.IsDefault) ?? Calendars.FirstOrDefault() ?? new CalendarInfo { Name = "Personal" };

    /// <summary>
    /// An id not found among the calendars falls back to the default calendar.
    /// </summary>
    public CalendarInfo? CalendarOf(Guid id) => Calendars.FirstOrDefault(c => c.Id == id) ?? DefaultCalendar;

    // ---- the visible range --------------------------------------------------

    public DateTime RangeStart => View switch
    {
        CalendarViewKind.Month => StartOfWeek(new DateTime(Cursor.Year, Cursor.Month, 1)),
        CalendarViewKind.Week => StartOfWeek(Cursor),
        _ => Cursor.Date,
    };

    /// <summary>
    /// Exclusive end of the visible range. The month grid always spans 42 days, six full weeks from
    /// the week holding the 1st, which covers any month. Day and any other kind span one day.
    /// </summary>
    public DateTime RangeEnd => View switch
    {
        CalendarViewKind.Month => RangeStart.AddDays(42),
        CalendarViewKind.Week => RangeStart.AddDays(7),
        CalendarViewKind.Agenda => RangeStart.AddDays(AgendaDays),
        _ => RangeStart.AddDays(1),
    };

    /// <summary>
    /// The week title avoids repeating month and year. When all seven days fall in one month, only
    /// the first day number precedes the full last date; otherwise both ends show day and month.
    /// Agenda uses the last arm.
    /// </summary>
    public string RangeTitle
    {
        get
        {
            var culture = CultureInfo.CurrentCulture;
            return View switch
            {
                CalendarViewKind.Month => Cursor.ToString("MMMM yyyy", culture),
                CalendarViewKind.Week =>
                    RangeStart.Month == RangeStart.AddDays(6).Month
                        ? $"{RangeStart.Day} – {RangeStart.AddDays(6):d MMMM yyyy}"
                        : $"{RangeStart:d MMM} – {RangeStart.AddDays(6):d MMM yyyy}",
                CalendarViewKind.Day => Cursor.ToString("dddd, d MMMM yyyy", culture),
                _ => $"{Cursor:d MMM} – {Cursor.AddDays(AgendaDays - 1):d MMM yyyy}",
            };
        }
    }

    /// <summary>
    /// Direction is a count of steps, typically ±1. Agenda moves 30 days, half of its 60-day
    /// window.
    /// </summary>
    public void Step(int direction)
    {
        Cursor = View switch
        {
            CalendarViewKind.Month => Cursor.AddMonths(direction),
            CalendarViewKind.Week => Cursor.AddDays(7 * direction),
            CalendarViewKind.Agenda => Cursor.AddDays(30 * direction),
            _ => Cursor.AddDays(direction),
        };
    }

    public void GoToday() => Cursor = DateTime.Today;

    public void ShowDay(DateTime day)
    {
        // Drops the time of day before switching to Day view. Both setters raise Changed, so it
        // fires twice.
        MoveCursorTo(day);
        View = CalendarViewKind.Day;
    }

    private void MoveCursorTo(DateTime day) => Cursor = day.Date;

    // ---- events -------------------------------------------------------------

    private bool Matches(CalendarEvent e)
    {
        // An event whose calendar is not in Calendars still shows. Only a calendar that is found
        // and hidden excludes its events.
        var cal = Calendars.FirstOrDefault(c => c.Id == e.CalendarId);
        if (cal is { IsVisible: false }) return false;
        // A blank search matches everything. Otherwise the trimmed text must appear, ignoring
        // case, in the title, description or location.
        var q = Search.Trim();
        return q.Length == 0
               || e.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
               || e.Description.Contains(q, StringComparison.OrdinalIgnoreCase)
               || e.Location.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Every occurrence that passes the visible, searched calendars, all-day ones first.</summary>
    public IReadOnlyList<CalendarEvent.Occurrence> Between(DateTime fromLocal, DateTime toLocal) =>
        _events.Where(Matches).SelectMany(e => e.Occurrences(fromLocal, toLocal))
            .OrderBy(o => !o.IsAllDay).ThenBy(o => o.Start).ToList();

    /// <summary>
    /// Keeps occurrences that start before the next midnight and either end after this day's
    /// midnight or start on this day. The second test keeps a zero-length event at exactly
    /// midnight, whose End equals day.Date and so is not greater.
    /// </summary>
    public IReadOnlyList<CalendarEvent.Occurrence> OnDay(DateTime day) =>
        Between(day.Date, day.Date.AddDays(1))
            .Where(o => o.Start < day.Date.AddDays(1) && (o.End > day.Date || o.Start.Date == day.Date))
            .ToList();

    /// <summary>
    /// Same day test as OnDay, but it stops at the first hit and skips sorting.
    /// </summary>
    public bool HasEvents(DateTime day) => _events.Any(e => Matches(e) && e.Occurrences(day.Date, day.Date.AddDays(1))
        .Any(o => o.Start < day.Date.AddDays(1) && (o.End > day.Date || o.Start.Date == day.Date)));

    /// <summary>A new event in the default calendar, from <paramref name="startLocal"/>.</summary>
    public CalendarEvent NewEvent(DateTime startLocal, bool allDay = false)
    {
        // An all-day event drops the time and ends at the following midnight, which is exclusive.
        // A timed event lasts one hour and gets a 15-minute reminder; an all-day event gets none.
        var local = allDay ? startLocal.Date : startLocal;
        var end = allDay ? local.AddDays(1) : local.AddHours(1);
        return new CalendarEvent
        {
            CalendarId = DefaultCalendar.Id,
            StartUtc = ToUtc(local), EndUtc = ToUtc(end), IsAllDay = allDay,
            ReminderMinutes = allDay ? null : 15,
        };
    }

    /// <summary>
    /// Whatever Kind the value carries, it is relabelled as local before conversion, so the
    /// wall-clock reading is taken as local time.
    /// </summary>
    public static DateTime ToUtc(DateTime local) => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();

    /// <summary>
    /// Quick add: "Lunch 12:30" becomes a 12:30 event, "Conference" an
    /// all-day one on the selected day.
    /// </summary>
    public async Task<bool> QuickAddAsync(string text)
    {
        var input = text.Trim();
        // Empty or whitespace input sets Error and returns false without creating anything.
        if (input.Length == 0) { Error = "Type a title (add a time like 14:30 if it has one)."; return false; }
        // Only the first time token is used; any later ones stay in the title.
        var match = TimeToken.Match(input);
        var title = input;
        DateTime start;
        CalendarEvent? created;
        // The event goes on the cursor's date in every view.
        var day = View == CalendarViewKind.Month || View == CalendarViewKind.Agenda ? Cursor.Date : Cursor.Date;
        if (match.Success)
        {
            // Cuts the matched token out and trims. "Lunch 12:30" gives the title "Lunch" and a
            // start of 12:30 on the cursor's day.
            title = (input[..match.Index] + input[(match.Index + match.Length)..]).Trim();
            start = day.AddHours(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
                       .AddMinutes(int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
            created = NewEvent(start);
        }
        else
        {
            created = NewEvent(day, allDay: true);
        }
        // When the text held only a time, such as "14:30", the whole input becomes the title.
        created.Title = title.Length == 0 ? input : title;
        Error = null;
        await SaveEventAsync(created);
        return true;
    }

    public async Task SaveEventAsync(CalendarEvent calendarEvent)
    {
        // Clamps the end so it is never before the start, which turns an inverted event into a
        // zero-length one.
        if (calendarEvent.EndUtc < calendarEvent.StartUtc) calendarEvent.EndUtc = calendarEvent.StartUtc;
        // The repository is written first. If it throws, the in-memory list and the views stay
        // unchanged.
        await _repository.SaveEventAsync(calendarEvent, CancellationToken.None);
        var index = _events.FindIndex(e => e.Id == calendarEvent.Id);
        // Replaces the event with the same Id, or appends it if it is new.
        if (index >= 0) _events[index] = calendarEvent; else _events.Add(calendarEvent);
        Changed?.Invoke();
    }

    public async Task DeleteEventAsync(CalendarEvent calendarEvent)
    {
        await _repository.DeleteEventAsync(calendarEvent.Id, CancellationToken.None);
        // Removes by Id after the repository delete succeeds.
        _events.RemoveAll(e => e.Id == calendarEvent.Id);
        Changed?.Invoke();
    }

    /// <summary>A drag keeps the duration — it moves the whole event.</summary>
    public async Task MoveAsync(CalendarEvent.Occurrence occurrence, DateTime newStartLocal)
    {
        // The shift is a local wall-clock difference measured from the dragged occurrence. It is
        // applied to the event's stored start, so a recurring series moves as a whole. Example: an
        // occurrence at 10:00 dropped at 11:30 moves the base start by 1.5 hours, and the duration
        // is kept.
        var shift = newStartLocal - occurrence.Start;
        // Dropping on the same start skips the save and the Changed event.
        if (shift == TimeSpan.Zero) return;
        var e = occurrence.Event;
        var start = e.StartUtc.ToLocalTime() + shift;
        var duration = e.EndUtc - e.StartUtc;
        e.StartUtc = ToUtc(start);
        e.EndUtc = e.StartUtc + duration;
        await SaveEventAsync(e);
    }

    /// <summary>The resize handle moves the end, never below 15 minutes.</summary>
    public async Task ResizeAsync(CalendarEvent.Occurrence occurrence, DateTime newEndLocal)
    {
        var e = occurrence.Event;
        // The end cannot come earlier than 15 minutes after the occurrence start. Example: a 9:00
        // occurrence dragged to end at 9:05 ends at 9:15.
        var minimum = occurrence.Start.AddMinutes(15);
        var end = newEndLocal < minimum ? minimum : newEndLocal;
        // The new length is measured on the occurrence and then added to the event's base start,
        // so every occurrence of a series gets that length.
        e.EndUtc = e.StartUtc + (end - occurrence.Start);
        await SaveEventAsync(e);
    }

    // ---- calendars ----------------------------------------------------------

    public async Task SaveCalendarAsync(CalendarInfo calendar)
    {
        await _repository.SaveCalendarAsync(calendar, CancellationToken.None);
        // A full reload follows the save, which also reloads all events.
        await LoadAsync();
    }

    public async Task ToggleCalendarAsync(CalendarInfo calendar)
    {
        // Flips visibility in place and saves it without reloading. Matches reads IsVisible, so
        // the next query already hides or shows that calendar's events.
        calendar.IsVisible = !calendar.IsVisible;
        await _repository.SaveCalendarAsync(calendar, CancellationToken.None);
        Changed?.Invoke();
    }

    /// <summary>
    /// Deletion is allowed only while more than one calendar exists, so at least one always
    /// remains.
    /// </summary>
    public bool CanDelete(CalendarInfo calendar) => Calendars.Count > 1;

    public async Task DeleteCalendarAsync(CalendarInfo calendar)
    {
        if (!CanDelete(calendar)) return;
        await _repository.DeleteCalendarAsync(calendar.Id, CancellationToken.None);
        // Calendars still holds the deleted calendar until LoadAsync runs, so the heir is picked
        // by excluding its Id. CanDelete guarantees another calendar exists.
        if (calendar.IsDefault)
        {
            var heir = Calendars.First(c => c.Id != calendar.Id);
            heir.IsDefault = true;
            await _repository.SaveCalendarAsync(heir, CancellationToken.None);
        }
        await LoadAsync();
    }

    // ---- small formatting, shared with the views ----------------------------

    public static string RecurrenceText(Recurrence r) => r switch
    {
        Recurrence.Daily => "Every day",
        Recurrence.Weekly => "Every week",
        Recurrence.Monthly => "Every month",
        Recurrence.Yearly => "Every year",
        _ => "Does not repeat",
    };

    public static string TimeText(CalendarEvent.Occurrence o)
    {
        if (o.IsAllDay)
        {
            // All-day End is the exclusive next midnight, so the last shown day is End minus one
            // day, but never earlier than Start. A one-day event shows its date with "All day"; a
            // longer one shows its first and last day.
            var e = o.End.AddDays(-1) > o.Start ? o.End.AddDays(-1) : o.Start;
            return e.Date == o.Start.Date ? $"{o.Start:ddd, d MMM} · All day" : $"{o.Start:d MMM} – {e:d MMM}";
        }
        // A timed event within one day shows the date once with both times. Otherwise each end
        // shows its own date and time.
        return o.Start.Date == o.End.Date
            ? $"{o.Start:ddd, d MMM} · {o.Start:HH:mm} – {o.End:HH:mm}"
            : $"{o.Start:d MMM HH:mm} – {o.End:d MMM HH:mm}";
    }
}
