/*
 * Holds recent log events for an in-app view: each Serilog event is redacted and reduced to a
 * timestamp, level, short source name and text. It is queued under a lock, with the oldest entries
 * dropped past 2000, then announced through EntryAdded; Snapshot copies the queue under the same
 * lock.
 */
using System.Collections.Concurrent;
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Shared.Helpers;
using Serilog.Core;
using Serilog.Events;

namespace Welvarex.Infrastructure.Logging;

/// <summary>Serilog sink feeding the in-app Logs view with a bounded ring buffer.</summary>
public sealed class InMemoryLogSink : ILogEventSink, IAppLogSink
{
    private const int Capacity = 2000;
    private readonly object _gate = new();
    private readonly Queue<AppLogEntry> _entries = new();

    public event EventHandler<AppLogEntry>? EntryAdded;

    public void Emit(LogEvent logEvent)
    {
        var message = LogRedactor.Redact(logEvent.RenderMessage());

        // SourceContext renders with quotes, hence the trim; "A.B.Worker" becomes Worker, and
        // events without it are tagged app.
        var entry = new AppLogEntry(
            logEvent.Timestamp.UtcDateTime,
            Map(logEvent.Level),
            logEvent.Properties.TryGetValue("SourceContext", out var context)
                ? ShortName(context.ToString().Trim('"'))
                : "app",
            message);

        lock (_gate)
        {
            _entries.Enqueue(entry);
            while (_entries.Count > Capacity) _entries.Dequeue();
        }

        // Raised after the lock is released, on the emitting thread, so slow handlers never block
        // other writers.
        EntryAdded?.Invoke(this, entry);
    }

    public IReadOnlyList<AppLogEntry> Snapshot()
    {
        lock (_gate) return _entries.ToArray();
    }

    private static LogLevelKind Map(LogEventLevel level) => level switch
    {
        LogEventLevel.Verbose or LogEventLevel.Debug => LogLevelKind.Debug,
        LogEventLevel.Information => LogLevelKind.Info,
        LogEventLevel.Warning => LogLevelKind.Warning,
        _ => LogLevelKind.Error,
    };

    private static string ShortName(string name)
    {
        var dot = name.LastIndexOf('.');
        return dot >= 0 ? name[(dot + 1)..] : name;
    }
}
