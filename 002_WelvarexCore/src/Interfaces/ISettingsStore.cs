/*
 * Unlike ISecureStorage, every method here takes an optional CancellationToken, and GetAsync may
 * return null.
 */
namespace Welvarex.Core.Interfaces;

/// <summary>App settings stored by key.</summary>
public interface ISettingsStore
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task SetAsync(string key, string value, CancellationToken cancellationToken = default);
    Task RemoveAsync(string key, CancellationToken cancellationToken = default);
}
