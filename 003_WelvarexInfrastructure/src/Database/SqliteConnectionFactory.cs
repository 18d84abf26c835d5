using Dapper;
using Microsoft.Data.Sqlite;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Database;

/// <summary>
/// Opens a new connection to the database file for every call. Foreign keys are switched on per
/// connection, because every ON DELETE CASCADE of the schema depends on them; the busy timeout lets
/// the background sync and the UI write without failing on each other's locks.
/// </summary>
public sealed class SqliteConnectionFactory : ISqliteConnectionFactory
{
    private readonly string _connectionString;

    public SqliteConnectionFactory(IAppPaths paths)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = paths.DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true
        }.ToString();
    }

    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await connection.ExecuteAsync("PRAGMA busy_timeout = 5000;").ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
