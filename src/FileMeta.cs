using System.IO;

namespace Recall;

/// <summary>
/// What the hover card's file-info box shows for a file: the Windows Shell's own details (size, type,
/// dates, dimensions, length, authors, …) read through Shell.Application — call it on an STA thread —
/// and a short text snippet from the file's own words.
/// </summary>
public static class FileMeta
{
    // Shell columns that repeat what the card already shows (name, folder, path).
    private static readonly HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase)
        { "Name", "Folder", "Folder name", "Folder path", "Path", "Filename", "File extension", "Attributes", "Owner", "Computer", "Perceived type", "Link status", "Shared", "Sharing status", "Availability", "Offline status" };

    /// <summary>Label/value pairs of the file's details, in the Shell's order; the basic facts from the
    /// file system when the Shell can't be asked.</summary>
    public static List<(string Label, string Value)> Extract(string path)
    {
        var list = new List<(string Label, string Value)>();
        try
        {
            var t = Type.GetTypeFromProgID("Shell.Application");
            if (t != null)
            {
                dynamic shell = Activator.CreateInstance(t)!;
                dynamic? folder = shell.NameSpace(Path.GetDirectoryName(path));
                dynamic? item = folder?.ParseName(Path.GetFileName(path));
                if (item != null)
                {
                    for (int i = 0; i < 320; i++)
                    {
                        string label = folder!.GetDetailsOf(null, i) ?? "";
                        if (label.Length == 0 || Skip.Contains(label)) continue;
                        string value = (folder.GetDetailsOf(item, i) ?? "").Trim();
                        // The Shell marks text direction with invisible characters around values.
                        value = value.Replace("\u200e", "").Replace("\u200f", "");
                        if (value.Length > 0 && !list.Any(p => p.Label == label)) list.Add((label, value));
                    }
                    if (list.Count > 0) return list;
                }
            }
        }
        catch (Exception ex) { Log.Write("[filemeta] shell: " + ex.Message); }

        var fi = new FileInfo(path);
        if (!fi.Exists) return list;
        list.Add(("Size", MainWindow.HumanSize(fi.Length)));
        list.Add(("Type", fi.Extension.TrimStart('.').ToUpperInvariant() + " file"));
        list.Add(("Date modified", fi.LastWriteTime.ToString("g")));
        list.Add(("Date created", fi.CreationTime.ToString("g")));
        return list;
    }

    /// <summary>Up to <paramref name="max"/> characters of the file's words (text files and PDFs'
    /// text layer), whitespace folded; empty for everything else.</summary>
    public static string TextSnippet(string path, int max)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return "";
            var ext = fi.Extension.ToLowerInvariant();
            if (ext != ".pdf" && ScanIndex.KindOf(ext) != "text") return "";
            var text = ScanIndex.ExtractTextAsync(path, fi.Length, max * 4).GetAwaiter().GetResult();
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
            return text.Length > max ? text[..max] + " …" : text;
        }
        catch (Exception ex) { Log.Write("[filemeta] snippet: " + ex.Message); return ""; }
    }
}
