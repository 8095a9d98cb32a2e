using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Recall;

public partial class MainWindow : Window
{
    // ----- ZalveMex ring: one capture kind, then offer "Send to…" for anything new ----
    private async Task RingCaptureAsync(int x, int y, string kind)
    {
        if (_llBadge == null) return;
        _llCapturing = true;
        // Snapshot of the newest block id. Any block whose id is above it was made by this
        // capture, which decides whether "Send to…" is offered.
        var before = _store.MaxBlockId();
        var monitor = Interop.MonitorBoundsAt(x, y, false);
        _lastClipScreenPx = monitor;
        try
        {
            try
            {
                switch (kind)
                {
                    case "screen":
                    {
                        // Hide the badge and wait 160 ms so it is off screen before the shot is
                        // taken.
                        _llBadge.Hide();
                        await Task.Delay(160);
                        var bounds = monitor;
                        // The virtual screen only differs from the primary when more than one
                        // monitor is present. With one monitor, the monitor under the ring point
                        // is captured without asking.
                        var multiMonitor = (int)SystemParameters.VirtualScreenWidth != (int)SystemParameters.PrimaryScreenWidth
                            || (int)SystemParameters.VirtualScreenHeight != (int)SystemParameters.PrimaryScreenHeight;
                        if (multiMonitor)
                        {
                            var cursorTag = new CursorTag("Click the Monitor ", "you want Captured", "right-click cancels");
                            cursorTag.Show();
                            int clickX, clickY;
                            try
                            {
                                (clickX, clickY) = await GlobalMouseHook.NextClickAsync(OverHideCorner);
                            }
                            finally
                            {
                                cursorTag.Close();
                            }
                            // int.MinValue means the pick was cancelled. The badge is reshown here
                            // because the finally below is never reached on this path.
                            if (clickX == int.MinValue)
                            {
                                Status.Text = "Full screen capture cancelled.";
                                _llBadge?.Show();
                                break;
                            }
                            bounds = Interop.MonitorBoundsAt(clickX, clickY, false);
                            // Keep the clip bounds in step with the monitor actually picked, not
                            // the one under the ring.
                            _lastClipScreenPx = bounds;
                            await Task.Delay(80);
                        }

                        System.Drawing.Bitmap shot = null;
                        try
                        {
                            shot = await ShotWithoutPanelAsync(bounds, "FULL (ring)");
                            var chainId = ActiveDropChainId();
                            var root = Interop.RootWindowFromPoint(x, y);
                            var anchor = _llAnchor ?? CaptureAnchor.ResolveAt(root);
                            // The region is the whole bitmap, so the full monitor is captured.
                            var block = _capture.CaptureRegion(shot, new System.Drawing.Rectangle(0, 0, shot.Width, shot.Height), chainId, anchor);
                            if (block != null)
                            {
                                CaptureSound.Play();
                                Reload(false);
                                IndexOcrInBackground(block);
                                ResolveTargetInBackground(block);
                            }
                        }
                        finally
                        {
                            // Dispose the shot and bring the badge back even when capture or
                            // indexing setup throws.
                            shot?.Dispose();
                            _llBadge?.Show();
                        }
                        break;
                    }
                    case "box":
                        _llBadge.Hide();
                        try { await RegionSnip(); }
                        finally { _llBadge?.Show(); }
                        break;
                    case "file":
                        _llBadge.Hide();
                        try { await PointGrab("file"); }
                        finally { _llBadge?.Show(); }
                        break;
                    case "program":
                        _llBadge.Hide();
                        try { await PointGrab("program"); }
                        finally { _llBadge?.Show(); }
                        break;
                    case "element":
                        _llBadge.Hide();
                        try { await PageGrab(); }
                        finally { _llBadge?.Show(); }
                        // The element pick arrives later, so new-block detection is handed off
                        // with the same snapshot. The return skips the "Send to…" check below, but
                        // the outer finally still runs.
                        AwaitPickedElement(before);
                        return;
                    case "video":
                        // These kinds hand over to QuickCapture and return, so they never reach
                        // the "Send to…" prompt.
                        _llHidGui = false;
                        StopZalveMexCapture("ring → Video");
                        await QuickCapture(CaptureKind.Video);
                        return;
                    case "reminder":
                        _llHidGui = false;
                        StopZalveMexCapture("ring → Reminder");
                        await QuickCapture(CaptureKind.Reminder);
                        return;
                    case "youtube":
                        _llHidGui = false;
                        StopZalveMexCapture("ring → YouTube");
                        await QuickCapture(CaptureKind.Mp3Watch);
                        return;
                }

                // Relies on block ids only growing. Nothing new means nothing to send.
                if (_store.MaxBlockId() > before) AskSendTo(before);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed. The finally still clears the capturing flag
                // and resumes the ring.
                Log.Write("ZalveMex capture: " + ex.Message);
            }
        }
        finally
        {
            _llCapturing = false;
            ZalveMexResume();
        }
    }

