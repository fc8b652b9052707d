/*
 * One background thread owns all clipboard access. Writes are queued by Post and run on that
 * thread. Between writes it polls, builds a key of the current content, and calls onChange only
 * when the key differs from the last one. After each write the key is recomputed, so the thread's
 * own writes are not reported. Dispose stops new work, and the loop ends once the queue drains.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using WinClipboard = System.Windows.Forms.Clipboard;

namespace NorvoRio.Remote.Client.Clipboard;

/// <summary>Fije e vetme (STA në Windows) që lexon clipboard-in çdo 500 ms dhe njofton ndryshimet;
/// shkrimet bëhen në të njëjtën fije. Ajo që gjendet në nisje dhe ajo që shkruan vetë s'janë ndryshime.</summary>
public sealed class ClipboardThread : IDisposable
{
    readonly Action<ClipboardContent> _onChange;
    readonly BlockingCollection<Action> _work = new();
    readonly Thread _thread;
    /// <summary>
    /// Used only on the worker thread, because Run and the posted writes both execute there.
    /// </summary>
    string? _last;

    public ClipboardThread(Action<ClipboardContent> onChange)
    {
        _onChange = onChange;
        _thread = new Thread(Run) { IsBackground = true, Name = "Clipboard" };
        // Apartment state must be set before Start, and Windows Forms clipboard calls need STA.
        if (OperatingSystem.IsWindows()) _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public void SetText(string text) => Post(() => WinClipboard.SetText(text));
    public void SetImage(byte[] png) => Post(() => WinClipboard.SetData("PNG", new MemoryStream(png)));
    public void SetVirtualFiles(VirtualFiles files) => Post(() => WinClipboard.SetDataObject(files));

    void Post(Action write)
    {
        // Add throws after CompleteAdding, so writes after Dispose are dropped without error.
        try { _work.Add(() => { write(); _last = Key(Read()); }); } catch (InvalidOperationException) { }
    }

    void Run()
    {
        _last = Key(Safe(Read));
        while (!_work.IsCompleted)
        {
            // The 500 ms TryTake timeout is the polling interval. A failed write is swallowed by
            // Safe.
            if (_work.TryTake(out var write, 500)) { Safe(() => { write(); return null; }); continue; }
            var now = Safe(Read);
            var key = Key(now);
            if (key == _last) continue;
            _last = key;
            // An empty clipboard updates the key but is not reported.
            if (now != null) _onChange(now);
        }
    }

    static ClipboardContent? Safe(Func<ClipboardContent?> read)
    {
        try { return read(); } catch (Exception) { return null; }
    }

    static ClipboardContent? Read()
    {
        // Files are checked first, then PNG, then text, and the first match wins.
        if (WinClipboard.ContainsFileDropList())
            return new ClipboardContent.Files(WinClipboard.GetFileDropList().Cast<string>().ToArray());
        if (WinClipboard.ContainsData("PNG") && WinClipboard.GetData("PNG") is MemoryStream png)
            return new ClipboardContent.Image(png.ToArray());
        return WinClipboard.ContainsText() ? new ClipboardContent.Text(WinClipboard.GetText()) : null;
    }

    /// <summary>
    /// Images are keyed by a SHA-256 hex digest, while text keeps its full value. The prefixes keep
    /// different kinds apart.
    /// </summary>
    static string? Key(ClipboardContent? c) => c switch
    {
        ClipboardContent.Text t => "t:" + t.Value,
        ClipboardContent.Image i => "i:" + Convert.ToHexString(SHA256.HashData(i.Png)),
        ClipboardContent.Files f => "f:" + string.Join('|', f.Paths),
        _ => null,
    };

    public void Dispose() => _work.CompleteAdding();
}
