using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Recall;

// Members that the start's files and the windows around MainWindow call and no file defines.
public partial class MainWindow
{
    // ── The screen-edge summon (Settings › Summon): the pointer resting on the left edge of a
    // screen for the chosen delay brings the panel out on that screen. ──
    private DispatcherTimer? _edgeWatch;
    private DateTime _edgeSince = DateTime.MaxValue;

    private void StartEdgeWatch()
    {
        _edgeWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _edgeWatch.Tick += (_, _) =>
        {
            try
            {
                var (x, y) = Interop.CursorPos();
                var mon = Interop.MonitorBoundsAt(x, y, false);
                bool atEdge = x <= mon.Left && System.Windows.Input.Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed;
                if (!atEdge || _slidOut) { _edgeSince = DateTime.MaxValue; return; }
                if (_edgeSince == DateTime.MaxValue) _edgeSince = DateTime.UtcNow;
                if ((DateTime.UtcNow - _edgeSince).TotalMilliseconds < EdgeDelayMs) return;
                _edgeSince = DateTime.MaxValue;
                EdgeFire(x, y, false);
            }
            catch (Exception ex) { Log.Write("[edge] " + ex.Message); _edgeWatch?.Stop(); }
        };
        _edgeWatch.Start();
    }

    // ── Doors the Help, Drop and Google Drive windows open ──
    internal int AddFilesToActiveChain(string[] files)
    {
        int n = ImportFiles(files, ActiveDropChainId());
        Reload(false);
        return n;
    }

    internal void OpenInboxFolder()
    {
        try
        {
            Directory.CreateDirectory(InboxDir);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + InboxDir + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Write("open inbox: " + ex.Message); }
    }

    internal void OpenFolderWatchSettings() => new FolderWatchWindow(_store) { Owner = this }.ShowDialog();

    internal void OpenGoogleDriveSettings()
    {
        if (new GoogleDriveWindow(_store, this) { Owner = this }.ShowDialog() == true) StartDriveWatcher();
    }

    // The right-click "Add to ZalveMex" item for files and folders: it starts the app with --inbox,
    // which copies what was clicked into the Inbox (App.CopyToInbox). Written under HKCU only.
    private static readonly string[] AddMenuKeys = { @"Software\Classes\*\shell\ZalveMexAdd", @"Software\Classes\Directory\shell\ZalveMexAdd" };

