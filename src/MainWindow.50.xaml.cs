using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BrushesM = System.Windows.Media.Brushes;
using ColorsM  = System.Windows.Media.Colors;
using EffectM  = System.Windows.Media.Effects;
using PointM   = System.Windows.Point;

namespace Recall
{
    public partial class MainWindow : Window
    {
        /// <summary>Flashes every tile whose block is waiting in the flash queue red,
        /// three times, in every pane, then empties the queue.</summary>
        private void FlashNewBlocks()
        {
            if (_flashQueue.Count == 0) return;
            // The queue is copied and cleared before the walk, so ids queued again while flashing
            // wait for the next call instead of being lost or flashed twice.
            var ids = new HashSet<long>(_flashQueue);
            _flashQueue.Clear();
            var surface = (FindResource("Surface") as SolidColorBrush)?.Color ?? ColorsM.White;
            var red = System.Windows.Media.Color.FromRgb(229, 57, 53);
            void Walk(DependencyObject d)
            {
                for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
                {
                    var child = VisualTreeHelper.GetChild(d, i);
                    // Any Border tagged with a matching block flashes here, whatever its name. The
                    // walk then keeps descending, so nested tagged borders flash too.
                    if (child is Border tile && tile.Tag is BlockVM b && ids.Contains(b.Source.Id))
                        FlashTile(tile, surface, red, 3);
                    Walk(child);
                }
            }
            // All three panes are walked, so a block shown in more than one of them flashes in
            // each.
            Walk(ActiveHost);
            Walk(ChainList);
            Walk(SecondHost);
        }

