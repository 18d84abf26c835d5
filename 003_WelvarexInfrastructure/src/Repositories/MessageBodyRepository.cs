/*
 * Stores and reads a message's fetched body and its attachment rows in SQLite through Dapper,
 * opening a fresh connection from the factory for each call. SaveBodyAsync is the only writer of
 * bodies: in one transaction it upserts the body, rebuilds the message's attachment rows while
 * carrying over the ids and cached paths of matching earlier rows, raises flags on the Messages
 * row and refreshes the search index. The read methods turn the private row classes, whose ids and
 * times are strings and whose flags are integers, into entities through Map and DbConvert.
 * SetAttachmentPathAsync records where an attachment file was cached, and a later re-save of a
 * matching attachment keeps that path.
 */
using Dapper;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Database;

namespace Welvarex.Infrastructure.Repositories;

public sealed class MessageBodyRepository : IMessageBodyRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public MessageBodyRepository(ISqliteConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// Shared by both attachment readers; a stored IsInline of any nonzero integer reads as true,
    /// and Guid.Parse throws if a stored id is not a valid GUID.
    /// </summary>
    private static Attachment Map(AttachmentRow r) => new()
    {
        Id = Guid.Parse(r.Id),
        MessageId = Guid.Parse(r.MessageId),
        FileName = r.FileName,
        ContentType = r.ContentType,
        Size = r.Size,
        IsInline = r.IsInline != 0,
        ContentId = r.ContentId,
        PartSpecifier = r.PartSpecifier,
        LocalPath = r.LocalPath
    };

    /// <summary>
    /// Returns null when the message has no stored body; FetchedUtc comes back from its stored
    /// string through DbConvert.
    /// </summary>
    public async Task<MessageBody?> GetBodyAsync(Guid messageId, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var row = await connection.QuerySingleOrDefaultAsync<BodyRow>(new CommandDefinition(
            "SELECT * FROM MessageBodies WHERE MessageId = @Id",
            new { Id = DbConvert.ToDb(messageId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row == null ? null : new MessageBody
        {
            MessageId = messageId,
            Text = row.Text,
            Html = row.Html,
            ReplyTo = row.ReplyTo,
            Bcc = row.Bcc,
            FetchedUtc = DbConvert.FromDb(row.FetchedUtc)
        };
    }

    /// <summary>
    /// Every statement below runs on tx, so if any step throws before the commit, disposing the
    /// uncommitted transaction rolls back the body, the attachments and the flags together.
    /// </summary>
    public async Task SaveBodyAsync(MessageBody body, IReadOnlyList<Attachment> attachments, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var tx = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        var id = DbConvert.ToDb(body.MessageId);
        // Upsert keyed on MessageId, so saving the same message twice overwrites every body column
        // rather than failing on the duplicate.
        await connection.ExecuteAsync(
            @"INSERT INTO MessageBodies (MessageId, Text, Html, ReplyTo, Bcc, FetchedUtc) VALUES (@Id, @Text, @Html, @ReplyTo, @Bcc, @Fetched)
ON CONFLICT(MessageId) DO UPDATE SET Text = excluded.Text, Html = excluded.Html, ReplyTo = excluded.ReplyTo, Bcc = excluded.Bcc, FetchedUtc = excluded.FetchedUtc",
            new { Id = id, body.Text, body.Html, body.ReplyTo, body.Bcc, Fetched = DbConvert.ToDb(body.FetchedUtc) }, tx).ConfigureAwait(false);

        // Re-store attachments cleanly, keeping any existing cached-file paths across the re-save.
        var existing = (await connection.QueryAsync<AttachmentRow>("SELECT * FROM Attachments WHERE MessageId = @Id",
            new { Id = id }, tx).ConfigureAwait(false)).ToList();

        // Old rows are deleted only after being read into existing, so their ids and paths can
        // still be matched below.
        await connection.ExecuteAsync("DELETE FROM Attachments WHERE MessageId = @Id", new { Id = id }, tx).ConfigureAwait(false);
        foreach (var a in attachments)
        {
            // A match needs equal PartSpecifier and FileName; removing it means two incoming
            // attachments with the same pair take two different old rows, and a third with no old
            // row left keeps its own Id and LocalPath.
            var old = existing.FirstOrDefault(e => e.PartSpecifier == a.PartSpecifier && e.FileName == a.FileName);
            if (old != null) existing.Remove(old);
            await connection.ExecuteAsync(
                @"INSERT INTO Attachments (Id, MessageId, FileName, ContentType, Size, IsInline, ContentId, PartSpecifier, LocalPath)
VALUES (@Id, @MessageId, @FileName, @ContentType, @Size, @IsInline, @ContentId, @PartSpecifier, @LocalPath)",
                new
                {
                    Id = DbConvert.ToDb(old == null ? a.Id : Guid.Parse(old.Id)),
                    MessageId = id,
                    a.FileName,
                    a.ContentType,
                    a.Size,
                    IsInline = DbConvert.ToDb(a.IsInline),
                    a.ContentId,
                    a.PartSpecifier,
                    LocalPath = old?.LocalPath ?? a.LocalPath
                }, tx).ConfigureAwait(false);
        }

        // Reflect body-derived facts and refresh the search index.
        var sourceForLinks = body.Html + " " + body.Text;
        var hasLinks = sourceForLinks.Contains("http://", StringComparison.OrdinalIgnoreCase) ||
                        sourceForLinks.Contains("https://", StringComparison.OrdinalIgnoreCase);

        // Flags are only ever raised here: false keeps the existing HasLinks, and AttCount counts
        // non-inline attachments, so a message with two inline images and nothing else keeps its
        // previous HasAttachments.
        await connection.ExecuteAsync(
            @"UPDATE Messages SET BodyDownloaded = 1, HasLinks = CASE WHEN @Links = 1 THEN 1 ELSE HasLinks END,
                    HasAttachments = CASE WHEN @AttCount > 0 THEN 1 ELSE HasAttachments END
WHERE Id = @Id",
            new { Id = id, Links = DbConvert.ToDb(hasLinks), AttCount = attachments.Count(a => !a.IsInline) }, tx).ConfigureAwait(false);

        // The index row is found by the Messages rowid; only the plain text (empty when null) and
        // the space-joined file names are indexed, not the Html.
        await connection.ExecuteAsync(
            @"UPDATE SearchIndex SET body = @Body, attachments = @Names
WHERE rowid = (SELECT rowid FROM Messages WHERE Id = @Id)",
            new { Id = id, Body = body.Text ?? string.Empty, Names = string.Join(' ', attachments.Select(a => a.FileName)) }, tx).ConfigureAwait(false);

        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Results come sorted by FileName; an unknown message gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<Attachment>> GetAttachmentsAsync(Guid messageId, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<AttachmentRow>(new CommandDefinition(
            "SELECT * FROM Attachments WHERE MessageId = @Id ORDER BY FileName",
            new { Id = DbConvert.ToDb(messageId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    public async Task<Attachment?> GetAttachmentAsync(Guid attachmentId, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var r = await connection.QuerySingleOrDefaultAsync<AttachmentRow>(new CommandDefinition(
            "SELECT * FROM Attachments WHERE Id = @Id", new { Id = DbConvert.ToDb(attachmentId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return r == null ? null : Map(r);
    }

    /// <summary>
    /// Passing null clears the cached path; an unknown id updates no row and raises no error.
    /// </summary>
    public async Task SetAttachmentPathAsync(Guid attachmentId, string? localPath, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(
            "UPDATE Attachments SET LocalPath = @P WHERE Id = @Id",
            new { P = localPath, Id = DbConvert.ToDb(attachmentId) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    private sealed class BodyRow
    {
        public string MessageId { get; set; } = "";
        public string? Text { get; set; }
        public string? Html { get; set; }
        public string? ReplyTo { get; set; }
        public string? Bcc { get; set; }
        public string FetchedUtc { get; set; } = "";
    }

    private sealed class AttachmentRow
    {
        public string Id { get; set; } = "";
        public string MessageId { get; set; } = "";
        public string FileName { get; set; } = "";
        public string ContentType { get; set; } = "";
        public long Size { get; set; }
        public long IsInline { get; set; }
        public string? ContentId { get; set; }
        public string? PartSpecifier { get; set; }
        public string? LocalPath { get; set; }
    }
}
