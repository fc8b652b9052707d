/*
 * Text, PNG image bytes or file paths: the clipboard content shapes that are read and written.
 */
namespace NorvoRio.Remote.Client.Clipboard;

public abstract record ClipboardContent
{
    public sealed record Text(string Value) : ClipboardContent;
    public sealed record Image(byte[] Png) : ClipboardContent;
    public sealed record Files(string[] Paths) : ClipboardContent;
}
