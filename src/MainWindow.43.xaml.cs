using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Velopack;
using CV = System.Windows.Controls.ColumnDefinition;
using IOPath = System.IO.Path;
using RC = System.Windows.Controls.RowDefinition;
using MC = System.Windows.Media.Color;
using MColors = System.Windows.Media.Colors;
using MFE = System.Windows.FrameworkElement;
using PT = System.Windows.Point;
using WPF = System.Windows.Point;
using Convert = System.Convert;

namespace Recall;

public partial class MainWindow
{
    private async void RunPhotoJudgeSweep()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(45));       // after the first scans, off startup's back
            // With no stored mark, or one that doesn't parse, the sweep starts from id 0 and so
            // covers every photo.
            long mark = long.TryParse(_store.GetSetting("photoJudgeMark"), out var m) ? m : 0;
            int judged = 0, demoted = 0;
            await Task.Run(() =>
            {
                // Nothing inside this lambda touches `_store` or the UI. Only the local counters
                // and `mark` are shared, and they are read after the await.
                using var store = new Store();                // its own connection — the UI holds the shared one
                while (true)
                {
                    while (App.MediaBusy) Thread.Sleep(500);
                    var batch = store.PhotosToJudge(mark, 200);
                    if (batch.Count == 0) break;              // caught up
                    var keep = new List<long>();
                    foreach (var (id, path) in batch)
                    {
                        // A vanished file still counts as judged and is never demoted. The mark
                        // moves past it, so it is not asked about again.
                        if (!File.Exists(path)) { judged++; continue; }
                        // Despite its name, `keep` collects the images that are not personal.
                        // Those are the ones DemoteImages receives.
                        if (!PhotoJudge.IsPersonal(path)) keep.Add(id);
                        judged++;
                    }
                    store.DemoteImages(keep);
                    demoted += keep.Count;
                    // Resuming from the last id of the batch assumes PhotosToJudge returns ids in
                    // ascending order, all above the mark. Saving the mark after every batch means
                    // a restart picks up where the sweep stopped instead of re-judging from the
                    // beginning.
                    mark = batch[^1].Item1;
                    store.SetSetting("photoJudgeMark", mark.ToString());
                    Thread.Sleep(120);                        // be a good neighbour between batches
                }
            });
            if (judged > 0) Log.Write($"PhotoJudge: ruled on {judged} image(s) — {demoted} demoted to 'image', {judged - demoted} confirmed photographs");
        }
        catch (Exception ex)
        {
            Log.Write("PhotoJudge sweep: " + ex.Message);
        }
    }

    private async void ShowOnThisDay()
    {
        try
        {
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            if (_store.GetSetting("onThisDayShown") == today) return;
            // A missing or unparseable date means there is no cool-down in effect.
            if (DateTime.TryParse(_store.GetSetting("memoryNextOffer"), out var next) && DateTime.Now < next) return;

            await Task.Delay(TimeSpan.FromSeconds(20));        // let the rebuild settle before inviting
            // The current year is left out, so every offer looks back to an earlier year.
            var years = _store.PhotoYears(8).Where(y => y.Item1 < DateTime.Now.Year).ToList();
            if (years.Count == 0) { Log.Write("Orb memory: no year holds enough pictures yet"); return; }

            int last = int.TryParse(_store.GetSetting("lastMemoryYear"), out var ly) ? ly : 0;
            // This avoids offering the same year twice in a row. When that year is the only
            // candidate, it is offered anyway.
            var pool = years.Where(y => y.Item1 != last).ToList();  // not the year that repeated
            if (pool.Count == 0) pool = years;
            var pick = pool[Random.Shared.Next(pool.Count)];

            // The day is marked as shown before the invite appears. An error further on therefore
            // cannot produce a second offer the same day.
            _store.SetSetting("onThisDayShown", today);
            _store.SetSetting("lastMemoryYear", pick.Item1.ToString());
            Log.Write($"Orb memory: offering {pick.Item2} pictures from {pick.Item1}");

            ShowMemoryInvite(pick.Item1, () => ShowConstellation(pick.Item1, pick.Item2));
            // Random.Next's upper bound is exclusive, so the next offer falls 8 to 12 days out.
            // For example, an offer on the 1st allows the next one on the 9th at the earliest.
            _store.SetSetting("memoryNextOffer", DateTime.Now.AddDays(Random.Shared.Next(8, 13)).ToString("yyyy-MM-dd"));
        }
        catch (Exception ex)
        {
            Log.Write("Orb memory: " + ex.Message);
        }
    }

    /// <summary>
    /// The small invitation beside the settled orb — "How about a few memories from 1990?"
    /// Without an orb it becomes a toast.
    /// </summary>
    private void ShowMemoryInvite(int year, Action accept)
    {
        if (_float == null)                                    // the brain is on demand — an invite has no orb to wear
        {
            new NudgeToast($"🕰 {year}", $"How about a few memories from {year}? Click to see them.", null, _ => accept()).Show();
            return;
        }
        var at = new PT(_float.Left + _float.ActualWidth / 2, _float.Top + _float.ActualHeight / 2);
        new MemoryInvite($"How about a few memories from {year}?", at, accept).Show();
    }

    /// <summary>
    /// The ceremony's second phase: that year's pictures are projected around
    /// the orb; clicking opens that year's pictures on the main page.
    /// If there is no orb it quietly becomes the picture page it always was.
    /// </summary>
    private async void ShowConstellation(int year, int count)
    {
        try
        {
            // Both bounds are local midnights converted to UTC file times. The query covers [1 Jan
            // year, 1 Jan year+1) in local time, so a photo taken on 31 Dec at 23:30 stays in its
            // own year.
            long from = new DateTime(year, 1, 1).ToUniversalTime().ToFileTimeUtc();
            long to = new DateTime(year + 1, 1, 1).ToUniversalTime().ToFileTimeUtc();
            // At most 40 candidates are taken, and any whose file is gone are dropped before any
            // image work.
            var files = _store.ScanQuery("photo", 0, null, 40, from, to).Where(f => File.Exists(f.Path)).ToList();
            if (files.Count == 0) { ConstellationEmpty(year); return; }
            // The emptiness check comes before the orb check, so an empty year gets the
            // explanatory toast even without an orb.
            if (_float == null) { OpenPictureYear(year); return; }      // on-demand brain: the picture-page path it always was

            // Captions are fetched once on the UI thread's store. The background task only reads
            // this dictionary.
            var caps = _store.ScanContentFor(files.Select(f => f.Id));
            var orbs = await Task.Run(() =>
            {
                var made = new List<(ImageSource Img, string Name, string Tease)>();
                foreach (var f in files)
                {
                    try
                    {
                        // Any failure here, including a file that cannot be decoded, skips just
                        // this picture.
                        var img = GradedMemory.Pick(f.Path, Store.IsIntent(caps.GetValueOrDefault(f.Id)));   // personal words count as favourites
                        if (img == null) continue;
                        made.Add((img, IOPath.GetFileNameWithoutExtension(f.Path), Tease(caps.GetValueOrDefault(f.Id))));
                    }
                    catch { /* one unreadable file isn't the whole constellation */ }
                }
                return made;
            });
            if (orbs.Count == 0) { ConstellationEmpty(year); return; }

            // The wording rotates with the day of the year, giving three phrasings.
            var phrase = new[] { $"🕰 Memories from {year}", $"🕰 {year} — remember?", $"🕰 A little {year}" }[DateTime.Now.DayOfYear % 3];
            string? accent = null;
            var mb = Interop.MonitorBoundsFor(new System.Windows.Interop.WindowInteropHelper(_float).Handle);
            // The orb centre is converted to device pixels so it sits in the same coordinate space
            // as the monitor bounds.
            var dpi = PresentationSource.FromVisual(_float)!.CompositionTarget!.TransformToDevice;
            var o = dpi.Transform(new PT(_float.Left + _float.ActualWidth / 2, _float.Top + _float.ActualHeight / 2));
            var w = new OrbConstellation(orbs, phrase, accent, mb, o, () => OpenPictureYear(year));
            // The old constellation is dismissed before the new one becomes current.
            _constellation?.DismissFast();                       // one constellation at a time
            _constellation = w;
            // The handler clears the field only if this window is still the current one. Without
            // that check, a late close of a replaced constellation would wipe out its successor.
            w.Closed += (_, _) => { if (ReferenceEquals(_constellation, w)) _constellation = null; };
            w.Show();
            Log.Write($"Constellation: {orbs.Count} pictures from {year} projected");
        }
        catch (Exception ex)
        {
            Log.Write("Constellation: " + ex.Message);
            OpenPictureYear(year);                   // never lose the promise to a projection error
        }
    }

    /// <summary>No orbable pictures that year (clutter only) — the toast explains rather than leaving a dead memory.</summary>
    private void ConstellationEmpty(int year)
    {
        Log.Write($"Constellation: {year} has no personal photographs — staying quiet");
        new NudgeToast($"🕰 {year}", $"On a closer look, {year}'s images are app clutter, not photographs — the orb only projects the real thing.", null, null).Show();
    }

    /// <summary>
    /// A photo's caption as one short, natural tease line for a viewfinder:
    /// the interpretive sentence ("👁 …") only, cut at its first full stop.
    /// </summary>
    private static string Tease(string caption)
    {
        // Worked example: "👁 A quiet beach at dusk. Two kids…" becomes "a quiet beach at dusk".
        var s = caption.Replace("👁", "").Trim();
        var stop = s.IndexOf('.');
        // A full stop at index 12 or less is ignored so that a short fragment like "St. Ives"
        // isn't cut to a stub.
        if (stop > 12) s = s[..stop];                            // natural sentence, but not a stub
        // The cap is 90 characters plus an ellipsis. Trailing space is trimmed so the ellipsis
        // sits against the last word.
        if (s.Length > 90) s = s[..90].TrimEnd() + "…";
        return char.ToLowerInvariant(s[0]) + s[1..];             // reads mid-sentence
    }

    /// <summary>The constellation was clicked: that year's pictures on the main page.</summary>
    private void OpenPictureYear(int year)
    {
        try
        {
            long from = new DateTime(year, 1, 1).ToUniversalTime().ToFileTimeUtc(), to = new DateTime(year + 1, 1, 1).ToUniversalTime().ToFileTimeUtc();
            // This cap is 60, larger than the constellation's 40. The page can show more than the
            // orb projects.
            var files = _store.ScanQuery("photo", 0, null, 60, from, to).Where(f => File.Exists(f.Path)).ToList();
            if (files.Count == 0) { Status.Text = $"🖼 The {year} pictures have moved or been deleted since they were indexed."; return; }
            BuildChainFromFiles($"🖼 Pictures — {year}", "🖼", $"pictures {year}", files);
            ShowUpperInstructions($"{files.Count} pictures from {year} — ", "click any one to open it", false);
        }
        catch (Exception ex) { Log.Write($"OpenPictureYear {year}: " + ex.Message); }
    }


    public (long ChainId, int Added, int Suggested) BuildDossier(string topic)
    {
        topic = topic.Trim();
        var chainId = _store.GetOrCreateChainByTitle(topic);
        var qvec = _embed.Available ? _embed.Embed(topic) : null;
        _store.CreateDossier(chainId, topic, qvec);
        // Clearing the cache makes the radar pick up the new dossier on the next capture.
        _dossierCache = null;

        // --- collect strong candidates: keyword matches first, then semantic near-matches ---
        var strong = new Dictionary<long, Block>();                                // id → block (auto-file level)
        // The dictionary keeps one entry per block id, so a block found by both keyword and
        // semantic search is filed once.
        foreach (var b in _store.Search(topic, ListOpenCap, newestFirst: false))   // full history, oldest first
            if (b.Proc != "__portal__" && b.Proc != "scout") strong[b.Id] = b;     // portals are never material; the Scout's own output doesn't work its way into dossiers either
        var weak = new List<(Block b, float score)>();                             // suggestion level, below the floor excluded
        if (qvec != null)
            foreach (var (b, score) in _store.SemanticScored(topic, _embed, FileListMax, DossierSuggest))
            {
                if (b.Proc == "__portal__" || b.Proc == "scout" || strong.ContainsKey(b.Id)) continue;
                // 0.55 is the same bar DossierRadar uses for auto-filing, so a dossier built now
                // and one grown later agree. Scores below it become suggestions.
                if (score >= 0.55f) strong[b.Id] = b; else weak.Add((b, score));
            }

        int added = 0;
        // Filing happens oldest first, so the chain reads in the order things were captured.
        foreach (var b in strong.Values.OrderBy(b => b.CreatedUtc))
        {
            // Skipping existing members keeps a rebuild of an existing topic from adding
            // duplicates.
            if (_store.IsInChain(chainId, b.Id)) continue;
            _store.AddExistingToChain(chainId, b.Id);
            added++;
        }
        int suggested = 0;
        foreach (var (b, score) in weak)
        {
            _store.AddDossierSuggestion(chainId, b.Id, score);
            suggested++;
        }

        TouchChain(chainId);                 // make it the current focus
        Reload(false);
        return (chainId, added, suggested);
    }

    /// <summary>Forces the dossier-radar cache to revalidate on next query.</summary>
    public void InvalidateDossierCache() => _dossierCache = null;

    /// <summary>
    /// A .!UT / .!qb / .bc! / ~$ / *.tmp / *.part / *.crdownload "file" is a torrent error crumb
    /// or an office lock, not material: it's named after the intended file and contains its
    /// strings.
    /// </summary>
    private static bool IsTempJunk(Block b)
    {
        string name = "";
        // Falls back to the title when the target is empty or GetFileName throws on it. If both
        // are empty, the block is never treated as junk.
        try { name = IOPath.GetFileName((b.Target ?? "").Trim()); } catch { }
        if (name.Length == 0) name = (b.Title ?? "").Trim();
        if (name.Length == 0) return false;
        if (name.StartsWith("~uTorrentPartFile", StringComparison.OrdinalIgnoreCase)) return true;
        // This check is ordinal and case-sensitive, which is enough because "~$" has no letters.
        if (name.StartsWith("~$")) return true;
        string ext = "";
        try { ext = IOPath.GetExtension(name).ToLowerInvariant(); } catch { }
        // The extension is lowercased first, so ".PART" and ".part" both count.
        return ext is ".!ut" or ".!qb" or ".bc!" or ".tmp" or ".part" or ".temp" or ".partial" or ".crdownload" or ".download";
    }

    /// <summary>
    /// One-time startup repair: unfile anything in a dossier that is clearly a
    /// temp file — only the dossier membership is broken, and the block remains
    /// there to be found.
    /// </summary>
    private void UnfileTempJunkOnce()
    {
        try
        {
            // The flag is written only after every dossier has been processed. An exception
            // mid-way leaves it unset, and the repair runs again at the next start.
            if (_store.GetSetting("fix:radar-tempjunk-2026-10-08") == "1") return;
            int total = 0;
            foreach (var (Id, Title, Query, Embedding, FirstBlock) in _store.GetDossiers())
            {
                var hits = _store.GetBlocks(Id).Where(IsTempJunk).Select(x => x.Id).ToList();
                if (hits.Count == 0) continue;
                // This removes chain membership only. The blocks themselves stay searchable.
                _store.RemoveBlocksFromChain(Id, hits);
                total += hits.Count;
                Log.Write($"[radar] unfiled {hits.Count} temp/partial file block(s) from “{Title}”: [{string.Join(",", hits)}] (blocks kept)");
            }
            _store.SetSetting("fix:radar-tempjunk-2026-10-08", "1");
            InvalidateDossierCache();
            if (total > 0) Reload(false);
        }
        catch (Exception ex) { Log.Write("UnfileTempJunkOnce: " + ex.Message); }
    }

    /// <summary>
    /// "Any time you see this block, put it into that dossier too." Runs for a
    /// captured block. Keyword match (whole words, anywhere in the block's text
    /// incl. OCR) auto-files into every matching dossier; otherwise a semantic
    /// near-match files at the same ≥0.55 bar; weaker near-misses become review
    /// suggestions. Quiet; logs every decision.
    /// </summary>
    private async void DossierRadar(long blockId)
    {
        try
        {
            // The dossier list is cached across captures and cleared by InvalidateDossierCache
            // whenever dossiers change.
            if (_dossierCache == null) _dossierCache = _store.GetDossiers();
            if (_dossierCache.Count == 0) return;
            var block = _store.GetBlock(blockId);
            // The exclusions below match BuildDossier's, so what a rebuild would skip is skipped
            // here too.
            if (block == null || block.Proc == "__portal__") return;          // portals are never material anywhere
            if (block.Proc == "scout") return;                                // and the Scout's words never file themselves into someone's dossier either
            if (block.Proc == PlaylistProc) return;                           // nor do the song titles a playlist park carries
            if (IsTempJunk(block)) return;                                    // downloader part files, office lock files — never material for anyone's dossier
            string text = $"{block.Title} {block.WindowTitle} {block.OcrText}";
            // The block's embedding is fetched or computed at most once, however many dossiers
            // need it.
            float[]? bvec = null; bool vecTried = false;

            List<string> filed = new();
            foreach (var (chainId, title, query, qvec, _) in _dossierCache)
            {
                // A block already in the chain is skipped, so it gets no second note and no
                // suggestion.
                if (_store.IsInChain(chainId, block.Id)) continue;
                // Keyword: every word of the topic, each as a whole word
                var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Every term must appear as a whole word. A query that splits to nothing never
                // matches by keyword.
                bool kw = terms.Length > 0 && terms.All(t => Regex.IsMatch(text, @"\b" + Regex.Escape(t) + @"\b", RegexOptions.IgnoreCase));
                float score = 0;
                if (!kw && qvec != null)
                {
                    // A freshly computed embedding is stored, so later dossiers and later radar
                    // runs reuse it.
                    if (!vecTried) { vecTried = true; bvec = _store.GetEmbedding(block.Id); if (bvec == null && _embed.Available) { bvec = await Task.Run(() => _embed.Embed(Store.BlockText(block))); if (bvec != null) _store.SetEmbedding(block.Id, bvec); } }
                    if (bvec != null) score = EmbeddingService.Similarity(qvec, bvec);
                }
                // A keyword hit files the block regardless of score, and the score stays 0 for it.
                if (kw || score >= 0.55f)
                {
                    _store.AddExistingToChain(chainId, block.Id);
                    var why = kw
                        ? $"“{query}” found in its text"
                        : $"{score:P0} similar to the topic";
                    _store.AppendNote(block.Id, $"[🗂 {title}: {why}]");
                    Log.Write($"Radar: filed block {block.Id} “{block.Title}” into “{title}” — {why}");
                    filed.Add(title);
                }
                else if (score >= DossierSuggest)
                {
                    _store.AddDossierSuggestion(chainId, block.Id, score);
                    Log.Write($"Radar: suggested block {block.Id} “{block.Title}” for “{title}” ({score:P0})");
                }
            }
            if (filed.Count > 0)
                Status.Text = "🗂 Also filed into " + string.Join(", ", filed.Select(t => "“" + t + "”")) + ".";
        }
        catch (Exception ex) { Log.Write("DossierRadar: " + ex.Message); }
    }

    private void Dossier_Click(object sender, RoutedEventArgs e)
    {
        var win = new DossierWindow(this, _store) { Owner = this };   // the memory surface — Dossier plus every chain's own records
        win.ShowDialog();
    }

    /// <summary>Bring your own archive: a guided import from OneNote, Notes.app, or plain documents.</summary>
    public void OpenOneNoteImport()
    {
        var d = new OneNoteImportWindow(this) { Owner = this };
        d.ShowDialog();
    }

    /// <summary>Reads every page of the local OneNote — including its
    /// images — as native DocFlow chains, one per notebook. Local only:
    /// no account, no network.</summary>
    public async Task<string> ImportOneNoteAsync(IProgress<(int Done, int Total, string Current)> progress)
    {
        if (!OneNoteImport.IsAvailable())
            return "The OneNote desktop app isn't installed on this PC (the Store “OneNote for Windows 10” app can't be read). Install classic OneNote and try again.";
        using var one = new OneNoteImport();
        List<OnePage> pages;
        try { pages = one.ListPages(); }
        catch (Exception ex) { Log.Write("OneNote list: " + ex.Message); return "Couldn't read OneNote: " + ex.Message; }
        if (pages.Count == 0) return "No OneNote pages found.";

        int done = 0, blocks = 0, images = 0;
        var chains = new Dictionary<string, long>();
        foreach (var pg in pages)
        {
            progress.Report((done, pages.Count, pg.Notebook + " › " + pg.Name));
            try
            {
                if (!chains.TryGetValue(pg.Notebook, out var chainId))
                    chains[pg.Notebook] = chainId = _store.GetOrCreateChainByTitle(pg.Notebook);
                var (text, picBytes) = one.ReadPage(pg.Id);
                var link = one.PageLink(pg.Id);
                var kind = string.IsNullOrWhiteSpace(pg.Section) ? pg.Name : pg.Section + " › " + pg.Name;
                // A text block is written when the page has text or has no pictures, so no page is
                // lost. A picture-only page is represented only by its images.
                if (!string.IsNullOrWhiteSpace(text) || picBytes.Count == 0)
                {
                    // A page with blank text is saved under its name, so the block still has
                    // content.
                    var doc = DocFlow.FromPlainText(string.IsNullOrWhiteSpace(text) ? pg.Name : text);
                    var folder = IOPath.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
                    var path = DocFlow.Save(doc, folder);
                    _store.AddBlock(new Block { Title = kind, AppName = "OneNote", Proc = "", ExePath = null, WindowTitle = path, Target = path, Origin = link, ScreenshotPath = null,
                                                OcrText = $"onenote {pg.Notebook} {pg.Section} {kind} {text}", Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow }, chainId);
                    blocks++;
                }
                foreach (var bytes in picBytes)
                {
                    try
                    {
                        var shot = IOPath.Combine(_store.ShotsDir, $"{Guid.NewGuid():N}.png");
                        // The image is written encrypted even though the name ends in .png.
                        ShotCrypto.EncryptToFile(bytes, shot);
                        var blk = new Block { Title = kind, AppName = "OneNote", Proc = "", ExePath = null, WindowTitle = "", Target = null, Origin = link, ScreenshotPath = shot,
                                              OcrText = "onenote image " + kind, Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow };
                        _store.AddBlock(blk, chainId);
                        IndexOcrInBackground(blk);
                        images++;
                    }
                    catch (Exception ex) { Log.Write("OneNote image: " + ex.Message); }
                }
            }
            catch (Exception ex) { Log.Write("OneNote page '" + pg.Name + "': " + ex.Message); }
            done++;
            // Reloads every 5 pages and yields once so the window repaints during a long import.
            if (done % 5 == 0) { Reload(false); await Task.Delay(1); }
        }
        // Touching each chain afterwards keeps the imported notebooks from ranking as the current
        // focus.
        foreach (var chainId in chains.Values) TouchChain(chainId);   // an old archive must not swallow every new moment
        Reload(false);
        return $"✓ Imported {blocks} page{(blocks == 1 ? "" : "s")}" + (images > 0 ? $" + {images} image{(images == 1 ? "" : "s")}" : "") + $" into {chains.Count} notebook chain{(chains.Count == 1 ? "" : "s")}.";
    }

    /// <summary>
    /// Exports the whole memory into one file you copy to another PC. The
    /// passphrase is the only thing that can open it. Off the UI thread with
    /// progress in the status line.
    /// </summary>
    public async void BackupVault(Window owner)
    {
        // The flag is set only after both dialogs, so cancelling either one can never leave it
        // stuck on.
        if (_moveBusy)
        {
            Status.Text = "🚚 A move file is already being written or opened — one at a time.";
            return;
        }
        var prompt = new PassphraseDialog("Save a move file",
            "Choose a passphrase to protect the move file. You'll need it on the other PC — there's no way to open the file without it, so keep it somewhere safe.",
            confirm: true, okText: "Choose file…") { Owner = owner };
        if (prompt.ShowDialog() != true) return;

        var dlg = new SaveFileDialog
        {
            Title = "Save the move file",
            FileName = $"ZalveMex-{DateTime.Now:yyyy-MM-dd}.trvault",
            Filter = "ZalveMex move file (*.trvault)|*.trvault",
            DefaultExt = ".trvault"
        };
        if (dlg.ShowDialog(owner) != true) return;

        // The finally block clears the flag on success, failure or exception.
        _moveBusy = true;
        try
        {
            Status.Text = "🚚 Writing the move file…";
            int unreadable;
            try
            {
                // The values are copied into locals so the background task never reads dialog or
                // window state.
                var store = _store;
                var dest = dlg.FileName;
                var phrase = prompt.Value;
                unreadable = await Task.Run(() => VaultBackup.Export(store, phrase, dest,
                    (done, total) => Dispatcher.BeginInvoke(() =>
                        Status.Text = $"🚚 Writing the move file: {done:N0} of {total:N0}")));

                // 1048576 bytes make one MB, so a 5,242,880-byte file shows as 5.0 MB.
                var size = new FileInfo(dlg.FileName).Length / 1048576.0;
                Status.Text = $"🚚 Move file saved ({size:N1} MB). Keep it — and the passphrase — safe.";
                Log.Write($"[move] move file saved: {size:N1} MB, {unreadable} file(s) could not be read → {dlg.FileName}");
                MessageBox.Show(owner,
                    "Move file saved:\n" + dlg.FileName +
                    "\n\nCarry it to the other PC, install ZalveMex there, then use Settings → Backups → OPEN A MOVE FILE… with the same passphrase." +
                    (unreadable > 0 ? $"\n\n{unreadable:N0} file(s) could not be read and are not in it; the log names them." : ""),
                    "Move file saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log.Write("BackupVault failed: " + ex.Message);
                Status.Text = "🚚 The move file was not saved: " + ex.Message;
                MessageBox.Show(owner,
                    "The move file was not saved: " + ex.Message,
                    "Move file", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally { _moveBusy = false; }
    }

    /// <summary>
    /// Opens a move file from another PC: stages it as the next vault (the
    /// current one is kept as vault.db.before-move) and closes so the next
    /// start opens it.
    /// </summary>
    public async void RestoreVault(Window owner)
    {
        if (_moveBusy)
        {
            Status.Text = "🚚 A move file is already being written or opened — one at a time.";
            return;
        }
        var dlg = new OpenFileDialog
        {
            Title = "Choose a move file",
            Filter = "ZalveMex move file (*.trvault)|*.trvault|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog(owner) != true) return;
        // The file is checked before any warning or passphrase prompt, so a wrong pick costs
        // nothing.
        if (!VaultBackup.LooksLikeBackup(dlg.FileName))
        {
            MessageBox.Show(owner, "That doesn't look like a ZalveMex move file (.trvault).",
                "Move file", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        long existing = _store.BlockCount();
        var warn = existing > 0
            ? $"This will REPLACE the {existing:N0} block(s) ZalveMex shows on this PC with the ones in the move file.\n\n" +
              "The database that is here now is kept in ZalveMex's folder as vault.db.before-move, but ZalveMex will no longer show it. Continue?"
            : "Open this move file into ZalveMex on this PC?";
        if (MessageBox.Show(owner, warn, "Open a move file", MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        var prompt = new PassphraseDialog("Open a move file",
            "Enter the passphrase this move file was saved with.", confirm: false, okText: "Open")
        { Owner = owner };
        if (prompt.ShowDialog() != true) return;

        _moveBusy = true;
        try
        {
            Status.Text = "🚚 Opening the move file…";
            var dataDir = _store.DataDir;
            var file = dlg.FileName;
            var phrase = prompt.Value;
            await Task.Run(() => VaultBackup.Restore(dataDir, file, phrase,
                (done, total) => Dispatcher.BeginInvoke(() =>
                    Status.Text = $"🚚 Opening the move file: {done:N0} of {total:N0}")));

            Log.Write("[move] move file staged from " + file + "; it is swapped in at the next start");
            MessageBox.Show(owner,
                "The move file is in. ZalveMex will now close — reopen it and your moved memory is there.",
                "Move file opened", MessageBoxButton.OK, MessageBoxImage.Information);
            // Restore only stages the vault. The app shuts down so the next start performs the
            // swap.
            System.Windows.Application.Current.Shutdown();
        }
        catch (InvalidDataException ex)
        {
            Status.Text = "🚚 " + ex.Message + " Nothing on this PC was changed.";
            MessageBox.Show(owner, ex.Message + "\n\nNothing on this PC was changed.",
                "Move file", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            Log.Write("RestoreVault failed: " + ex.Message);
            Status.Text = "🚚 The move file could not be opened: " + ex.Message;
            MessageBox.Show(owner, "The move file could not be opened: " + ex.Message +
                "\n\nThe vault on this PC is unchanged.",
                "Move file", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { _moveBusy = false; }
    }

    /// <summary>
    /// Adds a web link to a chain: a portal IN the memory — clicking it pulls
    /// up the page itself, right where the thread is. Its preview is fetched
    /// afterwards.
    /// </summary>
    public void AddWebLink(long chainId, string title, string url)
    {
        // Titles are capped at 80 characters.
        if (title.Length > 80) title = title[..80];
        var b = new Block
        {
            Title = title,
            AppName = "Link",
            Proc = "chrome",
            ExePath = ChromePath(),
            WindowTitle = url,
            Target = url,
            ScreenshotPath = null,
            OcrText = title + " " + url,
            Hwnd = IntPtr.Zero,
            CreatedUtc = DateTime.UtcNow
        };
        // The block is saved and shown first. The preview fetch then fills in against a block that
        // already exists.
        _store.AddBlock(b, chainId);
        Reload(false);
        FetchLinkPreviewAsync(b, chainId, url);      // its ⓘ fills in a moment later
    }
}
