/*
 * Rebuilds the window's lanes from shared state (`_related`, `_transientSearch`, `_history`,
 * `_stage`) into `_chains`, then refreshes the bar, the rail, the banners and deferred painting. A
 * live search builds one lane from `HybridSearch` hits. Meanwhile a disk scan and a file-list
 * count run as tasks that are awaited before their tiles are appended. `UpdateOrbUnseen` keeps the
 * "new" glow from a block-id watermark, a fresh-id set and per-block expiry times, then hands
 * fresh chain ids to `FlashRailChains`. `TrySmartRecall` reads the recall box text as a date
 * range, a first/latest phrase or a timed search, and routes it through `ShowResult` or `LoadDay`,
 * both of which clear the box and call `Reload`.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text;
using System.Text.RegularExpressions;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>
    /// Passing true for searchKeystroke allows an early return when a typed query yields the same
    /// top hits as last time.
    /// </summary>
    void Reload(bool searchKeystroke = false)
    {
        ScheduleGalleryWarm();
        var sw = Stopwatch.StartNew();
        double keepLane = 0;
        // The lane's horizontal offset is read before `_chains` is cleared, so a repeated search
        // can restore it; any failure leaves it at 0.
        try { keepLane = FindLaneScroll(ActiveHost)?.HorizontalOffset ?? 0; } catch { }
        if (_peekChain > 0 && (_related.HasValue || string.IsNullOrWhiteSpace(_transientSearch)))
            ForgetPeek("the 1st no longer shows that search");

        List<Block>? searchHits = null;
        bool freshQuery = false;
        if (!_related.HasValue && !string.IsNullOrWhiteSpace(_transientSearch))
        {
            searchHits = HybridSearch(_transientSearch);
            // The signature is the ids of the first 48 hits plus the parsed chain title; 48 is
            // also the lane cap used below.
            var sig = string.Join(",", searchHits.Take(48).Select(b => b.Id)) + "|" + FileListIntent.Parse(_transientSearch, null)?.ChainTitle;
            // The shortcut applies only when the first chain is already a search lane; otherwise
            // the lane must be rebuilt.
            if (searchKeystroke && sig == _lastSearchSig && (_chains.FirstOrDefault()?.IsSearch ?? false))
            {
                // Same hits as last keystroke: only refresh the bar.
                _foundHitIds = new HashSet<long>(searchHits.Select(b => b.Id));
                _foundQuery = _transientSearch;
                RenderRecallBar();
                return;
            }
            var newQuery = !string.Equals(_transientSearch, _lastSearchQuery, StringComparison.OrdinalIgnoreCase);
            // The query counts as fresh only when both the hits and the text (case-insensitive)
            // changed. For example, "ca" then "cat" with different hits is fresh and scrolls home,
            // while "Cat" then "cat" is not.
            freshQuery = sig != _lastSearchSig & newQuery;
            _lastSearchSig = sig;
            _lastSearchQuery = _transientSearch;
        }
        else
        {
            // Clearing both values makes the next search compare as changed.
            _lastSearchSig = null;
            _lastSearchQuery = null;
        }

        _chains.Clear();
        List<Block>? found = null;
        if (_related.HasValue)
        {
            var (title, blocks, reason) = _related.Value;
            var vm = ChainVM.CategoryChain(title, "#0E9F6E", blocks, 0);
            AnnotateMatchReasons(vm, reason, true);
            _chains.Add(vm);
            found = blocks;
            // The banner is dropped unless rail ids from an earlier search remain.
            if (_searchRailIds.Count == 0) _searchBanner = null;
        }
        else if (!string.IsNullOrWhiteSpace(_transientSearch))
        {
            var stepSw = Stopwatch.StartNew();
            var laneSw = Stopwatch.StartNew();
            var steps = new StringBuilder();
            // Each Step records the time since the previous step and restarts the timer; the text
            // is logged only if the whole lane took over 200 ms.
            void Step(string name) { steps.Append($"{name} {stepSw.ElapsedMilliseconds}ms, "); stepSw.Restart(); }
            var diskQ = _transientSearch;
            // The disk scan runs alongside the search and ordering, and its result is awaited
            // after pins are applied.
            var diskTask = Task.Run(() => ScanDiskFiles(diskQ));
            var ask = FileListIntent.Parse(_transientSearch, null);
            var countTask = StartFileListCount(ask);
            var hits = searchHits ?? HybridSearch(_transientSearch);
            Step("search");
            // The lane holds at most 48 hits, but `found` keeps the full list for the recall bar.
            var lane = ChainVM.SearchChain(_transientSearch, hits.Count > 48 ? hits.Take(48).ToList() : hits);
            NavRecordSearch(_transientSearch);
            RecordSearchHistory(_transientSearch);
            // Held-back blocks return only when they were expanded for this exact query string
            // (case-sensitive).
            if (_weakExpandedFor == _transientSearch)
                foreach (var b in _lastHeldBack) lane.Blocks.Add(new BlockVM(b));
            AnnotateChainIdentity(lane);
            Step("identity");
            AnnotateMatchReasons(lane, _transientSearch, false);
            Step("why");
            var ordered = RegroupLane(lane.Blocks);
            var exact = ExactChainIdsFor(_transientSearch);
            if (exact.Count > 0)
            {
                ordered = HoistExactChain(ordered, exact);
                Log.Write("[search] \"" + _transientSearch + "\" — chain(s) named exactly that lead the lane");
            }
            var pins = _store.GetSearchPins(_transientSearch);
            if (pins.Count > 0)
            {
                // Pinned blocks sort by pin index and all others get `int.MaxValue`; `OrderBy` is
                // stable, so unpinned blocks keep their regrouped order. With pins [7, 3], block 7
                // leads, then block 3, then the rest.
                var rank = new Dictionary<long, int>();
                for (int p = 0; p < pins.Count; p++) rank[pins[p]] = p;
                ordered = ordered.OrderBy(b => rank.TryGetValue(b.Source.Id, out var r) ? r : int.MaxValue).ToList();
            }
            lane.Blocks.Clear();
            lane.Blocks.AddRange(ordered);
            var diskFiles = diskTask.GetAwaiter().GetResult();
            Step("pins+regroup");
            var terms = SearchTerms(_transientSearch);
            int lead = 0;
            // This counts the leading blocks that must stay ahead of disk tiles: blocks in an
            // exactly named chain, or whose tier modulo `ShelfSize` reaches `ListOpenCap` and that
            // are not named only by folder. It stops at the first block that fails both tests.
            while (lead < ordered.Count
                   && (exact.Contains(ordered[lead].HomeChainId)
                       || (_lastTier.GetValueOrDefault(ordered[lead].Source.Id) % ShelfSize >= ListOpenCap && !NamedOnlyByFolder(ordered[lead], terms))))
                lead++;
            AppendDiskFileTiles(lane, _transientSearch, diskFiles, lead);
            Step("disk");
            AppendWeakGate(lane);
            AppendChainHitTiles(lane, _transientSearch);
            // A file-list tile is added only when the query parsed as a file-list request and a
            // count task was started; its count is awaited here.
            if (ask != null && countTask != null)
                AppendFileListTile(lane, ask, countTask.GetAwaiter().GetResult());
            Step("chain tiles");
            InterleaveYouTubeHits(lane, _transientSearch);
            ApplyOpenChainTiles(lane);
            MarkChainRuns(lane);
            ApplyPeek(lane);
            Step("yt+runs");
            _chains.Add(lane);
            found = hits;
            // Scrolling is queued at Loaded priority so it runs after the new lane is laid out: a
            // fresh query goes to the start, otherwise the saved offset is restored.
            if (freshQuery)
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => ScrollSearchLaneHome(0)));
            else if (keepLane > 0)
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => RestoreLaneOffset(keepLane, 0)));

            // The rail order is chains named by the query first, then routable home chains of lane
            // blocks, then the remaining routable chains. The Contains checks keep each id once.
            var routable = _store.ChainsForBlocks(hits.Select(b => b.Id).ToList())
                .Where(t => RoutableChain(t.Item1.Title)).ToList();
            var routableIds = routable.Select(t => t.Item1.Id).ToHashSet();
            _searchRailIds.Clear();
            var named = RailNamedChains(_transientSearch, LaneEvidence(lane.Blocks));
            foreach (var ch in named) _searchRailIds.Add(ch.Id);
            foreach (var id in lane.Blocks.Where(b => b.HomeChainId > 0).Select(b => b.HomeChainId).Distinct())
                if (routableIds.Contains(id)) _searchRailIds.Add(id);
            foreach (var t in routable)
                if (!_searchRailIds.Contains(t.Item1.Id)) _searchRailIds.Add(t.Item1.Id);
            Step("rail");
            if (laneSw.ElapsedMilliseconds > 200) Log.Write($"[perf] lane steps: {steps}");
            if (named.Count > 0)
                Log.Write($"[search] \"{_transientSearch}\" — {named.Count} chain(s) matched BY NAME → rail top: " + string.Join(", ", named.Take(4).Select(c => c.Title)));
            // Disk tiles count toward showing a banner only up to `LibMaxSuggestions`.
            var diskShown = Math.Min(diskFiles.Count, LibMaxSuggestions);
            DriveHitsCard.Visibility = Visibility.Collapsed;
            if (hits.Count > 0 || diskShown > 0)
            {
                _searchBanner = SearchVerdict(hits.Count, routable.Count);
                if (hits.Count == 0)
                    Log.Write($"[search] \"{_transientSearch}\" — 0 blocks but {diskShown} FILES on disk (tiles in the lane)");
            }
            else _searchBanner = null;
        }
        else
        {
            _searchBanner = null;
            DriveHitsCard.Visibility = Visibility.Collapsed;
            // The topic bar is rebuilt only when rail ids from a search need clearing.
            if (_searchRailIds.Count > 0)
            {
                _searchRailIds.Clear();
                BuildTopicBar();
            }
        }

        var searching = _related.HasValue || !string.IsNullOrWhiteSpace(_transientSearch);
        // The history primary and staged chains are shown outside search, or during a search while
        // a section is open.
        if (!searching || _openSection != null)
        {
            var slots = Pro.ChainSlots(_store);
            if (!searching && _history.Count > 0)
            {
                var primary = _history[0].Build(_store);
                // Grouping by lists applies only to a real stored chain that is not a search lane.
                if (primary.ChainId > 0 && !primary.IsSearch) GroupLaneByLists(primary, primary.ChainId, primary.Name);
                ApplyOpenLists(primary);
                if (PrimaryVeiled) Veil(primary);
                _chains.Add(primary);
            }
            var firstId = _chains.FirstOrDefault()?.ChainId ?? 0;
            // The loop iterates a copy because stale ids are removed from `_stage` inside it, and
            // each removal is saved.
            foreach (var id in _stage.ToList())
            {
                // `slots` caps the total number of chains, including the primary or search lane
                // already added.
                if (_chains.Count >= slots) break;
                if (id == firstId) continue;
                if (_store.GetChain(id) == null) { _stage.Remove(id); SaveStage(); }
                else _chains.Add(new ChainHist(id).Build(_store));
            }
        }
        WireSelection();
        if (LiveSearch && found != null)
        {
            _foundHitIds = new HashSet<long>(found.Select(b => b.Id));
            _foundChains = new List<(Chain, int)>();
            _foundQuery = _transientSearch ?? "";
        }
        RenderRecallBar();
        // At most one shown chain gets `IsPinned`, the one whose id equals `_pinnedChainId`; id 0
        // is never pinned.
        foreach (var c in _chains) c.IsPinned = c.ChainId != 0 && c.ChainId == _pinnedChainId;
        var first = _chains.FirstOrDefault();
        // A veiled primary gets no banner unless the first lane is a search.
        if (first != null && (!PrimaryVeiled || first.IsSearch)) first.SetBanner(_searchBanner, null);
        ApplyRailDesc(first);
        ActiveBox.DataContext = first;
        ActiveBox.Visibility = first != null ? Visibility.Visible : Visibility.Collapsed;
        SyncPrimaryEmpty(first);
        RefreshReminderCount();
        ApplyStageLayout();
        BuildTopicBar();
        ApplyReminderData();
        // The empty state depends on the whole store having no blocks, not on a search finding
        // none.
        _lastRenderedBlockCount = _store.BlockCount();
        EmptyState.Visibility = _lastRenderedBlockCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Painting waits for layout at Loaded priority; popup prefetch runs later at Background
        // priority.
        Dispatcher.BeginInvoke(new Action(() => { PaintActive(); FlashNewBlocks(); PointAtActiveChain(); }), DispatcherPriority.Loaded);
        Dispatcher.BeginInvoke(new Action(PrefetchActivePopups), DispatcherPriority.Background);
        if (sw.ElapsedMilliseconds >= 3)
            Log.Write($"[perf] Reload {sw.ElapsedMilliseconds}ms — {_chains.Count} chains, {_chains.Sum(c => c.Blocks.Count)} blocks");
        UpdateOrbUnseen();
        RefreshSecondChain();
        UpdateAskResultsChip();
        UpdateYouTubeChip();
    }

    // ── Orb unseen / "new" glow ──────────────────────────────────────────────
    void UpdateOrbUnseen()
    {
        // Errors are logged and swallowed, so glow state may be only partly updated.
        try
        {
            var now = DateTime.UtcNow;
            // When `_slidOut` is set, every block past the watermark and every fresh id glows for
            // one minute. The watermark then jumps to the max id and the orb count drops to 0.
            if (_slidOut)
            {
                foreach (var b in _store.BlocksAfter(_lastSeenMaxBlockId)) _glowUntil[b.Id] = now.AddMinutes(1);
                foreach (var id in _freshIds) _glowUntil[id] = now.AddMinutes(1);
                _freshIds.Clear();
                _lastSeenMaxBlockId = _store.MaxBlockId();
                _float?.SetUnseen(0);
            }
            else
            {
                // Ids above the watermark are already counted by `CountBlocksAfter`, so only fresh
                // ids at or below it are added. With watermark 100, new blocks 101 and 102, and
                // fresh ids {95, 101}, the count is 2 + 1 = 3.
                _float?.SetUnseen(_store.CountBlocksAfter(_lastSeenMaxBlockId) + _freshIds.Count(id => id <= _lastSeenMaxBlockId));
            }

            var shown = _chains.ToList();
            // The second host's lane also gets glow flags when it is not already among `_chains`.
            if (SecondHost.Content is ChainVM second && !shown.Contains(second)) shown.Add(second);
            foreach (var chain in shown)
            {
                int glowing = 0;
                foreach (var b in chain.Blocks)
                {
                    // A block glows if it is past the watermark, in the fresh set, or has an
                    // unexpired glow time.
                    b.IsNewGlow = b.Source.Id > _lastSeenMaxBlockId
                                  || _freshIds.Contains(b.Source.Id)
                                  || (_glowUntil.TryGetValue(b.Source.Id, out var until) && now < until);
                    if (b.IsNewGlow) glowing++;
                    b.IsBusy = _busyBlocks.Contains(b.Source.Id);
                }
                chain.NewCount = glowing;
            }
            // Expired entries are pruned after use; `ToList` avoids modifying the dictionary while
            // enumerating it.
            foreach (var id in _glowUntil.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
                _glowUntil.Remove(id);

            var unseen = _slidOut ? 0 : _store.CountBlocksAfter(_lastSeenMaxBlockId);
            // This total covers `_chains` only, not a separate second lane.
            var glowTotal = _chains.Sum(c => c.NewCount);
            // The tuple compares by value, so the log line is written only when one of the three
            // parts changes.
            var sig = (unseen, glowTotal, _slidOut);
            if (sig != _lastFreshSig)
            {
                _lastFreshSig = sig;
                Log.Write($"[fresh] slidOut={_slidOut} unseen={unseen} glowing={glowTotal} watermark={_lastSeenMaxBlockId}");
            }

            // Fresh ids, unexpired glows and blocks past the watermark are mapped to their chains
            // for the rail flash.
            var fresh = new HashSet<long>(_freshIds);
            foreach (var kv in _glowUntil) if (now < kv.Value) fresh.Add(kv.Key);
            foreach (var b in _store.BlocksAfter(_lastSeenMaxBlockId)) fresh.Add(b.Id);
            _freshChainIds.Clear();
            if (fresh.Count > 0)
                foreach (var t in _store.ChainsForBlocks(fresh.ToList())) _freshChainIds.Add(t.Item1.Id);
            FlashRailChains();
        }
        catch (Exception ex)
        {
            Log.Write("UpdateOrbUnseen: " + ex.Message);
        }
    }

    void FlashRailChains()
    {
        var active = ActiveChainId();
        foreach (var btn in TopicBar.Children.OfType<Button>())
        {
            if (btn.Tag is not long id) continue;
            var fresh = _freshChainIds.Contains(id);
            // The flashing state is read back from the border colour (R 229, G 72), so an already
            // blinking button keeps its running animation.
            var flashing = btn.BorderBrush is SolidColorBrush sb && sb.Color.R == 229 && sb.Color.G == 72;
            if (fresh && !flashing)
            {
                var red = new SolidColorBrush(Color.FromRgb(229, 72, 77));
                btn.BorderBrush = red;
                btn.BorderThickness = new Thickness(2.4);
                var blink = new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromMilliseconds(900),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                // Discrete frames hold opacity 1 for the first half and 0.12 for the second,
                // giving a hard 900 ms blink.
                blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromPercent(0)));
                blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.12, KeyTime.FromPercent(0.5)));
                red.BeginAnimation(Brush.OpacityProperty, blink);
            }
            else if (!fresh && flashing)
            {
                var isActive = id == active;
                // Restores the normal border: the active chain gets the darker colour and 2 px,
                // others the lighter colour and 1 px.
                btn.BorderBrush = (Brush)new BrushConverter().ConvertFromString(isActive ? "#9B7FD0" : "#C9B8E8")!;
                btn.BorderThickness = new Thickness(isActive ? 2 : 1);
            }
        }
    }

    void ShowWelcome()
    {
        Welcome.Visibility = Visibility.Visible;
        Welcome.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        // The back ease overshoots slightly past 1, so the dialog pops from 94% scale while fading
        // in.
        var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 };
        var pop = new DoubleAnimation(0.94, 1, TimeSpan.FromMilliseconds(300)) { EasingFunction = ease };
        WelcomeScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        WelcomeScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
    }

    void Help_Click(object sender, RoutedEventArgs e)
    {
        new HelpWindow(this) { Owner = this }.ShowDialog();
    }

    void Welcome_GotIt(object sender, RoutedEventArgs e)
    {
        Welcome.Visibility = Visibility.Collapsed;
        // Persists `seenWelcome` as "1" in the store's settings.
        _store.SetSetting("seenWelcome", "1");
    }

    void RenderHistory() => Reload(false);

    /// <summary>
    /// Returns true when the text was handled, trying a date range, then a first/latest phrase,
    /// then a timed search; false leaves the text for the caller.
    /// </summary>
    bool TrySmartRecall()
    {
        var text = RecallBox.Text.Trim();
        if (text.Length == 0) return false;

        var range = ParseRange(text);
        if (range != null)
        {
            // A multi-day End is inclusive, so `AddDays(1)` turns it into the next midnight as an
            // exclusive bound; results are capped at `FileListMax`.
            if (range.SingleDay) LoadDay(range.Start);
            else ShowResult(_store.BlocksInRange(ToFt(range.Start), ToFt(range.End.AddDays(1)), FileListMax),
                            "🗓  " + Cap(range.Label), range.Label + ".");
            return true;
        }

        // For example, "first time i opened the report" gives "first" and topic "opened the
        // report".
        var m = Regex.Match(text.ToLowerInvariant(), @"^(first|earliest|last|latest|most recent)\s+(?:time\s+)?(?:i\s+)?(.+)$");
        if (m.Success)
        {
            var which = m.Groups[1].Value;
            var earliest = which == "first" || which == "earliest";
            var topic = m.Groups[2].Value.Trim();
            var hits = (earliest
                ? HybridSearch(topic).OrderBy(b => b.CreatedUtc)
                : HybridSearch(topic).OrderByDescending(b => b.CreatedUtc)).ToList();
            // `hits[0]` is the earliest or the latest match because of the sort above.
            var status = hits.Count <= 0
                ? "No matches for \"" + topic + "\"."
                : $"{(earliest ? "Earliest" : "Latest")} \"{topic}\" — {hits[0].CreatedLocal:MMM d, h:mm tt}";
            ShowResult(hits, (earliest ? "⏮ First" : "⏭ Most recent") + ": \"" + topic + "\"", status);
            return true;
        }

        // This runs only when a time phrase was found and some search text remains after it.
        if (ExtractTime(text) is { } timed && timed.Item2.Length > 0)
        {
            var (span, rest) = timed;
            var hits = _store.SearchInRange(rest, ToFt(span.Start), ToFt(span.End.AddDays(1)), ListOpenCap);
            ShowResult(hits, "🔎  \"" + rest + "\" · " + span.Label, $"{hits.Count} \"{rest}\" block(s) {span.Label}.");
            return true;
        }
        return false;
    }

    void LoadDay(DateTime d)
    {
        // `_suppressRecall` is raised only while the box is cleared by code.
        _suppressRecall = true;
        RecallBox.Clear();
        _suppressRecall = false;
        _transientSearch = null;
        _related = null;
        var daily = _store.GetDailyChainForDate(d);
        // If the day has a daily chain it is activated; otherwise the default view reloads with a
        // notice.
        if (daily != null)
        {
            Activate(new ChainHist(daily.Id));
            Status.Text = $"📅 Loaded {d:dddd, MMMM d}.";
            return;
        }
        Reload(false);
        Status.Text = $"No activity recorded for {d:dddd, MMMM d}.";
    }

    void ShowResult(List<Block> blocks, string title, string status)
    {
        _suppressRecall = true;
        RecallBox.Clear();
        _suppressRecall = false;
        _transientSearch = null;
        // The title serves as both lane title and match reason, and `Reload` turns the blocks into
        // a single category lane.
        _related = (title, blocks, title);
        Reload(false);
        Status.Text = status;
    }

    /// <summary>
    /// The given local date is converted to UTC file time, the unit the store's range queries take.
    /// </summary>
    static long ToFt(DateTime localMidnight) => localMidnight.ToFileTimeUtc();

    static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1);

    /// <summary>
    /// Tries a single-date query first, then "past/last N days", then week and month keywords;
    /// anything else returns null.
    /// </summary>
    static DateRange? ParseRange(string phrase)
    {
        var p = phrase.Trim().ToLowerInvariant();
        if (p.Length == 0) return null;
        var today = DateTime.Today;

        if (ParseDateQuery(p) is DateTime day)
            return new DateRange(day, day, day.ToString("dddd, MMM d"), true);

        var m = Regex.Match(p, @"^(?:past|last)\s+(\d+|a|an|one|two|three|four|five|six|seven|eight|nine|ten)\s+days?$");
        if (m.Success)
        {
            var word = m.Groups[1].Value;
            // A word not found in `NumWords` yields 0, so no range is returned. For "past 3 days"
            // on a Wednesday the range is Monday through Wednesday inclusive.
            var n = int.TryParse(word, out var parsed) ? parsed : NumWords.GetValueOrDefault(word, 0);
            if (n > 0)
                return new DateRange(today.AddDays(-(n - 1)), today, $"in the last {n} days", false);
        }

        // Days since Monday: Sunday (0) gives 6, Monday (1) gives 0.
        var sinceMonday = ((int)today.DayOfWeek + 6) % 7;
        switch (p)
        {
            case "this week":
                return new DateRange(today.AddDays(-sinceMonday), today, "this week", false);
            case "last week":
                // Last week runs from the Monday seven days before this week's Monday through the
                // Sunday just before it.
                var monday = today.AddDays(-sinceMonday);
                return new DateRange(monday.AddDays(-7), monday.AddDays(-1), "last week", false);
            case "this month":
                return new DateRange(new DateTime(today.Year, today.Month, 1), today, "this month", false);
            case "last month":
                // Last month runs from the first of the previous month through the day before this
                // month's first.
                var firstOfMonth = new DateTime(today.Year, today.Month, 1);
                return new DateRange(firstOfMonth.AddMonths(-1), firstOfMonth.AddDays(-1), "last month", false);
            default:
                return null;
        }
    }
}
