/*
 * Keeps the desktop notification configuration, wires native notification buttons back into the
 * app, and backs the notification settings page. NotificationPreferences stores the configuration
 * as JSON under a versioned key and pushes an effective copy to the host, with the master switch
 * and dark/light theme applied, on every update and theme change. NotificationActionHandler
 * listens for host action events and either flags a message as read or opens it in a tab.
 * NotificationSettingsViewModel fills its bindable properties from the preferences inside a
 * loading guard. After that, every property change writes the whole configuration back through
 * UpdateAsync without awaiting it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Application.Services;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Infrastructure.Notifications;
using Welvarex.Notifications.Contracts;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Loads/saves the desktop notification configuration, keeps the host synchronised
/// with it (including the host-autostart setting) and re-pushes it when the theme
/// changes.
/// </summary>
public sealed class NotificationPreferences
{
    private readonly ISettingsStore _store;
    private readonly AppSettings _settings;
    private readonly ThemeManager _theme;
    private readonly IDesktopNotificationHost _host;
    private readonly HostLauncher? _launcher;
    /// <summary>
    /// Holds the stored configuration only; Current overlays the master switch and theme when read,
    /// so those two values are never taken from the saved JSON. Starts as a default so Current and
    /// PushAsync work before LoadAsync.
    /// </summary>
    private NotificationConfig _config = new();

    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively; the enum converter stores
    /// enums by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public NotificationPreferences(ISettingsStore store, AppSettings settings, ThemeManager theme, IDesktopNotificationHost host, IServiceProvider services)
    {
        _store = store;
        _settings = settings;
        _theme = theme;
        _host = host;
        // The launcher is optional: GetService gives null when it is not registered, and each use
        // below checks for that.
        _launcher = services.GetService(typeof(HostLauncher)) as HostLauncher;
        // The event handler cannot be async, so the push task is discarded; this keeps IsDark in
        // the host current after a theme switch.
        theme.ThemeChanged += (_, _) => _ = PushAsync();
    }

    /// <summary>Whether the notification host is started together with the app.</summary>
    public bool AutostartHost { get; private set; } = true;

    /// <summary>The configuration with the master switch and current appearance applied.</summary>
    public NotificationConfig Current => _config with
    {
        Enabled = _settings.NotificationsEnabled,
        IsDark = _theme.Current == AppTheme.Dark
    };

    public async Task LoadAsync()
    {
        // A missing or empty value keeps the current _config, so a first run uses the defaults.
        var raw = await _store.GetAsync("notifications.config.v1").ConfigureAwait(false);
        if (!string.IsNullOrEmpty(raw))
        {
            try
            {
                // A stored JSON null deserializes to null and is replaced with a default before
                // normalizing.
                _config = (JsonSerializer.Deserialize<NotificationConfig>(raw, Json) ?? new NotificationConfig()).Normalized();
            }
            catch (JsonException)
            {
                // Malformed JSON falls back to defaults instead of failing the load; the stored
                // text stays until the next UpdateAsync overwrites it.
                _config = new NotificationConfig();
            }
        }

        // Defaults to true when the key is absent. Unlike SetAutostartAsync, this sets the
        // launcher flag without calling SyncAutostart.
        AutostartHost = await _store.GetBoolAsync("notifications.host.autostart", true).ConfigureAwait(false);
        if (_launcher is not null)
        {
            _launcher.AutostartEnabled = AutostartHost;
        }
    }

    /// <summary>Applies a change to the configuration, persists it and pushes it to the host.</summary>
    public async Task<NotificationConfig> UpdateAsync(Func<NotificationConfig, NotificationConfig> change)
    {
        // Normalizes before saving, so the stored JSON and the pushed configuration agree. The
        // returned value is the stored configuration, without the Current overlay.
        _config = change(_config).Normalized();
        await _store.SetAsync("notifications.config.v1", JsonSerializer.Serialize(_config, Json)).ConfigureAwait(false);
        await PushAsync().ConfigureAwait(false);
        return _config;
    }

    /// <summary>Pushes the effective configuration to the host (appearance always current).</summary>
    public Task PushAsync() => _host.ConfigureAsync(Current);

    /// <summary>
    /// Changes start-with-the-app, persists it and syncs the launcher's autostart entry.
    /// </summary>
    public async Task SetAutostartAsync(bool enabled)
    {
        AutostartHost = enabled;
        // Stored as the text "True" or "False".
        await _store.SetAsync("notifications.host.autostart", enabled.ToString()).ConfigureAwait(false);
        if (_launcher is not null)
        {
            _launcher.AutostartEnabled = enabled;
            _launcher.SyncAutostart();
        }
    }

    /// <summary>Loads the configuration, pushes it and starts the notification host.</summary>
    public async Task StartHostAsync()
    {
        // Loads first so the host's first configuration reflects stored settings; the host is
        // configured before it is started.
        await LoadAsync().ConfigureAwait(false);
        await _host.ConfigureAsync(Current).ConfigureAwait(false);
        await _host.StartAsync().ConfigureAwait(false);
    }
}

/// <summary>Acts on the buttons pressed on native notifications (Mark as read / Reply).</summary>
public sealed class NotificationActionHandler : IDisposable
{
    private readonly IDesktopNotificationHost _host;
    private readonly IMessageRepository _messages;
    private readonly IMailActionService _actions;
    private readonly Func<MainWindowViewModel?> _shell;
    private readonly ILogger<NotificationActionHandler> _logger;

    public NotificationActionHandler(IDesktopNotificationHost host, IMessageRepository messages, IMailActionService actions, IServiceProvider services, ILogger<NotificationActionHandler> logger)
    {
        _host = host;
        _messages = messages;
        _actions = actions;
        // Resolved lazily on each call instead of in the constructor.
        _shell = () => (MainWindowViewModel?)services.GetService(typeof(MainWindowViewModel));
        _logger = logger;
        // Removed again in Dispose.
        _host.ActionReceived += OnAction;
    }

    /// <summary>Brings the main window to the foreground (new tabs must be visible).</summary>
    public Action? ActivateMainWindow { get; set; }

    private void OnAction(ActionMessage action)
    {
        // Actions with no kind, or whose message id is not a GUID, are dropped without logging.
        if (action.Action == NotificationActionKind.None || !Guid.TryParse(action.MessageId, out var messageId))
        {
            return;
        }

        // The discarded task cannot fault unseen, because HandleAsync catches and logs every
        // exception itself.
        Ui.Post(() => _ = HandleAsync(action.Action, messageId));
    }

    public async Task HandleAsync(NotificationActionKind action, Guid messageId)
    {
        try
        {
            // MarkRead only sets the flag and returns without showing a window; every other kind
            // loads the message and opens it in a tab. ConfigureAwait(true) resumes on the
            // captured context for the window calls.
            if (action == NotificationActionKind.MarkRead)
            {
                await _actions.SetFlagAsync(new[] { messageId }, MessageFlags.Read, true, CancellationToken.None).ConfigureAwait(true);
                return;
            }

            var message = await _messages.GetByIdAsync(messageId, CancellationToken.None).ConfigureAwait(true);
            if (message is null)
            {
                // An id with no stored message is ignored.
                return;
            }

            ActivateMainWindow?.Invoke();
            await _shell()!.OpenMessageTabAsync(message).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged; cancellation is swallowed silently by the
            // catch above.
            _logger.LogWarning("Notification action {Action} failed: {Error}", action, exception.GetType().Name);
        }
    }

    public void Dispose() => _host.ActionReceived -= OnAction;
}

/// <summary>Notification settings page (Settings → Notifications).</summary>
public sealed partial class NotificationSettingsViewModel : ObservableObject
{
    private readonly NotificationPreferences _prefs;
    private readonly IDesktopNotificationHost _host;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Starts true so property changes made before LoadAsync finishes never save; LoadAsync clears
    /// it.
    /// </summary>
    private bool _loading = true;

    public NotificationSettingsViewModel(NotificationPreferences prefs, IDesktopNotificationHost host, IDialogService dialogs)
    {
        _prefs = prefs;
        _host = host;
        _dialogs = dialogs;
    }

    /// <summary>
    /// Positions are cast straight to and from ToastCorner, so entry i must match enum value i.
    /// </summary>
    public IReadOnlyList<string> CornerOptions { get; } = new[] { "Top right", "Top left", "Bottom right", "Bottom left" };

    /// <summary>
    /// On save, index 0 becomes Compact and any other index becomes Expanded; on load, Mode is cast
    /// to int.
    /// </summary>
    public IReadOnlyList<string> ModeOptions { get; } = new[] { "Compact", "Expanded (with preview)" };

    /// <summary>
    /// 1 through MaxVisibleLimit inclusive; a limit of 5 gives 1, 2, 3, 4, 5.
    /// </summary>
    public IReadOnlyList<int> MaxVisibleOptions { get; } = Enumerable.Range(1, NotificationConfig.MaxVisibleLimit).ToArray();

    [ObservableProperty]
    private IReadOnlyList<string> _monitorOptions = new[] { "Primary monitor" };

    [ObservableProperty]
    private int _cornerIndex = 2;

    [ObservableProperty]
    private int _monitorIndex;

    [ObservableProperty]
    private int _modeIndex = 1;

    [ObservableProperty]
    private double _durationSeconds = 7;

    [ObservableProperty]
    private int _maxVisible = 4;

    [ObservableProperty]
    private bool _newestNearCorner = true;

    [ObservableProperty]
    private bool _draggable;

    [ObservableProperty]
    private bool _soundEnabled = true;

    [ObservableProperty]
    private double _volume = 70;

    [ObservableProperty]
    private string _soundPath = string.Empty;

    [ObservableProperty]
    private bool _autostartHost = true;

    [ObservableProperty]
    private string _status = string.Empty;

    public string SoundLabel => string.IsNullOrEmpty(SoundPath) ? "Built-in chime" : Path.GetFileName(SoundPath);

    public string DurationLabel => $"{DurationSeconds:0} s";

    public string VolumeLabel => $"{Volume:0}%";

    /// <summary>
    /// Rebuilds the monitor list (index 0 is the primary monitor, then one entry per
    /// monitor) and keeps the current selection while it still exists.
    /// </summary>
    public void SetMonitors(int count)
    {
        var options = new List<string> { "Primary monitor" };
        // A count of 2 gives "Primary monitor", "Monitor 1", "Monitor 2"; a negative count is
        // treated as 0.
        options.AddRange(Enumerable.Range(1, Math.Max(0, count)).Select(i => $"Monitor {i}"));
        // Captured before the list is swapped so the selection can be restored; an index past the
        // new end falls back to 0. Setting MonitorIndex triggers Save unless loading.
        var selected = MonitorIndex;
        MonitorOptions = options;
        MonitorIndex = selected < options.Count ? selected : 0;
    }

    public async Task LoadAsync()
    {
        // Reloads from the store each time through the preferences.
        await _prefs.LoadAsync();
        var config = _prefs.Current;
        // Set before assigning: each generated setter runs its OnChanged hook and Save, which
        // would otherwise write half-loaded values back.
        _loading = true;
        CornerIndex = (int)config.Corner;
        // Stored -1 (automatic) maps to entry 0, "Primary monitor"; stored 0 maps to entry 1,
        // "Monitor 1".
        MonitorIndex = config.MonitorIndex + 1;
        ModeIndex = (int)config.Mode;
        DurationSeconds = config.DurationSeconds;
        MaxVisible = config.MaxVisible;
        NewestNearCorner = config.NewestNearCorner;
        Draggable = config.Draggable;
        SoundEnabled = config.SoundEnabled;
        Volume = config.Volume;
        SoundPath = config.DefaultSoundPath;
        AutostartHost = _prefs.AutostartHost;
        _loading = false;
        // Status has no change hook, so setting it never saves.
        Status = HostStatus();
    }

    private string HostStatus() => _host.IsAvailable
        ? "Notification host: running."
        : "Notification host: not connected. It is started automatically; notifications use the in-app toast until it is.";

    private void Save()
    {
        if (_loading)
        {
            return;
        }

        // Every change rewrites all fields and starts an unawaited UpdateAsync, so a dragged
        // slider issues one write per change. Rounding uses Math.Round's default to-even rule: 6.6
        // s becomes 7, 6.5 s becomes 6, and volume 70.4 becomes 70.
        _ = _prefs.UpdateAsync(c => c with
        {
            Corner = (ToastCorner)Math.Clamp(CornerIndex, 0, 3),
            MonitorIndex = MonitorIndex - 1, // -1 = automatic
            Mode = ModeIndex == 0 ? ToastMode.Compact : ToastMode.Expanded,
            DurationSeconds = (int)Math.Round(DurationSeconds),
            MaxVisible = MaxVisible,
            NewestNearCorner = NewestNearCorner,
            Draggable = Draggable,
            SoundEnabled = SoundEnabled,
            Volume = (int)Math.Round(Volume),
            DefaultSoundPath = SoundPath
        });
    }

    partial void OnCornerIndexChanged(int value) => Save();

    partial void OnMonitorIndexChanged(int value) => Save();

    partial void OnModeIndexChanged(int value) => Save();

    partial void OnDurationSecondsChanged(double value)
    {
        // DurationLabel is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(DurationLabel));
        Save();
    }

    partial void OnMaxVisibleChanged(int value) => Save();

    partial void OnNewestNearCornerChanged(bool value) => Save();

    partial void OnDraggableChanged(bool value) => Save();

    partial void OnSoundEnabledChanged(bool value) => Save();

    partial void OnVolumeChanged(double value)
    {
        OnPropertyChanged(nameof(VolumeLabel));
        Save();
    }

    partial void OnSoundPathChanged(string value)
    {
        OnPropertyChanged(nameof(SoundLabel));
        Save();
    }

    partial void OnAutostartHostChanged(bool value)
    {
        // Autostart is saved separately from the configuration JSON and skipped while loading.
        if (!_loading)
        {
            _ = _prefs.SetAutostartAsync(value);
        }
    }

    public async Task BrowseSoundAsync()
    {
        // Only the first picked file is used; an empty result leaves the settings unchanged.
        var files = await _dialogs.PickFilesAsync("Choose a WAV sound");
        if (files.Count == 0)
        {
            return;
        }

        var path = files[0];
        // The extension is checked first so this case gets its own message before the content
        // check.
        if (!path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
        {
            Status = "Only .wav files can be used as a notification sound.";
            return;
        }

        if (!IsValidWav(path))
        {
            Status = "That file is not a valid WAV sound (or it is larger than 20 MB).";
            return;
        }

        // Setting SoundPath refreshes SoundLabel and saves.
        SoundPath = path;
        Status = "Sound changed.";
    }

    /// <summary>True for a file of at most 20 MB that starts with a RIFF/WAVE header.</summary>
    private static bool IsValidWav(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Fewer than 12 bytes cannot hold the header read below; the limit is 20 × 1024 × 1024
            // = 20,971,520 bytes, computed as long.
            if (!info.Exists || info.Length < 12 || info.Length > 20L * 1024 * 1024) return false;
            var header = new byte[12];
            // If the file is shorter than expected, ReadExactly throws EndOfStreamException, an
            // IOException, which the catch turns into false.
            using (var stream = info.OpenRead()) stream.ReadExactly(header);
            // Bytes 0–3 must read "RIFF" and bytes 8–11 "WAVE"; the chunk size in bytes 4–7 is not
            // checked.
            return header.AsSpan(0, 4).SequenceEqual("RIFF"u8) && header.AsSpan(8, 4).SequenceEqual("WAVE"u8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void UseBuiltInSound()
    {
        // An empty path means the built-in chime to SoundLabel and TestSoundAsync; the change also
        // saves.
        SoundPath = string.Empty;
        Status = "Using the built-in chime.";
    }

    public async Task TestSoundAsync()
    {
        if (!_host.IsAvailable)
        {
            Status = HostStatus();
            return;
        }

        // An empty path is sent as null; the volume is rounded to a whole percent.
        await _host.TestSoundAsync(string.IsNullOrEmpty(SoundPath) ? null : SoundPath, (int)Math.Round(Volume));
        Status = "Playing the sound…";
    }

    public async Task SendTestAsync()
    {
        if (!_host.IsAvailable)
        {
            Status = HostStatus();
            return;
        }

        // Pushes the current configuration before showing the sample toast.
        await _prefs.PushAsync();
        await _host.ShowAsync(new ToastNotification
        {
            Category = "mail",
            AccountName = "demo@mail.example",
            SenderName = "Welvarex",
            SenderEmail = "hello@mail.example",
            Subject = "This is how a notification looks",
            Preview = "New messages appear here without taking focus away from what you are doing. Hover to keep it open, swipe or press ✕ to close it."
        });
        Status = "Test notification sent.";
    }

    public Task PushGlobalAsync() => _prefs.PushAsync();
}
