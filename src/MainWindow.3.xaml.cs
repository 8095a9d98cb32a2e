using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using MessageBox = System.Windows.MessageBox;

namespace Recall;

/// <summary>
/// THE CATALOG READS YOUR FILES — its mission made visible. Files on disk are
/// cataloged in the background by ScanIndex; this ambient pill shows that read:
/// a book-spine mark with a page-turn bob, "Cataloging your files · 847 of
/// 2,103", and a thin progress rule — visible ONLY while ScanIndex is actually
/// reading. On its own timer. Never asks.
/// </summary>
public partial class MainWindow
{
        /// <summary>One poll per 3 seconds.</summary>
        void CatalogPill_Loaded(object sender, RoutedEventArgs e)
        {
                // The timer is only created once, even if Loaded fires again.
                if (_catalogTimer != null) return;
                _catalogTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _catalogTimer.Tick += (_, _) => CatalogTick();
                _catalogTimer.Start();
        }

        /// <summary>Is the catalog reading right now — and how far along?</summary>
        void CatalogTick()
        {
                try
                {
                        // The pill is hidden whenever the scan isn't running, whatever the counts
                        // say.
                        if (!ScanIndex.Running) { CatalogHide(); return; }
                        var (_, _, _, _, awaiting, lifetimeRead) = _store.ScanStats();
                        // Nothing read or nothing waiting means no progress to show, and it also
                        // keeps the division below off a zero total.
                        if (lifetimeRead <= 0 || awaiting <= 0) { CatalogHide(); return; }
                        // Read is the lifetime count minus what is still waiting. Example: 2,103
                        // in all with 1,256 waiting gives 847 of 2,103.
                        var read = lifetimeRead - awaiting;
                        CatalogShow();
                        CatalogText.Text = App.MediaBusy ? $"Cataloging your files · {read:N0} of {lifetimeRead:N0} · paused while you watch" : $"Cataloging your files · {read:N0} of {lifetimeRead:N0}";
                        // Progress eased in — the gauge glides, it doesn't snap.
                        var target = Math.Clamp((double)read / lifetimeRead, 0, 1);
                        // The animation starts from the current scale, so each 3-second tick
                        // glides on from where the last one stopped.
                        CatalogFillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(500)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
                }
                catch (Exception ex) { Log.Write("[catalog] " + ex.Message); }
        }