    internal static bool ContextMenuInstalled()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(AddMenuKeys[0] + @"\command");
            return k?.GetValue("") is string s && s.Length > 0;
        }
        catch { return false; }
    }

    internal string InstallContextMenu()
    {
        var exe = ShellMenu.LauncherPath();
        if (exe == null) return "No installed ZalveMex was found to point the menu at — nothing was added.";
        try
        {
            foreach (var key in AddMenuKeys)
            {
                using var k = Registry.CurrentUser.CreateSubKey(key, true);
                k.SetValue("", "Add to ZalveMex");
                k.SetValue("Icon", "\"" + exe + "\",0");
                using var c = k.CreateSubKey("command", true);
                c.SetValue("", "\"" + exe + "\" --inbox \"%1\"");
            }
            Log.Write("[sendto] right-click menu added → " + exe);
            return "Done. Right-click any file or folder and choose “Add to ZalveMex” — it lands in your Inbox and on the active chain.";
        }
        catch (Exception ex) { Log.Write("[sendto] " + ex.Message); return "Couldn't add it: " + ex.Message; }
    }

    internal string RemoveContextMenu()
    {
        try
        {
            foreach (var key in AddMenuKeys) Registry.CurrentUser.DeleteSubKeyTree(key, false);
            Log.Write("[sendto] right-click menu removed");
            return ContextMenuInstalled() ? "Windows kept the menu item — try again." : "“Add to ZalveMex” is out of your right-click menu.";
        }
        catch (Exception ex) { return "Couldn't take it out: " + ex.Message; }
    }

    // ── The Day Brief's helpers ──
    /// <summary>The app or site a block came from: a web page's host, else the program.</summary>
    internal static string SourceKey(Block b)
    {
        var t = b.Target ?? "";
        if (t.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(t, UriKind.Absolute, out var u))
            return u.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? u.Host[4..] : u.Host;
        return !string.IsNullOrWhiteSpace(b.AppName) ? b.AppName : Path.GetFileNameWithoutExtension(b.Proc ?? "");
    }

    /// <summary>How much a block is worth going back to: something to reopen, a picture of it, and words in it.</summary>
    internal static double Importance(Block b) =>
        (string.IsNullOrWhiteSpace(b.Target) ? 0 : 2) + (string.IsNullOrWhiteSpace(b.ScreenshotPath) ? 0 : 1)
        + Math.Min(b.OcrText?.Length ?? 0, 2000) / 1000.0;

    /// <summary>One block per thing to reopen: later blocks with the same target (or, without one,
    /// the same title) as an earlier one are dropped.</summary>
    internal static IEnumerable<Block> Distinct(IEnumerable<Block> blocks)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in blocks)
            if (seen.Add(string.IsNullOrWhiteSpace(b.Target) ? "title:" + b.Title : b.Target)) yield return b;
    }

    /// <summary>Edit distance (insertions, deletions, substitutions) between two words; stops early
    /// once it is sure to pass <paramref name="max"/> and then returns max + 1.</summary>
    internal static int Edits(string a, string b, int max)
    {
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            int rowMin = cur[0];
            for (int j = 1; j <= b.Length; j++)
            {
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                rowMin = Math.Min(rowMin, cur[j]);
            }
            if (rowMin > max) return max + 1;
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }

    // ── Background pass: generated docs get a note of what made them ──
    /// <summary>Reads the note off a generated doc's meta (a chain task, a producer's or an assembler's
    /// output) and stores it as the doc's reason. False when the doc has no such tag.</summary>
    private static bool ApplyTaskNote(long id)
    {
        using var s = new Store();
        var b = s.GetBlock(id);
        if (b == null) return false;
        var tag = (s.GetMeta(id) ?? "").Split('\n')[0].Trim();
        string? note = tag == "chaintask" ? "task: " + b.Title
            : tag.StartsWith("producer:") && long.TryParse(tag[9..], out var p) ? "produced by " + (s.GetBlock(p)?.Title ?? "producer " + p)
            : tag.StartsWith("assembler:") && long.TryParse(tag[10..], out var a) ? "assembled by " + (s.GetBlock(a)?.Title ?? "assembler " + a)
            : null;
        if (note == null) return false;
        s.SetReason(id, note);
        return true;
    }

    // ── dev:panelshot: the same screen taken with the panel left in and with it kept out, both
    // saved, and how much they differ — whether Windows takes the exclusion on this PC. ──
    private async void DevPanelShotAsync()
    {
        try
        {
            var a = new bah { dir = Path.Combine(_store.DataDir, "panelshots"), stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss") };
            Directory.CreateDirectory(a.dir);
            var r = Interop.GetWindowRectPx(new WindowInteropHelper(this).Handle);
            using var kept = Interop.CaptureBounds(r);
            using var clean = await ShotWithoutPanelAsync(r, "dev:panelshot");
            kept.Save(PanelShotPath("kept", ref a), System.Drawing.Imaging.ImageFormat.Png);
            clean.Save(PanelShotPath("clean", ref a), System.Drawing.Imaging.ImageFormat.Png);
            double diff = PixelDiffPercent(kept, clean);
            bool takes = diff >= 1;
            Log.Write($"[capture] dev:panelshot — {diff:0.0}% of pixels differ: Windows {TakesOrRefuses(takes)} the exclusion → {a.dir}");
            Status.Text = $"📸 dev:panelshot — Windows {TakesOrRefuses(takes)} the panel's exclusion ({diff:0.0}% differ). Both shots → {a.dir}";
        }
        catch (Exception ex) { Log.Write("dev:panelshot: " + ex.Message); Status.Text = "dev:panelshot failed — see log."; }
    }

    // ── MainWindow.60's helpers ──
    /// <summary>One step up the tree: the visual parent, or the logical one for content elements.</summary>
    private static DependencyObject? HitUp(DependencyObject d) =>
        d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);

    /// <summary>The toolbar changed size: its controls take their slots in the header again.</summary>
    private void RealignToolbar()
    {
        ReslotSelOpsIfDetached();
        SlotHeaderControls();
    }

    // ── The render probe (MainWindow.props.cs DrillAsync) ──
    /// <summary>Each thread's share of one CPU over the next <paramref name="ms"/>, in percent, by thread id.</summary>
    private static async Task<Dictionary<int, double>> ThreadPct(int ms)
    {
        static Dictionary<int, TimeSpan> Cpu()
        {
            var d = new Dictionary<int, TimeSpan>();
            foreach (ProcessThread t in Process.GetCurrentProcess().Threads)
                try { d[t.Id] = t.TotalProcessorTime; } catch { }
            return d;
        }
        var before = Cpu();
        var sw = Stopwatch.StartNew();
        await Task.Delay(ms);
        var after = Cpu();
        double wall = Math.Max(1, sw.Elapsed.TotalMilliseconds);
        return after.Where(kv => before.ContainsKey(kv.Key))
            .ToDictionary(kv => kv.Key, kv => (kv.Value - before[kv.Key]).TotalMilliseconds * 100 / wall);
    }

    /// <summary>An element as the probe's log names it: its type, name and tag.</summary>
    private static string Label(FrameworkElement e) =>
        e.GetType().Name + (string.IsNullOrEmpty(e.Name) ? "" : "#" + e.Name) + (e.Tag is string t && t.Length > 0 ? "[" + t + "]" : "");

    // ── Scout: Gemini's pick of the one section worth keeping on a page ──
    private const string ScoutPickSystem = """
        You are the scout on ONE web page, looking for evidence of a CONCEPT. The page is given as its SECTIONS, numbered top to bottom, with a picture of the whole page. Pick the single section that holds the STRONGEST concrete evidence of the concept — by MEANING, in any language.

        Respond with ONLY this JSON, nothing around it:
        {"section": 4, "confidence": 0.8, "title": "a short title for what the section shows", "why": "one crisp sentence: what evidence it holds"}
        RULES: "confidence" runs from 0 (nothing fits) to 1 (exactly the concept). A headline, a menu, a cookie notice or an advert is never evidence. If no section holds genuine evidence: {"section": 0, "confidence": 0, "title": "", "why": "what the page holds instead"}. NEVER invent a section number — only ones shown.
        """;
}
