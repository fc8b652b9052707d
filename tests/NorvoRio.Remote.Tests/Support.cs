using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using NorvoRio.Remote.Client;
using NorvoRio.Remote.Core.Transport;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvoRio.Remote.Tests;

static class Support
{
    // HOME (Shkarkimet, çelësat e ProtectedData) dhe clipboard-i i zëvendësuar në një dosje të përkohshme
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Temp();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("CLIPBOARD_DIR", Path.Combine(home, "clipboard"));
    }

    public static string Temp() => Directory.CreateTempSubdirectory("norvorio-").FullName;
    public static StorageScope Scope() => new(Temp(), DataProtectionScope.CurrentUser);

    public static async Task<(Stream, Stream)> TcpPair()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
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
        for (var t = 0; t < ms && !done(); t += 20) await Task.Delay(20);
        Assert.True(done());
    }
}
