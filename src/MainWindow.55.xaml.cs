using System.IO;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Recall;

public partial class MainWindow : Window
{
    void ShowInfoCard(BlockVM vm)
    {
        ResetHoverZoom();             // shows the FULL Working History box — no stale zoom-in

        HighlightLayer.Children.Clear();   // the old white readability frame never shows now
        ShowMatchStrip(vm);                // the hover card's Why rail

        HoverImg.Visibility = Visibility.Collapsed; HoverImg.Source = null;
        HoverCaption.Visibility = Visibility.Collapsed;

        // White file info sheet
        FileInfoPanel.Visibility = Visibility.Visible;
        FileInfoDetails.Children.Clear();
        FileInfoDetailsBox.Visibility = Visibility.Collapsed;
        FileInfoSnippet.Visibility = Visibility.Collapsed;

        if (vm.IsLink)
        {
            FileInfoName.FontSize = 15.5;
            FileInfoHeader.Text = "LINK";
            FileInfoName.Text = vm.Source.Title;
            var appIcon = vm.AppIcon;
            FileInfoIcon.Source = appIcon;
            FileInfoIcon.Visibility = appIcon != null ? Visibility.Visible : Visibility.Collapsed;
            FileInfoGlyph.Visibility = appIcon != null ? Visibility.Collapsed : Visibility.Visible;
            FileInfoType.Text = "Web link — opens in Chrome";
            FileInfoLocLabel.Text = "GOES TO";
            FileInfoLoc.Text = vm.Source.Target;
            ShowOverlay();
            return;
        }

        FileInfoLocLabel.Text = "LOCATION";
        FileInfoHeader.Text = vm.IsEmail ? "EMAIL" : "FILE";
        FileInfoName.FontSize = 22;              // clear the icon; document names are long
        FileInfoName.Text = vm.DocName;
        var fileIcon = vm.AppIcon;               // the file's icon
        FileInfoIcon.Source = fileIcon;
        FileInfoIcon.Visibility = fileIcon != null ? Visibility.Visible : Visibility.Collapsed;
        FileInfoGlyph.Visibility = fileIcon != null ? Visibility.Collapsed : Visibility.Visible;

        string path = vm.Source.Target;
        string typeLine = FileTypeLabel(path);
        // A missing or unreadable file makes FileInfo.Length throw. The type label is then shown
        // without a size rather than failing the whole card.
        try { typeLine += "   ·   " + HumanSize(new FileInfo(path).Length); } catch { }
        FileInfoType.Text = typeLine;

        // Show the full local path the launcher would open (e.g. C:\Users\...\file.txt),
        // falling back to the saved window title only when it's not a real path.
        string locLine = vm.Source.WindowTitle;
        // A saved window title is used only when it is itself a rooted path. Otherwise the target
        // is shown, so the location line always holds a real path or the target.
        if (string.IsNullOrWhiteSpace(locLine) || !System.IO.Path.IsPathRooted(locLine)) locLine = path;
        FileInfoLoc.Text = locLine;

        _infoCardPath = path;
        if (_metaCache.TryGetValue(path, out var meta))
            ApplyFileMeta(meta);
        else
        {
            // Shell metadata NEVER runs on the UI thread — STA worker thread, then marshal.
            string want = path;
            RunSta(() => (FileMeta.Extract(want), FileMeta.TextSnippet(want, 800)))
                .ContinueWith(t =>
                {
                    // Reading t.IsFaulted observes the exception, so a failed extraction never
                    // surfaces as an unobserved task exception. The card simply keeps its details
                    // box and snippet collapsed.
                    if (t.IsFaulted) return;                  // observed — no background crash
                    // The cache is not evicted entry by entry. Once it holds more than FileListMax
                    // entries it is emptied at once and refilled as entries are hovered again.
                    if (_metaCache.Count > FileListMax) _metaCache.Clear();
                    _metaCache[want] = t.Result;
                    // The worker can finish after the user has moved to another entry or closed
                    // the card, so the result is applied only if this card still shows the same
                    // path. It is cached either way, so the next hover is instant.
                    if (_infoCardPath == want && FileInfoPanel.Visibility == Visibility.Visible)
                        ApplyFileMeta(t.Result);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        ShowOverlay();
    }

    // Shell COM needs a dedicated STA thread.
    static Task<T> RunSta<T>(Func<T> work)
    {
        var tcs = new TaskCompletionSource<T>();
        // Every outcome of work() lands in the task, an exception included. A caller's
        // ContinueWith therefore always runs and can tell a result from a fault.
        var th = new Thread(() => { try { tcs.SetResult(work()); } catch (Exception ex) { tcs.SetException(ex); } })
        { IsBackground = true, Name = "ll-sta" };
        // The apartment must be set before Start; after the thread has started it can no longer be
        // changed.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        return tcs.Task;
    }

    (List<(string Label, string Value)> Meta, string Snippet) GetFileMeta(string path)
    {
        // This path runs the extraction on the caller's thread. The card itself uses RunSta
        // instead, and both share the same cache and the same clear-when-full rule.
        if (_metaCache.TryGetValue(path, out var cached)) return cached;
        if (_metaCache.Count > FileListMax) _metaCache.Clear();
        var result = (FileMeta.Extract(path), FileMeta.TextSnippet(path, 800));
        _metaCache[path] = result;
        return result;
    }

    void ApplyFileMeta((List<(string Label, string Value)> Meta, string Snippet) meta)
    {
        FileInfoDetails.Children.Clear();
        foreach (var (label, value) in meta.Meta)
            AddMetaRow(label, value);
        // The details box appears only when at least one metadata row exists. The snippet stays
        // collapsed when the text is empty.
        FileInfoDetailsBox.Visibility = meta.Meta.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (!string.IsNullOrEmpty(meta.Snippet))
        {
            FileInfoSnippetText.Text = meta.Snippet;
            FileInfoSnippet.Visibility = Visibility.Visible;
        }
    }

    void AddMetaRow(string label, string value)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 5) };
        // The label column has a fixed width of 118 px, so values line up across rows while long
        // labels wrap.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var l = new TextBlock
        {
            Text = label.ToUpperInvariant(), FontSize = 9.5, FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("Text3"), TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Top
        };
        var v = new TextBlock
        {
            Text = value, FontSize = 12, Foreground = (Brush)FindResource("Text"),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(l, 0); Grid.SetColumn(v, 1);
        grid.Children.Add(l); grid.Children.Add(v);
        FileInfoDetails.Children.Add(grid);
    }

    internal static string HumanSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double n = bytes; int i = 0;
        while (n >= 1024 && i < units.Length - 1) { n /= 1024; i++; }
        // Below 1024 the exact byte count is shown. Above it one decimal is kept and a trailing
        // zero is dropped, e.g. 1536 → "1.5 KB" and 2097152 → "2 MB". Values keep dividing only up
        // to TB, so 2048 TB reads "2048 TB".
        return i == 0 ? $"{bytes} B" : $"{n:0.#} {units[i]}";
    }

