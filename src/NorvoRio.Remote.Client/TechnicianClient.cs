/*
 * Signs a technician in against the device service over HTTP and keeps a short-lived access token
 * plus a refresh token, which is stored on disk encrypted with current-user data protection.
 * Authorized calls are retried once after a refresh when the server answers 401. Each successful
 * sign-in path goes through AcceptTokens, which also starts the SignalR hub that brokers sessions.
 * ConnectAsync asks the hub for a session and waits for the device's offer pushed back through the
 * hub. It then races direct and relay transports and runs the viewer handshake over whichever
 * stream wins, pinning the host certificate named in the offer.
 */
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using NorvoRio.Remote.Core.Api;
using NorvoRio.Remote.Core.Transport;
using NorvoRio.Remote.Core.Viewing;

namespace NorvoRio.Remote.Client;

/// <summary>
/// Client-side face of the device service: identity, accounts, the session hub, and opening
/// a viewer connection to another device.
/// </summary>
public sealed class TechnicianClient : IAsyncDisposable
{
    private readonly HttpClient _http;
    private readonly string _serverUrl;
    private readonly StorageScope _storage;

    private string? _access;
    private string? _refresh;
    private HubConnection? _hub;
    /// <summary>
    /// Waiters for a session offer, keyed by session id; both the hub handlers and ConnectAsync use
    /// GetOrAdd, so whichever side arrives first creates the entry and the other finds it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<SessionOffer>> _pending = new();
    /// <summary>
    /// Serializes token refreshes so concurrent 401 retries do not each spend the same refresh
    /// token.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public Identity ViewerIdentity { get; }
    /// <summary>
    /// Passed to the relay connector; defaults to true and can only be set at construction.
    /// </summary>
    public bool RelayTls { get; init; } = true;

    public event Action? Changed;

    public TechnicianClient(string serverUrl, StorageScope storage)
    {
        _serverUrl = serverUrl;
        _storage = storage;
        // Every HTTP call, including login and refresh, is bounded by this 20 second timeout.
        _http = new HttpClient { BaseAddress = new Uri(serverUrl), Timeout = TimeSpan.FromSeconds(20) };
        // The viewer certificate is loaded from storage or created once, so its hash stays stable
        // across runs and can be sent with each session request.
        ViewerIdentity = Identity.LoadOrCreate(storage, "viewer");
        // Restores a previously saved refresh token so TryResumeAsync can sign in silently; it
        // stays null if the file is missing or cannot be decrypted.
        _refresh = LoadRefresh();
    }

    public UserInfo? User { get; private set; }

