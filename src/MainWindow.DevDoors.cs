using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Recall;

// The search box's dev: doors and prompt-built chains (MainWindow.47.xaml.cs).
public partial class MainWindow
{
    /// <summary>"make a chain of …", "build a chain about …": the matching blocks become a new chain.</summary>
    private bool TryBuildChainFromPrompt(string q)
    {
        var m = Regex.Match(q.Trim(), @"^(?:make|build|create|start)\s+(?:me\s+)?(?:a\s+)?(?:new\s+)?chain\s+(?:of|for|about|with|from)\s+(.{2,})$", RegexOptions.IgnoreCase);
        if (!m.Success) return false;
        string topic = m.Groups[1].Value.Trim().TrimEnd('.', '!', '?');
        var hits = HybridSearch(topic).Where(b => b.Id > 0).Take(FileListMax).ToList();
        if (hits.Count == 0) { Status.Text = $"⛓ Nothing in your memory about “{topic}” to build a chain from."; return true; }
        string title = char.ToUpper(topic[0]) + topic[1..];
        for (int n = 2; _store.FindChainByTitle(title).HasValue; n++) title = $"{char.ToUpper(topic[0]) + topic[1..]} ({n})";
        var chain = _store.CreateChain(title, ChainKind.Topic);
        foreach (var b in hits) _store.AddExistingToChain(chain.Id, b.Id);
        _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
        Reload(false);
        ShowTopicChain(chain.Id, chain.Title);
        Status.Text = $"⛓ “{title}” — {hits.Count} block{(hits.Count == 1 ? "" : "s")} from your memory.";
        return true;
    }

    /// <summary>"why?" after an answer: what the last question was read as.</summary>
    private bool TryExplainLastAsk(string q)
    {
        var t = q.Trim().ToLowerInvariant();
        if (t is not ("why?" or "why" or "dev:why" or "explain")) return false;
        if (string.IsNullOrEmpty(_traceQuestion)) return false;
        _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
        var terms = SearchTerms(_traceQuestion);
        Status.Text = $"💬 “{Trunc(_traceQuestion, 50)}” was read as: {string.Join(" · ", terms)} — asked {(_lastAskAt == default ? "" : (DateTime.UtcNow - _lastAskAt).TotalMinutes.ToString("0") + " min ago")}.";
        Log.Write($"[ask] why: \"{_traceQuestion}\" → [{string.Join(", ", terms)}]");
        return true;
    }

    /// <summary>dev:junk — chains no capture would be routed to, with their sizes.</summary>
    private bool TryDevJunk(string q)
    {
        if (!q.Trim().Equals("dev:junk", StringComparison.OrdinalIgnoreCase)) return false;
        _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
        var counts = _store.CountBlocksPerChain();
        var junk = _store.GetTopicChains().Where(c => !RoutableChain(c.Title)).ToList();
        Log.Write($"[dev] junk: {junk.Count} chain(s) kept out of routing — " +
                  string.Join(" · ", junk.Select(c => $"#{c.Id} \"{c.Title}\" ({counts.GetValueOrDefault(c.Id)})")));
        Status.Text = $"🧹 {junk.Count} chain(s) are kept out of routing — see the log.";
        return true;
    }

    /// <summary>dev:reminderhome — where reminders live and how many are waiting.</summary>
    private bool TryDevReminderHome(string q)
    {
        if (!q.Trim().Equals("dev:reminderhome", StringComparison.OrdinalIgnoreCase)) return false;
        _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
        var home = _store.FindChainByTitle("⏰ Reminders");
        var pending = _store.GetPendingReminders();
        Log.Write($"[dev] reminderhome: chain {(home?.ToString() ?? "none")} · {pending.Count} pending · next {pending.OrderBy(r => r.DueUtc).FirstOrDefault()?.DueUtc.ToLocalTime():g}");
        Status.Text = $"⏰ Reminders chain {(home.HasValue ? "#" + home : "not made yet")} · {pending.Count} waiting.";
        return true;
    }