    // ----- Streamed player: YouTube's own player as the first tile of the strip ----
    private async void PlayInStream(Block tag, string title, List<(string, string)> ids)
    {
        // Only one player may run at a time, so every other player is stopped first.
        StopStream();
        StopMusic(true);
        StopInlineVideo(true);
        StopVlcVideo(true);
        _constellation?.DismissFast();
        _streamBlock = tag;
        var pl = tag;

        double tileH = ViewedTileHeight();
        // Worked example: a 200 px tile height gives 200 × 16/9 × 1.35 ≈ 480 px width.
        double tileW = tileH * 16d / 9d * 1.35;
        var grid = new Grid { Height = tileH };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(26d) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
        grid.Background = Ui.Brush("#0B0E14");

        var bar = new DockPanel { Margin = new Thickness(8d, 2d, 6d, 0d) };
        var next = SmallGlyphButton("⏭", "next song", () => StreamStep(pl, 1));
        var prev = SmallGlyphButton("⏮", "previous song", () => StreamStep(pl, -1));
        DockPanel.SetDock(next, Dock.Right);
        DockPanel.SetDock(prev, Dock.Right);
        bar.Children.Add(next);
        bar.Children.Add(prev);
        _streamNow = new TextBlock
        {
            Text = "▶ " + title,
            FontSize = 12d,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#E8EDF4"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = "YouTube's own player — visible by the rules; fold the strip and it pauses",
        };
        bar.Children.Add(_streamNow);
        Grid.SetRow(bar, 0);
        grid.Children.Add(bar);

        _streamWeb = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.Black };
        Grid.SetRow(_streamWeb, 1);
        grid.Children.Add(_streamWeb);
        WirePopupHoles();

        _streamTile = new Border
        {
            Child = grid,
            Tag = pl,
            Width = tileW,
            Margin = new Thickness(0d, 0d, LaneArrowGap, 0d),
            CornerRadius = new CornerRadius(12d),
            Background = Ui.Brush("#0B0E14"),
            BorderBrush = Ui.Brush("#FF3D3D"),
            BorderThickness = new Thickness(2d),
            Padding = new Thickness(2d),
            ToolTip = title + " — playing through YouTube's player",
        };

