using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using Microsoft.Win32;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every pass shares one Store and one catch: an exception in any step logs its message and
    /// skips all later steps until the next launch.
    /// </summary>
    private async System.Threading.Tasks.Task BackfillAsync()
    {
        try
        {
            using var store = new Store();
            // FTS upgrade (2.10.123): OCR rows created before 2.10.119 never
            // indexed the filename, so searching "nci_inbound_payer_files_mapping.csv"
            // matched nothing — the file clip had zero OCR text at all. The FTS
            // *token* count is the real coverage signal: metadata-only rows carry
            // "filename" in their OCR text yet hold 0 tokens (it's FTS-internal),
            // so they re-index harmlessly, while pre-2.10.119 rows hold ≥1 token
            // (a .csv alone yields 4) but missing filename/extension. Backfill
            // them now instead of waiting for every file to be touched.
            int named = store.ScanFtsNameBackfill();
            // The count is logged only when nonzero, so a vault with full name coverage adds no
            // log line.
            if (named > 0) Log.Write($"FTS name backfill: {named:N0} files became name-searchable");
            int purged = store.PurgePhantomChainRows();
            if (purged > 0) Log.Write($"Phantom chain rows purged: {purged} (rows pointing at no real block)");
            // EXIF re-date (2.10.793): photos were stored under the library-sync
            // DROP date (the OneDrive camera-roll sync preserves no EXIF - the
            // Library Audit's "UDT - fix" action had been vanishing photos from
            // the timeline with no undo; 2026-06-11 ev5: the 11-clip 2017 "Art
            // Fair" mural batch vanished from Jun 11). Run to convergence
            // (2.10.831 - was one 1000-photo batch per launch, one-by-
            // one-launches convergence): loop to a fixed 40-batch cap (the 3s
            // WMP pause between bypasses every overnight meeting/game, so each
            // pass is hours away - needs 40 consecutive passes) or the first
            // empty pass, whichever comes first. It's the one backfill that
            // MUTATES saved data, so it must reach every photo without user
            // ceremony.
            for (int pass = 0; pass < 40; pass++)
            {
                var (scanned, corrected) = store.BackfillPhotoDates(SeamDwellMs); // 2.10.1053: shared constant
                // Stop at the first pass that scans nothing; otherwise the loop runs at most 40
                // passes per launch.
                if (scanned == 0) break;
                if (corrected > 0) Log.Write($"EXIF re-date: {corrected} of {scanned} photo(s) corrected to their shutter date");
                await System.Threading.Tasks.Task.Delay(FileListMax); // 2.10.1054: breathe - don't starve ingestion/search
            }

            var todo = store.BlocksNeedingOcr(500);
            int ran = 0;
            foreach (var (id, path, start, app) in todo)
            {
                if (!File.Exists(path)) continue; // 2.10.127: skip a vanished file without burning a slot — a rotted front-of-list backlog used to exhaust the budget silently and leave younger files unindexed
                var text = await OcrService.ReadAsync(path, OcrService.BrowserCrop(app));
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // The OCR text is the only searchable record of what a screenshot showed, and a file-open block can
                    // be a PDF or an image (2.10.119: the Phase-1 capture also catches files opened through Acrobat and
                    // Windows Photos, whose OCR used to be metadata-only). Tag the app: without a strongly-bound app
                    // name in the text, window/time scaling can promote a co-occurring screenshot onto a PDF.
                    store.UpdateOcr(id, $"{start} {app}\n{text}");
                    // 2.10.125: rebrand once the real browser is known — first title
                    // (the pending window name is often stale, e.g. a Linear issue
                    // name while the screenshot is on Bash) and first OCR for a
                    // Screen clip (the summariser ignores the name entirely).
                    if (app == "Screen clip")
                    {
                        // Only Screen clip blocks get a headline title; other apps keep their
                        // existing title.
                        var headline = Summarizer.Headline(text, 64); // 2.10.167: READ IT FIRST — the first chat line under the window
                        if (headline != null) store.UpdateTitle(id, headline); // chrome; 2.10.166: 64, no filename fallback
                    }
                    ran++;
                }
            }
            if (todo.Count > 0) Log.Write($"Re-OCR: {ran}/{todo.Count} got text");

            // Word boxes (2.10.20→126): a separate pass for blocks that already
            // have OCR text but no geometry.
            var boxTodo = store.BlocksNeedingBoxes(ShelfSize);
            int boxRan = 0;
            foreach (var (id, path) in boxTodo)
            {
                if (!File.Exists(path)) continue;
                // 2.10.126: no 150px crop — geometry indexes the WHOLE image
                // (the row-1 + OCR-mode title recovery needs the tab strip).
                var (_, boxes) = await OcrService.ReadWithBoxesAsync(path, 0);
                // Always write (an empty box set too), so a box-less block is decided once.
                var json = boxes.Words.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(boxes)
                           : "{\"Iw\":0,\"Ih\":0,\"Words\":[]}";
                // Writing the empty placeholder marks the block as decided, so it is not chosen
                // again by the next box pass.
                store.SetOcrBoxes(id, json);
                if (boxes.Words.Count > 0) boxRan++;
            }
            if (boxTodo.Count > 0) Log.Write($"Box backfill: {boxRan}/{boxTodo.Count} screenshots got word boxes");

            // 2.10.167: browser-chrome scrub. Screenshots banked before 2.10.165
            // carry the tab strip in OCR text (every title had _ CX CY CZ + the
            // site searchbar, and the scoped row-1 re-crop never ran for them, so
            // re-OCR can't fix them). One newest-first pass rewrites the
            // indexed text and recomputes the embedding; runs until the
            // backlog empties, then writes chromeScrubDone.
            if (store.GetSetting("chromeScrubDone") != "1")
            {
                // Snapshot the vault BEFORE the first mutation (2.10.170:
                // the chrome scrub had NO undo - every follow-on feature
                // depended on its results, so the hashed + mirrored undo
                // store exists first; the snapshot stays as the
                // belt-and-suspenders for the mirror's own 50-version
                // cap). To the Desktop, not Documents: the rescue #10
                // DB tail-dismissal sweep (2.10.77) globs Documents for
                // ZalveMex-vault-*.db at EVERY startup and hard-deletes any
                // recent (<3h) snapshot not wearing its exemption list.
                if (store.GetSetting("chromeScrubSnapshot") != "1")
                {
                    // stamp uses the same HH:MM:SS as the rescue log so the
                    // snapshot's time of birth is unambiguous (2.10.77).
                    var snap = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        $"ZalveMex-vault-pre-chromescrub-{DateTime.Now:yyyyMMdd-HHmmss}.db");
                    store.BackupTo(snap);
                    // The snapshot flag is stored right after a successful backup, so a crash
                    // mid-scrub does not take a second snapshot on the next launch; if BackupTo
                    // throws, the flag stays unset and no scrub runs.
                    store.SetSetting("chromeScrubSnapshot", "1");
                    Log.Write($"Chrome scrub: vault snapshot first → {snap}");
                }
                // With no saved cursor the scrub starts from long.MaxValue, so the first batch
                // begins at the newest block id and walks downward.
                long cursor = long.TryParse(store.GetSetting("chromeScrubCursor"), out var cs) ? cs : long.MaxValue;
                int scrubbed = 0, examined = 0, pass = 0;
                while (pass++ < FileListMax)
                {
                    var cands = store.BrowserBlocksBelow(cursor, LibMaxSuggestions);
                    // Only an empty batch marks the backlog done; hitting the pass cap leaves the
                    // flag unset, so the scrub continues on the next launch.
                    if (cands.Count == 0) { store.SetSetting("chromeScrubDone", "1"); break; }
                    foreach (var (id, path, app, title, ocr) in cands)
                    {
                        // The cursor moves past every candidate, including a missing file, so a
                        // vanished screenshot is never fetched again and the walk cannot stall on
                        // it.
                        cursor = id - 1;
                        examined++;
                        if (!File.Exists(path)) continue;
                        var (pageText, boxes) = await OcrService.ReadWithBoxesAsync(path, 150);
                        var newOcr = $"{title} {ocr}\n{pageText}".TrimEnd();
                        var zones = ScrubZones(app);
                        if (zones.Length > 0)
                            newOcr += "\n" + zones;
                        store.UpdateOcr(id, newOcr);   // FTS trigger re-indexes
                        // An empty box set from the cropped read is not written, so boxes saved by
                        // the word-box pass survive.
                        if (boxes.Words.Count > 0)     // a 150px-crop failure must NOT wipe good geometry
                            store.SetOcrBoxes(id, System.Text.Json.JsonSerializer.Serialize(boxes));
                        if (_embed.Available)
                        {
                            var v = _embed.Embed(newOcr);
                            if (v != null) store.SetEmbedding(id, v);
                        }
                        scrubbed++;
                    }
                    // The cursor is persisted after each batch, so an interrupted session resumes
                    // below the last finished batch instead of rescanning from the top.
                    store.SetSetting("chromeScrubCursor", cursor.ToString());
                    await System.Threading.Tasks.Task.Delay(LibEmbedBudget); // 2.10.1054: let ingestion breathe between passes
                }
                Log.Write($"Chrome scrub: {scrubbed} browser block(s) cleaned of tab-strip text " +
                          $"({examined} examined this session{(store.GetSetting("chromeScrubDone") == "1" ? ", BACKLOG DONE" : ", continues next launch")})");
            }

            // 2.10.174: AI-chat hygiene. Auto-captured blocks of AI-chat
            // apps whose LAST dwell is an AI APP: zero clips, zero 🏷, and home of
            // no topic chain. The 🏷 path exists but the app's blocks were captured
            // wearing stale parent titles (PE jobs, Linear) — 2.10.419 reclassifies
            // chat-UI windows served at a 127.0.0.1 local-backend port. The 2026-06-09 dry run: 1,206
            // candidates, 4,517 memberships. Once per vault.
            if (store.GetSetting("aiChatPurgeDone") != "1")
            {
                var cands = store.AutoAiChatCaptureIds(AiChatApps);
                Log.Write($"AI-chat purge: dry run — {cands.Count} auto-captured AI-chat block(s) qualify " +
                          $"(no clips, no 🏷, no topic-chain homes)");
                // 2.10.176: the first LIVE AI-chat cleanup — snapshot, then a
                // SOFT-delete (restorable from the Trash; 'forever' still 2 clicks).
                if (cands.Count > 0)
                {
                    var snapAi = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        $"ZalveMex-vault-pre-aipurge-{DateTime.Now:yyyyMMdd-HHmmss}.db");
                    // The snapshot is written before SoftDelete, so the removed blocks are
                    // restorable from the file even if the trash is emptied.
                    store.BackupTo(snapAi);
                    store.SoftDelete(cands);
                    Log.Write($"AI-chat purge: {cands.Count} block(s) soft-deleted (restorable from trash) " +
                              $"— snapshot {snapAi}");
                }
                // The done flag is set even with zero candidates, so the purge query runs once per
                // vault.
                store.SetSetting("aiChatPurgeDone", "1");
                // Reloads the view so soft-deleted blocks leave the list right away.
                await Dispatcher.BeginInvoke(() => Reload(false));
            }

            // Fill any embeddings that couldn't be written at startup (DB busy). Cheap
            // CPU, safe to keep running until the backlog clears.
            if (_embed.Available)
            {
                // At most 500 blocks are embedded per launch; the rest wait for the next startup.
                var needEmbed = store.BlocksNeedingEmbedding(500);
                foreach (var (id, rawText) in needEmbed)
                {
                    var vec = _embed.Embed(rawText);
                    // A null vector leaves the block without an embedding, so it stays in the
                    // backlog and is retried next launch.
                    if (vec != null) store.SetEmbedding(id, vec);
                }
                if (needEmbed.Count > 0) Log.Write($"Embed backfill: {needEmbed.Count} blocks");
            }

            // The view is reloaded only when re-OCR wrote new text; the other passes do not
            // trigger this reload.
            if (ran > 0) await Dispatcher.BeginInvoke(() => Reload(false));
        }
        catch (Exception ex) { Log.Write($"Startup indexing threw: {ex.Message}"); }
    }
}
