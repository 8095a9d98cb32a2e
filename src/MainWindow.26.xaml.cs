using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Windows.Controls.Primitives;
using ZipArchive = System.IO.Compression.ZipArchive;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using NAudio.CoreAudioApi;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// Returns true whenever adb could be started, whatever adb itself reported. Callers must read
    /// the output, which holds stdout and stderr joined, or "timed out" after 20 s.
    /// </summary>
    static bool RunAdb(string args, out string output)
    {
        output = "";
        try
        {
            string adb = AdbPath();
            if (adb == null) { Log.Write("[phone-debug] no adb.exe found (Android SDK platform-tools)"); return false; }
            var psi = new ProcessStartInfo(adb, args)
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            // Both streams are drained asynchronously before waiting, so a chatty adb can't fill a
            // pipe and block its own exit.
            var o = p.StandardOutput.ReadToEndAsync();
            var e = p.StandardError.ReadToEndAsync();
            // On timeout the whole tree is killed, because adb may have spawned its server as a
            // child.
            if (!p.WaitForExit(20000)) { try { p.Kill(entireProcessTree: true); } catch { } output = "timed out"; }
            else output = (o.Result + " " + e.Result).Trim();
            // Keep the code out of the log: "pair 304214 CODE" → print it without the code.
            var shown = args.StartsWith("pair ") ? args[..args.LastIndexOf(' ')] + " ******" : args;
            Log.Write($"[phone-debug] adb {shown} → {output}");
            return true;
        }
        catch (Exception ex) { Log.Write("[phone-debug] adb: " + ex.Message); return false; }
    }

    static bool ConnectAdb(string host, int port, string wifi = "")
    {
        if (!RunAdb($"connect {host}:{port}", out var connOut)) return false;
        // && binds tighter than ||, so this accepts "connected to" without "failed", or else any
        // "already connected".
        if (!(connOut.Contains("connected to", StringComparison.OrdinalIgnoreCase)
              && !connOut.Contains("failed", StringComparison.OrdinalIgnoreCase)
              || connOut.Contains("already connected", StringComparison.OrdinalIgnoreCase)))
            return false;
        // The STATE is what proves the pairing works — "connected to" is printed
        // even when the phone refuses, and that's exactly how dead pairings looked.
        RunAdb($"-s {host}:{port} get-state", out var stateOut);
        // Needs "device" and not "unauthorized"; an empty or failed get-state gives false.
        return stateOut.Contains("device", StringComparison.OrdinalIgnoreCase)
               && !stateOut.Contains("unauthorized", StringComparison.OrdinalIgnoreCase);
    }

    // The phone preference can't be set by an app with WRITE_SECURE_SETTINGS
    // unless an adb shell grants it once.  One grant per phone.
    // Returns whether it holds.
    static bool GrantSecureSettings(string host, int port)
    {
        // A true result only means the command ran; whether the grant held is checked next.
        if (!RunAdb($"-s {host}:{port} shell pm grant com.companyname.recallmobile android.permission.WRITE_SECURE_SETTINGS", out _))
            return false;
        // No local shell runs here, so the pipe and grep reach the phone's shell as part of the
        // adb shell command.
        RunAdb($"-s {host}:{port} shell dumpsys package com.companyname.recallmobile | grep WRITE_SECURE_SETTINGS", out var dump);
        return dump.Contains("granted=true", StringComparison.OrdinalIgnoreCase);
    }

    // dev:picktest <query> — open the last block of the top tier once, run the
    // search again and report where it lands, then forget the pick.
    void PickTest(string q)
    {
        try
        {
            var nq = NormQuery(q);
            if (nq.Length < 3) { Log.Write("[picktest] give a search: dev:picktest def leppard"); return; }
            var before = HybridSearch(q);
            if (before.Count < 3) { Log.Write($"[picktest] \"{q}\" has {before.Count} hit(s) — too few to test"); return; }

            // A hit with no recorded tier counts as tier 0.
            int topTier = _lastTier.GetValueOrDefault(before[0].Id, 0);
            // Skip(1) passes over the first block of the top tier, so the target is never the top
            // hit itself.
            var target = before.Where(b => _lastTier.GetValueOrDefault(b.Id, 0) == topTier)
                               .Skip(1).LastOrDefault();
            if (target == null) { Log.Write($"[picktest] \"{q}\": the top tier holds one block — nothing to reorder"); return; }
            int ix = before.FindIndex(b => b.Id == target.Id);

            // Drops the last two characters of a query longer than 4, so a normalized "abcdef"
            // becomes "abcd" and tests the pick under a shorter prefix.
            string staged = nq.Length > 4 ? nq[..^2] : nq;

            // The open is logged before the three searches, and ForgetPick sits in finally, so the
            // staged pick is undone even when a search throws.
            _store.LogOpen(target.Id, nq, false);   // one opening
            int after;
            int afterTierStart;
            int stagedFinds;
            try
            {
                var mid = HybridSearch(q);
                after = mid.FindIndex(b => b.Id == target.Id);
                afterTierStart = mid.FindIndex(b => _lastTier.GetValueOrDefault(b.Id, 0)
                                                    == _lastTier.GetValueOrDefault(target.Id, 0));
                // (picktest is an isolated harness — it forgets the pick it staged.)
                stagedFinds = HybridSearch(staged).FindIndex(b => b.Id == target.Id);
            }
            finally
            {
                _store.ForgetPick(nq, target.Id);
            }

            // Passes only when the target is found, rose above its old place, and did not climb
            // above the start of its own tier.
            bool pass = after >= 0 && after < ix && after >= afterTierStart;
            Log.Write($"[picktest] \"{q}\": #{target.Id} \"{target.Title}\" was #{ix + 1} of {before.Count} (last of the top tier) → " +
                      $"opened once → #{after + 1} for \"{q}\" (its tier starts at #{afterTierStart + 1}), #{stagedFinds + 1} for \"{staged}\" · " +
                      $"{(pass ? "PASS" : "FAIL")} · pick forgotten");
        }
        catch (Exception ex) { Log.Write("[picktest] " + ex); }
    }

    // Let the first screen have the machine to itself.
    void SchedulePictures()
    {
        // One-shot: Tick stops the timer before starting the work, so this fires once, 120 s after
        // scheduling.
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(120) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            StartPictureWork();
        };
        t.Start();
    }

    void StartPictureWork()
    {
        // Once the thread exists, further calls do nothing.
        if (_picThread != null) return;
        _picThread = new Thread(PictureWorker)
        { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "ZalveMex pictures" };
        _picThread.Start();
    }

    void PictureWorker()
    {
        try
        {
            // The model is fetched only when its files are missing. A failed fetch ends the worker
            // until the next launch.
            if (!ClipService.FilesPresent() && !FetchClipModel()) return;
            var clip = new ClipService();
            if (!clip.Available) return;
            _clip = clip;

            // A model that compares differently from the last one would
            // compare WRONG fingerprints against the right query.
            // Keep them only from the exact model that made them.
            if (BgStore.Use(s => s.GetSetting("pic:model")) != "clip-b32-q8")
            {
                // Clearing the vectors makes every picture count as to-do again under the new
                // model.
                BgStore.Use(s => { s.ClearPicVecs(); s.SetSetting("pic:model", "clip-b32-q8"); });
                Log.Write("[pictures] model is new — every picture will be looked at again");
            }

            LoadPicIndex();
            // Raised only after the index is loaded, so the search lane never runs against an
            // index still being filled.
            _clipReady = true;

            // Keep going until there is nothing left to look at, pausing
            // between two pictures so the foreground keeps the machine.
            while (true)
            {
                int todo = BgStore.Use(s => s.PicVecTodoCount());
                if (todo > 0) Log.Write($"[pictures] {todo:N0} picture(s) to look at · {_picCount:N0} already seen");
                int looked = 0;
                var sw = Stopwatch.StartNew();
                while (true)
                {
                    // Work goes in batches of 32. Each batch is written to the store before it
                    // joins the in-memory index.
                    var batch = BgStore.Use(s => s.PicVecTodo(32));
                    if (batch.Count == 0) break;
                    var rows = new List<(long, byte[]?)>(batch.Count);
                    foreach (var (id, filePath, altPath) in batch)
                    {
                        byte[]? vec = null;
                        try
                        {
                            // The file path wins. The alternate path is used only when the file is
                            // gone.
                            string? src = !string.IsNullOrEmpty(filePath) && File.Exists(filePath) ? filePath
                                        : !string.IsNullOrEmpty(altPath) && File.Exists(altPath) ? altPath : null;
                            if (src != null)
                            {
                                var bmp = ShotCrypto.LoadBitmapMax(src, 320, true);   // enough to look at, lighter than the shot
                                if (bmp != null)
                                {
                                    var px = ClipService.Preprocess(bmp);
                                    var emb = px != null ? clip.EmbedPixels(px) : null;
                                    if (emb != null) vec = ClipService.Quantize(emb);
                                }
                            }
                        }
                        catch (Exception ex) { Log.Write($"[pictures] block {id}: {ex.Message}"); }
                        rows.Add((id, vec));   // a picture that won't decode is marked done, not retried forever
                        Thread.Sleep(NudgeWindowMin);   // let the foreground breathe
                    }
                    // Rows with a null vector are stored too, which marks them done. AddToPicIndex
                    // skips them.
                    BgStore.Use(s => s.SetPicVecs(rows));
                    AddToPicIndex(rows);
                    looked += rows.Count;
                    // looked grows by up to 32 per batch, so this fires about once per 512. With
                    // full batches it fires at 512, 1024 and so on, because 32 % 512 = 32 fails
                    // the test.
                    if (looked % 512 < 32) Log.Write($"[pictures] {looked:N0} looked at ({sw.ElapsedMilliseconds / Math.Max(1, looked)} ms each) · {_picCount:N0} searchable");
                }
                if (looked > 0)
                {
                    Log.Write($"[pictures] caught up — {looked:N0} looked at in {sw.Elapsed.TotalMinutes:0.0} min · {_picCount:N0} pictures searchable by what's in them");
                    Dispatcher.BeginInvoke(() => _picCache.Clear());   // an answer from before them isn't this library's
                }
                _picturesDrainedOnce = true;   // the catch-up has LOOKED at everything there is
                clip.ReleaseVision();   // the lane returns to its resting size between waves
                Thread.Sleep(TimeSpan.FromMinutes(10));   // then a slow pass now and then, for new shots
            }
        }
        catch (Exception ex) { Log.Write("[pictures] worker stopped: " + ex.Message); }
    }

    // Fetch the model files once, streaming each to disk.  A file fetched
    // whole is kept; a cut-off transfer is deleted and the next source tried.
    bool FetchClipModel()
    {
        try
        {
            Directory.CreateDirectory(ClipService.ModelDir);
            Dispatcher.BeginInvoke(() => Status.Text = "🖼 ZalveMex is learning to see your photos — fetching its picture model (about 150 MB, once)…");
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };

            foreach (var file in ClipService.Files)
            {
                var dest = Path.Combine(ClipService.ModelDir, file);
                // A file over 1000 bytes counts as fetched. Anything smaller is fetched again.
                if (File.Exists(dest) && new FileInfo(dest).Length > 1000) continue;
                // Bytes land in a ".part" file first, so a cut-off transfer never sits under the
                // real name.
                var part = dest + ".part";
                var sw = Stopwatch.StartNew();
                // The main source first, the fallback second.
                Exception? lastErr = null;
                bool fetched = false;
                foreach (var basePath in new[] { ModelBase, ModelBaseFallback })
                {
                    try
                    {
                        // ResponseHeadersRead streams the body instead of buffering about 150 MB.
                        // The 20-minute client timeout covers each whole request.
                        using var resp = http.GetAsync(basePath + file, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
                        resp.EnsureSuccessStatusCode();
                        using (var net = resp.Content.ReadAsStream())
                        using (var fs = File.Create(part))
                            net.CopyTo(fs, 1 << 16);
                        fetched = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        lastErr = ex;
                        Log.Write($"[pictures] {file} from {new Uri(basePath).Host} failed: {ex.Message}");
                        try { File.Delete(part); } catch { }
                    }
                }
                // Files already moved into place stay. The outer catch turns this into a false
                // result.
                if (!fetched) throw lastErr ?? new IOException("model file " + file + " could not be fetched");
                // Overwrites a too-small leftover under the final name.
                File.Move(part, dest, true);
                Log.Write($"[pictures] model file {file} fetched ({new FileInfo(dest).Length / 1048576.0:0.0} MB in {sw.Elapsed.TotalSeconds:0}s)");
            }
            Dispatcher.BeginInvoke(() => Status.Text = "🖼 Picture model ready — ZalveMex is now looking at your photos in the background.");
            // Reports what is actually on disk rather than assuming success.
            return ClipService.FilesPresent();
        }
        catch (Exception ex)
        {
            Log.Write("[pictures] model fetch failed (will try next launch): " + ex.Message);
            Dispatcher.BeginInvoke(() => Status.Text = "🖼 Couldn't fetch the picture model just now — ZalveMex will try again next time it starts. Finding photos by what they show is off until then.");
            return false;
        }
    }

    void LoadPicIndex()
    {
        var rows = BgStore.Use(s => s.AllPicVecs());
        // The index gets 1024 spare slots, at least 1024 in all. For example, 3,000 stored rows
        // give 4,024 slots and 4,024 × 512 bytes ≈ 1.9 MB of vectors.
        var ids = new long[Math.Max(1024, rows.Count + 1024)];            // headroom: new pictures land while it's in use
        var vecs = new sbyte[ids.Length * 512];
        int n = 0;
        foreach (var (id, vec) in rows)
        {
            if (vec.Length != 512) continue;          // from another model — never compare across them
            ids[n] = id;
            Buffer.BlockCopy(vec, 0, vecs, n * 512, 512);
            n++;
        }
        // All three fields are swapped together under the gate, so readers never see ids and
        // vectors from different loads.
        lock (_picGate) { _picIds = ids; _picVecs = vecs; _picCount = n; }
        Log.Write($"[pictures] index loaded — {n:N0} pictures searchable ({vecs.Length / 1048576.0:0.0} MB)");
    }

    // Take pictures out of the searchable index the moment they're struck.
    // The index holds only photo files, so this can only ever find those.
    void StrikeFromPicIndex(IReadOnlyCollection<long> ids)
    {
        if (ids.Count == 0) return;
        // Strike-outs keep their slot with id -1 instead of compacting. Slot numbers stay valid
        // for the search lane, and struck slots are never reused.
        var set = ids as HashSet<long> ?? ids.ToHashSet();
        lock (_picGate)
            for (int i = 0; i < _picCount; i++)
                if (set.Contains(_picIds[i])) _picIds[i] = -1;
    }

    // New pictures join the index in place (the worker only ever appends).
    void AddToPicIndex(List<(long, byte[]?)> rows)
    {
        lock (_picGate)
        {
            foreach (var (id, vec) in rows)
            {
                if (vec == null || vec.Length != 512) continue;
                if (_picCount == _picIds.Length)
                {
                    // _picIds is grown first, so the next line reads the doubled length and
                    // _picVecs stays exactly 512 bytes per id slot.
                    Array.Resize(ref _picIds, _picIds.Length * 2);
                    Array.Resize(ref _picVecs, _picIds.Length * 512);
                }
                _picIds[_picCount] = id;
                Buffer.BlockCopy(vec, 0, _picVecs, _picCount * 512, 512);
                _picCount++;
            }
        }
    }

    // The query-independent part of a CLIP text vector: the encoder's own
    // layout bias, the same on every photo — even a photo of nothing.  Built
    // from phrases that match nothing specific, so what's left over is that
    // shared part and nothing about any query.
    float[] PicBaseline(ClipService clip)
    {
        // Built once and then cached for every later query.
        if (_picBase != null) return _picBase;
        var sum = new float[512];
        string[] neutral = { "something", "an object", "a picture", "a scene" };
        foreach (var q in neutral)
        {
            var v = clip.EmbedText(q);
            if (v == null) continue;
            for (int i = 0; i < sum.Length; i++) sum[i] += v[i];
        }
        // Scaled to unit length. If no phrase embedded, the sum stays zero and the baseline takes
        // nothing away.
        double norm = Math.Sqrt(sum.Sum(x => (double)x * x));
        if (norm > 0) for (int i = 0; i < sum.Length; i++) sum[i] = (float)(sum[i] / norm);
        return _picBase = sum;
    }

    // The slow half of a search: pictures by meaning need one encode of the
    // query, so the words' answer goes up first and this lane fills in behind
    // it.  One at a time; the finished list goes on screen only if it is
    // still what the box says.
    void PictureRefineInBackground(string query)
    {
        // A query already being worked on is not started twice. Nothing runs until the model and
        // index are ready.
        if (_picPending == query || !_clipReady || _clip == null) return;
        _picPending = query;
        var clip = _clip!;
        Task.Run(() =>
        {
            var hits = new List<(Block, float, string[])>();   // what this query's answer was — committed on the UI thread with the result
            try
            {
                var sw = Stopwatch.StartNew();
                var qv = clip.EmbedText(query);
                // The query's words, split the way text search splits them.
                var words = SearchTerms(query);
                if (qv == null)
                {
                    /* no model words for it — leave the pictures as they are */
                }
                else
                {
                    var baseline = PicBaseline(clip);
                    List<(long id, float margin, int slot, float query)> scored = new();
                    lock (_picGate)
                    {
                        for (int i = 0; i < _picCount; i++)
                        {
                            if (_picIds[i] < 0) continue;   // struck — never searched again
                            int off = i * 512;
                            // q is the photo's raw product with the query, and b its raw product
                            // with the baseline.
                            float q = 0, b = 0;
                            for (int k = 0; k < 512; k++)
                            {
                                float v = _picVecs[off + k];
                                q += v * qv[k];
                                b += v * baseline[k];
                            }
                            // The fingerprints are stored quantized; the shared
                            // baseline is taken out and the difference brought
                            // back to scale by the quantization step.
                            scored.Add((_picIds[i], (q - b) / 127f, i, b));
                        }
                    }
                    // Sorted by margin, highest first. The lists filtered from this keep that
                    // order, so their first entry is the best.
                    scored.Sort((a, b) => b.margin.CompareTo(a.margin));
                    var top = scored.Count > 0 ? scored[0].margin : 0;

                    // Only what clears the margin is asked about; of those,
                    // only searchable photos are kept.
                    var pool = scored.Where(x => x.margin >= 0.032f).Take(FileListMax).ToList();
                    var photos = pool.Count == 0
                        ? new HashSet<long>()
                        : BgStore.Use(s => s.PicSearchable(pool.Select(p => p.id).ToList()));
                    var inPhotos = pool.Where(x => photos.Contains(x.id)).ToList();
                    float best = inPhotos.Count > 0 ? inPhotos[0].margin : 0;
                    // Keeps photos within 0.015 of the best photo, at most 60. A best of 0.060
                    // keeps everything down to 0.045.
                    var keep = inPhotos.Where(x => x.margin >= best - 0.015f).Take(60).ToList();

                    // The best photo is a guess: no photo of this query cleared
                    // the floor.  Show none rather than wrong ones.
                    if (keep.Count > 0 && best < PicBestFloor)
                    {
                        Log.Write($"[pictures] \"{query}\" — the best photo only reaches {best:0.000} (needs {PicBestFloor:0.000}): a guess, no pictures shown ({keep.Count} held back, top #{keep[0].id})");
                        keep.Clear();
                    }

                    Log.Write($"[pictures] \"{query}\" — {keep.Count} match(es) of {scored.Count:N0} in {sw.ElapsedMilliseconds}ms (best margin {best:0.000}, raw best {top:0.000}, median {(scored.Count > 0 ? scored[scored.Count / 2].margin : 0):0.000}; {pool.Count - inPhotos.Count} non-photo look-alike(s) skipped)");

                    // Which of the query's words does each photo show on its
                    // own?  A lone word keeps the plain threshold; with more
                    // words each is scored separately against the same
                    // baseline, and a photo stays only if at least one word
                    // clears 0.032 by itself.
                    var seenBy = new Dictionary<long, string[]>();
                    if (words.Length <= 1)
                    {
                        foreach (var k in keep)
                            seenBy[k.id] = words;
                    }
                    else if (keep.Count > 0)
                    {
                        // Each word is embedded once.
                        var wordVecs = words
                            .Select(w => (w, v: clip.EmbedText(w)))
                            .Where(p => p.v != null)
                            .ToList();
                        lock (_picGate)
                        {
                            foreach (var k in keep)
                            {
                                int off = k.slot * 512;
                                var shown = new List<string>();
                                foreach (var (w, v) in wordVecs)
                                {
                                    float raw = 0;
                                    for (int i = 0; i < 512; i++)
                                        raw += _picVecs[off + i] * v![i];
                                    // k.query holds the photo's baseline product b, so each word
                                    // is measured against the same baseline as the whole query.
                                    if ((raw - k.query) / 127f >= 0.032f)
                                        shown.Add(w);
                                }
                                seenBy[k.id] = shown.ToArray();
                            }
                        }
                        int before = keep.Count;
                        // Photos where no single word clears 0.032 are dropped, even though the
                        // full query cleared it.
                        keep = keep.Where(x => seenBy[x.id].Length != 0).ToList();
                        Log.Write($"[pictures] \"{query}\" word by word: {keep.Count} of {before} show one of its words on their own" +
                                  (keep.Count > 0 ? " (" + string.Join(", ", words.Select(w => $"{w} {keep.Count(x => seenBy[x.id].Contains(w))}")) + ")" : ""));
                    }
                    if (keep.Count > 0)
                    {
                        // Ids the store no longer returns as blocks are dropped silently.
                        var blocksById = BgStore.Use(s => s.GetBlocksByIds(keep.Select(k => k.id).ToList())).ToDictionary(b => b.Id);
                        foreach (var k in keep)
                            if (blocksById.TryGetValue(k.id, out var b)) hits.Add((b, k.margin, seenBy[k.id]));
                        Log.Write($"[pictures] \"{query}\" top: " + string.Join(" · ", hits.Take(6).Select(h => $"{h.Item2:0.000} #{h.Item1.Id} {Path.GetFileName(h.Item1.Target ?? h.Item1.Title)}")));
                    }
                }
            }
            catch (Exception ex) { Log.Write("[pictures] lane: " + ex.Message); }

            // Commit on the UI thread and cache under the query that was asked
            // — even when nothing was said, so an unknown query is done once.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Even an empty answer is cached, so an unknown query is encoded only once.
                    _picCache[query] = hits;
                    _picCacheOrder.Enqueue(query);
                    while (_picCacheOrder.Count > LibMaxSuggestions) _picCache.Remove(_picCacheOrder.Dequeue());
                    // Cleared only if no newer query has taken the pending slot meanwhile.
                    if (_picPending == query) _picPending = null;
                    // The list is redrawn only when there are pictures and the box still shows
                    // this query.
                    if (hits.Count > 0 && LiveSearch && _transientSearch == query)
                        Reload(true);
                }
                catch (Exception ex) { Log.Write("[pictures] apply: " + ex.Message); }
            });
        });

    }

    // A playlist's own kind, written as an "@plkind=" line in its meta;
    // "music" when none is written down.
    string PlaylistKind(long plId)
    {
        foreach (var line in (_store.GetMeta(plId) ?? "").Split('\n'))
            if (line.StartsWith("@plkind=")) return line[8..].Trim();
        return "music";
    }

    // A marker line can be added — or updated in place — without
    // losing whatever else is already there (nothing else should be
    // touched by this).
    void MetaUpsertLine(long id, string key, string value)
    {
        // Every line starting with key is removed and empty lines are dropped. The new line then
        // goes first.
        var lines = (_store.GetMeta(id) ?? "").Split('\n').Where(l => l.Length > 0 && !l.StartsWith(key)).ToList();
        lines.Insert(0, key + value);
        _store.SetMeta(id, string.Join("\n", lines));
    }

    List<long> PlaylistTrackIds(long plId)
    {
        foreach (var line in (_store.GetMeta(plId) ?? "").Split('\n'))
            if (line.StartsWith("@tracks="))
                return line[8..].Split(',', StringSplitOptions.RemoveEmptyEntries)
                                .Select(s => long.TryParse(s, out var id) ? id : 0)
                                .Where(id => id > 0).ToList();
        return new List<long>();
    }

    void CreatePlaylist_Click(object sender, RoutedEventArgs e)
    {
        // A second press while the name is being typed goes back to the
        // name box rather than opening another bench.
        if (SecondHost.Content is ChainVM { IsNaming: true })
        {
            FocusBenchNameBox();
            return;
        }
        OpenPlaylistNaming();
    }

    // Opens a fresh, unnamed bench for naming a new chain.
    void OpenPlaylistNaming()
    {
        // Setting "ui:secondChain" to "0" turns naming off.
        if (_store.GetSetting("ui:secondChain") == "0") return;
        DiscardUnnamedPlaylist();
        _stageVeiled = false;
        _showGen++;
        ClearTwins();                   // its tiles aren't this query's
        ClearShowProps();
        // Filters and the audio-only rail belong to a bench built from a saved playlist, so they
        // are released before its id is cleared.
        if (_secondPlaylistId > 0) { ReleaseBenchFilters(); if (_railAudioOnly != null) { _railAudioOnly = null; BuildTopicBar(); } }
        _secondChainId = 0;
        _secondPlaylistId = 0;
        RevealSecondStage(ChainVM.NamingBench());
        ShowUpperInstructions("🎛 Name your chain — ", "type it in the title block, then press Enter", false);
    }

    /// <summary>The way a bench name box takes the keyboard: a box whose
    /// name is being edited is handed on; a naming bench's box is cleared
    /// and focused.  Any other box is left alone.</summary>
    void BenchNameBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox box && box.DataContext is ChainVM { NameEditing: true } cVm)
        {
            UnsavedNameBoxLoaded(box, cVm);
            return;
        }
        // Focus must go to THIS box
        if (sender is not TextBox b || b.DataContext is not ChainVM { IsNaming: true })
            return;
        // A naming bench always opens with an empty box.
        b.Text = "";
        // Focus once the box is ready for input.
        Dispatcher.BeginInvoke((System.Action)(() =>
        {
            b.Focus();
            Keyboard.Focus(b);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }
}
