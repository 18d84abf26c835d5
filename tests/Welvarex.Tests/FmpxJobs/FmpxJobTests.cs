using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Welvarex.Application.UseCases.Accounts;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Core.ValueObjects;
using Welvarex.Desktop.Bootstrap;
using Welvarex.Desktop.ViewModels;
using Welvarex.Tests.Desktop;
using Welvarex.Tests.Mail;

namespace Welvarex.Tests.FmpxJobs;

/// <summary>
/// The Welvarex-account jobs through the client as the program wires it, against the FMPX stand-in
/// (stubs/FmpxServer, started by test.sh; WELVAREX_FMPX_PORT and WELVAREX_FMPX_ROOT as there). Each
/// "device" is one install with its own data folder, so its own database, secure store and device key.
/// A test that changes a user's state has a user of its own in the stand-in's users.json.
/// </summary>
public sealed class FmpxJobTests : IAsyncLifetime
{
    internal static readonly int Port = MailFixture.Port("WELVAREX_FMPX_PORT", 8443);
    internal static readonly string Root = Environment.GetEnvironmentVariable("WELVAREX_FMPX_ROOT") is { Length: > 0 } root ? root : "/tmp/welvarex-fmpx";
    internal static readonly string PaidFile = Path.Combine(Root, "paid");
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    private readonly List<(string Dir, ServiceProvider Services)> _devices = [];
    private readonly MailScreenTests.Screens _screens = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var (dir, services) in _devices)
        {
            await services.GetRequiredService<ISyncCoordinator>().StopAsync();
            await services.DisposeAsync();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(dir, recursive: true);
        }
    }

    private async Task<IServiceProvider> DeviceAsync()
    {
        var dir = Directory.CreateTempSubdirectory("welvarex-fmpx-job-").FullName;
        var services = (ServiceProvider)AppBootstrapper.Build(s => s.AddSingleton<IDialogService>(_screens), dir);
        _devices.Add((dir, services));
        return await DataFolder.InitializedAsync(services);
    }

    /// <summary>The wizard's way: the connection test signs in with the password, the account keeps its token.</summary>
    private static async Task<Account> AddAccountAsync(IServiceProvider device, string login, string password = "secret")
    {
        var account = new Account { Email = login, UserName = login, Protocol = AccountProtocol.Fmpx, FmpxHost = "localhost", FmpxPort = Port };
        var report = await device.GetRequiredService<TestAccountConnectionUseCase>().ExecuteAsync(account, password);
        Assert.True(report.Success, report.FirstFailure?.Message);
        await device.GetRequiredService<AddAccountUseCase>().ExecuteAsync(account, password, report);
        return account;
    }

    /// <summary>The last line of the stand-in's log that matches.</summary>
    internal static string LastLogLine(Func<string, bool> match) => File.ReadLines(Path.Combine(Root, "server.log")).Last(match);

    /// <summary>The last code the stand-in "mailed" to an address: it prints them to its log.</summary>
    private static string CodeMailedTo(string address) => LastLogLine(l => l.StartsWith($"[mail to {address}]")).Split(": ")[1][..8];

    /// <summary>Opens a message as the reader does and downloads its one attachment: the body and the file's path.</summary>
    private static async Task<(MessageBody? Body, string Path)> ReadAsync(IServiceProvider device, Guid messageId)
    {
        var body = await device.GetRequiredService<IMessageBodyService>().EnsureBodyAsync(messageId, default);
        var attachment = Assert.Single(await device.GetRequiredService<IMessageBodyRepository>().GetAttachmentsAsync(messageId, default));
        return (body, await device.GetRequiredService<IMessageBodyService>().DownloadAttachmentAsync(attachment.Id, default));
    }

    private static async Task<IReadOnlyList<Message>> SyncedAsync(IServiceProvider device, Account account, FolderRole role)
    {
        await device.GetRequiredService<ISyncCoordinator>().SyncAccountAsync(account.Id, default);
        var folder = await device.GetRequiredService<IFolderRepository>().GetByRoleAsync(account.Id, role, default);
        return await device.GetRequiredService<IMessageRepository>().GetMessagesAsync(folder!.Id, 0, 100, default);
    }

    [Fact]
    public async Task Signs_in_with_the_password_then_syncs_with_the_refresh_token()
    {
        var device = await DeviceAsync();
        var wrong = new Account { Email = "carol@welvarex.test", UserName = "carol@welvarex.test", Protocol = AccountProtocol.Fmpx, FmpxHost = "localhost", FmpxPort = Port };
        var refused = await device.GetRequiredService<TestAccountConnectionUseCase>().ExecuteAsync(wrong, "not-the-password");
        Assert.Equal("Wrong address or password.", refused.FirstFailure?.Message);

        var account = await AddAccountAsync(device, "carol@welvarex.test");

        Assert.NotEqual("secret", await device.GetRequiredService<ISecureStorage>().GetAsync(account.SecretKey));
        Assert.Contains(await SyncedAsync(device, account, FolderRole.Inbox), m => m.Subject == "Welcome to Welvarex, Carol");
    }

    [Fact]
    public async Task Reads_a_synced_message_and_downloads_its_attachment()
    {
        var device = await DeviceAsync();
        var account = await AddAccountAsync(device, "carol@welvarex.test");
        var message = (await SyncedAsync(device, account, FolderRole.Inbox)).First(m => m.Subject == "Welcome to Welvarex, Carol");

        var (body, path) = await ReadAsync(device, message.Id);

        Assert.StartsWith("Hello Carol", body!.Text);
        Assert.Equal("Inbox, Sent and your settings are in the left pane.\n", await File.ReadAllTextAsync(path));
    }

    [Fact]
    public async Task A_paid_sender_submits_with_an_attachment_and_the_other_user_receives_it()
    {
        var carolDevice = await DeviceAsync();
        var carol = await AddAccountAsync(carolDevice, "carol@welvarex.test");
        // The test's own call: the stand-in's billing never turns paid by itself.
        await File.AppendAllTextAsync(PaidFile, "carol@welvarex.test\n");
        Assert.True((await carolDevice.GetRequiredService<IComposeAccess>().CheckAsync(carol, default)).Allowed);

        var file = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.bin");
        var content = RandomNumberGenerator.GetBytes(70_000);
        await File.WriteAllBytesAsync(file, content);
        var subject = $"Report {Guid.NewGuid():N}";
        await carolDevice.GetRequiredService<ISmtpSendService>().SendAsync(new OutgoingMessage
        {
            AccountId = carol.Id, From = new EmailAddress(carol.Email), Subject = subject, TextBody = "See the attachment.",
            To = [new EmailAddress("dave@welvarex.test")],
            Attachments = [new OutgoingAttachment { FileName = "report.bin", FilePath = file }],
        }, default);
        File.Delete(file);

        var daveDevice = await DeviceAsync();
        var dave = await AddAccountAsync(daveDevice, "dave@welvarex.test");
        var received = (await SyncedAsync(daveDevice, dave, FolderRole.Inbox)).Single(m => m.Subject == subject);
        var (_, path) = await ReadAsync(daveDevice, received.Id);

        Assert.Equal(content, await File.ReadAllBytesAsync(path));
        Assert.Equal("carol@welvarex.test", received.From?.Address);
        Assert.Contains(await SyncedAsync(carolDevice, carol, FolderRole.Sent), m => m.Subject == subject);
    }

    [Fact]
    public async Task Premium_stays_unpaid_compose_is_gated_and_a_purchase_only_awaits_payment()
    {
        var device = await DeviceAsync();
        var account = await AddAccountAsync(device, "dave@welvarex.test");
        var premium = device.GetRequiredService<IPremiumService>();

        var access = await device.GetRequiredService<IComposeAccess>().CheckAsync(account, default);
        var plan = (await premium.ListPlansAsync(account.Id)).First(p => p.Purchasable);
        // A fixed request id: a repeat gets the same order, so the test also runs twice against one stand-in.
        var order = await premium.BeginPurchaseAsync(account.Id, plan.PlanId, "premium-gate-test");
        var progress = await premium.CheckPaymentAsync(account.Id, order.OrderId);

        Assert.True(access.NeedsPremium);
        Assert.False((await premium.GetStatusAsync(account.Id, refresh: true)).Active);
        Assert.Equal((PaymentStage.Awaiting, PaymentStage.Awaiting), (order.Stage, progress.Stage));
        Assert.False(progress.IsPaid);
    }

    [Fact]
    public async Task An_expiring_domain_needs_attention_and_its_renewal_only_awaits_payment()
    {
        var device = await DeviceAsync();
        // dave's domain term ends in 12 days (stand-in users.json). The banner's dialog builds its view model so.
        var account = await AddAccountAsync(device, "dave@welvarex.test");
        var renew = new DomainRenewViewModel(account, device.GetRequiredService<IDomainService>(), _screens, device.GetRequiredService<AppSettings>());

        await renew.LoadAsync();
        await renew.BeginAsync();
        await renew.CheckPaymentAsync();

        Assert.Equal(DomainState.ExpiringSoon, renew.Status!.State);
        Assert.True(renew.Status.NeedsAttention && renew.Status.CanRenew);
        Assert.Equal(renew.Order!.Order.PaymentUrl, Assert.Single(_screens.Opened));
        Assert.Equal(("The payment has not been received yet. Try again in a few seconds.", false),
            (renew.Notice, renew.Renewed));
    }

    [Fact]
    public async Task Two_factor_is_enabled_with_a_code_from_the_secret_and_then_asked_at_sign_in()
    {
        var device = await DeviceAsync();
        var account = await AddAccountAsync(device, "erin@welvarex.test");
        var security = device.GetRequiredService<ISecurityService>();

        var enrollment = await security.BeginTwoFactorAsync(account.Id);
        var confirmed = await security.ConfirmTwoFactorAsync(account.Id, Totp(enrollment.Secret));
        var tester = device.GetRequiredService<TestAccountConnectionUseCase>();
        var withoutCode = await tester.ExecuteAsync(account, "secret");
        var wrongCode = await tester.ExecuteAsync(account, "secret", default, "000000");
        var withCode = await tester.ExecuteAsync(account, "secret", default, Totp(enrollment.Secret));
        var disabled = await security.DisableTwoFactorAsync(account.Id, Totp(enrollment.Secret), "secret");

        Assert.True(confirmed.Result.IsDone);
        Assert.Equal(10, confirmed.RecoveryCodes.Count);
        Assert.True(withoutCode.RequiresOneTimeCode);
        Assert.True(wrongCode.OneTimeCodeRejected);
        Assert.True(withCode.Success);
        Assert.True(disabled.IsDone);
    }

    [Fact]
    public async Task A_recovery_email_survives_a_wrong_code_and_is_confirmed_with_the_mailed_one()
    {
        var device = await DeviceAsync();
        var account = await AddAccountAsync(device, "ivy@welvarex.test");
        var security = new SecurityViewModel(account, device.GetRequiredService<ISecurityService>());
        await security.LoadAsync();

        Assert.True(await security.RequestEmailAsync("ivy.home@example.org"));
        Assert.False(await security.ConfirmEmailAsync("00000000"));
        // A wrong code is told, and the code panel stays open for another try.
        Assert.True(security.EmailCodeSent && security.IsError);
        Assert.True(await security.ConfirmEmailAsync(CodeMailedTo("ivy.home@example.org")));
        Assert.Equal(("i***@example.org", true), (security.RecoveryEmail!.MaskedEmail, security.RecoveryEmail.Verified));
    }

    [Fact]
    public async Task A_forgotten_password_is_reset_with_the_mailed_code_and_the_new_one_signs_in()
    {
        var device = await DeviceAsync();
        var recovery = new PasswordRecoveryViewModel(device.GetRequiredService<IPasswordRecoveryService>(), "localhost", Port, "hal@welvarex.test");

        await recovery.ContinueAsync(recovery.Login);
        Assert.False(await recovery.ResetAsync("00000000", "Recovered-pass1", "Recovered-pass1"));
        Assert.Equal((RecoveryStep.Verify, "The code is wrong or expired."), (recovery.Step, recovery.Notice));
        Assert.True(await recovery.ResetAsync(CodeMailedTo("hal.home@example.org"), "Recovered-pass1", "Recovered-pass1"));

        await AddAccountAsync(device, "hal@welvarex.test", "Recovered-pass1");
    }

    [Fact]
    public async Task A_password_change_refuses_a_wrong_current_one_and_signing_in_again_reconnects_at_once()
    {
        var device = await DeviceAsync();
        var (connecting, connected) = (new SemaphoreSlim(0), new SemaphoreSlim(0));
        using var onStatus = device.GetRequiredService<IEventBus>().Subscribe<ConnectionStatusEvent>(e =>
            (e.Status == ConnectionStatus.Connecting ? connecting : e.Status == ConnectionStatus.Connected ? connected : null)?.Release());
        // Adding the account starts its sync: a full sync, then the push loop's own round.
        var account = await AddAccountAsync(device, "gina@welvarex.test");
        var security = new SecurityViewModel(account, device.GetRequiredService<ISecurityService>());
        await security.BeginTwoFactorAsync();
        var secret = security.Enrollment!.Secret;
        Assert.True(await security.ConfirmTwoFactorAsync(Totp(secret)));
        Assert.True(await connected.WaitAsync(Wait) && await connected.WaitAsync(Wait));

        Assert.False(await security.ChangePasswordAsync("wrong", "Changed-pass-2", "Changed-pass-2", Totp(secret)));
        Assert.Equal("The current password is wrong.", security.Notice);
        while (connecting.Wait(0)) { }
        Assert.True(await security.ChangePasswordAsync("secret", "Changed-pass-2", "Changed-pass-2", Totp(secret)));
        // The server ended the session: the push loop's next round finds the account signed out.
        Assert.True(security.NeedsReconnect && await connecting.WaitAsync(Wait));
        await Task.Delay(1000);
        Assert.True(await security.ReconnectAsync(Totp(secret)));

        Assert.Equal("Signed in.", security.Notice);
        Assert.True(await connected.WaitAsync(Wait));
    }

    [Fact]
    public async Task A_sign_in_from_a_second_device_asks_the_first_and_a_deny_ends_that_session()
    {
        var first = await DeviceAsync();
        var account = await AddAccountAsync(first, "frank@welvarex.test");
        var approvals = first.GetRequiredService<ILoginApprovalService>();
        var asked = new TaskCompletionSource<LoginApprovalRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var onAsk = first.GetRequiredService<IEventBus>().Subscribe<LoginApprovalRequestedEvent>(e => asked.TrySetResult(e.Request));
        await SyncedAsync(first, account, FolderRole.Inbox);

        var second = await DeviceAsync();
        var ended = new TaskCompletionSource<AccountSessionEndedEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var onEnd = second.GetRequiredService<IEventBus>().Subscribe<AccountSessionEndedEvent>(e => ended.TrySetResult(e));
        var secondAccount = await AddAccountAsync(second, "frank@welvarex.test");
        await SyncedAsync(second, secondAccount, FolderRole.Inbox);

        var request = await asked.Task.WaitAsync(Wait);
        Assert.Contains(await approvals.ListAsync(account.Id, default), r => r.RequestId == request.RequestId);
        Assert.True((await approvals.DecideAsync(account.Id, request.RequestId, false, default)).IsDone);

        Assert.Equal("revoked_by_owner", (await ended.Task.WaitAsync(Wait)).Reason);
        Assert.Null(await second.GetRequiredService<ISecureStorage>().GetAsync(secondAccount.SecretKey));
    }

    /// <summary>What an authenticator app shows for a Base32 secret now (RFC 6238: HMAC-SHA1, 6 digits, 30 s).</summary>
    private static string Totp(string secret)
    {
        var key = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in secret.TrimEnd('='))
        {
            buffer = (buffer << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(char.ToUpperInvariant(c));
            if ((bits += 5) >= 8)
                key.Add((byte)(buffer >> (bits -= 8)));
        }
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        var hash = HMACSHA1.HashData(key.ToArray(), counter);
        return ((BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0xF)) & 0x7FFFFFFF) % 1_000_000).ToString("D6");
    }
}
