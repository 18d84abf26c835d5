using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Database;

/// <summary>
/// Brings the database file up to the newest schema; the desktop calls it once at start.
/// </summary>
public sealed class DatabaseInitializer(ISqliteConnectionFactory factory) : IDatabaseInitializer
{
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await DatabaseMigrator.MigrateAsync(connection, cancellationToken).ConfigureAwait(false);
    }
}
