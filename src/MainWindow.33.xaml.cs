/*
 * Part of the main window: it measures the first frames of the landing page and the motion of an
 * animated slide, and it keeps an editable draft copy of the 2nd's chain. CountHomeFrames and
 * WhenHomeDrawn share the `_homeFrames` counter and the `_homeFrameTick` handler, so a
 * continuation waits for the counter to reach three frames. StartGlide runs the window glide and
 * hands LandSlideShot to its arrival callback. BeginSlideMeter hooks rendering and dispatcher
 * events into a SlideRun, and EndSlideMeter unhooks them and writes timing lines from a pool
 * thread. The draft methods keep `_draft` in the store's stage draft setting while blocks are
 * hidden, restored or moved to the front.
 */
using System.Collections;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : Window
{
    /// Starts counting the frames the landing page presents.
    private void CountHomeFrames()
    {
        // Any earlier counter is removed first, so calling this twice never leaves two handlers
        // adding to the same count.
        StopHomeFrames();
        _homeFrames = 0;
        // The delegate is kept in a field because unsubscribing needs this exact instance, and
        // because a non-null field is how WhenHomeDrawn tells that a counter is running.
        _homeFrameTick = (_, _) => _homeFrames++;
        CompositionTarget.Rendering += _homeFrameTick;
    }

    private void StopHomeFrames()
    {
        // Clearing the field marks "no counter running", so a later WhenHomeDrawn runs its action
        // at once.
        if (_homeFrameTick is not null) CompositionTarget.Rendering -= _homeFrameTick;
        _homeFrameTick = null;
    }

    /// Runs `then` once the landing page has presented 3 frames, or after 600 ms;
    /// at once when no counter is running. Dropped if a newer stage build began meanwhile.
    private void WhenHomeDrawn(int gen, Action then)
    {
        // On this path the action runs synchronously, and the `gen` check is skipped; only the
        // deferred path below compares generations.
        if (_homeFrameTick is null || _homeFrames >= 3) // no counter running, or enough frames already
        {
            StopHomeFrames();
            then();
            return;
        }
        // The 600 ms cap is tested only inside a Rendering tick, so the action fires on the first
        // frame after the cap passes.
        var sw = Stopwatch.StartNew();
        // Declared before it is assigned, so the lambda can unsubscribe itself.
        EventHandler? tick = null!;
        tick = (_, _) =>
        {
            // Example: called after one frame, the action runs on the frame that brings
            // `_homeFrames` to 3, or on the first frame after 600 ms if frames arrive too slowly.
            if (_homeFrames >= 3 || sw.ElapsedMilliseconds >= 600)
            {
                CompositionTarget.Rendering -= tick;
                StopHomeFrames();
                // A stale generation still has its counter and tick removed; only the action is
                // skipped.
                if (gen == _slideGen) then();
            }
        };
        CompositionTarget.Rendering += tick;
    }

    /// Starts the glide over the window's own rectangle.
    private void StartGlide(SlideGlide g, int gen, double fromEdge, double toEdge, double ms,
        Func<double, double>? ease, Action? covered, Action<Action> arrived)
    {
        _glide = g;
        var rect = Interop.GetWindowRectPx(_selfHwnd);
        if (_uncloakNet is not null)
        {
            // Stop then Start resets the countdown, giving the timer the glide length plus 3000
            // ms: a 250 ms glide gets 3250 ms.
            _uncloakNet.Stop(); _uncloakNet.Interval = TimeSpan.FromMilliseconds(ms + 3000); _uncloakNet.Start();
        }
        // `covered` is queued on the window's dispatcher at Render priority instead of running on
        // the glide's callback, and `arrived` receives LandSlideShot as the step that drops the
        // still picture.
        g.Start(_selfHwnd, rect, fromEdge, toEdge, ms, ease,
            covered is null ? null : () => Dispatcher.BeginInvoke(new Action(covered), DispatcherPriority.Render),
            () => arrived(LandSlideShot));
    }

    /// The slide has landed: drop the still picture. Idempotent.
    private void LandSlideShot()
    {
        // The flag makes a second call a no-op, so both the glide's arrival and other paths can
        // call this.
        if (!_slideShotOn) return;
        _slideShotOn = false;
        RootGrid.Clip = null;
        SlideShot.Visibility = Visibility.Collapsed;
        SlideShot.RenderTransform = null;
        SlideShot.Source = null;
    }

    /// The slide's ease, snapped to the DPI scale unless the "ui:slideSnap" setting is "0".
    private SnapEase? SlideEase(IEasingFunction inner, double from, double to)
    {
        var scale = 1.0;
        // If the DPI lookup throws, the scale stays 1.0.
        try { scale = VisualTreeHelper.GetDpi(this).DpiScaleX; } catch { }
        // Only the exact value "0" turns snapping off; any other value gets the snapped ease built
        // from `from`, `to` and the scale.
        return _store.GetSetting("ui:slideSnap") == "0" ? new SnapEase(inner) : new SnapEase(inner, from, to, scale);
    }

    /// Opens the landing meter for an animated slide.
    private void BeginSlideMeter(string kind, double fromX, double plannedMs, SlideGlide? glide = null)
    {
        // A previous meter whose land never arrived is closed as "cut short" rather than dropped.
        EndSlideMeter("cut short");
        try
        {
            // The id is learned once, so the first call must come from the ui thread.
            if (_uiThreadId == 0) _uiThreadId = GetCurrentThreadId(); // learned on the ui thread
            // These baselines are subtracted in EndSlideMeter to count the collections that
            // happened during the slide.
            var gc0 = GC.CollectionCount(0); var gc1 = GC.CollectionCount(1); var gc2 = GC.CollectionCount(2);
            // Stopwatch ticks are turned into milliseconds: a gap of Frequency/10 ticks gives 100
            // ms. A value of -1 means no ask was recorded, and the log then leaves the note out.
            double sinceAsk = _slideAskedTs > 0 ? (Stopwatch.GetTimestamp() - _slideAskedTs) * 1000.0 / Stopwatch.Frequency : -1;
            var run = new SlideRun
            {
                Kind = kind, FromX = fromX, PlannedMs = plannedMs,
                Gc0 = gc0, Gc1 = gc1, Gc2 = gc2, SinceAskMs = sinceAsk
            };
            // The wait ledger since the last slide goes with this slide, then starts over.
            StopWaitWatch();
            if (_waitOps is not null)
            {
                // Only the four heaviest waits are kept, and the ledger is cleared so the next
                // slide starts empty.
                run.Waited = TopOps(_waitOps, 4);
                _waitOps = null;
            }
            // EndSlideMeter multiplies position deltas by this scale to report pixels.
            try { run.Scale = VisualTreeHelper.GetDpi(this).DpiScaleX; } catch { }
            // The thread-time snapshot taken at the start is awaited later by the logging task in
            // EndSlideMeter.
            run.Cpu0 = Task.Run(ThreadTimes); // on the thread pool, off the ui thread
            if (glide is not null) { run.Glide = glide; run.Scale = 1.0; run.ShotMs = _slideShotMs; } // glide frames come from the glide, px raw
            // Time and position are appended together, so T and X stay the same length and
            // EndSlideMeter can index X with T's indices.
            run.Tick = (_, _) => { run.T.Add(run.Sw.Elapsed.TotalMilliseconds); run.X.Add(SlideTransform.X); };
            // Dispatcher operations run while the slide is in flight, paired Started/Completed.
            run.Started = (_, e) => run.Starts[e.Operation] = Stopwatch.GetTimestamp();
            run.Aborted = (_, e) => run.Starts.Remove(e.Operation); // never ran
            run.Completed = (_, e) =>
            {
                // An operation with no recorded start was already running before the hooks were
                // attached, and it is skipped.
                if (!run.Starts.Remove(e.Operation, out long ts)) return;
                var exec = (Stopwatch.GetTimestamp() - ts) * 1000.0 / Stopwatch.Frequency;
                // Operations under 4 ms are dropped. The rest are filed with their priority, their
                // run time, and their start measured on the slide's stopwatch.
                if (exec < 4) return;
                AddOp(run.Ops, DescribeOp(e.Operation) + " @" + e.Operation.Priority,
                    exec, run.Sw.Elapsed.TotalMilliseconds - exec);
            };
            // A glide supplies its own frame samples, so the per-frame tick is attached only for
            // the live panel.
            if (glide is null) CompositionTarget.Rendering += run.Tick;
            Dispatcher.Hooks.OperationStarted += run.Started;
            Dispatcher.Hooks.OperationAborted += run.Aborted;
            Dispatcher.Hooks.OperationCompleted += run.Completed;
            _slideRun = run;
        }
        catch (Exception ex) { Log.Write("[slidemeter] " + ex.Message); }
    }

    /// Closes the landing meter: unhooks, computes the facts and files the "[slidemeter]"
    /// lines on the legible perf log (`how` = landed / cut short).
    private void EndSlideMeter(string how)
    {
        // This runs before the null check, so it also happens when no meter is open, including
        // every BeginSlideMeter call.
        if (how == "cut short") CancelGlide(); // a cut-short slide drops its pending glide build
        ReleaseSlideHits();
        // The field is cleared before unhooking, so a second call finds nothing to close.
        var run = _slideRun; if (run is null) return; _slideRun = null;
        var ops = run.Ops;
        try
        {
            // Removing a tick that was never attached, as on the glide path, has no effect.
            CompositionTarget.Rendering -= run.Tick;
            Dispatcher.Hooks.OperationStarted -= run.Started;
            Dispatcher.Hooks.OperationAborted -= run.Aborted;
            Dispatcher.Hooks.OperationCompleted -= run.Completed;
            // A finished glide brings its own frame times and edges.
            var glide = run.Glide;
            // A cut-short glide adds no samples, and with no tick attached it falls into the "only
            // 0 frame(s)" line below.
            if (glide is not null && how != "cut short") { run.T.AddRange(glide.Times); run.X.AddRange(glide.Edges.Select(e => (double)e)); }
            var m = run; double total = run.Sw.Elapsed.TotalMilliseconds;
            // Fewer than three samples give at most one gap, too few for the percentile and spread
            // figures.
            if (m.T.Count < 3)
            {
                Log.Write($"[slidemeter] {m.Kind} {how} after {total:0}ms — only {m.T.Count} frame(s) drawn");
                return;
            }
            var gaps = new List<double>(m.T.Count - 1);
            for (int i = 1; i < m.T.Count; i++) gaps.Add(m.T[i] - m.T[i - 1]);
            var sorted = gaps.OrderBy(g => g).ToList();
            // Nearest-rank 95th percentile: with 20 gaps, Ceiling(19)-1 gives index 18, the second
            // largest gap.
            double p95 = sorted[Math.Min(sorted.Count - 1, (int)Math.Ceiling(sorted.Count * 0.95) - 1)];
            // IndexOf returns the first gap equal to the maximum; the time reported is T[iMax +
            // 1], the frame that ended that gap.
            int iMax = gaps.IndexOf(sorted[^1]);
            double consumedMs = m.T[^1] - m.T[0];
            // The rate counts intervals over the sampled span: 31 samples across 500 ms give 60
            // fps.
            double fps = consumedMs > 0 ? (m.T.Count - 1) * 1000.0 / consumedMs : 0;
            int firstMove = -1;
            for (int i = 0; i < m.T.Count; i++) if (Math.Abs(m.X[i] - m.FromX) > 0.5) { firstMove = i; break; } // 0.5px: ignore layout/DPI noise
            string firstLine = firstMove >= 0 ? $"first move +{m.T[firstMove]:0}ms ({Math.Abs(m.X[firstMove] - m.FromX) * m.Scale:0}px)" : "never moved";
            double bigStep = 0, bigAt = 0;
            // The largest frame-to-frame move, in pixels: a 10-unit step at scale 1.5 is reported
            // as 15px.
            for (int i = 1; i < m.T.Count; i++) { double d = Math.Abs(m.X[i] - m.X[i - 1]) * m.Scale; if (d > bigStep) { bigStep = d; bigAt = m.T[i]; } }
            int gc0 = GC.CollectionCount(0) - m.Gc0, gc1 = GC.CollectionCount(1) - m.Gc1, gc2 = GC.CollectionCount(2) - m.Gc2;
            string askNote = m.SinceAskMs >= 0 ? $" · motion began {m.SinceAskMs:0}ms after the ask" : "";
            string line = $"[slidemeter] {m.Kind} {how}: {m.T.Count} frames in {total:0}ms ({fps:0} fps; planned {m.PlannedMs:0}ms){askNote} · " +
                $"gap avg {gaps.Average():0.0} p95 {p95:0.0} max {sorted[^1]:0} @{m.T[iMax + 1]:0} · " + // a long gap lands AFTER T[iMax]
                $"late >25ms ×{gaps.Count(g => g > 25)} >34ms ×{gaps.Count(g => g > 34)} >50ms ×{gaps.Count(g => g > 50)} · " +
                $"{firstLine} · biggest step {bigStep:0}px @{bigAt:0} · gc {gc0}/{gc1}/{gc2} · " +
                (m.Glide is { } gl
                    ? $"glide (print {m.ShotMs:0}ms, ulw avg {gl.UlwMs / Math.Max(1, gl.UlwN):0.0} max {gl.UlwMax:0.0}ms, glide thread cpu {gl.CpuMs:0}ms)"
                    : m.ShotMs >= 0 ? $"still picture {m.ShotMs:0}ms" : "live panel") +
                $" · busy moving: {TopOps(ops, 5)}" +
                (m.Waited is not null ? " · busy waiting: " + m.Waited : "");
            var profile = "[slidemeter]   gaps " + string.Join(" ", gaps.Select(g => g.ToString("0"))); // the whole shape, for the record
            // Filed off the ui thread, with the threads' CPU since the slide began.
            var cpuBefore = run.Cpu0;
            // The log writes and the 500 ms wait run on the thread pool. An exception inside this
            // task stays in the discarded task and never reaches the catch below.
            _ = Task.Run(async () =>
            {
                Log.Write(line);
                Log.Write(profile);
                var before = await cpuBefore;
                await Task.Delay(500);
                var after = await Task.Run(ThreadTimes);
                // Per-thread CPU is the after value minus the before value, with threads missing
                // from the first snapshot counted from zero. Only threads over 5 ms are listed,
                // busiest first.
                var busy = after.Select(kv => (Id: kv.Key, Ms: kv.Value - before.GetValueOrDefault(kv.Key)))
                                .Where(x => x.Ms > 5).OrderByDescending(x => x.Ms)
                                .Select(x => $"{x.Id}={x.Ms:0}ms")
                                .ToList();
                if (busy.Count > 0)
                    Log.Write($"[slidemeter] threads {string.Join(" ", busy)} (this process, over {500}ms, after landing)");
            });
        }
        catch (Exception ex) { Log.Write("[slidemeter] " + ex.Message); }
    }

    /// <summary>
    /// True only for a positive id that equals the current draft's chain.
    /// </summary>
    private bool IsDraftChain(long chainId) => chainId > 0 && _draft is not null && _draft.Chain == chainId;

    /// The block ids hidden on this lane: the draft's, or none.
    private HashSet<long> HiddenOnLane(ChainVM lane) =>
        _draft is null || lane.ChainId != _draft.Chain ? NoIds : _draft.HiddenIds;

    /// <summary>
    /// True for an unsaved chain that is not the stage draft.
    /// </summary>
    private bool IsUnsavedMusicChain(long chainId) => !IsDraftChain(chainId) && IsUnsavedChain(chainId);

    /// Stores the draft (or its absence) under the stage draft setting.
    private void SaveDraftKey()
    {
        var d = _draft;
        // An empty value records that there is no draft.
        if (d is null)
        {
            _store.SetSetting(StageDraftKey, "");
            return;
        }
        // Fields are split by '|'. Joined names use the unit separator U+001F, so commas inside
        // names survive, and each hidden entry is written as id:place:flag.
        _store.SetSetting(StageDraftKey,
            $"{d.Chain}|{d.Base}|{string.Join(",", d.Portals)}|{string.Join(",", d.HiddenIds)}|{string.Join("\u001F", d.Joined)}|{string.Join(",", d.Front)}|" +
            string.Join(",", d.Hidden.Select(h => $"{h.Item1}:{h.Item2}:{(h.Item3 ? 1 : 0)}")));
    }

    /// Moves the draft's front blocks (with the blocks expanded or grouped under them) to the start of the lane.
    private void PutDraftFrontFirst(ChainVM vm)
    {
        var d = _draft;
        // Nothing moves unless a draft exists for this very lane and it has front ids.
        if (d is null || vm.ChainId != d.Chain || d.Front.Count == 0) return;
        try
        {
            var blocks = vm.Blocks;
            var groups = new List<List<BlockVM>>();
            foreach (var id in d.Front)
            {
                int at = -1;
                for (int k = 0; k < blocks.Count; k++)
                    if (blocks[k].Source.Id == id && blocks[k].ExpandedFrom == 0) { at = k; break; }
                if (at < 0) continue;
                var head = blocks[at];
                var key = LaidKey(head);
                var group = new List<BlockVM> { head };
                // The group takes the contiguous blocks that follow and are expanded from the head
                // (by laid key or id) or grouped under it without being a playlist. The first
                // other block ends the group.
                for (int k = at + 1; k < blocks.Count; k++)
                {
                    var b = blocks[k];
                    bool expanded = b.ExpandedFrom != 0 && (b.ExpandedFrom == key || b.ExpandedFrom == head.Source.Id);
                    if (!expanded && !(b.GroupId == head.Source.Id && !b.IsPlaylist)) break;
                    group.Add(b);
                }
                // All groups are lifted out first and then put back in Front order from position
                // 0. Example: Front [7,3] and lane [a,3,3x,b,7] give [7,3,3x,a,b].
                foreach (var b in group) blocks.Remove(b);
                groups.Add(group);
            }
            int pos = 0;
            foreach (var group in groups)
            {
                blocks.InsertRange(pos, group);
                pos += group.Count;
            }
        }
        catch (Exception ex) { Log.Write("[draft] front: " + ex.Message); }
    }

    private static void NoteFront(StageDraft d, IEnumerable<long> shownLeftToRight)
    {
        var shown = shownLeftToRight.ToList();
        // Earlier entries for the shown ids are removed, then the shown ids go first in their
        // on-screen order: Front [5,2,9] with shown [2,4] becomes [2,4,5,9].
        d.Front.RemoveAll(shown.Contains);
        d.Front.InsertRange(0, shown);
    }

    /// Makes the 2nd's chain a draft copy (once), so edits on the stage never write the chain itself.
    /// Returns the draft chain's id, or 0.
    private long EnsureStageDraft(string why)
    {
        long baseId = _secondChainId;
        // No draft is made while the 2nd has no chain, shows a playlist, or is veiled.
        if (baseId <= 0 || _secondPlaylistId > 0 || _stageVeiled) return 0;
        // A chain that is already the draft or unsaved is edited directly, without another copy.
        if (IsDraftChain(baseId) || IsUnsavedChain(baseId)) return baseId;
        var chain = _store.GetChain(baseId);
        if (chain is null) return 0;
        try
        {
            var prev = _draft;
            if (prev is not null)
            {
                RefreshDraftDirty();
                // A dirty earlier draft is saved as a chain when that succeeds. Otherwise its
                // records are dropped, but only if `_draft` still holds that draft after the save
                // attempt.
                if (prev.Dirty && SaveStageDraft(DraftSuggestedName(), false) > 0)
                    Log.Write($"[draft] an earlier unsaved draft {prev.Chain} was kept as a new chain before a new draft began");
                else if (ReferenceEquals(_draft, prev))
                    DropDraftRecords(prev, "a newer draft replaced it", -1);
            }
            var order = _store.GetChainOrder(baseId);
            var draft = _store.CreateChain("✎ " + ChainDisplayName(chain.Title), ChainKind.Search);
            // The copy starts with the base chain's exact block order.
            _store.SetChainOrder(draft.Id, order);
            // BaseOrder is kept so RefreshDraftDirty can tell when the draft has moved away from
            // the base.
            _draft = new StageDraft { Chain = draft.Id, Base = baseId, BaseName = ChainDisplayName(chain.Title), BaseOrder = order };
            SaveDraftKey();
            var mix = _mix;
            // The mix and the followed chain are pointed at the draft, so they keep tracking what
            // the 2nd shows.
            if (mix is not null && !mix.Gone && mix.PlaysChain == baseId) mix.PlaysChain = draft.Id;
            if (_playerFollowedChain == baseId) _playerFollowedChain = draft.Id;
            _secondChainId = draft.Id;
            // A failure to remember the last stage chain is ignored; the draft still stands.
            try { _store.SetSetting("stage:last", draft.Id.ToString()); } catch { }
            _stageSig = null;
            RefreshSecondChain();
            Log.Write($"[draft] ✎ the 2nd's \"{chain.Title}\" (chain {baseId}) → draft chain {draft.Id}, {order.Count} block(s) — {why}; chain {baseId} is never written");
            return draft.Id;
        }
        catch (Exception ex)
        {
            Log.Write("[draft] start: " + ex.Message);
            return 0;
        }
    }

    /// Starts an empty draft chain on the 2nd. Returns its id, or 0.
    private long StartBlankDraftOnStage(string why)
    {
        try
        {
            var prev = _draft;
            if (prev is not null)
            {
                RefreshDraftDirty();
                if (prev.Dirty && SaveStageDraft(DraftSuggestedName(), false) > 0)
                    Log.Write($"[draft] an earlier unsaved draft {prev.Chain} was kept as a new chain before a new one began");
                else if (ReferenceEquals(_draft, prev))
                    DropDraftRecords(prev, "a newer draft replaced it", -1);
            }
            var chain = _store.CreateChain("✎ New chain", ChainKind.Search);
            // With no base, the empty BaseOrder makes the draft dirty as soon as it holds any
            // block.
            _draft = new StageDraft { Chain = chain.Id, Base = 0, BaseName = "", BaseOrder = new List<long>() };
            SaveDraftKey();
            OpenSecondChain(chain.Id, 0, false);
            // OpenSecondChain can leave the 2nd on another chain; in that case the caller gets 0,
            // not the new chain's id.
            if (!IsDraftChain(_secondChainId))
            {
                Log.Write($"[draft] the new chain {chain.Id} didn't take the 2nd");
                return 0;
            }
            Log.Write($"[draft] ✎ a new chain {chain.Id} started on the cleared 2nd — {why}; unsaved until Save as…");
            return chain.Id;
        }
        catch (Exception ex)
        {
            Log.Write("[draft] new chain: " + ex.Message);
            return 0;
        }
    }

    /// For a drop on the 2nd's lane: the draft lane that now stands in for it, else the lane itself.
    private ChainVM StageDraftLane(ChainVM vm)
    {
        // Other lanes, the non-current stage, and unsaved non-draft chains receive the drop
        // unchanged.
        if (!vm.IsStage || vm.ChainId <= 0 || vm.ChainId != _secondChainId || IsUnsavedMusicChain(vm.ChainId)) return vm;
        long draft = EnsureStageDraft("a drop");
        // The draft lane is returned only if the host already shows it; otherwise the original
        // lane is kept.
        return draft > 0 && SecondHost.Content is ChainVM lane && lane.ChainId == draft ? lane : vm;
    }

    private void RefreshDraftDirty()
    {
        var d = _draft;
        if (d is null) return;
        try
        {
            bool was = d.Dirty;
            // The draft is dirty when anything is hidden or joined, or its order no longer matches
            // the base order.
            d.Dirty = d.HiddenIds.Count > 0 || d.Joined.Count > 0 || !_store.GetChainOrder(d.Chain).SequenceEqual(d.BaseOrder);
            // The lane's naming is refreshed only when the flag flips and the shown lane is this
            // draft.
            if (was != d.Dirty && SecondHost.Content is ChainVM lane && lane.ChainId == d.Chain) lane.NotifyNaming();
        }
        catch (Exception ex) { Log.Write("[draft] dirty: " + ex.Message); }
    }

    private string DraftSuggestedName()
    {
        var d = _draft;
        // Empty names and repeats are dropped: base "Rain" with joined ["Rain","Wind"] gives "Rain
        // + Wind".
        return d is null ? "" : string.Join(" + ", new[] { d.BaseName }.Concat(d.Joined).Where(s => s.Length > 0).Distinct());
    }

    /// ✕ on a block of the 2nd: shatters its tiles, then hides it on the draft.
    private async Task<bool> HideOnStage(BlockVM vm)
    {
        if (!vm.OnSecondStage || vm.InLibPreview || _secondPlaylistId > 0 || _secondChainId <= 0 || IsUnsavedMusicChain(_secondChainId)) return false;
        if (SecondHost.Content is not ChainVM lane || !lane.Blocks.Contains(vm)) return false;
        long id = vm.Source.Id;
        if (id <= 0) return false;
        // A block already bursting returns true without starting a second burst or hide, so
        // repeated clicks do nothing.
        if (!_stageShattering.Add(id)) return true;
        // The chain is captured because the await below lets the 2nd change before the hide
        // happens.
        long chainAt = _secondChainId;
        try
        {
            HideHover();
            var tiles = TilesFor(new List<BlockVM> { vm });
            if (tiles.Count > 0) await Disintegrate.RunAsync(FxLayer, tiles);
        }
        catch (Exception ex) { Log.Write("[draft] hide shatter: " + ex.Message); }
        finally { _stageShattering.Remove(id); }
        // The hide goes ahead if the 2nd is unchanged or now shows a draft based on the captured
        // chain, for example one created by another hide during the burst.
        if (_secondChainId != chainAt && (!IsDraftChain(_secondChainId) || _draft!.Base != chainAt))
        {
            Log.Write($"[draft] the 2nd changed during the burst — block {id} left as it was");
            return true;
        }
        HideIdsOnStage(new long[] { id });
        return true;
    }

    /// Hides blocks on the 2nd through its draft; no chain but the draft changes.
    private bool HideIdsOnStage(IReadOnlyList<long> ids)
    {
        // The draft is created, or reused, before anything is hidden, so the base chain is never
        // touched.
        long draft = EnsureStageDraft("✕ hid " + (ids.Count == 1 ? "a block" : $"{ids.Count} blocks"));
        if (!IsDraftChain(draft) || ids.Count == 0) return false;
        var d = _draft!;
        try
        {
            var order = _store.GetChainOrder(draft);
            var off = new List<long>();
            foreach (var id in ids)
            {
                // An id not found in the draft order is still recorded with place -1 and not-on
                // flag, so it is hidden from view without a removal.
                int at = order.IndexOf(id);
                if (at >= 0) off.Add(id);
                d.Hidden.Add((id, at, at >= 0));
                d.HiddenIds.Add(id);
            }
            // Only ids found in the order are removed from the draft chain.
            if (off.Count > 0) _store.RemoveBlocksFromChain(draft, off);
            SaveDraftKey();
            RefreshSecondChain();
            var title = ids.Count == 1 ? Trunc(_store.GetBlock(ids[0])?.Title ?? "it", 40) : "";
            Log.Write($"[draft] ✕ hid [{string.Join(",", ids)}] on the 2nd ({off.Count} off the draft, {ids.Count - off.Count} laid out — just not shown; {d.HiddenIds.Count} hidden) — no chain changed");
            Status.Text = ids.Count == 1
                ? "✕ Hidden \"" + title + "\" on the 2nd — it isn't deleted or taken off any chain. ↶ in the title brings it back; Save as… keeps the 2nd without it."
                : $"✕ Hid {ids.Count} blocks on the 2nd — none is deleted or taken off any chain. ↶ in the title brings each back; Save as… keeps the 2nd without them.";
        }
        catch (Exception ex) { Log.Write("[draft] hide: " + ex.Message); }
        // True is returned even when the try block logged an exception.
        return true;
    }

    private void StageUndoHide_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        UndoLastHide();
    }

    /// Brings the last hidden block back onto the draft, at its old place.
    private void UndoLastHide()
    {
        var d = _draft;
        if (d is null || !IsDraftChain(_secondChainId) || d.Hidden.Count == 0) return;
        // Hides are undone last-first.
        var (id, at, wasOn) = d.Hidden[^1];
        d.Hidden.RemoveAt(d.Hidden.Count - 1);
        // The id stays hidden while an older entry for the same id remains.
        if (!d.Hidden.Any(h => h.Item1 == id)) d.HiddenIds.Remove(id);
        try
        {
            // Only blocks that were taken off the order and still exist are reinserted; ids that
            // were only hidden from view just reappear.
            if (wasOn && _store.GetBlock(id) is not null)
            {
                var order = _store.GetChainOrder(d.Chain);
                order.Remove(id);
                // The old place is clamped: a block hidden at 8 in an order now 5 long goes to the
                // end. The earlier Remove keeps it from appearing twice.
                order.Insert(Math.Clamp(at, 0, order.Count), id);
                _store.SetChainOrder(d.Chain, order);
            }
            SaveDraftKey();
            RefreshSecondChain();
            var title = _store.GetBlock(id)?.Title ?? "it";
            Log.Write($"[draft] ↶ block {id} back on the 2nd ({d.HiddenIds.Count} still hidden)");
            Status.Text = "↶ \"" + Trunc(title, 40) + "\" is back on the 2nd.";
        }
        catch (Exception ex) { Log.Write("[draft] unhide: " + ex.Message); }
    }
}
