using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow
{
    // The Help Center: a flipboard of how-to videos and live tours.
    // ZalveMex ships a starter set; more arrive through the update feed.

    void ArrangeMove(ShelfDrag s, Point p)
    {
        var card = s.Card; var follow = s.Follow;
        if (card == null || follow == null) return;
        var shelf = s.Shelf;
        int from = shelf.Children.IndexOf(card);
        int idx = -1;
        // Only tiles with a Uid are drop targets, so labels and other children in the shelf are
        // never swapped with.
        foreach (UIElement ch in shelf.Children)
            if (ch is FrameworkElement fe && fe != card && fe.Uid.Length > 0 &&
                new Rect((Point)VisualTreeHelper.GetOffset(fe), fe.RenderSize).Contains(p)) { idx = shelf.Children.IndexOf(fe); break; }
        if (idx >= 0 && idx != from)
        {
            // Remember every card's rest spot, swap, then lift each moved card BACK visually (measured flip) so it slides into its new spot.
            var before = shelf.Children.OfType<FrameworkElement>().Where(c => c != card).ToDictionary(c => c, c => VisualTreeHelper.GetOffset(c));
            shelf.Children.Remove(card); shelf.Children.Insert(idx, card);
            // Without a forced layout the offsets read below would still be the old positions and
            // every delta would be zero.
            shelf.UpdateLayout();                               // measure + place the new order before the flip
            foreach (var (c, rest) in before)
            {
                // Positive when the card moved away from its old spot; the flip starts from the
                // old spot and eases back to zero. A card 120 px to the right of where it was gets
                // X = +120, then glides to 0.
                var q = rest - VisualTreeHelper.GetOffset(c);
                // Sub-pixel shifts are skipped so unmoved neighbours don't get a pointless
                // animation.
                if (q.Length < 0.5) continue;
                if (!s.Flips.TryGetValue(c, out var fl))        // first borrow: wrap the card's own transform with a flip
                {                                               // translate, reused by every later flip.
                    fl = (c.RenderTransform, new TranslateTransform());
                    // A null own transform is stood in for by Identity so the group always has the
                    // card's transform first and the flip second.
                    c.RenderTransform = new TransformGroup { Children = { fl.Own ?? Transform.Identity, fl.Flip } };
                    s.Flips[c] = fl;
                }
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                // Starting from the current Flip.X adds this jump to any flip still running, so
                // repeated swaps during one drag don't snap.
                fl.Flip.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(fl.Flip.X + q.X, 0, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
                fl.Flip.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(fl.Flip.Y + q.Y, 0, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            }
        }
        // Read after any reorder so the follow translate is relative to the card's new slot.
        // Without it the card would jump under the pointer.
        var av = VisualTreeHelper.GetOffset(card);
        follow.X = p.X - s.Grab.X - av.X; follow.Y = p.Y - s.Grab.Y - av.Y;
    }
    void ArrangeDrop(ShelfDrag s)
    {
        var card = s.Card;
        if (card == null) return;
        // Cleared first so a second drop or a late move for this drag returns early.
        s.Card = null;
        var shelf = s.Shelf;
        if (shelf.IsMouseCaptured) shelf.ReleaseMouseCapture();
        var follow = s.Follow;
        var own = s.Own;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var settle = new DoubleAnimation(0, TimeSpan.FromMilliseconds(190)) { EasingFunction = ease };
        // The card's own transform is restored only after the settle ends; swapping it sooner
        // would snap the card.
        settle.Completed += (_, _) => { card.RenderTransform = own; Panel.SetZIndex(card, 0); };
        follow.BeginAnimation(TranslateTransform.XProperty, settle);
        follow.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(190)) { EasingFunction = ease });
        // Fade the card back in, then hand every neighbour its own transform once the flips have settled.
        card.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
        // The flips are copied and the shared map cleared now, so a new drag starts with an empty
        // map while the timer restores this drag's cards.
        var flips = s.Flips.ToList();
        s.Flips.Clear();
        // 260 ms outlasts the 200 ms flips and 190 ms settle, so transforms are handed back after
        // motion stops.
        var done = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
        done.Tick += (_, _) =>
        {
            done.Stop();
            foreach (var (fe, fl) in flips) fe.RenderTransform = fl.Own;
        };
        done.Start();
        int now = shelf.Children.IndexOf(card);
        // The saved order is only written when the card ended in a new slot.
        if (now == s.From) return;                              // picked up and put back — nothing moved, don't touch the saved order
        // The saved order lists every Uid tile in the shelf's current order, joined with
        // semicolons.
        var order = shelf.Children.OfType<FrameworkElement>().Where(c => c.Uid.Length > 0).Select(c => c.Uid).ToList();
        _store.SetSetting(s.Setting, string.Join(";", order));
        Log.Write($"[help] ⇄ {card.Uid} moved {s.From + 1} → {now + 1} on {(s.Setting == TourOrderKey ? "SHOW ME" : "VIDEOS")}: {string.Join(" · ", order)}");
        Status.Text = "⇄ Kept in this order — drag any tile to move it, or ↺ original order to put them back.";
        ShowOrderReset(s.Setting, true);
    }

    // Dev hook: "clear" drops both saved orders; anything else opens the Help Center and logs every shelf's
    // visible tiles with their screen centres.
    void DevHelpTiles(string arg)
    {
        // An empty setting counts as no saved arrangement, which puts both shelves back in their
        // own order.
        if (arg.Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
            _store.SetSetting(TourOrderKey, "");
            _store.SetSetting(VideoOrderKey, "");
            if (_helpOpen) RefreshHelpCenter();
            Log.Write("[dev] helptiles: both shelves back in their own order");
            return;
        }
        if (!_helpOpen)
        {
            if (_trailFolded) ShowHelpCenter(true);
            else SetTrailFolded(true, false, true);
        }
        // Deferred to idle so the Help Center has opened and laid out before tile centres are
        // read.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var s in _shelfDrags.Values)
            {
                var tiles = s.Shelf.Children.OfType<FrameworkElement>().Where(c => c.Uid.Length > 0 && c.IsVisible)
                    .Select(c => { var at = c.PointToScreen(new Point(c.ActualWidth / 2, c.ActualHeight / 2)); return $"{c.Uid}@{at.X:0},{at.Y:0}"; });
                Log.Write("[dev] helptiles " + (s.Setting == TourOrderKey ? "SHOW ME" : "VIDEOS") + ": " + string.Join(" ", tiles));
            }
        }), DispatcherPriority.ApplicationIdle);
    }

    // A shelf label with its ↺ original order link, shown only while the shelf has a saved arrangement.
    FrameworkElement ArrangeableShelfLabel(string name, string what, string setting)
    {
        var c = new DockPanel();
        var reset = new TextBlock {
            Text = "↺ original order", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#9FB3CC"),
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, LaneArrowGap, 8, 8),
            ToolTip = "Put this shelf back in ZalveMex's own order",
            Visibility = HasSavedOrder(setting) ? Visibility.Visible : Visibility.Collapsed };
        reset.MouseEnter += (_, _) => reset.Foreground = Ui.Brush("#F7C548");
        reset.MouseLeave += (_, _) => reset.Foreground = Ui.Brush("#9FB3CC");
        // Stops the press from reaching the shelf, so clicking the link never starts a tile drag.
        reset.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
        reset.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            _store.SetSetting(setting, "");
            Log.Write("[help] ↺ " + (setting == TourOrderKey ? "SHOW ME" : "VIDEOS") + " back in its own order");
            Status.Text = "↺ Back in ZalveMex's own order.";
            RefreshHelpCenter();
        };
        // Registered by setting key so ShowOrderReset can show or hide this link after a drop.
        _orderResets[setting] = reset;
        DockPanel.SetDock(reset, Dock.Right);
        c.Children.Add(reset);
        c.Children.Add(HelpShelfLabel(name, what));
        return c;
    }

    void ShowOrderReset(string setting, bool on)
    {
        // Acts only on a change, so the fade-in doesn't replay on a link that is already showing.
        if (_orderResets.TryGetValue(setting, out var el) && (el.Visibility == Visibility.Visible) != on)
        {
            el.Visibility = on ? Visibility.Visible : Visibility.Collapsed;          // hides, never disables
            if (on) el.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));   // fades in
        }
    }

    static string HelpDir => Path.Combine(AppContext.BaseDirectory, "HelpVideos");

    // Opens the how-to video chain, or says where the videos will come from while there is none.
    void OpenHowToVideos()
    {
        long cid = HelpChainId();
        if (cid <= 0) { ShowUpperInstructions("🎬 No how-to videos yet — ", "they arrive with ZalveMex's next update.", false); return; }
        ShowTopicChain(cid, HelpChainTitle);
        Log.Write($"[help] how-to videos opened on the 1st (chain {cid})");
    }

    // ---- The live tours: kept as tiles in the help chain so any one can be replayed later. Each tour is
    //      offered once; a tile the user deletes is not put back.
    void SeedTourBlocks(long chainId)
    {
        // The ledger of tours already offered; a tour is never reseeded, even after its tile is
        // deleted.
        var offered = (_store.GetSetting("help:seededTours") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pending = Tours().Where(d => !offered.Contains(d.Key)).ToList();
        if (pending.Count == 0) return;
        try
        {
            // Tours already on the chain, read from each tile's [tour:key] tag.
            var done = _store.GetBlocks(chainId).Where(b => b.Proc == TourProc)
                             .Select(b => { var m = TourKeyRx.Match(b.OcrText ?? ""); return m != null && m.Success ? m.Groups[1].Value : ""; })
                             .ToHashSet(StringComparer.OrdinalIgnoreCase);
            int added = 0;
            // Added in reverse, presumably so the tours read in their declared order once the
            // newest is shown first.
            foreach (var d in Enumerable.Reverse(pending))
            {
                // Marked offered even when it is already on the chain, so the check isn't
                // repeated.
                offered.Add(d.Key);
                if (done.Contains(d.Key)) continue;
                var b = new Block {
                    Title = d.Title, AppName = "ZalveMex Tour", Proc = TourProc, WindowTitle = d.Title,
                    OcrText = $"{d.Title} — {d.Blurb}. A live tour: ZalveMex shows it in the real app, step by step, then puts everything back. [tour:{d.Key}]",
                    ScreenshotPath = LearnCardShot(d), CreatedUtc = DateTime.UtcNow };
                if (_store.AddBlock(b, chainId).Id > 0) added++;
            }
            // Written only after the loop; if adding fails, the catch skips this and the tours are
            // offered again next time.
            _store.SetSetting("help:seededTours", string.Join(";", offered));
            Log.Write($"[help] {added} tour block(s) added to {HelpChainTitle} (chain {chainId})");
        }
        catch (Exception ex) { Log.Write("[help] tour blocks: " + ex.Message); }
    }

    void RunTourBlock(Block b)
    {
        var m = TourKeyRx.Match(b.OcrText ?? "");
        string key = m != null && m.Success ? m.Groups[1].Value : "";
        // Falls back to matching by title for a tile whose tag is missing or unreadable.
        var def = Tours().FirstOrDefault(t => t.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
               ?? Tours().FirstOrDefault(t => t.Title.Equals(b.Title, StringComparison.OrdinalIgnoreCase));
        if (def == null) { Status.Text = "▶ “" + b.Title + "” isn't a tour this version of ZalveMex knows."; Log.Write($"[help] tour block {b.Id}: no tour \"{key}\""); return; }
        Log.Write($"[help] tour block {b.Id} → tour \"{def.Key}\"");
        StartTour(def);
    }

    // The briefcase's count line for the help chain: videos and tours. It does not create or seed the chain.
    string HowToLine()
    {
        try
        {
            // Read only: the legacy title is accepted too, and no chain means an empty line.
            long cid = _store.ChainIdByExactTitle(HelpChainTitle) ?? _store.ChainIdByExactTitle(LegacyHelpChainTitle) ?? 0;
            if (cid <= 0) return "";
            var blocks = _store.GetBlocks(cid);
            // Any tile that is not a learn or tour tile counts as a video.
            int tours = blocks.Count(b => b.Proc == LearnProc || b.Proc == TourProc);
            int videos = blocks.Count - tours;
            // Examples: 1 video and 2 tours gives "1 video · 2 tours"; no videos and 1 tour gives
            // "1 tour"; neither gives "".
            return (videos > 0 ? $"{videos} video{(videos == 1 ? "" : "s")}" : "") + (tours > 0 ? $"{(videos > 0 ? " · " : "")}{tours} tour{(tours == 1 ? "" : "s")}" : "");
        }
        catch { return ""; }
    }
    long HelpChainId()
    {
        long cid = HelpChainIdAndClips();
        if (cid > 0) SeedTourBlocks(cid);   // every time the chain is opened — see SeedTourBlocks
        return cid;
    }
    // The HOW-TO chain, renamed from its legacy title if needed, made on demand and seeded from ZalveMex's
    // HelpVideos folder.
    long HelpChainIdAndClips()
    {
        long cid = _store.ChainIdByExactTitle(HelpChainTitle).GetValueOrDefault();
        if (cid <= 0)
        {
            var legacy = _store.ChainIdByExactTitle(LegacyHelpChainTitle);
            if (legacy is long old && old > 0)
            {
                _store.RenameChain(old, HelpChainTitle);
                cid = old;
                Log.Write($"[help] \"{LegacyHelpChainTitle}\" (chain {old}) is now \"{HelpChainTitle}\" — it rides in ✦ Smart Chains");
            }
        }

        // Shipped clips are offered once per install, tracked by file name. An install from before the per-file
        // ledger existed is treated as having been offered the first four starters.
        var offered = (_store.GetSetting("help:seededFiles") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only when the per-file ledger is empty and the old flag is set, an older install, are
        // the first four clips counted as offered.
        if (offered.Count == 0 && _store.GetSetting("help:seeded") == "1")
            offered.UnionWith(ShippedHelpClips.Take(4).Select(c => c.File));
        // A clip whose file isn't installed stays pending and can be offered in a later run.
        var pending = ShippedHelpClips.Where(c => !offered.Contains(c.File) && File.Exists(Path.Combine(HelpDir, c.File))).ToList();
        // The chain is created only when there is something to seed or it doesn't exist yet.
        if (pending.Count == 0 && cid > 0) return cid;

        try {
            if (cid <= 0) cid = _store.GetOrCreateChainByExactTitle(HelpChainTitle, ChainKind.Topic);

            // Matched by file name, so a tile points at its clip even if the install folder moves.
            var have = _store.GetBlocks(cid).Select(b => Path.GetFileName(b.Target ?? "")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            int added = 0;
            foreach (var clip in pending)
            {
                string path = Path.Combine(HelpDir, clip.File);
                offered.Add(clip.File);
                // The clip is marked offered before this skip, so a clip already on the chain is
                // still recorded.
                if (have.Contains(clip.File) || !File.Exists(path)) continue;       // never doubled; never added where a clip isn't

                // The poster frame, stored encrypted like every other shot. A poster that fails must never cost
                // a tile, so it FAILS TO NO POSTER, never to no tile.
                string? thumb = null;
                string jpg = Path.ChangeExtension(path, ".jpg");
                try { if (File.Exists(jpg)) { Directory.CreateDirectory(_store.ShotsDir); thumb = Path.Combine(_store.ShotsDir, $"thumb_{Guid.NewGuid():N}.png"); ShotCrypto.EncryptToFile(File.ReadAllBytes(jpg), thumb); } }
                catch (Exception ex) { Log.Write("[help] poster: " + ex.Message); thumb = null; }

                // A VIDEO tile: Target = the clip. No Proc.
                var b = new Block {
                    Title = clip.Title, AppName = "ZalveMex Help", Proc = "",
                    Target = path, ScreenshotPath = thumb, WindowTitle = clip.Title,
                    OcrText = clip.Title + " — " + clip.Blurb + ". A ZalveMex how-to video.",
                    CreatedUtc = DateTime.UtcNow,
                };
                if (_store.AddBlock(b, cid).Id > 0) added++;
            }
            // The legacy flag is still written alongside the per-file ledger.
            _store.SetSetting("help:seeded", "1");
            _store.SetSetting("help:seededFiles", string.Join(";", offered));
            Log.Write($"[help] the {HelpChainTitle} chain is ready (chain {cid}, {added} clip(s) added)");
        }
        catch (Exception ex) { Log.Write("[help] seeding: " + ex.Message); }
        return cid;
    }

    static string? HelpVideoPath(Block b)
    {
        string p = b.Target ?? "";
        // A stale absolute path falls back to the same file name in this install's HelpVideos
        // folder; null when neither exists.
        if (p.Length > 0 && File.Exists(p)) return p;
        string name = Path.GetFileName(p);
        if (name.Length == 0) return null;
        string local = Path.Combine(HelpDir, name);
        return File.Exists(local) ? local : null;
    }

    // The shipped clip a tile was made from, matched by file name.
    static HelpClip? ShippedClipFor(Block b)
    {
        string name = Path.GetFileName(b.Target ?? "");
        return ShippedHelpClips.FirstOrDefault(c => c.File.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    // The help chain's video tiles, picked by file extension.
    List<Block> HelpVideos()
    {
        long cid = HelpChainId();
        if (cid <= 0) return new List<Block>();
        // Extension match is lower-cased, so the entries in HelpVideoExts must be lower case with
        // a leading dot.
        return _store.GetBlocks(cid).Where(b => HelpVideoExts.Contains(Path.GetExtension(b.Target ?? "").ToLowerInvariant())).ToList();
    }

    // How far ZalveMex sinks when the Help Center slides under it: the trail title's rendered height plus the
    // handoff margin, or a fixed fallback while the title isn't shown.
    double TrailFoldedHeight() => TrailInnerTitle.Visibility != Visibility.Visible
        ? FilmSecs
        : TrailInnerTitle.ActualHeight + HandoffMargin;
}
