using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall
{
    public partial class MainWindow : System.Windows.Window
    {
        // ===== Lists ===================================================
        // An opened list's songs spread out below its tile in the lane, each row wearing
        // the list's ribbon. Folding takes the rows away again; songs that belong to the
        // list stay tucked behind its tile.

        // Fold an open list: its laid-out rows leave the lane, songs it gathered go back
        // where they came from, and the songs that belong to it are tucked. Returns the
        // ids tucked.
        private System.Collections.Generic.HashSet<long> FoldList(ChainVM lane, BlockVM tile, System.Collections.Generic.HashSet<long> only = null)
        {
            var pl = tile.Source.Id;

            var gathered = new System.Collections.Generic.HashSet<long>();
            // Songs the list gathered from the lane go back first.
            var put = _gathered.Remove(tile, out var got) ? got : new System.Collections.Generic.List<Gathered>();
            // By reference, never by id — the same track elsewhere on the lane is another tile.
            var inSight = new System.Collections.Generic.HashSet<BlockVM>(
                put.Where(x => !x.Tucked).Select(x => x.Vm), System.Collections.Generic.ReferenceEqualityComparer.Instance);
            // A selected song of the list loses its selection as the list folds.
            var lit = lane.Blocks.Where(b => b.IsSelected && !inSight.Contains(b)
                && (b.ExpandedFrom == pl || (b.GroupId == pl && !b.IsPlaylist))).ToList();
            // Selection changes are made with the music tick muted, so clearing several rows
            // doesn't set off a tick for each one. The selection bar is then refreshed once.
            if (lit.Count > 0)
            {
                _musicTickMuted = true;
                try { foreach (var b in lit) b.IsSelected = false; }
                finally { _musicTickMuted = false; }
                UpdateSelectionBar();
            }
            // Rows laid out by this list are thrown away outright. Gathered tiles are not laid-out
            // rows, so PutBack returns them to the lane instead.
            lane.Blocks.RemoveAll(b => b.ExpandedFrom == pl);
            PutBack(lane, put);
            // When only is given, just those ids are tucked again. The rest of the list's songs
            // keep showing.
            foreach (var b in lane.Blocks)
                if (b.GroupId == pl && !b.IsPlaylist && (only == null || only.Contains(b.Source.Id)))
                { b.Tucked = true; gathered.Add(b.Source.Id); }
            // The ribbon is cleared along with the group, so the next open picks a free colour
            // again.
            tile.ListOpen = false; tile.GroupId = 0;
            tile.GroupEdge = tile.GroupHalo = tile.GroupCore = null;
            return gathered;
        }

        // Lay a list's songs below it, gathering the free tiles on the lane that are on
        // the list, capped at ListOpenCap new rows. Returns how many rows follow the list.
        private int LayOpenList(ChainVM lane, BlockVM tile, Block pl, out int held, bool take = false, bool remember = true)
        {
            held = 0;
            _tookFrom.Clear();
            var all = lane.Blocks;
            // A tile that is not on this lane lays nothing.
            if (all.IndexOf(tile) < 0) return 0;
            var hidden = HiddenOnLane(lane);
            var songs = ReadPlaylist(pl).tracks.Where(t => !hidden.Contains(t.Id)).ToList();
            var onList = songs.Select(t => t.Id).ToHashSet();
            // Taking folds other holders of the songs, and that can move tiles, so the tile's
            // index is read only after this and checked again.
            if (take) foreach (var h in HoldersOf(lane, tile, songs.Take(ListOpenCap).Select(t => t.Id).ToHashSet()))
                    FoldHolder(lane, h, remember);
            var at = all.IndexOf(tile);
            if (at < 0) return 0;
            var after = at + 1;
            while (after < all.Count && all[after].GroupId == pl.Id && !all[after].IsPlaylist) after++;
            var old = all.Skip(at + 1).Take(after - at - 1).ToList();
            foreach (var b in old) b.Tucked = false;
            var have = old.Select(b => b.Source.Id).ToHashSet();
            var lifted = new System.Collections.Generic.HashSet<BlockVM>(old, System.Collections.Generic.ReferenceEqualityComparer.Instance);
            var gather = new System.Collections.Generic.Dictionary<long, BlockVM>();
            // Only tiles that are free can be gathered: not the tile itself, not its old rows, not
            // a list, not laid out by a list, and either ungrouped or tucked. The first such tile
            // for each id wins.
            foreach (var b in all)
                if (!ReferenceEquals(b, tile) && !lifted.Contains(b) && !b.IsPlaylist
                    && b.ExpandedFrom == 0 && (b.GroupId == 0 || b.Tucked) && onList.Contains(b.Source.Id))
                    gather.TryAdd(b.Source.Id, b);
            // Every tile on the lane counts as already placed except the exact tile picked to be
            // gathered, so a song already showing elsewhere never gets a second row, while a
            // gathered song still gets its row.
            have.UnionWith(all.Where(b => !gather.TryGetValue(b.Source.Id, out var z) || !ReferenceEquals(z, b))
                .Select(b => b.Source.Id));
            // HashSet.Add returns false for an id already seen, so this both drops songs already
            // on the lane and drops a duplicate song within the list itself.
            var fresh = songs.Where(t => have.Add(t.Id)).ToList();
            // The cap applies only to new rows; rows already following the tile are kept. With 30
            // fresh songs and a cap of 20, 20 rows are laid and held comes back as 10.
            if (fresh.Count > ListOpenCap) { held = fresh.Count - ListOpenCap; fresh = fresh.Take(ListOpenCap).ToList(); }

            var count = old.Count + fresh.Count;
            if (count == 0) return 0;
            // Lift has to run while the gathered tile is still at its old place, before it is
            // removed from the lane, so that PutBack can later return it there.
            var taken = fresh.Where(t => gather.ContainsKey(t.Id)).Select(t => Lift(lane, gather[t.Id])).ToList();
            foreach (var g in taken) all.Remove(g.Vm);
            var rows = fresh.Select(t => gather.TryGetValue(t.Id, out var got)
                ? got
                : new BlockVM(t) { ExpandedFrom = pl.Id, OnSecondStage = tile.OnSecondStage }).ToList();
            foreach (var vm in rows) vm.Tucked = false;
            // The tile's index is looked up again here because removing the gathered tiles above
            // may have shifted it.
            all.InsertRange(all.IndexOf(tile) + 1 + old.Count, rows);
            if (taken.Count > 0)
                _gathered[tile] = _gathered.TryGetValue(tile, out var prior)
                    ? prior.Concat(taken).ToList() : taken;
            // The old rows are added only after the insert so they are not inserted twice, yet
            // they still get the list's ribbon below.
            rows.InsertRange(0, old);
            // Free slot: the list's own colour slot, or failing that the next spectrum
            // slot none of the other groups on the lane wear.
            if (tile.GroupEdge == null)
            {
                // These are the colours worn by other groups; this list's own followers are left
                // out of the set.
                var guests = all.Where(b => b.GroupEdge != null && b.GroupId != pl.Id)
                    .Select(b => b.GroupEdge).ToHashSet();
                int s = ListColorSlot(pl.Id);
                // At most one pass over the palette. If every colour is already worn by another
                // group, the loop ends back on the list's own slot and that colour is shared.
                for (int g = 0; g < ListRibbonColors.Length && guests.Contains(ListRibbon(s).Stripe); g++, s = (s + 1) % ListRibbonColors.Length) { }
                (tile.GroupCore, tile.GroupHalo, tile.GroupEdge) = ListRibbon(s);
                tile.GroupId = pl.Id;
            }
            foreach (var vm in rows)
            {
                vm.GroupId = pl.Id;
                vm.GroupCore = tile.GroupCore; vm.GroupHalo = tile.GroupHalo; vm.GroupEdge = tile.GroupEdge;
            }
            tile.ListOpen = true;
            return count;
        }

        // After a lane is built: lists folded with songs tucked fold again, lists left
        // open lay their rows again, and a ribboned list with followers reads open.
        private void ApplyOpenLists(ChainVM vm)
        {
            // Search lanes, unsaved lanes and lanes with no list tiles have nothing to restore.
            if (vm.ChainId <= 0 || vm.IsSearch || !vm.Blocks.Any(b => b.IsPlaylist)) return;
            try
            {
                var lists = vm.Blocks.Where(b => b.IsPlaylist).ToList();
                var folded = new System.Collections.Generic.HashSet<BlockVM>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
                foreach (var tile in lists)
                {
                    var key = (vm.ChainId, tile.Source.Id);
                    if (!_tuckedLists.TryGetValue(key, out var hid)) continue;
                    // A list stays folded only while none of its songs outside the tucked set sit
                    // on the lane. Anything else showing under it means the saved fold no longer
                    // fits, so the record is dropped.
                    if (!vm.Blocks.Any(b => b.GroupId == tile.Source.Id && !b.IsPlaylist && !hid.Contains(b.Source.Id)))
                    { FoldList(vm, tile, hid); folded.Add(tile); }
                    else _tuckedLists.Remove(key);
                }
                // This runs as a second pass so that lists folded in the first pass are not laid
                // open again in the same rebuild.
                foreach (var tile in lists)
                {
                    if (folded.Contains(tile)) continue;
                    var key = (vm.ChainId, tile.Source.Id);
                    if (_openLists.Contains(key))
                    {
                        var pl = _store.GetBlock(tile.Source.Id);
                        // A list that lays no rows at all, because it is empty or every song is
                        // hidden, is taken off the open set, so it does not stay recorded as open.
                        if (pl != null && LayOpenList(vm, tile, pl, out _) == 0) _openLists.Remove(key);
                    }
                    else if (tile.GroupEdge != null && vm.Blocks.Any(b => !ReferenceEquals(b, tile) && b.GroupId == tile.Source.Id))
                        tile.ListOpen = true;
                }
            }
            catch (Exception ex) { Log.Write("[music] open lists: " + ex.Message); }
        }

        // `dev:listshot <chain> <list id>` — the list's tile opened, with the tile before
        // it and the rows after it, drawn off screen to a PNG.
        private void DevListShot(string args)
        {
            string[] f = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 2 || !long.TryParse(f[0], out long chainId) || !long.TryParse(f[1], out long listId))
            { Log.Write("[dev] listshot: which chain and list? dev:listshot <chain> <list>"); return; }
            try
            {
                var vm = BuildChainVM(chainId, null);
                var tile = vm?.Blocks.FirstOrDefault(b => b.Source.Id == listId && b.IsPlaylist);
                Block pl = vm != null && tile != null ? _store.GetBlock(listId) : null;
                if (vm == null || tile == null || pl == null)
                { Log.Write($"[dev] listshot: no list {listId} on chain {chainId}"); return; }
                if (!tile.ListOpen) LayOpenList(vm, tile, pl, out _);
                // When the tile is first on the lane the index is 0, and Max keeps the start from
                // going below zero. The window is the tile before, the tile itself and up to five
                // rows after.
                var blocks = vm.FilteredBlocks; int i = blocks.IndexOf(tile);
                var part = blocks.Skip(Math.Max(0, i - 1)).Take(7).ToList();
                var path = DrawTilesOffScreen(part, "listshot.png");
                Log.Write($"[dev] listshot → {path}: " + string.Join(" ", part.Select(b =>
                    (b.ListOpen ? "»" : b.ArrowIn ? "›" : b.LinkedToPrev ? "═" : " ")
                    + (b.IsPlaylist ? "[🎵" : "[") + Trunc(b.Source.Title, 12) + "]")));
            }
            catch (Exception ex) { Log.Write("dev:listshot: " + ex.Message); }
        }

        // `dev:listtake <chain> <list A> <list B>` — A opens, then B opens taking its
        // songs from the lane, and the log tells what moved. B folded must read like A's
        // and B's own folds. Then B folds and reopens the way a click records it, and the
        // lane is compared with a fresh rebuild. Nothing stays open.
        private void DevListTake(string args)
        {
            string[] f = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 3 || !long.TryParse(f[0], out long chainId)
                || !long.TryParse(f[1], out long aId) || !long.TryParse(f[2], out long bId))
            { Log.Write("[dev] listtake: dev:listtake <chain> <listA> <listB>"); return; }
            // What was open before the probe — put back whatever the clicks made.
            var keepLists = _openLists.ToList();
            // The tucked sets are copied one by one, because the probe's FoldList results replace
            // the entries and the originals are put back afterwards.
            var keepHoles = _tuckedLists.ToDictionary(k => k.Key, k => k.Value.ToHashSet());
            string Ids(ChainVM x) => string.Join(" ", x.FilteredBlocks.Select(b =>
                (b.ListOpen ? "»" : "") + (b.IsPlaylist ? "🎵" : "") + b.Source.Id));
            int Follow(ChainVM x, BlockVM h) => x.FilteredBlocks.Count(b => !ReferenceEquals(b, h) && b.GroupId == h.Source.Id);
            // The lane built fresh, with A's and B's tiles on it.
            (ChainVM vm, BlockVM A, BlockVM B) Baseline()
            {
                var lane = BuildChainVM(chainId, null);
                return (lane, lane?.Blocks.FirstOrDefault(b => b.Source.Id == aId && b.IsPlaylist),
                    lane?.Blocks.FirstOrDefault(b => b.Source.Id == bId && b.IsPlaylist));
            }
            // Open songs and stage-two openers come back too.
            var keepSongs = _openChainTiles.ToList();
            var keepStage = _openStageTiles.ToList();
            try
            {
                var (vm, tile, other) = Baseline();
                Block pa = vm != null && tile != null && other != null ? _store.GetBlock(aId) : null;
                Block pb = vm != null && tile != null && other != null ? _store.GetBlock(bId) : null;
                if (vm == null || tile == null || other == null || pa == null || pb == null)
                { Log.Write($"[dev] listtake: chain {chainId} doesn't hold both lists {aId} and {bId}"); return; }
                Log.Write("[dev] listtake · built: " + Ids(vm));

                // A opens, then B opens and takes its songs.
                if (!tile.ListOpen) LayOpenList(vm, tile, pa, out _, true, false);
                Log.Write($"[dev] listtake · A \"{pa.Title}\" open={tile.ListOpen}, {Follow(vm, tile)} follow it · {Ids(vm)}");
                if (other.ListOpen) FoldList(vm, other);
                int took = LayOpenList(vm, other, pb, out _, true, false);
                var keep = TookFrom();
                var placed = vm.FilteredBlocks.Select(b => b.Source.Id).ToList();
                Log.Write($"[dev] listtake · B \"{pb.Title}\" laid {took}: open={other.ListOpen}, {Follow(vm, other)} follow it (its list holds {ReadPlaylist(pb).tracks.Count})"
                    + $" · took from [{string.Join(", ", keep)}] · A open={tile.ListOpen}, {Follow(vm, tile)} follow it · no song twice: {placed.Count == placed.Distinct().Count()} · {Ids(vm)}");
                // B folded must read as A's and B's own folds leave the lane.
                FoldList(vm, other);
                string folded = Ids(vm);
                // Each check starts from a fresh build, so what one phase did does not carry into
                // the next.
                var (a1, t1, o1) = Baseline();
                if (!t1.ListOpen) LayOpenList(a1, t1, pa, out _, true, false);
                FoldList(a1, t1); if (o1.ListOpen) FoldList(a1, o1);
                string back = Ids(a1);
                Log.Write($"[dev] listtake · B folded — the lane reads as A's and B's own folds leave it: {folded == back}" + (folded == back ? "" : " · B: " + folded + " · A: " + back));

                // B folds and reopens as a click records it, then a rebuild must show the same.
                var (b1, t2, o2) = Baseline();
                if (!t2.ListOpen) LayOpenList(b1, t2, pa, out _, true, true);
                if (o2.ListOpen)
                {
                    var tucked = FoldList(b1, o2);
                    _tuckedLists[(chainId, bId)] = tucked;
                    _openLists.Remove((chainId, bId));
                }
                if (LayOpenList(b1, o2, pb, out _, true, true) > 0)
                {
                    _tuckedLists.Remove((chainId, bId));
                    _openLists.Add((chainId, bId));
                }
                // _tookFrom is cleared before the rebuild so that the fresh lane does not read a
                // leftover move.
                _tookFrom.Clear();
                string clicks = Ids(b1);
                string rebuilt = Ids(Baseline().vm);
                Log.Write($"[dev] listtake · a rebuild after the clicks shows what they left: {rebuilt == clicks}" + (rebuilt == clicks ? "" : " · clicks: " + clicks + " · rebuild: " + rebuilt));
            }
            catch (Exception ex) { Log.Write("dev:listtake: " + ex.Message); }
            finally
            {
                _openLists.Clear(); _openLists.UnionWith(keepLists);
                _tuckedLists.Clear();
                foreach (var (k, v) in keepHoles) _tuckedLists[k] = v;
                _openChainTiles.Clear(); _openChainTiles.UnionWith(keepSongs);
                _openStageTiles.Clear(); _openStageTiles.UnionWith(keepStage);
                _tookFrom.Clear();
                // Gathered entries for tiles that have gone from the lane are dropped, so the
                // probe's throwaway lanes don't stay in _gathered.
                foreach (var b in _gathered.Keys.Where(b => BlockVM.Gone.Contains(b)).ToList())
                    _gathered.Remove(b);
            }
        }

        // Draw tiles in a row off screen with the lane's own template and save them as a
        // PNG in the data folder; returns the path and the picture's size.
        private string DrawTilesOffScreen(System.Collections.Generic.IList<BlockVM> part, string fileName, Action<Border> probe = null)
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var container = new System.Windows.Style(typeof(ContentPresenter));
            // The lane's own z order is kept, so tiles that overlap are drawn in the same order as
            // on screen.
            container.Setters.Add(new Setter(Panel.ZIndexProperty, new Binding("LaneZ")));
            var items = new ItemsControl
            {
                ItemTemplate = (DataTemplate)FindResource("BlockTemplate"),
                ItemsPanel = new ItemsPanelTemplate(panel),
                ItemContainerStyle = container,
                ItemsSource = part,
            };
            var frame = new Border
            {
                Background = TryFindResource("Bg") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.WhiteSmoke,
                Padding = new Thickness(24),
                Child = items,
            };
            // The frame is measured with unbounded space, so the picture takes the row's natural
            // width, which can be any size, and is never clipped.
            frame.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            frame.Arrange(new Rect(frame.DesiredSize));
            frame.UpdateLayout();
            // The probe sees the laid-out frame before it is drawn.
            probe?.Invoke(frame);
            int w = (int)Math.Ceiling(frame.ActualWidth);
            int h = (int)Math.Ceiling(frame.ActualHeight);
            // The picture is drawn at 96 DPI, so one pixel matches one device-independent unit.
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(frame);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            string path = System.IO.Path.Combine(_store.DataDir, fileName);
            using (var fs = File.Create(path)) png.Save(fs);
            return $"{path} ({w}×{h})";
        }

        // The open list a song tile rides under — laid out by it or gathered into it —
        // or 0.
        private long ListItRides(BlockVM vm)
        {
            // Only a positive ExpandedFrom names a list; any other non-zero value rides under
            // nothing.
            if (vm.ExpandedFrom != 0) return vm.ExpandedFrom > 0 ? vm.ExpandedFrom : 0;
            if (vm.GroupId <= 0) return 0;
            // A gathered tile rides under a list only while that list is open and holds this exact
            // tile by reference, not just the same song id.
            foreach (var (tile, got) in _gathered)
                if (tile.IsPlaylist && tile.ListOpen && tile.Source.Id == vm.GroupId
                    && got.Any(g => ReferenceEquals(g.Vm, vm)))
                    return tile.Source.Id;
            return 0;
        }

        // A click on a song under its list plays the list from that song.
        private void PlaySongInList(BlockVM vm)
        {
            var pl = _store.GetBlock(ListItRides(vm));
            if (pl == null || PlaylistKind(pl.Id) != "music")
            { Status.Text = "🎵 That chain isn't here anymore — its songs stay in your memory."; return; }
            // The list is read again from the store, because a tile can outlive a change made to
            // the list.
            if (!PlaylistTrackIds(pl.Id).Contains(vm.Source.Id))
            {
                Status.Text = $"🎵 \"{Trunc(CleanSong(vm.Source.Title), 40)}\" isn't on \"{Trunc(ListName(pl.Title), 40)}\" anymore — click its tile twice to see it as it is now.";
                Log.Write($"[music] ▶ song {vm.Source.Id} clicked under list {pl.Id} — no longer on it (a stale tile)");
                return;
            }
            if (!IsPlayableSong(vm.Source)) { Status.Text = "🎵 That one can't play."; return; }
            try
            {
                var song = vm.Source;
                PlayListFromSong(pl, song);
                // When this list is the one loaded in the player, the count comes from the
                // player's queue. Otherwise the list is read from the store.
                int count = _musicBlock?.Id == pl.Id ? _musicTracks.Count : PlaylistTrackIds(pl.Id).Count;
                bool sounds = Current()?.Id == song.Id && CanPlayNow(song);
                Log.Write($"[music] ▶ song {song.Id} clicked under its list → \"{pl.Title}\" on the player from it, {count} song(s){(sounds ? "" : " — it can't sound (LoadTrack said why)")}");
                if (sounds)
                    Status.Text = $"▶ \"{Trunc(CleanSong(song.Title), 40)}\" — playing \"{Trunc(ListName(pl.Title), 40)}\" from here · {count} song{(count == 1 ? "" : "s")}.";
            }
            catch (Exception ex) { Log.Write("[music] song under its list: " + ex.Message); }
        }

    }
}
