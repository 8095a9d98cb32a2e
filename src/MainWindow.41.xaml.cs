/*
 * Watches the foreground browser for a YouTube video and, once one has held the address bar for
 * 2.5 seconds, either plays it and files it as a song or raises a clip ask whose choices lead
 * through a chain picker to a background fetch that lands as a video block. The tick keeps its
 * progress in _clipCandidateUrl and _clipCandidateSince, and stops _clipWatch on either match
 * path. SuggestChainFast and SuggestChains score topic chains for a text by summing points from
 * title words, search hits and recent history. RouteCapturedBlocksAsync takes freshly captured
 * blocks, works out a default chain, and wires the route card's send, create, cancel and keep
 * answers to store changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Path            = System.IO.Path;
using Point           = System.Windows.Point;
using Rectangle       = System.Drawing.Rectangle;

namespace Recall
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs on each _clipWatch tick and returns early at the first stage that fails: deadline,
        /// open ask, foreground, YouTube title, known browser, URL, dwell. Only a URL that is
        /// unchanged across ticks for 2.5 seconds reaches either match branch.
        /// </summary>
        private void ClipWatch_Tick(object? sender, EventArgs e)
        {
            // Past the deadline the watch stops and closes its aura; the status text takes the
            // deadline to be ten minutes after watching began.
            if (DateTime.UtcNow > _clipWatchUntil)
            {
                _clipWatch!.Stop();
                CloseClipAura();
                Status.Text = "🎬 Clip watch stood down (no video after 10 minutes).";
                return;
            }
            // While an ask window is loaded, ticks do nothing, so a second ask cannot open over
            // the first.
            if (_clipAsk is { IsLoaded: true }) return;
            var fg = Interop.GetForeground();
            if (fg == null) return;
            // One breadcrumb per new foreground title — so a dead window can
            // still say what it DID see ("the foreground was X") instead of
            // just that it didn't. Changes only, so a quiet foreground costs
            // nothing on the disk.
            if (fg.WindowTitle != _clipWatchLastTitle)
            {
                // The last title is remembered, so the log gets one line per title change and
                // titles longer than 80 characters are cut with an ellipsis.
                _clipWatchLastTitle = fg.WindowTitle;
                var shown = fg.WindowTitle.Length > 80 ? fg.WindowTitle[..80] + "…" : fg.WindowTitle;
                Log.Write($"ClipWatch: fg={fg.ProcessName} title='{shown}'");
            }
            // LastIndexOf, ignoring case, finds the final " - YouTube"; the text before it becomes
            // the video title. For "Cats - YouTube - Google Chrome", cut is 4 and the title is
            // "Cats".
            int cut = fg.WindowTitle.LastIndexOf(" - YouTube", StringComparison.OrdinalIgnoreCase);
            if (cut < 0) return;                                // not a YouTube video in this window
            // The lowercased process name must be one of seven browser names; a YouTube-looking
            // title in any other process is logged and skipped.
            string proc = fg.ProcessName.ToLowerInvariant();
            if (proc is not ("chrome" or "msedge" or "brave" or "opera" or "vivaldi" or "firefox" or "chromium"))
            {
                Log.Write($"ClipWatch: YouTube title but process '{proc}' isn't a known browser");
                return;
            }
            // Dwell: a new URL opens a short window and shows the LOCK card;
            // a DIFFERENT URL mid-dwell means a video is being skipped
            // through, and the dwell starts over. Only the video that
            // survives the window opens the ask.
            string? url = UrlGrabber.GetUrl(fg.Hwnd);
            if (url == null)
            {
                Log.Write($"ClipWatch: YouTube title but no address-bar URL from {proc}");
                return;
            }
            // A non-YouTube address clears the candidate, so coming back to a video starts a fresh
            // dwell, and the aura returns to Watching.
            if (!YouTubeAudio.LooksLikeYouTube(url))
            {
                _clipCandidateUrl = null;   // left watch territory — next one starts fresh
                _clipAura?.SetPhase(ClipAura.Phase.Watching);
                return;
            }
            // A URL that differs from the candidate restarts the dwell clock at now. Skipping
            // through videos keeps resetting it, so no card shows until one stays put.
            if (url != _clipCandidateUrl)
            {
                _clipCandidateUrl = url;
                _clipCandidateSince = DateTime.UtcNow;
                _clipAura?.SetPhase(ClipAura.Phase.Locking);
                return;                                  // nothing showing yet — that's the point
            }
            // Example: a URL first seen at t=0 is ignored on a tick at 1.5 s and passes on a tick
            // at 2.6 s, provided no other URL came in between.
            if ((DateTime.UtcNow - _clipCandidateSince).TotalSeconds < 2.5)
                return;                                   // still dwelling
            string title = fg.WindowTitle[..cut];
            // Song mode stops the watch and does two things with no card: plays the video in the
            // strip when YtId yields an id in group 1, and always starts the song download, which
            // the tick does not wait for.
            if (_clipWatchMp3)
            {
                // 🎶 "as songs" is an INTENT — both actions at once, no card.
                // The MP3 lands in the library; the SAME video plays in the
                // strip too (watching is still the point).
                Log.Write($"ClipWatch: MATCH (youtube) — playing '{title}' in the strip and filing the song");
                _clipWatch!.Stop();
                CloseClipAura();
                var yt = YtId.Match(url);
                if (yt.Success)
                    PlayInStream(null, title, new List<(string videoId, string title)> { (yt.Groups[1].Value, title) });
                AddYouTubeSongAsync(url);
                return;
            }
            Log.Write($"ClipWatch: MATCH — popping the ask for '{title}'");
            _clipWatch!.Stop();
            // The browser bounds come in device pixels and are mapped to WPF units through this
            // window's composition target, with identity when there is none. At 150% scaling a
            // left edge of 300 px becomes 200.
            var dpi = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
                      ?? Matrix.Identity;
            var tl = dpi.Transform(new Point(fg.Bounds.Left,  fg.Bounds.Top));
            var br = dpi.Transform(new Point(fg.Bounds.Right, fg.Bounds.Bottom));
            var browserRect = new Rect(tl, br);
            // Real device pixels as well, so what the ask raises lands on
            // the browser's monitor — the DIP rect alone loses the monitor.
            var browserPx = fg.Bounds;
            // Each callback captures url and title. Clip and whole both go through
            // PickChainForVideo and fetch into the chosen chain; clip passes the typed start and
            // end, whole passes nulls. Mp3 files the song directly.
            _clipAsk = new ClipAsk(title, browserRect,
                clip: (startText, endText) => PickChainForVideo(title, browserRect,
                    chainId => FetchVideoAsync(url, chainId, startText, endText), browserPx),
                whole: () => PickChainForVideo(title, browserRect,
                    chainId => FetchVideoAsync(url, chainId, null, null), browserPx),
                mp3: () => AddYouTubeSongAsync(url),
                centerOnPx: browserPx);
            _clipAura?.SetPhase(ClipAura.Phase.Locked);
            // Closing the ask clears _clipAsk, which releases the guard at the top of the tick,
            // and closes the aura.
            _clipAsk.Closed += (_, __) => _clipAsk = null;
            _clipAsk.Closed += (_, __) => CloseClipAura();
            _clipAsk.Show();
            _clipAsk.Activate();
        }

        /// <summary>
        /// The shared chain picker for a video: a route toast next to the
        /// browser. `go` gets the chosen chain.
        /// </summary>
        private void PickChainForVideo(string videoTitle, Rect? centerOn, Action<long> go, Rectangle? centerOnPx = null)
        {
            // Default: the chain a drop lands in right now; the suggestions
            // leave it out, and the topic chains fill the rest of the list.
            long curId = ActiveDropChainId();
            // The active drop chain is the default; when it has no stored chain the label falls
            // back to "chain". Up to three suggestions are shown and it is left out of them, while
            // topic chains are filtered by RoutableChain.
            string curTitle = _store.GetChain(curId)?.Title ?? "chain";
            var rec = SuggestChains(videoTitle).Where(r => r.Id != curId).Take(3)
                .Select(r => (r.Id, r.Title)).ToList();
            var topics = _store.GetTopicChains().Where(c => RoutableChain(c.Title))
                .Select(c => (c.Id, c.Title)).ToList();
            // With no browser rectangle, the toast takes a 470×540 area 30 from the right and 40
            // from the bottom of the work area; on a 1920×1040 work area that is left 1420, top
            // 460.
            var spot = SystemParameters.WorkArea;   // open fallback — no clicked home
            // sendTo ignores its last two arguments and hands only the chain id to go. Cancel and
            // clearDefault do nothing, so dismissing the toast fetches nothing. Typed chain names
            // are trimmed before lookup or creation.
            new RouteToast(centerOn ?? new Rect(spot.Right - 470 - 30, spot.Bottom - 540 - 40, 470, 540),
                curId, curTitle, curTitle, rec, topics,
                currentDefault: null, sendTo: (id, _, __) => go(id), clearDefault: () => { },
                onCancel: () => { },
                createChain: t => _store.GetOrCreateChainByTitle(t.Trim()),
                centerOnScreenPx: centerOnPx).Show();
        }

        /// <summary>Grab a YouTube video (or a start–end clip of it) → a video
        /// block in the chosen chain, with a pending row while it downloads.</summary>
        private async Task FetchVideoAsync(string url, long chainId, string? startText, string? endText)
        {
            (string url, string start, string end, string? label) ctx = (url, "", "", null);
            // A clip is used only when both texts parse; otherwise start and end stay empty and
            // there is no label, so the whole video is fetched. Example: "1:05" and "2:10" give
            // the label "1:05–2:10", with start and end rewritten by FormatTime.
            if (startText != null && endText != null
                && YouTubeAudio.TryParseTime(startText, out int s0) && YouTubeAudio.TryParseTime(endText, out int e0))
            {
                ctx.start = YouTubeAudio.FormatTime(s0);
                ctx.end = YouTubeAudio.FormatTime(e0);
                ctx.label = startText.Trim() + "–" + endText.Trim();
            }
            // A placeholder block shows in the chain while the download runs; its id is kept so it
            // can be resolved on either path.
            long pending = AddPendingBlock(chainId, ctx.label == null ? "⏳ Fetching video…" : "⏳ Fetching clip " + ctx.label + "…");
            try
            {
                // Each fetch gets its own folder named by a 32-hex-digit GUID under FilesDir, so
                // fetches running at once write to separate places.
                string destDir = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
                // Task.Run keeps the download off the UI thread. The await resumes on the
                // dispatcher, so the block and status updates below run on the UI thread.
                var (mp4, meta) = await Task.Run(() => YouTubeAudio.FetchVideo(ctx.url, ctx.start, ctx.end, destDir));
                // The placeholder is resolved before the real block is filed. On failure it is
                // resolved too, followed by a reload and a status that points to the log.
                ResolvePendingBlock(pending);
                FileVideoBlock(mp4, meta, ctx.url, ctx.label, chainId);
            }
            catch (Exception ex)
            {
                ResolvePendingBlock(pending);
                Reload();
                Log.Write("FetchVideo failed: " + ex.Message);
                Status.Text = "🎬 Couldn't fetch that one — see the log for why.";
            }
        }

        /// <summary>File a fetched video into a chain: a Video row, the 2nd
        /// turned to it, a chime.</summary>
        private void FileVideoBlock(string mp4, YouTubeAudio.SongMeta meta, string url, string? timeLabel, long chainId)
        {
            // A thumbnail, when present, is written encrypted into ShotsDir under a unique name,
            // and its path becomes the block's screenshot. Without one the block has no
            // screenshot.
            string? thumb = null;
            if (meta.ThumbPng != null)
            {
                thumb = Path.Combine(_store.ShotsDir, $"thumb_{Guid.NewGuid():N}.png");
                ShotCrypto.EncryptToFile(meta.ThumbPng, thumb);
            }
            // A chain id of zero or less falls back to the "🎬 Clips" chain, which is created if it
            // does not exist.
            if (chainId <= 0) chainId = _store.GetOrCreateChainByTitle("🎬 Clips");
            // OcrText packs title, channel, time label and URL so search can find the block; a
            // null label interpolates as empty.
            _store.AddBlock(new Block
            {
                Title = timeLabel == null ? $"🎬 {meta.Title}" : $"🎬 {meta.Title}  ⏱ {timeLabel}",
                AppName = "Video", Proc = "", ExePath = null,
                WindowTitle = meta.Title, Target = mp4, ScreenshotPath = thumb,
                OcrText = $"video clip youtube {meta.Title} {meta.Channel} {timeLabel} {url}",
                Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow
            }, chainId);
            // The target chain is opened on the second view before the chime and the status line.
            OpenSecondChain(chainId, 0, false);
            CaptureSound.Play();
            Status.Text = timeLabel == null
                ? $"🎬 \"{meta.Title}\" landed — click to play."
                : $"🎬 Clip {timeLabel} of \"{meta.Title}\" landed — click to play.";
        }

        /// <summary>
        /// Returns only the top chain. An empty list gives a default tuple with Id 0, which maps to
        /// null, and any exception also gives null.
        /// </summary>
        private (long Id, string Title, double Score, bool Weak)? SuggestForFeed(string text)
        {
            try
            {
                var top = SuggestChains(text, out bool weak).FirstOrDefault();
                return top.Id != 0 ? (top.Id, top.Title, top.Score, weak) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Same scoring with the weak-search flag discarded.
        /// </summary>
        private List<(long Id, string Title, double Score)> SuggestChains(string text) =>
            SuggestChains(text, out _);

        // A title word names the search word when it is the same word, or
        // its plural ("video" / "videos") for words of five letters or more.
        private static bool TitleNamesWord(string titleLower, string word)
        {
            // Example: "videos" against "video" has lengths 6 and 5, both at least five and one
            // apart, and "video"+"s" matches, so it is true. "matches" against "match" matches
            // through "es", while "cats" against "cat" is false because both are too short.
            foreach (var part in titleLower.Split(TitleSplit, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == word) return true;
                if (part.Length >= 5 && word.Length >= 5 && Math.Abs(part.Length - word.Length) <= 2)
                {
                    var (shorter, longer) = part.Length > word.Length ? (word, part) : (part, word);
                    if (longer == shorter + "s" || longer == shorter + "es") return true;
                }
            }
            return false;
        }

        // Topic chain titles for the fast suggest, cached for 30 seconds.
        private List<(long Id, string Title, string Lower)> RouteTitles()
        {
            // The list is cached for 30 seconds, so a chain created inside that span is missed by
            // the fast suggest until the cache refreshes.
            if (_routeTitles != null && (DateTime.UtcNow - _routeTitlesAt).TotalSeconds < 30)
                return _routeTitles;
            _routeTitles = _store.GetTopicChains()
                .Select(c => (c.Id, c.Title, c.Title.ToLowerInvariant())).ToList();
            _routeTitlesAt = DateTime.UtcNow;
            return _routeTitles;
        }

        private (long Id, string Title)? SuggestChainFast(string text, long excludeA = 0, long excludeB = 0)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                // Only the first 420 characters are scored, which keeps a long text from widening
                // the word list.
                string head = text.Length > 420 ? text[..420] : text;
                var scores = new Dictionary<long, (string Title, double Score)>();
                var why = new Dictionary<long, string>();
                // Bump adds to a chain's running score and appends a reason, so a chain hit by
                // several stages sums their points.
                void Bump(long id, string title, double x, string reason)
                {
                    scores[id] = scores.TryGetValue(id, out var had) ? (title, had.Score + x) : (title, x);
                    why[id] = why.TryGetValue(id, out var was) ? was + " + " + reason : reason;
                }
                // Words need at least four letters, must avoid the three stop lists, and are
                // de-duplicated ignoring case.
                var words = SearchTerms(head)
                    .Where(w => w.Length >= 4 && !GrammarWords.Contains(w) && !TitleStopWords.Contains(w) && !ExtensionNoise.Contains(w))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

                // 1. chain titles that name the text's words
                foreach (var (id, title, lower) in RouteTitles())
                {
                    int hits = 0, longest = 0;
                    foreach (var w in words)
                    {
                        if (TitleNamesWord(lower, w))
                        {
                            hits++;
                            longest = Math.Max(longest, w.Length);
                        }
                    }
                    // A title naming two or more of the words scores 9 and a title naming one
                    // scores 4; hits counts words, not title parts.
                    if (hits != 0)
                        Bump(id, title, hits >= 2 ? 9 : 4, $"names:{hits}w/max{longest}");
                }

                // 2. chains holding blocks the words find
                if (words.Length != 0)
                {
                    // At most the first eight words form the query. Up to 40 found blocks are
                    // grouped by chain, and each topic chain gains 1 per block, capped at 12.
                    string query = string.Join(" ", words.Take(8));
                    var found = _store.Search(query, out _, 40, true, false).Select(b => b.Id).ToList();
                    foreach (var (chain, count) in _store.ChainsForBlocks(found))
                    {
                        if (chain.Kind == ChainKind.Topic)
                            Bump(chain.Id, chain.Title, Math.Min(12, count * 1.0), $"content:{count}blk");
                    }
                }

                // 3. a nudge for recently visited chains
                for (int i = 0; i < _history.Count && i < 6; i++)
                {
                    // Only the first six history entries count, and entry i adds (6−i)×0.4: 2.4
                    // for entry 0 down to 0.4 for entry 5. Entries that are not ChainHist, and
                    // chains that are missing or not topics, are skipped.
                    if (_history[i] is ChainHist h)
                    {
                        var chain = _store.GetChain(h.Id);
                        if (chain != null && chain.Kind == ChainKind.Topic)
                            Bump(h.Id, chain.Title, (6 - i) * 0.4, "recent");
                    }
                }

                // The two excluded ids and unroutable titles are removed before the highest score
                // is taken; with nothing left, best.Id is null.
                var best = scores
                    .Where(kv => kv.Key != excludeA && kv.Key != excludeB)
                    .Where(kv => RoutableChain(kv.Value.Title))
                    .OrderByDescending(kv => kv.Value.Score)
                    .Select(kv => (Id: (long?)kv.Key, kv.Value.Title, kv.Value.Score))
                    .FirstOrDefault();
                Log.Write($"[route] fast suggest {sw.ElapsedMilliseconds}ms → " + (best.Id.HasValue
                    ? $"{best.Title} ({best.Score:0.0})  [{(why.TryGetValue(best.Id.Value, out var reasons) ? reasons : "?")}]  "
                      + $"words: {string.Join(",", words.Take(12))}"
                    : "nothing"));
                // A result needs a score of at least 6. One title word (4) alone fails, but with
                // entry 0 of history (2.4) it reaches 6.4 and passes; two title words (9) pass
                // alone, and content alone needs six blocks.
                return best.Id is long bestId && best.Score >= 6 ? (bestId, best.Title) : null;
            }
            catch (Exception ex)
            {
                Log.Write("SuggestChainFast: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The fuller scorer ranks every routable topic chain without a threshold and reports
        /// whether the search was weak.
        /// </summary>
        private List<(long Id, string Title, double Score)> SuggestChains(string text, out bool weakSearch)
        {
            var scores = new Dictionary<long, (string Title, double Score)>();
            void Bump(long id, string title, double x) =>
                scores[id] = scores.TryGetValue(id, out var had) ? (title, had.Score + x) : (title, x);

            weakSearch = false;
            try
            {
                // A weak search gives 0.5 per block instead of 2, both capped at 12, so ten weak
                // hits give 5 and ten strong hits give 12. A failed search is logged and scoring
                // goes on with titles and history.
                var found = HybridSearch(text, out weakSearch).Take(40).Select(b => b.Id).ToList();
                double perBlock = weakSearch ? 0.5 : 2;
                foreach (var (chain, count) in _store.ChainsForBlocks(found))
                {
                    if (chain.Kind == ChainKind.Topic)
                        Bump(chain.Id, chain.Title, Math.Min(12, count * perBlock));
                }
            }
            catch (Exception ex)
            {
                Log.Write("SuggestChains search: " + ex.Message);
            }

            // Here words need only three letters and are not de-duplicated; break limits the title
            // bonus to one 9 per chain.
            var words = SearchTerms(text)
                .Where(w => w.Length >= 3 && !TitleStopWords.Contains(w) && !ExtensionNoise.Contains(w))
                .ToArray();
            foreach (var chain in _store.GetTopicChains())
            {
                string lower = chain.Title.ToLowerInvariant();
                foreach (var w in words)
                {
                    if (TitleNamesWord(lower, w))
                    {
                        Bump(chain.Id, chain.Title, 9);
                        break;
                    }
                }
            }

            // Up to ten history entries count, adding 4.0 for entry 0 down to 0.4 for entry 9.
            for (int i = 0; i < _history.Count && i < 10; i++)
            {
                if (_history[i] is ChainHist h)
                {
                    var chain = _store.GetChain(h.Id);
                    if (chain != null && chain.Kind == ChainKind.Topic)
                        Bump(h.Id, chain.Title, (10 - i) * 0.4);
                }
            }

            // Sorted by score with unroutable titles dropped. The log line shows the top four, and
            // weak searches are flagged.
            var result = scores
                .OrderByDescending(kv => kv.Value.Score)
                .Where(kv => RoutableChain(kv.Value.Title))
                .Select(kv => (kv.Key, kv.Value.Title, kv.Value.Score))
                .ToList();
            Log.Write("route suggest: " + string.Join("  |  ", result.Take(4).Select(r => $"{r.Title}={r.Score:0.0}"))
                + (weakSearch ? "   [weak search — similarity ×0.5, cap 12]" : ""));
            return result;
        }

        /// <summary>
        /// Reads the stored tick count; a missing, unparsable or non-positive value counts as an
        /// hour ago.
        /// </summary>
        private DateTime LastSentAtUtc()
        {
            if (!long.TryParse(_store.GetSetting("route:lastSentAt"), out long ticks) || ticks <= 0)
                return DateTime.UtcNow.AddMinutes(-60);
            return new DateTime(ticks, DateTimeKind.Utc);
        }

        // Fresh capture blocks → the route card: default to the chain they
        // landed in (or a pending reminder's chain), then send, keep or
        // discard them as the card answers.
        private async Task RouteCapturedBlocksAsync(long beforeMaxId, bool manualPick, Rect spot, Rectangle? screenPx = null, Action<long, string>? after = null)
        {
            try
            {
                await Task.Delay(40);
                // Fresh means blocks after beforeMaxId, excluding the __live__ process and the
                // Digest app; with none, the card is never shown.
                var fresh = _store.BlocksAfter(beforeMaxId)
                    .Where(b => b.Proc != "__live__")
                    .Where(b => b.AppName != "Digest")
                    .ToList();
                if (fresh.Count == 0) return;
                TabToCaptureScreen(screenPx);
                ShowTabBeacon("✓  C A P T U R E D", false, 3000);

                long curId = ActiveDropChainId();
                // Only the first fresh block is checked. If it is outside the active drop chain,
                // its first chain from ChainsForBlocks becomes the default, then
                // PrimaryChainForBlock when that lookup gives nothing or throws.
                if (!_store.IsInChain(curId, fresh[0].Id))
                {
                    long home = 0;
                    try
                    {
                        home = _store.ChainsForBlocks(new[] { fresh[0].Id }).Select(x => x.Item1.Id).FirstOrDefault();
                    }
                    catch { }
                    curId = home > 0 ? home : _store.PrimaryChainForBlock(fresh[0].Id);
                    Log.Write($"[route] fresh block {fresh[0].Id} is NOT in the builder's chain {ActiveDropChainId()} — home={curId}");
                }
                string curTitle = _store.GetChain(curId)?.Title ?? "chain";
                var ids = fresh.Select(b => b.Id).ToList();
                PrewarmRouteCard();

                long defaultId = curId;
                string defaultTitle = curTitle;
                string defaultWhy = curId == _secondChainId ? "the chain on the 2nd" : "where it landed";
                // The reminder preference is read and cleared at once, so it applies to one
                // capture only. If that chain no longer exists, the landed chain stays the
                // default.
                long prefer = _routePreferChainId;
                _routePreferChainId = 0;
                if (prefer > 0)
                {
                    var preferred = _store.GetChain(prefer);
                    if (preferred != null)
                    {
                        defaultId = prefer;
                        defaultTitle = preferred.Title;
                        defaultWhy = "a reminder";
                    }
                }
                Log.Write($"[route] default → \"{defaultTitle}\" ({defaultWhy})");

                // Prepare takes four answers in order: send, create, cancel and keep. Send records
                // the last-sent setting unless the chain is the reminder's, hands the reminders
                // chain to SendReminderHome and moves blocks anywhere else, then puts them first
                // and opens the chain.
                _routeCard.Prepare(defaultId, defaultTitle,
                    (id, title) =>
                    {
                        if (id != prefer)
                        {
                            _store.SetSetting("route:lastSent", id.ToString());
                            _store.SetSetting("route:lastSentAt", DateTime.UtcNow.Ticks.ToString());
                        }
                        if (_store.GetChain(id)?.Title == "⏰ Reminders")
                            SendReminderHome(ids, id);
                        else
                            MoveBlocksTo(ids, id);
                        PutFirst(id, ids);
                        OpenSecondChain(id, 0, false);
                        CaptureSound.Play();
                        Status.Text = "Sent to \"" + ChainDisplayName(title) + "\".";
                        LandedBeacon(ChainDisplayName(title), false);
                        after?.Invoke(id, title);
                    },
                    name =>
                    {
                        // The new chain's id is returned straight away, and MaybeAskCustomer is
                        // queued at Background priority so it runs after the card has finished
                        // sending.
                        long cid = _store.GetOrCreateChainByTitle(name);
                        Dispatcher.BeginInvoke(new Action(() => MaybeAskCustomer(cid, name)), DispatcherPriority.Background);
                        return cid;
                    },
                    () =>
                    {
                        // Cancel deletes every fresh block and reports chain 0 with an empty title
                        // to the after callback.
                        Log.Write("Route cancel: discarding fresh capture block(s) [" + string.Join(",", ids) + "]");
                        _store.DeleteBlocks(ids);
                        Reload(false);
                        Status.Text = "✕ Capture discarded — nothing was kept.";
                        after?.Invoke(0, "");
                    },
                    () =>
                    {
                        // Keep leaves the blocks where they landed. A chain not already on the
                        // second view is opened there so the capture is visible; otherwise that
                        // view is refreshed.
                        Status.Text = "Kept in \"" + ChainDisplayName(curTitle) + "\".";
                        if (curId != _secondChainId)
                        {
                            OpenSecondChain(curId, 0, false);
                            Log.Write($"[route] kept in {curId} \"{curTitle}\" — it takes the 2nd so the capture shows");
                        }
                        else
                        {
                            RefreshSecondChain();
                        }
                        after?.Invoke(curId, curTitle);
                    },
                    curId, false, false);

                try
                {
                    // If describing the capture throws, the card gets a null description and is
                    // still shown.
                    _routeCard.Describe(DescribeCapture(fresh));
                }
                catch (Exception ex)
                {
                    Log.Write("describe capture: " + ex.Message);
                    _routeCard.Describe(null);
                }

                // The log names the screen rectangle when one is given, otherwise the spot's
                // top-left corner.
                string where = screenPx is Rectangle px
                    ? $"screen {px.Left},{px.Top} {px.Width}x{px.Height}"
                    : $"spot {spot.Left:0},{spot.Top:0}";
                Log.Write($"[route] card up for {ids.Count} block(s) — {where}");
                _routeCard.ShowAt(spot, screenPx);
            }
            catch (Exception ex)
            {
                Log.Write("RouteCapture: " + ex.Message);
            }
        }
    }
}
