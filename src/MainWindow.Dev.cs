using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace Recall;

public partial class MainWindow
{
    // ─────────────────────── 🛠 Dev.cs — (split out of MainWindow.cs)

    // ───────────────── dev driver — "dev:draft <cmd>" (token-gated, docs/agentic-pilot.md)
    async Task<string> DraftDev(string args)
    {
        var parts = args.Trim().Split(' ', 2);
        string cmd = parts[0].ToLowerInvariant(), rest = parts.Length > 1 ? parts[1].Trim() : "";
        // Tokens that are not positive numbers are dropped. With no valid id, FirstOrDefault gives
        // 0, and the lookups that follow report "not on the 2nd" or "no chain 0".
        long[] Ids() => rest.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, out long v) ? v : 0).Where(v => v > 0).ToArray();
        switch (cmd)
        {
            // join a chain onto the 2nd / land blocks at its front — the gestures' own routes, typed
            case "join": { long[] ids = Ids(); return ids.Length > 0 ? $"join {ids[0]} → {JoinChainOnStage(ids[0])}" : "join which chain?"; }
            case "land": { long[] ids = Ids(); return ids.Length > 0 ? $"land [{string.Join(",", ids)}] → {LandOnStageFront(ids)}" : "land which blocks?"; }
            case "hide":
            {   // hide one block off the 2nd — the × pill's path, typed (docs/the-2nd-stage.md)
                long id = Ids().FirstOrDefault();
                var vm0 = SecondHost.Content as ChainVM;
                var bv = vm0?.Blocks.FirstOrDefault(b => !b.IsStructural && b.Source.Id == id);
                if (bv == null) return $"hide: block {id} isn't on the 2nd";
                return $"hide {id} → {await HideOnStage(bv)}";
            }
            case "undo": UndoLastHide(); break;
            // fmm — delete portal tiles of deleted chains (the FK cure's other half)
            case "sweepportals":
                return $"sweepportals [{rest}] → {_store.DeleteChainlessPortals(Ids())} chainless portal tile(s) gone";
            // fmm — ONLY the throwaway test chains (titled "(delete me)"), and ONLY
            // when every block of the chain is alive in another chain — nothing but
            // the chain dies. Empty from the start = trivially safe.
            case "deltest":
            {
                long id = Ids().FirstOrDefault();
                var ch = _store.GetChain(id);
                if (ch == null || !ch.Title.Contains("(delete me)")) return $"deltest: chain {id} isn't a \"(delete me)\" test chain";
                var order = _store.GetChainOrder(id);
                // A block counts as stranded when no other chain holds it, leaving out search
                // chains, the portal bench and unsaved chains. A single stranded block keeps the
                // whole chain alive. An empty chain has nothing stranded, so it passes.
                int stranded = order.Count(m => _store.ChainsForBlocks(new[] { m }).Count(c => c.Item1.Id != id && c.Item1.Kind != ChainKind.Search && c.Item1.Id != Store.PortalBenchId && !IsUnsavedChain(c.Item1.Id)) == 0);
                if (stranded > 0) return $"deltest: {stranded} block(s) of chain {id} live nowhere else — left alone";
                // kkt — a song drop lives ON the list; deleting the chain would strand a listed
                // song's (unique, play-orphan) list entry. Reverse: delete the LIST — its songs
                // stay in the trunk, only the throwaway ROW goes. (how the 2026-07-18 tests die.)
                var ownerL = ListOwningChain(id);
                // When a music list owns the chain, the list is deleted instead of the chain. The
                // chain deletion below is then skipped entirely.
                if (ownerL != null) { DeleteMusicLists(new List<Block> { ownerL }, false); return $"deltest: music list {ownerL.Id} / chain {id} deleted (songs kept)"; }
                // Portals pointing at the chain go first, so no tile is left aiming at a chain
                // that no longer exists.
                _store.DeletePortalsTo(id);
                _store.DeleteChain(id);                 // block_chain rows go by FK ON DELETE CASCADE
                // If the deleted chain was on the 2nd, the stage is reset and rebuilt before the
                // reload.
                if (_secondChainId == id) { _secondChainId = 0; EnsureSecondStage(); }
                Reload();
                return $"deltest: chain {id} \"{ch.Title}\" deleted — {order.Count} block(s), every one still in another chain";
            }
            // ege — the user tapping a chain tile on the Bench, driven for real.
            case "load":
            {
                long id = Ids().FirstOrDefault();
                if (_store.GetChain(id) == null) return $"load: no chain {id}";
                OpenSecondChain(id);
                break;
            }
            // sbx — the user TAPPING a pill (open or close a chain or a list on the 2nd), driven for real.
            case "open":
            {
                long id = Ids().FirstOrDefault();
                var vm0 = SecondHost.Content as ChainVM;
                var bv = vm0?.Blocks.FirstOrDefault(b => !b.IsStructural && b.Source.Id == id);
                if (bv == null) return $"open: block {id} isn't on the 2nd";
                return $"open {id} → {(bv.IsPlaylist ? ToggleListOpen(bv) : ToggleChainOpen(bv))}";
            }
            case "save":
                return _draft != null ? $"save → chain {SaveStageDraft(rest.Length > 0 ? rest : DraftSuggestedName(), open: true)}" : "save: no draft on the 2nd";

            // docs/the-2nd-stage.md — SAVE INTO, dispatchable the way every gesture is (PIL-004).
            case "saveinto":
                return _draft != null ? $"saveinto → chain {SaveDraftIntoBase()} (↶ Undo on the foot bar)" : "saveinto: no draft on the 2nd";

            // docs/the-2nd-stage.md — UNDO THE SAVE, dispatchable (PIL-004).
            case "undosave":
            {
                // The pending undo is cleared before it runs, so a re-entrant or repeated
                // "undosave" cannot run it twice.
                var u = _pendingUndo;
                if (u != null) { _pendingUndo = null; u(); return "undosave → ran"; }
                return "undosave: nothing to undo";
            }
            // capture-ceiling's filer, dispatchable (PIL-004) — the one door that
            // touches the reversible, so it answers to "dev:draft unfile <chainId>
            // <id,id…>" (plan only) · "… go" (act: snapshot first, then off) ·
            // "… undo" (the membership goes back from what it left).
            case "unfile": return await UnfileDev(rest);
            case "discard":
                // The base id is read before the draft records are dropped. The _leavingDraft flag
                // is raised only around reopening the base and is lowered even if opening throws.
                if (_draft is { } dd) { var baseId = dd.Base; DropDraftRecords(dd, "Discard (dev)"); if (baseId > 0) { _leavingDraft = true; try { OpenSecondChain(baseId); } finally { _leavingDraft = false; } } }
                else return "discard: no draft on the 2nd";
                break;
        }
        var d = _draft;
        if (d == null) return $"no draft — the 2nd holds chain {_secondChainId} \"{_store.GetChain(_secondChainId)?.Title}\"";
        // Dirty state is recomputed here, so the readout below reflects the current state rather
        // than the state at the last rebuild.
        RefreshDraftDirty();   // the agent's dump readout is answered now, not on the next rebuild
        var showing = SecondHost.Content as ChainVM;
        // The block dump is shown only when the stage's view model belongs to the draft chain, and
        // it is capped at 14 blocks.
        string shows = showing != null && showing.ChainId == d.Chain
            ? string.Join(" ", showing.Blocks.Take(14)
                .Select(b => (b.ExpandCoinVis == Visibility.Visible ? "»" : "") + (b.ExpandedFrom != 0 ? "·" : "") + "[" + Trunc(b.Source.Title, 14) + "#" + b.Source.Id + "]"))
            : "(the 2nd isn't showing it)";
        return $"draft {d.Chain} (began as {d.Base} \"{d.BaseName}\") · on the 2nd {_secondChainId == d.Chain} · {_store.GetChainOrder(d.Chain).Count} member(s) · "
            + $"hidden {d.HiddenIds.Count} (↶ {d.Hidden.Count}) · joined [{string.Join(" + ", d.Joined)}] · dirty {d.Dirty} · Save as… {SaveOfferedFor(d.Chain)} · "
            + $"name \"{DraftSuggestedName()}\" · base still {_store.GetChainOrder(d.Base).Count} · shows: {shows}";
    }

    /// <summary>capture-ceiling: takes a named subset of a chain's MEMBERS off it — only
    /// those still filed in another saved chain, after a snapshot, write-after-read-checked,
    /// and undoable. A dry run unless "go" is given; no block is ever deleted.</summary>
    async Task<string> UnfileDev(string args)
    {
        // unfile <chainId> undo — the membership goes back, in its kept order.
        string[] w = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length < 2 || !long.TryParse(w[0], out long cid) || _store.GetChain(cid) is not { } ch)
            return "unfile <chain> <id,id…> [go] | unfile <chain> undo";
        string undoKey = "unfile:undo:" + cid;
        var order = _store.GetChainOrder(cid);
        if (w[1].Equals("undo", StringComparison.OrdinalIgnoreCase))
        {
            // Only positive ids whose block still exists are restored. A block deleted since the
            // unfile is left out of the order.
            var kept = (_store.GetSetting(undoKey) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => long.TryParse(s, out long v) ? v : 0).Where(v => v > 0 && _store.GetBlock(v) != null).ToList();
            if (kept.Count == 0) return $"unfile undo: nothing kept for chain {cid}";
            // The kept order comes back first. A member added since the unfile is appended at the
            // end, so the undo never drops it.
            foreach (var m in order) if (!kept.Contains(m)) kept.Add(m);   // a member added since stays on
            _store.SetChainOrder(cid, kept);
            // Clearing the key makes a second undo answer "nothing kept" instead of applying the
            // old order again.
            _store.SetSetting(undoKey, "");
            RefreshChainIfShown(cid);
            Log.Write($"[unfile] ↶ chain {cid} \"{ch.Title}\": {order.Count} → {kept.Count} member(s), back as it was");
            return $"unfile undo: chain {cid} back to {kept.Count} member(s)";
        }
        var ids = w[1].Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, out long v) ? v : 0).Where(v => v > 0).Distinct().ToList();
        bool go = w.Length > 2 && w[2].Equals("go", StringComparison.OrdinalIgnoreCase);
        var take = new List<long>();
        Log.Write($"[unfile] {(go ? "GO" : "dry run")} — chain {cid} \"{ch.Title}\", {order.Count} member(s), stored order: {string.Join(",", order)}");
        foreach (long id in ids)
        {
            var b = _store.GetBlock(id);
            if (b == null || !order.Contains(id)) { Log.Write($"[unfile]   {id}: not in chain {cid} — skipped"); continue; }
            var other = _store.ChainsForBlocks(new[] { id })
                .Where(c => c.Item1.Id != cid && c.Item1.Kind != ChainKind.Search && !IsUnsavedChain(c.Item1.Id)).ToList();
            // A block found in no other saved chain is never taken. This keeps a block from ending
            // up in no chain at all.
            if (other.Count == 0) { Log.Write($"[unfile]   {id} \"{Trunc(b.Title, 50)}\": in no other saved chain — LEFT, never homeless"); continue; }
            take.Add(id);
            Log.Write($"[unfile]   {id} \"{Trunc(b.Title, 50)}\" → comes off; still in {string.Join(", ", other.Select(c => $"{c.Item1.Id} \"{Trunc(c.Item1.Title, 30)}\""))}");
        }
        // The dry run returns before any snapshot or write. The counts come from the plan alone;
        // for example, 10 members with 3 takeable reads 10 → 7.
        if (!go) return $"DRY RUN — chain {cid} \"{ch.Title}\": {take.Count} of {ids.Count} would come off ({order.Count} → {order.Count - take.Count}); see [unfile] in the log; add \"go\" to do it";
        if (take.Count == 0) return "unfile: nothing to take off";

        // snapshot first — no snapshot, no change.
        string? snap = await Task.Run(() => AutoBackup.SnapshotNow(_store, "unfile-" + cid));
        if (snap == null) return "unfile: the vault snapshot failed — nothing changed";
        // The order is read again after the awaited snapshot. If anything moved during the await,
        // nothing is written, and the snapshot is the only side effect.
        if (!_store.GetChainOrder(cid).SequenceEqual(order))   // write-after-read: the author may be in it now
            return "unfile: the chain changed meanwhile — nothing changed; run it again";
        // The full prior order is written before the removal, so undo has it even if the removal
        // fails partway. Each "go" overwrites the previous undo for this chain.
        _store.SetSetting(undoKey, string.Join(",", order));
        _store.RemoveBlocksFromChain(cid, take);
        RefreshChainIfShown(cid);
        int n = _store.GetChainOrder(cid).Count;
        Log.Write($"[unfile] chain {cid} \"{ch.Title}\": {order.Count} → {n} member(s) — [{string.Join(",", take)}] off it, no block deleted; snapshot {snap}; ↶ \"dev:draft unfile {cid} undo\"");
        return $"unfile: {take.Count} off chain {cid} ({order.Count} → {n}); snapshot taken; undo = \"dev:draft unfile {cid} undo\"";
    }

    /// <summary>An OPEN chain's tile comes back OPEN after the stage is rebuilt: each
    /// portal tile remembered as open is laid open again; one that lays nothing is
    /// forgotten.</summary>
    void ApplyOpenStageTiles(ChainVM vm)
    {
        if (_openStageTiles.Count == 0) return;
        try
        {
            // The matching portals are collected first. Forgetting a tile then cannot change the
            // filter while the walk is still running.
            foreach (var portal in vm.Blocks.Where(b => b.IsPortal && _openStageTiles.Contains(b.Source.Id)).ToList())
            {
                // A return of 0 means nothing was laid open, so the tile is dropped from the open
                // set. Otherwise it would be retried on every rebuild.
                if (LayOpenChainTile(vm, portal,
                        out int rw, out int rh, false) == 0)
                    _openStageTiles.Remove(portal.Source.Id);
            }
        }
        catch (Exception ex) { Log.Write("[draft] open tiles: " + ex.Message); }
    }

    // ── Navigation: the compass behind the browser ────────────────────────
    // The stage is a browser the user is driving, so it gets the two verbs
    // a browser has. Entering a chain or a playlist is a stop on the trail;
    // a new stop cuts whatever lay forward of where you stood, the same stop
    // twice in a row is kept once, and the trail holds at most 40 stops.
    // A stop whose chain or playlist is gone is dropped as it's walked.

    void RecordStageStop(long chainId, long focusId = 0) => RecordStageStop(new StageStop(chainId, 0, focusId));

    void RecordStagePlaylistStop(long playlistId) => RecordStageStop(new StageStop(0, playlistId, 0));

    void RecordStageStop(StageStop stop)
    {
        // While a walk is opening a stop, _stageNavigating is set, so back and forward never
        // record their own stops.
        if (_stageNavigating || (stop.ChainId <= 0 && stop.PlaylistId <= 0)) return;
        // A repeat of the current stop only refreshes the buttons. The forward road is kept.
        if (_stagePos >= 0 && _stagePos < _stageTrail.Count && _stageTrail[_stagePos].SameTarget(stop))
        { UpdateStageNav(); return; }
        if (_stagePos < _stageTrail.Count - 1)   // a new stop cuts the forward road
            _stageTrail.RemoveRange(_stagePos + 1, _stageTrail.Count - _stagePos - 1);
        _stageTrail.Add(stop);
        _stagePos = _stageTrail.Count - 1;
        // Past 40 stops the oldest is dropped. The position shifts down by one so it still points
        // at the stop just added.
        if (_stageTrail.Count > 40) { _stageTrail.RemoveAt(0); _stagePos--; }
        UpdateStageNav();
    }

    void StageBack_Click(object sender, RoutedEventArgs e) => WalkStage(-1);

    void StageFwd_Click(object sender, RoutedEventArgs e) => WalkStage(1);

    void WalkStage(int step)
    {
        int to = _stagePos + step;
        if (to < 0 || to >= _stageTrail.Count) return;
        var stop = _stageTrail[to];
        bool alive = stop.IsPlaylist ? _store.GetBlock(stop.PlaylistId)?.Proc == PlaylistProc : _store.GetChain(stop.ChainId) != null;
        if (!alive)
        {   // gone since — drop the stop and walk on past it
            _stageTrail.RemoveAt(to);
            // Removing a stop at or before the current position shifts the current stop down one.
            // With step −1 the walk then retries from the new, lower position.
            if (to <= _stagePos) _stagePos--;
            UpdateStageNav();
            // The recursion ends when the index runs out of bounds or a stop is alive. Each dead
            // stop removes one entry, so the recursion terminates.
            WalkStage(step);
            return;
        }
        _stagePos = to;
        // The flag is held only for the open call and cleared in finally, so a throw cannot leave
        // recording switched off.
        _stageNavigating = true;
        try
        {
            if (stop.IsPlaylist) OpenPlaylistBench(_store.GetBlock(stop.PlaylistId));
            else OpenSecondChain(stop.ChainId, stop.FocusId);
        }
        finally { _stageNavigating = false; }
        UpdateStageNav();
        Log.Write($"[stagenav] {(step < 0 ? "back" : "forward")} → {(stop.IsPlaylist ? $"playlist {stop.PlaylistId}" : $"chain {stop.ChainId}")} ({_stagePos + 1}/{_stageTrail.Count})");
    }

    void UpdateStageNav()
    {
        bool back = _stagePos > 0, fwd = _stagePos >= 0 && _stagePos < _stageTrail.Count - 1;
        StageBackBtn.IsEnabled = back;
        StageFwdBtn.IsEnabled = fwd;
        // When both buttons are fully faded, only IsEnabled is updated. Animating here would bring
        // hidden buttons back into view.
        if (StageBackBtn.Opacity <= 0.05 && StageFwdBtn.Opacity <= 0.05) return;   // hidden — ShowStageNav brings them in
        var dur = TimeSpan.FromMilliseconds(140);
        StageBackBtn.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(back ? 1 : ScoutFloor, dur));
        StageFwdBtn.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(fwd ? 1 : ScoutFloor, dur));
    }

    void ShowStageNav(bool on)
    {
        double back = on ? (_stagePos > 0 ? 1 : ScoutFloor) : 0;
        double fwd = on ? (_stagePos >= 0 && _stagePos < _stageTrail.Count - 1 ? 1 : ScoutFloor) : 0;
        var dur = TimeSpan.FromMilliseconds(on ? 260 : 120);
        // The fade-in waits 820 ms. Hiding starts at once.
        var delay = on ? TimeSpan.FromMilliseconds(820) : TimeSpan.Zero;
        StageBackBtn.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(StageBackBtn.Opacity, back, dur) { BeginTime = delay });
        StageFwdBtn.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(StageFwdBtn.Opacity, fwd, dur) { BeginTime = delay });
        // Once the delayed fade-in is queued, the idle pass settles the opacity against the
        // trail's current state.
        if (on) Dispatcher.BeginInvoke(new Action(UpdateStageNav), DispatcherPriority.ApplicationIdle);
    }

    // ───────────────────────── stand-up pass — captions of photos shot turned
    /// <summary>Walks the captioned photos in batches: marks the upright ones and re-sees
    /// the ones shot turned, as far as the quota and a free eye allow. When none are
    /// left the pass is finished; when some are still owed, a new lap starts the next day.</summary>
    async Task StandUpOldCaptionsAsync(int quota, bool turbo)
    {
        try
        {
            // A finished pass is never walked again.
            if (_store.GetSetting(StandUpDoneKey) == "1") return;
            long after = long.TryParse(_store.GetSetting(StandUpCursorKey), out var c) ? c : 0L;
            var batch = await OffUi(s => s.CaptionedPhotosToStandUp(after, turbo ? 60 : LibMaxSuggestions));
            if (batch.Count == 0)
            {
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                // At most one new lap starts per day. Photos still owed after a lap wait for the
                // next day.
                if (_store.GetSetting(StandUpLapKey) == today) return;   // a caption that can't stand waits for tomorrow
                // A full scan from 0 counts what is still owed. Zero marks the pass as done for
                // good.
                int defer = await OffUi(s => s.CaptionedPhotosToStandUp(0, 1_000_000).Count);
                if (defer == 0)
                {
                    _store.SetSetting(StandUpDoneKey, "1");
                    Log.Write("Deep Look 📐: every caption written before 2.10.442 is checked — the stand-up pass is finished");
                }
                else
                {
                    _store.SetSetting(StandUpLapKey, today);
                    _store.SetSetting(StandUpCursorKey, "0");
                    Log.Write($"Deep Look 📐: {defer:N0} caption(s) still owed (file not readable, or the eye didn't answer) — a new lap from the start");
                }
                return;
            }
            var upright = new List<long>();
            int turned = 0, reseen = 0;
            foreach (var pf in batch)
            {
                // Rotation is read off the UI thread. A negative value means unknown.
                int deg = await Task.Run(() => PhotoUpright.DegreesOrUnknown(pf.Path));
                // The cursor moves past an unreadable photo without marking it. It stays owed and
                // is seen again on the next lap.
                if (deg < 0) { after = pf.Id; continue; }        // unreadable — no mark, keeps deferring
                if (deg == 0) { upright.Add(pf.Id); after = pf.Id; continue; }
                turned++;
                // When the quota is used up or the engine is busy, the loop stops before moving
                // the cursor. This turned photo is then the first one tried next time.
                if (quota <= 0 || _asking || AskCooldown() || App.MediaBusy) break;   // mid-shot: hand over
                quota--;
                if (await ReseeStandingAsync(pf, deg)) reseen++;
                after = pf.Id;
            }
            // Upright marks are written once per batch, after the loop, including when it broke
            // early.
            if (upright.Count > 0) await OffUi(s => { s.ScanMarkUpright(upright); return 0; });
            _store.SetSetting(StandUpCursorKey, after.ToString());
            if (reseen > 0)
                Log.Write($"Deep Look 📐: checked {batch.Count} caption(s) — {upright.Count} upright, {turned} shot sideways, {reseen} re-seen standing up");
        }
        catch (Exception ex) { Log.Write("Deep Look 📐: " + ex.Message); }
    }

    /// <summary>One photo, seen the right way up — stands, then replaces. Nothing
    /// is removed anywhere first: if the eye comes back empty the old words stay
    /// and the file waits for the next lap. The new words reach the file's record,
    /// the blocks that carry the old caption, their embeddings, and the
    /// picture-index strike.</summary>
    async Task<bool> ReseeStandingAsync(Store.ScanFile pf, int deg)
    {
        AskEngine.FullThrottle = DigestTurbo();
        AskEngine.TameServer();
        byte[]? png = await Task.Run(() => ShotCrypto.DecryptFile(pf.Path));
        if (png == null) { Log.Write("Deep Look 📐: \"" + pf.Name + "\" unreadable — its old caption stays"); return false; }
        var cap = await AskEngine.SeeAsync(png, AskEngine.LibVisionModel);
        if (string.IsNullOrWhiteSpace(cap))
        { Log.Write("Deep Look 📐: \"" + pf.Name + "\" — the eye returned nothing; its old caption stays"); return false; }
        // the text tail is kept under the fresh words, and the old caption goes
        // to the log for recovery.
        var prior = await OffUi(s => s.ScanContent(pf.Id)) ?? "";
        // Everything from the text separator onward is kept under the new caption. With no
        // separator, only the new words remain.
        int at = prior.IndexOf("  ·  txt: ", StringComparison.Ordinal);
        string tail = at >= 0 ? prior.Substring(at) : "";
        // The old caption is logged before any write, so it can be recovered if the replacement
        // goes wrong.
        Log.Write($"Deep Look 📐: \"{pf.Name}\" was shot turned {deg}° — OLD caption (for recovery): {Store.CaptionOf(prior)}");
        string merged = "👁 " + cap + tail;
        float[]? capVec = null;
        // An embedding failure only loses the vector. The caption is still written, with a null
        // vector.
        try { if (_embed.Available) capVec = await Task.Run(() => _embed.Embed(pf.Name + "  " + merged)); }
        catch (Exception ex) { Log.Write("Deep Look 📐 embed: " + ex.Message); }
        var (changed, struck) = await OffUi(s =>
        {
            s.ScanSetContent(pf.Id, pf.Name, merged, capVec);
            // The file record is set before the block captions are matched against the prior text.
            // The replace returns the changed blocks and the picture entries to strike.
            return s.ReplaceSeenCaption(pf.Path, prior, merged);
        });
        int reembedded = 0;
        if (_embed.Available)
            foreach (var (id, text) in changed)
            {
                var vec = await Task.Run(() => _embed.Embed(text));
                // A null vector leaves that block's old embedding in place and is not counted as
                // re-embedded.
                if (vec != null) { _store.SetEmbedding(id, vec); reembedded++; }
            }
        StrikeFromPicIndex(struck);
        Log.Write($"Deep Look 📐: \"{pf.Name}\" → {cap}" + (changed.Count > 0
            ? $" ({changed.Count} block(s) carry the new words, {reembedded} re-embedded{(struck.Count > 0 ? $", {struck.Count} picture vector(s) to redo" : "")})"
            : ""));
        return true;
    }

    /// <summary>
    /// dev:standup &lt;blockId&gt; — runs the re-see route end to end on one block's photo:
    /// reads the turn its file says it was shot at, then re-sees it standing up and
    /// replaces what the eye wrote.
    /// </summary>
    async void DevStandUp(long blockId)
    {
        try
        {
            var b = _store.GetBlocksByIds(new List<long> { blockId }).FirstOrDefault();
            string? path = b?.Target;
            // A missing, empty or absent path stops here with a status message before any index
            // lookup.
            if (path == null || path.Length == 0 || !File.Exists(path))
            { Status.Text = $"📐 Block {blockId} has no photo file on disk."; return; }
            var pf = await OffUi(s => s.ScanFileByPath(path));
            if (pf == null) { Status.Text = $"📐 \"{Path.GetFileName(path)}\" isn't in the disk index."; return; }
            int deg = await Task.Run(() => PhotoUpright.Degrees(path));
            Log.Write($"[dev] standup block {blockId} \"{pf.Name}\": its tag says turn {deg}°");
            // Stamping the ask time here counts this manual re-see toward the ask cooldown used by
            // the pass.
            _lastAskAt = DateTime.UtcNow;
            Status.Text = $"📐 Re-seeing \"{pf.Name}\" standing up (turned {deg}°)…";
            bool ok = await ReseeStandingAsync(pf, deg);
            Status.Text = ok ? $"📐 \"{pf.Name}\" re-seen standing up." : $"📐 \"{pf.Name}\" couldn't be re-seen — its old caption stays.";
        }
        catch (Exception ex) { Log.Write("[dev] standup: " + ex.Message); Status.Text = "📐 The re-see failed — see the log."; }
    }

    // ───────────────────────── streaming a playlist's YouTube tracks
    List<(string, string)> StreamIdsOf(Block pl)
    {
        var ids = new List<(string, string)>();
        foreach (long t in PlaylistTrackIds(pl.Id))
        {
            var b = _store.GetBlock(t);
            if (b == null) continue;
            // OCR text is tried first and the window title second. Tracks with no match in either
            // are skipped, which leaves local files out.
            var m = YtId.Match(b.OcrText ?? "");
            if (!m.Success) m = YtId.Match(b.WindowTitle ?? "");
            if (m.Success) ids.Add((m.Groups[1].Value, b.Title));
        }
        return ids;
    }

    void MountStreamPlayer(Block pl)
    {
        var ids = StreamIdsOf(pl);
        if (ids.Count == 0)
        {
            Status.Text = "▶ \"" + pl.Title + "\" has no YouTube tracks to stream — songs pulled from YouTube carry their link; local files don't.";
            return;
        }
        PlayInStream(pl, pl.Title, ids);
    }

    async void StreamJs(string js)
    {
        try
        {
            // With no live player core, the script is silently dropped.
            if (_streamWeb?.CoreWebView2 != null)
                await _streamWeb.ExecuteScriptAsync(js);
        }
        catch { }   // a player torn down mid-call has nothing to answer
    }

    void StopStream()
    {
        // Nothing is mounted, so this returns early and the viewed arrows are not refreshed.
        if (_streamTile == null && _streamWeb == null) return;
        // A dispose failure is swallowed, so the tile and all fields below are still cleared.
        try { _streamWeb?.Dispose(); } catch { }
        if (_streamTile != null) ViewedStrip.Children.Remove(_streamTile);
        _streamWeb = null;
        _streamTile = null;
        _streamBlock = null;
        _streamNow = null;
        UpdateViewedArrows();
    }
}
