using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow
{
    /// Draws the peek's LINE: finds the block's tile on the 1st lane and its twin on the 2nd chain's rail, scrolls
    /// the rail (and, when rippling, the lane) so the pair lines up, pads the rail's list where it can't scroll far
    /// enough, then hands the connector to UpdatePeekConnector. Retries while the layout isn't there yet.
    void LinkPeek(bool ripple, int attempt)
    {
        try
        {
            if (_peekChain == 0 || _peekLane is null || _peekSrc is null) return;
            var box = NamedIn(ActiveHost, "subChainBox");
            var rail = NamedIn(ActiveHost, "subChainScroll") as ScrollViewer;
            // The rail box is skipped so the block's twin on the rail isn't taken for the block
            // itself.
            var srcTile = TileIn(ActiveHost, t => ReferenceEquals(t, _peekSrc), box);
            var dstTile = box is null ? null
                : TileIn(box, t => _peekDst is not null ? ReferenceEquals(t, _peekDst) : t.Source.Id == _peekBlock);
            if (box is null || rail is null || srcTile is null || box.ActualWidth <= 0)
            {
                // ContextIdle waits for pending layout. After six tries the link gives up and only
                // logs.
                if (attempt < 6) Dispatcher.BeginInvoke(() => LinkPeek(ripple, attempt + 1), DispatcherPriority.ContextIdle);
                else Log.Write($"[peek] couldn't find the rail or the block's tile to draw the line (box {box is not null}, scroll {rail is not null}, tile {srcTile is not null})");
                return;
            }
            var accent = ChainAccentFor(_peekChain);
            _peekBox = box;
            _peekSrcTile = srcTile;
            _peekDstTile = dstTile;
            var lane = AncestorScroll(srcTile);
            // Keep exactly one ScrollChanged handler, on the lane that holds the tile now.
            // Unhooking the old lane stops a stale lane from moving the line.
            if (!ReferenceEquals(lane, _peekSrcScroll))
            {
                if (_peekSrcScroll is not null) _peekSrcScroll.ScrollChanged -= PeekLane_ScrollChanged;
                _peekSrcScroll = lane;
                if (lane is not null) lane.ScrollChanged += PeekLane_ScrollChanged;
            }
            // Attempt 5 and later skip this check, so a tile that never fits still gets its line
            // drawn.
            if (lane is not null && ripple && attempt < 5)
            {
                // the block's tile must be fully in its lane before anything is measured against it
                var left = srcTile.TranslatePoint(new Point(0, 0), lane).X;
                if (left < 0 || left + srcTile.ActualWidth > lane.ActualWidth)
                {
                    srcTile.BringIntoView();
                    // Loaded priority runs after BringIntoView's layout, so the next attempt
                    // measures the scrolled lane.
                    Dispatcher.BeginInvoke(() => LinkPeek(ripple, attempt + 1), DispatcherPriority.Loaded);
                    return;
                }
            }
            if (dstTile is not null && rail.Content is ItemsControl items)
            {
                _peekRailItems = items;
                // Clear earlier padding before measuring. Otherwise the last alignment's padding
                // would skew both centres.
                items.Padding = new Thickness(0);
                // Force a layout pass so TranslatePoint sees the reset padding and the lane's
                // current offset.
                box.UpdateLayout();
                var srcX = srcTile.TranslatePoint(new Point(srcTile.ActualWidth / 2, 0), box).X;
                var dstX = dstTile.TranslatePoint(new Point(dstTile.ActualWidth / 2, 0), box).X;
                // Scroll the rail by the gap between the two tile centres, clamped to its range.
                // Example: rail at 100, source centre 300, twin centre 450 gives 250, unless
                // ScrollableWidth is smaller.
                var railTo = Math.Max(0, Math.Min(rail.ScrollableWidth, rail.HorizontalOffset + (dstX - srcX)));
                // Where the twin's centre will sit once the rail reaches railTo. If the clamp cut
                // the scroll short, this still differs from srcX.
                var dstAfter = dstX - (railTo - rail.HorizontalOffset);
                double laneMoved = 0;
                // Only a ripple moves the lane too. A gap of 2px or less is left alone so the lane
                // doesn't jitter.
                if (ripple && lane is not null && Math.Abs(dstAfter - srcX) > 2)
                {
                    // Move the lane the other way by the rest of the gap, clamped to its own
                    // range. Moving the lane left shifts the source centre right.
                    var laneTo = Math.Max(0, Math.Min(lane.ScrollableWidth, lane.HorizontalOffset + (srcX - dstAfter)));
                    laneMoved = laneTo - lane.HorizontalOffset;
                    if (Math.Abs(laneMoved) > 0.5) lane.ScrollToHorizontalOffset(laneTo);
                }
                // Whatever gap the rail and lane scrolls couldn't close. Negative means the twin
                // still sits left of the block, positive means right.
                var leftOver = dstAfter - (srcX - laneMoved);
                var room = box.ActualWidth * 0.25; // at most a quarter of the box as padding on either side
                // The rail can't scroll below zero, so left padding pushes the twin rightwards
                // instead.
                var padLeft = leftOver < 0 ? Math.Min(room, -leftOver) : 0;
                double padRight = 0;
                // Right padding only helps once the rail is already at its far end. It also
                // lengthens the scroll range, so railTo grows by the same amount to use the new
                // room.
                if (leftOver > 0 && railTo >= rail.ScrollableWidth - 0.5)
                {
                    padRight = Math.Min(room, leftOver);
                    railTo += padRight;
                }
                if (padLeft > 0 || padRight > 0)
                {
                    items.Padding = new Thickness(Math.Round(padLeft), 0, Math.Round(padRight), 0);
                    // Lay out again so ScrollableWidth includes the new padding before the scroll
                    // below. Without this, railTo past the old end would be clamped back.
                    box.UpdateLayout();
                }
                rail.ScrollToHorizontalOffset(railTo);
                if (ripple)
                    Log.Write($"[peek] aligning: rail {rail.HorizontalOffset:0}→{railTo:0} · lane moved {laneMoved:0} · room L{padLeft:0} R{padRight:0} · left over {(leftOver < 0 ? leftOver + padLeft : leftOver - padRight):0}px");
            }
            // The connector is measured after the scrolls above have been laid out, not with the
            // offsets from before.
            Dispatcher.BeginInvoke(() =>
            {
                UpdatePeekConnector();
                if (ripple)
                    Log.Write($"[peek] linked: block tile found, twin {(dstTile is not null ? "found" : "NOT on the rail")} · line {_peekLane?.ConnectorX:0} → {_peekLane?.ConnectorX2:0} · panel {(ActiveHost.IsVisible ? "out" : "away")}");
                if (ripple && dstTile is not null && dstTile.IsVisible)
                {
                    // A non-solid accent falls back to a fixed blue for the ripple.
                    var color = accent is SolidColorBrush solid ? solid.Color : Color.FromRgb(90, 155, 232);
                    Ripple(dstTile.TranslatePoint(new Point(dstTile.ActualWidth / 2, dstTile.ActualHeight / 2), FxLayer), color, dstTile.ActualWidth);
                }
            }, DispatcherPriority.Loaded);
            if (dstTile is null)
                Log.Write($"[peek] block {_peekBlock}'s twin isn't on the rail (outside the 400 it shows) — the line points at where it would be");
        }
        catch (Exception ex) { Log.Write("[peek] link: " + ex.Message); }
    }

    void PeekLane_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.HorizontalChange != 0) UpdatePeekConnector();
    }

    void SubChainScroll_Changed(object sender, ScrollChangedEventArgs e)
    {
        if (e.HorizontalChange == 0) return;
        // Only a chain with an open peek redraws, so scrolling other rails does nothing.
        if ((sender as FrameworkElement)?.DataContext is ChainVM chain && chain.SubChainPeekId > 0) UpdatePeekConnector();
    }

    /// Re-measures the peek's line from the boxes LinkPeek captured, falling back to a fresh search when they're gone.
    void UpdatePeekConnector()
    {
        try
        {
            if (_peekChain == 0 || _peekLane is null || _peekSrc is null) return;
            // Reuse the elements LinkPeek captured while StillLive holds for them, and search
            // afresh only when they're gone.
            var box = StillLive(_peekBox, null) ? _peekBox : NamedIn(ActiveHost, "subChainBox");
            if (box is null || box.ActualWidth <= 0) return;
            var srcTile = StillLive(_peekSrcTile, _peekSrc) ? _peekSrcTile : TileIn(ActiveHost, t => ReferenceEquals(t, _peekSrc), box);
            if (srcTile is null) return;
            // A twin found by id alone is searched afresh on every call instead of being reused.
            var dstTile = _peekDst is not null && StillLive(_peekDstTile, _peekDst) ? _peekDstTile
                : TileIn(box, t => _peekDst is not null ? ReferenceEquals(t, _peekDst) : t.Source.Id == _peekBlock);
            // Keeps both line ends at least LaneArrowGap inside the box, so a tile scrolled off
            // the edge pins its end to the margin.
            double Clamp(double x) => Math.Max(LaneArrowGap, Math.Min(box.ActualWidth - LaneArrowGap, x));
            _peekBox = box;
            _peekSrcTile = srcTile;
            _peekDstTile = dstTile;
            var from = Clamp(srcTile.TranslatePoint(new Point(srcTile.ActualWidth / 2, 0), box).X);
            // With no twin on the rail, the line collapses to a point at the source.
            var to = dstTile is null ? from : Clamp(dstTile.TranslatePoint(new Point(dstTile.ActualWidth / 2, 0), box).X);
            _peekLane.SetPeekConnector(Math.Round(from, 1), Math.Round(to, 1));
        }
        catch (Exception ex) { Log.Write("[peek] line: " + ex.Message); }
    }

    /// The first element under root (root included) with the given Name.
    static FrameworkElement? NamedIn(DependencyObject root, string name)
    {
        FrameworkElement? hit = null;
        void Walk(DependencyObject d)
        {
            if (hit is not null) return;
            if (d is FrameworkElement fe && fe.Name == name) { hit = fe; return; }
            for (int n = VisualTreeHelper.GetChildrenCount(d), i = 0; i < n && hit is null; i++)
                Walk(VisualTreeHelper.GetChild(d, i));
        }
        Walk(root);
        return hit;
    }

    /// The first tile (a Border tagged with its BlockVM) under root that the predicate wants, never looking inside skip.
    static FrameworkElement? TileIn(DependencyObject root, Func<BlockVM, bool> want, DependencyObject? skip = null)
    {
        FrameworkElement? hit = null;
        void Walk(DependencyObject d)
        {
            if (hit is not null || skip is not null && ReferenceEquals(d, skip)) return;
            if (d is Border border && border.Tag is BlockVM vm && want(vm)) { hit = border; return; }
            for (int n = VisualTreeHelper.GetChildrenCount(d), i = 0; i < n && hit is null; i++)
                Walk(VisualTreeHelper.GetChild(d, i));
        }
        Walk(root);
        return hit;
    }

    static T? FindDown<T>(DependencyObject root) where T : DependencyObject
    {
        for (int n = VisualTreeHelper.GetChildrenCount(root), i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T found) return found;
            var deeper = FindDown<T>(child);
            if (deeper is not null) return deeper;
        }
        return null;
    }

    static ScrollViewer? AncestorScroll(DependencyObject d)
    {
        for (var up = VisualTreeHelper.GetParent(d); up is not null; up = VisualTreeHelper.GetParent(up))
            if (up is ScrollViewer sv) return sv;
        return null;
    }

    /// Starts a new chain on the cleared 2nd from whatever was dropped: a YouTube result, files, a link, a disk tile
    /// (materialized into the new chain) or blocks; a dropped chain opens on the 2nd instead. dryRun only names
    /// the outcome (the dev:droptest probe).
    string DropOnClearedStage(IDataObject data, bool dryRun = false)
    {
        var ytUrl = data.GetData("ytUrl") as string;
        // Checks run in this order, so a drag carrying several formats is judged by the first that
        // applies. A YouTube url wins over files, and any blockId wins over a link.
        var over = !string.IsNullOrEmpty(ytUrl) ? "youtube"
            : data.GetDataPresent(DataFormats.FileDrop) ? "files"
            : data.GetData("portalChainId") is long ? "chain"
            : data.GetData("blockId") is not long bid ? (TryGetDraggedUrl(data, out _) ? "link" : "nothing")
            : bid <= ChainHitIdBase ? "chain tile"
            : bid < 0 ? (_diskTileById.ContainsKey(bid) ? "disk file" : "made-up tile")
            : "blocks";
        if (over is "nothing" or "made-up tile") return "refused (" + over + ")";
        // The dry run ends here and changes nothing. A music drop is only described, because the
        // real drop of blocks never reaches this method's music path.
        if (dryRun) return over == "chain" || over == "chain tile" ? "opens that chain on the 2nd (as before)"
            : over == "blocks" && (data.GetData("blockIds") as long[] is { Length: > 1 } ids2 ? ids2 : [(long)data.GetData("blockId")!])
                .Select(_store.GetBlock).OfType<Block>().Any(b => IsPlayableSong(b) || b.Proc == PlaylistProc && PlaylistKind(b.Id) == "music")
                ? "music → a new music list on the 2nd (as before)" : "a new unsaved chain starts on the 2nd with the " + over;
        if (over == "chain") { LoadChainTileOnSecond((long)data.GetData("portalChainId")!); return "opened that chain on the 2nd"; }
        var cid = StartBlankDraftOnStage(over + " dropped on the cleared 2nd");
        // A failed draft stops before anything is added, so nothing lands in a chain that doesn't
        // exist.
        if (cid <= 0) { Status.Text = "⛓ Couldn't start a new chain on the 2nd — see the log."; return "failed: no draft"; }
        switch (over)
        {
            case "youtube":
                AddYouTubeToChain(cid, (string)data.GetData("ytUrl")!, data.GetData("ytTitle") as string ?? "YouTube video",
                    data.GetData("ytChannel") as string);
                break;
            case "files":
                if (data.GetData(DataFormats.FileDrop) is string[] paths) ImportFiles(paths, cid);
                break;
            case "link":
                if (TryGetDraggedUrl(data, out var url))
                    Dispatcher.BeginInvoke(() => AddLinkBlock(url, cid), DispatcherPriority.Background);
                break;
            case "disk file":
                MaterializeDiskTile((long)data.GetData("blockId")!, cid);
                // The materialized file is written to the store, so the chain is refreshed so it
                // shows.
                RefreshChainIfShown(cid);
                break;
            default: // blocks over the composition
                var ids = data.GetData("blockIds") as long[] is { Length: > 1 } jids ? jids : [(long)data.GetData("blockId")!];
                LandOnStageFront(ids);
                break;
        }
        Status.Text = "✎ A new chain started on the 2nd — drop more in, then press Save as… on its title to keep it.";
        return "a new unsaved chain " + cid + " started on the 2nd with the " + over;
    }

    void WireClearedStageDrop()
    {
        // A chain stage coming back into view re-draws the peek's line if its peek was left open.
        ActiveHost.IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true && _peekChain > 0) Dispatcher.BeginInvoke(() => LinkPeek(false, 0), DispatcherPriority.Loaded);
        };
        // The cleared second chain's empty panel is a drop target too: a drop there starts a new chain on the 2nd.
        StageEmptyPanel.AllowDrop = true;
        StageEmptyPanel.DragOver += (_, e) =>
        {
            // Copy is offered only while the 2nd is an unsaved stage (ChainId ≤ 0) that would
            // accept the data. Otherwise the drag stays refused.
            if (SecondHost.Content is ChainVM c && c.IsStage && c.ChainId <= 0 && DropAccepted(c, e.Data))
            { e.Effects = DragDropEffects.Copy; e.Handled = true; }
        };
        StageEmptyPanel.Drop += (_, e) =>
        {
            // The drop is handed to the chain's own card handler, so it follows the same path as a
            // drop on the card.
            if (SecondHost.Content is ChainVM { IsStage: true, ChainId: <= 0 }
                && NamedIn(SecondHost, "cardFrame") is FrameworkElement cardFrame)
                Chain_Drop(cardFrame, e);
        };
    }

    /// DEV hook: runs the search, then probes one tile of each kind on the 1st lane against the 1st, the 2nd and a
    /// cleared 2nd and logs the verdicts — nothing is actually dropped.
    async void DevDropTest(string words)
    {
        var wasBox = RecallBox.Text;
        try
        {
            if (words.Length >= 2)
            {
                RecallBox.Text = words;
                // Wait up to 50 × 150 ms (7.5 s) for the search to take the new words.
                for (var i = 0; i < 50 && !string.Equals(_transientSearch?.Trim(), words, StringComparison.OrdinalIgnoreCase); i++)
                    await Task.Delay(150);
                await Task.Delay(3500); // settle: lane matches fetched
            }
            var active = ActiveLane();
            if (active is null) { Log.Write("[dev] droptest: no 1st lane"); return; }
            var raw = active.Blocks.ToList();
            var kinds = new List<(string Kind, BlockVM? Sample)>
            {
                ("block", raw.FirstOrDefault(b => b.Source.Id > 0 && !b.IsPlaylist && !b.IsChainHit && b.ExpandedFrom == 0 && !IsPlayableSong(b.Source))),
                ("song", raw.FirstOrDefault(b => b.Source.Id > 0 && b.ExpandedFrom == 0 && IsPlayableSong(b.Source))),
                ("music list", raw.FirstOrDefault(b => b.IsPlaylist && b.Source.Id > 0)),
                ("chain tile", raw.FirstOrDefault(b => b.IsChainHit && !b.IsChainMore)),
                ("youtube", raw.FirstOrDefault(b => b.IsYouTubeHit)),
                ("disk file", raw.FirstOrDefault(b => b.Source.Id < 0 && _diskTileById.ContainsKey(b.Source.Id))),
                ("laid-out", raw.FirstOrDefault(b => b.ExpandedFrom != 0)),
            };
            var second = SecondHost.Content as ChainVM;
            // A fresh empty stage stands in for a cleared 2nd, so the probe doesn't depend on what
            // is really shown.
            var cleared = new ChainVM { IsStage = true };
            var refused = 0;
            foreach (var (kind, sample) in kinds)
            {
                if (sample is null) { Log.Write($"[dev] droptest · {kind,-10}: none on this search"); continue; }
                var data = DragDataFor(sample, false, null);
                var onFirst = DropAccepted(active, data);
                // The 2nd takes the drag if either its wrap or its chain accepts it.
                var onSecond = second is not null && (StageWrapTakes(data) || DropAccepted(second, data));
                var onCleared = StageWrapTakes(data) || DropAccepted(cleared, data);
                var outcome = DropOnClearedStage(data, true);
                if (!onCleared) refused++;
                Log.Write($"[dev] droptest · {kind,-10} \"{Trunc(sample.Source.Title, 40)}\": 1st {Verdict(onFirst)} · 2nd (\"{Trunc(second?.Title ?? "-", 40)}\") {Verdict(onSecond)} · cleared 2nd {Verdict(onCleared)} → {outcome}");
            }
            var ticked = raw.Where(b => b.Source.Id > 0 && !b.IsChainHit && !b.IsYouTubeHit && b.ExpandedFrom == 0 && !IsPlayableSong(b.Source) && !b.IsPlaylist)
                .Take(2).ToList();
            if (ticked.Count == 2)
            {
                var data = DragDataFor(ticked[0], true, ticked.Select(b => b.Source.Id).ToArray());
                Log.Write("[dev] droptest · ticked x2  : cleared 2nd " + Verdict(DropAccepted(cleared, data)) + " → " + DropOnClearedStage(data, true));
            }
            Log.Write("[dev] droptest · done — " + (refused == 0 ? "every kind found is taken by a cleared 2nd" : $"{refused} kind(s) REFUSED by a cleared 2nd"));
        }
        catch (Exception ex) { Log.Write("dev:droptest: " + ex.Message); }
        finally { if (words.Length >= 2) RecallBox.Text = wasBox ?? ""; }
    }

    /// Saves a picture of the whole window as peekshot.png in the data folder (a dev aid).
    void PeekShot()
    {
        try
        {
            if (RootGrid.ActualWidth < 2 || RootGrid.ActualHeight < 2) { Log.Write("[dev] peek · no picture: the panel isn't laid out"); return; }
            // 96 dpi gives one pixel per device-independent unit. Ceiling keeps a fractional edge
            // from being cut off.
            var rtb = new RenderTargetBitmap((int)Math.Ceiling(RootGrid.ActualWidth), (int)Math.Ceiling(RootGrid.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(RootGrid);
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(rtb));
            var png = Path.Combine(_store.DataDir, "peekshot.png");
            using (var fs = File.Create(png)) enc.Save(fs);
            Log.Write("[dev] peek · picture → " + png + " (" + rtb.PixelWidth + "×" + rtb.PixelHeight + ")");
        }
        catch (Exception ex) { Log.Write("[dev] peek · picture: " + ex.Message); }
    }

    /// Whether the 2nd's own wrap takes this drag: a chain always, blocks and YouTube results while a list is open on the 2nd.
    bool StageWrapTakes(IDataObject d) => d.GetDataPresent("chainId") || _secondPlaylistId > 0 && (d.GetDataPresent("blockId") || d.GetDataPresent("ytUrl"));

    /// True when any lower-cased word of the name is one of the keys.
    static bool MatchesCategory(string name, string[] keys)
    {
        foreach (var word in name.ToLowerInvariant().Split(_tokenSplit, StringSplitOptions.RemoveEmptyEntries))
            if (Array.IndexOf(keys, word) >= 0) return true;
        return false;
    }

    void WireChainPick()
    {
        // The open chooser follows the bar it hangs off: re-placed when the bar moves, re-sized when its reach changes.
        ViewedHost.LayoutUpdated += (_, _) =>
        {
            if (!_galleryOpen || _reachTarget <= 0) return;
            if (Math.Abs(BarBottom() - _overlayTop) > 0.5) PlaceOverlay();
            var reach = FullReach();
            var under = RootGrid.ActualHeight - _overlayTop - 8;
            // The chooser only shrinks to the space under the bar when that space is over 200.
            // Below that it keeps its full reach.
            if (under > 200) reach = Math.Min(reach, under);
            // Changes of 2px or less are ignored. This stops the size from ping-ponging, since
            // setting Height re-runs this same handler.
            if (Math.Abs(reach - _reachTarget) > 2)
            {
                _reachTarget = reach;
                ChainAccordionOverlay.BeginAnimation(FrameworkElement.HeightProperty, null); // an unfinished reveal would still animate the old height
                ChainAccordionOverlay.Height = reach;
            }
        };
        ChainPickChip.DragOver += (_, e) =>
        {
            // A dragged block opens the chooser so it can be dropped onto a chain.
            e.Effects = e.Data.GetDataPresent("blockId") ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            // The chooser opens only once per drag, not on every DragOver.
            if (e.Effects == DragDropEffects.Copy && !_galleryOpen) OpenChainPick(false);
        };
        ChainPickChip.Drop += (_, e) =>
        {
            e.Handled = true;
            if (!_galleryOpen) OpenChainPick(false);
        };
        // After first layout.
        Dispatcher.BeginInvoke(PaintChainPickCount, DispatcherPriority.Loaded);
    }

    /// The chooser's count, on the chip and on the accordion head.
    void PaintChainPickCount()
    {
        try
        {
            var n = AllPickRows().Count.ToString();
            ChainPickChip.Content = n;
            ChainAccordionCount.Text = n;
        }
        catch (Exception ex) { Log.Write("PaintChainPickCount: " + ex.Message); }
    }

    void SlotChainPick()
    {
        try
        {
            // PickSlot is the active lane's slot, so one pick chip serves whichever lane is shown.
            var slot = FindByTag(ActiveHost, "PickSlot") as Border;
            if (slot is null) return;
            // The chip is already in this slot, so moving it would only reparent it needlessly.
            if (ReferenceEquals(slot.Child, ChainPickChip)) return;
            // A WPF element can have only one logical parent, so the chip must be detached before
            // it joins the new slot.
            switch (ChainPickChip.Parent)
            {
                case Panel p: p.Children.Remove(ChainPickChip); break;
                case Border b: b.Child = null; break; // detach from wherever it was parked
            }
            slot.Child = ChainPickChip;
        }
        catch (Exception ex) { Log.Write("SlotChainPick: " + ex.Message); }
    }

    /// Re-homes the chip into the active lane's slot unless it already sits in a live one.
    void SlotChainPickIfDetached()
    {
        // A slot still counts as live only if it is loaded and connected to a PresentationSource,
        // i.e. still on screen.
        if (ChainPickChip.Parent is Border { Tag: "PickSlot" } cur && cur.IsLoaded
            && PresentationSource.FromVisual(cur) is not null) return;
        // Rate-limited: this can fire often while no slot is available.
        if ((DateTime.UtcNow - _pickSlotTry).TotalMilliseconds < 250) return;
        _pickSlotTry = DateTime.UtcNow;
        SlotChainPick();
    }

    void ChainPickChip_Click(object sender, RoutedEventArgs e)
    {
        if (_galleryOpen) CloseGallery(false);
        else OpenChainPick(false);
    }

    void ChainPickClose_Click(object sender, RoutedEventArgs e) => CloseGallery(false);

    void ChainAccordionHead_Click(object sender, MouseButtonEventArgs e)
    {
        if (_galleryOpen) CloseGallery(false);
        else OpenChainPick(false);
    }

    void ChainAccordionBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_galleryOpen) CloseGallery(false);
        else OpenChainPick(false);
    }
}
