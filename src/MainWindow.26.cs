using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Velopack;
using Velopack.Sources;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // Each block in a search lane wears the name, id and accent of its
        // primary chain.
        private void AnnotateChainIdentity(ChainVM searchVm)
        {
            var ids = _store.PrimaryChainsForBlocks(searchVm.Blocks.Select(b => b.Source.Id).ToList());
            foreach (var vm in searchVm.Blocks)
            {
                if (ids.TryGetValue(vm.Source.Id, out var info) && !string.IsNullOrWhiteSpace(info.title))
                {
                    vm.HomeChainTitle = ChainDisplayName(info.title);
                    vm.HomeChainId = info.chainId;
                    vm.ChainAccent = ChainAccentFor(info.chainId);
                }
            }
        }

        // Every tile of a search can say WHY it's there. A tile whose name
        // doesn't even contain the word but which READS like it (the
        // embedding) says so too, with the closeness as a percentage.
        private void AnnotateMatchReasons(ChainVM searchVm, string query, bool asSources = false)
        {
            var qWords = SearchTerms(query ?? "");
            if (qWords.Length == 0)
            {
                Log.Write($"[why] no usable words in \"{query}\" — no reasons annotated");
                return;
            }
            foreach (var vm in searchVm.Blocks)
            {
                vm.MatchWhy = ExplainMatch(vm.Source, qWords, _lastSem.GetValueOrDefault(vm.Source.Id), asSources);
                // …and THE PICTURE ITSELF was where the model looked it up
                // (ZalveMex's eyes) — say so, in full: the honest reason a
                // picture holds none of your words is not a mystery to leave
                // in a log, it should READ on the tooltip.
                if (!asSources && _lastPic.TryGetValue(vm.Source.Id, out var pr))
                {
                    // When the model recorded which words it saw in the picture, those words are
                    // shown; otherwise the query's own words stand in.
                    var why = _lastPicSeen.TryGetValue(vm.Source.Id, out var seen) && seen.Length > 0 ? seen : qWords;
                    // If the seen words differ in count from the query's, they are joined as the
                    // reason; at the same count the user's query is shown as typed, trimmed.
                    var shown = why.Length != qWords.Length
                        ? string.Join(" ", why)
                        : query?.Trim() ?? "";
                    vm.MatchWhy = $"🖼  The picture itself looks like “{shown}” — ZalveMex recognised it " +
                        $"({(pr >= 0.06f ? "a strong match" : "a clear match")})\n" + vm.MatchWhy;
                }
                if (_lastChainAssist.TryGetValue(vm.Source.Id, out var assists))
                {
                    foreach (var (title, chain) in assists)
                        vm.MatchWhy += $"\n⛓  “{title}” — from its chain “{chain}”";
                }
            }
            Log.Write($"[why] annotated {searchVm.Blocks.Count} block(s){(asSources ? " (answer sources)" : "")} for \"{query}\"");
        }
        private static string ExplainMatch(Block b, string[] qWords, float semScore, bool asSources = false)
        {
            var titleText = b.Title + " " + b.AppName;
            var title = titleText.ToLowerInvariant();
            var win = (b.WindowTitle ?? "").ToLowerInvariant();
            var ocr = (b.OcrText ?? "").ToLowerInvariant();
            // Your own 🏷 tags are the strongest evidence, then the title, the
            // file path and the text — one line per word, said once.
            var ocrTagIdx = ocr.IndexOf("🏷", StringComparison.Ordinal);
            // Only the text from the first 🏷 onward counts as tags, so a word before the marker
            // never reads as tagged.
            var tagsOcr = ocrTagIdx >= 0 ? ocr[ocrTagIdx..] : "";
            var lines = new List<string>();
            var seenLines = new HashSet<string>();
            void why(string s) { if (seenLines.Add(s)) lines.Add(s); }
            foreach (var raw in qWords)
            {
                var forms = Store.WordForms(raw).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // Each query word gives at most one line, from the first place it is found in this
                // order: tags, title, file path, then text. The title check covers the app name
                // too.
                if (forms.FirstOrDefault(fm => tagsOcr.Contains(fm)) is { } t)
                    why($"🏷  you tagged this “{t}”");
                else if (forms.FirstOrDefault(fm => title.Contains(fm)) is { } h)
                    why($"in the title — {Snippet(titleText, h)}");
                else if (forms.FirstOrDefault(fm => win.Contains(fm)) is { } w)
                    why($"in the file path — {Snippet(b.WindowTitle ?? "", w)}");
                else if (forms.FirstOrDefault(fm => ocr.Contains(fm)) is { } o)
                    why($"in the text — {Snippet(b.OcrText ?? "", o)}");
            }
            // With no word matched, the closeness in meaning explains it; with
            // words matched, a high closeness is added as a further line.
            if (lines.Count == 0)
                lines.Add(semScore >= 0.62f
                    ? $"no word matched — it only READS as similar to what you typed ({semScore:P0})"
                    : (asSources ? "the answer drew on this — no word from your question appears in it"
                                 : "matched the search index but not the visible text"));
            else if (semScore >= 0.7f)
                lines.Add($"…and it reads as similar in meaning ({semScore:P0})");
            return string.Join("\n", lines);
        }
        private static string Snippet(string text, string hit)
        {
            int i = text.IndexOf(hit, StringComparison.OrdinalIgnoreCase);
            // An empty result means the hit isn't in this text; callers still wrap it in quotes.
            if (i < 0) return "";
            int s = i, e = i + hit.Length;
            while (s > 0 && char.IsLetterOrDigit(text[s - 1])) s--;
            while (e < text.Length && char.IsLetterOrDigit(text[e])) e++;
            // When the hit sits inside a longer word, that whole word is kept so the reason can
            // say so. For example, "cat" found inside "concatenate" gives "(only as part of
            // “concatenate”)".
            var matched = text[s..e].Equals(hit, StringComparison.OrdinalIgnoreCase) ? null : text[s..e];
            // The word's SENTENCE, not its neighbourhood: a sentence runs
            // between terminators, capped at 240 characters each side.
            const string Enders = ".!?\n\r";
            int st = s, en = e;
            while (st > 0 && !Enders.Contains(text[st - 1]) && s - st < 240) st--;
            while (en < text.Length && !Enders.Contains(text[en]) && en - e < 240) en++;
            if (en < text.Length && ".!?".Contains(text[en])) en++; // keep the period
            var line = text[st..en].Replace('\n', ' ').Replace('\r', ' ').Trim();
            // An ellipsis marks a cut that wasn't made at a sentence end, on either side.
            if (st > 0 && !".!?".Contains(text[st - 1])) line = "…" + line;
            // This tests the last kept character, which is the period if it was kept.
            if (en < text.Length && !".!?".Contains(text[en - 1])) line += "…";
            return matched == null ? $"“{line}”" : $"“{line}”  (only as part of “{matched}”)";
        }
        private void AppendDiskFileTiles(ChainVM searchVm, string query,
                                         List<Store.ScanFile> scanHits, int leadAt)
        {
            try
            {
                _diskTileById.Clear();
                var qWords = SearchTerms(query);
                // Twenty files are taken before they are ranked, so ranking orders only those
                // twenty. It never brings in a better file from further down the scan hits.
                var diskHits = scanHits
                    .Where(f => MeaningfulKinds.Contains(f.Kind))
                    .Take(20)
                    // best matches first: files whose name or path holds more of the query words
                    .OrderByDescending(f => qWords.Count(w => Store.WordForms(w).Any(fm => (f.Name + " " + f.Path).ToLowerInvariant().Contains(fm))))
                    .ToList();
                // Files already filed in a chain (by exact path) leave this lane
                // — the chain already carries them. Cost: one batched query,
                // once per search.
                try
                {
                    // If this lookup fails, the tiles are kept undeduplicated rather than dropped.
                    var filed = _store.TargetsWithBlocks(diskHits.Select(f => f.Path));
                    if (filed.Count > 0) diskHits = diskHits.Where(f => !filed.Contains(f.Path)).ToList();
                }
                catch (Exception ex) { Log.Write("disk dedup: " + ex.Message); }
                var contents = new Dictionary<long, string>();
                // On failure the map stays empty, so every tile falls back to its name and folder
                // for a reason.
                try { contents = _store.ScanContentFor(diskHits.Select(f => f.Id)); }
                catch (Exception ex) { Log.Write("disk why: " + ex.Message); }
                // Disk tiles whose NAME contains every word of the query aren't "more
                // results" — they're candidates to BE the thing the user wants (the target
                // may not have been opened yet, or OCR/chain data doesn't carry it). Cap at
                // three so a long query doesn't eat the lane.
                var leadIds = new HashSet<long>();
                // An empty query never picks leads, because All on no words would be true for
                // every file.
                if (qWords.Length > 0)
                    foreach (var f in diskHits)
                    {
                        if (leadIds.Count >= 3) break;
                        var nm = new MatchText(Path.GetFileNameWithoutExtension(f.Name));
                        // A file is a lead only when every query word matches its name with the
                        // extension left out.
                        if (qWords.All(w => nm.Has(w))) leadIds.Add(f.Id);
                    }
                // The lead point is clamped to the lane's current size, so a stale position can't
                // make Insert throw.
                int leadAtClamped = Math.Clamp(leadAt, 0, searchVm.Blocks.Count);
                if (leadIds.Count > 0)
                    Log.Write($"[disk lead] \"{query}\" — {leadIds.Count} file(s) named by every word go in after {leadAtClamped} block(s) " +
                              "(⛓ chain tiles still head the lane): " +
                              string.Join(" · ", diskHits.Where(f => leadIds.Contains(f.Id)).Select(f => f.Name)));
                int di = 0;
                foreach (var f in diskHits)
                {
                    var b = new Block
                    {
                        Id = -(ShelfSize + di++),
                        Title = f.Name, AppName = "File", Proc = DiskFileProc,
                        ExePath = null, WindowTitle = f.Path, Target = f.Path,
                        ScreenshotPath = null, OcrText = "", Hwnd = IntPtr.Zero,
                        CreatedUtc = f.MtimeUtc,
                    };
                    // The map is cleared at the start of each call, so it holds only this search's
                    // disk tiles.
                    _diskTileById[b.Id] = (f.Path, f.Name);
                    var why = DiskWhy(f, qWords, contents.GetValueOrDefault(f.Id, ""));
                    var vm = new BlockVM(b)
                    {
                        HomeChainTitle = DiskRunCaption, HomeChainId = -1, ChainAccent = DiskRunBrush,
                        MatchWhy = $"📁 on your disk — not in any chain yet · click to open, drag to file it\n{why}",
                    };
                    // A file named by every word goes in at the lead point;
                    // every other disk tile goes at the lane's end.
                    if (leadIds.Contains(f.Id))
                        searchVm.Blocks.Insert(leadAtClamped++, vm);
                    else
                        searchVm.Blocks.Add(vm);
                    Log.Write($"[disk why] \"{f.Name}\" — {why.Replace('\n', ' ')}");
                }
            }
            catch (Exception ex) { Log.Write("disk tiles: " + ex.Message); }
        }

        // Disk tiles for the search lab's dev command: the named files as
        // display-only tiles, drawn off-screen to an image.
        private void DevDiskShot(string query)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(query))
                {
                    Log.Write("[dev] diskshot: which words?");
                    return;
                }
                List<Store.ScanFile> scanHits;
                using (var st = new Store())
                    scanHits = st.ScanSearchFts(query, 120).Select(h => h.f).ToList();
                var files = scanHits.Where(f => MeaningfulKinds.Contains(f.Kind)).Take(5).ToList();
                if (files.Count == 0)
                {
                    Log.Write($"[dev] diskshot: no files on disk for \"{query}\"");
                    return;
                }
                int i = 0;
                // The selector raises i as it runs. ToList runs it once, so the ids come out as
                // -ShelfSize, -ShelfSize-1 and so on.
                var tiles = files.Select(f =>
                {
                    var b = new Block
                    {
                        Id = -(ShelfSize + i++), Title = f.Name, AppName = "File",
                        Proc = DiskFileProc, WindowTitle = f.Path, Target = f.Path,
                        OcrText = "", CreatedUtc = f.MtimeUtc,
                    };
                    return new BlockVM(b) { HomeChainTitle = DiskRunCaption, HomeChainId = -1, ChainAccent = DiskRunBrush };
                }).ToList();
                var labChain = ChainVM.SearchChain(query, new List<Block>());
                labChain.Blocks.AddRange(tiles);
                // Tiles are put in a chain before drawing so the run marking can treat them the
                // same way as a live lane.
                MarkChainRuns(labChain);
                var sw = Stopwatch.StartNew();
                var inner = DrawTilesOffScreen(tiles, "diskshot.png");
                Log.Write($"[dev] diskshot → {inner}, drawn in {sw.ElapsedMilliseconds} ms: " +
                          string.Join(" · ", tiles.Select(t => t.Source.Title +
                              $" [{(t.IsDiskFolder ? "folder" : "block")} {t.FullTileWidth}px, icon {(t.AppIcon != null ? "yes" : "glyph " + t.AppGlyph)}]")));
            }
            catch (Exception ex) { Log.Write("dev:diskshot: " + ex.Message); }
        }
        // Why a disk tile is on the lane: the first word form found in its
        // name, its indexed TEXT, or its folder path. A tile with none of them
        // says so out loud instead of confidently lying.
        private static string DiskWhy(Store.ScanFile f, IReadOnlyList<string> qWords, string content)
        {
            // The first word form found anywhere wins, checked as name, then file text, then
            // folder. Query word order decides which reason is shown.
            foreach (var w in qWords)
                foreach (var fm in Store.WordForms(w))
                {
                    if (f.Name.Contains(fm, StringComparison.OrdinalIgnoreCase))
                        return "🔎 matched its NAME — " + Snippet(f.Name, fm);
                    if (!string.IsNullOrEmpty(content) && content.Contains(fm, StringComparison.OrdinalIgnoreCase))
                        return "🔎 matched TEXT INSIDE the file — " + Snippet(content, fm);
                    var folder = Path.GetDirectoryName(f.Path) ?? "";
                    if (folder.Contains(fm, StringComparison.OrdinalIgnoreCase))
                        return "🔎 matched its FOLDER — " + Snippet(folder, fm);
                }
            // This is reached when no form of any word matched, including when there are no query
            // words at all.
            return "⚠ nothing in this file's name or indexed text matches your search — ZalveMex's copy of what's inside it is out of date. Re-index this folder to fix it.";
        }
        // A lane opens with the chains whose NAMES carry the query, where the
        // eye lands; the rest fold behind a more tile.
        private void AppendChainHitTiles(ChainVM searchVm, string query)
        {
            try
            {
                // The second argument asks for the fuller list only when the user already pressed
                // more for this same query.
                var scored = ChainTilesFor(query, _moreChainsFor == query, out var rest,
                    LaneEvidence(searchVm.Blocks));
                if (scored.Count == 0) return;
                // The user's OWN counts when we have them (one number, everywhere).
                var memberCounts = _pickCounts.Count > 0 ? _pickCounts : _store.CountBlocksPerChain();
                int mi = 0;
                foreach (var c in scored)
                {
                    int members = memberCounts.GetValueOrDefault(c.Id);
                    var b = new Block
                    {
                        Id = ChainHitIdBase - c.Id, Title = c.Title, Proc = "__chainhit__",
                        AppName = "Chain", ExePath = null,
                        WindowTitle = $"{members:N0} BLOCK{(members == 1 ? "" : "S")}",
                        Target = "chain:" + c.Id, ScreenshotPath = null, OcrText = "",
                        Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
                    };
                    // Chain tiles go in at the head in score order. Any disk leads were placed by
                    // index earlier, so they move back behind these tiles.
                    searchVm.Blocks.Insert(mi++, new BlockVM(b)
                    {
                        ChainAccent = ChainAccentFor(c.Id),
                        MatchWhy = $"⛓ A chain whose NAME carries \"{query}\" — click to lay its blocks out right here.",
                    });
                }
                // The rest of the named chains fold behind the same MORE tile
                // the blocks use.
                if (rest > 0) searchVm.Blocks.Insert(mi, ChainMoreTile(query, rest));
                Log.Write($"[search] \"{query}\" — {scored.Count} chain tile(s) at the lane's head" +
                          (rest > 0 ? $" (+{rest} behind the more tile)" : "") + ": " +
                          string.Join(", ", scored.Select(c => c.Title)));
            }
            catch (Exception ex) { Log.Write("chain tiles: " + ex.Message); }
        }

        // When the strong gate held matches back, the lane ends with ONE more
        // tile that says how many; clicking it lays the held matches out.
        private void AppendWeakGate(ChainVM searchVm)
        {
            // The gate tile is left out once the user has opened the weak matches for this same
            // search.
            if (_lastHeldBack.Count == 0 || _weakExpandedFor == _transientSearch) return;
            var b = new Block
            {
                Id = WeakGateId, Title = "WEAK MATCHES", Proc = WeakGateProc,
                AppName = $"SHOW ME  ·  {_lastHeldBack.Count} more",
                ExePath = null, WindowTitle = "", Target = null,
                ScreenshotPath = null, OcrText = "", Hwnd = IntPtr.Zero,
                CreatedUtc = DateTime.UtcNow,
            };
            searchVm.Blocks.Add(new BlockVM(b)
            {
                MatchWhy = $"🚪 {_lastHeldBack.Count} block{(_lastHeldBack.Count == 1 ? "" : "s")} only mention " +
                    "one of your words in passing — click SHOW ME to lay them out here.",
            });
        }

        // After a search rebuild, jump the lane back to its head, retrying
        // twice more while layout settles.
        private void ScrollSearchLaneHome(int attempt = 0)
        {
            try
            {
                var lane = FindLaneScroll(ActiveHost);
                if (lane != null)
                {
                    // Offset 0 needs no scroll range, so any found lane is rewound at once. A
                    // retry happens only when the lane isn't there yet.
                    lane.ScrollToHorizontalOffset(0);
                    Log.Write("[lane] rewound to head (results changed)");
                }
                else if (attempt < 2)
                    Dispatcher.BeginInvoke(new Action(() => ScrollSearchLaneHome(attempt + 1)), DispatcherPriority.ContextIdle);
                else
                    Log.Write("[lane] rewind: no lane scroller found after layout");
            }
            catch (Exception ex) { Log.Write("lane rewind: " + ex.Message); }
        }

        // Keep the user's place in their lane after a rebuild — applied once
        // the scroll range exists, retrying twice more at ContextIdle when it
        // isn't ready yet.
        private void RestoreLaneOffset(double x, int attempt = 0)
        {
            try
            {
                var lane = FindLaneScroll(ActiveHost);
                // A ScrollableWidth of 0 means layout hasn't measured the content yet. Scrolling
                // now would land at 0, so this waits for a retry instead.
                if (lane != null && lane.ScrollableWidth > 0)
                    lane.ScrollToHorizontalOffset(Math.Min(x, lane.ScrollableWidth));
                else if (attempt < 2)
                    Dispatcher.BeginInvoke(new Action(() => RestoreLaneOffset(x, attempt + 1)), DispatcherPriority.ContextIdle);
            }
            catch (Exception ex) { Log.Write("lane restore: " + ex.Message); }
        }

        private static ScrollViewer? FindLaneScroll(DependencyObject root)
        {
            // Depth-first search, so the first ScrollViewer found in tree order that isn't a text
            // box's is taken as the lane.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv)
                {
                    // Skip the SEARCH BOX's own scroller — a single-line TextBox
                    // scrolls its long text sideways and is 'horizontally
                    // scrollable' by the same test.
                    if (sv.TemplatedParent is TextBoxBase) continue;
                    return sv;
                }
                var found = FindLaneScroll(child);
                if (found != null) return found;
            }
            return null;
        }

        // Meaning-based readings for a query, worked out off the UI thread and
        // cached per query; the live search reloads when they arrive.
        private void SemanticRefineInBackground(string query)
        {
            // A second request for the query already being worked on is dropped. A different query
            // replaces the pending one, and its result then won't clear the mark.
            if (_semPending == query) return;
            _semPending = query;
            Task.Run(() =>
            {
                var scored = new List<(Block Block, float Score)>();
                try
                {
                    // 0.62 matches the lowest score ExplainMatch accepts as a match by meaning
                    // alone.
                    var found = BgStore.Use(s => s.SemanticScored(query, _embed, LibMaxSuggestions, 0.62f).ToList());
                    foreach (var hit in found.OrderByDescending(p => p.Item2))
                        scored.Add(hit);
                }
                catch (Exception ex) { Log.Write("semantic refine: " + ex.Message); }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Results go into the cache even when empty, which records that this query
                        // has been tried.
                        _semCache[query] = scored;
                        _semCacheOrder.Enqueue(query);
                        // The cache is trimmed oldest first down to LibMaxSuggestions entries. If
                        // a query is cached twice it gets queued twice, so an early dequeue can
                        // drop a newer entry.
                        while (_semCacheOrder.Count > LibMaxSuggestions)
                            _semCache.Remove(_semCacheOrder.Dequeue());
                        if (_semPending == query) _semPending = null;
                        // The reload happens only if the user is still looking at this query, so a
                        // late reply never replaces newer results.
                        if (scored.Count > 0 && LiveSearch && _transientSearch == query)
                            Reload(true);
                    }
                    catch (Exception ex) { Log.Write("semantic apply: " + ex.Message); }
                }));
            });
        }

        private List<Block> HybridSearch(string query) => HybridSearch(query, out _);

        // The query's words joined as one phrase — only when there are two or more.
        private static string QueryPhrase(string query)
        {
            var words = Regex.Split(query.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+")
                .Where(w => w.Length > 0).ToArray();
            // A single word gives an empty phrase. For example, "Tax-Form 2023" gives "tax form
            // 2023".
            return words.Length >= 2 ? string.Join(" ", words) : "";
        }

        // The shortest form of a word, cut to its first run of letters and
        // digits, with a trailing 'y' dropped from keys longer than two.
        private static string NameKey(string w)
        {
            // First throws if WordForms returns nothing. The shortest form is picked as the most
            // general stem.
            var key = Store.WordForms(w.ToLowerInvariant()).OrderBy(f => f.Length).First();
            int s = 0;
            while (s < key.Length && !char.IsLetterOrDigit(key[s])) s++;
            int e = s;
            while (e < key.Length && char.IsLetterOrDigit(key[e])) e++;
            key = key[s..e];
            // The trailing y is dropped so, for example, "company" and "companies" share the key
            // "compan". Keys of two letters or fewer keep it.
            return key.Length > 2 && key.EndsWith('y') ? key[..^1] : key;
        }

        // Whether a block's name, label, path, or the tagged/trusted part of
        // its text could hold the key.
        private static bool NameMightHave(Block b, string key)
        {
            // An empty key never rules a block out.
            if (key.Length == 0) return true;
            if ((b.Title ?? "").Contains(key, StringComparison.OrdinalIgnoreCase)
                || (b.SearchLabel ?? "").Contains(key, StringComparison.OrdinalIgnoreCase)
                || (b.WindowTitle ?? "").Contains(key, StringComparison.OrdinalIgnoreCase))
                return true;
            var ocr = b.OcrText ?? "";
            int tagAt = ocr.IndexOf("🏷", StringComparison.Ordinal);
            int trustAt = TrustZoneStart(ocr);
            // The text counts from whichever of the tag marker or the trusted zone starts first.
            // With neither present, none of the text counts.
            int from = tagAt < 0 ? trustAt : trustAt < 0 ? tagAt : Math.Min(tagAt, trustAt);
            return from >= 0 && ocr.IndexOf(key, from, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string NormQuery(string query) =>
            string.Join(" ", Regex.Split((query ?? "").ToLowerInvariant(), @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 0));

        // A block's name text: title, label, path, and the tagged/trusted
        // part of its text when there is one.
        private static string NameText(Block b)
        {
            var ocr = b.OcrText ?? "";
            int tagAt = ocr.IndexOf("🏷", StringComparison.Ordinal);
            int trustAt = TrustZoneStart(ocr);
            int from = tagAt < 0 ? trustAt : trustAt < 0 ? tagAt : Math.Min(tagAt, trustAt);
            return b.Title + " " + b.SearchLabel + " " + b.WindowTitle + (from >= 0 ? " " + ocr[from..] : "");
        }
    }
}
