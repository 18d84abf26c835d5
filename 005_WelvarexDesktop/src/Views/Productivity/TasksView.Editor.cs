using Avalonia;
using Avalonia.Controls;
using Welvarex.Core.Entities;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views.Productivity;

public sealed partial class TasksView
{
    /// <summary>
    /// The task editor. With no task it adds one, starting from <paramref name="title"/> and, like
    /// quick add, in the list being shown and due today in the Today view. The task is changed only
    /// once the dialog is confirmed.
    /// </summary>
    async Task EditAsync(TaskItem? task, string? title = null)
    {
        var isNew = task is null;
        var item = task ?? new TaskItem
        {
            Title = title?.Trim() ?? string.Empty,
            ListName = _vm.View == TaskView.List ? _vm.ListFilter : string.Empty,
            DueUtc = _vm.View == TaskView.Today ? DateTime.Today.ToUniversalTime() : null,
        };
        var due = item.DueUtc?.ToLocalTime();

        var name = Kit.Input("Task title", item.Title);
        var notes = Kit.Input("Notes", item.Notes, multiline: true);
        var date = Kit.DatePicker(due?.Date);
        var time = Kit.TimeBox(item.HasDueTime ? due?.TimeOfDay : null);
        // Fluent's picker asks for more width than half the dialog; it fits its column instead.
        time.MinWidth = 0;
        var list = Kit.Input("No list", item.ListName);
        var priority = Kit.Dropdown(PriorityNames, s => s, (int)item.Priority);
        var reminder = Kit.Dropdown(TaskDates.ReminderChoices, TaskDates.ReminderText,
            Math.Max(0, Array.IndexOf(TaskDates.ReminderChoices, item.ReminderMinutes)));
        var repeat = Kit.Dropdown(Enum.GetValues<Recurrence>(), CalendarViewModel.RecurrenceText, (int)item.Recurrence);

        static Grid Pair(Control left, Control right)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
            grid.Children.Add(left);
            grid.Children.Add(Ui.Col(right, 2));
            return grid;
        }

        var body = new StackPanel { Spacing = 14 };
        body.Children.Add(Kit.Field("Title", name, IconKind.Tasks));
        body.Children.Add(Kit.Field("Notes", notes, IconKind.Edit));
        body.Children.Add(Pair(Kit.Field("Due date", date, IconKind.Calendar), Kit.Field("Due time", time, IconKind.Clock)));
        body.Children.Add(Pair(Kit.Field("Priority", priority, IconKind.Flag), Kit.Field("List", list, IconKind.Folder)));
        body.Children.Add(Pair(Kit.Field("Reminder", reminder, IconKind.Bell), Kit.Field("Repeat", repeat, IconKind.Repeat)));

        var dialog = new KitDialog(isNew ? "Add task" : "Edit task", body, isNew ? "Add task" : "Save",
            () => string.IsNullOrWhiteSpace(name.Text) ? "Give the task a title." : null, width: 500);
        dialog.Opened += (_, _) => name.Focus();
        if (!await KitDialog.ShowAsync(this, dialog)) return;

        item.Title = name.Text!.Trim();
        item.Notes = (notes.Text ?? string.Empty).Trim();
        // A time without a date means nothing, so the task is timed only when both are set.
        item.HasDueTime = date.SelectedDate is not null && time.SelectedTime is not null;
        item.DueUtc = TaskDates.ToUtc(date.SelectedDate, item.HasDueTime ? time.SelectedTime : null);
        item.ListName = (list.Text ?? string.Empty).Trim();
        item.Priority = (TaskPriority)priority.SelectedIndex;
        item.ReminderMinutes = TaskDates.ReminderChoices[reminder.SelectedIndex];
        item.Recurrence = (Recurrence)repeat.SelectedIndex;

        if (isNew) await _vm.SaveNewAsync(item);
        else await _vm.SaveTaskAsync(item);
    }
}
