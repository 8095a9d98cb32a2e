/*
 * Handles Enter and Escape in the recall box, treating the typed text as a command line before it
 * can become a search. Escape leaves an open Ask results scope, and while that scope is open Enter
 * sends the text to a follow-up ask inside it. Otherwise the text is tested in a fixed order:
 * first the Try* helpers, then a long run of dev: commands that take panel screenshots, inspect or
 * change the store, preview cards and windows, or flip settings. The first test that matches acts
 * and returns. Text that matches none falls through to a date range, two chain builders, a money
 * ledger for spending questions, and finally a plain search reload. Many tests are prefix matches,
 * so the order of the checks decides which branch wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using System.Windows.Threading;
using Recall;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // ── Search & Ask ──────────────────────────────────────────────────
        private void RecallAsk_KeyDown(object sender, KeyEventArgs e)
        {
            // Results are showing → Escape steps back out of them.
            if (_askScopeIds != null && e.Key == Key.Escape)
            {
                ExitAskResults(true);
                // Marked handled so the same Escape press does not bubble on to other handlers
                // after the results are gone.
                e.Handled = true;
                return;
            }
            // Every key except Enter passes through untouched, so ordinary typing never reaches
            // the command table below.
            if (e.Key != Key.Enter) return;
            string q = RecallBox.Text.Trim();
            // Text shorter than three characters after trimming is ignored and Enter is left
            // unhandled; "ab" does nothing, while "abc" goes on.
            if (q.Length < 3) return;
            // From here on Enter is consumed, whether or not any branch below matches.
            e.Handled = true;

            // With a results scope open, even dev: text goes to the scoped ask, so none of the
            // commands below can run until the scope is left.
            if (_askScopeIds != null)
            {
                RunResultsAsk(q);          // ask IN the scope on screen — the loop
                return;
            }
            // The Try* helpers run in this order and each returns true when it took the text; the
            // first one that claims it ends the method.
            if (TryExplainLastAsk(q)) return;
            if (TryDevSiteShot(q)) return;
            if (TryDevGrabFaces(q)) return;
            if (TryDevPictureAudit(q)) return;
            if (TryDevAiConsent(q)) return;
            if (TryDevJunk(q)) return;
            if (TryDevReminderHome(q)) return;
            if (TryDevCaptureKeepsPanel(q)) return;
            if (TryDevMoveHint(q)) return;
            // Exact-match commands compare the trimmed text case-insensitively, so "DEV:INVITE"
            // matches but "dev:invite x" does not.
            if (q.Trim().Equals("dev:invite", StringComparison.OrdinalIgnoreCase))
            {
                // Preview the cross-year invitation with a real year we hold.
                var years = _store.PhotoYears();
                // Only years before the current one qualify; ordering them by random keys and
                // taking the first picks one at random.
                var pick = years.Where(y => y.Year < DateTime.Now.Year)
                                .OrderBy(_ => Random.Shared.Next()).FirstOrDefault();
                // Nothing is shown unless the picked entry has a positive Year; the constellation
                // call is handed to the invite as its follow-up action.
                if (pick.Year > 0)
                    ShowMemoryInvite(pick.Year, () => ShowConstellation(pick.Year, pick.Count));
                // The flag is raised only around Clear(), so the text change that clearing causes
                // is seen with the flag set, and then it is lowered again; almost every branch
                // below repeats this three-step pattern.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                return;
            }
            // This exact match has to come before the "dev:brief" prefix test below, because
            // "dev:briefbeacon" also starts with "dev:brief" and would otherwise open a Day Brief.
            if (q.Trim().Equals("dev:briefbeacon", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                PulseDayBriefButton();
                Status.Text = "☀ Radio pulse on the Yesterday button.";
                return;
            }
            // Two prefixes are needed because "dev:dailybrief" does not start with "dev:brief".
            if (q.Trim().StartsWith("dev:dailybrief", StringComparison.OrdinalIgnoreCase) ||
                q.Trim().StartsWith("dev:brief", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // Splitting with a limit of two keeps everything after the first space as one
                // argument; with no argument the result is the empty string.
                var when = q.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1).FirstOrDefault() ?? "";
                // "today" selects today, any text DateTime.TryParse accepts selects that date, and
                // anything else, including no argument, falls back to yesterday.
                var day = when.Equals("today", StringComparison.OrdinalIgnoreCase)
                    ? DateTime.Today
                    : DateTime.TryParse(when, out var d) ? d.Date : DateTime.Today.AddDays(-1);
                Log.Write($"[brief] dev door → {day:yyyy-MM-dd} (fresh write)");
                // The brief is started with fresh: true and not awaited, and the Day Brief for the
                // same day is opened right away.
                EnsureBriefAsync(day, fresh: true);
                OpenDayBrief(day);
                Status.Text = $"☀ Day Brief for {day:MMMM d} — writing it fresh.";
                return;
            }
            if (q.Trim().StartsWith("dev:routeshot", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    // Substring(13) skips "dev:routeshot". Bare "dev:routeshot" leaves an empty
                    // string, TryParse fails, rid stays 0, and the highest block id is used
                    // instead.
                    long.TryParse(q.Trim().Substring(13).Trim(), out long rid);
                    if (rid <= 0) rid = _store.MaxBlockId();      // default: the newest capture
                    // b can be null for an unknown id; the log line and the Describe call below
                    // both allow for that.
                    var b = _store.GetBlock(rid);
                    Log.Write($"[dev] routeshot of block {rid} \"{b?.Title}\" ({b?.AppName})");
                    PrewarmRouteCard();                             // built off-screen, idle-time
                    var chainId = ActiveDropChainId();
                    var chainTitle = _store.GetChain(chainId)?.Title ?? "chain";
                    // The card is prepared with empty callbacks and zero values, so the snapshot
                    // shows how the card looks without any of its actions doing work.
                    _routeCard.Prepare(chainId, chainTitle, (_, _) => { }, _ => 0, () => { }, () => { },
                        0);   // the BIG bar — pulls show, no gate
                    // With no block, Describe receives null; otherwise it gets a one-item list
                    // described the way a capture is.
                    _routeCard.Describe(b != null ? DescribeCapture(new List<Block> { b }) : null);
                    var shot = Path.Combine(_store.DataDir, "routeshot.png");
                    // The picture goes into the store's data folder under a fixed file name.
                    _routeCard.Snapshot(shot);
                    Status.Text = $"🧪 card drawn → {shot}";
                    Log.Write($"[dev] routeshot → {shot}");
                }
                catch (Exception ex) { Log.Write("dev:routeshot: " + ex); }
                return;
            }
            if (q.Trim().StartsWith("dev:phonetour", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    // [13..] skips "dev:phonetour". A missing, non-numeric or non-positive count
                    // becomes 5, so "dev:phonetour 0" still exports five.
                    int n = int.TryParse(q.Trim()[13..].Trim(), out var qn) && qn > 0 ? qn : 5;
                    var dir = Path.Combine(_store.DataDir, "phonetour");
                    Directory.CreateDirectory(dir);
                    // The chain is looked up by its exact title. When it is absent the pattern
                    // test fails and an empty list is used, so nothing is exported.
                    var pid = _store.FindChainByTitle("📱 Phone screens");
                    // Only blocks whose screenshot path is set and whose file exists are kept,
                    // newest id first, capped at n.
                    var shots = pid is { } previewPhone
                        ? _store.GetBlocks(previewPhone)
                            .Where(b => !string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath))
                            .OrderByDescending(b => b.Id).Take(n).ToList()
                        : new List<Block>();
                    int i = 0;
                    foreach (var s in shots)
                    {
                        // Screenshots are stored encrypted. A null from DecryptFile skips that
                        // block without stopping the loop.
                        var bytes = ShotCrypto.DecryptFile(s.ScreenshotPath);
                        // i grows only for files actually written, so file names run 01-, 02-, …
                        // without gaps. The logged count therefore matches the files on disk,
                        // while the title list names every candidate.
                        if (bytes != null)
                            File.WriteAllBytes(Path.Combine(dir, $"{++i:00}-{s.Id}.png"), bytes);
                    }
                    Log.Write($"[dev] phonetour → {i} screen(s) in {dir}: " +
                              string.Join(" | ", shots.Select(s => s.Title)));
                }
                catch (Exception ex) { Log.Write("dev:phonetour: " + ex.Message); }
                return;
            }
            // The input is trimmed, so this prefix with its trailing space only matches when an
            // argument follows. Bare "dev:stageshot" skips this branch and reaches the exact-match
            // screenshot branch further down.
            if (q.Trim().StartsWith("dev:stageshot ", StringComparison.OrdinalIgnoreCase) &&
                long.TryParse(q.Trim().Substring(14).Trim(), out var stShotLane))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    // BuildChainVM returns null for an unknown chain id, which the else branch
                    // reports.
                    var slVm = BuildChainVM(stShotLane);
                    // Each block prints as one bracket: "═" when it is linked to the previous
                    // block, "[🎵" for a playlist, the title cut to 14 characters, and "·g" with
                    // the group id when the group id is not 0.
                    if (slVm != null)
                        Log.Write($"[dev] lane {stShotLane} \"{slVm.Name}\" — " +
                                  string.Join(" ", slVm.FilteredBlocks.Select(b =>
                                      (b.LinkedToPrev ? "═" : " ") + (b.IsPlaylist ? "[🎵" : "[") +
                                      Trunc(b.Source.Title, 14) + (b.GroupId != 0 ? $"·g{b.GroupId}" : "") + "]")));
                    else Log.Write($"[dev] lane {stShotLane}: no such chain");
                }
                catch (Exception ex) { Log.Write("dev:stageshot probe: " + ex.Message); }
                return;
            }
            if (q.Trim().Equals("dev:railshot", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    // UpdateLayout runs first so that ActualWidth and ActualHeight are current
                    // when they are read.
                    ActiveBox.UpdateLayout();
                    int w = (int)Math.Ceiling(ActiveBox.ActualWidth), h = (int)Math.Ceiling(ActiveBox.ActualHeight);
                    // A zero size would make RenderTargetBitmap throw, so this case is caught here
                    // and only logged.
                    if (w <= 0 || h <= 0) { Log.Write("[dev] railshot: the 1st has no size"); }
                    else
                    {
                        // At 96 DPI one bitmap pixel equals one device-independent unit, so the
                        // PNG's size is the element's layout size rounded up.
                        var rr = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                        rr.Render(ActiveBox);
                        var png = new PngBitmapEncoder();
                        png.Frames.Add(BitmapFrame.Create(rr));
                        var r2 = System.IO.Path.Combine(_store.DataDir, "railshot.png");
                        // using var disposes the file stream at the end of the else block, after
                        // Save has finished.
                        using var fs2 = System.IO.File.Create(r2);
                        png.Save(fs2);
                        Log.Write($"[dev] railshot → {r2} ({w}×{h})");
                    }
                }
                catch (Exception ex) { Log.Write("dev:railshot: " + ex.Message); }
                return;
            }
            if (q.Trim().StartsWith("dev:listshot", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // [12..] keeps whatever follows "dev:listshot", untrimmed, and hands it to
                // DevListShot.
                DevListShot(q.Trim()[12..]);
                return;
            }
            if (q.Trim().StartsWith("dev:peek", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // [8..] skips "dev:peek"; the rest is trimmed before it is passed on.
                DevPeek(q.Trim()[8..].Trim());
                return;
            }
            if (q.Trim().StartsWith("dev:droptest", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevDropTest(q.Trim()[12..].Trim());
                return;
            }
            if (q.Trim().StartsWith("dev:listtake", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevListTake(q.Trim()[12..]);
                return;
            }
            if (q.Trim().StartsWith("dev:chaintile", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevChainTile(q.Trim()[13..].Trim());
                return;
            }
            if (q.Trim().StartsWith("dev:routehover", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    var part = q.Trim()[14..].Trim();
                    // With no argument the part defaults to "CC".
                    if (part.Length == 0) part = "CC";
                    // Prewarming first makes sure the route card exists before DevHoverTest is
                    // called on it.
                    PrewarmRouteCard();
                    var hcId = ActiveDropChainId();
                    var hcTitle = _store.GetChain(hcId)?.Title ?? "chain";
                    // Each line that DevHoverTest yields becomes its own log entry.
                    foreach (var line in _routeCard.DevHoverTest(hcId, hcTitle, part))
                        Log.Write("[dev] routehover · " + line);
                    PrewarmRouteCard();              // restore the real set closure
                }
                catch (Exception ex) { Log.Write("dev:routehover: " + ex); }
                return;
            }
            if (q.Trim().StartsWith("dev:prosub", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // Slicing by the literal's Length keeps the offset correct without counting
                // characters by hand.
                DevProSub(q.Trim()["dev:prosub".Length..].Trim());
                return;
            }
            if (q.Trim().StartsWith("dev:procard", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The argument is lower-cased, so DevProCard sees one spelling however it was
                // typed.
                DevProCard(q.Trim()["dev:procard".Length..].Trim().ToLowerInvariant());
                return;
            }
            if (q.Trim().StartsWith("dev:helptiles", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevHelpTiles(q.Trim()["dev:helptiles".Length..].Trim());
                return;
            }
            if (q.Trim().Equals("dev:selecttest", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevSelectTest();
                return;
            }
            // The bare command is matched before the "dev:makefilm " prefix below; because the
            // input is trimmed, that prefix only matches when a word follows.
            if (q.Trim().Equals("dev:makefilm", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevMakeFilm();
                return;
            }
            if (q.Trim().StartsWith("dev:makefilm ", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The lower-cased word after the space is passed to DevMakeDemoFilms.
                DevMakeDemoFilms(q.Trim()["dev:makefilm ".Length..].Trim().ToLowerInvariant());
                return;
            }
            if (q.Trim().StartsWith("dev:freeai", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // [10..] passes the untrimmed remainder after "dev:freeai".
                DevFreeAi(q.Trim()[10..]);
                return;
            }
            if (q.Trim().StartsWith("dev:kilo", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevKilo(q.Trim()[8..].Trim());
                return;
            }
            if (q.Trim().StartsWith("dev:diskshot", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevDiskShot(q.Trim()[12..].Trim());
                return;
            }
            if (q.Trim().StartsWith("dev:twinsplit", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The remainder splits on spaces. The first word must be a chain id, and an
                // optional second word "fix" sets do_ to true; "dev:twinsplit 12 fix" passes 12
                // and true.
                var twParts = q.Trim()[13..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A missing or non-numeric id only writes a question to the log and stops.
                if (twParts.Length == 0 || !long.TryParse(twParts[0], out var twChain))
                { Log.Write("[dev] twinsplit: which chain?"); return; }
                TwinSplit(twChain, do_: twParts.Length > 1 && twParts[1].Equals("fix", StringComparison.OrdinalIgnoreCase));
                return;
            }
            if (q.Trim().StartsWith("dev:listnames", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // SyncListChainNames always runs, with the flag set by a trailing " fix".
                // AfterListsChanged follows only when " fix" ends the text and the sync returned a
                // count above 0.
                if (SyncListChainNames(q.Trim().EndsWith(" fix", StringComparison.OrdinalIgnoreCase)) > 0 &&
                    q.Trim().EndsWith(" fix", StringComparison.OrdinalIgnoreCase))
                    AfterListsChanged();
                return;
            }
            if (q.Trim().StartsWith("dev:adoptlist", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The text after "dev:adoptlist" must parse as a long; otherwise only a log line
                // is written.
                if (!long.TryParse(q.Trim()["dev:adoptlist".Length..].Trim(), out var adoptChain))
                { Log.Write("[dev] adoptlist: which chain?"); return; }
                var adopted = AdoptChainAsList(adoptChain);
                // A null result means AdoptChainAsList did nothing, and the steps below are
                // skipped.
                if (adopted == null) { Log.Write($"[dev] adoptlist {adoptChain}: nothing done"); return; }
                // When the mixer is on this same chain but not playing, the adopted list is opened
                // in the player instead.
                if (_mix != null && _mix.PlaysChain == adoptChain && !PlayerIsPlaying())
                    OpenListInPlayer(adopted);
                AfterListsChanged();
                // ListName and Trunc shape the title for the status line, cut to 40 characters.
                Status.Text = $"🎼 \"{Trunc(ListName(adopted.Title), 40)}\" is one of your music chains now.";
                return;
            }
            if (q.Trim().StartsWith("dev:pdf ", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // Substring(8) skips "dev:pdf ". Surrounding quotes are trimmed so that a quoted
                // path works.
                var pdfPath = q.Trim().Substring(8).Trim().Trim('"');
                // Rendering runs on a pool thread and the task is discarded. The outcome is
                // reported only through the log, written from that thread.
                _ = Task.Run(async () =>
                {
                    var bmp = await PdfPreview.RenderFirstPageAsync(pdfPath);
                    Log.Write(bmp == null ? $"[dev] pdf: nothing drawn from {pdfPath}"
                        : $"[dev] pdf: page 1 drawn {bmp.PixelWidth}×{bmp.PixelHeight} — {pdfPath}");
                });
                return;
            }
            if (q.Trim().Equals("dev:pdfsamples", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The output folder is four parent levels above the executable's base directory,
                // resolved to a full path.
                var outDir = System.IO.Path.Combine(
                    System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, @"..\..\..\..\")),
                    "scratch-pdf");
                // Any failure from PdfSamples.WriteAll is caught and logged with the whole
                // exception.
                try { PdfSamples.WriteAll(outDir); Log.Write("[dev] pdfsamples → " + outDir); }
                catch (Exception ex) { Log.Write("[dev] pdfsamples FAILED: " + ex); }
                return;
            }
            if (q.Trim().Equals("dev:zoompill", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The current Visibility and Opacity are saved so the finally block can restore
                // them after the forced render.
                var zpSaved = (ZoomHintPill.Visibility, ZoomHintPill.Opacity);
                try
                {
                    // Removing the opacity animation matters because a running animation overrides
                    // a local value, and the pill must render at full opacity.
                    ZoomHintPill.BeginAnimation(OpacityProperty, null);
                    ZoomHintPill.Visibility = Visibility.Visible;
                    ZoomHintPill.Opacity = 1;
                    // Measuring against infinite space and then arranging at the desired size
                    // gives the pill an actual size even if it was collapsed before.
                    ZoomHintPill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    ZoomHintPill.Arrange(new Rect(ZoomHintPill.DesiredSize));
                    // A pill with no size would give a zero-sized bitmap and throw, which ends in
                    // the catch below.
                    var zpRtb = new RenderTargetBitmap(
                        (int)Math.Ceiling(ZoomHintPill.ActualWidth),
                        (int)Math.Ceiling(ZoomHintPill.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                    zpRtb.Render(ZoomHintPill);
                    var zpEnc = new PngBitmapEncoder();
                    zpEnc.Frames.Add(BitmapFrame.Create(zpRtb));
                    var zpPath = System.IO.Path.Combine(_store.DataDir, "zoompill.png");
                    using (var zf = System.IO.File.Create(zpPath)) zpEnc.Save(zf);
                    Log.Write($"[dev] zoompill → {zpPath} ({ZoomHintPill.ActualWidth:0}×{ZoomHintPill.ActualHeight:0}, {ZoomHintPill.VerticalAlignment})");
                }
                catch (Exception ex) { Log.Write("[dev] zoompill: " + ex.Message); }
                finally
                {
                    (ZoomHintPill.Visibility, ZoomHintPill.Opacity) = zpSaved;
                    // InvalidateMeasure lets normal layout take over from the manual Measure and
                    // Arrange once the saved state is back.
                    ZoomHintPill.InvalidateMeasure();
                }
                return;
            }
            if (q.Trim().StartsWith("dev:grabpdf", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                Block? gb = null;
                // The text after "dev:grabpdf" must be a block id; anything that is not a number
                // leaves gb null and ends with the usage log.
                if (long.TryParse(q.Trim().Substring("dev:grabpdf".Length).Trim(), out var gbId))
                    gb = _store.GetBlocksByIds(gbId).FirstOrDefault();
                // Only a block whose AppName is "Web grab" and which has a Target qualifies; that
                // Target is used as the PDF location below.
                if (gb == null || gb.AppName != "Web grab" || string.IsNullOrEmpty(gb.Target))
                { Log.Write("[dev] grabpdf: say a web grab's block id"); return; }
                // EnsureHandle creates the window handle if it does not exist yet, so the picker
                // gets an owner handle even before the window is shown.
                var ghwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
                // Show opens the chain picker. Choosing a chain renders page 1, turns it into a
                // photo, and drops it into that chain.
                void Show()
                {
                    new ChainPicker(_store, "📄 Send that to…", ghwnd,
                        (chainId, title) => Task.Run(async () =>
                        {
                            // The page is rendered off the UI thread; a null bitmap ends the
                            // callback without a message.
                            var bmp = await PdfPreview.RenderFirstPageAsync(gb.Target);
                            if (bmp == null) return;
                            // The bitmap is encoded to JPEG bytes while still on the pool thread.
                            var jpg = NewPhotoCapture.JpegOf(bmp);
                            App.UI(() =>
                            {
                                // The toast is shown on the UI thread, and the grab then starts on
                                // a separate pool task.
                                Toast.Show($"📄 Page 1 of {Trunc(gb.Title, 40)} — grabbing…", 60000);
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        // The JPEG is sent as base64 together with its MIME type
                                        // and the chosen chain id.
                                        var r = await WebGrab.GrabFrameAsync(gb.Target,
                                            Convert.ToBase64String(jpg), "image/jpeg",
                                            0, 0, 0, 1, 1, null, chainId);
                                        // Only a result marked New goes through AfterPhotoDropped.
                                        // Both that call and the toast are sent to the UI thread
                                        // through App.UI.
                                        if (r?.New == true)
                                            App.UI(() => AfterPhotoDropped(
                                                r.BlockId, chainId, $"De dos: {gb.Title}"));
                                        // Three outcomes give three toasts: a new photo, a null
                                        // result, and any other result, which the message treats
                                        // as already in the chain.
                                        App.UI(() => Toast.Show(r?.New == true
                                            ? "📄 The page is now a photo — the digging can start."
                                            : r == null ? "📄 Couldn't reach the book just now."
                                                       : "📄 That page is already in that chain."));
                                    }
                                    catch (Exception gex) { Log.Write("[dev] grabpdf drop: " + gex.Message); }
                                });
                            });
                        })) { Owner = this }.Show();
                }
                // View opens the PDF viewer. The picker waits for the viewer's Loaded event, so it
                // appears only after the viewer exists.
                void View()
                {
                    var pw = new PdfWindow { Owner = this };
                    // A newly built window is not yet loaded, so normally the handler is attached
                    // here and runs once Show has loaded the window.
                    if (pw.IsLoaded) Show(); else pw.Loaded += (_, _) => Show();
                    pw.Show(); pw.View(gb.Title, gb.Target);
                }
                // If the main window itself has not loaded yet, the whole sequence waits for its
                // Loaded event.
                if (IsLoaded) View(); else Loaded += (_, _) => View();
                return;
            }
            if (q.Trim().StartsWith("dev:phoneout", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // Substring leaves the remainder untrimmed, so PhoneOutDev receives any leading
                // space; its return value is logged.
                try { Log.Write("[dev] phoneout → " + PhoneOutDev(q.Trim().Substring("dev:phoneout".Length))); }
                catch (Exception ex) { Log.Write("dev:phoneout: " + ex.Message); }
                return;
            }
            if (q.Trim().StartsWith("dev:draft", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                var draftArgs = q.Trim()["dev:draft".Length..];
                // InvokeAsync queues the async lambda on the UI dispatcher and the returned
                // operation is discarded. Errors are caught inside the lambda and logged.
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    try { Log.Write("[dev] draft → " + await DraftDev(draftArgs)); }
                    catch (Exception ex) { Log.Write("dev:draft: " + ex.Message); }
                });
                return;
            }
            // Substring(14) skips "dev:dropchain ". The number is a block id, and the next check
            // requires it to be a playlist block.
            if (q.Trim().StartsWith("dev:dropchain ", StringComparison.OrdinalIgnoreCase) &&
                long.TryParse(q.Trim().Substring(14).Trim(), out var dropChainId))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    // dev: the SAME door a real lift takes — the chain's own
                    // opener is a song-list chain's first block, so we drop
                    // THAT block (unlike dev:roomdrop, which drops a room).
                    var dl = _store.GetBlock(dropChainId);
                    // Anything that is not a block with the playlist Proc stops here with a log
                    // line.
                    if (dl == null || dl.Proc != Block.PlaylistProc)
                    { Log.Write($"[dev] dropchain {dropChainId}: not a music chain's own block"); return; }
                    // There are three routes. With no second panel, the list is planted on a clear
                    // second panel. With an unsaved music chain shown there, TryDropListsOnStage
                    // appends to it. Otherwise the list's own chain is joined onto the stage.
                    if (!SecondChainOpen || _secondChainId <= 0)
                    {
                        // CLEAR 2nd: opener first, lists beneath, host possessive
                        DropListsOnClearSecond(new List<Block> { dl });   // the PLANT rule
                    }
                    else if (IsUnsavedMusicChain(_secondChainId) && SecondHost.Content is ChainVM dclVm &&
                             TryDropListsOnStage(dclVm, dl.Id, null, null) is { } dcl)
                        Log.Write($"[dev] dropchain via TryDropListsOnStage → {dcl}"); // MIXED: append
                    else Log.Write($"[dev] dropchain via JoinChainOnStage → {JoinChainOnStage(ChainOfList(dl))}");
                    // The closing log reports the second panel's chain, whether it is unsaved,
                    // whether a save was offered, and the player's list title and track count.
                    Log.Write($"[dev] dropchain {dropChainId} → the 2nd: chain {_secondChainId} " +
                              $"\"{_store.GetChain(_secondChainId)?.Title}\" · unsaved {IsUnsavedChain(_secondChainId)} " +
                              $"· asks {SaveOfferedFor(_secondChainId)} · player \"{_musicBlock?.Title}\" {_musicTracks.Count} track(s)");
                }
                catch (Exception ex) { Log.Write("dev:dropchain: " + ex.Message); }
                return;
            }
            if (q.Trim().StartsWith("dev:dellists ", StringComparison.OrdinalIgnoreCase))
            {
                // dev:dellists <listBlockId…> [dry] — through the SAME room
                // door the card's trash asks for, so the script IS the rule.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    // Ids may be separated by commas or spaces, and the word "dry" anywhere turns
                    // deletion into a report; "dev:dellists 12,15 dry" logs both blocks and
                    // deletes nothing.
                    var parts = q.Trim()[13..].Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    bool dry = parts.Any(p => p.Equals("dry", StringComparison.OrdinalIgnoreCase));
                    // Only positive ids that resolve to existing blocks with the playlist Proc are
                    // kept; other ids are dropped without a message.
                    var lists = parts.Select(a => long.TryParse(a, out var v) ? v : 0L)
                        .Where(v => v > 0)
                        .Select(_store.GetBlock)
                        .OfType<Block>()
                        .Where(b => b.Proc == Block.PlaylistProc)
                        .ToList();
                    // lib is null when no chain has that title, and the log then says NOT on.
                    var lib = _store.FindChainByTitle(MusicListsChain);
                    foreach (var b in lists)
                        Log.Write($"[dev] dellists {(dry ? "would delete" : "deleting")} {b.Id} " +
                                  $"\"{b.Title}\" — chain {ChainOfList(b)} " +
                                  $"\"{_store.GetChain(ChainOfList(b))?.Title}\", {PlaylistTrackIds(b.Id).Count} song(s), " +
                                  $"{(lib is { } libId && _store.IsInChain(libId, b.Id) ? "on" : "NOT on")} {MusicListsChain}");
                    // Deletion runs only when not dry and when at least one list passed the
                    // filter; the outcome of DeleteMusicLists is logged.
                    if (!dry && lists.Count > 0)
                        Log.Write("[dev] dellists → " + (DeleteMusicLists(lists, ask: false)
                            ? "deleted" : "nothing deleted"));
                }
                catch (Exception ex) { Log.Write("dev:dellists: " + ex.Message); }
                return;
            }
            if (q.Trim().Equals("dev:playershot", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    // _musicTile is null when no player is mounted.
                    var ps = _musicTile;
                    if (ps is null) { Log.Write("[dev] playershot: no player up"); return; }
                    ps.UpdateLayout();
                    // Sizes are rounded up to whole pixels, and a non-positive size stops before a
                    // RenderTargetBitmap is built.
                    int pw = (int)Math.Ceiling(ps.ActualWidth), ph = (int)Math.Ceiling(ps.ActualHeight);
                    if (pw <= 0 || ph <= 0) { Log.Write("[dev] playershot: the player has no size"); return; }
                    var rr = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
                    rr.Render(ps);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(rr));
                    var psOut = System.IO.Path.Combine(_store.DataDir, "playershot.png");
                    using (var ps2 = System.IO.File.Create(psOut)) png.Save(ps2);
                    // Besides the picture's path and size, the log records the player's name text
                    // and its font size.
                    Log.Write($"[dev] playershot → {psOut} ({pw}×{ph}) name \"{_musicNameText?.Text}\" at {_musicNameText?.FontSize:0.#} px");
                }
                catch (Exception ex) { Log.Write("dev:playershot: " + ex.Message); }
                return;
            }
            if (q.Trim().Equals("dev:stageshot", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    // The second panel's blocks are listed only when it holds a ChainVM, using the
                    // same bracket notation as the lane probe.
                    if (SecondHost.Content is ChainVM svm)
                        Log.Write($"[dev] stageshot: chain {svm.ChainId} \"{svm.Name}\" — " +
                            string.Join(" ", svm.FilteredBlocks.Select(b =>
                                $"{(b.LinkedToPrev ? "═" : " ")}{(b.IsPlaylist ? "[🎵" : "[")}{Trunc(b.Source.Title, 14)}{(b.GroupId != 0 ? $"·g{b.GroupId}" : "")}]")));
                    // Layout is brought up to date first, so the slot walk and the sizes below
                    // read current values.
                    SecondFrame.UpdateLayout();
                    // which arms actually carry the music ink, and what they show
                    var slots = new List<string>();
                    // Walk is a depth-first search for elements named "linkSlot" that stops once
                    // six have been recorded.
                    void Walk(DependencyObject v)
                    {
                        // The Count < 6 test in the loop condition ends each level's loop as soon
                        // as the sixth slot is found.
                        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(v) && slots.Count < 6; i++)
                        {
                            var c = System.Windows.Media.VisualTreeHelper.GetChild(v, i);
                            if (c is FrameworkElement fe && fe.Name == "linkSlot")
                            {
                                // From each slot the parents are climbed until a ContentPresenter
                                // is found, and that presenter's alternation index is reported;
                                // when none is found, -1 is written.
                                DependencyObject up = fe;
                                while (up != null && !(up is ContentPresenter { TemplatedParent: not null } || up is ContentPresenter))
                                    up = System.Windows.Media.VisualTreeHelper.GetParent(up);
                                // Each entry reads visibility/width/alt index, for example
                                // "Visible/18/alt1".
                                slots.Add($"{fe.Visibility}/{fe.ActualWidth:0}/alt{(up is null ? -1 : ItemsControl.GetAlternationIndex(up))}");
                            }
                            Walk(c);
                        }
                    }
                    Walk(SecondHost);
                    Log.Write("[dev] stageshot slots: " + string.Join(" ", slots));
                    int w = (int)Math.Ceiling(SecondFrame.ActualWidth), h = (int)Math.Ceiling(SecondFrame.ActualHeight);
                    // Returning here skips the picture but keeps the slot log that was already
                    // written.
                    if (w <= 0 || h <= 0) { Log.Write("[dev] stageshot: the 2nd has no size"); return; }
                    var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                    rtb.Render(SecondFrame);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(rtb));
                    var path = System.IO.Path.Combine(_store.DataDir, "stageshot.png");
                    using (var fs = System.IO.File.Create(path)) png.Save(fs);
                    Log.Write($"[dev] stageshot → {path} ({w}×{h})");
                }
                catch (Exception ex) { Log.Write("dev:stageshot: " + ex.Message); }
                return;
            }
            if (q.Trim().Equals("dev:nowplaying", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                _ = Task.Run(async () =>
                {
                    // AskNowPlayingAsync is started on the UI thread through InvokeAsync. Unwrap
                    // gives its inner task, which this pool thread then awaits.
                    var np = await Dispatcher.InvokeAsync(AskNowPlayingAsync).Task.Unwrap();
                    // Null-conditional access prints empty fields when no answer came back.
                    Log.Write($"[dev] nowplaying → \"{np?.Show}\" at {np?.T}s of {np?.Dur}s url={np?.Url}");
                });
                return;
            }
            if (q.Trim().Equals("dev:clipin", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The setting is written as the opposite of the current ClipEntrance, and the
                // status and log lines read ClipEntrance again afterwards.
                _store.SetSetting("ui:clipIn", ClipEntrance ? "0" : "1");
                Status.Text = ClipEntrance ? "🪟 Entrance clip ON — the window grows with the panel (no black, maybe jerky)."
                    : "🪟 Entrance clip OFF — no window clip on the way out (maybe smooth, maybe black). Type dev:clipin to flip back.";
                Log.Write($"[slide] dev:clipin → entrance clip {(ClipEntrance ? "ON" : "OFF")}");
                return;
            }
            // These two Try* helpers run only after every command above has been tested, so those
            // commands take precedence over anything these would claim.
            if (TryAuditDoor(q)) return;
            if (TryEngageDoor(q)) return;
            if (q.Trim().StartsWith("dev:slidetest", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The arguments are the words after the command, lower-cased. The first is the
                // mode and defaults to "out".
                var slArgs = q.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)
                    .Select(p => p.ToLowerInvariant()).ToList();
                var slMode = slArgs.FirstOrDefault() ?? "out";
                // "old" writes 1 and "new" writes 0 to the slide setting, and the branch ends
                // without any slide.
                if (slMode == "old" || slMode == "new")                    // to click the fix off and on
                {
                    _store.SetSetting("ui:slideOld", slMode == "old" ? "1" : "0");
                    Log.Write($"[slidetest] smoothness fixes {(slMode == "old" ? "OFF (the old slide)" : "ON")}");
                    return;
                }
                // "away" calls SlideAway with 300 and ends.
                if (slMode == "away") { SlideAway(300); return; }
                if (slMode == "dump")
                {
                    // Dump is turned on unless the next word is exactly "off", so "dev:slidetest
                    // dump" alone turns it on.
                    bool on = slArgs.Skip(1).FirstOrDefault() != "off";
                    _store.SetSetting("ui:glideDump", on ? "1" : "0");
                    Log.Write($"[slidetest] glide picture dump {(on ? "ON" : "OFF")}");
                    return;
                }
                if (slMode == "curtain")
                {
                    // The curtain word defaults to "shot"; "on" and "off" only store the setting.
                    var cw = slArgs.Skip(1).FirstOrDefault() ?? "shot";
                    if (cw == "on" || cw == "off")
                    {
                        _store.SetSetting("ui:slideCurtain", cw == "on" ? "1" : "0");
                        Log.Write($"[slidetest] curtain {cw.ToUpperInvariant()}");
                        return;
                    }
                    try
                    {
                        var csArea = SummonWorkAreaPx();
                        var dims = slArgs.Skip(2).FirstOrDefault()?.Split('x');   // "curtain shot 190x853"
                        // A size override applies only when both numbers parse and each is within
                        // 30..4000. "curtain shot 40x20" fails on 20, so the work-area size is
                        // kept.
                        if (dims is { Length: 2 } && int.TryParse(dims[0], out var cdw)
                            && int.TryParse(dims[1], out var cdh)
                            && cdw is >= 30 and <= 4000 && cdh is >= 30 and <= 4000)
                            csArea = new System.Drawing.Rectangle(0, 0, cdw, cdh);
                        // The stopwatch times only SlideCurtain.Draw, and the elapsed milliseconds
                        // go into the log line.
                        var csSw = Stopwatch.StartNew();
                        var csShot = SlideCurtain.Draw(csArea.Width, csArea.Height);
                        var csEnc = new PngBitmapEncoder();
                        csEnc.Frames.Add(BitmapFrame.Create(csShot));
                        var csPath = Path.Combine(_store.DataDir, "curtain.png");
                        using (var fs = File.Create(csPath)) csEnc.Save(fs);
                        Log.Write($"[slidetest] curtain → {csPath} ({csArea.Width}×{csArea.Height}, drawn {csSw.ElapsedMilliseconds}ms)");
                    }
                    catch (Exception ex) { Log.Write("[slidetest] curtain shot: " + ex.Message); }
                    return;
                }
                if (slMode == "census")
                {
                    // The recorder-proof reading: which elements carry a running
                    // animation while the panel stands still. No animation left
                    // means a frozen screen can ONLY be the pull thread. One file
                    // per defect: "census sub" walks scrollers and binders only.
                    var csList = new List<string>();
                    // Census starts from RootGrid at depth 0 and fills csList; the log shows the
                    // full count but only the first 25 entries.
                    Census(RootGrid, "RootGrid", csList, 0);
                    Log.Write($"[slidetest] census: {csList.Count} animating element(s) in the panel" +
                              (csList.Count > 0 ? " — " + string.Join(" || ", csList.Take(25)) : ""));
                    return;
                }
                // area stays null when the monitor lookup throws or finds nothing, and null is
                // passed on as it is.
                System.Drawing.Rectangle? area = null;
                try
                {
                    var ms = Interop.AllMonitors();
                    // "main" targets the primary monitor; otherwise the monitor with the smallest
                    // left edge is chosen.
                    var tgt = slArgs.Contains("main")
                        ? ms.FirstOrDefault(m => m.Primary)
                        : ms.OrderBy(m => m.Bounds.X).FirstOrDefault();
                    // A zero width marks the default entry from an empty list. Otherwise the
                    // monitor bounds are looked up at the target monitor's centre point.
                    if (tgt.Bounds.Width > 0) area = Interop.MonitorBoundsAt(
                        tgt.Bounds.X + tgt.Bounds.Width / 2, tgt.Bounds.Y + tgt.Bounds.Height / 2);
                }
                catch { }
                // The test will not start while the panel is already out.
                if (_slidOut) { Log.Write("[slidetest] the panel is already out — send \"dev:slidetest away\" first"); return; }
                Log.Write($"[slidetest] {(slArgs.Contains("summon") ? "summon" : "tap")} → {area?.X},{area?.Y}");
                // "summon" goes through SlideOut; any other mode runs the pull sequence below.
                if (slArgs.Contains("summon")) { SlideOut(area); return; }                 // the REAL tap path
                // Queued at Input priority, the pull begins on the target area, waits 30 ms, and
                // then ends at 1.0.
                Dispatcher.BeginInvoke((Func<Task>)(async () =>                            // or the Audition slide
                {
                    PullBeginOn(area);
                    await Task.Delay(30);
                    PullEnd(1.0);
                }), DispatcherPriority.Input);
                return;
            }
            if (q.Trim().Equals("dev:watchcard", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // A REAL service deep link, the way a window title carries
                // one — the card's Open redials EXACTLY this address.
                // Drawn the way it lands (encrypted), read once back, deleted.
                var wcProd = RenderWatchCard("Netflix", "Wednesday: Season 2, Episode 3 — Call of the Woe", 2832, 3480);
                if (wcProd != null)
                {
                    // The stored file is decrypted and the PNG bytes are written to the data
                    // folder. The encrypted file is then deleted, and any error from the delete is
                    // ignored.
                    var wcBytes = ShotCrypto.DecryptFile(wcProd);
                    if (wcBytes != null)
                    {
                        File.WriteAllBytes(Path.Combine(_store.DataDir, "watchcard.png"), wcBytes);
                        try { File.Delete(wcProd); } catch { }
                        Log.Write("[dev] watchcard drawn");
                    }
                }
                return;
            }
            if (q.Trim().StartsWith("dev:forget", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // Substring(10) skips "dev:forget". An id that does not parse, or that has no
                // block, does nothing and shows no message.
                if (long.TryParse(q.Trim().Substring(10).Trim(), out var forgetId))
                {
                    var fb = _store.GetBlock(forgetId);
                    if (fb != null)
                    {
                        Log.Write($"[dev] forget: deleting block {forgetId} \"{fb.Title}\" ({fb.AppName})");
                        // The block is deleted through the store, and the view then reloads with
                        // false.
                        _store.DeleteBlocks(new List<long> { forgetId });
                        Reload(false);
                    }
                }
                return;
            }
            if (q.Trim().Equals("dev:extension", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                _extOfferAt = DateTime.MinValue;          // the teacher's offer won't wait an hour
                OfferExtensionInstall();
                return;
            }
            if (q.Trim().Equals("dev:grab", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                OpenGrabInstallPage();                    // the journal IS the remote
                Status.Text = "⛏ Grab bookmark install page opened in your browser.";
                return;
            }
            if (q.Trim().Equals("dev:clip", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    // GetDataObject can return null, in which case an empty format list is shown.
                    var fmts = string.Join(", ", Clipboard.GetDataObject()?.GetFormats() ?? Array.Empty<string>());
                    var txt = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                    // Clipboard text longer than 40 characters is cut to its first 40 in the log.
                    Log.Write($"[clip] image={Clipboard.ContainsImage()} text=\"{(txt.Length > 40 ? txt[..40] : txt)}\" formats: {fmts}");
                    Status.Text = $"📋 image={Clipboard.ContainsImage()} · {fmts}";
                }
                catch (Exception ex) { Log.Write("dev:clip: " + ex.Message); }
                return;
            }
            if (q.Trim().StartsWith("dev:adopt", StringComparison.OrdinalIgnoreCase))
            {
                // dev:adopt <blockId> [chainId] — file a belongs-elsewhere
                // block to its proper chain, exactly as the banner's
                // Re-file does: the copy to the intended chain, then the
                // duplicate-cleanup asks.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    // Substring(9) skips "dev:adopt". The first word must be an existing block id;
                    // the second is an optional chain id.
                    var ap = q.Trim().Substring(9).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (ap.Length == 0 || !long.TryParse(ap[0], out var aBlock)
                        || _store.GetBlock(aBlock) is not { } aB)
                    { Status.Text = "dev:adopt <blockId> [chainId] — no such block."; return; }
                    // Without a second word that parses, the active drop chain receives the block.
                    long aChain = ap.Length > 1 && long.TryParse(ap[1], out var aC)
                        ? aC : ActiveDropChainId();
                    if (_store.GetChain(aChain) is not { } aDest)
                    { Status.Text = "dev:adopt — no such chain."; return; }
                    // The block is added to the chain as an existing block, and then that chain,
                    // the second panel and the main view are refreshed.
                    _store.AddExistingToChain(aChain, aBlock);
                    Log.Write($"[adopt] block {aBlock} \"{aB.Title}\" → chain {aChain} \"{aDest.Title}\"");
                    RefreshChainIfShown(aChain);
                    RefreshSecondChain();
                    Reload(false);
                    Status.Text = $"🏠 \"{aB.Title}\" now lives in \"{ChainDisplayName(aDest.Title)}\".";
                }
                catch (Exception ex) { Log.Write("dev:adopt: " + ex.Message); }
                return;
            }
            if (q.Trim().Equals("dev:mv", StringComparison.OrdinalIgnoreCase))
            {
                // The Add door minted a music chain holding the chain's songs
                // and MAY HAVE played it — the Part-M defect was the music
                // SOUNDING, and that is the door to hear.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                long mvChain = ActiveDropChainId();
                // A track is either a YouTube item or an audio block whose Target is a file that
                // exists; other blocks in the chain are ignored.
                var mvTracks = _store.GetBlocks(mvChain)
                    .Where(b => IsYouTubeTrack(b) ||
                                (new BlockVM(b).IsAudio && !string.IsNullOrEmpty(b.Target) &&
                                 File.Exists(b.Target)))
                    .ToList();
                if (mvTracks.Count == 0)
                { Status.Text = "dev:mv — the stage chain has no songs or YouTube videos."; return; }
                // The new playlist block's title is the chain title after a music mark, and its
                // text holds one track title per line.
                var mvList = _store.AddBlock(new Block
                {
                    Title = "🎵 " + _store.GetChain(mvChain)?.Title,
                    AppName = "Playlist", Proc = Block.PlaylistProc,
                    OcrText = string.Join("\n", mvTracks.Select(t => t.Title)),
                    CreatedUtc = DateTime.UtcNow,
                }, mvChain);
                // Track ids are stored as a comma list in a meta line, in the order found: tracks
                // 7 and 9 give "@tracks=7,9".
                _store.SetMeta(mvList.Id, "@tracks=" + string.Join(",", mvTracks.Select(t => t.Id)));
                // Playback starts at track index 0 and time zero.
                MountMusicPlayer(mvList, mvTracks, 0, TimeSpan.Zero);
                return;
            }
            if (q.Trim().Equals("dev:cursortest", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // IsSwapped is read right after the swap to choose which status message to show.
                SystemCursorSwap.Swap(CursorTag.YouTubeLogo(), _store);
                Status.Text = SystemCursorSwap.IsSwapped
                    ? "🖱 Badge on the pointer for 3 seconds…"
                    : "🖱 Windows refused the cursor — see the log.";
                // A one-shot timer restores the pointer after three seconds; it stops itself
                // before restoring, so the tick runs only once.
                var back = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                back.Tick += (_, _) =>
                {
                    back.Stop();
                    SystemCursorSwap.Restore();
                    Status.Text = "🖱 Pointer restored.";
                };
                back.Start();
                return;
            }
            if (q.Trim().Equals("dev:ytgrab", StringComparison.OrdinalIgnoreCase) ||
                q.Trim().StartsWith("dev:capture", StringComparison.OrdinalIgnoreCase))
            {
                // dev:capture exposes EVERY capture door headlessly — the
                // rows the hamburger has, so a smoke press drives the REAL
                // capture path (torn-down-HWND answer included). dev:ytgrab
                // stays as the YouTube shorthand.
                var act = q.Trim().StartsWith("dev:capture", StringComparison.OrdinalIgnoreCase)
                    ? q.Trim()[11..].Trim().ToLowerInvariant() : "youtube";
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // dev:ytgrab maps to "youtube"; for dev:capture the text after [11..] is trimmed
                // and lower-cased. A word ToKind does not know yields null, and the usage line is
                // shown instead.
                if (CaptureRows.ToKind(act) is { } kind)
                {
                    Log.Write($"[dev] capture {act} → {kind}");
                    QuickCapture(kind);
                    return;
                }
                Status.Text = "dev:capture screen | box | file | element | video | youtube";
                return;
            }
            if (q.Trim().StartsWith("dev:orb", StringComparison.OrdinalIgnoreCase))
            {
                // Beside it, briefly: the window is OUT and the mail-moimoi rests no
                // briefcase in midair. A number sends the tab's balloon out with it.
                int devMail = int.TryParse(q.Trim()[7..].Trim(), out var parsedMail) ? parsedMail : 2;
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The panel is sent away first. The tab work is queued at ContextIdle, so it runs
                // after higher-priority dispatcher work that is already queued.
                SlideAway(300);
                Dispatcher.BeginInvoke(() =>
                {
                    _devOrb = Math.Max(0, devMail);
                    ShowPullTab(null);
                    // A beacon appears only for a positive count, and its label carries the
                    // number: 3 gives "⏰  3 waiting".
                    if (devMail > 0) ShowTabBeacon($"⏰  {devMail} waiting", true);
                }, DispatcherPriority.ContextIdle);
                Log.Write($"[dev] orb {devMail}");
                return;
            }
            if (q.Trim().StartsWith("dev:waitcard", StringComparison.OrdinalIgnoreCase))
            {
                // dev:waitcard video | dev:waitcard page[ <minutes>] | dev:waitcard clear
                string arg = q.Trim()["dev:waitcard".Length..];
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The raw, untrimmed remainder is handed to DevWaitCard.
                DevWaitCard(arg);
                return;
            }
            if (q.Trim().StartsWith("dev:unremind", StringComparison.OrdinalIgnoreCase))
            {
                // dev:unremind <blockId> — RefreshReminderCount filters to now,
                // so a just-cancelled apology reminder hides until you reopen
                // the switches. Inspection write, not a product door.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    if (!long.TryParse(q.Trim()["dev:unremind".Length..].Trim(), out var blockId))
                    { Status.Text = "dev:unremind <blockId>"; return; }
                    // The block's cancelled future reminders are fetched and reopened by id, and
                    // then the reminder count and reminder data are refreshed.
                    var cancelled = _store.CancelledFutureReminders(blockId);
                    _store.ReopenReminders(cancelled.Select(c => c.id));
                    RefreshReminderCount();
                    ApplyReminderData();
                    // Each reopened reminder's due time is shown in local time; when none were
                    // found a plain message is shown instead.
                    Status.Text = cancelled.Count == 0
                        ? $"dev:unremind — block {blockId} has no cancelled future reminders."
                        : $"⏰ Reopened {cancelled.Count} reminder(s) on block {blockId}: " +
                          string.Join(", ", cancelled.Select(c => c.due.ToLocalTime().ToString("MMM d h:mm tt")));
                    // The status text, whichever branch set it, is copied into the log.
                    Log.Write("[unremind] " + Status.Text);
                }
                catch (Exception ex) { Status.Text = "dev:unremind failed: " + ex.Message; }
                return;
            }
            if (q.Trim().StartsWith("dev:libputback", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // LibDevPutBack receives the untrimmed remainder, and its return value becomes the
                // status text.
                Status.Text = LibDevPutBack(q.Trim()["dev:libputback".Length..]);
                return;
            }
            if (q.Trim().StartsWith("dev:unclear", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // A non-numeric id ends with the usage line.
                if (!long.TryParse(q.Trim()["dev:unclear".Length..].Trim(), out var clearId))
                { Status.Text = "dev:unclear <chainId> — that chain isn't here."; return; }
                UnclearChain(clearId);
                return;
            }
            if (q.Trim().StartsWith("dev:mail", StringComparison.OrdinalIgnoreCase))
            {
                // dev:mail [name] preview a shelf card | dev:mail clean
                var who = q.Trim().Length > 8 ? q.Trim()[8..].Trim() : "";
                // The text after "dev:mail" is the sender name, or a fixed test name when it is
                // empty; the word "clean" removes the test data instead.
                if (who.Length == 0) who = "Telberio Test";
                if (who.Equals("clean", StringComparison.OrdinalIgnoreCase))
                {
                    _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                    if (_store.FindChainByTitle("✉ Telberio Test") is { } tmpChain)
                    {
                        // The chain's block ids are read before anything is deleted, so the log
                        // can list them.
                        var lifted = _store.GetChainOrder(tmpChain);
                        Log.Write($"[mail] dev clean — deleting test chain {tmpChain} and {lifted.Count} block(s): {string.Join(",", lifted)}");
                        // If that chain is showing in the second panel, the panel is closed before
                        // the chain's blocks and the chain itself are deleted.
                        if (SecondChainOpen && _secondChainId == tmpChain) CloseSecondChain(false);
                        _store.DeleteBlocks(lifted);
                        _store.DeleteChain(tmpChain);
                    }
                    // A door teardown deletes the chain (the thin-hit history); a
                    // shade park does NOT, so clean the false memory too.
                    _store.SetSetting("mailRoute:telberio.test@example.com", "");
                    Reload(false);
                    Status.Text = "✉ dev:mail test data removed.";
                    return;
                }
                // The address's local part is the name lower-cased with spaces turned into dots,
                // so "Ann Lee" becomes "ann.lee".
                var slug = who.ToLowerInvariant().Replace(' ', '.');
                // A new Guid in "N" form gives each test mail its own id, so repeated runs never
                // share one.
                var test = new IncomingMail("Lake trip photos and the cabin booking",
                    who + " <" + slug + "@example.com>",
                    null,
                    "Hi! Here are the photos from the lake weekend, and the cabin booking confirmation for next summer is attached. Emma's goal video is in the drive folder.",
                    new(), "dev-mail-" + Guid.NewGuid().ToString("N"));
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The test mail goes through the same offer path that incoming mail takes.
                OfferIncomingMail(test);
                return;
            }
            if (q.Trim().Equals("dev:liblive", StringComparison.OrdinalIgnoreCase) ||
                q.Trim().Equals("dev:libmorning", StringComparison.OrdinalIgnoreCase))
            {
                // same door as the timer / beacon click, with the card fed live
                var morning = q.Trim().EndsWith("morning", StringComparison.OrdinalIgnoreCase);
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // Morning mode is chosen by the command's ending and looks back one day from now
                // in UTC; live mode passes null. The feed opens at Background priority, after the
                // status line below has been set.
                Dispatcher.BeginInvoke((Action)(() => OpenLibrarianFeed(morning,
                    morning ? DateTime.UtcNow.AddDays(-1) : null)),
                    System.Windows.Threading.DispatcherPriority.Background);
                Status.Text = morning
                    ? "📚 The Librarian's morning card — the last 24 hours."
                    : "📚 The Librarian at work.";
                return;
            }
            if (q.Trim().StartsWith("dev:callsign", StringComparison.OrdinalIgnoreCase))
            {
                // Inspection writes through the CallSign door — the same code the settings
                // sheet and the sign-in flow run, so the verdict suit checks the real path.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                var args = q.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The current call sign state is logged for every form of the command, before any
                // change is made.
                Log.Write($"[callsign] state: email='{CallSign.Email(_store)}' confirmed={CallSign.IsConfirmed(_store)} relay={CallSign.Base}");
                if (args.Length >= 3 && args[1].Equals("relay", StringComparison.OrdinalIgnoreCase))
                {
                    // "off" clears both the relay setting and the override; any other value
                    // becomes both of them.
                    var v = args[2].Equals("off", StringComparison.OrdinalIgnoreCase) ? "" : args[2];
                    _store.SetSetting("callsign:relay", v);
                    CallSign.Override = v.Length > 0 ? v : null;
                    Log.Write($"[callsign] relay → {CallSign.Base}");
                    Status.Text = $"📇 Call signs now talk to {CallSign.Base}";
                    // CheckReadyAsync is started without being awaited.
                    CheckReadyAsync();
                }
                else if (args.Length >= 3 && args[1].Equals("self", StringComparison.OrdinalIgnoreCase)
                         && long.TryParse(args[2], out var botChain))
                {
                    // Librarian self-exam: the bot's materials READ (never built) and
                    // the REAL relay dialled — covert FROM the bot's own name, through
                    // its OWN cover; nothing is written anywhere (parcels: block -1,
                    // no concierge state). dev:callsign self <chainId> [count]
                    System.Threading.Tasks.Task.Run(async () =>
                    {
                        // The optional count defaults to 2, and that many ids are taken from the
                        // front of the chain's order.
                        int count = args.Length > 3 && int.TryParse(args[3], out var cn) ? cn : 2;
                        var ids = _store.GetChainOrder(botChain).Take(count).ToList();
                        // Null lookups and machinery blocks are dropped before the self-test runs.
                        var picks = _store.GetBlocksByIds(ids).Where(b => b is not null).Cast<Block>()
                                          .Where(b => !Block.IsMachinery(b.Proc)).ToList();
                        await Parcel.SelfTestAsync(picks);
                    });
                    Status.Text = "📇 Call sign self-test running — watch the log.";
                }
                else Status.Text = $"📇 Call sign: {(CallSign.IsConfirmed(_store) ? CallSign.Email(_store) + " ✓" : "none")} · relay {CallSign.Base}";
                return;
            }
            if (q.Trim().Equals("dev:parcelcard", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // A fixed sample card is built, and the caller name falls back to a sample name
                // when ShareCallName is empty.
                var card = new SendParcelWindow("Dogs", 41, 128L << 20, ShareCallName.Length > 0 ? ShareCallName : "Ace",
                    new[] { "bob@example.com", "mom@example.com" }) { Owner = this };
                card.Show();
                // Contained capture: render JUST the panel to scratch and close — no
                // sibling window can end up in a full-screen grab. Snap after the first
                // layout/render tick so 📍destination is real, not the placeholder.
                var snapAt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                snapAt.Tick += (_, _) =>
                {
                    snapAt.Stop();
                    try
                    {
                        if (card.Content is FrameworkElement b)
                        {
                            // Paint the same DARK field the card draws — BATCH 18: the
                            // backdrop is opaque exactly so a col is never see-through
                            // in EVERY client, and no snap of it may read white.
                            var dpi = VisualTreeHelper.GetDpi(card);
                            // The bitmap is sized in device pixels using the window's DPI scale;
                            // at a scale of 1.5, a 400×300 card gives a 600×450 bitmap at 144 DPI,
                            // drawn in DIPs.
                            var rtb = new RenderTargetBitmap((int)(b.ActualWidth * dpi.DpiScaleX),
                                (int)(b.ActualHeight * dpi.DpiScaleY), 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY,
                                PixelFormats.Pbgra32);
                            var dv = new DrawingVisual();
                            using (var dc = dv.RenderOpen())
                            {
                                // The dark fill is painted first and the content is layered over
                                // it through a VisualBrush, so transparent parts come out dark.
                                dc.DrawRectangle(Ui.Brush("#3A3F47"), null, new Rect(0, 0, b.ActualWidth, b.ActualHeight));
                                dc.DrawRectangle(new VisualBrush(b), null, new Rect(0, 0, b.ActualWidth, b.ActualHeight));
                            }
                            rtb.Render(dv);
                            var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(rtb));
                            // The file goes four levels above the process directory, or above the
                            // base directory when ProcessPath is null.
                            var path = System.IO.Path.Combine(Environment.ProcessPath is { } ep
                                ? System.IO.Path.GetDirectoryName(ep)! : AppContext.BaseDirectory,
                                @"..\..\..\..\scratch-parcelcard.png");
                            using var fs = System.IO.File.Create(path);
                            png.Save(fs);
                        }
                    }
                    catch (Exception ex) { Log.Write("[parcel] card snap: " + ex.Message); }
                    // The card is closed after the attempt whether or not the snapshot worked.
                    card.Close();
                };
                snapAt.Start();
                return;
            }
            if (q.Trim().Equals("dev:parcelmail", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // ParcelEmail builds a sample message; only its html part is written out, and
                // nothing is sent.
                var msg = ParcelEmail("Ace", "Dogs", "the best of Biscuit this summer", 41, 128L << 20,
                    "https://relay.zalvemex.app/p#example");
                // The HTML file is written four levels above the process directory.
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(
                    Environment.ProcessPath)!, @"..\..\..\..\scratch-parcelmail.html"), msg.html);
                Status.Text = "📨 Parcel email preview written (nothing sent).";
                return;
            }
            if (q.Trim().StartsWith("dev:parcel", StringComparison.OrdinalIgnoreCase))
            {
                // PATH-RULE: accepting or opening a parcel copies that passcard's
                // records — NUMBERS only, names NEVER (the passcard's own contents
                // arrive encrypted under the passcard's OWN key; setting them
                // aside at all would put a plaintext name on a disk the PARCEL
                // door locks while the app runs).
                var pargs = q.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // Demo share / any link: dev:parcel <link> [accept] opens the real
                // browse window directly; dev:parcel <chainId> [blocks] uploads fake.
                var link = Parcel.TryParse(q);
                // The whole typed text goes to Parcel.TryParse. A recognised link opens the browse
                // window, and " accept" at the end accepts it.
                if (link != null)
                {
                    _ = OpenParcelAsync(link, q.TrimEnd().EndsWith(" accept", StringComparison.OrdinalIgnoreCase));
                    return;
                }
                // Otherwise the second word is a chain id and the optional third a block count,
                // clamped to 1..500 and defaulting to 5; "dev:parcel 3 900" uploads 500.
                Status.Text = pargs.Length >= 2 && long.TryParse(pargs[1], out var ptChain)
                    ? ParcelDevUpload(ptChain, pargs.Length >= 3 && int.TryParse(pargs[2], out var ptN) ? Math.Clamp(ptN, 1, 500) : 5)
                    : "📨 dev:parcel <chainId> [blocks]";
                return;
            }
            if (q.Trim().Equals("dev:libreplay", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The replay runs only when a feed card is open, and it covers the last day in
                // UTC.
                _libFeed?.PlayReplay(LibReplayList(DateTime.UtcNow.AddDays(-1)), _libLiveWorking);
                Status.Text = _libFeed != null ? "📚 Replaying the last day."
                    : "📚 Open the card first (dev:liblive).";
                return;
            }
            if (q.Trim().StartsWith("dev:libdeltest", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // LibDeleteTest gets the lower-cased remainder, and its result is logged.
                Log.Write("[dev] libdeltest " + LibDeleteTest(q.Trim()["dev:libdeltest".Length..].Trim().ToLowerInvariant()));
                return;
            }
            if (q.Trim().StartsWith("dev:cal", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // CalendarDoor receives the whole trimmed command, prefix included.
                try { Log.Write("[dev] " + CalendarDoor(q.Trim())); }
                catch (Exception ex) { Log.Write("dev:cal: " + ex.Message); }
                return;
            }
            if (q.Trim().StartsWith("dev:work", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // Clearing the cache makes RecentWork compute its answer afresh.
                _workCache = null;                        // the click same-day-refreshes too
                var (wday, wpicks) = RecentWork();
                Log.Write($"[dev] work: {wday:yyyy-MM-dd} — {wpicks.Count} pick(s); today's ledger has {_workToday.Count} entr(ies)");
                // Each pick is logged with its time, "≈" when the time is estimated, the program,
                // the block and the target; a missing target shows "(no target)".
                foreach (var p in wpicks)
                    Log.Write($"[dev] work:   {Span(p.Secs),8}{(p.Estimated ? "≈" : " ")} {p.Program,-14} block {p.Block.Id} \"{Trunc(p.Block.Title, 60)}\" → {Trunc(p.Block.Target ?? "(no target)", 70)}");
                // Only the ten longest of today's entries are listed, in descending order of
                // seconds.
                foreach (var entry in _workToday.Values.OrderByDescending(x => x.Secs).Take(10))
                    Log.Write($"[dev] work: today {Span(entry.Secs),8} {entry.Kind,-4} {entry.Program,-14} \"{Trunc(entry.Doc, 50)}\" {Trunc(entry.Target, 60)}");
                // A trailing "show" also opens the panel of yesterday's work.
                if (q.Trim().EndsWith("show", StringComparison.OrdinalIgnoreCase))
                    ShowYesterdaysWork(false);
                return;
            }
            if (q.Trim().Equals("dev:favshot", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try { Log.Write("[dev] favshot → " + FavShot()); }
                catch (Exception ex) { Log.Write("dev:favshot: " + ex.Message); }
                return;
            }
            if (q.Trim().Equals("dev:geminishot", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try { Log.Write("[dev] geminishot → " + GeminiShot()); }
                catch (Exception ex) { Log.Write("dev:geminishot: " + ex.Message); }
                return;
            }
            if (q.Trim().StartsWith("dev:scout", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try { Log.Write("[dev] scout → " + ScoutDev(q.Trim()["dev:scout".Length..].Trim())); }
                catch (Exception ex) { Log.Write("dev:scout: " + ex.Message); }
                return;
            }
            if (q.Trim().StartsWith("dev:askclaude", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try { Log.Write("[dev] askclaude → " + AskClaudeDev(q.Trim()["dev:askclaude".Length..].Trim())); }
                catch (Exception ex) { Log.Write("dev:askclaude: " + ex.Message); }
                return;
            }
            if (q.Trim().StartsWith("dev:learn", StringComparison.OrdinalIgnoreCase) ||
                q.Trim().Equals("dev:bubbleshot", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                var arg = q.Trim();
                try
                {
                    // Three exact forms take screenshots. Any other text starting with "dev:learn"
                    // has its remainder after [9..] parsed and logged.
                    if (arg.Equals("dev:learnshot", StringComparison.OrdinalIgnoreCase))
                        Log.Write("[dev] learnshot → " + LearnShot());
                    else if (arg.Equals("dev:bubbleshot", StringComparison.OrdinalIgnoreCase))
                        Log.Write("[dev] bubbleshot → " + BubbleShot());
                    else if (arg.Equals("dev:learnpick", StringComparison.OrdinalIgnoreCase))
                        Log.Write("[dev] pickshot → " + PickShot());
                    else
                        LearnParseToLog(arg[9..].Trim());
                }
                catch (Exception ex) { Log.Write("dev:learn: " + ex.Message); }
                return;
            }
            if (q.Trim().StartsWith("dev:pdftext", StringComparison.OrdinalIgnoreCase))
            {
                // dev:pdftext [path] — drive EnumerateBook in isolation
                DevPdfText(q.Trim()["dev:pdftext".Length..].Trim().Trim('"'));
                return;
            }
            if (q.Trim().StartsWith("dev:help", StringComparison.OrdinalIgnoreCase) ||
                q.Trim().StartsWith("dev:tour", StringComparison.OrdinalIgnoreCase) ||
                q.Trim().Equals("dev:winshot", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // help, helpshot, helpplay, tour and winshot share one try block, so a failure in
                // any of them is logged under one tag.
                var busHelp = q.Trim();
                try
                {
                    // Exactly "dev:help" acts as a toggle: an open help center is folded away, a
                    // folded trail reopens help, and otherwise the trail folds with help shown.
                    if (busHelp.Equals("dev:help", StringComparison.OrdinalIgnoreCase))
                    {
                        // The visit PAUSES, not ends: fold the trail (no reload, no
                        // switches, no greetings) and the same felt open answers,
                        // then un-fold straight back to the road.
                        if (_helpOpen) SetTrailFolded(false, false);         // through the BUS, no double-close
                        else if (_trailFolded) ShowHelpCenter(true);
                        else SetTrailFolded(true, false, help: true);
                        Log.Write("[dev] help center " + (_helpOpen ? "open" : "closed"));
                    }
                    else if (busHelp.StartsWith("dev:helpshot", StringComparison.OrdinalIgnoreCase))
                        // geometry-exact shot of the lift as laid out (dev:helpshot = a fixed
                        // 520 lift top; dev:helpshot <n> = that top) — truthful offline capture
                        Log.Write("[dev] helpshot → " + (double.TryParse(busHelp["dev:helpshot".Length..].Trim(), out var ltop) && ltop > 200
                            ? HelpShot(1500, ltop) : HelpShot(1500, 520)));
                    else if (busHelp.StartsWith("dev:helpplay", StringComparison.OrdinalIgnoreCase))
                    {
                        // dev:helpplay [n] — open the current book at entry n
                        // (1-based, default 1) through the same trail door, so a
                        // headless pass can prove the bookmarking nav: seek, pause,
                        // the book's EXIT bookmark resuming, and back-to-book.
                        int hn = int.TryParse(busHelp["dev:helpplay".Length..].Trim(), out var hnp) ? hnp : 1;
                        var hb = HelpVideos();
                        if (hn >= 1 && hn <= hb.Count) PlayHelpVideo(hb[hn - 1]);
                        else Log.Write($"[dev] helpplay: {hb.Count} video(s) on the shelf");
                    }
                    else if (busHelp.StartsWith("dev:tour", StringComparison.OrdinalIgnoreCase))
                    {
                        // dev:tour launcher|library|stage|addlinks|deck|bank|done|end — open that leg
                        var key = busHelp["dev:tour".Length..].Trim();
                        var leg = Tours().FirstOrDefault(x =>
                            x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                        if (leg != null) StartTour(leg);
                        else Log.Write("[dev] tours: " + string.Join(" ",
                            Tours().Select(x => x.Key)));
                    }
                    else if (busHelp.Equals("dev:winshot", StringComparison.OrdinalIgnoreCase))
                    {
                        // The real lift, as ONE picture. The UI capture sees
                        // windows (the browser-frame lesson) — RootGrid covers
                        // the header, the deck, the bubbles and the lift itself.
                        RootGrid.UpdateLayout();
                        // RootGrid is laid out and then rendered at 96 DPI, so the pixel size
                        // matches its layout size.
                        int ww = (int)Math.Ceiling(RootGrid.ActualWidth);
                        int wh = (int)Math.Ceiling(RootGrid.ActualHeight);
                        var rtb = new RenderTargetBitmap(ww, wh, 96, 96, PixelFormats.Pbgra32);
                        rtb.Render(RootGrid);
                        var png = new PngBitmapEncoder();
                        png.Frames.Add(BitmapFrame.Create(rtb));
                        var path = System.IO.Path.Combine(_store.DataDir, "winshot.png");
                        using (var fs = System.IO.File.Create(path)) png.Save(fs);
                        Log.Write($"[dev] winshot → {path} ({ww}×{wh})");
                    }
                }
                catch (Exception ex) { Log.Write("dev:help/tour: " + ex.Message); }
                return;
            }
            if (q.Trim().StartsWith("dev:emailshot", StringComparison.OrdinalIgnoreCase))
            {
                // Open CustomerPrompt off-screen, let it lay out, render the BARE
                // control to PNG (no window chrome), close. Args: dev:emailshot Name | What's wrong
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The arguments split on '|'. The first is the name, with a sample name when it is
                // blank; the optional second pre-fills the prompt.
                var parts = q.Trim()["dev:emailshot".Length..].Split('|');
                var emName = parts[0].Trim().Length > 0 ? parts[0].Trim() : "Jordan";
                // The window is placed far off-screen and is not activated, so it renders without
                // appearing or taking focus.
                var probe = new CustomerPrompt(emName) { ShowActivated = false,
                    WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000 };
                probe.Show();
                if (parts.Length > 1) probe.Prefill(parts[1].Trim());
                // The 500 ms timer lets the window lay out before the capture, and the window is
                // closed in finally whether the shot worked or not.
                var shotTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                shotTimer.Tick += (_, _) =>
                {
                    shotTimer.Stop();
                    try
                    {
                        var col = (FrameworkElement)probe.Content;   // WPF primitives, not WinForms
                        col.UpdateLayout();
                        // The bitmap is 28 units larger than the content in each direction, and a
                        // light background is rendered into it before the content.
                        int w = (int)Math.Ceiling(col.ActualWidth + 28), h = (int)Math.Ceiling(col.ActualHeight + 28);
                        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                        var bg = new DrawingVisual();
                        using (var dc = bg.RenderOpen())
                            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(241, 239, 232)), null, new Rect(0, 0, w, h));
                        rtb.Render(bg);
                        rtb.Render(col);   // the window CONTENT, DPI-scaled by its real bounds
                        var png = new PngBitmapEncoder();
                        png.Frames.Add(BitmapFrame.Create(rtb));
                        var path = System.IO.Path.Combine(_store.DataDir, "emailshot.png");
                        using (var fs = System.IO.File.Create(path)) png.Save(fs);
                        Log.Write($"[dev] emailshot → {path} ({w}×{h})");
                    }
                    catch (Exception ex) { Log.Write("dev:emailshot: " + ex.Message); }
                    finally { probe.Close(); }
                };
                shotTimer.Start();
                return;
            }
            if (q.Trim().StartsWith("dev:musicart", StringComparison.OrdinalIgnoreCase))
            {
                // Where do music-list block icons really come from? Prints each linked block's
                // current icon and its SOURCE tile (nothing written unless the word is "fix").
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                var ids = q.Trim()["dev:musicart".Length..].Trim();
                // "restore" plus the rest of the text goes to MusicArtRestore. Otherwise an audit
                // starts, and it writes only when the word is exactly "fix".
                Log.Write("[dev] musicart " + (ids.StartsWith("restore", StringComparison.OrdinalIgnoreCase)
                    ? MusicArtRestore(ids["restore".Length..].Trim())
                    : MusicArtAuditStart(ids.Equals("fix", StringComparison.OrdinalIgnoreCase))));
                return;
            }
            if (q.Trim().StartsWith("dev:chainshot", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // DevChainshot returns a task, which is discarded.
                _ = DevChainshot(q.Trim()["dev:chainshot".Length..].Trim());
                return;
            }
            if (q.Trim().StartsWith("dev:libwhy", StringComparison.OrdinalIgnoreCase))
            {
                // The Librarian's basis for handling one block (nothing written):
                // its cover ground truth, every place that copy is filed, and the
                // seams its chain holds — the thread-barrier DIAGNOSTIC a finding gets.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The id must parse, or only a question is logged. LibWhy then runs on the pool,
                // and ContinueWith logs either the base exception's message or the result.
                if (!long.TryParse(q.Trim()["dev:libwhy".Length..].Trim(), out var whyId))
                { Log.Write("[dev] libwhy: which block?"); return; }
                // Off the UI thread and never dev-waited: this runs inside the
                // busy gate, and its whole job is to REPORT when the gate is
                // wedged — which must not be able to wedge it again.
                _ = Task.Run(() => LibWhy(whyId)).ContinueWith(r =>
                    Log.Write("[dev] libwhy " + (r.IsFaulted ? r.Exception?.GetBaseException().Message : r.Result)));
                return;
            }
            if (q.Trim().StartsWith("dev:libnav", StringComparison.OrdinalIgnoreCase))
            {
                // The remote half of the rack: dev:libnav back | next | pause | putin | close
                // drives the open card through the feed's REAL seams — nothing synthesized.
                var narg = q.Trim()["dev:libnav".Length..].Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The remainder splits into a command word and, optionally, the rest as one
                // argument; with no card open, or no word given, only a hint is logged.
                if (_libFeed == null || narg.Length == 0)
                { Log.Write("[dev] libnav: open the card first (dev:liblive), and say back|next|pause|putin|close"); return; }
                // The command is lower-cased, and the argument or an empty string goes to the
                // feed's DevNav, whose answer is logged.
                Log.Write("[dev] libnav " + narg[0] + " → " + _libFeed.DevNav(narg[0].ToLowerInvariant(), narg.Length > 1 ? narg[1] : ""));
                return;
            }
            if (q.Trim().StartsWith("dev:libsnap", StringComparison.OrdinalIgnoreCase))
            {
                var snoTag = q.Trim()["dev:libsnap".Length..].Trim();
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The snapshot goes four levels above the base directory, named scratch-<tag>.png,
                // or scratch-libsnap.png when no tag is given.
                var snoDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory,
                    @"..\..\..\..\"));
                _libFeed?.Snapshot(System.IO.Path.Combine(snoDir, "scratch-" + (snoTag.Length > 0 ? snoTag : "libsnap") + ".png"));
                Status.Text = _libFeed != null ? "📚 Card snapshot written." : "📚 Open the card first (dev:liblive).";
                return;
            }
            if (q.Trim().StartsWith("dev:libtest", StringComparison.OrdinalIgnoreCase))
            {
                // The count is clamped to 1..500 and defaults to 40.
                int ltn = int.TryParse(q.Trim()["dev:libtest".Length..].Trim(), out var ltnp) ? Math.Clamp(ltnp, 1, 500) : 40;
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                Status.Text = LibDevTest(ltn);
                return;
            }
            if (q.Trim().Equals("dev:librarian", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The card chooser opens, then the Librarian page is shown, then the run starts,
                // in that order; the run is not awaited.
                OpenChainPick();
                ShowLibrarianPage(true);
                RunLibrarianAsync(true);
                return;
            }
            if (q.Trim().Equals("dev:usage", StringComparison.OrdinalIgnoreCase)) // THE ONE DIAL TO FEEL IN THE BONES
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The payload is built once for the log, and SendIfDue is given the method itself
                // with force: true.
                Log.Write("[usage] payload: " + JsonSerializer.Serialize(UsagePayload()));
                Pulse.SendIfDue(_store, UsagePayload, force: true);
                Status.Text = "📊 Pulse sent" + (Pulse.OptedIn(_store) ? " with the usage summary" : "") + " — payload is in the log.";
                return;
            }
            if (q.Trim().Equals("dev:gates", StringComparison.OrdinalIgnoreCase))
            {
                // What the outside world has actually pressed — no version needed; this
                // service already ran this build.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // Gate hits are joined as name: count pairs and shown alongside licence state,
                // trial state and the install id.
                var hits = Pro.GateHits(_store);
                var kit = string.Join("  ·  ", hits.Select(kv => $"{kv.Key}: {kv.Value}"));
                Status.Text = $"🚧 gates — {kit}  ·  licensed={Pro.IsLicensed(_store)} trial={Pro.TrialActive(_store)} ({Pro.TrialDaysLeft(_store)}d left)  ·  install {Pulse.InstallId(_store)}";
                return;
            }
            if (q.Trim().Equals("dev:lore", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                Status.Text = "📚 surveying the vault…";
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    string msg;
                    try
                    {
                        // A separate Store is opened and disposed on the pool thread. The outcome
                        // is posted back through the dispatcher because Status belongs to the UI
                        // thread.
                        using var s = new Store();
                        var label = LoreSurvey(s);
                        msg = "📚 survey written → " + label;
                    }
                    catch (Exception ex) { msg = "📚 survey failed: " + ex.Message; Log.Write("lore: " + ex); }
                    Dispatcher.BeginInvoke(() => Status.Text = msg);
                });
                return;
            }
            if (q.Trim().StartsWith("dev:beacon", StringComparison.OrdinalIgnoreCase))
            {
                // dev:beacon <label> — drive the door-moimoi to ANY label, deterministic
                // (no mail wait): shades the window, ushers the moimoi to the door, sends it
                // up. The looked-at suit's primary driver. (It's the MAIL walker these days.)
                var label = q.Trim().Length > 10 ? q.Trim()[10..].Trim() : "";
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                SlideAway(300);   // the 250ms close, then the walk
                // The text after "dev:beacon" is the label, and empty means null. A 700 ms
                // one-shot timer waits for the slide away before showing the beacon, and the
                // sender is cast back so the timer can stop itself.
                var db = new System.Windows.Threading.DispatcherTimer
                    { Interval = TimeSpan.FromMilliseconds(700) };
                db.Tick += (s, _) => { ((System.Windows.Threading.DispatcherTimer)s).Stop();
                                       ShowTabBeacon(label.Length > 0 ? label : null); };
                db.Start();
                return;
            }
            if (q.Trim().StartsWith("dev:stream", StringComparison.OrdinalIgnoreCase))
            {
                // dev:stream [name] — open the @tracks player's streaming path: straight from
                // SoundCloud for imported tracks, else as YouTube videos from the library.
                var want = q.Trim().Length > 10 ? q.Trim()[10..].Trim() : "";
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                Block? pl = null;
                if (want.Length > 0)
                {
                    // When a name is given, the music lists chain is fetched or created, and its
                    // first playlist whose title contains the name, ignoring case, is taken.
                    var lid = _store.GetOrCreateChainByTitle(MusicListsChain);
                    pl = _store.GetBlocks(lid).FirstOrDefault(b =>
                        b.Proc == Block.PlaylistProc && b.Title.Contains(want, StringComparison.OrdinalIgnoreCase));
                }
                // Without a match, the first playlist on the trail is used; when there is none at
                // all, a hint is shown.
                pl ??= PlaylistsOnTrail().FirstOrDefault();
                if (pl == null) { Status.Text = "▶ No music chain to stream — make one (tick songs → 🎵 PLAY) or name one: dev:stream tom"; return; }
                MountStreamPlayer(pl);   // the SAME door the speaker glyph opens
                return;
            }
            // RunProbe reads the app's value from the current user's Run key, opened read-only,
            // and gives "(no entry)" when the key or the value is missing.
            string RunProbe()
            {
                using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false);
                return k?.GetValue("ZalveMex") as string ?? "(no entry)";
            }
            if (q.Trim().Equals("dev:sendto", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The newest block is taken as the photo.
                AskSendTo(_store.MaxBlockId() - 1);   // newest gloss = the photo — the SAME door the Ask uses
                return;
            }
            if (q.Trim().Equals("dev:startup", StringComparison.OrdinalIgnoreCase))
            {
                // The SAME two root writes StartupEntry.Set makes, read back before/off/on.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The Run entry is read three times: before, after turning startup off, and after
                // turning it back on.
                Log.Write($"[startup-test] before : {RunProbe()}");
                StartupEntry.Set(false);
                Log.Write($"[startup-test] after OFF: {RunProbe()}");
                StartupEntry.Set(true);
                var s3 = RunProbe();
                Log.Write($"[startup-test] after ON : {s3}");
                // The test passes when the final entry points into a bin\Debug folder, and the
                // verdict is also shown in the upper instructions.
                bool manual = s3.Contains(@"\bin\Debug\", StringComparison.OrdinalIgnoreCase);
                Log.Write($"[startup-test] {(manual ? "PASS — the dev pointer came back" : "FAIL — it demoted to the install")}");
                ShowUpperInstructions("Start with Windows:", manual ? "dev pointer survived off→on" : "DEMOTED to the install — see log", false);
                return;
            }
            if (q.Trim().Equals("dev:sprobe", StringComparison.OrdinalIgnoreCase))
            {
                // The PROBE ON: bing's own shape, one suggestions fetch, the raw
                // host reply written beside the log whatever else happens.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                SearchProbeAsync();
                return;
            }
            if (q.Trim().Equals("dev:buildbar", StringComparison.OrdinalIgnoreCase))
            {
                // Inspection write: build the FUSES + BUS bar onto the live stage.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevBuildBar();
                return;
            }
            if (q.Trim().StartsWith("dev:filelist", StringComparison.OrdinalIgnoreCase))
            {
                // dev:filelist [suite|reset] — the filelist's bullied-consumer battery.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevFileListBattery(q.Trim()["dev:filelist".Length..].Trim());
                return;
            }
            // The pattern accepts bare "dev:sjudge" or one added word ending in "off"; "dev:sjudge
            // xyzoff" passes "xyz", and the bare form passes null.
            if (Regex.IsMatch(q.Trim(), @"^dev:sjudge(\s+\w+off)?$", RegexOptions.IgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                var hit = Regex.Match(q.Trim(), @"\s+(\w+)off$", RegexOptions.IgnoreCase);
                SearchJudgeAsync(hit.Success ? hit.Groups[1].Value.ToLowerInvariant() : null);
                return;
            }
            if (q.Trim().StartsWith("dev:search", StringComparison.OrdinalIgnoreCase))
            {
                // The TYPING DOOR: set the box the way a keystroke does, so the
                // NATURAL DROP fires itself. Nothing synthesized — one path.
                var typed = q.Trim()["dev:search".Length..].Trim();
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The box is cleared with the flag up and then set with the flag down, so this
                // assignment takes the ordinary text-change path.
                RecallBox.Text = typed;
                Log.Write($"[dev] search typed: \"{typed}\"");
                return;
            }
            if (q.Trim().StartsWith("dev:picktest ", StringComparison.OrdinalIgnoreCase))
            {
                // dev:picktest <title> — inspection write through the REAL pick path
                var ptTitle = q.Trim()["dev:picktest ".Length..].Trim();
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                PickTest(ptTitle);
                return;
            }
            if (q.Trim().Equals("dev:pick", StringComparison.OrdinalIgnoreCase))
            {
                // Inspection: open the Pick Mode card chooser (off the live trail).
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                OpenChainPick();
                return;
            }
            if (q.Trim().Equals("dev:geo", StringComparison.OrdinalIgnoreCase))
            {
                // nested-window geometry: every panel's position AND visibility,
                // root → chip — the engineer's map for a sheared overlay
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                try
                {
                    // Each dump records visibility, enabled and hit-test flags, opacity, size, and
                    // the top-left position in window coordinates; a hidden element gets NaN as
                    // its position.
                    var sb = new System.Text.StringBuilder();
                    void Dump(string tag, FrameworkElement p)
                    {
                        var at = p.IsVisible
                            ? p.TranslatePoint(new Point(0, 0), this) : new Point(double.NaN, double.NaN);
                        sb.Append($"{tag}: vis={p.Visibility} isVis={p.IsVisible} en={p.IsEnabled} hit={p.IsHitTestVisible} op={p.Opacity:0.00} " +
                                  $"size={p.ActualWidth:0}x{p.ActualHeight:0} at={at.X:0},{at.Y:0} | ");
                    }
                    Dump("chip", SecondReopenBtn);
                    // The parent and grandparent are dumped only when they are FrameworkElements.
                    if (SecondReopenBtn.Parent is FrameworkElement mon) Dump("parent", mon);
                    if (SecondReopenBtn.Parent is FrameworkElement mon2 && mon2.Parent is FrameworkElement gp)
                        Dump("gparent", gp);
                    Dump("ActiveBox", ActiveBox);
                    Dump("ActiveHost", ActiveHost);
                    Dump("pill", PlaylistPill);
                    // A hit test runs at a point 12 units in from the chip's right edge, halfway
                    // down, and reports the type and name found there.
                    if (SecondReopenBtn.IsVisible)
                    {
                        var c = SecondReopenBtn.TranslatePoint(
                            new Point(SecondReopenBtn.ActualWidth - 12, SecondReopenBtn.ActualHeight / 2), this);
                        var hit = InputHitTest(c) as DependencyObject;
                        sb.Append($"hit@centre {c.X:0},{c.Y:0} → {hit?.GetType().Name ?? "null"}{((hit as FrameworkElement)?.Name is { Length: > 0 } nm ? $"#{nm}" : "")}");
                    }
                    Log.Write("[geo] " + sb);
                    Log.FlushNow();  // inspection moment: the verdict suit reads this line next
                    // The status line shows at most the first 240 characters, while the log keeps
                    // the whole text.
                    Status.Text = "📐 " + sb.ToString()[..Math.Min(240, sb.Length)];
                }
                catch (Exception ex) { Status.Text = "📐 " + ex.Message; }
                return;
            }
            if (q.Trim().Equals("dev:hit", StringComparison.OrdinalIgnoreCase))
            {
                // "dev: stub" — the same PROBE ON the renderer runs, sent through
                // it: arm ONE Preview observer (cannot disturb the next hit);
                // the next click down reports the held element's ordered
                // ancestry — what the no-show described and what it hit
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                Status.Text = "🎯 The next click is probed, not delivered.";
                // probe is declared first so the lambda can refer to itself and remove itself from
                // PreviewMouseDown on its first call.
                MouseButtonEventHandler probe = null!;
                probe = (_, ev) =>
                {
                    PreviewMouseDown -= probe;
                    var at = ev.GetPosition(this);
                    var chain = new System.Text.StringBuilder();
                    // Starting from the element under the click, the loop climbs the visual tree
                    // to the root, writing each type and name.
                    for (var e = InputHitTest(at) as DependencyObject; e != null;
                         e = System.Windows.Media.VisualTreeHelper.GetParent(e))
                        chain.Append($"{e.GetType().Name}{(e is FrameworkElement f2 && !string.IsNullOrEmpty(f2.Name) ? $"#{f2.Name}" : "")} < ");
                    Log.Write($"[hit] {at.X:0},{at.Y:0} → {chain}");
                    Log.FlushNow();
                    // The status shows at most 220 characters of the chain.
                    Status.Text = "🎯 " + chain.ToString()[..Math.Min(220, chain.Length)];
                    ev.Handled = true;   // the probed click stops here
                };
                // Attached as a Preview handler, the probe sees the next mouse-down before the
                // element under the pointer does.
                PreviewMouseDown += probe;
                return;
            }
            if (q.Trim().Equals("dev:hitstrip", StringComparison.OrdinalIgnoreCase))
            {
                // dev:route's break, answered: at dev:hit's exact hover point — chip
                // and chain centre — is the pointer on the ink or on the drop scrim?
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevHitStrip();
                return;
            }
            if (q.Trim().Equals("dev:hittitles", StringComparison.OrdinalIgnoreCase))
            {
                // The hovered-title rendering of the chip problem: which title
                // does the stack treatment strip onto?
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevHitTitles();
                return;
            }
            if (q.Trim().Equals("dev:daylinktest", StringComparison.OrdinalIgnoreCase))
            {
                // Throwaway-data write check: the day-link mint + Meta round trip
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                string result;
                // Any exception from DayLinkTest becomes the logged result, and FlushNow writes
                // the log out at once.
                try { result = DayLinkTest(); }
                catch (Exception ex) { result = "failed: " + ex.Message; }
                Log.Write($"[daylinktest] {result}");
                Log.FlushNow();
                return;
            }
            if (q.Trim().Equals("dev:orb", StringComparison.OrdinalIgnoreCase))
            {
                // OrbConstellation.DevRender = "debug 3d renderer… capture" — one
                // window, one picture, shown, closed; the NEXT reveal of ITS OWN block
                // gets a fresh instance (idle guard), so those two scripted looks are
                // the only cost — and this command.
                var yearsOrb = _store.PhotoYears().Where(y => y.Year < DateTime.Now.Year).ToList();
                // Only years before the current one qualify; one is chosen at random and rendered
                // with DevRender set.
                if (yearsOrb.Count > 0)
                {
                    OrbConstellation.DevRender = true;
                    var pick = yearsOrb[Random.Shared.Next(yearsOrb.Count)];
                    ShowConstellation(pick.Year, pick.Count);
                }
                else
                    Status.Text = "✨ No year holds enough pictures yet.";
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                return;
            }
            if (q.Trim().StartsWith("dev:unbuild", StringComparison.OrdinalIgnoreCase))
            {
                var ownedShot = q.Trim()["dev:unbuild".Length..].Trim();
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevUnbuild(ownedShot);
                return;
            }
            if (q.Trim().StartsWith("dev:purgeshots", StringComparison.OrdinalIgnoreCase) ||
                q.Trim().StartsWith("dev:purge", StringComparison.OrdinalIgnoreCase))
            {
                // dev:purge <id,id> | dev:purge "Title" — delete real blocks + their files
                var pcmd = q.Trim().StartsWith("dev:purgeshots", StringComparison.OrdinalIgnoreCase)
                    ? "dev:purgeshots" : "dev:purge";
                // The longer prefix is tested first, so "dev:purgeshots" is not cut as "dev:purge"
                // with "shots" left as the target.
                var pTarget = q.Trim()[pcmd.Length..].Trim();
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevPurgeShots(pTarget);
                return;
            }
            if (q.Trim().StartsWith("dev:tiles", StringComparison.OrdinalIgnoreCase))
            {
                // dev:tiles <style> — switch all library tile imagery live
                string style = q.Trim().Length > 9 ? q.Trim()[9..].Trim().ToLowerInvariant() : "a";
                // The style is lower-cased, and only "a", "b" and "off" are kept; any other word,
                // or none, becomes "a".
                if (style != "a" && style != "b" && style != "off") style = "a";
                // The style is applied to BlockVM, saved as a setting, and the view is reloaded.
                BlockVM.TileArt = style;
                _store.SetSetting("ui:tileArt", style);
                RecallBox.Text = "";
                Reload();
                Status.Text = $"🖼 Tile art: {style}";
                return;
            }
            if (q.Trim().Equals("dev:favnudge", StringComparison.OrdinalIgnoreCase))
            {
                // Re-arm the favourite banner as if this chain had just been
                // laid down untouched — for checking the PIN-clears-it rule.
                RecallBox.Text = "";
                // force: true re-arms the nudge for the active chain.
                ScheduleFavNudge(ActiveChainId(), force: true);
                return;
            }
            if (q.Trim().Equals("dev:orb", StringComparison.OrdinalIgnoreCase))
            {
                // Self-render the tab-orb's ContentControl (visual content can't be
                // captured by an offscreen window's RenderTargetBitmap). Proves the
                // orb as actually laid out — images, ellipse clip, scale transform.
                RecallBox.Text = "";
                // _float is null when the orb is not on.
                if (_float == null) { Status.Text = "🔮 The orb isn't on right now."; return; }
                _float.DumpRender();
                Status.Text = "🔮 Orb self-render written to orb_render.png beside the log.";
                return;
            }
            if (q.Trim().Equals("dev:flight", StringComparison.OrdinalIgnoreCase))
            {
                // The moment preview: plant two pages and a chain, then roll the
                // actual droplift — each of the three figures steps its pages, and
                // the chain capsule opens NOW with one card born inside it (the
                // same nearest-card move a natural drop makes).
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                DevFlight();
                return;
            }
            if (q.Trim().Equals("dev:teachup", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // Up to 12 recent blocks without tags are fetched; when there are none, only a
                // status line is shown.
                var un = _store.BlocksWithoutTags(12);
                if (un.Count == 0) { Status.Text = "🏷 Every recent block already has a handle."; return; }
                OpenTeachUp(un);
                return;
            }
            // The plain word "index" opens the explorer, as well as the dev: form.
            if (q.Trim().Equals("index", StringComparison.OrdinalIgnoreCase) ||
                q.Trim().Equals("dev:index", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                OpenIndexExplorer();
                return;
            }
            if (q.Trim().Equals("reminders", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                ShowReminders_Click(this, new RoutedEventArgs());   // the SAME door the ⏰ tab lights
                return;
            }
            if (q.Trim().Equals("dev:reminders", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The hub opens as a modal dialog and is given RefreshReminderCount to call.
                new RemindersHub(_store, RefreshReminderCount) { Owner = this }.ShowDialog();
                return;
            }
            if (q.Trim().Equals("dev:font", StringComparison.OrdinalIgnoreCase))
            {
                // Open the title-font picker with this chain's own title set in each
                // face — the same door the drawer's 𝒯 opens. Picking saves to this
                // install (Meta stageTitleFont) and every stage title re-lays itself.
                // NEW-MACHINE AUDIT: the search timer must not outrun this pick
                _debounce.Stop();
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The sample is the active drop chain's display title, upper-cased and spaced out;
                // with no title, a fixed sample is used.
                var sample = _store.GetChain(ActiveDropChainId())?.Title is { Length: > 0 } cSample
                    ? ChainVM.Spaced(ChainDisplayName(cSample).ToUpperInvariant()) : "A I   F O R E F R O N T";
                // The callback stores the chosen font on ChainVM and in the settings, then
                // reloads, and also refreshes the second panel when it is open.
                StageFontPicker.Show(this, sample, ChainVM.StageFontName, font =>
                {
                    ChainVM.StageFontName = font;
                    _store.SetSetting("stageTitleFont", font);
                    Log.Write($"[font] stage title → {font}");
                    Reload();
                    if (SecondChainOpen) RefreshSecondChain();
                    Status.Text = $"🔤 Stage title now set in {font}.";
                });
                return;
            }
            if (q.Trim().Equals("second", StringComparison.OrdinalIgnoreCase))
            {
                // queued search must not land on the freshly-closed panel
                _debounce.Stop();
                // Inspection open/close of the 2nd panel — same thing its header 📌 and the
                // palette's "📌 2nd" do. Lets the verdict suite exercise it topmost, off-screen.
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // When the second panel is open, the command only closes it.
                if (SecondChainOpen) { CloseSecondChain(true); return; }
                long activeId = ActiveDropChainId();
                // SAME RULE AS THE OPEN CHAIN: the forgotten 2nd button
                // reopens the LAST chain OUT (Pin remembers in), whatever is
                // laid down now — drops refresh the memory, never follow it
                long next = _history.OfType<ChainHist>().Select(h => h.Id).FirstOrDefault(id => id != activeId);
                // next is the newest history chain that is not the active one; FirstOrDefault
                // gives 0 when there is none, which ends here with the hint.
                if (next <= 0) { Status.Text = "⛓ No second chain to show yet — open another chain first."; return; }
                OpenSecondChain(next);
                return;
            }
            // Three words, including the playlist Proc value itself, all open the music lists
            // chain.
            if (q.Trim().Equals("playlists", StringComparison.OrdinalIgnoreCase) ||
                q.Trim().Equals(Block.PlaylistProc, StringComparison.OrdinalIgnoreCase) ||
                q.Trim().Equals("music chains", StringComparison.OrdinalIgnoreCase))
            {
                // Inspection: lay Playlists down as a chain — same thing as its thumbnail.
                // queued search must not land on the freshly-opened chain
                _debounce.Stop();
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The chain is created if it is missing, and then opened.
                long libId = _store.GetOrCreateChainByTitle(MusicListsChain);
                Activate(new ChainHist(libId));   // the one door every chain opens through
                ShowUpperInstructions("🎼 Every music chain you've made — ", "drag one onto a workbench to pour its songs in.");
                return;
            }
            if (q.Trim().Equals("dev:reminder", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // a pending one if any, else the newest real card — due-now, for the eye
                var block = _store.GetPendingReminders().Select(r => _store.GetBlock(r.BlockId))
                                  .FirstOrDefault(b => b != null) ?? _store.GetViewedTrail(1).FirstOrDefault();
                // A pending reminder's block is preferred, and otherwise the newest viewed block
                // is used; with neither, only a status line is shown.
                if (block == null) { Status.Text = "No block to preview a reminder on."; return; }
                // The preview reminder has Id -1, the aggressive mode, a daily repeat, and a due
                // time one minute in the past.
                var preview = new Reminder { Id = -1, BlockId = block.Id, Mode = ReminderMode.Aggressive,
                    Message = block.Title, Repeat = ReminderRepeat.Daily, DueUtc = DateTime.UtcNow.AddMinutes(-1) };
                new ReminderPopup(block, preview, Snooze, ReminderDone, GotItReminder, RetireReminder).Show();
                return;
            }
            if (q.Trim().Equals("dev:drivealert", StringComparison.OrdinalIgnoreCase))
            {
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // A sample drive alert opens as a modal dialog.
                new DriveAlert("Sunshine (2007)", "E:", "MY PASSPORT", null) { Owner = this }.ShowDialog();
                return;
            }
            if (q.Trim().StartsWith("dev:tag ", StringComparison.OrdinalIgnoreCase))
            {
                // dev:tag <block id> <keywords…> — the Cataloger's handle writes, one block
                // at a time, through the SAME stamp the audit uses.
                var rest = q.Trim()["dev:tag ".Length..].Trim();
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // The text splits at the first space, with the id before it and the keywords after
                // it; "dev:tag 42 lake cabin" stamps "lake cabin" on block 42.
                int sp = rest.IndexOf(' ');
                // A missing space, an id that does not parse, or an unknown block all fall through
                // to the usage line.
                if (sp > 0 && long.TryParse(rest[..sp], out var tagId))
                {
                    var tagB = _store.GetBlocksByIds(tagId).FirstOrDefault();
                    if (tagB != null)
                    {
                        var raw = rest[(sp + 1)..].Trim();
                        StampKeywords(tagId, raw);
                        Status.Text = $"🏷 \"{raw}\" now finds \"{tagB.Title}\".";
                        return;
                    }
                }
                Status.Text = "Usage: dev:tag <block id> <keywords…>";
                return;
            }
            if (q.Trim().StartsWith("dev:resee", StringComparison.OrdinalIgnoreCase))
            {
                var seenId = q.Trim()["dev:resee".Length..].Trim();
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                // A block id that parses goes to DevResee; anything else shows the usage line.
                if (long.TryParse(seenId, out var block)) DevResee(block);
                else Status.Text = "Usage: dev:resee <block id>";
                return;
            }
            if (q.Trim().StartsWith("dev:standup", StringComparison.OrdinalIgnoreCase))
            {
                // dev:standup <block id> — put the machine in the corner, through the
                // SAME 📛 the card's moimoi uses, so the posture holds while it's read
                var id = q.Trim()["dev:standup".Length..].Trim();
                _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
                if (long.TryParse(id, out var block)) DevStandUp(block);
                else Status.Text = "Usage: dev:standup <block id>";
                return;
            }
            // Text that reads as a date range ends here: a single day loads that day, and a span
            // lists up to 60 blocks from Start through End.
            var range = ParseRange(q);
            if (range != null)
            {
                // End gets one day added so that the whole last day falls inside the range.
                if (range.SingleDay) LoadDay(range.Start);
                else ShowResult(_store.BlocksInRange(ToFt(range.Start), ToFt(range.End.AddDays(1)), 60),
                                "🗓  " + Cap(range.Label), $"{range.Label}.");
                return;
            }
            // The chain builders then get their turn, from a file list first and from a prompt
            // second.
            if (TryBuildFileListChain(q)) return;
            if (TryBuildChainFromPrompt(q)) return;
            // Spending words such as "total", "spent" or "how much" send the question to the money
            // ledger, but only when questions are enabled.
            if (QuestionsEnabled && Regex.IsMatch(q, @"\b(total(s)?|spent|paid|cost(s)?|how much|add up|sum)\b",
                RegexOptions.IgnoreCase))
            {
                RunMoneyLedger(q, null);
                return;
            }
            // On the plain search path, the ask panel is hidden and the citations are cleared
            // before the query is stored as the transient search.
            AskPanel.Visibility = Visibility.Collapsed;
            _citeLand.Clear();
            _transientSearch = q;
            _related = null;   // an active search is not ambient recall
            _debounce.Stop();  // drive the blocks directly; don't let an old query re-run later
            // Reload(true) runs the search at once with the stored query.
            Reload(true);
            Status.Text = $"🔎 Everything matching “{q}” — hover any block to see why it's here.";
        }

    }
}
