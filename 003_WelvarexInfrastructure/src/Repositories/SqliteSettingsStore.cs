/*
 * Provides a key/value settings store on the SQLite AppSettings table, with one row per key and
 * both key and value held as strings. Each method opens its own connection and runs a single
 * statement.
 */
using Dapper;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Database;

namespace Welvarex.Infrastructure.Repositories;

public sealed class SqliteSettingsStore : ISettingsStore
{
    private readonly ISqliteConnectionFactory _factory;

    public SqliteSettingsStore(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// ExecuteScalar gives null when no row matches, so a missing key and a stored NULL value look
    /// the same to the caller.
    /// </summary>
    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "SELECT Value FROM AppSettings WHERE Key = @Key";
        return await connection.ExecuteScalarAsync<string?>(
            new CommandDefinition(sql, new { Key = key }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Upsert on Key: a first write inserts the row and later writes replace only the value.
        const string sql = """
            INSERT INTO AppSettings (Key, Value) VALUES (@Key, @Value)
            ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { Key = key, Value = value }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task RemoveAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "DELETE FROM AppSettings WHERE Key = @Key";
        // Deleting a key that is not there affects no rows and does not throw.
        await connection.ExecuteAsync(new CommandDefinition(sql, new { Key = key }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }
}
