using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Security;

public static class SecureStorageFactory
{
    /// <summary>
    /// The secrets file lives in the data folder (the default one when none is given). On Windows
    /// every value is encrypted for the signed-in user with DPAPI; elsewhere no keyring is used and
    /// the file is readable and writable by its owner only.
    /// </summary>
    public static ISecureStorage Create(string? dataDirectory = null)
        => new FileSecureStorage(Path.Combine(new AppPaths(dataDirectory).DataDirectory, "secrets.json"));
}

/// <summary>
/// Secrets as a JSON object of key to value in one file, rewritten whole through a temporary file
/// on every change. A missing key (or file) gives null.
/// </summary>
public sealed class FileSecureStorage(string path) : ISecureStorage
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<string?> GetAsync(string key)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return (await ReadAsync().ConfigureAwait(false)).TryGetValue(key, out var stored) ? Unprotect(stored) : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task SetAsync(string key, string value) => UpdateAsync(all => all[key] = Protect(value));

    public Task RemoveAsync(string key) => UpdateAsync(all => all.Remove(key));

    private async Task UpdateAsync(Action<Dictionary<string, string>> change)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var all = await ReadAsync().ConfigureAwait(false);
            change(all);
            var temp = path + ".tmp";
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            await using (var stream = new FileStream(temp, options))
                await JsonSerializer.SerializeAsync(stream, all).ConfigureAwait(false);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Dictionary<string, string>> ReadAsync()
    {
        if (!File.Exists(path))
            return new Dictionary<string, string>(StringComparer.Ordinal);
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream).ConfigureAwait(false)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private static string Protect(string value) => OperatingSystem.IsWindows()
        ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser))
        : value;

    private static string Unprotect(string stored) => OperatingSystem.IsWindows()
        ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser))
        : stored;
}
