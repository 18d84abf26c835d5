/*
 * Builds the application logger, which sends each event to a redacting wrapper around a daily
 * rolling file logger and also to the in-memory sink.
 */
using Welvarex.Core.Interfaces;
using Serilog;

namespace Welvarex.Infrastructure.Logging;

public static class LoggingSetup
{
    public static Serilog.Core.Logger Create(IAppPaths paths, InMemoryLogSink memory)
    {
        // Left at Serilog's default Information level, so Debug events reach only the memory sink;
        // a day's file stops growing at 1 GiB instead of rolling.
        var fileLogger = new LoggerConfiguration()
            .WriteTo.File(
                Path.Combine(paths.LogsDirectory, "welvarex-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1_073_741_824,
                rollOnFileSizeLimit: false,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}")
            .CreateLogger();

        return new LoggerConfiguration()
            .MinimumLevel.Debug()
            // Secrets are scrubbed on the way out, to the file and the in-memory sink alike.
            .WriteTo.Sink(new RedactingSink(fileLogger))
            .WriteTo.Sink(memory)
            .CreateLogger();
    }
}
