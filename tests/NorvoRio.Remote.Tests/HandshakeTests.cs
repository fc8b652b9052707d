/*
 * Runs the host and viewer handshake over a real loopback TCP pair and checks what each side ends
 * up with. A fixed server signing key and two identities are created once and shared by every
 * test. Ticket and Options build the signed ticket and host settings with defaults that describe a
 * valid support session, and each test changes one value. Connect starts both sides at the same
 * time and returns their unawaited tasks, so a test can await either side or assert that it fails.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NorvoRio.Remote.Client;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Viewing;
using NorvoRio.Remote.Desktop.Hosting;

namespace NorvoRio.Remote.Tests;

public class HandshakeTests
{
    /// <summary>
    /// Every ticket in this class is signed with this key, and Options gives the same key to the
    /// host to verify tickets.
    /// </summary>
    static readonly ECDsa ServerKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Each identity is stored in its own fresh temporary scope, so the host and the viewer
    /// certificates always differ.
    /// </summary>
    static readonly Identity Host = Identity.LoadOrCreate(Support.Scope(), "device"), Viewer = Identity.LoadOrCreate(Support.Scope(), "viewer");

    /// <summary>
    /// The expiry is the current Unix time plus ttl seconds, so a negative ttl such as -5 gives a
    /// ticket that expired five seconds ago. The viewer hash defaults to the viewer certificate,
    /// which binds the ticket to that viewer.
    /// </summary>
    static string Ticket(string mode = "support", string device = "D1", string? viewerHash = null, long ttl = 60)
        => new SessionTicket("S1", device, mode, "T1", "Teknik", viewerHash ?? Viewer.CertHash, ["clipboard", "files"],
            DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ttl).Sign(ServerKey);

    /// <summary>
    /// The host's current code is always "KOD123", which is also the password Connect sends unless
    /// a test passes another one.
    /// </summary>
    static HostSessionOptions Options(bool unattended = false, Func<SessionTicket, CancellationToken, Task<string[]?>>? confirm = null,
        Action? cad = null, Action<bool>? restart = null) => new()
    {
        Identity = Host.Certificate, DeviceId = "D1", ServerKey = ServerKey, CurrentPassword = () => "KOD123",
        ConfirmIncoming = confirm, UnattendedEnabled = unattended, OnCtrlAltDel = cad, OnRestartRequested = restart,
    };

    /// <summary>
    /// The pin defaults to the hash of the host certificate, so the viewer accepts the host unless
    /// a test passes a different pin.
    /// </summary>
    static async Task<(Task<HostSession>, Task<ViewerConnection>)> Connect(HostSessionOptions opt, string ticket, string? password = "KOD123",
        X509Certificate2? viewerCert = null, byte[]? pin = null)
    {
        var (v, h) = await Support.TcpPair();
        // Neither side is awaited here, because each side's handshake needs the other side to be
        // running.
        var host = HostSession.AcceptAsync(h, opt, default);
        var viewer = ViewerConnection.ConnectAsync(v, viewerCert ?? Viewer.Certificate, ticket, password, pin ?? SecureChannel.Hash(Host.Certificate), default);
        return (host, viewer);
    }

    [Fact]
    public async Task Support_with_code_and_confirmation_grants_both_sides()
    {
        SessionTicket? asked = null;
        // The host approves only "files" out of the ticket's two permissions, and both sides must
        // report that narrowed list.
        var (host, viewer) = await Connect(Options(confirm: (t, _) => { asked = t; return Task.FromResult<string[]?>(["files"]); }), Ticket());
        Assert.Equal(["files"], (await host).Granted);
        Assert.Equal(["files"], (await viewer).Granted);
        Assert.Equal("T1", asked!.TechnicianId);
    }

    [Fact]
    public async Task Wrong_code_is_refused_and_five_rotate_the_code()
    {
        // The guard is shared across the whole process, so the test first records a success so
        // that its failure count starts from zero. The check at the fifth attempt depends on this.
        AuthGuard.Shared.Succeeded();
        var rotations = 0;
        void Count() => rotations++;
        // The handler is removed in finally because the shared guard outlives this test.
        AuthGuard.Shared.RotatePassword += Count;
        try
        {
            for (var i = 0; i < 5; i++)
            {
                var (host, viewer) = await Connect(Options(), Ticket(), "GABIM");
                Assert.Equal("Kodi është i gabuar.", (await Assert.ThrowsAsync<ViewerAuthException>(() => viewer)).Message);
                await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host);
                // Rotation must not happen on the first four wrong codes and must happen exactly
                // once on the fifth.
                Assert.Equal(i == 4 ? 1 : 0, rotations);
            }
        }
        finally { AuthGuard.Shared.RotatePassword -= Count; }
    }

    [Fact]
    public async Task Bad_tickets_certificates_and_modes_fail()
    {
        var other = Identity.LoadOrCreate(Support.Scope(), "viewer");
        var cases = new (HostSessionOptions, string, X509Certificate2?, byte[]?, string)[]
        {
            (Options(), Ticket(ttl: -5), null, null, "Bileta e sesionit ka skaduar."),
            (Options(), Ticket(device: "D2"), null, null, "Bileta është për një pajisje tjetër."),
            (Options(), Ticket(), other.Certificate, null, "Certifikata e teknikut nuk përputhet me biletën."),
            (Options(), Ticket()[..^4] + "AAAA", null, null, "Bileta e sesionit është e pavlefshme."),
            (Options(), Ticket(), null, SecureChannel.Hash(other.Certificate), "Pajisja s'u verifikua: certifikata e saj nuk përputhet."),
            (Options(), Ticket("unattended"), null, null, "Qasja pa pranim s'është aktive në këtë pajisje."),
            (Options(confirm: (_, _) => Task.FromResult<string[]?>(null)), Ticket(), null, null, "Përdoruesi e refuzoi lidhjen."),
        };
        foreach (var (opt, ticket, cert, pin, message) in cases)
        {
            var (host, viewer) = await Connect(opt, ticket, viewerCert: cert, pin: pin);
            Assert.Equal(message, (await Assert.ThrowsAsync<ViewerAuthException>(() => viewer)).Message);
            // Only the viewer's message is checked. The host is only required to fail with some
            // exception.
            await Assert.ThrowsAnyAsync<Exception>(() => host);
        }
    }

    [Fact]
    public async Task Unattended_grants_ticket_permissions_without_code()
    {
        // The confirm callback throws, and the viewer sends no password, so this handshake can
        // succeed only through the unattended path.
        var (host, viewer) = await Connect(Options(unattended: true, confirm: (_, _) => throw new InvalidOperationException()), Ticket("unattended"), null);
        Assert.Equal(["clipboard", "files"], (await viewer).Granted);
        Assert.Equal("unattended", (await host).Ticket.Mode);
    }

    [Fact]
    public async Task End_and_drop_reach_the_host()
    {
        var (host, viewer) = await Connect(Options(), Ticket());
        await (await viewer).EndAsync("Mbaroi puna.");
        var h = await host;
        await h.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Mbaroi puna.", h.EndReason);

        (host, viewer) = await Connect(Options(), Ticket());
        // Disposing the mux drops the link without an end message, so the host records no reason
        // but sets a mux error.
        await (await viewer).Mux.DisposeAsync();
        h = await host;
        await h.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(h.EndReason);
        Assert.NotNull(h.Mux.Error);
    }

    [Fact]
    public async Task Control_messages_reach_host_callbacks()
    {
        string? mode = null; var cad = false; bool? safe = null;
        var (host, viewer) = await Connect(Options(cad: () => cad = true, restart: s => safe = s), Ticket());
        var h = await host;
        h.ClipboardModeChangedByViewer += m => mode = m;
        var v = await viewer;
        await v.SetClipboardModeAsync("toRemote");
        await v.SendCtrlAltDelAsync();
        await v.RequestRestartAsync(true);
        // Restart is the last of the three control messages, so waiting for it gives the earlier
        // ones time to be handled before the assertion.
        await Support.Until(() => safe != null);
        Assert.Equal(("toRemote", "toRemote", true, true), (mode, h.ClipboardMode, cad, safe));
    }
}
