/*
 * Runs the Librarian feed window from the main window. The pull tab click and the unseen-pictures
 * beacon lead the user to OpenLibrarianFeed, which builds a LibrarianFeed and hands it callbacks
 * for live thoughts, stats, chain search, filing, undo and lessons. When the feed opens it shows a
 * summary, live playback or an idle line, depending on the cataloged setting and how many pictures
 * are new. LibFileInto moves a picture into a chain the user picked or named, replaces that
 * block's lesson, updates the recent-chains setting and starts a sweep. Lessons are cached in
 * _libLessons under _libTeachGate and saved as JSON in the LibTeachKey setting.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing until the pull tab exists. The _libTabWired flag means the click handler is
    /// attached only once, so calling this again only repaints the tab.
    /// </summary>
    private void WireLibTab()
    {
        if (_pullTab == null) return;
        if (!_libTabWired)
        {
            _pullTab.LibrarianClicked += () => OpenLibrarianFeed();
            _libTabWired = true;
        }
        PaintLibTab();
    }

    // Start the unseen-pictures beacon: every 3 min look at the unseen count
    // and only wave once per ~45 min.
    private void StartLibBeacon()
    {
        // Stops a second call from starting a second timer.
        if (_libBeaconTimer != null) return;
        _libBeaconTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
        _libBeaconTimer.Tick += (_, _) =>
        {
            // Waves only when at least 10 pictures are unseen, no feed is open, the main window is
            // hidden and HandsOn() allows it.
            if (_libUnseen < 10 || _libFeed != null || IsVisible || !HandsOn()) return;
            // _libBeaconAt changes only when a beacon actually shows. With 3-minute ticks, the
            // next wave comes at the first tick at least 45 minutes later, for example at 48
            // minutes.
            if (DateTime.UtcNow - _libBeaconAt < TimeSpan.FromMinutes(45)) return;
            _libBeaconAt = DateTime.UtcNow;
            PaintLibTab();
            ShowTabBeacon($"📚  {_libUnseen:N0}  R E A D", false);
        };
        _libBeaconTimer.Start();
    }

    // Where the open feed sits: beside the pull tab when it's showing,
    // otherwise at the work area's left edge.
    private (int X, int Y)? LibFeedAnchor()
    {
        // Any failure reading the tab rectangle or the work area gives null, and that null is
        // passed straight on as the feed's anchor.
        try
        {
            if (_pullTab != null && _pullTab.IsVisible)
            {
                var r = Interop.GetWindowRectPx(
                    new System.Windows.Interop.WindowInteropHelper(_pullTab).Handle);
                // Example: a tab at Right 40, Top 300, Height 120 gives (46, 360), which is 6 px
                // right of the tab at its vertical middle.
                return (r.Right + 6, r.Top + r.Height / 2);
            }
            // The remembered tab work area comes first, then the last panel's work area, then a
            // fresh lookup.
            var wa = _tabWa ?? _lastPanelWa ?? SummonWorkAreaPx();
            return (wa.X + PullTab_TabWPx() + 6, wa.Y + wa.Height / 2);
        }
        catch { return null; }
    }

    internal void OpenLibrarianFeed(bool morning = false, DateTime? since = null)
    {
        // The call acts as a toggle: if a feed is already open it is closed softly and no new one
        // is made.
        if (_libFeed != null)
        {
            try { _libFeed.CloseSoft(); } catch { }
            return;
        }

        var sw = Stopwatch.StartNew();
        // Without an explicit start time, the summary and replay cover everything since the user
        // last saw the feed.
        var from = since ?? LibSeenAt();
        // The first delegate lets the feed pull the next live thought off the queue, or null when
        // the queue is empty.
        var f = _libFeed = new LibrarianFeed(
            () => _libLiveQueue.TryDequeue(out var nt) ? nt : null,
            LibUndo, on => _libFeedLive = on, () => _libLiveWorking, LibFeedStats,
            LibFeedAnchor())
        {
            FindChains = LibFindChains,
            FileInto = LibFileInto,
            Unfile = LibUnfile,
            KeepKeywords = LibKeepKeywords,
            ListLessons = LibListLessons,
            LessonCount = LibLessonCount,
            ForgetLesson = LibForgetLesson,
            DeleteForGood = LibDeleteForGood,
            UndoDelete = LibDeleteUndo
        };
        // Finishes any pending deletes, clears _libFeed so the next call opens a fresh feed, and
        // drains leftover live thoughts so they don't show up in a later feed.
        f.Closed += (_, _) =>
        {
            LibDeleteFinal();
            _libFeedLive = false;
            _libFeed = null;
            while (_libLiveQueue.TryDequeue(out _)) { }
            MarkLibSeen();
            PaintLibTab();
        };
        f.Show();
        PaintLibTab();

        var (newN, done, piece, at, extra) = _store.LibSummarySince(from);
        var cataloged = _store.GetSetting("liblive:cataloged") == "1";
        Log.Write($"[librarian-feed] opened in {sw.ElapsedMilliseconds} ms — {newN} new since {from.ToLocalTime():g}, working={_libLiveWorking}, cataloged={cataloged}");
        // Example: a morning open with 3 new pictures gets the summary, while an ordinary open
        // with 3 new falls through to live or idle. Nothing gets a summary until the library is
        // cataloged.
        if (cataloged && (newN >= 10 || (morning && newN > 0)))
        {
            f.ShowSummary(newN, done, piece.Distinct().ToList(), at, extra,
                () => f.PlayReplay(LibReplayList(from), _libLiveWorking),
                () => f.CloseSoft());
            // The summary has covered the new pictures, so they count as seen now rather than only
            // when the feed closes.
            MarkLibSeen();
            return;
        }
        if (_libLiveWorking) { f.PlayLive(); return; }

        // Reads the cached totals that LibFeedStats refreshes in the background, so these counts
        // may lag a little.
        var (r, total, _, _) = _libTotals;
        // Whether or not the library is cataloged, a count of zero read pictures gives the same
        // waiting text.
        var line = !cataloged
            ? r > 0
                ? $"Reading your library for the first time — {r:N0} of {total:N0} photos sorted so far. More as it goes."
                : "The Librarian starts reading once the picture pass has looked at your photos."
            : r > 0
                ? $"Every picture read — {r:N0} of {total:N0}. New ones get their turn as they arrive."
                : "The Librarian starts reading once the picture pass has looked at your photos.";
        // The replay action is offered only once some pictures have been read.
        f.ShowIdle(line, r > 0 ? () => f.PlayReplay(LibReplayList(from), false) : null);
    }

    private List<LibThought> LibReplayList(DateTime since)
    {
        var sw = Stopwatch.StartNew();
        var rows = new List<LibThought>();
        // Log entries that fail to deserialize are skipped without a message.
        foreach (var json in _store.LibLogSince(since, FileListMax))
            try
            {
                if (JsonSerializer.Deserialize<LibThought>(json) is { } t) rows.Add(t);
            }
            catch { }

        // Keeps the last returned thought for each block, then puts them in time order.
        rows = rows.GroupBy(t => t.BlockId).Select(g => g.Last()).OrderBy(t => t.AtUtc).ToList();
        // Drops thoughts whose picture block no longer exists.
        var alive = _store.GetBlocksByIds(rows.Select(t => t.BlockId).Distinct().ToList()).Select(b => b.Id).ToHashSet();
        rows = rows.Where(t => alive.Contains(t.BlockId)).ToList();

        // Takes up to 40 of the newest filed thoughts and fills the rest of a 50-slot budget with
        // the newest unfiled ones. Example: 12 filed leaves room for up to 38 unfiled. The next
        // line keeps time order and caps the result at 50.
        var filed = rows.Where(t => t.Shelf.Length > 0).TakeLast(40).ToHashSet();
        var rest = rows.Where(t => t.Shelf.Length == 0).TakeLast(Math.Max(6, 50 - filed.Count)).ToHashSet();
        var list = rows.Where(t => filed.Contains(t) || rest.Contains(t)).TakeLast(50).ToList();
        Log.Write($"[librarian-feed] replay list: {list.Count} of {rows.Count} thoughts in {sw.ElapsedMilliseconds} ms");
        return list;
    }

    /// <summary>
    /// Returns the cached totals at once and starts a background refresh, so each call sees the
    /// result of an earlier refresh.
    /// </summary>
    private (int Classified, int Total, int Seconds, double Sps) LibFeedStats()
    {
        // Once every picture has been classified and the total is above zero, this also sets the
        // cataloged flag that OpenLibrarianFeed checks.
        _ = Task.Run(() =>
        {
            // Once every picture has been read, the feed speaks of the library as cataloged.
            try { _libTotals = BgStore.Use(s => { var t = s.LibTotals(); if (t.Item2 > 0 && t.Item1 >= t.Item2) s.SetSetting("liblive:cataloged", "1"); return t; }); }
            catch { }
        });
        return _libTotals;
    }

    private string LibDevTest(int n)
    {
        if (!_clipReady || _clip == null)
            return "📚 The picture model isn't ready yet — try in a couple of minutes.";
        // Captures the model in a local so the background task keeps using the same instance.
        var clip = _clip;
        _ = Task.Run(() =>
        {
            try
            {
                // If the label vectors can't be built, the task ends without logging anything.
                var lv = LibLabelVectors(clip);
                if (lv == null) return;
                var ids = BgStore.Use(s => s.LibSample(n));
                var blocks = BgStore.Use(s => s.GetBlocksByIds(ids));
                var sw = Stopwatch.StartNew();
                foreach (var b in blocks)
                {
                    var t = LibRead(b, lv);
                    if (t == null) Log.Write($"[libtest] #{b.Id} {b.Title}: unreadable");
                    else Log.Write($"[libtest] #{b.Id} {b.Origin ?? b.Target} | {string.Join(", ", t.Chips.Select(c => $"{c.Text} {c.Strength:0.00}"))} | {t.Thought} | → {(t.Shelf.Length > 0 ? t.Shelf : "(stays)")} | q: {string.Join(" / ", t.Quotes)} | {string.Join(" · ", t.Reasons)}");
                }
                Log.Write($"[libtest] {blocks.Count} read in {sw.ElapsedMilliseconds} ms");
            }
            catch (Exception x) { Log.Write("[libtest] " + x); }
        });
        // Returns right away; the per-picture results appear in the log as the task runs.
        return $"📚 Reading {n} random pictures into the log (nothing is filed)…";
    }

    /// <summary>
    /// LibLessons takes the same lock again, which is allowed because C# locks are re-entrant.
    /// </summary>
    private LibLesson LibLessonOf(long blockId)
    { lock (_libTeachGate) return LibLessons().FirstOrDefault(x => x.b == blockId); }

    private int LibLessonCount() { lock (_libTeachGate) return LibLessons().Count; }

    /// <summary>
    /// Built once: every non-empty shelf from the vocabulary plus the three fixed shelves.
    /// LibFileInto treats these names as soft shelves.
    /// </summary>
    private static HashSet<string> LibShelfNames => _libShelfNames ??=
        new HashSet<string>(LibVocab.Select(l => l.Shelf).Where(s => s.Length > 0).Concat([ShReceipts, ShPapers, ShNotes]));

    /// <summary>
    /// Loads the lessons once and then serves the cache. A missing setting or bad JSON gives an
    /// empty list.
    /// </summary>
    private List<LibLesson> LibLessons()
    {
        lock (_libTeachGate)
        {
            if (_libLessons != null) return _libLessons;
            try { _libLessons = JsonSerializer.Deserialize<List<LibLesson>>(BgStore.Use(s => s.GetSetting(LibTeachKey)) ?? "[]") ?? []; }
            catch { _libLessons = []; }
            return _libLessons;
        }
    }

    private void SaveLibLessons()
    {
        string json;
        // Serializes a copy while holding the lock, then writes the setting outside it.
        lock (_libTeachGate) json = JsonSerializer.Serialize(LibLessons().ToList());
        BgStore.Use(s => s.SetSetting(LibTeachKey, json));
    }

    /// <summary>
    /// Strips leading characters that are not letters or digits, such as an emoji, then trims.
    /// Example: "⛓ Trips " becomes "Trips".
    /// </summary>
    private static string LibPlain(string s) => Regex.Replace(s ?? "", @"^[^\p{L}\p{N}]+", "").Trim();

    private List<(long Id, string Title, bool Recent)> LibFindChains(string q)
    {
        try
        {
            // Leaves out chains whose titles start with the two symbols and the music lists chain,
            // and removes duplicate ids.
            var chains = _store.GetFileableChains()
                .Where(c => !c.Title.StartsWith("🔮") && !c.Title.StartsWith("🎼") && c.Title != MusicListsChain)
                .GroupBy(c => c.Id)
                .Select(g => g.First())
                .ToList();
            // With an empty query, recently used chains come first and all the others follow.
            if (q.Length == 0)
            {
                // Ids that don't parse become 0 and are filtered out.
                var recent = (_store.GetSetting(LibTeachRecentKey) ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => long.TryParse(x, out var v) ? v : 0L)
                    .Where(v => v > 0)
                    .Distinct()
                    .ToList();
                var byId = chains.ToDictionary(c => c.Id);
                // Up to 8 recent chains that still exist, flagged as Recent.
                var list = recent.Where(byId.ContainsKey).Take(8).Select(id => (byId[id].Id, byId[id].Title, true)).ToList();
                var shown = list.Select(x => x.Item1).ToHashSet();
                // The remaining chains are sorted by title without leading symbols, ignoring case.
                list.AddRange(chains.Where(c => !shown.Contains(c.Id)).OrderBy(c => LibPlain(c.Title), StringComparer.OrdinalIgnoreCase).Select(c => (c.Id, c.Title, false)));
                return list;
            }
            // Matches a lowercase substring of the plain title, with prefix matches first and
            // shorter titles first. Example: for "tr", "Trips" comes before "Travel notes", and
            // both come before "Pastry".
            var ql = q.ToLowerInvariant();
            return chains.Select(c => (c, t: LibPlain(c.Title).ToLowerInvariant()))
                .Where(x => x.t.Contains(ql))
                .OrderBy(x => x.t.StartsWith(ql) ? 0 : 1)
                .ThenBy(x => x.t.Length)
                .Select(x => (x.c.Id, x.c.Title, false))
                .ToList();
        }
        catch (Exception x) { Log.Write("[lib-teach] find chains: " + x.Message); return new(); }
    }

    /// <summary>
    /// Returns the target chain's title on success and null when nothing was filed.
    /// </summary>
    private string LibFileInto(LibThought t, long chainId, string name)
    {
        try
        {
            if (!_store.BlockLive(t.BlockId))
            {
                Log.Write($"[lib-teach] file: block {t.BlockId} is gone");
                Status.Text = "📚 That picture was deleted — nothing to file.";
                return null;
            }

            bool made = false;
            Chain ch;
            // A positive id picks an existing chain; otherwise the typed name is used.
            if (chainId > 0)
            {
                ch = _store.GetChain(chainId);
                if (ch == null) { Log.Write($"[lib-teach] file: chain {chainId} no longer exists"); return null; }
            }
            else
            {
                name = name.Trim();
                if (name.Length == 0) { Log.Write("[lib-teach] file: no name typed"); return null; }
                // Reuses a chain with exactly this title rather than creating a duplicate.
                var existing = _store.ChainIdByExactTitle(name);
                if (existing is { } existingId)
                    ch = _store.GetChain(existingId)!;
                else
                {
                    ch = _store.CreateChain(name, ChainKind.Topic);
                    made = true;
                }
                if (ch == null || ch.Id <= 0) { Log.Write($"[lib-teach] file: couldn't make chain \"{name}\""); return null; }
            }

            // Refuses to file from a stale card, meaning one that doesn't match the block's
            // current lesson because the Librarian made it or it points at a different chain.
            var existingLesson = LibLessonOf(t.BlockId);
            if (existingLesson is { } corrected)
            {
                if (!t.ByYou || corrected.c != t.YourChainId)
                {
                    var where = _store.GetChain(corrected.c)?.Title ?? "another chain";
                    Log.Write($"[lib-teach] file: block {t.BlockId} — this card is older than your last filing (into chain {corrected.c}); left as is");
                    Status.Text = "📚 You already put this one in ⛓ " + where + " — change it from its newest card, or in that chain.";
                    return null;
                }
            }

            // Filing into the chain the picture is already in changes nothing.
            if (t.ByYou && ch.Id == t.YourChainId)
            {
                Status.Text = "📚 Already in ⛓ " + ch.Title + ".";
                return ch.Title;
            }

            // The undo is prepared before anything changes.
            var undo = t.ByYou ? LibUndoSweep(t.BlockId) : LibPendingPutBack(t.BlockId);
            // Only the first filing records the earlier shelf, so repeated re-filing keeps the
            // original.
            if (!t.PrevCaptured) { t.PrevLibShelf = _store.LibShelfOf(t.BlockId); t.PrevCaptured = true; }

            // Takes the picture out of its previous shelf chain when that link belonged to the
            // Librarian or to this card. Added is used when known; otherwise the shelf must be a
            // soft shelf.
            if (t.Shelf.Length > 0 && !t.NotRight)
            {
                var shelfIsSoft = LibShelfNames.Contains(t.Shelf);
                var shelfId = t.YourChainId > 0 ? t.YourChainId : (shelfIsSoft ? _store.ChainIdByExactTitle(t.Shelf) : null);
                var ownsByLink = t.Added ?? shelfIsSoft;
                if (shelfId is { } sid && sid > 0 && sid != ch.Id && ownsByLink)
                {
                    if (_store.IsInChain(sid, t.BlockId))
                    {
                        _store.RemoveBlocksFromChain(sid, new[] { t.BlockId });
                        RefreshChainIfShown(sid);
                        // Records the Librarian's own pick for the log line.
                        if (!t.ByYou) { t.LibPick = t.Shelf; t.LibPickId = sid; }
                    }
                }
            }

            // Added is false when the picture was already in the chain.
            var added = !_store.IsInChain(ch.Id, t.BlockId);
            if (added) _store.AddExistingToChain(ch.Id, t.BlockId);
            _store.SetLibShelfByYou(t.BlockId, ch.Title);

            // If the user's previous filing created a new chain, that chain may be dropped later
            // if it ends up empty.
            if (t.ByYou && t.ShelfNew && t.YourChainId > 0 && t.YourChainId != ch.Id)
                LibDropIfEmptyLater(t.YourChainId, undo);

            t.Shelf = ch.Title;
            t.ShelfNew = made;
            t.ByYou = true;
            t.YourChainId = ch.Id;
            t.Added = added;
            t.NotRight = false;
            // A block has one lesson at most; a new filing replaces the old one.
            lock (_libTeachGate)
            {
                var lessons = LibLessons();
                lessons.RemoveAll(x => x.b == t.BlockId);
                lessons.Add(new LibLesson(t.BlockId, ch.Id));
            }
            SaveLibLessons();

            // Moves this chain to the front of the recent list and keeps at most 12 ids.
            var recent = (_store.GetSetting(LibTeachRecentKey) ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Where(x => x != ch.Id.ToString()).Take(11).ToList();
            recent.Insert(0, ch.Id.ToString());
            _store.SetSetting(LibTeachRecentKey, string.Join(",", recent));

            // A failure to write the log entry doesn't stop the filing.
            try { _store.AddLibLog(JsonSerializer.Serialize(t), LibEmbedBudget); } catch { }
            RefreshChainIfShown(ch.Id);
            // A newly created chain needs the topic bar and picker count rebuilt.
            if (made) { try { BuildTopicBar(); PaintChainPickCount(); } catch { } }

            Log.Write($"[lib-teach] block {t.BlockId} → {(made ? "NEW " : "")}chain {ch.Id} \"{ch.Title}\"{(added ? "" : " (it was there already)")} (Librarian had {t.LibPick ?? "left it"}) — lesson kept");
            Status.Text = "📚 Into ⛓ " + ch.Title + " — pictures that look like it go there too.";
            // Passes the lesson on to the sweep for similar-looking pictures, together with the
            // undo.
            LibTeachSweep(t.BlockId, ch.Id, ch.Title, undo);
            return ch.Title;
        }
        catch (Exception x) { Log.Write("[lib-teach] file: " + x.Message); return null; }
    }
}
