/*
 * Runs each mail job end to end through the use cases, then checks the outcome on the server over
 * IMAP or in the local store. xUnit calls InitializeAsync before each test and DisposeAsync after
 * it, so every test starts with empty mailboxes and a newly added, synced account. The tests cover
 * connection-test reporting and error translation, sync with body and attachment reading, flag and
 * move actions, outbox retry and delivery, and saving drafts.
 */
using Welvarex.Application.UseCases.Accounts;
using Welvarex.Application.UseCases.Messages;
using Welvarex.Application.UseCases.Synchronization;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Core.ValueObjects;
using ImapFlags = MailKit.MessageFlags;

namespace Welvarex.Tests.Mail;

/// <summary>Each mail job through the use cases and services, against the IMAP/SMTP stand-ins.</summary>
public sealed class MailJobTests : IAsyncLifetime
{
    /// <summary>
    /// Null is forgiven because InitializeAsync assigns the fixture before any test body runs.
    /// </summary>
    private MailFixture _m = null!;

    public async Task InitializeAsync() => _m = await MailFixture.CreateAsync();

    public async Task DisposeAsync() => await _m.DisposeAsync();

    [Fact]
    public async Task Connection_test_reports_each_step_and_adding_keeps_password_and_folder_roles()
    {
        // Tests a new, unsaved account entity with the same settings as the stored one.
        var report = await _m.Get<TestAccountConnectionUseCase>().ExecuteAsync(MailFixture.NewAccount(), MailFixture.Password);

        Assert.True(report.Success);
        // All seven steps are reported in order, including both TLS steps even though the account
        // uses no transport security.
        Assert.Equal([ConnectionTestStep.ImapConnect, ConnectionTestStep.ImapTls, ConnectionTestStep.ImapAuthentication,
            ConnectionTestStep.ImapFolders, ConnectionTestStep.SmtpConnect, ConnectionTestStep.SmtpTls,
            ConnectionTestStep.SmtpAuthentication], report.Steps.Select(s => s.Step));
        // The password was stored under the account's SecretKey when the fixture added the
        // account.
        Assert.Equal(MailFixture.Password, await _m.Get<ISecureStorage>().GetAsync(_m.Account.SecretKey));
        var folders = await _m.Get<IFolderRepository>().GetByAccountAsync(_m.Account.Id, default);
        // Order sorts the tuples by folder name so the check does not depend on repository order;
        // the server's Junk folder is expected to map to the Spam role.
        Assert.Equal(
            [("Archive", FolderRole.Archive), ("Drafts", FolderRole.Drafts), ("INBOX", FolderRole.Inbox),
             ("Junk", FolderRole.Spam), ("Sent", FolderRole.Sent), ("Trash", FolderRole.Trash)],
            folders.Select(f => (f.FullName, f.Role)).Order());
    }

    [Theory]
    [InlineData("wrong", false, ConnectionTestStep.ImapAuthentication, "Authentication failed")]
    [InlineData(MailFixture.Password, true, ConnectionTestStep.ImapConnect, "refused the connection")]
    public async Task Connection_test_translates_a_wrong_password_and_a_closed_port(
        string password, bool closedPort, ConnectionTestStep failedStep, string text)
    {
        // Only the closed-port case overrides the IMAP port; the other case keeps the real server
        // and changes the password.
        var account = MailFixture.NewAccount(closedPort ? MailFixture.ClosedPort() : null);

        // With a wrong password, connecting succeeds and the first failure is authentication; with
        // a closed port, the very first step fails.
        var failure = (await _m.Get<TestAccountConnectionUseCase>().ExecuteAsync(account, password)).FirstFailure;

        Assert.Equal(failedStep, failure!.Step);
        // Only a fragment of the message is checked, since the full wording comes from the use
        // case's translation of the error.
        Assert.Contains(text, failure.Message);
    }

