/*
 * Handles four window tasks: ranking web search results with a model, running a guided tour,
 * stopping whatever capture is active, and reading the system media session. The ranker builds a
 * numbered prompt from the hits, keeps at most one pick per host up to a limit, and falls back to
 * the search order. The tour snapshots the UI first, runs its steps over an overlay, and always
 * undoes and restores in a finally block. Stopping a capture tears down the non-video modes, then
 * finishes any screen recording into the active chain. While it does so it may record where a
 * playing video had reached.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Windows.Media.Control;

namespace Recall;

public partial class MainWindow : Window
{
    const string ScoutRankSystem = """
        You are the quartermaster in the exploration of a CONCEPT pattern. From the evidence gathered, pick the single source with the STRONGEST evidence of the concept in question — by MEANING, in any language (a Russian pattern instance IS evidence). Then pick up to 2 BACKUPS: sources that would add COVERAGE — a DIFFERENT angle, more examples, or a counter-side — that can bear fetching alongside the best one.

        Respond with ONLY this JSON, nothing around it:
        {"picks": [
          {"n": 3, "why": "one crisp sentence: what concrete evidence this source holds for the concept"},
          {"n": 7, "why": "what unique coverage this backup adds"}
        ]}
        RULES: "picks" is a priority order — the best source first, backups after. A source looking good on the SNIPPET but backed by no fetched evidence is a headline only — never pick it. If no source holds genuine evidence of the concept: {"picks": []}. NEVER invent a source number — only ones shown in the material.
        """;

    /// <summary>Asks the model which search results hold the strongest evidence of the concept.
    /// Falls back to the search's own order when the model can't be reached or picks nothing.</summary>
    async Task<List<(WebHit Hit, string Why)>> ScoutRankAsync(string key, string name, string lookingFor,
        List<WebHit> hits, int max, CancellationToken ct)
    {
        // Numbers the hits from 1 so the model's "n" maps to hits[n - 1]. Snippets are cut to 220
        // characters, and a hit with no snippet gets no second line.
        var sb = new StringBuilder();
        sb.AppendLine($"CONCEPT: {name} — {lookingFor}");
        sb.AppendLine();
        sb.AppendLine("SEARCH RESULTS:");
        for (int i = 0; i < hits.Count; i++)
            sb.AppendLine($"{i + 1}. {hits[i].Title} — {Host(hits[i].Url)}{(hits[i].Snippet.Length > 0 ? "\n   " + Trunc(hits[i].Snippet, 220) : "")}");

        var picks = new List<(WebHit Hit, string Why)>();
        // Counts picks per host. Take rejects a second pick from a host it has already used.
        var perHost = new Dictionary<string, int>();
        // Adds a pick (one per host); true once enough are taken.
        bool Take(WebHit h, string why)
        {
            var host = Host(h.Url);
            perHost.TryGetValue(host, out var taken);
            if (taken >= 1) return false;
            perHost[host] = taken + 1;
            picks.Add((h, why));
            // Returning true tells both loops to stop. With max 3, the third accepted pick ends
            // the loop.
            return picks.Count >= max;
        }

        try
        {
            // Only network and blocked failures are caught below. Any other exception from the
            // call or the parse reaches the caller.
            var reply = await ScoutAskAsync(key, ScoutRankSystem.Replace("{N}", max.ToString()),
                new List<GeminiClient.Part> { new GeminiClient.Part(sb.ToString(), null, null) }, ct, null);
            var root = ScoutJson.Parse(reply);
            if (root is JsonElement r && r.TryGetProperty("picks", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in arr.EnumerateArray())
                {
                    // Numbers outside 1..hits.Count are skipped. If the model names the same
                    // number twice, the repeat hits the host rule and is dropped. For example,
                    // picks 3, 7, 3 give at most two results.
                    int n = (int)ScoutJson.Num(p, "n");
                    if (n >= 1 && n <= hits.Count && Take(hits[n - 1], ScoutJson.Str(p, "why"))) break;
                }
            }
        }
        catch (GeminiClient.GeminiException ex) when (ex.Kind == "net" || ex.Kind == "blocked")
        {
            Log.Write("[scout] rank: " + ex.Message + " — the search's own order");
        }
        // Runs when the model failed or nothing it named survived. Hits are then taken in search
        // order, still one per host, up to max, with an empty reason.
        if (picks.Count == 0)
        {
            foreach (var h in hits)
                if (Take(h, "")) break;
        }
        return picks;
    }

    /// <summary>Runs a guided tour over the live window, then puts everything back the way it was.</summary>
    async void StartTour(TourDef def)
    {
        // Only one tour runs at a time, and a tour never starts while the panel is hidden.
        if (_tour != null) return;
        if (!_slidOut)
        {
            Log.Write($"[tour] {def.Key}: the panel isn't out — not starting");
            return;
        }
        WireTours();
        SweepTourLeftovers();
        CloseHelpPlayer(true);
        // Read after the help player closes but before the help center is hidden. The finally
        // block uses it to reopen help for tours launched from there.
        bool fromHelp = _helpOpen;
        TourSnap snap;
        try
        {
            // The snapshot is taken before anything below changes the UI, so the restore returns
            // to the state the user had. If it fails, the tour is abandoned before any change is
            // made.
            snap = TakeTourSnap();
            snap.HelpOpen = fromHelp;
        }
        catch (Exception ex)
        {
            Log.Write($"[tour] {def.Key}: couldn't take the snapshot — not starting ({ex.Message})");
            return;
        }
        // Unfolding the trail replaces hiding the help center. Otherwise the help center is
        // hidden, then the gallery, favourites popup and hover are cleared so they don't cover the
        // tour.
        if (_trailFolded) SetTrailFolded(false, false, false);
        else ShowHelpCenter(false);
        if (_galleryOpen) CloseGallery(true);
        if (_favPopup != null && _favPopup.IsOpen) _favPopup.IsOpen = false;
        HideHover();

        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var overlay = new TourOverlay { Owner = this };
        var ctx = new TourCtx(this, def, overlay) { Snap = snap };
        _tour = ctx;
        // Stops the tour once the window is deactivated, adding the foreground process and up to
        // 40 characters of its title to the reason. Lookup errors are swallowed and leave the
        // suffix empty.
        EventHandler onDeactivated = (_, _) =>
        {
            string to = "";
            try
            {
                var fg = Interop.GetForeground();
                if (fg != null)
                    to = $" to {fg.ProcessName} \"{(fg.WindowTitle.Length > 40 ? fg.WindowTitle.Substring(0, 40) : fg.WindowTitle)}\"";
            }
            catch { }
            StopTour("ZalveMex lost focus" + to);
        };
        Deactivated += onDeactivated;
        string outcome = "finished";
        Log.Write($"[tour] ▶ {def.Key} \"{def.Title}\"");
        try
        {
            try
            {
                overlay.Show();
                overlay.Cover(Interop.GetWindowRectPx(hwnd));
                overlay.Begin();
                ShowTourBar(def);
                // A 650 ms pause before the steps start.
                await ctx.Wait(650);
                await def.Run(ctx);
                await ctx.Done("That's it — you've got it!", "Now putting everything back just the way it was…", 2400);
            }
            catch (OperationCanceledException)
            {
                // A stop through the context surfaces as cancellation. The outcome keeps its
                // reason, or "cancelled" when none was given.
                outcome = "stopped (" + (ctx.StopReason.Length > 0 ? ctx.StopReason : "cancelled") + ")";
            }
            catch (Exception ex)
            {
                outcome = "failed: " + ex.Message;
                Log.Write($"[tour] {def.Key} failed: {ex}");
            }
        }
        finally
        {
            // Cleared first so a new tour can start, and the focus handler is detached before
            // cleanup can change focus. Undo actions run before the snapshot restore, so the
            // snapshot has the final word.
            _tour = null;
            Deactivated -= onDeactivated;
            HideTourBar();
            try { overlay.Highlight(null); } catch { }
            ctx.RunUndos();
            try { RestoreTourSnap(ctx.Snap); }
            catch (Exception ex) { Log.Write("[tour] restore: " + ex.Message); }
            try { await overlay.FadeOut(); } catch { }
            try { overlay.Close(); } catch { }
            if (outcome == "finished")
            {
                // Only a finished tour is marked as seen under its key. Stopped tours leave no
                // mark and no status text.
                try { _store.SetSetting("help:toured:" + def.Key, "1"); } catch { }
            }
            else if (outcome.StartsWith("failed"))
            {
                Status.Text = "▶ The “" + def.Title + "” tour stopped early — everything is back the way it was.";
            }
            Log.Write($"[tour] ■ {def.Key} {outcome} — {ctx.Step} step(s), everything put back");
            bool reopen = _learnReopenAfterTour;
            _learnReopenAfterTour = false;
            // Posted at Background priority so help reopens after the restore has settled. This
            // happens only if the panel is still out.
            if (_slidOut && (fromHelp || reopen))
                Dispatcher.BeginInvoke(new Action(() => ShowHelpCenter(true)), DispatcherPriority.Background);
        }
    }

    /// <summary>Stops whatever capture is running (link capture, site watching, auto capture,
    /// screen recording) and saves a finished recording into the chain.</summary>
    internal async void StopOngoingCapture()
    {
        // Errors while ending link, site or auto capture are only logged, so a running screen
        // recording still gets saved below.
        try
        {
            if (_llBadge != null) StopZalveMexCapture("orb");
            if (_siteWatch)
            {
                _siteWatch = false;
                _sitePendingUrl = null;
                UpdateRecordButton();
                Status.Text = $"🌐 Site watching stopped — {_siteSeen.Count} site(s) captured into \"{_store.GetChain(_siteWatchChainId)?.Title ?? "chain"}\".";
                Log.Write($"SiteWatch: OFF — {_siteSeen.Count} captured");
            }
            if (_autoCapture)
            {
                _autoCapture = false;
                _store.SetSetting("autoCapture", "0");
                if (_chains.Count > 0) _chains[0].IsRecording = false;
                ApplyCaptureInterval();
                Status.Text = "⏹ Capture stopped.";
            }
        }
        catch (Exception ex)
        {
            Log.Write("StopOngoingCapture teardown: " + ex.Message);
        }

        // Each recording field is moved into a local and nulled before the first await. A second
        // call made while this one is waiting then skips this block.
        if (_screenRec != null)
        {
            var rec = _screenRec;
            _screenRec = null;
            var file = _screenRecFile;
            _screenRecFile = null;
            var tap = _audioTap;
            _audioTap = null;
            var poster = _screenRecPoster;
            _screenRecPoster = null;
            var watching = _recWatching;
            _recWatching = null;

            // A non-null result from the protected-stream check replaces the value stored at
            // record time. A failure keeps the stored value.
            try { watching = await Task.Run(() => ProtectedStreamInView()) ?? watching; } catch { }
            NowPlaying? now = null;
            if (watching.HasValue)
            {
                try { now = await AskNowPlayingAsync(); } catch { }
            }

            try { _recBorder?.Close(); } catch { } finally { _recBorder = null; }
            try { _recStop?.Close(); } catch { } finally { _recStop = null; }
            UpdateRecordButton();

            long chainId = ActiveDropChainId();
            SetChainBusy(true, "🎥 Saving the recording…", chainId);
            // The resolved flag makes sure this placeholder is cleared exactly once: before the
            // import on success, otherwise in the finally block.
            long pending = AddPendingBlock(chainId, "🎥 Screen recording — processing…");
            bool resolved = false;
            var tracks = new List<string>();
            string? finalFile = null;
            try
            {
                try
                {
                    await Task.Run(() => { finalFile = FinishScreenRecording(rec, file, tap, tracks); });
                    if (finalFile != null)
                    {
                        ResolvePendingBlock(pending);
                        resolved = true;
                        // The highest block id before the import, so routing below only touches
                        // blocks the import adds.
                        long before = _store.MaxBlockId();
                        var chain = _store.GetChain(chainId);
                        // && binds tighter than ||. The target is re-resolved when the chain is
                        // gone, or is a search chain that isn't a draft.
                        if (chain == null || chain.Kind == ChainKind.Search && !IsDraftChain(chainId))
                            chainId = ActiveDropChainId();
                        ImportFiles(new[] { finalFile }, chainId);
                        if (poster != null)
                        {
                            try
                            {
                                // Attaches the poster to the newest block. Nulling it keeps the
                                // delete below from removing a file that is now in use.
                                _store.UpdateScreenshotPath(_store.MaxBlockId(), poster);
                                poster = null;
                            }
                            catch (Exception ex)
                            {
                                Log.Write("recording poster attach: " + ex.Message);
                            }
                        }
                        try { File.Delete(finalFile); } catch { }
                        Status.Text = "🎥 Screen recording (with audio) saved to the chain.";
                        if (watching.HasValue)
                        {
                            var w = watching.Value;
                            SaveWatchingLink(w, chainId, now);
                            string host = new Uri(w.Item1).Host.Replace("www.", "");
                            Status.Text = $"🎥 Saved — but {host} blocks screen recording, so its video is black in it. 📺 Saved where you were{(now != null && now.T > 0 ? " (" + Clock(TimeSpan.FromSeconds(now.T)) + ")" : "")} — click it to pick up from there.";
                        }
                        if (!_slidOut) SlideOut(null, false);
                        // Started without awaiting, so the recording save finishes without waiting
                        // on routing.
                        _ = RouteCapturedBlocksAsync(before, false, RouteSpotNearCursor(), CursorScreenPx(), null);
                        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => ScrollSearchLaneHome(0)));
                    }
                    else
                    {
                        Status.Text = "🎥 Recording stopped — nothing captured.";
                    }
                    if (poster != null)
                    {
                        try { File.Delete(poster); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("StopOngoingCapture(video): " + ex.Message);
                    Status.Text = "🎥 Recording stop failed — check the log.";
                }
            }
            finally
            {
                // Temporary track files and the busy state are cleaned up whether the save worked,
                // found nothing, or threw.
                foreach (var t in tracks)
                {
                    try { File.Delete(t); } catch { }
                }
                if (!resolved) ResolvePendingBlock(pending);
                SetChainBusy(false, "", 0L);
                Reload(false);
            }
        }
        UpdateRecordButton();
    }

    /// <summary>What the browser is playing right now, per Windows' media session.</summary>
    async Task<NowPlaying?> AskNowPlayingAsync()
    {
        try
        {
            var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            var sessions = manager.GetSessions();
            // Prefers the first session whose app id contains either of the two browser markers,
            // falling back to the system's current session.
            var session = sessions.FirstOrDefault(x =>
                    x.SourceAppUserModelId.Contains("chrome", StringComparison.OrdinalIgnoreCase) ||
                    x.SourceAppUserModelId.Contains("msedge", StringComparison.OrdinalIgnoreCase))
                ?? manager.GetCurrentSession();
            if (session == null)
            {
                Log.Write("[record] now playing: Windows has no media session");
                return null;
            }
            var props = await session.TryGetMediaPropertiesAsync();
            var timeline = session.GetTimelineProperties();
            // Joins the non-blank title, subtitle and artist without repeats. For example, title
            // "Ep 2" and subtitle "Ep 2" give "Ep 2".
            string show = string.Join(" — ", new[] { props?.Title, props?.Subtitle, props?.Artist }
                .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());
            // One service name alone says nothing about the show, so it is cleared.
            if (show.Equals("Netflix", StringComparison.OrdinalIgnoreCase)) show = "";
            var pos = timeline.Position;
            // The reported position is only as fresh as its last update, so a playing session adds
            // the time since then. For example, 100 s reported 5 s ago gives 105 s.
            if (session.GetPlaybackInfo()?.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                pos += DateTimeOffset.Now - timeline.LastUpdatedTime;
            // Clamped to 0..EndTime. With no end time, both T and Dur are -1.
            int t = timeline.EndTime > TimeSpan.Zero ? (int)Math.Clamp(pos.TotalSeconds, 0d, timeline.EndTime.TotalSeconds) : -1;
            var np = new NowPlaying("", show, props?.Title ?? "", t,
                timeline.EndTime > TimeSpan.Zero ? (int)timeline.EndTime.TotalSeconds : -1);
            Log.Write($"[record] now playing (Windows, {session.SourceAppUserModelId}): \"{np.Show}\" at {np.T}s of {np.Dur}s");
            return np;
        }
        catch (Exception ex)
        {
            // Any failure in the media API yields null, so the caller simply saves no position.
            Log.Write("[record] now playing (Windows): " + ex.Message);
            return null;
        }
    }
}
