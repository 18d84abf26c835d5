using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using Welvarex.Core.Interfaces;
using Welvarex.Notifications.Contracts;

namespace Welvarex.Infrastructure.Notifications;

/// <summary>
/// The application's end of the notification host pipe. It starts the host when needed, introduces itself
/// and re-sends the last configuration on every connect, reconnects with back-off, and raises the actions the
/// host reports. Callers discard its tasks, so nothing here throws; sends while disconnected are dropped.
/// </summary>
public sealed class NotificationHostClient : IDesktopNotificationHost, INotificationService
{
    private const int ConnectTimeoutMs = 3000;
    private static readonly TimeSpan MinBackoff = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

    private readonly IHostLauncher _launcher;
    private readonly ILogger<NotificationHostClient> _logger;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly object _gate = new();
    private CancellationTokenSource? _run;
    private Task? _loop;
    private NamedPipeClientStream? _pipe;
    private volatile NotificationConfig _config = new();

    public NotificationHostClient(IHostLauncher launcher, ILogger<NotificationHostClient> logger)
    {
        _launcher = launcher;
        _logger = logger;
    }

    /// <summary>Raised on the pipe thread.</summary>
    public event Action<ActionMessage>? ActionReceived;

    public event Action<bool>? ConnectionChanged;

    public bool IsAvailable { get; private set; }

    public NotificationConfig Config => _config;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_run is null)
            {
                _run = new CancellationTokenSource();
                CancellationToken token = _run.Token;
                _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>Disconnects; the host stays alive for the next start.</summary>
    public async Task StopAsync()
    {
        CancellationTokenSource? run;
        Task? loop;
        lock (_gate)
        {
            (run, loop) = (_run, _loop);
            (_run, _loop) = (null, null);
        }
        if (run is null) return;

        run.Cancel();
        await loop!.ConfigureAwait(false);
        run.Dispose();
    }

    /// <summary>Kept even while disconnected: it is sent on every connect.</summary>
    public Task ConfigureAsync(NotificationConfig config, CancellationToken cancellationToken = default)
    {
        _config = config;
        return SendAsync(new ConfigureMessage(config), cancellationToken);
    }

    public Task ShowAsync(ToastNotification toast, CancellationToken cancellationToken = default) =>
        SendAsync(new NotifyMessage(toast), cancellationToken);

    public Task DismissAsync(string notificationId, CancellationToken cancellationToken = default) =>
        SendAsync(new DismissMessage(notificationId), cancellationToken);

    /// <summary>A null path plays the built-in sound.</summary>
    public Task TestSoundAsync(string? path, int volume, CancellationToken cancellationToken = default) =>
        SendAsync(new TestSoundMessage(path, volume), cancellationToken);

    /// <summary>Ends the host (it exits with code 0, so its guardian stops too) and stops reconnecting, which
    /// would start it again.</summary>
    public async Task ShutdownHostAsync(CancellationToken cancellationToken = default)
    {
        await SendAsync(new ShutdownMessage(), cancellationToken).ConfigureAwait(false);
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>A plain notice through the host; a no-op while it is not connected.</summary>
    public Task NotifyAsync(string title, string message, CancellationToken cancellationToken = default) =>
        ShowAsync(new ToastNotification { Category = "info", SenderName = title, Subject = message, Preview = message },
            cancellationToken);

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        TimeSpan backoff = MinBackoff;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                _launcher.EnsureStarted();
                await using var pipe = new NamedPipeClientStream(".", ProtocolInfo.PipeName(), PipeDirection.InOut,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.ConnectAsync(ConnectTimeoutMs, cancellationToken).ConfigureAwait(false);
                backoff = MinBackoff;
                await ServeAsync(pipe, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                _logger.LogDebug("Notification host not reachable: {Error}", ex.GetType().Name);
            }

            try
            {
                await Task.Delay(backoff, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
        }
    }

    private async Task ServeAsync(NamedPipeClientStream pipe, CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Hello first, then the configuration the host may have missed while nobody was connected.
            await PipeFraming.WriteAsync(pipe, new HelloMessage(Environment.ProcessId, MainExePath()), cancellationToken).ConfigureAwait(false);
            await PipeFraming.WriteAsync(pipe, new ConfigureMessage(_config), cancellationToken).ConfigureAwait(false);
            _pipe = pipe;
        }
        finally
        {
            _writeGate.Release();
        }

        SetAvailable(true);
        try
        {
            using StreamReader reader = PipeFraming.CreateReader(pipe);
            while (await PipeFraming.ReadAsync(reader, cancellationToken).ConfigureAwait(false) is { } message)
            {
                if (message is ActionMessage action) Raise(() => ActionReceived?.Invoke(action));
            }
        }
        finally
        {
            _pipe = null;
            SetAvailable(false);
        }
    }

    private async Task SendAsync(PipeMessage message, CancellationToken cancellationToken)
    {
        try
        {
            await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_pipe is { } pipe) await PipeFraming.WriteAsync(pipe, message, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writeGate.Release();
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
        {
            // The read loop notices the broken pipe and reconnects.
            _logger.LogDebug("Could not send to the notification host: {Error}", ex.GetType().Name);
        }
    }

    private void SetAvailable(bool available)
    {
        IsAvailable = available;
        Raise(() => ConnectionChanged?.Invoke(available));
    }

    /// <summary>A failing subscriber must not end the connection loop.</summary>
    private void Raise(Action raise)
    {
        try
        {
            raise();
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Notification host event handler failed: {Error}", ex.GetType().Name);
        }
    }

    /// <summary>What the host starts when a toast is opened with no application connected. Under
    /// "dotnet app.dll" the process is the dotnet muxer, which cannot start the application by itself.</summary>
    private static string? MainExePath()
    {
        string? path = Environment.ProcessPath;
        return path is not null && Path.GetFileNameWithoutExtension(path) != "dotnet" ? path : null;
    }
}
