/*
 * Puts the device's ClipboardSync on one end of a mux pair and plays the other end by hand: every
 * frame the device sends is queued in _got, and the test injects offers and file-read requests
 * itself. The clipboard is the folder named by CLIPBOARD_DIR, so writing text.txt, image.png or
 * files.txt there acts as a local copy, and files appearing there show an incoming paste. Waits of
 * 700 ms or more give the sync time to read the clipboard before the test checks what it sent.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorvoRio.Remote.Client.Clipboard;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Tests;

/// <summary>ClipboardSync i pajisjes në njërën anë të mux-it; testi luan anën tjetër.</summary>
public sealed class ClipboardSyncTests : IAsyncDisposable
{
    /// <summary>
    /// Read once for the class; the tests need CLIPBOARD_DIR set, because the clipboard class keeps
    /// its formats in that folder.
    /// </summary>
    static readonly string Dir = Environment.GetEnvironmentVariable("CLIPBOARD_DIR")!;
    readonly ConcurrentQueue<(byte Type, byte[] Data)> _got = new();
    readonly List<string> _notices = [];
    MuxConnection? _device, _peer;
    ClipboardSync? _sync;

    async Task Start(string mode)
    {
        // Emptying the folder first stops a previous test's clipboard from being offered as soon
        // as the new sync starts.
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        (_device, _peer) = await Support.MuxPair((_, t, d) => _sync!.OnMessageAsync(t, d).AsTask(),
            (_, t, d) => { _got.Enqueue((t, d.ToArray())); return Task.CompletedTask; });
        // The permission callback always allows, and notices are collected for the size-limit
        // test.
        _sync = new ClipboardSync(_device, false, () => true, mode, _notices.Add);
        await Task.Delay(700); // leximi i parë i clipboard-it
    }

    static void Put(string file, string text)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Path.Combine(Dir, file), text);
    }

    Task Offer(string kind, byte[] data)
    {
        // The hash is the kind, a colon and the uppercase hex SHA-256 of the payload, the same
        // form the first test expects in the sync's own offers.
        var hash = kind + ":" + Convert.ToHexString(SHA256.HashData(data));
        // Frame type 1 carries the JSON offer; sequence 7 has no meaning beyond having to match
        // the chunk header below.
        _peer!.TrySend(Channel.Clipboard, 1, JsonSerializer.SerializeToUtf8Bytes(new { Seq = 7u, Kind = kind, Hash = hash, Length = data.Length }));
        // Chunk frame of type 2: a little-endian sequence in bytes 0 to 3, bytes 4 to 7 left zero,
        // byte 8 set to 1, then the data; for the 11 bytes of "nga tekniku" the frame is 20 bytes
        // long.
        var chunk = new byte[9 + data.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(chunk, 7);
        chunk[8] = 1;
        data.CopyTo(chunk, 9);
        return _peer.SendAsync(Channel.Clipboard, 2, chunk).AsTask();
    }

    [Fact]
    public async Task Local_text_goes_out_as_offer_and_chunk()
    {
        await Start("both");
        Put("text.txt", "përshëndetje");
        // Exactly two frames go out for the text: the offer, then one chunk whose bytes after the
        // nine-byte header are the UTF-8 text.
        await Support.Until(() => _got.Count == 2);
        var offer = JsonDocument.Parse(_got.First().Data).RootElement;
        var bytes = Encoding.UTF8.GetBytes("përshëndetje");
        Assert.Equal("text:" + Convert.ToHexString(SHA256.HashData(bytes)), offer.GetProperty("Hash").GetString());
        Assert.Equal(bytes, _got.Last().Data[9..]);
    }

    [Fact]
    public async Task Incoming_text_and_image_land_in_clipboard()
    {
        await Start("both");
        await Offer("text", Encoding.UTF8.GetBytes("nga tekniku"));
        await Support.Until(() => File.Exists(Path.Combine(Dir, "text.txt")));
        Assert.Equal("nga tekniku", File.ReadAllText(Path.Combine(Dir, "text.txt")));
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        await Offer("image", png);
        await Support.Until(() => File.Exists(Path.Combine(Dir, "image.png")));
        Assert.Equal(png, File.ReadAllBytes(Path.Combine(Dir, "image.png")));
        await Task.Delay(700);
        Assert.Empty(_got); // ajo që erdhi s'kthehet mbrapsht
    }

    [Fact]
    public async Task Modes_block_the_other_direction()
    {
        await Start("toRemote");
        Put("text.txt", "s'duhet të dalë");
        // In toRemote mode local text must not leave the device, and 1200 ms gives the sync time
        // to have sent it if it were going to.
        await Task.Delay(1200);
        Assert.Empty(_got);
        // Switching to fromRemote while running must now block the incoming offer, so text.txt
        // still holds the local text afterwards.
        _sync!.SetMode("fromRemote");
        await Offer("text", Encoding.UTF8.GetBytes("s'duhet të hyjë"));
        await Task.Delay(1200);
        Assert.Equal("s'duhet të dalë", File.ReadAllText(Path.Combine(Dir, "text.txt")));
    }

    [Fact]
    public async Task Text_over_4_MB_gives_notice_and_is_not_sent()
    {
        await Start("both");
        // One byte over MaxTextBytes is enough to give a notice and send nothing.
        Put("text.txt", new string('a', ClipboardSync.MaxTextBytes + 1));
        await Support.Until(() => _notices.Count == 1);
        Assert.Contains("mbi 4 MB", _notices[0]);
        Assert.Empty(_got);
    }

    [Fact]
    public async Task Offered_files_are_served_on_read()
    {
        var file = Path.Combine(Support.Temp(), "raport.txt");
        File.WriteAllText(file, "përmbajtja e fajllit");
        await Start("both");
        // A files.txt entry makes the device offer only the file list; contents go out when the
        // peer asks for them.
        Put("files.txt", file + "\n");
        await Support.Until(() => _got.Count == 1);
        var offer = JsonDocument.Parse(_got.First().Data).RootElement;
        Assert.Equal("raport.txt", offer.GetProperty("Files")[0].GetProperty("Name").GetString());
        var seq = offer.GetProperty("Seq").GetUInt32();
        var size = new FileInfo(file).Length;
        foreach (var offset in new[] { 0L, size })
            _peer!.TrySend(Channel.Clipboard, 3, JsonSerializer.SerializeToUtf8Bytes(new { Seq = seq, Index = 0, Offset = offset, Length = 4096 }));
        await Support.Until(() => _got.Count == 3);
        var (data, end) = (_got.ElementAt(1), _got.ElementAt(2));
        Assert.Equal(4, data.Type);
        // The first read is answered with type 4 and a 14-byte header before the data; the read at
        // the end gives type 5 with a little-endian 64-bit value at byte 6 equal to the file size.
        Assert.Equal(File.ReadAllBytes(file), data.Data[14..]);
        Assert.Equal((5, size), (end.Type, BinaryPrimitives.ReadInt64LittleEndian(end.Data.AsSpan(6))));
        var many = Directory.CreateDirectory(Path.Combine(Support.Temp(), "shumë")).FullName;
        // A folder of 5010 files checks the cap on listed entries: the offer must stop at 5001
        // entries instead of listing every file.
        for (int i = 0; i < 5010; i++) File.Create(Path.Combine(many, $"{i}.txt")).Dispose();
        Put("files.txt", many + "\n");
        await Support.Until(() => _got.Count == 4);
        Assert.Equal(5001, JsonDocument.Parse(_got.Last().Data).RootElement.GetProperty("Files").GetArrayLength()); // kufiri i hyrjeve
    }

    public async ValueTask DisposeAsync()
    {
        // The sync is disposed before the mux ends it sends on.
        _sync?.Dispose();
        if (_device != null) await _device.DisposeAsync();
        if (_peer != null) await _peer.DisposeAsync();
    }
}
