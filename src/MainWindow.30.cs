/*
 * Runs a set of main-window features that all act on the shared `_store` and report through
 * `Status` and `Log`. `RefreshViewedTrail` rebuilds the strip of viewed tiles in a fixed order:
 * pinned blocks, the held live tile, then either one day's tiles or recent chains followed by
 * recent viewed blocks. `StampKeywords`, `LearnClickThrough` and the teach-up prompt add words to
 * a block's OCR text, and `StampKeywords` also re-embeds it, so later searches can match them.
 * Drive labels are saved in settings while drives are connected, and `OfflineDriveIntercept` reads
 * them back when a target's drive is missing. The `dev:` commands re-caption a block, or remove
 * machine-built or backup-duplicate blocks, and keep one undo batch each in `_unbuildTrash` and
 * `_shotsTrash`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Recall
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the strip in place. Pins go first, then the held live tile, then either
        /// `FillTrailDay` when `_trailDay` is set, or up to 8 chain tiles plus up to 50 viewed
        /// tiles. `seenKeys` carries the pins' keys into the later loops so one file or URL gets
        /// one tile.
        /// </summary>
        private void RefreshViewedTrail()
        {
            // Kept in a field so the perf line at the end can read the elapsed time after the
            // catch.
            _swTrail = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // v3.6.1: SURGERY, not rebuild: an already-open live tile is HELD — never recreated,
                // only its position synced by FitLiveTile — and the REST of the strip is swapped around it.
                FrameworkElement? held_ = (FrameworkElement?)_musicTile ?? _vidTile ?? _vlcTile ?? _streamTile;
                // A held tile that is not yet in the strip counts as not kept. Everything is
                // cleared and the tile is appended after the pins further down.
                bool kept = held_ != null && ViewedStrip.Children.Contains(held_);
                if (kept)
                {
                    // Walks backwards so each RemoveAt only shifts indexes that have already been
                    // visited.
                    for (int ci = ViewedStrip.Children.Count - 1; ci >= 0; ci--)
                        if (!ReferenceEquals(ViewedStrip.Children[ci], held_))
                            ViewedStrip.Children.RemoveAt(ci);   // the REST churning does NOT touch the tile
                }
                else
                    ViewedStrip.Children.Clear();
                // When the held tile is kept it sits alone at index 0. Inserting pins at 0, 1, 2…
                // keeps pin order and pushes the tile right: pin A goes in at 0 with the tile at
                // 1, then pin B goes in at 1 with the tile at 2.
                int nd = 0;                                          // new-tile insert cursor — build ORDER lands before the held tile

                double th = ViewedTileHeight();
                // Records the height this build used, and every tile below is made with the same
                // `th`.
                _viewedBuiltHeight = th;
                var seenKeys = new HashSet<string>();
                // In day mode there are no pins, so `pinSet` is empty and no trail block is
                // excluded as pinned.
                var pins = _trailDay == null ? TrailPins() : new List<long>();
                var pinSet = pins.ToHashSet();
                foreach (long pid in pins)
                {
                    var b = _store.GetBlock(pid);
                    if (b == null) continue;
                    // Blocks already playing in a live tile are skipped so they do not show twice.
                    if (_musicBlock?.Id == b.Id || _playingVm?.Source.Id == b.Id || _vlcVm?.Source.Id == b.Id) continue;
                    // A screenshot path only counts if the file still exists on disk.
                    bool hasShot = !string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath);
                    var bvm = new BlockVM(b);
                    bool isPl = b.Proc == PlaylistProc;
                    // Only blocks with a usable screenshot, a video, or a playlist get a tile.
                    // Playlist wins over screenshot, and screenshot wins over the video rest tile.
                    if (hasShot || bvm.IsVideo || isPl)
                    {
                        // The pin loop only records keys and does not test them. The viewed loop
                        // tests against them, so a viewed block with a pinned key is dropped.
                        seenKeys.Add(TrailKey(b));                        // same URL / same film = same tile
                        ViewedStrip.Children.Insert(kept ? nd++ : ViewedStrip.Children.Count,   // v3.6.1: build ORDER ahead of the held tile
                            isPl ? MakePlaylistRestTile(b, th) : hasShot ? MakeViewedTile(b, th) : MakeVideoRestTile(b, th));
                    }
                }

                // Runs whether or not the tile was kept, so its position and size follow the new
                // neighbours.
                if (held_ != null)
                {
                    if (!kept) ViewedStrip.Children.Add(held_);
                    FitLiveTile(th);   // sync the held tile's POSITION + size, ONCE — never its content
                }

                // Day mode hands `seenKeys` to `FillTrailDay` and returns early. That skips the
                // chain and viewed sections and also the perf log line after the try.
                if (_trailDay is DateTime centre)
                {
                    FillTrailDay(centre, th, seenKeys);
                    UpdateViewedArrows();
                    return;
                }
                // Live chains first (v2.9.14): recent chains beside the one you're mid-building, up to 8.
                try
                {
                    // The chain being built now and `_secondChainId` are excluded, as are
                    // dismissed chains and TopTen or Mail chains.
                    long activeChainId = ActiveDropChainId();
                    int added = 0;
                    // Turning off the "chain" kind in `_trailOff` empties the pool rather than
                    // skipping the loop.
                    IEnumerable<long> chainPool = _trailOff.Contains("chain") ? Array.Empty<long>() : RecentPickIds();
                    foreach (long cid in chainPool)
                    {
                        if (added >= 8) break;
                        if (cid == activeChainId || cid == _secondChainId || _trailChainsDismissed.Contains(cid)) continue;
                        var ch = _store.GetChain(cid);
                        if (ch == null || ch.Kind == ChainKind.TopTen || ch.Kind == ChainKind.Mail) continue;
                        ViewedStrip.Children.Add(MakeChainTrailTile(cid, ch, th));
                        added++;
                    }
                }
                catch (Exception ex) { Log.Write("trail chains: " + ex.Message); }

                // 120 rows are fetched but at most 50 are shown, which leaves room for rows
                // dropped as pinned, turned off, imageless or duplicate.
                int shown = 0;
                foreach (var b in _store.GetViewedTrail(120))         // v3.3.4--64: 50 cap
                {
                    if (shown >= 50) break;                          // v3.3.4--64
                    if (pinSet.Contains(b.Id)) continue;             // don't repeat the pinned set
                    if (!TrailKindOn(b)) continue;                   // 3.1: the 💾 toggles decide
                    bool hasShot = !string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath);
                    var bvm = new BlockVM(b);
                    bool isPl = b.Proc == PlaylistProc;
                    if (!(hasShot || bvm.IsVideo || isPl)) continue;
                    // `HashSet.Add` returns false when the key is already present, so the second
                    // block with the same key is skipped.
                    if (!seenKeys.Add(TrailKey(b))) continue;        // v3.5.12: dedupe by file/URL
                    // The key is claimed before this check. A playing block therefore also hides
                    // later blocks that share its key, even though it gets no tile itself.
                    if (_musicBlock?.Id == b.Id || _playingVm?.Source.Id == b.Id || _vlcVm?.Source.Id == b.Id) continue;
                    ViewedStrip.Children.Add(isPl ? MakePlaylistRestTile(b, th) : hasShot ? MakeViewedTile(b, th) : MakeVideoRestTile(b, th));
                    shown++;
                }
                UpdateViewedArrows();
            }
            catch (Exception ex) { Log.Write("RefreshViewedTrail: " + ex.Message); }
            // The logging call is wrapped on its own so a logging failure cannot escape the
            // refresh.
            try { Log.Write($"[perf] trail rebuild {_swTrail?.ElapsedMilliseconds}ms ({ViewedStrip.Children.Count} tiles) \u2014 UI thread"); } catch { }
        }

        // v2.9.24: Stamp ADDS the thread's keywords to a block's text (embed included);
        // click-through LEARNS a missing word onto the block when you open it from a
        // [found:] ask — same mechanism, the machine's own experience instead of yours.
        private void StampKeywords(long id, string kw)
        {
            // Does nothing if the block is missing or the keyword is blank. The keyword is merged
            // into the OCR text by `Store.ComposeOcr`. The new embedding is built from the title
            // plus the keyword only, not from the whole text. An embedding failure is logged and
            // the OCR change stays. `TeachUp` receives this method as its callback.
            var b = _store.GetBlocksByIds(new List<long> { id }).FirstOrDefault();
            if (b == null || string.IsNullOrWhiteSpace(kw)) return;
            // v3.0.7: STACK, don't overwrite — the keyword joins the existing text instead of replacing it.
            _store.UpdateOcr(id, Store.ComposeOcr(b.OcrText, kw));
            try
            {
                if (_embed.Available)
                {
                    var v = _embed.Embed(b.Title + "  " + kw);
                    if (v != null) _store.SetEmbedding(id, v);
                }
            }
            catch (Exception ex) { Log.Write("stamp embed: " + ex.Message); }
            Log.Write($"🏷 stamped block {id}: \"{kw}\"");
        }
        private List<string> MineKeywordChips(IEnumerable<Block> blocks)
        {
            // Mine the words these blocks use most, and keep up to 4 that match only a few
            // blocks in the whole library — a word that narrows the search is worth a chip.
            try
            {
                // The regex accepts 4 to 25 characters: a letter, then 3 to 24 letters, digits,
                // apostrophes, ampersands or hyphens. Only the first 800 characters of each OCR
                // text are used. Words are grouped case-insensitively and the 24 most frequent are
                // kept.
                var words = System.Text.RegularExpressions.Regex.Matches(
                    string.Join(" ", blocks.Select(b =>
                    {
                        var o = b.OcrText ?? ""; return $"{b.Title} {b.WindowTitle} {(o.Length > 800 ? o.Substring(0, 800) : o)}";
                    })),
                    @"[A-Za-z][A-Za-z0-9'&-]{3,24}")
                    .Select(m => m.Value)
                    .Where(w => !GrammarWords.Contains(w))
                    .GroupBy(w => w.ToLowerInvariant())
                    .OrderByDescending(g => g.Count())
                    .Take(24);
                var chips = new List<string>();
                foreach (var g in words)
                {
                    if (chips.Count >= 4) break;
                    // Each candidate is counted against the whole library. For example, "Kyoto"
                    // seen 9 times here but matching 3 blocks overall becomes a chip. A negative
                    // count is never accepted. The chip keeps the first spelling seen in the
                    // group.
                    int n = _store.CountBlocksMatching(g.Key);
                    if (n >= 0 && n <= 15) chips.Add(g.First());
                }
                return chips;
            }
            catch (Exception ex) { Log.Write("chip miner: " + ex.Message); return new(); }
        }
        private void LearnClickThrough(BlockVM vm)
        {
            try
            {
                // Only learns when a `[found:]` search is active and the clicked block was one of
                // its hits.
                if (string.IsNullOrWhiteSpace(_foundQuery) || !_foundHitIds.Contains(vm.Source.Id)) return;
                var body0 = vm.Source.OcrText ?? "";
                // The presence test is a substring test on body plus title, so "cat" counts as
                // present in "category".
                var lower = (body0 + " " + vm.Source.Title).ToLowerInvariant();
                // v2.9.25: the user's own query words that are absent from the clicked block (past grammar)
                // are merged into the block's [found:] trailer so the next search can match on them.
                // Quiet beats silly: 4 words max.
                var missing = _foundQuery!.ToLowerInvariant()
                    .Split(new[] { ' ', ',', '?' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(w => w.Length >= 3 && !GrammarWords.Contains(w) && !lower.Contains(w))
                    .Distinct().Take(4).ToList();
                // Example: for the query "red bicycle in Lyon?" on a block that mentions
                // "bicycle", "in" is too short and the missing words are "red" and "lyon".
                if (missing.Count == 0) return;
                // An existing trailer is extended with the new words. `string.Replace` swaps every
                // copy of that exact trailer text, not only the first match.
                var fm = System.Text.RegularExpressions.Regex.Match(body0, @"\[found:([^\]]*)\]");
                if (fm.Success)
                {
                    var repl = "[found:" + fm.Groups[1].Value + " " + string.Join(" ", missing) + "]";
                    _store.UpdateOcr(vm.Source.Id, body0.Replace(fm.Value, repl));
                }
                else _store.AppendOcrBody(vm.Source.Id, body0, " [found: " + string.Join(" ", missing) + "]");
                Log.Write($"click-through: block {vm.Source.Id} learned [{string.Join(" ", missing)}] from \"{_foundQuery}\"");
            }
            catch (Exception ex) { Log.Write("click-through: " + ex.Message); }
        }
        /// <summary>
        /// Waits 90 seconds after being called. Nothing is offered while today is before the
        /// `teachupNext` date. Dates are stored date-only, so the prompt returns from midnight of
        /// that day.
        /// </summary>
        private async void MaybeOfferTeachUp()
        {
            try
            {
                // Everything is inside try because an exception escaping an `async void` method
                // would be raised on the dispatcher.
                await Task.Delay(TimeSpan.FromSeconds(90));
                if (DateTime.TryParse(_store.GetSetting("teachupNext"), out var next) && DateTime.Now < next) return;
                var candidates = _store.BlocksWithoutTags(LibMaxSuggestions);
                // With fewer than 5 untagged blocks the prompt is pushed back 3 days. Otherwise
                // the next offer is set 7 days ahead before the toast shows, so ignoring the toast
                // still counts as an offer.
                if (candidates.Count < 5) { _store.SetSetting("teachupNext", DateTime.Now.AddDays(3).ToString("yyyy-MM-dd")); return; }
                _store.SetSetting("teachupNext", DateTime.Now.AddDays(7).ToString("yyyy-MM-dd"));
                var toast = new NudgeToast("🏷 teach", $"{candidates.Count} recent memories have no handle — teach them? (ten seconds each)",
                    null, _ => OpenTeachUp(candidates));
                toast.Show();
            }
            catch (Exception ex) { Log.Write("teachup offer: " + ex.Message); }
        }
        private void OpenTeachUp(List<Block> blocks)
        {
            // `StampKeywords` is passed as the round's write path, so each taught word is stored
            // and re-embedded as it is given.
            var round = new TeachUp(blocks, StampKeywords) { Owner = this };
            round.Closed += (_, _) =>
            {
                // `Reload` only runs when something was taught. One taught block reads "memory"
                // and any other count reads "memories".
                if (round.Taught > 0) { Reload(false); Status.Text = $"🏷 {round.Taught} memor{(round.Taught == 1 ? "y" : "ies")} taught — search knows them by name now."; }
            };
            round.ShowDialog();
        }
        // v2.9.31: Windows knows every volume's name and forgets it the moment it is unplugged.
        // Remember the labels while everything is connected, so the diversion can speak the
        // language the human carries.
        private static void RememberDriveLabels() => System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // Runs on a thread-pool thread with its own `Store`, which is disposed when the
                // loop ends. Each drive has its own try so one failing drive does not stop the
                // rest.
                using var db = new Store();
                foreach (var d in System.IO.DriveInfo.GetDrives())
                {
                    try
                    {
                        if (!d.IsReady) continue;
                        var lab = d.VolumeLabel;
                        // An unlabeled removable drive is saved as "USB drive". An unlabeled fixed
                        // drive saves nothing.
                        if (string.IsNullOrWhiteSpace(lab)) lab = d.DriveType == System.IO.DriveType.Removable ? "USB drive" : "";
                        if (lab.Length == 0) continue;
                        // The key uses the first two characters of the drive name, so "e:\" is
                        // stored under "driveLabel:E:". `OfflineDriveIntercept` reads the same
                        // form.
                        db.SetSetting("driveLabel:" + d.Name.Substring(0, 2).ToUpperInvariant(), lab);
                    }
                    catch { }
                }
            }
            catch (Exception ex) { Log.Write("drive labels: " + ex.Message); }
        });

        /// <summary>
        /// Returns true only when it showed the drive alert and the open should stop. False means
        /// the caller opens the block normally. An exception also returns false.
        /// </summary>
        private bool OfflineDriveIntercept(BlockVM vm)
        {
            // v2.9.31: the place is OFFLINE, not gone. It wants a plugged-in drive by label.
            try
            {
                var target = vm.Source.Target;
                // URLs, UNC paths and relative paths are outside this check.
                if (string.IsNullOrWhiteSpace(target) || target.StartsWith("http") || target.StartsWith("\\\\")
                    || !Path.IsPathRooted(target)) return false;
                if (File.Exists(target)) return false;                 // exists → normal open path handles it
                var root = Path.GetPathRoot(target);
                if (root == null || root.Length < 2) return false;
                // The drive being present means the file itself is missing, which is a different
                // case from an unplugged drive.
                if (Directory.Exists(root)) return false;              // drive present but file moved → normal missing flow
                // For "E:\films\a.mkv" the root is "E:\", so the letter becomes "E:" and the label
                // is looked up as "driveLabel:E:".
                var letter = root.Substring(0, 2).ToUpperInvariant();
                var label = _store.GetSetting("driveLabel:" + letter);
                // Video extensions get the cleaned video name in the alert, and anything else uses
                // the raw title.
                var thing = new[] { ".mp4", ".m4v", ".mov", ".webm", ".avi", ".mkv", ".wmv" }
                    .Any(x => target.EndsWith(x, StringComparison.OrdinalIgnoreCase)) ? CleanVideoName(vm.Source.Title) : vm.Source.Title;
                HideHover();
                Log.Write($"Offline drive: block {vm.Source.Id} \"{vm.Source.Title}\" wants {letter} ({label ?? "label unknown"})");
                var alert = new DriveAlert(thing, letter, label, target) { Owner = this };
                // If the user confirms and the file is now there, false lets the normal open
                // proceed.
                if (alert.ShowDialog() == true && File.Exists(target)) return false;   // drive arrived + file fine → open normally
                return true;                                                           // alert handled it
            }
            catch { return false; }
        }

        // v3.3.3--58: RE-SEE one block through the eye — a fresh caption, digest and embedding.
        private async void DevResee(long id)
        {
            try
            {
                // Returns before `_asking` is set when there is no block or no screenshot path.
                // The finally still clears `_asking` on those exits.
                var b = _store.GetBlocksByIds(new List<long> { id }).FirstOrDefault();
                if (b == null) { Status!.Text = $"No block {id}."; return; }
                var shot = b.ScreenshotPath;
                if (shot == null) { Status!.Text = $"Block {id} has no image to see."; return; }
                _lastAskAt = DateTime.UtcNow; _asking = true;
                // `FullThrottle` is turned off here and is not restored by this method.
                AskEngine.FullThrottle = false;
                Status!.Text = $"👁 Re-seeing block {id} \"{b.Title}\" — the eye takes ~30–60s…";
                // v3.3.9--67: recovery part 1 — what the engine WAS saying, before we overwrite it.
                var holdOld = System.Text.RegularExpressions.Regex.Match(b.OcrText ?? "", @"\[seen:[^\]]*\]");
                if (holdOld.Success) Log.Write($"dev:resee: block {id} OLD caption (for recovery): {holdOld.Value}");
                var bare = System.Text.RegularExpressions.Regex.Replace(b.OcrText ?? "", @"\s*\[seen:[^\]]*\]", "").Trim();
                // Decryption and uprighting run off the UI thread. A failed decrypt gives null,
                // which is reported as unreadable.
                var jpg = await Task.Run(() => { var d = ShotCrypto.DecryptFile(shot); return d == null ? null : PhotoUpright.UprightBytes(d, 896); });
                if (jpg == null) { Status.Text = $"Block {id}: image unreadable."; return; }
                var cap = await AskEngine.SeeAsync(jpg, null);
                if (string.IsNullOrWhiteSpace(cap)) { Status.Text = "👁 The eye returned nothing — try again in a moment."; return; }
                // The caption is written twice: as the digest with the eye prefix, and as a new
                // `[seen:]` tag appended to the stripped text.
                _store.SetDigest(id, "👁 " + cap);
                _store.AppendOcrBody(id, bare, " [seen: " + cap + "]");
                try
                {
                    float[]? v = null; bool ok = _embed.Available;
                    // The embedding is rebuilt from title plus caption. A failure there is logged
                    // and leaves the caption saved.
                    if (ok) v = await Task.Run(() => _embed.Embed(b.Title + "  " + cap));
                    if (ok && v != null) _store.SetEmbedding(id, v);   // v3.3.9--67
                }
                catch (Exception ex) { Log.Write("resee embed: " + ex.Message); }
                Log.Write($"dev:resee: block {id} \"{b.Title}\" → {cap}");
                Status.Text = "👁 " + cap;
            }
            catch (Exception ex) { Log.Write("dev:resee: " + ex.Message); Status.Text = "Re-see failed — see log."; }
            finally { _asking = false; }
        }

        /// <summary>
        /// True when the OCR text starts, ignoring case, with "file name, space, full target,
        /// space". For example, a target "C:\x\notes.txt" needs text starting "notes.txt
        /// C:\x\notes.txt ". URL targets never count.
        /// </summary>
        private static bool IsBuildStamped(Block b)
        {
            if (string.IsNullOrWhiteSpace(b.Target) || b.Target.StartsWith("http")) return false;
            return (b.OcrText ?? "").StartsWith(Path.GetFileName(b.Target) + " " + b.Target + " ",
                   StringComparison.OrdinalIgnoreCase);              // the exact stamp build_one writes
        }

        /// <summary>
        /// There are three modes: "undo", "scan", or a chain title. `_unbuildTrash` holds only the
        /// latest batch, and a new unbuild replaces it.
        /// </summary>
        private void DevUnbuild(string arg)
        {
            try
            {
                if (arg.Equals("undo", StringComparison.OrdinalIgnoreCase))
                {
                    if (_unbuildTrash != null && _unbuildTrash.Count > 0)
                    {
                        _store.Restore(_unbuildTrash);
                        Log.Write($"dev:unbuild UNDO — {_unbuildTrash.Count} block(s) restored to '{_unbuildChainTitle}'");
                        Status!.Text = $"↩ Restored {_unbuildTrash.Count} block(s) to \"{_unbuildChainTitle}\".";
                        _unbuildTrash = null;
                        Reload(false); BuildTopicBar();
                    }
                    else Status!.Text = "Nothing to undo — no unbuild this session.";
                    return;
                }
                if (arg.Length == 0) { Status!.Text = "Usage: dev:unbuild <chain title>   ·   dev:unbuild scan   ·   dev:unbuild undo"; return; }
                if (arg.Equals("scan", StringComparison.OrdinalIgnoreCase))
                {
                    int hit = 0, total = 0;
                    // Scan only reads. For each topic chain it logs how many blocks carry the
                    // stamp and the ask text that follows the stamp, cut to 90 characters.
                    foreach (var ch in _store.GetTopicChains())
                    {
                        var blks = _store.GetBlocks(ch.Id);
                        var built = blks.Where(IsBuildStamped).ToList();
                        if (built.Count == 0) continue;
                        hit++; total += built.Count;
                        // The range slices off exactly the stamp prefix that `IsBuildStamped`
                        // matched, leaving the text after it.
                        var ask = (built[0].OcrText ?? "")[(Path.GetFileName(built[0].Target) + " " + built[0].Target + " ").Length..];
                        Log.Write($"unbuild scan: '{ch.Title}' — {built.Count} build-born / {blks.Count} total — ask: \"{(ask.Length > 90 ? ask[..90] : ask)}\"");
                    }
                    Log.Write($"unbuild scan: DONE — {hit} chain(s) hold {total} build-stamped block(s)");
                    Status!.Text = $"🔍 Scan done: {hit} chain(s) hold {total} machine-built block(s) — details in the log.";
                    return;
                }
                long chainId;
                var found = _store.FindChainByTitle(arg);          // exact first, then prefix (v2.9.36 shared resolver)
                if (found is { } fv) { chainId = fv; }
                else { Status!.Text = "No chain matches \"" + arg + "\"."; return; }
                var chain = _store.GetChain(chainId);
                if (chain == null) { Status!.Text = "No chain matches \"" + arg + "\"."; return; }
                var all = _store.GetBlocks(chainId);
                var stamped = all.Where(IsBuildStamped).ToList();
                // An empty chain is offered for deletion along with the portals pointing to it. If
                // the pending undo batch came from a chain with this title, that batch is dropped.
                if (all.Count == 0)
                {
                    if (MessageBox.Show("\"" + chain.Title + "\" is empty. Delete the chain itself?\n\n(The snapshot file stays on disk, but dev:unbuild undo will no longer work for it.)",
                        "🧹 Unbuild — delete empty chain", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        _store.DeleteChain(chainId);
                        _store.DeletePortalsTo(chainId);
                        if (_unbuildChainTitle == chain.Title) _unbuildTrash = null;
                        Log.Write($"dev:unbuild: empty chain '{chain.Title}' (id {chainId}) deleted");
                        Status!.Text = "🧹 Empty chain \"" + chain.Title + "\" deleted.";
                        Reload(false); BuildTopicBar();
                    }
                    return;
                }
                if (stamped.Count == 0) { Status!.Text = $"\"{chain.Title}\": {all.Count} block(s), none machine-built — nothing to do."; return; }
                // The snapshot goes under the local application data folder. It is written before
                // the confirmation, so a cancelled run still leaves the file on disk.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall", "snapshots");
                Directory.CreateDirectory(dir);
                var snap = Path.Combine(dir, $"unbuild-{chainId}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
                var snapshot = new                                          // FULL rows, so the trash batch can restore
                {
                    chain = new { id = chain.Id, title = chain.Title }, at = DateTime.Now, total = all.Count,
                    stamped = stamped.Select(b => new { b.Id, b.Title, b.AppName, b.Target, b.WindowTitle, b.OcrText, b.CreatedUtc })
                };
                File.WriteAllText(snap, JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
                var also = new List<long>(); var purely = new List<long>();
                foreach (var b in stamped)
                    ((_store.ChainsForBlocks(new[] { b.Id }).Any(c2 => c2.Item1.Id != chainId)) ? also : purely).Add(b.Id);
                if (MessageBox.Show($"\"{chain.Title}\" holds {all.Count} blocks; {stamped.Count} carry the machine-build stamp " +
                        $"({purely.Count} live only here, {also.Count} also live in other chains).\n\n" +
                        $"Remove the {stamped.Count} machine-built blocks from this chain? Blocks in other chains are " +
                        $"only unlinked from this one. Reversible with dev:unbuild undo.\n\nSnapshot: {snap}",
                        "🧹 Unbuild — confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                { Status!.Text = "Unbuild cancelled — nothing touched."; return; }
                if (also.Count > 0) _store.RemoveBlocksFromChain(chainId, also);
                // Only the soft-deleted blocks become the undo batch. The batch is null when every
                // stamped block was only unlinked.
                _unbuildTrash = purely.Count > 0 ? _store.SoftDelete(purely) : null;
                _unbuildChainTitle = chain.Title;
                Log.Write($"dev:unbuild '{chain.Title}': {purely.Count} soft-deleted, {also.Count} unlinked " +
                          $"(of {all.Count} total) — snapshot {snap}");
                Status!.Text = $"🧹 \"{chain.Title}\": removed {stamped.Count} machine-built block(s) — {all.Count - stamped.Count} real one(s) kept. Undo: dev:unbuild undo";
                Reload(false); BuildTopicBar();
            }
            catch (Exception ex) { Log.Write("dev:unbuild: " + ex.Message); Status!.Text = "Unbuild failed — see log."; }
        }

        // A shot blob that leaked into the vault: a blob-named file sitting in a "shots" folder.
        private static bool IsLeakedShotBlob(Block b)
        {
            // Example: "D:\backup\shots\<blob>" matches because the parent folder's name is
            // "shots", ignoring case, and the file name fits `ScanIndex.ShotBlobName`. An empty or
            // null target never matches.
            var t = b.Target ?? "";
            if (t.Length == 0) return false;
            return Path.GetFileName(Path.GetDirectoryName(t) ?? "").Equals("shots", StringComparison.OrdinalIgnoreCase)
                && ScanIndex.ShotBlobName.IsMatch(Path.GetFileName(t));
        }

        /// <summary>
        /// "undo" restores the last purge batch. Any other argument except "go" runs a dry report
        /// only. "go" asks for confirmation and then removes the blocks.
        /// </summary>
        private void DevPurgeShots(string arg)
        {
            try
            {
                if (arg.Equals("undo", StringComparison.OrdinalIgnoreCase))
                {
                    if (_shotsTrash != null && _shotsTrash.Count > 0)
                    {
                        _store.Restore(_shotsTrash);
                        Log.Write($"dev:purgeshots UNDO — {_shotsTrash.Count} block(s) restored");
                        Status!.Text = $"↩ Restored {_shotsTrash.Count} shot-blob block(s).";
                        _shotsTrash = null;
                        Reload(false); BuildTopicBar();
                    }
                    else Status!.Text = "Nothing to undo — no purge this session.";
                    return;
                }
                // Dry run first; VaultCleanup is the one engine for both the report and the removal.
                var rep = VaultCleanup.Run(_store, true);
                if (!arg.Equals("go", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write($"dev:purgeshots dry run: {rep.Found} polluting block(s) — folders: {string.Join(" | ", rep.Folders)}");
                    Status!.Text = rep.Found == 0 ? "🧯 Clean — no backup duplicates in the vault."
                        : $"🧯 Dry run: {rep.Found:N0} block(s) point into ZalveMex's own backup from {rep.Folders.Count} folder(s). Type dev:purgeshots go to remove them.";
                    return;
                }
                if (rep.Found == 0) { Status!.Text = "🧯 Nothing to purge."; return; }
                // At most 8 folders are listed. With 11 folders, 8 are shown followed by "...and 3
                // more".
                if (MessageBox.Show(this, $"{rep.Found:N0} block(s) point into ZalveMex's own backup mirror:\n  " + string.Join("\n  ", rep.Folders.Take(8))
                        + (rep.Folders.Count > 8 ? $"\n  ...and {rep.Folders.Count - 8} more" : "")
                        + "\n\nEvery one is a second copy of something already in your vault. Remove them?\n"
                        + "Snapshotted first, and reversible with dev:purgeshots undo.", "🧯 Remove backup duplicates — confirm",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                { Status!.Text = "Purge cancelled — nothing touched."; return; }
                // The real run counts again on its own, so the status reports `done.Removed`
                // rather than the dry-run figure. Its trash becomes the undo batch and replaces
                // any earlier one.
                var done = VaultCleanup.Run(_store, false);
                _shotsTrash = done.Trash;
                Status!.Text = $"🧯 Removed {done.Removed:N0} backup duplicate(s); {done.ScanRowsForgotten:N0} queued row(s) forgotten so they cannot return. Undo: dev:purgeshots undo";
                Reload(false); BuildTopicBar();
            }
            catch (Exception ex) { Log.Write("dev:purgeshots: " + ex.Message); Status!.Text = "Purge failed — see log."; }
        }
    }
}
