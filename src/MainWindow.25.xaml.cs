/*
 * Receives shared parcels of blocks through links, reads PDF text in the background, and files
 * chat batches posted from a phone. OpenParcelAsync does the main work: it peeks at the manifest,
 * shows the offer card, checks temp space, then downloads and unpacks the zip off the UI thread.
 * It then builds a topic chain from what it unpacked and reports a ParcelOutcome. A busy flag and
 * a queue make parcels open one at a time, and StartParcels and TakeParcelDrops feed it links from
 * launch and from other processes. The PDF jobs run on the thread pool and write through the
 * store, and ApiPhoneChat files messages on one chain per conversation, one filing per day.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.IO.Compression;
using System.Globalization;
using System.Speech.Synthesis;
using WinForms = System.Windows.Forms;

namespace Recall;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Returns false only when the manifest can't be peeked; every other path returns true,
    /// including declines, low space, save failures and the outer catch. The optional outcome
    /// callback is how a caller tells those apart.
    /// </summary>
    internal async System.Threading.Tasks.Task<bool> OpenParcelAsync(Parcel.Link link, bool devAccept = false, string? viaMail = null, bool direct = false, Action<ParcelOutcome>? outcome = null)
    {
        // A direct open that finds another parcel opening is not queued; it reports Busy so its
        // caller can offer it again later.
        if (_parcelBusy && direct)
        {
            outcome?.Invoke(ParcelOutcome.Busy);
            return true;
        }
        if (_parcelBusy)
        {
            // Only the link is queued, so a queued parcel later opens with the default options: no
            // devAccept, no mail route, not direct and no outcome callback.
            _parcelQueue.Enqueue(link);
            Status.Text = "📨 Another parcel is opening — this one is next.";
            return true;
        }
        // The flag is set before the first await, so several calls made in one synchronous loop
        // (as in TakeParcelDrops) queue behind this one instead of running side by side.
        _parcelBusy = true;
        string? zip = null;
        try
        {
            Parcel.Manifest man;
            if (!_slidOut) SlideOut(null, false);
            Status.Text = "📨 Opening the parcel…";
            try
            {
                man = await Parcel.PeekAsync(link);
            }
            catch (Exception ex)
            {
                Status.Text = "📨 " + ex.Message;
                Log.Write($"[parcel] open {link.Id}: {ex.Message}");
                // Network failures and timeouts count as worth retrying; any other peek error
                // (such as a bad manifest) marks the parcel as one that can't be opened.
                outcome?.Invoke(ex is HttpRequestException or TaskCanceledException
                    ? ParcelOutcome.Retry : ParcelOutcome.Unopenable);
                return false;
            }
            var by = man.From.Length > 0 ? man.From : "Someone";
            var route = viaMail != null ? viaMail + " 🔒" : "a link 🔒 (the name is as the sender typed it)";
            var offer = new ShareOfferWindow(by, man.Title, man.Count, man.Bytes, route) { Owner = this };
            try { CaptureSound.Play(); } catch { }
            if (devAccept) Log.Write("[parcel] dev: accepted without the card");
            else offer.ShowDialog();
            // The card sets Accepted, so declining means closing it without accepting; devAccept
            // skips the card entirely.
            if (!devAccept && !offer.Accepted)
            {
                // A parcel sent straight to the call sign is deleted on decline. A link parcel is
                // left on the server so the same link can be opened again.
                if (direct) { await Parcel.DeleteAsync(link); Status.Text = $"📨 Declined “{man.Title}” — it's been deleted.";
                    Log.Write($"[parcel] declined {link.Id} \"{man.Title}\" from {man.From} (sent to the call sign — deleted)"); outcome?.Invoke(ParcelOutcome.Declined);
                }
                else { Status.Text = $"📨 Declined “{man.Title}” — the link keeps working for 14 days if you change your mind."; Log.Write($"[parcel] declined {link.Id} \"{man.Title}\" from {man.From}"); outcome?.Invoke(ParcelOutcome.Declined); }
                return true;
            }
            // The temp folder needs the zip plus what it unpacks into, with room on top.
            var free = Parcel.TempFreeBytes();
            // The check needs room for the zip and its unpacked contents, plus ShareFileCap as
            // margin. For example, a 500 MB parcel needs 1,000 MB plus that cap. A reading of zero
            // or below skips the check and the download goes ahead.
            if (free > 0 && free < man.Bytes * 2 + ShareFileCap)
            {
                Status.Text = direct ? $"📨 “{man.Title}” needs about {man.Bytes * 2 / 1048576:N0} MB free and this PC has {free / 1048576:N0} MB — make room; ZalveMex offers it again in 30 minutes."
                    : $"📨 “{man.Title}” needs about {man.Bytes * 2 / 1048576:N0} MB free and this PC has {free / 1048576:N0} MB — make room and open the link again (it still works).";
                outcome?.Invoke(ParcelOutcome.Retry);
                return true;
            }
            // Progress arrives off the UI thread, so each status update is marshalled through the
            // dispatcher; the download can't be cancelled.
            zip = await Parcel.DownloadAsync(link, man, (f, s) => Dispatcher.BeginInvoke(() => Status.Text = $"📨 “{man.Title}” — {s}"), CancellationToken.None);
            var made = new List<Block>();
            int failed = 0;
            // The folders and the sender name are copied into locals so the worker lambda below
            // doesn't touch the window or the store.
            string filesDir = _store.FilesDir, shotsDir = _store.ShotsDir;
            string from = man.From.Length > 0 ? man.From : "a ZalveMex user", zipPath = zip;
            // One caught file can't claim the whole parcel.
            (made, failed) = await Task.Run(() =>
            {
                var made = new List<Block>(); int failed = 0;
                using var za = ZipFile.OpenRead(zipPath);
                foreach (var (it, ent, png) in Parcel.Unpack(za))
                {
                    // A block whose URL passes SafeWebUrl keeps it as its target. Only when there
                    // is none does a packed file get extracted, provided the entry and a file name
                    // exist.
                    var target = Parcel.SafeWebUrl(it.Url);
                    if (target == null && ent != null && !string.IsNullOrEmpty(it.FileName))
                    {
                        try
                        {
                            // Each file gets a fresh GUID folder, so two received files with the
                            // same name never collide and ExtractToFile never meets an existing
                            // file.
                            var dir = Path.Combine(filesDir, Guid.NewGuid().ToString("N"));
                            Directory.CreateDirectory(dir);
                            // GetFileName keeps only the last part of the packed name, so folder
                            // parts in it can't place the file outside the new folder.
                            var fn = Path.GetFileName(it.FileName);
                            if (string.IsNullOrWhiteSpace(fn)) fn = "file";
                            target = Path.Combine(dir, fn);
                            ent.ExtractToFile(target);
                        }
                        catch (Exception ex) { Log.Write("[parcel] file save: " + ex.Message); target = null; failed++; }
                    }
                    string? thumb = null;
                    if (png != null)
                    {
                        // The picture goes on disk encrypted (ShotCrypto), like every other.
                        try
                        {
                            thumb = Path.Combine(shotsDir, $"thumb_{Guid.NewGuid():N}.png");
                            ShotCrypto.EncryptToFile(png, thumb);
                        }
                        catch (Exception ex) { Log.Write("[parcel] picture save: " + ex.Message); thumb = null; failed++; }
                    }
                    var btitle = it.Title.Length > 0 ? it.Title : "Received block";
                    // The note goes into the searchable text, so a block whose file stayed behind
                    // still says why.
                    var note = it.TooBig ? $"(file {it.FileName} was over 200 MB and stayed with {from})"
                        : it.Unreadable ? $"(file {it.FileName} couldn't be read on {from}'s computer and didn't come)" : "";
                    made.Add(new Block
                    {
                        Title = btitle,
                        AppName = it.App.Length > 0 ? it.App : "File",
                        Proc = "",
                        ExePath = null,
                        WindowTitle = it.WindowTitle,
                        Target = target,
                        ScreenshotPath = thumb,
                        OcrText = $"{btitle} {it.Ocr} {note} from {from}",
                        Hwnd = IntPtr.Zero,
                        CreatedUtc = it.CreatedUtc > DateTime.MinValue ? it.CreatedUtc : DateTime.UtcNow
                    });
                }
                return (made, failed);
            });
            // The extra suffix keeps a received chain apart from day chains and from chains that
            // already exist. For example, receiving "Recipes" when a "Recipes" chain exists gives
            // "Recipes · from " followed by the sender's name.
            var chainTitle = man.Title.Length > 0 ? man.Title : "Received chain";
            // A received chain never takes a day's name or the title of a chain that already exists — mark it out.
            if (DateTime.TryParseExact(ChainDisplayName(chainTitle).Trim(), DayTitleFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out _) || _store.FindChainByTitle(chainTitle) != null)
                chainTitle = chainTitle + " · from " + from;
            var chain = _store.CreateChain(chainTitle, ChainKind.Topic);
            foreach (var b in made) _store.AddBlock(b, chain.Id);
            BuildTopicBar();
            OpenSecondChain(chain.Id);
            // The remote copy is deleted only when every file and picture was saved. Otherwise it
            // stays so the whole parcel can be fetched again, and the blocks already filed are
            // kept.
            if (failed == 0)
            {
                await Parcel.DeleteAsync(link);
                outcome?.Invoke(ParcelOutcome.Received);
                Status.Text = $"📨 “{ChainDisplayName(chainTitle)}” from {from} — {made.Count} block{(made.Count == 1 ? "" : "s")} — is on your second stage." + (man.Note.Length > 0 ? $"  “{man.Note}”" : "");
            }
            else
            {
                Status.Text = $"📨 “{ChainDisplayName(chainTitle)}” arrived, but {failed} file{(failed == 1 ? "" : "s")} couldn't be saved (disk full? antivirus?). " + (direct ? "ZalveMex offers the whole parcel again in 30 minutes." : "The link still works for 14 days — open it again once that's sorted.");
                outcome?.Invoke(ParcelOutcome.Retry);
            }
            Log.Write($"[parcel] received {link.Id} \"{man.Title}\" from {man.From} → chain {chain.Id} ({made.Count} blocks, {failed} save failure(s))");
            return true;
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged in full but still return true with Retry, so a mail
            // caller does not fall back to offering the plain mail.
            Log.Write("[parcel] receive: " + ex);
            Status.Text = "📨 That parcel couldn't be opened — " + ex.Message;
            outcome?.Invoke(ParcelOutcome.Retry);
            return true;
        }
        finally
        {
            // The downloaded zip is removed on every path; a failed delete is ignored.
            try { if (zip != null && File.Exists(zip)) File.Delete(zip); } catch { }
            _parcelBusy = false;
            if (_parcelQueue.Count > 0)
            {
                var next = _parcelQueue.Dequeue();
                // The next queued link starts at Background priority, after the current call has
                // fully unwound.
                Dispatcher.BeginInvoke(() => OpenParcelAsync(next), DispatcherPriority.Background);
            }
        }
    }

    // A parcel in an email: if it can't be opened, the mail is offered as usual.
    private async Task OpenParcelFromMailAsync(Parcel.Link link, IncomingMail mail, string fromAddr)
    {
        // The plain mail is offered only when the parcel's manifest couldn't be peeked, since that
        // is the only path that returns false.
        if (!await OpenParcelAsync(link, viaMail: fromAddr)) OfferIncomingMailCore(mail, false);
    }

    /// <summary>
    /// The protocol registration and the temp sweep run on the thread pool and their results are
    /// not awaited. The one-shot timer then handles the launch parcel before any forwarded drops.
    /// </summary>
    private void StartParcels()
    {
        _ = Task.Run(RegisterParcelProtocol);
        _ = Task.Run(Parcel.SweepTemp);
        // The parcel that launched the app opens once it's settled, then whatever
        // other processes forwarded.
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            // The pending parcel is cleared as it is taken, so it opens once even if this runs
            // again.
            var p = App.PendingParcel; App.PendingParcel = null;
            if (p != null) OpenParcelAsync(p);
            TakeParcelDrops();
        };
        t.Start();
    }

    /// <summary>zalvemex:// → this exe, on every start (cheap, and keeps the command honest if the app moved).</summary>
    private static void RegisterParcelProtocol()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            // Windows passes the clicked link in place of %1; the quotes keep paths with spaces
            // intact.
            var cmd = "\"" + exe + "\" \"%1\"";
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\zalvemex");
            using var c = k.CreateSubKey(@"shell\open\command");
            // If the stored command already matches this exe, nothing is rewritten.
            if (c.GetValue("") as string == cmd) return;
            k.SetValue("", "URL:ZalveMex parcel");
            // The empty "URL Protocol" value is what marks the key as a URL scheme for Windows.
            k.SetValue("URL Protocol", "");
            using (var ic = k.CreateSubKey("DefaultIcon")) ic.SetValue("", "\"" + exe + "\",0");
            c.SetValue("", cmd);
            Log.Write("[parcel] zalvemex:// links now open in " + exe);
        }
        catch (Exception ex) { Log.Write("[parcel] protocol: " + ex.Message); }
    }

    // Dev upload: packing and upload with no email — the result is a link for the
    // chain's blocks.
    private string ParcelDevUpload(long chainId, int max)
    {
        // The chain's first max blocks in order are taken; null results and blocks whose Proc
        // counts as machinery are then dropped.
        var blocks = _store.GetChainOrder(chainId).Take(max).ToList();
        var list = _store.GetBlocksByIds(blocks).Where(b => b != null && !Block.IsMachinery(b!.Proc)).ToList();
        if (list.Count == 0) return "📨 That chain has no blocks to send.";
        var title = _store.GetChain(chainId)?.Title ?? "Test parcel";
        // The upload runs in the background while the method returns the packing message at once.
        _ = Task.Run(async () =>
        {
            string? url = null; string? err = null;
            try
            {
                var r = await Parcel.UploadAsListedAsync(list, title, _store, CancellationToken.None);
                url = r.Url; var failed = r.Items.Count(i => !i.ReadOk);
                // Dropped counts blocks left out to keep under the size cap; the log notes that
                // the newest were kept.
                if (r.Dropped > 0) Log.Write($"[parcel] dev upload carried {list.Count - r.Dropped} of {list.Count} blocks — {r.Dropped} didn't fit under the size cap (newest kept)");
                Log.Write($"[parcel] dev upload — {r.Items.Count} blocks, {r.Zip.Length} bytes, {failed} unreadable → {url}");
            }
            catch (Exception ex)
            {
                err = ex.Message;
                Log.Write("[parcel] dev upload failed: " + ex);
            }
            var copied = url != null;
            // The clipboard and status are set on the UI thread, since WPF's clipboard needs it.
            Dispatcher.Invoke(() =>
            {
                if (copied) System.Windows.Clipboard.SetText(url!);
                // A link containing "/h/" is reported as placed on the hub rather than simply
                // uploaded.
                Status.Text = copied ? $"📨 “{ChainDisplayName(title)}” — {(url!.Contains("/h/") ? "on your hub" : "uploaded")}, link copied" : "📨 Upload failed — " + (err ?? " (is the network up?)");
            });
        });
        return $"📨 Packing and uploading {list.Count} block(s) of \"{ChainDisplayName(title)}\" (no email)…";
    }

    /// <summary>Opens the parcel links that other processes left in the drop file,
    /// one per line.</summary>
    internal void TakeParcelDrops()
    {
        try
        {
            var path = App.ParcelDropPath;
            if (!File.Exists(path)) return;
            // The file is read whole and then deleted, and lines that TryParse rejects are
            // skipped.
            var lines = File.ReadAllLines(path);
            File.Delete(path);
            foreach (var line in lines)
            {
                var link = Parcel.TryParse(line);
                if (link != null) OpenParcelAsync(link);
            }
        }
        catch (Exception ex) { Log.Write("[parcel] drops: " + ex.Message); }
    }

    // ── Whole-document catch-up ────────────────────────────────
    // The PDFs queued for it are re-read across every page, one at a time: it
    // waits while media is busy and goes slower while the PC is in use.
    private void StartPdfFullBackfill()
    {
        // Interlocked.Exchange lets only one catch-up run at a time; the flag is cleared in the
        // finally below.
        if (Interlocked.Exchange(ref _pdfFullRunning, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            int done = 0, withText = 0, missing = 0, left = -1; long chars = 0, ms = 0;
            try
            {
                // The pass waits 45 seconds after starting, and then uses its own Store instance,
                // which is disposed when the pass ends.
                await Task.Delay(TimeSpan.FromSeconds(45));
                using var bg = new Store();
                bg.PdfBackfillBegin();
                var queue = bg.PdfBackfillBatch(200_000);
                // Check each drive once, so a missing disk isn't probed once per file.
                var driveUp = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (var (blockId, path, title, size) in queue)
                {
                    if (done >= LibEmbedBudget) break;
                    var root = Path.GetPathRoot(path) ?? "";
                    // Each drive root is probed once and cached. An empty root counts as down, so
                    // every file on an absent drive is counted missing without touching the disk.
                    if (!driveUp.TryGetValue(root, out var up)) driveUp[root] = up = root.Length > 0 && Directory.Exists(root);
                    // A missing file gets no text stored at all, unlike a file that fails to read.
                    if (!up || !File.Exists(path)) { missing++; continue; }
                    while (App.MediaBusy) await Task.Delay(500);
                    string text = "";
                    try
                    {
                        // Past 100 MB a file is not read.
                        if (size < 100L * 1024 * 1024)
                        {
                            var r = await PdfText.ReadAsync(path);
                            text = r.Text; ms += r.Ms;
                            if (r.Ms > 2500) Log.Write($"[pdf] slow read: \"{title}\" — {r.Pages} page(s), {r.OcrPages} by OCR, {r.Text.Length:N0} characters in {r.Ms:N0} ms");
                        }
                    }
                    catch (Exception ex) { Log.Write("[pdf] catch-up read \"" + title + "\": " + ex.Message); }
                    try { bg.ScanSetPdfText(blockId, title, text); }
                    catch (Exception ex) { Log.Write("[pdf] catch-up store \"" + title + "\": " + ex.Message); break; }
                    done++; if (text.Length > 0) { withText++; chars += text.Length; }
                    // If the user was active within the last 25 seconds, each file is followed by
                    // a one-second pause instead of 120 ms.
                    await Task.Delay(Interop.IdleSeconds() < 25 ? 1000 : 120);
                }
                // The count left ignores files that were read and files found missing. For
                // example, 500 queued with the budget stopping at 300 done and 20 missing leaves
                // 180.
                left = Math.Max(0, queue.Count - done - missing);
            }
            catch (Exception ex) { Log.Write("[pdf] catch-up stopped: " + ex.Message); }
            finally
            {
                if (done > 0) Log.Write($"[pdf] whole-document catch-up: {done} PDF(s) re-read ({withText} with text, {chars:N0} characters, {ms:N0} ms reading)"
                    + (missing > 0 ? $"; {missing} whose file is not on this PC right now stay queued" : "")
                    + (left > 0 ? $" — {left} left for the next launch" : " — all caught up"));
                else if (missing > 0) Log.Write($"[pdf] whole-document catch-up: nothing to read; {missing} PDF(s) whose file is not on this PC right now stay queued");
                _pdfFullRunning = 0;
            }
        });
    }

    /// <summary>An imported PDF: read every page, and where the block's stored text
    /// is shorter, put the whole document in its place (the tag at the end stays).</summary>
    private void ReadImportedPdfInBackground(Block block, string? dest)
    {
        // Only destinations ending in .pdf with a saved block id (above zero) are read.
        if (string.IsNullOrEmpty(dest) || !dest.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
        var blockId = block.Id;
        if (blockId <= 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var r = await PdfText.ReadAsync(dest!);
                // Reads shorter than 20 characters are ignored.
                if (r.Text.Length < 20) return;
                await Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        // The block is fetched again on the UI thread, since its text may have
                        // changed during the read.
                        var fresh = _store.GetBlock(blockId);
                        if (fresh == null) return;
                        var t = fresh.OcrText ?? "";
                        // Everything from the first " 🏷" on is treated as the tag and kept as it
                        // is.
                        int ti = t.IndexOf(" 🏷", StringComparison.Ordinal);
                        var core = ti >= 0 ? t[..ti] : t;
                        var tag = ti >= 0 ? t[ti..] : "";
                        if (core.Length >= r.Text.Length) return;   // the stored text already had more
                        var firstLine = core.Split('\n')[0].Trim();
                        // A short first line (1 to 199 characters) of the old text stays on top as
                        // a heading. For example, "Invoice\nfew words 🏷 work" followed by a
                        // 5,000-character read becomes "Invoice\n", then the full text, then " 🏷
                        // work".
                        _store.UpdateOcr(blockId, (firstLine.Length > 0 && firstLine.Length < 200 ? firstLine + "\n" : "") + r.Text + tag);
                        Log.Write($"[pdf] imported \"{fresh.Title}\": {r.Pages} page(s) read ({r.OcrPages} by OCR), {r.Text.Length:N0} characters in {r.Ms:N0} ms");
                    }
                    catch (Exception ex) { Log.Write("[pdf] imported store: " + ex.Message); }
                }, DispatcherPriority.Normal);
            }
            catch (Exception ex) { Log.Write("[pdf] imported read: " + ex.Message); }
        });
    }

    // dev:pdftext <path>: read a PDF from the first page to the last and log the
    // result without filing anything.
    private void DevPdfText(string path)
    {
        // The flag is set only around the clear, so whatever checks it does not act on this
        // emptying of the box.
        _suppressRecall = true;
        RecallBox.Clear();
        _suppressRecall = false;
        if (!File.Exists(path)) { Log.Write("[dev] pdftext: no file at " + path); Status.Text = "dev:pdftext <path to a .pdf>"; return; }
        Status.Text = "📄 Reading " + Path.GetFileName(path) + "…";
        _ = Task.Run(async () =>
        {
            try
            {
                var r = await PdfText.ReadAsync(path);
                // The log gets the first and last 160 characters, with line breaks flattened to
                // spaces.
                var tail = r.Text.Length <= 160 ? r.Text : r.Text[^160..];
                Log.Write($"[dev] pdftext \"{Path.GetFileName(path)}\": {r.Pages} page(s) — {r.TextPages} from the text layer, {r.OcrPages} by OCR — {r.Text.Length:N0} characters in {r.Ms:N0} ms{(r.Truncated ? " (truncated)" : "")}");
                Log.Write("[dev] pdftext starts: " + (r.Text.Length > 160 ? r.Text[..160] : r.Text).Replace('\n', ' '));
                Log.Write("[dev] pdftext ends: " + tail.Replace('\n', ' '));
                await Dispatcher.BeginInvoke(() => Status.Text = $"📄 {r.Pages} page(s), {r.Text.Length:N0} characters in {r.Ms:N0} ms — see the log.");
            }
            catch (Exception ex) { Log.Write("[dev] pdftext failed: " + ex.Message); }
        });
    }

    // ── A phone chat ──────────
    // The phone posts a batch of chat messages here; they are filed on one chain
    // per conversation, day by day.

    private string ApiPhoneChat(string body)
    {
        List<PhoneChatMsg> msgs;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A body without a "msgs" array gives an empty list and an ok reply that adds nothing;
            // unparsable JSON gets an error reply instead.
            msgs = doc.RootElement.TryGetProperty("msgs", out var arr) && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray().Select(m => new PhoneChatMsg(
                    S(m, "app"), S(m, "thread"), S(m, "sender"), S(m, "dir"),
                    S(m, "text"), S(m, "time"),
                    m.TryGetProperty("seen", out var se) && se.TryGetInt64(out var s) ? s : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    S(m, "hash"))).ToList()
                : new List<PhoneChatMsg>();
        }
        catch (Exception ex) { Log.Write("[phone] chat: bad batch — " + ex.Message); return "{\"ok\":false,\"error\":\"bad json\"}"; }
        if (msgs.Count == 0) return "{\"ok\":true,\"added\":0}";
        int added = 0; var touched = new HashSet<long>();
        try
        {
            // Messages are grouped by app and thread, so each conversation is filed on its own
            // chain.
            foreach (var g in msgs.GroupBy(m => (m.App, m.Thread)))
            {
                var app0 = g.Key.App.Length > 0 ? g.Key.App : "Phone";
                // The same conversation keeps one chain for good: later talk carries the
                // same thread in 💬, so keep the earliest chain bearing its name.
                var tt = g.Key.Thread.Length > 0 ? g.Key.Thread : "Chat";
                // Thread names are cut to 60 characters before going into the title, so a longer
                // name always maps to the same cut title.
                if (tt.Length > 60) tt = tt[..60];
                var title = "💬 " + tt + " · " + app0;
                var cid = _store.GetOrCreateChainByTitle(title);
                // A chain id of zero or below means no chain, so that conversation is skipped.
                if (cid <= 0) continue;
                // Days come from the seen time in local time, so a conversation that crosses
                // midnight is filed as two days on the same chain.
                foreach (var day in g.GroupBy(m => DateTimeOffset.FromUnixTimeMilliseconds(m.Seen).LocalDateTime.Date))
                {
                    var n = FileChatDay(cid, app0, tt, day.Key, day.ToList());
                    if (n > 0) { added += n; touched.Add(cid); }
                }
                Log.Write($"[phone] 💬 {g.Count()} message(s) · {app0} · \"{tt}\" → chain {cid}");
            }
        }
        catch (Exception ex) { Log.Write("[phone] chat: " + ex.Message); return "{\"ok\":false,\"error\":\"store\"}"; }
        foreach (var c in touched) RefreshChainIfShown(c);
        if (added > 0) Status.Text = $"💬 {added} new message{(added == 1 ? "" : "s")} from your phone — filed in {touched.Count} conversation{(touched.Count == 1 ? "" : "s")}.";
        // The reply gives the number of messages added and chains touched, for example
        // {"ok":true,"added":3,"chains":1}.
        return JsonSerializer.Serialize(new { ok = true, added, chains = touched.Count });
    }
}
