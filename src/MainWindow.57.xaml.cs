using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow
{
    // ------------------------------------------------------------ preview

    // The pin's button closes the pinned preview: unpin it, then hide it.
    private void PopupPin_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Unpin();
        HideHover();
    }

    // The scrim the pinned preview is dimming: click it, and the preview closes.
    private void PinnedDismiss(object sender, MouseButtonEventArgs e)
    {
        // An unpinned preview leaves the click unhandled, so it reaches whatever is underneath.
        if (!_previewPinned) return;
        e.Handled = true;
        Unpin();
        HideHover();
    }

    // The pinned preview is no longer pinned: make the scrim pass-through again and hide the pin.
    private void Unpin()
    {
        _previewPinned = false;
        // With hit-testing off, clicks pass through the scrim to the timeline again.
        HoverOverlay.IsHitTestVisible = false;
        PopupPin.Visibility = Visibility.Collapsed;
        if (_pinnedVm != null) _pinnedVm.IsPinnedPreview = false;
        _pinnedVm = null;
    }

    // Dismiss the hover preview. Used by every "return to the timeline/path" action so we can never
    // launch or navigate behind a stale, half-faded overlay.
    // Does nothing while the preview is pinned — a window the user chose to keep.
    private void HideHover()
    {
        if (_previewPinned) return;            // a window the user chose to keep open
        _hover.Stop();
        _hideHover.Stop();
        // A failing audio stop must not keep the rest of the preview from being torn down.
        try { _hoverAudio.Stop(); } catch { }
        _hoverVm = null;
        _suppressHover = false;
        HoverOverlay.Visibility = Visibility.Collapsed;
        PlaceLaneArrows();
        SetTrailBlur(false);
        // Drop the page image AND the page's highlights — otherwise reopening the preview briefly
        // showed the previous window until the new capture landed.
        HoverImg.Source = null;
        HighlightLayer.Children.Clear();
        // The match strip is tied to this preview — out with it.
        MatchStrip.Visibility = Visibility.Collapsed;
        // Any callout shown next to the preview goes too.
        WhyCard.Visibility = Visibility.Collapsed;
        HighlightRailForBlock(null);
        HideUpperInstructions();
        ResetHoverZoom();
    }

    // Leaving the preview schedules an auto-dismiss on a timer, so crossing back over it cancels
    // it instead of tearing the preview down on the way past.
    private void HoverOverlay_MouseEnter(object sender, MouseEventArgs e)
    {
        _hideHover.Stop();
    }

    private void HoverOverlay_MouseLeave(object sender, MouseEventArgs e)
    {
        // Stopping first restarts the full delay, so each leave gets the whole interval.
        _hideHover.Stop();
        _hideHover.Start();
    }

    private void HoverOverlay_LeftClick(object sender, MouseButtonEventArgs e)
    {
        var vm = _hoverVm;
        if (vm == null) return;
        e.Handled = true;

        // A file, folder, website or app shortcut comes back to life — the actual thing.
        // A separately-captured photo of a file is the same thing: it has no live target, but it
        // still gets opened.
        var capturedImage = vm.Source.ScreenshotPath is { Length: > 0 } p && File.Exists(p)
                            && (vm.Source.AppName is "Screen clip" or "Image");
        // A phone capture reopens through the portal.
        var portalOpen = vm.IsPortal || (capturedImage && (string.IsNullOrEmpty(vm.Source.Proc) || vm.Source.Proc == "phone"));
        if (portalOpen || BlockOpener.HasReopenTarget(vm.Source))
        {
            HideHover();                 // never open while the preview is still on screen
            if (BlockOpener.Open(vm.Source))
            {
                SlideAwayAfterOpen(vm);
                Status.Text = BlockOpener.LastNote is { } note
                    ? $"Opened \"{vm.Source.Title}\" — ⚠ {note}."
                    : $"Opened \"{vm.Source.Title}\".";
            }
        }
        // Always return to where this block belongs.
        JumpToOwningChain(vm);
    }

    // Copy — a link goes as its address, a file as the file itself (so Ctrl+V in a folder drops
    // it), an image as a picture, and anything else as its words.
    private void HoverCopy_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var vm = _hoverVm;
        if (vm == null) return;
        try
        {
            // The order matters: a link wins over a file, and a file only if it still exists. Then
            // the shown picture, then the recognised text, and the title last, so something is
            // always copied.
            if (vm.IsLink && !string.IsNullOrEmpty(vm.Source.Target))
            {
                Clipboard.SetText(vm.Source.Target);
                Status.Text = "📋 Link copied to the clipboard.";
            }
            else if (vm.IsFile && File.Exists(vm.Source.Target))
            {
                Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { vm.Source.Target });
                Status.Text = "📋 File copied to the clipboard.";
            }
            else if (HoverImg.Source is BitmapSource bmp)
            {
                Clipboard.SetImage(bmp);
                Status.Text = "📋 Image copied to the clipboard.";
            }
            else if (!string.IsNullOrWhiteSpace(vm.Source.OcrText))
            {
                Clipboard.SetText(vm.Source.OcrText);
                Status.Text = "📋 Text copied to the clipboard.";
            }
            else
            {
                Clipboard.SetText(vm.Source.Title);
                Status.Text = "📋 Copied.";
            }
        }
        catch (Exception x) { Log.Write("HoverCopy failed: " + x.Message); Status.Text = "Copy failed."; }
    }

    // Rename — prompts for a new name over the old one. A playlist renames as a list; anything
    // else saves the new title, shows it on the preview and redraws.
    private void HoverRename_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        var vm = _hoverVm;
        if (vm == null) return;
        var dlg = new NameDialog("Rename this block", vm.Source.Title) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // When the list rename reports false, the plain title rename below runs instead.
        if (vm.IsPlaylist && RenameListFrom(_store.GetBlock(vm.Source.Id), dlg.Value!))
        {
            // The title is read back from the store, since the list rename may store a different
            // name than the one typed.
            HoverTitleText.Text = _store.GetBlock(vm.Source.Id)?.Title ?? dlg.Value;
            return;
        }
        _store.UpdateTitle(vm.Source.Id, dlg.Value!);
        vm.Source.Title = dlg.Value!;
        HoverTitleText.Text = dlg.Value!;
        HoverCaption.Text   = vm.AppAndTime;     // the app · time line is untouched by a rename
        Reload(false);
        Status.Text = "Renamed to \"" + dlg.Value + "\".";
    }

    private void HoverOverlay_RightClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        HideHover();
    }

    // A 560×260 spot just below the pointer, kept on the pointer's monitor (in WPF units);
    // the middle of the work area when the pointer can't be read.
    private Rect RouteSpotNearCursor()
    {
        try
        {
            var (x, y) = Interop.CursorPos();
            var mon = Interop.MonitorBoundsAt(x, y, true);
            // The cursor and monitor bounds are in device pixels, and this converts them to WPF
            // units. Without a presentation source the identity matrix leaves them unchanged.
            var toDip = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var cursor = toDip.Transform(new Point(x, y));
            var topLeft = toDip.Transform(new Point(mon.Left, mon.Top));
            var bottomRight = toDip.Transform(new Point(mon.Right, mon.Bottom));
            const double w = 560, h = 260;
            // The Math.Max keeps the upper bound at or above the lower one on a monitor narrower
            // than 576 units, because Math.Clamp throws when min exceeds max. In that case the
            // spot is pinned to the left edge plus 8.
            var left = Math.Clamp(cursor.X - w / 2, topLeft.X + 8, Math.Max(topLeft.X + 8, bottomRight.X - w - 8));
            var top = Math.Clamp(cursor.Y + 24, topLeft.Y + 8, Math.Max(topLeft.Y + 8, bottomRight.Y - h - 8));
            return new Rect(left, top, w, h);
        }
        catch
        {
            var wa = SystemParameters.WorkArea;
            // Half of 560 and 260 (280 and 130) centres the spot in the work area.
            return new Rect(wa.Left + wa.Width / 2 - 280, wa.Top + wa.Height / 2 - 130, 560, 260);
        }
    }

    // The bounds of the monitor under the pointer, in screen pixels; null when it can't be read.
    private static System.Drawing.Rectangle? CursorScreenPx()
    {
        try
        {
            var (x, y) = Interop.CursorPos();
            return Interop.MonitorBoundsAt(x, y, true);
        }
        catch
        {
            return null;
        }
    }

    // Files a YouTube video as a link block. Title and channel come from the caller when known,
    // else from YouTube's oEmbed answer, else from the page title.
    private async Task<Block> FileYouTubeVideoBlockAsync(string url, string pageTitle, long chainOverride = 0, string? knownTitle = null, string? knownChannel = null)
    {
        var id = YouTubeAudio.VideoIdOf(url);
        // Any YouTube URL form is normalised to the watch address when an id can be read.
        // Otherwise the URL is kept as given.
        var link = id != null ? "https://www.youtube.com/watch?v=" + id : url;
        var title = knownTitle ?? "";
        var channel = knownChannel ?? "";
        if (title.Length == 0)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                using var doc = JsonDocument.Parse(await http.GetStringAsync("https://www.youtube.com/oembed?format=json&url=" + Uri.EscapeDataString(link)));
                title = doc.RootElement.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                channel = doc.RootElement.TryGetProperty("author_name", out var a) ? a.GetString() ?? "" : "";
            }
            catch (Exception x) { Log.Write("[ytgrab] oembed: " + x.Message); }
        }
        if (title.Length == 0)
        {
            // A leading notification count such as "(3) " is stripped, and the text is cut before
            // " - YouTube". So "(3) Song - YouTube" gives "Song". Since cut must be above 0, a
            // title that starts with the suffix falls back to "YouTube video".
            var clean = Regex.Replace(pageTitle ?? "", @"^\(\d+\)\s*", "");
            var cut = clean.IndexOf(" - YouTube", StringComparison.OrdinalIgnoreCase);
            title = cut > 0 ? clean.Substring(0, cut).Trim() : "YouTube video";
        }
        // Titles longer than 80 characters are cut for the block title. OcrText still holds the
        // full title.
        var shortTitle = title.Length > 80 ? title.Substring(0, 80) : title;
        var chainId = chainOverride > 0 ? chainOverride : ActiveDropChainId();
        // This is the same file name the search-hit thumbnail cache uses, so a video dragged in
        // from the search reuses its cached picture at once.
        var thumb = id != null ? System.IO.Path.Combine(_store.ShotsDir, "ythit_" + id + ".jpg") : null;
        var block = new Block
        {
            Title = "▶ " + shortTitle,
            AppName = "Link",
            Proc = "chrome",
            ExePath = ChromePath(),
            WindowTitle = channel.Length > 0 ? channel + " · YouTube" : link,
            Target = link,
            ScreenshotPath = thumb != null && File.Exists(thumb) ? thumb : null,
            OcrText = $"{title} {channel} youtube video {link}",
            Hwnd = IntPtr.Zero,
            CreatedUtc = DateTime.UtcNow
        };
        _store.AddBlock(block, chainId);
        // Not awaited. The block is stored and returned now, and the thumbnail fills in later.
        _ = FetchYouTubeThumbAsync(block, link);
        CaptureSound.Play();
        Log.Write($"[ytgrab] captured \"{shortTitle}\"{(channel.Length > 0 ? " by " + channel : "")} → block {block.Id} in chain {chainId}");
        return block;
    }

    // Downloads the video's thumbnail (largest first), stores it encrypted as the block's picture.
    private async Task FetchYouTubeThumbAsync(Block link, string url)
    {
        try
        {
            var m = YtId.Match(url);
            if (!m.Success) return;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            byte[]? bytes = null;
            foreach (var size in new[] { "maxresdefault", "hqdefault" })
            {
                try { bytes = await http.GetByteArrayAsync($"https://i.ytimg.com/vi/{m.Groups[1].Value}/{size}.jpg"); }
                catch { bytes = null; }
                if (bytes != null && bytes.Length > TabStripDwellMs) break;
            }
            if (bytes == null || bytes.Length == 0) return;
            var dest = System.IO.Path.Combine(_store.ShotsDir, $"link_preview_{link.Id}.jpg");
            ShotCrypto.EncryptToFile(bytes, dest);
            // Read before the thumbnail is stored. A full reload is needed only when the block had
            // no picture to show before.
            var hadPicture = !string.IsNullOrEmpty(link.ScreenshotPath);
            // The store update and reload are marshalled to the UI thread, because the download
            // may resume elsewhere.
            await Dispatcher.InvokeAsync(() =>
            {
                _store.UpdateScreenshotPath(link.Id, dest);
                if (!hadPicture) Reload(false);
            });
            Log.Write($"[ytgrab] thumbnail saved for block {link.Id}");
        }
        catch (Exception x) { Log.Write("[ytgrab] thumbnail: " + x.Message); }
    }

    private static Brush MakeFrozen(Color c)
    {
        // A frozen brush can't change, and WPF can share it across threads without tracking
        // changes.
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    // ------------------------------------------------------- YouTube in the search --
    // A switch, kept as a setting, adds YouTube results to the search: hits are woven into the
    // lane five at a time, open on YouTube when clicked, and can be dragged onto a chain (or the
    // music playlist on the bench) to keep them.

    // The music playlist on the bench, by name: null when the bench holds no music playlist,
    // "music" when its title names nothing useful.
    private string? MusicBenchName()
    {
        // Only a music playlist in the bench slot counts. An id of zero or less means the bench is
        // empty.
        if (_secondPlaylistId <= 0 || PlaylistKind(_secondPlaylistId) != "music") return null;
        var name = _store.GetBlock(_secondPlaylistId)?.Title ?? "";
        // The title is cut at the first " · ", so "🎵 Road trip · 12 songs" becomes "Road trip".
        var dot = name.IndexOf(" · ", StringComparison.Ordinal);
        if (dot > 0) name = name.Substring(0, dot);
        name = name.Replace("🎵", "").Trim();
        // Generic names, names shorter than 2 characters, and names that parse as a date say
        // nothing useful to search for, so "music" is used instead.
        if (name.Length < 2 || name.Equals("Playlist", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Music chain", StringComparison.OrdinalIgnoreCase) || DateTime.TryParse(name, out _))
            return "music";
        return name;
    }

    private void InterleaveYouTubeHits(ChainVM lane, string query)
    {
        try
        {
            query = query.Trim();
            if (!_ytInBench) return;
            var bench = MusicBenchName();
            string ask;
            if (bench != null)
                ask = query.Length < 2 || query.Equals("music", StringComparison.OrdinalIgnoreCase) ? bench : query;
            else
            {
                if (query.Length < 2) return;
                ask = query;
            }
            // Nothing is cached for this query yet, so this pass shows no hits. The answer arrives
            // later and triggers a redraw.
            if (!_ytCache.TryGetValue(ask, out var cached))
            {
                AskYouTubeSoon(ask, query);
                return;
            }
            // An empty cached list means YouTube already answered with nothing, so no new request
            // is made.
            if (cached.Count == 0) return;
            // Video ids already in the lane, so a video the user has already kept isn't offered
            // again as a YouTube hit.
            var have = lane.Blocks.Select(b => YouTubeIdOf(b.Source)).Where(x => x != null).ToHashSet();
            var hits = cached.Where(h => !have.Contains(h.Item1)).Select((h, i) =>
            {
                var hit = new BlockVM(new Block
                {
                    Id = YouTubeHitIdBase - i,
                    Proc = "__ythit__",
                    AppName = "YouTube",
                    Title = "▶ " + h.Item2,
                    WindowTitle = h.Item3.Length > 0 ? h.Item3 : "YouTube",
                    Target = "https://www.youtube.com/watch?v=" + h.Item1,
                    ScreenshotPath = h.Item4,
                    OcrText = "",
                    Hwnd = IntPtr.Zero,
                    CreatedUtc = DateTime.UtcNow
                });
                // HomeChainId -2 and Proc "__ythit__" mark this as a search-only hit that has not
                // been stored.
                hit.HomeChainId = -2;
                hit.HomeChainTitle = bench != null ? "▶ On YouTube — drag onto your chain" : "▶ On YouTube — drag onto any chain";
                hit.ChainAccent = YouTubeRunBrush;
                hit.MatchWhy = bench != null
                    ? "▶ On YouTube — drag it down onto your chain to add it. Click to watch it on YouTube."
                    : "▶ On YouTube — drag it onto any chain to keep it there. Click to watch it on YouTube.";
                return hit;
            }).ToList();
            if (hits.Count == 0) return;
            // The chain's own hits stay first; then five YouTube hits, five of the rest, and so on.
            var head = lane.Blocks.TakeWhile(b => b.IsChainHit).ToList();
            var rest = lane.Blocks.Skip(head.Count).ToList();
            var woven = new List<BlockVM>(head);
            // Runs until both lists are used up, so a long tail of either kind still lands. With
            // 12 hits and 7 others after the head, the order is hits 1–5, others 1–5, hits 6–10,
            // others 6–7, hits 11–12.
            for (int j = 0, k = 0; j < hits.Count || k < rest.Count; k += 5)
            {
                woven.AddRange(hits.Skip(j).Take(5));
                j += 5;
                woven.AddRange(rest.Skip(k).Take(5));
            }
            lane.Blocks.Clear();
            lane.Blocks.AddRange(woven);
        }
        catch (Exception x) { Log.Write("[ytsearch] weave: " + x.Message); }
    }

    // Asks YouTube once the typing has settled for a moment.
    private void AskYouTubeSoon(string query, string laneQuery)
    {
        _ytWant = query;
        _ytWantLane = laneQuery;
        // The timer is made once. Removing the handler before adding it keeps exactly one Tick
        // handler attached however often this runs.
        _ytDelay ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        // Stop then Start restarts the 900 ms wait, so each new keystroke pushes the request back
        // and only the last query is sent.
        _ytDelay.Stop();
        _ytDelay.Tick -= YtDelay_Tick;
        _ytDelay.Tick += YtDelay_Tick;
        _ytDelay.Start();
    }

    private async void YtDelay_Tick(object? s, EventArgs e)
    {
        _ytDelay?.Stop();
        var q = _ytWant;
        var lane = _ytWantLane;
        // If the search text changed during the wait, this request is dropped. A newer call has
        // already replaced _ytWant.
        if (q == null || !string.Equals(_transientSearch?.Trim(), lane, StringComparison.OrdinalIgnoreCase)) return;
        // HashSet.Add returns false when the query is already being fetched, so two ticks never
        // search the same text at once.
        if (_ytCache.ContainsKey(q) || !_ytInFlight.Add(q)) return;
        try
        {
            var sw = Stopwatch.StartNew();
            var found = await YouTubeAudio.SearchAsync(q, 15);
            // Thumbnails are fetched in parallel. A failed one comes back null, so the list stays
            // aligned with the results by index.
            var thumbs = await Task.WhenAll(found.Select(f => CacheYouTubeThumbAsync(f.Item1)));
            _ytCache[q] = found.Select((f, i) => (f.Item1, f.Item2, f.Item3, thumbs[i])).ToList();
            Log.Write($"[ytsearch] \"{q}\" → {found.Count} video(s) in {sw.ElapsedMilliseconds} ms");
            // Redraw only if the user is still on the search this answer was for.
            if (found.Count > 0 && string.Equals(_transientSearch?.Trim(), lane, StringComparison.OrdinalIgnoreCase))
                Reload(false);
        }
        finally
        {
            // Cleared whether or not the search succeeded. A failed search leaves no cache entry,
            // so a later tick can ask again.
            _ytInFlight.Remove(q);
        }
    }

    // A search hit's thumbnail, cached encrypted beside the shots; null when it can't be had.
    private async Task<string?> CacheYouTubeThumbAsync(string id)
    {
        try
        {
            var dest = System.IO.Path.Combine(_store.ShotsDir, "ythit_" + id + ".jpg");
            if (File.Exists(dest)) return dest;
            var bytes = await ThumbHttp.GetByteArrayAsync("https://i.ytimg.com/vi/" + id + "/mqdefault.jpg");
            if (bytes.Length == 0) return null;
            await Task.Run(() => ShotCrypto.EncryptToFile(bytes, dest));
            return dest;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The setting is read from the store once and kept in _ytSwitch. A failed save is ignored, so
    /// the switch still works for this session.
    /// </summary>
    private bool _ytInBench { get => _ytSwitch ??= _store.GetSetting("ytSearch") == "1";
                              set { _ytSwitch = value; try { _store.SetSetting("ytSearch", value ? "1" : "0"); } catch { } } }

    private void UpdateYouTubeChip()
    {
        try
        {
            YouTubeChip.Visibility = Visibility.Visible;
            YouTubeChip.Content    = _ytInBench ? "▶ YouTube on" : "▶ + YouTube";
            YouTubeChip.Background = _ytInBench ? YouTubeRunBrush : Brushes.Transparent;
            YouTubeChip.BorderBrush = _ytInBench ? YouTubeRunBrush : MakeFrozen(Color.FromRgb(0xD6, 0xDA, 0xE2));
            YouTubeChip.Foreground = _ytInBench ? Brushes.White : MakeFrozen(Color.FromRgb(0x8A, 0x93, 0xA3));
        }
        catch { }
    }

    private void YouTubeChip_Click(object sender, RoutedEventArgs e)
    {
        _ytInBench = !_ytInBench;
        Log.Write("[ytsearch] switch " + (_ytInBench ? "ON" : "off"));
        UpdateYouTubeChip();
        ShowUpperInstructions(_ytInBench ? "▶ YouTube is in your search — " : "▶ YouTube is out of your search — ",
            _ytInBench ? (MusicBenchName() != null ? "type an artist or song, then drag the videos you want down onto the chain." : "search anything — drag a video onto any chain to keep it.") : "only your own things show.");
        Reload(false);
    }

    private void OpenYouTubeHit(BlockVM hit)
    {
        try
        {
            var url = hit.Source.Target ?? "";
            if (url.Length == 0) return;
            // UseShellExecute hands the URL to the shell, which is what lets a web address open at
            // all.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });   // shell verb: the default browser gets it
            Status.Text = "▶ Opened \"" + Trunc(hit.Source.Title.TrimStart('▶', ' '), 40) + "\" on YouTube — drag it onto your chain to keep it.";
        }
        catch (Exception x) { Log.Write("[ytsearch] open: " + x.Message); }
    }

    // A YouTube hit dropped on a chain. When the chain is an artist's home and the video is by
    // someone else, it goes to that artist's mixed twin instead.
    private async void AddYouTubeToChain(long chainId, string url, string title, string channel)
    {
        try
        {
            var ch = _store.GetChain(chainId);
            if (ch == null) return;
            var id = YouTubeAudio.VideoIdOf(url);
            // Duplicates are matched by video id. A URL with no readable id skips this check.
            if (id != null && _store.GetBlocks(chainId).Any(b => YouTubeIdOf(b) == id))
            {
                Status.Text = $"▶ \"{Trunc(title, 40)}\" is already in \"{Trunc(ch.Title, 40)}\".";
                return;
            }
            Status.Text = "▶ Adding \"" + Trunc(title, 40) + "\"…";
            // An artist's own channel ("… - Topic", "…VEVO") names the artist when the title doesn't.
            var artistChannel = Regex.Match(channel ?? "", @"^(.+?)(?:\s*-\s*Topic|VEVO)$", RegexOptions.IgnoreCase);
            var probe = new Block
            {
                Title = SongParts(title).Item2.Length > 0 || !artistChannel.Success ? title : artistChannel.Groups[1].Value.Trim() + " - " + title
            };
            ChainVM? laneVm = null;
            if (ArtistGate(ch.Title, new[] { probe }) != null
                || ListOwningChain(chainId) is { } owner && ArtistGate(owner.Title, new[] { probe }) != null)
            {
                // The lane on the bench is used when it shows this chain. Otherwise a loaded chain
                // is used, and only failing that is one built.
                laneVm = SecondHost.Content as ChainVM;
                if (laneVm == null || laneVm.ChainId != chainId)
                    laneVm = _chains.FirstOrDefault(c => c.ChainId == chainId) ?? BuildChainVM(chainId, null, 0);
            }
            if (laneVm != null && ArtistHomeOfChain(laneVm) is { } home && ByOtherArtist(probe, home.Artist))
            {
                // When no twin exists or its chain can't be found, this falls through and the
                // video goes to the chain it was dropped on.
                var twin = TwinOf(home) ?? MakeTwin(home, new[] { probe });
                if (twin != null)
                {
                    var twc = ChainOfList(twin);
                    if (twc > 0)
                    {
                        if (id != null && _store.GetBlocks(twc).Any(b => YouTubeIdOf(b) == id))
                        {
                            Status.Text = $"▶ \"{Trunc(title, 40)}\" is already in \"{Trunc(ListName(twin.Title), 40)}\".";
                            return;
                        }
                        var added = await FileYouTubeVideoBlockAsync(url, title + " - YouTube", twc, title, channel);
                        // Removed from every cached result list, so the kept video stops showing
                        // as a YouTube hit.
                        if (id != null)
                            foreach (var hits in _ytCache.Values) hits.RemoveAll(x => x.Item1 == id);
                        AddSongsToPlayer(new List<Block> { added }, "split off", twin, false);
                        RefreshTwinName(twin);
                        twin = _store.GetBlock(twin.Id) ?? twin;
                        Log.Write($"[ytsearch] dropped {id} → block {added.Id} → \"{home.Name}\"'s mixed twin {twin.Id} (chain {twc})");
                        var land = TwinLanded(twin, true);
                        Status.Text = TwinSaid(home, twin, 1, 0, land);
                        Reload(false);
                        return;
                    }
                }
            }
            var block = await FileYouTubeVideoBlockAsync(url, title + " - YouTube", chainId, title, channel);
            if (id != null)
                foreach (var hits in _ytCache.Values) hits.RemoveAll(x => x.Item1 == id);
            Log.Write($"[ytsearch] dropped {id} → block {block.Id} → chain {chainId}");
            Status.Text = $"▶ Added \"{Trunc(title, 40)}\" to \"{Trunc(ch.Title, 40)}\".";
            var list = ListOwningChain(chainId);
            // Only music playlists, and only songs they can play, get the new block queued as
            // well.
            if (list != null && PlaylistKind(list.Id) == "music" && IsPlayableSong(block))
                AddSongsToPlayer(new List<Block> { block }, "YouTube dropped on its chain", list, true);
            Reload(false);
        }
        catch (Exception x) { Log.Write("[ytsearch] chain drop: " + x.Message); }
    }

    // A YouTube hit dropped on the music playlist on the bench: filed in the playlist library and
    // added to the playlist (straight into the player's track list when that playlist is playing).
    private async void AddYouTubeToBench(string url, string title, string? channel = null)
    {
        try
        {
            // Without a music playlist on the bench there is nowhere to drop, so nothing is added.
            if (MusicBenchName() == null || _store.GetBlock(_secondPlaylistId) is not { } pl) return;
            var id = YouTubeAudio.VideoIdOf(url);
            if (id != null && PlaylistTrackIds(pl.Id).Select(t => YouTubeIdOf(_store.GetBlock(t))).Contains(id))
            {
                BenchSay("🎵 Already in this chain — ", Trunc(title, 40));
                return;
            }
            Status.Text = "▶ Adding \"" + Trunc(title, 40) + "\"…";
            // The video block itself is filed in the playlist library chain. The playlist refers
            // to it by track.
            var library = _store.GetOrCreateChainByTitle(PlaylistLibraryChain);
            var blk = await FileYouTubeVideoBlockAsync(url, title + " - YouTube", library, title, channel);
            // When this playlist is the one playing, the block goes straight into the live track
            // list and is saved. Otherwise it is merged into the stored playlist.
            if (_musicBlock?.Id == pl.Id && _musicTracks.All(x => x.Id != blk.Id))
            {
                _musicTracks.Add(blk);
                PersistTrackList();
                BuildQueueRows();
            }
            else
            {
                MergeSongsIntoPlaylist(pl, new List<Block> { blk });
            }
            if (id != null)
                foreach (var hits in _ytCache.Values) hits.RemoveAll(x => x.Item1 == id);
            Log.Write($"[ytsearch] dropped {id} → block {blk.Id} → playlist {pl.Id}");
            Status.Text = $"▶ Added \"{Trunc(title, 40)}\" to \"{Trunc(pl.Title, 40)}\".";
            Reload(false);
        }
        catch (Exception x) { Log.Write("[ytsearch] drop: " + x.Message); }
    }
}
