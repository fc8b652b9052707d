// Stand-in for the Windows clipboard (System.Windows.Forms.Clipboard), with the members ClipboardThread calls.
// One file per format in the folder named by CLIPBOARD_DIR (default <temp>/clipboard): text.txt, image.png,
// files.txt (one path a line). Setting one format empties the others; a data object is held in memory.
using System.Collections.Specialized;

namespace System.Windows.Forms;

public static class Clipboard
{
    const string TextFile = "text.txt", PngFile = "image.png", FilesFile = "files.txt";
    static object? _dataObject;

    static string Folder => Environment.GetEnvironmentVariable("CLIPBOARD_DIR") is { Length: > 0 } d
        ? d : Path.Combine(Path.GetTempPath(), "clipboard");

    static string? Read(string name) => File.Exists(Path.Combine(Folder, name)) ? File.ReadAllText(Path.Combine(Folder, name)) : null;

    static void Write(string name, byte[] data)
    {
        Directory.CreateDirectory(Folder);
        _dataObject = null;
        foreach (var other in new[] { TextFile, PngFile, FilesFile })
            if (other != name) File.Delete(Path.Combine(Folder, other));
        if (name.Length > 0) File.WriteAllBytes(Path.Combine(Folder, name), data);
    }

    public static bool ContainsText() => Read(TextFile) != null;
    public static string GetText() => Read(TextFile) ?? "";
    public static void SetText(string text) => Write(TextFile, Text.Encoding.UTF8.GetBytes(text));

    public static bool ContainsFileDropList() => Read(FilesFile) != null;
    public static StringCollection GetFileDropList()
    {
        var list = new StringCollection();
        list.AddRange((Read(FilesFile) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return list;
    }

    /// <summary>Vetëm formati "PNG", si <see cref="MemoryStream"/>.</summary>
    public static bool ContainsData(string format) => format == "PNG" && File.Exists(Path.Combine(Folder, PngFile));
    public static object? GetData(string format)
        => ContainsData(format) ? new MemoryStream(File.ReadAllBytes(Path.Combine(Folder, PngFile))) : null;
    public static void SetData(string format, object data)
    {
        if (format == "PNG" && data is MemoryStream ms) Write(PngFile, ms.ToArray());
    }

    /// <summary>Mbahet në memorie; formatet e tjera zbrazen.</summary>
    public static void SetDataObject(object data)
    {
        Write("", []);
        _dataObject = data;
    }

    public static object? GetDataObject() => _dataObject;
}
