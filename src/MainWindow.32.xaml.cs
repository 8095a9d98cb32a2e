using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Rectangle = System.Drawing.Rectangle;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// Developer-only: the <c>dev:siteshot</c> codes the site's preview framework types into the
    /// panel box to drive real panel state. Refused outright unless the app is running off a demo
    /// vault (ZALVEMEX_DATA_DIR) — the developer's actual install can never be reached by a typed string.
    /// </summary>
    private bool TryDevSiteShot(string question)
    {
        var q = question.Trim();
        if (!q.StartsWith("dev:siteshot", StringComparison.OrdinalIgnoreCase)) return false;
        // Recall is suppressed while clearing, so emptying the box does not start a recall.
        _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
        // The check happens only after the box is cleared, so even a refused code never reaches
        // recall. A refused code still returns true and is treated as handled.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZALVEMEX_DATA_DIR")))
        {
            Log.Write("[siteshot] refused — only on a demo vault (ZALVEMEX_DATA_DIR)");
            return true;
        }
        var arg = q["dev:siteshot".Length..].Trim();
        var sp = arg.IndexOf(' ');
        var verb = (sp < 0 ? arg : arg[..sp]).ToLowerInvariant();
        arg = sp < 0 ? "" : arg[(sp + 1)..].Trim();
        try
        {
            switch (verb)
            {
                case "songs":
                {
                    // Every mp3 under the folder becomes an item filed under 🎵 Music through
                    // the app's own store, then gathered into a named list.
                    SiteShotSongs(arg);
                    break;
                }
                case "second":
                {
                    // Open a chain in the panel's rail.
                    var ch = FindChainLoose(arg);
                    if (ch != null) LoadIntoRail(ch.Id, ch.Title, true);
                    else Log.Write("[siteshot] second: no chain \"" + arg + "\"");
                    break;
                }
                case "search":
                    // Remember the words for the capture and type them into the search box.
                    _siteShotWords = arg;
                    Dispatcher.BeginInvoke(() => { RecallBox.Text = arg; RecallBox.CaretIndex = arg.Length; }, DispatcherPriority.Background);
                    break;
                case "hover":
                {
                    // Glance at a tile's item — the app's own hover preview, pinned so re-renders
                    // can't put it away before the shot arrives.
                    SiteShotHover(arg);
                    break;
                }
                case "reminder":
                {
                    // Put a real reminder popup up for a tile's item and capture it.
                    SiteShotReminder(arg);
                    break;
                }
                case "unhover":
                    _previewPinned = false; HideHover();
                    break;
                case "tidy":
                    Welcome_GotIt(this, new RoutedEventArgs()); // clear the dev card
                    break;
                case "hires":
                    // Decode tiles wider than the default for sharper captures (this run only).
                    BlockVM.ThumbDecodeWidth = int.TryParse(arg, out var w) && w >= 158 ? w : 480;
                    // Thumbnails already decoded are dropped so they re-decode at the new width.
                    BlockVM.ForgetDecodedThumbs();
                    Log.Write($"[siteshot] tiles decode at {BlockVM.ThumbDecodeWidth} px");
                    break;
                case "size":
                {
                    // Set the panel's size for framing: "size 1660x980".
                    var p = arg.Split('x');
                    if (p.Length == 2 && double.TryParse(p[0], out var sw) && double.TryParse(p[1], out var sh))
                    { WindowState = WindowState.Normal; Width = sw; Height = sh; Log.Write($"[siteshot] panel {sw}×{sh}"); }
                    break;
                }
                case "trail":
                    RefreshViewedTrail();
                    break;
                case "hidecard":
                {
                    // Hide one chain's Viewed card, then redraw: "hidecard <name>".
                    var ch = FindChainLoose(arg);
                    if (ch != null) { _trailChainsDismissed.Add(ch.Id); RefreshViewedTrail(); Log.Write("[siteshot] hidecard: \"" + ch.Title + "\""); }
                    else Log.Write("[siteshot] hidecard: no chain \"" + arg + "\"");
                    break;
                }
                case "shot":
                {
                    // Render the panel root to PNG directly. "shot [name] [scale]".
                    var a2 = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // The name defaults to "panel" and the scale to 2.0. A scale of 2 writes the
                    // bitmap at 192 DPI and twice the panel's pixel size.
                    SiteShotDraw(a2.Length > 0 ? a2[0] : "panel", a2.Length > 1 && double.TryParse(a2[1], out var s) ? s : 2.0);
                    break;
                }
                default:
                    Log.Write("[siteshot] songs | second | search | hover | unhover | reminder | tidy | hires | size | trail | shot");
                    break;
            }
        }
        catch (Exception ex) { Log.Write("[siteshot] " + verb + ": " + ex.Message); }
        return true;
    }

    private void SiteShotSongs(string arg)
    {
        var args = arg.Split('|', 2);
        var folder = args[0].Trim();
        var list = args.Length > 1 ? args[1].Trim() : "Road Trip";
        if (!Directory.Exists(folder)) { Log.Write("[siteshot] songs: no folder " + folder); return; }
        var music = _store.GetOrCreateChainByTitle("🎵 Music");
        var added = new List<Block>();
        // Files are sorted case-insensitively so items are filed in a stable order on every run.
        foreach (var file in Directory.EnumerateFiles(folder, "*.mp3", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var dir = Path.GetFileName(Path.GetDirectoryName(file)) ?? "";
            // The grandparent folder name is used as sub; dir is the immediate folder name.
            var sub = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(file))) ?? "";
            var title = System.Text.RegularExpressions.Regex.Replace(
                Path.GetFileNameWithoutExtension(file), @"^\d+\s*[-.]?\s*", "");
            added.Add(_store.AddBlock(new Block
            {
                Title = title,
                AppName = "Music",
                Proc = "",
                WindowTitle = file,
                Target = file,
                OcrText = $"🎵 {sub} — {title} · {dir} {Path.GetFileName(file)} music song mp3 audio {sub} {dir}",
                Hwnd = IntPtr.Zero,
                CreatedUtc = File.GetLastWriteTimeUtc(file),
            }, music));
        }
        Log.Write($"[siteshot] songs: {added.Count} filed in \"🎵 Music\" — list: {PhoneNewList(list, added.Select(s => s.Id).ToList())}");
        EnsureTrackArt(added);
        Reload(false);
    }

    /// <summary>The panel's first VISIBLE card whose title contains <paramref name="words"/> —
    /// the same tile the user sees and would click.</summary>
    private FrameworkElement? SiteShotTile(string words)
    {
        FrameworkElement? hit = null;
        void Walk(DependencyObject d)
        {
            // The walk stops at the first match in depth-first visual order. Hidden elements are
            // skipped but their children are still walked.
            if (hit != null) return;
            if (d is FrameworkElement fe && fe.Tag is BlockVM v && fe.IsVisible
                && (v.Source.Title ?? "").Contains(words, StringComparison.OrdinalIgnoreCase))
            { hit = fe; return; }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) Walk(VisualTreeHelper.GetChild(d, i));
        }
        Walk(RootGrid);
        return hit;
    }

    private void SiteShotReminder(string arg)
    {
        var parts = arg.Split('|', 2);
        if (SiteShotTile(parts[0].Trim()) is not { Tag: BlockVM v })
        { Log.Write("[siteshot] reminder: no tile \"" + parts[0] + "\" on screen"); return; }
        var rem = new Reminder
        {
            Id = -1, BlockId = v.Source.Id, Mode = ReminderMode.Aggressive, Repeat = ReminderRepeat.Once,
            Message = parts.Length > 1 ? parts[1].Trim() : v.Source.Title,
            DueUtc = DateTime.UtcNow.AddMinutes(-1),
        };
        var pop = new ReminderPopup(v.Source, rem, Snooze, ReminderDone, GotItReminder, RetireReminder)
        { ShowActivated = false };
        pop.Show();
        // The capture waits 2200 ms, letting the popup finish showing before the shot. The popup
        // is always closed afterwards, whether or not the save succeeded.
        var snap = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2200) };
        snap.Tick += (_, _) =>
        {
            snap.Stop();
            try
            {
                var root = (FrameworkElement)pop.Content;
                root.UpdateLayout();
                // The capture is made at twice the size and 192 DPI, independent of the scale used
                // by "shot".
                var rtb = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth * 2), (int)Math.Ceiling(root.ActualHeight * 2), 192, 192, PixelFormats.Pbgra32);
                rtb.Render(root);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                var file = System.IO.Path.Combine(_store.DataDir, "siteshot-reminder.png");
                using (var fs = File.Create(file)) enc.Save(fs);
                Log.Write($"[siteshot] reminder → {file} {rtb.PixelWidth}×{rtb.PixelHeight} (block {v.Source.Id})");
            }
            catch (Exception ex) { Log.Write("[siteshot] reminder: " + ex.Message); }
            finally { pop.Close(); }
        };
        snap.Start();
    }

    private void SiteShotHover(string words)
    {
        var tile = SiteShotTile(words);
        if (tile?.Tag is not BlockVM v)
        { Log.Write("[siteshot] hover: no tile \"" + words + "\" on screen"); return; }
        // Aim the hover preview at the tile directly (no real mouse over the panel in a demo run).
        _previewPinned = false;
        _hoverVm = v; _hoverTile = tile;
        // The tour flag opens ShowHover only for this call. It is reset in finally, so a throw
        // can't leave it open.
        _tourHoverAllowed = true;
        try { ShowHover(); }
        finally { _tourHoverAllowed = false; }
        // The preview is pinned only after showing, so later re-renders keep it up until
        // "unhover".
        _previewPinned = true;
        Log.Write($"[siteshot] hover: block {v.Source.Id} \"{v.Source.Title}\"");
    }

    private void SiteShotDraw(string name, double scale)
    {
        string Box(FrameworkElement g)
        {
            if (!g.IsVisible) return "hidden";
            var rr = g.TransformToAncestor(RootGrid).TransformBounds(new Rect(g.RenderSize));
            // Boxes are reported in bitmap pixels, scaled the same way as the saved PNG.
            return $"{rr.X * scale:0},{rr.Y * scale:0},{rr.Width * scale:0},{rr.Height * scale:0}";
        }
        if (_siteShotWords.Length > 0)
        {
            // Typed programmatically just before the capture, then left standing in the search
            // for the shot.
            _suppressRecall = true;
            RecallBox.Text = _siteShotWords;
            _suppressRecall = false;
        }
        // Draw the panel root into a bitmap (immune to window clipping) and save it as PNG.
        RootGrid.UpdateLayout();
        double lw = RootGrid.ActualWidth, lh = RootGrid.ActualHeight;
        var rtb = new RenderTargetBitmap((int)Math.Ceiling(lw * scale), (int)Math.Ceiling(lh * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        rtb.Render(RootGrid);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(rtb));
        var file = System.IO.Path.Combine(_store.DataDir, "siteshot-" + name + ".png");
        using (var fs = File.Create(file)) png.Save(fs);
        Log.Write($"[siteshot] {file} {rtb.PixelWidth}×{rtb.PixelHeight} · first {Box(ActiveBox)} · second {Box(SecondFrame)} · lower {Box(LowerHost)} · glance {Box(HoverOverlay)}");
    }

    /// <summary>Mark the moment the slide was asked for, and open a wait-watch on the dispatcher:
    /// every operation slower than 4 ms after the ask is recorded by what it was and how far past
    /// the ask it began — so the cause of a late frame is on record. The watch closes itself 8 s
    /// after the ask.</summary>
    private void MarkSlideAsked()
    {
        _slideAskedTs = Stopwatch.GetTimestamp();
        // Any previous watch is detached first, so hooks never pile up across repeated asks.
        StopWaitWatch();
        try
        {
            // The ask time is captured locally so the lambdas report offsets against this ask,
            // even if _slideAskedTs moves on later.
            var my = _slideAskedTs;
            var ops = new Dictionary<string, (int n, double worst, double sum, double at)>();
            var begun = new Dictionary<DispatcherOperation, long>();
            _waitStarted = (_, e) => begun[e.Operation] = Stopwatch.GetTimestamp();
            _waitAborted = (_, e) => begun.Remove(e.Operation);
            _waitCompleted = (_, e) =>
            {
                // Only operations whose start this watch saw are measured. Anything already
                // running when the hooks were attached never reaches the begun map, so its
                // completion is ignored.
                if (!begun.Remove(e.Operation, out var t0)) return;
                // Timestamps are in Stopwatch ticks; dividing the tick difference by Frequency and
                // multiplying by 1000 gives milliseconds. For example, 40,000 ticks at a frequency
                // of 10,000,000 is 4 ms.
                var now = Stopwatch.GetTimestamp();
                var ms = (now - t0) * 1000.0 / Stopwatch.Frequency;
                if (ms >= 4) AddOp(ops, DescribeOp(e.Operation) + " @" + e.Operation.Priority,
                                   ms, (t0 - my) * 1000.0 / Stopwatch.Frequency);
                // The watch ends itself on the first completion more than 8000 ms after the ask.
                // If no operation completes after that point, the hooks stay attached until the
                // next StopWaitWatch.
                if ((now - my) * 1000.0 / Stopwatch.Frequency > 8000) StopWaitWatch();
            };
            Dispatcher.Hooks.OperationStarted += _waitStarted;
            Dispatcher.Hooks.OperationAborted += _waitAborted;
            Dispatcher.Hooks.OperationCompleted += _waitCompleted;
            _waitOps = ops;
        }
        catch (Exception ex) { Log.Write("[slidemeter] wait: " + ex.Message); }
    }

    private void StopWaitWatch()
    {
        if (_waitStarted == null) return;
        Dispatcher.Hooks.OperationStarted -= _waitStarted;
        Dispatcher.Hooks.OperationAborted -= _waitAborted;
        Dispatcher.Hooks.OperationCompleted -= _waitCompleted;
        _waitStarted = _waitAborted = _waitCompleted = null;
    }

    private static void AddOp(Dictionary<string, (int n, double worst, double sum, double at)> ops, string what, double ms, double at)
        => ops[what] = ops.TryGetValue(what, out var o)
            ? (o.n + 1, Math.Max(o.worst, ms), o.sum + ms, ms > o.worst ? at : o.at)
            : (1, ms, ms, at);

    /// <summary>
    /// Entries are ranked by worst single run, not by total. Repeated entries also show their count
    /// and summed milliseconds.
    /// </summary>
    private static string TopOps(Dictionary<string, (int n, double worst, double sum, double at)> ops, int take)
        => ops.Count == 0 ? "nothing ≥4ms" : string.Join(" | ", ops.OrderByDescending(kv => kv.Value.worst)
            .Take(take).Select(kv => $"{kv.Key} {kv.Value.worst:0}ms@{kv.Value.at:0}" + (kv.Value.n > 1 ? $" (×{kv.Value.n}, {kv.Value.sum:0}ms)" : "")));

    private bool SlideOld => _store.GetSetting("ui:slideOld") == "1";
    private int SlideFps
    {
        get
        {
            // ui:slideFps — dev switch, any number from 20–240; anything else is 60.
            if (!int.TryParse(_store.GetSetting("ui:slideFps"), out var v) || v < 20 || v > 240) return 60;
            return v;
        }
    }

    /// <summary>Sole owner of RootGrid.IsHitTestVisible for the slide window (see _slideHitsNet).</summary>
    private void HoldHitsForSlide(double ms, bool still = true)
    {
        RootGrid.IsHitTestVisible = false;
        if (still) ShowSlideShot();
        // -1 records that no still picture was up for this slide.
        if (_slideRun != null) _slideRun.ShotMs = _slideShotOn ? _slideShotMs : -1;
        _slideHitsNet?.Stop();
        // The safety timer runs 1500 ms beyond the expected slide time, so hit-testing comes back
        // even if nothing else releases it. A new hold stops the previous timer, so only one is
        // ever pending.
        _slideHitsNet = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms + 1500) };
        _slideHitsNet.Tick += (_, _) => ReleaseSlideHits();
        _slideHitsNet.Start();
    }

    private void ReleaseSlideHits()
    {
        _slideHitsNet?.Stop();
        _slideHitsNet = null;
        LandSlideShot();
        // The property is written only when it is off, to avoid an unneeded property change.
        if (!RootGrid.IsHitTestVisible) RootGrid.IsHitTestVisible = true;
    }

    /// <summary>ui:slideShot — a still picture of the panel stands in while the slid panel has
    /// hit-testing off. Default on; =0 turns it off.</summary>
    private bool SlideShotWanted => _store.GetSetting("ui:slideShot") != "0";

    private void ShowSlideShot()
    {
        if (!SlideShotWanted) return;
        var sw = Stopwatch.StartNew();
        try
        {
            // Any clip left from an earlier still picture is cleared before measuring and
            // rendering, so the capture shows the live panel.
            RootGrid.Clip = null;
            var lw = RootGrid.ActualWidth; var lh = RootGrid.ActualHeight;
            // A panel smaller than LaneArrowGap in either direction gets no picture. Hit-testing
            // still stays off for the hold.
            if (lw < LaneArrowGap || lh < LaneArrowGap) return;
            var dpi = VisualTreeHelper.GetDpi(this);
            // The bitmap is sized in device pixels for the window's DPI. For example, 800 DIPs at
            // a scale of 1.5 gives 1200 px.
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(lw * dpi.DpiScaleX), (int)Math.Ceiling(lh * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            RenderPanelHome(bmp);
            // The bitmap is frozen because it is only shown from now on and never redrawn.
            bmp.Freeze();
            SlideShot.Source = bmp;
            if (SlideShot.Width != lw) SlideShot.Width = lw;
            if (SlideShot.Height != lh) SlideShot.Height = lh;
            SlideShot.RenderTransform = SlideTransform;
            SlideShot.Visibility = Visibility.Visible;
            // The picture fronts the panel: the live tree is clipped away until LandSlideShot.
            RootGrid.CacheMode = null;
            RootGrid.Clip = Geometry.Empty;
            _slideShotOn = true;
            _slideShotMs = sw.Elapsed.TotalMilliseconds;
        }
        catch (Exception ex) { Log.Write("[slide] still picture: " + ex.Message); LandSlideShot(); }
    }

    private bool CurtainWanted => _store.GetSetting("ui:slideCurtain") != "0";

    /// <summary>Raise the still curtain whole over the screen (reseat while one is already up on
    /// the same screen). No-op without a window handle.</summary>
    private void RaiseCurtain()
    {
        if (!CurtainWanted || _selfHwnd == IntPtr.Zero) { LowerCurtain(fade: true); return; }
        try
        {
            var wa = Interop.GetWindowRectPx(_selfHwnd);
            var c = _curtain;
            // A curtain is reused only when it is alive and covers exactly the same screen
            // rectangle. Otherwise the old one is faded and a new one raised.
            if (c != null && c.Alive && c.Screen == wa)
            {
                _curtainHover = false;
                c.Reseat(_selfHwnd, photograph: false);
                return;
            }
            LowerCurtain(fade: true);   // other screen: re-cover cleanly
            // Screens smaller than SeamDwellMs in either direction get no curtain, and any old one
            // has already been lowered.
            if (wa.Width >= SeamDwellMs && wa.Height >= SeamDwellMs)
                _curtain = SlideCurtain.Raise(_selfHwnd, wa, photograph: false);
        }
        catch (Exception ex) { Log.Write("[curtain] raise: " + ex.Message); }
    }

    private void LowerCurtain(bool fade)
    {
        var c = _curtain;
        // The field is cleared before Lower runs, so nothing reading _curtain during the fade sees
        // the outgoing curtain.
        _curtain = null;
        _curtainHover = false;
        _curtainUnderPanel = false;
        _shotBeforeCurtain = null;
        c?.Lower(fade);
    }

    /// <summary>True while the raised curtain is alive and covers this very screen rectangle
    /// (see <see cref="_shotBeforeCurtain"/>).</summary>
    private bool CurtainLive(Rectangle wa) { var c = _curtain; return c != null && c.Alive && c.Screen == wa; }

    /// <summary>The branded pull tab under the pointer: raise the curtain right there,
    /// photographing the real desktop first. A curtain already live on that screen is reseated
    /// under the tab instead of being raised again.</summary>
    private bool RaiseCurtainUnderTab(Rectangle wa, string why)
    {
        if (!CurtainWanted || _pullTab == null || wa.Width < SeamDwellMs || wa.Height < SeamDwellMs)
        { LowerCurtain(fade: true); return false; }
        try
        {
            var pullHwnd = new WindowInteropHelper(_pullTab).Handle;
            if (pullHwnd == IntPtr.Zero) { LowerCurtain(fade: true); return false; }
            if (CurtainLive(wa))
            {
                _curtainUnderPanel = false;
                _curtain!.Reseat(pullHwnd, photograph: true);
                Log.Write("[curtain] kept at " + why);
                return true;
            }
            LowerCurtain(fade: true);
            var sw = Stopwatch.StartNew();
            // The desktop is photographed before the curtain goes up, so the picture shows the
            // real screen rather than the curtain. A null snapshot leaves _shotBeforeCurtain
            // unset; LowerCurtain already cleared it just before.
            var shot = Interop.ScreenSnapshot(wa);
            if (shot != null) _shotBeforeCurtain = (wa, shot);
            _curtain = SlideCurtain.Raise(pullHwnd, wa, photograph: true);
            Log.Write($"[curtain] raised at {why} (screen photographed first, {sw.ElapsedMilliseconds}ms)");
            return true;
        }
        catch (Exception ex) { Log.Write("[curtain] raise at the tab: " + ex.Message); return false; }
    }

    /// <summary>Hand entered or left the branded pull tab.</summary>
    private void PullTabHover(bool on)
    {
        if (on)
        {
            // The hover is ignored mid-pull, while slid out, or within 800 ms of a slip back, so a
            // passing hand can't raise a curtain during those moments.
            if (_pulling || _slidOut || (DateTime.UtcNow - _slipBackAt).TotalMilliseconds < 800) return;
            var tab = _pullTab;
            if (tab == null || !tab.IsVisible) return;
            var (mx, my) = Interop.CursorPos();
            // The pointer position is checked against the tab's own rectangle, so stale enter
            // events with the hand elsewhere are dropped.
            if (!Interop.GetWindowRectPx(new WindowInteropHelper(tab).Handle).Contains(mx, my)) return;
            var wa = _tabWa ?? (_lastPanelWa ?? SummonWorkAreaPx());
            if (_curtainHover && CurtainLive(wa)) return;   // settled already — don't churn
            if (RaiseCurtainUnderTab(wa, "the hand on the pull tab")) _curtainHover = true;

        }
        else if (_curtainHover && !_pulling)
        {
            Log.Write("[curtain] the hand left the pull tab — fading");
            LowerCurtain(fade: true);
        }
    }

    /// <summary>Drag begin: move the curtain under the panel (once). With a clipped entrance the
    /// curtain is faded instead. No-op when no curtain exists.</summary>
    private void CurtainUnderDrag()
    {
        // The _curtainUnderPanel flag makes this a one-shot per curtain. LowerCurtain resets it.
        if (_curtainUnderPanel || _curtain == null) return;
        _curtainUnderPanel = true;
        if (ClipEntrance) { LowerCurtain(fade: true); return; }
        _curtain.Reseat(_selfHwnd, photograph: false);
    }

    /// <summary>Make every monitor's curtain ready up front, so the first raise on each screen
    /// skips the cold start.</summary>
    private void PrewarmCurtain()
    {
        if (!CurtainWanted) return;
        try
        {
            foreach (var (b, _) in Interop.AllMonitors())
            {
                // Each monitor's work area is looked up from its centre point, which always lies
                // on that monitor.
                var wa = Interop.MonitorBoundsAt(b.X + b.Width / 2, b.Y + b.Height / 2, true);
                SlideCurtain.Prewarm(wa.Width, wa.Height);
            }
        }
        catch (Exception ex) { Log.Write("[curtain] prewarm: " + ex.Message); }
    }
    private bool GlideWanted => !SlideOld && _store.GetSetting("ui:slideGlide") != "0";

    /// <summary>Take down whatever is still gliding — BEFORE every place that shows the real panel,
    /// slides it off, parks it, or reveals the window.</summary>
    private void CancelGlide()
    {
        StopHomeFrames();   // lands the panel's drawing surfaces back home
        var g = _glide;
        if (g == null) return;
        _glide = null;
        // Remember where the cut was, for the interrupted path to continue from.
        try { if (g.Edges.Count > 0) { _glideCutEdge = g.Edges[g.Edges.Count - 1]; _glideCutAt = DateTime.UtcNow; } }
        catch { }
        g.Cancel();
    }

    /// <summary>Consume the recorded cut edge, but <b>only if it is fresh</b> (under a second old);
    /// otherwise the fallback.</summary>
    private double CutEdgeOr(double fallback)
    {
        // A cut edge older than a second is treated as absent (-1). The field is reset on every
        // call, so a recorded edge is consumed at most once.
        double e = (DateTime.UtcNow - _glideCutAt).TotalMilliseconds < 1000 ? _glideCutEdge : -1;
        _glideCutEdge = -1;
        return e >= 0 ? e : fallback;
    }

    /// <summary>Print the panel window into a glide snapshot. Null when the window is too small,
    /// the print came back empty, or printing failed — the window slides instead.</summary>
    private SlideGlide? PrintPanelForGlide(bool quiet = false)
    {
        var sw = Stopwatch.StartNew();
        SlideGlide? g = null;
        try
        {
            var wr = Interop.GetWindowRectPx(_selfHwnd);
            if (wr.Width < 50 || wr.Height < 50) return null;
            g = new SlideGlide(wr.Width, wr.Height);
            if (!g.PrintFrom(_selfHwnd))
            {
                if (!quiet) Log.Write("[glide] the panel's print came back empty ("
                    + g.PrintNote + ") — sliding in the window instead");
                g.Discard(); return null;
            }
            _slideShotMs = sw.Elapsed.TotalMilliseconds;
            return g;
        }
        catch (Exception ex) { Log.Write("[glide] print: " + ex.Message); g?.Discard(); return null; }
    }

    /// <summary>Render the panel's visual tree at its home pose into a glide snapshot at the
    /// window's own pixel size. Null when the window is too small, the render failed, or the
    /// picture came out dark — the live panel slides in the window instead.</summary>
    private SlideGlide? RenderPanelForGlide()
    {
        var sw = Stopwatch.StartNew();
        SlideGlide? g = null;
        try
        {
            var wr = Interop.GetWindowRectPx(_selfHwnd);
            if (wr.Width < 50 || wr.Height < 50) return null;
            var dpi = VisualTreeHelper.GetDpi(this);
            var rtb = new RenderTargetBitmap(wr.Width, wr.Height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            RenderPanelHome(rtb);
            g = new SlideGlide(wr.Width, wr.Height);
            // The buffer size is width × height × 4 bytes and the stride is width × 4, matching
            // Pbgra32. The bitmap is created at the window's pixel size, so the copy covers the
            // whole picture.
            rtb.CopyPixels(new Int32Rect(0, 0, wr.Width, wr.Height), g.Bits, wr.Width * wr.Height * 4, wr.Width * 4);
            _slideShotMs = sw.Elapsed.TotalMilliseconds;
            if (_store.GetSetting("ui:glideDump") == "1") DumpPicture(rtb, "glide-in.png");
            var lit = g.Lit();
            Log.Write($"[glide] picture: arrange {_homeLayoutMs:0}ms + draw {_homeDrawMs:0}ms · {lit}/97 pixels lit");
            // Three or fewer of the 97 sampled pixels lit counts as dark. The caller then falls
            // back to sliding the live window.
            _glidePictureDark = lit <= 3;
            if (_glidePictureDark)
            {
                Log.Write($"[glide] the panel's picture came out dark ({lit}/97 pixels lit) — the LIVE panel slides in the window instead");
                g.Discard(); return null;
            }
            return g;
        }
        catch (Exception ex) { Log.Write("[glide] render: " + ex.Message); g?.Discard(); return null; }
    }

    /// <summary>Render the panel root into <paramref name="rtb"/> without its slide transform,
    /// timing layout and draw separately, then put the transform back.</summary>
    private void RenderPanelHome(RenderTargetBitmap rtb)
    {
        var sw = Stopwatch.StartNew();
        var held = RootGrid.RenderTransform;
        // The slide transform is removed so the picture shows the panel at rest. The finally block
        // restores it and re-runs layout even if the render throws.
        RootGrid.RenderTransform = Transform.Identity;
        try
        {
            RootGrid.UpdateLayout();
            _homeLayoutMs = sw.Elapsed.TotalMilliseconds;
            rtb.Render(RootGrid);
            _homeDrawMs = sw.Elapsed.TotalMilliseconds - _homeLayoutMs;
        }
        finally
        {
            RootGrid.RenderTransform = held;
            RootGrid.UpdateLayout();
        }
    }

    /// <summary>Save a picture as PNG in the data folder.</summary>
    private void DumpPicture(BitmapSource pic, string name)
    {
        try
        {
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(pic));
            using var fs = File.Create(Path.Combine(_store.DataDir, name));
            png.Save(fs);
        }
        catch (Exception diag) { Log.Write($"[glide] dump: {diag.Message}"); }
    }
}
