using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Bootstrap;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;
using Welvarex.Infrastructure.Notifications;
using Welvarex.Notifications.Contracts;
using Welvarex.Tests.Mail;
using Welvarex.Tests.Notifications;

namespace Welvarex.Tests.Desktop;

/// <summary>The shell's own jobs through the container the program builds: host notifications, the update
/// check, and choices kept for the next start. In the serial collection: the host pipe name is one per user.</summary>
[Collection(nameof(ControlsTests))]
public sealed class ShellTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("welvarex-shell-").FullName;

    public ShellTests() => Environment.SetEnvironmentVariable("WELVAREX_DISABLE_UPDATES", "1");

    public void Dispose()
    {
        DataFolder.Delete(_dir);
    }

    [Fact]
    public async Task New_mail_becomes_a_host_toast_whose_mark_read_and_open_act_in_the_app()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var toastSeen = new TaskCompletionSource<ToastNotification>(TaskCreationOptions.RunContinuationsAsynchronously);
        var server = new PipeServer(ProtocolInfo.PipeName(), m =>
        {
            if (m is NotifyMessage notify) toastSeen.TrySetResult(notify.Toast);
            return Task.CompletedTask;
        });
        Task run = server.RunAsync(cts.Token);
        var flags = new ViewModelTests.RecordedFlags();
        await using var services = await DataFolder.InitializedAsync(AppBootstrapper.Build(s =>
        {
            AppBootstrapper.UseNotificationHost(s);
            s.AddSingleton<IHostLauncher>(new NotificationHostClientTests.NoLauncher());
            s.AddSingleton<IMailActionService>(flags);
        }, _dir));
        var (account, folder, message) = await ViewModelTests.SeedMessageAsync(services, "Lunch");
        // The start resolves these two; the host client is the one AppBootstrapper.UseNotificationHost joins.
        services.GetRequiredService<NotificationCoordinator>();
        services.GetRequiredService<NotificationActionHandler>();
        var host = services.GetRequiredService<IDesktopNotificationHost>();
        await host.StartAsync(cts.Token);
        while (!host.IsAvailable) await Task.Delay(50, cts.Token);

        services.GetRequiredService<IEventBus>().Publish(new NewMessagesEvent(account.Id, folder.Id, account.Email, "INBOX", [message], true));
        var toast = await toastSeen.Task.WaitAsync(cts.Token);
        Assert.Equal((message.Id.ToString("N"), "Bob", "Lunch"), (toast.MessageId, toast.SenderName, toast.Subject));

        Assert.True(await server.TrySendAsync(new ActionMessage(toast.Id, NotificationActionKind.MarkRead, toast.MessageId, toast.AccountId)));
        var (flag, set, ids) = await flags.Set.Task.WaitAsync(cts.Token);
        Assert.Equal((MessageFlags.Read, true, message.Id), (flag, set, ids.Single()));
        var shell = services.GetRequiredService<MainWindowViewModel>();
        Assert.True(await server.TrySendAsync(new ActionMessage(toast.Id, NotificationActionKind.Open, toast.MessageId, toast.AccountId)));
        while (shell.ActiveTab.MessageId != message.Id) await Task.Delay(50, cts.Token);

        await host.StopAsync();
        cts.Cancel();
        await run;
    }

    [Fact]
    public async Task Check_for_updates_offers_a_newer_version_with_its_notes_from_the_feed_setting()
    {
        var address = $"http://127.0.0.1:{MailFixture.ClosedPort()}/";
        using var feed = new HttpListener { Prefixes = { address } };
        feed.Start();
        _ = Task.Run(async () =>
        {
            var context = await feed.GetContextAsync();
            var body = """{"version":"v99.1.0","notes":["Faster search"],"windows":{"url":"https://example.org/w.zip"}}"""u8.ToArray();
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        Environment.SetEnvironmentVariable("WELVAREX_UPDATE_FEED", address + "info.json");
        try
        {
            await using var services = (ServiceProvider)AppBootstrapper.Build(dataDirectory: _dir);
            var update = services.GetRequiredService<UpdateViewModel>();

            Assert.True(await update.CheckAsync(manual: true));

            Assert.Equal((UpdateState.Available, "v99.1.0", "• Faster search"), (update.State, update.Update!.VersionText, update.Update.Notes));
        }
        finally
        {
            Environment.SetEnvironmentVariable("WELVAREX_UPDATE_FEED", null);
        }
    }

    /// <summary>The status bar's theme toggle and a palette command; both come back on the next start.</summary>
    [Fact]
    public async Task Theme_toggle_and_palette_layout_preset_are_restored_on_the_next_start()
    {
        await using (var services = (ServiceProvider)AppBootstrapper.Build(dataDirectory: _dir))
        {
            var shell = services.GetRequiredService<MainWindowViewModel>();
            await shell.InitializeAsync();
            shell.ToggleTheme();
            shell.Palette.Open();
            shell.Palette.Query = "layout focus";
            Assert.Equal("Layout: Focus", shell.Palette.Results[0].Title);
            shell.Palette.ExecuteSelected();
            Assert.False(shell.Palette.IsOpen);
            var settings = services.GetRequiredService<ISettingsStore>();
            await MailScreenTests.WaitFor(async () => await settings.GetAsync("ui.layout.preset.v2") == "Focus" && await settings.GetAsync("ui.theme") == "Light");
            await shell.ShutdownAsync();
        }

        await using var next = (ServiceProvider)AppBootstrapper.Build(dataDirectory: _dir);
        var restored = next.GetRequiredService<MainWindowViewModel>();
        await restored.InitializeAsync();
        Assert.Equal((AppTheme.Light, LayoutPreset.Focus, false), (restored.Theme.Current, restored.Layout.Preset, restored.Layout.State.FolderVisible));
        await restored.ShutdownAsync();
    }
}