        /// <summary>Pulses a tile's background to red and back, <paramref name="times"/>
        /// times, and leaves a fresh plain brush behind when done.</summary>
        private static void FlashTile(Border tile, System.Windows.Media.Color normal,
                                      System.Windows.Media.Color red, int times = 3)
        {
            // A fresh brush is built on every flash rather than animating the tile's current
            // Background, because that brush may be shared with other tiles or frozen.
            var brush = new SolidColorBrush(normal);
            tile.Background = brush;
            // For times = 3 the keyframes are red at 200 ms, back at 400, red at 600, back at 800,
            // red at 1000 and back at 1200 ms. Each cycle is 400 ms, half rising to red and half
            // falling back.
            var anim = new ColorAnimationUsingKeyFrames();
            double t = 0;
            // If times is zero or less, no keyframes are added and the animation ends at once,
            // leaving the plain brush.
            for (int i = 0; i < times; i++)
            {
                anim.KeyFrames.Add(new LinearColorKeyFrame(red, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(t + 200))));
                anim.KeyFrames.Add(new LinearColorKeyFrame(normal, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(t + 400))));
                t += 400;
            }
            // On completion the animated brush is swapped for a new plain one, so the tile keeps
            // no brush still held by the animation clock.
            anim.Completed += (_, _) => tile.Background = new SolidColorBrush(normal);
            brush.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        }

        /// <summary>Flashes the tile(s) of one block red in the Primary and Second panes,
        /// scrolling the first one into view.</summary>
        private void FlashBlockRed(long blockId, int times)
        {
            var surface = (FindResource("Surface") as SolidColorBrush)?.Color ?? ColorsM.White;
            var red = System.Windows.Media.Color.FromRgb(229, 57, 53);
            bool seen = false;
            void Walk(DependencyObject d)
            {
                for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
                {
                    var child = VisualTreeHelper.GetChild(d, i);
                    // Only borders named "tile" count, so other tagged borders inside a tile do
                    // not flash a second time.
                    if (child is Border tile && tile.Tag is BlockVM b && b.Source.Id == blockId && tile.Name == "tile")
                    {
                        // Only the first match is scrolled to. Later copies in other panes flash
                        // without pulling the view away.
                        if (!seen)
                        {
                            // Exceptions from BringIntoView are swallowed, so a tile that cannot
                            // scroll still flashes.
                            try { tile.BringIntoView(); } catch { }
                            seen = true;
                        }
                        FlashTile(tile, surface, red, times);
                    }
                    Walk(child);
                }
            }
            Walk(ActiveHost);
            Walk(SecondHost);
            // "not on screen" means no realised tile in the Primary or Second pane carried this
            // id.
            Log.Write($"[flash] block {blockId} ×{times} — {(seen ? "flashed" : "not on screen")}");
        }

        private void RecallBarClose_Click(object sender, RoutedEventArgs e) { ClearFoundChains(); }

        private void ClearFoundChains()
        {
            _foundChains = new List<(Chain, int)>();
            _foundHitIds = new HashSet<long>();
            _hoverChainId = null;
            RenderRecallBar();
            PaintActive();   // un-highlight tints
        }

        private List<FrameworkElement> TilesFor(IReadOnlyCollection<BlockVM> vms)
        {
            var want = new HashSet<BlockVM>(vms);
            var found = new List<FrameworkElement>();
            void Walk(DependencyObject d)
            {
                for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
                {
                    var child = VisualTreeHelper.GetChild(d, i);
                    if (child is FrameworkElement fe && fe.Tag is BlockVM b && want.Contains(b))
                        found.Add(fe);
                    Walk(child);
                }
            }
            Walk(ChainList);
            Walk(ActiveHost);   // the bound copy — sticky re-pick flashes here
            Walk(SecondHost); // highlights mirror on the Related chain
            return found;
        }

        private void BuildCategoryBar()
        {
            foreach (var c in Categories)
            {
                var b = new Button
                {
                    Style = (Style)FindResource("CatButton"),
                    Background = ShadeBrush(c.Color),
                    Content = c.Name, Tag = c
                };
                b.Click += Category_Click;
                CategoryBar.Children.Add(b);
            }
        }

        private void Category_Click(object sender, RoutedEventArgs e)   // C3
        {
            if ((sender as Button)?.Tag is not Category c) return;
            // The click SETS the category filter, so close the search over it —
            // otherwise the box re-renders the search result and the category
            // looks ignored.
            _suppressRecall = true;
            RecallBox.Clear();
            _suppressRecall = false;
            Activate(new CatHist(c));   // the CHAIN becomes the filter — nothing leaks into the box
            Status.Text = c.Name + " is now active, newest first.";
        }


        /// <summary>The rainbow button is a tone, so lift it LEFT ALONE — preserving the
        /// hue family (lifting red RGB bleaches it to pink).</summary>
        private static Brush ShadeBrush(string hex)   // D7
        {
            // ConvertFromString throws on text it cannot parse as a colour, so a bad category
            // colour fails here.
            var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            // Each channel is scaled by the same factor and capped at 255. For example (200, 100,
            // 50) at 1.18 becomes (236, 118, 59). Once a channel reaches 255 the ratios drift, and
            // a pure channel stays pure.
            System.Windows.Media.Color Lift(double f) => System.Windows.Media.Color.FromRgb(
                (byte)Math.Min(255, c.R * f), (byte)Math.Min(255, c.G * f), (byte)Math.Min(255, c.B * f));

            // The gradient runs top to bottom: lifted colour at the top, the exact category colour
            // at the bottom.
            var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            g.GradientStops.Add(new GradientStop(Lift(1.18), 0));
            g.GradientStops.Add(new GradientStop(c, 1));
            // Freezing lets the brush be shared and read without change tracking; it cannot be
            // modified afterwards.
            g.Freeze();
            return g;
        }


        private void ClearFilter_Click(object sender, RoutedEventArgs e)   // (renamed; also 🧹)
        {
            RecordClearStop();           // a 🧹 is a navigation boundary too
            _related = null;
            _transientSearch = null;   // a new clean start drops any free-typed search
            _primaryOpen = false;   // back to click-only: Reload holds to a click until the next one
            _foundChains = new List<(Chain, int)>();   // a new clean start drops recalled strips too
            _foundHitIds = new HashSet<long>();
            _hoverChainId = null;
            HideChainPointer();
            // The flag is set only around Clear, so the recall search does not react to this one
            // empty change.
            _suppressRecall = true;     // clear the box WITHOUT the text-changed branch firing
            RecallBox.Clear();
            _suppressRecall = false;
            RecallBox.Focus();
            // Reload runs after the state fields are reset, so it renders from the cleared state.
            Reload(false);
            Status.Text = "🧹 Primary cleared — open a chain or search. (The chain keeps its blocks.)";
        }

        /// <summary>All/None follow the active chain.</summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            var active = _chains.FirstOrDefault(c => c.IsActive);
            if (active != null) foreach (var b in active.FilteredBlocks) b.IsSelected = true;
        }
        private void ClearSel_Click(object sender, RoutedEventArgs e)
        {
            foreach (var b in _chains.SelectMany(c => c.Blocks)) b.IsSelected = false;
        }


        /// <summary>Wire selection changes so the inline action bar shows/hides and a
        /// count appears — works across whichever chain the tiles are in.</summary>
        private void WireSelection()
        {
            HookSelectionCount();
            foreach (var b in _chains.SelectMany(c => c.Blocks))
                b.PropertyChanged += BlockSel_Changed;
            UpdateRailState();
        }
        private void BlockSel_Changed(object s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected") UpdateRailState();
        }

        /// <summary>Blocks selected in EITHER rail — primary chains plus Second and the
        /// rail items. Filter-hidden blocks are NOT selectable and must not count.</summary>
        private int SelectedCountBothRails()
        {
            int n = _chains.SelectMany(c => c.FilteredBlocks)
                .Count(b => b.IsSelected && b.Source.Id > 0);
            // Second is counted only when its host currently holds a ChainVM.
            if (SecondHost.Content is ChainVM sc) n += sc.FilteredBlocks.Count(b => b.IsSelected && b.Source.Id > 0);
            n += AllRailItems.Count(b => b.IsSelected && b.Source.Id > 0);
            return n;
        }

        private void HookSelectionCount()
        {
            // The guard stops the static events from being subscribed twice, which would run each
            // handler twice per toggle.
            if (_selHooked) return;
            _selHooked = true;
            BlockVM.SelectionToggled += () =>
            {
                // While bulk ticking, per-toggle recounts are skipped; the bulk path renders once.
                if (_bulkTicking) return;   // 🎵: hundreds of bulk sets → ONE render below, not each
                BlockVM.SetSelectionCount(SelectedCountBothRails());
                RefreshSelectAlls();      // SelAllBtn's active chain may differ from the tile toggled last
            };
            // 🎵 tally changed — re-render chip + sheet.
            BlockVM.TickChanged += OnMusicTick;
        }

        private void UpdateRailState()
        {
            var active = _chains.FirstOrDefault(c => c.IsActive);   // ONE chain shows inline buttons, not N
            // Only the active chain's HasSelection is refreshed; other chains keep their previous
            // value.
            if (active != null) active.HasSelection = active.Blocks.Any(b => b.IsSelected);
            BlockVM.SetSelectionCount(SelectedCountBothRails());  // Cut/Copy/Paste reflect EITHER rail
            UpdateSelectionBar();
            UpdateAskResultsChip();
        }

        private void UpdateSelectionBar()
        {
            // Counts the selected blocks of the primary chains; the global tally is
            // set separately by SetSelectionCount.
            int n = _chains.SelectMany(c => c.FilteredBlocks).Count(b => b.IsSelected);
            SelCountText.Text = n.ToString();
            bool any = n > 0;
            // When the any-selected state has not changed, the method returns here, after the
            // count text is updated but before the bar's visibility is touched.
            if (any == _selBarShown) return;   // only re-flow when the state FLIPS
            _selBarShown = any;
            // Both when a selection appears and when it clears, the inline ops end up collapsed
            // here.
            SelInlineOps.Visibility = Visibility.Collapsed;
        }

        /// <summary>Put the inline ops into the active chain's SelOpsSlot — ONE chain at a
        /// time, so moving the selection just re-parents the same element (no state loss).
        /// Detaching it from its old parent first is what keeps WPF from refusing the move.</summary>
        private void SlotSelOps()
        {
            try
            {
                if (FindByTag(ActiveHost, "SelOpsSlot") is not Border slot) return;
                // The method returns early if the ops are already seated in this slot, so repeat
                // calls do nothing.
                if (slot.Child == SelInlineOps) return;
                // A WPF element can have only one parent. Seating it while it is still attached
                // elsewhere throws, so it is detached from a Panel or Border first.
                switch (SelInlineOps.Parent)
                {
                    case Panel p: p.Children.Remove(SelInlineOps); break;
                    case Border b: b.Child = null; break;
                }
                slot.Child = SelInlineOps;
            }
            catch (Exception ex) { Log.Write("SlotSelOps: " + ex.Message); }
        }

        /// <summary>Follow the inline bars to whichever chain is active — a fresh
        /// panel left the bars parented to the DEAD one.</summary>
        private void ReslotSelOpsIfDetached()
        {
            if (_selBarShown)
            {
                var parent = SelInlineOps.Parent as Border;
                // A parent that is unloaded or has no PresentationSource belongs to a panel that
                // has left the visual tree, so the element is moved back into the live slot.
                if (parent == null || !parent.IsLoaded
                    || PresentationSource.FromVisual(parent) == null) SlotSelOps();
            }
            if (UndoBar.Visibility == Visibility.Visible)
            {
                var parent = UndoBar.Parent as Border;
                if (parent == null || !parent.IsLoaded
                    || PresentationSource.FromVisual(parent) == null) SlotUndo();
            }
        }

        /// <summary>The undo band seats in the active chain's UndoSlot — inside the
        /// carousel, flowing with it.</summary>
        private void SlotUndo()
        {
            try
            {
                if (FindByTag(ActiveHost, "UndoSlot") is not Border slot) return;
                if (slot.Child == UndoBar) return;
                switch (UndoBar.Parent)
                {
                    case Panel p: p.Children.Remove(UndoBar); break;
                    case Border b: b.Child = null; break;
                }
                slot.Child = UndoBar;   // same reset-first discipline as SlotSelOps
            }
            catch (Exception ex) { Log.Write("SlotUndo: " + ex.Message); }
        }

        /// <summary>Depth-first by Tag — the slot is wherever the template put it.</summary>
        private static DependencyObject? FindByTag(DependencyObject root, string tag)
        {
            // The root itself is tested first, and the first match in depth-first order wins. If
            // several elements carry the same tag, the earliest in the tree is returned.
            if (root is FrameworkElement fe && fe.Tag as string == tag) return root;
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
            {
                var hit = FindByTag(VisualTreeHelper.GetChild(root, i), tag);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>Land the head's REAL elements into the carousel's chrome slots:
        /// the nav arrows + search box move into the Primary chain's NavSlot/SearchSlot;
        /// Smart Chains moves from the head strip into the SmartSlot.</summary>
        private void SlotHeaderControls()
        {
            if (HeaderNeedsReslot(NavArrowsCluster)) Reparent("NavSlot", NavArrowsCluster);
            if (HeaderNeedsReslot(SearchBox)) Reparent("SearchSlot", SearchBox);
            // First mount: the head's parent IS its home row — capture it once,
            // so a welcome that never mounts still has somewhere to park back to.
            if (_smartBarHome == null && SmartChainsSlot.Parent is Panel initHome)
            {
                _smartBarHome = initHome;
                _smartBarIndex = initHome.Children.IndexOf(SmartChainsSlot);
                _smartBarMargin = SmartChainsSlot.Margin;
            }
            if (ActiveBox.Visibility != Visibility.Visible)
            {
                // Step out of the chain slot and park back at the head's home row,
                // with its original margin.
                if (SmartChainsSlot.Parent is Border parkBorder && parkBorder.Tag as string == "SmartSlot"
                    && _smartBarHome != null)
                {
                    parkBorder.Child = null;
                    _smartBarHome.Children.Insert(
                        Math.Clamp(_smartBarIndex, 0, _smartBarHome.Children.Count), SmartChainsSlot);
                    SmartChainsSlot.Margin = _smartBarMargin;
                }
            }
            else if (HeaderNeedsReslot(SmartChainsSlot))
            {
                Reparent("SmartSlot", SmartChainsSlot);
                // In the slot the margin is gone: the seat carries its own inset.
                if (SmartChainsSlot.Parent is Border sb && sb.Tag as string == "SmartSlot"
                    && SmartChainsSlot.Margin != default)
                    SmartChainsSlot.Margin = default;
            }
            // Whenever Smart Chains sits in its slot, it docks beside the title chip
            // of the title row once that chip has been measured.
            if (SmartChainsSlot.Parent is Border smartDock && smartDock.Tag as string == "SmartSlot"
                && smartDock.Parent is Panel titlePanel)
            {
                var chip = titlePanel.Children.OfType<FrameworkElement>()
                    .FirstOrDefault(c => (c.Tag as string) == "LegendChip");
                // A chip with zero ActualHeight has not been measured yet, so seating waits for a
                // later call.
                if (chip != null && chip.ActualHeight > 0)
                    SeatTitleChip(titlePanel, chip);
            }
        }

        /// <summary>True when an element's current mount has gone stale — it is not in
        /// a Border, or that Border is not loaded or has left the visual tree.</summary>
        private static bool HeaderNeedsReslot(FrameworkElement el) =>
            !(el.Parent is Border b && b.IsLoaded && PresentationSource.FromVisual(b) != null);

        /// <summary>Move an element into a slot by Tag — surviving source or slot loss.</summary>
        private void Reparent(string slotTag, FrameworkElement el)
        {
            try
            {
                if (FindByTag(ActiveHost, slotTag) is not Border slot) return;
                if (slot.Child == el) return;
                // This handles more parent kinds than the other slot methods. A parent type not
                // listed here is left attached, and seating then throws into the catch below.
                switch (el.Parent)
                {
                    case Panel p: p.Children.Remove(el); break;
                    case Border b: b.Child = null; break;
                    case Decorator d: d.Child = null; break;
                    case ContentControl c: c.Content = null; break;
                }
                slot.Child = el;   // same reset-first discipline as SlotSelOps/SlotUndo
            }
            catch (Exception ex) { Log.Write("Reparent " + slotTag + ": " + ex.Message); }
        }

        /// <summary>The StageHead right-follow. The second chain's strip MOVES into the
        /// second frame's StageHeadSlot (animations cleared on arrival) while the second
        /// chain is showing. When it ends, it walks back home to the command row.</summary>
        private void SlotStageHead()
        {
            try
            {
                // The second chain counts as showing only when its wrap is visible, an id is set,
                // and the frame is more than half opaque and taller than 100. This keeps a fading
                // or collapsing frame from claiming the strip.
                bool plusActive = SecondChainWrap.Visibility == Visibility.Visible
                    && _secondChainId > 0 && SecondFrame.Opacity > 0.5 && SecondFrame.MaxHeight > 100;
                if (plusActive)
                {
                    if (FindByTag(SecondHost, "StageHeadSlot") is Border slot
                        && slot.Child != StageHeadCluster)
                    {
                        switch (StageHeadCluster.Parent)
                        {
                            case Panel p: p.Children.Remove(StageHeadCluster); break;
                            case Border b: b.Child = null; break;
                        }
                        slot.Child = StageHeadCluster;   // same reset-first discipline
                        // Passing null removes any running opacity animation. Without this, an
                        // animated value would override the local Opacity = 1 set next.
                        StageBackBtn.BeginAnimation(UIElement.OpacityProperty, null);
                        StageFwdBtn.BeginAnimation(UIElement.OpacityProperty, null);
                        StageBackBtn.Opacity = 1; StageFwdBtn.Opacity = 1;
                        UpdateStageNav();
                    }
                }
                else if (StageHeadCluster.Parent != CommandRowHolder)
                {
                    switch (StageHeadCluster.Parent)
                    {
                        case Panel p: p.Children.Remove(StageHeadCluster); break;
                        case Border b: b.Child = null; break;
                    }
                    CommandRowHolder.Children.Add(StageHeadCluster);
                }
                // The title lead is updated on every call, whichever branch ran.
                SlotStageTitleLead(plusActive);
            }
            catch (Exception ex) { Log.Write("SlotStageHead: " + ex.Message); }
        }

        /// <summary>Depth-first by Name (FindByTag's sibling for controls).</summary>
        private static DependencyObject? FindByName(DependencyObject root, string name)
        {
            if (root is FrameworkElement fe && fe.Name == name) return root;
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
            {
                var hit = FindByName(VisualTreeHelper.GetChild(root, i), name);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>Element-level waterfall: children ride up into their positions
        /// staggered, fading in. Purely additive — doesn't alter the chain layout,
        /// just who-leads-who within each chain.</summary>
        private static void CascadeChildren(Panel panel)
        {
            int i = 0;
            foreach (var fe in panel.Children.OfType<FrameworkElement>())
            {
                var child = (UIElement)fe;
                // Each child starts 45 ms after the one before. The fifth child (i = 4) starts at
                // 180 ms and finishes at 400 ms.
                var delay = TimeSpan.FromMilliseconds(45 * i++);
                var lift = new TranslateTransform(0, LaneArrowGap);
                // Any existing RenderTransform on the child is replaced by this lift.
                child.RenderTransform = lift;
                // Opacity is set to 0 before the animation so the child does not show at full
                // opacity during its delay.
                child.Opacity = 0;
                var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
                { BeginTime = delay, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                var rise = new DoubleAnimation(LaneArrowGap, 0, TimeSpan.FromMilliseconds(220))
                { BeginTime = delay, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                child.BeginAnimation(UIElement.OpacityProperty, fade);
                lift.BeginAnimation(TranslateTransform.YProperty, rise);
            }
        }
    }
}