        if (pl != null)
        {
            // Remove earlier tiles for the same block so it shows once, at the front. ToList is
            // needed because the strip's children are changed while being filtered.
            foreach (var old in ViewedStrip.Children.OfType<FrameworkElement>()
                         .Where(fe => fe.Tag is Block other && other.Id == pl.Id).ToList())
                ViewedStrip.Children.Remove(old);
        }
        ViewedStrip.Children.Insert(0, _streamTile);
        ViewedScroll.ScrollToHorizontalOffset(0d);
        UpdateViewedArrows();
        if (pl != null)
        {
            // A failed view log must not stop playback.
            try { _store.LogViewed(pl.Id); } catch { }
        }

        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall", "webview2");
            Directory.CreateDirectory(folder);
            // The saved position is keyed by the first video only. A missing or non-numeric value
            // starts at 0. For example, 125 seconds logs as 2:05.
            int resumeAt = ids.Count > 0 && int.TryParse(_store.GetSetting("yt:pos:" + ids[0].Item1), out var pos) ? pos : 0;
            if (resumeAt > 0)
                Log.Write($"[stream] resuming {ids[0].Item1} at {resumeAt / 60}:{resumeAt % 60:00}");
            File.WriteAllText(Path.Combine(folder, "stream.html"), StreamPage(ids, resumeAt));

            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(folder, "profile"), YtPlayerEnvOptions);
            await _streamWeb.EnsureCoreWebView2Async(env);
            var core = _streamWeb.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // The host in the Navigate address must be the one StreamHost names, or the page won't
            // be served from the folder.
            core.SetVirtualHostNameToFolderMapping(StreamHost, folder, CoreWebView2HostResourceAccessKind.Allow);
            core.WebMessageReceived += (_, e) => OnStreamMessage(pl, e);
            core.Navigate("https://stream.zalvemex.local/stream.html");

            Status.Text = ids.Count == 1
                ? "▶ \"" + title + "\" is playing in the Working History."
                : $"▶ \"{title}\" — {ids.Count} songs through YouTube's player.";
            Log.Write($"[stream] mounted {pl?.Id.ToString() ?? "(no block)"} \"{title}\" — {ids.Count} video(s)");
        }
        catch (Exception ex)
        {
            Log.Write("[stream] WebView2 failed: " + ex.Message);
            Status.Text = "▶ Couldn't start the streamed player — " + ex.Message;
            // Tear down whatever was mounted, since the method is async void and nothing above can
            // recover.
            StopStream();
        }
    }

    // ----- YouTube search: ticking a result files it into the playlist library ----
    private async void OnYtResultTicked(BlockVM vm, bool on)
    {
        try
        {
            var url = vm.Source.Target ?? "";
            var videoId = BrowserLink.YouTubeId(url);
            if (videoId == null) return;

            if (!on)
            {
                // A value of 0 means filing is still in progress. Only an already filed block is
                // queued for removal.
                if (_ytTicked.Remove(videoId, out var wasBlock) && wasBlock > 0L)
                {
                    _musicTickPending[wasBlock] = false;
                    _musicTickFlush?.Stop();
                    _musicTickFlush?.Start();
                }
                return;
            }

            // Placeholder 0 blocks a second tick while the first is still filing across the await.
            if (_ytTicked.ContainsKey(videoId)) return;
            _ytTicked[videoId] = 0L;

            var title = vm.Source.Title.TrimStart('▶', ' ');
            // A window title of "YouTube" carries no channel name.
            var channel = vm.Source.WindowTitle == "YouTube" ? null : vm.Source.WindowTitle;
            var chainId = _store.GetOrCreateChainByTitle(PlaylistLibraryChain);
            var watchUrl = "https://www.youtube.com/watch?v=" + videoId;
            // Reuse a block already in the library for this watch URL instead of filing a
            // duplicate.
            var existing = _store.FindBlockByTargetInChain(chainId, watchUrl);
            var block = existing.HasValue ? _store.GetBlock(existing.Value) : null;
            if (block == null)
            {
                Status.Text = "▶ Adding \"" + Trunc(title, 40) + "\"…";
                block = await FileYouTubeVideoBlockAsync(url, title + " - YouTube", chainId, title, channel);
            }

            // The result may have been unticked during the await. The block stays filed but is not
            // queued.
            if (!vm.IsSelected)
            {
                _ytTicked.Remove(videoId);
                return;
            }

            _ytTicked[videoId] = block.Id;
            Log.Write($"[ytsearch] ☑ ticked {videoId} → block {block.Id}");
            _musicTickPending[block.Id] = true;
            if (_musicTickFlush == null)
            {
                // A 90 ms background timer coalesces rapid ticks into one FlushMusicTicks call.
                _musicTickFlush = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(90) };
                _musicTickFlush.Tick += (_, _) =>
                {
                    // Stop first so one burst of ticks flushes once.
                    _musicTickFlush.Stop();
                    FlushMusicTicks();
                };
            }
            // Restarting pushes the flush to 90 ms after the latest tick.
            _musicTickFlush.Stop();
            _musicTickFlush.Start();
        }
        catch (Exception ex)
        {
            Log.Write("[ytsearch] tick: " + ex.Message);
        }
    }
}
