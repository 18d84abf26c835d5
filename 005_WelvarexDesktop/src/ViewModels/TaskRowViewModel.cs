using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Core.Entities;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// One task row. Ticking the checkbox marks the task done or not done and
/// passes the row to <c>changed</c>.
/// </summary>
public sealed partial class TaskRowViewModel : ObservableObject
{
    private readonly Func<TaskRowViewModel, Task> _changed;

    public TaskItem Task { get; }

    private bool _initial = true;

    [ObservableProperty]
    private bool _isDone;

    public TaskRowViewModel(TaskItem task, Func<TaskRowViewModel, Task> changed)
    {
        Task = task;
        _changed = changed;
        // Sets the field, not the IsDone property, so loading the stored state never triggers the
        // change hook.
        _isDone = task.IsDone;
        _initial = false;
    }

    public string Title => Task.Title;
    public string DueText => TaskDates.Describe(Task);
    public bool IsOverdue => TaskDates.IsOverdue(Task);

    partial void OnIsDoneChanged(bool value)
    {
        if (_initial)
            return;
        Task.IsDone = value;
        // IsOverdue is false for done tasks, so it has to be re-read.
        OnPropertyChanged(nameof(IsOverdue));
        _ = _changed(this);
    }
}
