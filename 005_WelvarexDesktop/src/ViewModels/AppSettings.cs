/*
 * Keeps three boolean preferences in memory, backed by the key-value store passed to the
 * constructor. The properties hold their initializer values until LoadAsync has read the stored
 * ones. Each setter updates the in-memory value first and then returns the store write, saving the
 * flag as "True" or "False" via ToString. The theme is never cached: it is read and parsed on
 * every call.
 */
using Welvarex.Application.Services;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.ViewModels;

public sealed class AppSettings
{
    private readonly ISettingsStore _store;
    public bool LoadExternalImages { get; private set; }

    public bool MailDarkMode { get; private set; }
    public event Action? MailDarkModeChanged;

    /// <summary>
    /// Notifications count as enabled before LoadAsync runs. Each flag falls back to its store
    /// default only when the key is missing.
    /// </summary>
    public bool NotificationsEnabled { get; private set; } = true;

    public AppSettings(ISettingsStore store) => _store = store;

    public async Task LoadAsync()
    {
        LoadExternalImages = await _store.GetBoolAsync("mail.loadExternalImages").ConfigureAwait(false);
        NotificationsEnabled = await _store.GetBoolAsync("notifications.enabled", defaultValue: true).ConfigureAwait(false);
        MailDarkMode = await _store.GetBoolAsync("mail.darkMode", defaultValue: false).ConfigureAwait(false);
        // Raised after every load, even if the value did not change, so listeners apply the stored
        // mode at startup.
        MailDarkModeChanged?.Invoke();
    }

    public Task SetMailDarkModeAsync(bool value)
    {
        MailDarkMode = value;
        // Listeners are notified before the store write finishes. The returned task covers only
        // the write.
        MailDarkModeChanged?.Invoke();
        return _store.SetAsync("mail.darkMode", value.ToString());
    }

    public Task<Welvarex.Desktop.Themes.AppTheme> GetThemeAsync(System.Threading.CancellationToken ct = default) =>
        _store.GetAsync("ui.theme", ct).ContinueWith(t => ThemeManager.Parse(t.Result), ct);

    public Task SetThemeAsync(Welvarex.Desktop.Themes.AppTheme theme) =>
        _store.SetAsync("ui.theme", theme.ToString());

    public Task SetLoadExternalImagesAsync(bool value)
    {
        LoadExternalImages = value;
        return _store.SetAsync("mail.loadExternalImages", value.ToString());
    }

    public Task SetNotificationsEnabledAsync(bool value)
    {
        NotificationsEnabled = value;
        return _store.SetAsync("notifications.enabled", value.ToString());
    }

    public Task<string?> GetAsync(string key) => _store.GetAsync(key);
    public Task SetAsync(string key, string value) => _store.SetAsync(key, value);
}