        void CatalogShow()
        {
                // Only the first tick of a run sets things up. Later ticks just update the text
                // and the fill.
                if (_catalogOn) return;
                _catalogOn = true;
                // A fade still running from an earlier hide is cleared first, so its Completed
                // handler can't collapse the pill again.
                CatalogPill.BeginAnimation(OpacityProperty, null);
                CatalogPill.Visibility = Visibility.Visible;
                // A soft arrival.
                CatalogPill.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
                // A pencil sweep along the filament — continuous motion =
                // something alive is happening.
                CatalogSweep.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-36, 110, TimeSpan.FromMilliseconds(1600)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
                // The page-turn bob: the book mark hums while it reads.
                CatalogBob.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -1.5, TimeSpan.FromMilliseconds(700)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } });
                // The pill is painted now, so its width is known — keep the
                // status line clear of it on the right.
                CatalogPill.UpdateLayout();
                // The status line's right margin is the pill's width plus 24.
                Status.Margin = new Thickness(2, 4, Math.Max(0, CatalogPill.ActualWidth) + 24, 0);
                Log.Write("[catalog] line shown — the understanding pass is running");
        }

        /// <summary>
        /// When reading finishes the line seals and holds its closing phrase a
        /// beat, dims away, and the status line slides back — closing is a
        /// pause, not a snap.
        /// </summary>
        void CatalogHide()
        {
                if (!_catalogOn) return;
                _catalogOn = false;
                CatalogText.Text = "✨ Your files are cataloged";
                CatalogFillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(400)));
                // The fade starts from the pill's current opacity, after the closing text has been
                // held for 4 seconds.
                var fade = new DoubleAnimation(CatalogPill.Opacity, 0, TimeSpan.FromMilliseconds(600))
                { BeginTime = TimeSpan.FromSeconds(4), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
                fade.Completed += (_, _) =>
                {
                        // If a new scan showed the pill during the 4-second hold or the fade, the
                        // pill and its animations are left running.
                        if (_catalogOn) return; // a new scan restarted it before we finished fading
                        CatalogPill.Visibility = Visibility.Collapsed;
                        // Removing the animations stops the forever-running sweep and bob and sets
                        // them back to their base values.
                        CatalogSweep.BeginAnimation(TranslateTransform.XProperty, null);
                        CatalogBob.BeginAnimation(TranslateTransform.YProperty, null);
                        CatalogFillScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                        Status.Margin = new Thickness(2, 4, 0, 0); // status line back to its left edge
                };
                CatalogPill.BeginAnimation(OpacityProperty, fade);
                Log.Write("[catalog] line done — nothing left to read");
        }

        // ───────────── DROP ONTO A CHAIN TO ADD ─────────────

        /// <summary>The list-tile hit under a drag, if any — driven off the one
        /// hittest WPF itself gave the event, so the glow and the drop agree.</summary>
        static FrameworkElement? ChainHitUnder(DragEventArgs e)
        {
                var tile = FindTile(e.OriginalSource as DependencyObject);
                var vm = tile?.Tag as BlockVM;
                // Only tiles flagged as chain hits with a positive chain id count, so a drop
                // always has a real chain to go into.
                return vm != null && vm.IsChainHit && vm.ChainHitId > 0 ? tile : null;
        }

        /// <summary>The run under a drag — the block whose chain rule the pointer
        /// is on. Reaching a tile first means the pointer is on a block instead.</summary>
        static BlockVM? RunUnder(DragEventArgs e)
        {
                // Walks up from what was hit. The first chain rule found wins. If a block tile is
                // reached first, the pointer is over that block and not over a run.
                for (var d = e.OriginalSource as DependencyObject; d != null; d = SafeParent(d))
                {
                        if (d is FrameworkElement rule && rule.Name == "chainRule")
                                return rule.DataContext is BlockVM vm && vm.HomeChainId > 0 ? vm : null;
                        if (d is FrameworkElement fe && fe.Tag is BlockVM) return null;
                }
                return null;
        }

        /// <summary>Rings the list-hit tile under a drag in orange and says what
        /// letting go does; null lets go of the ring.</summary>
        void LightChainHit(FrameworkElement? tile)
        {
                // Lighting a tile turns off any lit run, so only one glow shows at a time.
                if (tile != null) LightRun(0);
                // Lighting the tile that is already lit does nothing, so the effect saved for it
                // is not overwritten with the glow.
                if (ReferenceEquals(tile, _litChainHit)) return;
                if (_litChainHit != null)
                {
                        _litChainHit.Effect = _litChainHitOldEffect;
                        _litChainHit = null;
                        _litChainHitOldEffect = null;
                }
                if (tile == null) return;
                _litChainHit = tile;
                // The tile's own effect is saved so it can be put back when the glow moves or is
                // cleared.
                _litChainHitOldEffect = tile.Effect;
                tile.Effect = new DropShadowEffect { Color = Color.FromRgb(0xE1, 0x66, 0x2B), BlurRadius = 30, ShadowDepth = 0, Opacity = 1 };
                if (tile.Tag is BlockVM vm) Status.Text = "⛓ Let go to add this block to \"" + vm.ChainHitName + "\".";
        }

        /// <summary>Lights every chain rule of one chain's run on the 1st; 0 puts
        /// them all back to their own effect.</summary>
        void LightRun(long chainId, string? name = null)
        {
                // The same chain is skipped, which keeps repeated drag-over events from rebuilding
                // the glows.
                if (chainId == _litRunChain) return;
                foreach (var (fe, old) in _litRuns) fe.Effect = old;
                _litRuns.Clear();
                _litRunChain = chainId;
                // A chain id of 0 or less only clears the glows and leaves the status text as it
                // was.
                if (chainId <= 0) return;
                foreach (var rule in FindAllByName(ActiveHost, "chainRule"))
                {
                        if (rule.DataContext is BlockVM vm && vm.HomeChainId == chainId)
                        {
                                // Each rule's own effect is kept so it can be put back exactly.
                                _litRuns.Add((rule, rule.Effect));
                                rule.Effect = new DropShadowEffect { Color = Color.FromRgb(0xE1, 0x66, 0x2B), BlurRadius = 16, ShadowDepth = 0, Opacity = 1 };
                        }
                }
                // This is reached only when a chain id is given. If no name is passed, the quotes
                // in the message are left empty.
                Status.Text = "⛓ Let go to add this block to \"" + name + "\".";
        }

        static IEnumerable<FrameworkElement> FindAllByName(DependencyObject root, string name)
        {
                int n = VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < n; i++)
                {
                        var child = VisualTreeHelper.GetChild(root, i);
                        if (child is FrameworkElement fe && fe.Name == name) yield return fe;
                        // This searches the whole subtree depth-first, so rules nested inside
                        // tiles are found too.
                        foreach (var hit in FindAllByName(child, name)) yield return hit;
                }
        }

        void ClearDropGlows()
        {
                LightChainHit(null);
                LightRun(0);
        }

        /// <summary>The drop onto a list hit's tile: the block lands in that
        /// tile's own chain and shows up in its run in the results.</summary>
        void DropOntoChainHit(BlockVM chainTile, long blockId, ChainVM card)
        {
                AddToListedChain(chainTile.ChainHitId, blockId, card, chainTile: chainTile);
        }

        /// <summary>Dropping onto a block that is a member of the chain its row
        /// is showing IS the same drop — into that chain.</summary>
        void DropOntoRun(BlockVM runTile, long blockId, ChainVM card)
        {
                AddToListedChain(runTile.HomeChainId, blockId, card, runTile: runTile);
        }

        /// <summary>
        /// The drop into a list-result chain, done honestly. The block really
        /// LANDS in that chain, and the results CHANGE to show it: the hit row
        /// that was tapped grows by exactly that member (its name reads
        /// "… BLOCKS"), and that member joins its run. A tile already on
        /// screen MOVES into the run; the arrival is flashed by the quiet
        /// green ring.
        /// </summary>
        void AddToListedChain(long cid, long blockId, ChainVM card, BlockVM? chainTile = null, BlockVM? runTile = null)
        {
                try
                {
                        var chain = _store.GetChain(cid);
                        // The block is only looked up when the chain exists.
                        var b = chain != null ? _store.GetBlock(blockId) : null;
                        if (chain == null || b == null) { Status.Text = "⛓ That chain or block isn't there any more."; return; }
                        // Duplicates refused — no chain ever holds one thing twice.
                        var already = _store.GetBlocks(cid).Any(x => x.Id == blockId);
                        // The membership check keeps a block from going into the same chain twice.
                        // A repeat drop still goes on to show the block in the results.
                        if (!already) _store.AddExistingToChain(cid, blockId);
                        Log.Write($"[chainhit-drop] block {blockId} → chain {cid} \"{chain.Title}\"{(already ? " (already there)" : "")}");
                        // The results CHANGE to show the drop HAPPENED: the hit
                        // row grows by the arrival, and the arrival JOINS ITS RUN.
                        Dispatcher.BeginInvoke(() =>
                        {
                                try { ShowInRun(card, cid, chain.Title, b, chainTile, runTile, already); }
                                catch (Exception ex) { Log.Write("chainhit show: " + ex.Message); }
                                RefreshChainIfShown(cid);
                                BuildTopicBar();
                        }, DispatcherPriority.Background);
                        Status.Text = already
                            ? $"⛓ \"{Trunc(b.Title, 40)}\" is already in \"{chain.Title}\" — it's shown there in the results now."
                            : $"⛓ Added \"{Trunc(b.Title, 40)}\" to \"{chain.Title}\". It stays where it was too.";
                } catch (Exception ex) { Log.Write("chainhit drop: " + ex.Message); Status.Text = "⛓ Couldn't add it — see the log."; }
        }

        /// <summary>ShowInRun: GROW THE HIT TILE BY EXACTLY THIS MEMBER (its
        /// name reads the chain's block count), then put the dropped block INTO
        /// its run as a real, full, selectable tile, marked "just added".</summary>
        void ShowInRun(ChainVM card, long cid, string chainTitle, Block b, BlockVM? chainTile, BlockVM? runTile, bool already)
        {
                // Only search cards get rewritten in place. Any other card is left as it is.
                if (card == null || !card.IsSearch) return;
                var vms = card.Blocks;
                // 1) The member count honestly on the drop point's OWN tile.
                var hit = chainTile != null ? vms.IndexOf(chainTile) : vms.FindIndex(v => v.IsChainHit && v.ChainHitId == cid);
                // When the block was already a member the count did not change, so the hit tile is
                // left alone.
                if (hit >= 0 && !already)
                {
                        var ht = vms[hit];
                        var n = _store.GetChainOrder(cid).Count;
                        var s = ht.Source;
                        // The hit tile is swapped for a new view model instead of edited, and the
                        // member count is carried in WindowTitle. Example: a chain of 12 reads "12
                        // BLOCKS", and a chain of 1 reads "1 BLOCK". The accent and match reason
                        // are copied over so the tile keeps its look.
                        vms[hit] = new BlockVM(new Block { Id = s.Id, Title = s.Title, Proc = s.Proc, AppName = s.AppName, ExePath = s.ExePath, WindowTitle = $"{n:N0} BLOCK" + (n == 1 ? "" : "S"), Target = s.Target, ScreenshotPath = s.ScreenshotPath, OcrText = s.OcrText, Hwnd = s.Hwnd, CreatedUtc = s.CreatedUtc }) { ChainAccent = ht.ChainAccent, MatchWhy = ht.MatchWhy };
                }
                // 2) The dropped block becomes a real member row — pull a stale
                //    flat occurrence of the same block first, so there's exactly
                //    one copy.
                var flatIdx = vms.FindIndex(v => v.Source.Id == b.Id && !v.IsChainHit);
                var stale = flatIdx >= 0 ? vms[flatIdx] : null;
                if (flatIdx >= 0) vms.RemoveAt(flatIdx);
                // 3) Place it where it SHOWS: at the end of its run,
                //    or the front of the member block when the list had none yet.
                var ri = runTile != null ? vms.IndexOf(runTile) : vms.FindIndex(v => v.HomeChainId == cid && !v.IsChainHit);
                int insert;
                // Walk past the run's last member so the new tile lands just after it. Example:
                // the run sits at 4..6 for this chain, so insert ends at 7. A member row already
                // sitting right after the tapped tile is counted in the run too.
                if (ri >= 0) { insert = ri; while (insert + 1 < vms.Count && vms[insert + 1].HomeChainId == cid) insert++; insert++; }
                else { insert = 0; while (insert < vms.Count && vms[insert].IsChainHit) insert++; }
                var nv = new BlockVM(b) { HomeChainId = cid, HomeChainTitle = ChainDisplayName(chainTitle), ChainAccent = ChainAccentFor(cid), MatchWhy = "⛓ You just added this to \"" + ChainDisplayName(chainTitle) + "\"." };
                // The new row takes over the selection state of the copy it replaces, so a block
                // the user had selected stays selected.
                if (stale != null) nv.IsSelected = stale.IsSelected;
                // The clamp guards the index after the stale copy was removed, since removing it
                // can shift the positions found earlier.
                vms.Insert(Math.Clamp(insert, 0, vms.Count), nv);
                // The new row is wired for selection the same way as the other rows, so ticking it
                // feeds the same selection handler.
                nv.PropertyChanged += BlockSel_Changed;
                MarkChainRuns(card);
                card.NotifyLaneChanged();
                // 4) Once the arrival is on screen, the quiet green ring marks it.
                Dispatcher.BeginInvoke(() => FlashTile(nv), DispatcherPriority.Loaded);
        }

        /// <summary>A quiet green ring on the tile — it blooms in over 180 ms and
        /// back out, twice — then the tile gets its own effect back.</summary>
        void FlashTile(BlockVM vm)
        {
                try
                {
                        FrameworkElement? tile = null;
                        // The new tile is looked for on the active host first, then on the second
                        // host.
                        for (int side = 0; side < 2 && tile == null; side++)
                                tile = FindTileFor(side == 0 ? ActiveHost : SecondHost, vm);
                        if (tile == null) return;
                        var old = tile.Effect;
                        var glow = new DropShadowEffect { Color = Color.FromRgb(0x1F, 0x9D, 0x6A), BlurRadius = 26, ShadowDepth = 0, Opacity = 0 };
                        tile.Effect = glow;
                        // Each blink fades in over 180 ms and back out, and AutoReverse with a
                        // count of 2 makes it run twice, about 720 ms in all.
                        var blink = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
                        {
                                AutoReverse = true,
                                RepeatBehavior = new RepeatBehavior(2)
                        };
                        // The tile gets back whatever effect it had before, not a blank one.
                        blink.Completed += (_, _) => tile.Effect = old;
                        glow.BeginAnimation(DropShadowEffect.OpacityProperty, blink);
                }
                catch { }
        }
        static FrameworkElement? FindTileFor(DependencyObject root, BlockVM vm)
        {
                int n = VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < n; i++)
                {
                        var child = VisualTreeHelper.GetChild(root, i);
                        // Tiles are matched by the identity of their view model in Tag, so equal
                        // copies of a view model do not match.
                        if (child is FrameworkElement fe && ReferenceEquals(fe.Tag, vm)) return fe;
                        var hit = FindTileFor(child, vm);
                        if (hit != null) return hit;
                }
                return null;
        }

        /// <summary>The wording of the query THIS peek was built for.</summary>
        static string PeekKey(string? q) => (q ?? "").Trim().ToLowerInvariant();

        /// <summary>
        /// A LIST HIT'S TILE ON THE 1st. Click it: its chain's members show on
        /// the rail, the one you tapped ringed. Click it again: folded (the
        /// rail's own toggle, exactly). The lane and the rest of the results
        /// are untouched.
        /// </summary>
        void TogglePeek(BlockVM vm)
        {
                var lane = _chains.FirstOrDefault(c => c.IsSearch && c.Blocks.Contains(vm));
                if (lane == null || vm.HomeChainId <= 0) return;
                // A second click on the same tile closes the rail only if that same chain and
                // block are showing. Anything else reopens the rail for the new tile.
                if (lane.SubChainVis == Visibility.Visible && lane.SubChainPeekId == vm.HomeChainId && _peekBlock == vm.Source.Id) { lane.CloseSubChain(); Log.Write($"[peek] « \"{Trunc(vm.HomeChainTitle ?? "", 40)}\" folded — its line clicked again"); return; }
                OpenPeek(lane, vm, fresh: true);
        }

        /// <summary>
        /// Build (or re-show) the chain's members as a quiet sub-chain on the
        /// rail. `fresh` rebuilds the tiles and folds the Working History; a
        /// re-show (the search changed) keeps the tiles already built for the
        /// same (chain, tapped block), so a chain doesn't rebuild its members
        /// on every keystroke. The tapped tile and its twin on the rail are
        /// ringed in the chain's own accent.
        /// </summary>
        void OpenPeek(ChainVM lane, BlockVM src, bool fresh)
        {
                long cid = src.HomeChainId;
                var c = _store.GetChain(cid);
                if (c == null) { Status.Text = "⛓ That chain isn't here anymore."; return; }
                UnringPeek();
                // The tiles are rebuilt only on a fresh open or when the chain or tapped block
                // changed. A re-show keeps the ones already built.
                if (fresh || _peekTiles == null || _peekChain != cid || _peekBlock != src.Source.Id)
                {
                        var members = BuildChainVM(cid, ChainAccentHex(cid), src.Source.Id);
                        // If the member list can't be built, nothing is opened. Any old ring was
                        // already cleared above.
                        if (members == null) return;
                        _peekTiles = members.FilteredBlocks.ToList();
                        foreach (var t in _peekTiles) t.OnPeek = true;
                }
                var brush = ChainAccentFor(cid);
                var total = _store.GetChainOrder(cid).Count;
                // If only some members were built, this shows "shown of total". Example: 20 built
                // of 35 reads "20 of 35 blocks".
                var count = total <= _peekTiles.Count ? $"{total:N0} block{(total == 1 ? "" : "s")}" : $"{_peekTiles.Count} of {total:N0} blocks";
                // The handler is unhooked from the old lane and from this lane before being hooked
                // again, so it is always hooked exactly once.
                if (_peekLane != null && !ReferenceEquals(_peekLane, lane)) _peekLane.SubChainClosed -= OnPeekClosed;
                _peekLane = lane;
                lane.SubChainClosed -= OnPeekClosed;
                lane.OpenSubChainPeek(ChainDisplayName(c.Title) + "   ·   " + count + "   ·   the block you picked is ringed", _peekTiles, cid, brush);
                lane.SubChainClosed += OnPeekClosed;
                _peekChain = cid; _peekBlock = src.Source.Id; _peekSrc = src;
                _peekQuery = PeekKey(_transientSearch);
                src.TwinBrush = brush; src.IsStageTwin = true;
                // The tapped block's twin on the rail is preferred when it isn't an expanded copy.
                _peekDst = _peekTiles.FirstOrDefault(t => t.Source.Id == src.Source.Id && t.ExpandedFrom == 0) ?? _peekTiles.FirstOrDefault(t => t.Source.Id == src.Source.Id);
                if (_peekDst != null) { _peekDst.TwinBrush = brush; _peekDst.IsStageTwin = true; }
                // Linking waits for Loaded priority so the rail's tiles exist before they are
                // linked.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => LinkPeek(fresh, attempt: 0));
                if (fresh) FoldTrailForPeek();
                if (fresh) Log.Write($"[peek] ⛓ \"{c.Title}\" (chain {cid}) opened on the 1st's sub-chain rail for block {src.Source.Id} — {_peekTiles.Count} tile(s); the 2nd untouched");
        }

        /// <summary>The rail's own toggle folded it (its ✕ or a second click on the tile).</summary>
        void OnPeekClosed() => ForgetPeek("its rail was folded");

        /// <summary>
        /// THE WORKING HISTORY FOLDS WHILE THE RAIL IS OUT. The rail extends
        /// to the viewport's right edge, where the Working History docks, so
        /// while the rail is out the Working History folds to its title bar:
        /// its blocks stay where they are. Remembered flag → restored the
        /// instant the rail goes.
        /// </summary>
        void FoldTrailForPeek()
        {
                // If the Working History is already folded, the peek doesn't take ownership of
                // that fold, so it won't unfold it later.
                if (_trailFolded) return;
                SetTrailFolded(true, false, false);
                _peekFoldedTrail = true;
                RefreshTrailPill();
                Log.Write("[peek] Working History folded to its title bar while the rail is out");
        }

        void RestoreTrailAfterPeek()
        {
                if (!_peekFoldedTrail) return;
                _peekFoldedTrail = false;
                // The rail is leaving, but the USER's fold is honored — open
                // only when it is still folded.
                if (!_trailFolded) return;
                bool helpWasOpen = _helpOpen;
                SetTrailFolded(false, false, false);
                Log.Write("[peek] Working History back — the rail went" + (helpWasOpen ? " (the Help Center stepped away with the fold)" : ""));
        }

        /// <summary>The footer pill's own label while the HELP CENTER has the
        /// fold — named "Restore Working History".</summary>
        static string HelpOpenPillLabel => TrailRestoreLabel;

        /// <summary>
        /// When the PEEK is what folded the Working History, the footer pill
        /// reads "Restore Working History" — one click, the rail STAYS.
        /// While the Help Center is open it holds the fold instead.
        /// </summary>
        bool PeekHoldsTrail => _peekFoldedTrail && _peekChain > 0 && _trailFolded && !_helpOpen;

        void RefreshTrailPill()
        {
                // The pill label is only changed while the peek holds the fold. The Help Center
                // takes over otherwise.
                if (!PeekHoldsTrail) return;
                if (TrailFold.Template?.FindName("TrailFoldLabel", TrailFold) is TextBlock label)
                        label.Text = TrailRestoreLabel;
                TrailFold.ToolTip = "Bring your Working History back — the chain's rail stays open";
        }

        /// <summary>
        /// A CHAIN TILE (playlist, portal) on the open rail stays put — one
        /// click on it is inert: the status line says to drag it down onto the
        /// 2nd instead, since a click would load it over the work in progress.
        /// Any other tile is not handled here.
        /// </summary>
        bool PeekTileStaysPut(BlockVM vm)
        {
                if (!vm.IsPlaylist && !vm.IsPortal) return false;
                var name = Trunc(vm.IsPlaylist ? ListName(vm.Source.Title) : vm.Source.Title, 40);
                Status.Text = "⛓ \"" + name + "\" is a chain of its own — drag it down onto the 2nd to add it there (clicking it here would load it over what you're building).";
                Log.Write($"[peek] click on {(vm.IsPlaylist ? "list" : "portal")} tile {vm.Source.Id} on the rail — left in place, the 2nd untouched");
                return true;
        }

        /// <summary>
        /// Let go of the rail: ring off, twins off, sub-chain closed, Trail
        /// restored. `why` is logged.
        /// </summary>
        void ForgetPeek(string why)
        {
                // Zero means no peek is open, so letting go a second time does nothing.
                if (_peekChain == 0) return;
                UnringPeek();
                if (_peekSrcScroll != null) { _peekSrcScroll.ScrollChanged -= PeekLane_ScrollChanged; _peekSrcScroll = null; }
                // The handler is unhooked before any other cleanup so a close during the cleanup
                // doesn't call this again.
                if (_peekLane != null) _peekLane.SubChainClosed -= OnPeekClosed;
                Log.Write($"[peek] chain {_peekChain} rail let go — {why}");
                RestoreTrailAfterPeek();
                // All peek state goes back to empty so the next open starts with nothing left
                // over.
                _peekChain = 0; _peekBlock = 0; _peekLane = null; _peekTiles = null; _peekSrc = null; _peekQuery = ""; _peekBox = _peekSrcTile = _peekDstTile = null;
                if (_peekRailItems != null) { _peekRailItems.Padding = new Thickness(0); _peekRailItems = null; }
        }

        /// <summary>Just put both live tiles back to their own chain's brush — the pair of them.</summary>
        void UnringPeek()
        {
                if (_peekSrc != null) _peekSrc.IsStageTwin = false;
                if (_peekDst != null) _peekDst.IsStageTwin = false;
                _peekDst = null;
        }

        /// <summary>
        /// After a search-card rebuild the rail comes back under the same
        /// peek — the same tile, the same chain — as long as the search, the
        /// rail and the block are all still there.
        /// </summary>
        void ApplyPeek(ChainVM searchVm)
        {
                if (_peekChain == 0) return;
                // Queries are compared in their normalized form. Any real change in wording drops
                // the peek.
                if (PeekKey(_transientSearch) != _peekQuery) { ForgetPeek("the search changed"); return; }
                // If the lane now shows a different sub-chain, the rail is taken as closed by
                // other means.
                if (_peekLane != null && _peekLane.SubChainPeekId != _peekChain) { ForgetPeek("its rail was closed"); return; }
                // The block has to still be in the results under the same chain, or the peek is
                // let go.
                var again = searchVm.Blocks.FirstOrDefault(b => b.Source.Id == _peekBlock && b.HomeChainId == _peekChain);
                if (again == null) { ForgetPeek("its block left the results"); return; }
                OpenPeek(searchVm, again, fresh: false);
        }
}
