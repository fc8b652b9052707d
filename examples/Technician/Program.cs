/*
 * A console for technicians. It reads its options, signs in again from a stored login or offers
 * register/login, and then runs one typed command per input line until input ends or the user
 * types quit. Account and device commands call TechnicianClient directly. A connect builds an
 * Active record through Join, and the send, mode, cad, restart and end commands need that record.
 * Each command runs inside a try, so a failure prints "Gabim:" with the message and the loop goes
 * on.
 */
using System.Text.Json;
using NorvoRio.Remote.Client;
using NorvoRio.Remote.Client.Clipboard;
using NorvoRio.Remote.Client.Files;
using NorvoRio.Remote.Core.Api;

// Konsola e teknikut: llogaria, organizata dhe një sesion me një pajisje.
const string Help = "Komandat: register EMAIL EMRI ORGANIZATA FJALËKALIMI · login EMAIL FJALËKALIMI · password I_VJETRI I_RIU · logout"
    + " · devices · code · revoke ID · connect ID [KODI] · connect-relay ID [KODI] · send SHTEGU · mode both|toRemote|fromRemote|off"
    + " · cad · restart [safe] · end · quit";
string? server = null;
var relayTls = true;
// Arguments are read in pairs, so a flag without a value is ignored, and so is any unknown flag.
// For example, "--server X --relay-tls off" gives relayTls false, and any other value keeps TLS
// on.
for (var i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--server": server = args[i + 1]; break;
        case "--relay-tls": relayTls = args[i + 1] != "off"; break;
        case "--profile": StorageScope.UserFolderName = args[i + 1]; break;
    }
// TryCreate fails on null, so a missing --server also prints the usage and exits with code 2.
if (!Uri.TryCreate(server, UriKind.Absolute, out _))
{
    Console.Error.WriteLine("Përdorimi: NorvoRio.Remote.Technician --server URL [--relay-tls on|off] [--profile EMRI]");
    return 2;
}

// server! holds because TryCreate succeeded above, and that cannot happen for null.
await using var client = new TechnicianClient(server!, StorageScope.User) { RelayTls = relayTls };
Console.WriteLine(await client.TryResumeAsync() ? $"Je brenda si {client.User?.Email}." : "Hyr me login ose krijo llogari me register.");
Console.WriteLine(Help);
// Holds at most one session. connect requires it to be null, and the end-of-session continuation
// in Join sets it back to null.
Active? active = null;