    // The file card opens as a callout anchored under the hovered entry where there is room;
    // over the Working History it opens above the hovered tile; otherwise it sits at the bottom.
    void ShowOverlay()
    {
        bool inTrailHost = true;                    // the blur covers the Working History while it shows

        try
        {
            bool vToday = _hoverTile != null && ActiveBox.IsVisible
                          && ActiveBox.IsAncestorOf(_hoverTile);
            double panelH = (HoverOverlay.Parent as FrameworkElement)?.ActualHeight ?? 0;
            double anchorBottom = double.MaxValue;         // unset ⇒ keep the bottom corner
            if (vToday)
            {
                var panel = HoverOverlay.Parent as UIElement;
                if (panel != null)
                {
                    // An entry outside the second chain anchors under the visible rail wrap's top;
                    // everything else anchors under today's box.
                    bool railVis = SecondChainWrap.IsVisible && SecondChainWrap.ActualHeight > 1;
                    bool railTile = railVis && _hoverTile != null
                                    && SecondChainWrap.IsAncestorOf(_hoverTile);
                    // The anchor sits 6 px below the chosen edge, so the card does not touch the
                    // entries.
                    anchorBottom = (railVis && !railTile
                        ? SecondChainWrap.TranslatePoint(new Point(0, 0), panel)
                        : ActiveBox.TranslatePoint(new Point(0, ActiveBox.ActualHeight), panel)).Y + 6;
                }
            }

            // A Help Center entry's hint card anchors under ITS lane.
            var libBox = LibRailHosting(_hoverTile);
            var panel2 = libBox != null ? HoverOverlay.Parent as UIElement : null;
            if (panel2 != null)
            {
                // A Help Center lane overrides the history anchor and always takes the
                // anchored-under branch when there is room.
                vToday = true;
                anchorBottom = libBox!.TranslatePoint(new Point(0, libBox.ActualHeight), panel2).Y + 6;
            }

            bool vHost = _hoverTile != null && ViewedHost.IsAncestorOf(_hoverTile)
                         && HoverOverlay.Parent is UIElement;
            if (vHost && panelH > 0)
            {
                // Viewed-host card callout ABOVE the hovered block — a downward card would
                // hide the very image being read.
                double hostTop = ViewedHost.TranslatePoint(new Point(0, 0), (UIElement)HoverOverlay.Parent).Y;
                HoverOverlay.VerticalAlignment = VerticalAlignment.Bottom;
                // The bottom margin puts the card's bottom edge 4 px above the host's top. For
                // example, a panel of 800 with the host top at 500 gives a margin of 304.
                HoverOverlay.Margin = new Thickness(0, 0, 0, Math.Max(0, panelH - hostTop + 4));
                HoverOverlay.MaxHeight = Math.Max(DwellSeconds, hostTop - 12);
                inTrailHost = false;
            }
            else if (vToday && panelH > 0 && anchorBottom < panelH - 220)
            {
                HoverOverlay.VerticalAlignment = VerticalAlignment.Top;
                HoverOverlay.Margin = new Thickness(0, Math.Max(0, anchorBottom), 0, 0);
                inTrailHost = false;     // callout sits in the empty band — never blur the history
            }
            else
            {
                HoverOverlay.VerticalAlignment = VerticalAlignment.Bottom;
                HoverOverlay.Margin = new Thickness(0, 0, 0, 34);
            }
            if (!vHost)
            {
                // Height budget: the card must not run under the window edge — cap and let it scroll.
                HoverOverlay.MaxHeight = panelH > 100 ? panelH - 44 : double.PositiveInfinity;
            }
            if (!vHost && HoverOverlay.VerticalAlignment == VerticalAlignment.Top && panelH > 100)
            {
                double gap = LaneArrowGap;      // clear the lane toggles below the entries
                // Under the anchor, the card's height budget is what remains below it minus the
                // lane-arrow gap, but never less than 160 px.
                HoverOverlay.MaxHeight = Math.Max(160, panelH
                                         - HoverOverlay.Margin.Top - gap);
            }
        }
        catch { }

        // Why-this-matched band; the Why card itself stays hidden here.
        ShowWhyBand(_hoverVm);
        WhyCard.Visibility = Visibility.Collapsed;

        HoverOverlay.Visibility = Visibility.Visible;
        PlaceLaneArrows();
        SetTrailBlur(inTrailHost);
        MaybeQueueZoomHint();   // the zoom hint teaches zoom once
    }

