/*
 * Stores and reads mail message headers in a SQLite database through Dapper, keeping each
 * message's flag bits in a separate MessageFlags row joined on the message Id. Writes go through
 * SaveBatchAsync, which upserts by folder and UID inside one transaction and then writes the flags
 * under whatever Id the stored row really has. Reads go through the private Row class and Map,
 * which turn stored text, integers and JSON back into Message values. List, search and count calls
 * share BuildFilter, so a page of results and its total use the same FROM and WHERE clauses. Every
 * method opens its own connection from the factory and disposes it before returning.
 */
using System.Text;
using Dapper;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Core.ValueObjects;
using Welvarex.Infrastructure.Database;

namespace Welvarex.Infrastructure.Repositories;

public sealed class MessageRepository : IMessageRepository
{
    /// <summary>
    /// Column list used by QueryAsync; "References" is quoted because it is an SQL keyword, and it
    /// is aliased to RefsHeader so Dapper can bind it to the Row property of that name. The f alias
    /// means any query using this list must join MessageFlags as f.
    /// </summary>
    private const string SelectColumns = """
        m.Id, m.AccountId, m.FolderId, m.Uid, m.MessageIdHeader, m.InReplyTo, m."References" AS RefsHeader, m.Subject,
        m.FromName, m.FromAddress, m.ToJson, m.CcJson, m.DateUtc, m.Size, m.Snippet, m.Importance,
        m.HasAttachments, m.HasLinks, m.BodyDownloaded, f.Flags
        """;

    /// <summary>
    /// Source of a fresh connection for each call; no connection or transaction is kept between
    /// calls.
    /// </summary>
    private readonly ISqliteConnectionFactory _factory;

    public MessageRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Turns one stored row into a Message. An empty or null FromAddress gives a null From, and a
    /// blank FromName gives an address with no display name. Ids are parsed from text, integer
    /// columns are cast to uint, enums and flags, and 0/1 columns become booleans by testing for
    /// nonzero.
    /// </summary>
    private static Message Map(Row r) => new()
    {
        Id = Guid.Parse(r.Id),
        AccountId = Guid.Parse(r.AccountId),
        FolderId = Guid.Parse(r.FolderId),
        Uid = (uint)r.Uid,
        MessageIdHeader = r.MessageIdHeader,
        InReplyTo = r.InReplyTo,
        References = r.RefsHeader,
        Subject = r.Subject,
        From = string.IsNullOrEmpty(r.FromAddress) ? null : new EmailAddress(r.FromAddress, string.IsNullOrWhiteSpace(r.FromName) ? null : r.FromName),
        To = System.Text.Json.JsonSerializer.Deserialize<List<EmailAddress>>(r.ToJson) ?? new List<EmailAddress>(),
        Cc = System.Text.Json.JsonSerializer.Deserialize<List<EmailAddress>>(r.CcJson) ?? new List<EmailAddress>(),
        DateUtc = DbConvert.FromDb(r.DateUtc),
        Size = r.Size,
        Snippet = r.Snippet,
        Importance = (MessageImportance)r.Importance,
        HasAttachments = r.HasAttachments != 0,
        HasLinks = r.HasLinks != 0,
        BodyDownloaded = r.BodyDownloaded != 0,
        Flags = (MessageFlags)r.Flags
    };

    /// <summary>
    /// One page of a folder, newest first, because the query's Sort is left at its default and
    /// OrderBy falls back to date descending.
    /// </summary>
    public Task<IReadOnlyList<Message>> GetMessagesAsync(Guid folderId, int offset, int limit, CancellationToken cancellationToken)
        => QueryAsync(new MessageQuery { FolderId = folderId, Offset = offset, Limit = limit }, cancellationToken);