    public string Language
    {
        set
        {
            // Any value other than "en" selects "sq", so the header always carries exactly one of
            // the two languages.
            _http.DefaultRequestHeaders.AcceptLanguage.Clear();
            _http.DefaultRequestHeaders.AcceptLanguage.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue(value == "en" ? "en" : "sq"));
        }
    }

    // ───── accounts ─────

    public async Task<LoginResponse> LoginAsync(string email, string password)
    {
        var res = await _http.PostAsJsonAsync("/api/auth/login", new LoginRequest(email, password));
        // A 429 is turned into an error response with a fixed message rather than parsed, because
        // the server's throttling body is not a LoginResponse.
        if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return new LoginResponse("error", null, null, null, null, "Shumë prova. Prit një minutë.", null);
        var loginRes = (await res.Content.ReadFromJsonAsync<LoginResponse>())!;
        // Only the "ok" status carries tokens; other statuses, such as an MFA step, are returned
        // to the caller untouched.
        if (loginRes.Status == "ok") await AcceptTokens(loginRes);
        return loginRes;
    }

    public async Task<LoginResponse> RegisterAsync(string email, string name, string organization, string password)
    {
        var res = await _http.PostAsJsonAsync("/api/auth/register/start", new RegisterRequest(email, name, organization, password));
        if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return new LoginResponse("error", null, null, null, null, "Shumë llogari të reja nga ky rrjet. Provo pas një ore.", null);
        // Failures other than throttling also become an error response, so callers always get a
        // LoginResponse back rather than an exception.
        if (!res.IsSuccessStatusCode)
            return new LoginResponse("error", null, null, null, null, "Krijimi i llogarisë dështoi.", null);
        return (await res.Content.ReadFromJsonAsync<LoginResponse>())!;
    }

    public async Task<LoginResponse> RegisterVerifyAsync(string signupToken, string code)
    {
        var res = await _http.PostAsJsonAsync("/api/auth/register/verify", new RegisterVerifyRequest(signupToken, code));
        if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return new LoginResponse("error", null, null, null, null, "Shumë prova. Prit një minutë.", null);
        if (!res.IsSuccessStatusCode)
            return new LoginResponse("error", null, null, null, null, "Verifikimi dështoi.", null);
        var loginRes = (await res.Content.ReadFromJsonAsync<LoginResponse>())!;
        if (loginRes.Status == "ok") await AcceptTokens(loginRes);
        return loginRes;
    }

    /// <summary>A fresh code for the same pending address — no new account is created.</summary>
    public async Task<LoginResponse> RegisterResendAsync(string signupToken)
    {
        var res = await _http.PostAsJsonAsync("/api/auth/register/resend", new RegisterResendRequest(signupToken));
        if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return new LoginResponse("error", null, null, null, null, "Shumë kërkesa. Prit një minutë.", null);
        if (!res.IsSuccessStatusCode)
            return new LoginResponse("error", null, null, null, null, "Kodi i ri s'u dërgua.", null);
        return (await res.Content.ReadFromJsonAsync<LoginResponse>())!;
    }

    public async Task ChangePasswordAsync(string current, string next)
    {
        // The request is built by a factory because SendAuthorized may need to send it a second
        // time after a refresh.
        var res = await SendAuthorized(() => new HttpRequestMessage(HttpMethod.Post, "/api/auth/password")
        { Content = JsonContent.Create(new ChangePasswordRequest(current, next)) });
        if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            throw new InvalidOperationException("Shumë prova. Prit një minutë.");
        // The body is read as a string once because it is needed both for the error message and
        // for the rotated tokens on success.
        var body = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        {
            var msg = "Fjalëkalimi s'u ndryshua.";
            // Uses the server's "error" field when present; malformed or missing JSON keeps the
            // fixed fallback message.
            try { msg = JsonDocument.Parse(body).RootElement.GetProperty("error").GetString() ?? msg; } catch { }
            throw new InvalidOperationException(msg);
        }
        // Rotated — adopt the new session.
        await AcceptTokens(JsonSerializer.Deserialize<LoginResponse>(body, new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
    }

    public async Task<MfaSetupResponse?> MfaSetupAsync(string mfaToken)
    {
        // Setup reuses the verify request shape with an empty code; a non-success status yields
        // null instead of throwing.
        var res = await _http.PostAsJsonAsync("/api/auth/mfa/setup", new MfaVerifyRequest(mfaToken, ""));
        return res.IsSuccessStatusCode ? await res.Content.ReadFromJsonAsync<MfaSetupResponse>() : null;
    }

    public async Task<LoginResponse> MfaVerifyAsync(string mfaToken, string code)
    {
        var res = await _http.PostAsJsonAsync("/api/auth/mfa/verify", new MfaVerifyRequest(mfaToken, code));
        if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return new LoginResponse("error", null, null, null, null, "Shumë prova. Prit një minutë.", null);
        var loginRes = (await res.Content.ReadFromJsonAsync<LoginResponse>())!;
        if (loginRes.Status == "ok") await AcceptTokens(loginRes);
        return loginRes;
    }

    public async Task<bool> TryResumeAsync()
    {
        if (_refresh is null) return false;
        // Network or parsing failures during a silent resume are reported as "not resumed" rather
        // than thrown.
        try { return await RefreshAsync(); }
        catch { return false; }
    }

    private async Task<bool> RefreshAsync()
    {
        await _refreshLock.WaitAsync();
        try
        {
            // Checked again inside the lock because a caller that waited may find that an earlier
            // refresh already failed and cleared the token.
            if (_refresh is null) return false;
            var res = await _http.PostAsJsonAsync("/api/auth/refresh", new RefreshRequest(_refresh));
            // A rejected refresh ends the session locally: the stored token is deleted, the user
            // is cleared and listeners are notified.
            if (!res.IsSuccessStatusCode) { _refresh = null; SaveRefresh(null); User = null; Changed?.Invoke(); return false; }
            var r = (await res.Content.ReadFromJsonAsync<LoginResponse>())!;
            await AcceptTokens(r);
            return true;
        }
        finally { _refreshLock.Release(); }
    }

    private async Task AcceptTokens(LoginResponse res)
    {
        // Tokens are stored before the hub is started, so the hub's token provider already sees
        // the new access token on its first connect.
        _access = res.AccessToken;
        _refresh = res.RefreshToken;
        User = res.User;
        SaveRefresh(_refresh);
        await EnsureHubAsync();
        Changed?.Invoke();
    }

    public async Task LogoutAsync()
    {
        // Server-side logout is best effort; local state is cleared even if the request fails.
        if (_refresh is not null)
            try { await _http.PostAsJsonAsync("/api/auth/logout", new RefreshRequest(_refresh)); } catch { }
        _access = _refresh = null;
        User = null;
        SaveRefresh(null);
        // Disposing the hub sets it to null, so the next sign-in builds and starts a fresh
        // connection in EnsureHubAsync.
        if (_hub is not null) { await _hub.DisposeAsync(); _hub = null; }
        Changed?.Invoke();
    }

    // ───── API ─────

    private async Task<HttpResponseMessage> SendAuthorized(Func<HttpRequestMessage> make)
    {
        // At most two sends: the original and one retry after a successful refresh.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var req = make();
            // The token is read at each attempt, so the retry carries the access token that
            // RefreshAsync just installed.
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _access);
            var res = await _http.SendAsync(req);
            if (res.StatusCode != System.Net.HttpStatusCode.Unauthorized || attempt == 1) return res;
            // When the refresh fails, the original 401 response is returned for the caller to
            // handle.
            if (!await RefreshAsync()) return res;
        }
        throw new InvalidOperationException();
    }

    public async Task<T> GetAsync<T>(string path)
    {
        var res = await SendAuthorized(() => new HttpRequestMessage(HttpMethod.Get, path));
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<T>())!;
    }

    public async Task<JsonElement?> SendJsonAsync(HttpMethod method, string path, object? body)
    {
        var res = await SendAuthorized(() => new HttpRequestMessage(method, path)
        { Content = body is null ? null : JsonContent.Create(body) });
        var content = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        {
            var msg = "Veprimi dështoi.";
            try { msg = JsonDocument.Parse(content).RootElement.GetProperty("error").GetString() ?? msg; } catch { }
            // A 403 always shows the fixed permission message, overriding any server text.
            if (res.StatusCode == System.Net.HttpStatusCode.Forbidden) msg = "Nuk ke leje për këtë veprim.";
            throw new InvalidOperationException(msg);
        }
        // An empty body yields null; Clone detaches the element from the parsed document so it
        // stays usable on its own.
        return string.IsNullOrWhiteSpace(content) ? null : JsonDocument.Parse(content).RootElement.Clone();
    }

    // ───── session hub ─────

    private async Task EnsureHubAsync()
    {
        // Only one hub is created per sign-in; later token rotations reuse it through the token
        // provider.
        if (_hub is not null) return;
        _hub = new HubConnectionBuilder()
            .WithUrl(new Uri(new Uri(_serverUrl), "/hub"), o =>
            {
                // Read per call so a refresh never leaves the connection stale.
                o.AccessTokenProvider = () => Task.FromResult(_access);
            })
            .WithAutomaticReconnect()
            .Build();
        // An offer may arrive before ConnectAsync has registered its waiter, so the handler
        // creates the entry if needed and completes it.
        _hub.On<SessionOffer>("SessionOffer", o =>
        {
            _pending.GetOrAdd(o.SessionId, _ => new TaskCompletionSource<SessionOffer>(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(o);
        });
        // A failure for a session completes the same waiter with an exception, which
        // ConnectAsync's await rethrows.
        _hub.On<SessionFailed>("SessionFailed", f =>
        {
            _pending.GetOrAdd(f.SessionId, _ => new TaskCompletionSource<SessionOffer>(TaskCreationOptions.RunContinuationsAsynchronously))
                .TrySetException(new ViewerAuthException(f.Reason));
        });
        await _hub.StartAsync();
    }

    /// <summary>
    /// A live viewer session plus everything the caller needs to display it and tear it down.
    /// </summary>
    public sealed record OpenSession(ViewerConnection Connection, string SessionId, string Transport, string DeviceName, string Mode);

    /// <summary>
    /// Ask the server to broker a session, then race direct TCP dials against the relay —
    /// a reachable candidate goes direct, otherwise the relay carries it. Both legs speak the same
    /// protocol and the same pinned channel.
    /// </summary>
    public async Task<OpenSession> ConnectAsync(string deviceId, string? password, bool forceRelay,
        IProgress<string>? progress, CancellationToken ct)
    {
        // With no connected hub, a refresh both re-authenticates and, through AcceptTokens,
        // creates and starts the hub if none exists.
        if (_hub is null || _hub.State != HubConnectionState.Connected)
        {
            if (!await RefreshAsync()) throw new ViewerAuthException("Hyr me llogarinë tënde para se të lidhesh.");
            // An existing hub may still be disconnected after a refresh, because EnsureHubAsync
            // returns early for it, so it is started here.
            if (_hub!.State != HubConnectionState.Connected) await _hub.StartAsync(ct);
        }

        progress?.Report("Po kërkohet pajisja…");
        // Supplying a password selects "support" mode; null selects "unattended".
        var requestMode = password is null ? "unattended" : "support";
        string sid;
        // The standard SignalR wrapper prefix is stripped from hub errors so only the server's own
        // message reaches the user.
        try { sid = await _hub.InvokeAsync<string>("RequestSession", deviceId, requestMode, ViewerIdentity.CertHash, ct); }
        catch (Microsoft.AspNetCore.SignalR.HubException hx)
        { throw new ViewerAuthException(hx.Message.Replace("An unexpected error occurred invoking 'RequestSession' on the server. HubException: ", "")); }
        // RunContinuationsAsynchronously keeps this method's continuation off the hub callback
        // thread that completes the task.
        var tcs = _pending.GetOrAdd(sid, _ => new TaskCompletionSource<SessionOffer>(TaskCreationOptions.RunContinuationsAsynchronously));
        SessionOffer offer;
        // Waits up to 30 seconds for the device's offer; the finally removes the waiter whether
        // the offer, a failure, a timeout or a cancellation ends the wait.
        try { progress?.Report("Po pritet përgjigja e pajisjes…"); offer = await tcs.Task.WaitAsync(TimeSpan.FromSeconds(30), ct); }
        catch (TimeoutException) { throw new ViewerAuthException("Pajisja s'u përgjigj në kohë."); }
        finally { _pending.TryRemove(sid, out _); }
        progress?.Report("Po vendoset lidhja…");

        // Every direct candidate at once; the relay joins after a delay unless it is the only leg.
        var legs = new List<(string Name, string Target, TimeSpan Delay, Func<CancellationToken, Task<Stream>> Connect)>();
        // Each direct candidate becomes its own leg with zero delay; forceRelay leaves only the
        // relay leg.
        if (!forceRelay)
            foreach (var c in offer.Candidates)
                legs.Add(("direct", c, TimeSpan.Zero, t => Connector.ConnectDirectAsync(c, t)));
        // Example: with two candidates there are three legs, and the relay starts after
        // Connector.RelayDelay; with no candidates or forceRelay, the relay starts at once.
        legs.Add((
            "relay", offer.RelayHost,
            forceRelay || offer.Candidates.Length == 0 ? TimeSpan.Zero : Connector.RelayDelay,
            t => Connector.ConnectRelayAsync(offer.RelayHost, offer.RelayPort, offer.ViewerRelayToken, RelayTls, t)));

        // The whole race is bounded by 20 seconds; a null result means no leg produced a stream.
        var link = await Connector.RaceAsync(legs, TimeSpan.FromSeconds(20), ct)
                   ?? throw new ViewerAuthException("S'u arrit lidhja me pajisjen, as direkt as përmes relay-t.");

        // Trust comes from the pinned host certificate and the ticket, not the socket — so a fraudulent relay
        // fails the handshake exactly like a wrong password.
        progress?.Report(password is not null ? "Po pritet që klienti ta pranojë…" : "Po autentikohet…");
        // The host certificate hash arrives base64url-encoded and is decoded to raw bytes for
        // pinning in the handshake.
        var pinnedHash = Base64Url.DecodeFromChars(offer.HostCertHash);
        var conn = await ViewerConnection.ConnectAsync(
            link.Stream, ViewerIdentity.Certificate, offer.Ticket, password, pinnedHash, ct);
        // Reporting the start is best effort; a failed report does not tear down a connection that
        // is already established.
        try { await _hub.InvokeAsync("ReportStarted", new SessionStartedReport(sid, link.Transport), ct); } catch { }
        return new OpenSession(conn, sid, link.Transport, offer.DeviceName, offer.Mode);
    }

    public async Task ReportEndedAsync(string sessionId, string reason, long sent, long received)
    {
        try
        {
            // Without a hub there is nowhere to report, so the call does nothing; any hub error is
            // ignored as well.
            if (_hub is not null)
                await _hub.InvokeAsync("ReportEnded", new SessionEndedReport(sessionId, reason, sent, received));
        }
        catch { }
    }

    // ───── persistence ─────

    private string RefreshFile => Path.Combine(_storage.Folder, "session.bin");
    /// <summary>
    /// Any failure, such as a corrupt file or data protected under another user, yields null, which
    /// simply means no saved session.
    /// </summary>
    private string? LoadRefresh()
    {
        try
        {
            if (!File.Exists(RefreshFile)) return null;
            // Decryption uses the same current-user scope and null entropy as SaveRefresh, so only
            // the same OS user can read the token back.
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(RefreshFile), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }
    /// <summary>
    /// A null token deletes the file; write errors are ignored so a persistence failure never
    /// breaks the sign-in that triggered it.
    /// </summary>
    private void SaveRefresh(string? token)
    {
        try
        {
            if (token is null) { if (File.Exists(RefreshFile)) File.Delete(RefreshFile); return; }
            Directory.CreateDirectory(_storage.Folder);
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(token), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            File.WriteAllBytes(RefreshFile, protectedBytes);
        }
        catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // The hub is disposed before the HttpClient.
        if (_hub is not null) await _hub.DisposeAsync();
        _http.Dispose();
    }
}
