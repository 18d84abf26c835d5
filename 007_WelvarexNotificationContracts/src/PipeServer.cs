using System.IO.Pipes;

namespace Welvarex.Notifications.Contracts;

/// <summary>The host end of the pipe: serves one application at a time and accepts the next after it leaves.
/// Events and the handler run on the pipe thread.</summary>
public sealed class PipeServer
{
    private readonly string _pipeName;
    private readonly Func<PipeMessage, Task> _handler;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private NamedPipeServerStream? _client;

    public PipeServer(string pipeName, Func<PipeMessage, Task> handler)
    {
        _pipeName = pipeName;
        _handler = handler;
    }

    public event Action<HelloMessage>? ClientConnected;

    public event Action? ClientDisconnected;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            bool greeted = false;
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                using StreamReader reader = PipeFraming.CreateReader(pipe);

                // The application introduces itself first; anything else is not our client.
                if (await PipeFraming.ReadAsync(reader, cancellationToken).ConfigureAwait(false) is not HelloMessage hello) continue;
                _client = pipe;
                greeted = true;
                ClientConnected?.Invoke(hello);

                while (await PipeFraming.ReadAsync(reader, cancellationToken).ConfigureAwait(false) is { } message)
                    await _handler(message).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (IOException)
            {
                // The application went away mid-message; wait for the next one.
            }
            finally
            {
                _client = null;
                if (greeted) ClientDisconnected?.Invoke();
            }
        }
    }

    /// <summary>Sends to the connected application; false when none is connected or the write fails.</summary>
    public async Task<bool> TrySendAsync(PipeMessage message)
    {
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_client is not { IsConnected: true } client) return false;
            await PipeFraming.WriteAsync(client, message).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            _writeGate.Release();
        }
    }
}
