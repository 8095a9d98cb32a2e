/*
 * Gathers small MainWindow helpers. Some build WPF pieces such as links, flat toggles and round
 * badges. Others classify stored rows and strings, and several walk the visual tree to collect
 * children, find a tooltip, or record and animate tile moves. The rest are event and timer
 * handlers, and each tick handler stops its DispatcherTimer before starting its work. Many helpers
 * take a ref accumulator (aoa, afr, aaq, abk, ...) whose seen sets, row lists or position maps
 * persist across repeated or recursive calls. AnimateTileMoves reads an oldPos map keyed by block
 * id, the same key RecordTilePositions writes, so positions must be recorded before the layout
 * change and animated after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// True only for a JSON object whose "id" reads as a long found in a.keptBlocks; a non-object
    /// node, a missing id or a non-numeric id gives false.
    /// </summary>
    private static bool IsKeptBlockNode(JsonNode n, ref aoa a) =>
        n is JsonObject o && o["id"] is JsonValue v && v.TryGetValue<long>(out var id) && a.keptBlocks.Contains(id);

    /// <summary>
    /// Shots sharing a.stamp differ only by n, so one stamp names a whole set inside a.dir.
    /// </summary>
    private static string PanelShotPath(string n, ref bah a) =>
        System.IO.Path.Combine(a.dir, $"panelshot-{a.stamp}-{n}.png");

    /// <summary>Share of sampled pixels (every 16th in both directions) that differ, in percent.</summary>
    internal static double PixelDiffPercent(System.Drawing.Bitmap a, System.Drawing.Bitmap b)
    {
        int samples = 0, differ = 0;
        // Only the overlap is sampled, so bitmaps of different sizes compare on the smaller width
        // and height; 100x50 against 80x60 samples x 0..64 and y 0..48, 5 by 4 = 20 points.
        for (int y = 0; y < Math.Min(a.Height, b.Height); y += 16)
            for (int x = 0; x < Math.Min(a.Width, b.Width); x += 16)
            {
                samples++;
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) differ++;
            }
        // An empty overlap returns 0 instead of dividing by zero; 3 differing points of 20 gives
        // 15.
        return samples == 0 ? 0 : differ * 100.0 / samples;
    }

    /// <summary>
    /// Null want accepts any Tag; otherwise Tag and want are compared as object, by reference, so
    /// an equal but separately boxed value does not match.
    /// </summary>
    private bool IsInActiveHost(FrameworkElement fe, object want) =>
        fe != null && fe.IsDescendantOf(ActiveHost) && (want == null || fe.Tag == want);

    /// <summary>
    /// Null when there is no active lane or no block has a positive home chain while being none of
    /// the chain, YouTube or disk hits and not expanded from another block.
    /// </summary>
    private BlockVM FirstHomeBlock() =>
        ActiveLane()?.Blocks.FirstOrDefault(b => b.HomeChainId > 0 && !b.IsChainHit && !b.IsYouTubeHit && !b.IsDiskHit && b.ExpandedFrom == 0);

    /// <summary>
    /// Returns "?" when the template is not applied yet or holds no element of that name.
    /// </summary>
    private string TrailFoldLabelText() =>
        (TrailFold.Template?.FindName("TrailFoldLabel", TrailFold) as TextBlock)?.Text ?? "?";

    internal static string TakesOrRefuses(bool b) => b ? "takes it" : "REFUSES";

    private void AddPickRow(Chain c, ref afr a)
    {
        // seen.Add runs before the kind tests, so a default-kind or mail chain still marks its id
        // seen; a missing count becomes 0 and a missing newest time becomes null.
        if (c == null || !a.seen.Add(c.Id) || c.Kind == default || c.Kind == ChainKind.Mail) return;
        a.rows.Add(new PickRow(c, ChainDisplayName(c.Title), ChainAccentHex(c.Id),
            _pickCounts.TryGetValue(c.Id, out var n) ? n : 0,
            _pickNewest.TryGetValue(c.Id, out var t) ? t.ToLocalTime() : (DateTime?)null));
    }

    /// <summary>
    /// First throws when no demo chain has this folder.
    /// </summary>
    internal static string DemoChainTitle(string folder) => DemoChains.First(c => c.Folder == folder).Title;

    internal static TextBlock LaneLink(string t, string tip, string color = "#4F6BED") => new TextBlock
    {
        Text = t, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(color), Cursor = Cursors.Hand,
        ToolTip = tip, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(LaneArrowGap, 0, 0, 0),
    };

    /// <summary>
    /// A corner radius of half the size turns the square into a circle; C1 and C2 must parse as
    /// colors or the cast throws, and the glyph is half the size, nudged up one pixel.
    /// </summary>
    private static Border OutsideAiMark(OutsideAi ai, double size)
    {
        var b = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(ai.C1), (Color)ColorConverter.ConvertFromString(ai.C2), 45),
        };
        b.Child = new TextBlock { Text = ai.Mark, FontSize = size * .5, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White, FontFamily = new FontFamily("Segoe UI Symbol, Segoe UI"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -1, 0, 0) };
        return b;
    }
    /// <summary>
    /// Null becomes an empty string before encoding.
    /// </summary>
    internal static string Enc(string t) => WebUtility.HtmlEncode(t ?? "");
    /// <summary>
    /// t must not be null; "hello world" with n 6 cuts to "hello ", trims to "hello" and appends
    /// the ellipsis.
    /// </summary>
    internal static string Short(string t, int n) => t.Length > n ? t.Substring(0, n).TrimEnd() + "…" : t;

    internal static string CaptionOf(Block b) => SeenCaption(b);

    /// <summary>A small JPEG thumbnail of the shot as a data URL, or null when it cannot be read.</summary>
    internal static string ThumbDataUrl(string path)
    {
        if (path == null) return null;
        try
        {
            // A null bitmap or any exception below yields null, so callers simply omit the
            // thumbnail.
            var bmp = ShotCrypto.LoadBitmapMax(path, 240, null);
            if (bmp == null) return null;
            // JPEG at quality 80 keeps the base64 text short enough to embed inline.
            var enc = new JpegBitmapEncoder { QualityLevel = 80 };
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new System.IO.MemoryStream();
            enc.Save(ms);
            return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch { return null; }
    }

    private static bool ContainsCursor(FrameworkElement el, int pad, ref awp a)
    {
        // PointToScreen throws for an element with no presentation source, so hidden or detached
        // elements return false first.
        if (el == null || !el.IsVisible || PresentationSource.FromVisual(el) == null) return false;
        var p0 = el.PointToScreen(new Point(0, 0));
        var p1 = el.PointToScreen(new Point(el.ActualWidth, el.ActualHeight));
        // Min and Max accept corners in either order; pad grows the screen rectangle on every side
        // before testing a.cx and a.cy.
        return a.cx >= Math.Min(p0.X, p1.X) - pad && a.cx <= Math.Max(p0.X, p1.X) + pad
            && a.cy >= Math.Min(p0.Y, p1.Y) - pad && a.cy <= Math.Max(p0.Y, p1.Y) + pad;
    }

    internal static BlockVM DiskFileBlock(string file, string why)
    {
        // The id is negated and offset from 950000, keeping this in-memory block away from the
        // positive ids of stored blocks.
        var vm = new BlockVM(new Block
        {
            Id = -(950000 + file.GetHashCode() % ShelfSize), Title = System.IO.Path.GetFileName(file), AppName = "File",
            Proc = DiskFileProc, Target = file, WindowTitle = file, OcrText = "", CreatedUtc = DateTime.UtcNow.AddMonths(-5),
        });
        vm.HomeChainTitle = DiskRunCaption;
        // A HomeChainId of -1 keeps this block out of FirstHomeBlock, which requires a positive
        // home chain.
        vm.HomeChainId = -1;
        vm.ChainAccent = DiskRunBrush;
        vm.MatchWhy = why;
        return vm;
    }

    internal static Point CenterIn(FrameworkElement el, FrameworkElement world)
    {
        try
        {
            // TransformToAncestor throws when world is not an ancestor of el; the catch then falls
            // back to the fixed point 960,540.
            var r = el.TransformToAncestor(world).TransformBounds(new Rect(0, 0, el.ActualWidth, el.ActualHeight));
            return new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        }
        catch { return new Point(960, 540); }
    }

    /// <summary>
    /// The returned function looks the container up each time it is called, so it follows
    /// re-generated containers; an ungenerated index also yields 960,540.
    /// </summary>
    private static Func<Point> TileCenterOnScreen(ItemsControl lane, int i, FilmCam cam, FrameworkElement world) => () =>
        lane.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement el ? cam.ToScreen(CenterIn(el, world)) : new Point(960, 540);

    internal static DependencyObject HitUpOf(DependencyObject d) => HitUp(d);

    private void JunkStatus(string msg)
    {
        Log.Write("[junk] " + msg);
        Status.Text = "🚯 " + msg;
    }

    private void KiloTextChanged(object a, TextChangedEventArgs b)
    {
        // Typing re-arms only while KiloOn is set.
        if (KiloOn) ArmKilo();
    }

    private void KiloKeyDown(object a, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) KiloStandDown();
    }

    private void AskPanelVisibleChanged(object a, DependencyPropertyChangedEventArgs b)
    {
        // Hiding the ask panel stands Kilo down just as Enter does.
        if (!AskPanel.IsVisible) KiloStandDown();
    }

    internal static string LoreExt(Store.LoreRow r)
    {
        var t = r.Target;
        // URLs, null targets and anything without a backslash get no extension; "C:\a\Pic.JPG"
        // gives ".jpg".
        if (t == null || t.StartsWith("http", StringComparison.OrdinalIgnoreCase) || !t.Contains('\\')) return "";
        return System.IO.Path.GetExtension(t).ToLowerInvariant();
    }
    internal static string LoreKind(Store.LoreRow r)
    {
        var ext = LoreExt(r);
        // With no extension, an http target is a web page and everything else, null included,
        // counts as a screen capture; otherwise the sets are tried in order and the first match
        // wins.
        if (ext.Length == 0) return r.Target is { } u && u.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "web page" : "screen capture";
        if (PhotoExt.Contains(ext)) return "photo";
        if (VideoExt.Contains(ext)) return "video";
        if (AudioExt.Contains(ext)) return "audio";
        if (DocExt.Contains(ext)) return "document";
        if (DesignExt.Contains(ext)) return "design file";
        if (CodeExt.Contains(ext)) return "code";
        if (ArchiveExt.Contains(ext)) return "archive/installer";
        return "other file " + ext;   // never mislabel — the raw extension says it plainly
    }
    internal static string LoreFolder(Store.LoreRow r)
    {
        // A null target or a root path gives "", and a path that makes GetDirectoryName throw also
        // gives "".
        try { return System.IO.Path.GetDirectoryName(r.Target ?? "") ?? ""; } catch { return ""; }
    }

    private void ScoutArrow(Border b, int dir, string word)
    {
        if (b == null) return;
        var j = MusicTrailNext(dir);
        // No neighbour in direction dir, or one LiveList cannot resolve, dims the arrow to
        // ScoutFloor and switches to the "no chain" tooltip.
        var c = j < 0 ? null : LiveList(MusicTrail()[j]);
        b.Opacity = c != null ? 1 : ScoutFloor;
        b.ToolTip = c != null ? word + " — \"" + ListName(c.Title) + "\""
            : dir < 0 ? "No chain before this one yet" : "No chain after this one";
    }

    private void MusicTickFlushTick(object a, EventArgs b)
    {
        // Stopping first makes the timer one-shot: it fires again only after being restarted.
        _musicTickFlush.Stop();
        FlushMusicTicks();
    }

    private static string JsonString(string k, ref wr a)
    {
        // Only string-kind values count; numbers, objects, nulls and absent keys all give "".
        return a.m.TryGetProperty(k, out var x) && x.ValueKind == JsonValueKind.String ? (x.GetString() ?? "").Trim() : "";
    }

    internal static void DevLog(string s)
    {
        Log.Write("[dev] prosub · " + s);
    }

    private static void CollectVisibleKids(DependencyObject d, int depth, ref yd a)
    {
        int n = VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < n; i++)
        {
            var k = VisualTreeHelper.GetChild(d, i);
            // A visible FrameworkElement is taken without looking inside it; anything else is
            // searched through, at most three levels below the start.
            if (k is FrameworkElement fe && fe.IsVisible)
                a.kids.Add(fe);
            else if (depth < 3) CollectVisibleKids(k, depth + 1, ref a);
        }
    }

    private static bool TryPickHit(WebHit h, string why, ref yl a)
    {
        var host = Host(h.Url);
        // A missing host counts as 0; a third hit from one host or a repeat URL is refused.
        if (a.perHost.GetValueOrDefault(host) >= 2 || a.picks.Any(p => p.h.Url == h.Url)) return false;
        a.perHost[host] = a.perHost.GetValueOrDefault(host) + 1;
        a.picks.Add((h, why));
        // True once a.max picks are held, telling the caller to stop offering hits.
        return a.picks.Count >= a.max;
    }

    internal static string ShortLabel(string s)
    {
        s = (s ?? "").Replace('\n', ' ');
        // A null string becomes empty; anything over 22 characters is cut to 22 plus an ellipsis.
        return s.Length <= 22 ? s : s[..22] + "…";
    }

    internal static double DiscountedGain(IEnumerable<int> gs)
    {
        // Discounted cumulative gain over the first ten grades; grades 3 then 1 give 7/log2(2) +
        // 1/log2(3) ≈ 7 + 0.63 = 7.63.
        return gs.Take(10).Select((gr, i) => (Math.Pow(2, gr) - 1) / Math.Log2(i + 2)).Sum();
    }

    /// <summary>The tile's visual tree holds the tip as a child, named but unrooted — browse it.</summary>
    internal static ToolTip FindToolTip(DependencyObject d, int depth)
    {
        // Depth-first; the first ToolTip found wins, and nothing deeper than six levels is
        // searched.
        if (d is ToolTip t) return t;
        if (depth > 6) return null;
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
            if (FindToolTip(VisualTreeHelper.GetChild(d, i), depth + 1) is { } f) return f;
        return null;
    }

    /// <summary>Everything a folder reaches, flat (cycle-safe via `path`), de-duplicated and hidden-filtered.</summary>
    private void AddShown(long id, ref aaq a)
    {
        // Non-positive ids, hidden ids and repeats are dropped; seen.Add both tests and marks the
        // id.
        if (id > 0 && !a.d.HiddenIds.Contains(id) && a.seen.Add(id)) a.shown.Add(id);
    }

    private void WalkChain(long chainId, int depth, HashSet<long> path, ref aaq a)
    {
        // path holds only the current route, so a cycle stops here, while depth above 4 caps
        // nesting.
        if (depth > 4 || !path.Add(chainId)) return;
        var members = _store.GetChainOrder(chainId); members.Reverse();
        foreach (var mid in members) WalkMember(mid, depth + 1, path, ref a);
        // Removing the chain again lets a chain reached by a different branch be walked once more;
        // duplicates are then caught by AddShown.
        path.Remove(chainId);
    }

    private void WalkMember(long id, int depth, HashSet<long> path, ref aaq a)
    {
        if (a.d.HiddenIds.Contains(id)) return;
        var cb = _store.GetBlock(id);
        if (cb == null) return;
        if (cb.Proc == "__portal__")
        {
            // "chain:42" skips the six-character prefix and walks chain 42; a target that does not
            // parse to a positive number adds nothing.
            if ((cb.Target?.StartsWith("chain:") ?? false) && long.TryParse(cb.Target[6..], out var sub) && sub > 0) WalkChain(sub, depth, path, ref a);
        }
        else if (cb.Proc == PlaylistProc && PlaylistKind(cb.Id) == "music")
            foreach (var tid in PlaylistTrackIds(cb.Id)) AddShown(tid, ref a);   // its tracks, in their order
        else AddShown(cb.Id, ref a);
    }

    /// <summary>A bar-row toggle — the toolbar's own look (a borderless flat button).</summary>
    internal static Button BarToggle(string g, string tip, Action go)
    {
        var b = new Button();
        b.Content = g; b.ToolTip = tip; b.Cursor = Cursors.Hand; b.FontSize = 13; b.Foreground = Ui.Brush("#E8EDF4");
        b.Background = Brushes.Transparent; b.BorderThickness = new Thickness(0); b.Padding = new Thickness(6, 0, 6, 0);
        // Marking the click handled before go keeps it from bubbling to parent handlers.
        b.Click += (_, e) => { e.Handled = true; go(); };
        return b;
    }

    private void AddChainRow(long id, string sub, ref abk a)
    {
        // The id is marked seen before the store lookup, so a missing or mail chain still uses up
        // its id.
        if (id <= 0 || !a.seen.Add(id)) return;
        var c = _store.GetChain(id);
        if (c == null || c.Kind == ChainKind.Mail) return;
        a.rows.Add((id, c.Title, sub));
    }

    private void TourLostFocus(object a, EventArgs b)
    {
        var s = "";
        // The suffix names the foreground process and at most 40 title characters; any failure
        // leaves it empty, and the tour stops either way.
        try { var fg = Interop.GetForeground(); if (fg != null) s = $" to {fg.ProcessName} \"{(fg.WindowTitle.Length > 40 ? fg.WindowTitle[..40] : fg.WindowTitle)}\""; } catch { }
        StopTour("ZalveMex lost focus" + s);
    }

    /// <summary>The display name the row actually shows — its first text.</summary>
    internal static string RowDisplayName(Border r) =>
        (r.Child as DockPanel)?.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? "";

    private static void SaveArt(List<long> ids, byte[] bytes, string why, ref acm a)
    {
        // Each id gets its own encrypted copy of the same bytes under a fresh GUID name, so files
        // never collide.
        foreach (var id in ids)
        {
            var dest = System.IO.Path.Combine(a.shots, $"art_{id}_{Guid.NewGuid():N}.jpg");
            ShotCrypto.EncryptToFile(bytes, dest);
            var path = dest;
            // The lambda captures this iteration's path, and the store update goes through
            // BgStore.Use.
            BgStore.Use(s => { s.UpdateScreenshotPath(id, path); s.SetPosterState(id, 1); }); }
    }

    /// <summary>The filmstrip's corner, held clear of the fold-up tab so it cannot be read wrongly.</summary>
    private void ClearTrailCorner() =>
        _trailCalRow.Margin = new Thickness(0, 9, TrailFold.ActualWidth + 12 + 8, 0);

    /// <summary>
    /// Every character is separated by a space, so word gaps become three spaces: "ab c" gives "A B
    /// C".
    /// </summary>
    internal static string Spaced(string s) => string.Join(" ", s.ToUpperInvariant().Select(ch => ch == ' ' ? " " : ch.ToString()));

    private static void RecordTilePositions(DependencyObject d, ref afb a)
    {
        int n = VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < n; i++)
        {
            var ch = VisualTreeHelper.GetChild(d, i);
            // Each Border tagged with a BlockVM records its top-left in a.host coordinates, keyed
            // by block id; a failed transform skips only that tile.
            if (ch is Border br && br.Tag is BlockVM vm)
                try { a.pos[vm.Source.Id] = br.TransformToAncestor(a.host).Transform(new Point(0, 0)); } catch { }
            // Recursion continues inside tiles too, so nested tagged borders are recorded as well.
            RecordTilePositions(ch, ref a);
        }
    }

    private static void AnimateTileMoves(DependencyObject d, ref afc a)
    {
        int n = VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < n; i++)
        {
            var ch = VisualTreeHelper.GetChild(d, i);
            if (ch is Border br && br.Tag is BlockVM vm && a.oldPos.TryGetValue(vm.Source.Id, out var op))
            {
                Point np;
                // When the transform fails, the children are still visited before moving on.
                try { np = br.TransformToAncestor(a.host).Transform(new Point(0, 0)); } catch { AnimateTileMoves(ch, ref a); continue; }
                // The offset points from the new spot back to the old one: old (100,0) and new
                // (40,0) give dx 60, so the tile first draws where it was.
                double dx = op.X - np.X, dy = op.Y - np.Y;
                // Skip tiles wholly off either side, and skip trivial drift.
                if ((op.X + br.ActualWidth < 0 && np.X + br.ActualWidth < 0) || op.X > a.host.ActualWidth && np.X > a.host.ActualWidth) { AnimateTileMoves(ch, ref a); continue; }
                // Moves of half a pixel or less are not animated.
                if (Math.Abs(dx) <= .5 && Math.Abs(dy) <= .5) { AnimateTileMoves(ch, ref a); continue; }
                var tt = new TranslateTransform(dx, dy);
                br.RenderTransform = tt;
                var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
                var ax = new System.Windows.Media.Animation.DoubleAnimation(dx, 0, TimeSpan.FromMilliseconds(700)) { EasingFunction = ease };
                var ay = new System.Windows.Media.Animation.DoubleAnimation(dy, 0, TimeSpan.FromMilliseconds(700)) { EasingFunction = ease };
                // Both animations last 700 ms, so clearing the transform when x completes also
                // ends the y motion.
                ax.Completed += (_, _) => br.RenderTransform = null;
                tt.BeginAnimation(TranslateTransform.XProperty, ax);
                tt.BeginAnimation(TranslateTransform.YProperty, ay);
            }
            AnimateTileMoves(ch, ref a);
        }
    }

    private void ToolbarSizeChanged(object a, SizeChangedEventArgs b) => RealignToolbar();

    /// <summary>
    /// Runs on every layout pass; the selection ops are reslotted before the header controls are
    /// placed.
    /// </summary>
    private void HeaderLayoutUpdated(object a, EventArgs b) { ReslotSelOpsIfDetached(); SlotHeaderControls(); }

    private void StageHeadLayoutUpdated(object a, EventArgs b) => SlotStageHead();

    private void AskPanelMouseDown(object a, System.Windows.Input.MouseButtonEventArgs b)
    {
        // A click anywhere in the panel puts keyboard focus in RecallBox unless focus is already
        // inside it.
        if (!RecallBox.IsKeyboardFocusWithin) { RecallBox.Focus(); Keyboard.Focus(RecallBox); }
    }

    private bool IsMusicPlaylist(long id) => PlaylistKind(id) == "music";

    /// <summary>
    /// An id absent from the count result or counting zero gives false.
    /// </summary>
    private bool HasBlocks(long id) => _store.CountBlocksIn(new[] { id }).TryGetValue(id, out var c) && c > 0;

    /// <summary>
    /// Ids that are not the draft chain report no hidden items and, below, no base name.
    /// </summary>
    private int DraftHiddenCount(long id) => IsDraftChain(id) ? _draft.Hidden.Count : 0;

    private string DraftBaseName(long id) => IsDraftChain(id) ? _draft.BaseName : "";

    private bool OpenWebGrab(Block b)
    {
        // Invoke runs synchronously on the UI thread, so a failure while creating or showing the
        // window reaches the catch and returns false.
        try { Dispatcher.Invoke(() => { var w = new WebGrabWindow(b); w.Show(); w.Activate(); }); return true; }
        catch (Exception ex) { Log.Write("[webgrab] open: " + ex.Message); return false; }
    }

    /// <summary>
    /// Deferred to the dispatcher; a recording failure is logged instead of thrown.
    /// </summary>
    private void RecordOpenedLater(Block b) => Dispatcher.BeginInvoke(() => { try { RecordOpened(b); } catch (Exception e) { Log.Write("trail record: " + e.Message); } });

    private void CloudRescanTick(object s, EventArgs a)
    {
        ((System.Windows.Threading.DispatcherTimer)s).Stop();
        // The rescan is started without being awaited.
        RescanCloudRootsAsync();
    }

    private void PictureSweepTick(object s, EventArgs _)
    {
        ((System.Windows.Threading.DispatcherTimer)s).Stop();
        EveryPictureSweepAsync();
    }

    private void GrabFaceRepairTick(object s, EventArgs _)
    {
        ((System.Windows.Threading.DispatcherTimer)s).Stop();
        RepairGrabFacesAsync();
    }

    private void ThumbnailLater(Block block, string path) => ThumbnailInBackground(block, path);

    private void ReloadIfSlidOut() => Dispatcher.BeginInvoke(() => { if (_slidOut) Reload(false); });   // a refresh must not yo-yo the shelf

    /// <summary>
    /// These one-time repairs run in this order, and the tab beacon appears afterwards only if it
    /// does not exist yet.
    /// </summary>
    private void StartupRepairsTick(object s, EventArgs a)
    {
        ((System.Windows.Threading.DispatcherTimer)s).Stop();
        RepairPutFirstOnce();
        UnfileTempJunkOnce();
        UnclearMoviesOnce();
        RestoreListedClearsOnce();
        RecreatePrinceMusicOnce();
        if (_beacon == null) ShowTabBeacon();
    }
}
