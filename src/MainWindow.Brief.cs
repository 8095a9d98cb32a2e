using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Recall;

// Day Brief, what happens after the panel slides out, settings cards.
public partial class MainWindow
{
    static string BriefKey(DateTime day) => "brief:" + day.ToString("yyyy-MM-dd");

    private DayBrief? ReadBrief(DateTime day)
    {
        try { return _store.GetSetting(BriefKey(day)) is { Length: > 0 } j ? JsonSerializer.Deserialize<DayBrief>(j) : null; }
        catch { return null; }
    }

    /// <summary>The day's brief: what was opened and captured that day, boiled down to its main
    /// points (the summariser), with the blocks it rests on. Written once per day unless fresh.</summary>
    private async Task<DayBrief?> EnsureBriefAsync(DateTime day, bool fresh = false)
    {
        if (!fresh && ReadBrief(day) is { } have) return have;
        try
        {
            var blocks = BlocksForDay(day).Where(b => !Block.IsMachinery(b.Proc)).ToList();
            if (blocks.Count == 0) return null;
            var sum = await Task.Run(() => Summarizer.Summarize(blocks.Select(b => (b.Title ?? "") + ". " + (b.OcrText ?? "")).ToList()));
            var key = blocks.OrderByDescending(b => (b.OcrText ?? "").Length).Take(LibMaxSuggestions).Select(b => b.Id).ToList();
            var text = sum.Points.Count > 0 ? string.Join("\n", sum.Points.Select(p => "• " + p))
                     : $"{blocks.Count} thing{(blocks.Count == 1 ? "" : "s")} from that day.";
            var brief = new DayBrief(day.ToString("yyyy-MM-dd"), text, key, "summary", DateTime.UtcNow);
            _store.SetSetting(BriefKey(day), JsonSerializer.Serialize(brief));
            return brief;
        }
        catch (Exception ex) { Log.Write("[brief] write: " + ex.Message); return null; }
    }

