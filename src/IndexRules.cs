using System.IO;

namespace Recall;

/// <summary>
/// Which folders the whole-PC index reads: include and exclude rules (folder prefixes), longest
/// matching rule wins. With no rules saved, everything under the scan roots is included. System
/// folders are never indexed. The rules live in the vault settings "index:include" and
/// "index:exclude", one folder per line.
/// </summary>
public static class IndexRules
{
    private const string IncKey = "index:include", ExcKey = "index:exclude";
    private static readonly object Gate = new();
    private static List<string> _inc = new(), _exc = new();
    private static bool _loaded;

    public static IReadOnlyList<string> Includes { get { Ensure(); lock (Gate) return _inc.ToList(); } }
    public static IReadOnlyList<string> Excludes { get { Ensure(); lock (Gate) return _exc.ToList(); } }

    /// <summary>The one form every rule and lookup is compared in: a full path ending in a separator.</summary>
    public static string Norm(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        string full;
        try { full = Path.GetFullPath(path.Trim()); } catch { full = path.Trim(); }
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    public static void Load(Store store)
    {
        static List<string> Split(string? v) => (v ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                                      .Select(Norm).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var inc = Split(store.GetSetting(IncKey));
        var exc = Split(store.GetSetting(ExcKey));
        lock (Gate) { _inc = inc; _exc = exc; _loaded = true; }
    }

    public static void Save(Store store, IEnumerable<string> includes, IEnumerable<string> excludes)
    {
        var inc = includes.Select(Norm).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var exc = excludes.Select(Norm).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        store.SetSetting(IncKey, string.Join("\n", inc));
        store.SetSetting(ExcKey, string.Join("\n", exc));
        lock (Gate) { _inc = inc; _exc = exc; _loaded = true; }
    }

    // The walk asks before anything opened the rules: read them from the vault once.
    private static void Ensure()
    {
        if (_loaded) return;
        try { BgStore.Use(Load); } catch (Exception ex) { Log.Write("index rules: " + ex.Message); lock (Gate) _loaded = true; }
    }

    private static readonly string[] SystemNames = { "Windows", "Program Files", "Program Files (x86)", "ProgramData", "$Recycle.Bin", "System Volume Information", "AppData", "Recovery", "PerfLogs" };

    /// <summary>The OS's own folders (and anything under them): never indexed, never offered as a rule.</summary>
    public static bool IsSystem(string path)
    {
        var d = Norm(path);
        if (d.Length == 0) return false;
        foreach (var env in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData })
        {
            var s = Environment.GetFolderPath(env);
            if (s.Length > 0 && d.StartsWith(Norm(s), StringComparison.OrdinalIgnoreCase)) return true;
        }
        var parts = d.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        // On a drive root the top-level system folders; AppData wherever it sits.
        return (parts.Length >= 2 && SystemNames.Contains(parts[1], StringComparer.OrdinalIgnoreCase) && parts[0].EndsWith(':'))
            || parts.Contains("AppData", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The longest rule at or above the folder: true = include, false = exclude, null = no rule.</summary>
    private static bool? Decide(string dir)
    {
        Ensure();
        string d = Norm(dir);
        string? best = null; bool inside = false;
        lock (Gate)
        {
            foreach (var i in _inc)
                if (d.StartsWith(i, StringComparison.OrdinalIgnoreCase) && (best == null || i.Length > best.Length)) { best = i; inside = true; }
            foreach (var x in _exc)
                if (d.StartsWith(x, StringComparison.OrdinalIgnoreCase) && (best == null || x.Length > best.Length)) { best = x; inside = false; }
            if (best == null) return _inc.Count == 0 && _exc.Count == 0 ? true : null;
        }
        return inside;
    }

    /// <summary>Whether the files directly in this folder are indexed.</summary>
    public static bool DirIncluded(string dir) => !IsSystem(dir) && Decide(dir) == true;

    /// <summary>Whether the walk enters this folder at all: not a system folder, and either the folder
    /// is included or some include rule lies below it.</summary>
    public static bool ShouldDescend(string dir)
    {
        if (IsSystem(dir)) return false;
        if (Decide(dir) == true) return true;
        var d = Norm(dir);
        lock (Gate) return _inc.Any(i => i.Length > d.Length && i.StartsWith(d, StringComparison.OrdinalIgnoreCase));
    }

    public static bool FileIncluded(string path)
    {
        var dir = Path.GetDirectoryName(path);
        return !string.IsNullOrEmpty(dir) && DirIncluded(dir);
    }

    /// <summary>Include rules that no scan root covers — extra places the walk must start from.</summary>
    public static IEnumerable<string> ExtraEntryPoints(IEnumerable<string> roots)
    {
        var r = roots.Select(Norm).Where(s => s.Length > 0).ToList();
        return Includes.Where(i => !r.Any(root => i.StartsWith(root, StringComparison.OrdinalIgnoreCase)))
                       .Select(i => i.TrimEnd(Path.DirectorySeparatorChar)).ToList();
    }
}
