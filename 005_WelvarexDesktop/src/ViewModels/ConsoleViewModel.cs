/*
 * Shows the app log as console lines, keeping a history of at most 1500 entries and a separate
 * list of the lines whose level is switched on. The constructor seeds the history from the sink's
 * snapshot and builds the visible list, then subscribes to new entries. Each new entry is handed
 * to Ui.Post before it touches either list. It is then appended to the history, and is added to
 * Lines only if its level is visible. Toggling a level flag rebuilds Lines from the history, and
 * Dispose unsubscribes from the sink.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Controls;

namespace Welvarex.Desktop.ViewModels;

/// <summary>One console line: its level, a timestamp and its source.</summary>
public sealed class ConsoleLineViewModel
{
    public AppLogEntry Entry { get; }
    public string Time => Entry.TimestampUtc.ToLocalTime().ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Any level other than Debug, Info or Warning is shown as ERROR.
    /// </summary>
    public string Level => Entry.Level switch
    {
        LogLevelKind.Debug => "DEBUG",
        LogLevelKind.Info => "INFO",
        LogLevelKind.Warning => "WARNING",
        _ => "ERROR",
    };
    public string Text => $"{Time} [{Level}] {Entry.Source}: {Entry.Message}";

    public ConsoleLineViewModel(AppLogEntry entry) => Entry = entry;
}

/// <summary>Console tab: live app logs, filterable by level.</summary>
public sealed partial class ConsoleViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Caps both the history and the visible lines.
    /// </summary>
    private const int MaxLines = 1500;

    private readonly List<AppLogEntry> _all = new();
    private readonly IAppLogSink _sink;

    [ObservableProperty] private bool _showDebug = true;
    [ObservableProperty] private bool _showInfo = true;
    [ObservableProperty] private bool _showWarning = true;
    [ObservableProperty] private bool _showError = true;

    public ObservableCollection<ConsoleLineViewModel> Lines { get; } = new();

    /// <summary>Raised after a new line lands (so the console can scroll to the end).</summary>
    public event EventHandler? LineAdded;

    public ConsoleViewModel(IAppLogSink sink)
    {
        _sink = sink;
        _all.AddRange(sink.Snapshot());
        // Lines is built before subscribing, so a live entry is never added to a list that is
        // still being filled.
        Rebuild();
        sink.EntryAdded += OnEntry;
    }

    private bool Visible(AppLogEntry e) => e.Level switch
    {
        LogLevelKind.Debug => ShowDebug,
        LogLevelKind.Info => ShowInfo,
        LogLevelKind.Warning => ShowWarning,
        _ => ShowError,
    };

    private void OnEntry(object? sender, AppLogEntry entry) => Ui.Post(() =>
    {
        _all.Add(entry);
        // Entries arrive one at a time, so a single removal is enough: at 1501 entries the oldest
        // is dropped, leaving 1500.
        if (_all.Count > MaxLines) _all.RemoveAt(0);
        // Hidden entries still stay in the history, so switching their level back on restores them
        // through Rebuild.
        if (!Visible(entry)) return;
        Lines.Add(new ConsoleLineViewModel(entry));
        while (Lines.Count > MaxLines)
            Lines.RemoveAt(0);
        LineAdded?.Invoke(this, EventArgs.Empty);
    });

    // Filtering is client-side: hiding a level just stops rendering its lines.
    partial void OnShowDebugChanged(bool value) => Rebuild();
    partial void OnShowInfoChanged(bool value) => Rebuild();
    partial void OnShowWarningChanged(bool value) => Rebuild();
    partial void OnShowErrorChanged(bool value) => Rebuild();

    private void Rebuild()
    {
        Lines.Clear();
        // Visible entries are filtered before the cap, so the newest 1500 lines that pass the
        // filter are shown.
        foreach (var entry in _all.Where(Visible).TakeLast(MaxLines))
            Lines.Add(new ConsoleLineViewModel(entry));
        LineAdded?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        _all.Clear();
        Lines.Clear();
    }

    /// <summary>All visible lines as plain text (the console's Copy button).</summary>
    public string CopyAll() => string.Join(Environment.NewLine, Lines.Select(l => l.Text));

    public void Dispose() => _sink.EntryAdded -= OnEntry;
}
