using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace Recall;

public partial class MainWindow
{
private bool TryDevPicFill(string question)
{
    // dev:indexfilm — renders the intro film "Choose what ZalveMex remembers" (MakeIndexFilm).
    if (question.Trim().Equals("dev:indexfilm", StringComparison.OrdinalIgnoreCase))
    {
        _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
        if (_filming) { Status.Text = "🎬 A film is already rendering."; return true; }
        _filming = true;
        Status.Text = "🎬 Rendering the intro film…";
        MakeIndexFilm().ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            _filming = false;
            Log.Write("[film] → " + (t.IsCompletedSuccessfully ? t.Result : "failed: " + t.Exception?.GetBaseException().Message));
            Status.Text = t.IsCompletedSuccessfully ? "🎬 Intro film made — " + t.Result : "🎬 The intro film failed — see the log";
        }), TaskScheduler.FromCurrentSynchronizationContext());
        return true;
    }
    if (question.Trim().Equals("dev:twins merge", StringComparison.OrdinalIgnoreCase))
    {
        // _suppressRecall is set while the box is cleared, so clearing it doesn't start a recall
        // search for an empty box.
        _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
        Status.Text = "👯 Snapshot, then folding the old duplicate blocks into their newer blocks…";
        TwinMergeAsync().ContinueWith(t =>
        {
            if (t.IsFaulted) Log.Write("[twins] merge: " + t.Exception?.GetBaseException().Message);
            // This continuation runs on the UI context, and its status text is also posted through
            // the Dispatcher. t.Result is read only when the task completed successfully.
            Dispatcher.BeginInvoke(() => Status.Text = t.IsCompletedSuccessfully
                ? (t.Result.Stopped is { } hm ? "👯 NOT merged — " + hm + ". Nothing changed."
                    : $"👯 {t.Result.Merged} of {t.Result.Pairs} old duplicate block(s) merged into their newer blocks ({t.Result.Joined} chain spots handed over)" +
                      (t.Result.Failed > 0 ? $" — {t.Result.Failed} FAILED, left as they were (see the log)" : "") + " — a vault snapshot was taken first")
                : "👯 The merge stopped with an error — see the log");
        }, TaskScheduler.FromCurrentSynchronizationContext());
        return true;
    }
    if (question.Trim().Equals("dev:twins", StringComparison.OrdinalIgnoreCase))
    {
        _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
        Status.Text = "👯 Listing old blocks whose moved photo already has a newer block…";
        TwinReportAsync().ContinueWith(t =>
        {
            if (t.IsFaulted) Log.Write("[twins] " + t.Exception?.GetBaseException().Message);
            Dispatcher.BeginInvoke(() => Status.Text = t.IsCompletedSuccessfully
                ? $"👯 {t.Result.Pairs} old duplicate block(s) listed ({t.Result.WithMachine} carry something) — twins.html · nothing changed"
                : "👯 The list failed — see the log");
        }, TaskScheduler.Default);
        return true;
    }
    if (question.Trim().Equals("dev:refind", StringComparison.OrdinalIgnoreCase))
    {
        _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
        Status.Text = "🔗 Looking for files that moved…";
        RefindMovedFilesAsync().ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            Status.Text = $"🔗 {(t.IsCompletedSuccessfully ? t.Result : 0)} block(s) found their moved file (details in the log).";
            if (_slidOut) Reload(false);
        }), TaskScheduler.FromCurrentSynchronizationContext());
        return true;
    }
    // Any other text returns false, so the question goes on as an ordinary search.
    if (!question.Trim().Equals("dev:picfill", StringComparison.OrdinalIgnoreCase)) return false;
    _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
    Status.Text = "🖼 Drawing pictures for every file block that has none…";
    EveryPictureSweepAsync(retryAll: true);
    return true;
}
private bool TryDevPictureAudit(string question)
{
    // Every dev command in TryDevPicFill is checked first, so this method handles all of them.
    if (TryDevPicFill(question)) return true;
    if (!question.Trim().Equals("dev:picaudit", StringComparison.OrdinalIgnoreCase)) return false;
    _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
    Status.Text = "🖼 Counting which blocks show their picture…";
    PictureAuditAsync().ContinueWith(t => Dispatcher.BeginInvoke(() =>
        Status.Text = "🖼 " + (t.IsCompletedSuccessfully ? t.Result.Split('\n')[0].Trim() : "audit failed — see log")),
        TaskScheduler.Default);
    return true;
}

