namespace Welvarex.Notifications.Contracts;

/// <summary>How toasts look and behave. Stored as JSON by the application, by the host's config.json and
/// sent over the pipe, so the property names are a persisted format.</summary>
public sealed record NotificationConfig
{
    public const int MinDurationSeconds = 2;
    public const int MaxDurationSeconds = 30;
    public const int MaxVisibleLimit = 8;

    public bool Enabled { get; init; } = true;

    public bool IsDark { get; init; }

    public ToastCorner Corner { get; init; } = ToastCorner.BottomRight;

    /// <summary>-1 is the primary monitor.</summary>
    public int MonitorIndex { get; init; } = -1;

    public ToastMode Mode { get; init; } = ToastMode.Expanded;

    public int DurationSeconds { get; init; } = 7;

    public int MaxVisible { get; init; } = 4;

    public bool NewestNearCorner { get; init; } = true;

    public bool Draggable { get; init; }

    public bool SoundEnabled { get; init; } = true;

    public int Volume { get; init; } = 70;

    /// <summary>A WAV file to play; empty selects the built-in sound.</summary>
    public string DefaultSoundPath { get; init => field = value ?? string.Empty; } = string.Empty;

    /// <summary>The same configuration with every value brought back into the range the settings page offers.</summary>
    public NotificationConfig Normalized() => this with
    {
        Corner = Enum.IsDefined(Corner) ? Corner : ToastCorner.BottomRight,
        MonitorIndex = Math.Max(-1, MonitorIndex),
        Mode = Enum.IsDefined(Mode) ? Mode : ToastMode.Expanded,
        DurationSeconds = Math.Clamp(DurationSeconds, MinDurationSeconds, MaxDurationSeconds),
        MaxVisible = Math.Clamp(MaxVisible, 1, MaxVisibleLimit),
        Volume = Math.Clamp(Volume, 0, 100),
    };
}