while (Console.ReadLine() is { } line)
{
    // Empty entries are dropped, so a blank line gives an empty array, FirstOrDefault returns
    // null, and case null does nothing.
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (a.FirstOrDefault())
        {
            case null: break;
            case "quit": return 0;
            // Each case checks its word count. A wrong count falls through to default, which
            // prints Help.
            case "register" when a.Length == 5:
                var reg = await client.RegisterAsync(a[1], a[2], a[3], a[4]);
                // An empty reply asks for a new code, a non-empty one is checked, and end of input
                // leaves the program with 0.
                while (reg.Status == "verify")
                {
                    Console.WriteLine("Shkruaj kodin që mori email-i (bosh: kod i ri):");
                    var code = Console.ReadLine()?.Trim();
                    if (code == null) return 0;
                    var token = reg.SignupToken!;
                    reg = code.Length == 0 ? await client.RegisterResendAsync(token) : await client.RegisterVerifyAsync(token, code);
                    // After an error the status goes back to "verify" with the same token, so the
                    // user can try again. Without this the loop would end and Report would show
                    // the error.
                    if (reg.Status == "error") { Console.WriteLine(reg.Error); reg = reg with { Status = "verify", SignupToken = token }; }
                }
                Report(reg);
                break;
            case "login" when a.Length == 3:
                var res = await client.LoginAsync(a[1], a[2]);
                // mfa_setup shows the secret first and then also takes the code step below. If
                // MfaSetupAsync returns null, the code is still asked for.
                if (res.Status == "mfa_setup" && await client.MfaSetupAsync(res.MfaToken!) is { } setup)
                    Console.WriteLine($"Shto në aplikacionin e kodeve sekretin {setup.Secret} ({setup.OtpauthUri}).");
                if (res.Status is "mfa" or "mfa_setup")
                {
                    Console.WriteLine("Kodi nga aplikacioni i kodeve:");
                    res = await client.MfaVerifyAsync(res.MfaToken!, Console.ReadLine()?.Trim() ?? "");
                }
                Report(res);
                break;
            case "password" when a.Length == 3: await client.ChangePasswordAsync(a[1], a[2]); Console.WriteLine("Fjalëkalimi u ndryshua."); break;
            case "logout": await client.LogoutAsync(); Console.WriteLine("Dole nga llogaria."); break;
            case "devices":
                // Expects a JSON array of objects with id, name and a boolean online. A missing
                // property throws and is printed by the catch.
                foreach (var d in (await client.GetAsync<JsonElement>("/api/devices")).EnumerateArray())
                    Console.WriteLine($"{d.GetProperty("id")}  {d.GetProperty("name")}  {(d.GetProperty("online").GetBoolean() ? "në linjë" : "jashtë linje")}");
                break;
            case "code": Console.WriteLine("Kodi i aktivizimit: " + (await client.SendJsonAsync(HttpMethod.Post, "/api/org/codes", null))?.GetProperty("code")); break;
            case "revoke" when a.Length == 2: await client.SendJsonAsync(HttpMethod.Post, $"/api/devices/{a[1]}/revoke", null); Console.WriteLine("Pajisja u hoq."); break;
            // The guard applies to both words. The key is optional because ElementAtOrDefault
            // gives null. A connect while a session is active prints Help.
            case "connect" or "connect-relay" when a.Length is 2 or 3 && active == null:
                var open = await client.ConnectAsync(a[1], a.ElementAtOrDefault(2), a[0] == "connect-relay",
                    new Progress<string>(Console.WriteLine), CancellationToken.None);
                active = Join(open);
                break;
            // The path is cut from the raw line after "send", so spaces inside it are kept.
            case "send" when a.Length >= 2 && active != null: active.Files.SendFiles([line[5..].Trim()]); break;
            case "mode" when a.Length == 2 && active != null:
                // The mode is first sent to the device and only then applied to the local
                // clipboard sync.
                await active.Open.Connection.SetClipboardModeAsync(a[1]);
                active.Clipboard.SetMode(a[1]);
                break;
            case "cad" when active != null:
                if (active.Open.Connection.CanSendCtrlAltDel) await active.Open.Connection.SendCtrlAltDelAsync();
                else Console.WriteLine("Pajisja s'pranon Ctrl+Alt+Del.");
                break;
            case "restart" when active != null: await active.Open.Connection.RequestRestartAsync(a.ElementAtOrDefault(1) == "safe"); break;
            case "end" when active != null: await active.Open.Connection.EndAsync("Tekniku e mbylli sesionin."); break;
            // "is" binds before &&, so "S'ka sesion aktiv." appears only for a session command
            // typed with no session.
            default: Console.WriteLine(active == null && a[0] is "send" or "mode" or "cad" or "restart" or "end" ? "S'ka sesion aktiv." : Help); break;
        }
    }
    catch (Exception ex) { Console.WriteLine("Gabim: " + ex.Message); }
}
return 0;

void Report(LoginResponse r) => Console.WriteLine(r.Status == "ok" ? $"Je brenda si {r.User?.Name} ({r.User?.OrgName})." : r.Error ?? r.Status);

// Lidh clipboard-in dhe fajllat me sesionin dhe raporton fundin e tij.
Active Join(TechnicianClient.OpenSession open)
{
    // Both helpers read conn.Granted on every check, so clipboard and file traffic depend on the
    // permissions the device granted.
    var conn = open.Connection;
    var s = new Active(open,
        new ClipboardSync(conn.Mux, isViewer: true, allowed: () => conn.Granted.Contains("clipboard"), conn.ClipboardMode, notice: Console.WriteLine),
        new FileTransfers(conn.Mux, true, () => conn.Granted.Contains("files"),
            t => Console.WriteLine($"Fajlli «{t.Name}»: {t.State} {t.Done}/{t.Size} B {t.Error}")));
    // Setting OnDataChannel releases the data-channel frames that MuxSession held back until now.
    conn.OnDataChannel = async (ch, type, data) =>
    {
        if (ch == NorvoRio.Remote.Core.Transport.Channel.Clipboard) await s.Clipboard.OnMessageAsync(type, data);
        else if (ch == NorvoRio.Remote.Core.Transport.Channel.Files) await s.Files.OnMessageAsync(type, data);
    };
    Console.WriteLine($"Lidhur me {open.DeviceName} ({open.Transport}, {open.Mode}); lejet: {string.Join(", ", conn.Granted)}");
    // Runs once the mux completes. If there is no EndReason, the mux error is used instead. It
    // disposes the helpers, clears active so a new connect works, and reports the byte counts.
    _ = conn.Completion.ContinueWith(async _ =>
    {
        var reason = conn.EndReason ?? "Lidhja u ndërpre: " + conn.Mux.Error?.Message;
        Console.WriteLine("Sesioni mbaroi: " + reason);
        s.Clipboard.Dispose();
        s.Files.Dispose();
        active = null;
        await client.ReportEndedAsync(open.SessionId, reason, conn.Mux.BytesSent, conn.Mux.BytesReceived);
    });
    return s;
}

sealed record Active(TechnicianClient.OpenSession Open, ClipboardSync Clipboard, FileTransfers Files);
