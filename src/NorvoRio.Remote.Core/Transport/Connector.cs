using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace NorvoRio.Remote.Core.Transport;

public sealed record Link(Stream Stream, string Transport);

/// <summary>Rrugët drejt palës: TCP direkt, ose përmes relay-t që çiften dy anët e sesionit.</summary>
public static class Connector
{
    /// <summary>Sa pret relay-i kur ka edhe rrugë direkte.</summary>
    public static readonly TimeSpan RelayDelay = TimeSpan.FromSeconds(1);

    /// <summary>TCP drejt "adresa:porta".</summary>
    public static async Task<Stream> ConnectDirectAsync(string target, CancellationToken ct)
    {
        var i = target.LastIndexOf(':');
        return await ConnectTcpAsync(target[..i], int.Parse(target[(i + 1)..]), ct);
    }

    /// <summary>TCP te relay-i, TLS kur <paramref name="tls"/>, pastaj token-i dhe '\n'.</summary>
    public static async Task<Stream> ConnectRelayAsync(string host, int port, string token, bool tls, CancellationToken ct)
    {
        var stream = await ConnectTcpAsync(host, port, ct);
        try
        {
            if (tls)
            {
                var ssl = new SslStream(stream, false);
                stream = ssl;
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
            }
            await stream.WriteAsync(Encoding.ASCII.GetBytes(token + "\n"), ct);
            await stream.FlushAsync(ct);
            return stream;
        }
        catch { await stream.DisposeAsync(); throw; }
    }

    static async Task<Stream> ConnectTcpAsync(string host, int port, CancellationToken ct)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try { await socket.ConnectAsync(host, port, ct); }
        catch { socket.Dispose(); throw; }
        return new NetworkStream(socket, true);
    }

    /// <summary>Çdo rrugë nis pas vonesës së saj; fiton e para që lidhet, të tjerat anulohen dhe rrjedhat e vonuara mbyllen.
    /// null kur s'lidhet asnjë në kohë.</summary>
    public static async Task<Link?> RaceAsync(
        IReadOnlyList<(string Name, string Target, TimeSpan Delay, Func<CancellationToken, Task<Stream>> Connect)> legs,
        TimeSpan timeout, CancellationToken ct)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        var won = new TaskCompletionSource<Link?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var all = legs.Select(async leg =>
        {
            try
            {
                await Task.Delay(leg.Delay, cts.Token);
                var s = await leg.Connect(cts.Token);
                if (!won.TrySetResult(new Link(s, leg.Name))) await s.DisposeAsync();
            }
            catch { }
        }).ToArray();
        _ = Task.WhenAll(all).ContinueWith(_ => won.TrySetResult(null));
        var link = await won.Task;
        cts.Cancel();
        ct.ThrowIfCancellationRequested();
        return link;
    }

    /// <summary>Pret lidhje direkte TCP në çdo adresë, në një portë të lirë.</summary>
    public sealed class DirectListener : IDisposable
    {
        readonly TcpListener _listener = new(IPAddress.Any, 0);

        public DirectListener()
        {
            _listener.Start();
            var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Candidates = Dns.GetHostAddresses(Dns.GetHostName())
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => $"{a}:{port}").Distinct().ToArray();
        }

        /// <summary>"adresa:porta" për çdo adresë IPv4 të këtij kompjuteri.</summary>
        public string[] Candidates { get; }

        public async Task<Stream> AcceptAsync(CancellationToken ct)
        {
            var socket = await _listener.AcceptSocketAsync(ct);
            socket.NoDelay = true;
            return new NetworkStream(socket, true);
        }

        public void Dispose() => _listener.Stop();
    }
}
