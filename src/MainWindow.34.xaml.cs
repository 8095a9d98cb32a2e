/*
 * Keeps an unsaved draft of the chain shown on the "2nd" stage. Drops arrive through
 * TryDropOnStageDraft, which hands whole chains to JoinChainOnStage and blocks to
 * LandOnStageFront; both call EnsureStageDraft, move the new tiles to the front of the draft
 * chain's stored order, update the shared _draft record and call SaveDraftKey. The draft leaves by
 * one of three paths: SaveStageDraft makes a new chain from FlattenDraft's blocks,
 * SaveDraftIntoBase rewrites the chain the draft began as, and ConfirmLeaveDraft asks the user to
 * save or discard; each path ends in DropDraftRecords, which clears _draft and points other
 * references away from the draft chain. While _leavingDraft is set around these moves,
 * ConfirmLeaveDraft returns true at once. RestoreStageDraft rebuilds _draft from the
 * pipe-separated setting stored under StageDraftKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>
    /// Puts a whole chain at the front of the 2nd's draft, as its music list's tile or as a new
    /// portal tile. Returns false when the drop isn't taken, and true once it is, even when only a
    /// status is shown or the try block fails.
    /// </summary>
    private bool JoinChainOnStage(long chainId)
    {
        if (chainId <= 0 || _secondPlaylistId > 0 || _secondChainId <= 0 || _stageVeiled || IsUnsavedMusicChain(_secondChainId)) return false;
        // Dropping the chain already on the 2nd, or the draft's own base while the draft is shown,
        // changes nothing and only sets a status.
        if (chainId == _secondChainId || (_draft != null && chainId == _draft.Base && IsDraftChain(_secondChainId)))
        {
            Status.Text = "⛓ That's the chain on the 2nd already.";
            return true;
        }
        var chain = _store.GetChain(chainId);
        if (chain == null) return false;
        // Search-kind chains are drafts (RestoreStageDraft accepts only these, and
        // DropDraftRecords deletes them), so an unsaved draft can't be joined.
        if (chain.Kind == ChainKind.Search)
        {
            Status.Text = "✎ That's an unsaved draft — Save as… first.";
            return true;
        }
        var draftChain = EnsureStageDraft("a chain dropped in");
        if (!IsDraftChain(draftChain)) return false;
        // _draft is read after EnsureStageDraft so the later writes go to the record that call
        // left in place.
        var draft = _draft;
        try
        {
            long tileId;
            var name = ChainDisplayName(chain.Title);
            var order = _store.GetChainOrder(draftChain);
            var list = ListOwningChain(chainId);
            // A chain owned by a music list joins as that list's existing block, named after the
            // list, so no portal is written.
            if (list != null && PlaylistKind(list.Id) == "music")
            {
                tileId = list.Id;
                name = ListName(list.Title);
            }
            else
            {
                // A new portal changes the draft's stored order, so the order is read again after
                // it is added.
                var portal = _store.AddPortalBlock(draftChain, chainId, chain.Title);
                if (portal.Id <= 0)
                {
                    Log.Write("[draft] the portal tile wasn't written");
                    return true;
                }
                tileId = portal.Id;
                // Portals are recorded so DropDraftRecords can delete them and SaveDraftIntoBase
                // can expand them into their chain's blocks.
                draft.Portals.Add(portal.Id);
                order = _store.GetChainOrder(draftChain);
            }
            // The end of the stored order is the front of the lane, so Remove then Add moves the
            // tile there: order [5, 9, 12] with tile 9 becomes [5, 12, 9].
            order.Remove(tileId);
            order.Add(tileId);
            _store.SetChainOrder(draftChain, order);
            // A tile joined again is unhidden in both hidden records.
            draft.HiddenIds.Remove(tileId);
            draft.Hidden.RemoveAll(h => h.Item1 == tileId);
            NoteFront(draft, new long[] { tileId });
            draft.Joined.Add(name);
            SaveDraftKey();
            ClearTicksQuietly();
            RefreshSecondChain();
            ScrollSecondLaneHome(0);
            Log.Write($"[draft] ⛓ chain {chainId} \"{chain.Title}\" joined the 2nd's draft {draftChain} at the front as tile {tileId} — unsaved");
            Status.Text = "⛓ \"" + Trunc(name, 40) + "\" joined the front of the 2nd — click its » to lay its blocks out. Nothing is kept until you press Save as… on its title.";
        }
        catch (Exception ex) { Log.Write("[draft] join: " + ex.Message); }
        return true;
    }

    /// <summary>
    /// Decides whether a drag onto the 2nd's lane belongs to the draft; false leaves the drop to
    /// other handling. File drops and ytUrl drags are never taken here.
    /// </summary>
    private bool TryDropOnStageDraft(ChainVM vm, DragEventArgs e)
    {
        if (!vm.IsStage || vm.ChainId <= 0 || vm.ChainId != _secondChainId || IsUnsavedMusicChain(vm.ChainId)) return false;
        if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetData("ytUrl") is string { Length: > 0 }) return false;
        if (e.Data.GetData("portalChainId") is long portalChain)
        {
            JoinChainOnStage(portalChain);
            return true;
        }
        if (e.Data.GetData("blockId") is not long blockId) return false;
        // The blockIds group is used only when it has more than one id; otherwise the single
        // blockId stands alone.
        var group = e.Data.GetData("blockIds") is long[] ids && ids.Length > 1 ? ids : new long[] { blockId };
        // An id at or below ChainHitIdBase stands for a chain whose id is ChainHitIdBase minus the
        // id, so with base B the id B − 42 joins chain 42.
        if (group.Length == 1 && blockId <= ChainHitIdBase) return JoinChainOnStage(ChainHitIdBase - blockId);
        // Other negative ids in the group are refused.
        if (group.Any(id => id < 0 && id > ChainHitIdBase)) return false;
        // A drag with no known source (id 0 or below) counts as coming from the stage itself.
        bool fromStage = _dragSourceChainId <= 0 || _dragSourceChainId == _secondChainId || (_draft != null && _dragSourceChainId == _draft.Base);
        // A single block moved within the 2nd is a reorder and is left to other handling; it is
        // also taken off the draft's front list.
        if (group.Length == 1 && fromStage && _store.IsInChain(_secondChainId, blockId))
        {
            var draft = _draft;
            if (draft != null && IsDraftChain(_secondChainId) && draft.Front.Remove(blockId)) SaveDraftKey();
            return false;
        }
        return LandOnStageFront(group);
    }

    /// <summary>
    /// Moves a group of blocks to the front of the draft chain and returns true once the draft
    /// exists.
    /// </summary>
    private bool LandOnStageFront(long[] group)
    {
        var draftChain = EnsureStageDraft("a drop");
        if (!IsDraftChain(draftChain)) return false;
        var draft = _draft;
        var order = _store.GetChainOrder(draftChain);
        try
        {
            var land = new List<long>();
            // The group is walked in reverse, so group [a, b, c] gives land [c, b, a]; appended to
            // the order, a ends up frontmost and the lane reads a, b, c from the front.
            foreach (var id in Enumerable.Reverse(group))
            {
                if (id <= ChainHitIdBase)
                {
                    // A chain hit inside a group joins on its own, and the order is read again
                    // because the join rewrote it.
                    JoinChainOnStage(ChainHitIdBase - id);
                    order = _store.GetChainOrder(draftChain);
                    continue;
                }
                var block = _store.GetBlock(id);
                if (block == null) continue;
                // A dropped music list adds its list name to the draft's joined names once,
                // however often its id repeats.
                if (block.Proc == PlaylistProc && PlaylistKind(block.Id) == "music" && !land.Contains(block.Id)) draft.Joined.Add(ListName(block.Title));
                if (!land.Contains(id)) land.Add(id);
            }
            // When every id was a chain hit or a missing block, nothing more is written.
            if (land.Count == 0) return true;
            // Removing the landed ids before appending them moves blocks already in the draft
            // rather than duplicating them.
            order.RemoveAll(land.Contains);
            order.AddRange(land);
            _store.SetChainOrder(draftChain, order);
            foreach (var id in land) draft.HiddenIds.Remove(id);
            draft.Hidden.RemoveAll(h => land.Contains(h.Item1));
            NoteFront(draft, Enumerable.Reverse(land));
            SaveDraftKey();
            ClearTicksQuietly();
            RefreshSecondChain();
            ScrollSecondLaneHome(0);
            Log.Write($"[draft] {land.Count} block(s) dropped on the 2nd → the front of draft {draftChain} — unsaved (from chain {_dragSourceChainId})");
            var single = land.Count == 1 ? _store.GetBlock(land[0]) : null;
            Status.Text = single != null
                ? "\"" + Trunc(single.Title, 40) + "\" is at the front of the 2nd — nothing is kept until you press Save as… on its title."
                : $"{land.Count} blocks are at the front of the 2nd — nothing is kept until you press Save as… on its title.";
        }
        catch (Exception ex) { Log.Write("[draft] drop: " + ex.Message); }
        return true;
    }

    private void StageSaveAs_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Handled stops the routed click; the name box opens only when the VM asks for a name and
        // isn't already editing one.
        if ((sender as FrameworkElement)?.DataContext is ChainVM vm && vm.AsksName && !vm.NameEditing) OpenUnsavedNameBox(vm);
    }

    /// <summary>
    /// Lists the draft's blocks front-first. Ids of 0 or below are skipped, and blocks the store no
    /// longer has are dropped by OfType.
    /// </summary>
    private List<Block> FlattenDraft(StageDraft d)
    {
        var shown = new List<long>();
        var seen = new HashSet<long>();
        // chains starts with the draft chain and is shared by every FlattenWalk call.
        var chains = new HashSet<long> { d.Chain };
        // The visible lane is read first, and only when the 2nd is showing this draft. Expanded
        // items go through FlattenTake. Plain blocks and closed lists or portals go through
        // FlattenWalk. Open lists and portals are skipped, since their items appear as expanded
        // blocks.
        if (SecondHost.Content is ChainVM vm && vm.ChainId == d.Chain)
        {
            foreach (var b in vm.Blocks)
            {
                if (b.Source.Id <= 0) continue;
                if (b.ExpandedFrom != 0) FlattenTake(b.Source.Id, d, shown, seen);
                else if (!b.ListOpen || (!b.IsPortal && !b.IsPlaylist)) FlattenWalk(b.Source.Id, 0, chains, d, shown, seen);
            }
        }
        var order = _store.GetChainOrder(d.Chain);
        // Reversed so the walk starts at the front; ids already seen in the lane are not walked
        // again.
        order.Reverse();
        foreach (var id in order)
            if (!seen.Contains(id)) FlattenWalk(id, 0, chains, d, shown, seen);
        return shown.Select(id => _store.GetBlock(id)).OfType<Block>().ToList();
    }

    /// <summary>
    /// Saves the draft as a new chain and returns its id, or 0 when there is nothing to save or the
    /// save fails. The name loses ✎ marks and falls back to the suggested name, then to "New
    /// chain".
    /// </summary>
    private long SaveStageDraft(string name, bool open)
    {
        var draft = _draft;
        if (draft == null) return 0;
        name = name.Replace("✎", "").Trim();
        if (name.Length == 0) name = DraftSuggestedName();
        if (name.Length == 0) name = "New chain";
        try
        {
            var blocks = FlattenDraft(draft);
            if (blocks.Count == 0)
            {
                Status.Text = "✎ Nothing on the 2nd to save — drop something on it first.";
                return 0;
            }
            bool allSongs = blocks.All(IsPlayableSong);
            long newId;
            // When every block is a playable song, the save writes a music list: a 🎵-titled chain
            // and a Playlist block. The meta of that block lists the tracks in flatten order, for
            // example ids 7 and 3 give "@tracks=7,3". The list block is also linked to the chain
            // through a setting and filed on the MusicListsChain.
            if (allSongs)
            {
                var title = "🎵 " + name.Replace("🎵", "").Trim();
                // A title already in use is replaced by UniqueChainTitle's result.
                if (_store.FindChainByTitle(title).HasValue) title = UniqueChainTitle(title);
                var chain = _store.CreateChain(title, ChainKind.Topic);
                var listBlock = _store.AddBlock(new Block { Title = title, AppName = "Playlist", Proc = PlaylistProc, OcrText = "music list " + name, CreatedUtc = DateTime.UtcNow }, chain.Id);
                if (listBlock.Id <= 0)
                {
                    Log.Write("[draft] the new list's block wasn't written");
                    return 0;
                }
                _store.SetMeta(listBlock.Id, "@plkind=music\n@tracks=" + string.Join(",", blocks.Select(b => b.Id)));
                foreach (var b in blocks) _store.AddExistingToChain(chain.Id, b.Id);
                _store.SetSetting(MusicChainKey(listBlock.Id), chain.Id.ToString());
                var lists = _store.GetOrCreateChainByTitle(MusicListsChain);
                if (lists > 0 && !_store.IsInChain(lists, listBlock.Id)) _store.AddExistingToChain(lists, listBlock.Id);
                newId = chain.Id;
            }
            else
            {
                var title = _store.FindChainByTitle(name).HasValue ? UniqueChainTitle(name) : name;
                var chain = _store.CreateChain(title, ChainKind.Topic);
                var order = blocks.Select(b => b.Id).ToList();
                // Flatten order is front-first, and stored order puts the front at the end, so [a,
                // b, c] is stored as [c, b, a].
                order.Reverse();
                _store.SetChainOrder(chain.Id, order);
                foreach (var id in order) _store.ReindexFts(id, null);
                newId = chain.Id;
            }
            // The base name and whether the draft is on the 2nd are read before DropDraftRecords
            // clears the draft.
            var baseName = draft.BaseName;
            Log.Write($"[draft] Save as… \"{name}\" → new {(allSongs ? "music list" : "chain")} {newId}: {blocks.Count} block(s) from draft {draft.Chain} (began as chain {draft.Base}; {draft.HiddenIds.Count} hidden left out)");
            bool wasOnSecond = _secondChainId == draft.Chain;
            DropDraftRecords(draft, "saved as a new chain", newId);
            if (open)
            {
                // _leavingDraft makes ConfirmLeaveDraft let this move through without asking.
                _leavingDraft = true;
                try { OpenSecondChain(newId, 0, false); }
                finally { _leavingDraft = false; }
            }
            else if (wasOnSecond)
            {
                // Without opening it, the 2nd is pointed at the new chain and _stageSig is
                // cleared.
                _secondChainId = newId;
                _stageSig = null;
            }
            Reload(false);
            BuildTopicBar();
            Status.Text = $"✎ Saved — \"{Trunc(name, 40)}\" is a new chain with {blocks.Count} block{(blocks.Count == 1 ? "" : "s")}."
                + (baseName.Length > 0 ? " \"" + Trunc(baseName, 40) + "\" is exactly as it was." : "");
            return newId;
        }
        catch (Exception ex)
        {
            Log.Write("[draft] save: " + ex.Message);
            Status.Text = "✎ Couldn't save — see the log.";
            return 0;
        }
    }

    /// <summary>
    /// Rewrites the chain the draft began as from the draft's order and returns that chain's id, or
    /// 0 when there is no base or the save fails.
    /// </summary>
    private long SaveDraftIntoBase()
    {
        var d = _draft;
        if (d == null || d.Base <= 0 || _store.GetChain(d.Base) is not { } baseChain) return 0;
        try
        {
            var baseList = ListOwningChain(d.Base);
            bool musicBase = baseList != null && PlaylistKind(baseList.Id) == "music";
            // BaseOrder holds the base chain's order from when the draft began; only tiles not in
            // it are expanded below.
            var baseOrder = d.BaseOrder.ToHashSet();
            var oldOrder = _store.GetChainOrder(d.Base);
            var oldTracks = musicBase ? PlaylistTrackIds(baseList.Id) : new List<long>();
            var final = new List<long>();
            var seen = new HashSet<long>();
            // Take keeps only the first occurrence of each id.
            void Take(long id) { if (seen.Add(id)) final.Add(id); }
            foreach (var id in _store.GetChainOrder(d.Chain))
            {
                if (d.HiddenIds.Contains(id)) continue;
                // A portal added during the draft whose target is "chain:42" is replaced by chain
                // 42's blocks in stored order. Substring(6) yields "42", and nested portals inside
                // that chain are skipped.
                if (!baseOrder.Contains(id) && d.Portals.Contains(id) && _store.GetBlock(id) is { } portal
                    && (portal.Target?.StartsWith("chain:") ?? false) && long.TryParse(portal.Target.Substring(6), out var inner))
                {
                    foreach (var t in _store.GetChainOrder(inner))
                        if (_store.GetBlock(t) is { } tb && tb.Proc != "__portal__") Take(t);
                    continue;
                }
                // On a music base, a music list dropped in is replaced by its tracks, taken in
                // reverse of its track order; the base's own list block is never expanded.
                if (!baseOrder.Contains(id) && musicBase && id != baseList.Id
                    && _store.GetBlock(id) is { } lb && lb.Proc == PlaylistProc && PlaylistKind(lb.Id) == "music")
                {
                    foreach (var t in Enumerable.Reverse(PlaylistTrackIds(lb.Id))) Take(t);
                    continue;
                }
                Take(id);
            }
            // If the walk never reached the base's list block, the block is put back at the start
            // of the order.
            if (musicBase && !seen.Contains(baseList.Id)) final.Insert(0, baseList.Id);
            // The diff against the old order gives the blocks taken off, whose reminders are
            // retired before the order is written, and the added blocks, which are reindexed after
            // it.
            var takenOff = oldOrder.Where(id => !final.Contains(id)).ToList();
            var added = final.Where(id => !oldOrder.Contains(id)).ToList();
            RetireRemindersLeaving(d.Base, takenOff);
            _store.SetChainOrder(d.Base, final);
            foreach (var id in added) _store.ReindexFts(id, null);
            if (musicBase)
            {
                // The new play order is the final order reversed and filtered by
                // TrackFollowsOrder, followed by the old tracks TrackStaysOnList keeps.
                var kept = oldTracks.Where(id => TrackStaysOnList(id, oldOrder, final)).ToList();
                var tracks = Enumerable.Reverse(final).Where(id => TrackFollowsOrder(id, baseList)).ToList();
                WritePlaylistOrder(_store.GetBlock(baseList.Id) ?? baseList, tracks.Concat(kept).ToList());
            }
            var name = ChainDisplayName(baseChain.Title);
            Log.Write($"[draft] 💾 Save → into chain {d.Base} \"{baseChain.Title}\": {added.Count} added, {takenOff.Count} taken off ({final.Count} now){(musicBase ? $"; list {baseList.Id} play order follows" : "")}");
            // Held in locals for the undo closure, which restores the old order and the old track
            // list.
            var baseId = d.Base;
            var listBlock = baseList;
            DropDraftRecords(d, "saved into the chain it began as", baseId);
            _leavingDraft = true;
            try { OpenSecondChain(baseId, 0, false); }
            finally { _leavingDraft = false; }
            Reload(false);
            Status.Text = $"💾 Saved into \"{Trunc(name, 40)}\" — {added.Count} added, {takenOff.Count} taken off.";
            ShowUndoFor("Saved into " + name, () => UndoSaveIntoBase(baseId, oldOrder, listBlock, oldTracks, name));
            return baseId;
        }
        catch (Exception ex)
        {
            Log.Write("[draft] save into: " + ex.Message);
            Status.Text = "💾 Couldn't save — see the log.";
            return 0;
        }
    }

    private void StageSave_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is ChainVM vm && IsDraftChain(vm.ChainId)) SaveDraftIntoBase();
    }

    /// <summary>
    /// True only for the current draft when it has changes and its base is an existing Session or
    /// Topic chain; this picks the wording and button in ConfirmLeaveDraft.
    /// </summary>
    private bool DraftSavesInto(long chainId)
    {
        if (!(IsDraftChain(chainId) && _draft.Dirty && _draft.Base > 0)) return false;
        return _store.GetChain(_draft.Base) is { } b && (b.Kind == ChainKind.Session || b.Kind == ChainKind.Topic);
    }

    /// <summary>
    /// Forgets a draft and points every reference to its chain elsewhere. playerFollows defaults to
    /// -1, meaning follow the base: after a save as chain 88 the player follows 88, and with no
    /// argument and Base 0 it follows 0.
    /// </summary>
    private void DropDraftRecords(StageDraft d, string why, long playerFollows = -1)
    {
        // _draft is cleared only when d is still the current draft.
        if (ReferenceEquals(_draft, d)) _draft = null;
        long follows = playerFollows >= 0 ? playerFollows : d.Base;
        var mix = _mix;
        if (mix != null && !mix.Gone && mix.PlaysChain == d.Chain) mix.PlaysChain = follows;
        if (_playerFollowedChain == d.Chain) _playerFollowedChain = follows;
        // A site watch has no chain id 0 to follow, so it falls back to the captures chain.
        if (_siteWatchChainId == d.Chain) _siteWatchChainId = follows > 0 ? follows : _store.GetOrCreateCapturesChain().Id;
        if (_pinnedChainId == d.Chain)
        {
            _pinnedChainId = 0;
            _store.SetSetting("pinnedChainId", "0");
        }
        if (_favs.Remove(d.Chain)) { SaveFavourites(); BuildFavShelf(); }
        _history.RemoveAll(h => h is ChainHist ch && ch.Id == d.Chain);
        if (_tuckedChainId == d.Chain)
        {
            _tuckedChainId = 0;
            _tuckedName = "";
        }
        _openStageTiles.RemoveWhere(id => d.Portals.Contains(id));
        // The trail is walked backwards so RemoveAt never shifts entries still to check. Trail [A,
        // D, B, D] at position 3 loses both D entries and ends at position 1, on B.
        for (int i = _stageTrail.Count - 1; i >= 0; i--)
        {
            if (_stageTrail[i].IsPlaylist || _stageTrail[i].ChainId != d.Chain) continue;
            _stageTrail.RemoveAt(i);
            if (_stagePos >= i) _stagePos--;
        }
        // Removing entry 0 at position 0 leaves -1; the clamp keeps the position within -1 and the
        // last index.
        _stagePos = Math.Clamp(_stagePos, -1, _stageTrail.Count - 1);
        try
        {
            // Leftovers are the draft's ordered blocks plus hidden entries flagged true, minus its
            // portals. They are gathered before the chain is deleted.
            var leftovers = _store.GetChainOrder(d.Chain)
                .Concat(d.Hidden.Where(h => h.Item3).Select(h => h.Item1))
                .Distinct()
                .Where(id => !d.Portals.Contains(id))
                .ToList();
            // Only a Search-kind chain is deleted here, so a non-draft chain passed in keeps its
            // row.
            if (_store.GetChain(d.Chain) is { Kind: ChainKind.Search }) _store.DeleteChain(d.Chain);
            int portalsGone = d.Portals.Count > 0 ? _store.DeleteChainlessPortals(d.Portals.ToList()) : 0;
            int rehomed = 0;
            long today = 0;
            foreach (var id in leftovers)
            {
                // Blocks left in no chain are moved to the captures chain, which is fetched or
                // created at most once per call.
                if (_store.GetBlock(id) == null || _store.ChainsForBlocks(new long[] { id }).Count > 0) continue;
                if (today <= 0) today = _store.GetOrCreateCapturesChain().Id;
                _store.AddExistingToChain(today, id);
                rehomed++;
            }
            if (_store.GetSetting("stage:last") == d.Chain.ToString()) _store.SetSetting("stage:last", d.Base > 0 ? d.Base.ToString() : "");
            // The saved key is cleared only when no other draft has taken _draft's place.
            if (_draft == null) _store.SetSetting(StageDraftKey, "");
            Log.Write($"[draft] draft chain {d.Chain} gone ({why}) — {portalsGone} of its {d.Portals.Count} portal tile(s) with it"
                + (rehomed > 0 ? $", {rehomed} block(s) that were in no other chain → today's chain" : ""));
        }
        catch (Exception ex) { Log.Write("[draft] drop: " + ex.Message); }
    }

    /// <summary>
    /// Returns whether the 2nd may move to toChainId. standIn gives the chain to show in the
    /// draft's place: the base, or the chain a save produced. A draft with no changes is dropped
    /// without asking.
    /// </summary>
    private bool ConfirmLeaveDraft(long toChainId, out long standIn)
    {
        standIn = 0;
        var draft = _draft;
        if (draft == null || _leavingDraft || toChainId == draft.Chain) return true;
        standIn = draft.Base;
        // Dirty is recomputed before it is read.
        RefreshDraftDirty();
        if (!draft.Dirty)
        {
            DropDraftRecords(draft, "the 2nd moved on, nothing changed");
            return true;
        }
        var baseName = draft.BaseName.Length > 0 ? draft.BaseName : "the 2nd";
        int hidden = draft.HiddenIds.Count;
        // Builds the change summary; 2 hidden and 1 joined give "2 hidden, 1 chain dropped in".
        var parts = new[]
        {
            hidden > 0 ? $"{hidden} hidden" : "",
            draft.Joined.Count > 0 ? $"{draft.Joined.Count} chain{(draft.Joined.Count == 1 ? "" : "s")} dropped in" : ""
        };
        var changes = string.Join(", ", parts.Where(s => s.Length > 0));
        bool savesInto = DraftSavesInto(draft.Chain);
        var body = savesInto
            ? $"\"{baseName}\" has changes on the 2nd that aren't saved{(changes.Length > 0 ? " (" + changes + ")" : "")}.\n\nSave them into \"{baseName}\", or let them go? (To keep them as a NEW chain instead: Cancel, then Save as… on the 2nd's title.)"
            : $"\"{baseName}\" has changes on the 2nd that aren't saved{(changes.Length > 0 ? " (" + changes + ")" : "")}.\n\nSave them as a new chain called \"{DraftSuggestedName()}\" (rename it any time), or let them go? \"{baseName}\" itself is untouched either way.";
        var choice = ConfirmDialog.AskWithAlternate(this, "Save the changes on the 2nd?", body,
            savesInto ? "Save into \"" + Trunc(baseName, 22) + "\"" : "Save as new chain", "Discard changes", "✎", false);
        if (choice == ConfirmDialog.Choice.Cancel)
        {
            Log.Write("[draft] leave the 2nd → Cancel (the draft stays)");
            return false;
        }
        _leavingDraft = true;
        try
        {
            if (choice == ConfirmDialog.Choice.Primary && savesInto)
            {
                var saved = SaveDraftIntoBase();
                // A save that returns 0 keeps the draft and stops the move.
                if (saved <= 0)
                {
                    Log.Write("[draft] leave the 2nd → Save into didn't save — the draft stays");
                    return false;
                }
                standIn = saved;
            }
            else if (choice == ConfirmDialog.Choice.Primary)
            {
                var saved = SaveStageDraft(DraftSuggestedName(), false);
                if (saved <= 0)
                {
                    Log.Write("[draft] leave the 2nd → Save as… didn't save — the draft stays");
                    return false;
                }
                standIn = saved;
            }
            else
            {
                DropDraftRecords(draft, "Discard");
                Status.Text = "✎ Changes on the 2nd let go — \"" + Trunc(baseName, 40) + "\" is exactly as it was.";
            }
        }
        finally { _leavingDraft = false; }
        return true;
    }

    private void RestoreStageDraft()
    {
        try
        {
            var parts = (_store.GetSetting(StageDraftKey) ?? "").Split('|');
            if (parts.Length < 2 || !long.TryParse(parts[0], out var chainId) || chainId <= 0) return;
            var chain = _store.GetChain(chainId);
            // Only a Search-kind chain is restored; any other chain clears the key.
            if (chain == null || chain.Kind != ChainKind.Search)
            {
                _store.SetSetting(StageDraftKey, "");
                return;
            }
            // A base that no longer exists gives Base 0. The draft is then named from its own
            // title, except the "✎ New chain" title, which gives an empty name.
            long.TryParse(parts[1], out var baseId);
            var baseChain = baseId > 0 ? _store.GetChain(baseId) : null;
            var draft = new StageDraft
            {
                Chain = chainId,
                Base = baseChain != null ? baseId : 0,
                BaseName = baseChain != null ? ChainDisplayName(baseChain.Title) : chain.Title == "✎ New chain" ? "" : ChainDisplayName(chain.Title),
                BaseOrder = baseChain != null ? _store.GetChainOrder(baseId) : new List<long>()
            };
            if (parts.Length > 2)
                foreach (var s in parts[2].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (long.TryParse(s, out var id)) draft.Portals.Add(id);
            if (parts.Length > 3)
                foreach (var s in parts[3].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (long.TryParse(s, out var id)) draft.HiddenIds.Add(id);
            if (parts.Length > 4)
                draft.Joined.AddRange(parts[4].Split('\u001F', StringSplitOptions.RemoveEmptyEntries));
            if (parts.Length > 5)
                foreach (var s in parts[5].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (long.TryParse(s, out var id)) draft.Front.Add(id);
            if (parts.Length > 6)
                foreach (var s in parts[6].Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var bits = s.Split(':');
                    // Each hidden entry is id:position:flag, so "33:4:1" gives (33, 4, true).
                    if (bits.Length == 3 && long.TryParse(bits[0], out var id) && int.TryParse(bits[1], out var at))
                        draft.Hidden.Add((id, at, bits[2] == "1"));
                }
            _draft = draft;
            _store.SetSetting("stage:last", chainId.ToString());
            Log.Write($"[draft] the 2nd's unsaved draft {chainId} (began as chain {draft.Base}) is back from last time — {draft.HiddenIds.Count} hidden");
        }
        catch (Exception ex) { Log.Write("[draft] restore: " + ex.Message); }
    }
}
