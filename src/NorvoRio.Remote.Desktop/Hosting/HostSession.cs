/*
 * Accepts an incoming link on the device side and runs the handshake. It wraps the link in TLS
 * with the device identity, reads the viewer's request and checks the ticket against the viewer's
 * certificate and this device's options. Whenever the check returns, it writes a reply before
 * either throwing or starting the multiplexed session. The checks run in a fixed order: signature,
 * device id, expiry, certificate binding, then mode. After start, viewer control messages change
 * the clipboard mode or call the option callbacks.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Transport;
using NorvoRio.Remote.Core.Viewing;

namespace NorvoRio.Remote.Desktop.Hosting;

/// <summary>Ana e pajisjes së një sesioni: kontrollon biletën, kodin dhe pranimin, pastaj mban kanalet.</summary>
public sealed class HostSession : MuxSession
{
    readonly HostSessionOptions _opt;

    HostSession(SslStream tls, HostSessionOptions opt, SessionTicket ticket, string[] granted) : base(tls, granted, "both")
    {
        _opt = opt;
        Ticket = ticket;
    }

    public SessionTicket Ticket { get; }
    public event Action<string>? ClipboardModeChangedByViewer;

    public static async Task<HostSession> AcceptAsync(Stream link, HostSessionOptions opt, CancellationToken ct)
    {
        var tls = await SecureChannel.AsHostAsync(link, opt.Identity, ct);
        try
        {
            var req = await SecureChannel.ReadJsonAsync<HandshakeRequest>(tls, ct);
            // Hash of the viewer's TLS certificate, compared later with the hash bound into the
            // ticket.
            var viewerHash = tls.RemoteCertificate is { } rc ? SessionTicket.B64(SecureChannel.Hash(rc)) : "";
            var (ticket, granted, error) = await CheckAsync(req, viewerHash, opt, ct);
            // The reply goes out even on failure, so the viewer learns the reason; permissions are
            // then empty.
            await SecureChannel.WriteJsonAsync(tls, new HandshakeReply(error, granted ?? [], "both", opt.CanSendCtrlAltDel), ct);
            // Thrown only after the reply; the catch below disposes the TLS stream.
            if (error != null) throw new UnauthorizedAccessException(error);
            // Both non-null here, because every path of CheckAsync with a null error returns a
            // ticket and permissions.
            var session = new HostSession(tls, opt, ticket!, granted!);
            session.Start();
            return session;
        }
        catch { await tls.DisposeAsync(); throw; }
    }

    /// <summary>
    /// A null error means success; the ticket is returned on later failures so callers can see who
    /// tried.
    /// </summary>
    static async Task<(SessionTicket?, string[]?, string?)> CheckAsync(HandshakeRequest req, string viewerHash,
        HostSessionOptions opt, CancellationToken ct)
    {
        SessionTicket t;
        try { t = SessionTicket.Verify(req.Ticket, opt.ServerKey); }
        catch (CryptographicException) { return (null, null, "Bileta e sesionit është e pavlefshme."); }
        if (t.DeviceId != opt.DeviceId) return (t, null, "Bileta është për një pajisje tjetër.");
        // Expiry is in Unix seconds against local UTC shifted by the server offset; with offset
        // +30 s and local time 1000, a ticket expiring at 1020 is rejected.
        if (t.ExpiresAt < (DateTimeOffset.UtcNow + opt.ServerClockOffset).ToUnixTimeSeconds())
            return (t, null, "Bileta e sesionit ka skaduar.");
        if (t.ViewerCertHash != viewerHash) return (t, null, "Certifikata e teknikut nuk përputhet me biletën.");
        switch (t.Mode)
        {
            case "unattended":
                return opt.UnattendedEnabled ? (t, t.Permissions, null) : (t, null, "Qasja pa pranim s'është aktive në këtë pajisje.");
            case "support":
                // A constant-time compare of UTF-8 bytes; a missing password counts as empty.
                if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(req.Password ?? ""),
                        Encoding.UTF8.GetBytes(opt.CurrentPassword())))
                {
                    opt.Log?.Invoke($"Kod i gabuar nga {t.TechnicianName}.");
                    AuthGuard.Shared.Failed();
                    return (t, null, "Kodi është i gabuar.");
                }
                AuthGuard.Shared.Succeeded();
                // Without a confirm callback, the ticket's permissions are granted as is;
                // otherwise the callback decides, and null means refused.
                var granted = opt.ConfirmIncoming == null ? t.Permissions : await opt.ConfirmIncoming(t, ct);
                return granted == null ? (t, null, "Përdoruesi e refuzoi lidhjen.") : (t, granted, null);
            default:
                return (t, null, "Mënyrë e panjohur sesioni.");
        }
    }

    protected override void OnControl(byte type, ReadOnlySpan<byte> data)
    {
        // Unknown control types are ignored.
        switch (type)
        {
            case ClipboardModeMsg:
                ClipboardMode = Encoding.UTF8.GetString(data);
                ClipboardModeChangedByViewer?.Invoke(ClipboardMode);
                break;
            case CtrlAltDel: _opt.OnCtrlAltDel?.Invoke(); break;
            // Payload byte 1 means true; an empty payload gives false.
            case Restart: _opt.OnRestartRequested?.Invoke(data.Length > 0 && data[0] == 1); break;
        }
    }
}
