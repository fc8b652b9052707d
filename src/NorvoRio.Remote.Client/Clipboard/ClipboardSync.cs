/*
 * Mirrors clipboard contents between two peers over the clipboard channel of a multiplexed
 * connection. A local change reported by the clipboard thread passes the mode and permission gate.
 * Text and images are then hashed, announced with an Offer and streamed as background Chunk
 * messages. Copied files are only listed in an Offer, and their bytes are pulled later on demand
 * with FileRead requests, answered by FileData or FileEnd. OnMessageAsync handles the peer's side:
 * it reassembles chunks and checks the hash before writing to the local clipboard, or installs a
 * virtual file set whose reads call back into ReadRemoteAsync. The last sent and last applied
 * hashes keep content from being offered back, and one sequence counter lets a newer offer stop an
 * older chunk stream.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Client.Clipboard;

/// <summary>Sinkron i clipboard-it mbi kanalin e clipboard-it (5). Protokolli:
/// <c>Offer</c> (lloji dhe hash-i) → <c>Chunk</c> (u32)seq,(u32)offset,(u8)last,bytes.
/// Eco-guard: ajo qe vendoset nga rrjeti s'ripublikohet.</summary>
public sealed class ClipboardSync : IDisposable
{
    /// <summary>
    /// Limits are in raw bytes: UTF-8 bytes for text, PNG bytes for images, and the summed size of
    /// every listed file for file sets.
    /// </summary>
    public const int MaxTextBytes = 4 * 1024 * 1024;
    public const int MaxImageBytes = 32 * 1024 * 1024;
    public const long MaxFilesBytes = 4L * 1024 * 1024 * 1024;
    /// <summary>
    /// Each Chunk carries at most 61440 data bytes after its 9-byte header, and file reads are
    /// capped to the same size.
    /// </summary>
    private const int ChunkSize = 60 * 1024;
    /// <summary>
    /// The numeric value is the message type byte passed to SendAsync, so both peers must use the
    /// same numbering.
    /// </summary>
    private enum MessageType : byte { Offer = 1, Chunk = 2, FileRead = 3, FileData = 4, FileEnd = 5, Cancel = 6 }
    /// <summary>
    /// Serialized as JSON. Length is the data byte count for text and image, and 0 for files, and
    /// Files is set only for the files kind.
    /// </summary>
    private sealed record Offer(uint Seq, string Kind, string Hash, int Length, FileEntry[]? Files);
    public sealed record FileEntry(string Name, long Size, bool Directory);
    /// <summary>
    /// Index points into the offered path list, and Length is capped at ChunkSize by both the
    /// requester and the server.
    /// </summary>
    private sealed record FileRead(uint Seq, int Index, long Offset, int Length);

    private readonly MuxConnection _mux;
    private readonly bool _isViewer;
    private readonly Func<bool> _allowed;
    private readonly Action<string>? _notice;
    private readonly ClipboardThread _clip;
    /// <summary>
    /// Only "both", "toRemote" and "fromRemote" open a direction, so any other string blocks both
    /// sending and receiving.
    /// </summary>
    private string _mode;
    /// <summary>
    /// Incremented for every outgoing offer; a running chunk loop stops as soon as this no longer
    /// equals its own sequence.
    /// </summary>
    private uint _seq;
    /// <summary>
    /// Echo guard hashes in the form kind:hex. An offer whose hash equals either one is not sent.
    /// </summary>
    private string? _lastApplied, _lastSent;
    private volatile bool _disposed;
    /// <summary>
    /// Only one incoming text or image transfer is tracked at a time, and a newer Offer replaces
    /// it.
    /// </summary>
    private Offer? _incoming;
    private MemoryStream? _incomingData;
    // Leximet në pritje, sipas (seq, indeksi, offset-i).
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(uint seq, int index, long off), TaskCompletionSource<byte[]?>> _reads = new();
    /// <summary>
    /// Paths line up one to one with the Files entries of the latest files offer, directories
    /// included, so a FileRead Index selects the same entry on both sides.
    /// </summary>
    private (uint seq, string[] paths)? _offeredFiles;

    public ClipboardSync(MuxConnection mux, bool isViewer, Func<bool> allowed, string mode,
        Action<string>? notice)
    {
        _mux = mux; _isViewer = isViewer; _allowed = allowed; _mode = mode; _notice = notice;
        // The clipboard thread reports each local clipboard change to OnLocalChange.
        _clip = new ClipboardThread(OnLocalChange);
    }

    public void SetMode(string mode) => _mode = mode;

    /// <summary>
    /// For example, a viewer in "toRemote" mode can send but not receive, while the other side in
    /// the same mode can receive but not send.
    /// </summary>
    private bool CanSend => !_disposed && _allowed()
        && (_mode == "both" || (_isViewer ? _mode == "toRemote" : _mode == "fromRemote"));
    private bool CanReceive => !_disposed && _allowed()
        && (_mode == "both" || (_isViewer ? _mode == "fromRemote" : _mode == "toRemote"));

    private void OnLocalChange(ClipboardContent content)
    {
        if (!CanSend) return;
        try
        {
            switch (content)
            {
                case ClipboardContent.Text t:
                {
                    var data = Encoding.UTF8.GetBytes(t.Value);
                    if (data.Length > MaxTextBytes) { _notice?.Invoke("Teksti në clipboard është mbi 4 MB dhe s'u sinkronizua."); return; }
                    SendEager("text", data);
                    break;
                }
                case ClipboardContent.Image i:
                    if (i.Png.Length > MaxImageBytes) { _notice?.Invoke("Imazhi në clipboard është mbi 32 MB dhe s'u sinkronizua."); return; }
                    SendEager("image", i.Png);
                    break;
                case ClipboardContent.Files f:
                {
                    var list = new List<FileEntry>();
                    var abs = new List<string>();
                    long total = 0;
                    foreach (var path in f.Paths)
                    {
                        if (Directory.Exists(path))
                        {
                            // The parent folder is the base so relative names start with the
                            // copied folder's own name, e.g. copying C:\a\docs gives entries like
                            // docs\x.txt. Trimming a trailing backslash keeps GetFileName from
                            // returning an empty name.
                            var baseDir = Path.GetDirectoryName(path.TrimEnd('\\')) ?? path;
                            list.Add(new FileEntry(Path.GetFileName(path.TrimEnd('\\')), 0, true));
                            abs.Add(path);
                            foreach (var e in Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories))
                            {
                                var dir = Directory.Exists(e);
                                var sz = dir ? 0 : new FileInfo(e).Length;
                                list.Add(new FileEntry(Path.GetRelativePath(baseDir, e), sz, dir));
                                abs.Add(e);
                                total += sz;
                                // This break only leaves the recursive enumeration; the check
                                // below then leaves the outer loop, so the list can end at 5001
                                // entries.
                                if (list.Count > 5000) break;
                            }
                        }
                        else if (File.Exists(path))
                        {
                            var fi = new FileInfo(path);
                            list.Add(new FileEntry(Path.GetFileName(path), fi.Length, false));
                            abs.Add(path);
                            total += fi.Length;
                        }
                        if (list.Count > 5000) break;
                    }
                    // Paths that no longer exist are skipped, and an empty result sends nothing.
                    if (list.Count == 0) return;
                    if (total > MaxFilesBytes)
                    { _notice?.Invoke("Fajllat e kopjuar kalojnë 4 GB dhe s'u sinkronizuan."); return; }
                    // The hash covers the joined path strings, not file contents, so copying the
                    // same paths again is not re-offered even if the files changed.
                    var hash = "files:" + Convert.ToHexString(
                        SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", f.Paths))));
                    if (hash == _lastApplied || hash == _lastSent) return;
                    uint fseq = ++_seq;
                    // Recorded before the Offer goes out so a FileRead for this sequence can
                    // already be served; any older files offer stops being served.
                    _offeredFiles = (fseq, abs.ToArray());   // fillon furnizimin
                    _lastSent = hash;
                    Send(MessageType.Offer, JsonSerializer.SerializeToUtf8Bytes(
                        new Offer(fseq, "files", hash, 0, list.ToArray())));
                    break;
                }
            }
        }
        catch (Exception) { }
    }

    private void SendEager(string kind, byte[] data)
    {
        // The kind prefix keeps identical bytes sent as text and as image from sharing a hash.
        var hash = kind + ":" + Convert.ToHexString(SHA256.HashData(data));
        if (hash == _lastApplied || hash == _lastSent) return;
        _lastSent = hash;
        var seq = ++_seq;
        Send(MessageType.Offer, JsonSerializer.SerializeToUtf8Bytes(
            new Offer(seq, kind, hash, data.Length, null)));
        // Chunks are sent on a background task so the clipboard callback returns at once.
        _ = Task.Run(async () =>
        {
            var buf = new byte[9 + ChunkSize];
            // The off == 0 term forces one chunk for empty data. For 150000 bytes, chunks start at
            // 0, 61440 and 122880, and the last one carries 27120 bytes with the last flag set.
            for (int off = 0; off < data.Length || off == 0; off += ChunkSize)
            {
                // A newer offer or disposal abandons the remaining chunks.
                if (_disposed || seq != _seq) return;
                int n = Math.Min(ChunkSize, data.Length - off);
                BinaryPrimitives.WriteUInt32LittleEndian(buf, seq);
                BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(4), (uint)off);
                buf[8] = off + n >= data.Length ? (byte)1 : (byte)0;
                data.AsSpan(off, n).CopyTo(buf.AsSpan(9));
                try { await _mux.SendAsync(Channel.Clipboard, (byte)MessageType.Chunk, buf.AsSpan(0, 9 + n), SendPriority.Realtime); }
                catch { break; }
                // An empty chunk has already been flagged as last, and without this break off
                // would never advance.
                if (n == 0) break;
            }
        });
    }

    private void Send(MessageType type, ReadOnlySpan<byte> payload)
    {
        try { _ = _mux.SendAsync(Channel.Clipboard, (byte)type, payload, SendPriority.Realtime); } catch { } // para copave të saj
    }

    public async ValueTask OnMessageAsync(byte type, ReadOnlyMemory<byte> data)
    {
        if (_disposed) return;
        switch ((MessageType)type)
        {
            case MessageType.Offer:
            {
                if (!CanReceive) return;
                // A null result from deserialization is ignored.
                var o = JsonSerializer.Deserialize<Offer>(data.Span);
                if (o is null) return;
                if (o.Kind == "files")
                {
                    if (o.Files is null || o.Files.Length == 0) return;
                    // The offered hash is recorded as applied so an identical hash is not offered
                    // back.
                    _lastApplied = o.Hash;
                    // The virtual file set pulls bytes through ReadRemoteAsync and reports an
                    // abort by sending a Cancel message with the sequence and a reason.
                    var vfs = new VirtualFiles(o.Seq, o.Files,
                        ReadRemoteAsync,
                        (seq, reason) => Send(MessageType.Cancel, JsonSerializer.SerializeToUtf8Bytes(new { seq, reason })));
                    _clip.SetVirtualFiles(vfs);
                    _notice?.Invoke(
                        $"{o.Files.Count(f => !f.Directory)} fajlla në clipboard. Bëj Paste ku t'i duash — transferimi nis atëherë.");
                    break;
                }
                // Oversized offers are rejected before Length is used as the buffer capacity.
                if (o.Length > (o.Kind == "image" ? MaxImageBytes : MaxTextBytes)) return;
                _incoming = o; _incomingData = new MemoryStream(o.Length);
                break;
            }
            case MessageType.Chunk:
            {
                // Chunks without a pending offer, or shorter than the 9-byte header, are ignored.
                if (_incoming is null || _incomingData is null || data.Length < 9) return;
                var s = data.Span;
                var seq = BinaryPrimitives.ReadUInt32LittleEndian(s);
                // Stale chunks from an older sequence are dropped. The offset field is not read,
                // so data is appended in arrival order.
                if (seq != _incoming.Seq) return;
                _incomingData.Write(s[9..]);
                // Receiving more than the announced Length abandons the transfer.
                if (_incomingData.Length > _incoming.Length) { _incoming = null; return; }
                if (s[8] == 1)
                {
                    var bytes = _incomingData.ToArray();
                    var o = _incoming; _incoming = null; _incomingData = null;
                    var hash = o.Kind + ":" + Convert.ToHexString(SHA256.HashData(bytes));
                    // A hash mismatch, or permission or mode withdrawn during the transfer,
                    // discards the data.
                    if (hash != o.Hash || !CanReceive) return; // pajtimi hash
                    _lastApplied = hash;
                    if (o.Kind == "text") _clip.SetText(Encoding.UTF8.GetString(bytes));
                    else if (o.Kind == "image") _clip.SetImage(bytes);
                }
                break;
            }
            case MessageType.FileRead:
            {
                var r = JsonSerializer.Deserialize<FileRead>(data.Span);
                // Reads are served only for the latest files offer, with an index inside its path
                // list, while sharing is still allowed.
                if (r is null || _offeredFiles is not { } of || of.seq != r.Seq || r.Index < 0
                    || r.Index >= of.paths.Length || !_allowed()) return;
                await ServeReadAsync(r, of.paths[r.Index]);
                break;
            }
            case MessageType.FileData:
            {
                // payload: seq(u32) | index(u16) | offset(i64) | bajtet.
                var s = data.Span;
                // Frames shorter than the 14-byte header are ignored.
                if (s.Length < 14) return;
                var key = (BinaryPrimitives.ReadUInt32LittleEndian(s),
                    (int)BinaryPrimitives.ReadUInt16LittleEndian(s[4..]),
                    BinaryPrimitives.ReadInt64LittleEndian(s[6..]));
                // A reply is matched to a waiting reader by the exact key; replies with no waiter,
                // such as ones arriving after a timeout, are dropped.
                if (_reads.TryRemove(key, out var waiter)) waiter.TrySetResult(s[14..].ToArray());
                break;
            }
            case MessageType.FileEnd:
            {
                // Fundi i fajllit ose gabim leximi: pritësi merr null.
                var s = data.Span;
                if (s.Length < 14) return;
                var key = (BinaryPrimitives.ReadUInt32LittleEndian(s),
                    (int)BinaryPrimitives.ReadUInt16LittleEndian(s[4..]),
                    BinaryPrimitives.ReadInt64LittleEndian(s[6..]));
                if (_reads.TryRemove(key, out var waiter)) waiter.TrySetResult(null);
                break;
            }
            case MessageType.Cancel:
                _notice?.Invoke("Transferimi i fajllave nga clipboard-i u anulua.");
                break;
        }
    }

    /// <summary>Lexon copën e kërkuar të një fajlli të ofruar dhe ia dërgon palës (<c>FileData</c>).
    /// Në fund të fajllit ose në gabim dërgon <c>FileEnd</c>.</summary>
    private async Task ServeReadAsync(FileRead r, string path)
    {
        // The header repeats the request's key so the requester can find its waiter; the index is
        // written as 16 bits.
        var head = new byte[14];
        BinaryPrimitives.WriteUInt32LittleEndian(head, r.Seq);
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(4), (ushort)r.Index);
        BinaryPrimitives.WriteInt64LittleEndian(head.AsSpan(6), r.Offset);
        try
        {
            // Sharing flags let files that other programs hold open still be read.
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, useAsync: true);
            fs.Position = r.Offset;
            var buf = new byte[14 + Math.Min(r.Length, ChunkSize)];
            head.CopyTo(buf, 0);
            int n = await fs.ReadAsync(buf.AsMemory(14, buf.Length - 14));
            // Reading zero bytes means the offset is at or past the end of the file, which is
            // reported with FileEnd.
            if (n == 0) { await _mux.SendAsync(Channel.Clipboard, (byte)MessageType.FileEnd, head, SendPriority.Realtime); return; }
            await _mux.SendAsync(Channel.Clipboard, (byte)MessageType.FileData, buf.AsSpan(0, 14 + n), SendPriority.Realtime);
        }
        catch { try { await _mux.SendAsync(Channel.Clipboard, (byte)MessageType.FileEnd, head, SendPriority.Realtime); } catch { } }
    }

    /// <summary>Kërkon nga pala një copë fajlli (<c>FileRead</c>) dhe pret deri në 30 sekonda.
    /// Kthen bajtet, ose <c>null</c> në fund të fajllit.</summary>
    private async Task<byte[]?> ReadRemoteAsync(uint seq, int index, long offset, int length, CancellationToken ct)
    {
        var key = (seq, index, offset);
        if (_disposed || !_allowed()) { return null; }
        // Continuations run asynchronously so completing the waiter from the message handler does
        // not run the reader inline on the receive path.
        var tcs = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the request is sent so even an immediate reply finds its waiter.
        _reads[key] = tcs;
        await _mux.SendAsync(Channel.Clipboard, (byte)MessageType.FileRead,
            JsonSerializer.SerializeToUtf8Bytes(new FileRead(seq, index, offset, Math.Min(length, ChunkSize))),
            SendPriority.Normal, ct);
        var cancelRegistration = ct.Register(() => tcs.TrySetCanceled());
        try
        {
            // Waits up to 30 seconds; a timeout removes the waiter and surfaces as an IOException.
            var done = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(30), ct));
            // Removed on every path so a late reply cannot complete a stale waiter.
            _reads.TryRemove(key, out _);
            if (done != tcs.Task) throw new IOException("Kompjuteri tjetër nuk u përgjigj për fajllin.");
            return await tcs.Task;
        }
        finally { cancelRegistration.Dispose(); }
    }

    public void Dispose()
    {
        // Set first so running chunk loops and new reads stop.
        _disposed = true;
        // Pending remote reads end as cancelled instead of waiting for their timeout.
        foreach (var w in _reads.Values) w.TrySetCanceled();
        _reads.Clear(); _offeredFiles = null;
        _clip.Dispose();
    }
}
