/*
 * Builds a search panel on the shell's dock search model. The box text is two-way bound to Query,
 * and the button and the box's Submitted event both call RunAsync. Any PropertyChanged on the
 * model refreshes the summary text and the empty-state overlay. Double-tap or Enter on a selected
 * row passes it to search.Open. The shell's focus request is posted to the UI thread to focus the
 * box.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>Global search across the whole message store, all accounts.</summary>
public sealed class SearchView : Border
{
    private readonly SearchBox _searchBox;

    public SearchView(MainWindowViewModel shell)
    {
        var search = shell.Dock.Search;

        Background = Themes.Palette.PanelBg;

        _searchBox = new SearchBox("Search all accounts (from:, to:, subject:, is:unread, has:attachment …)");
        // With a two-way binding, typed text reaches Query, and changes to Query show in the box.
        _searchBox.Input.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("Query") { Source = search, Mode = Avalonia.Data.BindingMode.TwoWay });
        _searchBox.Submitted += (_, _) => search.RunAsync();

        var go = ToolButton.Labeled(IconKind.Search, "Search", () => search.RunAsync(),
            ButtonVariant.Accent);

        var summary = Ui.Text(search.Summary, Themes.Palette.TextMuted, 11);
        summary.TextWrapping = TextWrapping.Wrap;
        summary.TextTrimming = TextTrimming.None;
        // The handler ignores which property changed, so Summary is re-read on every change.
        search.PropertyChanged += (_, _) => summary.Text = search.Summary;

        var results = new RowListBox
        {
            ItemsSource = search.Results,
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<MessageRowViewModel>(
                (row, _) => row is null
                    ? null
                    : MessageRowTemplate.Build(row, r => shell.ToggleStarAsync(r.Message))),
        };
        results.DoubleTapped += (_, _) =>
        {
            // Nothing opens unless the selection is a MessageRowViewModel.
            if (results.SelectedItem is MessageRowViewModel row)
            {
                search.Open(row);
            }
        };
        results.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter && results.SelectedItem is MessageRowViewModel row)
            {
                search.Open(row);
                // Marking the key as handled stops Enter from going on to other handlers.
                e.Handled = true;
            }
        };

        // It ignores hit tests, so clicks reach the list it overlays.
        var empty = new EmptyState(IconKind.Search, "No results found",
            "Try changing your search query or filters.")
        {
            IsHitTestVisible = false,
        };
        search.PropertyChanged += (_, _) => UpdateEmpty();
        UpdateEmpty();

        var busy = new LoadingIndicator
        {
            VerticalAlignment = VerticalAlignment.Top,
        };
        busy.Bind(IsVisibleProperty, new Avalonia.Data.Binding("IsBusy") { Source = search });

        // Search bar.
        var top = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Avalonia.Thickness(8, 6),
        };
        top.Children.Add(_searchBox);
        top.Children.Add(Ui.Col(go, 1));
        go.Margin = new Avalonia.Thickness(6, 0, 0, 0);

        var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        panel.Children.Add(top);
        panel.Children.Add(Ui.Row(new Border { Padding = new Avalonia.Thickness(10, 0, 10, 4), Child = summary }, 1));
        // None of these three gets a row or column, so they share one cell, with busy drawn on
        // top.
        panel.Children.Add(Ui.Row(new Grid { Children = { results, empty, busy } }, 2));

        Child = panel;
        shell.FocusGlobalSearchRequested += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => _searchBox.FocusInput());

        // The return ends the constructor before the local function that follows.
        return;

        // Before any search, HasSearched is false, so this stays hidden even though there are zero
        // results. After a search with zero results, it shows.
        void UpdateEmpty() => empty.IsVisible = search.HasSearched && search.Results.Count == 0;
    }
}
