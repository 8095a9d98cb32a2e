/*
 * Turns the active chain into a video project and drives production on it. The entry handlers add
 * or remove factory blocks (segment producer, assembler, YouTube destination and 🎤 live slots)
 * through `_store`, then `Reload` the view and report on `Status`. Story planning groups each
 * producer with the content above it and asks `StoryPlanner` for one plan over the whole chain.
 * That plan is cached in settings under a key built from the sections. Producing runs
 * `ProduceCoreAsync` for each producer in chain order with that plan, and `AssembleCoreAsync`
 * stitches the result. The `_producing` flag and `_store.SuppressLiveInserts` are shared state
 * that these flows set and clear around their work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Shapes = System.Windows.Shapes;

namespace Recall;

/// <summary>The video-production factory. A chain gets a segment-producer block per video section, and an assembler
/// block stitches the whole chain into the final video.</summary>
public partial class MainWindow
{
    // ---------- entry points ----------

    /// <summary>Stamps "🎬 Make it a video chain" onto the active chain: a segment producer (the video for the content you
    /// drop above it), an assembler, a YouTube destination, and a 🎤 after every block.
    /// Runs with live inserts suspended so nothing fills a 🎤 behind it.</summary>
    private void MakeVideoChain_Click(object sender, RoutedEventArgs e)
    {
        // The active chain comes from `_chains`, and a `ChainId` of zero or below is handled the
        // same as no chain at all.
        var c = _chains.FirstOrDefault(x => x.IsActive);
        if (c == null || c.ChainId <= 0) { Status.Text = "🎬 Open a chain first."; return; }
        var chainId = c.ChainId;
        var blocks = _store.GetBlocks(chainId);
        // An existing producer or assembler means the chain is already a video chain, so the
        // confirmation is skipped and only one more segment producer is added. For example, with
        // two producers `segs` is 2 and the new block is titled "Segment 3".
        bool hasMachinery = blocks.Any(b => b.Proc == "__producer__" || b.Proc == "__assembler__");
        int segs = blocks.Count(b => b.Proc == "__producer__");
        if (!hasMachinery && !ConfirmDialog.Ask(this,
                $"Turn \"{c.Name}\" into a video chain?",
                "This adds a video producer, an assembler, a YouTube destination, and a 🎤 record slot after every block — turning this memory chain into a video project. You can undo it with ↩️ Revert.",
                "🎬 Make it a video chain", "🎬", false)) return;

        // Live inserts are suppressed while blocks are added, and the `finally` block turns them
        // back on even if an add throws.
        _store.SuppressLiveInserts = true;
        try
        {
            var prod = _store.AddBlock(new Block
            {
                Title = $"Segment {segs + 1}", AppName = "Producer", Proc = "__producer__",
                WindowTitle = "▶ right-click → Produce segment", OcrText = $"producer video segment {segs + 1}", Hwnd = IntPtr.Zero,
                CreatedUtc = DateTime.UtcNow, ExePath = null, ScreenshotPath = null, Target = null
            }, chainId);
            // Each new producer's meta starts as a default narration style.
            _store.SetMeta(prod.Id, "Engaging, clear YouTube narration. Conversational but tight. No fluff.");
            // `blocks` is the snapshot taken before the producer was added, so an assembler is
            // created only if none existed before, and a repeat run never adds a second one.
            if (!blocks.Any(b => b.Proc == "__assembler__"))
                _store.AddBlock(new Block
                {
                    Title = "Final video", AppName = "Assembler", Proc = "__assembler__",
                    WindowTitle = "▶ right-click → Assemble final video", OcrText = "assembler final video stitch segments",
                    Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow, ExePath = null, ScreenshotPath = null, Target = null
                }, chainId);
            // The destination is added only once per chain, in the same way as the assembler.
            if (!blocks.Any(b => b.Proc == "__destination__"))
                AddDestinationBlock(chainId);
            // The placeholders go in before the destination is pinned. `InsertLivePlaceholders`
            // rewrites the chain order, so pinning afterwards keeps the destination as the last
            // block.
            InsertLivePlaceholders(chainId);
            _store.PinDestinationLast(chainId);
        }
        finally { _store.SuppressLiveInserts = false; }
        Reload(false);
        Status.Text = hasMachinery
            ? $"🎬 Added segment producer #{segs + 1} — fill blocks above it, then ▶ Produce."
            : "🎬 Video chain ready — producer + assembler + 📤 YouTube pinned last, and a 🎤 record slot after every block. " +
              "Double-click the ⚙ assembler to set the look.";
    }
    /// <summary>
    /// Takes every block that `Block.IsMachinery` flags off this chain and returns how many were
    /// removed. `PurgeOrphanScaffolding` runs even when nothing was removed.
    /// </summary>
    private int RevertVideoChainCore(long chainId)
    {
        var mach = _store.GetBlocks(chainId).Where(b => Block.IsMachinery(b.Proc)).Select(b => b.Id).ToList();
        if (mach.Count > 0) _store.RemoveBlocksFromChain(chainId, mach);
        _store.PurgeOrphanScaffolding();
        return mach.Count;
    }


    /// <summary>Adds a 🎤 recording slot at the end of the active chain. Video chains get them automatically; the button
    /// is for any content chain you want live inserts in.</summary>
    private void AddLiveInsert_Click(object sender, RoutedEventArgs e)
    {
        var c = _chains.FirstOrDefault(x => x.IsActive);
        if (c == null || c.ChainId <= 0) { Status.Text = "Open a chain first."; return; }
        // Always appends at the end of the chain, without checking whether a 🎤 slot already sits
        // there.
        _store.AddBlock(new Block { Title = "🎤 Live insert", AppName = "LIVE", Proc = "__live__",
            WindowTitle = "record yourself for this spot — double-click to record", OcrText = "live insert self recording",
            Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow, ExePath = null, ScreenshotPath = null, Target = null }, c.ChainId);
        Reload(false);
        Status.Text = "🎤 Added a recording slot at the end — double-click it to record your take.";
    }
    private void RevertVideoChain_Click(object sender, RoutedEventArgs e)
    {
        var c = _chains.FirstOrDefault(x => x.IsActive);
        if (c == null || c.ChainId <= 0) { Status.Text = "Open a chain first."; return; }
        // A count of zero tells the user the chain had no video machinery, rather than reporting a
        // revert.
        int n = RevertVideoChainCore(c.ChainId);
        Reload(false);
        Status.Text = n > 0 ? $"↩️ Reverted \"{c.Name}\" to a plain chain — removed {n} video-factory block(s). Your content is untouched."
                            : $"\"{c.Name}\" has no video machinery to remove.";
    }
    /// <summary>
    /// Builds a new order for the chain by walking the current blocks and putting a fresh 🎤 block
    /// right after each content block that isn't already followed by one. For example, [A, B, 🎤, P]
    /// becomes [A, new 🎤, B, 🎤, P].
    /// </summary>
    private void InsertLivePlaceholders(long chainId)
    {
        var blocks = _store.GetBlocks(chainId);
        var order = new List<long>();
        bool changed = false;
        for (int i = 0; i < blocks.Count; i++)
        {
            order.Add(blocks[i].Id);
            string meta = _store.GetMeta(blocks[i].Id) ?? "";
            // A block counts as content only if its `Proc` has no "__" prefix and its meta doesn't
            // begin with "producer:" or "assembler:".
            bool content = !blocks[i].Proc.StartsWith("__") && !meta.StartsWith("producer:") && !meta.StartsWith("assembler:");
            // The neighbour is checked in the original list, so a slot that already follows the
            // block is never doubled.
            bool nextIsLive = i + 1 < blocks.Count && blocks[i + 1].Proc == "__live__";
            if (!content || nextIsLive) continue;
            var live = _store.AddBlock(new Block { Title = "🎤 Live insert", AppName = "LIVE", Proc = "__live__",
                WindowTitle = "record yourself for this spot — empty inserts are skipped", OcrText = "live insert self recording",
                Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow, ExePath = null, ScreenshotPath = null, Target = null }, chainId);
            // `AddBlock` appends the new slot at the end, and adding its id here is what places it
            // right after its content block once the order is saved.
            order.Add(live.Id);
            changed = true;
        }
        // The chain order is rewritten only when at least one slot was added.
        if (changed) _store.SetChainOrder(chainId, order);
    }

    /// <summary>Adds an assembler block on the active chain.</summary>
    private void AddAssembler_Click(object sender, RoutedEventArgs e)
    {
        long cid = ActiveDropChainId();
        if (cid <= 0) { Status.Text = "Pick a real chain for the assembler."; return; }
        _store.AddBlock(new Block { Title = "Final video", AppName = "Assembler", Proc = "__assembler__",
            WindowTitle = "▶ right-click → Assemble final video", OcrText = "assembler final video stitch segments",
            Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow, ExePath = null, ScreenshotPath = null, Target = null }, cid);
        Reload(false);
        Status.Text = "🎞️ Assembler added — produce your segments above it, then right-click ▶ Assemble.";
    }

    /// <summary>Right-click ▶ Assemble on the assembler block.</summary>
    private async void Ctx_Assemble(object sender, RoutedEventArgs e)
    {
        var vm = CtxVm(sender);
        if (vm == null || !vm.IsAssembler) return;
        long cid = ActiveDropChainId();
        // If the active drop chain doesn't hold this assembler, the block's primary chain is used
        // instead.
        if (cid <= 0 || !_store.IsInChain(cid, vm.Source.Id)) cid = _store.PrimaryChainForBlock(vm.Source.Id);
        if (cid <= 0) { Status.Text = "🎞️ Couldn't find this assembler's chain."; return; }
        Status.Text = await AssembleCoreAsync(cid, vm.Source.Id);
    }

    // ---- shared helpers for chain-wide factory ops ----

    private string? ApiKeyOrNull()
    {
        // A stored key wins. A blank or whitespace setting falls back to the `ANTHROPIC_API_KEY`
        // environment variable, which may itself be null.
        string? key = _store.GetSetting("anthropicApiKey");
        return string.IsNullOrWhiteSpace(key) ? Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") : key;
    }

    /// <summary>A chain's sections, in order: the producers, each with the content right above it (what the section is
    /// about). Artifacts and scaffolding are never source material.</summary>
    private List<(Block Producer, string Source)> ChainSections(long chainId)
    {
        var blocks = _store.GetBlocks(chainId);
        var res = new List<(Block, string)>();
        for (int i = 0; i < blocks.Count; i++)
        {
            // Only producers start a section, and every other block is source material for the
            // producer below it.
            if (blocks[i].Proc != "__producer__") continue;
            var src = new List<Block>();
            // Walks upward until the previous producer, inserting at the front so the source keeps
            // chain order. For example, [A, B, P1, C, P2] gives P1 the source A, B and P2 the
            // source C.
            for (int j = i - 1; j >= 0 && blocks[j].Proc != "__producer__"; j--)
                if (!IsFactoryArtifact(blocks[j], true)) src.Insert(0, blocks[j]);
            string srcTxt = string.Join("\n", src.Select(b =>
            {
                // Each block contributes at most `ListOpenCap` characters of its `OcrText`.
                string t = b.OcrText.Length > ListOpenCap ? b.OcrText.Substring(0, ListOpenCap) : b.OcrText;
                return $"- {b.Title}. {b.WindowTitle} {t}".Trim();
            }));
            res.Add((blocks[i], srcTxt));
        }
        return res;
    }

    /// <summary>The story pass over a whole chain: only when asked (Plan story / Make video) or when the chain's content
    /// has changed since the last plan. Cached per chain in settings — nothing else regenerates it, because the narration
    /// depends on the plan and the concat depends on the narration.</summary>
    private async Task<StoryPlanner.Plan?> EnsureStoryPlanAsync(long chainId, bool force)
    {
        var sections = ChainSections(chainId);
        // A single section (or none) gets no story plan, and callers then receive null.
        if (sections.Count < 2) return null;
        // The cache key combines each producer's title with the length of its source text, in
        // chain order.
        string hash = Convert.ToString(string.Concat(sections.Select(s => s.Producer.Title + ":" + s.Source.Length))!.GetHashCode());
        // When not forced and the key matches, a cached plan that parses is reused. Otherwise the
        // code falls through and plans again.
        if (!force && _store.GetSetting($"storyHash_{chainId}") == hash)
        {
            string? cached = _store.GetSetting($"storyPlan_{chainId}");
            if (!string.IsNullOrEmpty(cached) && StoryPlanner.Parse(cached) is { } ok) return ok;
        }
        // A missing key is passed on as an empty string, and the chain title falls back to
        // "video".
        var plan = await StoryPlanner.PlanAsync(ApiKeyOrNull() ?? "", _store.GetChain(chainId)?.Title ?? "video",
            sections.Select(s => (s.Producer.Title, s.Source)).ToList());
        // A failed plan returns null and leaves the previous cached plan and key in place.
        if (plan == null) return null;
        _store.SetSetting($"storyPlan_{chainId}", JsonSerializer.Serialize(plan));
        _store.SetSetting($"storyHash_{chainId}", hash);
        return plan;
    }

    /// <summary>
    /// Reads the cached plan without checking the key, so it may describe an older state of the
    /// chain. Unparseable JSON yields null.
    /// </summary>
    private StoryPlanner.Plan? LoadStoryPlan(long chainId)
    {
        string? raw = _store.GetSetting($"storyPlan_{chainId}");
        if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonSerializer.Deserialize<StoryPlanner.Plan>(raw); } catch { return null; }
    }

    private long EnsureAssemblerId(long chainId)
    {
        // The last assembler in chain order is reused, and one is created only when the chain has
        // none.
        var existing = _store.GetBlocks(chainId).LastOrDefault(b => b.Proc == "__assembler__");
        if (existing != null) return existing.Id;
        return _store.AddBlock(new Block
        {
            Title = "Final video", AppName = "Assembler", Proc = "__assembler__",
            WindowTitle = "▶ right-click → Assemble final video", OcrText = "assembler final video stitch segments",
            Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow, ExePath = null, ScreenshotPath = null, Target = null
        }, chainId).Id;
    }

    /// <summary>Story planning on its own button: read the whole chain, deliver one narrative. Writes a 🧭 plan doc into
    /// the chain so the operator can read the shape.</summary>
    private async void PlanStory_Click(object sender, RoutedEventArgs e)
    {
        long cid = ActiveDropChainId();
        if (cid <= 0) { Status.Text = "Open a chain first."; return; }
        // `_producing` blocks a second planning run while one is in progress.
        if (_producing) { Status.Text = "🎬 Busy — try again in a moment."; return; }
        if (string.IsNullOrWhiteSpace(ApiKeyOrNull()))
        { Status.Text = "🧭 Set your ⚙ AI key first — story planning needs it."; return; }
        if (ChainSections(cid).Count < 2)
        { Status.Text = "🧭 Add at least two segment producers first — a story needs sections."; return; }
        // Both flags are set before the await and cleared together in `finally`, including on the
        // early returns.
        _producing = true;
        _store.SuppressLiveInserts = true;
        try
        {
            Status.Text = "🧭 Reading the whole chain and planning the story…";
            // `force: true` always calls the planner, bypassing the cached plan.
            var plan = await EnsureStoryPlanAsync(cid, force: true);
            if (plan == null) { Status.Text = "🧭 Couldn't plan the story (API issue) — try again."; return; }
            var sb = new StringBuilder();
            sb.AppendLine($"STORY: {plan.Thesis}").AppendLine();
            if (!string.IsNullOrWhiteSpace(plan.Hook)) sb.AppendLine($"HOOK: {plan.Hook}").AppendLine();
            for (int i = 0; i < plan.Segments.Length; i++)
            {
                var seg = plan.Segments[i];
                sb.AppendLine($"{i + 1}. {seg.Title}  [{seg.Role}]");
                foreach (var b in seg.Beats) sb.AppendLine($"   • {b}");
                if (!string.IsNullOrWhiteSpace(seg.Handoff)) sb.AppendLine($"   → {seg.Handoff}");
                sb.AppendLine();
            }
            // One living plan block per chain: replace any earlier ones.
            var old = _store.GetBlocks(cid).Where(b => b.Title.StartsWith("🧭 Story plan")).Select(b => b.Id).ToList();
            if (old.Count > 0) _store.DeleteBlocks(old);
            // Each plan document is saved into its own new folder under `FilesDir`.
            string dir = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
            string doc = DocFlow.Save(DocFlow.FromPlainText(sb.ToString()), dir);
            // The saved document path serves as both window title and target, and the plan text
            // goes into `OcrText` so the block is searchable.
            _store.AddBlock(new Block { Title = "🧭 Story plan", AppName = "PDF", Proc = "", WindowTitle = doc, Target = doc,
                ExePath = null, ScreenshotPath = null, OcrText = "story plan " + sb, Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow }, cid);
            Reload(false);
            Status.Text = $"🧭 Story planned across {plan.Segments.Length} segments — produce now and they'll fit the whole.";
        }
        catch (Exception ex) { Log.Write("PlanStory failed: " + ex); Status.Text = "🧭 Story planning failed."; }
        finally { _producing = false; _store.SuppressLiveInserts = false; }
    }

    /// <summary>Make video: produce every segment producer in the chain, in order, and then assemble.</summary>
    private async void MakeVideo_Click(object sender, RoutedEventArgs e)
    {
        long cid = ActiveDropChainId();
        if (cid <= 0) { Status.Text = "Open a video-project chain first."; return; }
        // `ProduceAllInChain` has already set `Status` on failure, so assembly is simply skipped.
        if (!await ProduceAllInChain(cid)) return;
        long asm = EnsureAssemblerId(cid);
        Status.Text = await AssembleCoreAsync(cid, asm);
    }

    /// <summary>Produce all without assembling — for when you want to eyeball the segments first.</summary>
    private async void ProduceAll_Click(object sender, RoutedEventArgs e)
    {
        long cid = ActiveDropChainId();
        if (cid <= 0) { Status.Text = "Open a video-project chain first."; return; }
        if (await ProduceAllInChain(cid)) Status.Text = "🎬 All segments produced. Hit 🎞️ Assemble for the final.";
    }

    /// <summary>Assemble on its own — e.g. after editing a segment's narration.</summary>
    private async void AssembleActive_Click(object sender, RoutedEventArgs e)
    {
        long cid = ActiveDropChainId();
        if (cid <= 0) { Status.Text = "Open a video-project chain first."; return; }
        // Creates an assembler first if the chain lacks one, so assembling works on a chain that
        // never had one.
        Status.Text = await AssembleCoreAsync(cid, EnsureAssemblerId(cid));
    }

    /// <summary>
    /// Returns true only when every producer finishes without a stop request or a failure message.
    /// With a single producer the plan is null, and `ProduceCoreAsync` receives that null.
    /// </summary>
    private async Task<bool> ProduceAllInChain(long chainId)
    {
        var producers = _store.GetBlocks(chainId).Where(b => b.Proc == "__producer__").ToList();
        if (producers.Count == 0) { Status.Text = "🎬 No segment producers in this chain yet — add one first."; return false; }
        // The planning message is shown only when there are several producers, since one section
        // is never planned.
        if (producers.Count > 1) Status.Text = "🧭 Reading the whole chain and planning the story…";
        var plan = await EnsureStoryPlanAsync(chainId, force: true);
        int n = 0;
        foreach (var prod in producers)
        {
            Status.Text = $"🎬 Producing segment {++n} of {producers.Count}: \"{prod.Title}\"…";
            string r = await ProduceCoreAsync(chainId, prod.Id, plan);
            // Cancellation is checked after each segment completes, so a stop takes effect between
            // segments.
            if (VideoKit.CancelRequested) { Status.Text = "⏹ Stopped."; return false; }
            // Failure is detected by phrases in the returned status text. Any segment whose text
            // contains one of these phrases ends the run, and its message is left on `Status`.
            if (r.Contains("failed") || r.Contains("Couldn't") || r.Contains("no images"))
            { Status.Text = r; return false; }   // stop the line — one bad segment, don't cascade
        }
        return true;
    }
}
