/*
 * Keeps message drafts in the SQLite Drafts table, one row per draft id, with the outgoing message
 * stored as JSON text. Save, get, list and delete each open their own connection from the factory.
 * Reads go through Map, which turns a stored Row back into a Draft entity.
 */
using System.Text.Json;
using Dapper;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Database;

namespace Welvarex.Infrastructure.Repositories;

public sealed class DraftRepository : IDraftRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public DraftRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Guid.Parse throws on malformed ids. When the JSON is the literal null, an empty
    /// OutgoingMessage is used instead, so Payload is never null.
    /// </summary>
    private static Draft Map(Row r) => new()
    {
        Id = Guid.Parse(r.Id),
        AccountId = Guid.Parse(r.AccountId),
        Payload = JsonSerializer.Deserialize<OutgoingMessage>(r.PayloadJson) ?? new OutgoingMessage(),
        UpdatedUtc = DbConvert.FromDb(r.UpdatedUtc)
    };

    /// <summary>
    /// UpdatedUtc is written as given and not set here, so callers must stamp it themselves if list
    /// order matters.
    /// </summary>
    public async Task SaveAsync(Draft draft, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // On an existing Id only the payload and timestamp change, and AccountId keeps the value
        // from the first insert.
        const string sql = """
            INSERT INTO Drafts (Id, AccountId, PayloadJson, UpdatedUtc) VALUES (@Id, @AccountId, @Payload, @Updated)
            ON CONFLICT(Id) DO UPDATE SET PayloadJson = excluded.PayloadJson, UpdatedUtc = excluded.UpdatedUtc
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = DbConvert.ToDb(draft.Id),
            AccountId = DbConvert.ToDb(draft.AccountId),
            Payload = JsonSerializer.Serialize(draft.Payload),
            Updated = DbConvert.ToDb(draft.UpdatedUtc)
        }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no draft has this id.
    /// </summary>
    public async Task<Draft?> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "SELECT * FROM Drafts WHERE Id = @Id";
        var row = await connection.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition(sql, new { Id = DbConvert.ToDb(id) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row is null ? null : Map(row);
    }

    public async Task<IReadOnlyList<Draft>> GetAllAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Newest first, ordered by the UpdatedUtc text that DbConvert.ToDb wrote.
        const string sql = "SELECT * FROM Drafts ORDER BY UpdatedUtc DESC";
        var rows = await connection.QueryAsync<Row>(
            new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "DELETE FROM Drafts WHERE Id = @Id";
        await connection.ExecuteAsync(
            new CommandDefinition(sql, new { Id = DbConvert.ToDb(id) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string PayloadJson { get; set; } = "";
        public string UpdatedUtc { get; set; } = "";
    }
}
