/*
 * Resolves the user's Downloads folder path. On Windows it asks the shell for the known-folder
 * location, which may have been moved. On any other system, or if the call returns nonzero, it
 * falls back to a Downloads folder under the user profile.
 */
using System.Runtime.InteropServices;

namespace NorvoRio.Remote.Client.Files;

/// <summary>
/// Shell32 SHGetKnownFolderPath — e drejtë edhe kur Downloads është lëvizur nga vendi i paracaktuar.
/// </summary>
internal static class KnownFolders
{
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, nint token, out nint path);

    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    public static string Downloads()
    {
        if (OperatingSystem.IsWindows() && SHGetKnownFolderPath(DownloadsId, 0, 0, out var ptr) == 0)
        {
            var p = Marshal.PtrToStringUni(ptr)!;
            // The shell allocates the returned string with the COM task allocator, so it is freed
            // after being copied.
            Marshal.FreeCoTaskMem(ptr);
            return p;
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
}
