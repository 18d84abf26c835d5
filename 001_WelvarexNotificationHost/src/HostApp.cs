/*
 * Runs the resident UI process that takes messages from the main application over a named pipe and
 * turns them into toasts, sounds and saved settings. Setup builds the sound engine and
 * notification manager, loads saved state, starts a frame timer and launches the pipe server on
 * the thread pool. Incoming messages are posted to the UI thread before they reach the manager.
 * Button clicks on toasts go back through the pipe, and when no application receives one, an Open
 * action starts the saved executable directly.
 */
using System.ComponentModel;
using System.Diagnostics;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Avalonia.Styling;
using Welvarex.Notifications.Contracts;

namespace Welvarex.NotificationHost;

/// <summary>The resident Avalonia application. It stays alive with no window visible, servicing the
/// lifetime pipe and rendering toasts. It is always started through the guardian, which owns the
/// single-instance guarantee.</summary>
internal sealed class HostApp : Avalonia.Application
{
    /// <summary>The process exit code: success once the application asks the host to stop cleanly,
    /// non-zero when the runtime failed to start or an unhandled exception escaped.</summary>
    public static int ExitCode { get; private set; } = 1;

    private NotificationManager? _manager;
    private SoundEngine? _sound;
    private PipeServer? _server;
    private Window? _probe;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Cancelled only by a shutdown message, which ends the pipe server loop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private TimeSpan _last;
    private string? _mainExe;

    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The host outlives every window, which would otherwise end the message loop.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        // Avalonia creates no window of its own here. Screen enumeration goes through this hidden window.
        _probe = new Window { Width = 1, Height = 1, ShowInTaskbar = false, SystemDecorations = SystemDecorations.None };

        _sound = new SoundEngine(HostPaths.Home);
        _manager = new NotificationManager(GetScreens, (toast, config) => new ToastWindow(toast, config));
        _manager.ActionTaken += OnActionTaken;

        // The executable path and the preferences are read in two separate passes over the same
        // file.
        _mainExe = ConfigStore.LoadMainExe();
        _manager.Configure(ConfigStore.Load());

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => OnTick();
        _timer.Start();

        _server = new PipeServer(ProtocolInfo.PipeName(), HandleAsync);
        _server.ClientConnected += hello =>
        {
            HostLog.Write($"Application connected (pid {hello.ProcessId}).");
            // The path is saved only when it is new or has changed, so routine reconnects don't
            // rewrite the config file.
            if (!string.IsNullOrEmpty(hello.MainExePath) && hello.MainExePath != _mainExe)
            {
                _mainExe = hello.MainExePath;
                ConfigStore.Save(_manager.Config, _mainExe);
            }
        };
        _server.ClientDisconnected += () => HostLog.Write("Application disconnected; staying alive.");

        // Started on the thread pool and not awaited; it runs until _stop is cancelled.
        _ = Task.Run(() => _server.RunAsync(_stop.Token));

        HostLog.Write("Notification host started.");
        base.OnFrameworkInitializationCompleted();
    }

    private IReadOnlyList<ScreenArea> GetScreens() => _probe!.Screens.All
        .Select(s => new ScreenArea(new PixelBox(s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height), s.Scaling, s.IsPrimary))
        .ToList();

    private void OnTick()
    {
        TimeSpan now = _clock.Elapsed;
        TimeSpan delta = now - _last;
        _last = now;
        // A gap over 250 ms, such as after a stalled UI thread, is replaced by a single 16 ms
        // frame, so a two-second stall advances animations by 16 ms instead of jumping them to the
        // end.
        if (delta > TimeSpan.FromMilliseconds(250)) delta = TimeSpan.FromMilliseconds(16);

        _manager!.Tick(delta);

        // Repaint quickly while animating and relax the clock when idle.
        TimeSpan wanted = TimeSpan.FromMilliseconds(_manager.VisibleCount > 0 ? 16 : 250);
        // The interval is assigned only when it differs, switching between about 60 ticks per
        // second while toasts are visible and four per second when none are.
        if (_timer!.Interval != wanted) _timer.Interval = wanted;
    }

    /// <summary>
    /// Queues the message for the UI thread and completes at once, so the pipe reader can move on;
    /// the effect happens later, with posts handled in the order they were queued.
    /// </summary>
    private Task HandleAsync(PipeMessage message)
    {
        Dispatcher.UIThread.Post(() => Apply(message));
        return Task.CompletedTask;
    }

    private void Apply(PipeMessage message)
    {
        switch (message)
        {
            case ConfigureMessage configure:
                _manager!.Configure(configure.Config);
                // What the manager holds after Configure is saved, not the message's own copy.
                ConfigStore.Save(_manager.Config, _mainExe);
                break;

            case NotifyMessage notify:
                Notify(notify.Toast);
                break;

            case DismissMessage dismiss:
                _manager!.Dismiss(dismiss.Id);
                break;

            case TestSoundMessage test:
                _sound!.Play(test.Path, test.Volume);
                break;

            case ShutdownMessage:
                HostLog.Write("Shutdown requested.");
                // ExitCode is set before Shutdown so the process reports success; cancelling _stop
                // ends the pipe server and CloseAll removes open toasts.
                ExitCode = 0;
                _stop.Cancel();
                _manager!.CloseAll();
                (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
                break;
        }
    }

    private void Notify(ToastNotification toast)
    {
        NotificationConfig config = _manager!.Config;
        // While notifications are disabled the toast is dropped entirely, sound included.
        if (!config.Enabled) return;

        _manager.Show(toast);
        // Sound plays only after the toast is shown and only when sound is enabled; SoundPlanner
        // picks the file from the config and the toast.
        if (config.SoundEnabled) _sound!.Play(SoundPlanner.Resolve(config, toast), config.Volume);
    }

    private void OnActionTaken(ToastNotification toast, NotificationActionKind action)
    {
        // The connected application handles the action; without one, the host opens the application itself.
        _ = Task.Run(async () =>
        {
            ActionMessage message = new(toast.Id, action, toast.MessageId, toast.AccountId);
            if (await _server!.TrySendAsync(message).ConfigureAwait(false)) return;

            // Only Open falls back to launching the application; other actions are dropped when no
            // client received them.
            if (action == NotificationActionKind.Open) StartMainApp();
        });
    }

    private void StartMainApp()
    {
        try
        {
            // An unset or missing executable path does nothing.
            if (string.IsNullOrEmpty(_mainExe) || !File.Exists(_mainExe)) return;
            Process.Start(new ProcessStartInfo(_mainExe) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            HostLog.Write("Could not start Welvarex: " + ex.GetType().Name);
        }
    }
}