private void MoveSave_Click(object sender, RoutedEventArgs e)
{
    SettingsPopup.IsOpen = false;
    BackupVault(owner: this);
}
private void MoveRestore_Click(object sender, RoutedEventArgs e)
{
    SettingsPopup.IsOpen = false;
    RestoreVault(owner: this);
}
// A move file records every file path as it stood on the machine that made it. The paths about the OLD PC's
// own files are missing here, and a path ALREADY in the vault on this PC is never replaced, so a file such
// as ~/.claude/settings.json would otherwise keep pointing somewhere that does not exist on this machine.
// The restore wrote a flag in the data folder; this, done once at startup, takes the flag and re-points the
// paths that shipped from another home directory at this PC's. The flag is dropped only after reading it, so
// an interrupted rebase is finished on the next start instead of being lost.
private void RebaseAfterRestoreIfNeeded()
{
    try
    {
        string flag = Path.Combine(_store.DataDir, "restored-from-move-file.flag");
        if (!File.Exists(flag)) return;
        var (pics, files) = _store.RebaseVaultPaths();
        // The flag is deleted only after RebaseVaultPaths returns. If that call throws, the flag
        // stays and the rebase runs again at the next start.
        File.Delete(flag);
        Log.Write($"[move] vault restored from a move file: {pics} picture path(s) and {files} imported-file path(s) re-pointed at this PC");
    }
    catch (Exception ex) { Log.Write("[move] re-pointing paths after a restore: " + ex.Message); }
}
// ---- Export ----------------------------------------------------------------
private static bool ExportSkipsChain(string title)
{
    return title == "⏰ Reminders" || title == HelpChainTitle || title == LegacyHelpChainTitle || title == MusicListsChain
        // every named bubble's saved search and order is this PC's UI state, not someone's data: a restored
        // collection starts as "All" and decides its own order. (Music and Chain Library pre-date that rule.)
        || title == "🔌 MCP Services" || title == PlaylistLibraryChain || title == "🖼 All Images Found" || title == "📄 All Documents Found"
        || title == "🗣 Voices" || title == "🎨 Styles" || title == "🤖 AI Models" || title == "🎭 Faces" || title == "🛠️ Skills"
        // A scratch chain (the test chains and every zz batch) is nobody's data.
        || title.StartsWith("🧪", StringComparison.Ordinal)                            // the test bubble (never shipped anyway)
        || title.StartsWith("zz ", StringComparison.OrdinalIgnoreCase);                // a scratch batch, global actions included
}

