/*
 * Declares storage for message records: reads by folder page, by id, by text search or by
 * MessageQuery, and writes of single messages or batches. Flags and deletions can be addressed
 * either by message Guid or by the uint UID within a folder. Callers can therefore compare UIDs
 * from a folder with the stored ones, using GetFlagsByUidAsync, UpdateFlagsAsync,
 * DeleteByUidsAsync and GetMaxUidAsync.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;

namespace Welvarex.Core.Interfaces;

public interface IMessageRepository
{
    /// <summary>
    /// offset and limit page through one folder; no range is stated for either int.
    /// </summary>
    Task<IReadOnlyList<Message>> GetMessagesAsync(Guid folderId, int offset, int limit, CancellationToken cancellationToken);
    Task<Message?> GetByIdAsync(Guid messageId, CancellationToken cancellationToken);
    Task SaveAsync(Message message, CancellationToken cancellationToken);
    Task DeleteAsync(Guid messageId, CancellationToken cancellationToken);
    Task<IReadOnlyList<Message>> SearchAsync(string query, CancellationToken cancellationToken);
    Task<IReadOnlyList<Message>> QueryAsync(MessageQuery query, CancellationToken cancellationToken);
    Task<int> CountAsync(MessageQuery query, CancellationToken cancellationToken);
    Task SaveBatchAsync(IReadOnlyCollection<Message> messages, CancellationToken cancellationToken);
    /// <summary>
    /// Flags are keyed by uint UID, so the map only has meaning together with folderId.
    /// </summary>
    Task<IReadOnlyDictionary<uint, MessageFlags>> GetFlagsByUidAsync(Guid folderId, CancellationToken cancellationToken);
    /// <summary>
    /// Updates are passed as UID and flag pairs for one folder, matching the shape that
    /// GetFlagsByUidAsync returns.
    /// </summary>
    Task UpdateFlagsAsync(Guid folderId, IReadOnlyCollection<KeyValuePair<uint, MessageFlags>> flags, CancellationToken cancellationToken);
    Task SetFlagsAsync(Guid messageId, MessageFlags flags, CancellationToken cancellationToken);
    Task DeleteByUidsAsync(Guid folderId, IReadOnlyCollection<uint> uids, CancellationToken cancellationToken);
    Task DeleteByFolderAsync(Guid folderId, CancellationToken cancellationToken);
    Task MarkAllReadAsync(Guid folderId, CancellationToken cancellationToken);
    Task<uint> GetMaxUidAsync(Guid folderId, CancellationToken cancellationToken);
}
