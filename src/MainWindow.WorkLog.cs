using System.IO;
using System.Text.Json;
using System.Windows;

namespace Recall;

// Working History / Yesterday's Work helpers and the back/forward trail's clear stops.
public partial class MainWindow
{
    static readonly string[] LeisureWords =
    {
        "youtube", "netflix", "spotify", "twitch", "prime video", "disney+", "hulu", "vlc", "steam",
        "game", "music", "movie", "tiktok", "reddit",
    };
    static readonly string[] SocialWords =
    {
        "facebook", "instagram", "twitter", "x.com", "tiktok", "whatsapp", "messenger", "telegram",
        "discord", "snapchat", "linkedin", "reddit",
    };

    /// <summary>Media, games and streaming: time that doesn't count as work.</summary>
    private static bool IsLeisure(string program, string doc, string target)
    {
        string all = (program + " " + doc + " " + target).ToLowerInvariant();
        return LeisureWords.Any(all.Contains);
    }

    private static bool IsSocial(Block b)
    {
        string all = ((b.Proc ?? "") + " " + (b.Title ?? "") + " " + (b.Target ?? "")).ToLowerInvariant();
        return SocialWords.Any(all.Contains);
    }

    /// <summary>A process name as the user knows it: "WINWORD.EXE" → "Winword".</summary>
    private static string ProgramName(string proc)
    {
        var n = Path.GetFileNameWithoutExtension((proc ?? "").Trim());
        return n.Length == 0 ? "" : char.ToUpperInvariant(n[0]) + n[1..].ToLowerInvariant();
    }

    /// <summary>The key a process is counted under in the per-app seconds ledger.</summary>
    private static string LedgerName(string? proc) => Path.GetFileNameWithoutExtension((proc ?? "").Trim()).ToLowerInvariant();

    string DayFile(string kind, DateTime day) => Path.Combine(_store.DataDir, "work", $"{kind}-{day:yyyy-MM-dd}.json");

    /// <summary>Seconds per program (ledger name) for a day, as saved in work/apps-DAY.json.</summary>
    private Dictionary<string, int> AppLedger(DateTime day)
    {
        try
        {
            var f = DayFile("apps", day);
            if (File.Exists(f))
                return new Dictionary<string, int>(JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(f)) ?? new(),
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) { Log.Write("[work] app ledger: " + ex.Message); }
        return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The measured attention entries of a day: today's live ledger, else work/work-DAY.json.</summary>
    private List<WorkEntry> LoadWork(DateTime day)
    {
        if (day.Date == DateTime.Today && _workToday.Count > 0) return _workToday.Values.ToList();
        try
        {
            var f = DayFile("work", day);
            if (File.Exists(f)) return JsonSerializer.Deserialize<List<WorkEntry>>(File.ReadAllText(f)) ?? new();
        }
        catch (Exception ex) { Log.Write("[work] load: " + ex.Message); }
        return new();
    }

    /// <summary>Every block captured that local day.</summary>
    private List<Block> BlocksForDay(DateTime day) =>
        _store.BlocksInRange(ToFt(day.Date), ToFt(day.Date.AddDays(1)), 5000);

    // ── the trail's clear stops: a 🧹 is a step Back can return to ──

    private sealed record ClearStop(DateTime At) : INavStop
    {
        public string Key => "clear";
        public void Go(MainWindow w) => w.ClearFilter_Click(w, new RoutedEventArgs());
    }

    private void RecordClearStop()
    {
        if (_navigating) return;
        if (_navPos >= 0 && _navPos < _navTrail.Count && _navTrail[_navPos] is ClearStop) return;
        if (_navPos < _navTrail.Count - 1) _navTrail.RemoveRange(_navPos + 1, _navTrail.Count - _navPos - 1);
        _navTrail.Add(new ClearStop(DateTime.Now));
        if (_navTrail.Count > 50) _navTrail.RemoveAt(0);
        _navPos = _navTrail.Count - 1;
        UpdateNavButtons();
    }

    /// <summary>A clear stop at the head of the trail gives way to what comes next: it's dropped,
    /// so a fresh search or chain takes its place; true when one was dropped.</summary>
    private bool ClearStopGivesWay()
    {
        if (_navPos < 0 || _navPos >= _navTrail.Count || _navTrail[_navPos] is not ClearStop) return false;
        _navTrail.RemoveAt(_navPos);
        _navPos--;
        return true;
    }
}
