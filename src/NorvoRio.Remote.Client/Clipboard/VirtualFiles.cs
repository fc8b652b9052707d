/*
 * Exposes remote files to a Windows paste as virtual files through a COM IDataObject. GetData
 * answers three registered formats: a FileGroupDescriptorW block built from the FileEntry list, a
 * FileContents IStream per file index, and a Preferred DropEffect value of copy. Each stream pulls
 * its bytes through the ReadChunk delegate in 60 KB chunks and prefetches up to 16 chunks ahead.
 * Every stream shares the owner's paste sequence number and its one cancellation token, so Abort
 * stops all pending reads. The async-capability methods record operation state, and EndOperation
 * passes a failed paste to the cancel callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace NorvoRio.Remote.Client.Clipboard;

/// <summary>
/// Paste datoteka u Exploreru: IDataObject s formatima FileGroupDescriptorW i
/// FileContents. Sadržaj se čita s udaljene strane po potrebi, u blokovima,
/// nikad cijela datoteka odjednom.
/// </summary>
[ComVisible(true)]
public sealed class VirtualFiles : IDataObject, VirtualFiles.IDataObjectAsyncCapability
{
    /// <summary>
    /// Called with the paste sequence, the file index, a byte offset and the Chunk length. An empty
    /// result ends a stream read early, and a shorter array is served only up to its length.
    /// </summary>
    public delegate Task<byte[]> ReadChunk(uint seq, int index, long offset, int length, CancellationToken ct);

    private readonly uint _seq;
    private readonly ClipboardSync.FileEntry[] _files;
    private readonly ReadChunk _read;
    /// <summary>
    /// Receives the paste sequence and a message when EndOperation reports a failed HRESULT.
    /// </summary>
    private readonly Action<uint, string> _cancel;

    /// <summary>
    /// Its token goes to every chunk request from every stream, so one Cancel reaches all pending
    /// reads.
    /// </summary>
    private readonly CancellationTokenSource _abort = new();
    private bool _asyncMode = true;
    private bool _inOperation;

    public VirtualFiles(uint seq, ClipboardSync.FileEntry[] files, ReadChunk read, Action<uint, string> cancel)
    {
        _seq = seq;
        _files = files;
        _read = read;
        _cancel = cancel;
    }

    /// <summary>
    /// Prekida sva čitanja sadržaja koja su u tijeku.
    /// </summary>
    public void Abort() => _abort.Cancel();

    // ---------------- FILEGROUPDESCRIPTORW + FILECONTENTS ----------------

    // FILEGROUPDESCRIPTORW
    private static readonly short CfDescriptor = unchecked((short)RegisterClipboardFormat("FileGroupDescriptorW"));
    /// <summary>
    /// The IDs are registered once at type initialization and cast to short to match
    /// FORMATETC.cfFormat. Registered IDs above 0x7FFF become negative, but comparisons still hold
    /// because every check uses the same cast values.
    /// </summary>
    private static readonly short CfContents = unchecked((short)RegisterClipboardFormat("FileContents"));
    private static readonly short CfDropEffect = unchecked((short)RegisterClipboardFormat("Preferred DropEffect"));

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormat(string name);

    /// <summary>
    /// Chooses the answer by format and by a matching tymed bit. The HGLOBAL or stream pointer
    /// placed in medium is left for the receiver to release, since pUnkForRelease stays null.
    /// </summary>
    public void GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        medium = default;

        if (format.cfFormat == CfDescriptor && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
        {
            medium.tymed = TYMED.TYMED_HGLOBAL;
            medium.unionmember = BuildDescriptor();
            return;
        }

        // lindex indexes _files. Directories have no contents, and an out-of-range index falls
        // through to the DV_E_FORMATETC error.
        if (format.cfFormat == CfContents
            && (format.tymed & TYMED.TYMED_ISTREAM) != 0
            && format.lindex >= 0 && format.lindex < _files.Length
            && !_files[format.lindex].Directory)
        {
            // Svaki zahtjev dobiva novi stream sa svojom pozicijom.
            var stream = new RemoteStream(this, format.lindex, _files[format.lindex]);
            medium.tymed = TYMED.TYMED_ISTREAM;
            // The returned interface pointer carries its own reference, which passes to the
            // receiver with the medium.
            medium.unionmember = Marshal.GetComInterfaceForObject(stream, typeof(IStream));
            return;
        }

        if (format.cfFormat == CfDropEffect && (format.tymed & TYMED.TYMED_HGLOBAL) != 0)
        {
            // DROPEFFECT_COPY
            nint p=Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(p, 1);
            medium.tymed = TYMED.TYMED_HGLOBAL;
            medium.unionmember = p;
            return;
        }

        // Any format or tymed not matched above is rejected, and interop turns this into the
        // DV_E_FORMATETC HRESULT.
        Marshal.ThrowExceptionForHR(DV_E_FORMATETC);
    }

    /// <summary>
    /// FILEGROUPDESCRIPTORW: count(int) + count * FILEDESCRIPTORW (592 B), s
    /// atributima, veličinom i relativnim imenom svake datoteke.
    /// </summary>
    private nint BuildDescriptor()
    {
        // Byte size of one FILEDESCRIPTORW record, so three files need 4 + 3 × 592 = 1780 bytes.
        const int descSize = 592;
        nint p = Marshal.AllocHGlobal(4 + descSize * _files.Length);
        Marshal.WriteInt32(p, _files.Length);

        // One buffer is reused and cleared for every entry, so unused name bytes are zero and end
        // the string.
        var record = new byte[descSize];
        for (int i = 0; i < _files.Length; i++)
        {
            Array.Clear(record);
            ClipboardSync.FileEntry f = _files[i];
            BitConverter.TryWriteBytes(record.AsSpan(0), 0x4000 | 0x40 | 0x4); // FD_PROGRESSUI | FD_FILESIZE | FD_ATTRIBUTES
            // Offset 36 holds dwFileAttributes: 0x10 marks a directory and 0x80 a normal file.
            BitConverter.TryWriteBytes(record.AsSpan(36), (f.Directory ? 0x10u : 0x80u));
            // Splits the 64-bit size into its two halves, for example 5 GiB (0x1_4000_0000) gives
            // high 1 and low 0x40000000.
            BitConverter.TryWriteBytes(record.AsSpan(64), (uint)(f.Size >> 32));       // nFileSizeHigh
            BitConverter.TryWriteBytes(record.AsSpan(68), (uint)(f.Size & 0xffffffffL)); // nFileSizeLow

            // cFileName starts at offset 72 and holds 260 UTF-16 units (520 bytes). Capping the
            // copy at 518 bytes keeps the last unit zero.
            byte[] name = Encoding.Unicode.GetBytes(Sanitize(f.Name));
            Array.Copy(name, 0, record, 72, Math.Min(name.Length, 518));

            // Record i goes right after the 4-byte count, at offset 4 + 592 × i.
            Marshal.Copy(record, 0, p + 4 + descSize * i, descSize);
        }
        return p;
    }

    /// <summary>
    /// Relativni put u Windows-put: separatori normalizirani, "." i ".."
    /// izbačeni, nedozvoljeni znakovi uklonjeni iz svakog dijela, duljina
    /// ograničena na 250 znakova.
    /// </summary>
    private static string Sanitize(string name)
    {
        // Example: "a/../b/./c:d.txt" becomes "a\b\cd.txt". ".." is dropped, not resolved against
        // its parent, and ':' is removed as an invalid file-name character.
        string[] parts = name.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries)
            .Where(static p => p != "." && p != "..")
            .Select(static p => string.Concat(p.Where(static ch => !Path.GetInvalidFileNameChars().Contains(ch))))
            .ToArray();
        string result = string.Join('\\', parts);
        // An empty result gets a fixed fallback name. The 250-character cut can fall inside a path
        // segment.
        return result.Length == 0 ? "fajll" : result.Length > 250 ? result[..250] : result;
    }

    /// <summary>
    /// Only cfFormat is checked here, so GetData can still reject a tymed or lindex that passes
    /// this test.
    /// </summary>
    public int QueryGetData(ref FORMATETC format)
    {
        return format.cfFormat == CfDescriptor || format.cfFormat == CfContents || format.cfFormat == CfDropEffect
            ? 0 : DV_E_FORMATETC;
    }

    /// <summary>
    /// Only the get direction is listed. The FileContents entry uses lindex -1 because each file is
    /// requested separately by index.
    /// </summary>
    public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
    {
        if (direction != DATADIR.DATADIR_GET)
            throw new COMException(null, unchecked((int)0x80004001)); // E_NOTIMPL

        return new FormatEnumerator(new[]
        {
            new FORMATETC { cfFormat = CfDescriptor, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL },
            new FORMATETC { cfFormat = CfContents,   dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_ISTREAM },
            new FORMATETC { cfFormat = CfDropEffect, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL },
        });
    }

    public void GetDataHere(ref FORMATETC format, ref STGMEDIUM medium)
        => Marshal.ThrowExceptionForHR(DV_E_FORMATETC);

    public int GetCanonicalFormatEtc(ref FORMATETC formatIn, out FORMATETC formatOut)
    {
        formatOut = formatIn;
        return DATA_S_SAMEFORMATETC;
    }

    /// <summary>
    /// Any data passed in is ignored.
    /// </summary>
    public void SetData(ref FORMATETC formatIn, ref STGMEDIUM medium, bool release) { }

    // Advise se ne podržava.
    private const int DV_E_FORMATETC = unchecked((int)0x80040064);
    private const int DATA_S_SAMEFORMATETC = 262448;
    private const int OLE_E_ADVISENOTSUPPORTED = unchecked((int)0x80040003);

    /// <summary>
    /// Advise connections are not offered, so every advise call reports OLE_E_ADVISENOTSUPPORTED.
    /// </summary>
    public int DAdvise(ref FORMATETC pFormatetc, ADVF advf, IAdviseSink adviseSink, out int connection)
    {
        connection = 0;
        return OLE_E_ADVISENOTSUPPORTED;
    }

    public void DUnadvise(int connection) => Marshal.ThrowExceptionForHR(OLE_E_ADVISENOTSUPPORTED);

    public int EnumDAdvise(out IEnumSTATDATA enumAdvise)
    {
        enumAdvise = null!;
        return OLE_E_ADVISENOTSUPPORTED;
    }

    // ---------------- IDataObjectAsyncCapability ----------------

    public void SetAsyncMode(bool doOpAsync) => _asyncMode = doOpAsync;
    public void GetAsyncMode(out bool isOpAsync) => isOpAsync = _asyncMode;
    /// <summary>
    /// StartOperation sets _inOperation and EndOperation clears it. InOperation only reports the
    /// flag.
    /// </summary>
    public void StartOperation(nint bindCtx) => _inOperation = true;
    public void InOperation(out bool inAsyncOp) => inAsyncOp = _inOperation;

    /// <summary>
    /// Negativan hResult znači da paste nije uspio ili je otkazan; to se
    /// javlja dalje kao otkazivanje.
    /// </summary>
    public void EndOperation(int hResult, nint bindCtx, uint effects)
    {
        _inOperation = false;
        // A negative HRESULT means failure. Success, or a positive status code, leaves the
        // transfer alone.
        if (hResult < 0)
            _cancel(_seq, "Paste u anulua.");
    }

    /// <summary>
    /// The method order must match the COM vtable of this IUnknown-based interface, so reordering
    /// these members breaks calls from native code.
    /// </summary>
    [ComImport, Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDataObjectAsyncCapability
    {
        void SetAsyncMode([MarshalAs(UnmanagedType.Bool)] bool doOpAsync);
        void GetAsyncMode([MarshalAs(UnmanagedType.Bool)] out bool isOpAsync);
        void StartOperation(nint bindCtx);
        void InOperation([MarshalAs(UnmanagedType.Bool)] out bool inAsyncOp);
        void EndOperation(int hResult, nint bindCtx, uint effects);
    }

    /// <summary>
    /// Hands out a fixed format array through a cursor, _i.
    /// </summary>
    private sealed class FormatEnumerator : IEnumFORMATETC
    {
        private FORMATETC[] _formats;
        private int _i;

        public FormatEnumerator(FORMATETC[] formats) => _formats = formats;

        /// <summary>
        /// Copies up to celt entries and returns S_OK (0) only when all requested entries were
        /// filled. Otherwise it returns S_FALSE (1).
        /// </summary>
        public int Next(int celt, FORMATETC[] rgelt, int[] pceltFetched)
        {
            int n = 0;
            while (n < celt && _i < _formats.Length)
                rgelt[n++] = _formats[_i++];

            if (pceltFetched is not null && pceltFetched.Length > 0)
                pceltFetched[0] = n;

            return n == celt ? 0 : 1;
        }

        /// <summary>
        /// The cursor may move past the end. Skip then returns S_FALSE, and later Next calls fetch
        /// nothing.
        /// </summary>
        public int Skip(int celt)
        {
            _i += celt;
            return _i > _formats.Length ? 1 : 0;
        }

        public int Reset() { _i = 0; return 0; }
        /// <summary>
        /// The clone shares the array but keeps its own cursor, starting at the current position.
        /// </summary>
        public void Clone(out IEnumFORMATETC newEnum) { newEnum = new FormatEnumerator(_formats) { _i = _i }; }
    }

    /// <summary>
    /// Read-only IStream nad udaljenom datotekom. Čita u blokovima i unaprijed
    /// traži sljedeće blokove.
    /// </summary>
    private sealed class RemoteStream : IStream
    {
        private readonly VirtualFiles _owner;
        private readonly int _index;
        private readonly ClipboardSync.FileEntry _file;
        /// <summary>
        /// 61440 = 60 × 1024 bytes per request.
        /// </summary>
        private const int Chunk = 61440;   // 60 KB
        private const int Window = 16;     // broj blokova koji se traže unaprijed

        private long _pos;
        /// <summary>
        /// Pending and unconsumed chunk tasks, keyed by chunk start offset. GetOrAdd issues one
        /// request per offset while it stays here.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<long, Task<byte[]>> _ahead;
        private byte[]? _cur;
        /// <summary>
        /// -1 means no chunk has been loaded yet.
        /// </summary>
        private long _curOffset;

        public RemoteStream(VirtualFiles owner, int index, ClipboardSync.FileEntry file)
        {
            _owner = owner;
            _index = index;
            _file = file;
            _ahead = new();
            _curOffset = -1;
        }

        private Task<byte[]> Fetch(long offset)
            => _ahead.GetOrAdd(offset, static (o, s) => s._owner._read(s._owner._seq, s._index, o, Chunk, s._owner._abort.Token), this);

        public void Read(byte[] pv, int cb, nint pcbRead)
        {
            int total = 0;
            try
            {
                while (total < cb && _pos < _file.Size)
                {
                    // Example: _pos 130000 gives 130000 / 61440 = 2, so chunkStart is 122880 and
                    // the position within the chunk is 7120.
                    long chunkStart = _pos / Chunk * Chunk;
                    if (_curOffset != chunkStart)
                    {
                        // prelazak na novi blok: zatraži sljedeće blokove unaprijed, pa čekaj trenutni
                        for (int w = 0; w < Window; w++)
                        {
                            long o = chunkStart + w * Chunk;
                            if (o < _file.Size)
                                Fetch(o);
                        }
                        // Blocks the calling thread until the chunk arrives. A failed or cancelled
                        // request throws here and is caught below.
                        _cur = Fetch(chunkStart).Result;
                        // Removing the consumed chunk keeps only later chunks in the dictionary.
                        _ahead.TryRemove(chunkStart, out _);
                        _curOffset = chunkStart;
                        if (_cur is null || _cur.Length == 0) break;
                    }

                    int inChunk = (int)(_pos - chunkStart);
                    // Continuing the example with cb 65536: n = min(65536, 61440 − 7120) = 54320.
                    // The next pass then loads the chunk at 184320.
                    int n = Math.Min(cb - total, _cur.Length - inChunk);
                    // Zero or less happens when the received chunk is shorter than the offset
                    // reached inside it.
                    if (n <= 0) break;

                    Array.Copy(_cur, inChunk, pv, total, n);
                    total += n;
                    _pos += n;
                }
            }
            catch (Exception)
            {
                // javi koliko je pročitano i vrati STG_E_READFAULT
                if (pcbRead != nint.Zero)
                    Marshal.WriteInt32(pcbRead, total);
                // Any exception, including cancellation, is reported as a read fault after the
                // count of bytes already copied is written.
                Marshal.ThrowExceptionForHR(unchecked((int)0x8003001D));
            }

            if (pcbRead != nint.Zero)
                Marshal.WriteInt32(pcbRead, total);
        }

        /// <summary>
        /// The new position is not range-checked. Reads at or past Size return zero bytes, and an
        /// unknown origin keeps the current position.
        /// </summary>
        public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
        {
            _pos = dwOrigin switch
            {
                0 => dlibMove,                // STREAM_SEEK_SET
                1 => _pos + dlibMove,         // STREAM_SEEK_CUR
                2 => _file.Size + dlibMove,   // STREAM_SEEK_END
                _ => _pos,
            };

            if (plibNewPosition != nint.Zero)
                Marshal.WriteInt64(plibNewPosition, _pos);
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            // Only the type, size and name are filled. The name is the last component of the
            // relative path, and it is omitted when the STATFLAG_NONAME bit is set.
            pstatstg = new STATSTG
            {
                type = 2, // STGTY_STREAM
                cbSize = _file.Size,
                pwcsName = (grfStatFlag & 1) != 0 ? null : Path.GetFileName(_file.Name), // STATFLAG_NONAME
            };
        }

        /// <summary>
        /// The stream is read-only, so writing and resizing fail with an error HRESULT.
        /// </summary>
        public void Write(byte[] pv, int cb, nint pcbWritten) => Marshal.ThrowExceptionForHR(unchecked((int)0x80030005));
        public void SetSize(long libNewSize) => Marshal.ThrowExceptionForHR(unchecked((int)0x80030005));
        public void CopyTo(IStream pstm, long cb, nint pcbRead, nint pcbWritten) => throw new NotSupportedException();
        /// <summary>
        /// With nothing to write, Commit and Revert do nothing.
        /// </summary>
        public void Commit(int grfCommitFlags) { }
        public void Revert() { }
        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void Clone(out IStream ppstm) => throw new NotSupportedException();
    }
}
