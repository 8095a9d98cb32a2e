using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>Hybrid search: the keyword lanes, the cached semantic lane and the cached
    /// picture lane are fused by reciprocal rank, then every hit is scored for word cover
    /// (own text, plus words its chains' titles supply) and phrase tier. Strong hits lead;
    /// weak mentions are held back behind the gate.</summary>
    private List<Block> HybridSearch(string query, out bool weakKeywordLane)
    {
        weakKeywordLane = false;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var allWords = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 2).ToArray();
        var qWords = allWords.Where(w => !GrammarWords.Contains(w) && !AskScaffoldWords.Contains(w)).ToArray();
        // A query made entirely of grammar or scaffold words keeps all its words, so there is
        // always something to match.
        if (qWords.Length == 0) qWords = allWords;
        var subject = SubjectWordsGate && qWords.Length > 1
            ? qWords.Where(w => !ChainNominator.IsMediaKindWord(w) && !ChainNominator.FillerWords.Contains(w)).ToArray()
            : Array.Empty<string>();
        // The subject gate applies only when some words were dropped as media-kind or filler but
        // at least one subject word is left; a query made only of subject words, or only of kind
        // words, stays ungated.
        var gated = subject.Length != 0 && subject.Length < qWords.Length;
        if (!gated) subject = Array.Empty<string>();
        var kindWords = gated ? qWords.Where(w => ChainNominator.IsMediaKindWord(w)).ToArray() : Array.Empty<string>();
        var subjectPhrase = subject.Length > 1 && string.Join(" ", qWords).Contains(string.Join(" ", subject), StringComparison.Ordinal)
            ? string.Join(" ", subject) : "";

        var pool = new Dictionary<long, Block>();
        var rrf = new Dictionary<long, double>();
        var rank = 0;
        var raw = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var sentence = raw.Length >= 4;
        // Only queries of four or more words drop grammar and scaffold words for the keyword
        // lanes; shorter ones are searched as typed.
        var keywordQuery = string.Join(" ", raw.Where(w => !sentence || (!GrammarWords.Contains(w) && !AskScaffoldWords.Contains(w))));
        if (keywordQuery.Length == 0) keywordQuery = query;

        // The plain keyword lane runs only for multi-word queries; the final lane below always
        // runs and is the one that reports whether the keyword results were weak.
        if (keywordQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 1)
            foreach (var b in _store.Search(keywordQuery, out _, 200, false, false))
            {
                pool[b.Id] = b;
                // Reciprocal rank: the first hit gets 60/60 = 1.0, the tenth 60/69 ≈ 0.87. TryAdd
                // keeps a block's best (earliest) keyword rank, so the keyword lanes never add up
                // for one block.
                rrf.TryAdd(b.Id, 60d / (60 + rank++));
            }
        if (gated)
            foreach (var b in _store.Search(string.Join(" ", subject), out _, 200, false, false))
            {
                pool[b.Id] = b;
                rrf.TryAdd(b.Id, 60d / (60 + rank++));
            }
        foreach (var b in _store.Search(keywordQuery, out weakKeywordLane, 200, true, true))
        {
            pool[b.Id] = b;
            rrf.TryAdd(b.Id, 60d / (60 + rank++));
        }
        var textMs = sw.ElapsedMilliseconds;

        // Semantic lane: only from the cache; a miss starts the background refine.
        var sem = new Dictionary<long, float>();
        var multiWord = query.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 2;
        if (_embed.Available && multiWord && query.Trim().Length >= 6)
        {
            if (_semCache.TryGetValue(query, out var semHits))
            {
                // Rank restarts so the best semantic hit weighs as much as the best keyword hit.
                rank = 0;
                foreach (var (b, score) in semHits)
                {
                    pool[b.Id] = b;
                    sem[b.Id] = score;
                    // Unlike the keyword lanes, the semantic rank is added on top of any keyword
                    // score, so a block found by both lanes rises above one found by either alone.
                    rrf[b.Id] = rrf.GetValueOrDefault(b.Id) + 60d / (60 + rank++);
                }
            }
            else SemanticRefineInBackground(query);
        }
        _lastSem = sem;

        // Picture lane: same rule, plus what each picture was seen to show.
        var pic = new Dictionary<long, float>();
        var picSeen = new Dictionary<long, string[]>();
        if (_clipReady && query.Trim().Length >= 3)
        {
            if (_picCache.TryGetValue(query, out var picHits))
            {
                rank = 0;
                foreach (var (b, score, seen) in picHits)
                {
                    pool[b.Id] = b;
                    pic[b.Id] = score;
                    picSeen[b.Id] = seen;
                    // The picture lane adds to the fused score the same way the semantic lane
                    // does, with its own rank restarting at zero.
                    rrf[b.Id] = rrf.GetValueOrDefault(b.Id) + 60d / (60 + rank++);
                }
            }
            else PictureRefineInBackground(query);
        }
        _lastPic = pic;
        _lastPicSeen = picSeen;

        var chainTitles = _store.ChainTitlesForBlocks(pool.Keys);
        var cover = new Dictionary<long, (int Own, int WithChains)>();
        var subjectHits = new Dictionary<long, int>();
        var phraseTier = new Dictionary<long, int>();
        var qPhrase = QueryPhrase(query);
        var titleText = new Dictionary<string, MatchText>();
        MatchText TitleText(string t) => titleText.TryGetValue(t, out var m) ? m : titleText[t] = new MatchText(t);
        string? nameKey = null;
        _lastChainAssist.Clear();
        foreach (var b in pool.Values)
        {
            var text = new MatchText(b.Title + " " + b.AppName + " " + b.SearchLabel + " " + b.WindowTitle + " " + b.OcrText);
            var own = 0;
            List<string>? missing = null;
            for (var i = 0; i < qWords.Length; i++)
            {
                var w = qWords[i];
                // Only the last query word may match as a prefix, since it may still be being
                // typed.
                if (text.Has(w, i == qWords.Length - 1)) own++;
                else (missing ??= new List<string>()).Add(w);
            }
            var withChains = own;
            List<string>? titles = null;
            List<string>? assisted = null;
            // A word the block lacks may still be supplied by the title of a chain it sits in.
            if (own > 0 && missing != null && chainTitles.TryGetValue(b.Id, out titles))
                foreach (var w in missing)
                {
                    var title = titles.FirstOrDefault(t => TitleText(t).Has(w, false));
                    if (title == null) continue;
                    withChains++;
                    if (gated) (assisted ??= new List<string>()).Add(w);
                    if (!_lastChainAssist.TryGetValue(b.Id, out var assist))
                        _lastChainAssist[b.Id] = assist = new List<(string, string)>();
                    assist.Add((w, title));
                }
            if (gated)
            {
                if (own > 0 && missing != null)
                    foreach (var k in kindWords)
                        if (missing.Contains(k) && assisted?.Contains(k) != true && KindSatisfiedByMedia(b, k))
                            withChains++;
                // A subject word counts when the block has it itself or a chain title supplies it.
                subjectHits[b.Id] = subject.Count(w => missing == null || !missing.Contains(w) || assisted?.Contains(w) == true);
            }
            cover[b.Id] = (own, withChains);

            var tier = 0;
            if (qPhrase.Length > 0 && qWords.Length > 1)
            {
                var inTitle = (titles ?? chainTitles.GetValueOrDefault(b.Id))?.Any(t => TitleText(t).HasPhrase(qPhrase)) == true;
                // Tier 3 means the whole phrase appears in the text and also in a chain title or
                // the block's name; tier 2 means it appears in the text only; tier 1 means it
                // appears only in a chain title and the block matches at least one word itself.
                if (text.HasPhrase(qPhrase))
                    tier = inTitle || new MatchText(NameText(b)).HasPhrase(qPhrase) ? 3 : 2;
                else if (own > 0 && inTitle)
                    tier = 1;
                if (gated && tier < 2 && subjectPhrase.Length > 0 && text.HasPhrase(subjectPhrase)
                    && new MatchText(NameText(b)).HasPhrase(subjectPhrase))
                    tier = 2;
                if (gated && tier < 2 && own > 0 && inTitle)
                    tier = 2;
                // A picture seen to show every query word is raised to tier 2 even without the
                // phrase in its text.
                if (tier < 2 && picSeen.TryGetValue(b.Id, out var showsAll)
                    && qWords.All(w => showsAll.Contains(w, StringComparer.OrdinalIgnoreCase)))
                    tier = 2;
            }
            else if (qWords.Length == 1)
            {
                var w = qWords[0];
                // The name key is worked out once per search and reused for every block.
                nameKey ??= NameKey(w);
                var name = NameMightHave(b, nameKey) ? new MatchText(NameText(b)) : null;
                if (name?.Has(w, false) == true
                    || ((own > 0 || pic.ContainsKey(b.Id))
                        && chainTitles.GetValueOrDefault(b.Id)?.Any(t => TitleText(t).Has(w, false)) == true))
                    tier = 3;
                else if (name?.Has(w, true) == true || text.Has(w, false) || pic.ContainsKey(b.Id))
                    tier = 2;
            }
            phraseTier[b.Id] = tier;
            // A picture that was seen to show the words counts as covering them.
            if (picSeen.TryGetValue(b.Id, out var seenWords))
            {
                // A picture seen to show something counts as covering at least one word and at
                // most every query word; e.g. 3 query words and 2 seen words raise a lower cover
                // to 2, while 5 seen words cap it at 3.
                var floor = Math.Min(qWords.Length, Math.Max(1, seenWords.Length));
                if (withChains < floor) cover[b.Id] = (floor, floor);
            }
        }

        var picks = _rankWithoutMemory ? new Dictionary<long, double>() : _store.PicksFor(NormQuery(query));
        var used = _rankWithoutMemory ? new Dictionary<long, double>() : _store.FrecencyFor(pool.Keys);
        // Order of keys: phrase tier first, then word cover with chains, then own cover, then
        // earlier picks for this query; the fused score only breaks ties within those, and newest
        // wins last.
        var ranked = pool.Values
            .OrderByDescending(b => phraseTier[b.Id])
            .ThenByDescending(b => cover[b.Id].WithChains)
            .ThenByDescending(b => cover[b.Id].Own)
            .ThenByDescending(b => picks.GetValueOrDefault(b.Id))
            .ThenByDescending(b => Relevance(b, qWords, sem.GetValueOrDefault(b.Id)) + rrf.GetValueOrDefault(b.Id) + used.GetValueOrDefault(b.Id))
            .ThenByDescending(b => b.CreatedUtc)
            .ToList();

        // Up to three words every one must be covered; beyond that one may be missing, e.g. 5
        // words need 4.
        var need = qWords.Length <= 3 ? qWords.Length : qWords.Length - 1;
        var needSubject = subject.Length <= 3 ? subject.Length : subject.Length - 1;
        var about = new List<Block>();
        var weak = new List<Block>();
        foreach (var b in ranked)
        {
            var strong = qWords.Length > 1
                ? (gated ? subjectHits.GetValueOrDefault(b.Id) >= needSubject : cover[b.Id].WithChains >= need)
                  || phraseTier[b.Id] > 0 || pic.ContainsKey(b.Id)
                : IsStrongMatch(b, qWords) || pic.ContainsKey(b.Id);
            (strong ? about : weak).Add(b);
        }
        // A single-word query still shows the six best weak hits after the strong ones; a
        // multi-word query shows only strong hits and holds every weak one back.
        var hits = qWords.Length > 1 ? about.ToList() : about.Concat(weak.Take(6)).ToList();
        _lastHeldBack = qWords.Length > 1 ? weak : weak.Skip(6).ToList();
        _lastTier.Clear();
        var aboutIds = about.Select(b => b.Id).ToHashSet();
        foreach (var b in ranked)
            _lastTier[b.Id] = (aboutIds.Contains(b.Id) ? ShelfSize : 0) + phraseTier[b.Id] * 100 + cover[b.Id].WithChains;
        // Blocks whose Proc is "__producer__" or "__assembler__" are dropped only after ranking,
        // so they still count in the tallies logged below.
        hits.RemoveAll(b => b.Proc is "__producer__" or "__assembler__");
        _lastHeldBack.RemoveAll(b => b.Proc is "__producer__" or "__assembler__");

        if (_lastHeldBack.Count > 0 || qPhrase.Length > 0)
            Log.Write($"[search] \"{query}\" — {about.Count} about it ({phraseTier.Count(kv => kv.Value == 2)} with the phrase, " +
                      $"{phraseTier.Count(kv => kv.Value == 1)} via a chain's name), {_lastHeldBack.Count} weak mention(s) behind the gate");
        var pickedBefore = hits.Count(b => picks.ContainsKey(b.Id));
        if (pickedBefore > 0)
            Log.Write($"[search] \"{query}\" — {pickedBefore} block(s) you opened for this search before lead their tier");
        Log.Write($"[perf] Search \"{query}\" {sw.ElapsedMilliseconds}ms (text {textMs}ms, +semantic {sw.ElapsedMilliseconds - textMs}ms) — {hits.Count} hits");
        return hits;
    }

    private void HoverImg_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var vm = _hoverVm;
        if (vm != null && HoverOverlay.Visibility == Visibility.Visible)
            RefreshHighlights(vm);
    }

    /// <summary>Start of the trusted tail of the OCR text — the first "[seen:" or "[found:" marker, or -1.</summary>
    private static int TrustZoneStart(string ocr)
    {
        var seen = ocr.IndexOf("[seen:", StringComparison.Ordinal);
        var found = ocr.IndexOf("[found:", StringComparison.Ordinal);
        // The earlier of the two markers wins when both are present.
        if (seen >= 0) return found >= 0 ? Math.Min(seen, found) : seen;
        return found;
    }

    private static string[] ScoreForms(string w)
    {
        var forms = Store.WordForms(w).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Adds the "y" to "ies" plural, e.g. "city" becomes "cities", since HasWord only allows a
        // plain "s" or "es" ending.
        if (w.Length > 2 && w.EndsWith('y'))
            forms.Add(w.Substring(0, w.Length - 1) + "ies");
        return forms.ToArray();
    }

    /// <summary>Whole-word match from <paramref name="from"/>; a prefix match when asked,
    /// otherwise the word may end in a plural "s" or "es".</summary>
    private static bool HasWord(string text, int from, string w, bool prefix)
    {
        if (string.IsNullOrEmpty(text) || w.Length == 0 || from < 0 || from >= text.Length) return false;
        var at = from;
        while ((at = text.IndexOf(w, at, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            // A match counts only at a word start; "cat" inside "scatter" is skipped.
            if (at == 0 || !char.IsLetterOrDigit(text[at - 1]))
            {
                if (prefix) return true;
                var end = at + w.Length;
                if (end >= text.Length || !char.IsLetterOrDigit(text[end])) return true;
                if (char.ToLowerInvariant(text[end]) == 's'
                    && (end + 1 >= text.Length || !char.IsLetterOrDigit(text[end + 1])))
                    return true;
                if (end + 1 < text.Length && char.ToLowerInvariant(text[end]) == 'e' && char.ToLowerInvariant(text[end + 1]) == 's'
                    && (end + 2 >= text.Length || !char.IsLetterOrDigit(text[end + 2])))
                    return true;
            }
            // Moves one character on so overlapping occurrences are still tried.
            at++;
        }
        return false;
    }

    private static bool IsStrongMatch(Block b, string[] qWords)
    {
        var name = b.Title + " " + b.AppName + " " + b.SearchLabel;
        var window = b.WindowTitle ?? "";
        var ocr = b.OcrText ?? "";
        var tag = ocr.IndexOf("🏷", StringComparison.Ordinal);
        var trust = TrustZoneStart(ocr);
        for (var i = 0; i < qWords.Length; i++)
        {
            var prefix = i == qWords.Length - 1;
            foreach (var f in ScoreForms(qWords[i]))
                if (HasWord(name, 0, f, prefix) || HasWord(window, 0, f, prefix)
                    || (tag >= 0 && HasWord(ocr, tag, f, prefix)) || (trust >= 0 && HasWord(ocr, trust, f, prefix)))
                    return true;
        }
        return false;
    }

    /// <summary>Text relevance of one hit: the 🏷 line weighs most, then name, label, window
    /// title and the trusted OCR tail. A hit with no proof anywhere is scaled by
    /// <see cref="ScoutFloor"/>.</summary>
    private static double Relevance(Block b, string[] qWords, float semScore)
    {
        var name = b.Title + " " + b.AppName;
        var window = b.WindowTitle ?? "";
        var ocr = b.OcrText ?? "";
        var tag = ocr.IndexOf("🏷", StringComparison.Ordinal);
        var label = b.SearchLabel ?? "";
        var trust = TrustZoneStart(ocr);
        var score = 0d;
        var proven = false;
        for (var i = 0; i < qWords.Length; i++)
        {
            var prefix = i == qWords.Length - 1;
            var forms = ScoreForms(qWords[i]);
            bool In(string text, int from)
            {
                foreach (var f in forms)
                    if (HasWord(text, from, f, prefix)) return true;
                return false;
            }
            // The 🏷 line adds its points on top of any other place; the other places are tried in
            // turn and only the first that matches scores.
            if (tag >= 0 && In(ocr, tag)) { score += 25d; proven = true; }
            if (In(name, 0)) { score += 5d; proven = true; }
            else if (In(label, 0)) { score += 4d; proven = true; }
            else if (In(window, 0)) { score += 3d; proven = true; }
            else if (trust >= 0 && In(ocr, trust)) { score += 4d; proven = true; }
            else if (In(ocr, 0)) score += 1d;
            // Any mention anywhere in the OCR text adds 2 more, whether or not the word is proven
            // elsewhere.
            foreach (var f in forms)
                if (HasWord(ocr, 0, f, false)) { score += 2d; break; }
        }
        score += semScore * 4f;
        // Text that only turns up in the untrusted OCR head never proves a match, so the whole
        // score, semantic part included, is scaled down.
        if (!proven) score *= ScoutFloor;
        return score;
    }

    private void Delete_Click(object sender, RoutedEventArgs e) => DeleteSelected();
    private void CopyTo_Click(object sender, RoutedEventArgs e) => CopyOrMoveSelected(move: false);
    private void MoveTo_Click(object sender, RoutedEventArgs e) => CopyOrMoveSelected(move: true);

    /// <summary>Copy/Move handler: every ticked block in any shown chain goes to the chains
    /// picked in one step, with a count in the status line.</summary>
    private void CopyOrMoveSelected(bool move)
    {
        var picked = _chains.SelectMany(c => c.FilteredBlocks).Where(b => b.IsSelected).Select(b => b.Source.Id).ToList();
        if (picked.Count == 0)
        {
            MessageBox.Show(this, "Nothing selected — tick the blocks you want to " + (move ? "move" : "copy") + " first.",
                "Nothing selected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var activeId = ActiveDropChainId();
        var counts = _store.CountBlocksPerChain();
        // Chain picker: recently visited chains first, then the rest; multi-select.
        var recentIds = _history.OfType<ChainHist>().Select(h => h.Id).ToList();
        var recentSet = recentIds.ToHashSet();
        // The active chain is left out, since copying or moving a block into the chain it already
        // sits in does nothing.
        var fileable = _store.GetFileableChains().Where(c => c.Id != activeId && RoutableChain(c.Title)).ToList();
        var byId = fileable.ToDictionary(c => c.Id);
        var rows = new List<ChainMultiPicker.Row>();
        foreach (var id in recentIds)
            if (byId.TryGetValue(id, out var c) && id != activeId)
                rows.Add(new(c.Id, c.Title, counts.GetValueOrDefault(c.Id), true));
        foreach (var c in fileable)
            if (!recentSet.Contains(c.Id))
                rows.Add(new(c.Id, c.Title, counts.GetValueOrDefault(c.Id), false));
        if (rows.Count == 0)
        {
            MessageBox.Show(this, "There are no other chains to send these to yet — make one first.",
                "No destination chains", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var destIds = ChainMultiPicker.Ask(this, move, picked.Count, rows);
        if (destIds == null || destIds.Count == 0) return;
        foreach (var id in picked)
        {
            // A negative id marks a disk tile, which has no stored block until it is materialised.
            if (id < 0)
            {
                // A disk tile has no block yet: materialise it into the first pick, then
                // add the new block to the other picks.
                var newId = MaterializeDiskTile(id, destIds[0]);
                // Materialising yields a positive id on success; on failure the tile goes to none
                // of the picks.
                if (newId > 0)
                    foreach (var d in destIds.Skip(1)) _store.AddExistingToChain(d, newId);
            }
            else
                foreach (var d in destIds) _store.AddExistingToChain(d, id);
        }
        // Move = additive copy + yank the source card out of the ACTIVE chain only.
        if (move && activeId > 0)
            _store.RemoveBlocksFromChain(activeId, picked.Where(i => i > 0).ToList());
        // Clear the selection.
        foreach (var b in _chains.SelectMany(c => c.Blocks)) b.IsSelected = false;
        Reload(false);
        try { CaptureSound.Play(); } catch { }
        var verb = move ? "Moved" : "Copied";
        // Status only, then open the first destination with the delivered blocks glowing.
        Status.Text = $"{verb} {picked.Count} block{(picked.Count == 1 ? "" : "s")} into {destIds.Count} chain{(destIds.Count == 1 ? "" : "s")}.";
        // Only stored blocks can glow; materialised tiles got new ids, which this list does not
        // hold.
        ShowLanding(destIds[0], picked.Where(i => i > 0).ToList());
    }

    /// <summary>Open the chain a copy/move landed in (first pick) as the second rail with its
    /// new blocks glowing in place. Leaving a playlist for it releases the bench filters and
    /// the audio-only rail filter first.</summary>
    private void ShowLanding(long chainId, List<long> arrived)
    {
        // Leaving a second-rail playlist clears its filters first, so the chain opens unfiltered.
        if (_secondPlaylistId > 0)
        {
            ReleaseBenchFilters();
            if (_railAudioOnly != null)
            {
                _railAudioOnly = null;
                BuildTopicBar();
            }
            _secondPlaylistId = 0;
        }
        OpenSecondChain(chainId, 0, true);
        if (SecondHost.Content is ChainVM vm)
            foreach (var b in vm.Blocks.Where(b => arrived.Contains(b.Source.Id)))
                b.IsNewGlow = true;
    }

    /// <summary>Recycle files whose only chains just got deleted — off-thread, to the
    /// Recycle Bin rather than a permanent delete.</summary>
    private void RecycleDiskFiles(List<string> paths) => Task.Run(() =>
    {
        var ok = 0;
        foreach (var p in paths)
            try
            {
                // OnlyErrorDialogs lets this call show an error dialog; any exception is logged
                // and the loop goes on to the next file.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    p, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                ok++;
                Log.Write("[delete] 💾 to the Recycle Bin: " + p);
            }
            catch (Exception ex) { Log.Write($"[delete] 💾 couldn't recycle {p}: {ex.Message}"); }
        // The status text can only be set on the UI thread, so the count is posted back through
        // the Dispatcher.
        _ = Dispatcher.BeginInvoke(() =>
            Status.Text = $"💾 {ok} of {paths.Count} file{(paths.Count == 1 ? "" : "s")} moved to the Windows Recycle Bin.");
    });
}