private async void ExportEverything_Click(object sender, RoutedEventArgs e)
{
    // The same button both starts and stops an export. While an export is running, a click only
    // signals cancellation, and the run itself resets the button in its finally block.
    if (_exportCts != null) { _exportCts.Cancel(); Status.Text = "📦 Stopping the export…"; return; }
    var dlg = new OpenFolderDialog { Title = "Pick where the export goes — a folder, an external drive, a USB stick" };
    if (dlg.ShowDialog(this) != true) return;
    string root = Path.Combine(dlg.FolderName, $"ZalveMex export {DateTime.Now:yyyy-MM-dd}");
    // Never writes into an earlier export folder. A second export on the same day goes to "… (2)",
    // then "… (3)", and so on.
    for (int n = 2; Directory.Exists(root); n++) root = Path.Combine(dlg.FolderName, $"ZalveMex export {DateTime.Now:yyyy-MM-dd} ({n})");
    // These values are read here on the UI thread, so the background export never touches the
    // store through _store.
    string filesDir = _store.FilesDir; string version = Pulse.Version;
    _exportCts = new CancellationTokenSource(); var ct = _exportCts.Token;
    ExportAllBtn.Content = "■ STOP EXPORT";
    Status.Text = "📦 Exporting your chains…";
    Log.Write("[export] started → " + root);
    ExportTotals totals;
    try
    {
        // Progress is posted with BeginInvoke, so the export thread never waits for the UI to
        // catch up.
        totals = await Task.Run(() => ExportAll(root, filesDir, version, ct, (i, n, name) =>
            Dispatcher.BeginInvoke(() => Status.Text = $"📦 Exporting {i} of {n}: {name}")));
    }
    catch (Exception ex)
    {
        Log.Write("[export] failed: " + ex.Message);
        Status.Text = "📦 The export stopped: " + ex.Message;
        return;
    }
    finally { _exportCts = null; ExportAllBtn.Content = "📦 EXPORT EVERYTHING…"; }
    string notCopied = totals.NotCopied > 0 ? $" {totals.NotCopied:N0} of your own files are listed with their paths, not copied." : "";
    string failNote = totals.Failed > 0 ? $" {totals.Failed:N0} item(s) could not be written; the log names them." : "";
    Status.Text = (totals.Stopped ? "📦 Export stopped part-way: " : "📦 Export done: ")
        + $"{totals.Chains:N0} chain(s), {totals.Blocks:N0} item(s) — {totals.Pictures:N0} picture(s), {totals.Files:N0} file(s), {totals.Links:N0} link(s), {totals.Notes:N0} note(s).{notCopied}{failNote}";
    Log.Write($"[export] {(totals.Stopped ? "stopped" : "done")}: {totals.Chains} chain(s), {totals.Blocks} item(s), {totals.Pictures} picture(s), {totals.Files} file(s), {totals.Links} link(s), {totals.Notes} note(s), {totals.NotCopied} not copied, {totals.Failed} failed, {totals.Ms:N0} ms → {root}");
    try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + root + "\"") { UseShellExecute = true }); } catch { }
}

