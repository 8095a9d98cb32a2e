using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>
    /// Climbs through SafeParent, so a click inside a checkbox anywhere up the tree is detected.
    /// </summary>
    private static bool InCheckBox(DependencyObject? d)
    {
        while (d != null)
        {
            if (d is CheckBox) return true;
            d = SafeParent(d);
        }
        return false;
    }

    #region Block context menu (right-click a card)

    private static BlockVM? CtxVm(object sender) => (sender as FrameworkElement)?.DataContext as BlockVM;

    private void Ctx_Open(object sender, RoutedEventArgs e)
    {
        if (CtxVm(sender) is not { } vm) return;
        if (BlockOpener.Open(vm.Source)) SlideAwayAfterOpen(vm);
        JumpToOwningChain(vm);             // jump to the chain that owns this block
    }

    private void Ctx_Edit(object sender, RoutedEventArgs e)
    {
        if (CtxVm(sender) is not { } vm) return;
        EditDocument(vm);
    }

    private void Ctx_Rename(object sender, RoutedEventArgs e)
    {
        if (CtxVm(sender) is not { } vm) return;
        var dlg = new NameDialog("Rename this block", vm.Source.Title) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // A playlist is a LIST of rows, not a file: its title rides on every row's
        // AppName, so a plain title update only changed the label — and the title
        // bar kept reading the (now stale) name. Renaming renames them together.
        if (vm.IsPlaylist && RenameListFrom(_store.GetBlock(vm.Source.Id), dlg.Value)) return;
        _store.UpdateTitle(vm.Source.Id, dlg.Value);
        Reload(false);           // re-render so the corner label shows the new name
        Status.Text = $"Renamed to \"{dlg.Value}\".";
    }

    private void Ctx_Details(object sender, RoutedEventArgs e)
    {
        if (CtxVm(sender) is not { } vm) return;
        var meta = _store.GetMeta(vm.Source.Id);
        // What the OS knows about the block's window and program (BlockMeta), then what the app stored on it.
        meta = string.Join("\n\n", new[] { BlockMeta.Gather(vm.Source).Trim(), meta?.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (string.IsNullOrWhiteSpace(meta)) meta = "No metadata recorded for this block yet.";
        ConfirmDialog.Ask(this, "Block details", meta, "Close", "ℹ", destructive: false);
    }

    private void Ctx_CopyImage(object sender, RoutedEventArgs e)
    {
        if (CtxVm(sender) is not { } vm) return;
        var path = FacePathOf(vm.Source);               // the kind's natural image
        if (string.IsNullOrEmpty(path)) { Status.Text = "This block has no image."; return; }
        // A width of 0 asks for the full image, not a thumbnail.
        var bmp = ShotCrypto.LoadBitmap(path, 0);          // full resolution, never a thumb
        if (bmp is null) { Status.Text = "Couldn't load the image."; return; }
        try { Clipboard.SetImage(bmp); Status.Text = "📋 Image copied to the clipboard."; }
        catch (Exception ex) { Log.Write("Copy image failed: " + ex.Message); Status.Text = "Copy failed."; }
    }

    /// <summary>"Remind me" — set a phone alert + screen notification for a block,
    /// so it finds you at the right moment (groceries in the morning, a dentist
    /// call next year).</summary>
    private void Ctx_Remind(object sender, RoutedEventArgs e)
    {
        if (CtxVm(sender) is not { } vm) return;
        Reminder? existing = _store.GetPendingReminders().FirstOrDefault(r => r.BlockId == vm.Source.Id);
        var dlg = new ReminderDialog(1, existing) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        if (dlg.RemoveRequested)
        {
            CancelReminderFor(vm);                    // the Remove button in the dialog
            return;
        }
        // Every pending reminder for the block is cancelled first, so that one or more new times
        // replace the old set and don't pile up.
        _store.CancelRemindersFor(vm.Source.Id);   // one reminder per block — this replaces it
        // A multi-time pick fills DueList. Otherwise the single DueUtc is used.
        var times = dlg.DueList.Count > 0 ? dlg.DueList : new List<DateTime> { dlg.DueUtc };
        foreach (DateTime due in times)
            _store.AddReminder(vm.Source.Id, due, dlg.Mode, vm.Source.Title,
                               dlg.Repeat, dlg.EveryMinutes, 0L, dlg.Times);
        ApplyReminderData();
        RefreshReminderCount();
        Status.Text = times.Count == 1
            ? $"Reminder {(existing != null ? "updated" : "set")} — {dlg.Mode}, {dlg.Repeat}, due {times[0].ToLocalTime():h:mm tt}."
            : $"⏰ {times.Count} reminders set — " +
              string.Join(", ", times.Select(d => d.ToLocalTime().ToString("ddd h:mm tt"))) + ".";
    }

    /// <summary>Right-click → ✨ Related: every block about the same topic but a
    /// different source (the review's "more like this"). Opens a result scene to
    /// ponder and optionally smash into a chain.</summary>
    private async void Ctx_Related(object sender, RoutedEventArgs e)
    {
        if (CtxVm(sender) is not { } vm) return;
        if (!_embed.Available) { Status.Text = "AI brain unavailable — embedding model isn't installed."; return; }
        Status.Text = "✨ Finding related blocks…";
        long srcId = vm.Source.Id; string title = vm.Source.Title;
        // Runs on its own Store because the search is off the UI thread: at most 24 hits, with
        // similarity at least 0.35.
        var hits = await Task.Run(() => { using var s = new Store(); return s.FindRelated(srcId, _embed, 24, 0.35f); });
        _related = ($"✨  Related to \"{Trunc(title, 40)}\"", hits, title);
        _transientSearch = null;          // it replaces any lingering search ribbon
        Reload(false);
        Status.Text = hits.Count > 0
            ? $"✨ {hits.Count} blocks related to \"{Trunc(title, 40)}\"."
            : "No related blocks found yet (still learning your memory).";
    }

    /// <summary>Index a block's embedding off the UI thread. No-op when the brain is
    /// unavailable (the model just won't be semantic for that item).</summary>
    private void EmbedInBackground(long blockId, string? text)
    {
        if (!_embed.Available) return;
        _ = Task.Run(() =>
        {
            var vec = _embed.Embed(text);
            if (vec != null) BgStore.Use(s => s.SetEmbedding(blockId, vec));  // own connection
        });
    }

    /// <summary>Index the whole library in the background (resume-safe, low priority):
    /// backfills blocks captured before the embedding feature and re-embeds any
    /// captured while the model load had briefly failed. Live capture still embeds
    /// instantly; this just sweeps what the startup load missed.</summary>
    private void RunStartupIndexing()
    {
        _ = Task.Run(async () =>
        {
            while (_embed.Loading)                 // let the brain load first (don't fight it)
                await Task.Delay(1500);
            if (!_embed.Available) return;
            try
            {
                while (true)
                {
                    int unread;
                    // Counts the blocks still missing an embedding. The outer loop repeats until
                    // this reaches zero, which also picks up blocks added while a sweep ran.
                    using (var s = new Store()) unread = s.GetBlocks(null).Count(b => s.GetEmbedding(b.Id) == null);
                    if (unread == 0) break;        // every block's indexed — done
                    Log.Write($"Brain: indexing {unread} blocks");
                    int done = 0;
                    while (done < unread)
                    {                              // one batch, one connection
                        using var bs = new Store();
                        int did = 0;
                        foreach (var b in bs.GetBlocks(null))
                        {
                            if (bs.GetEmbedding(b.Id) != null) continue;
                            var vec = _embed.Embed(b.Title + " " + b.AppName + " " + b.WindowTitle + "\n" + b.OcrText);
                            if (vec != null) bs.SetEmbedding(b.Id, vec);
                            did++;
                            // At most 30 blocks per connection, then a 400 ms pause, so the
                            // background work yields to live use.
                            if (did >= 30) break;  // chunk, then release the connection
                        }
                        // A pass that embedded nothing ends the inner loop. Blocks whose embedding
                        // comes back null are still counted in did, so the inner loop can't spin
                        // on them.
                        if (did == 0) break;       // nothing left to do
                        done += did;
                        Thread.Sleep(400);         // breathe between chunks
                    }
                }
            }
            catch (Exception ex) { Log.Write("Brain backfill skipped: " + ex.Message); }

            // Context seeding: give every bare generated doc (not yet annotated with
            // what it was generated FOR) a one-line "task" note, derived straight from
            // the stored meta — the factory name/prompt line — with NO model call.
            // Never re-tags a doc that already has a reason.
            try
            {
                int tagged = 0;
                while (true)
                {
                    long[] bare;
                    using (var s = new Store()) bare = s.DocsWithoutReason(8).ToArray();
                    if (bare.Length == 0) break;
                    foreach (var id in bare)
                    {
                        if (ApplyTaskNote(id)) tagged++;
                        else using (var s = new Store()) s.SetReason(id, "");   // blank reason,
                    }                                                        // so it's not
                    Thread.Sleep(200);                                       // re-picked next pass
                }
                if (tagged > 0) Log.Write($"Brain: task-tagged {tagged} generated doc(s)");
            }
            catch (Exception ex) { Log.Write("Task-tag pass skipped: " + ex.Message); }
        });
    }

    /// <summary>Keeps only the [seen:/found:/total:] tags ahead of the 🏷 metadata
    /// zone, plus that zone itself.</summary>
    private static string ScrubZones(string ocr)
    {
        if (string.IsNullOrEmpty(ocr)) return "";
        var keep = new List<string>();
        // The text before the 🏷 marker yields only the bracketed tags. Everything from the marker
        // onward is kept whole. An input with no tags and no marker gives "".
        int zi = ocr.IndexOf("🏷", StringComparison.Ordinal);
        string pre = zi >= 0 ? ocr[..zi] : ocr;
        foreach (System.Text.RegularExpressions.Match fm in System.Text.RegularExpressions.Regex.Matches(
            pre, @"\[(?:seen|found|total):[^\]]*\]"))
            keep.Add(fm.Value);
        if (zi >= 0) keep.Add(ocr[zi..].Trim());                  // metadata zone is intentional; keep it
        return string.Join("\n", keep);
    }

    private void Ctx_Delete(object sender, RoutedEventArgs e)
    {
        if (CtxVm(sender) is not { } vm) return;

        // Factory block? It NEVER leaves the memory — removing one just takes it
        // out of its chain.
        if (Block.IsMachinery(vm.Source.Proc))      // live machinery blocks, not content
        {
            // Chain ids of 0 or below are skipped, because the shared panel isn't a real chain.
            var from = _chains.FirstOrDefault(c => c.ChainId > 0 && c.Blocks.Contains(vm));
            long cid = from?.ChainId ?? 0L;
            string cname = from?.Name ?? "";
            if (from == null)                       // the shared 🏭 panel: fall back to the
            {                                       // chains the block is actually in
                var owned = _store.ChainsForBlocks(new[] { vm.Source.Id });
                // The block is removed only when exactly one chain holds it. With none or several,
                // the target is ambiguous, so nothing is changed.
                if (owned.Count != 1)
                {
                    Status.Text = owned.Count == 0
                        ? $"\"{vm.Source.Title}\" is a factory block outside any chain — it stays in your memory."
                        : $"\"{vm.Source.Title}\" is a factory block in {owned.Count} chains — open one to remove it there.";
                    return;
                }
                (cid, cname) = (owned[0].Item1.Id, owned[0].Item1.Title);
            }
            if (!ConfirmDialog.Ask(this, $"Remove \"{vm.Source.Title}\"?",
                    $"Factory blocks always stay in your memory — this only removes it from \"{cname}\".",
                    "Remove", "🗑", destructive: true)) return;
            _store.RemoveBlocksFromChain(cid, new[] { vm.Source.Id });
            Reload(false);
            Status.Text = $"Removed \"{vm.Source.Title}\" from \"{cname}\" (kept in memory).";
            return;
        }

        if (!ConfirmDialog.Ask(this, $"Delete \"{vm.Source.Title}\"?",
                "This block and its screenshot are permanently removed from your memory.",
                "Delete", "🗑", destructive: true)) return;
        Log.Write($"[delete] right-click Delete: block {vm.Source.Id} \"{vm.Source.Title}\" deleted for good");
        _store.DeleteBlocks(new[] { vm.Source.Id });
        Reload(false);
    }

    #endregion

    #region Video production — drop a 🎬 producer to turn a chain's blocks into a video
    // A 🎬 Producer block sits at the PLAY end of a segment chain; everything above it
    // belongs to that segment. "Produce" pairs the captured narration WAV (context)
    // with the blocks themselves (props) via VideoKit into an mp4 placed in the chain.
    // Image blocks are the b-roll/slides the segment NEEDS (attach or screenshot them);
    // video blocks are their own visuals (their audio drops out under the narration).

    /// <summary>🎬 Add a producer to the active chain, seeded with a default
    /// narration style. Fill blocks above it, then right-click it → Produce.</summary>
    private void AddProducer_Click(object sender, RoutedEventArgs e)
    {
        long chainId = ActiveDropChainId();
        if (chainId <= 0) { Status.Text = "Pick a real chain for the producer."; return; }
        var dlg = new NameDialog("Name this video segment", "Segment") { Owner = this };
        if (dlg.ShowDialog() != true) return;
        var prod = _store.AddBlock(new Block
        {
            Title = dlg.Value, AppName = "Producer", Proc = "__producer__", ExePath = null,
            WindowTitle = "▶ right-click → Produce segment", Target = null, ScreenshotPath = null,
            OcrText = "producer video segment " + dlg.Value, Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow
        }, chainId);
        _store.SetMeta(prod.Id, "Engaging, clear YouTube narration. Conversational but tight. No fluff.");
        Reload(false);
        Status.Text = $"🎬 Producer \"{dlg.Value}\" added — fill blocks above it, then right-click ▶ Produce.";
    }

    private bool ChainShowsBusy(ChainVM c) => _chainBusy && _busyChainId != 0 && c.ChainId == _busyChainId;

    private void SetChainBusy(bool on, string msg = "", long chainId = 0)
    {
        _chainBusy = on;
        _chainBusyMsg = on ? msg : "";
        // Passing chainId 0 while turning busy on keeps the chain already spinning. Turning busy
        // off clears it.
        _busyChainId = on ? (chainId != 0 ? chainId : _busyChainId) : 0;        // only THIS chain spins
        foreach (var c in _chains) { bool busy = ChainShowsBusy(c); c.ChainBusy = busy; if (busy) c.BusyText = msg; }
        if (!string.IsNullOrEmpty(msg)) Status.Text = msg;
    }

    /// <summary>Stop long-running chain work — producing a segment (ffmpeg is
    /// cancelled through VideoKit).</summary>
    private void StopChainWork_Click(object sender, RoutedEventArgs e)
    {
        // Only production can be stopped. Otherwise the click does nothing.
        if (!_producing) return;
        VideoKit.RequestCancel();
        // Busy stays on with a stopping message until ProduceCoreAsync's finally clears it.
        SetChainBusy(true, "⏹ Stopping…", _busyChainId);
    }

    /// <summary>Play a video — in VLC when installed (it handles every codec),
    /// otherwise the default player.</summary>
    private static bool PlayVideo(string path)
    {
        if (!File.Exists(path)) return false;
        // Looked up once and cached. An empty string means VLC isn't installed, so the check isn't
        // repeated.
        _vlcPath ??= new[] { @"C:\Program Files\VideoLAN\VLC\vlc.exe",
                             @"C:\Program Files (x86)\VideoLAN\VLC\vlc.exe" }.FirstOrDefault(File.Exists) ?? "";
        try
        {
            if (_vlcPath.Length > 0)
            {
                var psi = new ProcessStartInfo(_vlcPath) { UseShellExecute = false };
                psi.ArgumentList.Add("--play-and-exit");
                psi.ArgumentList.Add(path);
                Process.Start(psi);
            }
            else
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) { Log.Write("PlayVideo failed: " + ex.Message); return false; }
    }

    /// <summary>Open a video in an external player.</summary>
    private void OpenMovieExternally(BlockVM vm)
    {
        string? file = vm.Source.Target;
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
        { Status.Text = "Couldn't open this video — the file may have moved."; return; }
        try
        {
            string shown = BlockOpener.LaunchMedia(file);
            RecordOpened(vm.Source);
            SlideAwayAfterOpen(vm);
            Status.Text = $"▶ Opened \"{vm.Source.Title}\" in {shown}.";
        }
        catch (Exception ex) { Log.Write("OpenMovieExternally: " + ex.Message); SuggestVlc(vm.Source.Title); }
    }

    /// <summary>No player could open the movie (an exotic format) — offer VLC,
    /// the universal player this section already uses.</summary>
    private void SuggestVlc(string title)
    {
        if (MessageBox.Show(this, $"Windows couldn't open \"{title}\" — you may not have a player installed for this format.\n\nVLC is free and plays almost every movie format. Open the official download page?",
            "No player for this movie", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            try { Process.Start(new ProcessStartInfo("https://www.videolan.org/vlc/") { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("VLC link: " + ex.Message); }
    }

    /// <summary>Right-click a producer → Produce: render its segment into a video
    /// in its chain.</summary>
    private async void Ctx_Produce(object sender, RoutedEventArgs e)
    {
        if (CtxVm(sender) is not { } p || !p.IsProducer) return;
        long chainId = ActiveDropChainId();
        // When the active chain doesn't contain this producer, its primary chain is used instead.
        if (chainId <= 0 || !_store.IsInChain(chainId, p.Source.Id))
            chainId = _store.PrimaryChainForBlock(p.Source.Id);     // producer keeps its OWN chain
        if (chainId <= 0) { Status.Text = "🎬 Couldn't find this producer's chain."; return; }
        Status.Text = await ProduceCoreAsync(chainId, p.Source.Id);
    }

    /// <summary>The whole produce pipeline for one producer: context above it (script
    /// authoring from the voice style + blocks, narration, listed voice), props
    /// (image blocks → b-roll, video blocks → soundbites) → mp4 in the chain. Replaces
    /// its own previous version. Returns a status line, failures included.</summary>
    private async Task<string> ProduceCoreAsync(long chainId, long producerId, StoryPlanner.Plan? plan = null)
    {
        if (_producing) return "🎬 Already producing — one segment at a time.";
        if (!VideoKit.Available) return "🎬 FFmpeg not found — install it (winget install ffmpeg) and try again.";
        VideoKit.ResetCancel();

        var blocks = _store.GetBlocks(chainId);
        // Old chains had the producer at the start — move it to the tail once.
        if (blocks.Count(b => b.Proc == "__producer__") == 1)
        {
            var order = blocks.Select(b => b.Id).ToList();
            if (order.Count > 0 && order[^1] != producerId)
            {
                order.Remove(producerId); order.Add(producerId);
                // The chain order is saved and then re-read, so idx below is found in the stored
                // order and not in the stale list.
                _store.SetChainOrder(chainId, order);
                blocks = _store.GetBlocks(chainId);
            }
        }
        int idx = blocks.FindIndex(b => b.Id == producerId);
        if (idx < 0) return "🎬 Producer not found in the chain.";
        var producer = blocks[idx];

        var above = new List<Block>();                       // this segment's content, in order
        string? voiceFromProps = null;
        string? styleFromProps = null;
        // Walks upward from the producer and stops at the previous producer, so each producer owns
        // only the blocks between it and the one before it. Because the walk runs bottom-up, the
        // first voice or style block met is the innermost one and wins.
        for (int k = idx - 1; k >= 0 && blocks[k].Proc != "__producer__"; k--)
        {
            if (blocks[k].Proc == "__voice__")
            {
                if (voiceFromProps == null) voiceFromProps = blocks[k].Target;   // settings on the player
                continue;
            }
            if (blocks[k].Proc == "__style__")
            {
                // Style belt block: its metadata → script personality/structure.
                // Outer belt blocks apply when the inner one had nothing.
                if (styleFromProps == null) styleFromProps = _store.GetMeta(blocks[k].Id);
                continue;
            }
            if (blocks[k].Proc == "__live__")     // recorded video plays AS the production
            { if (!string.IsNullOrEmpty(blocks[k].Target) && File.Exists(blocks[k].Target)) above.Insert(0, blocks[k]); continue; }
            // Any other "__"-prefixed proc is machinery and never becomes content, and neither do
            // factory artifacts.
            if (blocks[k].Proc.StartsWith("__") || IsFactoryArtifact(blocks[k], true)) continue;      // machinery, not content
            above.Insert(0, blocks[k]);
        }
        if (above.Count == 0) return "🎬 Nothing above the producer to render — add blocks first.";

        // Work dir for decrypted/extracted visuals.
        var work = Path.Combine(Path.GetTempPath(), $"recall_produce_{Guid.NewGuid():N}");
        Directory.CreateDirectory(work);
        var broll = new List<(string File, bool Kb)>();     // Kb = picture-only (Ken Burns drift)
        var soundbites = new List<(string File, string Desc)>();
        var liveTakes = new HashSet<int>();          // soundbite indices whose audio is LIVE (keep it)
        var livePips = new Dictionary<int, (string Corner, double Size, double Pad)>();  // Scissors PIP setups
        foreach (var b in above)
        {
            BlockVM vm = new(b);
            if (b.Proc == "__live__")                // a take straight off your screen
            {
                if (ParseLivePresent(_store.GetMeta(b.Id)) is { } pip)
                    livePips[soundbites.Count] = pip;
                liveTakes.Add(soundbites.Count);
                soundbites.Add((b.Target!, CleanClipDesc(b.Title)));
            }
            else if (vm.IsVideo)
            {
                // Where the clip sits is decided in its own metadata (Scissors →
                // "➡ Sound byte"/"➡ B-roll" belts, or the right-click commands).
                string m = _store.GetMeta(b.Id) ?? "";
                // Videos tagged as another producer's or assembler's output are skipped, so one
                // segment's render never feeds into another.
                if (m.StartsWith("producer:") || m.StartsWith("assembler:")) continue;   // nested machinery
                string role = ParseClipMode(m);
                if (role == "skip" || role == "reference") continue;   // not part of the video
                if (role == "broll") broll.Add((b.Target!, true));     // silent cutaway
                else soundbites.Add((b.Target!, CleanClipDesc(b.Title)));
            }
            else if (!string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath))
            {
                var bytes = ShotCrypto.DecryptFile(b.ScreenshotPath);
                if (bytes == null) continue;
                // The file name uses the b-roll count at this moment, so each decrypted image gets
                // its own name (img00.png, img01.png, …).
                var tmp = Path.Combine(work, $"img{broll.Count:00}.png");
                File.WriteAllBytes(tmp, bytes);
                broll.Add((tmp, false));                               // real image: full size, no drift
            }
        }
        if (broll.Count == 0 && soundbites.Count == 0)
        {
            try { Directory.Delete(work, true); } catch { }
            return "🎬 This segment has no images or clips to show — capture some visuals into it first.";
        }
        int visualCount = broll.Count + soundbites.Count;
        string blocksText = string.Join("\n", above.Select(b =>
        {
            string t = (b.Title + ". " + b.WindowTitle).Trim();
            string p = b.OcrText.Length > ListOpenCap ? b.OcrText[..ListOpenCap] : b.OcrText;
            return ("- " + t + " " + p).Trim();
        }));
        // The joined text is cut to HandoffBlockChars after each block's OCR was already cut to
        // ListOpenCap, which keeps the script prompt bounded.
        if (blocksText.Length > HandoffBlockChars) blocksText = blocksText[..HandoffBlockChars];

        // Script authoring: the instruction comes from the producer's meta; a style
        // block above it overrides the instruction and fills in pace and voice.
        string segTitle = producer.Title;
        var (instruction, voiceStylePersona, stylePace) = ParseProducerMeta(_store.GetMeta(producer.Id));
        string? personaOverride = voiceStylePersona, paceTag = stylePace;
        if (styleFromProps != null)
        {
            var (stylePersona, stylePersonaOverride, stylePaceTag) = ParseProducerMeta(styleFromProps);
            // A style block's persona replaces the producer's instruction outright, and its pace
            // replaces the pace only when it sets one. Its voice persona is used only when the
            // producer's meta gave none.
            instruction = stylePersona;                       // structure/personality/canon for the script
            if (stylePaceTag != null) paceTag = stylePaceTag;
            personaOverride ??= stylePersonaOverride;
        }
        // Voice precedence: voice block, then meta persona, then the built-in default.
        string voice = voiceFromProps ?? personaOverride ?? "am_michael";
        VideoKit.Pace pace = VideoKit.ParsePace(paceTag);          // slow = calmer speaking rate
        bool captions = !((_store.GetMeta(producer.Id) ?? "") + (styleFromProps ?? "")).Contains("@captions=off");
        // A missing, unparsable, zero or negative setting falls back to 12 seconds.
        double sbCap = double.TryParse(_store.GetSetting("soundbiteMaxSec"), out var sbm) && sbm > 0 ? sbm : 12;
        var apiKey = _store.GetSetting("anthropicApiKey");
        // The stored setting wins, and the environment variable is tried only when the setting is
        // blank. Without either key, the status line below marks the run as a draft.
        if (string.IsNullOrWhiteSpace(apiKey)) apiKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");

        _producing = true;
        // Reset in finally, so the flag can't stay on after a failure.
        _store.SuppressLiveInserts = true;        // writes Recall makes to its own DB don't re-enter the belt
        SetChainBusy(true, $"🎬 Producing \"{segTitle}\"… writing the script ({KokoroTts.FriendlyName(voice)}{(string.IsNullOrWhiteSpace(apiKey) ? ", draft" : "")})", chainId);
        try
        {
            if (plan == null) plan = LoadStoryPlan(chainId);
            string? seg = null;
            if (plan != null)
            {
                // The producer's position among the chain's producers lets StoryPlanner match it
                // even when the title doesn't.
                int order = _store.GetBlocks(chainId).Where(b => b.Proc == "__producer__")
                                    .ToList().FindIndex(b => b.Id == producer.Id);
                int si = StoryPlanner.IndexOf(plan, producer.Title, order);
                if (si >= 0) seg = StoryPlanner.ContextFor(plan, si);     // chapter + beat + delegation
            }
            // No soundbites → null; with soundbites: their exact names.
            string script = await ScriptGen.WriteAsync(apiKey, instruction, segTitle, blocksText,
                soundbites.Count > 0 ? soundbites.Select(s => s.Desc).ToList() : null, seg);
            SetChainBusy(true, $"🎬 Producing \"{segTitle}\"… narrating + rendering {broll.Count + soundbites.Count} visuals", chainId);

            var outMp4 = Path.Combine(work, "segment.mp4");
            var pack = StylePack.Effective(_store);                // Style Sculptor's live style
            double total = await Task.Run(() => VideoKit.ProduceSegment(broll, soundbites, script, outMp4,
                voice, pace, captions, sbCap, pack, liveTakes, livePips));

            // Replace any previous version of this producer's video.
            string tag = $"producer:{producer.Id}";
            // Earlier outputs of this producer (its script and video) carry exactly this meta tag.
            // They are deleted only after the new render succeeds, so a failed run keeps the old
            // version.
            var old = _store.GetBlocks(chainId).Where(b => _store.GetMeta(b.Id) == tag).Select(b => b.Id).ToList();
            if (old.Count > 0) _store.DeleteBlocks(old);

            // The script that was actually narrated is a REAL property of this segment.
            string scriptDir = _store.FilesDir;
            string scriptBase = Path.Combine(scriptDir, Guid.NewGuid().ToString("N"));
            var scriptPath = DocFlow.Save(DocFlow.FromPlainText(script), scriptBase);
            var scriptBlock = _store.AddBlock(new Block
            {
                Title = "📜 Script — " + segTitle, AppName = "PDF", Proc = "", ExePath = null,
                WindowTitle = scriptPath, Target = scriptPath, ScreenshotPath = null,
                OcrText = "script " + segTitle + " " + script, Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow
            }, chainId);
            // The new script is tagged the same way, so the next Produce replaces it too.
            _store.SetMeta(scriptBlock.Id, tag);

            // ASCII title → tame filename in the folder (the Videos name stays pretty).
            string safe = new string(segTitle.Where(c => c < 128).ToArray()).Trim();
            if (safe.Length == 0) safe = "segment";
            var imported = ImportOneFile(SanitizeFileName(safe + " - video segment.mp4"), File.ReadAllBytes(outMp4), chainId);
            if (imported != null) _store.SetMeta(imported.Id, tag);

            Reload(false);
            CaptureSound.Play();                     // your production is ready to hear
            return $"🎬 \"{segTitle}\" produced — {total:0}s from {visualCount} visuals ({soundbites.Count} soundbites). " +
                   (old.Count > 0 ? "Replaced the previous version." : "Added to the chain.");
        }
        catch (OperationCanceledException) { Log.Write("Produce cancelled by user."); return "⏹ Stopped."; }
        catch (Exception ex)
        {
            // A cancelled ffmpeg surfaces as an ordinary exception, so the cancel flag tells a
            // stop apart from a real failure.
            if (VideoKit.CancelRequested) { Log.Write("Produce cancelled by user (ffmpeg killed)."); return "⏹ Stopped."; }
            Log.Write("Produce failed: " + ex);
            return "🎬 Produce failed: " + FirstLine(ex.Message);
        }
        finally
        {
            _producing = false;
            _store.SuppressLiveInserts = false;
            SetChainBusy(false);
            // The temp work dir is removed on every path. A failed delete is ignored because it
            // only leaves temp files behind.
            try { Directory.Delete(work, true); } catch { }
        }
    }

    private static string FirstLine(string s) { int i = s.IndexOf('\n'); return i > 0 ? s[..i] : s; }

    /// <summary>Mark a video block's role in the segment (stored as @clip= meta).</summary>
    private void SetClipMode(object sender, string mode)
    {
        if (CtxVm(sender) is not { IsVideo: true } vm) return;
        // Any older @clip= line is dropped before the new one is added, so a block only ever holds
        // one role.
        var lines = (_store.GetMeta(vm.Source.Id) ?? "").Split('\n').Where(l => !l.StartsWith("@clip=")).ToList();
        lines.Add("@clip=" + mode);
        _store.SetMeta(vm.Source.Id, string.Join("\n", lines).Trim());
        Status.Text = mode switch
        {
            "soundbite" => $"🔊 \"{vm.Source.Title}\" will play its own audio (narration pauses).",
            "broll" => $"🎞️ \"{vm.Source.Title}\" will be silent b-roll under the narration.",
            "reference" => $"📄 \"{vm.Source.Title}\" will inform the script but won't play.",
            _ => $"🚫 \"{vm.Source.Title}\" won't be used in the video."
        };
    }

    private void Ctx_ClipSoundbite(object sender, RoutedEventArgs e) => SetClipMode(sender, "soundbite");
    private void Ctx_ClipBroll(object sender, RoutedEventArgs e) => SetClipMode(sender, "broll");
    private void Ctx_ClipReference(object sender, RoutedEventArgs e) => SetClipMode(sender, "reference");
    private void Ctx_ClipSkip(object sender, RoutedEventArgs e) => SetClipMode(sender, "skip");

    /// <summary>The Scissors analysis card's "➡ In video as:" stamp on a LIVE recording
    /// block. Returns null for anything else.</summary>
    private static (string Corner, double Size, double Pad)? ParseLivePresent(string? meta)
    {
        foreach (string line in (meta ?? "").Split('\n'))
        {
            if (!line.StartsWith("@present=")) continue;
            // "@present=" is 9 characters long. The remainder reads kind:corner:size:pad. For
            // example, "pip:tl:0.3" gives ("tl", 0.3, 0). Size is clamped to 0.1–0.5, so
            // "pip:br:0.9" gives 0.5.
            string[] sp = line[9..].Trim().Split(':');
            if (sp[0] != "pip") return null;                       // full video — no PIP setup
            double size = sp.Length > 2 && double.TryParse(sp[2], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) ? v : 0.28;
            double pad = sp.Length > 3 && double.TryParse(sp[3], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var p) ? p : 0.0;
            return (sp.Length > 1 ? sp[1] : "br", Math.Clamp(size, 0.1, 0.5), pad);
        }
        return null;
    }

    private static string ParseClipMode(string? meta)
    {
        foreach (var line in (meta ?? "").Split('\n'))
            if (line.StartsWith("@clip=")) return line[6..].Trim().ToLowerInvariant();
        return "soundbite";        // default = the video's audio under the narration
    }

    /// <summary>Subtitle line for a clip: its TITLE, cleaned up — the word "clip",
    /// m/s timestamps, index numbers, ".webm", "(youtube.com)" and glyphs removed.</summary>
    private static string CleanClipDesc(string title)
    {
        // Removes "clip" wherever it appears, including inside longer words.
        string s = title.Replace("clip", "", StringComparison.OrdinalIgnoreCase);
        s = Regex.Replace(s, @"\d+m\d+s", "");                                        // drop the timestamp
        s = Regex.Replace(s, @"\(\d+\)|\.webm|\(youtube\.com\)|⛏|—", " ");            // index, ext, host, glyphs
        // Whitespace is collapsed first, then the leftover dashes and quotes at the ends are
        // trimmed. For example, "clip 1m20s — Intro (3)" becomes "Intro".
        s = Regex.Replace(s, @"\s+", " ").Trim().Trim('-', '‘', '’', '"').Trim();
        return s;
    }

    #endregion
}
