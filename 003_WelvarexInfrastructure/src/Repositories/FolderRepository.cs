using Dapper;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Database;

namespace Welvarex.Infrastructure.Repositories;

/// <summary>
/// Keeps folders in the Folders table, unique by (AccountId, FullName).
/// </summary>
public sealed class FolderRepository(ISqliteConnectionFactory factory) : IFolderRepository
{
    private static MailFolder Map(Row r) => new()
    {
        Id = Guid.Parse(r.Id),
        AccountId = Guid.Parse(r.AccountId),
        FullName = r.FullName,
        DisplayName = r.DisplayName,
        Delimiter = string.IsNullOrEmpty(r.Delimiter) ? '/' : r.Delimiter[0],
        Role = (FolderRole)r.Role,
        TotalCount = (int)r.TotalCount,
        UnreadCount = (int)r.UnreadCount,
        NotificationsEnabled = r.NotificationsEnabled != 0,
        IsSelectable = r.IsSelectable != 0
    };

    public async Task<IReadOnlyList<MailFolder>> GetByAccountAsync(Guid accountId, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            "SELECT * FROM Folders WHERE AccountId = @A ORDER BY FullName",
            new { A = DbConvert.ToDb(accountId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    public Task<MailFolder?> GetByIdAsync(Guid folderId, CancellationToken cancellationToken)
        => GetOneAsync("Id = @Id", new { Id = DbConvert.ToDb(folderId) }, cancellationToken);

    public Task<MailFolder?> GetByNameAsync(Guid accountId, string fullName, CancellationToken cancellationToken)
        => GetOneAsync("AccountId = @A AND FullName = @N", new { A = DbConvert.ToDb(accountId), N = fullName }, cancellationToken);

    /// <summary>With several folders of one role, the first by name wins.</summary>
    public Task<MailFolder?> GetByRoleAsync(Guid accountId, FolderRole role, CancellationToken cancellationToken)
        => GetOneAsync("AccountId = @A AND Role = @R", new { A = DbConvert.ToDb(accountId), R = (int)role }, cancellationToken);

    private async Task<MailFolder?> GetOneAsync(string where, object parameters, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var row = await connection.QueryFirstOrDefaultAsync<Row>(new CommandDefinition(
            "SELECT * FROM Folders WHERE " + where + " ORDER BY FullName LIMIT 1", parameters, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Sync creates folders without knowing the stored Id, so the upsert is keyed on
    /// (AccountId, FullName) and the caller's object takes the Id of the row that exists.
    /// Counts belong to RefreshCountsAsync and the notification choice to SetNotificationsAsync,
    /// so a re-save leaves both alone.
    /// </summary>
    public async Task SaveAsync(MailFolder folder, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var id = await connection.ExecuteScalarAsync<string>(new CommandDefinition(
            """
            INSERT INTO Folders (Id, AccountId, FullName, DisplayName, Delimiter, Role, TotalCount, UnreadCount, NotificationsEnabled, IsSelectable)
            VALUES (@Id, @AccountId, @FullName, @DisplayName, @Delimiter, @Role, @TotalCount, @UnreadCount, @NotificationsEnabled, @IsSelectable)
            ON CONFLICT(AccountId, FullName) DO UPDATE SET DisplayName = excluded.DisplayName, Delimiter = excluded.Delimiter,
                Role = excluded.Role, IsSelectable = excluded.IsSelectable
            RETURNING Id
            """,
            new
            {
                Id = DbConvert.ToDb(folder.Id),
                AccountId = DbConvert.ToDb(folder.AccountId),
                folder.FullName,
                folder.DisplayName,
                Delimiter = folder.Delimiter.ToString(),
                Role = (int)folder.Role,
                folder.TotalCount,
                folder.UnreadCount,
                NotificationsEnabled = DbConvert.ToDb(folder.NotificationsEnabled),
                IsSelectable = DbConvert.ToDb(folder.IsSelectable)
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        folder.Id = Guid.Parse(id!);
    }

    public async Task DeleteAsync(Guid folderId, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM Folders WHERE Id = @Id", new { Id = DbConvert.ToDb(folderId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Unread means the Seen bit (1) of MessageFlags is clear.</summary>
    public async Task RefreshCountsAsync(Guid folderId, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            """
            UPDATE Folders SET
                TotalCount = (SELECT COUNT(*) FROM Messages WHERE FolderId = @Id),
                UnreadCount = (SELECT COUNT(*) FROM Messages m JOIN MessageFlags f ON f.MessageId = m.Id
                               WHERE m.FolderId = @Id AND (f.Flags & 1) = 0)
            WHERE Id = @Id
            """, new { Id = DbConvert.ToDb(folderId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task SetNotificationsAsync(Guid folderId, bool enabled, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "UPDATE Folders SET NotificationsEnabled = @E WHERE Id = @Id",
            new { E = DbConvert.ToDb(enabled), Id = DbConvert.ToDb(folderId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string FullName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Delimiter { get; set; } = "/";
        public long Role { get; set; }
        public long TotalCount { get; set; }
        public long UnreadCount { get; set; }
        public long NotificationsEnabled { get; set; }
        public long IsSelectable { get; set; }
    }
}
