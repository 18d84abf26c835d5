/*
 * Stores address-book contacts in the SQLite Contacts table through Dapper, with each call opening
 * its own connection from the injected factory and disposing it when the call ends. ListAsync
 * reads rows into the private Row shape and converts them to Contact entities. SaveAsync and
 * DeleteAsync go the other way, turning ids, timestamps and flags to their stored form with
 * DbConvert. Birthdays are kept as "yyyy-MM-dd" invariant-culture text, so both directions must
 * keep that exact format.
 */
using System.Globalization;
using Dapper;
using Welvarex.Core.Entities;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Database;

namespace Welvarex.Infrastructure.Repositories;

public sealed class ContactRepository : IContactRepository
{
    private readonly ISqliteConnectionFactory _factory;

    public ContactRepository(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Returns every contact when search is null, empty or whitespace, and otherwise the contacts
    /// where any of eight text columns contains the search text.
    /// </summary>
    public async Task<IReadOnlyList<Contact>> ListAsync(string? search, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The trimmed search is escaped with DbConvert.EscapeLike and wrapped in % wildcards, so "
        // ann " becomes "%ann%" and matches "Joanne". A null term makes the @Term IS NULL branch
        // true for every row.
        var term = string.IsNullOrWhiteSpace(search) ? null : "%" + DbConvert.EscapeLike(search.Trim()) + "%";
        // Each LIKE declares backslash as its escape character, which must agree with how
        // EscapeLike marks literal wildcards. Sorting uses Name, or Email when Name is empty,
        // compared with SQLite's case-insensitive NOCASE collation.
        const string sql = """
            SELECT * FROM Contacts
             WHERE @Term IS NULL
                OR Name LIKE @Term ESCAPE '\' OR Email LIKE @Term ESCAPE '\' OR Phone LIKE @Term ESCAPE '\' OR Notes LIKE @Term ESCAPE '\'
                OR Company LIKE @Term ESCAPE '\' OR ExtraEmails LIKE @Term ESCAPE '\' OR ExtraPhones LIKE @Term ESCAPE '\' OR JobTitle LIKE @Term ESCAPE '\'
             ORDER BY COALESCE(NULLIF(Name, ''), Email) COLLATE NOCASE
            """;
        var rows = await connection.QueryAsync<Row>(new CommandDefinition(sql, new { Term = term }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Guid.Parse throws on a malformed Id, and ParseExact throws on a Birthday that is not
        // "yyyy-MM-dd". Any nonzero IsFavorite counts as true, and the GroupName column feeds
        // Contact.Group.
        return rows.Select(r => new Contact
        {
            Id = Guid.Parse(r.Id), Name = r.Name, Email = r.Email, Phone = r.Phone, Notes = r.Notes,
            UpdatedUtc = DbConvert.FromDb(r.UpdatedUtc), CreatedUtc = DbConvert.FromDb(r.CreatedUtc),
            Company = r.Company, JobTitle = r.JobTitle, Website = r.Website, Address = r.Address,
            Birthday = string.IsNullOrEmpty(r.Birthday)
                ? null
                : DateTime.ParseExact(r.Birthday, "yyyy-MM-dd", CultureInfo.InvariantCulture),
            IsFavorite = r.IsFavorite != 0, Group = r.GroupName, ExtraEmails = r.ExtraEmails, ExtraPhones = r.ExtraPhones, CustomFields = r.CustomFields
        }).ToList();
    }

    public async Task SaveAsync(Contact contact, CancellationToken cancellationToken)
    {
        // The caller's object is stamped before the write, so it carries the same UpdatedUtc that
        // gets stored.
        contact.UpdatedUtc = DateTime.UtcNow;
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // This is an upsert keyed on Id. CreatedUtc is left out of the update list, so an existing
        // contact keeps its first creation time and only the other columns are overwritten.
        const string sql = """
            INSERT INTO Contacts (Id, Name, Email, Phone, Notes, UpdatedUtc, CreatedUtc, Company, JobTitle, Website, Address, Birthday, IsFavorite, GroupName, ExtraEmails, ExtraPhones, CustomFields)
            VALUES (@Id, @Name, @Email, @Phone, @Notes, @UpdatedUtc, @CreatedUtc, @Company, @JobTitle, @Website, @Address, @Birthday, @IsFavorite, @GroupName, @ExtraEmails, @ExtraPhones, @CustomFields)
            ON CONFLICT(Id) DO UPDATE SET Name = excluded.Name, Email = excluded.Email, Phone = excluded.Phone, Notes = excluded.Notes, UpdatedUtc = excluded.UpdatedUtc,
                Company = excluded.Company, JobTitle = excluded.JobTitle, Website = excluded.Website, Address = excluded.Address, Birthday = excluded.Birthday,
                IsFavorite = excluded.IsFavorite, GroupName = excluded.GroupName, ExtraEmails = excluded.ExtraEmails, ExtraPhones = excluded.ExtraPhones, CustomFields = excluded.CustomFields
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = DbConvert.ToDb(contact.Id), contact.Name, contact.Email, contact.Phone, contact.Notes,
            UpdatedUtc = DbConvert.ToDb(contact.UpdatedUtc), CreatedUtc = DbConvert.ToDb(contact.CreatedUtc),
            contact.Company, contact.JobTitle, contact.Website, contact.Address,
            Birthday = contact.Birthday?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            IsFavorite = DbConvert.ToDb(contact.IsFavorite), GroupName = contact.Group,
            contact.ExtraEmails, contact.ExtraPhones, contact.CustomFields
        }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "DELETE FROM Contacts WHERE Id = @Id";
        await connection.ExecuteAsync(new CommandDefinition(sql, new { Id = DbConvert.ToDb(id) }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Dapper fills these properties by matching column names, so they must track the Contacts
    /// schema. The string defaults stand in when a column comes back NULL.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Notes { get; set; } = "";
        public string UpdatedUtc { get; set; } = "";
        public string CreatedUtc { get; set; } = "";
        public string Company { get; set; } = "";
        public string JobTitle { get; set; } = "";
        public string Website { get; set; } = "";
        public string Address { get; set; } = "";
        /// <summary>
        /// Nullable because a contact may have no birthday; the mapping turns null or empty into a
        /// null DateTime.
        /// </summary>
        public string? Birthday { get; set; }
        /// <summary>
        /// SQLite returns integers as 64-bit values, so the flag is read as a long and compared
        /// with zero.
        /// </summary>
        public long IsFavorite { get; set; }
        public string GroupName { get; set; } = "";
        public string ExtraEmails { get; set; } = "";
        public string ExtraPhones { get; set; } = "";
        public string CustomFields { get; set; } = "";
    }
}
