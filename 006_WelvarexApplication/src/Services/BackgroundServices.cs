/*
 * Provides small shared services: a clock over the system UTC time, an in-process
 * publish/subscribe bus keyed by message type, JSON and boolean helpers over the settings store,
 * and a mapper that turns server folder paths into standard folder roles with display names and
 * sort order. The bus keeps its handler table behind one lock and runs handlers outside it. The
 * folder mapper prefers a server-supplied role and otherwise falls back to a table of localized
 * leaf names.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Welvarex.Application.Services;

public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}

public sealed class EventBus : IEventBus
{
    private readonly object _gate = new();
    /// <summary>
    /// Handlers are keyed by the exact generic type used at subscription, so publishing a base type
    /// does not reach subscribers of a derived type.
    /// </summary>
    private readonly Dictionary<Type, List<Delegate>> _handlers = [];

    public void Publish<T>(T message)
    {
        Delegate[] handlers;
        lock (_gate)
        {
            if (!_handlers.TryGetValue(typeof(T), out var list))
            {
                return;
            }

            // The handlers are copied under the lock and invoked outside it, so a handler can
            // subscribe or unsubscribe during Publish without changing the list being enumerated.
            handlers = [.. list];
        }

        foreach (var handler in handlers)
        {
            // The cast holds because Subscribe stores only Action<T> delegates under typeof(T).
            try
            {
                ((Action<T>)handler)(message);
            }
            catch
            {
                // A subscriber's failure must not break the publisher or other
                // subscribers.
            }
        }
    }

    public IDisposable Subscribe<T>(Action<T> handler)
    {
        lock (_gate)
        {
            if (!_handlers.TryGetValue(typeof(T), out var list))
            {
                _handlers[typeof(T)] = list = [];
            }

            list.Add(handler);
        }

        // Disposing removes this delegate from its list; the list itself stays in the dictionary
        // even when empty, so later publishes find it and do nothing.
        return new Subscription(() =>
        {
            lock (_gate)
            {
                _handlers[typeof(T)].Remove(handler);
            }
        });
    }

    private sealed class Subscription(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;

        /// <summary>
        /// Exchanging the action for null runs the removal at most once, even when Dispose is
        /// called repeatedly or concurrently.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}

/// <summary>JSON helpers for values of the settings store.</summary>
public static class SettingsStoreExtensions
{
    public static async Task<T?> GetJsonAsync<T>(this ISettingsStore store, string key, CancellationToken cancellationToken = default)
    {
        var value = await store.GetAsync(key, cancellationToken).ConfigureAwait(false);
        // A missing or empty value yields default(T): null for reference types, zero or false for
        // value types.
        if (string.IsNullOrEmpty(value))
        {
            return default;
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(value);
        }
        catch (System.Text.Json.JsonException)
        {
            // A corrupt settings value must not crash a feature; the caller
            // decides how to recover.
            return default;
        }
    }

    public static Task SetJsonAsync<T>(this ISettingsStore store, string key, T value, CancellationToken cancellationToken = default)
    {
        return store.SetAsync(key, System.Text.Json.JsonSerializer.Serialize(value), cancellationToken);
    }

    public static async Task<bool> GetBoolAsync(this ISettingsStore store, string key, bool defaultValue = false, CancellationToken cancellationToken = default)
    {
        var value = await store.GetAsync(key, cancellationToken).ConfigureAwait(false);
        // Only text that bool.TryParse accepts ("true"/"false" in any case, surrounding whitespace
        // allowed) is used; null or anything else returns defaultValue.
        return bool.TryParse(value, out var parsed) ? parsed : defaultValue;
    }
}

public static class FolderMapper
{
    /// <summary>
    /// Keys are leaf names compared ignoring case; the Inbox entries are deliberately excluded by
    /// Map, so only the top-level path counts as the inbox.
    /// </summary>
    private static readonly Dictionary<string, FolderRole> KnownNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["inbox"] = FolderRole.Inbox,
        ["входящие"] = FolderRole.Inbox,

        ["sent"] = FolderRole.Sent,
        ["sent items"] = FolderRole.Sent,
        ["sent mail"] = FolderRole.Sent,
        ["sent messages"] = FolderRole.Sent,
        ["отправленные"] = FolderRole.Sent,

        ["drafts"] = FolderRole.Drafts,
        ["draft"] = FolderRole.Drafts,
        ["черновики"] = FolderRole.Drafts,

        ["archive"] = FolderRole.Archive,
        ["archives"] = FolderRole.Archive,
        ["all mail"] = FolderRole.Archive,
        ["архив"] = FolderRole.Archive,

        ["spam"] = FolderRole.Spam,
        ["junk"] = FolderRole.Spam,
        ["junk e-mail"] = FolderRole.Spam,
        ["junk email"] = FolderRole.Spam,
        ["bulk mail"] = FolderRole.Spam,
        ["спам"] = FolderRole.Spam,

        ["trash"] = FolderRole.Trash,
        ["deleted"] = FolderRole.Trash,
        ["deleted items"] = FolderRole.Trash,
        ["deleted messages"] = FolderRole.Trash,
        ["bin"] = FolderRole.Trash,
        ["корзина"] = FolderRole.Trash,
    };

    /// <summary>
    /// <paramref name="fullName"/> is the folder's complete path and <paramref name="delimiter"/> the
    /// server's hierarchy separator. A <paramref name="specialUse"/> attribute (SPECIAL-USE, RFC 6154) always
    /// wins; otherwise the decision uses the final path segment only, and only the top-level "INBOX" is
    /// treated as the inbox.
    /// </summary>
    public static FolderRole Map(string fullName, char delimiter, FolderRole? specialUse = null)
    {
        // A special-use value of Normal carries no information and falls through to name matching.
        if (specialUse is { } role and not FolderRole.Normal)
        {
            return role;
        }

        if (string.Equals(fullName, "INBOX", StringComparison.OrdinalIgnoreCase))
        {
            return FolderRole.Inbox;
        }

        var leaf = LeafName(fullName, delimiter);
        // For "[Gmail]/Sent Mail" with '/' the leaf "Sent Mail" maps to Sent; "Archive/Inbox" has
        // leaf "Inbox", which is excluded, so it is Normal.
        return KnownNames.TryGetValue(leaf, out var known) && known != FolderRole.Inbox
            ? known
            : FolderRole.Normal;
    }

    /// <summary>The final segment of a hierarchical folder path.</summary>
    public static string LeafName(string fullName, char delimiter)
    {
        // A delimiter of '\0' means the server has no hierarchy, so the whole name is the leaf.
        var index = delimiter == '\0' ? -1 : fullName.LastIndexOf(delimiter);
        return index < 0 ? fullName : fullName[(index + 1)..];
    }

    public static string DisplayName(FolderRole role, string fullName, char delimiter)
    {
        return role switch
        {
            FolderRole.Inbox => "Inbox",
            FolderRole.Sent => "Sent",
            FolderRole.Drafts => "Drafts",
            FolderRole.Archive => "Archive",
            FolderRole.Spam => "Spam",
            FolderRole.Trash => "Trash",
            _ => LeafName(fullName, delimiter),
        };
    }

    /// <summary>Stable ordering for folders, standard roles first.</summary>
    public static int SortKey(FolderRole role) => role switch
    {
        FolderRole.Inbox => 0,
        FolderRole.Drafts => 1,
        FolderRole.Sent => 2,
        FolderRole.Archive => 3,
        FolderRole.Spam => 4,
        FolderRole.Trash => 5,
        _ => 10,
    };
}
