using System.IO;
namespace Recall;

/// <summary>
/// The never-record list ("quiet list"): programs (Quicken) and websites (mybank.com) the user
/// keeps out of ZalveMex. Kept in the vault setting <c>neverRecord</c>, one entry a line; read by
/// <see cref="Load"/> at start. A site entry matches its host and every sub-domain of it; a program
/// entry matches the process / app name; any entry also matches a window or page title holding it.
/// </summary>
public static class Privacy
{
    public const string SettingKey = "neverRecord";
    static volatile string[] _never = Array.Empty<string>();

    public static IReadOnlyList<string> NeverList => _never;

    public static void Load(Store store) =>
        _never = Parse(store.GetSetting(SettingKey));

    public static void SaveNever(Store store, IEnumerable<string> entries)
    {
        var list = entries.Select(CleanNever).Where(e => e.Length >= 2)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        store.SetSetting(SettingKey, string.Join("\n", list));
        _never = list;
    }

    internal static string[] Parse(string? saved) =>
        (saved ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>What was typed, boiled down to the thing's name: an address to its host without
    /// "www.", a program path to its file name without ".exe".</summary>
    public static string CleanNever(string? typed)
    {
        var t = (typed ?? "").Trim().Trim('"', '\'').Trim();
        if (t.Length == 0) return "";
        if (t.Contains("://") && Uri.TryCreate(t, UriKind.Absolute, out var u) && u.Host.Length > 0) t = u.Host;
        else if (t.Contains('\\') || t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { t = t.TrimEnd('\\', '/'); t = t[(t.LastIndexOfAny(new[] { '\\', '/' }) + 1)..]; }
        else if (t.Contains('/') && t.IndexOf('/') > 0) t = t[..t.IndexOf('/')];
        if (t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) t = t[..^4];
        if (t.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) t = t[4..];
        return t.Trim();
    }

    static bool IsSite(string entry) => entry.Contains('.') && !entry.Contains(' ');

    public static bool OffLimitsUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || _never.Length == 0) return false;
        string host = Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) ? u.Host : "";
        if (host.Length == 0) return false;
        foreach (var e in _never)
            if (IsSite(e) && (host.Equals(e, StringComparison.OrdinalIgnoreCase)
                              || host.EndsWith("." + e, StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    public static bool OffLimitsTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title) || _never.Length == 0) return false;
        foreach (var e in _never)
            if (title.Contains(e, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static bool OffLimitsProgram(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || _never.Length == 0) return false;
        var n = Path.GetFileNameWithoutExtension(name.Trim());
        foreach (var e in _never)
            if (!IsSite(e) && n.Equals(e, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static bool OffLimits(Block b) =>
        OffLimitsUrl(b.Target) || OffLimitsProgram(b.Proc) || OffLimitsProgram(b.ExePath)
        || OffLimitsProgram(b.AppName) || OffLimitsTitle(b.WindowTitle) || OffLimitsTitle(b.Title);
}
