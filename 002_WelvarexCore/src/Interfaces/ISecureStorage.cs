/*
 * String key-value store with async set, remove and a get that may return null.
 */
namespace Welvarex.Core.Interfaces;

public interface ISecureStorage
{
    Task SetAsync(string key, string value);
    Task<string?> GetAsync(string key);
    Task RemoveAsync(string key);
}
