using Welvarex.Shared.Helpers;
using Serilog.Core;
using Serilog.Events;
using Serilog.Parsing;

namespace Welvarex.Infrastructure.Logging;

/// <summary>
/// Wraps a sink and scrubs secrets (tokens, auth codes, passwords) out of the *rendered* log
/// message before it is written, and drops any exception, keeping only its type name.
/// Only the SourceContext property is passed on.
/// </summary>
public sealed class RedactingSink(ILogEventSink inner) : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        var message = LogRedactor.Redact(logEvent.RenderMessage());

        // Keep the exception type as a terse marker, without the (potentially PII-bearing) message.
        if (logEvent.Exception is not null)
            message += $" [{logEvent.Exception.GetType().Name}]";

        var safe = new LogEvent(
            logEvent.Timestamp,
            logEvent.Level,
            exception: null,
            new MessageTemplate([new TextToken(message)]),
            logEvent.Properties
                .Where(p => p.Key == "SourceContext")
                .Select(p => new LogEventProperty(p.Key, p.Value)));

        inner.Emit(safe);
    }
}
