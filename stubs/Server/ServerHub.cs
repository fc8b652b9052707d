// Stand-in for the NorvoRio Remote server: the session hub for devices and technicians.
using Microsoft.AspNetCore.SignalR;
using NorvoRio.Remote.Core.Api;
using NorvoRio.Remote.Core.Security;

namespace Server;

public sealed class ServerHub(Store store, Relay relay) : Hub
{
    Device? CallerDevice => Context.Items.TryGetValue("device", out var d) ? d as Device : null;
    User? CallerUser => Context.Items.TryGetValue("user", out var u) ? u as User : null;

    public override Task OnConnectedAsync()
    {
        var token = Context.GetHttpContext() is { } http ? StubServer.Bearer(http, true) : null;
        lock (store.Gate)
        {
            if (store.Find(store.DeviceTokens, token, store.Devices) is { } d)
            {
                Context.Items["device"] = d;
                store.Online[d.Id] = Context.ConnectionId;
            }
            else if (store.Find(store.AccessTokens, token, store.Users) is { } u) Context.Items["user"] = u;
            else throw new HubException("Token-i s'është i vlefshëm.");
        }
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (CallerDevice is { } d)
            lock (store.Gate)
                if (store.Online.TryGetValue(d.Id, out var c) && c == Context.ConnectionId) store.Online.Remove(d.Id);
        return base.OnDisconnectedAsync(exception);
    }

    public void Heartbeat() { }

    public async Task<string> RequestSession(string deviceId, string mode, string viewerCertHash)
    {
        var user = CallerUser ?? throw new HubException("Vetëm teknikët mund të kërkojnë sesione.");
        if (mode is not ("support" or "unattended")) throw new HubException("Mënyrë e panjohur sesioni.");
        deviceId = deviceId.Replace(" ", "");
        Session s;
        string? conn;
        lock (store.Gate)
        {
            if (!store.Devices.TryGetValue(deviceId, out var d) || !store.Online.TryGetValue(deviceId, out conn))
                throw new HubException("Pajisja s'është në linjë.");
            if (mode == "unattended" && (d.OrgId != user.OrgId || !d.Unattended))
                throw new HubException("Qasja pa pranim s'lejohet për këtë pajisje.");
            s = new Session(Guid.NewGuid().ToString("N"), deviceId, mode, user.Id, Context.ConnectionId,
                viewerCertHash, Store.NewToken(), Store.NewToken());
            store.Sessions[s.Id] = s;
        }
        relay.Add(s.HostToken, s.ViewerToken);
        Console.WriteLine($"Sesioni {s.Id}: kërkesë nga {user.Email} për pajisjen {deviceId} ({mode})");
        await Clients.Client(conn).SendAsync("IncomingSession", new IncomingSession(s.Id, mode, relay.Host, relay.Port, s.HostToken));
        return s.Id;
    }

    Session? DeviceSession(string sessionId)
    {
        lock (store.Gate)
            return CallerDevice is { } d && store.Sessions.TryGetValue(sessionId, out var s) && s.DeviceId == d.Id ? s : null;
    }

    public async Task ReportReady(SessionReady ready)
    {
        if (DeviceSession(ready.SessionId) is not { } s) return;
        SessionOffer offer;
        lock (store.Gate)
        {
            var d = store.Devices[s.DeviceId];
            var u = store.Users[s.UserId];
            var ticket = new SessionTicket(s.Id, d.Id, s.Mode, u.Id, u.Name, s.ViewerCertHash, ["clipboard", "files"],
                Store.Now.ToUnixTimeSeconds() + 120).Sign(store.TicketKey);
            offer = new SessionOffer(s.Id, s.Mode, d.Name, ready.Candidates ?? [], relay.Host, relay.Port, s.ViewerToken,
                SessionTicket.B64(SecureChannel.Hash(d.Cert)), ticket);
        }
        Console.WriteLine($"Sesioni {s.Id}: pajisja është gati ({offer.Candidates.Length} adresa direkte)");
        await Clients.Client(s.TechConnection).SendAsync("SessionOffer", offer);
    }

    public async Task ReportDeclined(string sessionId, string reason)
    {
        if (DeviceSession(sessionId) is not { } s) return;
        lock (store.Gate) store.Sessions.Remove(s.Id);
        Console.WriteLine($"Sesioni {s.Id}: u refuzua: {reason}");
        await Clients.Client(s.TechConnection).SendAsync("SessionFailed", new SessionFailed(s.Id, reason));
    }

    string? Who(string sessionId)
    {
        lock (store.Gate)
        {
            if (!store.Sessions.TryGetValue(sessionId, out var s)) return null;
            if (CallerDevice?.Id == s.DeviceId) return "pajisja";
            return CallerUser?.Id == s.UserId ? "tekniku" : null;
        }
    }

    public void ReportStarted(SessionStartedReport r)
    {
        if (Who(r.SessionId) is { } who) Console.WriteLine($"Sesioni {r.SessionId}: nisi ({who}, {r.Transport})");
    }

    public void ReportEnded(SessionEndedReport r)
    {
        if (Who(r.SessionId) is { } who)
            Console.WriteLine($"Sesioni {r.SessionId}: përfundoi ({who}): {r.Reason}; dërguar {r.BytesSent} B, marrë {r.BytesReceived} B");
    }
}
