using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Welvarex.Infrastructure.Database;

/// <summary>
/// Номерований міграційний механізм (транзакційний, <c>PRAGMA user_version</c>).
/// </summary>
public static class DatabaseMigrator
{
    private sealed record Migration(int Version, string Name, string Sql);

    /// <summary>
    /// Kept in ascending Version order, because LatestVersion reads the last entry. A database
    /// whose user_version is already at or past an entry never runs it again, so a schema change
    /// needs a new entry with a higher number rather than an edit to an old one. In version 1 the
    /// three triggers give each Messages row a SearchIndex row with the same rowid. The sender
    /// column joins FromName and FromAddress with a space, each null read as empty, so a null name
    /// with address a@b indexes as " a@b". The insert trigger fills body and attachments with empty
    /// strings, and the update trigger refreshes only subject, sender and recipients. In version 5
    /// the new NOT NULL CreatedUtc column needs a non-null default for ALTER TABLE to accept it.
    /// The UPDATE that follows then copies each existing contact's UpdatedUtc into CreatedUtc.
    /// </summary>
    private static readonly Migration[] Migrations =
    [
        new(1, "initial schema", """
            CREATE TABLE Accounts (
                Id TEXT PRIMARY KEY,
                Email TEXT NOT NULL,
                DisplayName TEXT NOT NULL,
                UserName TEXT NOT NULL,
                ImapHost TEXT NOT NULL,
                ImapPort INTEGER NOT NULL,
                ImapSecurity INTEGER NOT NULL,
                SmtpHost TEXT NOT NULL,
                SmtpPort INTEGER NOT NULL,
                SmtpSecurity INTEGER NOT NULL,
                AuthKind INTEGER NOT NULL,
                OAuthProvider INTEGER NOT NULL,
                NotificationsEnabled INTEGER NOT NULL DEFAULT 1,
                SyncEnabled INTEGER NOT NULL DEFAULT 1,
                CreatedUtc TEXT NOT NULL,
                LastSyncUtc TEXT NULL
            );

            CREATE TABLE Folders (
                Id TEXT PRIMARY KEY,
                AccountId TEXT NOT NULL REFERENCES Accounts(Id) ON DELETE CASCADE,
                FullName TEXT NOT NULL,
                DisplayName TEXT NOT NULL,
                Delimiter TEXT NOT NULL,
                Role INTEGER NOT NULL,
                TotalCount INTEGER NOT NULL DEFAULT 0,
                UnreadCount INTEGER NOT NULL DEFAULT 0,
                NotificationsEnabled INTEGER NOT NULL DEFAULT 1,
                IsSelectable INTEGER NOT NULL DEFAULT 1,
                UNIQUE (AccountId, FullName)
            );

            CREATE TABLE Messages (
                Id TEXT PRIMARY KEY,
                AccountId TEXT NOT NULL REFERENCES Accounts(Id) ON DELETE CASCADE,
                FolderId TEXT NOT NULL REFERENCES Folders(Id) ON DELETE CASCADE,
                Uid INTEGER NOT NULL,
                MessageIdHeader TEXT NULL,
                InReplyTo TEXT NULL,
                "References" TEXT NULL,
                Subject TEXT NOT NULL,
                FromName TEXT NULL,
                FromAddress TEXT NULL,
                ToJson TEXT NOT NULL DEFAULT '[]',
                CcJson TEXT NOT NULL DEFAULT '[]',
                ToText TEXT NOT NULL DEFAULT '',
                DateUtc TEXT NOT NULL,
                Size INTEGER NOT NULL DEFAULT 0,
                Snippet TEXT NOT NULL DEFAULT '',
                Importance INTEGER NOT NULL DEFAULT 1,
                HasAttachments INTEGER NOT NULL DEFAULT 0,
                HasLinks INTEGER NOT NULL DEFAULT 0,
                BodyDownloaded INTEGER NOT NULL DEFAULT 0,
                UNIQUE (FolderId, Uid)
            );
            CREATE INDEX idx_messages_folder_date ON Messages (FolderId, DateUtc DESC);
            CREATE INDEX idx_messages_account_date ON Messages (AccountId, DateUtc DESC);
            CREATE INDEX idx_messages_message_id ON Messages (MessageIdHeader);

            CREATE TABLE MessageFlags (
                MessageId TEXT PRIMARY KEY REFERENCES Messages(Id) ON DELETE CASCADE,
                Flags INTEGER NOT NULL
            );
            CREATE INDEX idx_message_flags_flags ON MessageFlags (Flags);

            CREATE TABLE MessageBodies (
                MessageId TEXT PRIMARY KEY REFERENCES Messages(Id) ON DELETE CASCADE,
                Text TEXT NULL,
                Html TEXT NULL,
                FetchedUtc TEXT NOT NULL
            );

            CREATE TABLE Attachments (
                Id TEXT PRIMARY KEY,
                MessageId TEXT NOT NULL REFERENCES Messages(Id) ON DELETE CASCADE,
                FileName TEXT NOT NULL,
                ContentType TEXT NOT NULL,
                Size INTEGER NOT NULL DEFAULT 0,
                IsInline INTEGER NOT NULL DEFAULT 0,
                ContentId TEXT NULL,
                PartSpecifier TEXT NULL,
                LocalPath TEXT NULL
            );
            CREATE INDEX idx_attachments_message ON Attachments (MessageId);

            CREATE TABLE SyncState (
                FolderId TEXT PRIMARY KEY REFERENCES Folders(Id) ON DELETE CASCADE,
                UidValidity INTEGER NOT NULL,
                UidNext INTEGER NOT NULL,
                HighestModSeq INTEGER NOT NULL DEFAULT 0,
                LastSyncUtc TEXT NULL,
                LastError TEXT NULL
            );

            CREATE TABLE Outbox (
                Id TEXT PRIMARY KEY,
                AccountId TEXT NOT NULL REFERENCES Accounts(Id) ON DELETE CASCADE,
                MessageId TEXT NOT NULL UNIQUE,
                PayloadJson TEXT NOT NULL,
                State INTEGER NOT NULL,
                Attempts INTEGER NOT NULL DEFAULT 0,
                NextAttemptUtc TEXT NOT NULL,
                LastError TEXT NULL,
                CreatedUtc TEXT NOT NULL,
                UpdatedUtc TEXT NOT NULL,
                SentUtc TEXT NULL
            );
            CREATE INDEX idx_outbox_due ON Outbox (State, NextAttemptUtc);

            CREATE TABLE Drafts (
                Id TEXT PRIMARY KEY,
                AccountId TEXT NOT NULL REFERENCES Accounts(Id) ON DELETE CASCADE,
                PayloadJson TEXT NOT NULL,
                UpdatedUtc TEXT NOT NULL
            );

            CREATE TABLE AppSettings (
                Key TEXT PRIMARY KEY,
                Value TEXT NOT NULL
            );

            CREATE VIRTUAL TABLE SearchIndex USING fts5(
                subject, sender, recipients, body, attachments,
                tokenize = 'unicode61 remove_diacritics 2'
            );

            CREATE TRIGGER trg_messages_ai AFTER INSERT ON Messages BEGIN
                INSERT INTO SearchIndex (rowid, subject, sender, recipients, body, attachments)
                VALUES (new.rowid, new.Subject, COALESCE(new.FromName, '') || ' ' || COALESCE(new.FromAddress, ''), new.ToText, '', '');
            END;

            CREATE TRIGGER trg_messages_au AFTER UPDATE OF Subject, FromName, FromAddress, ToText ON Messages BEGIN
                UPDATE SearchIndex
                   SET subject = new.Subject,
                       sender = COALESCE(new.FromName, '') || ' ' || COALESCE(new.FromAddress, ''),
                       recipients = new.ToText
                 WHERE rowid = new.rowid;
            END;

            CREATE TRIGGER trg_messages_ad AFTER DELETE ON Messages BEGIN
                DELETE FROM SearchIndex WHERE rowid = old.rowid;
            END;
            """),
        new(2, "fmpx accounts", """
            ALTER TABLE Accounts ADD COLUMN Protocol INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE Accounts ADD COLUMN FmpxHost TEXT NOT NULL DEFAULT '';
            ALTER TABLE Accounts ADD COLUMN FmpxPort INTEGER NOT NULL DEFAULT 8443;

            CREATE TABLE FmpxState (
                AccountId TEXT PRIMARY KEY REFERENCES Accounts(Id) ON DELETE CASCADE,
                Cursor INTEGER NOT NULL DEFAULT 0
            );
            """),
        new(3, "message body headers", """
            ALTER TABLE MessageBodies ADD COLUMN ReplyTo TEXT NULL;
            ALTER TABLE MessageBodies ADD COLUMN Bcc TEXT NULL;
            """),
        new(4, "contacts, tasks and notes", """
            CREATE TABLE Contacts (
                Id TEXT PRIMARY KEY,
                Name TEXT NOT NULL DEFAULT '',
                Email TEXT NOT NULL DEFAULT '',
                Phone TEXT NOT NULL DEFAULT '',
                Notes TEXT NOT NULL DEFAULT '',
                UpdatedUtc TEXT NOT NULL
            );
            CREATE INDEX idx_contacts_name ON Contacts (Name COLLATE NOCASE);

            CREATE TABLE Tasks (
                Id TEXT PRIMARY KEY,
                Title TEXT NOT NULL,
                Notes TEXT NOT NULL DEFAULT '',
                DueUtc TEXT NULL,
                IsDone INTEGER NOT NULL DEFAULT 0,
                CreatedUtc TEXT NOT NULL,
                CompletedUtc TEXT NULL
            );
            CREATE INDEX idx_tasks_state ON Tasks (IsDone, DueUtc);

            CREATE TABLE Notes (
                Id TEXT PRIMARY KEY,
                Title TEXT NOT NULL DEFAULT '',
                Body TEXT NOT NULL DEFAULT '',
                CreatedUtc TEXT NOT NULL,
                UpdatedUtc TEXT NOT NULL
            );
            CREATE INDEX idx_notes_updated ON Notes (UpdatedUtc DESC);
            """),
        new(5, "productivity suite: contact details, task lists, note folders, calendar", """
            ALTER TABLE Contacts ADD COLUMN Company TEXT NOT NULL DEFAULT '';
            ALTER TABLE Contacts ADD COLUMN JobTitle TEXT NOT NULL DEFAULT '';
            ALTER TABLE Contacts ADD COLUMN Website TEXT NOT NULL DEFAULT '';
            ALTER TABLE Contacts ADD COLUMN Address TEXT NOT NULL DEFAULT '';
            ALTER TABLE Contacts ADD COLUMN Birthday TEXT NULL;
            ALTER TABLE Contacts ADD COLUMN IsFavorite INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE Contacts ADD COLUMN GroupName TEXT NOT NULL DEFAULT '';
            ALTER TABLE Contacts ADD COLUMN ExtraEmails TEXT NOT NULL DEFAULT '';
            ALTER TABLE Contacts ADD COLUMN ExtraPhones TEXT NOT NULL DEFAULT '';
            ALTER TABLE Contacts ADD COLUMN CustomFields TEXT NOT NULL DEFAULT '';
            ALTER TABLE Contacts ADD COLUMN CreatedUtc TEXT NOT NULL DEFAULT '2000-01-01T00:00:00.0000000Z';
            UPDATE Contacts SET CreatedUtc = UpdatedUtc;

            ALTER TABLE Tasks ADD COLUMN HasDueTime INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE Tasks ADD COLUMN Priority INTEGER NOT NULL DEFAULT 1;
            ALTER TABLE Tasks ADD COLUMN ListName TEXT NOT NULL DEFAULT '';
            ALTER TABLE Tasks ADD COLUMN InProgress INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE Tasks ADD COLUMN ReminderMinutes INTEGER NULL;
            ALTER TABLE Tasks ADD COLUMN Recurrence INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE Tasks ADD COLUMN SortOrder REAL NOT NULL DEFAULT 0;

            ALTER TABLE Notes ADD COLUMN Folder TEXT NOT NULL DEFAULT '';
            ALTER TABLE Notes ADD COLUMN IsFavorite INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE Notes ADD COLUMN IsArchived INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE Notes ADD COLUMN DeletedUtc TEXT NULL;

            CREATE TABLE Calendars (
                Id TEXT PRIMARY KEY,
                Name TEXT NOT NULL,
                Color TEXT NOT NULL DEFAULT '#65B5A6',
                IsVisible INTEGER NOT NULL DEFAULT 1,
                IsDefault INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE CalendarEvents (
                Id TEXT PRIMARY KEY,
                CalendarId TEXT NOT NULL REFERENCES Calendars(Id) ON DELETE CASCADE,
                Title TEXT NOT NULL DEFAULT '',
                Description TEXT NOT NULL DEFAULT '',
                Location TEXT NOT NULL DEFAULT '',
                StartUtc TEXT NOT NULL,
                EndUtc TEXT NOT NULL,
                IsAllDay INTEGER NOT NULL DEFAULT 0,
                Recurrence INTEGER NOT NULL DEFAULT 0,
                ReminderMinutes INTEGER NULL,
                UpdatedUtc TEXT NOT NULL,
                Color TEXT NOT NULL DEFAULT ''
            );
            CREATE INDEX idx_calendar_events_start ON CalendarEvents (StartUtc);
            """)
    ];

