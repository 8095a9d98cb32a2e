/*
 * Fills in preview pictures for file blocks and folds duplicate blocks together after a file
 * moves. DiskPreviewAsync keys each preview on the file's path and last write time. It shares one
 * drawing task per key through _previewJobs, draws one file at a time behind _previewGate, and
 * trims the preview folder every 50th write. EveryPictureSweepAsync walks all blocks that lack a
 * picture, draws them into the shots folder, and keeps the ids of lasting failures in a setting so
 * later sweeps skip them. TwinMergeAsync pairs blocks whose file moved with the block already on
 * the new path, takes a vault snapshot and writes a JSON record before merging any pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // --- previews: the small picture we draw from a real file ---

        /// <summary>
        /// Draws — or fetches one already on disk — a preview for a file we were never handed one for.
        /// Null when this is no file we can draw.
        /// </summary>
        private Task<string> DiskPreviewAsync(string target)
        {
            // The key is declared outside the try so the cache lookup below can use it; any throw
            // during these checks, such as reading the time of a missing file, just yields null.
            string key;
            try
            {
                if (!ThumbGen.CanRenderContent(Path.GetExtension(target)))
                    return Task.FromResult<string>(null);
                // Photos and network files are turned away here even when their extension could be
                // drawn.
                string kind = FaceKind(target);
                if (kind == "photo" || kind == "network")
                    return Task.FromResult<string>(null);
                // Lowercasing the path lets one file shared under different casings use one
                // preview. Folding in the write-time ticks gives an edited file a new key, so it
                // is drawn afresh. Of the 40 hex characters of the SHA-1, the first 24 are kept.
                long stamp = File.GetLastWriteTimeUtc(target).Ticks;
                key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(target.ToLowerInvariant() + "|" + stamp.ToString()))).Substring(0, 24);
            }
            catch
            {
                return Task.FromResult<string>(null);
            }

            // a drawing whose file has since gone is drawn again
            if (_previewJobs.TryGetValue(key, out Task<string> job) && job.IsCompletedSuccessfully)
            {
                // Reading Result here cannot block, because the task is known to have completed
                // successfully.
                string drawnBefore = job.Result;
                // A cached null, meaning nothing could be drawn, stays cached, so that file is not
                // retried until its key changes. Only a drawing whose PNG has since been deleted
                // is dropped and redrawn.
                if (drawnBefore != null && !File.Exists(drawnBefore))
                    _previewJobs.TryRemove(key, out _);
            }

            // Callers asking for the same key get the same task, so concurrent requests for one
            // file share a single drawing.
            return _previewJobs.GetOrAdd(key, k => Task.Run(async () =>
            {
                string dir = Path.Combine(_store.DataDir, "previews");
                string dest = Path.Combine(dir, k + ".png");
                // A PNG already on disk is reused. Touching its write time marks it recently used,
                // because PrunePreviews deletes the oldest write times first.
                if (File.Exists(dest))
                {
                    try { File.SetLastWriteTimeUtc(dest, DateTime.UtcNow); } catch { }
                    return dest;
                }
                // Drawing is serialized through the gate, and the destination is checked again
                // once the gate is held in case the file appeared while waiting.
                await _previewGate.WaitAsync();
                try
                {
                    if (File.Exists(dest))
                        return dest;
                    // DrawFileAsync draws into the previews folder and returns the path it wrote,
                    // or null. That file is then moved over the keyed name, replacing any file
                    // already there.
                    string drawn = await DrawFileAsync(target, dir);
                    if (drawn == null)
                    {
                        Log.Write("[preview] no picture for \"" + Path.GetFileName(target) + "\"");
                        return null;
                    }
                    File.Move(drawn, dest, true);
                    // The counter is shared by every concurrent draw, so it is bumped atomically;
                    // the 50th, 100th, 150th write and so on trigger a trim.
                    if (Interlocked.Increment(ref _previewWrites) % 50 == 0)
                        PrunePreviews(dir);
                    return dest;
                }
                catch (Exception ex)
                {
                    Log.Write("[preview] " + ex.Message);
                    return null;
                }
                finally
                {
                    // Released in finally, so the early return and the error path also free the
                    // gate.
                    _previewGate.Release();
                }
            }));
        }

        /// <summary>
        /// Trims the folder below its cap, not just to it: it deletes the count over the cap plus
        /// ListOpenCap. With a cap of 500, a ListOpenCap of 50 and 520 files, the 70 oldest go and
        /// 450 remain.
        /// </summary>
        private static void PrunePreviews(string dir)
        {
            try
            {
                FileInfo[] files = new DirectoryInfo(dir).GetFiles("*.png");
                if (files.Length <= PreviewCacheCap)
                    return;
                // oldest first
                foreach (FileInfo old in files.OrderBy(f => f.LastWriteTimeUtc).Take(files.Length - PreviewCacheCap + ListOpenCap))
                {
                    // A file that can't be deleted, for example one still open, is skipped and the
                    // rest are still tried.
                    try { old.Delete(); } catch { }
                }
                Log.Write($"[preview] cache trimmed to {PreviewCacheCap - ListOpenCap} drawings");
            }
            catch
            {
            }
        }

        /// <summary>
        /// With retryAll the saved list of failures is ignored, and only then is the result shown
        /// in the status bar.
        /// </summary>
        private async Task EveryPictureSweepAsync(bool retryAll = false)
        {
            try
            {
                // The saved setting is a comma list of block ids; entries that don't parse become
                // 0 and are dropped.
                HashSet<long> cant = retryAll
                    ? new HashSet<long>()
                    : (_store.GetSetting(CantDrawKey) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => long.TryParse(x, out long id) ? id : 0L)
                        .Where(v => v != 0L)
                        .ToHashSet();

                // Moved files are re-found first, so blocks point at current paths before
                // existence is checked; the visible list is reloaded if any moved while it is
                // shown.
                if (await RefindMovedFilesAsync() > 0 && _slidOut)
                    Reload(false);

                var rows = await OffUi(s => s.AllFaces());
                var todo = await Task.Run(() => rows.Where(r =>
                {
                    if (cant.Contains(r.Item1))
                        return false;
                    string kind = FaceKind(r.Item4);
                    // These kinds are never given a drawn picture by this sweep.
                    if (kind is "capture" or "web" or "portal" or "network" or "audio" or "odd")
                        return false;
                    // A block whose saved picture still exists is done. One whose picture path is
                    // set but missing falls through and is redrawn.
                    if (!string.IsNullOrWhiteSpace(r.Item5) && SafeExists(r.Item5))
                        return false;
                    // A photo is drawn only when ReadablePhoto says it can't be shown directly;
                    // other files go by whether their extension can be rendered.
                    bool drawable = FaceKind(r.Item4) == "photo"
                        ? !ReadablePhoto(r.Item4)
                        : ThumbGen.CanRenderContent(Path.GetExtension(r.Item4));
                    return drawable && SafeExists(r.Item4);
                }).OrderByDescending(r => r.Item1).ToList());

                if (todo.Count == 0)
                {
                    Log.Write("[picfill] every file block that can show a picture has one");
                    if (retryAll)
                        Status.Text = "🖼 Every file block that can show a picture has one.";
                    return;
                }

                Log.Write($"[picfill] {todo.Count} file block(s) without a picture — drawing them"
                    + (cant.Count > 0 ? $" ({cant.Count} Windows couldn't draw before are skipped)" : ""));

                int done = 0, failed = 0;
                foreach (var r in todo)
                {
                    // The sweep yields while media is busy, polling every half second.
                    while (App.MediaBusy)
                        await Task.Delay(500);

                    string target = r.Item4;
                    string pic = null;
                    try
                    {
                        // A throw while drawing counts the same as no picture.
                        pic = await Task.Run(() => DrawFileAsync(target, _store.ShotsDir));
                    }
                    catch
                    {
                    }

                    // The block is read again so the new picture is stored only if its saved path
                    // is still the one seen at the start. If it changed meanwhile, the drawing is
                    // left unused and counts as neither done nor failed.
                    Block block = _store.GetBlocksByIds(new List<long> { r.Item1 }).FirstOrDefault();
                    if (pic == null)
                    {
                        failed++;
                        // a video, or a file that may yet come back, is tried again next time
                        if (FaceKind(target) != "video" && await Task.Run(() => LastingFailure(target)))
                            cant.Add(r.Item1);
                    }
                    else if (block != null && (block.ScreenshotPath ?? "") == r.Item5)
                    {
                        if (r.Item5.Length > 0)
                            Log.Write($"[picfill] block {r.Item1}: its saved picture was gone ({r.Item5}) → {pic}");
                        _store.UpdateScreenshotPath(r.Item1, pic);
                        done++;
                        // Every 50 successes, progress is logged and the list refreshed so the
                        // pictures appear as they come in.
                        if (done % 50 == 0)
                        {
                            Log.Write($"[picfill] {done}/{todo.Count} drawn");
                            if (_slidOut)
                                Reload(false);
                        }
                    }

                    // Saving the failure list every 25 outcomes keeps what was learned if the
                    // sweep is interrupted. It also saves while both counts are still zero.
                    if ((done + failed) % 25 == 0)
                        SaveCantDraw(cant);
                    // A short pause between files keeps the sweep from hogging the machine.
                    await Task.Delay(120);
                }

                SaveCantDraw(cant);
                Log.Write($"[picfill] {done}/{todo.Count} file block(s) now show their picture · {failed} Windows couldn't draw");
                if (done > 0 && _slidOut)
                    Reload(false);
                if (retryAll)
                    Status.Text = $"🖼 {done} block(s) now show their picture · {failed} couldn't be drawn.";
            }
            catch (Exception ex)
            {
                Log.Write("[picfill] " + ex.Message);
                if (retryAll)
                    Status.Text = "🖼 Drawing pictures stopped — see log.";
            }
        }

        // the blocks Windows couldn't draw, newest 20,000, as a comma list
        private void SaveCantDraw(HashSet<long> cant)
        {
            // Newest means the highest ids; older ids beyond 20,000 are dropped from the saved
            // list.
            _store.SetSetting(CantDrawKey, string.Join(",", cant.OrderByDescending(x => x).Take(20000)));
        }

        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

        // true when the file is there and opens, so the failure will last; a cloud-only or
        // unreadable file may yet come back
        private static bool LastingFailure(string path)
        {
            try
            {
                // Offline or recall-on-access attributes mark a cloud placeholder, which may
                // become drawable later, so the failure is not treated as lasting.
                FileAttributes attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.Offline) != 0 || (attrs & RecallOnDataAccess) != 0)
                    return false;
                // Sharing read, write and delete lets a file that another program holds open still
                // count as readable.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    return true;
            }
            catch
            {
                return false;
            }
        }

        // the 👁 caption a block's text carries as "[seen: …]", or null
        private static string SeenCaption(Block b)
        {
            // A null block or null text reads as empty and gives null.
            string text = b?.OcrText ?? "";
            int start = text.IndexOf("[seen:", StringComparison.Ordinal);
            if (start < 0)
                return null;
            int end = text.IndexOf(']', start);
            // The 6 skips the length of "[seen:". For "x [seen: a cat] y", start is 2, from is 8,
            // end is 14, and the trimmed result is "a cat". Without a closing bracket, the caption
            // runs to the end of the text.
            int from = start + 6;
            return text.Substring(from, (end > start ? end : text.Length) - from).Trim();
        }

        // one merge at a time
        private async Task<TwinMergeResult> TwinMergeAsync()
        {
            // A second call while a merge runs returns at once with zero counts and a reason
            // instead of waiting. The finally clears the flag even when the merge throws.
            if (_twinMerging)
                return new TwinMergeResult(0, 0, 0, 0, null, "a merge is already running");
            _twinMerging = true;
            try
            {
                return await TwinMergeCoreAsync();
            }
            finally
            {
                _twinMerging = false;
            }
        }

        private async Task<TwinMergeResult> TwinMergeCoreAsync()
        {
            // Each move carries the old block id, its old path and the path the file now has.
            var moves = (await FindMovedFilesAsync()).Item2;
            Dictionary<string, List<long>> holders = moves.Count == 0
                ? new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase)
                : await OffUi(s => s.BlockIdsForTargets(moves.Select(m => m.Item3)));

            // an old block whose file moved, paired with another block already on the new path
            var pairs = moves
                .Where(m => holders.TryGetValue(m.Item3, out List<long> held) && held.Any(i => i != m.Item1))
                .Select(m => (OldId: m.Item1, OldPath: m.Item2, NewPath: m.Item3, NewId: holders[m.Item3].First(i => i != m.Item1)))
                .ToList();

            if (pairs.Count == 0)
            {
                Log.Write("[twins] merge: no old duplicate blocks — nothing to do");
                return new TwinMergeResult(0, 0, 0, 0, null, "no old duplicate blocks");
            }

            // One time stamp names both the snapshot and the record file so they can be matched
            // later.
            string stamp = DateTime.Now.ToString("HHmmss");
            // The snapshot uses its own Store on a worker thread. If it fails, the merge stops
            // before anything is changed.
            string snapshot = await Task.Run(() =>
            {
                using (Store store = new Store())
                    return AutoBackup.SnapshotNow(store, "before-twin-merge-" + stamp);
            });
            if (snapshot == null)
            {
                Log.Write("[twins] merge NOT done — the vault snapshot failed, nothing changed");
                return new TwinMergeResult(pairs.Count, 0, 0, 0, null, "the vault snapshot failed");
            }

            // Ids from both sides are deduplicated and fetched in one batch; pairs whose blocks
            // have since vanished are skipped below.
            List<long> ids = pairs.SelectMany(p => new[] { p.OldId, p.NewId }).Distinct().ToList();
            Dictionary<long, Block> blocks = _store.GetBlocksByIds(ids).ToDictionary(b => b.Id);
            Dictionary<long, string> digests = _store.GetDigests(ids);
            List<Reminder> reminders = _store.GetPendingReminders();
            var record = new List<object>();
            var todo = new List<(Block Old, Block Into)>();

            foreach (var p in pairs)
            {
                if (!blocks.TryGetValue(p.OldId, out Block ob) || !blocks.TryGetValue(p.NewId, out Block nb))
                    continue;

                // only while it still holds: neither block machinery, the old file gone, the new one there
                bool stillHolds = !Block.IsMachinery(ob.Proc) && !Block.IsMachinery(nb.Proc)
                    && string.Equals(ob.Target, p.OldPath, StringComparison.Ordinal) && !File.Exists(p.OldPath)
                    && string.Equals(nb.Target, p.NewPath, StringComparison.OrdinalIgnoreCase) && File.Exists(p.NewPath);
                if (!stillHolds)
                {
                    Log.Write($"[twins] merge: block {p.OldId} → {p.NewId} skipped (changed since the list was made)");
                    continue;
                }

                string oldSeen = SeenCaption(ob);
                if (oldSeen != null)
                {
                    string newSeen = SeenCaption(nb);
                    // A pair is refused only when both blocks carry a caption and the two differ;
                    // a caption on one side alone does not block the merge.
                    if (newSeen != null && !string.Equals(oldSeen, newSeen, StringComparison.Ordinal))
                    {
                        Log.Write($"[twins] merge: block {p.OldId} → {p.NewId} skipped (their 👁 captions differ — maybe a different photo)");
                        continue;
                    }
                }

                todo.Add((ob, nb));
                // For each pair, the record keeps everything about the old block that the merge
                // changes or deletes. That covers its fields, digest, meta, chain spots, the
                // target's chain spots and its pending reminders.
                record.Add(new
                {
                    OldId = ob.Id,
                    IntoId = nb.Id,
                    ob.Title,
                    ob.AppName,
                    ob.Proc,
                    ob.ExePath,
                    ob.WindowTitle,
                    ob.Target,
                    ob.Origin,
                    ob.ScreenshotPath,
                    ob.OcrText,
                    ob.SearchLabel,
                    ob.CreatedUtc,
                    ob.AddedUtc,
                    Digest = digests.TryGetValue(ob.Id, out string digest) ? digest : null,
                    Meta = _store.GetMeta(ob.Id),
                    Chains = _store.ChainSpotsOf(ob.Id).Select(c => new { ChainId = c.Item1, ChainName = c.Item2, Position = c.Item3 }).ToList(),
                    IntoChains = _store.ChainSpotsOf(nb.Id).Select(c => new { ChainId = c.Item1, ChainName = c.Item2, Position = c.Item3 }).ToList(),
                    Reminders = reminders.Where(r => r.BlockId == ob.Id)
                        .Select(r => new { r.Id, r.DueUtc, r.Mode, r.Message, r.Repeat, r.EveryMinutes, r.LoadChainId, r.Times })
                        .ToList()
                });
            }

            if (todo.Count == 0)
            {
                Log.Write("[twins] merge: every pair changed since the list — nothing done");
                return new TwinMergeResult(pairs.Count, 0, 0, 0, snapshot, "every pair changed since the list");
            }

            // The record is written before any merge. If writing fails, nothing is merged, though
            // the snapshot already exists and is reported.
            string recordPath = Path.Combine(_store.DataDir, $"twins-merged-{DateTime.Now:yyyy-MM-dd}-{stamp}.json");
            try
            {
                File.WriteAllText(recordPath,
                    JsonSerializer.Serialize(new { Snapshot = snapshot, Made = DateTime.Now, Merged = record }, new JsonSerializerOptions { WriteIndented = true }),
                    new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Log.Write("[twins] merge NOT done — the record couldn't be written: " + ex.Message);
                return new TwinMergeResult(pairs.Count, 0, 0, 0, snapshot, "the record couldn't be written");
            }

            int merged = 0, failed = 0, handed = 0;
            foreach (var (old, into) in todo)
            {
                try
                {
                    // MergeBlockInto returns the chains the target joined; their count is what
                    // gets reported as handed over.
                    List<long> joined = _store.MergeBlockInto(old.Id, into.Id);
                    // The kept block is read again because the merge may have changed it, falling
                    // back to the copy read earlier.
                    Block kept = _store.GetBlock(into.Id) ?? into;
                    var carried = new List<string>();

                    string seen = SeenCaption(old);
                    // The old caption is carried over only when the kept block has none, which
                    // avoids a second "[seen:" that SeenCaption would ignore.
                    if (seen != null && SeenCaption(kept) == null)
                    {
                        _store.AppendOcrBody(kept.Id, kept.OcrText, " [seen: " + seen + "]");
                        carried.Add("👁 caption");
                        kept = _store.GetBlock(kept.Id) ?? kept;
                    }

                    List<string> oldTags = SplitTags(old.OcrText).Item2;
                    var (body, newTags) = SplitTags(kept.OcrText);
                    // Tags are compared ignoring case, and the missing ones are appended after the
                    // kept block's own tags.
                    List<string> missing = oldTags.Where(t => !newTags.Contains(t, StringComparer.OrdinalIgnoreCase)).ToList();
                    if (missing.Count > 0)
                    {
                        _store.UpdateOcr(kept.Id, Store.ComposeOcr(body, string.Join(" ", newTags.Concat(missing))));
                        carried.Add("🏷 " + string.Join(" ", missing));
                    }

                    // The old block is deleted only after its caption and tags are carried over. A
                    // throw for one pair is counted and the loop goes on to the next.
                    _store.DeleteBlocks(new[] { old.Id });
                    merged++;
                    handed += joined.Count;
                    Log.Write($"[twins] merged block {old.Id} \"{old.Title}\" into {kept.Id} \"{kept.Title}\" — joined {joined.Count} chain(s)"
                        + (carried.Count > 0 ? " + " + string.Join(" + ", carried) : "")
                        + "; old block removed (its picture file kept)");
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.Write($"[twins] merge: block {old.Id} → {into.Id} FAILED: {ex.Message}");
                }
            }

            Log.Write($"[twins] merge done · {merged}/{todo.Count} old block(s) folded into their newer block"
                + (failed > 0 ? $" · {failed} FAILED (left as they were)" : "")
                + $" · {handed} chain spot(s) handed over · snapshot {snapshot} · record {recordPath}");
            // The list is reloaded once at the end rather than after each merge.
            if (_slidOut)
                Reload(false);
            // The result reports the pairs found, then how many merged, failed and chain spots
            // were handed over, then the snapshot name; no reason is given on success.
            return new TwinMergeResult(pairs.Count, merged, failed, handed, snapshot, null);
        }
    }
}
