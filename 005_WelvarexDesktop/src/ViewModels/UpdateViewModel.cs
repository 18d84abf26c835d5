using CommunityToolkit.Mvvm.ComponentModel;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Updates;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Drives the update experience: checking the release feed on a timer and on demand,
/// then downloading and installing the offered build with live progress. Downloading and
/// launching the installer live in <see cref="UpdateService"/>; this only orchestrates and
/// exposes state to the UI.
/// </summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    /// <summary>How often the client checks the feed for a newer release.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private readonly UpdateService _service;
    private readonly IDialogService _dialogs;
    private readonly string _workRoot;
    private readonly Func<string, string, Task>? _install;
    private Timer? _timer;
    private bool _offered;
    [ObservableProperty] private UpdateState _state = UpdateState.Idle;
    [ObservableProperty] private UpdateInfo? _update;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _message = string.Empty;
    [ObservableProperty] private DateTime? _lastChecked;

    public UpdateViewModel(UpdateService service, IDialogService dialogs, string? workRoot = null,
        Func<string, string, Task>? install = null)
    {
        _service = service;
        _dialogs = dialogs;
        _workRoot = workRoot ?? UpdateService.DefaultWorkRoot();
        _install = install;
    }

    /// <summary>The running version, as the Settings page shows it.</summary>
    public string CurrentVersion => UpdateService.CurrentVersionText;

    /// <summary>True while a check, download or install is in flight.</summary>
    public bool IsBusy => State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing;

    /// <summary>
    /// IsBusy is computed from State and has no backing field, so its change has to be raised here
    /// for bindings to refresh.
    /// </summary>
    partial void OnStateChanged(UpdateState value) => OnPropertyChanged(nameof(IsBusy));

    /// <summary>Starts quiet background checks, offering the window when a release appears.</summary>
    public void StartAutomaticChecks(TimeSpan? firstDelay = null)
    {
        // Repeated calls are ignored, so only one timer ever runs.
        if (_timer is not null) { return; }
        // With no delay given, the first check runs after 20 seconds and then every CheckInterval.
        _timer = new Timer(_ => _ = Ui.InvokeAsync(() => { _ = CheckAndOfferAsync(); }), null,
            firstDelay ?? TimeSpan.FromSeconds(20), CheckInterval);
    }

    /// <summary>
    /// Checks the feed and, when a release is available, offers the window — once per run
    /// (a declined release is not pushed again every six hours; Settings → Check now still
    /// works any time).
    /// </summary>
    private async Task CheckAndOfferAsync()
    {
        if (IsBusy) { return; }
        var available = await CheckAsync(manual: false).ConfigureAwait(false);
        if (!available || _offered) { return; }
        // Set before the dialog opens and never reset here, so later ticks only refresh state and
        // do not offer again.
        _offered = true;
        // The dialog task is discarded so the timer tick ends without waiting for the user to
        // answer.
        await Ui.InvokeAsync(() => { _ = _dialogs.ShowUpdateAsync(); }).ConfigureAwait(false);
    }

    /// <summary>Checks the feed; sets <see cref="UpdateState.Available"/> or up-to-date.</summary>
    public async Task<bool> CheckAsync(bool manual = true)
    {
        // A call during other work starts no new check; it reports whether an offer is already
        // held.
        if (IsBusy) { return State == UpdateState.Available; }
        State = UpdateState.Checking;
        Message = "Checking for updates…";
        try
        {
            Update = await _service.CheckAsync().ConfigureAwait(true);
            LastChecked = DateTime.Now;
            if (Update is null)
            {
                State = UpdateState.UpToDate;
                Message = $"You have the latest version ({CurrentVersion}).";
                return false;
            }
            State = UpdateState.Available;
            Message = $"Version {Update.VersionText} is available.";
            return true;
        }
        catch (Exception ex) when (ex is UpdateException or HttpRequestException or TaskCanceledException)
        {
            // The feed's network errors (unreachable host, timeout) end the check like a bad feed
            // does; otherwise State would stay Checking and IsBusy would block every later check.
            // Automatic checks stay quiet on failure (next tick retries); manual ones say why.
            State = manual ? UpdateState.Failed : UpdateState.Idle;
            Message = manual ? ex.Message : string.Empty;
            return false;
        }
    }

    /// <summary>Downloads the offered build and launches the installer.</summary>
    public async Task InstallAsync()
    {
        var update = Update;
        // Available and Failed both pass, so a failed download can be retried.
        if (update is null || State is UpdateState.Downloading or UpdateState.Installing) { return; }
        try
        {
            State = UpdateState.Downloading;
            Progress = 0;
            Message = $"Downloading version {update.VersionText}…";
            // Progress<T> posts to the context captured here, so updates arrive where this method
            // started.
            var installer = await _service.DownloadAsync(update, _workRoot,
                new Progress<double>(p => Progress = p)).ConfigureAwait(true);

            State = UpdateState.Installing;
            Progress = 1;
            Message = "Installing… Welvarex Desktop restarts in a moment.";
            // An injected install action replaces launching and quitting, and the app keeps
            // running afterwards.
            if (_install is not null) { await _install(installer, _workRoot).ConfigureAwait(true); return; }
            UpdateService.LaunchInstaller(installer, _workRoot);
            await Task.Delay(400).ConfigureAwait(true);
            _dialogs.Quit();
        }
        catch (Exception ex) when (ex is UpdateException or HttpRequestException or TaskCanceledException)
        {
            State = UpdateState.Failed;
            Message = ex.Message;
        }
    }

    /// <summary>Collapses a failed check/install back to idle without extra work.</summary>
    public void Dismiss()
    {
        if (State == UpdateState.Failed)
        {
            // A failed check leaves Update untouched, so a previously found release is offered
            // again here.
            State = Update is null ? UpdateState.Idle : UpdateState.Available;
        }
    }
}
