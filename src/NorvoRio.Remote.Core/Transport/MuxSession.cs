using System.Text;

namespace NorvoRio.Remote.Core.Transport;

/// <summary>Ajo që ndajnë të dy anët e sesionit pas shtrëngimit të duarve: kanali i kontrollit dhe kanalet e të dhënave.</summary>
public abstract class MuxSession : IAsyncDisposable
{
    protected const byte End = 1, ClipboardModeMsg = 2, CtrlAltDel = 3, Restart = 4;

    readonly TaskCompletionSource _dataReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    Func<Channel, byte, ReadOnlyMemory<byte>, Task>? _onData;

    protected MuxSession(Stream secured, string[] granted, string clipboardMode)
    {
        Mux = new MuxConnection(secured);
        Granted = granted;
        ClipboardMode = clipboardMode;
    }

    public MuxConnection Mux { get; }
    public string[] Granted { get; }
    public string ClipboardMode { get; protected set; }
    /// <summary>Arsyeja e marrë ose e dhënë me End; null kur lidhja ra.</summary>
    public string? EndReason { get; private set; }
    /// <summary>Përfundon kur mbyllet lidhja.</summary>
    public Task Completion => Mux.Completion;

    /// <summary>Kornizat e kanaleve të tjera presin derisa të vendoset; asnjë s'humbet.</summary>
    public Func<Channel, byte, ReadOnlyMemory<byte>, Task>? OnDataChannel
    {
        get => _onData;
        set { _onData = value; if (value != null) _dataReady.TrySetResult(); }
    }

    protected void Start() => Mux.Start(OnFrameAsync);

    async Task OnFrameAsync(Channel ch, byte type, ReadOnlyMemory<byte> data)
    {
        if (ch != Channel.Control)
        {
            await _dataReady.Task;
            await _onData!(ch, type, data);
        }
        else if (type == End)
        {
            EndReason = Encoding.UTF8.GetString(data.Span);
            await Mux.DisposeAsync();
        }
        else OnControl(type, data.Span);
    }

    protected virtual void OnControl(byte type, ReadOnlySpan<byte> data) { }

    protected async Task SendControlAsync(byte type, byte[] payload)
        => await Mux.SendAsync(Channel.Control, type, payload, SendPriority.Control);

    public async Task EndAsync(string reason)
    {
        EndReason ??= reason;
        try { await SendControlAsync(End, Encoding.UTF8.GetBytes(reason)); } catch { }
        await Mux.DisposeAsync();
    }

    public ValueTask DisposeAsync() => Mux.DisposeAsync();
}
