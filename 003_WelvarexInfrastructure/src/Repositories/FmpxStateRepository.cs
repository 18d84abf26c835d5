using Dapper;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Database;

namespace Welvarex.Infrastructure.Repositories;

/// <summary>
/// Keeps each FMPX account's change-log cursor. No row means 0, the first load. The unsigned
/// cursor is stored as a signed 64-bit integer and cast back, as SyncStateRepository does.
/// </summary>
public sealed class FmpxStateRepository(ISqliteConnectionFactory factory) : IFmpxStateRepository
{
    public async Task<ulong> GetCursorAsync(Guid accountId, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var cursor = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT Cursor FROM FmpxState WHERE AccountId = @A", new { A = DbConvert.ToDb(accountId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return unchecked((ulong)(cursor ?? 0));
    }

    public async Task SetCursorAsync(Guid accountId, ulong cursor, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO FmpxState (AccountId, Cursor) VALUES (@A, @C)
            ON CONFLICT(AccountId) DO UPDATE SET Cursor = excluded.Cursor
            """, new { A = DbConvert.ToDb(accountId), C = unchecked((long)cursor) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }
}
