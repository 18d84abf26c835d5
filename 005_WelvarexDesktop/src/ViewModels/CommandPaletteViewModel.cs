/*
 * Keeps a filtered command list for a palette: each query change refilters the registry's snapshot
 * and resets the selection, and the chosen command runs after the palette closes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welvarex.Desktop.ViewModels;

public sealed partial class CommandPaletteViewModel : ObservableObject
{
    private readonly CommandRegistry _registry;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private int _selectedIndex;
    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private IReadOnlyList<AppCommand> _results = [];

    public CommandPaletteViewModel(CommandRegistry registry)
    {
        _registry = registry;
    }

    public void Open()
    {
        // Refresh is called explicitly because the toolkit calls OnQueryChanged only when the
        // value changes, so an already empty query would skip it.
        Query = string.Empty;
        Refresh();
        IsOpen = true;
    }

    public void Close() => IsOpen = false;

    public void Move(int delta)
    {
        if (Results.Count == 0)
        {
            return;
        }

        // Adding Count makes a step back wrap around: at index 0 with 3 results, delta -1 gives (0
        // - 1 + 3) % 3 = 2, the last item.
        SelectedIndex = (SelectedIndex + delta + Results.Count) % Results.Count;
    }

    public void ExecuteSelected()
    {
        if (SelectedIndex < 0 || SelectedIndex >= Results.Count)
        {
            return;
        }

        Execute(Results[SelectedIndex]);
    }

    public void Execute(AppCommand command)
    {
        Close();
        command.Execute();
    }

    partial void OnQueryChanged(string value) => Refresh();

    private void Refresh()
    {
        Results = CommandRegistry.Filter(_registry.Snapshot(), Query);
        // -1 means no selection, which ExecuteSelected ignores.
        SelectedIndex = Results.Count > 0 ? 0 : -1;
    }
}