    /// <summary>
    /// Looks up one message by Id with the same columns and join as QueryAsync. A message with no
    /// MessageFlags row is not found by the inner join and returns null.
    /// </summary>
    public async Task<Message?> GetByIdAsync(Guid messageId, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var row = await connection.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            """
            SELECT m.Id, m.AccountId, m.FolderId, m.Uid, m.MessageIdHeader, m.InReplyTo, m."References" AS RefsHeader, m.Subject,
            m.FromName, m.FromAddress, m.ToJson, m.CcJson, m.DateUtc, m.Size, m.Snippet, m.Importance,
            m.HasAttachments, m.HasLinks, m.BodyDownloaded, f.Flags FROM Messages m JOIN MessageFlags f ON f.MessageId = m.Id WHERE m.Id = @Id
            """, new { Id = DbConvert.ToDb(messageId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Wraps the single message in a one-element array so it follows the same upsert and Id
    /// correction as a batch.
    /// </summary>
    public Task SaveAsync(Message message, CancellationToken cancellationToken) => SaveBatchAsync(new[] { message }, cancellationToken);

    /// <summary>
    /// All messages are written in one transaction, and it is committed only after the loop ends.
    /// If any statement throws, the commit is never reached and disposing the uncommitted
    /// transaction rolls back the whole batch. An empty collection returns before a connection is
    /// opened.
    /// </summary>
    public async Task SaveBatchAsync(IReadOnlyCollection<Message> messages, CancellationToken cancellationToken)
    {
        if (messages.Count == 0) return;
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        foreach (var message in messages)
        {
            // Builds the searchable recipient text from both To and Cc as "name address" pairs
            // joined by spaces. For To = [Ann <a@x>] and Cc = [b@y with no name] the result is
            // "Ann a@x  b@y", because the missing name becomes an empty string. BuildFilter's To
            // filter matches against this column.
            var to = string.Join(' ', message.To.Concat(message.Cc).Select(a => $"{a.Name} {a.Address}"));
            // Upsert keyed on (FolderId, Uid). On a conflict the existing row keeps its Id and
            // every header field is overwritten, but HasLinks and BodyDownloaded take the larger
            // of the old and new values. For example, a stored 1 and an incoming 0 stay 1, so a
            // later header-only sync cannot clear them. HasAttachments is simply replaced.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO Messages (Id, AccountId, FolderId, Uid, MessageIdHeader, InReplyTo, "References", Subject, FromName, FromAddress,
                                      ToJson, CcJson, ToText, DateUtc, Size, Snippet, Importance, HasAttachments, HasLinks, BodyDownloaded)
                VALUES (@Id, @AccountId, @FolderId, @Uid, @MessageIdHeader, @InReplyTo, @RefsHeader, @Subject, @FromName, @FromAddress,
                        @ToJson, @CcJson, @ToText, @DateUtc, @Size, @Snippet, @Importance, @HasAttachments, @HasLinks, @BodyDownloaded)
                ON CONFLICT(FolderId, Uid) DO UPDATE SET
                    MessageIdHeader = excluded.MessageIdHeader, InReplyTo = excluded.InReplyTo, "References" = excluded."References",
                    Subject = excluded.Subject, FromName = excluded.FromName, FromAddress = excluded.FromAddress,
                    ToJson = excluded.ToJson, CcJson = excluded.CcJson, ToText = excluded.ToText, DateUtc = excluded.DateUtc,
                    Size = excluded.Size, Snippet = excluded.Snippet, Importance = excluded.Importance,
                    HasAttachments = excluded.HasAttachments,
                    HasLinks = MAX(Messages.HasLinks, excluded.HasLinks),
                    BodyDownloaded = MAX(Messages.BodyDownloaded, excluded.BodyDownloaded)
                """,
                new
                {
                    Id = DbConvert.ToDb(message.Id),
                    AccountId = DbConvert.ToDb(message.AccountId),
                    FolderId = DbConvert.ToDb(message.FolderId),
                    message.Uid,
                    message.MessageIdHeader,
                    message.InReplyTo,
                    RefsHeader = message.References,
                    message.Subject,
                    FromName = message.From?.Name,
                    FromAddress = message.From?.Address,
                    ToJson = System.Text.Json.JsonSerializer.Serialize(message.To),
                    CcJson = System.Text.Json.JsonSerializer.Serialize(message.Cc),
                    ToText = to,
                    DateUtc = DbConvert.ToDb(message.DateUtc),
                    message.Size,
                    message.Snippet,
                    Importance = (int)message.Importance,
                    HasAttachments = DbConvert.ToDb(message.HasAttachments),
                    HasLinks = DbConvert.ToDb(message.HasLinks),
                    BodyDownloaded = DbConvert.ToDb(message.BodyDownloaded)
                }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);

            // Надёжно определяем Id строки (нужна, если конфликт по (FolderId, Uid) — обновление —
            // и тогда существующий Id не равен нашему сгенерированному UUID).
            var actualId = await connection.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT Id FROM Messages WHERE FolderId = @F AND Uid = @U",
                new { F = DbConvert.ToDb(message.FolderId), U = message.Uid }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
            // Replaces the caller's message.Id with the stored Id, so the flags row below and any
            // later use of this Message object point at the row that really exists.
            message.Id = Guid.Parse(actualId);

            // Upsert on MessageId, so saving an existing message overwrites its flags with the
            // ones on the Message.
            await connection.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO MessageFlags (MessageId, Flags) VALUES (@Id, @Flags)
                ON CONFLICT(MessageId) DO UPDATE SET Flags = excluded.Flags
                """,
                new { Id = DbConvert.ToDb(message.Id), Flags = (int)message.Flags }, tx, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        // Nothing from the batch is visible to other connections until this commit.
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the message row by Id.
    /// </summary>
    public async Task DeleteAsync(Guid messageId, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM Messages WHERE Id = @Id", new { Id = DbConvert.ToDb(messageId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Full-text search capped at 200 results. The built FTS expression drives the match, and the
    /// raw text is passed along in Text.
    /// </summary>
    public Task<IReadOnlyList<Message>> SearchAsync(string query, CancellationToken cancellationToken)
        => QueryAsync(new MessageQuery { FtsExpression = Welvarex.Application.Services.FtsQueryBuilder.Build(query), Text = query, Limit = 200 }, cancellationToken);

    /// <summary>
    /// Builds SELECT, FROM/WHERE, ORDER BY and LIMIT/OFFSET into one SQL string, with every user
    /// value kept in parameters. Only the fixed ORDER BY strings from OrderBy are spliced into the
    /// text.
    /// </summary>
    public async Task<IReadOnlyList<Message>> QueryAsync(MessageQuery query, CancellationToken cancellationToken)
    {
        var (from, where, parameters) = BuildFilter(query);
        var orderBy = OrderBy(query.Sort);
        var sql = new StringBuilder()
            .Append("SELECT ").Append(SelectColumns).Append(' ')
            .Append(from).Append(' ').Append(where)
            .Append(" ORDER BY ").Append(orderBy)
            .Append(" LIMIT @Limit OFFSET @Offset")
            .ToString();

        // Limit is raised to at least 1 and Offset to at least 0. For example, Limit 0 and Offset
        // -5 become LIMIT 1 OFFSET 0.
        parameters.Add("Limit", Math.Max(1, query.Limit));
        parameters.Add("Offset", Math.Max(0, query.Offset));

        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(sql, parameters, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Counts with the same FROM and WHERE as QueryAsync but without ORDER BY or paging, so the
    /// result is the total across all pages.
    /// </summary>
    public async Task<int> CountAsync(MessageQuery query, CancellationToken cancellationToken)
    {
        var (from, where, parameters) = BuildFilter(query);
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) " + from + " " + where, parameters, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Every order ends with a date or UID tiebreaker so pages stay stable. Sender order uses the
    /// display name, or the address when the name is empty, compared case-insensitively. Any value
    /// not listed falls back to newest first.
    /// </summary>
    private static string OrderBy(MessageSortOrder sort) => sort switch
    {
        MessageSortOrder.DateAscending => "m.DateUtc ASC, m.Uid ASC",
        MessageSortOrder.SenderAscending => "COALESCE(NULLIF(m.FromName, ''), m.FromAddress) COLLATE NOCASE ASC, m.DateUtc DESC",
        MessageSortOrder.SubjectAscending => "m.Subject COLLATE NOCASE ASC, m.DateUtc DESC",
        MessageSortOrder.ImportanceDescending => "m.Importance DESC, m.DateUtc DESC",
        _ => "m.DateUtc DESC, m.Uid DESC"
    };

    /// <summary>
    /// Collects optional filters as conditions joined with AND, adding a parameter alongside each
    /// one. With no filters set, the WHERE clause is an empty string and the query covers all
    /// messages.
    /// </summary>
    private static (string From, string Where, DynamicParameters Params) BuildFilter(MessageQuery q)
    {
        var parameters = new DynamicParameters();
        var conditions = new List<string>();
        var from = new StringBuilder("FROM Messages m JOIN MessageFlags f ON f.MessageId = m.Id");

        if (!string.IsNullOrEmpty(q.FtsExpression))
        {
            // The full-text table is joined on rowid, so its rows are matched to Messages by
            // SQLite row number rather than by the Guid Id.
            from.Append(" JOIN SearchIndex ON SearchIndex.rowid = m.rowid");
            conditions.Add("SearchIndex MATCH @Fts");
            parameters.Add("Fts", q.FtsExpression);
        }

        if (q.AccountId is { } accountId) { conditions.Add("m.AccountId = @AccountId"); parameters.Add("AccountId", DbConvert.ToDb(accountId)); }
        if (q.FolderId is { } folderId) { conditions.Add("m.FolderId = @FolderId"); parameters.Add("FolderId", DbConvert.ToDb(folderId)); }
        switch (q.ReadFilter)
        {
            // Bit 1 of Flags is the bit these read filters test and MarkAllReadAsync sets; Unread
            // means the bit is clear, Read means it is set, and any other filter value adds no
            // condition.
            case MessageReadFilter.Unread: conditions.Add("(f.Flags & 1) = 0"); break;
            case MessageReadFilter.Read: conditions.Add("(f.Flags & 1) <> 0"); break;
        }

        // Starred-only tests bit 2 of the flags value.
        if (q.StarredOnly) conditions.Add("(f.Flags & 2) <> 0");
        if (q.WithAttachmentsOnly) conditions.Add("m.HasAttachments = 1");
        if (q.HasLinksOnly) conditions.Add("m.HasLinks = 1");
        if (!string.IsNullOrWhiteSpace(q.From))
        {
            // One parameter serves both sender columns, so a hit in either the address or the
            // display name matches. The value is trimmed and escaped, then placed between % signs,
            // with backslash declared as the LIKE escape character.
            conditions.Add("(m.FromAddress LIKE @FromLike ESCAPE '\\' OR m.FromName LIKE @FromLike ESCAPE '\\')");
            parameters.Add("FromLike", "%" + DbConvert.EscapeLike(q.From.Trim()) + "%");
        }

        if (!string.IsNullOrWhiteSpace(q.To))
        {
            conditions.Add("m.ToText LIKE @ToLike ESCAPE '\\'");
            parameters.Add("ToLike", "%" + DbConvert.EscapeLike(q.To.Trim()) + "%");
        }

        // The date range is half-open: DateFrom is inclusive and DateTo is exclusive, so adjacent
        // ranges do not both include a message stamped exactly at the boundary.
        if (q.DateFromUtc is { } dateFrom) { conditions.Add("m.DateUtc >= @DateFrom"); parameters.Add("DateFrom", DbConvert.ToDb(dateFrom)); }
        if (q.DateToUtc is { } dateTo) { conditions.Add("m.DateUtc < @DateTo"); parameters.Add("DateTo", DbConvert.ToDb(dateTo)); }

        var whereClause = conditions.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", conditions);
        return (from.ToString(), whereClause, parameters);
    }

    /// <summary>
    /// Maps UID to flags for one folder. ToDictionary throws if the same UID appears twice in the
    /// result.
    /// </summary>
    public async Task<IReadOnlyDictionary<uint, MessageFlags>> GetFlagsByUidAsync(Guid folderId, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<(long Uid, long Flags)>(new CommandDefinition(
            "SELECT m.Uid, f.Flags FROM Messages m JOIN MessageFlags f ON f.MessageId = m.Id WHERE m.FolderId = @F",
            new { F = DbConvert.ToDb(folderId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.ToDictionary(r => (uint)r.Uid, r => (MessageFlags)r.Flags);
    }

    /// <summary>
    /// Applies each (uid, flags) pair in one transaction, overwriting the stored flags. A UID with
    /// no message in the folder makes the subquery yield NULL, so that pair updates nothing and
    /// raises no error.
    /// </summary>
    public async Task UpdateFlagsAsync(Guid folderId, IReadOnlyCollection<KeyValuePair<uint, MessageFlags>> flags, CancellationToken cancellationToken)
    {
        if (flags.Count == 0) return;
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        foreach (var (uid, f) in flags)
        {
            await connection.ExecuteAsync(new CommandDefinition(
                """
                UPDATE MessageFlags SET Flags = @Flags
                WHERE MessageId = (SELECT Id FROM Messages WHERE FolderId = @F AND Uid = @U)
                """,
                new { Flags = (int)f, F = DbConvert.ToDb(folderId), U = uid }, tx)).ConfigureAwait(false);
        }
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites the flags of one message by Id. If no flags row exists, nothing changes.
    /// </summary>
    public async Task SetFlagsAsync(Guid messageId, MessageFlags flags, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "UPDATE MessageFlags SET Flags = @Flags WHERE MessageId = @Id",
            new { Flags = (int)flags, Id = DbConvert.ToDb(messageId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task DeleteByUidsAsync(Guid folderId, IReadOnlyCollection<uint> uids, CancellationToken cancellationToken)
    {
        if (uids.Count == 0) return;
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        foreach (var chunk in uids.Chunk(500))
        {
            await connection.ExecuteAsync(new CommandDefinition(
                "DELETE FROM Messages WHERE FolderId = @F AND Uid IN @Uids",
                new { F = DbConvert.ToDb(folderId), Uids = chunk.Select(u => (long)u).ToArray() }, tx)).ConfigureAwait(false);
        }
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes every message row in the folder in one statement.
    /// </summary>
    public async Task DeleteByFolderAsync(Guid folderId, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM Messages WHERE FolderId = @F", new { F = DbConvert.ToDb(folderId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// ORs in bit 1, so the read bit is set while all other flag bits are kept.
    /// </summary>
    public async Task MarkAllReadAsync(Guid folderId, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            """
            UPDATE MessageFlags SET Flags = Flags | 1
            WHERE MessageId IN (SELECT Id FROM Messages WHERE FolderId = @F)
            """,
            new { F = DbConvert.ToDb(folderId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// MAX over a folder with no messages yields NULL, which is returned as 0.
    /// </summary>
    public async Task<uint> GetMaxUidAsync(Guid folderId, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var value = await connection.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT MAX(Uid) FROM Messages WHERE FolderId = @F", new { F = DbConvert.ToDb(folderId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return (uint)(value ?? 0);
    }

    /// <summary>
    /// Shape of a row as SQLite returns it: Guids and dates are text, and integers and 0/1 columns
    /// are long. Property names must match the selected column names or aliases for Dapper to fill
    /// them.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string FolderId { get; set; } = "";
        public long Uid { get; set; }
        public string? MessageIdHeader { get; set; }
        public string? InReplyTo { get; set; }
        public string? RefsHeader { get; set; }
        public string Subject { get; set; } = "";
        public string? FromName { get; set; }
        public string? FromAddress { get; set; }
        /// <summary>
        /// Defaults to an empty JSON array so Map deserializes it to an empty list when no value is
        /// set.
        /// </summary>
        public string ToJson { get; set; } = "[]";
        public string CcJson { get; set; } = "[]";
        public string DateUtc { get; set; } = "";
        public long Size { get; set; }
        public string Snippet { get; set; } = "";
        public long Importance { get; set; }
        public long HasAttachments { get; set; }
        public long HasLinks { get; set; }
        public long BodyDownloaded { get; set; }
        public long Flags { get; set; }
    }
}
