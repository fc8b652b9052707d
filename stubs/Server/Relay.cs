// Stand-in for the NorvoRio Remote relay: pairs the two sides of a session by token and copies bytes both ways.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Server;

public sealed class Relay(string host, int port) : IHostedService
{
    sealed class Pair
    {
        public readonly TaskCompletionSource<Stream> Host = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<Stream> Viewer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly DateTimeOffset Created = DateTimeOffset.UtcNow;
    }

    readonly ConcurrentDictionary<string, (Pair Pair, bool IsHost)> _tokens = new();
    readonly CancellationTokenSource _cts = new();
    TcpListener? _listener;

    public string Host => host;
    public int Port { get; private set; }

    public void Add(string hostToken, string viewerToken)
    {
        foreach (var old in _tokens.Where(t => t.Value.Pair.Created < DateTimeOffset.UtcNow.AddMinutes(-10)))
            _tokens.TryRemove(old.Key, out _);
        var pair = new Pair();
        _tokens[hostToken] = (pair, true);
        _tokens[viewerToken] = (pair, false);
    }

    public Task StartAsync(CancellationToken ct)
    {
        try
        {
            _listener = new TcpListener(IPAddress.IPv6Any, port);
            _listener.Server.DualMode = true;
            _listener.Start();
        }
        catch (SocketException)
        {
            _listener?.Dispose();
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
        }
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync(_listener);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        _cts.Cancel();
        _listener?.Stop();
        return Task.CompletedTask;
    }

    async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_cts.IsCancellationRequested)
        {
            Socket socket;
            try { socket = await listener.AcceptSocketAsync(_cts.Token); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            socket.NoDelay = true;
            _ = HandleAsync(new NetworkStream(socket, true));
        }
    }

    async Task HandleAsync(NetworkStream stream)
    {
        Stream? peer = null;
        try
        {
            var token = await ReadTokenAsync(stream);
            if (token == null || !_tokens.TryRemove(token, out var entry)) { stream.Dispose(); return; }
            var (mine, other) = entry.IsHost ? (entry.Pair.Host, entry.Pair.Viewer) : (entry.Pair.Viewer, entry.Pair.Host);
            mine.TrySetResult(stream);
            try { peer = await other.Task.WaitAsync(TimeSpan.FromMinutes(2), _cts.Token); }
            catch { stream.Dispose(); return; }
            if (!entry.IsHost) return; // the host side's task copies for both
            var up = stream.CopyToAsync(peer, _cts.Token);
            var down = peer.CopyToAsync(stream, _cts.Token);
            await Task.WhenAny(up, down);
        }
        catch { }
        stream.Dispose();
        peer?.Dispose();
    }

    async Task<string?> ReadTokenAsync(Stream stream)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var line = new StringBuilder();
        var one = new byte[1];
        while (line.Length <= 256)
        {
            if (await stream.ReadAsync(one, timeout.Token) == 0) return null;
            if (one[0] == '\n') return line.ToString().TrimEnd('\r');
            line.Append((char)one[0]);
        }
        return null;
    }
}
