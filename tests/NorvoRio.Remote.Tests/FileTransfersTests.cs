/*
 * Pairs two FileTransfers over a mux: the viewer-side one, built with true, sends, and the
 * device-side one receives into a fresh temp folder, each pushing TransferInfo updates into its
 * own queue. The tests check whole-file delivery with renaming of a duplicate, refusal when either
 * side lacks permission, and that a cancel leaves no partial file.
 */
using System.Collections.Concurrent;
using NorvoRio.Remote.Client.Files;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Tests;

/// <summary>Tekniku dërgon, pajisja merr, secila me FileTransfers-in e vet mbi një mux.</summary>
public class FileTransfersTests
{
    readonly string _target = Support.Temp();
    readonly ConcurrentQueue<TransferInfo> _sent = new(), _received = new();

    async Task<(FileTransfers Viewer, FileTransfers Device)> Pair(bool viewerAllowed = true, bool deviceAllowed = true,
        Action<FileTransfers, TransferInfo>? onReceive = null)
    {
        FileTransfers? viewer = null, device = null;
        // The handlers read viewer and device only when a message arrives, by which time Pair has
        // assigned both.
        var (a, b) = await Support.MuxPair((_, t, d) => viewer!.OnMessageAsync(t, d).AsTask(), (_, t, d) => device!.OnMessageAsync(t, d).AsTask());
        viewer = new FileTransfers(a, true, () => viewerAllowed, _sent.Enqueue);
        // The onReceive hook gets the device instance so a test can act on a transfer, such as
        // cancelling it partway.
        device = new FileTransfers(b, false, () => deviceAllowed, t => { _received.Enqueue(t); onReceive?.Invoke(device!, t); }, _target);
        return (viewer, device);
    }

    static string MakeFile(int size)
    {
        var path = Path.Combine(Support.Temp(), "foto.bin");
        // Byte i is (i * 7) mod 256, so a shifted or truncated copy does not compare equal.
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
        return path;
    }

    [Fact]
    public async Task File_arrives_whole_and_a_second_gets_a_new_name()
    {
        var (viewer, _) = await Pair();
        var file = MakeFile(300_000);
        // Sending the same file twice makes the receiver keep foto.bin and store the second copy
        // as foto (2).bin.
        viewer.SendFiles([file, file]);
        await Support.Until(() => _sent.Count(t => t.State == "done") == 2 && _received.Count(t => t.State == "done") == 2);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(_target, "foto.bin")));
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(_target, "foto (2).bin")));
    }

    [Fact]
    public async Task A_side_without_permission_refuses()
    {
        var (viewer, _) = await Pair(deviceAllowed: false);
        viewer.SendFiles([MakeFile(1000)]);
        await Support.Until(() => _sent.Any(t => t.State == "cancelled"));
        Assert.Empty(Directory.GetFiles(_target));

        (viewer, _) = await Pair(viewerAllowed: false);
        viewer.SendFiles([MakeFile(1000)]);
        // When the sending side lacks permission, SendFiles reports this error at once, so no wait
        // is needed before checking it.
        Assert.Equal("Sesioni s'ka leje për fajlla.", _sent.Last().Error);
    }

    [Fact]
    public async Task Cancel_midway_leaves_no_part_file()
    {
        // The device cancels as soon as some bytes have arrived; 12 MB keeps the transfer still
        // running at that point.
        var (viewer, _) = await Pair(onReceive: (device, t) => { if (t.State == "active" && t.Done > 0) device.Cancel(t.Id); });
        viewer.SendFiles([MakeFile(12_000_000)]);
        await Support.Until(() => _sent.Any(t => t.State == "cancelled") && _received.Any(t => t.State == "cancelled"));
        Assert.Empty(Directory.GetFiles(_target));
    }
}
