/*
 * Moves files between the two ends of a mux connection on the files channel, each file as its own
 * transfer under a numeric id. SendFiles starts one background SendAsync per file, which sends a
 * JSON Start, then chunks tagged with id and offset, then Done, keeping at most 4 MB
 * unacknowledged. On the other end OnMessageAsync writes chunks into a .part file, acknowledges
 * each one, and renames the file when Done arrives with the full size. Either side may send
 * Cancel, and both paths find transfers by id in the _out and _in dictionaries.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Client.Files;

public sealed record TransferInfo(string Id, string Name, long Size, long Done, string Direction, string State, string? Error = null);

/// <summary>
/// Transferim fajllash në mux (kanali 6). Dritarja e dërgesës është 4 MB për fajll.
/// </summary>
public sealed class FileTransfers : IDisposable
{
    /// <summary>
    /// 20 GiB, checked by the sender before starting and by the receiver on Start.
    /// </summary>
    public const long MaxFileBytes = 20L * 1024 * 1024 * 1024;
    /// <summary>
    /// Payload bytes per Chunk message, which also carries a 12-byte header: a 4-byte id and an
    /// 8-byte offset, both little-endian.
    /// </summary>
    private const int ChunkSize = 61_440;
    private const long Window = 4L * 1024 * 1024;

    private enum MessageType : byte { Start = 1, Chunk = 2, Ack = 3, Cancel = 4, Done = 5 }

    private record StartMsg(uint Id, string Name, long Size);
    private record CancelMsg(uint Id, string Reason);

    private sealed class Outgoing
    {
        public required uint Id;
        public required string Path;
        public required string Name;
        public required long Size;
        /// <summary>
        /// Cumulative byte count the peer last acknowledged. It is written by OnMessageAsync and
        /// read by the send loop, hence the Interlocked calls.
        /// </summary>
        public long Acked;
        public long Sent;
        public readonly CancellationTokenSource Cts = new();
        /// <summary>
        /// Starts at zero and is released once per Ack, waking the send loop to recheck the window.
        /// </summary>
        public readonly SemaphoreSlim AckSignal = new(0);
    }

    private sealed class Incoming
    {
        public required uint Id;
        public required string Name;
        public required long Size;
        public required FileStream Stream;
        public required string PartPath;
        public required string FinalPath;
        /// <summary>
        /// Bytes written so far; the next chunk must start exactly at this offset.
        /// </summary>
        public long Received;
    }

    private readonly MuxConnection _mux;
    private readonly bool _isViewer;
    private readonly Func<bool> _allowed;
    private readonly Action<TransferInfo> _progress;
    private readonly string _targetFolder;
    private readonly ConcurrentDictionary<uint, Outgoing> _out = new();
    private readonly ConcurrentDictionary<uint, Incoming> _in = new();
    /// <summary>
    /// Static, so ids stay unique across every instance in the process.
    /// </summary>
    private static int _nextId;
    private volatile bool _disposed;

    public FileTransfers(MuxConnection mux, bool isViewer, Func<bool> allowed, Action<TransferInfo> progress, string? targetFolder = null)
    {
        _mux = mux;
        _isViewer = isViewer;
        _allowed = allowed;
        _progress = progress;
        // Without an explicit folder, received files go to a subfolder of the user's Downloads
        // folder.
        _targetFolder = targetFolder ?? Path.Combine(KnownFolders.Downloads(), "NorvoRio Connect");
    }

    /// <summary>Dërgo fajllat e zgjedhura. Çdo fajll transferohet veç.</summary>
    public void SendFiles(IEnumerable<string> paths)
    {
        foreach (var p in paths)
        {
            var fi = new FileInfo(p);
            // Paths that do not exist are skipped with no progress report.
            if (!fi.Exists) continue;
            var o = new Outgoing
            {
                Id = (uint)Interlocked.Increment(ref _nextId),
                Path = p, Name = fi.Name, Size = fi.Length,
            };
            if (o.Size > MaxFileBytes)
            {
                Report(o, "error", "Fajlli kalon kufirin 20 GB.");
                continue;
            }
            if (!_allowed()) { Report(o, "error", "Sesioni s'ka leje për fajlla."); continue; }
            // Registered before the task starts, so an Ack or Cancel for this id can already find
            // it.
            _out[o.Id] = o;
            _ = Task.Run(() => SendAsync(o));
        }
    }

    /// <summary>
    /// Upload progress shows acknowledged bytes, not bytes sent.
    /// </summary>
    private void Report(Outgoing o, string state, string? error = null)
        => _progress(new TransferInfo(o.Id.ToString(), o.Name, o.Size, Interlocked.Read(in o.Acked), "up", state, error));

    private async Task SendAsync(Outgoing o)
    {
        try
        {
            // Start must go first, because the receiver drops chunks for any id it has no Incoming
            // entry for.
            await _mux.SendAsync(Channel.Files, (byte)MessageType.Start,
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new StartMsg(o.Id, o.Name, o.Size)),
                SendPriority.Control, o.Cts.Token);

            // Sharing read and delete access leaves the file usable by other programs during the
            // upload.
            await using var fs = new FileStream(o.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true);
            var buf = new byte[12 + ChunkSize];
            long lastReport = 0;

            while (o.Sent < o.Size)
            {
                // Waits while 4 MB or more is unacknowledged. For example, with Sent 4,194,304 and
                // Acked 0 it blocks; an Ack of 61,440 leaves 4,132,864 outstanding and lets it
                // continue.
                while (o.Sent - Interlocked.Read(in o.Acked) >= Window)
                    await o.AckSignal.WaitAsync(o.Cts.Token);
                // Permission is rechecked before every chunk, so revoking it stops a running
                // upload and, through the catch below, cancels the peer.
                if (!_allowed()) throw new UnauthorizedAccessException("Leja për fajlla u hoq.");

                var n = await fs.ReadAsync(buf.AsMemory(12, ChunkSize), o.Cts.Token);
                // If the file shrank after its size was read, the loop ends early. The receiver
                // then sees fewer bytes than Size at Done and deletes its part file.
                if (n == 0) break;
                BinaryPrimitives.WriteUInt32LittleEndian(buf, o.Id);
                BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(4), o.Sent);
                await _mux.SendAsync(Channel.Files, (byte)MessageType.Chunk, buf.AsSpan(0, 12 + n), SendPriority.PerStream, o.Cts.Token);
                o.Sent += n;

                // Throttles progress reports to at most one per 250 ms.
                if (Environment.TickCount64 - lastReport > 250)
                {
                    lastReport = Environment.TickCount64;
                    Report(o, "active");
                }
            }

            var hdr = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(hdr, o.Id);
            await _mux.SendAsync(Channel.Files, (byte)MessageType.Done, hdr, SendPriority.PerStream, o.Cts.Token);
            // Success is reported only after the peer has acknowledged every byte, not when the
            // last chunk leaves.
            while (Interlocked.Read(in o.Acked) < o.Size)
                await o.AckSignal.WaitAsync(o.Cts.Token);
            Report(o, "done");
        }
        catch (OperationCanceledException) { Report(o, "cancelled"); }
        catch (Exception ex)
        {
            Report(o, "error", ex is IOException ? "Lidhja ra gjatë transferimit." : ex.Message);
            // Any failure other than cancellation tells the peer, so that its part file is
            // removed.
            SendCancel(o.Id, ex.Message);
        }
        finally
        {
            _out.TryRemove(o.Id, out _);
        }
    }

    public void Cancel(string id)
    {
        if (!uint.TryParse(id, out var n)) return;
        // The same id is looked up on both sides, since the caller passes the id string reported
        // through TransferInfo.
        if (_out.TryGetValue(n, out var o)) { o.Cts.Cancel(); SendCancel(n, "Dërguesi e anuloi."); }
        if (_in.TryRemove(n, out var inc)) { Abort(inc, "cancelled"); SendCancel(n, "Marrësi e anuloi."); }
    }

    private void SendCancel(uint id, string reason)
    {
        // Not awaited, and a synchronous throw is swallowed, so cancelling never fails the caller.
        try { _ = _mux.SendAsync(Channel.Files, (byte)MessageType.Cancel, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new CancelMsg(id, reason)), SendPriority.Control, default); }
        catch { }
    }

    public async ValueTask OnMessageAsync(byte type, ReadOnlyMemory<byte> data)
    {
        // Messages arriving after Dispose are ignored, and so is any unknown type.
        if (_disposed) return;
        switch ((MessageType)type)
        {
            case MessageType.Start:
            {
                var m = System.Text.Json.JsonSerializer.Deserialize<StartMsg>(data.Span);
                if (m is null) break;
                // Rejects transfers when permission is off and sizes above the limit or below
                // zero, replying with Cancel instead of creating a file.
                if (!_allowed() || m.Size > MaxFileBytes || m.Size < 0)
                {
                    SendCancel(m.Id, "Fajlli u refuzua nga kompjuteri marrës.");
                    break;
                }
                Directory.CreateDirectory(_targetFolder);
                // UniquePath also checks for .part names, so two concurrent downloads of the same
                // name get distinct files.
                var finalPath = UniquePath(_targetFolder, SafeName(m.Name));
                var part = finalPath + ".part";
                var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
                var inc = new Incoming { Id = m.Id, Name = Path.GetFileName(finalPath), Size = m.Size, Stream = fs, PartPath = part, FinalPath = finalPath };
                _in[m.Id] = inc;
                _progress(new TransferInfo(m.Id.ToString(), inc.Name, m.Size, 0, "down", "active"));
                break;
            }
            case MessageType.Chunk:
            {
                if (data.Length < 12) break;
                var id = BinaryPrimitives.ReadUInt32LittleEndian(data.Span);
                var offset = BinaryPrimitives.ReadInt64LittleEndian(data.Span[4..]);
                if (!_in.TryGetValue(id, out var inc)) break;
                // Chunks must arrive in order, with no gap or overlap, and must not go past the
                // announced Size. Anything else ends the transfer on both sides.
                if (offset != inc.Received || (inc.Received + data.Length - 12) > inc.Size || !_allowed())
                {
                    _in.TryRemove(id, out _);
                    Abort(inc, "error");
                    SendCancel(id, "Të dhëna të papritura.");
                    break;
                }
                await inc.Stream.WriteAsync(data[12..]);
                inc.Received += data.Length - 12;
                var ack = new byte[12];
                BinaryPrimitives.WriteUInt32LittleEndian(ack, id);
                // The Ack carries the cumulative received count, which the sender stores as Acked.
                BinaryPrimitives.WriteInt64LittleEndian(ack.AsSpan(4), inc.Received);
                _mux.TrySend(Channel.Files, (byte)MessageType.Ack, ack);
                // True for the first chunk past each 4 MB boundary. For example, Received
                // 4,194,404 has low bits 100, which is below 61,440, so progress is reported.
                if ((inc.Received & 0x3FFFFF) < ChunkSize) // çdo 4 MB
                    _progress(new TransferInfo(id.ToString(), inc.Name, inc.Size, inc.Received, "down", "active"));
                break;
            }
            case MessageType.Ack:
            {
                if (data.Length < 12) break;
                var id = BinaryPrimitives.ReadUInt32LittleEndian(data.Span);
                if (_out.TryGetValue(id, out var o))
                {
                    Interlocked.Exchange(ref o.Acked, BinaryPrimitives.ReadInt64LittleEndian(data.Span[4..]));
                    o.AckSignal.Release();
                }
                break;
            }
            case MessageType.Done:
            {
                if (data.Length < 4) break;
                var id = BinaryPrimitives.ReadUInt32LittleEndian(data.Span);
                if (!_in.TryRemove(id, out var inc)) break;
                await inc.Stream.DisposeAsync();
                // The rename happens only when the byte count matches. A short file is deleted,
                // and no Cancel is sent because the sender already finished.
                if (inc.Received == inc.Size)
                {
                    File.Move(inc.PartPath, inc.FinalPath, overwrite: false);
                    _progress(new TransferInfo(id.ToString(), inc.Name, inc.Size, inc.Received, "down", "done"));
                }
                else
                    Abort(inc, "error");
                break;
            }
            case MessageType.Cancel:
            {
                var m = System.Text.Json.JsonSerializer.Deserialize<CancelMsg>(data.Span);
                if (m is null) break;
                if (_out.TryGetValue(m.Id, out var o)) o.Cts.Cancel();
                // A peer cancel deletes the part file here; for uploads the cancelled token makes
                // SendAsync report the transfer as cancelled.
                if (_in.TryRemove(m.Id, out var inc)) Abort(inc, "cancelled");
                break;
            }
        }
    }

    private void Abort(Incoming inc, string state)
    {
        try { inc.Stream.Dispose(); File.Delete(inc.PartPath); } catch { }
        _progress(new TransferInfo(inc.Id.ToString(), inc.Name, inc.Size, inc.Received, "down", state));
    }

    private static string SafeName(string name)
    {
        // Keeps only the last path segment, drops invalid characters, and trims spaces and dots.
        // An empty result becomes "fajll", and names are cut to 200 characters.
        var n = Path.GetFileName(name.Replace('/', '\\'));
        n = new string(n.Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray()).Trim(' ', '.');
        return n.Length == 0 ? "fajll" : n[..Math.Min(n.Length, 200)];
    }

    private static string UniquePath(string folder, string name)
    {
        var p = Path.Combine(folder, name);
        int i = 2;
        // For example, if "a.txt" or "a.txt.part" exists, it tries "a (2).txt", then "a (3).txt",
        // and so on.
        while (File.Exists(p) || File.Exists(p + ".part"))
        {
            p = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
            i++;
        }
        return p;
    }

    public void Dispose()
    {
        // Cancelled uploads report and remove themselves from their own tasks; downloads are
        // aborted here and their part files deleted.
        _disposed = true;
        foreach (var o in _out.Values) o.Cts.Cancel();
        foreach (var inc in _in.Values) Abort(inc, "cancelled");
        _in.Clear();
    }
}
