/*
 * Exercises the infrastructure layer against a real SQLite database in a temporary folder that
 * belongs to one test instance. Each instance builds its own SqliteConnectionFactory over that
 * folder. SeedAsync runs the DatabaseInitializer before it stores one account and its inbox, so
 * every repository works on a migrated schema. Dispose clears the SQLite connection pools before
 * deleting the folder, because pooled connections keep the database file open. The remaining tests
 * cover container registration, secure storage and HTML sanitizing, each on the same private
 * folder.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Welvarex.Application;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Core.ValueObjects;
using Welvarex.Infrastructure;
using Welvarex.Infrastructure.Database;
using Welvarex.Infrastructure.Repositories;
using Welvarex.Infrastructure.Security;

namespace Welvarex.Tests.Infrastructure;

public sealed class InfrastructureTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class anew for every test, so each test gets its own folder and
    /// database file, and no state leaks between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("welvarex-infra-").FullName;
    private readonly SqliteConnectionFactory _factory;

    public InfrastructureTests() => _factory = new SqliteConnectionFactory(new AppPaths(_dir));

    public void Dispose()
    {
        // Pooled connections hold file handles on the database, and the recursive delete on the
        // next line can fail on a file that is still open.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Initialization has to come first because the repositories below expect the tables to exist;
    /// the saved account and folder are returned so callers can use their ids.
    /// </summary>
    private async Task<(Account Account, MailFolder Folder)> SeedAsync()
    {
        await new DatabaseInitializer(_factory).InitializeAsync(default);
        // The sync time is given a UTC kind so that the round-trip test can compare it exactly
        // after it is stored and read back.
        var account = new Account { Email = "ann@example.org", ImapHost = "imap.example.org", ImapPort = 993,
            ImapSecurity = ConnectionSecurity.SslTls, Protocol = AccountProtocol.Fmpx, LastSyncUtc = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc) };
        await new AccountRepository(_factory).SaveAsync(account, default);
        var folder = new MailFolder { AccountId = account.Id, FullName = "INBOX", Role = FolderRole.Inbox };
        await new FolderRepository(_factory).SaveAsync(folder, default);
        return (account, folder);
    }

    /// <summary>
    /// Internal and static so that other test classes can build messages with a sender filled in;
    /// DateUtc is the current time.
    /// </summary>
    internal static Message NewMessage(Guid accountId, Guid folderId, uint uid, string subject, MessageFlags flags) => new()
    {
        AccountId = accountId, FolderId = folderId, Uid = uid, Subject = subject, Flags = flags,
        From = new EmailAddress("bob@example.org", "Bob"), DateUtc = DateTime.UtcNow
    };

    [Fact]
    public async Task Container_builds_and_every_registration_resolves()
    {
        // Registers the application and infrastructure layers the same way the program does, with
        // the data folder pointed at the temporary directory.
        var services = new ServiceCollection().AddWelvarexApplication().AddWelvarexInfrastructure(_dir);
        // ValidateOnBuild makes BuildServiceProvider throw if any registration has a dependency it
        // cannot resolve, so a wiring error fails here and not on first use.
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
        await provider.GetRequiredService<IDatabaseInitializer>().InitializeAsync(default);

        // Open generic definitions are skipped because they cannot be resolved without type
        // arguments. Distinct resolves each service type once, and GetServices returns every
        // registration made for it.
        foreach (var type in services.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct())
            Assert.All(provider.GetServices(type), Assert.NotNull);
        // Only a freshly initialized database is expected here, so the account list must be empty.
        Assert.Empty(await provider.GetRequiredService<IAccountRepository>().GetAllAsync());
    }

    [Fact]
    public async Task Migrator_builds_the_schema_and_deleting_an_account_cascades()
    {
        // The seed plus one message fills three levels of rows (account, folder and message with
        // its flags), which gives the cascade something to remove at each level.
        var (account, folder) = await SeedAsync();
        var messages = new MessageRepository(_factory);
        var message = NewMessage(account.Id, folder.Id, 1, "Hello", MessageFlags.None);
        await messages.SaveAsync(message, default);

        await using (var connection = await _factory.OpenAsync(default))
            Assert.Equal(DatabaseMigrator.LatestVersion, await connection.ExecuteScalarAsync<int>("PRAGMA user_version"));
        // Only the account is deleted directly, and the assertions below expect folders, messages
        // and flag rows to go with it.
        await new AccountRepository(_factory).DeleteAsync(account.Id, default);

        Assert.Empty(await new FolderRepository(_factory).GetByAccountAsync(account.Id, default));
        Assert.Null(await messages.GetByIdAsync(message.Id, default));
        // The MessageFlags table is counted with raw SQL because no repository call here reads it.
        await using (var connection = await _factory.OpenAsync(default))
            Assert.Equal(0, await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM MessageFlags"));
    }

    [Fact]
    public async Task Repositories_round_trip_and_search_finds_messages()
    {
        var (account, folder) = await SeedAsync();
        var loaded = await new AccountRepository(_factory).GetByIdAsync(account.Id, default);
        // Comparing tuples checks the string, both enums and both timestamps in one assertion
        // after a full save-and-load round trip.
        Assert.Equal((account.Email, account.ImapSecurity, account.Protocol, account.LastSyncUtc, account.CreatedUtc),
            (loaded!.Email, loaded.ImapSecurity, loaded.Protocol, loaded.LastSyncUtc, loaded.CreatedUtc));

        // Sync re-creates folders without knowing their id: the stored row and its id are kept.
        var folders = new FolderRepository(_factory);
        var again = new MailFolder { AccountId = account.Id, FullName = "INBOX", Role = FolderRole.Inbox, DisplayName = "Inbox" };
        await folders.SaveAsync(again, default);
        Assert.Equal(folder.Id, again.Id);

        var messages = new MessageRepository(_factory);
        await messages.SaveBatchAsync([NewMessage(account.Id, folder.Id, 1, "Quarterly invoice", MessageFlags.None),
            NewMessage(account.Id, folder.Id, 2, "Lunch plans", MessageFlags.Seen)], default);
        // Counts are read only after an explicit refresh, which recomputes them from the stored
        // messages.
        await folders.RefreshCountsAsync(folder.Id, default);
        var counted = await folders.GetByRoleAsync(account.Id, FolderRole.Inbox, default);
        // The expected counts come from the batch: 2 messages in total, and 1 unread because only
        // the second one carries Seen. DisplayName shows that the re-save updated the existing
        // row.
        Assert.Equal((2, 1, "Inbox"), (counted!.TotalCount, counted.UnreadCount, counted.DisplayName));
        // "invoi" is only a prefix of a word in one subject, so the search is expected to match
        // partial words and return exactly that message.
        Assert.Equal("Quarterly invoice", Assert.Single(await messages.SearchAsync("invoi", default)).Subject);

        var state = new FmpxStateRepository(_factory);
        // An account whose cursor was never set reads as 0.
        Assert.Equal(0UL, await state.GetCursorAsync(account.Id, default));
        // ulong.MaxValue is larger than SQLite's signed 64-bit integer, so this checks that the
        // repository stores the full unsigned range without loss.
        await state.SetCursorAsync(account.Id, ulong.MaxValue, default);
        Assert.Equal(ulong.MaxValue, await state.GetCursorAsync(account.Id, default));
    }

    [Fact]
    public async Task Secure_storage_keeps_removes_and_misses_keys()
    {
        // A second instance from the factory reads the value below, which shows it is persisted
        // under the folder and not just held in memory.
        var storage = SecureStorageFactory.Create(_dir);
        await storage.SetAsync("k", "secret");
        Assert.Equal("secret", await SecureStorageFactory.Create(_dir).GetAsync("k"));
        await storage.RemoveAsync("k");
        // A removed key reads as null rather than throwing.
        Assert.Null(await storage.GetAsync("k"));
    }

    [Theory]
    [InlineData(false, 2, "")]
    [InlineData(true, 0, "http://tracker.example/p.gif")]
    public void Sanitizer_blocks_and_counts_remote_resources_unless_allowed(bool allow, int blocked, string kept)
    {
        // The markup holds an inline handler, a script, a remote image, an embedded cid image, a
        // link and a CSS background URL. When blocking, only the remote image and the background
        // count, giving 2; links and cid references are never counted.
        const string html = """<p onclick="x()">Hi<script>alert(1)</script><img src="http://tracker.example/p.gif"><img src="cid:logo@x">""" +
                            """<a href="https://example.org/">link</a><div style="background-image:url(https://example.org/bg.png)"></div></p>""";
        var result = new HtmlSanitizerAdapter().Sanitize(html, allow);

        Assert.Equal(blocked, result.BlockedResources);
        Assert.Contains("cid:logo@x", result.Html);
        Assert.Contains("href=\"https://example.org/\"", result.Html);
        Assert.Contains(kept, result.Html);
        // Checking for "script" with no tag brackets also rules out the element's text content and
        // any leftover fragment.
        Assert.DoesNotContain("script", result.Html);
        Assert.DoesNotContain("onclick", result.Html);
    }
}