    /// <summary>
    /// Takes the Version of the last array entry, which is 5 with the migrations listed here. It is
    /// only correct while the array stays sorted, and it throws if the array is ever empty.
    /// </summary>
    public static int LatestVersion => Migrations[^1].Version;

    /// <summary>
    /// Must be awaited to completion before other code relies on the newer tables or columns.
    /// Calling it again on an up-to-date database reads user_version, finds nothing newer and
    /// returns without writing.
    /// </summary>
    public static async Task MigrateAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // A new database reports 0, so all five migrations run. A database at 3 runs only 4 and 5.
        var current = await connection.ExecuteScalarAsync<int>(
            "PRAGMA user_version;").ConfigureAwait(false);

        // Only versions strictly greater than the stored one are selected, and OrderBy runs them
        // lowest first even if the array were out of order. A database whose user_version is above
        // LatestVersion, such as 7, runs nothing and is not rejected here.
        foreach (var migration in Migrations.Where(m => m.Version > current).OrderBy(m => m.Version))
        {
            // Each migration gets its own transaction. If migration 4 fails, 1 to 3 stay committed
            // and user_version stays at 3, so the next call resumes at 4. The cast is needed
            // because BeginTransactionAsync returns the general DbTransaction type. If the block
            // is left before commit, disposing the transaction rolls back its work.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            // One command runs the whole multi-statement script. The transaction must be passed
            // explicitly so that the statements join it.
            await connection.ExecuteAsync(migration.Sql, transaction: transaction).ConfigureAwait(false);
            await connection.ExecuteAsync(
                $"PRAGMA user_version = {migration.Version};",
                transaction: transaction).ConfigureAwait(false);
            // Takes the cancellation token only here. Cancelling before this point abandons the
            // current migration, and disposing the transaction rolls it back, while the migrations
            // before it stay applied.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
