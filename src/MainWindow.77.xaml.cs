/*
 * Holds three main-window features: a guided-tour step that shows where captures come from and
 * land, a manual update, and a YouTube click-capture. The update runs in a fixed order: it
 * snapshots the vault off the UI thread, streams the installer to the temp folder while reporting
 * progress, then starts the installer. The YouTube capture shares one YouTubeGrab object among a
 * background hover watcher, the global mouse hook and the escape claim. The capture awaits that
 * object's completion source, with a five-minute limit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // ===== Tour =====

        // Where captures come from and where they land: the capture column when it is showing,
        // otherwise the tab at the screen edge.
        async Task TourCaptureAsync(TourCtx t)
        {
            // With the capture column hidden, the capture buttons sit on the edge tab, so this
            // branch describes them in words instead of pointing at controls.
            if (!CaptureColumnShown)
            {
                await t.Say("Capture from the tab", "Move the mouse to the left edge of your screen: the ZalveMex tab has CAPTURE under it — Program, Box, File, Page, Video, YouTube, Reminder. One click each.", null);
                Border chainTitle = _titleSetChain;
                // This step is skipped unless the chain title exists and is visible, so the tour
                // never points at a hidden element.
                if (chainTitle != null && chainTitle.IsVisible)
                    await t.Show(chainTitle, "Captures land here", "Whatever you capture arrives in the chain on your 2nd rail. “Set chain to…” in its title picks another.", 0.5, 0.5, null);
                await t.Show(SecondHost, "Your build bench", "The chain on your 2nd rail — captures join it at the front.", ScoutFloor, 0.5, null);
                await t.Say("Or just drop it in", "Drag files from Explorer onto either rail, or press Ctrl+V to paste a picture, a link or a file.", null);
                // The return keeps the column-based steps below from also running.
                return;
            }

            await t.Show(CaptureHeadBtn, "CAPTURE", "Keep anything on your screen in one click — it becomes a block you can find again.", 0.5, 0.15, null);
            // Only visible rows are used, and at most three are toured, each with a fixed 3200
            // duration. A row whose tooltip is not a string gets empty body text.
            var rows = CaptureGutterRows.Children.OfType<Border>().Where(r => r.IsVisible).ToList();
            foreach (Border row in rows.Take(3))
                await t.Show(row, GutterRowLabel(row), row.ToolTip as string ?? "", 0.4, 0.5, 3200);
            await t.Show(SecondHost, "Where captures land", "Straight into the chain on your 2nd rail — that's your build bench.", ScoutFloor, 0.5, null);
            await t.Say("Or just drop it in", "Drag files from Explorer onto either rail, or press Ctrl+V to paste a picture, a link or a file.", null);
        }

        // ===== Update =====

        // Snapshot the vault first, then fetch the installer with live progress and hand over to it.
        async void UpdateFromSite_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is declared outside the try so the catch can mark it failed. It is
            // cleared after the hand-off so a later exception cannot mark a launched update as
            // failed.
            UpdateFlight? flight = null;
            // The outer finally re-enables the button on every exit: success, the early return
            // after a failed snapshot, or an exception.
            try
            {
                try
                {
                    UpdateFromSiteBtn.IsEnabled = false;
                    SettingsPopup.IsOpen = false;
                    flight = new UpdateFlight { Owner = this };
                    flight.Show();
                    flight.Phase("Snapshotting your vault", "So the way back is on disk before anything new arrives. Your chains and blocks are never touched by an update.");
                    // The snapshot runs on a pool thread so the window stays responsive. A null
                    // result means no snapshot exists, and the download never starts.
                    string? snapshot = await Task.Run(() => AutoBackup.SnapshotNow(_store, "pre-manual-update"));
                    if (snapshot == null)
                    {
                        flight.Fail("Couldn't snapshot the vault", "The update was not started — nothing changed. The log has the reason.");
                        return;
                    }

                    flight.Phase("Fetching the latest ZalveMex", "Straight from updates.example to this machine.");
                    string setupPath = Path.Combine(Path.GetTempPath(), "ZalveMex-win-Setup.exe");
                    using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                    using (HttpResponseMessage response = await http.GetAsync("https://updates.example/get?src=app", HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        // A missing Content-Length gives 0, which switches the progress text below
                        // to the open-ended "so far" form.
                        long total = response.Content.Headers.ContentLength.GetValueOrDefault();
                        await using (Stream source = await response.Content.ReadAsStreamAsync())
                        {
                            await using (FileStream target = File.Create(setupPath))
                            {
                                var buffer = new byte[65536];
                                long received = 0;
                                var clock = Stopwatch.StartNew();
                                long lastReport = 0;
                                int read;
                                while ((read = await source.ReadAsync(buffer)) > 0)
                                {
                                    await target.WriteAsync(buffer.AsMemory(0, read));
                                    received += read;
                                    // Reports are throttled to roughly one per 120 ms of elapsed
                                    // time rather than one per 64 KB chunk.
                                    if (clock.ElapsedMilliseconds - lastReport > 120)
                                    {
                                        lastReport = clock.ElapsedMilliseconds;
                                        // The rate is in MB per second, with a floor of 0.2 s on
                                        // elapsed time so early reports are not inflated. For
                                        // example, 30 MB after 6 s gives 5.0 MB/s, while 1 MB
                                        // after 0.05 s gives 5.0 rather than 20.
                                        double rate = received / 1048576.0 / Math.Max(0.2, clock.Elapsed.TotalSeconds);
                                        // With a known size, 52428800 of 104857600 bytes reports
                                        // 0.5 and "50.0 MB of 100.0 MB".
                                        if (total > 0)
                                            flight.Progress((double)received / total, $"{received / 1048576.0:0.0} MB of {total / 1048576.0:0.0} MB  ·  {rate:0.0} MB/s");
                                        else
                                            flight.Progress(0d, $"{received / 1048576.0:0.0} MB so far  ·  {rate:0.0} MB/s");
                                    }
                                }
                            }
                        }

                        flight.Complete("Handing you to the installer", "ZalveMex comes back on the new version. Your vault stays exactly where it is.");
                        // Shell execute launches the downloaded file as its own process.
                        Process.Start(new ProcessStartInfo(setupPath) { UseShellExecute = true });
                        flight.FadeAndClose(2200);
                        flight = null;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("UpdateFromSite: " + ex.Message);
                    // If the failure happened before the dialog existed, the message is only
                    // logged.
                    flight?.Fail("Couldn't fetch the update", "Check the connection and try again — nothing on this machine changed.");
                }
            }
            finally
            {
                UpdateFromSiteBtn.IsEnabled = true;
            }
        }

        // ===== YouTube capture =====

        // State shared between the capture, the hover watcher and the mouse/escape hooks.
        sealed class YouTubeGrab
        {
            /// <summary>
            /// Completion carries the picked pair, and null or a timeout counts as cancelled.
            /// Asynchronous continuations keep the awaiting capture from resuming inline on
            /// whichever hook or watcher thread completes it.
            /// </summary>
            public readonly TaskCompletionSource<(string, string)?> Done =
                new TaskCompletionSource<(string, string)?>(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// This is cleared once the wait ends, and again in the finally.
            /// </summary>
            public bool Resolving = true;
            public string? HoverLink;
            public string? PageUrl;
            public string? PageTitle;
            public IntPtr PageHwnd = IntPtr.Zero;
            public int Hx;
            public int Hy;
            public long HTick;
        }

        // Arms a click catcher over YouTube: the next video clicked (the playing one or a thumbnail)
        // is filed as a block. Escape or five idle minutes cancel.
        async Task CaptureYouTubeAsync()
        {
            var grab = new YouTubeGrab();
            CursorTag? tag = null;
            try
            {
                CloseClipAura();
                _clipAura = new ClipAura();
                _clipAura.Show();
                // A matching browser window is brought forward. Otherwise EnsureYouTubeAsync is
                // awaited before anything is armed.
                IntPtr browser = Interop.FindBrowserWindowTitled(" - YouTube");
                if (browser != IntPtr.Zero) Interop.BringToFront(browser);
                else await EnsureYouTubeAsync();

                SystemCursorSwap.Swap(CursorTag.YouTubeLogo(), _store);
                // The floating cursor tag is the fallback, used only when the system cursor swap
                // did not take.
                if (!SystemCursorSwap.IsSwapped) tag = CursorTag.Logo(CursorTag.YouTubeLogo());
                tag?.Show();
                Status.Text = "▶ Click any YouTube video — the playing one or any thumbnail.";

                // The hover watcher runs fire-and-forget on the pool and reads and writes the same
                // grab object as the hooks.
                _ = Task.Run(() => WatchYouTubeHoverAsync(grab));
                // The first callback is deliberately empty. Only the abort and click callbacks
                // feed the grab.
                GlobalMouseHook.StartWatch((_, _) => { }, () => OnYouTubeGrabAbort(grab), (x, y) => OnYouTubeGrabClick(grab, x, y));
                EscapeClaim.Start(() => OnYouTubeGrabEscape(grab));
                Log.Write("[ytgrab] armed — click catcher on");

                // Whichever finishes first wins. The five-minute delay yields null, and reading
                // Result is safe because Done has already completed when chosen.
                Task first = await Task.WhenAny(grab.Done.Task, Task.Delay(TimeSpan.FromMinutes(5)));
                (string, string)? picked = first == grab.Done.Task ? grab.Done.Task.Result : null;
                // Hooks and cursor are undone before filing so later clicks behave normally. The
                // finally repeats these steps for the exception and cancel paths.
                GlobalMouseHook.StopWatch();
                EscapeClaim.Stop();
                grab.Resolving = false;
                SystemCursorSwap.Restore();
                try { tag?.Close(); tag = null; } catch { }

                // The pattern binds the pair only when a video was picked.
                if (picked is not { } video)
                {
                    Status.Text = "▶ YouTube capture cancelled.";
                    return;
                }

                _clipAura?.SetPhase(ClipAura.Phase.Locked);
                try
                {
                    var (cx, cy) = Interop.CursorPos();
                    // The monitor bounds under the cursor are remembered for the filing step. Any
                    // failure here is swallowed so the video is still filed.
                    _lastClipScreenPx = Interop.MonitorBoundsAt(cx, cy, true);
                }
                catch { }
                // The two picked strings are passed through in order, with a zero and two nulls
                // for the remaining arguments.
                await FileYouTubeVideoBlockAsync(video.Item1, video.Item2, 0L, null, null);
            }
            finally
            {
                // This runs on every exit, including the cancel return and exceptions from the
                // filing step, and always closes the aura.
                grab.Resolving = false;
                GlobalMouseHook.StopWatch();
                EscapeClaim.Stop();
                SystemCursorSwap.Restore();
                try { tag?.Close(); } catch { }
                CloseClipAura();
            }
        }
    }
}
