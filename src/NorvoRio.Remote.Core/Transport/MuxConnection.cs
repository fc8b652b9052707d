/*
 * Carries several channels over one stream. A sender builds a full frame, puts it in one of four
 * priority queues, and releases the semaphore once. A single write loop always takes the frame
 * with the highest priority. A single read loop awaits the handler before it reads the next
 * header, so frames arrive in order and a slow handler holds up reading. A failure in either loop,
 * or DisposeAsync, calls Close. Only the first Close cuts the loops short, fails the frames still
 * queued, closes the stream and completes Completion.
 */
using System.Buffers.Binary;

namespace NorvoRio.Remote.Core.Transport;

/// <summary>Shumë kanale mbi një rrjedhë: korniza [u8 kanali][u8 lloji][u32 LE gjatësia][të dhënat].
/// Një shkrues merr gjithmonë kornizën me radhën më të lartë; një lexues ia jep kornizat me radhë trajtuesit.</summary>
public sealed class MuxConnection : IAsyncDisposable
{
    /// <summary>
    /// The payload limit applies to both sending and receiving.
    /// </summary>
    public const int MaxPayload = 1024 * 1024;
    const int Header = 6;

    sealed record Frame(byte[] Bytes, TaskCompletionSource Done);

    readonly Stream _stream;
    /// <summary>
    /// The index is the SendPriority value, so Control frames sit in queue 0.
    /// </summary>
    readonly Queue<Frame>[] _queues = [new(), new(), new(), new()];
    /// <summary>
    /// Counts queued frames, one release for each Enqueue.
    /// </summary>
    readonly SemaphoreSlim _ready = new(0);
    readonly CancellationTokenSource _closing = new();
    readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    long _sent, _received;
    int _closed;

    public MuxConnection(Stream stream) => _stream = stream;

    /// <summary>Pse u mbyll (edhe fundi i rregullt i rrjedhës); null kur e mbylli kjo anë.</summary>
    public Exception? Error { get; private set; }
    public long BytesSent => Interlocked.Read(ref _sent);
    public long BytesReceived => Interlocked.Read(ref _received);
    public Task Completion => _completion.Task;

    /// <summary>Nis leximin dhe shkrimin; çdo kornizë hyrëse i jepet <paramref name="handler"/> dhe pritet.</summary>
    public void Start(Func<Channel, byte, ReadOnlyMemory<byte>, Task> handler)
    {
        _ = Task.Run(() => ReadLoop(handler));
        _ = Task.Run(WriteLoop);
    }

    /// <summary>Kopjon kornizën para se të kthehet; përfundon kur korniza është shkruar.</summary>
    public ValueTask SendAsync(Channel channel, byte type, ReadOnlySpan<byte> payload,
        SendPriority priority = SendPriority.Normal, CancellationToken ct = default)
    {
        // The length is checked before any copy is made.
        if (payload.Length > MaxPayload) return ValueTask.FromException(new ArgumentException("Korniza kalon 1 MiB."));
        var frame = new Frame(Build(channel, type, payload), new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        if (!Enqueue(frame, priority)) return ValueTask.FromException(Closed());
        if (ct.CanBeCanceled)
        {
            // Cancelling marks Done as canceled. The write loop skips such a frame, and the
            // registration is disposed once Done completes in any way.
            var reg = ct.Register(() => frame.Done.TrySetCanceled(ct));
            _ = frame.Done.Task.ContinueWith(_ => reg.Dispose(), TaskScheduler.Default);
        }
        return new ValueTask(frame.Done.Task);
    }

    /// <summary>Vë në radhë me radhën Control pa pritur; false kur lidhja është mbyllur.</summary>
    public bool TrySend(Channel channel, byte type, ReadOnlySpan<byte> payload)
        => payload.Length <= MaxPayload && Enqueue(new Frame(Build(channel, type, payload), new TaskCompletionSource()), SendPriority.Control);

    static byte[] Build(Channel channel, byte type, ReadOnlySpan<byte> payload)
    {
        var bytes = new byte[Header + payload.Length];
        bytes[0] = (byte)channel;
        bytes[1] = type;
        // For example, 300 bytes on Files with type 2 give the header 06 02 2C 01 00 00.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(2), (uint)payload.Length);
        payload.CopyTo(bytes.AsSpan(Header));
        return bytes;
    }

    bool Enqueue(Frame frame, SendPriority priority)
    {
        lock (_queues)
        {
            // The check and the enqueue use the same lock as Close, so no frame can enter the
            // queues after Close has drained them.
            if (_closed != 0) return false;
            _queues[(int)priority].Enqueue(frame);
        }
        _ready.Release();
        return true;
    }

    Frame? Next()
    {
        lock (_queues)
            foreach (var q in _queues)
                if (q.TryDequeue(out var f)) return f;
        return null;
    }

    async Task WriteLoop()
    {
        try
        {
            while (true)
            {
                await _ready.WaitAsync(_closing.Token);
                // A completed Done means the frame was canceled, so it is dropped without being
                // written.
                if (Next() is not { } f || f.Done.Task.IsCompleted) continue;
                await _stream.WriteAsync(f.Bytes, _closing.Token);
                await _stream.FlushAsync(_closing.Token);
                // The header bytes count as sent too.
                Interlocked.Add(ref _sent, f.Bytes.Length);
                f.Done.TrySetResult();
            }
        }
        catch (Exception ex) { Close(ex); }
    }

    async Task ReadLoop(Func<Channel, byte, ReadOnlyMemory<byte>, Task> handler)
    {
        try
        {
            var head = new byte[Header];
            while (true)
            {
                // At a clean end of the stream this returns fewer bytes instead of throwing. The
                // explicit exception makes sure Error is set even for an orderly close.
                if (await _stream.ReadAtLeastAsync(head, Header, false, _closing.Token) < Header)
                    throw new EndOfStreamException("Pala e mbylli lidhjen.");
                var len = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(2));
                if (len > MaxPayload) throw new InvalidDataException("Kornizë më e madhe se 1 MiB.");
                var payload = new byte[len];
                await _stream.ReadExactlyAsync(payload, _closing.Token);
                // The received count also includes the 6 header bytes.
                Interlocked.Add(ref _received, Header + len);
                await handler((Channel)head[0], head[1], payload);
            }
        }
        catch (Exception ex) { Close(ex); }
    }

    /// <summary>
    /// The closing cause is kept as the inner exception.
    /// </summary>
    Exception Closed() => new IOException("Lidhja është mbyllur.", Error);

    void Close(Exception? error)
    {
        lock (_queues)
        {
            // Only the first caller goes on, so Error records the first cause.
            if (_closed != 0) return;
            _closed = 1;
            Error = error;
        }
        _closing.Cancel();
        var pending = new List<Frame>();
        while (Next() is { } f) pending.Add(f);
        // A frame that was being written when the close came is no longer in a queue, so it is not
        // failed here.
        foreach (var f in pending) f.Done.TrySetException(Closed());
        // Disposing the stream unblocks any read or write still waiting.
        try { _stream.Dispose(); } catch { }
        _completion.TrySetResult();
    }

    public ValueTask DisposeAsync()
    {
        // A null error leaves Error null, which marks a close made by this side.
        Close(null);
        return ValueTask.CompletedTask;
    }
}
