/*
 * Checks NotificationHostClient end to end against a real PipeServer that listens on the same
 * per-user pipe name the client uses. The server handler records every incoming message under a
 * lock and completes toastSeen on the first NotifyMessage, and ClientConnected completes hello
 * with the client's greeting. The client is configured before StartAsync, so finding a
 * ConfigureMessage as the first recorded message shows the stored config is sent on connect, ahead
 * of any toast. The server then sends an ActionMessage back, which must surface through
 * ActionReceived, and one 30-second token bounds every wait.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Welvarex.Infrastructure.Notifications;
using Welvarex.Notifications.Contracts;
using Welvarex.Tests.Desktop;

namespace Welvarex.Tests.Notifications;

/// <summary>In the serial collection: the host pipe name is one per user.</summary>
[Collection(nameof(ControlsTests))]
public sealed class NotificationHostClientTests
{
    /// <summary>
    /// Does nothing on EnsureStarted, so the client connects to the server this test runs instead
    /// of a launched host process.
    /// </summary>
    internal sealed class NoLauncher : IHostLauncher
    {
        public void EnsureStarted() { }
    }

    [Fact]
    public async Task Client_introduces_itself_resends_config_shows_toasts_and_raises_actions()
    {
        var received = new List<PipeMessage>();
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // thread that runs the server's handler.
        var toastSeen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var server = new PipeServer(ProtocolInfo.PipeName(), message =>
        {
            // The handler runs on the server's side while the test later reads the list, so both
            // go through the same lock.
            lock (received) received.Add(message);
            if (message is NotifyMessage) toastSeen.TrySetResult();
            return Task.CompletedTask;
        });
        var hello = new TaskCompletionSource<HelloMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.ClientConnected += h => hello.TrySetResult(h);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        Task run = server.RunAsync(cts.Token);

        var client = new NotificationHostClient(new NoLauncher(), NullLogger<NotificationHostClient>.Instance);
        var action = new TaskCompletionSource<ActionMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.ActionReceived += a => action.TrySetResult(a);
        // Configured before the connection: the client must send it on connect.
        await client.ConfigureAsync(new NotificationConfig { Corner = ToastCorner.TopLeft });
        await client.StartAsync();

        Assert.Equal(Environment.ProcessId, (await hello.Task.WaitAsync(cts.Token)).ProcessId);
        while (!client.IsAvailable) await Task.Delay(50, cts.Token);
        await client.ShowAsync(new ToastNotification { Subject = "New mail", MessageId = "m1" });
        await toastSeen.Task.WaitAsync(cts.Token);
        // Asserts the send succeeded, since a client is connected at this point.
        Assert.True(await server.TrySendAsync(new ActionMessage("t1", NotificationActionKind.MarkRead, "m1", "a1")));

        var got = await action.Task.WaitAsync(cts.Token);
        Assert.Equal((NotificationActionKind.MarkRead, "m1"), (got.Action, got.MessageId));
        lock (received)
            Assert.Equal(ToastCorner.TopLeft, Assert.IsType<ConfigureMessage>(received[0]).Config.Corner);

        // Stops the client, then cancels and awaits the server loop so it has finished before the
        // test returns.
        await client.StopAsync();
        cts.Cancel();
        await run;
    }
}
