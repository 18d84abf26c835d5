/*
 * Abstracts creating SQLite connections behind one asynchronous, cancellable call.
 */
using Microsoft.Data.Sqlite;

namespace Welvarex.Infrastructure.Database;

public interface ISqliteConnectionFactory
{
    Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken);
}