    [Fact]
    public async Task Sync_announces_new_mail_and_the_body_and_attachment_are_read()
    {
        // Subscribed before syncing so the announcement cannot fire before the listener exists.
        var announced = new TaskCompletionSource<NewMessagesEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var subscription = _m.Get<IEventBus>().Subscribe<NewMessagesEvent>(e => announced.TrySetResult(e));

        await MailFixture.AppendAsync("Quarterly figures", attachment: true);
        await _m.SyncAsync();
        // The announcement carries exactly the one newly appended message.
        var message = Assert.Single((await announced.Task.WaitAsync(TimeSpan.FromSeconds(30))).Messages);
        // markAsRead is true, and the last assertion checks that this set Seen on the server.
        var details = await _m.Get<GetMessageDetailsUseCase>().ExecuteAsync(message.Id, false, markAsRead: true);

        Assert.Contains("Hello Alice", details!.Body!.Text);
        Assert.StartsWith("<p>Hello Alice</p>", details.Html!.Html);
        // The one blocked resource is the remote image that AppendAsync puts in every HTML body.
        Assert.Equal(1, details.Html.BlockedResources);
        var attachment = Assert.Single(details.Attachments);
        // DownloadAttachmentAsync returns a file path, whose contents must equal the bytes that
        // were attached.
        Assert.Equal("1,2,3", File.ReadAllText(await _m.Get<IMessageBodyService>().DownloadAttachmentAsync(attachment.Id, default)));
        Assert.True((await MailFixture.ServerAsync("alice"))["Quarterly figures"].Flags.HasFlag(ImapFlags.Seen));
    }

    [Fact]
    public async Task Message_actions_reach_the_server()
    {
        // Distinct subjects are required because the synced messages are looked up by subject.
        foreach (var subject in new[] { "Read", "Unread", "Star", "Move", "Archive", "Spam", "Delete", "Rest" })
            await MailFixture.AppendAsync(subject);
        var local = await _m.SyncAsync();
        var actions = _m.Get<MessageActionsUseCase>();
        Message[] One(string subject) => [local[subject]];

        await actions.SetReadAsync(One("Read"), true, default);
        // Marked read and then unread, so its missing Seen flag shows that clearing a flag reaches
        // the server too.
        await actions.SetReadAsync(One("Unread"), true, default);
        await actions.SetReadAsync(One("Unread"), false, default);
        await actions.SetStarredAsync(One("Star"), true, default);
        await actions.MoveAsync(One("Move"), (await _m.FolderAsync(FolderRole.Sent)).Id, default);
        await actions.MoveAsync(One("Archive"), (await _m.FolderAsync(FolderRole.Archive)).Id, default);
        await actions.MoveAsync(One("Spam"), (await _m.FolderAsync(FolderRole.Spam)).Id, default);
        await actions.DeleteAsync(One("Delete"), default);
        var server = await MailFixture.ServerAsync("alice");

        Assert.True(server["Read"].Flags.HasFlag(ImapFlags.Seen));
        Assert.False(server["Unread"].Flags.HasFlag(ImapFlags.Seen));
        Assert.True(server["Star"].Flags.HasFlag(ImapFlags.Flagged));
        // The Sent-role folder is named Sent and Spam maps to Junk; deleting moves the message to
        // Trash rather than expunging it.
        Assert.Equal(["Sent", "Archive", "Junk", "Trash"],
            new[] { "Move", "Archive", "Spam", "Delete" }.Select(s => server[s].Folder));

        // Only INBOX entries are checked afterwards, because the moved messages now sit in other
        // folders.
        await actions.MarkAllReadAsync((await _m.FolderAsync(FolderRole.Inbox)).Id, _m.Account.Id, default);
        Assert.All((await MailFixture.ServerAsync("alice")).Values.Where(v => v.Folder == "INBOX"),
            v => Assert.True(v.Flags.HasFlag(ImapFlags.Seen)));
    }

