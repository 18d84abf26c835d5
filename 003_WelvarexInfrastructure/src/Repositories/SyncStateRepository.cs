/*
 * Keeps per-folder sync bookmarks in the SQLite SyncState table, keyed by folder id. These are the
 * UID validity, next UID, highest mod-sequence, last sync time and last error. SQLite holds the
 * unsigned counters as signed 64-bit integers, so saving casts them to long and reading casts them
 * back. Each method opens its own connection.
 */
using Dapper;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Database;

namespace Welvarex.Infrastructure.Repositories;

public sealed class SyncStateRepository : ISyncStateRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public SyncStateRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task<SyncState?> GetAsync(Guid folderId, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "SELECT * FROM SyncState WHERE FolderId = @Id";
        var row = await connection.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition(sql, new { Id = DbConvert.ToDb(folderId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // FolderId comes from the argument rather than the row. The casts back to unsigned types
        // reverse the casts done in SaveAsync.
        return row is null ? null : new SyncState
        {
            FolderId = folderId,
            UidValidity = (uint)row.UidValidity,
            UidNext = (uint)row.UidNext,
            HighestModSeq = (ulong)row.HighestModSeq,
            LastSyncUtc = DbConvert.FromDbNullable(row.LastSyncUtc),
            LastError = row.LastError
        };
    }

    public async Task SaveAsync(SyncState s, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO SyncState (FolderId, UidValidity, UidNext, HighestModSeq, LastSyncUtc, LastError)
            VALUES (@FolderId, @UidValidity, @UidNext, @HighestModSeq, @LastSyncUtc, @LastError)
            ON CONFLICT(FolderId) DO UPDATE SET UidValidity = excluded.UidValidity, UidNext = excluded.UidNext,
                HighestModSeq = excluded.HighestModSeq, LastSyncUtc = excluded.LastSyncUtc, LastError = excluded.LastError
            """;
        // The ulong-to-long cast runs unchecked by default, so a mod-sequence above long.MaxValue
        // is stored as a negative number. For example, 9223372036854775808 becomes
        // -9223372036854775808, and the (ulong) cast on read gives back the original value. The
        // uint values always fit in a long.
        await connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            FolderId = DbConvert.ToDb(s.FolderId),
            UidValidity = (long)s.UidValidity, UidNext = (long)s.UidNext,
            HighestModSeq = (long)s.HighestModSeq,
            LastSyncUtc = DbConvert.ToDb(s.LastSyncUtc),
            s.LastError
        }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the folder's bookmark; nothing happens when none exists.
    /// </summary>
    public async Task DeleteAsync(Guid folderId, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "DELETE FROM SyncState WHERE FolderId = @Id";
        await connection.ExecuteAsync(new CommandDefinition(sql, new { Id = DbConvert.ToDb(folderId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Columns are read as long because SQLite integers are 64-bit. LastSyncUtc and LastError may
    /// be NULL.
    /// </summary>
    private sealed class Row
    {
        public string FolderId { get; set; } = "";
        public long UidValidity { get; set; }
        public long UidNext { get; set; }
        public long HighestModSeq { get; set; }
        public string? LastSyncUtc { get; set; }
        public string? LastError { get; set; }
    }
}
