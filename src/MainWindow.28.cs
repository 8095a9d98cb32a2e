using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Recall;

// Assembles the chain's produced segments into one finished video on demand, plus the chapter/source
// description for the upload.

public partial class MainWindow
{
    /// <summary>Assemble every finished video segment above the assembler block (which sits at the END of
    /// the chain, so everything before it is the source chain and everything after is producer output)
    /// into one finished video, plus the chapter/source description for the upload. Re-assembling
    /// replaces the artifacts from any earlier assemble.</summary>
    async Task<string> AssembleCoreAsync(long chainId, long assemblerId)
    {
        if (_producing) return "🎬 Busy — one render at a time.";
        if (!VideoKit.Available) return "🎬 FFmpeg not found — install it and try again.";
        // Clears any cancel left over from a previous run, so that stale flag can't stop this one.
        // The Busy and FFmpeg checks above return before this line, so they never touch the flag.
        VideoKit.ResetCancel();                       // fresh run — a cancel only applies to it
        _store.SetSetting("factory:used", "1");       // the usage check-in's factory flag

        // Re-assemble: clear the previous run's outputs first (the assembler block itself is kept).
        string atag = $"assembler:{assemblerId}";
        // Earlier artifacts are matched by their assembler tag, or by the fixed description and
        // final-video titles. The assembler itself and any other assembler block are always kept,
        // so re-running never deletes the run's own anchor.
        var prev = _store.GetBlocks(chainId)
            .Where(b => b.Id != assemblerId && b.Proc != "__assembler__" &&
                        (_store.GetMeta(b.Id) == atag || b.Title == "📄 Description & chapters" ||
                         (b.Title.StartsWith("Final video")) && new BlockVM(b).IsVideo))
            .Select(b => b.Id).ToList();
        if (prev.Count > 0) _store.DeleteBlocks(prev);

        // Normalize chain order: the assembler serves the WHOLE chain above it — when producers or
        // imports landed after it (a race, a drop on top) it is pulled back to the end before running.
        {
            var allOrd = _store.GetBlocks(chainId).Select(b => b.Id).ToList();
            // Only reorder when the assembler exists and is not already last. An empty chain or a
            // missing assembler is left alone, and the lookup below then reports it.
            if (allOrd.Count > 0 && allOrd[^1] != assemblerId && allOrd.Contains(assemblerId))
            {
                allOrd.Remove(assemblerId); allOrd.Add(assemblerId);
                _store.SetChainOrder(chainId, allOrd);
            }
        }
        var blocks = _store.GetBlocks(chainId);
        int idx = blocks.FindIndex(b => b.Id == assemblerId);
        if (idx < 0) return "🎞️ Assembler not found in the chain.";

        // Segments grouped per producer (headline + its clips are contiguous); a segment counts when its
        // video carries the producer tag; the newest script per segment is the narration source.
        var segments = new List<Block>();
        var scripts  = new List<Block>();
        for (int i = 0; i < idx; i++)
        {
            var b = blocks[i];
            // A second assembler higher up ends an earlier run's source chain. Everything gathered
            // before it belongs to that run, so both lists start over and only the material
            // between the two assemblers counts.
            if (b.Proc == "__assembler__") { segments.Clear(); scripts.Clear(); continue; }
            if (new BlockVM(b).IsVideo && (_store.GetMeta(b.Id)?.StartsWith("producer:") ?? false))
                segments.Add(b);
            else if (b.AppName == "PDF" && b.Title.StartsWith("📜 Script")) scripts.Add(b);
        }
        if (segments.Count == 0) return "🎞️ No produced segments above the assembler yet.";
        string? music = blocks.FirstOrDefault(b => b.Proc == "__music__" && File.Exists(b.Target ?? ""))?.Target;

        // The style pack the render prompts asked for + any downloaded SFX pack.
        var pack = StylePack.Effective(_store);
        SfxPack.OverrideDir = _store.GetSetting("sfxPack");

        // A fresh GUID folder per run keeps concurrent or leftover temp files from colliding.
        string work = Path.Combine(Path.GetTempPath(), $"recall_assemble_{Guid.NewGuid():N}");
        Directory.CreateDirectory(work);
        _producing = true;
        // From here on, _producing and SuppressLiveInserts are set. The finally block below is the
        // only place that clears them and removes the temp folder, so every exit must pass through
        // the try.
        _store.SuppressLiveInserts = true;   // exports/imports readers write don't join THIS chain
        SetChainBusy(true, $"🎞️ Assembling {segments.Count} segments{(music != null ? " + music bed" : "")}…", chainId);
        try
        {
            var paths = segments.Select(b => b.Target!).Where(File.Exists).ToList();
            string outMp4 = Path.Combine(work, "final.mp4");
            var segMeta = new List<(string title, double dur)>();
            // A missing, unparsable or non-positive setting falls back to a 12-second soundbite
            // cap.
            double maxSB = double.TryParse(_store.GetSetting("soundbiteMaxSec"), out var msb) && msb > 0 ? msb : 12;
            // Borrowed share — producer-sourced material (clips, memes, b-roll) vs the narrated
            // product. A warning, not a render blocker.
            double borrowed = 0; foreach (var b in blocks.Take(idx))
            {
                if (!new BlockVM(b).IsVideo || !File.Exists(b.Target ?? "")) continue;
                string meta = _store.GetMeta(b.Id) ?? "";
                // The tool's own renders and any earlier assembler output are not borrowed
                // material. Counting them would inflate the share.
                if (meta.StartsWith("producer:") || meta.StartsWith("assembler:")) continue; // ours
                var m = ParseClipMode(meta);
                // Soundbites count at most maxSB seconds toward the borrowed share. B-roll counts
                // at full length. Blocks in any other mode count nothing.
                if (m == "soundbite") borrowed += Math.Min(VideoKit.DurationSeconds(b.Target!), maxSB);
                else if (m == "broll") borrowed += VideoKit.DurationSeconds(b.Target!);
            }

            // Branded intro/outro cards — optional via the "ctaCards" setting.
            bool cta = _store.GetSetting("ctaCards") != "off";
            string channel = _store.GetSetting("channelName") ?? "";
            if (string.IsNullOrWhiteSpace(channel)) channel = CleanSegTitle(_store.GetChain(chainId)?.Title ?? "");
            string outroVoice = _store.GetSetting("narratorVoice") is { Length: > 0 } nv ? nv
                              : "am_michael";
            string outroLine = _store.GetSetting("ctaLine") is { Length: > 0 } cl ? cl
                             : "If this straightened things out, do me a favor — hit like, subscribe, "
                             + "and tell me what they left out in the comments.";

            // The pack's intro (animated title card) replaces the classic playlist-card intro when
            // its "intro" toggle is on.
            bool packIntro = _store.GetSetting("introCard") == "1";
            string? introText = _store.GetSetting("introText") is { Length: > 0 } it ? it
                              : (channel.Length > 0 ? channel
                              : CleanSegTitle(_store.GetChain(chainId)?.Title ?? "New video"));

            // What the upload is allowed to do — private until you've watched the cut.
            string ytPrivacy = (_store.GetSetting("ytPrivacy") ?? "private").Trim().ToLowerInvariant() switch
                               { "public" => "public", "unlisted" => "unlisted", _ => "private" };

            double introLen = 0;
            double total = await Task.Run(() =>
            {
                // Titles are matched back by Target. If two segments share the same file, each
                // path takes the first segment's title. This list is built before the intro is
                // inserted, so chapter titles cover the produced segments only.
                foreach (var p in paths) segMeta.Add((CleanSegTitle(segments.First(s => s.Target == p).Title),
                                                      VideoKit.DurationSeconds(p)));
                if (packIntro)
                {
                    try
                    {
                        string iv = Path.Combine(work, "intro.mp4");
                        VideoKit.TitleCard(iv, introText, null, pack, 3.0);
                        introLen = VideoKit.DurationSeconds(iv);
                        // The intro goes to the front of paths, after segMeta is built. Its length
                        // is passed on separately so the chapter list can offset by it. Any
                        // failure here leaves introLen at 0 and no intro at all.
                        paths.Insert(0, iv);
                    }
                    catch (Exception ex) { Log.Write("pack intro card failed: " + ex.Message); }
                }
                else if (cta)
                {
                    try   // intro — zoomed still with the channel name
                    {
                        string png = Path.Combine(work, "intro.png");
                        File.WriteAllBytes(png, CtaCardPng(
                            channel.Length > 0 ? channel : "New video", "The context they left out",
                            channel, false));
                        string iv = Path.Combine(work, "intro.mp4");
                        VideoKit.MotionStill(png, 2.4, iv, VideoKit.Motion.ZoomIn, 1.15);
                        introLen = VideoKit.DurationSeconds(iv);
                        paths.Insert(0, iv);
                    }
                    catch (Exception ex) { Log.Write("intro card failed: " + ex.Message); }
                }
                if (cta)
                {
                    try   // outro — ask + branding, narrated
                    {
                        string png = Path.Combine(work, "outro.png");
                        File.WriteAllBytes(png, CtaCardPng(
                            "LIKE & SUBSCRIBE", "Comment what they left out  ↓", channel, true));
                        string ov = Path.Combine(work, "outro.mp4");
                        VideoKit.ProduceStillSegment(new[] { png }, outroLine, ov, outroVoice);
                        paths.Add(ov);
                    }
                    catch (Exception ex) { Log.Write("outro card failed: " + ex.Message); }
                }
                string raw = Path.Combine(work, "concat.mp4");
                VideoKit.ConcatXfade(paths, raw, pack.TransitionSec, pack.Transitions, pack.FadeSec);
                // Color pass — the pack's grade so every segment shares one look.
                string src = raw;
                string graded = Path.Combine(work, "graded.mp4");
                // If grading fails, the run falls back to the ungraded concat rather than failing
                // the whole assemble.
                try { VideoKit.GradePass(raw, graded, pack); src = graded; }
                catch (Exception ex) { Log.Write("grade pass failed, shipping ungraded: " + ex.Message); }
                // chAt holds one boundary per join, so it has paths.Count - 1 entries. It is
                // measured after the intro and outro were inserted into paths, so the cards count
                // as their own sections.
                var chAt = new List<double>(); double acc = 0;
                for (int i = 0; i < paths.Count - 1; i++) { acc += VideoKit.DurationSeconds(paths[i]);
                    // Each boundary after the first is pulled back by one crossfade per join so
                    // far, since each xfade overlaps the two clips. Worked example: clips of 10s
                    // and 20s with a 1s transition give 9 and then 28. Math.Max keeps a boundary
                    // from going negative when clips are shorter than the transitions.
                    chAt.Add(Math.Max(0, acc - (i + 1) * pack.TransitionSec)); }
                // FinalMix takes the chapter boundaries, and music may be null when the chain has
                // no music bed whose file exists.
                VideoKit.FinalMix(src, music, chAt, outMp4, pack);
                return VideoKit.DurationSeconds(outMp4);
            });

            // Borrowed-share warning — over 40% borrowed clips.
            double share = total > 0 ? borrowed / total : 0;
            // The share divides by the final duration, including the cards. A zero-length result
            // gives 0 rather than dividing by zero.
            string reuseWarn = share > 0.40
                ? $"  ⚠ {share:P0} of this video is borrowed clips — YouTube's reused-content policy wants your own commentary to dominate. Add narration or trim clips."
                : "";

            // Description + chapters — times from the ACTUAL concatenated timeline (intro card first).
            var desc = new StringBuilder();
            desc.AppendLine("CHAPTERS").AppendLine(VideoKit.ChapterList(segMeta, introLen)).AppendLine();
            if (scripts.Count > 0)
            {
                desc.AppendLine("SCRIPT");
                foreach (var s in scripts)
                {
                    // Strips the "script " search prefix (7 characters) so only the script text
                    // goes into the description.
                    string text = s.OcrText.StartsWith("script ") ? s.OcrText[7..] : s.OcrText;
                    desc.AppendLine(text.Trim()).AppendLine();
                }
            }
            // Only blocks above the assembler whose Target starts with "http" are listed.
            // Identical title/URL lines are listed once.
            var urls = blocks.Take(idx).Where(b => b.Target?.StartsWith("http") == true)
                .Select(b => "- " + b.Title + ": " + b.Target).Distinct().ToList();
            if (urls.Count > 0) { desc.AppendLine("SOURCES"); foreach (var u in urls) desc.AppendLine(u); desc.AppendLine(); }
            // AI-disclosure + fair-use footer.
            if (_store.GetSetting("complianceFooter") != "off")
                desc.AppendLine("———")
                    .AppendLine("This video features AI-assisted narration and editing. Any third-party clips or images are used " +
                                "briefly for news reporting, commentary, and criticism. All source material is credited above. " +
                                "If you hold rights to any material shown and have a concern, contact the channel.");

            // A PDF block — opens like any other document in the chain (double-click) and exports to PDF
            // (⇥ drag) for the human who still uploads manually. Text is in OcrText for search.
            string pdfPath = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
            string descPath = DocFlow.Save(DocFlow.FromPlainText(desc.ToString()), pdfPath);
            var descBlock = _store.AddBlock(new Block { Title = "📄 Description & chapters", AppName = "PDF", Proc = "",
                                        WindowTitle = descPath, Target = descPath,
                                        OcrText = "description chapters " + desc }, chainId);
            _store.SetMeta(descBlock.Id, atag);

            // Final video block (plays inline) — real files, never live-inserted (we're mid-export).
            var finalBlock = ImportOneFile("Final video.mp4", File.ReadAllBytes(outMp4), chainId);
            if (finalBlock != null) _store.SetMeta(finalBlock.Id, atag);

            // Upload + thumbnail — runs only when the chain CARRIES a ☁ Destination block AND
            // YouTube is connected; otherwise the bundle stops at the assemble artifact.
            string uploadNote = "";
            bool destinationOn = blocks.Any(b => b.Proc == "__destination__");
            if (destinationOn && YouTubeService.IsConnected(_store))
            {
                SetChainBusy(true, "📤 Uploading to YouTube (private)…", chainId);
                try
                {
                    string baseTitle = (_store.GetChain(chainId)?.Title ?? "video")
                        .Replace("🏛️", "").Replace("🎥", "").Replace("⚡", "").Trim();
                    string desc5K = desc.ToString();
                    // The description is cut to 4900 characters before upload. This keeps it under
                    // YouTube's 5000-character description limit.
                    if (desc5K.Length > 4900) desc5K = desc5K[..4900];
                    string url = await YouTubeService.UploadAsync(_store, outMp4, baseTitle, desc5K, null, ytPrivacy);

                    // Thumbnail: set the best one if there is one — needs a verified YouTube account.
                    string thumbNote = "";
                    var thumbPng = FindBestThumbnailPng(chainId);
                    if (thumbPng != null)
                    {
                        // The video id is everything after the first "v=". A URL without it yields
                        // an empty id.
                        string vid = url.Contains("v=") ? url[(url.IndexOf("v=", StringComparison.Ordinal) + 2)..] : "";
                        thumbNote = await YouTubeService.SetThumbnailAsync(_store, vid, thumbPng)
                            ? " · ⭐ thumbnail set" : " · (thumbnail needs a verified channel)";
                    }
                    // Surface the upload target as a link block in the chain.
                    string privLabel = ytPrivacy.ToUpperInvariant();
                    _store.AddBlock(new Block { Title = $"📺 Uploaded to YouTube ({privLabel}" + (ytPrivacy == "private" ? " — review & publish" : "") + ")",
                        AppName = "Link", Proc = "chrome", ExePath = ChromePath(), WindowTitle = url,
                        Target = url, OcrText = "youtube upload " + ytPrivacy + " " + url }, chainId);
                    uploadNote = $"  📤 Uploaded {privLabel} to YouTube: {url}{thumbNote}";
                }
                catch (Exception ex)
                {
                    Log.Write("YouTube upload failed: " + ex);
                    uploadNote = "  📤 Upload failed: " + FirstLine(ex.Message);
                }
            }
            else if (destinationOn) uploadNote = "  📤 Not connected — use ＋ ADD BLOCK → Connect YouTube first.";

            Reload(false);
            CaptureSound.Play();
            return $"🎞️ Final video assembled — {total:0}s from {segments.Count} segments.{reuseWarn}{uploadNote}";
        }
        catch (OperationCanceledException)
        {
            // A user ⏹ cancel must NOT raise a modal.
            Log.Write("Assemble cancelled by user.");
            return "⏹ Stopped.";
        }
        catch (Exception ex)
        {
            // FFmpeg being killed by a cancel shows up as an ordinary failure. The cancel flag
            // tells it apart so the user sees "Stopped" instead of an error.
            if (VideoKit.CancelRequested)
            {
                Log.Write("Assemble cancelled by user (ffmpeg killed).");
                return "⏹ Stopped.";
            }
            Log.Write("Assemble failed: " + ex);
            return "🎞️ Assemble failed: " + FirstLine(ex.Message);
        }
        finally
        {
            _producing = false;
            _store.SuppressLiveInserts = false;       // drag-ins work again
            SetChainBusy(false);
            // Cleanup errors are swallowed so that removing the temp folder can never replace the
            // run's real result.
            try { Directory.Delete(work, true); } catch { }
        }
    }

