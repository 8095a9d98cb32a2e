/*
 * Builds the Working History trail for one calendar day and the row of kind chips that filter it,
 * and runs the animated stage show that carries a block into the second chain window. FillTrailDay
 * reads either the log of openings or the day's chain cards, work and captured blocks, and passes
 * each block through TrailKindOf and TrailKindOn against the _trailOff set. BuildTrailKindChips
 * loads that set from the "trail:off" setting, and FlipTrailKind saves it back. StageShow
 * increments _showGen so that every step an older show scheduled through After is dropped, then
 * either takes a fast path when that chain's window is already up, or fades the window out and
 * schedules staging, comet, beckon, pulses and name plate on timers. The show's arrow is retired
 * when the scroll viewer holding its source tile scrolls or the tile unloads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Linq;
using System.IO;

namespace Recall
{
    // The Working History day view and its kind chips, and the stage show: comet, arrow and second chain window.
    public partial class MainWindow
    {
        // Fills the trail with one calendar day: either the openings logged that day, or everything
        // (chain cards, the day's work, then its captured blocks).
        private void FillTrailDay(DateTime day, double h, HashSet<string> seen)
        {
            // The stopwatch is read after each phase, and the closing log line subtracts these
            // cumulative readings to give separate chains, work, day and tile spans.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long chainsMs = 0, workMs = 0, dayMs = 0;
            int cards = 0, tiles = 0;
            // Both bounds go to UTC so that a local midnight-to-midnight range can be compared
            // with the store's UTC times; the end bound is the next day's start.
            var fromUtc = day.ToUniversalTime();
            var toUtc = day.AddDays(1).ToUniversalTime();
            IEnumerable<Block> blocks;
            // Opened mode asks the store for at most 120 openings in the range and draws no chain
            // cards at all.
            if (_trailDayOpened)
            {
                blocks = _store.GetViewedBetween(fromUtc, toUtc, 120);
            }
            else
            {
                if (!_trailOff.Contains("chain"))
                {
                    try
                    {
                        long openedId = 0;
                        var chains = new List<Chain>();
                        // Chains come only from the _trailDayChains cache, and only when it holds
                        // this same day; otherwise the list stays empty and no chain card is
                        // drawn. The cache's second item is the id of the opened chain.
                        if (_trailDayChains is { } cached && cached.Item1 == day)
                        {
                            openedId = cached.Item2;
                            chains = cached.Item3;
                        }
                        foreach (var c in chains)
                        {
                            // Chain cards are capped at 8, and their count is kept apart from the
                            // tile count.
                            if (cards >= 8) break;
                            if (_trailChainsDismissed.Contains(c.Id) || c.Kind == ChainKind.Mail) continue;
                            // Mail chains and dismissed ids were already skipped above, even when
                            // opened; what is left shows if it is the opened chain, or if it has a
                            // non-default kind and isn't titled as the daily feed.
                            if (c.Id == openedId || (c.Kind != default(ChainKind) && c.Title != "📰 Daily Feed"))
                            {
                                ViewedStrip.Children.Add(MakeChainTrailTile(c.Id, c, h));
                                cards++;
                            }
                        }
                    }
                    catch (Exception ex) { Log.Write("[trailday] chains: " + ex.Message); }
                }
                chainsMs = sw.ElapsedMilliseconds;
                var work = WorkOfDay(day, false).Select(p => p.Block).ToList();
                workMs = sw.ElapsedMilliseconds;
                var dayBlocks = BlocksForDay(day).OrderByDescending(b => b.CreatedUtc).ToList();
                dayMs = sw.ElapsedMilliseconds;
                // Work blocks come first, then the day's captured blocks, newest first.
                blocks = work.Concat(dayBlocks);
            }

            foreach (var b in blocks)
            {
                // Tiles are capped at 50, so a day shows at most 58 items in total.
                if (tiles >= 50) break;
                if (Block.IsMachinery(b.Proc) || !TrailKindOn(b)) continue;
                bool shot = !string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath);
                bool video = new BlockVM(b).IsVideo;
                bool list = b.Proc == PlaylistProc;
                // A block needs a screenshot file that exists, a video, or the playlist process.
                // Because of short-circuiting, seen.Add runs only after that check passes, so the
                // dedupe key is spent only on blocks that could really become tiles.
                if (!(shot || video || list) || !seen.Add(TrailKey(b))) continue;
                // whatever is playing right now already has its own tile
                if (_musicBlock?.Id == b.Id || _playingVm?.Source.Id == b.Id || _vlcVm?.Source.Id == b.Id) continue;
                // Playlist wins over screenshot, and screenshot wins over video; a video block
                // with a screenshot file gets the viewed tile.
                ViewedStrip.Children.Add(list ? (UIElement)MakePlaylistRestTile(b, h) : shot ? MakeViewedTile(b, h) : MakeVideoRestTile(b, h));
                tiles++;
            }
            // The empty card appears only when neither a chain card nor a tile was added.
            if (cards + tiles == 0) ViewedStrip.Children.Add(TrailDayEmptyCard(day, h));
            Log.Write($"[trailday] {day:yyyy-MM-dd} {(_trailDayOpened ? "opened" : "everything")}: {cards} chain card(s), {tiles} tile(s) in {sw.ElapsedMilliseconds}ms"
                + (_trailDayOpened ? "" : $" (chains {chainsMs} · work {workMs - chainsMs} · day {dayMs - workMs} · tiles {sw.ElapsedMilliseconds - dayMs})"));
        }

        private FrameworkElement TrailDayEmptyCard(DateTime day, double h)
        {
            // These are exact DateTime comparisons, so "today" and "yesterday" match only when day
            // is a midnight value such as DateTime.Today.
            string when = day == DateTime.Today ? "today"
                        : day == DateTime.Today.AddDays(-1) ? "yesterday"
                        : day.ToString("dddd, MMMM d");
            // The hint about unticked kinds is added only when at least one kind is switched off.
            string why = _trailDayOpened
                ? "ZalveMex keeps your last 120 openings, so an older day may hold none — switch to Everything to see what that day filled."
                : "No chains were filled, no work was logged and nothing was captured that day" + (_trailOff.Count > 0 ? " (or it's in a kind you've unticked)." : ".");
            return new Border
            {
                Height = Math.Max(120, h - 10),
                Width = 360,
                Margin = new Thickness(6, 6, 6, 0),
                CornerRadius = new CornerRadius(12),
                Background = Ui.Brush("#161616"),
                BorderBrush = Ui.Brush("#2A2A2A"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(22, 0, 22, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "📅  Nothing " + (_trailDayOpened ? "opened " : "from ") + when,
                            FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = why, FontSize = 11.5, Foreground = Ui.Brush("#AEB8CC"),
                            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
                        }
                    }
                }
            };
        }

        // dev:cal trail | dev:cal day yyyy-MM-dd|now [opened|all]
        private string TrailDayDoor(string cmd, string[] parts)
        {
            // Null means the input isn't a form this method handles; every other path returns a
            // status line.
            if (parts.Length < 2) return null;
            string sub = parts[1].ToLowerInvariant();
            if (sub == "trail")
            {
                // Opening the trail calendar needs both the panel slid out and the calendar pill
                // already built.
                if (!_slidOut) return "cal: the panel is away — slide it out first";
                if (_trailCalPill == null) return "cal: the Working History has no calendar (CalendarOnWorkingHistory is off)";
                TrailCalendar_Click();
                return "cal: Working History calendar opened " + (_calPopup?.IsOpen ?? false);
            }
            if (sub != "day" || parts.Length < 3) return null;
            if (parts.Length > 3)
            {
                // A fourth word of "opened", in any case, picks opened mode; any other fourth
                // word, such as "all", picks everything. Without a fourth word the mode stays as
                // it was.
                _trailDayOpened = parts[3].Equals("opened", StringComparison.OrdinalIgnoreCase);
                DressTrailDaySwitch(false);
            }
            // "now" returns the trail to the present by passing null to ShowTrailDay.
            if (parts[2].Equals("now", StringComparison.OrdinalIgnoreCase))
            {
                ShowTrailDay(null);
                return "cal: Working History back to now";
            }
            // The date is parsed with the current culture's rules; a failed parse returns the
            // usage text and changes nothing.
            if (!DateTime.TryParse(parts[2], out var day)) return "cal: dev:cal day yyyy-MM-dd|now [opened|all]";
            // Both the shown day and the cached chain list are cleared first, so nothing from an
            // earlier day carries into this one.
            _trailDay = null;
            _trailDayChains = null;
            ShowTrailDay(day);
            // The tile count is read after ShowTrailDay has refilled ViewedStrip.
            return $"cal: Working History shows {day:yyyy-MM-dd} ({(_trailDayOpened ? "opened" : "everything")}) — {ViewedStrip.Children.Count} tile(s)";
        }

        /// <summary>
        /// The checks run in a fixed order: playlist, email, video, http target, file, then
        /// program. A video block whose target starts with "http" is therefore "video", not "site".
        /// </summary>
        private static string TrailKindOf(Block b)
        {
            if (b.Proc == PlaylistProc) return "list";
            if (b.AppName == "EMAIL" || b.Proc.Contains("mail", StringComparison.OrdinalIgnoreCase)) return "email";
            var bvm = new BlockVM(b);
            if (bvm.IsVideo) return "video";
            if (!string.IsNullOrEmpty(b.Target) && b.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return "site";
            if (bvm.IsFile) return "file";
            return "program";
        }

        /// <summary>
        /// When nothing is switched off, this returns true right away and never builds a BlockVM in
        /// TrailKindOf.
        /// </summary>
        private bool TrailKindOn(Block b) => _trailOff.Count == 0 || !_trailOff.Contains(TrailKindOf(b));

        private void BuildTrailKindChips()
        {
            // The chips are built only once; later calls do nothing, and that includes the
            // calendar pill.
            if (_trailKindsBuilt) return;
            _trailKindsBuilt = true;
            try
            {
                // The setting is a comma list of kind keys. Blank entries and spaces are dropped,
                // so " video, ,site" yields {video, site}. If the read fails, _trailOff keeps its
                // previous contents.
                _trailOff = new HashSet<string>((_store.GetSetting("trail:off") ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
            catch { }
            TrailKinds.Children.Clear();
            foreach (var (key, icon, label, tip) in TrailKindDefs)
            {
                // DressTrailKindChip depends on this layout: a horizontal StackPanel with the tick
                // box at index 0 and the label at index 1.
                var tick = new Border
                {
                    Width = 11, Height = 11, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1.2),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0),
                    Child = new TextBlock
                    {
                        Text = "✓", FontSize = 8, FontWeight = FontWeights.Black, Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, -1, 0, 0)
                    }
                };
                var text = new TextBlock
                {
                    Text = icon + " " + label, FontSize = 10, FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 2, 8, 2), Margin = new Thickness(0, 0, 4, 0),
                    BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Tag = key,
                    ToolTip = tip + " — click to hide or show them",
                    Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { tick, text } }
                };
                // A chip starts ticked when its key is not in the off set.
                DressTrailKindChip(chip, !_trailOff.Contains(key));
                chip.MouseLeftButtonUp += (_, e) =>
                {
                    // The event is marked handled so the click does not also reach the chip's
                    // parent elements.
                    e.Handled = true;
                    FlipTrailKind(chip, key);
                };
                TrailKinds.Children.Add(chip);
            }
            // The calendar pill is built after the chips, and a failure there is only logged, so
            // the chips stay usable.
            try { BuildTrailCalendar(); }
            catch (Exception ex) { Log.Write("[trailday] calendar pill: " + ex.Message); }
        }

        private void FlipTrailKind(Border chip, string key)
        {
            // wasOff is also the new ticked state: a chip that was off is switched on.
            bool wasOff = _trailOff.Contains(key);
            if (wasOff) _trailOff.Remove(key);
            else _trailOff.Add(key);
            DressTrailKindChip(chip, wasOff);
            // The set is saved comma-joined in whatever order it enumerates, and its order does
            // not matter when it is read back. A failed save is ignored, but the in-memory set and
            // the trail still change.
            try { _store.SetSetting("trail:off", string.Join(",", _trailOff)); }
            catch { }
            RefreshViewedTrail();
        }

        private static void DressTrailKindChip(Border chip, bool on)
        {
            // These casts assume the child layout built in BuildTrailKindChips.
            var row = (StackPanel)chip.Child;
            var box = (Border)row.Children[0];
            var text = (TextBlock)row.Children[1];
            chip.Background = Ui.Brush(on ? "#1E2A48" : "#14FFFFFF");
            chip.BorderBrush = Ui.Brush(on ? "#5A7BC4" : "#2A3346");
            box.Background = Ui.Brush(on ? "#2D6CDF" : "#00000000");
            box.BorderBrush = Ui.Brush(on ? "#9CC5FF" : "#4A5670");
            // The check mark is hidden through opacity, so the box keeps its size either way.
            box.Child.Opacity = on ? 1 : 0;
            text.Foreground = Ui.Brush(on ? "#FFFFFF" : "#AEB8CC");
            chip.Opacity = on ? 1 : 0.85;
        }

        // Any earlier show's twins and in-flight burst are dead the instant a new show begins.
        private void ClearTwins()
        {
            if (_twinSrc != null) { _twinSrc.IsStageTwin = false; _twinSrc = null; }
            if (_twinDst != null) { _twinDst.IsStageTwin = false; _twinDst = null; }
            RemoveInvite();
            // _showArrow is set to null for the length of the call, so ClearShowProps removes only
            // the text and the running state and leaves the arrow on FxLayer; the arrow is then
            // put back.
            var keep = _showArrow; _showArrow = null; ClearShowProps(); _showArrow = keep;
        }

        private void After(int ms, int gen, Action step)
        {
            // Each call makes its own one-shot timer, which stops itself on its first tick.
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                // After StageShow increments _showGen, any step an older show scheduled finds a
                // stale gen and does nothing. A throwing step is logged and swallowed.
                if (gen != _showGen) return;        // superseded by a newer show
                try { step(); } catch (Exception ex) { Log.Write("show step: " + ex.Message); }
            };
            t.Start();
        }

        // The arrow is placed in viewport coordinates, so a scrolled rail would leave it painted
        // over other tiles: retire it when its source tile's rail scrolls or the tile leaves the tree.
        private void WatchArrowSource(FrameworkElement srcTile)
        {
            _showArrowSrc = srcTile;
            // The handler is removed before it is added, so calling this again for the same tile
            // does not stack handlers. Handlers left on earlier tiles are ignored by the sender
            // check in ArrowSourceUnloaded.
            srcTile.Unloaded -= ArrowSourceUnloaded;
            srcTile.Unloaded += ArrowSourceUnloaded;
            // The scroll handler is attached to RootGrid only once and reads the current fields
            // each time, so it follows whichever arrow and source tile are live.
            if (_arrowWatchHooked) return;
            _arrowWatchHooked = true;
            RootGrid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
            {
                if (_showArrow == null || _showArrowSrc == null) return;
                // Only a scroll that actually moves the viewport matters.
                if (e.HorizontalChange == 0 && e.VerticalChange == 0) return;
                // Only a scroll viewer that contains the source tile retires the arrow; scrolling
                // anywhere else leaves it alone.
                if (!(e.OriginalSource is ScrollViewer sv) || !_showArrowSrc.IsDescendantOf(sv)) return;
                RetireShowArrow("its rail scrolled");
            }));
        }

        private void ArrowSourceUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender == _showArrowSrc) RetireShowArrow("its block's tile was rebuilt");
        }

        // Mid-flight arrow recovery: fade the arrow out and log why.
        private void RetireShowArrow(string why)
        {
            var a = _showArrow;
            if (a == null) return;
            // The field is cleared before the fade starts, so a second retire call or
            // ClearShowProps does nothing to this arrow; it leaves FxLayer when the 220 ms fade
            // ends.
            _showArrow = null;
            if (_showArrowSrc != null) { _showArrowSrc.Unloaded -= ArrowSourceUnloaded; _showArrowSrc = null; }
            Log.Write("[comet] arrow retired — " + why);
            var fade = new DoubleAnimation(a.Opacity, 0, TimeSpan.FromMilliseconds(220));
            fade.Completed += (_, _) => FxLayer.Children.Remove(a);
            a.BeginAnimation(OpacityProperty, fade);
        }

        private void ClearShowProps()
        {
            if (_showArrow != null) { FxLayer.Children.Remove(_showArrow); _showArrow = null; }
            if (_showText != null) { FxLayer.Children.Remove(_showText); _showText = null; }
            // Ending a running show clears the banner, but only when the chain's active label is
            // blank, and makes the legend chip visible again at once.
            if (_showRunning)
            {
                _showRunning = false;
                if (SecondHost.Content is ChainVM cvm && cvm.ActiveLabel.Trim().Length == 0) cvm.SetBanner(null, null);
                HideLegendChip(false, instant: true);
            }
        }
        private void StageShow(FrameworkElement srcTile, BlockVM vm, long chainId)
        {
            // HARD GATE: a show must never drop someone off the sheet they're drafting.
            if (!ConfirmLeaveDraft(chainId, out _)) return;
            // The counter goes up before anything else, so every After step from an earlier show
            // is now stale.
            int gen = ++_showGen;                    // any mid-flight show is dead from NOW
            ClearTwins(); ClearShowProps();
            if (_previewPinned) Unpin();
            HideHover();

            // If this run has no source tile (a timed auto-advance), there's no comet to wait
            // for — the window flies in right away.
            if (srcTile == null) { OpenSecondChain(chainId, vm.Source.Id, true); return; }

            // what do we know this run? the color of the chain receiving the block, and whether
            // its second window is already up.
            var accent = ChainAccentFor(chainId);
            // A blue fallback color is used when the chain's accent is not a solid brush.
            var accentColor = accent is SolidColorBrush scb ? scb.Color : Color.FromRgb(0x5A, 0x9B, 0xE8);
            var chainName = ChainDisplayName(_store.GetChain(chainId)?.Title ?? "");
            // "Open" means visible, mostly opaque and expanded past a MaxHeight of 100.
            bool wasOpen = SecondChainWrap.Visibility == Visibility.Visible
                        && SecondFrame.Opacity > 0.5 && SecondFrame.MaxHeight > 100;

            // fast path — the stage window is ALREADY that chain's detail window.
            // Nothing to slide, nothing to open.
            if (wasOpen && _secondChainId == chainId && _secondPlaylistId == 0 && !_showRunning)
            {
                // The focus block is searched for on the current stage sheet, ignoring separators.
                if (!(SecondHost.Content is ChainVM curVm
                      && curVm.Blocks.Any(b => !b.IsSeparator && b.Source.Id == vm.Source.Id)))
                {
                    _secondFocusId = vm.Source.Id;
                    // the block isn't on the sheet yet: re-cut the stage window around it first
                    var brebuilt = BuildChainVM(chainId, ChainAccentHex(chainId), vm.Source.Id);
                    if (brebuilt != null)
                    {
                        foreach (var b in brebuilt.Blocks) b.OnSecondStage = true;
                        brebuilt.IsStage = true;
                        SecondHost.Content = brebuilt;
                        // The outer call waits for Loaded priority so the new sheet can lay out;
                        // the inner one then freezes the twin tile at Background priority. If
                        // BuildChainVM returned null, the comet still flies over the old content.
                        Dispatcher.BeginInvoke(new Action(() =>
                            TrailStrip.Dispatcher.BeginInvoke(new Action(() => FreezeTwinTile()),
                                System.Windows.Threading.DispatcherPriority.Background)), System.Windows.Threading.DispatcherPriority.Loaded);
                        Log.Write($"[comet] stage window re-cut around block {vm.Source.Id} (chain {chainId})");
                    }
                    // The longer settle of 520 is used when the sheet was just rebuilt, and the
                    // short one of 40 when the block was already on it.
                    LaunchTwinComet(srcTile, vm, chainId, settle: 520);
                    return;
                }
                // the block is already on the sheet: just park the comet
                LaunchTwinComet(srcTile, vm, chainId, settle: 40);
                return;
            }

            // the stacked move: the side departs, the new window arrives. Build the destination's
            // real window up front, fade the open one out, then stage the new one.
            _showRunning = true;
            var realVm = BuildChainVM(chainId, ChainAccentHex(chainId), vm.Source.Id);
            if (realVm == null) return;
            foreach (var b in realVm.Blocks) b.OnSecondStage = true;
            realVm.IsStage = true;
            realVm.SetBanner(" ", null);      // blank header while staging
            var emptyVm = ChainVM.CategoryChain(" ", ChainAccentHex(chainId), new List<Block>(), chainId);
            emptyVm.SetBanner(" ", null);
            // Passing null detaches any running opacity animation, so the fade below starts from
            // the current opacity.
            SecondHost.BeginAnimation(OpacityProperty, null);
            if (wasOpen)
            {
                // one fade of the open side window before the new one arrives
                SecondHost.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(SecondHost.Opacity, 0, TimeSpan.FromMilliseconds(320)));
            }
            // The 380 ms delay outlasts the 320 ms fade, so the empty staging sheet appears only
            // once the old window has faded out.
            After(380, gen, () =>
            {
                // by now the fade is done: put up the empty staging sheet and scroll to the block.
                new StageHandoff { owner = this, vm = vm, chainId = chainId, emptyVm = emptyVm, wasOpen = wasOpen }.RevealEmptyStage();
                Dispatcher.BeginInvoke(new Action(() => SecondChainWrap.UpdateLayout()),
                                       System.Windows.Threading.DispatcherPriority.Background);
                var crossSt = CrossChainInfo(chainId, vm);
                // A big hop is cross-chain info for which ArrowHopsIn answers false; only the kind
                // that is not within the same chain is launched as its own arrow hop.
                bool bigHop = crossSt != null && !ArrowHopsIn(crossSt, crossSt.Recent.Count);
                // A cross-chain arrow hop is handled as its own one-tile comet.
                if (crossSt != null && !crossSt.SameChain && bigHop)
                {
                    LaunchArrowHop(crossSt, srcTile, OrderedChapter(srcTile, vm.Source.Id, new List<Chain> { _store.GetChain(chainId) }), gen);
                    return;
                }
                bool comet = srcTile != null && BigRideAt(crossSt, vm.Source.Id);
                // When FocusAsk is null, the null result is not false, so right is true; it is
                // false only when FocusAsk explicitly returns false and there is no comet.
                bool right = comet || FocusAsk?.Invoke(vm.Source.Id, false, comet) != false;
                // the last tile beckons ON ARRIVAL — and only when the focus landed.
                System.Action boot = () => TryBootBeckon(chainId);
                // The beckon runs 900 ms after staging, and only when the focus landed.
                if (right) After(900, gen, boot);
                if (comet)
                {
                    srcTile.Dispatcher.BeginInvoke(new Action(() =>
                        LaunchTwinComet(srcTile, vm, chainId, settle: 520)),
                        System.Windows.Threading.DispatcherPriority.Loaded);
                }
                else if (right && srcTile != null && DateTime.UtcNow - _cfxRestPreviewBlade > TimeSpan.FromSeconds(4))
                {
                    // no twin, and the rest window's own bloom did not just handle it — the plain
                    // link in the trail still runs, from the run's own tile to the newly current one.
                    var dt = BlockTileByBlockId(vm.Source.Id);
                    if (dt != null) FireReplayLink(srcTile, vm, dt);
                }
            });
            // the whole chain's arrows wash on — the spine only
            After(ShelfSize, gen, () => SetChainPulses(realVm, true, spine: true));
            void Act() => ShowChainNamePlate(vm, chainId, srcTile, accentColor, chainName, gen, realVm);
            // The name plate comes last, at 1650 ms, under the same gen guard as the other steps.
            After(1650, gen, Act);
        }
        private void HideLegendChip(bool hide, bool instant = false)
        {
            // The chip is looked up by tag inside SecondHost; if it isn't there, nothing happens.
            if (!(FindByTag(SecondHost, "LegendChip") is FrameworkElement ch)) return;
            // Hiding and instant showing both detach any animation and set the opacity directly;
            // otherwise the chip fades from 0 to 1 over 520 ms.
            if (hide) { ch.BeginAnimation(OpacityProperty, null); ch.Opacity = 0; }
            else if (instant) { ch.BeginAnimation(OpacityProperty, null); ch.Opacity = 1; }
            else ch.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(520)));
        }
    }
}
