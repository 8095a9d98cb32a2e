/*
 * Runs developer self-tests and lane UI on the main window. DevFreeAi drives the "Ask a free AI"
 * flow on a scratch chain in the second lane, saves a PNG of the card and a copy of the PDF it
 * puts on the clipboard, then deletes what it made and restores the earlier view. KiloPillTemplate
 * builds a pill-shaped button template in code. Lane arrows are re-placed by PlaceLaneArrows
 * whenever either host scrolls, resizes or lays out, and GlideLane eases a lane by about one page.
 * StartPicking and EndPicking build and tear down the on-screen picking overlay and share its
 * _pick* fields.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Recall;

// ═══════════════════════════════════════════════════════════════════════════════
//  FREE AI SELF-TEST, LANE ARROWS, ON-SCREEN PICKING
//    dev:freeai drives the SEND TO → "Ask a free AI" path on a throwaway chain,
//    snapshots the card and the PDF it copies, then removes everything it made.
// ═══════════════════════════════════════════════════════════════════════════════
public partial class MainWindow
{
    /// <summary>
    /// Async void, so any exception has to be caught inside; the catch and finally below do that,
    /// and every early return still runs the finally cleanup.
    /// </summary>
    async void DevFreeAi(string question)
    {
        if (question.Length < 3)
        {
            Log.Write("[dev] freeai: dev:freeai <question>");
            return;
        }
        // The test takes over the second lane, so it refuses to run if that lane holds a playlist,
        // a live mix, or a chain that is fresh or owned by a list.
        if (_secondPlaylistId > 0 || (_mix != null && !_mix.Gone) || (_secondChainId > 0 && (IsFresh(_secondChainId) || ListOwningChain(_secondChainId) != null)))
        {
            Log.Write("[dev] freeai: the 2nd holds music — not taking it");
            return;
        }
        // The previous second chain is kept only for the final log line; the view itself comes
        // back through the snapshot from TakeTourSnap.
        long prevSecond = _secondChainId;
        var snap = TakeTourSnap();
        // Marks the run's start; cleanup uses it, less 2 seconds of slack, to find answer blocks
        // this run created.
        var started = DateTime.UtcNow;
        var test = _store.CreateChain("🧪 Free AI test", ChainKind.Topic);
        var note = _store.AddBlock(new Block
        {
            Title = "🧪 Trailer plug note", AppName = "Note", Proc = "", WindowTitle = "test note", CreatedUtc = DateTime.UtcNow,
            OcrText = "A test note for ZalveMex: a 7-pin RV trailer plug carries ground, tail lights, left turn/brake, right turn/brake, electric brakes, 12 V auxiliary and reverse.",
        }, test.Id);
        BlockVM? bv = null;
        try
        {
            OpenSecondChain(test.Id, 0, false);
            // The tile lookup comes after this pause, giving the lane time to build its tiles
            // before they are searched.
            await Task.Delay(700);
            var tile = RailTiles(SecondHost, b => b.Source.Id == note.Id, NudgeWindowMin).FirstOrDefault();
            if (tile?.Tag is not BlockVM tileVm)
            {
                Log.Write("[dev] freeai: the test note didn't show on the 2nd");
                return;
            }
            bv = tileVm;
            TourTick(bv, true);
            await Task.Delay(350);
            // The SEND TO button is found by its "DeleteChip" tag plus visibility, so it is only
            // found once the tick has made it visible.
            var sendBtn = TourFind<Button>(tile, f => f.Tag as string == "DeleteChip" && f.IsVisible);
            if (sendBtn == null)
            {
                Log.Write("[dev] freeai: the ticked tile shows no SEND TO");
                return;
            }
            // Calls the click handler directly rather than simulating input, so the popup opens as
            // if the button were pressed.
            SendTo_Click(sendBtn, new RoutedEventArgs(ButtonBase.ClickEvent, sendBtn));
            await Task.Delay(500);

            // Climb from the row's caption up to the clickable row itself.
            DependencyObject? popChild = _sendToPop?.Child;
            DependencyObject? row = popChild != null ? TourFind<TextBlock>(popChild, f => f.Text == "Ask a free AI") : null;
            // Walks up the visual tree from the caption until it reaches a Border tagged
            // "DeleteChip"; if it runs out of parents, row ends null and the test stops.
            while (row != null && !(row is Border rb && rb.Tag as string == "DeleteChip"))
                row = VisualTreeHelper.GetParent(row);
            if (row is not Border askRow)
            {
                Log.Write($"[dev] freeai: no \"Ask a free AI\" row on SEND TO (open {_sendToPop?.IsOpen})");
                return;
            }
            Log.Write("[dev] freeai: SEND TO open — clicking \"Ask a free AI\"");
            // The rows and card buttons are driven by raising MouseLeftButtonUp, the routed event
            // they react to, rather than a Click.
            askRow.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
            await Task.Delay(LibEmbedBudget);

            var card = _geminiCard;
            if (card == null)
            {
                Log.Write("[dev] freeai: the card didn't open");
                return;
            }
            // The question box is recognised only by its font size of 16, within RemZoomStep of
            // tolerance.
            var qBox = TourFind<TextBox>(card, f => Math.Abs(f.FontSize - 16) < RemZoomStep);
            var askText = TourFind<TextBlock>(card, f => f.Text == "✦  Ask");
            if (qBox == null || askText?.Parent is not Border askBtn)
            {
                Log.Write("[dev] freeai: no question box / Ask button on the card");
                return;
            }
            qBox.Text = question;
            Log.Write("[dev] freeai: question typed — clicking ✦ Ask");
            askBtn.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });

            TextBlock? answered = null;
            TextBlock? failed = null;
            // Polls every 500 ms for up to 140 rounds, so 140 × 500 ms = 70 s, the limit named in
            // the timeout message. It stops early on either the answer heading or a visible
            // failure text.
            for (int i = 0; i < 140; i++)
            {
                await Task.Delay(500);
                answered = TourFind<TextBlock>(card, f => f.Text.StartsWith("✦  FREE AI ·"));
                failed = TourFind<TextBlock>(card, f => f.IsVisible && f.Text.StartsWith("The free AI didn't answer"));
                if (answered != null || failed != null) break;
            }

            // Forces a layout pass so ActualWidth and ActualHeight are current before sizing the
            // bitmap; a zero size skips the screenshot.
            card.UpdateLayout();
            int shotW = (int)Math.Ceiling(card.ActualWidth);
            int shotH = (int)Math.Ceiling(card.ActualHeight);
            if (shotW > 0 && shotH > 0)
            {
                // Renders the card at 96 DPI, so one device-independent unit maps to one pixel in
                // freeaishot.png, which is overwritten each run.
                var rtb = new RenderTargetBitmap(shotW, shotH, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(card);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                string shotPath = System.IO.Path.Combine(_store.DataDir, "freeaishot.png");
                using (var fs = File.Create(shotPath)) enc.Save(fs);
                Log.Write($"[dev] freeai card → {shotPath} ({shotW}×{shotH})");
            }
            Log.Write(answered != null ? "[dev] freeai ANSWERED — " + answered.Text
                : failed != null ? "[dev] freeai: " + failed.Text
                : "[dev] freeai: no answer within 70 s");

            if (answered != null)
            {
                if (TourFind<TextBlock>(card, f => f.Text == "📄  Copy PDF")?.Parent is Border copyBtn && copyBtn.IsVisible)
                {
                    copyBtn.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
                    // Copy PDF is expected to leave a file drop list on the clipboard; only its
                    // first path is checked and copied to freeai-answer.pdf, replacing any earlier
                    // copy.
                    string? pdf = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().FirstOrDefault() : null;
                    Log.Write(pdf != null && File.Exists(pdf)
                        ? $"[dev] freeai PDF on the clipboard — {pdf} ({new FileInfo(pdf).Length / 1024} KB)"
                        : "[dev] freeai: Copy PDF left no file on the clipboard");
                    if (pdf != null && File.Exists(pdf))
                        File.Copy(pdf, System.IO.Path.Combine(_store.DataDir, "freeai-answer.pdf"), true);
                    // Returning here still runs the finally block, so the card, the popup and the
                    // test data are removed even on success.
                    return;
                }
                Log.Write("[dev] freeai: no Copy PDF button showed");
            }
        }
        catch (Exception ex)
        {
            Log.Write("dev:freeai: " + ex.Message);
        }
        finally
        {
            // Cleanup has its own try so a failure here is logged separately and does not escape
            // the async void method.
            try
            {
                CloseGeminiCard(true);
                CloseSendTo(true);
                if (bv != null) TourTick(bv, false);
                var ids = new List<long> { note.Id };
                // Answer blocks may land in the test chain or in the active drop chain. Both are
                // searched, non-positive ids are dropped and duplicates collapsed, and only blocks
                // titled "✦ Free AI: " created since the start are taken.
                foreach (long chainId in new[] { test.Id, ActiveDropChainId() }.Where(c => c > 0).Distinct())
                    ids.AddRange(_store.GetBlocks(chainId)
                        .Where(b => b.CreatedUtc >= started.AddSeconds(-2) && b.Title.StartsWith("✦ Free AI: "))
                        .Select(b => b.Id));
                ids = ids.Distinct().ToList();
                foreach (long id in ids)
                {
                    string? target = _store.GetBlock(id)?.Target;
                    // A block whose target is a .pdf under FilesDir has that file's whole folder
                    // deleted. Errors are ignored so one locked folder does not stop the rest of
                    // the cleanup.
                    if (target != null && target.StartsWith(_store.FilesDir, StringComparison.OrdinalIgnoreCase) && target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        try { Directory.Delete(System.IO.Path.GetDirectoryName(target)!, true); } catch { }
                    }
                }
                // Blocks are deleted before their chain, then the snapshot puts the lanes back as
                // they were before the test.
                _store.DeleteBlocks(ids);
                _store.DeleteChain(test.Id);
                RestoreTourSnap(snap);
                Log.Write($"[dev] freeai: cleaned up — block(s) {string.Join(",", ids)} and chain {test.Id} deleted, the 2nd back on {prevSecond}");
            }
            catch (Exception ex)
            {
                Log.Write("dev:freeai cleanup: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Builds a Button template in code. The Border is named "pb" so the hover and disabled
    /// triggers can target it by that name; hovering swaps its background and border brushes, and
    /// disabling drops it to 0.75 opacity.
    /// </summary>
    static ControlTemplate KiloPillTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border), "pb");
        // Corner radius and horizontal padding both reuse LaneArrowGap, so changing that constant
        // also reshapes the pill.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(LaneArrowGap));
        border.SetValue(Border.PaddingProperty, new Thickness(LaneArrowGap, 3, LaneArrowGap, 4));
        border.SetValue(Border.BackgroundProperty, Ui.Brush("#F1EAFE"));
        border.SetValue(Border.BorderBrushProperty, Ui.Brush("#B99AF2"));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // The presenter sets TextBlock's inherited font properties, so text content of the button
        // picks up size, weight and colour without its own style.
        presenter.SetValue(TextBlock.FontSizeProperty, 11.5);
        presenter.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        presenter.SetValue(TextBlock.ForegroundProperty, Ui.Brush("#5B2BB5"));
        border.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Ui.Brush("#E3D5FC"), "pb"));
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, Ui.Brush("#7C3AED"), "pb"));
        template.Triggers.Add(hover);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.75, "pb"));
        template.Triggers.Add(disabled);
        return template;
    }

    // The ‹ › arrows beside each lane: placed next to its legend chip, shown only
    // while there is more to scroll that way.
    void WireLaneArrows()
    {
        // Each LanePair ties one lane's arrow buttons and "+N" labels together and caches its
        // scroll viewer, legend chip, layout signature and glide timer.
        _activeLane = new LanePair { Left = LaneLeft, Right = LaneRight, LeftMore = LaneLeftMore, RightMore = LaneRightMore };
        _stageLane = new LanePair { Left = LaneLeft2, Right = LaneRight2, LeftMore = LaneLeft2More, RightMore = LaneRight2More };
        // ScrollChanged is a routed event bubbling up from the lane's inner ScrollViewer, so a
        // handler on the host catches scrolling without a direct reference to it.
        ActiveHost.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => PlaceLaneArrows()));
        ActiveHost.SizeChanged += (_, _) => PlaceLaneArrows();
        // LayoutUpdated fires after every layout pass; PlaceArrowsFor's signature check keeps
        // these frequent calls cheap when nothing has moved.
        ActiveHost.LayoutUpdated += (_, _) => PlaceLaneArrows();
        SecondHost.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => PlaceLaneArrows()));
        SecondHost.SizeChanged += (_, _) => PlaceLaneArrows();
        SecondHost.LayoutUpdated += (_, _) => PlaceLaneArrows();
        SizeChanged += (_, _) => PlaceLaneArrows();
        StartLaneNudge();
    }

    void PlaceLaneArrows()
    {
        // Layout and size events can arrive before WireLaneArrows has built both pairs; until then
        // there is nothing to place.
        if (_activeLane == null || _stageLane == null) return;
        // The gallery and the hover overlay cover the lanes, so both lanes' arrows are hidden
        // while either is showing.
        bool covered = _galleryOpen || HoverOverlay.Visibility == Visibility.Visible;
        PlaceArrowsFor(_activeLane, ActiveHost, !covered && ActiveBox.Visibility == Visibility.Visible);
        // The stage lane counts as shown only while its wrap is visible, its frame is more than
        // half opaque and its MaxHeight is above 100.
        bool stageUp = !covered && SecondChainWrap.Visibility == Visibility.Visible && SecondFrame.Opacity > 0.5 && SecondFrame.MaxHeight > 100;
        PlaceArrowsFor(_stageLane, SecondHost, stageUp);
    }

    void PlaceArrowsFor(LanePair p, DependencyObject host, bool hostUp)
    {
        try
        {
            var sv = hostUp ? FindLaneScroll(host) : null;
            // Hides both arrows when the lane has no usable scroll viewer: hidden, under 40 wide
            // or under half opaque. Clearing Sig makes sure the arrows are placed again once the
            // lane comes back.
            if (sv == null || !sv.IsVisible || sv.ActualWidth < 40 || sv.Opacity < 0.5)
            {
                if (p.Left.Visibility != Visibility.Collapsed) p.Left.Visibility = Visibility.Collapsed;
                if (p.Right.Visibility != Visibility.Collapsed) p.Right.Visibility = Visibility.Collapsed;
                p.Sv = null;
                p.Sig = "";
                p.Chip = null;
                return;
            }
            p.Sv = sv;
            // The cached legend chip is reused only while it is still visible; otherwise it is
            // looked up again by its "LegendChip" tag.
            if (p.Chip is not { IsVisible: true })
                p.Chip = FindByTag<FrameworkElement>(host, "LegendChip");
            var chip = p.Chip;
            double left, right, top;
            if (chip != null && chip.ActualWidth > 0)
            {
                var at = chip.TranslatePoint(new Point(0, 0), LaneArrowLayer);
                // Arrows flank the chip: the left one ends LaneArrowGap before the chip's left
                // edge, and the right one starts LaneArrowGap after its right edge.
                left = at.X - LaneArrowGap - LaneArrowSz;
                right = at.X + chip.ActualWidth + LaneArrowGap;
                top = at.Y + chip.ActualHeight / 2 - 18.5;
            }
            else
            {
                // Without a laid-out chip, the arrows are placed around the scroll viewer's centre
                // instead, 150 to its left and 104 to its right.
                var at = sv.TranslatePoint(new Point(0, 0), LaneArrowLayer);
                double mid = at.X + sv.ActualWidth / 2;
                left = mid - 150;
                right = mid + 104;
                top = at.Y - 18.5;
            }
            // Positions, offset and scroll range are rounded to whole units into a signature; if
            // it matches the last one, nothing is moved or faded again.
            string sig = $"{left:0}|{right:0}|{top:0}|{sv.HorizontalOffset:0}|{sv.ScrollableWidth:0}";
            if (sig == p.Sig) return;
            p.Sig = sig;
            // An 8-unit margin at each end keeps an arrow from showing for a sliver of leftover
            // scroll.
            bool canLeft = sv.HorizontalOffset > 8;
            bool canRight = sv.ScrollableWidth > 8 && sv.HorizontalOffset < sv.ScrollableWidth - 8;
            Canvas.SetLeft(p.Left, left);
            Canvas.SetTop(p.Left, top);
            Canvas.SetLeft(p.Right, right);
            Canvas.SetTop(p.Right, top);
            // Each count is the scroll distance that way divided by 162, rounded, and never below
            // 1. For example, offset 500 gives 500 / 162 ≈ 3.1, so the label reads "+3".
            p.LeftMore.Text = "+" + Math.Max(1, (int)Math.Round(sv.HorizontalOffset / 162));
            p.RightMore.Text = "+" + Math.Max(1, (int)Math.Round((sv.ScrollableWidth - sv.HorizontalOffset) / 162));
            SetArrow(p.Left, canLeft);
            SetArrow(p.Right, canRight);
        }
        catch (Exception ex)
        {
            Log.Write("lane arrows: " + ex.Message);
        }
    }

    static void SetArrow(Button b, bool show)
    {
        // Fading in starts from opacity 0 so a freshly shown arrow does not flash at full strength
        // before the animation begins.
        if (show)
        {
            if (b.Visibility != Visibility.Visible)
            {
                b.Opacity = 0;
                b.Visibility = Visibility.Visible;
                b.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            }
        }
        else if (b.Visibility == Visibility.Visible)
        {
            var fade = new DoubleAnimation(b.Opacity, 0, TimeSpan.FromMilliseconds(160));
            // The arrow is collapsed only if the fade actually reached near zero; otherwise it is
            // left visible.
            fade.Completed += (_, _) => { if (b.Opacity < 0.05) b.Visibility = Visibility.Collapsed; };
            b.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    void LaneLeft_Click(object sender, RoutedEventArgs e) => GlideLane(_activeLane, ActiveHost, -1);

    void LaneRight_Click(object sender, RoutedEventArgs e) => GlideLane(_activeLane, ActiveHost, 1);

    void LaneLeft2_Click(object sender, RoutedEventArgs e) => GlideLane(_stageLane, SecondHost, -1);

    void LaneRight2_Click(object sender, RoutedEventArgs e) => GlideLane(_stageLane, SecondHost, 1);

    // One page (less a tile) per click, eased over 420 ms.
    void GlideLane(LanePair p, DependencyObject host, int dir)
    {
        if (p == null) return;
        var sv = p.Sv ?? FindLaneScroll(host);
        if (sv == null) return;
        // One page less 160, but at least 160. For example, a viewport of 900 glides 740, while a
        // viewport of 250 still glides 160.
        double step = Math.Max(160, sv.ViewportWidth - 160);
        double from = sv.HorizontalOffset;
        double to = Math.Clamp(from + dir * step, 0, sv.ScrollableWidth);
        // Already at the end in that direction, so no timer is started.
        if (Math.Abs(to - from) < 1) return;
        // Stops any glide still running so two timers never fight over the same scroll offset.
        p.Tween?.Stop();
        var sw = Stopwatch.StartNew();
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        p.Tween = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
        p.Tween.Tick += (_, _) =>
        {
            // Progress k is elapsed time over 420 ms, capped at 1, and shaped by the cubic ease.
            // The last tick lands exactly on the target and stops the timer.
            double k = Math.Min(1, sw.ElapsedMilliseconds / 420d);
            sv.ScrollToHorizontalOffset(from + (to - from) * ease.Ease(k));
            if (k >= 1) p.Tween.Stop();
        };
        p.Tween.Start();
    }

    void StartPicking()
    {
        // Re-entry is ignored; the overlay and bar are built only once per picking session.
        if (_picking) return;
        // Gives the learn draft an empty value if there is none, before the learn editor is
        // closed.
        _learnDraft ??= ("", "", 0L);
        CloseLearnEditor(true, true);
        _picking = true;
        _pickAdded = 0;
        _pickHot = null;
        _pickPressTaken = false;
        _pickIsArmed = false;
        WirePicking();
        HideHover();
        // Remembers whether help was open so EndPicking knows whether to bring it back.
        _pickFromHelp = _helpOpen;
        if (_trailFolded) SetTrailFolded(false, false, false);
        else ShowHelpCenter(false);

        _pickLayer = new Canvas();
        // The high Z-index keeps the ring and tag above the rest of RootGrid's children.
        Panel.SetZIndex(_pickLayer, 4990);
        // The ring and tag start invisible and ignore hit tests, so they never catch the clicks
        // being picked; both sit at 0,0 until moved.
        _pickRing = new System.Windows.Shapes.Rectangle
        {
            Width = LaneArrowGap, Height = LaneArrowGap, RadiusX = LaneArrowGap, RadiusY = LaneArrowGap,
            StrokeThickness = 3, Stroke = PickGold, Fill = Ui.Brush("#1AF7C548"),
            IsHitTestVisible = false, Opacity = 0,
            Effect = new DropShadowEffect { Color = Color.FromRgb(242, 154, 58), BlurRadius = 18, ShadowDepth = 0, Opacity = 0.9 },
        };
        _pickTagText = new TextBlock { FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
        _pickTag = new Border
        {
            CornerRadius = new CornerRadius(11), Padding = new Thickness(11, 4, 12, 5), Background = Ui.Brush("#F21B2235"),
            BorderBrush = PickGold, BorderThickness = new Thickness(RemZoomDefault), IsHitTestVisible = false, Opacity = 0,
            Child = _pickTagText,
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 12, ShadowDepth = 2, Opacity = 0.4 },
        };
        foreach (UIElement el in new UIElement[] { _pickRing, _pickTag })
        {
            Canvas.SetLeft(el, 0);
            Canvas.SetTop(el, 0);
            _pickLayer.Children.Add(el);
        }
        RootGrid.Children.Add(_pickLayer);
        BuildPickBar();
        // Builds the pick bar, then the pick map, once the overlay is in place.
        RebuildPickMap();
        Log.Write("[learn] 🎯 picking on screen");
    }

    void EndPicking(bool reopen, bool restoreHelp = true)
    {
        // A second call after picking has ended does nothing.
        if (!_picking) return;
        _picking = false;
        ClosePickFan();
        // Removes the overlay and bar from the grid and clears every pick reference, so a later
        // StartPicking builds everything fresh.
        if (_pickLayer != null) RootGrid.Children.Remove(_pickLayer);
        if (_pickBar != null) RootGrid.Children.Remove(_pickBar);
        _pickLayer = null;
        _pickBar = null;
        _pickRing = null;
        _pickTag = null;
        _pickHot = null;
        _pickArmed = null;
        _pickDot = null;
        _pickPressTaken = false;
        _pickIsArmed = false;
        Log.Write($"[learn] 🎯 picking done — {_pickAdded} line(s) added");
        // Help comes back only when picking began from it, the caller allows it, the panel is slid
        // out and help is not already open.
        if (_pickFromHelp && restoreHelp && _slidOut && !_helpOpen)
        {
            if (_trailFolded) ShowHelpCenter(true);
            else SetTrailFolded(true, false, true);
        }
        _pickFromHelp = false;
        // Reopens the learn editor only when the caller asks for it.
        if (reopen) OpenLearnEditor(null);
    }
}
