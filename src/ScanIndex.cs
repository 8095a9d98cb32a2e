// ScanIndex.cs — the whole computer, read in the background, answering questions.
//
// One quiet background pass over the user's files — Documents, Desktop,
// Downloads, Pictures, Music, Videos and any registered extra roots —
// remembering what each thing IS (text, document, picture, audio) and what it
// MEANS (extracted words and, when the embedding model is about, a vector).
// Search then ranks every hit, each one door away from its source file.
//
// Index what's WORTH finding — never device noise: dependency/build/cache
// trees, hidden folders, reparse points and ZalveMex's own folders are
// skipped. The walk is INCREMENTAL: a file is re-upserted only when its size
// or modified time changed.

using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

namespace Recall;

public static class ScanIndex
{
    // --- What's worth reading, and what to leave alone --------------------------

    static readonly string[] ImageExts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff" };
    static readonly string[] TextExts = { ".txt", ".md", ".csv", ".log", ".rtf", ".json", ".xml", ".html", ".htm" };
    static readonly string[] DocExts = { ".pdf", ".docx", ".doc" };
    static readonly string[] SheetExts = { ".xlsx", ".xls" };
    static readonly string[] SlideExts = { ".pptx", ".ppt" };
    static readonly string[] VideoExts = { ".mp4", ".mov", ".avi", ".mkv", ".webm", ".wmv" };
    static readonly string[] AudioExts = { ".mp3", ".wav", ".m4a", ".flac", ".ogg" };

    // Never wander into dependency/build/cache trees, the OS's own folders,
    // or ZalveMex's own folders.
    static readonly string[] SkipDirs =
    {
        "node_modules", ".git", "bin", "obj", "__pycache__",
        "AppData", ".totalrecall-open", "TotalRecall", "ZalveMex-vault",
        "$RECYCLE.BIN", "System Volume Information", "Cache",
    };

    // True when any segment of the path is one of the skipped folder names.
    public static bool InSkippedFolder(string dir)
    {
        if (string.IsNullOrEmpty(dir)) return false;
        foreach (var part in dir.Split('\\', '/'))
            if (part.Length > 0 && SkipDirs.Contains(part, StringComparer.OrdinalIgnoreCase))
                return true;
        return false;
    }

    // ZalveMex's OWN shot store: every capture the software keeps, named by
    // these patterns, directly inside a "shots" folder.
    public static readonly Regex ShotBlobName = new(
        @"^((thumb_)?[0-9a-f]{32}|away_\d{10,}|answer_\d{10,})\.png$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // ZalveMex's own folders across EVERY install mode — remembered at BOOT,
    // after the Store decides where they live.
    public static readonly List<string> OwnDirs = new();
    public static bool IsOwnFolder(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // A copy is taken under the lock so the loop never sees OwnDirs change while
        // RememberOwnFolder adds to it.
        List<string> snapshot; lock (OwnDirs) snapshot = new List<string>(OwnDirs);
        if (snapshot.Count == 0) return false;
        try
        {
            // Trailing separators are trimmed so the stored form matches RememberOwnFolder's;
            // "C:\x\" and "C:\x" compare equal.
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (var d in snapshot)
                if (full.Equals(d, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return true;
        }
        catch { }
        return false;
    }
    // A shot blob is a file matching ShotBlobName directly inside a folder
    // named "shots"; the same name anywhere else is the user's data.
    public static bool IsShotBlobPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            // Only the immediate parent's name is checked, so "shots\sub\x.png" is not a blob.
            var parent = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
            return parent.Equals("shots", StringComparison.OrdinalIgnoreCase)
                && ShotBlobName.IsMatch(Path.GetFileName(path));
        }
        catch { return false; }
    }

    // A folder named "shots" whose first few PNGs look like shot blobs is a
    // shot store, not the reader's data.
    private static bool IsVaultShotStore(DirectoryInfo dir)
    {
        if (!dir.Name.Equals("shots", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            // Only the first eight PNGs are sampled; one match is enough to skip the whole folder.
            foreach (var f in dir.EnumerateFiles("*.png").Take(8))
                if (ShotBlobName.IsMatch(f.Name)) return true;
        }
        catch { }
        return false;
    }

    public static volatile bool ScanDiag = false;
    // Size + mtime per path, cached once per process so a walk over unchanged
    // files never touches the database.
    static ConcurrentDictionary<string, (long size, long ticks)>? _known;
    /// <summary>
    /// Setting null forces the next EnumerateAsync to reload the size and mtime map from the store.
    /// </summary>
    public static void InvalidateKnown() => _known = null;

    public static void RememberOwnFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            var full = Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            lock (OwnDirs)
            {
                // Duplicates are compared case-insensitively, matching IsOwnFolder's comparison.
                if (!OwnDirs.Contains(full, StringComparer.OrdinalIgnoreCase))
                {
                    OwnDirs.Add(full);
                    Log.Write("[scan] excluded ZalveMex's own folder: " + full);
                }
            }
        }
        catch { }
    }
    // These extra useful surfaces are registered by named features when they activate.
    public static readonly List<(string Kind, string Dir)> ExtraRoots = new();

