/*
 * The technician side of a session. ConnectAsync opens TLS against the pinned device, sends the
 * ticket and password, and reads the device's reply. A reply error becomes ViewerAuthException,
 * and any failure disposes the TLS stream. On success it builds the session with the granted
 * permissions and starts the mux. After that, every command travels as a control frame at Control
 * priority.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Core.Viewing;

/// <summary>Ana e teknikut e një sesioni.</summary>
public sealed class ViewerConnection : MuxSession
{
    ViewerConnection(SslStream tls, HandshakeReply reply) : base(tls, reply.Granted, reply.ClipboardMode)
        => CanSendCtrlAltDel = reply.CanSendCtrlAltDel;

    public bool CanSendCtrlAltDel { get; }

    /// <summary>TLS me pajisjen e fiksuar, bileta dhe kodi; hedh <see cref="ViewerAuthException"/> me gabimin e pajisjes.</summary>
    public static async Task<ViewerConnection> ConnectAsync(Stream link, X509Certificate2 identity, string ticket, string? password,
        byte[] pinnedHostHash, CancellationToken ct)
    {
        SslStream tls;
        try { tls = await SecureChannel.AsViewerAsync(link, identity, pinnedHostHash, ct); }
        catch (AuthenticationException) { throw new ViewerAuthException("Pajisja s'u verifikua: certifikata e saj nuk përputhet."); }
        try
        {
            await SecureChannel.WriteJsonAsync(tls, new HandshakeRequest(ticket, password), ct);
            var reply = await SecureChannel.ReadJsonAsync<HandshakeReply>(tls, ct);
            if (reply.Error != null) throw new ViewerAuthException(reply.Error);
            var conn = new ViewerConnection(tls, reply);
            // Frames are read only after the constructor has finished.
            conn.Start();
            return conn;
        }
        catch { await tls.DisposeAsync(); throw; }
    }

    public async Task SetClipboardModeAsync(string mode)
    {
        // The local mode changes before the send, so it stays changed even if sending fails.
        ClipboardMode = mode;
        await SendControlAsync(ClipboardModeMsg, Encoding.UTF8.GetBytes(mode));
    }

    public Task SendCtrlAltDelAsync() => SendControlAsync(CtrlAltDel, []);

    /// <summary>
    /// The payload is one byte: 1 for safe mode, 0 otherwise.
    /// </summary>
    public Task RequestRestartAsync(bool safeMode) => SendControlAsync(Restart, [safeMode ? (byte)1 : (byte)0]);
}
