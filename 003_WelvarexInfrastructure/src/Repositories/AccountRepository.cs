using Dapper;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Database;

namespace Welvarex.Infrastructure.Repositories;

/// <summary>
/// Keeps accounts in the Accounts table. The secret is never stored here (SecretKey and HasSmtp
/// are derived); deleting an account removes its folders, messages, outbox and drafts through the
/// schema's cascades.
/// </summary>
public sealed class AccountRepository(ISqliteConnectionFactory factory) : IAccountRepository
{
    private static Account Map(Row r) => new()
    {
        Id = Guid.Parse(r.Id),
        Email = r.Email,
        DisplayName = r.DisplayName,
        UserName = r.UserName,
        ImapHost = r.ImapHost,
        ImapPort = (int)r.ImapPort,
        ImapSecurity = (ConnectionSecurity)r.ImapSecurity,
        SmtpHost = r.SmtpHost,
        SmtpPort = (int)r.SmtpPort,
        SmtpSecurity = (ConnectionSecurity)r.SmtpSecurity,
        AuthKind = (AuthenticationKind)r.AuthKind,
        OAuthProvider = (OAuthProviderKind)r.OAuthProvider,
        NotificationsEnabled = r.NotificationsEnabled != 0,
        SyncEnabled = r.SyncEnabled != 0,
        CreatedUtc = DbConvert.FromDb(r.CreatedUtc),
        LastSyncUtc = DbConvert.FromDbNullable(r.LastSyncUtc),
        Protocol = (AccountProtocol)r.Protocol,
        FmpxHost = r.FmpxHost,
        FmpxPort = (int)r.FmpxPort
    };

    public async Task<IReadOnlyList<Account>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            "SELECT * FROM Accounts ORDER BY CreatedUtc, Email", cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    public async Task<Account?> GetByIdAsync(Guid accountId, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            "SELECT * FROM Accounts WHERE Id = @Id", new { Id = DbConvert.ToDb(accountId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row is null ? null : Map(row);
    }

    /// <summary>Upsert keyed on Id; CreatedUtc keeps its first value.</summary>
    public async Task SaveAsync(Account account, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO Accounts (Id, Email, DisplayName, UserName, ImapHost, ImapPort, ImapSecurity, SmtpHost, SmtpPort, SmtpSecurity,
                                  AuthKind, OAuthProvider, NotificationsEnabled, SyncEnabled, CreatedUtc, LastSyncUtc, Protocol, FmpxHost, FmpxPort)
            VALUES (@Id, @Email, @DisplayName, @UserName, @ImapHost, @ImapPort, @ImapSecurity, @SmtpHost, @SmtpPort, @SmtpSecurity,
                    @AuthKind, @OAuthProvider, @NotificationsEnabled, @SyncEnabled, @CreatedUtc, @LastSyncUtc, @Protocol, @FmpxHost, @FmpxPort)
            ON CONFLICT(Id) DO UPDATE SET Email = excluded.Email, DisplayName = excluded.DisplayName, UserName = excluded.UserName,
                ImapHost = excluded.ImapHost, ImapPort = excluded.ImapPort, ImapSecurity = excluded.ImapSecurity,
                SmtpHost = excluded.SmtpHost, SmtpPort = excluded.SmtpPort, SmtpSecurity = excluded.SmtpSecurity,
                AuthKind = excluded.AuthKind, OAuthProvider = excluded.OAuthProvider, NotificationsEnabled = excluded.NotificationsEnabled,
                SyncEnabled = excluded.SyncEnabled, LastSyncUtc = excluded.LastSyncUtc, Protocol = excluded.Protocol,
                FmpxHost = excluded.FmpxHost, FmpxPort = excluded.FmpxPort
            """,
            new
            {
                Id = DbConvert.ToDb(account.Id),
                account.Email,
                account.DisplayName,
                account.UserName,
                account.ImapHost,
                account.ImapPort,
                ImapSecurity = (int)account.ImapSecurity,
                account.SmtpHost,
                account.SmtpPort,
                SmtpSecurity = (int)account.SmtpSecurity,
                AuthKind = (int)account.AuthKind,
                OAuthProvider = (int)account.OAuthProvider,
                NotificationsEnabled = DbConvert.ToDb(account.NotificationsEnabled),
                SyncEnabled = DbConvert.ToDb(account.SyncEnabled),
                CreatedUtc = DbConvert.ToDb(account.CreatedUtc),
                LastSyncUtc = DbConvert.ToDb(account.LastSyncUtc),
                Protocol = (int)account.Protocol,
                account.FmpxHost,
                account.FmpxPort
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid accountId, CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM Accounts WHERE Id = @Id", new { Id = DbConvert.ToDb(accountId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string UserName { get; set; } = "";
        public string ImapHost { get; set; } = "";
        public long ImapPort { get; set; }
        public long ImapSecurity { get; set; }
        public string SmtpHost { get; set; } = "";
        public long SmtpPort { get; set; }
        public long SmtpSecurity { get; set; }
        public long AuthKind { get; set; }
        public long OAuthProvider { get; set; }
        public long NotificationsEnabled { get; set; }
        public long SyncEnabled { get; set; }
        public string CreatedUtc { get; set; } = "";
        public string? LastSyncUtc { get; set; }
        public long Protocol { get; set; }
        public string FmpxHost { get; set; } = "";
        public long FmpxPort { get; set; }
    }
}
