/*
 * Tests PipeServer's framing in both directions, using a raw NamedPipeClientStream and PipeFraming
 * as the application side would. A HelloMessage raises ClientConnected, a line with an unknown
 * type is skipped without dropping the connection, and a NotifyMessage reaches the handler. An
 * ActionMessage from the server is read back by the client, and disposing the client raises
 * ClientDisconnected. TrySendAsync reports false both before a client connects and after it
 * leaves.
 */
using System.IO.Pipes;
using Welvarex.Notifications.Contracts;

namespace Welvarex.Tests.Notifications;

public sealed class PipeServerTests
{
    [Fact]
    public async Task Messages_reach_the_host_and_actions_reach_the_application()
    {
        // A random eight-character suffix gives each run its own pipe, so this test does not share
        // the per-user host pipe.
        string name = "welvarex-test-" + Guid.NewGuid().ToString("N")[..8];
        var hello = new TaskCompletionSource<HelloMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var handled = new TaskCompletionSource<PipeMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var left = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var server = new PipeServer(name, message => { handled.TrySetResult(message); return Task.CompletedTask; });
        server.ClientConnected += h => hello.TrySetResult(h);
        server.ClientDisconnected += () => left.TrySetResult();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        Task run = server.RunAsync(cts.Token);

        // No client is connected yet, so the send cannot be delivered.
        Assert.False(await server.TrySendAsync(new ShutdownMessage()));

        await using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await client.ConnectAsync(cts.Token);
            await PipeFraming.WriteAsync(client, new HelloMessage(42, "/opt/welvarex"));
            // Written as raw newline-terminated JSON: the server reads one JSON object per line
            // and must skip this unknown type, as the NotifyMessage after it still arrives.
            await client.WriteAsync("{\"type\":\"unknown\"}\n"u8.ToArray(), cts.Token); // skipped, not fatal
            await PipeFraming.WriteAsync(client, new NotifyMessage(new ToastNotification { Subject = "Hi", MessageId = "m1" }));

            Assert.Equal(42, (await hello.Task.WaitAsync(cts.Token)).ProcessId);
            var notify = Assert.IsType<NotifyMessage>(await handled.Task.WaitAsync(cts.Token));
            Assert.Equal("Hi", notify.Toast.Subject);

            Assert.True(await server.TrySendAsync(new ActionMessage(notify.Toast.Id, NotificationActionKind.Open, "m1", "a1")));
            using StreamReader reader = PipeFraming.CreateReader(client);
            var action = Assert.IsType<ActionMessage>(await PipeFraming.ReadAsync(reader, cts.Token));
            Assert.Equal((notify.Toast.Id, NotificationActionKind.Open, "m1"), (action.NotificationId, action.Action, action.MessageId));
        }

        // Leaving the using block disposes the client, which must raise ClientDisconnected before
        // the final send is tried.
        await left.Task.WaitAsync(cts.Token);
        Assert.False(await server.TrySendAsync(new ShutdownMessage()));
        cts.Cancel();
        await run;
    }
}
