using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Recall
{
    /// <summary>
    /// The gallery (chain-picker) UI of MainWindow: it renders above the pile.
    /// </summary>
    public partial class MainWindow
    {
        // ── The gallery (chain pill → click to pick) ─────────────────

        private void OpenChainPick(bool toStage = false)
        {
            _pickToStage = toStage;
            PaintPickTarget();
            // Retargeting comes before this early return, so calling again while the tray is open
            // only switches which pane it opens into.
            if (_galleryOpen) return;
            if (LibrarianPage.Visibility == Visibility.Visible) ShowLibrarianPage(false);
            _galleryOpen = true;

            // Rotate the chevron to point up (tray open) — a static ⌄ reads
            // as closed; the rotation is the honest "pull down" puppetry.
            var spin = new DoubleAnimation(180, TimeSpan.FromMilliseconds(320))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            ChainAccordionChevronSpin.BeginAnimation(RotateTransform.AngleProperty, spin);
            ChainAccordionSub.Text = "type to find · Enter opens it on the stage · Esc folds";

            // Keyboard-first.
            ChainPickBox.Focus(); Keyboard.Focus(ChainPickBox);

            // The warm tree is reused only when it was built for an empty filter; with leftover
            // text the cold path clears the box and rebuilds from fresh counts.
            if (_galleryWarm && _pickCards.Count > 0 && ChainPickBox.Text.Length == 0)
            {
                // Warmed: the tray is already built; aim its first ticket.
                if (_pickCards.Count > 0) SetPickIndex(0, false);
                Log.Write($"[pick] gallery open: {_pickCards.Count} warmed tickets (instant)");
            }
            else
            {
                // Cold path — no warm tree exists.
                if (ChainPickBox.Text.Length > 0) ChainPickBox.Text = "";
                const bool dealFromPill = false;
                // A failed count query leaves an empty map, so every ticket shows zero blocks
                // instead of the open failing.
                try { _pickCounts = _store.CountBlocksPerChain(); } catch { _pickCounts = new(); }
                try { _pickNewest = _store.NewestBlockTimes(); } catch { _pickNewest = new(); }
                PaintChainPickCount();
                var swPick = Stopwatch.StartNew();
                BuildChainPickCards("", dealFromPill);
                Log.Write($"[pick] gallery open: {_pickCards.Count} tickets in {swPick.ElapsedMilliseconds}ms (cold)");
            }
            // The warm tree is used at most once: after any open, warm or cold, the flag drops and
            // only a later ScheduleGalleryWarm can set it again.
            _galleryWarm = false;          // spent — the next open re-warms

            // Reveal the already-built tray with the backdrop; then keep it
            // fed with focus for a beat.
            ShowGalleryInstant();
            // The refocus timer ticks at most five times, 120 ms apart, about 600 ms in all, and
            // stops at once if the tray closes first.
            int tries = 0;
            var refocus = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            refocus.Tick += (_, _) =>
            {
                if (!_galleryOpen || ++tries > 5) { refocus.Stop(); return; }
                if (!ChainPickBox.IsKeyboardFocusWithin)
                {
                    ChainPickBox.Focus(); Keyboard.Focus(ChainPickBox);
                }
            };
            refocus.Start();
        }

        /// <summary>Where the accordion's lower edge sits, in the coords of the
        /// overlay's parent — the tray grows DOWN from a FIXED top (the bar's
        /// bottom).</summary>
        private double BarBottom()
        {
            try
            {
                var bp = ChainAccordion.TranslatePoint(
                    new Point(0, ChainAccordion.ActualHeight),
                    ChainAccordionOverlay.Parent as UIElement);
                return bp.Y;
            }
            catch { return _overlayTop; }
        }

        /// <summary>Anchor the overlay so its top meets the accordion bar's
        /// lower edge AS IT SITS, measured at the time of the call.</summary>
        private void PlaceOverlay()
        {
            ChainAccordionOverlay.Visibility = Visibility.Visible;
            var parent = ChainAccordionOverlay.Parent as UIElement;
            double bot = BarBottom();
            // The margin is relative to the accordion's own parent, so the parent's top is
            // subtracted from the bar's bottom. For example, a bottom at 140 and a parent top at
            // 40 give a margin of 100.
            double pTop = ((FrameworkElement)VisualTreeHelper.GetParent(ChainAccordion)).TranslatePoint(new Point(0, 0), parent).Y;
            var p = new Point(0.0, bot - pTop);
            // This is the fixed top every reach calculation measures from; BarBottom falls back to
            // it when the translation throws.
            _overlayTop = bot;

            ChainAccordionOverlay.Margin = new Thickness(p.X, p.Y, 0, 0);
            ChainAccordionOverlay.HorizontalAlignment = HorizontalAlignment.Stretch;
            ChainAccordionOverlay.Margin = new Thickness(0.0, p.Y, 0, 0); // x from the host's left inset
        }

        /// <summary>The biggest block the window can hold under the bar, with
        /// a floor of 320.</summary>
        private double FullReach()
        {
            try
            {
                var parent = ChainAccordionOverlay.Parent as UIElement;
                if (ViewedHost.IsVisible && ViewedHost.ActualHeight > 0)
                {
                    double hostBottom = ViewedHost.TranslatePoint(
                        new Point(0, ViewedHost.ActualHeight), parent).Y;
                    double h = hostBottom - _overlayTop;
                    // With a host bottom at 900 and a top at 140, h is 760 and the reach is 754. A
                    // span of 320 or less falls through to the window-based floor.
                    if (h > 320) return h - 6;   // seam kept (6)
                }
            }
            catch { }
            // Otherwise: what the window leaves under the bar, never below the floor of 320.
            return Math.Max(320, RootGrid.ActualHeight - _overlayTop - 40);
        }

        /// <summary>The height the TICKETS can occupy, measured live: the
        /// viewed host's top minus the fixed top edge.</summary>
        private double OverlayReach(bool quiet = false)
        {
            try
            {
                var toParent = ChainAccordionOverlay.Parent as UIElement;
                var tp = ViewedHost.TranslatePoint(new Point(0, 0), toParent);
                if (!quiet)
                    Log.Write($"[pick] reach: trailTop={tp.Y:0} top={_overlayTop:0} -> {tp.Y - _overlayTop:0}");
                // The result is never below 160, and falls back to 420 if the translation throws.
                return Math.Max(160, tp.Y - _overlayTop);
            }
            catch { return 420; }
        }

        /// <summary>Called once the tickets exist: animate the block to its
        /// measured height.</summary>
        private void GrowAccordionToContent()
        {
            if (!_galleryOpen) return;
            // Deferring to Loaded priority lets the new tickets lay out before the overlay is
            // measured; the open flag is checked again because a close can land in between.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_galleryOpen) return;
                PlaceOverlay();
                _reachTarget = FullReach();
                var h = new DoubleAnimation(ChainAccordionOverlay.ActualHeight, _reachTarget,
                    TimeSpan.FromMilliseconds(460))
                    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
                ChainAccordionOverlay.BeginAnimation(FrameworkElement.HeightProperty, h);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void ShowGalleryInstant()
        {
            PlaceOverlay();
            double reach = FullReach();
            double window =
                RootGrid.ActualHeight - _overlayTop - 8;
            // The window bound applies only when more than 200 is left under the bar; otherwise
            // the reach stays unclipped, and it is never below the floor.
            if (window > 200) reach = Math.Min(reach, window);
            _reachTarget = reach;
            // Passing null clears any height animation still running, since an animated value
            // would override the local value set next.
            ChainAccordionOverlay.BeginAnimation(FrameworkElement.HeightProperty, null);
            ChainAccordionOverlay.Height = reach;
            ChainGalleryBackdrop.BeginAnimation(UIElement.OpacityProperty, null);
            ChainGalleryBackdrop.Opacity = 1;
            ChainGalleryBackdrop.Visibility = Visibility.Visible;
            ChainAccordionOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            ChainAccordionOverlay.Opacity = 1;
            try
            {
                ChainPickScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                ChainPickScale.ScaleY = 1;
            }
            catch { }
        }

        private void ChainGalleryBackdrop_Click(object sender, MouseButtonEventArgs e) => CloseGallery();

        /// <summary>Owns ONLY its one thing: label, colour, border for the two
        /// doors.</summary>
        private void PaintPickTarget()
        {
            try
            {
                ChainPickTargetText.Text = _pickToStage ? "opens in 2nd" : "opens in 1st";
                ChainPickTargetText.Foreground = Ui.Brush(_pickToStage ? "#1C2230" : "#B4501F");
                ChainPickTarget.Background = Ui.Brush(_pickToStage ? "#E6EAF2" : "#FCE6D8");
                ChainPickTarget.BorderBrush = Ui.Brush(_pickToStage ? "#39435A" : "#E1662B");
            }
            catch (Exception ex) { Log.Write("PaintPickTarget: " + ex.Message); }
        }

        private void PrimaryLoadChain_Click(object sender, RoutedEventArgs e) => OpenChainPick(false);

        private void SyncPrimaryEmpty(ChainVM active)
        {
            WireLoadDoors();
            bool veil = active != null && PrimaryVeiled && !active.IsSearch;
            // Only the chain's Veiled flag is written here; the panel's visibility is set
            // separately below.
            if (active != null) active.Veiled = veil;             // veiling writes the chain's flag, not the door

            // An empty door's first line is the doorbell, and only when the
            // reader's eyes are on this door (see PrimaryVeiled).
            var vis = veil ? Visibility.Visible : Visibility.Collapsed;
            if (PrimaryEmptyPanel.Visibility != vis) PrimaryEmptyPanel.Visibility = vis;
        }

        /// <summary>Keep each pill exactly as present as its own door.
        /// Wired once.</summary>
        private void WireLoadDoors()
        {
            if (_loadDoorsWired) return;
            _loadDoorsWired = true;

            var vis = DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(UIElement));
            var pairs = new[] { (PrimaryLoadChainBtn, (FrameworkElement)PrimaryEmptyPanel),
                                (StageLoadChainBtn,   (FrameworkElement)StageEmptyPanel) };
            // Each pill is synced once right away, so it starts correct before any change event
            // fires.
            foreach (var (pill, big) in pairs)
            {
                // Both hooks are needed: the descriptor catches the panel's own Visibility
                // changing, while IsVisibleChanged catches an ancestor hiding or showing it.
                vis.AddValueChanged(big, (_, _) => SyncLoadPill(pill, big));
                big.IsVisibleChanged += (_, _) => SyncLoadPill(pill, big);
                SyncLoadPill(pill, big);
            }
        }

        /// <summary>Visibility is INHERITED, not a flag on the element: a door
        /// under the veils is hidden while its panel still says Visible.
        /// A door counts as there only when it AND EVERY ELEMENT ABOVE IT are.</summary>
        private static bool ShownInWindow(DependencyObject el)
        {
            // The walk falls back to the logical parent when the visual parent is null, and stops
            // at the Window, so a collapsed ancestor anywhere below it counts as hidden.
            for (var n = el; n != null && n is not System.Windows.Window; n = VisualTreeHelper.GetParent(n) ?? LogicalTreeHelper.GetParent(n))
                if (n is UIElement u && u.Visibility != Visibility.Visible) return false;
            return true;
        }

        /// <summary>Shows its pill while the big door is not shown and hides it
        /// the moment the door is. Nothing animates out: the pill RINGS IN — a
        /// quiet 220 ms fade.</summary>
        private static void SyncLoadPill(Button pill, FrameworkElement bigDoor)
        {
            var vis = ShownInWindow(bigDoor) ? Visibility.Collapsed : Visibility.Visible;
            // Returning early on no change keeps repeated events from replaying the fade-in.
            if (pill.Visibility == vis) return;
            pill.Visibility = vis;
            if (vis != Visibility.Visible) return;                // hiding is instant
            pill.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1,
                TimeSpan.FromMilliseconds(220))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        // ── Finding the doorbell you mean ────────────────────────────

        /// <summary>The doorbell of the primary door: the empty panel's first
        /// button while that panel is shown, else the pill.</summary>
        private FrameworkElement PrimaryLoadDoor()
        {
            // The panel's button is used only when the pill is hidden and the panel is really on
            // screen; with no button inside, the pill is returned.
            return PrimaryLoadChainBtn.Visibility != Visibility.Visible && ShownInWindow(PrimaryEmptyPanel)
                ? PrimaryEmptyPanel.Children.OfType<Button>().FirstOrDefault() ?? (FrameworkElement)PrimaryLoadChainBtn
                : PrimaryLoadChainBtn;
        }

        /// <summary>The stage doorbell: the empty panel's last button other than
        /// bring-back while that panel is shown, else the pill.</summary>
        private FrameworkElement StageLoadDoor() =>
            StageLoadChainBtn.Visibility != Visibility.Visible && ShownInWindow(StageEmptyPanel)
                ? StageEmptyPanel.Children.OfType<Button>().LastOrDefault(b => b != StageBringBackBtn) ?? (FrameworkElement)StageLoadChainBtn
                : StageLoadChainBtn;

        /// <summary>A picked chain opens where the picker was pointed.</summary>
        private void PickInto(PickRow r, Border card)
        {
            if (_pickToStage) OpenChainOnStageFromPick(r);
            else PickChain(r, card);
            // Only chains with a positive id are followed, the same rule AllPickRows uses to admit
            // rows.
            if (r.Chain.Id > 0) PlayerFollowsListChain(r.Chain.Id);   // the dot follows the reader
        }

        private void CloseGallery(bool instant = false)
        {
            if (!_galleryOpen) return;
            _galleryOpen = false;
            // Bumping the generation makes any build still in flight see a stale number and stop
            // painting, so a closed tray is never refilled behind the reader's back.
            _pickGen++;   // a mid-flight BuildChainPickCards must not repaint the dead tray
            _pickFilterTimer?.Stop();
            ChainAccordionSub.Text = "click to open · type to find · Enter opens it on the stage";

            var spin = new DoubleAnimation(0, TimeSpan.FromMilliseconds(280))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            ChainAccordionChevronSpin.BeginAnimation(RotateTransform.AngleProperty, spin);
            ChainGalleryBackdrop.BeginAnimation(UIElement.OpacityProperty, null);
            ChainGalleryBackdrop.Opacity = 0;

            ChainAccordionOverlay.BeginAnimation(UIElement.OpacityProperty, null); ChainAccordionOverlay.Opacity = 1;

            void Gone()
            {
                ChainPickHost.Children.Clear(); _pickCards.Clear(); _pickIndex = -1;
                // Zero here means the next open measures its reach afresh.
                _reachTarget = 0;              // the floor applies to the NEXT block, not a recomposition
                ChainAccordionOverlay.Visibility = Visibility.Collapsed;
                ChainGalleryBackdrop.Visibility = Visibility.Collapsed;
            }
            Gone();                            // the close is instant — there is nothing to animate
            ScheduleGalleryWarm();
        }

        /// <summary>Pre-build the gallery tree so the next OpenChainPick() is an
        /// instant handoff instead of a spawn. The counts are queried off the
        /// UI thread; the cards are built on it.</summary>
        private async void WarmGallery()
        {
            // Skip while the tray is open, before the window is loaded, while _llBadge is set, or
            // while another warm is still running.
            if (_galleryOpen || !IsLoaded || _llBadge != null || _warmRunning) return;
            _warmRunning = true;
            try
            {
                // The DB reads leave the UI thread; everything that TOUCHES
                // the tray (clear children, rebuild the columns, paint) must
                // stay on it — BuildChainPickCards is UI work.
                var sw = Stopwatch.StartNew();
                // This read opens its own Store on the worker thread rather than sharing _store
                // with the UI thread.
                var (counts, newest) = await Task.Run(() =>
                {
                    using var store = new Store();
                    return (store.CountBlocksPerChain(), store.NewestBlockTimes());
                });
                long tDb = sw.ElapsedMilliseconds;
                // The same state is checked again after the await, because the tray may have
                // opened or the window unloaded while the queries ran.
                if (_galleryOpen || !IsLoaded || _llBadge != null) return;
                sw.Restart();
                _pickCounts = counts; _pickNewest = newest;
                if (ChainPickBox.Text.Length > 0) ChainPickBox.Text = "";
                BuildChainPickCards("", false);          // filter empty: no dealing animation
                PaintChainPickCount();
                _galleryWarm = true;            // OpenChainPick reuses the cards instead of rebuilding
                Log.Write($"[perf] gallery warm: UI {sw.ElapsedMilliseconds}ms ({_pickCards.Count} tickets), queries {tDb}ms off-thread");
            }
            catch (Exception ex)
            {
                // Clearing the flag makes the next open take the cold path and rebuild, rather
                // than trust a half-built tray.
                _galleryWarm = false;           // a failed warm must not poison the cards
                Log.Write("WarmGallery: " + ex.Message);
            }
            finally { _warmRunning = false; }
        }

        /// <summary>(Re)start the warm clock: the warm runs once the window has
        /// been idle for a few seconds.</summary>
        private void ScheduleGalleryWarm()
        {
            if (_galleryOpen || _llBadge != null) return;
            if (_warmTimer == null)
            {
                // ApplicationIdle priority plus a restart on every call means the warm fires only
                // after 3.5 s without a newer schedule.
                _warmTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle)
                    { Interval = TimeSpan.FromMilliseconds(3500) };
                // The tray may have opened between scheduling and the tick, so that is checked
                // again here.
                _warmTimer.Tick += (_, _) => { _warmTimer.Stop(); if (!_galleryOpen) WarmGallery(); };
            }
            _warmTimer.Stop(); _warmTimer.Start();
        }

        private List<PickRow> AllPickRows()
        {
            var seen = new HashSet<long>();
            var rows = new List<PickRow>();
            void add(Chain c)
            {
                // Null chains, ids of zero or below, and duplicates are dropped, so a chain in
                // both the topic list and the history appears once, in topic-list position.
                if (c == null || c.Id <= 0 || !seen.Add(c.Id)) return;
                // A chain missing from the count or newest maps gets 0 and the default time.
                int n = _pickCounts.TryGetValue(c.Id, out var k) ? k : 0;
                _pickNewest.TryGetValue(c.Id, out var dt);
                rows.Add(new PickRow(c, n, dt));
            }
            foreach (var c in _store.GetTopicChains()) add(c);
            foreach (var h in _history) if (h is ChainHist ch) add(_store.GetChain(ch.Id));
            return rows;
        }

        private IEnumerable<long> RecentPickIds()
        {
            var seen = new HashSet<long>();
            // Duplicate visits are dropped, keeping only the first occurrence of each id in
            // history order.
            foreach (var h in _history) if (h is ChainHist ch && seen.Add(ch.Id)) yield return ch.Id;
        }

        /// <summary>(Re)build the tray's tickets, one column per shelf.</summary>
        private void BuildChainPickCards(string filter, bool dealFromPill = false)
        {
            // A new build generation: an older, still-running build stops painting.
            int gen = ++_pickGen;
            ChainPickHost.Children.Clear(); _pickCards.Clear(); _pickIndex = -1;
            ChainPickScroll.ScrollToHome();
            var rows = AllPickRows();
            filter = filter.Trim();
            ChainPickHint.Visibility = filter.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            var columns = new List<(string icon, string name, List<PickRow> rows)>();
            if (filter.Length > 0)
            {
                // Prefix matches sort ahead of mid-name matches, because false orders before true;
                // names break ties case-insensitively.
                var matches = rows.Where(r => r.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
                    .OrderBy(r => !r.Name.StartsWith(filter, StringComparison.CurrentCultureIgnoreCase))
                    .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                ChainPickCount.Text = matches.Count == 0 ? "" : matches.Count == 1 ? "1 match" : $"{matches.Count} matches";
                if (matches.Count == 0)
                {
                    // A dead search is the pill's "nothing under that name" in
                    // full, right where the reader is looking.
                    ChainPickHost.Children.Add(new TextBlock { Text = "No chain called “" + filter + "”.  NEW makes one.",
                        FontSize = 14, FontStyle = FontStyles.Italic, Foreground = Ui.Brush("#8A8A84"),
                        Margin = new Thickness(4, 18, 0, 18), VerticalAlignment = VerticalAlignment.Center });
                }
                else columns.Add(("🔎", "Matches", matches));
            }
            else
            {
                ChainPickCount.Text = rows.Count == 1 ? "1 chain" : $"{rows.Count} chains";
                // AllPickRows has already removed duplicate ids, so ToDictionary cannot throw on a
                // duplicate key.
                var byId = rows.ToDictionary(r => r.Chain.Id);
                // Recent and favourite ids with no row are dropped, and recent is capped at
                // LibMaxSuggestions.
                var recent = RecentPickIds().Where(byId.ContainsKey).Select(id => byId[id]).Take(LibMaxSuggestions).ToList();
                var favRows = _favs.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
                columns.Add(("↩", "Jump back in", recent));
                columns.Add(("★", "Favourites", favRows));
                var claimed = new HashSet<long>();
                foreach (var cat in ChainCategories)
                {
                    // A chain can sit in several categories. Claimed only collects them, so Other
                    // receives only chains no category matched.
                    var col = rows.Where(r => MatchesCategory(r.Name, cat.Words)).OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                    foreach (var r in col) claimed.Add(r.Chain.Id);
                    columns.Add((cat.Glyph, cat.Name, col));
                }
                var other = rows.Where(r => !claimed.Contains(r.Chain.Id)).OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                columns.Add(("⛓", "Other", other));
            }

            int ci = 0;
            // Empty columns are skipped, and only the shown ones are numbered in sequence from 0.
            foreach (var (icon, name, crows) in columns) if (crows.Count > 0) AddPickColumn(icon, name, crows, ci++);
            // Frame one ticket on every rebuild — a build's cleared list left the ring on nothing.
            if (_pickCards.Count > 0) SetPickIndex(0, false);
        }
    }
}