private static ExportTotals ExportAll(string root, string filesDir, string version, CancellationToken ct, Action<int, int, string> progress)
{
    var sw = Stopwatch.StartNew();
    var t = new ExportTotals();
    var chains = BgStore.Use(s => s.GetFileableChains()).Where(c => !ExportSkipsChain(c.Title)).ToList();
    Directory.CreateDirectory(root);
    int di = 0;
    foreach (var chain in chains)
    {
        // Cancelling is checked between chains and between items, so an item already being written
        // always finishes. What has been exported so far stays on disk, and README.txt marks the
        // export as stopped.
        if (ct.IsCancellationRequested) { t.Stopped = true; break; }
        di++;
        var blocks = BgStore.Use(s => s.GetBlocks(chain.Id)).Where(b => !Block.IsMachinery(b.Proc)).ToList();
        // A chain holding only machinery blocks is skipped. It still uses up a progress number, so
        // the reported "i of n" can jump.
        if (blocks.Count == 0) continue;
        progress(di, chains.Count, chain.Title);
        string groupDir = chain.Kind == ChainKind.Day ? "Days" : "Chains";
        string cDir = Path.Combine(root, groupDir, ExportName(chain.Title, 70));
        // A second chain with the same title gets " (2)", " (3)" and so on. The base is cut to 64
        // characters here rather than 70, which leaves room for the suffix.
        for (int n = 2; Directory.Exists(cDir); n++) cDir = Path.Combine(root, groupDir, ExportName(chain.Title, 64) + $" ({n})");
        Directory.CreateDirectory(cDir);
        var index = new StringBuilder();
        var words = new StringBuilder();
        index.AppendLine(chain.Title).AppendLine($"{blocks.Count} item(s) · exported {DateTime.Now:yyyy-MM-dd HH:mm} by ZalveMex {version}").AppendLine();
        int n2 = 0;
        foreach (var b in blocks)
        {
            if (ct.IsCancellationRequested) { t.Stopped = true; break; }
            n2++; t.Blocks++;
            string stem = $"{n2:000} - {ExportName(string.IsNullOrWhiteSpace(b.Title) ? b.AppName : b.Title, 70)}";
            var done = new List<string>();
            try
            {
                string target = b.Target;
                string? linkUrl = Parcel.SafeWebUrl(target);
                bool fileWritten = false;
                if (linkUrl == null && !string.IsNullOrWhiteSpace(target) && File.Exists(target))
                {
                    // Only files inside the vault's own files folder are copied. A target anywhere
                    // else is the owner's own file, so its path is listed in the index and it is
                    // not duplicated.
                    if (target.StartsWith(filesDir, StringComparison.OrdinalIgnoreCase))
                    {
                        // A file ZalveMex copied in comes out whole, under a name the owner can
                        // read. Copied, not moved: the vault has to keep working.
                        string cn = ExportFile(stem, Path.GetExtension(target));
                        // FileShare.ReadWrite | FileShare.Delete lets the copy run while the app
                        // still has the file open or is replacing it.
                        using (var src = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var dst = File.Create(Path.Combine(cDir, cn))) src.CopyTo(dst);
                        done.Add(cn); t.Files++; fileWritten = true;
                    }
                    else { done.Add("your own file, not copied: " + target); t.NotCopied++; }
                }
                string? shot = b.ScreenshotPath;
                bool thumbOnly = shot != null && Path.GetFileName(shot).StartsWith("thumb_", StringComparison.OrdinalIgnoreCase);
                // An item still on its own thumbnail has nothing full-size to add, and the copy
                // already shipped (or points at) IS the owner's file — so take the thumbnail only
                // when there is no attachment to carry instead, never a second copy beside it.
                if (!string.IsNullOrEmpty(shot) && File.Exists(shot) && !(thumbOnly && (fileWritten || done.Count > 0)))
                {
                    var bytes = ShotCrypto.DecryptFile(shot);
                    if (bytes != null && bytes.Length > 0)
                    {
                        string ext2 = ImageExt(bytes);
                        string pn = ExportFile(stem, ext2);
                        // A copied file and its picture can resolve to the same name. For example,
                        // "003 - x" with ".png" gives "003 - x.png" for both, so the picture
                        // becomes "003 - x (picture).png" and does not overwrite the file.
                        if (done.Contains(pn)) pn = pn[..^ext2.Length] + " (picture)" + ext2;
                        File.WriteAllBytes(Path.Combine(cDir, pn), bytes); done.Add(pn); t.Pictures++;
                    }
                }
                if (linkUrl != null)
                {
                    string uname = stem + ".url";
                    File.WriteAllText(Path.Combine(cDir, uname), "[InternetShortcut]\r\nURL=" + linkUrl + "\r\n");
                    done.Add(uname + "  (" + linkUrl + ")"); t.Links++;
                }
                string text = WordsOf(b.OcrText);
                // Words become a note file only when the item produced nothing else. Otherwise
                // they go into _words.txt, capped at HandoffTotalChars and followed by " …".
                if (done.Count == 0 && text.Length > 0)
                {
                    string tn = stem + ".txt";
                    File.WriteAllText(Path.Combine(cDir, tn), text, Encoding.UTF8);
                    done.Add(tn); t.Notes++;
                }
                else if (text.Length > 0)
                    words.AppendLine($"=== {n2:000} · {b.Title} ===").AppendLine(text.Length > HandoffTotalChars ? text[..HandoffTotalChars] + " …" : text).AppendLine();
            }
            catch (IOException io) when ((io.HResult & 0xFFFF) == 39 || (io.HResult & 0xFFFF) == 112)
            {
                throw new IOException("the destination is full");
            }
            catch (Exception ex) { t.Failed++; done.Add("COULD NOT BE WRITTEN: " + ex.Message); Log.Write($"[export] block {b.Id} \"{b.Title}\": {ex.Message}"); }
            index.AppendLine($"{n2:000}  {b.Title}").AppendLine($"     {b.AppName} · {b.CreatedLocal:yyyy-MM-dd HH:mm}").AppendLine("     " + (done.Count > 0 ? string.Join("\r\n     ", done) : "(nothing to write: no picture, file, link or words)")).AppendLine();
        }
        File.WriteAllText(Path.Combine(cDir, "_index.txt"), index.ToString(), Encoding.UTF8);
        if (words.Length > 0) File.WriteAllText(Path.Combine(cDir, "_words.txt"), words.ToString(), Encoding.UTF8);
        t.Chains++;
    }
    File.WriteAllText(Path.Combine(root, "README.txt"),
        $"ZalveMex export · {DateTime.Now:yyyy-MM-dd HH:mm} · ZalveMex {version}\r\n\r\n" +
        "Every chain is a folder. Days\\ holds the day chains, Chains\\ holds the chains you named.\r\n" +
        "Inside each folder the items are numbered in the chain's own order:\r\n" +
        "  • pictures ZalveMex took are ordinary .png or .jpg files;\r\n" +
        "  • files you imported are copied as they were;\r\n" +
        "  • a link is a .url shortcut (double-click opens it in your browser);\r\n" +
        "  • a note is a .txt file;\r\n" +
        "  • _index.txt lists everything in the chain, and _words.txt holds the words ZalveMex read from each item.\r\n" +
        "Files ZalveMex only pointed to (in your own folders: documents, music, films) were not copied; _index.txt gives their paths.\r\n" +
        $"None of this needs ZalveMex to open.\r\n\r\n{t.Chains} chain(s), {t.Blocks} item(s): {t.Pictures} picture(s), {t.Files} file(s), {t.Links} link(s), {t.Notes} note(s); {t.NotCopied} not copied; {t.Failed} could not be written.{(t.Stopped ? "\r\nThis export was stopped before it finished.\r\n" : "\r\n")}", Encoding.UTF8);
    t.Ms = sw.ElapsedMilliseconds;
    return t;
}

