using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Recall;

public partial class MainWindow
{
    // The librarian: digests blocks still missing a description, gives saved
    // screenshots a Deep-Look photo reading, re-reads your oldest library photos
    // and stamps receipt totals. Never runs while you are asking or media is busy;
    // turbo mode funds bigger batches and self-feeds until the queues run dry.
    private async Task DigestAuditAsync()
    {
        if (_digesting || _asking || AskCooldown() || App.MediaBusy)
        {
            return;
        }
        // Full Throttle only runs when you've been AWAY (or manually engaged).
        // With hands on the keyboard it idles; the second skipped pass in a row
        // unloads the model as a precaution.
        if (HandsOn() && _store.GetSetting("digest_turbo_now") != "1")
        {
            // The model is unloaded only on exactly the second skip in a row; more skips do
            // nothing until a pass runs and resets the counter.
            if (++_handsOnSkips == 2)
            {
                AskEngine.UnloadAsync();
            }
            return;
        }
        _handsOnSkips = 0;
        _digesting = true;
        try
        {
            if (!_seenBridged)
            {
                _seenBridged = true;
                // Started once per session without being awaited, so it runs alongside this pass.
                _ = BridgeSeenCaptionsAsync();
            }
            if (!await AskEngine.AvailableAsync())
            {
                return;
            }
            AskEngine.TameServer();
            bool turboStart = false;
            while (true)
            {
            bool turbo = DigestTurbo();
            AskEngine.FullThrottle = turbo;
            int batchSize = turbo ? 24 : 8;
            int triedN = _digestTried.Count;
            // Over-fetches by the size of the tried set so that blocks skipped as unreadable this
            // session cannot crowd out fresh work; with turbo on and 5 tried ids, 29 rows are
            // asked for and at most 24 kept.
            var todo = (await OffUi(s => s.BlocksMissingDigest(batchSize + triedN))).Where(b => !_digestTried.Contains(b.Id)).Take(batchSize).ToList();
            if (turbo && !turboStart && todo.Count > 0)
            {
                Log.Write($"Digester: TURBO — user away, full throttle ({Environment.ProcessorCount} cores)");
                turboStart = true;
            }
            int done = 0;
            foreach (var b in todo)
            {
                // This audit stops the moment a foreground request starts.
                if (_asking || AskCooldown() || App.MediaBusy)
                {
                    break;
                }
                long cid = _store.PrimaryChainForBlock(b.Id);
                string? flow = cid > 0 ? _store.GetChain(cid)?.Title : null;
                string? means = await AskEngine.DigestAsync(b.Title, flow, b.OcrText);
                if (string.IsNullOrWhiteSpace(means))
                {
                    _digestTried.Add(b.Id); // nothing readable → don't re-ask forever
                    continue;
                }
                _store.SetDigest(b.Id, means);
                done++;
                BumpAway("away_digests");
            }
            if (done > 0)
            {
                Log.Write($"Digester: {done} block(s) understood, {await OffUi(s => s.CountMissingDigests())} to go");
                if (_slidOut)
                {
                    Reload(false);
                }
            }

            // ── Deep Look pass: photos still awaiting their description get a
            // second look — the screenshot, through the vision model. Capped
            // per run in attempts; turbo funds a bigger allowance. ──
            int seenQuota = AskEngine.VisionReady ? (turbo ? 4 : 1) : 0, seenDone = 0, vTried;
            for (int seenTries = 0; seenTries < seenQuota && !_asking && !AskCooldown() && !App.MediaBusy; seenTries++)
            {
                // Turbo state is read again for each photo because the user may come back in the
                // middle of a pass.
                AskEngine.FullThrottle = DigestTurbo();
                AskEngine.TameServer();
                vTried = _visionTried.Count;
                // Asks for one more row than the tried set holds, so at least one untried
                // candidate can come back if one exists.
                var img = (await OffUi(s => s.BlocksNeedingVision(vTried + 1))).FirstOrDefault(b => !_visionTried.Contains(b.Id));
                if (img == null)
                {
                    break;
                }
                string? shotPath = img.ScreenshotPath;
                byte[]? bytes = shotPath != null ? await Task.Run(() => ShotCrypto.DecryptFile(shotPath)) : null;
                if (bytes == null)
                {
                    // No recoverable shot at all — mark it covered (a done-marker)
                    // and move on, so the same unfixable row isn't re-picked.
                    _store.SetDigest(img.Id, "·");
                    Log.Write($"Deep Look: block {img.Id} shot unreadable — skipped");
                    continue;
                }
                string? caption = await AskEngine.SeeAsync(bytes);
                if (string.IsNullOrWhiteSpace(caption))
                {
                    // An empty caption is remembered only in memory, so the block is tried again
                    // after a restart.
                    _visionTried.Add(img.Id);
                    continue;
                }
                _store.SetDigest(img.Id, "👁 " + caption);
                _store.AppendOcrBody(img.Id, img.OcrText, " [seen: " + caption + "]");
                try
                {
                    if (_embed.Available)
                    {
                        var v = await Task.Run(() => _embed.Embed(caption));
                        if (v != null)
                        {
                            _store.SetEmbedding(img.Id, v);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("vision embed: " + ex.Message);
                }
                Log.Write($"Deep Look: block {img.Id} \"{img.Title}\" → {caption}");
                seenDone++;
                BumpAway("away_photos");
                NoteAwayPhoto("b:" + img.Id);
            }
            if (seenDone > 0 && _slidOut)
            {
                Reload(false);
            }

            // ── Library Deep Look: library photos get described by the library
            // vision model at a slow trickle. Merges the photo's OCR'd words
            // with the caption for search. ──
            int libQuota = AskEngine.VisionReady ? (turbo ? 8 : 2) : 0;
            int libDone = 0, libTried = _visionTried.Count;
            foreach (var pf in (await OffUi(s => s.PhotosNeedingVision(libQuota + libTried))).Where(f => !_visionTried.Contains(f.Id)).Take(libQuota))
            {
                if (_asking || AskCooldown() || App.MediaBusy)
                {
                    break;
                }
                AskEngine.FullThrottle = DigestTurbo();
                AskEngine.TameServer();
                var swp = Stopwatch.StartNew();
                byte[]? bytes = await Task.Run(() => ShotCrypto.DecryptFile(pf.Path));
                long msPng = swp.ElapsedMilliseconds;
                if (bytes == null)
                {
                    // Writes the same "·" marker that the merge below refuses to treat as OCR
                    // text.
                    _store.ScanSetContent(pf.Id, pf.Name, "·", null);
                    Log.Write($"Deep Look 📚: \"{pf.Name}\" unreadable — skipped");
                    continue;
                }
                swp.Restart();
                string see = await AskEngine.SeeAsync(bytes, AskEngine.LibVisionModel);
                Log.Write($"Deep Look 📚 timing: turbo={turbo} eye={AskEngine.LibVisionModel} png={msPng}ms see={swp.ElapsedMilliseconds}ms");
                if (string.IsNullOrWhiteSpace(see))
                {
                    _visionTried.Add(pf.Id);
                    continue;
                }
                string txt = _store.ScanContent(pf.Id);                    // keep the OCR'd words
                // The OCR text is appended only when it is real words: not blank, not the "·"
                // marker and not an earlier "👁" caption; it is cut to ListOpenCap characters.
                string merged = "👁 " + see + (!string.IsNullOrWhiteSpace(txt) && txt != "·" && !txt.StartsWith("👁") ? "  ·  txt: " + (txt.Length > ListOpenCap ? txt[..ListOpenCap] : txt) : "");
                float[]? vec = null;
                try { if (_embed.Available) { vec = await Task.Run(() => _embed.Embed(merged)); } }
                catch (Exception ex) { Log.Write("library embed: " + ex.Message); }
                _store.ScanSetContent(pf.Id, pf.Name, merged, vec);
                // Also fold the seen-words into the blocks that show this photo.
                foreach (long bid in _store.BlockIdsNeedingSeen(pf.Path))
                {
                    var b2 = _store.GetBlocksByIds(new List<long> { bid }).FirstOrDefault();
                    if (b2 != null)
                    {
                        _store.UpdateOcr(bid, (b2.OcrText + " [seen: " + see + "]").Trim());
                    }
                }
                Log.Write($"Deep Look 📚: \"{pf.Name}\" → {see}");
                libDone++;
                BumpAway("away_photos");
                NoteAwayPhoto("f:" + pf.Path);
            }
            if (libDone > 0)
            {
                Log.Write($"Library Deep Look: {await OffUi(s => s.CountPhotosNeedingVision()):N0} photos still unseen");
            }
            // If the library photos ran dry ahead of the quota, re-read the oldest captions.
            if (AskEngine.VisionReady && libDone < libQuota)
            {
                // Any unused library allowance goes to re-reading older captions; with turbo on
                // and 3 photos done, 5 remain for that.
                await StandUpOldCaptionsAsync(libQuota - libDone, turbo);
            }

            // ── Receipt audit: stamp one uncounted receipt's total into its
            // OCR body per pass, while you're away. ──
            if (AskEngine.VisionReady && !_asking && !AskCooldown())
            {
                var rec = (await OffUi(s => s.BlocksNeedingTotalRead(1))).FirstOrDefault();
                string? recPath = rec?.ScreenshotPath;
                byte[]? recBytes = recPath != null ? await Task.Run(() => ShotCrypto.DecryptFile(recPath)) : null;
                if (rec != null && recBytes != null)
                {
                    string? tot = await AskEngine.ReadTotalAsync(recBytes);
                    if (!string.IsNullOrWhiteSpace(tot))
                    {
                        _store.AppendOcrBody(rec.Id, rec.OcrText, " [total: $" + tot + "]");
                        // Keep the existing digest as the prefix; fall back to the title.
                        string? oldName = _store.GetDigests(new[] { rec.Id }).GetValueOrDefault(rec.Id);
                        // Trim removes the leading space when the digest and title are both null.
                        _store.SetDigest(rec.Id, $"{oldName ?? rec.Title} Total ${tot}.".Trim());
                        Log.Write($"Receipt audit: block {rec.Id} \"{rec.Title}\" → total ${tot}");
                        BumpAway("away_receipts");
                    }
                    else
                    {
                        // One shot at this block, ever — mark it counted so it never re-picks.
                        _store.AppendOcrBody(rec.Id, rec.OcrText, " [total: unread]");
                    }
                }
            }

            // ── Poster-wall stragglers: in turbo, once per day, re-fetch covers
            // for music/movie/TV flows still missing them, at a relaxed pace. ──
            // No offline flag in the gate: the sweep IS the recovery probe
            // (a transient failure leaves rows dirty to re-pick; the cooldown
            // bounds the offline cost).
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // The day marker is stored, so a finished sweep is not repeated after a restart that
            // same day; the offline rest is held only in memory.
            if (turbo && !_asking && !AskCooldown() && DateTime.Now >= _posterOfflineUntil
                && _store.GetSetting("poster_sweep_day") != today)
            {
                // Each day starts fresh below the top rowid — rows looked at
                // and left dirty are not revisited the same day.
                if (_posterSweepDay != today) { _posterSweepDay = today; _posterSweepBelow = long.MaxValue; }
                long below = _posterSweepBelow;
                var gaps = await OffUi(s => s.PosterSweepCandidates(20, below));
                int repaired = 0;
                bool pass = true;
                foreach (var b in gaps)
                {
                    if (_asking || AskCooldown())
                    {
                        pass = false; // the foreground reclaims the server now
                        break;
                    }
                    await Task.Delay(1200); // courteous pace
                    // Music rows get a song cover; every other candidate is looked up by its
                    // target's file name as a non-movie title.
                    byte[]? png = b.AppName == "Music"
                        ? await FetchSongCover(b, b.Target)
                        : await PosterFetch.FetchAsync(Path.GetFileName(b.Target), movie: false);
                    if (png != null)
                    {
                        string posterFile = Path.Combine(_store.ShotsDir, $"thumb_{Guid.NewGuid():N}.png");
                        ShotCrypto.EncryptToFile(png, posterFile);
                        _store.UpdateScreenshotPath(b.Id, posterFile);
                        _store.SetPosterState(b.Id, 1);
                        repaired++;
                    }
                    else if (PosterFetch.LastWasTransient)
                    {
                        // Offline: leave ALL rows dirty for the next sweep and
                        // rest, instead of marking each one missing.
                        _posterOfflineUntil = DateTime.Now.AddMinutes(30);
                        Log.Write("Poster stragglers: no internet — the sweep rests 30 min (titles keep their dirty bit)");
                        pass = false;
                        break;
                    }
                    else
                    {
                        // Refusal → 2; a definitively missing poster → -1.
                        _store.SetPosterState(b.Id, PosterFetch.LastWasRefusal ? 2 : -1);
                    }
                    // The cursor moves down only after a row is settled; a break before this line
                    // leaves that row to be picked again in a later pass the same day.
                    _posterSweepBelow = b.Id;
                }
                // Only a COMPLETE pass (every candidate seen) earns today's
                // marker — an interruption must not end the day's sweep.
                if (pass && gaps.Count < 20)
                {
                    _store.SetSetting("poster_sweep_day", today);
                }
                if (repaired > 0)
                {
                    Log.Write($"Poster stragglers: {repaired} recovered overnight");
                    if (_slidOut)
                    {
                        Reload(false);
                    }
                }
            }

            // Only work that was attempted or finished counts as pending; the library, receipt and
            // poster steps do not keep the loop or the sleep hold going unless they show up here.
            bool pending = todo.Count > 0 || seenDone > 0 || libDone > 0;
            // The sleep hold is taken only in turbo, and changes only when the wanted state
            // differs from the last one, so the OS call is not repeated every pass.
            bool keep = pending && turbo;
            if (keep != _digKeepAwake)
            {
                _digKeepAwake = keep;
                Interop.KeepSystemAwake(keep);
                Log.Write(keep ? "Digester: holding system awake — work pending" : "Digester: released sleep hold");
            }
            // The sprint flag is cleared only when every digest, library photo and screenshot
            // queue reads empty, not just when this pass found no work.
            if (!pending && _store.GetSetting("digest_turbo_now") == "1"
                && await OffUi(s => s.CountMissingDigests()) == 0
                && await OffUi(s => s.CountPhotosNeedingVision()) == 0
                && (await OffUi(s => s.BlocksNeedingVision(1))).Count == 0)
            {
                _store.SetSetting("digest_turbo_now", "0"); // sprint complete; Scheduled resumes
                Log.Write("Digester: SPRINT complete — all queues empty, turbo-now cleared");
            }
            // Self-feeding stops once a pass finds nothing pending, since the tried sets keep
            // failed ids from being picked again and the queues shrink each pass.
            if (DigestTurbo() && !_asking && !AskCooldown() && pending)
            {
                continue; // self-feed: pass again until tried-set exhausted or you return
            }
            break;            } // self-feed loop
        }
        catch (Exception ex)
        {
            Log.Write("Digester: " + ex.Message);
            // A timed-out model call parks Full Throttle for longer than
            // other errors do.
            bool timedOut = ex is TaskCanceledException || ex is OperationCanceledException
                || ex.Message.Contains("Timeout", StringComparison.OrdinalIgnoreCase);
            TurboBackoff(timedOut ? TimeSpan.FromMinutes(15) : TimeSpan.FromMinutes(3));
            Log.Write($"Digester: standing down from TURBO until {_turboBackoffUntil:HH:mm} ({(timedOut ? "timeout" : "error")})");
        }
        finally
        {
            // Cleared in finally so a thrown pass never blocks later passes.
            _digesting = false;
        }
    }
}
