using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;

namespace Welvarex.Desktop.ViewModels;

/// <summary>One due reminder, ready to show as a toast.</summary>
public sealed record DueReminder(string Key, string Title, string Message);

/// <summary>
/// Watches tasks and calendar events and emits a toast when a reminder comes due.
///
/// <para>It runs as an app-level service rather than inside a screen so a
/// reminder fires no matter which area of the app the user is in or whether any
/// page is open.</para>
///
/// <para>Reminders are computed from fixed due times, never from a running
/// countdown. Each check asks "did anything fall into the window since the last
/// check", and a reminder is announced only once.</para>
/// </summary>
public sealed class ReminderPump : IDisposable
{
    /// <summary>How often due times are compared against now.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly ITaskRepository _tasks;
    private readonly ICalendarRepository _calendar;
    private readonly ToastService _toasts;

    private Timer? _timer;

    // Every reminder that has been shown this session, so one that stays within
    // the window across two checks is still announced only once.
    private readonly HashSet<string> _fired = [];

    // Start of the window the next check looks at. Start sets it two minutes
    // back, so a reminder that came due just before start is still caught.
    private DateTime _lastCheck = DateTime.MinValue;

    public ReminderPump(ITaskRepository tasks, ICalendarRepository calendar, ToastService toasts)
    {
        _tasks = tasks;
        _calendar = calendar;
        _toasts = toasts;
    }

    public void Start()
    {
        if (_timer is not null)
            return;

        // The first window reaches two minutes back. A repeated Start returns early above and
        // keeps the current window.
        _lastCheck = DateTime.Now.AddMinutes(-2);
        // The first tick comes after 5 seconds, then one every Interval. The returned task is
        // discarded, so TickAsync must catch its own errors.
        _timer = new Timer(static s => _ = ((ReminderPump)s!).TickAsync(), this, TimeSpan.FromSeconds(5), Interval);
    }

    private async Task TickAsync()
    {
        try
        {
            var now = DateTime.Now;
            var due = await DueAsync(_lastCheck, now).ConfigureAwait(false);
            // Advanced only after DueAsync succeeds. After a failed tick the next window also
            // covers the missed span.
            _lastCheck = now;

            foreach (var reminder in due)
                _toasts.Show(ToastKind.Info, reminder.Title, reminder.Message);
        }
        catch (Exception)
        {
            // A backend error must not kill the loop; the next tick tries again.
        }
    }

    /// <summary>
    /// Reminders whose time lands in (<paramref name="fromLocal"/>, <paramref name="toLocal"/>].
    /// Public so the rule — a reminder is announced exactly once, in the window it
    /// falls in — can be tested without a timer.
    /// </summary>
    public async Task<IReadOnlyList<DueReminder>> DueAsync(DateTime fromLocal, DateTime toLocal)
    {
        var result = new List<DueReminder>();
        // Keys are recorded in _fired only once both listings have succeeded.
        var pending = new HashSet<string>();

        // Tasks: due time minus the lead, in local time.
        foreach (var task in await _tasks.ListAsync().ConfigureAwait(false))
        {
            if (task.DueUtc is not { } due || task.ReminderMinutes is not { } lead)
                continue;

            // For example, due at 10:00 local with a 15-minute lead gives 09:45.
            var at = due.ToLocalTime() - TimeSpan.FromMinutes(lead);
            // The window is (from, to]. A time exactly equal to the previous check's "now" was
            // counted then and is not counted again.
            if (at <= fromLocal || at > toLocal)
                continue;

            // The key includes the computed time, so changing the due time or lead produces a new
            // reminder. The same time fires at most once per session.
            var key = $"task:{task.Id}:{at.Ticks}";
            if (!_fired.Contains(key) && pending.Add(key))
                result.Add(new DueReminder($"task:{task.Id}", "Task reminder", $"{task.Title} · {TaskDates.Describe(task)}"));
        }

        // Events: anchor instance minus the lead. Searching a day ahead catches
        // a timed event that rolls over midnight once its reminder is subtracted.
        foreach (var ev in await _calendar.ListEventsAsync().ConfigureAwait(false))
        {
            if (ev.ReminderMinutes is not { } lead)
                continue;

            // For example, an event at 00:10 tomorrow with a 30-minute lead is due at 23:40 today,
            // even though its start lies past toLocal.
            foreach (var occ in ev.Occurrences(fromLocal, toLocal.AddDays(1)))
            {
                var at = occ.Start - TimeSpan.FromMinutes(lead);
                if (at <= fromLocal || at > toLocal)
                    continue;

                var key = $"event:{ev.Id}:{at.Ticks}";
                if (_fired.Contains(key) || !pending.Add(key))
                    continue;

                // An all-day occurrence has no meaningful clock time, so it is shown as "today".
                var when = occ.IsAllDay ? "today" : $"at {occ.Start:HH:mm}";
                result.Add(new DueReminder($"event:{ev.Id}", "Event reminder", $"{ev.Title} starts {when}"));
            }
        }

        _fired.UnionWith(pending);
        return result;
    }

    public void Dispose() => _timer?.Dispose();
}
