/*
 * Shows the progress of a bundled account import run by AccountWizardViewModel, rebuilding the
 * status line, bar, counts, summary and action button from the view model whenever any of its
 * properties changes. Each result line added to ImportResults is shown in a scrolling log, which
 * is scrolled to the end as lines arrive. A single action button cancels while importing and
 * closes afterwards, and Escape and RequestClose go through the same logic. An inline banner
 * collects a one-time code when the import pauses for one.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Bundled account import. It does not close itself when done: the summary of accounts that were
/// skipped or failed stays on screen until it is dismissed, and it can be cancelled midway.
/// </summary>
public sealed class ImportProgressWindow : BaseModalWindow
{
    private readonly AccountWizardViewModel _vm;
    private readonly ProgressBar _bar;
    private readonly TextBlock _status;
    private readonly TextBlock _counts;
    private readonly TextBlock _summary;
    private readonly ScrollViewer _scroll;
    private readonly ToolButton _action;

    public ImportProgressWindow(AccountWizardViewModel vm)
    {
        _vm = vm;
        Title = "Adding accounts";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _bar = new ProgressBar { Height = 6, Minimum = 0, ShowProgressText = false };
        _status = new TextBlock
        {
            FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Palette.TextPrimary,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _counts = new TextBlock { FontSize = 12, Foreground = Palette.TextSecondary };
        _summary = new TextBlock { FontSize = 12, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap };
        _scroll = new ScrollViewer { MinHeight = 160, MaxHeight = 300 };
        // Starts as "Cancel"; Refresh replaces its label and variant on every update, so this
        // initial text is only seen before the first Refresh.
        _action = ToolButton.Labeled(IconKind.None, "Cancel", OnAction, ButtonVariant.Outline);
        _action.MinHeight = 30;

        // Colour example: "bob: added" ends with ": added" and is green; "bob: already added" ends
        // with "y added", fails that test and is muted; "bob: timed out" matches neither test and
        // is red.
        ItemsControl log = new()
        {
            ItemsSource = vm.ImportResults,
            ItemTemplate = new FuncDataTemplate<string>((line, _) => line is null ? null : new TextBlock
            {
                Text = line,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                // Per-account lines other than the final "added" are failures or skips.
                Foreground = line.EndsWith(": added", StringComparison.Ordinal) ? Palette.Success
                    : (line.Contains("already added", StringComparison.Ordinal) || line.Contains("ignored", StringComparison.Ordinal)
                        ? Palette.TextMuted : Palette.Error),
                Margin = new Thickness(0, 0, 0, 3),
            })
        };
        _scroll.Content = new Border { Padding = new Thickness(10, 8), Child = log };

        Content = new StackPanel
        {
            Margin = new Thickness(20, 18),
            Spacing = 10,
            Children =
            {
                Ui.Text("Adding accounts", Palette.TextPrimary, 16, FontWeight.SemiBold),
                _status,
                _bar,
                _counts,
                BuildCodePrompt(),
                new Border
                {
                    Background = Palette.InputBg,
                    BorderBrush = Palette.Border,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Child = _scroll,
                },
                _summary,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { _action },
                },
            },
        };

        // Both handlers are removed on Closed, so the view model stops holding references to this
        // window once it is gone.
        vm.PropertyChanged += OnChanged;
        vm.ImportResults.CollectionChanged += OnResults;
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= OnChanged;
            vm.ImportResults.CollectionChanged -= OnResults;
        };
        // Closing is not cancelled here: the window still closes, and an import still running is
        // cancelled.
        Closing += (_, e) =>
        {
            if (_vm.IsImporting)
            {
                // Closing the window mid-run stops the import.
                _vm.Cancel();
            }
        };
        // Escape behaves like the action button: the first press during an import cancels it, and
        // a press after it finishes closes the window.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                OnAction();
                e.Handled = true;
            }
        };
        // Initial fill, so the window reflects the view model's current state before any change
        // event arrives.
        Refresh();
    }

    /// <inheritdoc />
    protected override void RequestClose() => OnAction();

    /// <summary>
    /// While importing, this only cancels and returns, leaving the window open so the final summary
    /// can be read; a later call closes it.
    /// </summary>
    private void OnAction()
    {
        if (_vm.IsImporting)
        {
            _vm.Cancel();
            return;
        }

        Close();
    }

    /// <summary>
    /// Any property change, whichever it is, triggers a full Refresh, deferred through Ui.Post.
    /// </summary>
    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => Ui.Post(Refresh);

    /// <summary>
    /// Keeps the newest result line in view; the scroll is deferred through Ui.Post like Refresh.
    /// </summary>
    private void OnResults(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => Ui.Post(() => _scroll.ScrollToEnd());

    private void Refresh()
    {
        // Max with 1 keeps a valid range when the total is 0, so the bar shows empty rather than
        // an invalid range.
        _bar.Maximum = Math.Max(1, _vm.ImportTotal);
        _bar.Value = _vm.ImportDone;
        // Example: ImportDone 2, ImportTotal 5, ImportCurrent "bob" gives "Adding 3 of 5: bob";
        // with ImportDone 5 the Min caps it at "Adding 5 of 5". An empty ImportCurrent gives
        // "Checking 5 accounts…".
        _status.Text = _vm.IsImporting
            ? _vm.ImportCurrent.Length > 0
                ? $"Adding {Math.Min(_vm.ImportDone + 1, _vm.ImportTotal)} of {_vm.ImportTotal}: {_vm.ImportCurrent}"
                : $"Checking {_vm.ImportTotal} accounts…"
            : $"Finished: {_vm.ImportDone} of {_vm.ImportTotal} processed";
        _counts.Text = $"{_vm.ImportAdded} added  ·  {_vm.ImportFailed} failed  ·  {_vm.ImportSkipped} skipped (duplicates)";
        // The summary text is shown only once the import has stopped.
        _summary.Text = _vm.IsImporting ? string.Empty : _vm.ImportSummary;
        _action.SetContent(IconKind.None, _vm.IsImporting ? "Cancel import" : "Close");
        // Danger while a click would cancel, Accent once a click would close.
        _action.Variant = _vm.IsImporting ? ButtonVariant.Danger : ButtonVariant.Accent;
    }

    /// <summary>A bundled import stops on a one-time code too, so it needs the same prompt inline.</summary>
    private Control BuildCodePrompt()
    {
        TextBlock prompt = new()
        {
            Foreground = Palette.Warning,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        };
        // The binding takes the view model as its explicit Source, so it does not depend on the
        // window's DataContext.
        prompt.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(AccountWizardViewModel.ImportCodePrompt)) { Source = _vm });

        TextBox tokenBox = FormHelpers.Text(_vm, nameof(AccountWizardViewModel.OneTimeCode), "6-digit code");
        tokenBox.MaxLength = 64;
        // Enter submits the code just like the "Submit code" button.
        tokenBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                _vm.SubmitImportCode();
                e.Handled = true;
            }
        };

        Border banner = new()
        {
            Background = Palette.WarningSoft,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Child = new StackPanel
            {
                Children =
                {
                    prompt,
                    tokenBox,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Margin = new Thickness(0, 6, 0, 0),
                        Children =
                        {
                            ToolButton.Labeled(IconKind.Check, "Submit code", _vm.SubmitImportCode, ButtonVariant.Accent),
                            ToolButton.Labeled(IconKind.None, "Skip this account", _vm.SkipImportAccount, ButtonVariant.Flat),
                        },
                    },
                },
            },
        };

        // The whole banner, including its buttons, is shown only while the view model reports
        // IsAwaitingImportCode.
        banner.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding(nameof(AccountWizardViewModel.IsAwaitingImportCode)) { Source = _vm });
        return banner;
    }
}
