/*
 * Persists notification preferences and the main application's executable path as one JSON
 * document in the host's config file, and reads either part back. Every read failure gives
 * defaults or null instead of throwing, so startup never stops on a damaged file. Saves write a
 * sibling .tmp file first and then move it over the target.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Welvarex.Notifications.Contracts;

namespace Welvarex.NotificationHost;

/// <summary>Durable notification preferences, kept only in this host.</summary>
internal static class ConfigStore
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names, and enums are written as their
    /// names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static NotificationConfig Load(string? path = null)
    {
        try
        {
            path ??= HostPaths.ConfigFile;
            // A missing file, or one of 64 KiB or more, counts as no saved state and returns
            // defaults without being parsed.
            if (!File.Exists(path) || new FileInfo(path).Length >= 64 * 1024) return new NotificationConfig();
            StoredState? state = JsonSerializer.Deserialize<StoredState>(File.ReadAllText(path), Options);
            // A JSON null document and a missing Config both fall back to defaults, and loaded
            // values pass through Normalized before use.
            return (state?.Config ?? new NotificationConfig()).Normalized();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            HostLog.Write("Could not read the saved configuration: " + ex.GetType().Name);
            return new NotificationConfig();
        }
    }

    public static string? LoadMainExe(string? path = null)
    {
        try
        {
            path ??= HostPaths.ConfigFile;
            return File.Exists(path) ? JsonSerializer.Deserialize<StoredState>(File.ReadAllText(path), Options)?.MainExePath : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static void Save(NotificationConfig config, string? mainExePath, string? path = null)
    {
        try
        {
            path ??= HostPaths.ConfigFile;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(new StoredState(config, mainExePath), Options));
            // The move replaces the target in one step, so an interrupted write can leave a
            // damaged .tmp file but not a half-written config.
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            HostLog.Write("Could not save the configuration: " + ex.GetType().Name);
        }
    }

    /// <summary>Configuration plus the main application's executable, so the host can start the
    /// application on its own.</summary>
    private sealed record StoredState(NotificationConfig Config, string? MainExePath);
}