    /// <summary>A producer's config is "topic_q7\n@voice=af_bella\n@pace=1.25" — split into its parts.</summary>
    static (string topic, string? voice, string? pace) ParseProducerMeta(string? meta)
    {
        // Empty or blank config falls back to a default topic with no voice and no pace.
        if (string.IsNullOrWhiteSpace(meta)) return ("Clear, engaging narration.", null, null);
        string? voice = null, pace = null; var keep = new List<string>();
        foreach (var line in meta.Split('\n'))
        {
            if (line.StartsWith("@voice=")) voice = line[7..].Trim();
            else if (line.StartsWith("@pace=")) pace = line[6..].Trim();
            else if (!line.StartsWith("@captions=")) keep.Add(line);   // captions retired
        }
        var topic = string.Join("\n", keep).Trim();
        return (topic.Length == 0 ? "Clear, engaging narration." : topic,
                string.IsNullOrWhiteSpace(voice) ? null : voice, string.IsNullOrWhiteSpace(pace) ? null : pace);
    }

    private void Ctx_ChooseVoice(object sender, RoutedEventArgs e)
    {
        var b = CtxVm(sender);
        if (b is not { IsProducer: true }) return;
        if (!KokoroTts.Available) { Status.Text = "🗣 The neural voices aren't installed — the default voice is used."; return; }
        var (topic, curVoice, curPace) = ParseProducerMeta(_store.GetMeta(b.Source.Id));
        var pick = new VoicePicker(curVoice) { Owner = this };
        if (pick.ShowDialog() != true || pick.SelectedVoice is not { } v) return;
        // The config is rebuilt as topic, then voice, then pace, if any. Any other @ lines are
        // folded into the topic by ParseProducerMeta.
        _store.SetMeta(b.Source.Id, topic + "\n@voice=" + v + (curPace != null ? "\n@pace=" + curPace : ""));
        Status.Text = $"🗣 \"{b.Source.Title}\" will be narrated by {KokoroTts.FriendlyName(v)}.";
    }

