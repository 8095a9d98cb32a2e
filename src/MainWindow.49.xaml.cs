/*
 * Handles the undo bar and what it can take back, clearing the second-stage rail, restoring chains
 * emptied by a CLEAR, and painting search hits in ACTIVE. Deletes and one-off actions share one
 * bar: ShowUndoBar arms a 20-second timer for a delete, ShowUndoFor commits any pending trash
 * first and stores a closure in _pendingUndo, and Undo_Click runs that closure in preference to
 * restoring the trash. Blocks trashed out of a related-results view are remembered with their
 * positions in _relatedDropped so an undo can reinsert them. Chain restores merge a recorded block
 * order with the chain's current order, so blocks added since are kept. RenderRecallBar builds one
 * pill per matched chain, and hovering a pill drives PaintActive, which walks the ACTIVE visual
 * tree to hide or highlight block borders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>
    /// Cancels pending reminders for blocks moved out of the chain titled "⏰ Reminders" and offers
    /// an undo. It acts only when the source chain has exactly that title, returns at once for
    /// other chains or an empty id set, and only logs failures.
    /// </summary>
    private void RetireRemindersLeaving(long chainId, IReadOnlyCollection<long> ids)
    {
        try
        {
            if (chainId <= 0 || ids.Count == 0) return;
            if (_store.GetChain(chainId)?.Title != "⏰ Reminders") return;
            var set = new HashSet<long>(ids);
            // A block may carry several reminders, so rems can be longer than the number of
            // distinct blocks.
            var rems = _store.GetPendingReminders().Where(r => set.Contains(r.BlockId)).ToList();
            if (rems.Count == 0) return;
            // CancelRemindersFor works per block, so each block is cancelled once even when it has
            // several reminders.
            foreach (var b in rems.Select(r => r.BlockId).Distinct()) _store.CancelRemindersFor(b);
            Log.Write($"[reminders] {rems.Count} reminder(s) ended — blocks {string.Join(",", set)} left ⏰ Reminders");
            // undo restores exactly the ones this move ended, IDs and all
            var n = rems.Select(r => r.BlockId).Distinct().Count();
            ShowUndoFor($"Ended {n} reminder{(n == 1 ? "" : "s")}", () =>
            {
                // The closure captured the reminder records themselves, so the undo puts those
                // exact ones back and then resyncs the reminders chain and redraws both views.
                _store.RestoreReminders(rems);
                _store.SyncRemindersChain();
                Reload();
                RefreshSecondChain();
                Log.Write($"[reminders] undo — {rems.Count} reminder(s) back");
            });
        }
        catch (Exception ex) { Log.Write("reminders leave: " + ex.Message); }
    }
    /// <summary>
    /// Runs when blocks are trashed. It records where each trashed block sat in the current
    /// related-results list and removes it from that list. Example: blocks [A,B,C] with B trashed
    /// store (1,B) and leave [A,C].
    /// </summary>
    private void DropFromResultView(IReadOnlyCollection<long> ids)
    {
        _relatedDropped.Clear(); _relatedDroppedFrom = null; // a fresh trash supersedes an older undoable pull-out
        PruneViewStops(ids);
        LibRailDrop(ids);   // trashed blocks leave the Librarian's suggestions too
        // With no result view, or nothing trashed, only the pruning above happens.
        if (_related is not var (q, blocks, query) || ids.Count == 0) return;
        var gone = ids.ToHashSet();
        for (int i = 0; i < blocks.Count; i++)
            if (gone.Contains(blocks[i].Id)) _relatedDropped.Add((i, blocks[i]));
        if (_relatedDropped.Count == 0) return;
        _related = (q, blocks.Where(b => !gone.Contains(b.Id)).ToList(), query);
        // The positions belong to this query; PutBackInResultView refuses to reinsert them into a
        // different one.
        _relatedDroppedFrom = q;
        Log.Write($"[delete] {_relatedDropped.Count} block(s) out of the result view \"{q}\"");
    }
    /// <summary>
    /// Reinserts dropped blocks at their recorded positions in ascending order, so earlier inserts
    /// shift later ones back into place; [A,C] with (1,B) becomes [A,B,C]. A position past the end
    /// clamps to the end, a block already present is skipped, and the finally clears the record in
    /// every case.
    /// </summary>
    private void PutBackInResultView()
    {
        try
        {
            if (_relatedDropped.Count == 0 || _related is not var (q, blocks, query) || q != _relatedDroppedFrom) return;
            var back = blocks.ToList();
            foreach (var (pos, b) in _relatedDropped.OrderBy(x => x.Pos))
                if (!back.Any(x => x.Id == b.Id)) back.Insert(Math.Min(pos, back.Count), b);
            _related = (q, back, query);
        }
        finally { _relatedDropped.Clear(); _relatedDroppedFrom = null; }
    }


    /// <summary>
    /// Shows the bar for a plain delete. Nulling _pendingUndo makes Undo_Click restore the pending
    /// trash instead of running a closure.
    /// </summary>
    private void ShowUndoBar(int n)
    {
        _pendingUndo = null;
        UndoText.Text = $"Deleted {n} block{(n == 1 ? "" : "s")}";
        SlotUndo();
        UndoBar.Visibility = Visibility.Visible;
        _trashTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // Unhooking before hooking keeps the tick handler attached only once across repeated
        // calls; Stop then Start restarts the full 20 seconds.
        _trashTimer.Stop(); _trashTimer.Tick -= TrashTimer_Tick; _trashTimer.Tick += TrashTimer_Tick;
        _trashTimer.Start();
    }
    /// <summary>
    /// When 20 seconds pass without an undo, the pending work is committed for good and the bar
    /// hides.
    /// </summary>
    private void TrashTimer_Tick(object? sender, EventArgs e)
    {
        _trashTimer?.Stop();
        CommitPendingTrash();
        _pendingUndo = null;
        UndoBar.Visibility = Visibility.Collapsed;
    }
    // a one-off undo in the bar: whatever trash was still undoable is committed first
    private void ShowUndoFor(string text, Action undo)
    {
        // Only one thing is undoable at a time, so an older trash loses its undo here before the
        // closure takes over the bar.
        CommitPendingTrash();
        _pendingUndo = undo;
        UndoText.Text = text;
        SlotUndo();
        UndoBar.Visibility = Visibility.Visible;
        _trashTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _trashTimer.Stop(); _trashTimer.Tick -= TrashTimer_Tick; _trashTimer.Tick += TrashTimer_Tick;
        _trashTimer.Start();
    }
    /// <summary>
    /// Puts a chain's blocks back after a CLEAR. The source order comes from the first
    /// "stageClears" setting line shaped stamp|chainId|ids whose middle field is this chain;
    /// failing that, from the newest vault-*.trauto snapshot in the local or mirrored autobackups
    /// folder.
    /// </summary>
    private void UnclearChain(long cid)
    {
        try
        {
            var ch = _store.GetChain(cid);
            if (ch == null) { Status.Text = "dev:unclear <chainId> — that chain isn't here."; return; }
            List<long> order = new();
            string from = "";
            var lines = (_store.GetSetting("stageClears") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var parts = line.Split('|');
                if (parts.Length == 3 && long.TryParse(parts[1], out var lcid) && lcid == cid)
                {
                    // long.Parse throws on a malformed id; the outer catch then logs it and
                    // reports the failure.
                    order = parts[2].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList();
                    from = "the clear record " + parts[0]; break;
                }
            }
            if (order.Count == 0)          // no clear record → the newest autobackup snapshot
            {
                var dirs = new[] { Path.Combine(_store.DataDir, "autobackups"),
                                   Path.Combine(_store.GetSetting("backup_mirror_root") ?? "", "TotalRecall Backup", "autobackups") };
                var files = new List<FileInfo>();
                // Folders that don't exist are skipped, and files from both folders compete only
                // on last write time.
                foreach (var d in dirs) if (d.Length > 0 && Directory.Exists(d))
                    files.AddRange(new DirectoryInfo(d).EnumerateFiles("vault-*.trauto"));
                var src = files.OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (src == null) { Status.Text = "dev:unclear — no clear record and no snapshot to read."; return; }
                order = _store.ChainOrderFromSnapshot(src.FullName, cid);
                from = "snapshot " + src.Name;
            }
            // Merge under what's there: an undo restores blocks CLEAR took away, never
            // strips a 2nd-stage capture added while the chain was cleared. Source order
            // first, then captures appended after.
            var current = _store.GetChainOrder(cid);
            // Blocks deleted since are dropped, then current members missing from the source are
            // appended: source [1,2,3] with 2 deleted and current [9] gives [1,3,9].
            var merged = order.Where(b => _store.GetBlock(b) != null).ToList();
            foreach (var b in current) if (!merged.Contains(b)) merged.Add(b);
            Log.Write($"[stage] UNCLEAR chain {cid} \"{ch.Title}\" from {from}: {order.Count} in source, {current.Count} held, {merged.Count} after → {string.Join(",", merged)}");
            // An empty merge writes nothing, so the chain order is left as it was.
            if (merged.Count == 0) { Status.Text = $"dev:unclear — {from} has nothing for \"{ch.Title}\"."; return; }
            _store.SetChainOrder(cid, merged);
            RefreshChainIfShown(cid);
            RefreshSecondChain();          // its tile comes back with the blocks
            Reload();
            Status.Text = $"⏪ \"{ChainDisplayName(ch.Title)}\" has {merged.Count} block(s) again (from {from}).";
        }
        catch (Exception ex) { Log.Write("dev:unclear: " + ex.Message); Status.Text = "dev:unclear failed — see log."; }
    }
    /// <summary>
    /// Runs UnclearChain once for one chain. The marker is set before the work, so even a failed
    /// attempt is not repeated, and it proceeds only if a clear record with the matching stamp
    /// prefix names that chain.
    /// </summary>
    private void UnclearMoviesOnce()
    {
        try
        {
            // one-time, marker-guarded
            if (_store.GetSetting("fix:unclear-movies-2026-10-09") == "1") return;
            _store.SetSetting("fix:unclear-movies-2026-10-09", "1");
            // only a clear record stamped 00:19 that names chain 153
            var hasClick = (_store.GetSetting("stageClears") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(l => l.StartsWith("2026-10-09 00:19") && l.Split('|') is { Length: 3 } p && p[1] == "153");
            if (hasClick == null) { Log.Write("[stage] movies restore: no 00:19 clear record — nothing done"); return; }
            UnclearChain(153);
        }
        catch (Exception ex) { Log.Write("UnclearMoviesOnce: " + ex.Message); }
    }
    /// <summary>
    /// Rebuilds the listed chains from the CLEAR lines in log.txt, once per marker. The scan and
    /// the writes run on a thread-pool task with its own Store instance, and the UI refresh is
    /// posted back to the dispatcher.
    /// </summary>
    private void RestoreListedClearsOnce()
    {
        if (_store.GetSetting("fix:restore-clears-2026-10-09") == "1") return;
        _store.SetSetting("fix:restore-clears-2026-10-09", "1");
        var wanted = new long[] { 256, 260, 342, 231, 385, 132, 171 };
        Task.Run(() =>
        {
            try
            {
                var logPath = Path.Combine(_store.DataDir, "log.txt");
                // Captures the chain id and the comma-separated block ids that a CLEAR logged.
                var rx = new Regex(@"\[stage\] CLEAR \S+ \d+ block\(s\) off chain (\d+) ""[^""]*"": ([\d,]+)");
                var ids = wanted.ToDictionary(w => w, _ => new List<long>());
                foreach (var line in File.ReadLines(logPath))
                {
                    var m = rx.Match(line);
                    if (!m.Success || !long.TryParse(m.Groups[1].Value, out var cid) || !ids.TryGetValue(cid, out var list)) continue;
                    // Repeated CLEAR lines for the same chain accumulate ids in first-seen order
                    // without duplicates.
                    foreach (var s in m.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        if (long.TryParse(s, out var b) && !list.Contains(b)) list.Add(b);
                }
                using var store = new Store();
                foreach (var (cid, expected) in ids)
                {
                    var ch = store.GetChain(cid);
                    if (ch == null) { Log.Write($"[restore] chain {cid} is gone — skipped"); continue; }
                    if (expected.Count == 0) { Log.Write($"[restore] \"{ch.Title}\": no cleared ids in the log — nothing to do"); continue; }
                    var current = store.GetChainOrder(cid);
                    var alive = store.GetBlocksByIds(expected).Select(b => b.Id).ToHashSet();
                    // The merge is the same as in UnclearChain: logged ids still alive come first,
                    // then current members not already listed.
                    var merged = expected.Where(alive.Contains).ToList();
                    foreach (var c in current) if (!merged.Contains(c)) merged.Add(c); // post-clear captures kept
                    // The put-back count is simply how much the chain grew.
                    var back = merged.Count - current.Count;
                    store.SetChainOrder(cid, merged);
                    Log.Write($"[restore] \"{ch.Title}\" (chain {cid}): {expected.Count} cleared id(s) in the log, {expected.Count - alive.Count} since deleted, {current.Count} held → {merged.Count} now ({back} put back)");
                }
                // The task runs off the UI thread, so the UI calls go through the dispatcher, and
                // errors from the refresh are swallowed.
                Dispatcher.BeginInvoke(() => { try { RefreshSecondChain(); Reload(); } catch { } });
            }
            catch (Exception ex) { Log.Write("RestoreListedClearsOnce: " + ex.Message); }
        });
    }
    /// <summary>
    /// The same log-driven rebuild for a single chain found by title, run synchronously on the UI
    /// thread. GetOrCreateChainByTitle supplies a chain even if the old one is gone, and the topic
    /// bar is rebuilt so it shows.
    /// </summary>
    private void RecreatePrinceMusicOnce()
    {
        if (_store.GetSetting("fix:recreate-prince-2026-10-09") == "1") return;
        _store.SetSetting("fix:recreate-prince-2026-10-09", "1");
        try
        {
            var rx = new System.Text.RegularExpressions.Regex(@"\[stage\] CLEAR \S+ \d+ block\(s\) off chain 385 ""Prince Music"": ([\d,]+)");
            var ids = new List<long>();
            foreach (var line in System.IO.File.ReadLines(System.IO.Path.Combine(_store.DataDir, "log.txt")))
            {
                var m = rx.Match(line);
                if (m != null && m.Success)
                    foreach (var s in m.Groups[1].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        if (long.TryParse(s, out var b) && !ids.Contains(b)) ids.Add(b);
            }
            if (ids.Count == 0) { Log.Write("[restore] Prince Music: no CLEAR line in the log — nothing done"); return; }
            // Ids whose blocks no longer exist are left out of the rebuilt order.
            var alive = _store.GetBlocksByIds(ids).Select(b => b.Id).ToHashSet();
            var chain = _store.GetOrCreateChainByTitle("Prince Music");
            var merged = ids.Where(alive.Contains).ToList();
            foreach (var b in _store.GetChainOrder(chain)) if (!merged.Contains(b)) merged.Add(b);
            _store.SetChainOrder(chain, merged);
            Log.Write($"[restore] \"Prince Music\" recreated as chain {chain}: {ids.Count} id(s) from its CLEAR, {ids.Count - alive.Count} since deleted → {merged.Count} block(s)");
            Reload();
            BuildTopicBar();
        }
        catch (Exception ex) { Log.Write("RecreatePrinceMusicOnce: " + ex.Message); }
    }
    /// <summary>
    /// CLEAR on the second-stage rail unloads the chain from the rail without touching its blocks,
    /// and offers an undo that reopens it.
    /// </summary>
    private void StageClear_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (IsDraftChain(_secondChainId))
            {
                // A draft on the rail asks first; the out value names a chain to put there
                // instead, and without a usable one the rail is simply cleared.
                if (!ConfirmLeaveDraft(0, out var alt)) return;
                if (alt <= 0 || _store.GetChain(alt) == null) { ShowClearedRail(0, ""); Status.Text = "Cleared the rail."; return; }
                _secondChainId = alt; _stageAutoAt = DateTime.MinValue;   // the new 2nd gets its OWN window — this click isn't the author yanking it away
            }
            if (_secondChainId <= 0 || _store.GetChain(_secondChainId) is not { } ch)
            { Status.Text = "⛓⛓ Nothing on the stage to clear."; return; }
            if (_stageVeiled) { Status.Text = "⛓⛓ The stage is already clear — that chain is ACTIVE above."; return; }
            // a stage the app swapped out on its own a few seconds ago: hold one CLEAR,
            // because the list you thought you had may not be the one on the stage.
            // The second CLEAR within 5s is yours.
            if ((DateTime.Now - _stageAutoAt).TotalSeconds < 3
                && (_clearArmedChain != ch.Id || (DateTime.Now - _clearArmedAt).TotalSeconds >= 5))
            {
                _clearArmedChain = ch.Id; _clearArmedAt = DateTime.Now;
                Status.Text = $"⛓⛓ The stage just changed to \"{ChainDisplayName(ch.Title)}\" — press CLEAR again to clear {ChainDisplayName(ch.Title)}.";
                Log.Write($"[stage] CLEAR held — \"{ch.Title}\" (chain {ch.Id}) arrived on its own {(DateTime.Now - _stageAutoAt).TotalSeconds:0.0}s ago");
                return;
            }
            {
            var id = ch.Id;
            // removing a fresh tile = "it was a mistake" → clear to stage 0. …but
            // only if the draft hadn't been added to — a filled draft materializes on
            // the way out instead of being discarded.
            if (IsFresh(id))
            {
                // An unfilled fresh draft is discarded outright, and the rail is cleared with no
                // undo.
                if (!KeepFreshIfFilled("cleared off the 2nd"))
                { DiscardMixState(_fresh, "cleared before anything was added", explicitDelete: true); Status.Text = "Cleared the rail."; return; }
                // Re-read so the title and the messages below use the materialized chain.
                ch = _store.GetChain(id) ?? ch;   // materialized: the real chain replaces the draft
            }
            // …and if the leaver is a music LIST playing on its own chain, clear only
            // the list: its blocks stay, and the rail goes fresh for a new list — an
            // undo offered either way.
            if (IsMusicListChain(id)
                && ListOwningChain(id) is { } listBlock)
            {
                Log.Write($"[stage] CLEAR — music list \"{ch.Title}\" (chain {id}) unloaded (its blocks untouched); a new list takes the rail");
                // Only the list unloads; its owning block seeds a new list on the rail.
                StartFreshList(listBlock);
                ShowUndoFor($"Cleared the rail ({ChainDisplayName(ch.Title)})", () =>
                { OpenSecondChain(id, 0, false); Log.Write($"[stage] CLEAR undone — chain {id} back on the rail"); Status.Text = $"\"{ChainDisplayName(ch.Title)}\" is back on the rail."; });
                return;
            }
            Log.Write($"[stage] CLEAR — rail cleared, chain {id} \"{ch.Title}\" unloaded (its blocks untouched)");
            // The chain id and name are passed along so the cleared rail can still refer to what
            // it held.
            ShowClearedRail(id, ChainDisplayName(ch.Title));
            Status.Text = $"Cleared the rail — \"{ChainDisplayName(ch.Title)}\" keeps all its blocks.";
            ShowUndoFor($"Cleared the rail ({ChainDisplayName(ch.Title)})", () =>
            { OpenSecondChain(id, 0, false); Log.Write($"[stage] CLEAR undone — chain {id} back on the rail"); Status.Text = $"\"{ChainDisplayName(ch.Title)}\" is back on the rail."; });
            }
        }
        catch (Exception ex) { Log.Write("StageClear: " + ex.Message); }
    }
    /// <summary>
    /// Finalizes whatever is still undoable: first any queued _pendingCommit action, then the
    /// pending trash purge. The commit is nulled before it runs and the trash after its purge, so
    /// neither runs twice, and failures are logged rather than thrown.
    /// </summary>
    private void CommitPendingTrash()
    {
        // a hanging item finally leaves for good (the undo ran out / the queue moved on)
        var commit = _pendingCommit; if (commit != null) { _pendingCommit = null; try { commit(); } catch (Exception ex) { Log.Write("pending commit: " + ex.Message); } }
        if (_pendingTrash == null) return;
        Log.Write("[delete] deleted for good (the ↶ ran out): [" + string.Join(",", _pendingTrash.Ids) + "]");
        try { _store.PurgeTrash(_pendingTrash); }
        catch (Exception ex) { Log.Write("PurgeTrash failed: " + ex.Message); }
        _pendingTrash = null;
    }
    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        // The timer stops first so it can't commit the trash while the undo is running.
        _trashTimer?.Stop(); UndoBar.Visibility = Visibility.Collapsed;
        var pend = _pendingUndo;
        // A stored closure always wins over the trash and is consumed by this click.
        if (pend != null)        // a one-off undo (e.g. re-offer a skipped 2nd) over the trash
        { _pendingUndo = null; try { pend(); } catch (Exception ex) { Log.Write("undo: " + ex.Message); } return; }
        if (_pendingTrash == null) return;
        // The count is read before the trash reference is released.
        int n = _pendingTrash.Count;
        try { _store.Restore(_pendingTrash); } catch (Exception ex) { Log.Write("Restore failed: " + ex.Message); }
        _pendingTrash = null;
        // Reinserts result-view blocks before the reload, so the redraw shows them back in place.
        PutBackInResultView();
        Reload();
        Status.Text = $"Restored {n} block{(n == 1 ? "" : "s")}.";
    }

    private bool LiveSearch => !string.IsNullOrWhiteSpace(_transientSearch) || _related != null;   // the bar shows a LIVE query's results — a pinned query never overlaps it
    // Small fixed chain box above ACTIVE — the matched chains as clickable pills.
    private void RenderRecallBar()
    {
        RecallChainBar.Children.Clear();
        // No matches hides the box and drops any hover, so PaintActive stops filtering.
        if (_foundChains.Count == 0) { RecallChainBox.Visibility = Visibility.Collapsed; _hoverChainId = null; return; }
        foreach (var (chain, hits) in _foundChains)
        {
            var name = string.IsNullOrWhiteSpace(chain.Title) ? "(untitled)" : chain.Title;
            // Topic chains get blue, semibold pills; other chains get grey ones.
            var isTopic = chain.Kind == ChainKind.Topic;
            var btn = new Button
            {
                Content = $"{name}  ·  {hits}",
                Tag = chain.Id,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(12, 6, 12, 6),
                FontSize = 12.5,
                FontWeight = isTopic ? FontWeights.SemiBold : FontWeights.Normal,
                Background = (Brush)new BrushConverter().ConvertFromString(isTopic ? "#EAF1FB" : "#F1F4F8")!,
                Foreground = (Brush)new BrushConverter().ConvertFromString(isTopic ? "#1A5FD0" : "#4A5563")!,
                BorderBrush = (Brush)new BrushConverter().ConvertFromString(isTopic ? "#B9D2F2" : "#D7DEE8")!,
                BorderThickness = new Thickness(1),
                ToolTip = $"Open \"{name}\" in ACTIVE ({hits} match{(hits == 1 ? "" : "es")})"
            };
            var cid = chain.Id;
            btn.Click += (_, _) => ShowTopicChain(cid, name);
            // Hover narrows ACTIVE to this chain and, during a live search, sets the first chain's
            // hover line; leaving undoes both.
            btn.MouseEnter += (_, _) =>
            {
                _hoverChainId = cid;
                PaintActive();   // ACTIVE shows only this chain's result blocks
                if (LiveSearch && _chains.FirstOrDefault() is { } a)   // the top chain's hover line names what this chain contributed
                    a.HoverStatement = $"{hits} block{(hits == 1 ? "" : "s")} found from {name} containing “{_foundQuery}”";
            };
            btn.MouseLeave += (_, _) =>
            {
                _hoverChainId = null;
                PaintActive();
                if (_chains.FirstOrDefault() is { } a) a.HoverStatement = null;
            };
            RecallChainBar.Children.Add(btn);
        }
        RecallChainBox.Visibility = Visibility.Visible;
    }

    // Highlight = a red border, a faint red haze over the background and a red glow.
    // During a live query with a chain pill hovered, only that chain's blocks stay
    // visible and turn red; without a live query the last query's hits are red.
    // Every other block goes back to the plain surface.
    private void PaintActive()
    {
        // Hover filtering applies only during a live search; a null hoverIds means every block is
        // shown.
        HashSet<long>? hoverIds = LiveSearch && _hoverChainId is long hoverChain
            ? new HashSet<long>(_store.GetBlocks(hoverChain).Select(b => b.Id))
            : null;
        var redIds = new HashSet<long>();
        // Without a live search the last query's hits are red; with one, only the hovered chain's
        // blocks are, so a live search with no hover paints nothing red.
        if (!LiveSearch) redIds.UnionWith(_foundHitIds);
        else if (hoverIds != null) redIds.UnionWith(hoverIds);
        var surface = (Brush)FindResource("Surface");
        var red = Color.FromRgb(229, 57, 53);
        var redBorder = new SolidColorBrush(red);
        // Frozen brushes are read-only and can be shared by every highlighted border.
        redBorder.Freeze();
        var redHaze = new SolidColorBrush(Color.FromArgb(27, 229, 57, 53));
        redHaze.Freeze();

        void Walk(DependencyObject node)
        {
            for (int i = 0, count = VisualTreeHelper.GetChildrenCount(node); i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                // Block cards are Borders tagged with their BlockVM; hiding collapses the border's
                // parent so the whole slot disappears.
                if (child is Border border && border.Tag is BlockVM vm)
                {
                    var id = vm.Source.Id;
                    var shown = hoverIds == null || hoverIds.Contains(id);
                    var hot = shown && redIds.Contains(id);
                    if (VisualTreeHelper.GetParent(border) is FrameworkElement holder)
                        holder.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
                    if (hot)
                    {
                        border.Background = redHaze;
                        border.BorderBrush = redBorder;
                        border.Effect = new DropShadowEffect { Color = red, BlurRadius = 22, ShadowDepth = 0, Opacity = 0.9 };
                    }
                    else
                    {
                        border.Background = surface;
                        // ClearValue instead of a new brush lets the style's border and no effect
                        // come back.
                        border.ClearValue(Border.BorderBrushProperty);
                        border.ClearValue(UIElement.EffectProperty);
                    }
                }
                // Recursion goes into every child, block borders included, so blocks nested inside
                // others are reached too.
                Walk(child);
            }
        }

        // Only the ACTIVE host is walked; other views keep their colors.
        Walk(ActiveHost);
    }
}
