using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// One FMPX link over a stream (see the frame layout in FmpxFrame.cs). Requests run side by side,
/// each under its own stream id; a single reader loop hands every reply to the stream it answers
/// and raises frames the server starts as <see cref="Push"/>. An error reply becomes an
/// <see cref="FmpxRemoteException"/>, a reply that does not come in time a TimeoutException, and
/// a closed link an IOException (or the FmpxProtocolException that broke it).
/// </summary>
public sealed class FmpxConnection : IAsyncDisposable
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly ConcurrentDictionary<uint, Channel<FmpxFrame>> _streams = new();
    private readonly CancellationTokenSource _lifetime = new();
    private volatile int _maxFrameBytes;
    private uint _lastStreamId;
    private int _closed;
    private Exception? _closeError;

    public FmpxConnection(Stream stream, int maxFrameBytes)
    {
        _stream = stream;
        _maxFrameBytes = maxFrameBytes;
    }

    /// <summary>The largest payload accepted from the server; larger frames close the link.</summary>
    public int MaxFrameBytes
    {
        get => _maxFrameBytes;
        set => _maxFrameBytes = value;
    }

    public bool IsClosed => Volatile.Read(ref _closed) != 0;

    /// <summary>Frames without the Response flag, raised on the reader loop.</summary>
    public event Action<FmpxFrame>? Push;

    /// <summary>Raised once when the link closes: null when this side disposed it, else the cause.</summary>
    public event Action<Exception?>? Closed;

    public void Start() => _ = Task.Run(ReadLoopAsync);

    /// <summary>A fresh stream id, never 0 (0 marks server pushes).</summary>
    public uint NextStreamId()
    {
        uint id;
        do id = Interlocked.Increment(ref _lastStreamId); while (id == 0);
        return id;
    }

    /// <summary>
    /// The handshake and sign-in path. It runs on the same machinery as <see cref="RequestAsync"/>:
    /// the two differ only in what the caller sends and in the timeout it passes.
    /// </summary>
    public Task<FmpxFrame> ControlAsync(FmpxOpcode opcode, byte[] payload, TimeSpan timeout,
        CancellationToken cancellationToken) => RequestAsync(opcode, payload, timeout, cancellationToken);

    /// <summary>Sends one request and waits for its single reply.</summary>
    public async Task<FmpxFrame> RequestAsync(FmpxOpcode opcode, byte[] payload, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        await using var call = await BeginAsync(opcode, payload, timeout, cancellationToken).ConfigureAwait(false);
        return await call.ReadAsync(timeout, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Opens a stream whose replies the returned call reads one by one.</summary>
    public Task<FmpxStreamCall> BeginAsync(FmpxOpcode opcode, byte[] payload, CancellationToken cancellationToken) =>
        BeginAsync(opcode, payload, Timeout.InfiniteTimeSpan, cancellationToken);

    private async Task<FmpxStreamCall> BeginAsync(FmpxOpcode opcode, byte[] payload, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var id = NextStreamId();
        var replies = Channel.CreateUnbounded<FmpxFrame>(new UnboundedChannelOptions { SingleWriter = true });
        _streams[id] = replies;
        var call = new FmpxStreamCall(this, id, replies);
        try
        {
            // Registered before sending, so a fast reply cannot arrive unclaimed.
            await WriteAsync(FmpxFrame.Request(opcode, id, payload), timeout, cancellationToken).ConfigureAwait(false);
            return call;
        }
        catch
        {
            await call.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Sends a frame that expects no reply (Ack).</summary>
    public Task SendAsync(FmpxFrame frame, CancellationToken cancellationToken) =>
        WriteAsync(frame, Timeout.InfiniteTimeSpan, cancellationToken);

    internal async Task WriteAsync(FmpxFrame frame, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        limit.CancelAfter(timeout);
        try
        {
            await _writeLock.WaitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw IsClosed ? ClosedError() : new TimeoutException($"FMPX {frame.Opcode} could not be sent in time.");
        }
        try
        {
            if (IsClosed)
                throw ClosedError();
            // Once started, a frame is written whole: a cancelled half-frame would corrupt the link.
            // A stuck write ends when the link is disposed.
            await frame.WriteAsync(_stream, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed write leaves the link unusable, so it is closed with that cause.
            await CloseAsync(ex).ConfigureAwait(false);
            throw ClosedError();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    internal async Task<FmpxFrame> ReadAsync(Channel<FmpxFrame> replies, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            while (await replies.Reader.WaitToReadAsync(limit.Token).ConfigureAwait(false))
            {
                if (replies.Reader.TryRead(out var frame))
                    return frame.IsError ? throw FmpxMessages.DecodeError(frame.Payload) : frame;
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException("The FMPX server did not answer in time.");
        }
        // The reader completes every stream when the link closes.
        throw ClosedError();
    }

    internal void Release(uint streamId) => _streams.TryRemove(streamId, out _);

    private async Task ReadLoopAsync()
    {
        Exception? error;
        try
        {
            while (true)
            {
                var frame = await FmpxFrame.ReadAsync(_stream, _maxFrameBytes, _lifetime.Token).ConfigureAwait(false);
                if (frame is null)
                {
                    error = new IOException("The FMPX server closed the connection.");
                    break;
                }
                if (!frame.IsResponse)
                    Push?.Invoke(frame);
                // A reply nobody waits for any more (its request timed out) is dropped.
                else if (_streams.TryGetValue(frame.StreamId, out var replies))
                    replies.Writer.TryWrite(frame);
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        await CloseAsync(error).ConfigureAwait(false);
    }

    private Exception ClosedError() => _closeError is FmpxProtocolException or IOException
        ? _closeError
        : new IOException("The FMPX connection is closed.", _closeError);

    private async Task CloseAsync(Exception? error)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;
        _closeError = error;
        _lifetime.Cancel();
        try
        {
            await _stream.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The link is going away; a failing close changes nothing for the caller.
        }
        foreach (var replies in _streams.Values)
            replies.Writer.TryComplete();
        Closed?.Invoke(error);
    }

    public ValueTask DisposeAsync() => new(CloseAsync(null));
}

/// <summary>
/// One stream with several frames: an upload (AttachBegin, its chunks, then one reply) or a
/// download (FetchAttachment, then AttachData frames until the last). Disposing it forgets the
/// stream id; later replies on it are dropped.
/// </summary>
public sealed class FmpxStreamCall : IAsyncDisposable
{
    private readonly FmpxConnection _connection;
    private readonly Channel<FmpxFrame> _replies;

    internal FmpxStreamCall(FmpxConnection connection, uint streamId, Channel<FmpxFrame> replies)
    {
        _connection = connection;
        StreamId = streamId;
        _replies = replies;
    }

    public uint StreamId { get; }

    public Task SendAsync(FmpxOpcode opcode, byte[] payload, CancellationToken cancellationToken) =>
        _connection.WriteAsync(FmpxFrame.Request(opcode, StreamId, payload), Timeout.InfiniteTimeSpan, cancellationToken);

    public Task<FmpxFrame> ReadAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        _connection.ReadAsync(_replies, timeout, cancellationToken);

    public ValueTask DisposeAsync()
    {
        _connection.Release(StreamId);
        return ValueTask.CompletedTask;
    }
}