    /// <summary>Add a gallery of narrator cards to the board — one per installed Kokoro voice. Drag one in
    /// FRONT of a producer to choose that voice.</summary>
    void BuildVoiceLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (!KokoroTts.Available)
        { Status.Text = "🗣 Install the neural voices first (they weren't found)."; return; }

        long libId = _store.GetOrCreateChainByTitle("🗣 Voices");
        // Existing cards are keyed by voice id, so rebuilding adds only voices not already in the
        // library.
        var existing = _store.GetBlocks(libId).Where(b => b.Proc == "__voice__").Select(b => b.Target).ToHashSet();
        int added = 0;
        foreach (var voice in KokoroTts.Voices.OrderBy(x => x))
        {
            if (existing.Contains(voice)) continue;
            try
            {
                byte[] pngBytes = VoiceCard(voice);
                string shot = Path.Combine(_store.ShotsDir, $"{Guid.NewGuid():N}.png");
                ShotCrypto.EncryptToFile(pngBytes, shot);
                _store.AddBlock(new Block
                {
                    Title = KokoroTts.FriendlyName(voice),
                    AppName = "Image", Proc = "__voice__",
                    WindowTitle = "🗣 voice — drag in front of a producer",
                    Target = voice, ScreenshotPath = shot,
                    OcrText = "voice narrator " + voice + " " + KokoroTts.FriendlyName(voice)
                }, libId);
                added++;
            }
            catch (Exception ex) { Log.Write("voice card failed for " + voice + ": " + ex.Message); }
        }
        Reload(false);
        Activate(new ChainHist(libId));
        Status.Text = added > 0 ? $"🗣 Voice library ready — {added} voices. Drag one in front of a producer."
                                : "🗣 Voice library is already built.";
    }

    /// <summary>🤖 Build a gallery of AI-model cards — drag one in front of a block/blocks, then right-click
    /// it → ▶ Research to append a sourced analysis as a PDF block.</summary>
    void BuildModelsLibrary_Click(object sender, RoutedEventArgs e)
    {
        long libId = _store.GetOrCreateChainByTitle("🤖 AI Models");
        var existing = _store.GetBlocks(libId).Where(b => b.Proc == "__model__").Select(b => b.Target).ToHashSet();
        int added = 0;
        foreach (var m in AiResearch.Models)
        {
            // "claude" never gets a card, along with models that are already present.
            if (existing.Contains(m.Id) || m.Id == "claude") continue;
            try
            {
                byte[] pngBytes = ModelCard(m);
                string shot = Path.Combine(_store.ShotsDir, $"{Guid.NewGuid():N}.png");
                ShotCrypto.EncryptToFile(pngBytes, shot);
                _store.AddBlock(new Block { Title = m.Label, AppName = "Image", Proc = "__model__",
                    WindowTitle = "🤖 AI model — drag in front of a block, then ▶ Research",
                    Target = m.Id, ScreenshotPath = shot,
                    OcrText = $"ai model {m.Id} {m.Label} research" }, libId);
                added++;
            }
            catch (Exception ex) { Log.Write("model card failed for " + m.Id + ": " + ex.Message); }
        }
        Reload(false);
        Activate(new ChainHist(libId));
        Status.Text = added > 0 ? "🤖 AI Models ready — drag one in front of a block, then right-click ▶ Research."
                                : "🤖 AI Models library is already built.";
    }

    /// <summary>Right-click a 🤖 model → Research: it analyzes the INFORMATION blocks in front of it and
    /// appends one sourced analysis section as a PDF block.</summary>
    async void Ctx_Research(object sender, RoutedEventArgs e)
    {
        var vm = CtxVm(sender);
        if (vm is not { IsModel: true }) return;
        if (_producing) { Status.Text = "🔎 Busy — one AI task at a time."; return; }

        long chainId = ActiveDropChainId();   // act in the chain the user is on
        // Falls back to the block's primary chain when the active chain doesn't contain the model.
        if (chainId <= 0 || !_store.IsInChain(chainId, vm.Source.Id)) chainId = _store.PrimaryChainForBlock(vm.Source.Id);
        if (chainId <= 0) { Status.Text = "🔎 Couldn't find this model's chain."; return; }
        var blocks = _store.GetBlocks(chainId);
        int idx = blocks.FindIndex(b => b.Id == vm.Source.Id);
        if (idx < 0) { Status.Text = "🔎 Model block not found in the chain."; return; }

        // Gather the nearest INFORMATION blocks above it (stop at the previous model/producer/assembler),
        // and a 🧠 skill if one is dropped in front of the model (shapes the research).
        var src = new List<Block>();
        string? skill = null;
        // Walks upward from the model and stops at the first model, producer or assembler. Voice
        // cards are skipped. Only the nearest skill counts, because ??= keeps the first one found.
        for (int i = idx - 1; i >= 0; i--)
        {
            var b = blocks[i];
            if (b.Proc == "__model__" || b.Proc == "__producer__" || b.Proc == "__assembler__") break;
            if (b.Proc == "__voice__") continue;
            if (b.Proc == "__skill__") { skill ??= _store.GetMeta(b.Id); continue; }
            // Inserting at the front keeps the sources in chain order, although the walk runs
            // backwards.
            src.Insert(0, b);
        }
        if (src.Count == 0) { Status.Text = "🔎 Put an information block above the model, then research it."; return; }

        string corpus = string.Join("\n\n", src.Select(b =>
        {
            string text = b.OcrText.Length > 1500 ? b.OcrText[..1500] : b.OcrText;
            return (b.Title + "\n" + text).Trim();
        }));
        // Each block is capped at 1500 characters and the whole corpus at 12000. The cut may fall
        // mid-block.
        if (corpus.Length > 12000) corpus = corpus[..12000];
        var model = AiResearch.Find(vm.ModelId);
        string label = model?.Label ?? vm.ModelId;

        _producing = true;
        Status.Text = "🔎 Researching with " + label + "…" + (skill != null ? " (skill applied)" : "");
        try
        {
            string result = await AiResearch.RunAsync(vm.ModelId, corpus, _store, skill);
            if (string.IsNullOrWhiteSpace(result)) { Status.Text = "🔎 " + label + " returned nothing."; return; }

            string path = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
            string file = DocFlow.Save(DocFlow.FromPlainText(result), path);
            _store.AddBlock(new Block { Title = ("🔎 Research (" + label + ") — " + src[0].Title).Trim(), AppName = "PDF", Proc = "",
                WindowTitle = file, Target = file, OcrText = "research " + label + " " + result }, chainId);

            Reload(false);
            CaptureSound.Play();
            Status.Text = $"🔎 {label} research added to the chain — {result.Length} chars.";
        }
        catch (Exception ex)
        {
            Log.Write("Research failed: " + ex);
            Status.Text = "🔎 Research failed: " + FirstLine(ex.Message);
        }
        finally { _producing = false; }
    }

    // ── ✨ Apply AI Task ──────────────────────────────────────────────────────────────────────
    // A task works the chain's content blocks with its skill/objective, files the result as a
    // PDF block in the chain and dates it now. Factory plumbing is named explicitly; any OTHER
    // block type counts as content.

    /// <summary>True for CHAIN-LEVEL artifacts (assembler, previews, skills, AI models, tasks,
    /// probes, plans) — they are the factory's, never the task's input. <paramref name="includeVoiceStyle"/>
    /// adds the library's own voice/style cards.</summary>
    bool IsFactoryArtifact(Block b, bool includeVoiceStyle)
    {
        switch (b.Proc)
        {
            case "__assembler__": case "__model__": case "__skill__": case "__music__":
            case "__mcp__": case "__face__": case "__destination__":   // destination = upload target, not content
                return true;
        }
        if (includeVoiceStyle && b.Proc is "__voice__" or "__style__") return true;
        string? meta = _store.GetMeta(b.Id);
        // Task outputs and produced or assembled renders are tagged through meta. They are
        // excluded so that a task never reads the factory's own output.
        if (meta != null && (meta == "chaintask" || meta.StartsWith("producer:") || meta.StartsWith("assembler:")))
            return true;
        return b.Title.StartsWith("🖼️ Thumbnail") || b.Title.StartsWith("📄 Description")
            || b.Title.StartsWith("📜 Script") || b.Title.StartsWith("🧭 Story plan");
    }

    /// <summary>
    /// Portals and producers are excluded from task input, along with all factory artifacts and the
    /// voice/style cards.
    /// </summary>
    bool IsTaskContent(Block b)
        => b.Proc is not ("__portal__" or "__producer__") && !IsFactoryArtifact(b, includeVoiceStyle: true);

    /// <summary>The ✨ APPLY bubble: pick what the chain's blocks are worth from their OWN shapes,
    /// then run the chosen task. Purely reactive — nothing happens off a click, never on its own.</summary>
    async void ApplyTasks_Click(object sender, RoutedEventArgs e)
    {
        var active = _chains.FirstOrDefault(c => c.IsActive);
        if (active == null || active.ChainId <= 0) { Status.Text = "✨ Open a chain first."; return; }
        if (_producing) { Status.Text = "✨ Busy — one AI task at a time."; return; }
        long chainId = active.ChainId;
        var content = _store.GetBlocks(chainId).Where(IsTaskContent).ToList();   // task INPUT: no host noise
        if (content.Count == 0) { Status.Text = "✨ This chain has no content blocks to work on yet."; return; }

        // Shapes present → which tasks apply.
        bool hasVisual  = content.Any(b => !string.IsNullOrEmpty(b.ScreenshotPath)
                                        || (b.Target ?? "").EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
        bool hasReadable = content.Any(b => b.OcrText.Length > 40);
        var words = _store.BlocksByProc("__skill__")
            .Select(b => (Name: b.Title, Action: _store.GetMeta(b.Id) ?? "")).Where(t => t.Action.Length > 0).ToList();

        // ONE picker window at a time.
        if (_taskPicker is { IsLoaded: true }) { _taskPicker.Activate(); return; }
        var picker = new TaskPicker(hasVisual, hasReadable, active.Name, words,
            EffectsConfig.TasksOff(_store)) { Owner = this };
        _taskPicker = picker;
        picker.Closed += (_, _) =>
        {
            _taskPicker = null; PopupClosed();
            if (picker.Picked is { } task)
                _ = RunChainTaskAsync(chainId, content, task);
        };
        PopupOpening(); picker.Show(); picker.Activate();
    }

    async Task RunChainTaskAsync(long chainId, List<Block> content, (string Name, string What, string? Skill) task)
    {
        string corpus = string.Join("\n\n", content.Select(b =>
        {
            string text = b.OcrText.Length > 2200 ? b.OcrText[..2200] : b.OcrText;
            return ("[" + b.Title + "]\n" + text).Trim();
        }));
        // Each block is capped at 2200 characters and the whole corpus at 15000.
        if (corpus.Length > 15000) corpus = corpus[..15000];

        _producing = true;
        SetChainBusy(true, $"{task.What} {task.Name}… reading {content.Count} blocks", chainId);
        try
        {
            string result = await AiResearch.RunAsync("free", corpus, _store, task.Skill);
            if (string.IsNullOrWhiteSpace(result)) { Status.Text = "✨ \"" + task.Name + "\" returned nothing."; return; }

            string file = DocFlow.Save(DocFlow.FromPlainText(result),
                Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N")));
            var block = _store.AddBlock(new Block
            {
                Title = task.What + " " + task.Name, AppName = "PDF", Proc = "",
                WindowTitle = file, Target = file,
                OcrText = "task " + task.Name + " " + result
            }, chainId);
            // Tagging the result "chaintask" makes IsFactoryArtifact exclude it from later task
            // input.
            _store.SetMeta(block.Id, "chaintask");   // an artifact — never re-read as input by itself or the peek

            Reload(false);             // re-date → lands on the chain graph NOW
            CaptureSound.Play();
            Status.Text = task.What + " \"" + task.Name + "\" added to the chain — open it to read.";
        }
        catch (Exception ex)
        {
            Log.Write("ApplyTask failed: " + ex);
            Status.Text = "✨ \"" + task.Name + "\" failed: " + FirstLine(ex.Message);
        }
        finally { _producing = false; SetChainBusy(false); }
    }

}