    /// <summary>dev:filelist — the list reader over a fixed suite of asks (or the given one), logged.</summary>
    private void DevFileListBattery(string arg)
    {
        var suite = arg.Length > 0 && arg != "suite" ? new[] { arg } : new[]
        {
            "list my photos from July", "show me all my spreadsheets", "list pdfs from last week", "my videos from 2024",
            "list word documents about taxes", "photos", "what did I do yesterday", "list my music",
        };
        foreach (var s in suite)
        {
            var ask = FileListIntent.Parse(s, null);
            Log.Write($"[dev] filelist \"{s}\" → " + (ask == null ? "(not a list)" : $"{ask.ChainTitle} [{string.Join(",", ask.Exts)}]"));
        }
        Status.Text = $"📄 File-list reader run over {suite.Length} ask(s) — see the log.";
    }

    /// <summary>dev:flight — where the tiles on each rail sit, for checking fly-to-chain paths.</summary>
    private void DevFlight()
    {
        foreach (var host in new System.Windows.Controls.ContentControl[] { ActiveHost, SecondHost })
        {
            var tiles = RailTiles(host, _ => true, 6).ToList();
            Log.Write($"[dev] flight {host.Name}: " + string.Join(" · ", tiles.Select(t =>
            {
                var p = t.TranslatePoint(new Point(t.ActualWidth / 2, t.ActualHeight / 2), this);
                return $"{(t.Tag as BlockVM)?.Source.Id}@{p.X:0},{p.Y:0}";
            })));
        }
    }

    /// <summary>dev:hitstrip — what the pointer is over, innermost first.</summary>
    private void DevHitStrip()
    {
        var at = Mouse.GetPosition(this);
        var hit = VisualTreeHelper.HitTest(this, at)?.VisualHit;
        var chain = new List<string>();
        for (DependencyObject? d = hit; d != null && chain.Count < 14; d = VisualTreeHelper.GetParent(d))
            chain.Add(d is FrameworkElement fe && fe.Name.Length > 0 ? $"{d.GetType().Name}#{fe.Name}" : d.GetType().Name);
        Log.Write($"[dev] hitstrip @{at.X:0},{at.Y:0}: {string.Join(" ← ", chain)}");
    }

    /// <summary>dev:hittitles — the 1st rail's tiles with the reason each is there.</summary>
    private void DevHitTitles()
    {
        var lane = _chains.FirstOrDefault();
        if (lane == null) { Log.Write("[dev] hittitles: nothing on the 1st rail"); return; }
        int n = 0;
        foreach (var b in lane.Blocks.Take(30))
            Log.Write($"[dev] hittitles {++n,2}. #{b.Source.Id} \"{Trunc(b.Source.Title ?? "", 50)}\" — {b.MatchWhy}");
    }

    private async void DevMakeFilm()
    {
        Status.Text = "🎞 Making a minute of highlights…";
        try { var r = await MakeSixtySecondsFilm(); Log.Write("[dev] makefilm → " + r); Status.Text = "🎞 " + r; }
        catch (Exception ex) { Log.Write("[dev] makefilm: " + ex.Message); }
    }

    /// <summary>dev:waitcard [clear] — the waiting card shown for the newest block (or cleared).</summary>
    private void DevWaitCard(string arg)
    {
        if (arg.Trim().Equals("clear", StringComparison.OrdinalIgnoreCase)) { _waiting.Clear(); FillWaitingCard(); return; }
        var b = _store.GetBlock(_store.MaxBlockId());
        if (b == null) { Log.Write("[dev] waitcard: no block"); return; }
        AddWaiting(b);
        ShowWaitingCard();
    }

