/*
 * Handles list (playlist) tiles in a chain's lane. It takes songs laid out under a list off that
 * list, with undo, and hands each list a cached set of frozen ribbon brushes picked from its id.
 * It regroups a lane so every list tile is followed by the songs it leads into, and picks and
 * refreshes the art shown on list tiles. The data comes from `_store` and the Composer/Playlist
 * helpers. Lane changes are made in place on the `ChainVM` block collections, including the one
 * shown in `SecondHost`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// For each tile it looks up the list the tile was expanded from and records where the song sat
    /// in that list before removing it. The tile leaves its lane whenever that list still exists,
    /// even if the song was no longer on it.
    /// </summary>
    void TakeLaidSongsOff(List<BlockVM> tiles)
    {
        var taken = new List<(Block List, Block Song, int At)>();
        foreach (var tile in tiles)
        {
            var list = _store.GetBlock(tile.ExpandedFrom);
            if (list != null)
            {
                int idx = PlaylistTrackIds(list.Id).IndexOf(tile.Source.Id);
                if (idx >= 0) { TakeSongFromList(list, tile.Source.Id); taken.Add((list, tile.Source, idx)); }
                var holding = LaneHolding(tile);
                if (holding != null)
                {
                    holding.Blocks.Remove(tile);
                    holding.NotifyLaneChanged();
                    // If the second host is showing this lane, its signature is recomputed so it
                    // matches the lane after the removal.
                    if (ReferenceEquals(SecondHost.Content, holding)) _stageSig = StageSignature(holding);
                }
            }
        }
        // No undo is offered here, but any tiles already pulled from their lanes above stay
        // removed.
        if (taken.Count == 0) { Status.Text = "🎵 Those songs weren't on their chain anymore — nothing to take off."; return; }
        foreach (var t in taken) Log.Write($"[music] ✕ song {t.Song.Id} taken off list {t.List.Id} \"{t.List.Title}\" (laid out under it)");
        // One song is named with its list, for example "Song" off "List". Several songs give a
        // count, plus the list name when all share one list, otherwise "chains" (for example, "3
        // songs off their chains").
        string what = taken.Count == 1 ? $"\"{Trunc(CleanSong(taken[0].Song.Title), 40)}\" off \"{Trunc(ListName(taken[0].List.Title), 40)}\"" : $"{taken.Count} songs off their chain{(taken.Select(t => t.List.Id).Distinct().Count() == 1 ? " \"" + Trunc(ListName(taken[0].List.Title), 40) + "\"" : "s")}";
        ShowUndoFor("Took " + what, () =>
        {
            // Each index was recorded after earlier removals from the same list, so replaying in
            // reverse puts them back in step. Taking a (0) and then c (1) from [a,b,c] is undone
            // by c at 1, then a at 0.
            foreach (var t in (taken as IEnumerable<(Block List, Block Song, int At)>).Reverse()) AddSongToList(t.List, t.Song, t.At);
            Reload(false);
            Log.Write($"[music] ↶ {taken.Count} song(s) back on their list");
        });
    }
    /// <summary>
    /// Maps a list id onto a palette slot using its magnitude. With a palette of 8 colors, id 19
    /// and id -19 both give slot 3.
    /// </summary>
    static int ListColorSlot(long listId) => (int)(Math.Abs(listId) % ListRibbonColors.Length);
    static (System.Windows.Media.Brush Header, System.Windows.Media.Brush Tint, System.Windows.Media.Brush Stripe) ListRibbon(int slot)
    {
        // Folds any int, including negatives, into range. With 8 colors, -1 becomes 7.
        slot = ((slot % ListRibbonColors.Length) + ListRibbonColors.Length) % ListRibbonColors.Length;
        // Brushes are built once per slot and then shared by every tile using that slot.
        if (_ribbonCache.TryGetValue(slot, out var cached)) return cached;
        var c = ListRibbonColors[slot];
        // Linear blend: t=0 gives l, t=1 gives m, and 0.5 is halfway per channel.
        System.Windows.Media.Color Mix(System.Windows.Media.Color l, System.Windows.Media.Color m, double t)
            => System.Windows.Media.Color.FromRgb(
                (byte)(l.R + (m.R - l.R) * t), (byte)(l.G + (m.G - l.G) * t), (byte)(l.B + (m.B - l.B) * t));
        // Vertical gradient: 55% toward white at the top, the pure color at 45%, and 22% toward
        // black at the bottom.
        var header = new System.Windows.Media.LinearGradientBrush(new System.Windows.Media.GradientStopCollection
        {
            new(Mix(c, System.Windows.Media.Colors.White, 0.55), 0), new(c, 0.45), new(Mix(c, System.Windows.Media.Colors.Black, 0.22), 1)
        }, 90);
        // Transparent at both edges, rising to alpha 85 of the list color in the middle.
        var tint = new System.Windows.Media.LinearGradientBrush(new System.Windows.Media.GradientStopCollection
        {
            new(System.Windows.Media.Color.FromArgb(0, c.R, c.G, c.B), 0), new(System.Windows.Media.Color.FromArgb(85, c.R, c.G, c.B), 0.5),
            new(System.Windows.Media.Color.FromArgb(0, c.R, c.G, c.B), 1)
        }, 90);
        var stripe = new System.Windows.Media.SolidColorBrush(c);
        // Frozen brushes are immutable, which lets one cached instance be used across many tiles.
        header.Freeze(); tint.Freeze(); stripe.Freeze();
        return _ribbonCache[slot] = (header, tint, stripe);
    }
    /// <summary>
    /// Reorders the lane so each list tile is followed by the song tiles it leads into. It does
    /// nothing when the lane has no list tiles or is the music lists chain itself. Errors are
    /// logged instead of thrown.
    /// </summary>
    void GroupLaneByLists(ChainVM vm, long chainId, string chainTitle)
    {
        var lane = vm.Blocks;
        if (!lane.Any(b => b.IsPlaylist) || chainTitle == MusicListsChain) return;
        try
        {
            var lists = lane.Where(b => b.IsPlaylist).ToList();
            var tracks = new Dictionary<long, HashSet<long>>();
            // `TryAdd` means two tiles of the same list share one track set.
            foreach (var pl in lists) tracks.TryAdd(pl.Source.Id, PlaylistTrackIds(pl.Source.Id).ToHashSet());
            // A draft chain with a base counts as its base chain when matching lists to this
            // chain.
            long ownChain = IsDraftChain(chainId) && _draft.Base > 0 ? _draft.Base : chainId;
            var startList = lists.FirstOrDefault(b => Composer.FindAudioChain(b.Source.Id) == ownChain);
            // Tiles are claimed by reference, so two tiles of one list are tracked apart;
            // `claimedIds` tracks by id.
            var claimed = new HashSet<BlockVM>(ReferenceEqualityComparer.Instance);
            var claimedIds = new HashSet<long>();
            List<BlockVM> ListChain(BlockVM start)
            {
                var run = new List<BlockVM>(); var pendingMerges = new List<BlockVM>();
                claimed.Add(start); claimedIds.Add(start.Source.Id);
                var have = tracks[start.Source.Id];
                // An empty `nextId` means no segment to follow, which makes `nIdx` -1 below.
                string nextId = PlaylistSegTrack(start.Source.Id, have);
                bool grew = true;
                int guard = 0;
                // Bounds the passes to the number of lists plus two, so repeated growth cannot
                // loop forever.
                while (grew && guard++ < tracks.Count + 2)
                {
                    grew = false;
                    run.AddRange(PlaylistSongsOfAudio(start.Source.Id, nextId, have).Where(t => !claimedIds.Contains(t.Song.Id)).Select(t => new BlockVM(t.Song, "", this)));
                    foreach (var pl in lane.Where(b => b.IsPlaylist && !claimed.Contains(b) && !IsSelfKeptRound(b)))
                    {
                        var lt = tracks[pl.Source.Id];
                        var segs = PlaylistTrackIds(pl.Source.Id).Where(id => !lt.Contains(id)).ToList();
                        int nIdx = nextId.Length > 0 ? segs.IndexOf(long.Parse(nextId)) : -1;
                        var branchIn = Composer.AudioChainBranchesAt(ownChain, false);
                        // A merge is a list whose segment just before `nextId` is a branch point
                        // of this chain.
                        bool isMerge = nIdx > 0 && branchIn.Contains(segs[nIdx - 1]);
                        if ((nIdx == 0 || isMerge) && Composer.FindAudioChain(pl.Source.Id) == ownChain && !run.Any(i => i.Source.Id == pl.Source.Id))
                        {
                            claimed.Add(pl);
                            run.AddRange(PlaylistSongsOf(pl.Source.Id, segs, lt).Where(t => !claimedIds.Contains(t.Song.Id)).Select(t => new BlockVM(t.Song, "", this)));
                            have = lt; nextId = PlaylistSegTrack(pl.Source.Id, have); grew = true;
                        }
                        // Merging lists are appended only after the loop ends, so their songs come
                        // after the main run.
                        if (isMerge) pendingMerges.Add(pl);
                    }
                    foreach (var song in run.Where(t => !t.SelfTile).Select(t => t.Source).ToList())
                    {
                        foreach (var pl in lane.Where(b => b.IsPlaylist && !run.Contains(b) && IsPlaylist(b.Source.Id)))
                        {
                            var lids = PlaylistTrackIds(pl.Source.Id).ToList();
                            int at = lids.IndexOf(song.Id);
                            // Skips lists that lack the song or start with it.
                            if (at <= 0) continue;
                            string lead = PlaylistEntryTrack(pl.Source.Id);
                            // A mid-list song counts when the segment reached through it equals
                            // the list's entry track. A last song needs at least two earlier
                            // tracks, a branch point just before it, and the entry track among
                            // earlier prefixes.
                            bool own = at < lids.Count - 1
                                ? PlaylistSegTrack(pl.Source.Id, lids[..(at + 1)].ToHashSet()) == lead
                                : at >= 2 && Composer.AudioChainBranchesAt(ownChain, false).Contains(lids[^2])
                                && PlaylistTrackIds(pl.Source.Id).Take(lids.Count - 2).Select((x, i) => PlaylistSegTrack(pl.Source.Id, lids[..(i + 1)].ToHashSet())).Contains(lead);
                            if (!own) continue;
                            var tile = new BlockVM(song, "", this);
                            var before = run.Count;
                            // A list's last song goes before the run's final tile (at 0 for an
                            // empty run); other songs are appended.
                            if (at == lids.Count - 1) run.Insert(Math.Max(run.Count - 1, 0), tile); else run.Add(tile);
                            MarkPlayableCopyOrigin(run, before, pl.Source, at);
                        }
                    }
                }
                foreach (var pl in pendingMerges) { claimed.Add(pl); run.AddRange(PlaylistSongsOf(pl.Source.Id, tracks[pl.Source.Id]).Where(t => !claimedIds.Contains(t.Song.Id)).Select(t => new BlockVM(t.Song, "", this))); }
                return run;
            }
            // Runs for the other lists are built before the start list's, and `claimed` is shared,
            // so lists taken by an earlier run are not joined again later.
            var others = lists.Where(b => !ReferenceEquals(b, startList)).Select(b => (L: b, Run: ListChain(b))).ToList();
            List<BlockVM> startRun = startList != null ? ListChain(startList) : new List<BlockVM>();
            // If the start list yields nothing while another list does, a music start list is
            // marked to show as its own tile.
            if (startList != null && startRun.Count == 0) { if (others.Any(o => o.Run.Count > 0) && PlaylistKind(startList.Source.Id) == "music") startList.SelfTile = true; }
            // lay each other list right after the part of the first list it hangs off, not at the far end
            if (startList != null)
            {
                var at = PlaylistTrackIds(startList.Source.Id).Select((id, ix) => (id, ix)).GroupBy(t => t.id).ToDictionary(g => g.Key, g => g.First().ix);
                // Sorts runs by the earliest start-list position of any of their songs. Songs at 5
                // and 2 give key 2. Runs with songs off that list sort just before empty runs,
                // which go last.
                others = others.OrderBy(o => o.Run.Count == 0 ? int.MaxValue : o.Run.Min(s => at.TryGetValue(s.Source.Id, out var i) ? i : int.MaxValue - 1)).ToList();
            }
            var result = new List<BlockVM>(lane.Count);
            if (startList != null) { result.Add(startList); result.AddRange(startRun); }
            foreach (var (l, run) in others) { result.Add(l); result.AddRange(run); }
            // Plain tiles not claimed keep their original order at the end.
            result.AddRange(lane.Where(b => !b.IsPlaylist && !claimedIds.Contains(b.Source.Id)));
            // Song tiles in `result` are new objects, so a count mismatch means songs were
            // duplicated or dropped, and the lane is kept as is.
            if (result.Count != lane.Count) { Log.Write($"[lane] list groups: {result.Count} ≠ {lane.Count} tiles on chain {chainId} — left as it was"); return; }
            var taken = new HashSet<int>();
            if (startList != null) ClaimSlots(startList, startRun);
            foreach (var (l, run) in others) ClaimSlots(l, run);
            // Contents are replaced in place so the same collection stays bound.
            lane.Clear(); lane.AddRange(result);
        }
        catch (Exception ex) { Log.Write("[lane] list groups: " + ex.Message); }
    }
    (string Path, int N) PlaylistTileArt(long plId)
    {
        try
        {
            // Returns the first existing screenshot path and the track count. It gives (null, 0)
            // for an empty list or an error.
            var meta = _store.GetMeta(plId) ?? "";
            var ids = TrackIdsOf(meta);
            if (ids.Count == 0) return (null, 0);
            int pick = 0;
            // The last `@track=` line wins and is clamped to a valid index: `@track=9` with 4 ids
            // picks 3.
            foreach (var ln in meta.Split('\n')) if (ln.StartsWith("@track=") && int.TryParse(ln[7..], out var t)) pick = Math.Clamp(t, 0, ids.Count - 1);
            // the chosen tile first, then the rest from that point on around the round
            var order = ids.Skip(pick).Concat(ids.Take(pick)).Distinct().Take(LibMaxSuggestions).ToList();
            var blocks = _store.GetBlocksByIds(order).ToDictionary(b => b.Id);
            foreach (var id in order)
                if (blocks.TryGetValue(id, out var b) && !string.IsNullOrEmpty(b.ScreenshotPath) && System.IO.File.Exists(b.ScreenshotPath))
                    return (b.ScreenshotPath, ids.Count);
            // nothing in the list has art yet — have the first couple of tracks fetch theirs
            EnsureTrackArt(order.Take(2).Select(id => blocks.GetValueOrDefault(id)).OfType<Block>().Where(IsPlayableSong));
            // The count is still returned without art, so the tile can show how many tracks it
            // holds.
            return (null, ids.Count);
        }
        catch (Exception ex) { Log.Write($"[music] list tile art {plId}: {ex.Message}"); return (null, 0); }
    }

    // repaint a list's tiles at once instead of waiting on a refresh
    void RefreshListTiles(long plId)
    {
        try
        {
            // Covers every chain's lane and then the lane in `SecondHost`; any failure is ignored.
            foreach (var b in _chains.SelectMany(c => c.Blocks).Where(b => b.Source.Id == plId && b.IsPlaylist)) b.RefreshPlaylistArt();
            if (SecondHost.Content is ChainVM shc)
                foreach (var b in shc.Blocks.Where(b => b.Source.Id == plId && b.IsPlaylist)) b.RefreshPlaylistArt();
        }
        catch { }
    }
}
