using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Speech.Synthesis;
using NAudio.Wave;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfBrush = System.Windows.Media.Brush;
using WpfPath = System.Windows.Shapes.Path;
using WpfRect = System.Windows.Shapes.Rectangle;
using WpfButton = System.Windows.Controls.Button;
using ToolTip = System.Windows.Controls.ToolTip;

namespace Recall;

/// <summary>Always-visible second-brain window: search box + filterable feed of captured blocks.</summary>
public partial class MainWindow
{
    private string ScoutDev(string args)
    {
        var p = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0) return "usage: dev:scout <id[,id]> [sites] [watch] | ticked | stop";
        // The run is cancelled before the reply is built, so a run that is still going reports
        // "stopping".
        if (p[0] == "stop") { _scout?.Cts.Cancel(); return _scout == null || _scout.Done ? "no run" : "stopping"; }
        // The site count is clamped to 1..12 and defaults to 4 when it is missing or not a number.
        // For example, "99" becomes 12.
        int sites = p.Length > 1 && int.TryParse(p[1], out var n) ? Math.Clamp(n, 1, 12) : 4;
        var seeds = p[0] == "ticked"
            ? TickedBlocksAllRails().Select(v => v.Source).Where(b => b.Id > 0).Take(4).ToList()
            : p[0].Split(',').Select(x => long.TryParse(x, out var i) ? _store.GetBlock(i) : null).OfType<Block>().ToList();
        if (seeds.Count == 0) return "no such block(s)";
        StartScout(seeds, sites, p.Any(x => x.Equals("watch", StringComparison.OrdinalIgnoreCase)));
        return $"scouting {string.Join(",", seeds.Select(b => b.Id))} for up to {sites} site(s)";
    }

    private bool SearchIsBusy =>
        _debounce.IsEnabled                                                  // a query is still pending
        || (!string.IsNullOrEmpty(_transientSearch) && (_semPending == _transientSearch || _picPending == _transientSearch));
    /// <summary>**SearchBusyKick** keeps the sweep as the indicator of record: called
    /// from the result-paint paths, it re-arms the bar WHILE the pipeline is still
    /// busy — so even with no pane animation rendering, the sweep that WAS running
    /// re-fires (the user's ratified style) until the result is actually on screen.</summary>
    private void SearchBusyKick()
    {
        // While the build bar is visible it owns the indicator, so the sweep is not started over
        // it. An empty query never starts a sweep.
        if (string.IsNullOrWhiteSpace(RecallBox.Text) || SearchBuildBar.Visibility == Visibility.Visible) return; // card wins
        ShowSweep(true);
        // The watch timer is created only once and then reused. Each call only starts it again, so
        // ticks never stack up.
        if (_sweepWatch == null)
        {
            _sweepWatch = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(120) };
            _sweepWatch.Tick += (_, _) =>
            {
                // Each tick, 120 ms apart, checks whether the search is still running. The sweep
                // stays up while it is busy, and an empty box lets it hide.
                if (SearchIsBusy && !string.IsNullOrWhiteSpace(RecallBox.Text)) return;
                // Keeps the sweep on screen for at least 450 ms after it was shown. Without this,
                // a fast result would make it flash on and off.
                if ((DateTime.UtcNow - _sweepShownAt).TotalMilliseconds < 450) return;   // minimum time on screen
                _sweepWatch.Stop();
                ShowSweep(false);
            };
        }
        if (!_sweepWatch.IsEnabled) _sweepWatch.Start();
    }

    private ScoutRowUi ScoutRow(ScoutRun run, string title, string sub, string glyph, string tint, string ink, bool pulse = false)
    {
        var r = new ScoutRowUi();
        r.Glyph = new TextBlock { Text = glyph, FontSize = 14, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Segoe UI Emoji, Segoe UI Symbol, Segoe UI"), Foreground = Ui.Brush(ink) };
        r.Coin = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = Ui.Brush(tint), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top, Child = r.Glyph };
        if (pulse)
        {
            var a = new DoubleAnimation(1, 0.4, TimeSpan.FromMilliseconds(650)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            r.Coin.BeginAnimation(OpacityProperty, a);
        }
        r.Thumb = new Border { Width = 58, Height = 40, CornerRadius = new CornerRadius(6), Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed, BorderBrush = Ui.Brush("#E1E6EF"), BorderThickness = new Thickness(1), ClipToBounds = true };
        r.Title = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ScoutInk, TextTrimming = TextTrimming.CharacterEllipsis };
        r.Sub = new TextBlock { Text = sub, FontSize = 11.5, Foreground = ScoutSoft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0), MaxHeight = 48 };
        r.Actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        var right = new StackPanel();
        right.Children.Add(r.Title); right.Children.Add(r.Sub); right.Children.Add(r.Actions);
        var line = new DockPanel();
        DockPanel.SetDock(r.Coin, Dock.Left);
        DockPanel.SetDock(r.Thumb, Dock.Right);
        line.Children.Add(r.Coin); line.Children.Add(r.Thumb); line.Children.Add(right);
        r.Root = new Border { CornerRadius = new CornerRadius(11), Padding = new Thickness(8, 7, 8, 8), Margin = new Thickness(0, 1, 0, 1),
            Background = WpfBrushes.Transparent, Child = line };
        // The row starts transparent and 6 px low, and the animations below slide it into place.
        r.Root.Opacity = 0; r.Root.RenderTransform = new TranslateTransform(0, 6);
        r.Root.MouseEnter += (_, _) => { if (r.BlockId > 0) r.Root.Background = Ui.Brush("#F4F7FC"); };
        r.Root.MouseLeave += (_, _) => r.Root.Background = WpfBrushes.Transparent;
        // Rows with no block id, such as headers or settled rows, are not clickable. A failure to
        // open the block is logged rather than thrown.
        r.Root.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (r.BlockId <= 0) return; var b = _store.GetBlock(r.BlockId); if (b == null) return; try { BlockOpener.Open(b); } catch (Exception x) { Log.Write("[scout] open: " + x.Message); } };
        run.Rows.Children.Add(r.Root);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        r.Root.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
        ((TranslateTransform)r.Root.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        // The new row lands below the panel's fold — bring it into view, or the run goes
        // on in a place nobody is looking (the "→ added" that arrived off-screen).
        if (run.Rows.Parent is ScrollViewer sv) sv.ScrollToEnd();
        return r;
    }

    /// <summary>Update a row IN PLACE: letter/arrow coin, plain line, image, nothing else.</summary>
    private static void ScoutRowState(ScoutRowUi r, string glyph, string tint, string ink, string sub)
    {
        // Clears the pulse animation first, so that setting opacity to 1 actually takes effect.
        r.Coin.BeginAnimation(OpacityProperty, null); r.Coin.Opacity = 1;
        r.Glyph.Text = glyph; r.Glyph.Foreground = Ui.Brush(ink); r.Coin.Background = Ui.Brush(tint);
        r.Sub.Text = sub;
        if (r.BlockId > 0) { r.Root.Cursor = Cursors.Hand; r.Root.ToolTip = "Open it · " + r.Url; }
    }

    private void ScoutThumb(ScoutRowUi r, long id)
    {
        try
        {
            var nb = _store.GetBlock(id); if (nb == null) return;
            r.Title.Text = Trunc(ChainTitleOf(nb), 46) ?? "";   // site THE SCOUTS SAW (may beat the search; IS THE LABEL)
            if (!string.IsNullOrEmpty(nb.ScreenshotPath) && File.Exists(nb.ScreenshotPath))
            {
                var bmp = ShotCrypto.LoadBitmap(nb.ScreenshotPath, 116);
                if (bmp != null) { r.Thumb.Background = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Top }; r.Thumb.Visibility = Visibility.Visible; }
            }
        }
        catch (Exception e) { Log.Write("[scout] thumb: " + e.Message); }
    }

    private void ScoutReviewButtons(ScoutRun run, ScoutRowUi r)
    {
        r.Actions.Children.Clear();
        // Tight verbs — the grammar test ("you say … × N") passes on one word.
        var keep = ScoutPill("✓  Keep", "Into the chain with the others", "#E3F4EC", "#A8DCC4", "#0F7A5E", small: true);
        var no   = ScoutPill("✕  Not this", "Throw it away — the scouts won't bring this page back", "#F1F3F8", "#DDE2EC", "#5A6478", small: true);
        keep.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true; r.Actions.Visibility = Visibility.Collapsed;
            // When the keep succeeds, the " — keep it?" suffix is removed from the line before
            // "kept — " is added in front.
            if (KeepScoutPick(run.ChainId, r.BlockId)) ScoutRowState(r, "✓", "#E3F4EC", "#0F9D7A", "kept — " + r.Sub.Text.Replace(" — keep it?", ""));
            else
            {
                // Settled elsewhere between showing and clicking (e.g. the T1
                // one-button file): say that, not ✕ "thrown away" — a neutral dot,
                // since no one decided discard here.
                r.BlockId = 0; r.Root.Cursor = null; r.Root.ToolTip = null; r.Thumb.Visibility = Visibility.Collapsed;
                ScoutRowState(r, "–", "#EEF0F4", "#7E8CA0", "no longer waiting — it was settled somewhere else");
            }
            // The run's summary line is rewritten only after the run is done.
            if (run.Done) run.Sub.Text = $"{run.Kept.Count} kept" + (run.Review > 0 ? $" · {run.Review} to review" : "");
        };
        no.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // Saves the id before it is zeroed below. A pick is rejected only if it is still
            // pending.
            var bid = r.BlockId;
            // Through the store's verdict authority — never a raw store call from a scout cluster.
            if (ScoutPickPending(run.ChainId, bid)) RejectScoutPick(run.ChainId, bid);
            r.BlockId = 0; r.Root.Cursor = null; r.Root.ToolTip = null; r.Actions.Visibility = Visibility.Collapsed; r.Thumb.Visibility = Visibility.Collapsed;
            ScoutRowState(r, "–", "#EEF0F4", "#7E8CA0", "thrown away — the scouts won't bring it back");
            if (run.Done) run.Sub.Text = $"{run.Kept.Count} kept" + (run.Review > 0 ? $" · {run.Review} to review" : "");
        };
        r.Actions.Children.Add(keep); r.Actions.Children.Add(no);
        r.Actions.Visibility = Visibility.Visible;
    }

    /// <summary>Shows this run's picks that are still waiting for a verdict, each with
    /// its keep / not-this buttons, and counts them into the run's review total.</summary>
    private void ShowPendingScoutPicks(ScoutRun run)
    {
        // Only suggestions tagged with this run's name are shown. Suggestions from other runs are
        // left alone.
        var mine = "[🔭 " + run.Name + ":";
        foreach (var (s, conf) in _store.GetDossierSuggestions(run.ChainId).Where(x => x.Item1.Proc == "scout" && (x.Item1.WindowTitle ?? "").Contains(mine)))
        {
            var r = ScoutRow(run, Host(ScoutUrlOf(s)), "", "?", "#FFF4DE", "#C27C0E");
            r.BlockId = s.Id; r.Url = ScoutUrlOf(s); r.Conf = conf;
            ScoutThumb(r, s.Id);
            // Pulls the reason text out of the title tag. When the tag does not match, a generic
            // "last run" reason is used instead.
            var why = Regex.Match(s.WindowTitle ?? "", @"\[🔭 [^:]*: ([^\]]*?) · \d+% sure\]");
            ScoutRowState(r, "?", "#FFF4DE", "#C27C0E", (why.Success ? why.Groups[1].Value : "waiting from the last run") + $"  ·  {conf:P0} — keep it?");
            ScoutReviewButtons(run, r);
            run.Review++;
        }
    }

    private static Border ScoutPill(string text, string tip, string bg, string rim, string fg, bool small = false)
    {
        var b = new Border { CornerRadius = new CornerRadius(20), Padding = small ? new Thickness(11, 3, 12, 4) : new Thickness(15, 7, 16, 8), Cursor = Cursors.Hand,
            Margin = small ? new Thickness(0, 0, 6, 0) : new Thickness(8, 0, 0, 0), Background = Ui.Brush(bg), BorderBrush = Ui.Brush(rim), BorderThickness = new Thickness(1), ToolTip = tip };
        b.Child = new TextBlock { Text = text, FontSize = small ? 12 : 13, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(fg) };
        b.Tag = b.Background;   // the resting background, restored on leave
        var baseColor = ((SolidColorBrush)b.Background).Color;
        b.MouseEnter += (_, _) =>
        {
            // Tag holds the resting brush. It is compared by colour, so a pill whose colour
            // matches its start colour swaps to the rim colour on hover. Any other pill only dims.
            if (b.Tag is SolidColorBrush rest && rest.Color == baseColor) { b.Background = Ui.Brush(rim); return; }
            b.Opacity = 0.86;
        };
        b.MouseLeave += (_, _) => { b.Opacity = 1; if (b.Tag is WpfBrush rest) b.Background = rest; };
        // Handles the press so the row under the pill does not act on it. The row's own click also
        // checks the handled flag.
        b.MouseLeftButtonDown += (_, e) => e.Handled = true;
        return b;
    }

    // ---- search sweep: the extracted store-side spinner, at last 1:1 (2026-07-02) ------
    // A cyan dash in a pill, gliding across the search box while the pipeline has work.
    // Stays up while BUSY on the same terms; the watch tick owns the hide.
    private void ShowSweep(bool on)
    {
        // Showing again while already shown does nothing. Without this guard, the start time would
        // reset and the dash animation would restart partway through.
        if (on == _sweepOn) return;
        _sweepOn = on;
        if (on)
        {
            _sweepShownAt = DateTime.UtcNow;
            // Before layout, ActualWidth is 0, so 520 is used instead. The travel never drops
            // below 200. The dash starts one dash-width to the left, off the track.
            var travel = Math.Max(200, SearchSweep.ActualWidth > 0 ? SearchSweep.ActualWidth : 520);
            SearchSweepX.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new DoubleAnimation(-SearchSweepDash.Width, travel, TimeSpan.FromMilliseconds(950)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } });
            SearchSweep.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
        }
        else
        {
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
            // Clears the X animation only if no new show started during the 220 ms fade. Otherwise
            // a quick hide followed by a show would freeze the dash.
            fade.Completed += (_, _) => { if (!_sweepOn) SearchSweepX.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null); };
            SearchSweep.BeginAnimation(OpacityProperty, fade);
        }
    }

    // ---- "making it" bar: count-up over the search-box sweep ---------------------
    // The search scouts share ONE indicator (operator, 2026-06-30): the sweep's BEGIN
    // bar grows in WIDTH and holds, and a legend in the search box names the file and
    // counts up X of N. Held-and-counting, NOT the straight-to-100 photo BEGIN. The
    // store scout card sweeps by moving rect, so a cluttered rectangle
    // crawling through text cannot communicate progress.
    private void ShowBuildBar(string title, int total)
    {
        // Stops the sweep watch first, so its next tick cannot hide or show the sweep under the
        // bar.
        _sweepWatch?.Stop(); ShowSweep(false);     // the card owns the indicator while it's up
        // Removes any running scale animation before setting it to 0. An animated value would
        // override a plain local assignment.
        SearchBuildScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        SearchBuildScale.ScaleX = 0;
        SearchBuildText.Text = $"Making {title} · 0 of {total:N0}";
        SearchBuildBar.Visibility = Visibility.Visible;
        SearchBuildBar.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
    }
    private void SetBuildProgress(string title, int done, int total)
    {
        SearchBuildText.Text = $"Making {title} · {done:N0} of {total:N0}";
        SearchBuildScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(total <= 0 ? 1 : Math.Min(1.0, (double)done / total), TimeSpan.FromMilliseconds(180))
                { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
    }
    /// <summary>DEV: show the making-it bar with believable numbers for 3 s — lets the
    /// operator see the card without building 58 Excel files first.</summary>
    private async void DevBuildBar()
    {
        ShowBuildBar("📊 Excel files · Nov 9–15, 2026", 58);
        SetBuildProgress("📊 Excel files · Nov 9–15, 2026", 23, 58);
        Log.Write("[dev] buildbar shown at 23 of 58 for 3 s");
        await System.Threading.Tasks.Task.Delay(3000);
        HideBuildBar();
    }
    private void HideBuildBar()
    {
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(260));
        // Collapses the bar only if it really faded out. If it was shown again during the fade,
        // its opacity is back up and it stays visible.
        fade.Completed += (_, _) => { if (SearchBuildBar.Opacity < 0.05) SearchBuildBar.Visibility = Visibility.Collapsed; };
        SearchBuildBar.BeginAnimation(OpacityProperty, fade);
    }
    /// <summary>Does the saved clip satisfy the asked media kind — and for which reason?
    /// "youtube" asks HOW IT WAS FOUND (the family's SearchKind), never the filename: it
    /// matches only YouTube-sourced captures, so the facet can't dead-end on results that
    /// lost their .yt suffix. Music is SONG-ness, never format — a Suno generation is a
    /// .wav; file.extract wav/mp3 is Source.Type, a DIFFERENT fact.</summary>
    private static bool KindSatisfiedByMedia(Block b, string kindWord)
    {
        if (MusicKindWords.Contains(kindWord)) return IsPlayableSong(b);
        // A video counts as found on YouTube, or as having a target whose name ends in a video
        // extension. Kind words that are neither music nor video never match.
        if (VideoKindWords.Contains(kindWord)) return IsYouTubeTrack(b)
            || (b.Target is { Length: > 0 } t && VideoExts.Any(x => t.EndsWith(x, StringComparison.OrdinalIgnoreCase)));
        return false;
    }

    /// <summary>THE FIRST NAMED RAIL (2026-07-12, the operator): the query's EXACT one must
    /// come first. CaseInsensitive — PascalCase names reachable by name.</summary>
    private HashSet<long> ExactChainIdsFor(string query) => _store.GetFileableChains()
        .Where(c => Store.IsExactChainName(c.Title, query)).Select(c => c.Id).ToHashSet();

    private static List<BlockVM> HoistExactChain(List<BlockVM> regrouped, HashSet<long> exactChainIds) =>
        exactChainIds.Count == 0 ? regrouped
            : [.. regrouped.OrderByDescending(b => exactChainIds.Contains(b.HomeChainId))];   // false < true: exact chain's rails sort first

    private Dictionary<long, int> LaneEvidence(IEnumerable<BlockVM> lane)
    {
        var evidence = new Dictionary<long, int>();
        // Counts blocks per home chain. Blocks without an id, blocks without a chain, and blocks
        // already held in _lastPic are skipped.
        foreach (var b in lane)
            if (b.Source.Id > 0
                && b.HomeChainId > 0
                && !_lastPic.ContainsKey(b.Source.Id))
                evidence[b.HomeChainId] = evidence.GetValueOrDefault(b.HomeChainId) + 1;
        return evidence;
    }

    /// <summary>Nomination MEMOIZED on query + evidence. Consumers
    /// must iterate FRESH — Reach ages, so a reused list card-sorts off a stale moment while its label reads fresh (the
    /// "Music so far" frame-back was exactly this: a cached list re-narrowed to the frozen
    /// decay); the memo buys ONE pass for the several consumers of one keystroke.</summary>
    private List<Chain> NominatedChains(string query, IReadOnlyDictionary<long, int>? evidence)
    {
        // The key sorts evidence by chain id so the same counts always give the same key, whatever
        // order the dictionary was filled in. A null evidence and an empty one give the same key.
        var key = query + "|" + (evidence == null ? "" : string.Join(",", evidence.OrderBy(kv => kv.Key).Select(kv => kv.Key + ":" + kv.Value)));
        // A hit counts only within 2 seconds of when it was stored. After that the nomination is
        // run again, so a list made at an older moment is not reused.
        if (_nominatedMemo is { } m && m.key == key && (DateTime.UtcNow - m.at).TotalSeconds < 2)
            return [.. m.chains];
        // An empty evidence map is passed as null, the same as no evidence at all, so the
        // nominator is never given a provider that returns nothing.
        var chains = ChainNominator.Nominate(_store, query, evidence == null || evidence.Count == 0 ? null : () => evidence)
            .Where(c => RoutableChain(c.Title)).ToList();   // the SMALL-BRAIN idea ≠ tall rails, as the BROAD one (#ChainJunk) — EVERYWHERE
        _nominatedMemo = (key, chains, DateTime.UtcNow);
        return [.. chains];
    }
}