// Words ZalveMex read from a block: everything before its signage line.
private static string WordsOf(string ocr)
{
    if (string.IsNullOrWhiteSpace(ocr)) return "";
    // The signage line begins at the first " 🏷". Only the text before it counts as the block's
    // words.
    int cut = ocr.IndexOf(" 🏷", StringComparison.Ordinal);
    return (cut >= 0 ? ocr[..cut] : ocr).Trim();
}

// A name people can keep: no control characters, never beyond Windows' limit, never a trailing dot.
private static string ExportName(string name, int max)
{
    // Line breaks become spaces, and leading or trailing spaces and dots are removed, because
    // Windows won't keep a name that ends with a dot. An empty result becomes "untitled".
    string s = SanitizeFileName((name ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim()).Trim(' ', '.');
    if (s.Length > max) s = s[..max].Trim(' ', '.');
    return s.Length > 0 ? s : "untitled";
}
// "x.pdf" + ".pdf" is already namable — never "x.pdf.pdf".
private static string ExportFile(string stem, string ext)
{
    return ext.Length > 1 && stem.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? stem : stem + ext;
}

// The bytes ZalveMex took are whatever they were; a screenshot failed this test and handed the
// owner a file Windows would not open, so say what it is. No magic number means PNG: that is
// what captures have always been.
private static string ImageExt(byte[] b)
{
    // Recognises the saved bytes by their opening signature, so a picture is exported under an
    // extension that matches what it really is. The length checks keep every index inside the
    // array. Anything unrecognised falls through to ".png".
    if (b.Length > 3 && b[0] == 0x89 && b[1] == 0x50) return ".png";
    if (b.Length > 2 && b[0] == 0xFF && b[1] == 0xD8) return ".jpg";
    if (b.Length > 3 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return ".gif";
    // WebP carries its tag at offsets 8 to 11, after a leading header, so this needs at least
    // twelve bytes.
    if (b.Length > 11 && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return ".webp";
    if (b.Length > 1 && b[0] == 0x42 && b[1] == 0x4D) return ".bmp";
    return ".png";
}

// ------------------------- favourite-me nudge (non-invasive) -------------------------


private void RecordChainOpen(long chainId)
{
    if (_tour != null) return;                     // tour visits aren't the owner's real usage
    try
    {
        // One per chain-open episode: a bubble that refreshes itself open is still
        // one episode, not several.
        string key = $"favnudge:opens:{chainId}";
        long nowMin = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMinutes;
        // Entries that can't be parsed, or aren't positive, are dropped here, so one bad value
        // can't block recording.
        var list = (_store.GetSetting(key) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, out var v) ? v : 0L).Where(v => v > 0).ToList();
        // Opens less than 2 minutes after the newest recorded one count as the same episode. For
        // example, opens at minutes 1000 and 1001 are recorded once.
        if (list.Count > 0 && nowMin - list[0] < 2) return;   // this episode already counted
        list.Insert(0, nowMin);
        // Only the newest 40 opens are kept, newest first, which keeps the setting short.
        if (list.Count > 40) list.RemoveRange(40, list.Count - 40);
        _store.SetSetting(key, string.Join(",", list));
    }
    catch (Exception ex) { Log.Write("RecordChainOpen: " + ex.Message); }
}

private int RecentOpens(long chainId)
{
    // Counts only the opens from the last 14 days. The timestamps are minutes since the Unix
    // epoch, matching RecordChainOpen.
    long since = (long)(DateTime.UtcNow.AddDays(-14) - DateTime.UnixEpoch).TotalMinutes;
    return (_store.GetSetting($"favnudge:opens:{chainId}") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Count(s => long.TryParse(s, out var v) && v >= since);
}

private void ScheduleFavNudge(long chainId, bool force = false)
{
    // Starting a new timer replaces any pending one, so only the most recently opened chain can be
    // nudged.
    _favNudgeTimer?.Stop();
    _favNudgeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(force ? SeamDwellMs : 1600) };
    // The timer is stopped on its first tick, so it fires once. A failure is logged and never
    // reaches the dispatcher.
    _favNudgeTimer.Tick += (_, _) => { _favNudgeTimer.Stop(); try { MaybeNudgeFavourite(chainId, force); } catch (Exception ex) { Log.Write("fav nudge: " + ex.Message); } };
    _favNudgeTimer.Start();
}

private void MaybeNudgeFavourite(long chainId, bool force)
{
    if (_tour != null) return;                     // no popups over the bubble being shown in the tour
    if (_favNudge != null || chainId <= 0 || _favs.Contains(chainId)) return;
    if (!_slidOut) return;                         // only when LinkView is open — never invade the normal run
    if (_showText != null || _invite != null) return;   // a nudge is already asking something
    var c = _store.GetChain(chainId);
    // Day, parked-day and reminder chains are never offered as favourites.
    if (c == null || c.Kind is ChainKind.Day or ChainKind.DayParked or ChainKind.Reminders) return;
    if (!force)
    {
        // The owner's standing "no" for this bubble — kept three times as long
        // as the first, and renewable by one real click on it (SweepMemory).
        if (DateTime.TryParse(_store.GetSetting($"favnudge:no:{chainId}"), out var noUntil) && noUntil > DateTime.UtcNow) return;
        // The 24-hour gap applies across all chains, because lastAsk is a single setting. A forced
        // nudge skips this check and still moves lastAsk forward.
        if (DateTime.TryParse(_store.GetSetting("favnudge:lastAsk"), out var last) && (DateTime.UtcNow - last).TotalHours < 24) return;   // once a day, across all chains
        // A chain needs at least 6 counted opens in the last 14 days before it is offered.
        if (RecentOpens(chainId) < 6) return;      // not very interested in this bubble yet
    }
    // lastAsk is written before the nudge is shown, so a failure while showing it still counts as
    // today's ask.
    _store.SetSetting("favnudge:lastAsk", DateTime.UtcNow.ToString("o"));
    ShowFavNudge(c);
}
}
