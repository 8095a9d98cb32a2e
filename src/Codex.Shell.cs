using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Shell;
using Microsoft.Data.Sqlite;

namespace Recall;

public partial class MainWindow
{
    // ───────────────────────── Search probe ─────────────────────────────
    // In-app QA: runs the canned query list through the REAL query path —
    // HybridSearch → grouped chain lane → the chain-name nominator's read —
    // and writes one report next to the scratch files:
    //   ClaudeCodeBase/scratch-sprobe-<ver>.txt
    // Ranking runs without memory (_rankWithoutMemory) while it works.
    private async Task SearchProbeAsync()
    {
        // Ranking ignores memory for the whole probe run so results don't depend on usage history;
        // the finally always restores it, even when a search or the file write throws.
        _rankWithoutMemory = true;
        try
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Falls back to "dev" when the assembly has no version; the value also names the
            // output file.
            string ver = v == null ? "dev" : $"{v.Major}.{v.Minor}.{v.Build}";
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"# search probe — ZalveMex {ver} — {DateTime.Now:yyyy-MM-dd HH:mm}");
            // Wait for the picture index to warm up; the UI stays live
            // throughout.
            for (int w = 0; w < 240 && !_clipReady; w++)
            {
                if (w == 0) Log.Write("[sprobe] waiting for the picture index…");
                await Task.Delay(ShelfSize);
            }
            Log.Write($"[sprobe] running {ProbeQueries.Length} searches… (pictures {(_clipReady ? "on" : "OFF")})");
            sb.AppendLine($"# picture lane: {(_clipReady ? "on" : "OFF")}");
            foreach (var q in ProbeQueries)
            {
                HybridSearch(q, out _);
                // Let this query's background semantic + picture rerank
                // land before rendering — the probe grades the final
                // blend, not the keyword first pass.
                bool wantSem = _embed.Available && q.Trim().Split(' ',
                    StringSplitOptions.RemoveEmptyEntries).Length >= 2
                    && q.Trim().Length >= 6;
                bool wantPic = _clipReady && q.Trim().Length >= 3;
                // Polls every 100 ms for up to 6000 ms; if a cache entry never appears, the query
                // is graded on whatever blend exists at that point.
                for (int waitMs = 0; waitMs < 6000; waitMs += 100)
                {
                    bool semDone = !wantSem || _semCache.ContainsKey(q);
                    bool picDone = !wantPic || _picCache.ContainsKey(q);
                    if (semDone && picDone) break;
                    await Task.Delay(100);
                }
                // Searched a second time, so the report grades the blend after the background
                // reranks filled _semCache and _picCache.
                var hits = HybridSearch(q, out var weak);
                sb.AppendLine($"## {q}   ({hits.Count} hits{(weak ? " · weak keyword lane" : "")})");
                int n = 0;
                foreach (var h in hits.Take(24))
                {
                    string t = (h.Title ?? "").Replace('\n', ' ');
                    // Titles are flattened to one line and cut to 70 characters plus an ellipsis,
                    // so each hit stays on a single report row.
                    if (t.Length > 70) t = t.Substring(0, 70) + "…";
                    sb.AppendLine($"  {++n,2}. #{h.Id} {(_lastPic.ContainsKey(h.Id) ? "[pic] " : "")}{t}");
                }
                // A failure building the grouped lane is written into the report line, so one bad
                // query doesn't end the whole probe.
                try
                {
                    // At most 48 hits feed the chain lane. Example: 120 hits pass the first 48; 30
                    // hits pass all 30.
                    var lane = ChainVM.SearchChain(q, hits.Count > 48 ? hits.Take(48).ToList() : hits);
                    AnnotateChainIdentity(lane);
                    var grouped = RegroupLane(lane.Blocks);
                    sb.AppendLine("  lane: " + string.Join(" · ", grouped.Take(24).Select(x =>
                    {
                        string tt = (x.Source.Title ?? "").Replace('\n', ' ');
                        if (tt.Length > 28) tt = tt.Substring(0, 28) + "…";
                        return tt + " {" + ChainDisplayName(x.HomeChainTitle ?? "—") + "}";
                    })));
                }
                catch (Exception e) { sb.AppendLine("  lane: (" + e.Message + ")"); }
                // Built again outside the try above, so an exception here is caught only by the
                // outer handler, which stops the whole probe.
                var qq = ChainVM.SearchChain(q, hits.Count > 48 ? hits.Take(48).ToList() : hits);
                AnnotateChainIdentity(qq);
                var lv = LaneEvidence(qq.Blocks);
                var names = RailNamedChains(q, lv);
                var nameTitles = names.Select(c => c.Title).ToList();
                sb.AppendLine($"  read as: {ChainNominator.Explain(q)}");
                // Shows at most NudgeWindowMin chain names and counts the remainder. If the window
                // were 5 and 8 names came back, the line would end "(+3 more)".
                sb.AppendLine($"  chains by name: {(nameTitles.Count == 0 ? "—" : string.Join(" | ", nameTitles.Take(NudgeWindowMin)))}"
                    + (nameTitles.Count > NudgeWindowMin ? $"  (+{nameTitles.Count - NudgeWindowMin} more)" : ""));
            }
            string scratchOut = System.IO.Path.Combine(@"C:\Users\devuser\ClaudeCodeBase",
                "scratch-sprobe-" + ver + ".txt");
            File.WriteAllText(scratchOut, sb.ToString());
            Log.Write("[sprobe] done → " + scratchOut);
            Status.Text = "🧪 Search probe written: " + System.IO.Path.GetFileName(scratchOut);
        }
        catch (Exception ex) { Log.Write("[sprobe] " + ex.Message); }
        finally { _rankWithoutMemory = false; }
    }

    // ───────────────────────────── The veil ─────────────────────────────
    // Veils the open second stage and repaints it.
    private void VeilStage()
    {
        if (!SecondChainOpen) return;
        _stageVeiled = true;
        RefreshSecondChain();
    }

    // Setting it refreshes the YouTube chip.
    private long _secondPlaylistId
    {
        get => _secondPlaylistIdRaw;
        set
        {
            // Only a real change queues a chip refresh. The refresh runs at Background priority,
            // after the setter's caller has finished.
            if (_secondPlaylistIdRaw == value) return;
            _secondPlaylistIdRaw = value;
            Dispatcher.BeginInvoke(new Action(UpdateYouTubeChip),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// The stage counts as open when either a chain or a playlist holds it.
    /// </summary>
    public bool SecondChainOpen => _secondChainId > 0 || _secondPlaylistId > 0;
    public void OpenSecondChain(long chainId, long focusBlockId = 0, bool announce = true)
    {
        // The "ui:secondChain" setting set to "0" turns the second stage off entirely.
        if (_store.GetSetting("ui:secondChain") == "0") return;
        // A pending draft may veto the switch; in that case nothing on the stage changes.
        if (!ConfirmLeaveDraft(chainId, out var refocus)) return;
        // Remembered open tiles belong to one chain, so they are dropped only when a different
        // chain arrives; reopening the same chain keeps them.
        if (chainId != _secondChainId) _openStageTiles.Clear();
        DiscardUnnamedPlaylist();
        FreshOnStageChange(chainId);
        _stageVeiled = false;
        _secondFocusId = focusBlockId;
        // The generation bump is taken before the new view model is built.
        _showGen++; ClearTwins(); ClearShowProps();
        var svm = BuildChainVM(chainId, ChainAccentHex(chainId), focusBlockId);
        // Queued at Loaded priority so the legend chip hides after layout, and only when the chain
        // exists.
        if (svm != null) Dispatcher.BeginInvoke(new Action(() => HideLegendChip(true)), System.Windows.Threading.DispatcherPriority.Loaded);
        if (svm == null) { Status.Text = "⛓ That chain isn't here anymore."; return; }
        foreach (var bvm in svm.Blocks) bvm.OnSecondStage = true;
        svm.IsStage = true;
        ApplyOpenStageTiles(svm);
        PutDraftFrontFirst(svm);
        // A chain and a playlist never hold the stage together; opening a chain clears the
        // playlist id. This goes through the setter, so the YouTube chip refreshes.
        _secondChainId = chainId; _secondPlaylistId = 0;
        _stageUserCleared = false;
        StageEmptyPanel.Visibility = Visibility.Collapsed;
        // A failed write of the remembered stage chain is ignored; it only feeds LastStageChainId
        // after a restart.
        try { _store.SetSetting("stage:last", chainId.ToString()); } catch { }
        LabelStageClear();
        RecordStageStop(chainId, focusBlockId);
        RevealSecondStage(svm);
        // A new chain on the stage starts at its head; a focused block
        // keeps its own place.
        if (focusBlockId == 0)
            ScrollSecondLaneHome();
        if (announce) ShowUpperInstructions("Here is the full chain known as:   ",
            ChainDisplayName(svm.Name).ToUpperInvariant(), false);
        // Opening a chain on the stage plays it.
        Dispatcher.BeginInvoke(new Action(PlayerFollowsSecond),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    // Brings a block just added to the stage's chain into view; once the
    // layout has had a few passes without finding its tile, the lane runs
    // to its end instead.
    private void RevealNewestOnStage(long blockId, int attempt = 0)
    {
        // The first call only defers itself; the tile can't exist until the dispatcher has laid
        // out the stage.
        if (attempt == 0)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                new Action(() => RevealNewestOnStage(blockId, 1)));
            return;
        }
        try
        {
            if (SecondHost.Content is ChainVM stage)
            {
                var bvm = stage.Blocks.FirstOrDefault(b => b.Source.Id == blockId);
                if (bvm != null)
                {
                    var tile = TilesFor(new List<BlockVM> { bvm }).FirstOrDefault();
                    if (tile != null && tile.IsLoaded)
                    {
                        tile.BringIntoView();
                        Log.Write($"[second] block {blockId} scrolled into view on the stage");
                        return;
                    }
                }
            }
            var sv = FindLaneScroll(SecondHost);
            // Scrolling to the end is the fallback, but only from the third pass on, which gives
            // the tile two passes to appear first.
            if (sv != null && sv.IsLoaded && attempt >= 3)
            {
                sv.UpdateLayout();
                sv.ScrollToHorizontalOffset(sv.ScrollableWidth);
                Log.Write($"[second] lane ran to its end — block {blockId} joined the stage's chain (tile not found; offset {sv.ScrollableWidth:0})");
                return;
            }
            // Passes 1 through 5 at most; after that the reveal stops silently.
            if (attempt < 5)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                    new Action(() => RevealNewestOnStage(blockId, attempt + 1)));
        }
        catch (Exception ex) { Log.Write("reveal newest: " + ex.Message); }
    }

    // Rewinds the stage lane to the chain's head once its scroller exists.
    private void ScrollSecondLaneHome(int attempt = 0)
    {
        try
        {
            // The first call never searches; the lane scroller exists only after a layout pass. Up
            // to three retries follow.
            var sv = attempt > 0 ? FindLaneScroll(SecondHost) : null;
            if (sv != null)
            {
                sv.ScrollToHorizontalOffset(0);
                Log.Write("[second] lane rewound to head (new chain on the stage)");
                return;
            }
            if (attempt < 3)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                    new Action(() => ScrollSecondLaneHome(attempt + 1)));
            else Log.Write("[second] rewind: no lane scroller found after layout");
        }
        catch (Exception ex) { Log.Write("second rewind: " + ex.Message); }
    }

    // ---- The BENCH: the open playlist's half of the window, with the ----
    // ---- drop door and a play/stop/step transport ----

    // A movie or mixed list rolls; an empty one says so instead.
    private void OpenOtherList(Block pl)
    {
        string kind = PlaylistKind(pl.Id);
        string icon = kind == "movie" ? "🎬" : "🌀";
        // An empty movie or mixed list is explained instead of being rolled.
        if (PlaylistTrackIds(pl.Id).Count == 0)
        {
            ShowUpperInstructions($"{icon} \"{Trunc(ListName(pl.Title), 40)}\" is an older {(kind == "movie" ? "movie" : "mixed")} chain with nothing in it — ",
                "delete it with its ✕, or build a music chain by ticking songs.", false);
            return;
        }
        RollPlaylist(pl);
    }

    public void OpenPlaylistBench(Block pl)
    {
        // Music lists open on the rails; every other kind rolls through OpenOtherList.
        if (PlaylistKind(pl.Id) == "music")
        {
            OpenListOnRails(pl);
            return;
        }
        OpenOtherList(pl);
    }

    public void BenchSay(string lead, string accent = null)
    {
        // A null lead shows nothing; a null accent becomes an empty string.
        if (lead == null) return;
        ShowUpperInstructions(lead, accent ?? "", false);
    }

    // The bench's drop door: a chain dragged in joins or replaces the stage;
    // a YouTube link or a block joins the open playlist, a group lands as
    // one add, a drop beside a tile reorders, and a playlist pours its
    // tracks in.
    private void WireBenchDrop()
    {
        SecondChainWrap.AllowDrop = true;
        SecondChainWrap.PreviewDragOver += (_, ev) =>
        {
            // A chain drag is accepted even with no playlist open, because it can join or replace
            // the stage chain.
            if (ev.Data.GetDataPresent("chainId"))
            {
                ev.Effects = DragDropEffects.Copy; ev.Handled = true;
                BenchArmed(true);
                return;
            }
            // Blocks and YouTube links are only accepted while a playlist is open on the bench.
            if (_secondPlaylistId <= 0 ||
                (!ev.Data.GetDataPresent("blockId") && !ev.Data.GetDataPresent("ytUrl"))) return;
            ev.Effects = DragDropEffects.Copy; ev.Handled = true;
            BenchArmed(true);
            // Show where the release will GO before writing anything.
            if (ev.Data.GetData("blockId") is long dragId
                && PlaylistTrackIds(_secondPlaylistId).Contains(dragId))
            {
                var d = FindTile(ev.OriginalSource as DependencyObject);
                if (d != null && d.Tag is BlockVM)
                {
                    var tr = d.TransformToVisual(SecondChainWrap).Transform(new Point(0, 0));
                    var gr = ev.GetPosition(d).X > d.ActualWidth / 2;
                    ShowDropIndicator(SecondChainWrap,
                        gr ? tr.X + d.ActualWidth : tr.X, tr.Y, tr.Y + d.ActualHeight);
                    return;
                }
            }
            RemoveDropIndicator();
        };
        SecondChainWrap.PreviewDragLeave += (_, ev) =>
        {
            BenchArmed(false);
            var p = ev.GetPosition(SecondChainWrap);
            // Drag-leave also fires when moving between children, so the marker is cleared only
            // once the pointer is outside the wrap's bounds.
            if (p.X < 0 || p.Y < 0 || p.X > SecondChainWrap.ActualWidth || p.Y > SecondChainWrap.ActualHeight)
                RemoveDropIndicator();
        };
        SecondChainWrap.PreviewDrop += (_, ev) =>
        {
            BenchArmed(false);
            RemoveDropIndicator();
            _stageVeiled = false;
            if (ev.Data.GetData("chainId") is long chainId)
            {
                ev.Handled = true;
                // With no playlist open, a chain dropped on the stage
                // joins the chain already there.
                if (_secondPlaylistId <= 0 && JoinChainOnStage(chainId))
                    return;
                // Replace whatever's there (bench playlist or chain).
                if (_secondPlaylistId > 0)
                {
                    ReleaseBenchFilters(); // playlist narrowing can't ride a chain
                    if (_railAudioOnly != null) { _railAudioOnly = null; BuildTopicBar(); }
                    // The playlist id is cleared before OpenSecondChain, so the stage never holds
                    // both.
                    _secondPlaylistId = 0;
                }
                OpenSecondChain(chainId); // announces
                if (ev.Data.GetDataPresent("fromActiveTitle"))
                    ClearActiveChain(chainId);
                return;
            }
            // A YouTube link dropped on an open playlist joins it.
            if (_secondPlaylistId > 0 && ev.Data.GetData("ytUrl") is string ytUrlDrop
                && ytUrlDrop.Length > 0)
            {
                ev.Handled = true;
                AddYouTubeToBench(ytUrlDrop,
                    ev.Data.GetData("ytTitle") as string ?? "YouTube video",
                    ev.Data.GetData("ytChannel") as string);
                return;
            }
            // Not a chain: a playlist-toolkit drag. Only meaningful with
            // a bench open.
            if (_secondPlaylistId <= 0
                || !(ev.Data.GetData("blockId") is long droppedId)) return;
            ev.Handled = true;

            var dest = _store.GetBlock(_secondPlaylistId);
            var src = _store.GetBlock(droppedId);
            if (dest == null || src == null) return;
            var dropMany = ev.Data.GetData("blockIds") as long[];
            // A GROUP dropped on the chain lands as ONE add — the dest track
            // list re-read after each pour, one reload and one status at
            // the end.
            if (dropMany != null && dropMany.Length > 1)
            {
                var p0 = dest;
                var ord = PlaylistTrackIds(p0.Id);
                var kind0 = PlaylistKind(p0.Id);
                long lib = _store.GetOrCreateChainByTitle(PlaylistLibraryChain);
                int hits = 0, missed = 0;
                foreach (var srcM in dropMany.Select(_store.GetBlock).OfType<Block>())
                {
                    if (srcM.Proc == PlaylistProc)
                    {
                        var (h, m) = PourPlaylistInto(p0, srcM);
                        hits += h; missed += m;
                        // A pour writes the playlist directly, so the local order is re-read
                        // before later copies append to it.
                        ord = PlaylistTrackIds(p0.Id);
                        continue;
                    }
                    if (CopyIntoPlaylist(p0, srcM, kind0, lib, ord, false)) hits++;
                    else missed++;
                }
                // Saved once after the whole group, and only if at least one item was added.
                if (hits > 0) FinalizePlaylistAdds(p0, ord);
                // The selection across all chains is cleared, since the group drop has consumed
                // it.
                foreach (var m in _chains.SelectMany(c => c.FilteredBlocks)) m.IsSelected = false;
                UpdateSelectionBar();
                if (hits > 0) Reload(false);
                string what2 = kind0 == "movie" ? "videos" : kind0 == "any" ? "blocks" : "songs";
                Status.Text = $"☑ Added {hits} to \"{Trunc(p0.Title, 40)}\""
                    + (missed > 0 ? $" — {missed} left out (this chain takes {what2})." : ".");
                Log.Write($"[playlist] group drop into {p0.Id}: {hits} added, {missed} refused");
                return;
            }
            // A drop beside a tile is a reorder, whatever the dragged item is.
            if (TryReorderBench(dest, droppedId, ev.OriginalSource as DependencyObject, ev))
                return;
            // A PLAYLIST dropped on the open chain POURS its tracks in.
            if (src.Proc == PlaylistProc)
            {
                // Pouring a playlist into itself is refused.
                if (src.Id == dest.Id)
                {
                    BenchSay("🎛 That's this chain — ", "drop a different one in.");
                    return;
                }
                var (added, missed) = PourPlaylistInto(dest, src);
                if (added > 0) Reload(false);
                string whatM = PlaylistKind(dest.Id) == "movie" ? "videos" : PlaylistKind(dest.Id) == "any" ? "blocks" : "songs";
                if (added > 0)
                {
                    Status.Text = $"🎛 Poured {added} item{(added == 1 ? "" : "s")} from \"{Trunc(src.Title, 40)}\" into \"{Trunc(dest.Title, 40)}\""
                        + (missed > 0 ? $" — {missed} refused (wrong kind for this chain)." : ".");
                    BenchSay("🎛 Poured in — ", $"{added} from that chain" + (missed > 0 ? $", {missed} refused" : "") + ".");
                }
                else if (missed > 0)
                {
                    Status.Text = $"🎛 \"{Trunc(src.Title, 40)}\" holds nothing this chain takes — {missed} refused (it takes {whatM}).";
                    BenchSay("🎛 This chain takes " + whatM + " — ", $"all {missed} were the wrong kind.");
                }
                else if (PlaylistTrackIds(src.Id).Count == 0)
                {
                    Status.Text = "🎛 \"" + Trunc(src.Title, 40) + "\" is empty — no tracks to add.";
                    BenchSay("🎛 That chain is empty — ", "drop one that has tracks in it.");
                }
                else
                {
                    Status.Text = "🎛 Nothing new in \"" + Trunc(src.Title, 40) + "\" — this chain already has it all.";
                    BenchSay("🎛 Already had them — ", "nothing new to add.");
                }
                return;
            }
            if (!AddBlockToTypedPlaylist(dest, src)) return;
            Reload(false);
            Status.Text = $"🎛 Added \"{Trunc(src.Title, 40)}\" to \"{Trunc(dest.Title, 40)}\".";
        };
    }

    // Announces the armed bench once per change.
    private void BenchArmed(bool on)
    {
        // Announces only on a change of state, and only while a playlist is open, so repeated
        // drag-over events don't repeat the message.
        if (_secondPlaylistId <= 0 || on == _benchArmedNow) return;
        _benchArmedNow = on;
        if (on) BenchSay("Release it here — ", "it joins this chain");
    }

    private Block BenchBlock() => _secondPlaylistId > 0 ? _store.GetBlock(_secondPlaylistId) : null;

    private void BenchPlay_Click(object sender, RoutedEventArgs e)
    {
        var pl = BenchBlock();
        if (pl == null) return;
        if (PlaylistKind(pl.Id) != "music")
        {
            RollPlaylist(pl);
            PaintBenchTransport();
            return;
        }
        // When this list's music is already loaded, play toggles it; otherwise it resumes the
        // list, unless the list is empty.
        if (_musicBlock?.Id == pl.Id && _music != null) ToggleMusic();
        else if (PlaylistTrackIds(pl.Id).Count == 0)
            BenchSay("🎵 Nothing to play yet — ", "drag songs in first.");
        else ResumePlaylist(pl);
        PaintBenchTransport();
    }

    // The chain the stage last held: the stage trail first, then the
    // remembered last stage chain, the history, and finally the chain
    // with the newest block stamp.
    long LastStageChainId()
    {
        // Walks the trail backwards from the current position, skipping playlist entries and
        // chains that no longer exist.
        for (int i = _stagePos; i >= 0 && i < _stageTrail.Count; i--)
            if (!_stageTrail[i].IsPlaylist
                && _store.GetChain(_stageTrail[i].ChainId) != null)
                return _stageTrail[i].ChainId;
        // The trail only holds what THIS launch walked; the one-deep store
        // survives restart + window switches.
        if (long.TryParse(_store.GetSetting("stage:last"), out var lastId) && lastId > 0)
        {
            var c = _store.GetChain(lastId);
            // Mail chains are never returned as the last stage chain.
            if (c != null && c.Kind != ChainKind.Mail) return lastId;
        }
        // The history: the newest chain that is NOT the active one.
        long active = _chains.FirstOrDefault(c => c.IsActive)?.ChainId ?? 0;
        foreach (ChainHist h in _history.OfType<ChainHist>())
        {
            if (h.Id == active) continue;
            if (_store.GetChain(h.Id) != null) return h.Id;
        }
        // No remembered prior chain → the newest block stamp in the store.
        try
        {
            var newest = _store.NewestBlockTimes();
            // Returns 0 when no non-mail chain other than the active one has a block stamp.
            return newest.Where(kv => kv.Key != active)
                         .OrderByDescending(kv => kv.Value).Select(kv => kv.Key)
                         .FirstOrDefault(id => { var ch = _store.GetChain(id); return ch != null && ch.Kind != ChainKind.Mail; });
        }
        catch (Exception ex) { Log.Write("LastStageChainId: " + ex.Message); return 0; }
    }

    private void BenchStop_Click(object sender, RoutedEventArgs e)
    {
        var pl = BenchBlock();
        if (pl == null) return;
        if (PlaylistKind(pl.Id) != "music")
            StopRoll("⏹ Chain stopped.");
        else if (_musicBlock?.Id == pl.Id)
            StopMusic();
        PaintBenchTransport();
    }

    private void BenchNext_Click(object sender, RoutedEventArgs e)
    {
        var pl = BenchBlock();
        if (pl == null) return;
        // Non-music lists step the roll. Music steps only when this list's music is the one
        // loaded.
        if (PlaylistKind(pl.Id) != "music") RollAdvance(1);
        else if (_musicBlock?.Id == pl.Id && _music != null) NextTrack(userStep: false);
        else BenchSay("🎵 Press play first — ", "there's nothing running to advance.");
        PaintBenchTransport();
    }

    private void BenchPrev_Click(object sender, RoutedEventArgs e)
    {
        var pl = BenchBlock();
        if (pl == null) return;
        if (PlaylistKind(pl.Id) != "music") RollAdvance(-1);
        else if (_musicBlock?.Id == pl.Id && _music != null) PrevTrack();
        else BenchSay("🎵 Press play first — ", "there's nothing running to step back through.");
        PaintBenchTransport();
    }

    // The bench chain wears the open playlist's play state.
    internal void PaintBenchTransport()
    {
        // Playing means either this list's music shows the pause glyph, or this list is the one
        // rolling.
        bool playing = _secondPlaylistId > 0
            && ((_musicBlock?.Id == _secondPlaylistId) && _musicPlayGlyph?.Text == "⏸"
                || _rollPlId == _secondPlaylistId);
        if (SecondHost.Content is ChainVM b && b.IsBench) b.BenchPlaying = playing;
    }

    // The playlist's on-bench sublist: its tracks loose on the wrap, each
    // with its own ✕, coloured by the list's kind (music, movie or any).
    private ChainVM BuildBenchVM(Block pl, string kind)
    {
        var order = PlaylistTrackIds(pl.Id);
        var tiles = order.Select(_store.GetBlock).Where(b => b != null).ToList();
        EnsureTrackArt(tiles);
        string accent = kind == "movie" ? "#E1662B" : kind == "any" ? "#5B3FE0" : "#C0327E";
        bool playing = _musicBlock?.Id == pl.Id && _musicPlayGlyph?.Text == "⏸"
            || _rollPlId == pl.Id;
        // The current track is marked only while this list's music plays.
        long playingId = playing && _musicBlock?.Id == pl.Id ? (Current()?.Id ?? 0L) : 0;
        return ChainVM.BenchChain(pl.Title, accent, tiles, playingId,
            playing, kind == "music", PhonePushStamp(pl.Id) > 0);
    }

    // Per-track removal — off the playlist document, or off the stage's
    // chain; either way the block stays in memory.
    private async void BenchTrackRemove_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var vm = (((sender as FrameworkElement)?.DataContext) as BlockVM);
        if (vm == null) return;
        // A library-preview row's ✕ removes just that row.
        if (vm.InLibPreview) { LibRailRemove(vm); return; }
        // Hiding comes first; a searched-in expansion leaves
        // (TakeLaidSongsOff).
        if (await HideOnStage(vm)) return;
        // A block laid on the stage by expansion (ExpandedFrom > 0) leaves through
        // TakeLaidSongsOff rather than being removed from the chain's membership.
        if (vm.ExpandedFrom > 0) { TakeLaidSongsOff(new List<BlockVM> { vm }); return; }
        // A list opened on the chain leaves through the list door.
        if (_secondPlaylistId <= 0 && IsListOnRegistry(vm.Source, _secondChainId))
        { DeleteMusicLists(new List<Block> { vm.Source }, ask: true); return; }
        // A list's own card explains itself instead of shattering.
        if (_secondPlaylistId <= 0 && vm.IsPlaylist && ListOwningChain(_secondChainId)?.Id == vm.Source.Id)
        { Status.Text = "🎵 That's \"" + Trunc(ListName(vm.Source.Title), 40) + "\" itself — the chain IS it. ✕ on the chain's title deletes it."; return; }
        Log.Write($"[stage-x] ✕ clicked on block {vm.Source.Id} \"{Trunc(vm.Source.Title, 40)}\" (secondPlaylist={_secondPlaylistId}, secondChain={_secondChainId})");
        // A second ✕ on the same block while its burst still runs is ignored; the id leaves the
        // set in the finally below, even when the animation throws.
        if (!_stageShattering.Add(vm.Source.Id)) return; // already shattering
        // The chain and playlist ids are captured before the shatter animation awaits, so the
        // check after it can tell whether the stage moved while the burst played.
        long chainAt = _secondChainId, listAt = _secondPlaylistId;
        try
        {
            HideHover(); // a tooltip drawn over the shatter reads as a button
            var tls = TilesFor(new List<BlockVM> { vm });
            if (tls.Count > 0)
                await Disintegrate.RunAsync(FxLayer, tls); // the tile really leaves
        }
        catch (Exception ex) { Log.Write("stage-x shatter: " + ex.Message); }
        finally { _stageShattering.Remove(vm.Source.Id); }
        // The stage may have changed while the burst played; if the chain
        // or playlist moved, the block stays where it was.
        if (_secondChainId != chainAt || _secondPlaylistId != listAt)
        {
            Log.Write($"[stage-x] stage changed during the burst — block {vm.Source.Id} left where it was");
            return;
        }
        // With no playlist on the bench, the ✕ edits chain membership; the block itself is not
        // deleted from the store.
        if (_secondPlaylistId <= 0)
        {
            // A chain's member — off the CHAIN.
            if (_secondChainId <= 0) return;
            var sx = _store.GetChain(_secondChainId);
            // Reminders tied to this membership are retired before the block leaves the chain.
            RetireRemindersLeaving(_secondChainId, new[] { vm.Source.Id });
            _store.RemoveBlocksFromChain(_secondChainId, new[] { vm.Source.Id });
            Status.Text = $"⛓ Removed \"{Trunc(vm.Source.Title, 40)}\" from \"{ChainDisplayName(sx?.Title ?? "this chain")}\" — it stays in your memory.";
            Log.Write($"[stage] block {vm.Source.Id} taken off chain {_secondChainId}");
            RefreshSecondChain();
            return;
        }
        var pl = _store.GetBlock(_secondPlaylistId);
        if (pl == null) return;
        var order = PlaylistTrackIds(pl.Id);
        // If the track is no longer in the stored order, nothing is written or announced; Remove
        // drops only the first occurrence of a duplicated id.
        if (!order.Remove(vm.Source.Id)) return;
        WritePlaylistOrder(pl, order);
        BenchSay("🎛 Taken off the chain — ", "\"" + Trunc(vm.Source.Title, 40) + "\" is still in your vault.");
        Status.Text = $"🎛 Removed \"{Trunc(vm.Source.Title, 40)}\" from \"{Trunc(pl.Title, 40)}\".";
        Reload(false);
    }
}