    [Fact]
    public async Task Outbox_retries_while_smtp_is_down_then_delivers_with_a_copy_in_sent()
    {
        var accounts = _m.Get<IAccountRepository>();
        var outbox = _m.Get<IOutboxRepository>();
        var sync = _m.Get<SynchronizeUseCase>();
        // The closed SMTP port is saved, so the outbox processor reads it from the repository when
        // it tries to send.
        _m.Account.SmtpPort = MailFixture.ClosedPort();
        await accounts.SaveAsync(_m.Account, default);
        // The attachment file lives in the data directory, which the fixture deletes afterwards.
        var file = Path.Combine(_m.Get<IAppPaths>().DataDirectory, "notes.txt");
        File.WriteAllText(file, "see attached");
        var message = (await _m.Get<ComposeMessageUseCase>().ExecuteAsync(ComposeKind.New, _m.Account.Id, null, default)).Message;
        message.To.Add(new EmailAddress("bob@example.test"));
        message.Subject = "Outbox run";
        message.TextBody = "Hello Bob";
        message.Attachments.Add(new OutgoingAttachment { FileName = "notes.txt", FilePath = file, ContentType = "text/plain" });

        // Sending only queues an outbox item; the actual delivery attempt happens in
        // ProcessOutboxAsync.
        var item = await _m.Get<SendMessageUseCase>().ExecuteAsync(message, default);
        await sync.ProcessOutboxAsync(default);
        var retry = (await outbox.GetAsync(item.Id, default))!;
        // A refused connection leaves the item scheduled for retry, not failed.
        Assert.Equal(OutboxState.RetryScheduled, retry.State);
        // A recipient refused for now (450, mailbox busy) is retried too; only a 5xx is final.
        Assert.False(Welvarex.Infrastructure.Synchronization.OutboxProcessor.IsPermanent(
            new MailKit.Net.Smtp.SmtpCommandException(MailKit.Net.Smtp.SmtpErrorCode.RecipientNotAccepted, MailKit.Net.Smtp.SmtpStatusCode.MailboxBusy, "Try again later")));

        _m.Account.SmtpPort = MailFixture.SmtpPort;
        await accounts.SaveAsync(_m.Account, default);
        retry.NextAttemptUtc = DateTime.UtcNow; // the back-off has passed
        // Stored so that the next processing run sees the retry as due.
        await outbox.UpdateAsync(retry, default);
        await sync.ProcessOutboxAsync(default);

        Assert.Equal(OutboxState.Sent, (await outbox.GetAsync(item.Id, default))!.State);
        // After delivery, a copy is expected in the Sent folder on the server.
        Assert.Equal("Sent", (await MailFixture.ServerAsync("alice"))["Outbox run"].Folder);
        using var bob = await MailFixture.ConnectAsync("bob");
        await bob.Inbox.OpenAsync(MailKit.FolderAccess.ReadOnly);
        // Index 0 is the only message, because the fixture emptied the second user's mailbox at
        // setup.
        var received = await bob.Inbox.GetMessageAsync(0);
        Assert.Equal(("Outbox run", "notes.txt"), (received.Subject, Assert.Single(received.Attachments).ContentDisposition.FileName));
    }

    [Fact]
    public async Task Draft_is_saved_to_the_server_drafts()
    {
        // A minimal draft with no recipients or body, which the save is still expected to accept.
        var message = new OutgoingMessage { AccountId = _m.Account.Id, From = new EmailAddress(_m.Account.Email), Subject = "Unfinished" };

        Assert.True(await _m.Get<DraftUseCases>().SaveAsync(message, pushToServer: true, default));

        var draft = (await MailFixture.ServerAsync("alice"))["Unfinished"];
        // The draft has to land in Drafts and carry the IMAP Draft flag.
        Assert.Equal(("Drafts", true), (draft.Folder, draft.Flags.HasFlag(ImapFlags.Draft)));
    }
}
