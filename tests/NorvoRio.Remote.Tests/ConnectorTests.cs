/*
 * Checks Connector.RaceAsync, which tries several legs and returns a link for the first stream to
 * open, or null when none opens within the overall timeout.
 */
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Tests;

public class ConnectorTests
{
    [Fact]
    public async Task First_leg_wins_and_late_stream_is_disposed()
    {
        // The relay leg opens only at 300 ms, after the direct one, and its losing stream must
        // then be disposed, seen as CanRead turning false.
        var late = new MemoryStream();
        var link = await Connector.RaceAsync([
            ("relay", "r", TimeSpan.Zero, async _ => { await Task.Delay(300); return late; }),
            ("direct", "d", TimeSpan.FromMilliseconds(50), _ => Task.FromResult<Stream>(new MemoryStream())),
        ], TimeSpan.FromSeconds(5), default);
        Assert.Equal("direct", link!.Transport);
        await Support.Until(() => !late.CanRead);
    }

    [Fact]
    public async Task None_in_time_gives_null()
    {
        // Task.Delay(-1) waits until cancelled, so only the 200 ms limit can end this race, with
        // null.
        var link = await Connector.RaceAsync([("direct", "d", TimeSpan.Zero, async ct => { await Task.Delay(-1, ct); return Stream.Null; })],
            TimeSpan.FromMilliseconds(200), default);
        Assert.Null(link);
    }
}
