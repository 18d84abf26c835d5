using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// One saved arrangement of the panels. Sizes are absolute device-independent pixels or ratios
/// that work at every width, so restoring a layout on a different monitor produces the same look.
/// </summary>
/// <param name="FolderWidth">Width of the folder tree column.</param>
/// <param name="ListRatio">Share of the message area given to the message list, between 0 and 1.</param>
/// <param name="DockHeight">Height of the bottom dock when it is shown.</param>
/// <param name="FolderVisible">Whether the folder tree column is shown.</param>
/// <param name="PreviewVisible">Whether the preview is shown at all.</param>
/// <param name="DockVisible">Whether the bottom dock is shown.</param>
/// <param name="DockTab">Which dock tab is showing.</param>
public sealed record LayoutState(
    double FolderWidth = LayoutState.DefaultFolderWidth,
    double ListRatio = LayoutState.DefaultListRatio,
    double DockHeight = 230,
    bool FolderVisible = true,
    bool PreviewVisible = true,
    bool DockVisible = false,
    DockTabKind DockTab = DockTabKind.SyncActivity)
{
    /// <summary>
    /// Any preset without its own case, Default included, gets the record's default values.
    /// </summary>
    public static LayoutState For(LayoutPreset preset) => preset switch
    {
        LayoutPreset.Compact => new LayoutState(FolderWidth: MinFolderWidth, ListRatio: 0.45, DockHeight: 200),
        LayoutPreset.Reading => new LayoutState(FolderWidth: DefaultFolderWidth, ListRatio: 0.30, DockHeight: 200),
        LayoutPreset.Focus => new LayoutState(DockHeight: 200, FolderVisible: false, PreviewVisible: false, DockVisible: false),
        _ => new LayoutState(),
    };

    /// <summary>Width of the folder tree column when it is first shown.</summary>
    public const double DefaultFolderWidth = 220;

    /// <summary>Share of the message area given to the message list by default.</summary>
    public const double DefaultListRatio = 0.40;

    /// <summary>The narrowest the folder tree is allowed to become.</summary>
    public const double MinFolderWidth = 160;

    /// <summary>The narrowest the message list is allowed to become while the preview is open.</summary>
    public const double MinListWidth = 280;

    /// <summary>The narrowest the preview is allowed to become while the list is open.</summary>
    public const double MinPreviewWidth = 350;

    /// <summary>The shortest the dock is allowed to become while it is open.</summary>
    public const double MinDockHeight = 90;
    /// <summary>
    /// Returns a copy with values kept inside the supported range. Pixel sizes are never clamped
    /// to the window.
    /// </summary>
    public LayoutState Normalised() => this with
    {
        FolderWidth = Math.Max(MinFolderWidth, FolderWidth),
        ListRatio = ListRatio is > 0.05 and < 0.95 ? ListRatio : DefaultListRatio,
        DockHeight = Math.Max(MinDockHeight, DockHeight),
        DockTab = Enum.IsDefined(DockTab) ? DockTab : DockTabKind.SyncActivity,
    };
}

/// <summary>
/// Owns the panel layout and persists it per user. Every part of the shell reads from this object
/// so showing or hiding a panel is a state change, not a code path in the window.
/// </summary>
public sealed partial class LayoutViewModel : ObservableObject
{
    /// <summary>
    /// Saved layouts are read only under these keys, so changing them drops every earlier saved
    /// layout.
    /// </summary>
    private const string PresetKey = "ui.layout.preset.v2";
    private const string StateKey = "ui.layout.state.v2";

    private readonly AppSettings _settings;
    private CancellationTokenSource? _saveDebounce;

    public LayoutViewModel(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>Loads the saved layout, falling back to the default preset's arrangement.</summary>
    public async Task LoadAsync()
    {
        // The awaits resume on the calling context, so the Preset and State assignments below run
        // on the calling thread.
        var presetRaw = await _settings.GetAsync(PresetKey).ConfigureAwait(true);
        var stateRaw = await _settings.GetAsync(StateKey).ConfigureAwait(true);

        // A missing or unparsable preset leaves Preset unchanged.
        if (Enum.TryParse<LayoutPreset>(presetRaw, out var preset))
        {
            Preset = preset;
        }

        // With no saved state, State keeps its initial Default-preset arrangement, whatever preset
        // was read above.
        if (!string.IsNullOrEmpty(stateRaw))
        {
            try
            {
                // A JSON null keeps the current State, and properties missing from the JSON take
                // the record's parameter defaults.
                var saved = JsonSerializer.Deserialize<LayoutState>(stateRaw) ?? State;
                State = saved.Normalised();
            }
            catch (JsonException)
            {
                // Malformed JSON falls back to the arrangement of the preset just loaded.
                State = LayoutState.For(Preset);
            }
        }
    }

    /// <summary>Applies a named preset, replacing the current arrangement.</summary>
    public void ApplyPreset(LayoutPreset preset)
    {
        Preset = preset;
        State = LayoutState.For(preset);
        Commit();
    }

    /// <summary>
    /// Records an arrangement. Called both from preset changes and from the panel splitters;
    /// user resizes pass <paramref name="fromUserResize"/> so <see cref="Changed"/> is not raised
    /// for the drag that produced the arrangement. The layout is saved either way.
    /// </summary>
    public void SetState(LayoutState state, bool fromUserResize)
    {
        // Normalised raises a FolderWidth below 160 to 160, a DockHeight below 90 to 90, and
        // resets a ListRatio outside 0.05 to 0.95, so 0.97 becomes 0.40.
        State = state.Normalised();
        // Splitter drags skip Changed so the views are not resynced against the drag that produced
        // this state.
        Commit(raiseChanged: !fromUserResize);
    }

    /// <summary>Toggles the folder tree column.</summary>
    public void ToggleFolders() => SetState(State with { FolderVisible = !State.FolderVisible }, false);

    /// <summary>Toggles the preview pane.</summary>
    public void TogglePreview() => SetState(State with { PreviewVisible = !State.PreviewVisible }, false);

    /// <summary>Toggles the bottom dock.</summary>
    public void ToggleDock() => SetState(State with { DockVisible = !State.DockVisible }, false);

    /// <summary>Shows the dock on a specific tab.</summary>
    public void ShowDock(DockTabKind tab) => SetState(State with { DockVisible = true, DockTab = tab }, false);

    /// <summary>Raised after the layout changes so every view can resync its geometry.</summary>
    public event EventHandler? Changed;

    [ObservableProperty]
    private LayoutPreset _preset;

    [ObservableProperty]
    private LayoutState _state = LayoutState.For(LayoutPreset.Default);

    private void Commit(bool raiseChanged = true)
    {
        if (raiseChanged)
        {
            // Changed is raised synchronously, before the save is scheduled.
            Changed?.Invoke(this, EventArgs.Empty);
        }

        // Each commit cancels the pending save, so a run of commits less than 400 ms apart writes
        // only once.
        _saveDebounce?.Cancel();
        var cts = _saveDebounce = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(400, cts.Token).ConfigureAwait(false);
                // State and Preset are read when the delay ends, so the write holds the latest
                // values rather than those of the commit that scheduled it.
                await _settings.SetAsync(StateKey, JsonSerializer.Serialize(State)).ConfigureAwait(false);
                await _settings.SetAsync(PresetKey, Preset.ToString()).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }
}
