using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Application.UseCases.Search;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// The unified search workspace: free-text + operators, with the total count.
/// </summary>
public sealed partial class SearchResultsViewModel : ObservableObject
{
    private readonly SearchMessagesUseCase _search;
    private int _version;

    /// <summary>The raw query as typed (free text plus operators).</summary>
    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty] private int _total;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _hasSearched;

    public ObservableCollection<MessageRowViewModel> Results { get; } = new();

    /// <summary>Summary line: "3 results" or the operator hint when empty.</summary>
    public string Summary => HasSearched
        ? $"{Total} result{(Total == 1 ? string.Empty : "s")}"
        : "Type a query and press Enter. Operators: from: to: subject: is:unread is:starred has:attachment has:link before:YYYY-MM-DD after:YYYY-MM-DD";

    /// <summary>Raised when the user wants to open a result (jump to its conversation).</summary>
    public event EventHandler<MessageRowViewModel>? OpenRequested;

    public SearchResultsViewModel(SearchMessagesUseCase search) => _search = search;

    /// <summary>Run the search for the current <see cref="Query"/>.</summary>
    public async Task RunAsync()
    {
        // Each run takes a new version, so a run that finishes after a newer one started (or after
        // the query was cleared) can tell it was superseded.
        var version = Interlocked.Increment(ref _version);
        if (string.IsNullOrWhiteSpace(Query))
        {
            Results.Clear();
            Total = 0;
            HasSearched = false;
            IsBusy = false;
            // Summary is computed, so its change must be raised by hand after Total and
            // HasSearched are updated.
            OnPropertyChanged(nameof(Summary));
            return;
        }

        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, where Results is bound.
            var (messages, total) = await _search.ExecuteAsync(Query, new MessageQuery { Limit = 300 }).ConfigureAwait(true);
            // A newer run superseded this one, so its results are dropped.
            if (version != _version) return;
            Results.Clear();
            foreach (var m in messages)
                Results.Add(new MessageRowViewModel(m));
            Total = total;
            HasSearched = true;
            OnPropertyChanged(nameof(Summary));
        }
        finally
        {
            // Only the latest run clears IsBusy, so an older run finishing late never hides a
            // newer run's busy state.
            if (version == _version)
                IsBusy = false;
        }
    }

    public void Open(MessageRowViewModel row) => OpenRequested?.Invoke(this, row);
}
