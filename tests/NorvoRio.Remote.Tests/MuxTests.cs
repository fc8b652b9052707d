/*
 * Tests the connection that multiplexes channels over one stream. It checks that frames keep their
 * order and their channel, that a control frame sent with TrySend gets ahead of bulk data already
 * queued, and that losing the peer sets an error and makes later sends fail.
 */
using System.Collections.Concurrent;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Tests;

public class MuxTests
{
    /// <summary>
    /// This receive handler drops every frame, for ends whose incoming data the test does not
    /// check.
    /// </summary>
    static readonly Func<Channel, byte, ReadOnlyMemory<byte>, Task> Ignore = (_, _, _) => Task.CompletedTask;

    [Fact]
    public async Task Frames_arrive_in_order()
    {
        var got = new ConcurrentQueue<(Channel, byte, byte[])>();
        var (a, b) = await Support.MuxPair(Ignore, (c, t, d) => { got.Enqueue((c, t, d.ToArray())); return Task.CompletedTask; });
        // Frame i carries type byte i and an i-byte payload, and even values go on Files while odd
        // values go on Clipboard. The receiver can therefore check the channel and the length of
        // each frame from its type alone.
        for (byte i = 0; i < 50; i++) await a.SendAsync(i % 2 == 0 ? Channel.Files : Channel.Clipboard, i, new byte[i]);
        await Support.Until(() => got.Count == 50);
        Assert.Equal(Enumerable.Range(0, 50), got.Select(f => (int)f.Item2));
        Assert.All(got, f => Assert.Equal((f.Item2 % 2 == 0 ? Channel.Files : Channel.Clipboard, f.Item2), (f.Item1, (byte)f.Item3.Length)));
        await a.DisposeAsync(); await b.DisposeAsync();
    }

    [Fact]
    public async Task Control_frame_overtakes_queued_bulk()
    {
        var (sa, sb) = await Support.TcpPair();
        var a = new MuxConnection(sa);
        a.Start(Ignore);
        // This queues 40 maximum-size bulk frames before the peer starts reading, so they back up
        // behind the socket.
        var bulk = Enumerable.Range(0, 40).Select(_ => a.SendAsync(Channel.Files, 1, new byte[MuxConnection.MaxPayload], SendPriority.PerStream).AsTask()).ToList();
        Assert.True(a.TrySend(Channel.Control, 9, [1]));
        var order = new ConcurrentQueue<byte>();
        var b = new MuxConnection(sb);
        b.Start((_, t, _) => { order.Enqueue(t); return Task.CompletedTask; });
        await Task.WhenAll(bulk);
        await Support.Until(() => order.Count == 41);
        // The control frame must arrive at one of the first 21 positions out of 41, even though it
        // was queued after all 40 bulk frames.
        Assert.InRange(order.ToList().IndexOf(9), 0, 20);
        await a.DisposeAsync(); await b.DisposeAsync();
    }

    [Fact]
    public async Task Dropped_peer_sets_error_and_sends_fail()
    {
        var (a, b) = await Support.MuxPair(Ignore, Ignore);
        await b.DisposeAsync();
        await a.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotNull(a.Error);
        // Only the side whose peer went away records an error. The side that was disposed
        // deliberately keeps a null error.
        Assert.Null(b.Error);
        await Assert.ThrowsAsync<IOException>(async () => await a.SendAsync(Channel.Files, 1, [1]));
        Assert.False(a.TrySend(Channel.Control, 1, []));
    }
}
