/*
 * Shared helpers for the tests. They start a stub server and read the verification codes it prints
 * to the console, create registered technicians and online agents, give each caller fresh
 * temporary storage, and build connected TCP and mux pairs. Poll-based waiting is also provided
 * here. Environment variables, the console capture and the cached server are all process-wide,
 * which is why parallel test runs are turned off.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using NorvoRio.Remote.Client;
using NorvoRio.Remote.Core.Transport;
using Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvoRio.Remote.Tests;

static class Support
{
    /// <summary>
    /// This buffer collects everything written to the console after Init redirects output to it.
    /// </summary>
    static readonly StringWriter Printed = new();
    /// <summary>
    /// The synchronized wrapper locks on itself, so when CodeFor locks this same object, no write
    /// can happen while the buffer is being read.
    /// </summary>
    static readonly TextWriter Captured = TextWriter.Synchronized(Printed);
    static Task<string>? _server;

    // HOME (Shkarkimet, çelësat e ProtectedData) dhe clipboard-i i zëvendësuar në një dosje të përkohshme;
    // konsola kapet që të lexohen kodet që shtyp serveri zëvendësues
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Temp();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("CLIPBOARD_DIR", Path.Combine(home, "clipboard"));
        Console.SetOut(Captured);
    }

    /// <summary>
    /// The first call starts the server and later calls reuse the same task. This works because
    /// tests never run in parallel.
    /// </summary>
    public static Task<string> Server() => _server ??= StartServer();

    public static async Task<string> StartServer(params string[] extra)
    {
        // Port 0 makes the system choose free ports for HTTP and the relay, and the real HTTP
        // address is read back from Urls after startup.
        var app = StubServer.Create(["--urls", "http://127.0.0.1:0", "--relay-port", "0", .. extra]);
        await app.StartAsync();
        return app.Urls.First();
    }

    public static string Email() => Guid.NewGuid().ToString("N")[..10] + "@prova.al";

    public static string CodeFor(string email)
    {
        // The last match is used, so the newest code printed for the email is returned. If no code
        // was printed, the index throws.
        lock (Captured)
            return Regex.Matches(Printed.ToString(), $"Kodi i verifikimit për {Regex.Escape(email)}: (\\d{{6}})")[^1].Groups[1].Value;
    }

    /// <summary>Një teknik i regjistruar dhe i hyrë, me organizatën e vet.</summary>
    public static async Task<TechnicianClient> Technician(string url, string? email = null, StorageScope? scope = null)
    {
        var t = new TechnicianClient(url, scope ?? Scope()) { RelayTls = false };
        email ??= Email();
        var start = await t.RegisterAsync(email, "Arta", "Firma " + email, "sekret123");
        // The verification code is taken from the server's console output, not from an email.
        Assert.Equal("ok", (await t.RegisterVerifyAsync(start.SignupToken!, CodeFor(email))).Status);
        return t;
    }

    public static async Task<DeviceAgent> Agent(string url, StorageScope? scope = null, bool support = true)
    {
        var agent = new DeviceAgent(new AgentOptions { ServerUrl = url, Storage = scope ?? Scope(), RelayTls = false, SupportEnabled = support });
        await agent.StartAsync();
        // This waits up to the 15-second default of Until and fails the test if the agent never
        // reaches Online.
        await Until(() => agent.Status == AgentStatus.Online);
        return agent;
    }

    public static async Task<string> ActivationCode(TechnicianClient t)
        => (await t.SendJsonAsync(HttpMethod.Post, "/api/org/codes", null))!.Value.GetProperty("code").GetString()!;

    public static string Temp() => Directory.CreateTempSubdirectory("norvorio-").FullName;
    /// <summary>
    /// Every call creates a new temporary folder, so separate calls never share stored identities.
    /// </summary>
    public static StorageScope Scope() => new(Temp(), DataProtectionScope.CurrentUser);

    public static async Task<(Stream, Stream)> TcpPair()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The client connection is started before the accept so that the two can complete
        // together. The listener is stopped after the single accept.
        var client = Connector.ConnectDirectAsync("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, default);
        var server = new NetworkStream(await listener.AcceptSocketAsync(), true);
        listener.Stop();
        return (await client, server);
    }

    public static async Task<(MuxConnection, MuxConnection)> MuxPair(
        Func<Channel, byte, ReadOnlyMemory<byte>, Task> a, Func<Channel, byte, ReadOnlyMemory<byte>, Task> b)
    {
        var (sa, sb) = await TcpPair();
        MuxConnection ma = new(sa), mb = new(sb);
        ma.Start(a);
        mb.Start(b);
        return (ma, mb);
    }

    public static async Task Until(Func<bool> done, int ms = 15000)
    {
        // This polls every 20 ms, so the default of 15000 ms allows at most 750 checks. The final
        // assert checks once more, so a condition that becomes true at the very end still passes.
        for (var t = 0; t < ms && !done(); t += 20) await Task.Delay(20);
        Assert.True(done());
    }
}
