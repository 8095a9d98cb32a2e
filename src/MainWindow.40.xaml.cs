using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>The screen-edge trigger: slides the window out on the monitor under the cursor,
    /// or away when dismissing. Already out: focuses the box when the foreground app shares the monitor.</summary>
    private void EdgeFire(int x, int y, bool dismissing)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        var bounds = Interop.MonitorBoundsAt(x, y, false);
        // Dismissing wins over every other state; the monitor lookups above are unused on that
        // path.
        if (dismissing) { SlideAway(300); return; }
        var slideBounds = Interop.MonitorBoundsAt(x, y, true);
        if (_slidOut)
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            // out on another monitor: bring it over to this one
            if (!slideBounds.IntersectsWith(Interop.GetWindowRectPx(hwnd))) { SlideOut(slideBounds, false); return; }
            var fg = Interop.GetForeground();
            // Focus is taken only when the foreground window shares this monitor, otherwise the
            // window is raised without stealing activation.
            if (fg != null && Interop.MonitorBoundsFor(fg.Hwnd) == bounds)
            {
                Interop.ForceForeground(hwnd);
                Activate();
                // Focusing at Input priority lets activation settle before the box takes keyboard
                // focus.
                Dispatcher.BeginInvoke(new Func<bool>(() => RecallBox.Focus()), DispatcherPriority.Input);
                return;
            }
            Interop.RaiseNoActivate(hwnd);
            return;
        }
        SlideOut(slideBounds, false);
    }

    public async void CaptureFromTab()
    {
        await ShowCaptureChoice(true);
    }

    /// <summary>Up to three chain chips for the capture chooser: where things from the current site/app
    /// usually went, the most recently used chains and the active chain. At most one is the lead.</summary>
    private List<CaptureChoice.ChainSuggestion> BuildCaptureSuggestions(List<CaptureChoice.ChainOption> chains, long activeId)
    {
        var list = new List<CaptureChoice.ChainSuggestion>();
        try
        {
            // ToDictionary throws on a duplicate Id; the outer catch then returns whatever was
            // built, which here is an empty list.
            var byId = chains.ToDictionary(c => c.Id, c => c.Title);
            string? host = null, app = null;
            try
            {
                var fg = Interop.GetForeground();
                // The app's own process is skipped so the chooser never suggests by its own
                // window.
                if (fg != null && !string.Equals(fg.ProcessName, "TotalRecall", StringComparison.OrdinalIgnoreCase))
                {
                    app = fg.ProcessName;
                    if (UrlGrabber.IsBrowser(fg.ProcessName))
                    {
                        var pageUrl = UrlGrabber.GetUrl(fg.Hwnd);
                        if (pageUrl != null && Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri))
                            host = uri.Host.StartsWith("www.") ? uri.Host.Substring(4) : uri.Host;
                    }
                }
            }
            catch (Exception ex) { Log.Write("capture context: " + ex.Message); }

            // the chain that things from this site/app usually went to (3 or more of them)
            long smartId = 0;
            var smart = _store.ChainsForContext(host, app, 120, 3)
                .FirstOrDefault(c => byId.ContainsKey(c.Item1) && c.Item2 >= 3);
            // FirstOrDefault on a tuple yields (0, 0) when nothing matches, so an Item1 of 0 means
            // there is no smart pick.
            if (smart.Item1 > 0)
            {
                smartId = smart.Item1;
                var from = host ?? app ?? "here";
                list.Add(new CaptureChoice.ChainSuggestion(smartId, byId[smartId],
                    $"{smart.Item2} thing{(smart.Item2 == 1 ? "" : "s")} from {from} went here", true));
            }

            var newest = _store.NewestBlockTimes();
            var recent = newest.Where(kv => byId.ContainsKey(kv.Key) && kv.Key != smartId)
                .OrderByDescending(kv => kv.Value)
                .ToList();
            // Only one chip may be the lead, so the smart pick claims it first and the recent and
            // active loops check this flag.
            bool haveLead = smartId > 0;
            var lastOther = recent.FirstOrDefault(kv => kv.Key != activeId);
            // the active chain leads when it was used about as recently as any other chain
            bool activeIsFresh = false;
            if (!haveLead && activeId > 0 && byId.ContainsKey(activeId))
            {
                // With no other chain in the history, the active chain counts as fresh and takes
                // the lead.
                if (lastOther.Key == 0) activeIsFresh = true;
                else if (newest.TryGetValue(activeId, out var activeAt))
                    activeIsFresh = activeAt >= lastOther.Value.AddSeconds(-90);
            }
            foreach (var kv in recent)
            {
                if (list.Count >= 3) break;
                if (kv.Key == activeId) continue;
                // The first recent chain leads only when nothing has taken the lead yet and the
                // active chain is not about to take it.
                list.Add(new CaptureChoice.ChainSuggestion(kv.Key, byId[kv.Key], AgoText(kv.Value), !haveLead && !activeIsFresh));
                haveLead = true;
                // This first pass adds at most two recent chains, so the active chain still has
                // room to be inserted before the list is topped up to three.
                if (list.Count >= 2) break;
            }
            if (activeId > 0 && byId.ContainsKey(activeId) && list.All(s => s.Id != activeId))
            {
                var reason = newest.TryGetValue(activeId, out var at) ? "active now · " + AgoText(at) : "active now";
                bool lead = activeIsFresh || !haveLead;
                // The active chip goes right after the smart pick when there is one, otherwise to
                // the front.
                list.Insert(smartId > 0 ? 1 : 0, new CaptureChoice.ChainSuggestion(activeId, byId[activeId], reason, lead));
                if (lead)
                {
                    // A fresh active chip takes the lead, so any lead given earlier is cleared to
                    // keep a single lead.
                    for (int n = 0; n < list.Count; n++)
                        if (list[n].Id != activeId && list[n].IsLead) list[n] = list[n] with { IsLead = false };
                }
            }
            // This second pass fills any slots still free with recent chains that are not already
            // listed, and none of them leads.
            foreach (var kv in recent)
            {
                if (list.Count >= 3) break;
                if (!list.Any(s => s.Id == kv.Key))
                    list.Add(new CaptureChoice.ChainSuggestion(kv.Key, byId[kv.Key], AgoText(kv.Value), false));
            }
            Log.Write($"[capture] chips: {string.Join(" | ", list.Select(s => $"{s.Title} ({s.Reason}){(s.IsLead ? " ★" : "")}"))}  ctx host={host ?? "-"} app={app ?? "-"}");
        }
        catch (Exception ex) { Log.Write("BuildCaptureSuggestions: " + ex.Message); }
        // Take(3) still caps the result if an exception left the list part-built; on an exception
        // the chooser simply gets fewer chips.
        return list.Take(3).ToList();
    }

    private static string AgoText(DateTime utc)
    {
        var ago = DateTime.UtcNow - utc;
        // Each check is strict, so 59.9 minutes reads "59 min ago" and 60 minutes reads "1h ago".
        // From 24h up to 48h the text is "yesterday".
        if (ago.TotalMinutes < 1) return "just now";
        if (ago.TotalMinutes < 60) return $"{(int)ago.TotalMinutes} min ago";
        if (ago.TotalHours < 24) return $"{(int)ago.TotalHours}h ago";
        if (ago.TotalDays < 2) return "yesterday";
        if (ago.TotalDays < 30) return $"{(int)ago.TotalDays} days ago";
        // Ages of 30 days or more show the local calendar date instead of a count.
        return utc.ToLocalTime().ToString("MMM d");
    }

    private async Task ShowCaptureChoice(bool fromTab, bool forReminder = false)
    {
        if (fromTab) _tab?.Hide();
        PrewarmRouteCard(); // hide the 1-3s card cost - render + cache AI previews under the chooser's thinking
        // snapshot the drop target FIRST so it can't drift under us
        long activeId = ActiveDropChainId();
        // reminders drop into the ⏰ Reminders chain (created on demand)
        var remindLong = activeId;
        if (forReminder) activeId = _store.GetOrCreateChainByTitle("⏰ Reminders");
        // ONLY routable chains go in the Route picker
        var picks = _store.GetTopicChains()
            .Where(c => RoutableChain(c.Title))
            .Select(c => new CaptureChoice.ChainOption(c.Id, c.Title))
            .ToList();
        // make sure the ACTIVE chain is always in the picker - hidden topics would otherwise be missing
        if (!picks.Any(c => c.Id == activeId) && _store.GetChain(activeId) is { } active)
            picks.Insert(0, new CaptureChoice.ChainOption(active.Id, active.Title));
        var suggestions = BuildCaptureSuggestions(picks, activeId);
        if (forReminder)
        {
            // the ⏰ Reminders chain is ALWAYS the lead suggestion, overriding history's smart pick
            var binTitle = _store.GetChain(activeId)?.Title ?? "⏰ Reminders";
            // The reminder bin is removed wherever it appears, every other chip loses the lead,
            // and the bin is put first as the only lead.
            suggestions = suggestions.Where(s => s.Id != activeId).Select(s => s with { IsLead = false })
                .Prepend(new CaptureChoice.ChainSuggestion(activeId, binTitle, "", true)).ToList();
        }
        var dlg = new CaptureChoice(_store.GetSetting("orbIntervalSecs") ?? "3", picks, activeId,
            Pro.IsActive(_store), suggestions, forReminder) { Topmost = true };
        dlg.ShowDialog();
        var gateHit = dlg.GateHit;
        if (gateHit != null) Pro.GateHit(_store, gateHit);
        // Cancelling the chooser re-shows the tab it hid, and nothing is captured.
        if (dlg.Result == CaptureKind.None) { if (fromTab) _tab?.Show(); return; }

        var chainId = dlg.SelectedChainId;
        if (!string.IsNullOrWhiteSpace(dlg.NewChainTitle))
            chainId = _store.GetOrCreateChainByTitle(dlg.NewChainTitle.Trim());
        // remember whether the user PICKED a chain — a manual pick must not be overridden by
        // "what you just viewed" (the bug: captures kept landing in the focused chain)
        bool manualPick = chainId > 0 && chainId != remindLong;
        if (manualPick) OpenSecondChain(chainId, 0, false);
        // Blocks with Ids above this mark are the ones this capture created, and the router uses
        // the mark to find them.
        var beforeMaxId = _store.MaxBlockId();
        _lastClipScreenPx = null; // each start/holdup/ask clip manages its own — never reuse a prior clip's screen

        await RunCaptureKind(dlg.Result, dlg, (int)Math.Round(dlg.IntervalSeconds));
        if (fromTab) _tab?.Show();
        if (forReminder)
        {
            // reminders aren't routed — the note is in the bin, that's the whole answer
            var binTitle = _store.GetChain(ActiveDropChainId())?.Title ?? "⏰ Reminders";
            Status.Text = "⏰ Reminder set — the note is in \"" + binTitle + "\".";
        }
        else if (dlg.Result is CaptureKind.Window or CaptureKind.Screenshot or CaptureKind.Video
                              or CaptureKind.Url or CaptureKind.Idea or CaptureKind.Voice
                              or CaptureKind.SongPick or CaptureKind.YouTube or CaptureKind.Email)
            RouteCapturedBlocksAsync(beforeMaxId, manualPick, new System.Windows.Rect(
                dlg.Left, dlg.Top,
                Math.Max(dlg.ActualWidth, 320), Math.Max(dlg.ActualHeight, 220)), _lastClipScreenPx, null);
    }

    /// <summary>Saves the idea text into the target chain as its own block (Idea module).</summary>
    private long SaveIdeaNote(string text, string icon = "💡")
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return 0;
        var chainId = ActiveDropChainId();
        // A drop target of zero or below is not a real chain, so nothing is written and 0 means
        // nothing was saved.
        if (chainId <= 0) { Status.Text = "Pick a real chain for the idea."; return 0; }
        try
        {
            var doc = DocFlow.FromPlainText(text);
            string path = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
            var savedPath = DocFlow.Save(doc, path);
            var firstLine = text.Split('\n')[0].Trim();
            // The title keeps at most 60 characters of the first line and falls back to "Idea"
            // when that line is blank.
            var title = icon + " " + (firstLine.Length > 60 ? firstLine[..60] : firstLine.Length > 0 ? firstLine : "Idea");
            var block = _store.AddBlock(new Block
            {
                Title = title, AppName = "PDF", Proc = "", ExePath = null,
                WindowTitle = savedPath, Target = savedPath, ScreenshotPath = null, OcrText = title + " " + text,
                Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
            }, chainId);
            Reload(false);
            CaptureSound.Play();
            Status.Text = "💡 Idea captured into \"" + (_store.GetChain(chainId)?.Title ?? "chain") + "\".";
            return block.Id;
        }
        catch (Exception ex) { Log.Write("SaveIdeaNote failed: " + ex.Message); Status.Text = "Couldn't save the idea."; return 0; }
    }

    /// <summary>The owner's own suggestion (from the ☺ box): stored marked for the coder.</summary>
    private void SaveSuggestionNote(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        try
        {
            var chainId = _store.GetOrCreateChainByTitle("🧠 RECALL Thoughts");
            var doc = DocFlow.FromPlainText("CEO suggestion — make ZalveMex better:\n\n" + text);
            string path = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
            var savedPath = DocFlow.Save(doc, path);
            var firstLine = text.Split('\n')[0].Trim();
            var title = "🚀 " + (firstLine.Length > 60 ? firstLine[..60] : firstLine);
            _store.AddBlock(new Block
            {
                Title = title, AppName = "PDF", Proc = "", ExePath = null,
                WindowTitle = savedPath, Target = savedPath, ScreenshotPath = null,
                OcrText = title + " CEO suggestion make ZalveMex better " + text,
                Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
            }, chainId);
            Reload(false);
            CaptureSound.Play();
            Status.Text = "🚀 Suggestion filed into 🧠 RECALL Thoughts — the GM will see it.";
        }
        catch (Exception ex) { Log.Write("SaveSuggestionNote failed: " + ex.Message); Status.Text = "Couldn't save the suggestion."; }
    }

    /// <summary>YouTube link → pure audio: fetched as an MP3 and dropped into 🎵 Music with the
    /// video's title + thumbnail.</summary>
    private async Task AddYouTubeSongAsync(string url)
    {
        url = (url ?? "").Trim();
        if (!YouTubeAudio.LooksLikeYouTube(url)) { Status.Text = "🎵 That doesn't look like a YouTube link."; return; }

        var chainId = _store.GetOrCreateChainByTitle("🎵 Music");
        long pending = AddPendingBlock(chainId, "⏳ Fetching song…");
        try
        {
            var destDir = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
            var fetch = await Task.Run(() => YouTubeAudio.FetchAsync(url, destDir));
            var mp3 = fetch.Item1;
            var meta = fetch.Item2;
            // The placeholder is removed once the fetch returns, before the real block is added. A
            // throw from the fetch skips this line and leaves the placeholder in place.
            ResolvePendingBlock(pending);

            // the song's own art (YouTube thumbnail) sits next to the audio so the card has an image to render
            string? cover = null;
            if (meta.ThumbPng != null)
            {
                cover = Path.Combine(_store.ShotsDir, $"thumb_{Guid.NewGuid():N}.png");
                // the thumb is encrypted like every other saved image
                ShotCrypto.EncryptToFile(meta.ThumbPng, cover);
            }
            var trackName = meta.Track ?? meta.Title;
            var bandName = meta.Artist ?? meta.Channel ?? "";
            // The chain is fetched again by title and not reused from chainId, though both lookups
            // use the same title.
            var musicId = _store.GetOrCreateChainByTitle("🎵 Music");
            _store.AddBlock(new Block
            {
                Title = "🎵 " + (bandName.Length > 0 ? bandName + " — " + trackName : trackName),
                AppName = "Music", Proc = "", ExePath = null,
                WindowTitle = meta.Title, Target = mp3, ScreenshotPath = cover,
                OcrText = $"music song mp3 audio band singer {trackName} {bandName} {meta.Album} {meta.Channel} youtube {url}",
                Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
            }, musicId);
            // open the Music chain so the new song is in view
            OpenSecondChain(musicId, 0, false);
            CaptureSound.Play();
            Status.Text = $"🎵 \"{trackName}\"{(bandName.Length > 0 ? " by " + bandName : "")} landed in 🎵 Music.";
        }
        catch (Exception ex)
        {
            Log.Write("AddYouTubeSong failed: " + ex.Message);
            Status.Text = "🎵 Couldn't fetch that one — see the log for why.";
        }
    }

    /// <summary>Makes sure YouTube is up before song picking: uses a live YouTube window if there is one,
    /// otherwise opens YouTube and waits briefly for it to land.</summary>
    private static async Task EnsureYouTubeAsync()
    {
        if (HasLiveYouTubeWindow()) { Log.Write("[songs] already on YouTube — arming over the live page."); return; }
        Log.Write("[songs] no YouTube in front — opening it.");
        try { Process.Start(new ProcessStartInfo("https://www.youtube.com") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("[songs] couldn't open YouTube: " + ex.Message); return; }
        // This polls up to 60 times 150ms, about 9 seconds, then carries on either way.
        for (int t = 0; t < 60; t++)
        {
            await Task.Delay(150);
            if (HasLiveYouTubeWindow()) { Log.Write($"[songs] YouTube landed after {(t + 1) * 150}ms."); return; }
        }
        Log.Write("[songs] YouTube didn't land in time — arming anyway.");
    }

    /// <summary>MP3 song-picking mode: click songs on YouTube and they queue in the song tray without
    /// opening; right-click cancels. On commit the downloaded songs become blocks in 🎵 Music.</summary>
    private async Task SongPickYouTubeAsync()
    {
        var step = StepAsideForCapture("MP3 song pick");
        await Task.Delay(150);
        await EnsureYouTubeAsync();
        var tag = new CursorTag("Click songs ", "on YouTube", "they queue WITHOUT opening · right-click cancels");
        tag.Show();
        var tray = new SongTray();
        tray.Show(); // the stack window — opens immediately, rows fill as info arrives
        var songs = new Dictionary<string, PickedSong>();
        var order = new List<string>();
        var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        string? hoverUrl = null;
        int hoverX = 0, hoverY = 0;
        long hoverTick = 0;
        bool resolving = true;

        // metadata resolve (YouTube's oEmbed) runs right behind each pick, deferred a beat so a
        // quick double-click or remove-X cancels BEFORE any network hit. The thumb is encrypted
        // on disk like every other image; a clean still is preferred when YouTube has one.
        void ResolveSong(string u)
        {
            // This runs on the resolver thread and blocks on the fetch, so it must never be called
            // on the UI thread.
            var m = YouTubeAudio.FetchMetaAsync(u).GetAwaiter().GetResult();
            lock (songs)
                if (!songs.ContainsKey(u)) return;
            App.UI(() => tray.ApplyMeta(u, m.Title, m.Artist, m.Track, m.Channel, m.ThumbPng));
            string? clean = null;
            try { clean = Mp3Tag.FetchYouTubeStill(YouTubeAudio.VideoIdOf(u) ?? ""); } catch { }
            // YouTube's grey "no thumbnail" placeholder is never kept as art
            if (clean != null && User32Shot.IsSolidPngShape(clean))
            {
                try { File.Delete(clean); } catch { }
                clean = null;
            }
            if (clean != null)
            {
                var encThumb = Path.Combine(_store.ShotsDir, $"songthumb_{Guid.NewGuid():N}.png");
                ShotCrypto.EncryptToFile(File.ReadAllBytes(clean), encThumb);
                var still = clean;
                App.UI(() => tray.ApplySongArt(u, still, encThumb));
            }
            lock (songs) songs[u] = (songs.TryGetValue(u, out var cur) && cur.Url == u) ? cur with { Meta = m } : cur with { Meta = m };
        }
        _ = Task.Run(() =>
        {
            var seen = new HashSet<string>();
            while (true)
            {
                // The loop ends only after the session stops accepting picks and every remaining
                // song has metadata.
                lock (songs) { if (!resolving && songs.Values.All(s => s.Meta != null)) break; }
                string? pending;
                lock (songs)
                {
                    // The newest unresolved pick is served first, and each URL is tried once
                    // because of the seen set.
                    pending = order.LastOrDefault(u => !seen.Contains(u) && songs.TryGetValue(u, out var s) && s.Meta == null);
                }
                if (pending == null) { Thread.Sleep(250); continue; }
                // Waiting 1.2 seconds before fetching lets a quick unpick remove the song first,
                // so no network call is made for it.
                Thread.Sleep(1200); // de-bounce: let a quick double-click / remove-X win first
                lock (songs) if (!songs.ContainsKey(pending)) { seen.Add(pending); continue; }
                try { ResolveSong(pending); } catch { }
                seen.Add(pending);
            }
        });
        // The order list is changed outside the lock here, unlike the songs map.
        tray.OnRemove = u => { lock (songs) songs.Remove(u); order.Remove(u); }; // gone before its MP3 lands

        tray.OnCommit = () => finished.TrySetResult(true);
        GlobalMouseHook.StartWatch((x, y) => { }, () => finished.TrySetResult(false), (x, y) =>
        {
            // only a real YouTube video link counts
            if (YouTubeAudio.VideoIdOf(hoverUrl) == null) return false;
            var u = YouTubeAudio.NormalizeYouTube(hoverUrl)!;
            lock (songs)
            {
                // Clicking an already-picked song toggles it off.
                if (songs.ContainsKey(u))
                {
                    songs.Remove(u);
                    order.Remove(u);
                    App.UI(() => { tray.Remove(u); tray.PopPreview(false); });
                    return true; // consumed: unpicked
                }
            }
            if (songs.Count >= SongTray.Max)
            {
                // A full tray still consumes the click, so the link never opens.
                GlobalMouseHook.FlashMissed(x, y); // the tray is full — the click is flashed as a miss
                return true;
            }
            lock (songs)
            {
                if (!hoverUrl!.StartsWith("https://www.youtube.com") && !hoverUrl.StartsWith("https://youtu.be"))
                    Log.Write($"normalize {hoverUrl} -> {u}");
                var pick = new PickedSong(u, "♪ …", System.IO.Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N")));
                songs[u] = pick;
                order.Add(u);
                App.UI(() => { tray.Add(pick); tray.ShowPreview(u, x - 26, y - 26); });
            }
            return true; // consumed the click — it never opens the link, just queues the song
        });

        bool picked;
        // The hook is stopped and picking is closed in finally, so the watch never outlives the
        // session even on a throw.
        try { picked = await finished.Task; }
        finally { GlobalMouseHook.StopWatch(); resolving = false; try { tag.Close(); } catch { } }
        // the monitor the session ended on
        var (mx, my) = Interop.CursorPos();
        _lastClipScreenPx = Interop.MonitorBoundsAt(mx, my, false);
        // the tray fades out instead of vanishing
        tray.CloseSmooth();

        // A commit with an empty order is handled as a cancel, and every pick's folder is deleted.
        if (!picked || order.Count == 0)
        {
            Log.Write($"[songs] session cancelled — {songs.Count} pick(s) discarded");
            foreach (var s in songs.Values)
                Task.Run(() => { try { System.IO.Directory.Delete(s.Dir, true); } catch { } });
            Status.Text = "🎵 Song picking cancelled — nothing was kept.";
            AfterCaptureStep(step, "MP3 song pick");
            return;
        }

        Status.Text = "🎵 Wrapping up the downloads…";
        // wait for the downloads, but never longer than 3 minutes in total
        var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(3);
        while (songs.Values.Any(s => s.Ok == null) && DateTime.UtcNow < deadline) await Task.Delay(ListOpenCap);

        var musicId = _store.GetOrCreateChainByTitle("🎵 Music");
        int added = 0, failed = 0;
        string? firstWhy = null;
        foreach (var url in order)
        {
            // a song removed from the tray never becomes a block
            if (!songs.TryGetValue(url, out var s)) continue;
            if (s.Ok == true && s.Mp3 != null && s.Meta != null)
            {
                var meta = s.Meta;
                string? cover = null;
                if (meta.ThumbPng != null)
                {
                    cover = Path.Combine(_store.ShotsDir, $"thumb_{Guid.NewGuid():N}.png");
                    ShotCrypto.EncryptToFile(meta.ThumbPng, cover);
                }
                var trackName = meta.Track ?? meta.Title;
                var bandName = meta.Artist ?? meta.Channel ?? "";
                _store.AddBlock(new Block
                {
                    Title = "🎵 " + (bandName.Length > 0 ? bandName + " — " + trackName : trackName),
                    AppName = "Music", Proc = "", ExePath = null,
                    WindowTitle = meta.Title, Target = s.Mp3, ScreenshotPath = cover,
                    OcrText = $"music song mp3 audio band singer {trackName} {bandName} {meta.Album} {meta.Channel} youtube {s.Url}",
                    Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
                }, musicId);
                added++;
            }
            else
            {
                failed++;
                // a song with a known reason gets no row; the first reason is shown instead
                if (s.Why != null && firstWhy == null) firstWhy = s.Why;
                // A failure with a reason adds no block and deletes its folder.
                if (s.Why != null) { Task.Run(() => { try { System.IO.Directory.Delete(s.Dir, true); } catch { } }); continue; }
                // no reason known: a "❌ "-titled blocker row
                _store.AddBlock(new Block
                {
                    Title = "❌ " + (s.Title.StartsWith("♪") ? "(unnamed song)" : s.Title), AppName = "Music",
                    Proc = "", ExePath = null,
                    WindowTitle = "YouTube wouldn't hand this one over", Target = null, Origin = s.Url,
                    ScreenshotPath = null,
                    OcrText = "music song " + s.Title, Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
                }, musicId);
                Task.Run(() => { try { System.IO.Directory.Delete(s.Dir, true); } catch { } });
            }
        }

        CaptureSound.Play();
        Reload(false);
        Status.Text = firstWhy == null
            ? $"🎵 {added} song{(added == 1 ? "" : "s")} delivered" + (failed > 0 ? $" · {failed} YouTube wouldn't hand over" : "") + "."
            : $"🎵 {added} delivered · {failed} couldn't download — {firstWhy}";
        // the reason is surfaced ONLY for blocked songs, never as noise on a clean haul
        if (firstWhy != null)
            ShowUpperInstructions("🎵 The songs didn't fail because of YouTube — ", firstWhy, false);
        Log.Write($"[songs] committed {added} ok + {failed} blocked");
        AfterCaptureStep(step, "MP3 song pick");
    }

    /// <summary>Adds a placeholder block, marked busy, while the real block is being fetched.</summary>
    private long AddPendingBlock(long chainId, string label)
    {
        var b = _store.AddBlock(new Block
        {
            Title = label, AppName = "Video", Proc = "", ExePath = null,
            WindowTitle = "", Target = null, ScreenshotPath = null, OcrText = "",
            Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
        }, chainId);
        // The busy mark is set on the store Id and on every loaded view of that block, since the
        // chain is reopened first.
        _busyBlocks.Add(b.Id);
        OpenSecondChain(chainId, 0, false);
        foreach (var blk in _chains.SelectMany(c => c.Blocks))
            if (blk.Source.Id == b.Id) blk.IsBusy = true;
        return b.Id;
    }

    /// <summary>Removes the placeholder block BEFORE the real block is added.</summary>
    private void ResolvePendingBlock(long pendingId)
    {
        _busyBlocks.Remove(pendingId);
        // A failed delete is only logged, so the pending Id is already out of the busy set either
        // way.
        try { _store.DeleteBlocks(new List<long> { pendingId }); } catch (Exception ex) { Log.Write("ResolvePendingBlock: " + ex.Message); }
    }

    /// <summary>Safe teardown of the clip aura.</summary>
    private void CloseClipAura()
    {
        try { _clipAura?.Close(); } catch { }
        _clipAura = null;
    }

    /// <summary>Arms the YouTube clip watcher: shows the clip aura, fronts or opens YouTube and starts polling.</summary>
    private void ArmYouTubeClipWatcher(bool mp3 = false)
    {
        _clipWatchMp3 = mp3;
        // The watch window lasts LaneArrowGap minutes from arming; re-arming extends it and clears
        // any earlier candidate.
        _clipWatchUntil = DateTime.UtcNow.AddMinutes(LaneArrowGap);
        _clipCandidateUrl = null;
        // Any previous aura is closed first so only one is ever shown.
        CloseClipAura();
        _clipAura = new ClipAura();
        _clipAura.Show();
        // if YouTube is already up, bring it to the front instead of opening it again
        var yt = Interop.FindBrowserWindowTitled(" - YouTube");
        if (yt != IntPtr.Zero)
        {
            Interop.BringToFront(yt);
            Status.Text = mp3
                ? "▶ YouTube was already up — fronted it. Open a video; it'll play here and join 🎵 Music."
                : "🎬 YouTube was already up — fronted it. Pick your video; I'll ask for times.";
        }
        else
        {
            try { Process.Start(new ProcessStartInfo("https://www.youtube.com/") { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("ClipWatch: couldn't launch the browser — " + ex.Message); }
            Status.Text = mp3
                ? "▶ YouTube is up — open a video; the moment you land on it, it plays here and joins 🎵 Music."
                : "🎬 YouTube is up — pick your video; I'll ask for times when you land on it.";
        }
        // The timer is created once and reused, so re-arming never adds a second Tick handler.
        if (_clipWatch == null)
        {
            _clipWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            _clipWatch.Tick += ClipWatch_Tick;
        }
        _clipWatch.Start();
    }
}
