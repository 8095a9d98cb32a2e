/*
 * Runs the window's web-scout feature. It reorders a chain's blocks after a run and reduces page
 * URLs to keys so already-known or refused pages can be recognised. It collects search results by
 * asking Gemini to search, then follows each result's redirect to the real site, and spaces out
 * and retries its own Gemini calls. It also builds, shows and hides the floating scout card. A
 * ScoutRun carries the shared state: BuildScoutCard stores the card's controls on it, and
 * ScoutStep, ScoutTitle, ScoutSay and ScoutFinish update them as the run progresses.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>
    /// Produces the chain order: ticked concept blocks first, then every other block oldest first,
    /// then the web blocks. Kept pages come by descending score, followed by any other "scout"
    /// blocks oldest first. Example: chain order [5,4,3,2,1], concept [2], kept [(4,0.9),(3,0.7)],
    /// block 1 from "scout" gives [2,5,4,3,1].
    /// </summary>
    private void ScoutOrderNow(ScoutRun run)
    {
        // Without a chain there is nothing to reorder yet.
        if (run.ChainId <= 0) return;
        try
        {
            var all = _store.GetChainOrder(run.ChainId);
            // GetChainOrder is reversed to get oldest first, so the order it returns is read as
            // newest first.
            var oldestFirst = all.AsEnumerable().Reverse().ToList();
            // Grouping before ToDictionary keeps the first block of any repeated id instead of
            // throwing on the duplicate key.
            var byId = _store.GetBlocks(run.ChainId).GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First());
            var concept = run.Concept.Select(b => b.Id).Where(all.Contains).ToList();
            // Ids no longer in the chain are dropped, so PutFirst only receives blocks the chain
            // holds.
            var fresh = run.Kept.OrderByDescending(k => k.Item2).Select(k => k.Item1).Where(all.Contains).ToList();
            var web = fresh.Concat(oldestFirst.Where(id => byId.GetValueOrDefault(id)?.Proc == "scout" && !fresh.Contains(id))).ToList();
            var rest = oldestFirst.Where(id => !concept.Contains(id) && !web.Contains(id));
            PutFirst(run.ChainId, concept.Concat(rest).Concat(web));
            // The second pane is redrawn only when it is showing this same chain.
            if (_secondChainId == run.ChainId) RefreshSecondChain();
        }
        catch (Exception e) { Log.Write("[scout] order: " + e.Message); }
    }
    private static string ScoutUrlOf(Block b) => (b.Target ?? "").StartsWith("http") ? b.Target! : (((b.WindowTitle ?? "").Split(' ', 2)[0].StartsWith("http")) ? (b.WindowTitle ?? "").Split(' ', 2)[0] : "");
    private static string ScoutUrlKey(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")) return "";
        var host = u.Host.ToLowerInvariant().Replace("www.", "");
        var path = u.AbsolutePath.TrimEnd('/');
        return (host + path + u.Query).ToLowerInvariant();
    }
    /// <summary>
    /// Falls back to the input text when it cannot be parsed as an absolute URL.
    /// </summary>
    private static string Host(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host.Replace("www.", "") : url;
    /// <summary>
    /// Gathers every URL key the chain already accounts for: its blocks, its dossier suggestions
    /// and the refused list. Blocks without a usable URL add nothing.
    /// </summary>
    private HashSet<string> ScoutKnownUrls(long chainId)
    {
        var known = new HashSet<string>();
        foreach (var b in _store.GetBlocks(chainId))
        {
            var key = ScoutUrlKey(ScoutUrlOf(b));
            if (key.Length > 0) known.Add(key);
        }
        foreach (var (sb, _) in _store.GetDossierSuggestions(chainId))
        {
            var key = ScoutUrlKey(ScoutUrlOf(sb));
            if (key.Length > 0) known.Add(key);
        }
        // Pages the user refused in earlier rounds stay refused — the
        // store's per-chain "no more like this" list.
        foreach (var u in (_store.GetSetting("scout:no:" + chainId) ?? "")
                     .Split('\n', StringSplitOptions.RemoveEmptyEntries)) known.Add(u);
        return known;
    }

    /// <summary>
    /// A Gemini failure is only logged, so the method still returns hits for whatever links were
    /// collected, possibly none. At most 10 distinct links are used, each resolved in turn.
    /// </summary>
    private async Task<List<WebHit>> ScoutGoogleAsync(string key, string query, CancellationToken ct)
    {
        // no search button here — we ask the model itself to search; the
        // tool's own redirect links are the sources
        var links = new List<(string Title, string Uri)>();
        try
        {
            await ScoutAskAsync(key, "", new() { new("Search the web for the best pages about: " + query +
                    ". Then name them in one short line.") }, ct, links);
        }
        catch (GeminiClient.GeminiException e) { Log.Write($"[scout] google search \"{query}\": {e.Kind} — {e.Message}"); }
        var hits = new List<WebHit>();
        // DistinctBy keeps the first title seen for each link, and Take(10) caps how many
        // redirects are fetched.
        foreach (var (title, uri) in links.DistinctBy(l => l.Uri).Take(10))
        {
            // Checked per link, so a stop takes effect between redirect requests.
            ct.ThrowIfCancellationRequested();
            var real = uri; // opaque search redirect — its Location header names the real site
            try
            {
                using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, uri);
                // Only headers are read; the Location header is all that is needed. A relative
                // Location is resolved against the redirect link.
                using var r = await ScoutRedirectHttp.SendAsync(req, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct);
                if (r.Headers.Location is { } loc)
                    real = loc.IsAbsoluteUri ? loc.AbsoluteUri : new Uri(new Uri(uri), loc).AbsoluteUri;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { Log.Write("[scout] google link: " + e.Message); }
            // An empty title falls back to the site's host.
            hits.Add(new WebHit(title.Length > 0 ? title : Host(real), real, "", "Google"));
        }
        Log.Write($"[scout] google search \"{query}\": {hits.Count} page(s) — {string.Join(" · ", hits.Select(h => Host(h.Url)))}");
        return hits;
    }
    // own Gemini calls keep a spacing between requests and retry politely
    // when Gemini is busy
    private async Task<string> ScoutAskAsync(string key, string system, List<GeminiClient.Part> parts, CancellationToken ct, List<(string Title, string Uri)>? webLinks = null)
    {
        // Network and rate-limit errors are retried twice, after 10 s then 25 s. A third such
        // failure, or any other error kind, propagates to the caller.
        int[] backoff = { 10, 25 };
        for (int attempt = 0; ; attempt++)
        {
            // _scoutLastAsk is shared by every call, so spacing holds across concurrent callers
            // too. Example: last request 1 s ago means a 3 s wait.
            var wait = _scoutLastAsk.AddSeconds(4) - DateTime.UtcNow; // at most one request every 4 s
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
            // Stamped before the request starts, so the 4 s gap is measured between request
            // starts, not from the previous reply.
            _scoutLastAsk = DateTime.UtcNow;
            try { return await GeminiClient.AskAsync(key, _store, system, parts, ct, webLinks); }
            catch (GeminiClient.GeminiException e) when (e.Kind is "net" or "limit" && attempt < backoff.Length)
            {
                Log.Write($"[scout] gemini {e.Kind} — asking again in {backoff[attempt]} s");
                // The card text changes only while a run is still in progress.
                if (_scout is { Done: false } r) r.Sub.Text = $"☁ Gemini is busy — trying again in {backoff[attempt]} s…";
                await Task.Delay(TimeSpan.FromSeconds(backoff[attempt]), ct);
            }
        }
    }
    /// <summary>
    /// Creates the card's controls, stores them on the run for later updates, and adds the card to
    /// RootGrid transparent and shifted down by HandoffMargin. ShowScoutCard then fades and slides
    /// it into place.
    /// </summary>
    private void BuildScoutCard(ScoutRun run)
    {
        var orb = new Border
        {
            Width = RailLineChipH,
            Height = RailLineChipH,
            CornerRadius = new CornerRadius(13),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(0x2D, 0x6C, 0xDF),
                System.Windows.Media.Color.FromRgb(0x0F, 0x9D, 0x7A), 45),
            Effect = new DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0x2D, 0x8C, 0xB0),
                BlurRadius = 14, ShadowDepth = 0, Opacity = 0.45
            },
            Child = new TextBlock
            {
                Text = "🔭", FontSize = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji")
            }
        };
        run.Step = new TextBlock
        {
            Text = "Scout the web", FontSize = 17, FontWeight = FontWeights.Bold,
            Foreground = ScoutInk, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        run.Sub = new TextBlock
        {
            FontSize = 12, Foreground = ScoutSoft, Margin = new Thickness(1, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var title = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(run.Step);
        title.Children.Add(run.Sub);
        // Closing only hides the card; the run and its cancellation token are left alone.
        var close = LearnRoundButton("M0,0 L11,11 M11,0 L0,11", "Close the card — the scouts keep going (🔭 Scout again brings it back)", "#E5484D");
        // dark glyph at rest, white on hover
        ((System.Windows.Shapes.Path)close.Child).Stroke = ScoutSoft;
        close.Background = Ui.Brush("#F1F3F8");
        close.BorderBrush = Ui.Brush("#DDE2EC");
        close.MouseEnter += (_, _) => { ((System.Windows.Shapes.Path)close.Child).Stroke = System.Windows.Media.Brushes.White; };
        close.MouseLeave += (_, _) => { ((System.Windows.Shapes.Path)close.Child).Stroke = ScoutSoft; close.Background = Ui.Brush("#F1F3F8"); };
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; CloseScoutCard(run); };
        var header = new DockPanel { Margin = new Thickness(18, 16, HandoffMargin, 8) };
        DockPanel.SetDock(orb, Dock.Left);
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(orb);
        header.Children.Add(close);
        // Added last so it takes the header's remaining width between the orb and the close
        // button.
        header.Children.Add(title);
        // A single ticked block is named by its cleaned title, truncated to 44 characters; any
        // other count is shown as a number.
        var seed = new TextBlock
        {
            Text = "From your " + (run.Concept.Count == 1 ? "“" + Trunc(ChainTitleOf(run.Concept[0]), 44) + "”" : $"{run.Concept.Count} ticked blocks"),
            FontSize = 12, Foreground = Ui.Brush("#3C4A66"),
            Margin = new Thickness(18, 0, 18, 8),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        run.Rows = new StackPanel { Margin = new Thickness(LaneArrowGap, 0, LaneArrowGap, 0) };
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(220.0, RootGrid.ActualHeight * 0.50),
            Content = run.Rows
        };
        run.StopBtn = ScoutPill("■  Stop", "Stop the scouts — what they brought back stays", "#FCEDEE", "#F2C4C7", "#B0353B", false);
        run.StopBtn.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // not Done — the run winds down through its own cancellation path
            run.Cts.Cancel();
            run.Step.Text = "Stopping…";
        };
        run.ShowBtn = ScoutPill("⛓  Show the chain", "Put the chain on the 2nd", "#EAF1FB", "#B9CCE8", "#2D6CDF", false);
        run.ShowBtn.Visibility = Visibility.Collapsed;
        // Does nothing until the run has a chain to show.
        run.ShowBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (run.ChainId > 0) OpenSecondChain(run.ChainId); };
        var footer = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // show / hide the scout's browser only — the run itself is never touched
        run.WatchBtn = ScoutPill("👁  Watch", "Show the scout's browser while it reads each site — click again to tuck it away", "#F1F3F8", "#DDE2EC", "#3C4A66", false);
        ScoutWatchLook(run);
        run.WatchBtn.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // A click turns watching off if it was on for any reason, the saved setting or
            // WatchOnce. It clears WatchOnce so a one-off watch never persists. Example: setting
            // "0" with WatchOnce true gives off.
            var on = !ScoutWatchOn && !run.WatchOnce;
            run.WatchOnce = false;
            _store.SetSetting("scout:watch", on ? "1" : "0");
            ScoutWatchLook(run);
            // apply live: the frame appears or tucks away while the scout reads
            run.Web?.Watch(on ? ScoutWatchAreaPx() : null);
            Log.Write("[scout] watch " + (on ? "on" : "off") + (run.Web == null ? " (no browser open right now)" : ""));
        };
        footer.Children.Add(run.WatchBtn);
        footer.Children.Add(run.ShowBtn);
        footer.Children.Add(run.StopBtn);
        var where = new TextBlock
        {
            Text = "☁ Gemini (your key) reads it · sites open in ZalveMex's own hidden browser",
            FontSize = 11, Foreground = ScoutSoft,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, LaneArrowGap, 0)
        };
        var footerRow = new DockPanel { Margin = new Thickness(18, LaneArrowGap, HandoffMargin, HandoffMargin) };
        DockPanel.SetDock(footer, Dock.Right);
        footerRow.Children.Add(footer);
        footerRow.Children.Add(where);
        var topBar = new Border
        {
            Height = 4,
            Background = new LinearGradientBrush(
                System.Windows.Media.Color.FromRgb(0x2D, 0x6C, 0xDF),
                System.Windows.Media.Color.FromRgb(0x0F, 0x9D, 0x7A), 0)
        };
        var innerGrid = new DockPanel();
        DockPanel.SetDock(topBar, Dock.Top);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(seed, Dock.Top);
        DockPanel.SetDock(footerRow, Dock.Bottom);
        innerGrid.Children.Add(topBar);
        innerGrid.Children.Add(header);
        innerGrid.Children.Add(seed);
        innerGrid.Children.Add(footerRow);
        // Added last so the rows fill the space left between header and footer.
        innerGrid.Children.Add(scroll);
        var slide = new TranslateTransform(0, HandoffMargin);
        var outer = new Border
        {
            Width = 430, CornerRadius = new CornerRadius(18),
            Background = System.Windows.Media.Brushes.White, Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 26, 44),
            BorderBrush = Ui.Brush("#DDE5F2"), BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(0x14, 0x24, 0x40), BlurRadius = 30, ShadowDepth = 8, Opacity = 0.32 },
            RenderTransform = slide,
            Child = new Border
            {
                CornerRadius = new CornerRadius(18), ClipToBounds = true,
                Child = innerGrid
            }
        };
        // a click on the empty card chrome stops at the card
        outer.MouseLeftButtonUp += (_, e) => { e.Handled = true; };
        // A high z-index keeps the card above the grid's other children.
        Panel.SetZIndex(outer, 4990);
        run.Card = outer;
        RootGrid.Children.Add(outer);
        ShowScoutCard(run);
    }
    /// <summary>
    /// Prefers Title and falls back to AppName only when Title is null, then strips leading symbols
    /// other than letters, digits and quote marks. Example: "🔭 • Notes" becomes "Notes".
    /// </summary>
    private static string ChainTitleOf(Block b)
    {
        var t = (b.Title ?? b.AppName ?? "").Trim();
        return System.Text.RegularExpressions.Regex.Replace(t, @"^[^\p{L}\p{N}“""']+", "");
    }
    private void ShowScoutCard(ScoutRun run)
    {
        var outer = run.Card;
        // BuildScoutCard sets Card before calling back here, so this branch runs only once per
        // card.
        if (outer == null) { BuildScoutCard(run); return; }
        // Re-adds a card that an earlier close removed from the grid.
        if (!RootGrid.Children.Contains(outer)) { Panel.SetZIndex(outer, 4990); RootGrid.Children.Add(outer); }
        outer.Visibility = Visibility.Visible;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The animations start from the current values, so reopening during a fade continues from
        // where it is.
        outer.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
        ((TranslateTransform)outer.RenderTransform).BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
    }
    private void CloseScoutCard(ScoutRun run, bool instant = false)
    {
        var outer = run.Card;
        if (outer == null) return;
        // The card object is dropped only for a finished run; an unfinished run keeps it so Scout
        // again can bring it back.
        if (instant) { RootGrid.Children.Remove(outer); if (run.Done) run.Card = null; return; }
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(170));
        // Removal is skipped if a ShowScoutCard replaced the fade before it ended, leaving the
        // card near full opacity.
        fade.Completed += (_, _) => { if (outer.Opacity < 0.05) RootGrid.Children.Remove(outer); };
        outer.BeginAnimation(OpacityProperty, fade);
        ((TranslateTransform)outer.RenderTransform).BeginAnimation(
            TranslateTransform.YProperty, new DoubleAnimation(HandoffMargin, TimeSpan.FromMilliseconds(170)));
        if (!run.Done) Status.Text = "🔭 The scouts keep going — the chain fills in on the 2nd. 🔭 Scout again brings the card back.";
    }
    private bool ScoutWatchOn => _store.GetSetting("scout:watch") == "1";
    private void ScoutWatchLook(ScoutRun run)
    {
        var on = ScoutWatchOn || run.WatchOnce;
        var b = Ui.Brush(on ? "#0F8A6E" : "#F1F3F8");
        run.WatchBtn.Background = b;
        // Tag holds the same brush as the background.
        run.WatchBtn.Tag = b;
        run.WatchBtn.BorderBrush = Ui.Brush(on ? "#0F8A6E" : "#DDE2EC");
        if (run.WatchBtn.Child is TextBlock t)
        {
            t.Text = on ? "👁  Watching" : "👁  Watch";
            t.Foreground = Ui.Brush(on ? "#FFFFFF" : "#3C4A66");
        }
    }
    /// <summary>The work area where a panel last showed, else the summon
    /// work area.</summary>
    private Rectangle ScoutWatchAreaPx() => _lastPanelWa ?? SummonWorkAreaPx();
    /// <summary>
    /// Prefixes the browser caption with the current site line when there is one. It does nothing
    /// while no browser is open.
    /// </summary>
    private static void ScoutSay(ScoutRun run, string phase)
    {
        run.Web?.Caption(run.SiteLine.Length > 0 ? run.SiteLine + " · " + phase : "🔭 " + phase);
    }
    private void ScoutStep(ScoutRun run, string step, string sub)
    {
        run.Step.Text = step;
        run.Sub.Text = sub;
        // The pulse runs until ScoutFinish clears it, marking the run as busy.
        var pulse = new DoubleAnimation(1, 0.45, TimeSpan.FromMilliseconds(700))
        {
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever
        };
        run.Step.BeginAnimation(OpacityProperty, pulse);
        // Trim drops the trailing space when sub is empty.
        Status.Text = ("🔭 " + step + " " + sub).Trim();
    }
    private void ScoutTitle(ScoutRun run)
    {
        run.Sub.Text = "Building “" + Trunc(run.Name, 40) + "”";
    }
    /// <summary>
    /// A note replaces the count summary in both the card and the status bar. Example: 3 kept, 2 to
    /// review, 0 left behind gives "3 kept · 2 to review".
    /// </summary>
    private void ScoutFinish(ScoutRun run, string? note)
    {
        run.Done = true;
        Log.Write($"[scout] finished — {note ?? "done"} · {run.Kept.Count} kept, {run.Review} to review, {run.Skipped} left behind");
        // The pulse must be removed first; while an animation holds Opacity, assigning it has no
        // visible effect.
        run.Step.BeginAnimation(OpacityProperty, null);
        run.Step.Opacity = 1;
        var kept = run.Kept.Count;
        run.Step.Text = run.ChainId > 0 ? "“" + Trunc(run.Name, 30) + "” is ready" : "The scouts are back";
        var kc = $"{kept} kept" + (run.Review > 0 ? $" · {run.Review} to review" : "") + (run.Skipped > 0 ? $" · {run.Skipped} left behind" : "");
        run.Sub.Text = note ?? kc;
        run.StopBtn.Visibility = Visibility.Collapsed;
        run.ShowBtn.Visibility = run.ChainId > 0 ? Visibility.Visible : Visibility.Collapsed;
        Status.Text = "🔭 " + (run.ChainId > 0 ? "“" + run.Name + "”: " : "") + (note ?? kc + (run.Review > 0 ? " — ✓ Keep or ✕ Not this in the 🔭 card" : ""));
        // The beacon fires only when the run produced a chain.
        if (run.ChainId > 0) LandedBeacon(ChainDisplayName(run.Name), false);
    }
}
