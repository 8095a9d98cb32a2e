/*
 * Routes a drop onto a chain card to the right action, based on what lies under the cursor and
 * what the drag carries: chain-hit tiles, playing runs, the cleared or bare 2nd stage, files,
 * YouTube and web links, portals, chain and disk tiles, multi-block groups, and single-block
 * reordering. For a single block, the landing spot among the card's displayed tiles is found with
 * FindTile and the pointer's half of that tile, then mapped onto the store's saved order by
 * ArrangeInChain. GroupDropOrder does the same for a group. Alongside are helpers that walk up the
 * element tree, rebuild chain view models with a cap around a focused block, refresh shown chains
 * after store changes, and read and write a saved play position in a block's meta.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using static Recall.Ui;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// The checks run in a fixed order and each one returns once it takes the drop, so moving a
    /// branch changes which action wins when several could match. For example, a block dragged over
    /// a chain-hit tile goes to that chain even if the card itself could take it.
    /// </summary>
    private void Chain_Drop(object sender, DragEventArgs e)
    {
        // Indicator and glows are cleared before any branch, so every outcome, including the early
        // refusals, removes the drag feedback.
        RemoveDropIndicator();
        ClearDropGlows();
        // What am I dropping ONTO? The card's chain, handed on to the
        // chain-hit and run drops below.
        ChainVM over = (sender as FrameworkElement)?.DataContext as ChainVM;

        // A ROOT BLOCK dropped onto a CHAIN TILE goes to that chain.
        var hitUnder = ChainHitUnder(e);
        // Only a positive ChainHitId with a positive dragged block id takes this path. over may be
        // null when the sender is not a chain card.
        if (hitUnder?.Tag is BlockVM hitVm && hitVm.ChainHitId > 0 && e.Data.GetData("blockId") is long rootId && rootId > 0)
        {
            e.Handled = true;
            DropOntoChainHit(hitVm, rootId, over);
            return;
        }

        // Same gesture onto a playing run.
        var musicRunUnder = RunUnder(e);
        if (musicRunUnder != null && e.Data.GetData("blockId") is long nextDblId && nextDblId > 0)
        {
            e.Handled = true;
            DropOntoRun(musicRunUnder, nextDblId, over);
            return;
        }
        // From here on, the sender itself must be a chain card; the hit and run paths above did
        // not need one.
        if ((sender as FrameworkElement)?.DataContext is not ChainVM vm) return;
        // A card whose chain id points to a chain the store no longer has is refused, rather than
        // writing into a missing chain.
        if (vm.ChainId > 0 && _store.GetChain(vm.ChainId) == null)
        {
            Log.Write($"[drop] refused: card's chain {vm.ChainId} no longer exists");
            Status.Text = "⛓ That chain isn't here anymore — ⛓ Load a chain, or drop on the cleared 2nd.";
            return;
        }
        // TryDropOnStageDraft may consume the drop outright. StageDraftLane may swap vm for
        // another lane, so every later check sees the possibly replaced card.
        if (TryDropOnStageDraft(vm, e)) return;
        vm = StageDraftLane(vm);
        // bareTarget means a stage card showing a real, non-draft chain that can't hold captures,
        // isn't a music-list chain, and isn't titled MusicListsChain.
        bool bareTarget = vm.IsStage && vm.ChainId > 0 && !IsDraftChain(vm.ChainId)
            && _store.GetChain(vm.ChainId) is Chain stageChain
            && !CanHoldCaptures(stageChain) && !IsMusicListChain(vm.ChainId)
            && _store.GetChain(vm.ChainId)?.Title != MusicListsChain;
        // The whole selection is tested: blockIds when it has more than one id, otherwise the
        // single id. For example, three dragged ids where only one is a playable song still make
        // this true.
        bool musicOnList = bareTarget
            && e.Data.GetData("blockId") is long recDblId && recDblId > 0
            && (e.Data.GetData("blockIds") is long[] grp && grp.Length > 1 ? grp : new[] { recDblId })
                .Select(_store.GetBlock).OfType<Block>().ToList()
                .Any(b => IsPlayableSong(b) || (b.Proc == PlaylistProc && PlaylistKind(b.Id) == "music"));
        if (musicOnList)
        {
            // A list that can't hold recordings must not decide where music
            // goes: the songs start a new list instead.
            Log.Write($"[stage] music dropped on \"{vm.Title}\" (chain {vm.ChainId}) — it can't hold songs → a new list instead");
        }
        // Two cases enter this branch: a stage card with no chain (the cleared 2nd), or music
        // dropped on a bare list.
        if (vm.IsStage && (vm.ChainId <= 0 || musicOnList))
        {
            // Drags that carry no block id, such as files or links, go to DropOnClearedStage; this
            // applies only to the truly cleared stage.
            if (vm.ChainId <= 0 && e.Data.GetData("blockId") is not long)
            {
                Log.Write("[stage] drop on the cleared 2nd: " + DropOnClearedStage(e.Data));
                return;
            }
            if (e.Data.GetData("blockId") is not long stageDropId) return;
            // A chain tile whose chain a list owns drops as that list.
            if (stageDropId <= ChainHitIdBase && ListOwningChain(ChainHitIdBase - stageDropId) is Block owningList)
                stageDropId = owningList.Id;
            // The list substitution above runs first, so a tile whose chain a list owns continues
            // as that list's id and does not load its chain.
            if (stageDropId <= ChainHitIdBase && !musicOnList)
            {
                LoadChainTileOnSecond(ChainHitIdBase - stageDropId);
                return;
            }
            // Of the remaining non-positive ids, negative ones go to the cleared-stage handler
            // only when the stage really is cleared. Zero, or any non-positive id during a
            // musicOnList drop, ends silently.
            if (stageDropId <= 0)
            {
                if (!musicOnList && stageDropId < 0)
                    Log.Write("[stage] drop on the cleared 2nd: " + DropOnClearedStage(e.Data));
                return;
            }
            // A multi-block drag carries the whole selection.
            var dragIds = e.Data.GetData("blockIds") as long[];
            var dropped = (dragIds != null && dragIds.Length > 1 ? dragIds : new[] { stageDropId })
                .Select(_store.GetBlock).OfType<Block>().ToList();
            bool hasMusic = dropped.Any(b => IsPlayableSong(b) || (b.Proc == PlaylistProc && PlaylistKind(b.Id) == "music"));
            // The log names one of three outcomes: music starts a new list; non-music on the
            // cleared stage starts a new chain; non-music in the musicOnList case is refused.
            Log.Write($"[stage] drop on the cleared 2nd: {dropped.Count} block(s){(hasMusic ? " — music → a new list" : !musicOnList ? " — not music → a new chain" : " — not music, refused")}");
            // Without music, the cleared stage hands the drop to DropOnClearedStage. The
            // musicOnList case can't reach here with no music, since musicOnList itself requires
            // some, but the status still explains what the 2nd accepts.
            if (!hasMusic)
            {
                if (!musicOnList)
                {
                    Log.Write("[stage] drop on the cleared 2nd: " + DropOnClearedStage(e.Data));
                    return;
                }
                Status.Text = "⛓ The 2nd is empty — ⛓ Load a chain onto it first, then drop blocks in. (Songs or a music chain dropped here start a new chain.)";
                return;
            }
            var musicLists = dropped.Where(b => b.Proc == PlaylistProc && PlaylistKind(b.Id) == "music").ToList();
            // When every dropped block is a music playlist, ticks are cleared quietly and the
            // lists themselves are laid on the 2nd instead of starting a fresh list.
            if (musicLists.Count > 0 && musicLists.Count == dropped.Count)
            {
                ClearTicksQuietly();
                DropListsOnClearSecond(musicLists);
                return;
            }
            // For songs or a mix, a fresh list is started. It is tied to the list owning the chain
            // the 2nd was cleared from only when the stage was truly cleared and _clearedFromId is
            // set. The drop is then replayed onto that list only if the 2nd now shows a fresh
            // chain.
            StartFreshList(!musicOnList && _clearedFromId > 0 ? ListOwningChain(_clearedFromId) : null);
            if (SecondHost.Content is ChainVM freshList && freshList.ChainId > 0 && IsFresh(freshList.ChainId))
                TryDropListsOnStage(freshList, stageDropId, dragIds, e);
            return;
        }
        // A search card with no chain of its own skips the file, link, portal and tile paths and
        // ends up in the pinning code further down.
        bool searchLane = vm.IsSearch && !(vm.ChainId > 0);
        if (vm.ChainId <= 0 && !searchLane) return;
        // Files are imported into the card's chain; checking GetDataPresent first avoids asking
        // for a format the drag doesn't carry.
        if (!searchLane && e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            ImportFiles(files, vm.ChainId);
            return;
        }
        if (!searchLane && e.Data.GetData("ytUrl") is string ytUrl && ytUrl.Length > 0)
        {
            AddYouTubeToChain(vm.ChainId, ytUrl, e.Data.GetData("ytTitle") as string ?? "YouTube video", e.Data.GetData("ytChannel") as string);
            return;
        }
        // The link block is added at Background priority, after the drag operation returns. The
        // chain id is copied into cid, so the deferred call uses this drop's chain.
        if (!searchLane && TryGetDraggedUrl(e.Data, out var draggedUrl))
        {
            long cid = vm.ChainId;
            Dispatcher.BeginInvoke(new Action(() => AddLinkBlock(draggedUrl, cid)),
                System.Windows.Threading.DispatcherPriority.Background);
            return;
        }
        // A portal drag nests one chain inside another, refusing the chain itself and ignoring ids
        // the store no longer knows.
        if (!searchLane && e.Data.GetData("portalChainId") is long portalId)
        {
            if (portalId == vm.ChainId) { Status.Text = "A chain can’t be nested into itself."; return; }
            var portalChain = _store.GetChain(portalId);
            if (portalChain == null) return;
            _store.AddPortalBlock(vm.ChainId, portalId, portalChain.Title);
            RefreshChainIfShown(vm.ChainId);
            Status.Text = $"Nested \"{portalChain.Title}\" into \"{vm.Title}\" as a portal.";
            return;
        }
        if (e.Data.GetData("blockId") is not long dropId) return;
        // A chain TILE carries its chain as a hit id: a list that owns the
        // chain takes the drop, the stage opens the chain, anything else
        // nests it here as a portal.
        if (!searchLane && dropId <= ChainHitIdBase)
        {
            // The tile id encodes its chain as the distance below ChainHitIdBase, so a drop id of
            // ChainHitIdBase - 7 names chain 7.
            long tileChainId = ChainHitIdBase - dropId;
            var tileList = ListOwningChain(tileChainId);
            if (tileList != null && TryDropListsOnStage(vm, tileList.Id, null, e)) return;
            if (vm.IsStage) { LoadChainTileOnSecond(tileChainId); return; }
            if (tileChainId == vm.ChainId) { Status.Text = "A chain can’t be nested into itself."; return; }
            var tileChain = _store.GetChain(tileChainId);
            if (tileChain == null) return;
            _store.AddPortalBlock(vm.ChainId, tileChainId, tileChain.Title);
            RefreshChainIfShown(vm.ChainId);
            Log.Write($"[drop] chain tile {tileChainId} \"{tileChain.Title}\" → nested in chain {vm.ChainId} as a portal");
            Status.Text = $"Nested \"{tileChain.Title}\" into \"{vm.Title}\" as a portal.";
            return;
        }
        // Negative ids found in _diskTileById are disk-inventory tiles. MaterializeDiskTile
        // returns a positive id when the file was filed, and that drives the status message.
        if (dropId < 0 && !searchLane && _diskTileById.ContainsKey(dropId))
        {
            // A disk-inventory tile dropped onto a chain: materialize it
            // and file it there.
            var at = MaterializeDiskTile(dropId, vm.ChainId);
            RefreshChainIfShown(vm.ChainId);
            Status.Text = at > 0
                ? $"📁 Filed \"{Trunc(_diskTileById[dropId].Item2, 40)}\" in \"{vm.Title}\"."
                : "📁 Couldn't file that one — see the log.";
            return;
        }
        // Any other non-positive id, such as a chain-hit or list id not handled above, can't be
        // filed into a chain.
        if (dropId <= 0 && !searchLane)
        {
            Status.Text = "That tile can't be filed into a chain.";
            return;
        }
        // _dragLaidLane marks the lane the drag started in. A block shown there only because it
        // was laid open from another chain isn't a member, so reordering it here is refused.
        if (!searchLane && ReferenceEquals(_dragLaidLane, vm) && !_store.IsInChain(vm.ChainId, dropId))
        {
            Status.Text = "» That song is shown from its chain — drag it onto the other rail to add it there.";
            return;
        }
        // Draft chains skip the list-drop attempt. Multi-block drags that no list took are handled
        // as a group.
        if (!searchLane && !IsDraftChain(vm.ChainId)
            && TryDropListsOnStage(vm, dropId, e.Data.GetData("blockIds") as long[], e)) return;
        if (!searchLane && e.Data.GetData("blockIds") is long[] dropGroup && dropGroup.Length > 1)
        {
            DropGroupIntoChain(vm, dropGroup, e);
            return;
        }
        // members is the card's displayed order. removed is true when the block was already on
        // this card, which makes the drop a reorder rather than an addition.
        var members = vm.Blocks.Select(b => b.Source.Id).ToList();
        bool removed = members.Remove(dropId);
        // Where did it land on this card? (x in the left half = BEFORE,
        // right half = AFTER.) Falls back to the end if nothing is hit.
        var hit = FindTile(e.OriginalSource as DependencyObject);
        var landedOn = hit?.Tag as BlockVM;
        int insertAt;
        if (landedOn != null)
        {
            int i = members.IndexOf(landedOn.Source.Id);
            // Example: with members [A,B,C] after removal, landing on B's right half gives i=1 and
            // insertAt 2, so the order is [A,B,X,C]; the left half gives 1. A tile not among
            // members sends X to the end.
            bool afterHalf = e.GetPosition(hit).X > hit.ActualWidth / 2;
            insertAt = i < 0 ? members.Count : (afterHalf ? i + 1 : i);
        }
        else insertAt = members.Count;
        // Keeps the index within 0..members.Count so Insert cannot throw.
        insertAt = Math.Clamp(insertAt, 0, members.Count);
        members.Insert(insertAt, dropId);

        if (searchLane)
        {
            // Laid-open rows stay out of the saved order; only the card's
            // own rows and the dropped block are pinned.
            var laidOpen = vm.Blocks.Where(b => b.ExpandedFrom <= ChainHitIdBase)
                .Select(b => b.Source.Id).ToHashSet();
            _store.SetSearchPins(vm.Name, members
                .Where(id => id == dropId || !laidOpen.Contains(id)).ToList());
            // The open search card re-orders in place.
            var searchCard = _chains.FirstOrDefault(c => c.IsSearch);
            if (searchCard != null)
            {
                var byId = searchCard.Blocks.ToDictionary(b => b.Source.Id);
                var fresh = members.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
                searchCard.Blocks.Clear();
                foreach (var b in fresh) searchCard.Blocks.Add(b);
            }
            Status.Text = "📌 Arrangement saved for \"" + vm.Name + "\" — this order comes back next time you search it.";
            return;
        }

        long targetId = vm.ChainId;
        // _dragSourceChainId is the chain the drag began in; zero or below means no source chain.
        long sourceId = _dragSourceChainId;   // the lane it came from
        if (targetId <= 0)
        {
            Status.Text = "⛓ Load a chain onto the rail first — then drop blocks into it.";
            return;
        }
        // The new stored order is computed once, before branching, so both the immediate save and
        // the deferred move/copy save the same arrangement.
        var storage = ArrangeInChain(targetId, dropId, members, insertAt);
        // A drag with no source chain, a reorder within the same chain, or a drop into a draft
        // saves immediately. A reorder on the stage also reports the stage move as done.
        if (sourceId <= 0 || sourceId == targetId || IsDraftChain(targetId))
        {
            _store.SetChainOrder(targetId, storage);
            if (removed && vm.IsStage) NoteStageMoveDone();
            if (vm.IsActive) _primaryOpen = true;
            RefreshChainIfShown(targetId);
            Status.Text = "Placed in \"" + vm.Title + "\".";
            return;
        }
        // Names and title are captured now, because the dialog runs after the drag handler has
        // returned.
        string srcName = _chains.FirstOrDefault(c => c.ChainId == sourceId)?.Name ?? "the other chain";
        string tgtName = vm.Name;
        string tgtTitle = vm.Title;
        // The ACTION BUTTON path — the user decides whether this is a MOVE
        // or a COPY. Opened once the drag has landed; the chain is saved
        // with the block in place, and MOVE also takes it out of its source
        // chain.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The dialog opens at Background priority, after the drop completes. Choosing None
            // saves nothing; Move also removes the block from its source chain, and Reload(false)
            // then rebuilds the view.
            var mode = MoveCopyDialog.Ask(this, srcName, tgtName);
            if (mode == DropMode.None) return;
            if (vm.IsActive) _primaryOpen = true;
            _store.SetChainOrder(targetId, storage);
            if (mode == DropMode.Move)
                _store.RemoveBlocksFromChain(sourceId, new[] { dropId });
            Reload(false);
            Status.Text = mode == DropMode.Move ? "Moved to \"" + tgtTitle + "\"." : "Copied to \"" + tgtTitle + "\".";
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>The chain's stored order with a dropped group laid in
    /// between the two shown blocks it landed between.</summary>
    private List<long> GroupDropOrder(ChainVM vm, long[] group, DragEventArgs e)
    {
        // Group members are taken out of both the shown list and the stored order first, so
        // dragging a group onto itself doesn't anchor to its own blocks.
        var inGroup = group.ToHashSet();
        var shown = vm.Blocks.Select(b => b.Source.Id).Where(id => !inGroup.Contains(id)).ToList();
        var hit = FindTile(e.OriginalSource as DependencyObject);
        int insertAt = shown.Count;
        if (hit?.Tag is BlockVM landedOn && !inGroup.Contains(landedOn.Source.Id))
        {
            int i = shown.IndexOf(landedOn.Source.Id);
            bool afterHalf = e.GetPosition(hit).X > hit.ActualWidth / 2;
            insertAt = i < 0 ? shown.Count : (afterHalf ? i + 1 : i);
        }
        // The mapping below assumes stored order runs opposite to the card, as BuildChainVM
        // reverses the blocks it loads. Example: shown [A,B,C], stored [C,B,A], group [g1,g2]
        // dropped on B's left half gives insertAt 1 and at 2, so stored becomes [C,B,g2,g1,A] and
        // the card reads A,g1,g2,B,C.
        var order = _store.GetChainOrder(vm.ChainId).Where(id => !inGroup.Contains(id)).ToList();
        int at = order.Count;
        if (insertAt < shown.Count)
        {
            int next = order.IndexOf(shown[insertAt]);
            if (next >= 0) at = next + 1;
        }
        // When the following block isn't in the stored order, the previous shown block's index is
        // used, placing the group before it in storage. Failing both, the group goes at the end.
        if (at == order.Count && insertAt - 1 >= 0)
        {
            int prev = order.IndexOf(shown[insertAt - 1]);
            if (prev >= 0) at = prev;
        }
        order.InsertRange(Math.Clamp(at, 0, order.Count), Enumerable.Reverse(group));
        Log.Write($"[drop] chain {vm.ChainId}: group of {group.Length} → {order.Count} member(s)");
        return order;
    }

    /// <summary>The chain's stored order with <paramref name="bid"/> moved to
    /// match where it landed among the card's displayed blocks.</summary>
    private List<long> ArrangeInChain(long chainId, long bid, List<long> display, int insertAt)
    {
        // display already contains bid at insertAt, so its display neighbours are at insertAt+1
        // and insertAt-1. Example: display [A,X,B], stored [B,A] after removal; B is at index 0,
        // so at is 1 and the result is [B,X,A].
        var order = _store.GetChainOrder(chainId);
        order.Remove(bid);
        int at = order.Count;
        if (insertAt + 1 < display.Count)
        {
            int next = order.IndexOf(display[insertAt + 1]);
            if (next >= 0) at = next + 1;
        }
        // When the following neighbour isn't stored (for example a laid-open row), the preceding
        // neighbour's index is used; when neither is found, bid goes at the end.
        if (at == order.Count && insertAt - 1 >= 0)
        {
            int prev = order.IndexOf(display[insertAt - 1]);
            if (prev >= 0) at = prev;
        }
        order.Insert(Math.Clamp(at, 0, order.Count), bid);
        Log.Write($"[drop] chain {chainId}: {order.Count - 1} member(s) + block {bid} → {order.Count} (card showed {display.Count - 1})");
        return order;
    }

    /// <summary>
    /// Content elements that are not Visuals have no visual parent, and VisualTreeHelper.GetParent
    /// throws for them, so their logical parent is used instead.
    /// </summary>
    private static DependencyObject SafeParent(DependencyObject d)
        => d is Visual || d is System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);

    /// <summary>
    /// The walk includes d itself, so an element counts as within itself.
    /// </summary>
    private static bool IsWithin(DependencyObject d, DependencyObject ancestor)
    {
        for (; d != null; d = SafeParent(d))
            if (d == ancestor) return true;
        return false;
    }

    /// <summary>
    /// True when d or any ancestor is tagged "PinChip".
    /// </summary>
    private static bool IsPinChip(DependencyObject d)
    {
        for (; d != null; d = SafeParent(d))
            if (d is FrameworkElement fe && fe.Tag as string == "PinChip") return true;
        return false;
    }

    /// <summary>
    /// Returns the nearest element, starting at d, whose Tag is a BlockVM; null when the pointer is
    /// over no tile.
    /// </summary>
    private static FrameworkElement? FindTile(DependencyObject d)
    {
        for (; d != null; d = SafeParent(d))
            if (d is FrameworkElement fe && fe.Tag is BlockVM) return fe;
        return null;
    }

    private ChainVM? BuildChainVM(long chainId, string? accentHex = null, long focusBlockId = 0)
    {
        // Returns null for an unknown chain, so callers must handle a missing card.
        var chain = _store.GetChain(chainId);
        if (chain == null) return null;
        var blocks = _store.GetBlocks(chainId);
        blocks.Reverse();
        // Chains above FileListMax show a window of that size. Example with a cap of 10 and 30
        // blocks, focus at 27: skip is min(22, 20) = 20, so blocks 20–29 show and the focus sits
        // 7th.
        if (blocks.Count > FileListMax)
        {
            int total = blocks.Count;
            int focusAt = focusBlockId > 0 ? blocks.FindIndex(b => b.Id == focusBlockId) : -1;
            // A focused block sits near the middle of the blocks shown.
            if (focusAt >= FileListMax / 2)
            {
                int skip = Math.Min(focusAt - FileListMax / 2, blocks.Count - FileListMax);
                blocks = blocks.Skip(skip).Take(FileListMax).ToList();
            }
            else blocks = blocks.Take(FileListMax).ToList();
            // _capNotedChain keeps the cap notice from being repeated while the same chain is
            // rebuilt again.
            if (_capNotedChain != chainId)
            {
                _capNotedChain = chainId;
                Status.Text = $"Showing 400 of {total:N0} blocks in \"{ChainDisplayName(chain.Title)}\" — the rest are still there; SEARCH finds them.";
            }
        }
        // Daily chains get the capped block list written back onto the chain before their view is
        // built; other kinds use a category card with a default accent.
        if (chain.Kind == ChainKind.Daily)
        {
            chain.Blocks = blocks;
            var daily = ChainVM.DailyChain(chain, accentHex);
            GroupLaneByLists(daily, chain.Id, chain.Title);
            ApplyOpenLists(daily);
            return daily;
        }
        var vm = ChainVM.CategoryChain(chain.Title, accentHex ?? "#7E57C2", blocks, chain.Id);
        GroupLaneByLists(vm, chain.Id, chain.Title);
        ApplyOpenLists(vm);
        // Mail rows open on a single click; only non-mail chains are annotated with sent state.
        if (chain.Kind == ChainKind.Mail)
        {
            foreach (var row in vm.Blocks) row.SingleClickOpens = true;
        }
        else AnnotateSent(_store, vm, chain.Id);
        return vm;
    }

    /// <summary>
    /// Assumes the chain accent is a SolidColorBrush; Color.ToString yields the #AARRGGBB form.
    /// </summary>
    private static string ChainAccentHex(long chainId)
        => ((SolidColorBrush)ChainAccentFor(chainId)).Color.ToString();

    /// <summary>
    /// Every slot showing the chain is rebuilt, not just the first. A rebuilt slot 0 is veiled
    /// again when the primary is veiled, unless it is a search card.
    /// </summary>
    private void RefreshChainIfShown(long chainId)
    {
        for (int i = 0; i < _chains.Count; i++)
        {
            if (_chains[i].ChainId != chainId) continue;
            var rebuilt = BuildChainVM(chainId);
            if (rebuilt != null && i == 0 && PrimaryVeiled && !rebuilt.IsSearch) Veil(rebuilt);
            if (rebuilt != null) _chains[i] = rebuilt;
        }
        // The selection wiring, the active box and the empty state are refreshed after the slots
        // are replaced, because the old view models are gone. The 2nd chain refreshes only if it
        // shows this chain.
        WireSelection();
        var first = _chains.FirstOrDefault();
        if (first != null) ActiveBox.DataContext = first;
        SyncPrimaryEmpty(first);
        if (SecondChainOpen && _secondChainId == chainId) RefreshSecondChain();
    }

    private void Block_DragStart(object sender, MouseButtonEventArgs e)
    {
        // The press position and tile are kept for the drag code to use later.
        _dragStart = e.GetPosition(null);
        _dragVm = (sender as FrameworkElement)?.Tag as BlockVM;
        // A double-click outside sub-controls clears the drag candidate and opens the tile, unless
        // the block is in the active chain or on peek.
        if (e.ClickCount == 2 && _dragVm is BlockVM vm && !OnSubControl(e.OriginalSource as DependencyObject))
        {
            _dragVm = null;
            e.Handled = true;
            if (!InActiveChain(vm) && !vm.OnPeek) OpenBlockTile(vm, sender as FrameworkElement);
        }
    }

    /// <summary>True when the press landed on a control inside the tile
    /// (a checkbox, a chip, a block button) rather than the tile itself.</summary>
    private static bool OnSubControl(DependencyObject src)
    {
        // Walks from the pressed element upward, so a press anywhere inside a tagged chip or
        // checkbox counts.
        for (var d = src; d != null; d = SafeParent(d))
        {
            if (d is CheckBox) return true;
            if (d is FrameworkElement fe
                && fe.Tag is "ReminderClock" or "LivePlay" or "QuickRemind" or "DeleteChip" or "KeyTag")
                return true;
            if (d is System.Windows.Controls.Primitives.ButtonBase button && button.Tag is BlockVM) return true;
        }
        return false;
    }

    private void LivePlay_Click(object sender, MouseButtonEventArgs e)
    {
        // Handled is set so the press doesn't also start a tile drag or click.
        if ((sender as FrameworkElement)?.DataContext is not BlockVM vm) return;
        e.Handled = true;
        if (e.ClickCount == 2)
        {
            OpenBlockTile(vm, sender as FrameworkElement);
            return;
        }
        // Single clicks play only an existing file at Target; an empty or missing path shows a
        // status message instead.
        if (string.IsNullOrEmpty(vm.Source.Target) || !File.Exists(vm.Source.Target))
        {
            Status.Text = "🎤 No take on this insert yet.";
            return;
        }
        if (PlayVideo(vm.Source.Target))
        {
            RecordOpened(vm.Source);
            SlideAwayAfterOpen(vm);
            Status.Text = "▶ Playing \"" + vm.Source.Title + "\".";
        }
    }

    /// <summary>
    /// Hours appear only from one hour up: 3723 s gives "1:02:03", and 75 s gives "1:15".
    /// </summary>
    private static string Clock(TimeSpan t)
        => t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";

    /// <summary>The saved play position (the meta's @pos= line), or 0.</summary>
    private static double ParsePos(string meta)
    {
        // The first line starting with @pos= that parses wins. Null meta or no such line gives 0,
        // and parsing follows the current culture.
        foreach (var line in (meta ?? "").Split('\n'))
            if (line.StartsWith("@pos=") && double.TryParse(line.Substring(5), out var pos)) return pos;
        return 0;
    }

    private void SavePos(long blockId, TimeSpan pos, bool clear = false)
    {
        try
        {
            // Existing @pos= lines and blank lines are dropped, so at most one position remains
            // after the save.
            var lines = (_store.GetMeta(blockId) ?? "").Split('\n')
                .Where(l => !l.StartsWith("@pos=") && l.Length > 0).ToList();
            // Positions of 5 seconds or less are not kept, so saving one clears any stored
            // position; it is stored in whole seconds.
            if (!clear && pos.TotalSeconds > 5)
                lines.Add($"@pos={(int)pos.TotalSeconds}");
            _store.SetMeta(blockId, string.Join("\n", lines).Trim());
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so a failed save never interrupts playback.
            Log.Write("SavePos: " + ex.Message);
        }
    }
}
