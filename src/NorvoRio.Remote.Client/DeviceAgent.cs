/*
 * Registers this device with the server by signing a server nonce, trades a fresh signed nonce for
 * a bearer token, and keeps a SignalR hub connection that delivers incoming sessions and
 * revocations. StartAsync runs a background retry loop around ConnectOnceAsync, which registers,
 * fetches a token and opens the hub, in that order. When the hub pushes an incoming session,
 * HandleIncomingAsync checks its mode and takes the one-session gate. It then races one relay
 * connection against up to three direct accepts and wires clipboard and file channels to the
 * winning HostSession until it completes. The token, ActiveSession and the resume grant are the
 * shared state, and Changed tells listeners to re-read them.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using NorvoRio.Remote.Client.Clipboard;
using NorvoRio.Remote.Client.Files;
using NorvoRio.Remote.Core.Api;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Transport;
using NorvoRio.Remote.Desktop.Hosting;

namespace NorvoRio.Remote.Client;

/// <summary>
/// Pajisje e administruar: regjistrohet në server, mban lidhjen me hub-in dhe pranon
/// sesionet e teknikëve (me pranim ose pa pranim).
/// </summary>
public sealed partial class DeviceAgent : IAsyncDisposable
{
    readonly AgentOptions _opt;
    readonly HttpClient _http;
    readonly Identity _id;
    HubConnection? _hub;
    string? _token;
    /// <summary>
    /// Unix seconds from the token response, compared in RefreshTokenAsync against the local UTC
    /// clock.
    /// </summary>
    long _tokenExpires;
    System.Threading.Timer? _heartbeat;
    /// <summary>
    /// Admits one session at a time; HandleIncomingAsync holds it for the whole session and
    /// releases it in its finally block.
    /// </summary>
    readonly SemaphoreSlim _sessionGate = new(1, 1);
    /// <summary>
    /// Stops the reconnect loop and is linked into every session accept, so cancelling it in
    /// DisposeAsync halts both.
    /// </summary>
    readonly CancellationTokenSource _cts = new();

    public string DeviceId => _id.DeviceId;
    public AgentStatus Status { get; private set; }
    /// <summary>Nëse pajisja e pranon lidhjen "pa pranim" (e aktivizuar në server).</summary>
    public bool UnattendedEnabled { get; private set; }
    /// <summary>Emri i organizatës ku është regjistruar pajisja, nëse ka.</summary>
    public string? OrganizationName { get; private set; }
    public HostSession? ActiveSession { get; private set; }
    public SessionTicket? ActiveTicket => ActiveSession?.Ticket;
    /// <summary>Si u lidh: "relay" / "direct".</summary>
    public string? ActiveTransport { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>Kodi i përkohshëm për sesionet e ndihmës.</summary>
    public string TemporaryPassword { get; private set; } = SrpAuth.GenerateTemporaryPassword();

    public event Action? Changed;
    /// <summary>
    /// When left null, sessions are built with no ConfirmIncoming callback.
    /// </summary>
    public Func<SessionTicket, CancellationToken, Task<string[]?>>? PromptUser { get; set; }
    public Action<string>? Log { get; set; }
    public event Action<HostSession>? SessionStarted;
    public event Action<HostSession, string?>? SessionEnded;

    public Action? OnCtrlAltDel { get; set; }
    public Action<bool>? OnRestartRequested { get; set; }
    public event Action<string>? Revoked;
    /// <summary>Njoftim për përdoruesin (p.sh. për transferimet e fajllave).</summary>
    public event Action<string>? Notice;

    public DeviceAgent(AgentOptions opt)
    {
        _opt = opt;
        // The 20-second timeout applies to every registration, token and enrollment call below.
        _http = new HttpClient { BaseAddress = new Uri(opt.ServerUrl), Timeout = TimeSpan.FromSeconds(20) };
        _id = Identity.LoadOrCreate(opt.Storage, "device");
        // The shared guard can ask for a new temporary password at any time, not only after a
        // session.
        AuthGuard.Shared.RotatePassword += RegeneratePassword;
    }

    /// <summary>Shifta e orës së pajisjes sonë nga ora e serverit (token: vlefshmëria e tij mbahet me orën e serverit).</summary>
    public TimeSpan ServerClockOffset { get; private set; }
    /// <summary>Gjeneron kodin e përkohshëm të ri (pas përdorimit normal).</summary>
    public void RegeneratePassword() { TemporaryPassword = SrpAuth.GenerateTemporaryPassword(); Changed?.Invoke(); }

    /// <summary>
    /// Returns at once; the loop keeps trying until one connect succeeds or _cts is cancelled.
    /// Delays double and cap at 30 s, giving 1, 2, 4, 8, 16, 30, 30 seconds.
    /// </summary>
    public async Task StartAsync()
    {
        _ = Task.Run(async () =>
        {
            var delay = TimeSpan.FromSeconds(1);
            while (!_cts.IsCancellationRequested)
            {
                try { await ConnectOnceAsync(); return; }
                catch (Exception ex)
                {
                    Log?.Invoke($"Lidhja me serverin dështoi: {ex.GetType().Name}: {ex.Message}");
                    LastError = "Serveri s'arrihet: " + ex.Message;
                    try { SetStatus(AgentStatus.Offline); }
                    catch (Exception statusEx) { Log?.Invoke($"Njoftimi i gjendjes dështoi: {statusEx.Message}"); }
                    // The continuation swallows the cancellation exception, so a cancelled wait
                    // falls back to the while check instead of faulting the task.
                    await Task.Delay(delay, _cts.Token).ContinueWith(_ => { });
                    delay = TimeSpan.FromSeconds(Math.Min(30, delay.TotalSeconds * 2));
                }
            }
        });
        await Task.CompletedTask;
    }

    async Task ConnectOnceAsync()
    {
        // Registration comes first because the token request signs with the DeviceId that
        // registration stores.
        await EnsureRegisteredAsync();
        await RefreshTokenAsync();

        // The token provider runs on every connect and reconnect, so an expiring token is renewed
        // before the hub uses it.
        _hub = new HubConnectionBuilder()
            .WithUrl(new Uri(new Uri(_opt.ServerUrl), "/hub"), o =>
                o.AccessTokenProvider = async () => { await RefreshTokenAsync(); return _token!; })
            .WithAutomaticReconnect(new ForeverRetry())
            .Build();

        // Fire-and-forget, so a session that lasts minutes does not block the hub's message
        // handler.
        _hub.On<IncomingSession>("IncomingSession", inc => { _ = HandleIncomingAsync(inc); });
        _hub.On<string>("Revoked", async reason =>
        {
            Log?.Invoke($"{DateTime.Now:HH:mm:ss.fff} Revokim nga administratori: {reason}");
            UnattendedEnabled = false;
            OrganizationName = null;
            Revoked?.Invoke(reason);
            // Only an unattended session is ended on revocation; a support session keeps running.
            if (ActiveSession is { Ticket.Mode: "unattended" } ua) await ua.EndAsync(reason);
            Changed?.Invoke();
        });

        _hub.Reconnecting += _ => { SetStatus(AgentStatus.Connecting); return Task.CompletedTask; };
        _hub.Reconnected += _ => { SetStatus(AgentStatus.Online); return Task.CompletedTask; };
        _hub.Closed += _ => { SetStatus(AgentStatus.Offline); return Task.CompletedTask; };

        await _hub.StartAsync(_cts.Token);
        // The first heartbeat fires after 30 s and then every 30 s, and it is sent only while the
        // hub is connected.
        _heartbeat = new System.Threading.Timer(_ =>
        {
            if (_hub?.State == HubConnectionState.Connected)
                _ = _hub.InvokeAsync("Heartbeat");
        }, null, 30_000, 30_000);
        LastError = null;
        SetStatus(AgentStatus.Online);
    }

    async Task EnsureRegisteredAsync()
    {
        // A stored registration counts only for the same server URL, so pointing at another server
        // registers again.
        if (_id.IsRegisteredWith(_opt.ServerUrl)) return;
        var ch = (await _http.GetFromJsonAsync<DeviceChallenge>("/api/devices/challenge", _cts.Token))!;
        var reg = new DeviceRegisterRequest(
            _id.Certificate.RawData, _opt.DeviceName, Environment.OSVersion.VersionString,
            _opt.AppVersion, ch.Nonce, _id.Sign("PDR-REGISTER|" + ch.Nonce));
        var resp = await _http.PostAsJsonAsync("/api/devices/register", reg, _cts.Token);
        resp.EnsureSuccessStatusCode();
        var done = (await resp.Content.ReadFromJsonAsync<DeviceRegisterResponse>())!;
        _id.SetRegistration(done.DeviceId, done.ServerTicketKeyPem, _opt.ServerUrl);
        Changed?.Invoke();
    }

    async Task RefreshTokenAsync()
    {
        // The cached token is reused until 120 s before expiry; with ExpiresAt 10000 a refresh
        // happens from 9880 on.
        if (_token != null && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < _tokenExpires - 120) return;
        var ch = (await _http.GetFromJsonAsync<DeviceChallenge>("/api/devices/challenge", _cts.Token))!;
        var req = new DeviceTokenRequest(_id.DeviceId, ch.Nonce,
            _id.Sign("PDR-TOKEN|" + _id.DeviceId + "|" + ch.Nonce), _opt.DeviceName, _opt.AppVersion);
        var resp = await _http.PostAsJsonAsync("/api/devices/token", req, _cts.Token);
        resp.EnsureSuccessStatusCode();
        if (resp.Headers.Date is { } serverNow)
        {
            // Positive when the server clock is ahead. The value is later handed to
            // HostSessionOptions, and the 30 s threshold only triggers a log line.
            ServerClockOffset = serverNow - DateTimeOffset.UtcNow;
            if (Math.Abs(ServerClockOffset.TotalSeconds) > 30)
            Log?.Invoke($"Ora e këtij kompjuteri ndryshon nga ajo e serverit me {ServerClockOffset.TotalSeconds:0} s; biletat kontrollohen me orën e serverit.");
        }
        var res = (await resp.Content.ReadFromJsonAsync<DeviceTokenResponse>())!;
        _token = res.Token;
        _tokenExpires = res.ExpiresAt;
        // Each token response also carries the current unattended flag and organization, so every
        // refresh updates them.
        UnattendedEnabled = res.UnattendedEnabled;
        OrganizationName = res.OrgName;
        Changed?.Invoke();
    }

    /// <summary>Regjistron pajisjen në një organizatë me kodin e aktivizimit.</summary>
    public async Task<string> EnrollAsync(string code)
    {
        // The first refresh only ensures a valid bearer token for the enroll call itself.
        await RefreshTokenAsync();
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/devices/enroll")
        { Content = JsonContent.Create(new EnrollRequest(code)) };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(
                (await resp.Content.ReadAsStringAsync()).Contains("skaduar")
                    ? "Kodi është i pavlefshëm ose ka skaduar." : "Aktivizimi dështoi.");
        var done = await resp.Content.ReadFromJsonAsync<EnrollResponse>();
        // Clearing the token forces a real refresh, so UnattendedEnabled and OrganizationName
        // reflect the new enrollment.
        _token = null;
        await RefreshTokenAsync();
        return done!.OrgName;
    }

    /// <summary>Largon pajisjen nga organizata dhe mbyll sesionin pa pranim, nëse ka.</summary>
    public async Task UnenrollAsync()
    {
        await RefreshTokenAsync();
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/devices/unenroll");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
        (await _http.SendAsync(req)).EnsureSuccessStatusCode();
        // Same forced refresh as in EnrollAsync, so UnattendedEnabled is read from the server
        // before the unattended session is closed.
        _token = null;
        await RefreshTokenAsync();
        if (ActiveSession is { Ticket.Mode: "unattended" } ua) await ua.EndAsync("Qasja pa pranim u çaktivizua.");
    }

    // ---------- sesionet hyrëse ----------

    /// <summary>Pranon një sesion hyrës: lidhje paralele përmes relay-t dhe, nëse lejohet, drejtpërdrejt.</summary>
    async Task HandleIncomingAsync(IncomingSession inc)
    {
        // Mode checks run before the gate, so a declined request never waits on a running session.
        if (inc.Mode == "support" && !_opt.SupportEnabled)
        {
            await Decline(inc, "Kjo pajisje pranon vetëm qasje pa pranim."); return;
        }
        if (inc.Mode == "unattended" && !UnattendedEnabled)
        {
            await Decline(inc, "Qasja pa pranim s'është aktive në këtë pajisje."); return;
        }
        // Waits at most 3 s for a running session to free the gate before declining.
        bool got = await _sessionGate.WaitAsync(TimeSpan.FromSeconds(3));
        if (!got) { await Decline(inc, "Një sesion tjetër është aktiv në këtë kompjuter."); return; }
        Connector.DirectListener? listener = null;
        var acceptCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        try
        {
            // A listener that fails to start leaves only the relay path.
            try { if (_opt.AllowDirect) listener = new Connector.DirectListener(); } catch { listener = null; }

            // Direct candidates go to the server with ReportReady; an empty array means relay
            // only.
            await _hub!.InvokeAsync("ReportReady", new SessionReady(inc.SessionId, listener?.Candidates ?? Array.Empty<string>()));

            // Disposed when this method returns, which is after the session has completed.
            using var serverKey = _id.ServerTicketKey();
            var opts = new HostSessionOptions
            {
                Identity = _id.Certificate,
                DeviceId = _id.DeviceId,
                ServerKey = serverKey,
                CurrentPassword = () => TemporaryPassword,
                ConfirmIncoming = PromptUser == null ? null : ConfirmOrResume,
                UnattendedEnabled = UnattendedEnabled,
                CanSendCtrlAltDel = OnCtrlAltDel != null,
                ServerClockOffset = ServerClockOffset,
                OnCtrlAltDel = OnCtrlAltDel,
                OnRestartRequested = OnRestartRequested,
                Log = Log,
            };

            // One relay attempt plus, when a listener exists, three direct accepts, so at most
            // four racing tasks.
            var attempts = new List<Task<(HostSession?, string)>>();
            attempts.Add(Race("relay", ct => Connector.ConnectRelayAsync(inc.RelayHost, inc.RelayPort, inc.HostRelayToken, _opt.RelayTls, ct)));
            if (listener != null)
                for (var i = 0; i < 3; i++) attempts.Add(Race("direct", listener.AcceptAsync));

            HostSession? session = null;
            string transport = "";

            // Each attempt yields (null, name) on any failure and disposes its half-opened stream,
            // so a failure never ends the race early.
            Task<(HostSession?, string)> Race(string name, Func<CancellationToken, Task<Stream>> open) => Task.Run<(HostSession?, string)>(async () =>
            {
                Stream? stream = null;
                try
                {
                    stream = await open(acceptCts.Token);
                    return (await HostSession.AcceptAsync(stream, opts, acceptCts.Token), name);
                }
                catch (Exception ex)
                {
                    if (!acceptCts.IsCancellationRequested) Log?.Invoke($"Rruga {name} dështoi: {ex.GetType().Name} {ex.Message}");
                    stream?.Dispose();
                    return (null, name);
                }
            });

            using (var giveUp = new CancellationTokenSource(TimeSpan.FromSeconds(120)))
            {
                acceptCts.CancelAfter(TimeSpan.FromSeconds(120)); // rrugët që s'lidhen mbarojnë me afatin
                // Failed attempts are removed and the next to finish is awaited. The loop ends on
                // the first non-null session or when every attempt has failed, for example after
                // acceptCts cancels them at 120 s.
                while (attempts.Count > 0 && session == null && !giveUp.IsCancellationRequested)
                {
                    var done = await Task.WhenAny(attempts);
                    attempts.Remove(done);
                    (session, transport) = await done;
                }
            }

            // Cancelling stops the losing attempts, and the listener is disposed so no more direct
            // connections are accepted.
            acceptCts.Cancel();
            listener?.Dispose();
            listener = null;
            // Any loser that still finished a handshake has its extra session disposed once all
            // attempts settle.
            _ = Task.WhenAll(attempts).ContinueWith(t =>
            {
                foreach (var a in attempts) if (a.IsCompletedSuccessfully) a.Result.Item1?.DisposeAsync();
            });

            if (session == null)
            {
                await Report("ReportEnded", new SessionEndedReport(inc.SessionId, "Lidhja s'u vendos ose u refuzua.", 0, 0));
                return;
            }
            ActiveSession = session;
            ActiveTransport = transport;

            // Clipboard and file traffic are checked against session.Granted on each use, so
            // permissions granted mid-session take effect.
            using var clipboard = new ClipboardSync(session.Mux, isViewer: false,
                allowed: () => session.Granted.Contains("clipboard"), session.ClipboardMode,
                notice: m => Notice?.Invoke(m));
            using var files = new FileTransfers(session.Mux, false,
                () => session.Granted.Contains("files"),
                t =>
                {
                    if (t.State is "done" or "cancelled" or "error")
                        Notice?.Invoke("Fajlli «" + t.Name + "»: " + (t.State == "done" ? "u mor te Shkarkimet » NorvoRio Connect" : t.State == "cancelled" ? "u anulua" : "dështoi"));
                }, null);
            session.ClipboardModeChangedByViewer += clipboard.SetMode;
            // Routes each incoming data message to the clipboard or file handler by channel; other
            // channels are ignored.
            session.OnDataChannel = async (ch, type, data) =>
            {
                if (ch == Channel.Clipboard) await clipboard.OnMessageAsync(type, data);
                else if (ch == Channel.Files) await files.OnMessageAsync(type, data);
            };

            await Report("ReportStarted", new SessionStartedReport(inc.SessionId, transport));
            SessionStarted?.Invoke(session);
            Changed?.Invoke();

            await session.Completion;
            // An explicit end reason wins. Otherwise a multiplexer error becomes the reason, and a
            // plain close gets a generic text.
            var reason = session.EndReason ?? (session.Mux.Error != null
                ? "Lidhja u ndërpre: " + session.Mux.Error.Message : "Sesioni u mbyll.");
            await session.DisposeAsync();
            await Report("ReportEnded", new SessionEndedReport(
                inc.SessionId, reason, session.Mux.BytesSent, session.Mux.BytesReceived));
            ActiveSession = null;
            ActiveTransport = null;
            SessionEnded?.Invoke(session, reason);
            // pas një ndërprerjeje të lidhjes, i njëjti teknik mund të rikthehet brenda afatit pa kod të ri
            if (inc.Mode == "support")
            {
                // A grant is kept only when a support session dropped on a connection error with
                // no explicit end. Any other support end regenerates the password at once, while
                // unattended sessions leave it unchanged.
                if (session.EndReason == null && session.Mux.Error != null && session.Ticket is { } tk)
                {
                    _resume = new ResumeGrant(tk.TechnicianId, tk.ViewerCertHash,
                        session.Granted.ToArray(), DateTime.UtcNow + ResumeWindow);
                    _resumeExpiry?.Dispose();
                    _resumeExpiry = new System.Threading.Timer(_ =>
                    {
                        // Exchange clears the grant atomically, so the password is regenerated
                        // only if the grant was still unused when the window ran out.
                        if (Interlocked.Exchange(ref _resume, null) != null) RegeneratePassword();
                    }, null, ResumeWindow, Timeout.InfiniteTimeSpan);
                }
                else RegeneratePassword();
            }
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Log?.Invoke($"Sesioni dështoi: {ex.Message}");
        }
        finally
        {
            // Runs on every path after the gate was taken, so early returns and exceptions still
            // free it for the next session.
            listener?.Dispose();
            acceptCts.Dispose();
            _sessionGate.Release();
        }
    }

    /// <summary>
    /// Failures are ignored, since a declined session has nothing left to clean up.
    /// </summary>
    async Task Decline(IncomingSession inc, string reason)
    {
        try { await _hub!.InvokeAsync("ReportDeclined", inc.SessionId, reason); } catch { }
    }

    /// <summary>
    /// Reporting is best-effort; a hub failure must not abort session setup or teardown.
    /// </summary>
    async Task Report(string method, object arg)
    {
        try { await _hub!.InvokeAsync(method, arg); } catch { }
    }

    void SetStatus(AgentStatus s)
    {
        Status = s;
        Changed?.Invoke();
    }

    /// <summary>
    /// Cancels first so the reconnect loop and pending accepts stop, then ends any session before
    /// closing the hub and HTTP client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _heartbeat?.Dispose();
        if (ActiveSession != null) await ActiveSession.EndAsync("NorvoRio Connect u mbyll te klienti.");
        if (_hub != null) await _hub.DisposeAsync();
        _http.Dispose();
    }

    // ---------- rikthimi i sesionit pas ndërprerjes ----------

    sealed record ResumeGrant(string TechnicianId, string ViewerCertHash, string[] Granted, DateTime Until);
    /// <summary>
    /// Set after a dropped support session and cleared by the expiry timer below.
    /// </summary>
    ResumeGrant? _resume;
    System.Threading.Timer? _resumeExpiry;
    /// <summary>
    /// Both the grant's Until and the expiry timer use this 90-second window.
    /// </summary>
    static readonly TimeSpan ResumeWindow = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Never returns null, so hub reconnects never stop. Delays grow as 1, 3, 5 … 29 s and stay at
    /// 30 s from the 16th retry on.
    /// </summary>
    sealed class ForeverRetry : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext c) =>
            TimeSpan.FromSeconds(Math.Min(30, 1 + c.PreviousRetryCount * 2));
    }
}