    private HashSet<string> BriefMuted() =>
        (_store.GetSetting("brief:muted") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static string BriefDoneKey(DateTime d) => "brief:done:" + d.ToString("yyyy-MM-dd");
    private HashSet<string> BriefDone(DateTime d) =>
        (_store.GetSetting(BriefDoneKey(d)) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    private void OpenDayBrief(DateTime day)
    {
        var win = new DayBriefWindow(
            ReadBrief, BlocksForDay, EnsureBriefAsync,
            (d, ids) => ShowResult(_store.GetBlocksByIds(ids).OfType<Block>().ToList(), $"☀ {d:dddd, MMM d}", $"☀ The brief's blocks from {d:MMMM d}."),
            b => BlockOpener.Open(b), b => BlockOpener.Open(b),
            (b, anchor) => OpenReminderDialogFor(new BlockVM(b)),
            BriefMuted,
            (k, on) => { var m = BriefMuted(); if (on) m.Add(k); else m.Remove(k); _store.SetSetting("brief:muted", string.Join("\n", m)); },
            AppLedger)
        {
            Owner = this,
            // The greeting's name is the call name the SEND card keeps; the day's dealt-with
            // surprises are kept per day, one key a line.
            CallName = () => ShareCallName, SaveCallName = n => ShareCallName = n,
            DoneFor = BriefDone,
            MarkDone = (d, k) => { var s = BriefDone(d); s.Add(k); _store.SetSetting(BriefDoneKey(d), string.Join("\n", s)); },
            UnmarkDone = (d, k) => { var s = BriefDone(d); s.Remove(k); _store.SetSetting(BriefDoneKey(d), string.Join("\n", s)); },
        };
        _store.SetSetting("brief:lastShown", DateTime.Today.ToString("yyyy-MM-dd"));
        win.Show();
    }

    /// <summary>Once a day, the first slide-out shows yesterday's brief — when yesterday holds anything.</summary>
    private async void MaybeAutoPopDayBrief()
    {
        try
        {
            if (_store.GetSetting("brief:lastShown") == DateTime.Today.ToString("yyyy-MM-dd") || _store.GetSetting("brief:auto") == "0") return;
            var day = DateTime.Today.AddDays(-1);
            if (await EnsureBriefAsync(day) == null) return;
            if (!_slidOut) return;
            OpenDayBrief(day);
        }
        catch (Exception ex) { Log.Write("[brief] auto: " + ex.Message); }
    }

    /// <summary>A radio pulse on the Day Brief button: two rings of its opacity.</summary>
    private void PulseDayBriefButton()
    {
        var a = new DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(420)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(2) };
        DayBriefBtn.BeginAnimation(OpacityProperty, a);
    }

    // ── after the panel is out ──

    /// <summary>The panel has landed: the tab's watch and the route card are made ready, and
    /// search focus goes to the box.</summary>
    private void AfterSlideOutShown(int gen, System.Drawing.Rectangle wa, bool oldSlide, bool fromPull)
    {
        if (gen != _slideGen || !_slidOut) return;
        _landedGen = gen;
        _paused = false;
        try { PrewarmRouteCard(); } catch { }
        if (!fromPull) { RecallBox.Focus(); System.Windows.Input.Keyboard.Focus(RecallBox); }
        Log.Write($"[slide] out and shown (gen {gen}{(oldSlide ? ", old slide" : "")}{(fromPull ? ", from the tab" : "")})");
    }

    /// <summary>Coming back after a long time away: a line on what arrived meanwhile.</summary>
    private void MaybeAwaySummary()
    {
        try
        {
            var away = DateTime.UtcNow - _slideOutAt;
            if (_slideOutAt == default || away.TotalMinutes < 30) return;
            int n = _store.CountBlocksAfter(_lastSeenMaxBlockId);
            if (n > 0) Status.Text = $"While you were away ({(away.TotalHours >= 1 ? $"{away.TotalHours:0} h" : $"{away.TotalMinutes:0} min")}): {n} new block{(n == 1 ? "" : "s")}.";
        }
        catch (Exception ex) { Log.Write("away summary: " + ex.Message); }
    }

    // ── settings ──

    /// <summary>The settings cards: the key a card's pill carries in its Tag, and its title.</summary>
    /// <summary>The settings cards in pill order (ten, phone, peers, five): key, card, pill label.</summary>
    private List<(string Key, Border Card, string Text)> SettingsCards() => new()
    {
        ("summon", SetCardSummon, "⇤ Summon"), ("myfiles", SetCardMyFiles, "📁 My files"), ("update", SetCardUpdate, "⟳ Update"),
        ("pro", SetCardPro, "💎 Pro"), ("menus", SetCardMenus, "☰ Menus"), ("tasks", SetCardTasks, "✔ Tasks"),
        ("startup", SetCardStartup, "⏻ Startup"), ("privacy", SetCardPrivacy, "🔒 Privacy"), ("app", SetCardApp, "▣ App"),
        ("email", SetCardEmail, "✉ Email"), ("phone", SetCardPhone, "📱 Phone"), ("peers", SetCardPeers, "📡 Peers"),
        ("feed", SetCardFeed, "☀ Feed"), ("cloud", SetCardCloud, "☁ Cloud"), ("locations", SetCardLocations, "📂 Locations"),
        ("backups", SetCardBackups, "💾 Backups"), ("connections", SetCardConnections, "🔌 Connections"),
    };

    private void TrailResize_Tick(object? sender, EventArgs e)
    {
        _trailResizeTimer?.Stop();
        RefreshViewedTrail();
    }

    /// <summary>A rounded TextBox look: a border of the given corner radius around the text host.</summary>
    private static ControlTemplate RoundBoxTemplate(double radius)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var host = new FrameworkElementFactory(typeof(ScrollViewer)) { Name = "PART_ContentHost" };
        border.AppendChild(host);
        return new ControlTemplate(typeof(TextBox)) { VisualTree = border };
    }

    /// <summary>The trail bar's rounded top — its corners follow the fold's width.</summary>
    private void SetupTrailBarCathedral()
    {
        double w = TrailFold.ActualWidth;
        if (w <= 0) return;
        TrailFold.Clip = new RectangleGeometry(new Rect(0, 0, w, Math.Max(1, TrailFold.ActualHeight)), 14, 14);
    }

    private void ApplySmart(string key)
    {
        CloseFavMenu();
        LearnTargets().FirstOrDefault(x => x.Key == key)?.Do(null);
    }
}