    /// <summary>The help picture: the window as it is drawn, lifted so its top is at <paramref name="top"/>, saved as helpshot.png.</summary>
    private string HelpShot(int width, double top)
    {
        var root = (FrameworkElement)Content;
        int w = (int)Math.Max(1, root.ActualWidth), h = (int)Math.Max(1, root.ActualHeight - Math.Max(0, top - 200));
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(root);
        BitmapSource shot = rtb;
        if (w > width) shot = new TransformedBitmap(rtb, new ScaleTransform(width / (double)w, width / (double)w));
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(shot));
        string path = Path.Combine(_store.DataDir, "helpshot.png");
        using (var fs = File.Create(path)) enc.Save(fs);
        return path;
    }

    /// <summary>dev:libdeltest — a block is added to a library chain, deleted, and checked gone.</summary>
    private string LibDeleteTest(string arg)
    {
        long cid = _store.GetOrCreateChainByTitle("🧪 Library delete test");
        var b = _store.AddBlock(new Block { Title = "🧪 delete me " + arg, AppName = "Note", Proc = "", OcrText = "libdeltest", CreatedUtc = DateTime.UtcNow }, cid);
        _store.DeleteBlocks(new List<long> { b.Id });
        bool gone = _store.GetBlock(b.Id) == null || _store.IsTrashed(b.Id);
        bool offChain = !_store.IsInChain(cid, b.Id);
        _store.DeleteChain(cid);
        return gone && offChain ? "ok — the block left the vault and the chain" : $"FAILED (gone={gone}, offChain={offChain})";
    }

    /// <summary>A survey of the vault: blocks per kind and per chain, written to lore-survey.txt.</summary>
    private static string LoreSurvey(Store s)
    {
        var sb = new StringBuilder($"ZalveMex vault survey — {DateTime.Now:yyyy-MM-dd HH:mm}\n\n");
        var counts = s.CountBlocksPerChain();
        var chains = s.GetTopicChains();
        sb.AppendLine($"{s.BlockCount()} blocks · {chains.Count} topic chains\n");
        foreach (var c in chains.OrderByDescending(c => counts.GetValueOrDefault(c.Id)).Take(60))
            sb.AppendLine($"{counts.GetValueOrDefault(c.Id),6}  {c.Title}");
        string path = Path.Combine(s.DataDir, "lore-survey.txt");
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    /// <summary>dev:daylinktest — today's day chain and whether today's blocks are in it.</summary>
    private string DayLinkTest()
    {
        var day = _store.GetDailyChainForDate(DateTime.Today);
        var today = BlocksForDay(DateTime.Today);
        if (day == null) return $"no day chain for today ({today.Count} block(s) today)";
        var order = _store.GetChainOrder(day.Id).ToHashSet();
        int linked = today.Count(b => order.Contains(b.Id));
        return $"day chain #{day.Id} \"{day.Title}\" holds {linked} of today's {today.Count} block(s)";
    }

    /// <summary>dev:judge — every recent search re-run, with how many hits each gets now (a words
    /// suffix "…off" switches that search switch off for the run: gateoff, subjectoff, alloff…).</summary>
    private async void SearchJudgeAsync(string? off)
    {
        var queries = (_store.GetSetting("searchHistory") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(20).ToList();
        if (queries.Count == 0) { Log.Write("[judge] no searches to judge"); return; }
        bool switched = off != null && SetSearchSwitch(off, false);
        try
        {
            foreach (var q in queries)
            {
                var hits = await Task.Run(() => HybridSearch(q));
                Log.Write($"[judge] \"{q}\" → {hits.Count} hit(s){(off != null ? $" ({off} off)" : "")}: " + string.Join(" · ", hits.Take(5).Select(h => Trunc(h.Title ?? "", 30))));
            }
        }
        finally { if (switched) SetSearchSwitch(off!, true); }
        Status.Text = $"⚖ {queries.Count} search(es) judged — see the log.";
    }

    /// <summary>"index": the folder window — every indexed root, its toggles and presets.</summary>
    private void OpenIndexExplorer()
    {
        var win = new FolderPickWindow(_store) { Owner = this };
        win.Closed += (_, _) => { if (win.Applied) Status.Text = "🗂 Folder rules applied — rescanning with the new map."; };
        win.Show();
    }

    /// <summary>A card for what was being watched (service, title, how far in), drawn and stored
    /// encrypted like a capture; its path, or null.</summary>
    private string? RenderWatchCard(string service, string title, int posSec, int durSec)
    {
        try
        {
            const int W = 960, H = 540;
            var png = OfficeThumb.Draw(W, H, dc =>
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x18)), null, new Rect(0, 0, W, H));
                var tf = new Typeface("Segoe UI");
                FormattedText T(string s, double size, Brush b) => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, size, b, 1.0) { MaxTextWidth = W - 96 };
                dc.DrawText(T(service.ToUpperInvariant(), 28, new SolidColorBrush(Color.FromRgb(0xE5, 0x09, 0x14))), new Point(48, 48));
                dc.DrawText(T(title, 40, Brushes.White), new Point(48, 110));
                double frac = durSec > 0 ? Math.Clamp(posSec / (double)durSec, 0, 1) : 0;
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x4C)), null, new Rect(48, H - 90, W - 96, 8), 4, 4);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0xE5, 0x09, 0x14)), null, new Rect(48, H - 90, (W - 96) * frac, 8), 4, 4);
                dc.DrawText(T($"{Clock(TimeSpan.FromSeconds(posSec))} / {Clock(TimeSpan.FromSeconds(durSec))}", 22, Brushes.Gainsboro), new Point(48, H - 70));
            });
            string shot = Path.Combine(_store.ShotsDir, $"{Guid.NewGuid():N}.png");
            ShotCrypto.EncryptToFile(png, shot);
            return shot;
        }
        catch (Exception ex) { Log.Write("watch card: " + ex.Message); return null; }
    }

    /// <summary>dev:adoptlist — a chain's songs become its own music list (the chain plays from it).</summary>
    private Block? AdoptChainAsList(long chainId)
    {
        var chain = _store.GetChain(chainId);
        if (chain == null) return null;
        if (ListOwningChain(chainId) is { } have) return have;
        var songs = _store.GetBlocks(chainId).Where(b => b.Proc != PlaylistProc && (IsPlayableSong(b) || IsYouTubeTrack(b))).ToList();
        if (songs.Count == 0) return null;
        var pl = _store.AddBlock(new Block
        {
            Title = "🎵 " + ChainDisplayName(chain.Title), AppName = "Playlist", Proc = PlaylistProc,
            OcrText = string.Join("\n", songs.Select(t => t.Title)), CreatedUtc = DateTime.UtcNow,
        }, chainId);
        WritePlaylistOrder(pl, songs.Select(s => s.Id).ToList());
        _store.SetSetting(MusicChainKey(pl.Id), chainId.ToString());
        Log.Write($"[dev] adoptlist: chain {chainId} plays from list {pl.Id} ({songs.Count} songs)");
        return pl;
    }

    /// <summary>dev:twinsplit — music lists in a chain that share one name (twins split off by the
    /// artist gate); with fix, their tracks are joined into the first and the others leave the chain.</summary>
    private void TwinSplit(long chainId, bool do_)
    {
        var lists = _store.GetBlocks(chainId).Where(b => b.Proc == PlaylistProc).GroupBy(b => ListName(b.Title)).Where(g => g.Count() > 1).ToList();
        if (lists.Count == 0) { Log.Write($"[dev] twinsplit {chainId}: no twins"); return; }
        foreach (var g in lists)
        {
            var keep = g.First();
            Log.Write($"[dev] twinsplit {chainId}: \"{g.Key}\" × {g.Count()} — lists {string.Join(",", g.Select(b => b.Id))}");
            if (!do_) continue;
            var tracks = g.SelectMany(l => PlaylistTrackIds(l.Id)).Distinct().ToList();
            WritePlaylistOrder(keep, tracks);
            _store.SetChainOrder(chainId, _store.GetChainOrder(chainId).Where(id => id == keep.Id || !g.Any(x => x.Id == id)).ToList());
        }
        if (do_) Reload(false);
    }

    /// <summary>dev:slidetest census — every element under <paramref name="node"/> with a running animation.</summary>
    private static void Census(DependencyObject node, string path, List<string> found, int depth)
    {
        if (depth > 60) return;
        if (node is UIElement u && u.HasAnimatedProperties) found.Add(path);
        if (node is Animatable a && a.HasAnimatedProperties) found.Add(path + "(transform)");
        if (node is UIElement ue && ue.RenderTransform is Animatable rt && rt.HasAnimatedProperties) found.Add(path + ".RenderTransform");
        int n = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < n; i++)
        {
            var c = VisualTreeHelper.GetChild(node, i);
            string name = c is FrameworkElement fe && fe.Name.Length > 0 ? fe.Name : c.GetType().Name;
            Census(c, path + "/" + name, found, depth + 1);
        }
    }
}
