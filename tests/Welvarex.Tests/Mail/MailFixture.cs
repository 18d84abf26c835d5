/*
 * Builds the program's service container on a temporary data folder and points it at IMAP and SMTP
 * servers on loopback, whose ports come from environment variables. CreateAsync first empties
 * every folder of both test users on the server. It then constructs the fixture, initializes the
 * database, runs the connection test and adds the account, waiting for the first sync pass to
 * finish. Static helpers put mail on the server and read it back directly over IMAP, and SyncAsync
 * pulls the same mail into the local store. DisposeAsync stops syncing before it disposes the
 * container and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Welvarex.Application;
using Welvarex.Application.UseCases.Accounts;
using Welvarex.Application.UseCases.Synchronization;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure;
using MailFolder = Welvarex.Core.Entities.MailFolder;
using MessageFlags = MailKit.MessageFlags;

namespace Welvarex.Tests.Mail;

/// <summary>
/// The program's container on a scratch data folder, against the mail stand-ins that the test
/// command starts. Each instance empties alice's and bob's mailboxes and adds alice as a fresh
/// account through the connection test and AddAccountUseCase.
/// </summary>
public sealed class MailFixture : IAsyncDisposable
{
    public const string Host = "127.0.0.1", Password = "secret";
    /// <summary>
    /// Each port falls back to its default when the variable is unset or is not an integer.
    /// </summary>
    public static readonly int ImapPort = Port("WELVAREX_IMAP_PORT", 10143), SmtpPort = Port("WELVAREX_SMTP_PORT", 10025);

    /// <summary>
    /// Each fixture has its own folder, so the database and secure storage start empty.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("welvarex-mailtest-").FullName;
    public ServiceProvider Services { get; }
    /// <summary>
    /// A new account entity is built for each fixture, so its id differs between tests.
    /// </summary>
    public Account Account { get; } = NewAccount();

    /// <param name="build">Builds the container on the scratch folder instead (the desktop's AppBootstrapper).</param>
    private MailFixture(Func<string, IServiceProvider>? build) =>
        Services = (ServiceProvider)(build?.Invoke(_dir)
            ?? new ServiceCollection().AddWelvarexApplication().AddWelvarexInfrastructure(_dir).BuildServiceProvider());

    /// <summary>
    /// The optional builder lets a caller supply its own container. The constructor casts the
    /// result to ServiceProvider, so a builder returning any other provider type throws
    /// InvalidCastException.
    /// </summary>
    public static async Task<MailFixture> CreateAsync(Func<string, IServiceProvider>? build = null)
    {
        foreach (var user in new[] { "alice", "bob" })
        {
            using var client = await ConnectAsync(user);
            // Covers every folder in the user's first personal namespace.
            foreach (var folder in await client.GetFoldersAsync(client.PersonalNamespaces[0]))
            {
                await folder.OpenAsync(FolderAccess.ReadWrite);
                // Every UID is marked Deleted, and the expunge on close removes them. Empty
                // folders are skipped because there is nothing to flag.
                if (folder.Count > 0) await folder.AddFlagsAsync(UniqueIdRange.All, MessageFlags.Deleted, true);
                await folder.CloseAsync(expunge: true);
            }
        }
        // The server is emptied before the fixture exists, so the account's first sync sees no
        // mail.
        var fixture = new MailFixture(build);
        await fixture.Get<IDatabaseInitializer>().InitializeAsync(default);
        // The report from the connection test is handed to AddAccountUseCase on the next call but
        // one.
        var report = await fixture.Get<TestAccountConnectionUseCase>().ExecuteAsync(fixture.Account, Password);
        // Adding starts the account's sync; its first pass is awaited so it can't overwrite a test's edits.
        var synced = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The subscription is made before the account is added so the end-of-pass event cannot be
        // missed. It is disposed when CreateAsync returns, so later progress events do not reach
        // it.
        using var subscription = fixture.Get<IEventBus>().Subscribe<SyncProgressEvent>(e => { if (!e.Progress.IsActive) synced.TrySetResult(); });
        await fixture.Get<AddAccountUseCase>().ExecuteAsync(fixture.Account, Password, report);
        // Throws TimeoutException if no inactive progress event arrives within 30 seconds.
        await synced.Task.WaitAsync(TimeSpan.FromSeconds(30));
        return fixture;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Passing imapPort lets a test aim the account at a port with no listener. Both protocols use
    /// no transport security, matching the plain connections in ConnectAsync.
    /// </summary>
    public static Account NewAccount(int? imapPort = null) => new()
    {
        Email = "alice@example.test", DisplayName = "Alice", UserName = "alice@example.test",
        ImapHost = Host, ImapPort = imapPort ?? ImapPort, ImapSecurity = ConnectionSecurity.None,
        SmtpHost = Host, SmtpPort = SmtpPort, SmtpSecurity = ConnectionSecurity.None,
    };

    /// <summary>A loopback port with nothing listening.</summary>
    public static int ClosedPort()
    {
        // Port 0 makes the operating system pick a free port, which is read back after Start and
        // then released by Stop.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task<ImapClient> ConnectAsync(string user)
    {
        var client = new ImapClient();
        await client.ConnectAsync(Host, ImapPort, SecureSocketOptions.None);
        // The login is the user's local part joined to the test domain, with the shared password.
        await client.AuthenticateAsync(user + "@example.test", Password);
        return client;
    }

    /// <summary>Puts a message from <paramref name="from"/> into alice's INBOX, optionally with a file.</summary>
    public static async Task AppendAsync(string subject, string from = "bob@example.test", bool attachment = false)
    {
        // The HTML carries one remote image, which the body test later expects to be counted as
        // one blocked resource.
        var body = new BodyBuilder { TextBody = "Hello Alice, " + subject, HtmlBody = "<p>Hello Alice</p><img src=\"http://example.test/x.png\">" };
        if (attachment) body.Attachments.Add("figures.csv", "1,2,3"u8.ToArray(), new ContentType("text", "csv"));
        var message = new MimeMessage { Subject = subject, Body = body.ToMessageBody() };
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse("alice@example.test"));
        using var client = await ConnectAsync("alice");
        // Appending over IMAP places the message in the INBOX directly, without going through
        // SMTP.
        await client.Inbox.AppendAsync(message);
    }

    /// <summary>Subject → (folder, flags) of every message the user has on the server.</summary>
    public static async Task<Dictionary<string, (string Folder, MessageFlags Flags)>> ServerAsync(string user)
    {
        using var client = await ConnectAsync(user);
        // Entries are keyed by subject, so a repeated subject keeps only the last folder visited.
        var result = new Dictionary<string, (string, MessageFlags)>();
        foreach (var folder in await client.GetFoldersAsync(client.PersonalNamespaces[0]))
        {
            await folder.OpenAsync(FolderAccess.ReadOnly);
            // Fetching from 0 to -1 covers every message in the folder, and a missing flag set is
            // stored as None.
            if (folder.Count > 0)
                foreach (var item in await folder.FetchAsync(0, -1, MessageSummaryItems.Envelope | MessageSummaryItems.Flags))
                    result[item.Envelope.Subject] = (folder.FullName, item.Flags ?? MessageFlags.None);
        }
        return result;
    }

    /// <summary>Synchronises alice and returns her stored messages by subject.</summary>
    public async Task<Dictionary<string, Message>> SyncAsync()
    {
        // Runs one sync pass for the account directly and awaits it.
        await Get<SynchronizeUseCase>().SyncAccountAsync(Account.Id);
        var messages = await Get<IMessageRepository>().QueryAsync(new MessageQuery { AccountId = Account.Id }, default);
        // ToDictionary throws on duplicate subjects, which is why the tests give every message a
        // distinct one.
        return messages.ToDictionary(m => m.Subject);
    }

    /// <summary>
    /// Null is forgiven because every test asks for a role that the connection test and sync are
    /// expected to have stored.
    /// </summary>
    public async Task<MailFolder> FolderAsync(FolderRole role) =>
        (await Get<IFolderRepository>().GetByRoleAsync(Account.Id, role, default))!;

    public async ValueTask DisposeAsync()
    {
        // Sync is stopped first so no background pass uses services or the database while they are
        // disposed.
        await Get<ISyncCoordinator>().StopAsync();
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Reads a port from the named environment variable, or returns the fallback when it is missing
    /// or not a number.
    /// </summary>
    internal static int Port(string name, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out var port) ? port : fallback;
}
