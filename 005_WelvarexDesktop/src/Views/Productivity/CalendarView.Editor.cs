/*
 * Builds and runs the modal event editor inside CalendarView. It converts the event's UTC start
 * and end to local time and fills one control per field. The all-day switch and the colour pick
 * live in captured locals that the nested ShowTimes and Range functions read. Range turns the
 * picked dates and times back into a local interval. The dialog's validation callback uses it, and
 * after confirmation it writes the event back through the view model's UTC conversion and
 * SaveEventAsync.
 */
using Avalonia;
using Avalonia.Controls;
using Welvarex.Core.Entities;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views.Productivity;

public sealed partial class CalendarView
{
    /// <summary>
    /// The event editor, for a new event from <see cref="CalendarViewModel.NewEvent"/> or a stored
    /// one. The event is changed only once the dialog is confirmed. An all-day event ends at the
    /// next midnight after its last day, so the last day is shown, not that midnight.
    /// </summary>
    private async Task EditEventAsync(CalendarEvent e)
    {
        // An event counts as new when the view model's list holds no event with its id; this picks
        // the dialog's title and button text.
        var isNew = _vm.Events.All(x => x.Id != e.Id);
        var start = e.StartUtc.ToLocalTime();
        var end = e.EndUtc.ToLocalTime();
        // Example: an all-day event running from one midnight to the midnight two days later shows
        // the middle day as its last day. A one-day event, whose end minus a day equals its start,
        // falls back to the start date.
        var lastDay = e.IsAllDay ? (end.AddDays(-1) > start ? end.AddDays(-1) : start).Date : end.Date;

        var title = Kit.Input("Event title", e.Title);
        var allDay = e.IsAllDay;
        var startDate = Kit.DatePicker(start.Date);
        var startTime = Kit.TimeBox(start.TimeOfDay);
        var endDate = Kit.DatePicker(lastDay);
        var endTime = Kit.TimeBox(end.TimeOfDay);
        // Fluent's picker asks for more width than half the dialog; it fits its column instead.
        startTime.MinWidth = endTime.MinWidth = 0;
        var location = Kit.Input("Location", e.Location);
        var calendars = _vm.Calendars.ToList();
        // An event whose calendar is not in the list opens with the first calendar chosen, and
        // saving then moves it there.
        var calendarPick = Kit.Dropdown(calendars, c => c.Name, Math.Max(0, calendars.FindIndex(c => c.Id == e.CalendarId)));
        var color = e.Color;
        // The enum value is used directly as the dropdown position here and cast back on save, so
        // the list order must match the enum's numeric values.
        var repeat = Kit.Dropdown(Enum.GetValues<Recurrence>(), CalendarViewModel.RecurrenceText, (int)e.Recurrence);
        // Stored reminder minutes that are not among the choices open as the first choice.
        var reminder = Kit.Dropdown(TaskDates.ReminderChoices, TaskDates.ReminderText,
            Math.Max(0, Array.IndexOf(TaskDates.ReminderChoices, e.ReminderMinutes)));
        var description = Kit.Input("Description (optional)", e.Description, multiline: true);

        var startTimeField = Kit.Field("Start time", startTime, IconKind.Clock);
        var endTimeField = Kit.Field("End time", endTime, IconKind.Clock);
        void ShowTimes() { startTimeField.IsVisible = !allDay; endTimeField.IsVisible = !allDay; }
        ShowTimes();

        static Grid Pair(Control left, Control right)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
            grid.Children.Add(left);
            grid.Children.Add(Ui.Col(right, 2));
            return grid;
        }

        // The range as picked: all-day runs from the first midnight to the one after the last day.
        (DateTime Start, DateTime End) Range()
        {
            // A cleared date picker falls back to the original start date or last day rather than
            // failing.
            var from = startDate.SelectedDate?.Date ?? start.Date;
            var to = endDate.SelectedDate?.Date ?? lastDay;
            // Example: all-day from day 1 to day 1 gives day 1 midnight to day 2 midnight. A timed
            // event with an empty time box uses midnight of its date.
            return allDay
                ? (from, to.AddDays(1))
                : (from + (startTime.SelectedTime ?? TimeSpan.Zero), to + (endTime.SelectedTime ?? TimeSpan.Zero));
        }

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(Kit.Field("Title", title, IconKind.Calendar));
        body.Children.Add(Kit.Switch(allDay, "All-day event", on => { allDay = on; ShowTimes(); }));
        body.Children.Add(Pair(Kit.Field("Start date", startDate, IconKind.Calendar), startTimeField));
        body.Children.Add(Pair(Kit.Field("End date", endDate, IconKind.Calendar), endTimeField));
        body.Children.Add(Kit.Field("Location", location, IconKind.MapPin));
        body.Children.Add(Pair(Kit.Field("Calendar", calendarPick, IconKind.Calendar), Kit.Field("Repeat", repeat, IconKind.Repeat)));
        body.Children.Add(Kit.Field("Reminder", reminder, IconKind.Bell));
        body.Children.Add(Kit.Field("Colour", Swatches(color, c => color = c, allowDefault: true,
            defaultColor: _vm.CalendarOf(e.CalendarId)?.Color ?? Pd.CalendarColors[0]), IconKind.None));
        body.Children.Add(Kit.Field("Description", description, IconKind.Edit));

        // The validator returns an error message or null. An end equal to the start passes; only a
        // strictly earlier end is refused.
        var dialog = new KitDialog(isNew ? "Create event" : "Edit event", new ScrollViewer { Content = body, MaxHeight = 560 },
            isNew ? "Create" : "Save",
            () => string.IsNullOrWhiteSpace(title.Text) ? "Give the event a title."
                : Range() is var r && r.End < r.Start ? "The event cannot end before it starts." : null,
            width: 520);
        dialog.Opened += (_, _) => title.Focus();
        // Cancelling returns before any field is touched, so the event object changes only on
        // confirmation.
        if (!await KitDialog.ShowAsync(this, dialog)) return;

        var (from, to) = Range();
        e.Title = title.Text!.Trim();
        e.IsAllDay = allDay;
        e.StartUtc = CalendarViewModel.ToUtc(from);
        e.EndUtc = CalendarViewModel.ToUtc(to);
        e.Location = (location.Text ?? string.Empty).Trim();
        // The index is checked because the dropdown may have no selection or the calendar list may
        // be empty.
        if (calendarPick.SelectedIndex >= 0 && calendarPick.SelectedIndex < calendars.Count) e.CalendarId = calendars[calendarPick.SelectedIndex].Id;
        e.Color = color;
        e.Recurrence = (Recurrence)repeat.SelectedIndex;
        e.ReminderMinutes = TaskDates.ReminderChoices[reminder.SelectedIndex];
        e.Description = (description.Text ?? string.Empty).Trim();
        await _vm.SaveEventAsync(e);
    }
}
