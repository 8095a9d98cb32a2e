using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Recall;

/// <summary>The Pathfinder's other half — the Librarian. He reads every block and proposes chains.</summary>
public partial class MainWindow
{
    // ─── THE LIBRARIAN ─────────────────────────────────────────────────────────────────
    // He looks at every block you have — title, app, OCR text, keywords — groups the
    // ones that are alike in meaning, and proposes each group as a chain you might
    // keep: "TotalRecall", "Court evidence", "Job search"… Suggestions appear in the
    // Pathfinder's bar, and the count is always on show.
    // Nothing leaves the machine.
    //
    // When the model is installed (see AskEngine) he also NAMES each group — turning
    // "receipt, blog, QuickBooks, invoice" into "Taxes 2023" — and writes a one-line
    // reason. Without the model he falls back to the words the titles share.

    /// <summary>Read every block, group them, and keep the results. The heavy work
    /// runs in the background.</summary>
    private async Task RunLibrarianAsync(bool force)
    {
        // Re-entry guard: a second call while a pass is running returns at once, on both the timer
        // path and the button path.
        if (_libRunning) return;
        _libRunning = true;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            LibSay(1, "reading your blocks…");
            var rows = _store.LibrarianRows(LibMaxRows);

            // Which blocks does each existing chain already hold? If one cluster is ≥ ScoutStrong
            // covered by a single existing chain, that pile's already a chain — no suggestion.
            var ai = _store.TopicMembership();
            var topicChains = _store.GetTopicChains();
            var existing = new Dictionary<long, HashSet<long>>(); // chainId → ids of the blocks it already holds
            foreach (var (id, cs) in ai)
                foreach (var cid in cs)
                    (existing.TryGetValue(cid, out var set) ? set : existing[cid] = new()).Add(id);

            LibSay(1, $"read {rows.Count:n0} blocks — titles, keywords, OCR");
            var dismissed = DismissedKeys();         // never re-propose what you've said no to

            // ── fingerprint each block: a vector over its titles, apps, notes and OCR ──
            // Embeddings of unchanged blocks ride in the row via the cache, so on a
            // warm library this is mostly vector arithmetic, not inference.
            int computed = 0;
            var embed = _embed;
            var clusters = await Task.Run(() =>
            {
                // Only COMPUTE up to the budget — never cluster on a slice, so the set of
                // suggestions doesn't shrink as the library grows. Unembedded blocks fall
                // out of this run and are picked up by the next ones as they get budget.
                foreach (var r in rows)
                {
                    // Rows that already have a vector never count against LibEmbedBudget. Once the
                    // budget is spent, rows without a vector stay null instead of ending the loop
                    // early.
                    if (r.Vec != null || computed >= LibEmbedBudget) continue;
                    r.Vec = embed.Embed($"{r.Title}  {r.App}  {r.Digest ?? ""}  {r.Ocr}");
                    computed++;
                }
                // Only full 384-length vectors are clustered, since Similarity and the centroid
                // loop need the same length. Rows still unembedded after the budget runs out are
                // left out of this run.
                var blocks = rows.Where(r => r.Vec != null && r.Vec.Length == 384).ToList();
                LibSayBg(2, $"grouping {blocks.Count:n0} blocks by meaning…");

                // ── one-pass centroid clustering: a block joins the nearest group
                //    ABOVE the threshold, otherwise it founds one. Order is by time so
                //    founders are the earliest of their theme ──
                var groups = new List<(float[] centroid, List<Store.LibRow> members)>();
                foreach (var row in blocks)
                {
                    // Starting bsim at the threshold means a group wins only if it is strictly
                    // above LibSimThreshold. Ties go to the earlier group because the comparison
                    // is strict.
                    int best = -1; float bsim = LibSimThreshold;
                    for (int gi = 0; gi < groups.Count; gi++)
                    {
                        var sim = EmbeddingService.Similarity(row.Vec!, groups[gi].centroid);
                        if (sim > bsim) { bsim = sim; best = gi; }
                    }
                    // A founder's vector is cloned because the centroid is later updated in place,
                    // and editing it directly would corrupt the row's own cached embedding.
                    if (best < 0) { groups.Add(((float[])row.Vec!.Clone(), new List<Store.LibRow> { row })); continue; }
                    var g = groups[best];
                    g.members.Add(row);
                    // centroid = renormalised running mean
                    var n = g.members.Count;
                    double norm = 0;
                    for (int i = 0; i < g.centroid.Length; i++)
                    {
                        // Incremental mean: the old centroid stands for n-1 members, so weighting
                        // it by (n-1) and adding the new vector over n keeps it the mean. Example:
                        // with n = 3, a centroid value of 0.6 and a new value of 0.9 gives (0.6*2
                        // + 0.9)/3 = 0.7.
                        g.centroid[i] = (g.centroid[i] * (n - 1) + row.Vec![i]) / n;
                        norm += g.centroid[i] * g.centroid[i];
                    }
                    norm = Math.Sqrt(norm);
                    // Renormalising to unit length keeps the centroid comparable to unit member
                    // vectors under Similarity. The norm > 0 guard avoids dividing by zero when
                    // opposing vectors cancel out.
                    if (norm > 0) for (int i = 0; i < g.centroid.Length; i++) g.centroid[i] = (float)(g.centroid[i] / norm);
                }
                return groups
                    .Where(l => l.members.Count >= 5)          // a chain is more than a pair
                    .OrderByDescending(l => l.members.Count)
                    .Where(l =>
                    {
                        var ids = l.members.Select(m => m.Id).ToHashSet();
                        // If any single existing chain already holds at least ScoutStrong of this
                        // cluster's ids, the cluster is skipped. Empty chains are ignored so they
                        // never match.
                        return !existing.Values.Any(set =>
                            set.Count > 0 && ids.Count(set.Contains) >= ids.Count * ScoutStrong);    // already mostly one chain? not a suggestion
                    })
                    .Take(15).Select(l => l.members).ToList();
            });

            // ── name each theme ──
            // With the model loaded he narrates each theme in your own data —
            // "TotalRecall", "Last Court Battle", "Job search". Without it the fallback
            // names from the words your titles share.
            bool model = await AskEngine.AvailableAsync();
            var results = new List<ChainSuggestion>();
            int idx = 0;
            foreach (var members in clusters)
            {
                // This cap counts accepted suggestions, not clusters. Skipped or unnamed clusters
                // let later ones fill the slots, up to the 15 clusters taken.
                if (results.Count >= LibMaxSuggestions) break;
                idx++;
                LibSay(3, model ? $"naming theme {idx} of {clusters.Count} with your local model…"
                                : $"naming theme {idx} of {clusters.Count}…");

                // The key is computed before the name, so a dismissed cluster is skipped without
                // spending a model call on it.
                var key = SuggestionKey(members.Select(m => m.Id));
                if (dismissed.Contains(key)) continue;  // been there, said no

                var titles = members.Select(m => m.Title).Where(t => !string.IsNullOrWhiteSpace(t))
                    .Distinct().Take(14).ToList();
                var apps = members.GroupBy(m => m.App).OrderByDescending(g => g.Count())
                    .Take(3).Select(g => g.Key).ToList();
                string name, why;
                bool worth = true;
                if (model)
                {
                    var reply = await AskEngine.NameChainAsync(
                        $"Apps: {string.Join(", ", apps)}\nItems:\n" +
                        string.Join("\n", members.Take(10).Select(m => "- " +
                            Squash(m.Title, 80) +
                            (m.Digest is { Length: > 0 } dg ? " — " + Squash(dg, 100) :
                             m.Ocr.Length > 0 ? " — " + Squash(m.Ocr, 90) : ""))));
                    if (reply == null)
                    {
                        (name, why) = FallbackName(members);   // the model didn't answer
                    }
                    else
                    {
                        (name, why, worth) = reply.Value;
                    }
                }
                else (name, why) = FallbackName(members);

                // A model reply can mark a theme as not worth keeping, and the fallback returns ""
                // when no title words survive. Either way nothing is proposed.
                if (worth && !string.IsNullOrWhiteSpace(name))
                {
                    // Quotes and a trailing period are trimmed before Squash, so they don't use up
                    // the 48-character limit.
                    name = Squash(name.Trim().Trim('"', '“', '”', '.'), 48);
                    // Never propose a name you already have as a chain.
                    if (topicChains.Any(c => string.Equals(ChainDisplayName(c.Title), name,
                                                           StringComparison.OrdinalIgnoreCase))) continue;
                    var s = new ChainSuggestion
                    {
                        Key = key,
                        Name = name, Why = Squash(why, 160),
                        BlockIds = members.Select(m => m.Id).ToList(),
                        Samples = titles.Take(5).ToList(),
                        Apps = string.Join(" · ", apps),
                    };
                    results.Add(s);
                    // Show it the moment it exists — the count, the panel and a card, not
                    // only at the end, so the Librarian is present while he's still thinking
                    // instead of announcing himself when he stops.
                    _libSuggestions = results.ToList();
                    PaintSuggestBar();
                    if (LibrarianPage.Visibility == Visibility.Visible) AppendSuggestionCard(s);
                }
            }

            // The final list replaces the copy and becomes the same instance that gets serialised
            // to the cache.
            _libSuggestions = results;
            // Persist the suggestions and when they were made.
            _store.SetSetting(LibCacheKey, JsonSerializer.Serialize(results));
            // The time is stored as UTC ticks, which LastThought parses back with DateTimeKind.Utc
            // before converting to local time.
            _store.SetSetting(LibLastKey, DateTime.UtcNow.Ticks.ToString());
            LibSay(4, results.Count > 0 ? $"found {results.Count} chain{(results.Count == 1 ? "" : "s")} hiding in your blocks"
                                         : "nothing worth a new chain right now");
            Log.Write($"[librarian] {rows.Count} blocks → {clusters.Count} fresh themes → {results.Count} suggestions in {sw.Elapsed.TotalSeconds:0.0}s (model={(model ? AskEngine.PlanModel : "off")})");

            // He's done; don't leave the model holding the GPU
            if (model && HandsOn()) _ = AskEngine.UnloadAsync();
        }
        catch (Exception ex)
        {
            Log.Write("[librarian] " + ex.ToString());
            LibSay(0, "the Librarian tripped — see the log");
        }
        finally
        {
            // This runs on success or failure, so a thrown run never leaves _libRunning set and
            // the Librarian locked out.
            _libRunning = false;
            PaintSuggestBar();
            if (LibrarianPage.Visibility == Visibility.Visible) PaintLibrarianPage();
        }
    }

    #region Rendering
    /// <summary>Stable identity for a suggestion: fingerprint of top member ids. FNV-1a
    /// over the ordered ids, in hex. Dismissal survives refresh so long as the cluster's
    /// membership is the same.</summary>
    private static string SuggestionKey(IEnumerable<long> ids)
    {
        // These are the 64-bit FNV offset basis and prime. Unchecked ulong arithmetic wraps on
        // overflow, and that wrapping is what FNV expects.
        ulong h = 14695981039346656037;
        // Ids are sorted first, so the key does not depend on the order members joined the
        // cluster. Only the smallest LibMaxSuggestions ids count, so a change among the larger ids
        // leaves the key unchanged.
        foreach (var i in ids.OrderBy(i => i).Take(LibMaxSuggestions))
        {
            h ^= (ulong)i;
            h *= 1099511628211;
        }
        // The "x16" format zero-pads the hash to a fixed 16 hex digits, so stored dismissal keys
        // always compare as equal-length strings.
        return h.ToString("x16");
    }

    /// <summary>No model: name a chain by the words the members share, and say so honestly.</summary>
    private static (string name, string why) FallbackName(List<Store.LibRow> members)
    {
        // The words the titles share, ranked by how many members use them; drop ids and noise
        var stops = new HashSet<string> { "the","and","for","with","from","this","that","your","you","are","was","not",
            "how","what","new","com","www","http","https","png","jpg","jpeg","mp3","mp4","pdf","screenshot","image","video",
            "file","google","chrome","search" };
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in members)
        {
            foreach (var raw in Regex.Split(m.Title.ToLowerInvariant(), @"[^a-z0-9]+"))
            {
                // Tokens shorter than three characters, stop words and pure numbers are dropped. A
                // title can count the same word more than once.
                if (raw.Length < 3 || stops.Contains(raw) || long.TryParse(raw, out _)) continue;
                counts[raw] = counts.TryGetValue(raw, out var v) ? v + 1 : 1;
            }
        }
        // The ThenBy on the word makes ties resolve the same way every run, so the fallback name
        // stays stable.
        var words = counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key)
            .Take(2).Select(kv => kv.Key).ToList();
        // An empty name here is rejected by the caller's whitespace check, so no suggestion is
        // made.
        if (words.Count == 0) return ("", "");
        // Title-case
        var name = string.Join(" ", words.Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
        return (name, $"{members.Count} blocks share these words in their titles.");
    }

    private static string Squash(string s, int max)
    {
        s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
        // The cut is max-1 plus the ellipsis, so the result is exactly max characters long. With
        // max 5, "abcdefg" becomes "abcd…".
        return s.Length <= max ? s : s[..(max - 1)] + "…";
    }

    /// <summary>Update what the Librarian is doing, wherever you're looking — the
    /// staircase and status line on his page, or the line above the timeline.</summary>
    private void LibSay(int step, string status)
    {
        _libStep = step;
        _libStatus = status;
        PaintSuggestBar();
        if (LibrarianPage.Visibility == Visibility.Visible) PaintLibrarianSteps();
    }

    /// <summary>Same, from the worker thread.</summary>
    private void LibSayBg(int step, string status) =>
        Dispatcher.BeginInvoke(() => LibSay(step, status));

    /// <summary>Present at all times, whether or not there's anything to approve: the count,
    /// the coin only when there's something, and a soft pulse while he's thinking.</summary>
    private void PaintSuggestBar()
    {
        try
        {
            int n = _libSuggestions.Count;
            SuggestCount.Text = n.ToString();
            SuggestCoin.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            SuggestBar.ToolTip = !_libRunning
                ? (n > 0 ? $"the Librarian found {n} chain{(n == 1 ? "" : "s")} hiding in your blocks"
                         : (_libStatus is { Length: > 0 } s ? s : "the Librarian reads your titles, keywords and OCR and proposes chains — it thinks in the background"))
                : _libStatus;
            if (_libRunning && _libPulse == null)
            {
                var pulse = new DoubleAnimation(0.45, 1, TimeSpan.FromMilliseconds(900)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
                SuggestSpark.BeginAnimation(OpacityProperty, pulse);
                // This DispatcherTimer is never started. It only marks that the pulse animation is
                // running, so the animation is begun once and cleared once.
                _libPulse = new DispatcherTimer();
            }
            else if (!_libRunning && _libPulse != null)
            {
                // Passing null removes the animation, and only then does setting Opacity to 1 take
                // effect.
                SuggestSpark.BeginAnimation(OpacityProperty, null);
                SuggestSpark.Opacity = 1;
                _libPulse = null;
            }
        }
        catch (Exception ex) { Log.Write("PaintSuggestBar: " + ex.Message); }
    }

    private void SuggestBar_Click(object sender, RoutedEventArgs e) => ShowLibrarianPage(true);
    private void LibrarianBack_Click(object sender, RoutedEventArgs e) => ShowLibrarianPage(false);

    /// <summary>Think again — run a fresh pass now.</summary>
    private async void LibrarianAgain_Click(object sender, RoutedEventArgs e)
    {
        if (_libRunning) return;
        await RunLibrarianAsync(true);
    }

    /// <summary>Pathfinder panel ↔ Librarian panel. One swaps for the other in place — no new window.</summary>
    private void ShowLibrarianPage(bool on)
    {
        ChainPickScroll.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        ChainPickFinder.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        ChainPickHeader.Visibility = Visibility.Collapsed;
        SuggestBar.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        LibrarianPage.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        GrowAccordionToContent();
        if (on)
        {
            PaintLibrarianPage();
            LibrarianPage.Opacity = 0;
            LibrarianPage.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        }
        else Dispatcher.InvokeAsync(() => { ChainPickBox.Focus(); Keyboard.Focus(ChainPickBox); }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>The explicit staircase: three steps, the one he's on in blue, done steps grey.</summary>
    private void PaintLibrarianSteps()
    {
        var blue = Ui.Brush("#2D6CDF");
        var grey = Ui.Brush("#3A3A36");
        var faint = Ui.Brush("#B5B3AA");
        Brush For(int step)
        {
            if (_libStep == step && _libRunning) return blue;
            // Step 4 means the run finished, so every step shows as done, not just the earlier
            // ones.
            if (_libStep > step || _libStep == 4) return grey;
            return faint;
        }
        LibStep1.Foreground = For(1);
        LibStep2.Foreground = For(2);
        LibStep3.Foreground = For(3);
        LibStatus.Text = _libRunning ? _libStatus
            : _libSuggestions.Count > 0 ? $"{_libSuggestions.Count} suggestion{(_libSuggestions.Count == 1 ? "" : "s")} · " + LastThought()
            : !string.IsNullOrEmpty(_libStatus) ? _libStatus + " · " + LastThought()
            : "hasn't thought yet — it will, a couple of minutes after startup";
        LibrarianAgain.IsEnabled = !_libRunning;
        LibrarianAgain.Content = _libRunning ? "thinking…" : "↻  Think again";
    }

    private string LastThought()
    {
        var last = long.TryParse(_store.GetSetting(LibLastKey), out var t) ? new DateTime(t, DateTimeKind.Utc).ToLocalTime() : DateTime.MinValue;
        return last == DateTime.MinValue ? "" : "last thought " + Ago(last);
    }

    /// <summary>The Librarian's page body: one card per suggestion, empty-state otherwise.</summary>
    private void PaintLibrarianPage()
    {
        PaintLibrarianSteps();
        ClearAllRails();
        _libBorn = null;
        LibrarianHost.Children.Clear();
        if (_libSuggestions.Count == 0)
        {
            LibrarianHost.Children.Add(new TextBlock
            {
                Text = _libRunning ? "Thinking — the rows will appear here as themes are named."
                                   : "No suggestions right now. Capture more, or press Think again.",
                FontSize = 14, FontStyle = FontStyles.Italic, Foreground = Ui.Brush("#8A8A84"),
                Margin = new Thickness(4, 22, 0, 22), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
            return;
        }
        int row = 0;
        // A copy is iterated because _libSuggestions can be replaced while rows are being built.
        foreach (var s in _libSuggestions.ToList()) { LibrarianHost.Children.Add(BuildSuggestionRow(s, row)); row += 45; }
        PopulateRailsSoon();
    }

    /// <summary>A suggestion that lands while the page is open: clear the empty-state note,
    /// add the new card at the end, and say it's there — without rebuilding the column.</summary>
    private void AppendSuggestionCard(ChainSuggestion s)
    {
        // A lone TextBlock is the empty-state note from PaintLibrarianPage, and it is removed
        // before the first real card goes in.
        if (LibrarianHost.Children.Count == 1 && LibrarianHost.Children[0] is TextBlock) LibrarianHost.Children.Clear();
        LibrarianHost.Children.Add(BuildSuggestionRow(s, 0));
        PopulateRailsSoon();
        PaintLibrarianSteps();
    }
    #endregion
}
