using Welvarex.Notifications.Contracts;

namespace Welvarex.NotificationHost;

/// <summary>Which sound a toast plays.</summary>
internal static class SoundPlanner
{
    /// <summary>The custom sound, or null for the built-in one.</summary>
    public static string? Resolve(NotificationConfig config, ToastNotification toast) =>
        string.IsNullOrEmpty(config.DefaultSoundPath) ? null : config.DefaultSoundPath;
}