    public static volatile bool Quiet = true;  // only on a direct invite.
    public static (string Kind, string Dir)[] Roots()
    {
        var list = new (string Kind, string Dir)[]
        {
            ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("Desktop",   Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
            ("Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
            ("Pictures",  Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
            ("Music",     Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
            ("Videos",    Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
        }.Concat(ExtraRoots).Where(r => Directory.Exists(r.Dir))
         .DistinctBy(r => r.Dir.TrimEnd('\\').ToLowerInvariant()).ToArray();
        return list;
    }

    public static string KindOf(string ext) =>
        ImageExts.Contains(ext) ? "photo" :
        TextExts.Contains(ext)  ? "text"  :
        DocExts.Contains(ext)   ? "document" :
        SheetExts.Contains(ext) ? "spreadsheet" :
        SlideExts.Contains(ext) ? "slides" :
        VideoExts.Contains(ext) ? "video" :
        AudioExts.Contains(ext) ? "audio" : "other";

    public static string KindEmoji(string kind) => kind switch
    {
        "photo" => "🖼", "text" => "📄", "document" => "📕", "spreadsheet" => "📊",
        "slides" => "📽", "video" => "🎞", "audio" => "🎵", _ => "🗂",
    };

    // --- Enumeration ------------------------------------------------------------

    // Incremental: a file is (re)upserted only when it's new or its size or
    // mtime moved. Returns (files seen, fresh).
    public static async Task<(int files, int enriched)> EnumerateAsync(IEnumerable<string> roots, Action<int>? progress = null)
    {
        var found = 0;
        var fresh = 0;
        var lastTouch = DateTime.MinValue;
        // Off the render thread, but NOT on the thread pool: the walk reads
        // per-file metadata back to back, so it runs on its own dedicated thread.
        await RunOnOwnThreadAsync(() =>
        {
        // The vault connection is opened only when something actually needs it.
        var lazyStore = new Lazy<Store>(() => new Store());
        // Each root's volume label is remembered, so its files can name it later.
        foreach (var dir in roots) RememberVolume(lazyStore, dir);
        var swKnown = System.Diagnostics.Stopwatch.StartNew();
        // The map is read once into a local; a concurrent InvalidateKnown only affects the next
        // walk.
        var known = _known;
        if (known == null)
        {
            // Ordinal comparison means a path differing only in case is treated as a new file and
            // upserted again.
            known = new(lazyStore.Value.ScanCompareMap(), StringComparer.Ordinal);
            _known = known;
        }
        swKnown.Stop();
        var unchanged = 0;
        var swDisk = System.Diagnostics.Stopwatch.StartNew();
        foreach (var dir in roots)
            Walk(new DirectoryInfo(dir), 0);
        swDisk.Stop();
        Log.Write($"[scan] walk: {found:N0} files in {swDisk.ElapsedMilliseconds:N0}ms " +
                  $"({unchanged:N0} unchanged, skipped the database; index map loaded in {swKnown.ElapsedMilliseconds}ms; " +
                  $"vault connection {(lazyStore.IsValueCreated ? "opened" : "never opened")})");
        // The store is disposed only if some step actually opened it.
        if (lazyStore.IsValueCreated) lazyStore.Value.Dispose();
        void Walk(DirectoryInfo dir, int depth)
        {
            // Depth beyond 20 is cut off to bound recursion on very deep trees.
            if (depth > 20) return;
            // Reparse points (junctions/symlinks) are skipped below the top level — cycle guard.
            if (depth > 0 && dir.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
            // Hidden directories below the top level hold tool caches and repositories.
            if (depth > 0 && dir.Attributes.HasFlag(FileAttributes.Hidden)) return;
            // The root itself is also tested, so a root named in SkipDirs yields nothing.
            if (SkipDirs.Contains(dir.Name, StringComparer.OrdinalIgnoreCase)) return;
            if (IsOwnFolder(dir.FullName)) return;
            if (dir.Name.StartsWith("TotalRecall", StringComparison.OrdinalIgnoreCase)
                || dir.Name.StartsWith("ZalveMex", StringComparison.OrdinalIgnoreCase)
                || IsVaultShotStore(dir))
                return;
            // ShouldDescend can prune a subtree entirely; DirIncluded below only decides whether
            // this folder's files count.
            if (!IndexRules.ShouldDescend(dir.FullName)) return;
            // Subfolders are always walked; files are taken only where the rules include them.
            var wanted = IndexRules.DirIncluded(dir.FullName);
            FileSystemInfo[] entries;
            try { entries = dir.GetFileSystemInfos(); }
            catch { return; }   // permissions, reparse point, vanished folder
            var subs = new List<DirectoryInfo>();
            var files = new List<FileInfo>();
            foreach (var entry in entries)
                if (entry is DirectoryInfo sub) subs.Add(sub);
                else if (wanted && entry is FileInfo f) files.Add(f);
            if (ScanDiag) Log.Write($"[scandiag] {dir.FullName} wanted={wanted} files={files.Count} subs={subs.Count}");
            foreach (var f in files)
            {
                // Empty and hidden files are neither counted nor upserted.
                if (f.Length == 0 || f.Attributes.HasFlag(FileAttributes.Hidden)) continue;
                var ext = f.Extension.ToLowerInvariant();
                var kind = KindOf(ext);
                // Executables, libraries, temp files, shortcuts and ini files are classified out.
                if (kind == "other" && ext is (".exe" or ".dll" or ".tmp" or ".lnk" or ".ini")) continue;
                // INCREMENTAL: identical size + mtime = nothing to do.
                long ticks;
                // A zero tick count means no usable mtime; such files skip the cache both ways and
                // are always upserted.
                try { ticks = f.LastWriteTimeUtc.ToFileTimeUtc(); } catch { ticks = 0; }
                if (ticks != 0
                    && known.TryGetValue(f.FullName, out var prev)
                    && prev.size == f.Length && prev.ticks == ticks)
                {
                    unchanged++;
                    // Unchanged files still count toward progress, which fires every 200 files; -1
                    // marks the remaining count as unknown during the walk.
                    if (++found % 200 == 0) { progress?.Invoke(found); RaisePulse(fresh, -1); }
                    continue;
                }
                bool changed;
                try { changed = lazyStore.Value.ScanUpsert(f.FullName, f.Name, ext, kind, f.Length, f.LastWriteTimeUtc); }
                catch (Exception ex) { if (ScanDiag) Log.Write($"[scandiag] UPSERT THREW for {f.Name}: {ex.GetType().Name}: {ex.Message}"); continue; }
                // The cache is updated even when the upsert reports no change, so the next walk
                // skips the store.
                if (ticks != 0) known[f.FullName] = (f.Length, ticks);
                if (changed)
                {
                    ++fresh;
                    // Names the file being read right now, at most every 70ms.
                    if ((DateTime.UtcNow - lastTouch).TotalMilliseconds >= 70)
                    {
                        lastTouch = DateTime.UtcNow;
                        RaiseFileTouched(f.Name, kind);
                    }
                }
                if (++found % 200 == 0) { progress?.Invoke(found); RaisePulse(fresh, -1); }
            }
            foreach (var sub in subs) Walk(sub, depth + 1);
        }
        });   // end RunOnOwnThreadAsync
        // A final progress report covers the count left over after the last multiple of 200.
        progress?.Invoke(found);
        return (found, fresh);
    }

    public static bool Running => _running == 1;

    // VIEW SIGNAL: the scan announces each file as it's read — (name, kind).
    // Silent while Quiet.
    public static event Action<string, string>? FileTouched;
    internal static void RaiseFileTouched(string name, string kind)
    {
        // Quiet suppresses the event entirely; subscriber exceptions are swallowed so the scan
        // keeps going.
        if (Quiet) return;
        try { FileTouched?.Invoke(name, kind); } catch { }
    }

    // Totals, not names: how much is done and how much is still ahead.
    public static event Action<int, int>? Pulse;

    internal static void RaisePulse(int done, int left)
    {
        if (Quiet) return;
        try { Pulse?.Invoke(done, left); } catch { }
    }

    // VOLUMES: each drive letter's label, remembered per process and in the
    // settings ("vol:" + letter), written only when it actually changed.
    static readonly ConcurrentDictionary<char, string> _volumeLabels = new();
    static void RememberVolume(Lazy<Store> store, string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // Only drive-letter roots ("C:\") are handled; UNC paths return without a label.
            if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':') return;
            var info = new DriveInfo(root);
            if (!info.IsReady) return;
            var label = (info.VolumeLabel ?? "").Trim();
            if (label.Length == 0) return;
            var L = char.ToUpperInvariant(root[0]);
            if (_volumeLabels.TryGetValue(L, out var already) && already == label) return;
            // A label already in settings is cached without a write, so repeated walks don't
            // rewrite it.
            if (store.Value.GetSetting("vol:" + L) == label)
            {
                _volumeLabels[L] = label;
                return;
            }
            store.Value.SetSetting("vol:" + L, label);
            _volumeLabels[L] = label;
            Log.Write($"[volume] {L}: is \"{label}\" — remembered, so its files can name it when it's unplugged");
        }
        catch { }   // optional metadata
    }

    // The disk walk gets a dedicated, below-normal background thread.
    static Task RunOnOwnThreadAsync(Action work)
    {
        // Continuations run asynchronously so awaiting code never resumes on the disk-walk thread.
        var done = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try { work(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ZalveMex disk walk" }.Start();
        return done.Task;
    }

    // Runs a scan with Quiet off for its duration, then restores it.
    public static async Task WithReaderVisible(Func<Task> scan)
    {
        // The prior Quiet value is restored even when the scan throws.
        var was = Quiet;
        Quiet = false;
        try { await scan(); }
        finally { Quiet = was; }
    }

    static int _running;
    public static volatile int IndexedThisSession;
    public static volatile bool StopRequested;
    // One runner, ever: pending files are extracted, embedded and stored in
    // batches of 24 until none are left or a stop is requested.
    public static void StartBackground(Store uiStore, EmbeddingService embed, Action<int, int>? progress = null)
    {
        // Exchange makes the check-and-set atomic, so a second concurrent call returns
        // immediately.
        if (Interlocked.Exchange(ref _running, 1) == 1) return; // only one runner, ever
        StopRequested = false;

        _ = Task.Run(async () =>
        {
            try
            {
            // The runner opens its own store and leaves uiStore unused in this loop.
            using var store = new Store();

            while (!StopRequested)
            {
                List<Store.ScanFile> batch;
                // A failing pending query ends the pass rather than spinning.
                try { batch = store.ScanPending(24); }
                catch { break; }
                if (batch.Count == 0) break;
                foreach (var f in batch)
                {
                    if (StopRequested) break;
                    // Media extraction goes first; the scan waits its turn.
                    while (App.MediaBusy && !StopRequested) await Task.Delay(500);
                    string content = "";
                    try { content = await ExtractAsync(f); }
                    catch (Exception ex) { Log.Write("scan extract " + f.Name + ": " + ex.Message); }

                    float[]? vec = null;
                    try
                    {
                        if (embed.Available)
                            vec = embed.Embed(f.Name + "  " + (content.Length > 1200 ? content[..1200] : content));
                    }
                    catch { }

                    // PDFs keep up to 200,000 characters; everything else 6,000.
                    var pdf = f.Path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
                    var contentCap = pdf ? 200000 : 6000;
                    try
                    {
                        store.ScanSetContent(f.Id, f.Name,
                            content.Length > contentCap ? content[..contentCap] : content, vec);
                    }
                    catch (Exception ex) { Log.Write("scan store " + f.Name + ": " + ex.Message); }
                    // Counted even when extraction or storing failed, so the file is not retried
                    // within this batch.
                    IndexedThisSession++;
                    RaiseFileTouched(f.Name, f.Kind);
                }
                try
                {
                    var stats = store.ScanStats();
                    // Item5 of the stats tuple is passed as the remaining total.
                    progress?.Invoke(IndexedThisSession, stats.Item5);
                    RaisePulse(IndexedThisSession, stats.Item5);
                }
                catch { }
                // A short pause between batches yields to other work.
                await Task.Delay(50);
            }
            Log.Write("Awakening: background understanding pass done (" + IndexedThisSession + " this session).");
            }
            finally { _running = 0; }
        });
    }

    // --- Extraction (per kind) --------------------------------------------------

    static Task<string> ExtractAsync(Store.ScanFile f) => ExtractTextAsync(f.Path, f.Size);

    // Text files: first 8,000 characters. Images under 30 MB: OCR. PDFs under
    // 100 MB: the text layer up to pdfMaxChars, else OCR of the first page for
    // files under 25 MB. Audio: its tag line. Everything else: nothing.
    public static async Task<string> ExtractTextAsync(string path, long size, int pdfMaxChars = 200000)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (TextExts.Contains(ext))
        {
            var text = await File.ReadAllTextAsync(path);
            // Reads the whole file first, then keeps 8,000 characters.
            return text.Length > 8000 ? text[..8000] : text;
        }
        if (ImageExts.Contains(ext) && size < 30L * 1024 * 1024)
        {
            var (ocr, _) = await OcrService.ReadWithBoxesAsync(path);
            return ocr;
        }
        if (ext == ".pdf" && size < 100L * 1024 * 1024)
        {
            var pdfResult = await PdfText.ReadAsync(path, pdfMaxChars);
            // A PDF with pages but no text returns empty rather than falling to OCR; OCR runs only
            // when zero pages were read.
            if (pdfResult.Text.Length > 0 || pdfResult.Pages > 0) return pdfResult.Text;
            // No text layer: read the first page as a picture instead.
            return size < 25L * 1024 * 1024 ? await PdfFirstPageOcrAsync(path) : "";
        }
        if (AudioExts.Contains(ext))
        {
            return await AudioTagLineAsync(path);
        }
        return "";
    }

    // Renders the first page to a temporary PNG, OCRs it, and deletes the file.
    static async Task<string> PdfFirstPageOcrAsync(string path)
    {
        // Renders at 1400 for OCR; a null page means nothing to read.
        var page = await PdfPreview.RenderFirstPageAsync(path, 1400u);
        if (page == null) return "";
        var tmp = Path.Combine(Path.GetTempPath(), $"recall_scan_{Guid.NewGuid():N}.png");
        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(page));
            using (var fs = File.Create(tmp)) encoder.Save(fs);
            var (ocr, _) = await OcrService.ReadWithBoxesAsync(tmp);
            return ocr;
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    // Strips a leading track number ("03 - ", "1. ", "12) ") from a song title.
    public static string CleanSongTitle(string name) => Regex.Replace(name, @"^\s*\d+\s*[-._)\]]*\s*", "").Trim();

    public static async Task<string> AudioTagLineAsync(string path)
    {
        try
        {
            if (!VideoKit.Available) return "";
            var psi = new System.Diagnostics.ProcessStartInfo(VideoKit.FfprobePath)
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            foreach (var arg in new[] { "-v", "quiet", "-print_format", "json", "-show_format", path })
                psi.ArgumentList.Add(arg);
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return "";
            var json = await p.StandardOutput.ReadToEndAsync();
            // The 20-second limit applies only to waiting for exit, after stdout has already been
            // read to the end.
            await p.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("format", out var fmt) || !fmt.TryGetProperty("tags", out var tags)) return "";
            string? Tag(string k) => tags.TryGetProperty(k, out var v) ? v.GetString()?.Trim() : null;
            var artist = Tag("artist") ?? Tag("album_artist");
            var title = Tag("title");
            var album = Tag("album");
            var genre = Tag("genre");
            var date = Tag("date");
            // artist + title (the two that make a track findable by name).
            var who = new List<string>();
            // Artist and title join as "Artist — Title"; with one missing, the other stands alone.
            if (!string.IsNullOrWhiteSpace(artist) && !string.IsNullOrWhiteSpace(title)) who.Add($"{artist} — {title}");
            else if (!string.IsNullOrWhiteSpace(title)) who.Add(title!);
            else if (!string.IsNullOrWhiteSpace(artist)) who.Add(artist!);
            if (!string.IsNullOrWhiteSpace(album)) who.Add(album!);
            if (!string.IsNullOrWhiteSpace(genre)) who.Add(genre!);
            if (!string.IsNullOrWhiteSpace(date)) who.Add(date!);
            // An example: "🎵 A — B · Album · Rock · 2001".
            return who.Count == 0 ? "" : "🎵 " + string.Join(" · ", who);
        }
        catch { return ""; }
    }

    // --- Find the thing (sub-index ask + embedding hits) ------------------------

    public static List<(Store.ScanFile Hit, double Score)> Search(Store store, EmbeddingService embed, string query, int topK = 12)
    {
        var scored = new Dictionary<long, (Store.ScanFile Hit, double Score)>();

        // Full-text hits: strong evidence from what the scan READ.
        foreach (var (f, fts) in store.ScanSearchFts(query, 30))
            scored[f.Id] = (f, 3 + fts);

        // Embedding hits at cosine 0.30 or above add to (or start) a file's score.
        if (embed.Available && embed.Embed(query) is { } qv)
            foreach (var (f, vec) in store.ScanVectors())
            {
                var cos = EmbeddingService.Similarity(qv, vec);
                if (cos < 0.30) continue;
                // A file found both ways sums both scores; e.g. fts 0.5 plus cosine 0.6 gives 3.5
                // + 1.2 = 4.7.
                scored[f.Id] = scored.TryGetValue(f.Id, out var prev)
                    ? (f, prev.Score + cos * 2)
                    : (f, cos * 2);
            }

        return scored.Values
            .OrderByDescending(v => v.Score)
            .Take(topK)
            .ToList();
    }
}