    // Blur the Working History behind whichever card is open; clear it when the card goes.
    void SetTrailBlur(bool on)
    {
        try
        {
            if (on)
            {
                if (ViewedHost.Effect == null)
                    ViewedHost.Effect = new System.Windows.Media.Effects.BlurEffect
                    { Radius = 7, RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance };
            }
            else
            {
                ViewedHost.Effect = null;
            }
        }
        catch { }
    }

    void ShowZoomPill()
    {
        try
        {
            if (!LiveSearch || HoverImg.Visibility != Visibility.Visible)
            {
                // Nothing to zoom — no pill.
                ZoomHintPill.Visibility = Visibility.Collapsed;
                return;
            }
            // Fade the pill in; it fades out again after 2s.
            ZoomHintPill.Visibility = Visibility.Visible;
            ZoomHintPill.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(160))
                { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });

            _zoomPillTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal)
            { Interval = TimeSpan.FromSeconds(2) };
            _zoomPillTimer.Stop();
            // Removing the handler before adding it keeps exactly one Tick subscription, however
            // many times the pill is shown.
            _zoomPillTimer.Tick -= ZoomPill_Fade;
            _zoomPillTimer.Tick += ZoomPill_Fade;
            _zoomPillTimer.Start();
        }
        catch { }
    }

    private void ZoomPill_Fade(object? s, EventArgs e)
    {
        _zoomPillTimer?.Stop();
        // After 2s, fade the pill out.
        var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(350));
        fade.Completed += (_, _) =>
        {
            // The pill is collapsed only if the fade really reached zero. A fade-in started
            // meanwhile keeps it visible.
            if (ZoomHintPill.Opacity <= 0.01) ZoomHintPill.Visibility = Visibility.Collapsed;
        };
        ZoomHintPill.BeginAnimation(OpacityProperty, fade);
    }

    void MaybeQueueZoomHint()
    {
        ShowZoomPill();

        if (_zoomInstrShown) return;
        if (_instrSticky) return;
        if (HoverImg.Visibility != Visibility.Visible) return;

        if (_zoomHintDelay == null)
        {
            _zoomHintDelay = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(1) };
            _zoomHintDelay.Tick += (_, _) =>
            {
                // The delay is one-shot. It fires once per hover, and the hint is shown only while
                // an image is still visible on the open card.
                _zoomHintDelay.Stop();
                if (_zoomInstrShown) return;
                if (_instrSticky || _previewPinned) return;
                if (HoverOverlay.Visibility == Visibility.Visible && HoverImg.Visibility == Visibility.Visible)
                {
                    _zoomInstrShown = true;
                    ShowUpperInstructions("Use your scroll wheel to ", "Zoom in!", false);
                }
            };
        }
        // Restarting the timer means the hint needs a full second of hovering, counted from the
        // latest card.
        _zoomHintDelay.Stop();
        _zoomHintDelay.Start();
    }

    // ─────────────────────  Trail capture + tiles

    void RecordOpened(Block src)
    {
        // Live opens of a real file enter even when the process counts as machinery.
        bool holdsIt = src.Proc == "__live__" && !string.IsNullOrWhiteSpace(src.Target)
                       && System.IO.File.Exists(src.Target);
        // Live opens of an existing file are kept even when their process counts as machinery.
        // Other machinery blocks never reach the trail.
        if (Block.IsMachinery(src.Proc) && !holdsIt)
        {
            Log.Write($"Trail: block {src.Id} skipped (machinery '{src.Proc}')");
            return;
        }
        // 1) If the block already has a screenshot → the trail uses it immediately.
        if (!string.IsNullOrEmpty(src.ScreenshotPath) && File.Exists(src.ScreenshotPath))
        {
            // Track repeat views.
            try { _store.LogViewed(src.Id); } catch (Exception ex) { Log.Write("LogViewed: " + ex.Message); }
            InsertTrailTile(src);
            Log.Write($"Trail: block {src.Id} \"{src.Title}\" → tile inserted");
            return;
        }

        // Email cards carry no file behind them — never a thumbnail fallback.
        if (src.AppName == "EMAIL") { Log.Write($"Trail: block {src.Id} skipped (email card)"); return; }

        // 2) No screenshot → fall back to the real rendered thumbnail of the file itself.
        string? openable =
            !string.IsNullOrWhiteSpace(src.Target) && !src.Target.StartsWith("http") && File.Exists(src.Target)
                ? src.Target
                : (!string.IsNullOrWhiteSpace(src.Origin) && !src.Origin.StartsWith("http") && File.Exists(src.Origin)
                    ? src.Origin : null);

        if (openable == null) { Log.Write($"Trail: block {src.Id} skipped (no shot, no openable file)"); return; }

        // A view is logged before the thumbnail exists. If generation fails, the view still counts
        // but no tile appears.
        try { _store.LogViewed(src.Id); } catch (Exception ex) { Log.Write("LogViewed: " + ex.Message); }

        long id = src.Id;
        _ = Task.Run(async () =>
        {
            // Thumbnail generation runs off the UI thread, and a null result leaves the trail
            // unchanged.
            string? thumb = await ThumbGen.GenerateAsync(openable, _store.ShotsDir, 640);
            if (thumb == null) return;
            // The store update and tile insert run on the dispatcher because they touch UI
            // elements and the block shared with the UI.
            await Dispatcher.BeginInvoke(new Action(() =>
            {
                _store.UpdateScreenshotPath(id, thumb);
                src.ScreenshotPath = thumb;
                InsertTrailTile(src);
                if (_slidOut) Reload(false);
            }));
        });
    }

    // The same file/link yields the same key: its target, or app + title when there is none.
    static string TrailKey(Block b)
    {
        if (string.IsNullOrWhiteSpace(b.Target)) return "a:" + b.AppName + "|" + b.Title;
        // Targets are lowercased, so paths differing only in case share one tile. The "t:" and
        // "a:" prefixes keep a target key from ever equalling an app + title key.
        return "t:" + b.Target.ToLowerInvariant();
    }

    // Pin-to-front marks live in the settings store: comma-joined saved-block ids.
    const string TrailPinKey = "trailPins";

    /// <summary>
    /// Entries that do not parse, or parse to zero or less, are dropped. A damaged setting
    /// therefore yields fewer pins rather than an error.
    /// </summary>
    System.Collections.Generic.List<long> TrailPins()
        => (_store.GetSetting(TrailPinKey) ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, out var v) ? v : 0L).Where(v => v > 0).ToList();

    bool TrailPinned(long id) => TrailPins().Contains(id);

    void ToggleTrailPin(Block b)
    {
        var pins = TrailPins();
        // List.Remove returns true when the id was there. Negating it means "now pinned" only for
        // an id that was absent and gets added below.
        bool pinned = !pins.Remove(b.Id);       // flip — was pinned ⇒ removed, else added
        if (pinned) pins.Add(b.Id);
        _store.SetSetting(TrailPinKey, string.Join(",", pins));
        RefreshViewedTrail();                    // the tile MOVES
        Status.Text = pinned ? $"📌 Pinned — \"{Squeeze(b.Title, 40)}\" holds the start of the Working History."
                             : $"Unpinned — \"{Squeeze(b.Title, 40)}\" flows with the history again.";
        Log.Write($"Trail pin: block {b.Id} {(pinned ? "PINNED" : "unpinned")}");
    }

    /// <summary>
    /// The result never exceeds max characters: with max 40, a 50-character title becomes 39
    /// characters plus "…".
    /// </summary>
    static string Squeeze(string s, int max) => s.Length > max ? s[..(max - 1)] + "…" : s;

    // How many leading Working History tiles are pinned right now.
    int LeadingPinnedCount()
    {
        var pins = TrailPins().ToHashSet();
        int n = 0;
        foreach (var f in ViewedStrip.Children.OfType<FrameworkElement>())
        {
            // Only the unbroken run of pinned tiles at the front counts. A pinned tile found after
            // the first unpinned one does not add to the count.
            if (f.Tag is not Block b || !pins.Contains(b.Id)) break;
            n++;
        }
        return n;
    }

    void TrailFold_Click(object sender, RoutedEventArgs e)
    {
        if (PeekHoldsTrail)
        {
            // The rail peek is borrowing the slot: clicking the small pill takes its space BACK
            // while the peek stays open.
            SetTrailFolded(false, link: false);
            Log.Write("[peek] Working History brought back by its pill — the rail stays out");
            return;
        }
        // Once FOLDED with the Help Center closed, the chevron reopens the help sheet;
        // otherwise it folds (opening the Help Center) or unfolds the history.
        if (_trailFolded && !_helpOpen) { ShowHelpCenter(true); return; }            // reopens the HELP SHEET (not the history)

        SetTrailFolded(!_trailFolded, link: false, help: true);
    }

    void TrailTitle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The title does the same work as the chevron, without the Help Center.
        SetTrailFolded(!_trailFolded, link: false);
    }

    void SetTrailFolded(bool fold, bool link, bool help = false)
    {
        // When already in the requested state, the only work left is the optional library open or
        // close. The height animation and tooltips are left untouched.
        if (fold == _trailFolded) { if (link) { if (fold) OpenChainPick(false); else CloseGallery(false); } return; }

        ShowHelpCenter(fold && help);
        // Open or close the library via the dispatcher, so the gallery build doesn't sit
        // inside this call.
        if (link) Dispatcher.BeginInvoke(new Action(() => { if (fold) OpenChainPick(false); else CloseGallery(false); }));

        // Chevron tilts to match the direction (up = unfolded, down = folded)
        RotateTransform? arrowRot = null;
        if (TrailFold.Template.FindName("TrailFoldArrow", TrailFold) is System.Windows.Shapes.Path arrow)
        {
            // A fresh, unfrozen RotateTransform is seeded with the current angle, so the chevron
            // animates from wherever it is instead of snapping.
            arrowRot = new RotateTransform((arrow.RenderTransform as RotateTransform)?.Angle ?? 0);
            arrow.RenderTransform = arrowRot;
        }

        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        double foldedH = TrailFoldedHeight();
        if (fold)
        {
            _trailFolded = true;
            // The open height is captured before collapsing, so unfolding can animate back to it.
            _trailOpenHeight = ViewedHost.ActualHeight;
            ViewedRight.Visibility = ViewedLeft.Visibility = Visibility.Collapsed;
            ViewedScroll.Visibility = Visibility.Collapsed;
            ViewedHost.VerticalAlignment = VerticalAlignment.Bottom;   // shrink down toward the bottom
            ViewedHost.BeginAnimation(FrameworkElement.HeightProperty,
                new System.Windows.Media.Animation.DoubleAnimation(
                    _trailOpenHeight, foldedH, TimeSpan.FromMilliseconds(440))
                { EasingFunction = ease });
            arrowRot?.BeginAnimation(RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(180, TimeSpan.FromMilliseconds(360))
                { EasingFunction = ease });
            TrailFold.ToolTip = help ? "Close the Help Center — your Working History comes back"
                                     : "Open the Help Center here (the WORKING HISTORY title brings the history back)";
        }
        else
        {
            _trailFolded = false;
            // The unfold target is at least 60 px above the folded height, so an unfold still
            // visibly grows even if the saved height was tiny.
            var open = new System.Windows.Media.Animation.DoubleAnimation(
                           foldedH, Math.Max(foldedH + 60, _trailOpenHeight),
                           TimeSpan.FromMilliseconds(480))
                       { EasingFunction = ease };
            open.Completed += (_, _) =>
            {
                // IGNORE a stale completion: if the history was folded again meanwhile,
                // this unfold must not clobber it.
                if (_trailFolded) return;
                // Release the animated height & re-stretch into the layout
                ViewedHost.BeginAnimation(FrameworkElement.HeightProperty, null);
                // Clearing the animation and setting NaN returns the host to auto size. Without
                // this the animated end value would pin its height.
                ViewedHost.Height = double.NaN;
                ViewedHost.VerticalAlignment = VerticalAlignment.Stretch;
                ViewedScroll.Visibility = Visibility.Visible;
                UpdateViewedArrows();
            };
            ViewedHost.BeginAnimation(FrameworkElement.HeightProperty, open);
            arrowRot?.BeginAnimation(RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(360))
                { EasingFunction = ease });
            TrailFold.ToolTip = "Help Center — learn ZalveMex: live tours that show you, and short videos";
        }
    }

    void InsertTrailTile(Block src)
    {
        // While a past day is shown, live opens do not touch the strip at all.
        if (_trailDay.HasValue) return;   // viewing a past work day — never mix live reads
        // Pinned tiles HOLD the front of the lane: a fresh read must not dissolve them.
        if (TrailPinned(src.Id)) { RefreshViewedTrail(); return; }
        string key = TrailKey(src);

        // Dedup: the same file/link never stacks — the older tile of the SAME work goes;
        // the newest entry wins.
        foreach (var old in ViewedStrip.Children.OfType<FrameworkElement>()
                     .Where(f => f.Tag is Block x && (x.Id == src.Id || TrailKey(x) == key)).ToList())
            ViewedStrip.Children.Remove(old);

        // New tiles go straight after the pinned prefix, so pins keep the front and the newest
        // read leads the rest.
        ViewedStrip.Children.Insert(LeadingPinnedCount(), MakeViewedTile(src, ViewedTileHeight()));

        // Cap at 40 tiles in one pass from the end, keeping pinned tiles.
        var keep = TrailPins().ToHashSet();
        // The loop walks from the end and removes only unpinned tiles until 40 remain. If more
        // than 40 tiles are pinned, the strip stays above the cap.
        for (int i = ViewedStrip.Children.Count - 1; i >= 0 && ViewedStrip.Children.Count > 40; i--)
            if (ViewedStrip.Children[i] is FrameworkElement f && (f.Tag as Block is not { } b || !keep.Contains(b.Id)))
                ViewedStrip.Children.RemoveAt(i);

        UpdateViewedArrows();
    }

    double ViewedTileHeight()
        => Math.Max(150, (ViewedScroll.ViewportHeight > 40
            ? ViewedScroll.ViewportHeight : ViewedHost.ActualHeight - HistoryChromeHeight) - 12);

    const double HistoryChromeHeight = 46;
    void FitLiveTile(double h)
    {
        try
        {
            if (_musicTile != null && _musicFace != null) RefitMusicPlayer(h);

            // MEDIA tile: video + overlay controls scale together.
            if (_vidTile != null && _vidTile.Child is Grid g)
            {
                g.Height = h;
                // Tile widths follow 16:9 from the height, e.g. h 180 → 320 wide; the stream tile
                // is 35% wider than that, 432.
                _vidTile.Width = h * 16.0 / 9.0;
            }

            // Same height → tile outer width = h*16/9. VLC logo + controls scale together.
            if (_vlcTile != null && _vlcTile.Child is Grid vg)
            {
                vg.Height = h;
                _vlcTile.Width = h * 16.0 / 9.0;
            }

            // Weather/stream widens only ~35%.
            if (_streamTile != null)
                _streamTile.Width = h * 16.0 / 9.0 * 1.35;
        }
        catch (Exception fx) { Log.Write("fit live tile: " + fx.Message); }
    }
}
