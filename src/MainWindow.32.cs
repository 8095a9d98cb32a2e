/*
 * Runs one scout pass for a ticked concept. It opens a browser and turns a Gemini plan into a
 * chain name, a goal and search queries. It then reuses or creates a chain, files the concept's
 * blocks into it, and gathers deduplicated web and picture hits for Gemini to rank before reading
 * the chosen sites one at a time. The run's cancellation token, the browser and the current site
 * row are shared across these steps. Each catch block picks the closing message by exception type,
 * and the finally block clears run.Web and disposes the browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DColor = System.Drawing.Color;
using IoPath = System.IO.Path;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// One scout run: Gemini reads the ticked concept and plans a name, a goal and searches;
    /// the run files (or reuses) its chain, gathers pictures, searches the web (falling back
    /// to Google through Gemini when the keyless search is thin), lets Gemini rank the results
    /// and visits the chosen sites one by one. Stopping keeps what was already brought back.
    /// </summary>
    private async Task RunScoutAsync(ScoutRun run, string key, int sites)
    {
        // The token is checked between searches and before each site, and cancellation surfaces as
        // the OperationCanceledException caught at the end.
        var ct = run.Cts.Token;
        ScoutBrowser? web = null;
        // Holds the row of the site being read, and is set back to null once that row has its
        // final state, so the outer catches only mark a row still left open.
        ScoutRowUi? row = null;
        var sw = Stopwatch.StartNew();
        try
        {
            // The browser is also kept on run.Web while the run lives, and the finally block
            // clears it.
            run.Web = web = await ScoutBrowser.OpenAsync();
            if (ScoutWatchOn || run.WatchOnce)
                web.Watch(ScoutWatchAreaPx());
            ScoutStep(run, "Reading your concept…", "☁ Gemini reads what you ticked — its words and its picture");
            ScoutSay(run, "☁ Gemini is reading your concept…");
            // The concept parts are built on a worker thread so the UI thread stays free.
            var parts = await Task.Run(() => ScoutConceptParts(run), ct);
            var plan = ScoutJson.Parse(await ScoutAskAsync(key, ScoutPlanSystem, parts, ct, null));
            var name = plan.HasValue ? Trunc(ScoutJson.Str(plan.Value, "name"), 48) : "";
            var lookingFor = plan.HasValue ? ScoutJson.Str(plan.Value, "looking_for") : "";
            var searches = new List<string>();
            // Only string entries longer than 2 characters are kept. The length is checked before
            // Trim, so "  a " (length 4) passes and adds "a".
            if (plan.HasValue && plan.Value.TryGetProperty("searches", out var arr)
                && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var q in arr.EnumerateArray())
                {
                    if (q.ValueKind != JsonValueKind.String) continue;
                    var text = q.GetString();
                    if (text != null && text.Length > 2) searches.Add(text.Trim());
                }
            }
            // Falls back to the first block's title with leading non-letter, non-digit characters
            // stripped, so "★ Mars rovers" becomes "Mars rovers".
            if (name.Length < 2)
                name = Trunc(Regex.Replace(run.Concept[0].Title ?? "", @"^[^\p{L}\p{N}]+", "").Trim(), 48);
            // The last fallback is built from the current month and day.
            if (name.Length < 2)
                name = "Scouted " + DateTime.Now.ToString("MMM d");
            if (searches.Count == 0) searches.Add(name);
            var pictures = plan.HasValue ? ScoutJson.Str(plan.Value, "pictures") : "";
            // A picture query shorter than 3 characters falls back to the first search, which
            // always exists after the line above.
            if (pictures.Length < 3) pictures = searches[0];
            Log.Write($"[scout] plan: \"{name}\" — {lookingFor} · searches: {string.Join(" | ", searches)} · pictures: {pictures}");

            // reuse the chain this concept was scouted into last time, if it is still there
            long chainId = 0;
            // The setting is stored as "id|name", and splitting into at most 2 parts keeps a title
            // that contains '|' whole in was[1].
            var was = (_store.GetSetting("scout:chain:" + run.Concept[0].Id) ?? "").Split('|', 2);
            if (was.Length == 2 && long.TryParse(was[0], out var wasId))
            {
                var old = _store.GetChain(wasId);
                // The old chain is reused only if it still exists, its title is unchanged and it
                // is still listed among the dossiers. Otherwise a fresh chain is built below.
                if (old != null && old.Title == was[1] && _store.GetDossiers().Any(d => d.Item1 == wasId))
                {
                    chainId = wasId;
                    name = old.Title;
                }
            }
            int filed = 0;
            if (chainId == 0)
            {
                var baseName = name;
                // Makes the title unique. If "Mars" is taken, it tries "Mars (scouted)", then
                // "Mars (scouted 2)", "Mars (scouted 3)" and so on.
                for (int n = 1; _store.FindChainByTitle(name).HasValue; n++)
                    name = n == 1 ? baseName + " (scouted)" : $"{baseName} (scouted {n})";
                (chainId, filed, _) = BuildDossier(name);
            }
            run.ChainId = chainId;
            run.Name = name;
            // Remembers the chain for this concept so the next run on the same concept can reuse
            // it.
            _store.SetSetting("scout:chain:" + run.Concept[0].Id, $"{chainId}|{name}");
            // Skips blocks already in the chain, so rerunning a reused chain does not file
            // duplicates.
            foreach (var block in run.Concept)
                if (!_store.IsInChain(chainId, block.Id))
                    _store.AddExistingToChain(chainId, block.Id);
            ScoutOrder(run);
            OpenSecondChain(chainId, 0, false);
            ScoutTitle(run);
            Log.Write($"[scout] chain {chainId} \"{name}\" — {filed} of your own block(s) filed in");
            ShowPendingScoutPicks(run);

            // URLs the chain already holds are excluded from every hit list below.
            var known = ScoutKnownUrls(chainId);
            var pictureHits = await ScoutPicturesAsync(run, web, key, name, lookingFor, pictures, 6, known, ct);
            ScoutStep(run, "Searching the web…",
                string.Join("  ·  ", searches.Select(q => "“" + Trunc(q, 34) + "”")));
            var hits = new List<WebHit>();
            var seen = new HashSet<string>();
            // The conditions short-circuit: an empty key or a known URL is rejected first, and
            // seen.Add drops repeats within this run. The off-limits check comes after seen.Add,
            // so an off-limits URL is still recorded as seen.
            bool IsNew(WebHit h)
            {
                var k = ScoutUrlKey(h.Url);
                return k.Length != 0 && !known.Contains(k) && seen.Add(k) && !Privacy.OffLimitsUrl(h.Url);
            }
            // At most 3 queries with 8 results each, so up to 24 web hits before the picture hits
            // are added.
            foreach (var q in searches.Take(3))
            {
                var found = await WebSearch.SearchAsync(q, 8);
                ct.ThrowIfCancellationRequested();
                foreach (var h in found)
                    if (IsNew(h)) hits.Add(h);
            }
            foreach (var h in pictureHits)
                if (IsNew(h)) hits.Add(h);
            // Fewer than 3 new hits triggers the Google fallback, which uses only the first two
            // queries.
            if (hits.Count < 3)
            {
                Log.Write($"[scout] keyless search gave {hits.Count} new page(s) — asking Google through Gemini");
                ScoutStep(run, "Searching the web…", "☁ Gemini searches Google for the best pages");
                foreach (var q in searches.Take(2))
                    foreach (var h in await ScoutGoogleAsync(key, q, ct))
                        if (IsNew(h)) hits.Add(h);
            }
            Log.Write($"[scout] search: {hits.Count} new page(s) to choose from");
            if (hits.Count == 0)
            {
                ScoutOrder(run);
                // Ends quietly if the run already has kept or review items, and otherwise explains
                // that nothing new was found.
                ScoutFinish(run, run.Kept.Count + run.Review > 0
                    ? null : "The web didn't answer — nothing new to scout. Try again in a while.");
                return;
            }

            ScoutStep(run, "Choosing the best sites…", $"{hits.Count} results — ☁ Gemini picks the ones worth a visit");
            // At most 24 hits go to ranking. Each visit pairs a hit with the reason it was chosen.
            var visits = await ScoutRankAsync(key, name, lookingFor, hits.Take(24).ToList(), sites, ct);
            Log.Write($"[scout] {hits.Count} result(s) → {visits.Count} to visit: {string.Join(" · ", visits.Select(v => Host(v.Item1.Url)))}");
            // The picker script is fetched once and reused for every site.
            var picker = ScoutBrowser.PickerJs();
            for (int i = 0; i < visits.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                ScoutEnsureChain(run);
                var (hit, why) = visits[i];
                ScoutStep(run, $"Reading site {i + 1} of {visits.Count}…", Host(hit.Url));
                run.SiteLine = $"🔭 reading {i + 1} of {visits.Count} · {Host(hit.Url)}";
                ScoutSay(run, "opening the page…");
                row = ScoutRow(run, Host(hit.Url), "reading the page…", "🔭", "#E6F2FB", "#2D6CDF", true);
                try
                {
                    await ScoutSiteAsync(run, web, picker, key, name, lookingFor, hit, why, row, ct, false);
                    // Clearing row on success keeps the outer catches from overwriting the row's
                    // final state.
                    row = null;
                }
                catch (OperationCanceledException) { throw; }
                catch (ScoutChainGone) { throw; }
                catch (GeminiClient.GeminiException gx) when (gx.Kind is "key" or "limit")
                {
                    ScoutRowState(row, "–", "#EEF0F4", "#7E8CA0", gx.Message);
                    row = null;
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure skips only this site and counts it. A timeout gets a plain
                    // message instead of the exception text.
                    run.Skipped++;
                    ScoutRowState(row, "–", "#EEF0F4", "#7E8CA0",
                        "skipped — " + Trunc(ex is TimeoutException ? "the page stopped answering" : ex.Message, 70));
                    row = null;
                    Log.Write($"[scout] {hit.Url}: {ex.Message}");
                }
            }
            ScoutOrder(run);
            ScoutFinish(run, null);
            Log.Write($"[scout] done in {sw.Elapsed.TotalSeconds:0} s — {run.Kept.Count} kept, {run.Review} to review, {run.Skipped} skipped");
        }
        catch (OperationCanceledException)
        {
            if (row != null)
                ScoutRowState(row, "–", "#EEF0F4", "#7E8CA0", "stopped");
            // What was kept before the stop is still ordered and reported.
            ScoutOrder(run);
            ScoutFinish(run, "Stopped — what the scouts already brought back stays in the chain.");
            Log.Write($"[scout] stopped after {sw.Elapsed.TotalSeconds:0} s — {run.Kept.Count} kept");
        }
        catch (ScoutChainGone)
        {
            if (row != null)
                ScoutRowState(row, "–", "#EEF0F4", "#7E8CA0", "stopped");
            // The chain no longer exists, so the run's link to it is cleared and no reordering is
            // attempted.
            run.ChainId = 0;
            ScoutFinish(run, "The chain was deleted — the scouts stopped.");
            Log.Write("[scout] the run's chain was deleted — stopped");
        }
        catch (GeminiClient.GeminiException gx)
        {
            ScoutOrder(run);
            // Key errors get a hint on where to change the key.
            ScoutFinish(run, gx.Message + (gx.Kind == "key" ? " Change it in ✦ Ask Gemini." : ""));
            Log.Write("[scout] gemini " + gx.Kind + ": " + gx.Message);
        }
        catch (Exception ex)
        {
            ScoutFinish(run, "Something went wrong — " + ex.Message);
            Log.Write("[scout] " + ex);
        }
        finally
        {
            run.Web = null;
            // web is null when OpenAsync itself threw.
            web?.Dispose();
        }
    }
}
