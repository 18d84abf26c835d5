/*
 * Persists outbound mail items in an SQLite Outbox table through Dapper, with each method opening
 * its own connection from the factory. Items are written with the payload serialized to JSON, and
 * read back through the private Row class and Map. Sending is driven by state: GetDueAsync lists
 * Pending or Retry items whose next attempt time has come, TryClaimAsync moves one of them to
 * Sending only if it is still claimable, and UpdateAsync then stores the outcome.
 * RecoverInterruptedAsync returns items stranded in Sending to Retry.
 */
using System.Text.Json;
using Dapper;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Database;

namespace Welvarex.Infrastructure.Repositories;

/// <summary>
/// Outbox persistence. Every method awaits its own query so the connection is only open while a
/// statement runs.
/// </summary>
public sealed class OutboxRepository : IOutboxRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public OutboxRepository(ISqliteConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// A payload whose JSON is the literal null becomes an empty OutgoingMessage rather than a null
    /// Payload; State and Attempts are narrowed from the integers SQLite returns.
    /// </summary>
    private static OutboxItem Map(Row r) => new()
    {
        Id = Guid.Parse(r.Id),
        AccountId = Guid.Parse(r.AccountId),
        MessageId = r.MessageId,
        Payload = JsonSerializer.Deserialize<OutgoingMessage>(r.PayloadJson) ?? new OutgoingMessage(),
        State = (OutboxState)(int)r.State,
        Attempts = (int)r.Attempts,
        NextAttemptUtc = DbConvert.FromDb(r.NextAttemptUtc),
        LastError = r.LastError,
        CreatedUtc = DbConvert.FromDb(r.CreatedUtc),
        UpdatedUtc = DbConvert.FromDb(r.UpdatedUtc),
        SentUtc = DbConvert.FromDbNullable(r.SentUtc)
    };

    /// <summary>
    /// Every column comes from Parameters, so the item must already carry its ids, state, times and
    /// payload.
    /// </summary>
    public async Task EnqueueAsync(OutboxItem item, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO Outbox (Id, AccountId, MessageId, PayloadJson, State, Attempts, NextAttemptUtc, LastError, CreatedUtc, UpdatedUtc, SentUtc)
VALUES (@Id, @AccountId, @MessageId, @PayloadJson, @State, @Attempts, @NextAttemptUtc, @LastError, @CreatedUtc, @UpdatedUtc, @SentUtc)",
            Parameters(item), cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by EnqueueAsync and UpdateAsync so both write columns in the same stored form.
    /// </summary>
    private static object Parameters(OutboxItem i) => new
    {
        Id = DbConvert.ToDb(i.Id),
        AccountId = DbConvert.ToDb(i.AccountId),
        i.MessageId,
        PayloadJson = JsonSerializer.Serialize(i.Payload),
        State = (int)i.State,
        i.Attempts,
        NextAttemptUtc = DbConvert.ToDb(i.NextAttemptUtc),
        i.LastError,
        CreatedUtc = DbConvert.ToDb(i.CreatedUtc),
        UpdatedUtc = DbConvert.ToDb(i.UpdatedUtc),
        SentUtc = DbConvert.ToDb(i.SentUtc)
    };

    public async Task<OutboxItem?> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            "SELECT * FROM Outbox WHERE Id = @Id", new { Id = DbConvert.ToDb(id) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row == null ? null : Map(row);
    }

    /// <summary>
    /// Newest items first, ordered by the stored CreatedUtc values.
    /// </summary>
    public async Task<IReadOnlyList<OutboxItem>> GetAllAsync(CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            "SELECT * FROM Outbox ORDER BY CreatedUtc DESC", cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Only Pending and Retry items are due, earliest NextAttemptUtc first, capped at limit: with a
    /// limit of 10 and three due items, three are returned.
    /// </summary>
    public async Task<IReadOnlyList<OutboxItem>> GetDueAsync(DateTime utcNow, int limit, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(
            @"SELECT * FROM Outbox
WHERE State IN (@Pending, @Retry) AND NextAttemptUtc <= @Now
ORDER BY NextAttemptUtc LIMIT @Limit",
            new { Pending = (int)OutboxState.Pending, Retry = (int)OutboxState.Retry, Now = DbConvert.ToDb(utcNow), Limit = limit },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// The state check in the WHERE makes this a claim: if two callers race for one item, the first
    /// update moves it to Sending and the second matches no row, so only one sees true. A missing,
    /// already sending or finished item also gives false. Each successful claim adds one to
    /// Attempts and clears the last error.
    /// </summary>
    public async Task<bool> TryClaimAsync(Guid id, DateTime utcNow, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var changed = await connection.ExecuteAsync(new CommandDefinition(
            @"UPDATE Outbox SET State = @Sending, Attempts = Attempts + 1, UpdatedUtc = @Now, LastError = NULL
WHERE Id = @Id AND State IN (@Pending, @Retry)",
            new { Id = DbConvert.ToDb(id), Sending = (int)OutboxState.Sending, Pending = (int)OutboxState.Pending,
                  Retry = (int)OutboxState.Retry, Now = DbConvert.ToDb(utcNow) },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        return changed == 1;
    }

    /// <summary>
    /// Overwrites the mutable columns from the item; AccountId, MessageId and CreatedUtc keep the
    /// values set at enqueue.
    /// </summary>
    public async Task UpdateAsync(OutboxItem item, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            @"UPDATE Outbox SET PayloadJson = @PayloadJson, State = @State, Attempts = @Attempts, NextAttemptUtc = @NextAttemptUtc,
                  LastError = @LastError, UpdatedUtc = @UpdatedUtc, SentUtc = @SentUtc
WHERE Id = @Id",
            Parameters(item), cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Any item still in Sending becomes due for retry at utcNow; Attempts is left as the claim set
    /// it and MessageId is untouched. Returns the number of items reset.
    /// </summary>
    public async Task<int> RecoverInterruptedAsync(DateTime utcNow, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await connection.ExecuteAsync(new CommandDefinition(
            @"UPDATE Outbox SET State = @Retry, NextAttemptUtc = @Now, UpdatedUtc = @Now,
                  LastError = 'Interrupted while sending; retrying with the same Message-ID.'
WHERE State = @Sending",
            new { Retry = (int)OutboxState.Retry, Sending = (int)OutboxState.Sending, Now = DbConvert.ToDb(utcNow) },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Deleting an id that is not present affects no row and raises no error.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM Outbox WHERE Id = @Id", new { Id = DbConvert.ToDb(id) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Integer columns are read as long and times as strings; SentUtc stays null until the item is
    /// sent and is read through the nullable converter.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string MessageId { get; set; } = "";
        public string PayloadJson { get; set; } = "";
        public long State { get; set; }
        public long Attempts { get; set; }
        public string NextAttemptUtc { get; set; } = "";
        public string? LastError { get; set; }
        public string CreatedUtc { get; set; } = "";
        public string UpdatedUtc { get; set; } = "";
        public string? SentUtc { get; set; }
    }
}
