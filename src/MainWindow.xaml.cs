/*
 * Runs the first-run setup and gates what outside AIs may do with the vault. On the first run, the
 * handler armed on the awakening window marks setup as done. It then seeds a how-to chain and up
 * to three starter chains built from the file scan, takes a first capture and paces a series of
 * instruction messages. For AI calls, AiConsent decides from three inputs whether a request may
 * proceed: the stored mode, the per-agent timed grants in _aiGrantUntil and the comma-separated
 * list of kept chain ids in settings. It blocks while it waits, and it reads window state through
 * Dispatcher.Invoke. Answers for reads then go through ApiReadForAgent and AiTrim, which drop kept
 * blocks and chains, cap block lists at 20 and cut folder paths out of every string through
 * HideFolders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Point = System.Windows.Point;
using WF = System.Drawing;
using WF2 = System.Windows.Forms;
using WinAutomation = System.Windows.Automation;

namespace Recall;

public partial class MainWindow : Window
{
    // ---- First run: once the awakening window closes, seed the how-to
    // chain and the starter chains, take a first capture and walk the
    // user through how to bring the panel back. ----
    private void ArmFirstRunContinuation(AwakeningWindow aw)
    {
        // The handler is an async lambda that nothing awaits, so every exception is caught and
        // logged here rather than escaping to the dispatcher.
        aw.Closed += async (_, _) =>
        {
            try
            {
                await RunFirstRunContinuation();
            }
            catch (Exception ex)
            {
                Log.Write("first-run: " + ex.Message);
            }
        };
    }

    private async Task RunFirstRunContinuation()
    {
        // The flag is written before any of the work, so a failure partway through is not retried
        // on a later start, and a second call returns at once.
        if (_store.GetSetting("firstRunDone") == "1")
            return;
        _store.SetSetting("firstRunDone", "1");
        Log.Write("first-run: continuation begins");

        SeedHowToChain();
        // chainsMade counts the starter chains actually created, from 0 to 3.
        int chainsMade = BuildStarterChains();
        _libShowOnFirstRead = true;

        // The delays give each message time on screen before the next step replaces or follows it.
        SlideOut(null, false);
        await Task.Delay(1100);
        ShowUpperInstructions("Welcome to ", "ZalveMex — your second memory starts now.", false);
        await Task.Delay(2600);

        Block first = null;
        try
        {
            // Hiding the window and waiting 300 ms first keeps this panel out of the capture, so
            // the capture shows the user's screen.
            Hide();
            await Task.Delay(300);
            first = DoCapture((ForegroundInfo)null, _store.GetOrCreateProgramChain().Id, true, true);
        }
        catch (Exception ex)
        {
            Log.Write("first-run capture: " + ex.Message);
        }

        SlideOut(null, false);
        await Task.Delay(1100);
        // Each message is shown only for what actually happened: a capture that returned a block,
        // or at least one starter chain made.
        if (first != null)
        {
            ShowUpperInstructions("📸 I just saved my first memory — your screen, this moment.  ", "Hover the new block to look inside.", false);
            await Task.Delay(3400);
        }
        if (chainsMade > 0)
        {
            ShowUpperInstructions("Your files are already here — ", "look for YOUR PHOTOS, YOUR MUSIC and RECENT DOCUMENTS in the rail.", false);
            await Task.Delay(3400);
        }

        string seeded = _store.GetSetting("demo:seeded");
        // Example values are mentioned only when the "demo:seeded" setting starts with a digit;
        // "3" gives true, while null or "" gives false.
        bool examples = !string.IsNullOrEmpty(seeded) && char.IsDigit(seeded[0]);
        try
        {
            // A failure while folding the trail is logged, and the final instruction is still
            // shown.
            SetTrailFolded(true, false, true);
        }
        catch (Exception ex)
        {
            Log.Write("first-run help center: " + ex.Message);
        }
        ShowUpperInstructions(
            examples ? "🧺 Cabin build, Fishing trip and Lasagna night are EXAMPLES to play with — ✕ on a chain deletes it.   " : "",
            "Move toward the LEFT side of your screen and click the tab that slides out — that's how you bring me back.",
            true);
        Log.Write($"first-run: continuation done (starter chains: {chainsMade}, capture: {(first != null ? "ok" : "skipped")}, examples named: {examples}, help center open)");
    }

    private void SeedHowToChain()
    {
        const string title = "📖 How to use ZalveMex";
        // The lookup by exact title makes seeding idempotent: if the chain already exists, no
        // pages are added again.
        if (_store.FindChainByTitle(title).HasValue)
            return;

        long chainId = _store.GetOrCreateChainByTitle(title);
        foreach (var (heading, text) in HowToPages())
        {
            // Each page is wrapped in its own try, so one failed page is logged and the rest are
            // still added.
            try
            {
                var doc = DocFlow.FromPlainText(heading + "\n\n" + text);
                // Each page is saved under FilesDir with a 32-hex-digit random name, and the saved
                // path becomes both the block's WindowTitle and its Target.
                string basePath = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
                string saved = DocFlow.Save(doc, basePath);
                // OcrText joins the heading and the body, so every word of the page can be found
                // by search.
                _store.AddBlock(new Block
                {
                    Title = heading,
                    AppName = "PDF",
                    Proc = "",
                    ExePath = null,
                    WindowTitle = saved,
                    Target = saved,
                    ScreenshotPath = null,
                    OcrText = heading + " " + text,
                    Hwnd = IntPtr.Zero,
                    CreatedUtc = DateTime.UtcNow
                }, chainId);
            }
            catch (Exception ex)
            {
                Log.Write("first-run how-to page: " + ex.Message);
            }
        }
        Log.Write("first-run: " + title + " seeded");
    }

    /// <summary>
    /// Six pages are yielded, and they are added to the chain in this order.
    /// </summary>
    private static IEnumerable<(string Heading, string Text)> HowToPages()
    {
        yield return ("🫳 Summon me anytime",
            "ZalveMex lives just off-screen so it never crowds your work.\n\nMove your mouse toward the LEFT side of the screen: a tab slides out of the edge.\nClick it and the panel glides out. Send it away with Esc or the HIDE corner at the top right,\nor just carry on with your work: other windows simply draw over it.");
        yield return ("⚡ Capture anything, from anywhere",
            "Press Ctrl + Shift + R in ANY app to capture what you're looking at.\n\nThe capture is read instantly — every word on it becomes searchable, even words\ninside screenshots. You never have to file anything to find it again.");
        yield return ("🖱 Drag, drop, paste",
            "Drop files, links, or a dragged browser address onto any chain — they become blocks.\n\nCtrl + V pastes whatever is on your clipboard straight into the active chain:\ntext becomes a document, images become memories, files come along whole.");
        yield return ("🔍 Ask the SEARCH bar",
            "Type a few words to SEARCH everything you've ever captured or saved.\n\nThe blocks that match the most of your words lead the line. Hover any result\nto see exactly where your words appear — highlighted on the actual page.");
        yield return ("📥 The Inbox folder",
            "There's a folder called \"ZalveMex Inbox\" in your user folder.\n\nAnything you drop into it imports itself automatically. You can also right-click\nany file in Windows and choose \"Add to ZalveMex\" (turn it on in Help).");
        yield return ("⛓ Chains are your story",
            "Every capture lands in today's chain — your day, in order, automatically.\n\nMake your own chains for anything: a project, a trip, a person, a purchase.\nDrag a chain onto the parchment shelf to pin it as a favorite. Right-click a block\nto rename it, set a reminder on it, or send it somewhere better.");
    }

    private int BuildStarterChains()
    {
        // Each StarterChain call returns 0 or 1, so the sum is how many chains were made; the
        // minBytes passed are 25600 for photos, 512000 for audio and 1 for documents.
        int made = StarterChain("📷 Your Photos", "photo", 25600, false)
                 + StarterChain("🎵 Your Music", "audio", 512000, false)
                 + StarterChain("📄 Recent Documents", null, 1, true);
        // The view is reloaded only when a chain was actually added.
        if (made > 0)
            Reload(false);
        return made;
    }

    // A starter chain holds the newest matching files from the scan of the
    // user's PC; returns 1 when the chain was made.
    private int StarterChain(string title, string kind, long minBytes, bool docsOnly = false)
    {
        try
        {
            // An existing chain with this title returns 0 without adding blocks, so a rerun never
            // duplicates files.
            if (_store.FindChainByTitle(title).HasValue)
                return 0;

            // The documents chain merges up to 200 results from each of three kinds, and the other
            // chains take up to 400 of one kind; in both cases only the 12 newest by modification
            // time are kept.
            List<Store.ScanFile> files = (docsOnly
                    ? new[] { "document", "text", "spreadsheet" }
                        .SelectMany(k => _store.ScanQuery(k, minBytes, null, 200, 0, 0))
                        .ToList()
                    : _store.ScanQuery(kind, minBytes, null, 400, 0, 0))
                .OrderByDescending(f => f.MtimeUtc)
                .Take(12)
                .ToList();
            if (files.Count == 0)
                return 0;

            long chainId = _store.GetOrCreateChainByTitle(title);
            foreach (Store.ScanFile file in files)
            {
                // Kinds other than video, audio and photo, such as the document kinds, are
                // labelled "File", and each block is dated by the file's modification time rather
                // than by now.
                _store.AddBlock(new Block
                {
                    Title = file.Name,
                    AppName = file.Kind switch
                    {
                        "video" => "Video",
                        "audio" => "Music",
                        "photo" => "Image",
                        _ => "File"
                    },
                    Proc = "",
                    ExePath = null,
                    WindowTitle = file.Path,
                    Target = file.Path,
                    ScreenshotPath = null,
                    OcrText = file.Name + " " + file.Path,
                    Hwnd = IntPtr.Zero,
                    CreatedUtc = file.MtimeUtc
                }, chainId);
            }
            Log.Write($"first-run: \"{title}\" — {files.Count} block(s) from the scan");
            return 1;
        }
        catch (Exception ex)
        {
            Log.Write("first-run starter \"" + title + "\": " + ex.Message);
            return 0;
        }
    }

    // ---- AI consent: three stances — ASK (ask first, the default), ON (AIs
    // read without asking) and OFF (every read is refused). Chains marked
    // 🔒 stay out of an AI's sight whatever the stance; AI writes are refused
    // only when they touch such a chain. ----
    private string AiMode
    {
        get
        {
            string mode = _store.GetSetting(AiModeKey);
            // A missing or unknown stored value reads as "ask", which makes asking the default.
            return mode is "off" or "on" ? mode : "ask";
        }
    }

    private void SetAiMode(string mode)
    {
        // An unknown mode, or the mode already in force, returns without writing, logging or
        // changing the status.
        if (mode is not ("ask" or "off" or "on") || mode == AiMode)
            return;

        _store.SetSetting(AiModeKey, mode);
        // Moving to "ask" or "off" clears all timed grants, so an earlier one-hour grant does not
        // survive the change.
        if (mode != "on")
            _aiGrantUntil.Clear();
        Log.Write("[ai-consent] AI reads → " + mode.ToUpperInvariant());
        Status.Text = mode switch
        {
            "off" => "🔐 AI reads are OFF — any AI asking to read your vault is told no.",
            "on" => "🔐 AI reads are ON — AIs read without asking (🔒 kept chains still stay out).",
            _ => "🔐 ZalveMex asks you before any AI reads your vault."
        };
    }

    private HashSet<long> AiPrivateChains()
    {
        var ids = new HashSet<long>();
        // Stored as a comma list; " 4, x,7" yields {4, 7}, and blank or non-numeric entries are
        // dropped.
        foreach (string part in (_store.GetSetting(AiPrivateKey) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (long.TryParse(part, out long id))
                ids.Add(id);
        }
        return ids;
    }

    private void SetAiPrivate(long chainId, bool keep)
    {
        HashSet<long> ids = AiPrivateChains();
        // Add returns false when the id is already present and Remove returns false when it is
        // absent, so a request that changes nothing writes nothing and leaves the status alone.
        if (keep ? !ids.Add(chainId) : !ids.Remove(chainId))
            return;

        _store.SetSetting(AiPrivateKey, string.Join(",", ids));
        // When the chain can't be found, its id is shown in place of the title.
        string name = ChainDisplayName(_store.GetChain(chainId)?.Title ?? chainId.ToString());
        Log.Write($"[ai-consent] chain {chainId} \"{name}\" {(keep ? "kept from AIs" : "shared with AIs again")}");
        Status.Text = keep
            ? "🔒 “" + name + "” is kept from AIs — no AI will be shown it."
            : "🔓 “" + name + "” can be read by AIs again (when you allow it).";
    }

    private bool AiGranted(string label)
    {
        // Grants are keyed by agent label and compared with local time; an expired entry stays in
        // the map but no longer passes.
        return _aiGrantUntil.TryGetValue(label, out DateTime until) && until > DateTime.Now;
    }

    // Returns null when the call may go ahead, otherwise the refusal text.
    private string AiConsent(string who, string route, string body)
    {
        string label = AgentLabel(who);
        // Write routes ignore the mode and any grants: they go ahead unless they touch a kept
        // chain.
        if (AiWriteRoutes.Contains(route))
        {
            if (!Dispatcher.Invoke(() => AiTouchesKept(route, body)))
                return null;
            return AiRefuse(label, "change a private chain", AiPrivateMsg);
        }

        // One Invoke reads all four values on the UI thread, so they come from the same moment.
        var (mode, granted, kept, what) = Dispatcher.Invoke(() =>
            (AiMode, AiGranted(label), AiTouchesKept(route, body), AiAskWhat(route, body)));
        // The order matters: "off" refuses first, then a kept chain refuses, then "on" or a live
        // grant allows, and only what is left reaches the ask card.
        if (mode == "off")
            return AiRefuse(label, what, AiOffMsg);
        if (kept)
            return AiRefuse(label, "read something private", AiPrivateMsg);
        if (mode == "on" || granted)
            return null;

        // Reads take turns on _aiAskGate; a read that can't enter within 70 seconds is refused
        // instead of adding another card.
        if (!_aiAskGate.Wait(TimeSpan.FromSeconds(70)))
            return AiRefuse(label, what, "ZalveMex is still waiting for the user to answer an earlier request — try again in a moment.");
        try
        {
            // The stance may have changed while this read waited its turn.
            (mode, granted, kept) = Dispatcher.Invoke(() =>
                (AiMode, AiGranted(label), AiTouchesKept(route, body)));
            if (mode == "off")
                return AiRefuse(label, what, AiOffMsg);
            if (kept)
                return AiRefuse(label, "read something private", AiPrivateMsg);
            if (mode == "on" || granted)
                return null;

            // RunContinuationsAsynchronously keeps continuations off the thread that completes the
            // task; this thread simply blocks on it below.
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatcher.Invoke(() => ShowAiAskCard(label, what, route, body, answer, null));
            // If the card gets no answer within 65 seconds, the reply is treated as "timeout".
            string reply = answer.Task.Wait(TimeSpan.FromSeconds(65)) ? answer.Task.Result : "timeout";
            // Only "once" and "hour" allow the read; "never", "timeout" and any other reply refuse
            // it.
            switch (reply)
            {
                case "once":
                    Log.Write("[ai-consent] " + label + " allowed once: " + what);
                    return null;
                case "hour":
                    // The grant is written through the dispatcher, like every other access to
                    // _aiGrantUntil.
                    Dispatcher.Invoke(() => { _aiGrantUntil[label] = DateTime.Now.AddHours(1); });
                    Log.Write("[ai-consent] " + label + " allowed for 1 hour: " + what);
                    return null;
                case "never":
                    return AiRefuse(label, what, "The user keeps this chain from AIs.");
                case "timeout":
                    return AiRefuse(label, what, "ZalveMex asked the user and got no answer in 60 seconds, so the read was refused.");
                default:
                    return AiRefuse(label, what, "The user said no to this read in ZalveMex.");
            }
        }
        finally
        {
            // The gate is released in finally, so an exception while asking does not leave later
            // reads locked out.
            _aiAskGate.Release();
        }
    }

    private string AiRefuse(string label, string what, string why)
    {
        Log.Write($"[ai-consent] {label} REFUSED — {what} ({why})");
        try
        {
            // A failure in the ledger is ignored so that the refusal text is still returned.
            OutsideLedger.In(label, "was refused: " + what);
        }
        catch
        {
        }
        return "ZalveMex: " + why;
    }

    // True when the call names a kept chain or a block inside one; a body
    // that can't be read counts as kept.
    private bool AiTouchesKept(string route, string body)
    {
        // With no kept chains there is nothing to match, so the body is never parsed.
        HashSet<long> kept = AiPrivateChains();
        if (kept.Count == 0)
            return false;

        try
        {
            using JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            JsonElement root = doc.RootElement;

            // A "chain" name counts as kept if either the loose match or the exact-title lookup
            // finds a kept chain.
            string chainName = (root.TryGetProperty("chain", out JsonElement chainEl) && chainEl.ValueKind == JsonValueKind.String
                ? chainEl.GetString()
                : null)?.Trim() ?? "";
            if (chainName.Length > 0)
            {
                Chain chain = FindChainLoose(chainName);
                if (chain != null && kept.Contains(chain.Id))
                    return true;
                if (_store.FindChainByTitle(chainName) is long byTitle && kept.Contains(byTitle))
                    return true;
            }

            var blockIds = new List<long>();
            // Block ids come from a numeric "id" and from the numeric entries of a "blockIds"
            // array; any other entries are skipped.
            if (root.TryGetProperty("id", out JsonElement idEl) && idEl.TryGetInt64(out long id))
                blockIds.Add(id);
            if (root.TryGetProperty("blockIds", out JsonElement idsEl) && idsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in idsEl.EnumerateArray())
                {
                    if (item.TryGetInt64(out long blockId))
                        blockIds.Add(blockId);
                }
            }
            if (blockIds.Count > 0)
            {
                // The blocks of all kept chains are fetched in one call and tested against every
                // requested id.
                HashSet<long> keptBlocks = _store.BlockIdsInChains(kept);
                if (blockIds.Any(keptBlocks.Contains))
                    return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Log.Write("[ai-consent] kept check: " + ex.Message);
            // An unreadable body counts as touching a kept chain, so the call is refused.
            return true;
        }
    }

    // The plain-words description of a read, shown on the ask card.
    private string AiAskWhat(string route, string body)
    {
        // S parses the body again on each call and returns the property's text, for example a
        // number's digits, or "" when the property is missing or the JSON is bad.
        string S(string key)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                return doc.RootElement.TryGetProperty(key, out JsonElement value) ? value.ToString() : "";
            }
            catch
            {
                return "";
            }
        }

        switch (route)
        {
            case "/search":
                return "search your vault for “" + Trunc(S("query"), 60) + "”";
            case "/chain":
            {
                string name = S("chain").Trim();
                Chain chain = name.Length > 0 ? FindChainLoose(name) : null;
                if (chain == null)
                    return "read a chain called “" + Trunc(name, 50) + "”";
                int count = _store.GetChainOrder(chain.Id).Count;
                // The count uses the chain's full order; with 1 block this reads "1 block", and
                // with 25 it reads "25 blocks — it would get the newest 20", which matches the cap
                // in AiTrim.
                return $"read the chain “{Trunc(ChainDisplayName(chain.Title), 50)}” ({count} block{(count == 1 ? "" : "s")}{(count > 20 ? " — it would get the newest 20" : "")})";
            }
            case "/remind":
                return "set a reminder in “" + Trunc(S("chain").Trim(), 50) + "” (it would learn the block's title)";
            case "/block":
            {
                // A non-numeric or unknown id falls back to showing the raw id text.
                Block block = long.TryParse(S("id"), out long id) ? _store.GetBlock(id) : null;
                if (block == null)
                    return "read block " + S("id");
                return "read “" + Trunc(block.Title, 60) + "” in full";
            }
            case "/chains":
                return "read the names of your chains";
            default:
                return "read " + route;
        }
    }

    private string ApiReadForAgent(string route, string body)
    {
        // "/chains" is answered here with titles only and leaves kept chains out; every other
        // route goes to ApiRead.
        string json = route == "/chains"
            ? JsonSerializer.Serialize(new
            {
                ok = true,
                chains = _store.GetTopicChains()
                    .Where(c => !AiPrivateChains().Contains(c.Id))
                    .Select(c => c.Title)
            })
            : ApiRead(route, body);
        // Both kinds of answer pass through AiTrim before an AI sees them.
        return AiTrim(route, json);
    }

    // Leaves kept blocks and chains out of an answer for an AI, caps the
    // block list at 20 and strips folder paths from every string.
    private string AiTrim(string route, string json)
    {
        try
        {
            // An answer that is not a JSON object is returned unchanged.
            if (JsonNode.Parse(json) is not JsonObject root)
                return json;

            HashSet<long> keptChains = AiPrivateChains();
            HashSet<long> keptBlocks = keptChains.Count > 0 ? _store.BlockIdsInChains(keptChains) : new HashSet<long>();

            // A node counts as kept when it is an object whose numeric "id" belongs to a block in
            // a kept chain.
            bool IsKept(JsonNode node) =>
                node is JsonObject block
                && block["id"] is JsonValue idValue
                && idValue.TryGetValue(out long id)
                && keptBlocks.Contains(id);

            // An answer about a single kept block is replaced entirely with a refusal, not
            // trimmed.
            if (IsKept(root["block"])
                || (root["blockId"] is JsonValue blockIdValue && blockIdValue.TryGetValue(out long blockId) && keptBlocks.Contains(blockId)))
            {
                return JsonSerializer.Serialize(new { ok = false, @private = true, error = "ZalveMex: That is private — the user keeps it from AIs." });
            }

            int leftOut = 0;
            int overCap = 0;
            if (root["blocks"] is JsonArray blocks)
            {
                // The loop walks backwards so that removing an item does not shift the indices
                // still to be visited.
                for (int i = blocks.Count - 1; i >= 0; i--)
                {
                    if (IsKept(blocks[i]))
                    {
                        blocks.RemoveAt(i);
                        leftOut++;
                    }
                }

                bool isChain = route == "/chain";
                // For "/chain" the first entries are dropped and for other routes the last; 27
                // blocks left after filtering on "/chain" loses its first 7, giving an overCap of
                // 7.
                while (blocks.Count > 20)
                {
                    blocks.RemoveAt(isChain ? 0 : blocks.Count - 1);
                    overCap++;
                }

                // For "/chain" the reported count is lowered only by the kept removals, so 30
                // blocks with 2 kept reports 28 even though 20 are shown; for other routes the
                // count is what remains.
                if (isChain && root["count"] is JsonValue countValue && countValue.TryGetValue(out int count))
                    root["count"] = Math.Max(0, count - leftOut);
                else
                    root["count"] = blocks.Count;

                // "shown" and the note are added only when the cap removed something, while kept
                // removals are never reported to the AI.
                if (overCap > 0)
                {
                    root["shown"] = blocks.Count;
                    root["note"] = isChain
                        ? "ZalveMex shows an AI the newest 20 blocks of a chain."
                        : "ZalveMex shows an AI at most 20 blocks per read.";
                }
            }

            // Chain entries are filtered by numeric id, and this runs only when some chain is
            // kept.
            if (root["chains"] is JsonArray chains && keptChains.Count > 0)
            {
                for (int i = chains.Count - 1; i >= 0; i--)
                {
                    if (chains[i] is JsonObject chain
                        && chain["id"] is JsonValue chainIdValue
                        && chainIdValue.TryGetValue(out long chainId)
                        && keptChains.Contains(chainId))
                    {
                        chains.RemoveAt(i);
                    }
                }
            }

            // Folder stripping runs after filtering, over every string left anywhere in the
            // answer.
            HideFolders(root);
            if (leftOut > 0 || overCap > 0)
                Log.Write($"[ai-consent] {route}: {leftOut} kept block(s) left out (not told), {overCap} past the cap of 20");
            return root.ToJsonString();
        }
        catch (Exception ex)
        {
            Log.Write("[ai-consent] trim: " + ex.Message);
            // On any failure a generic error object is returned, never the untrimmed answer.
            return JsonSerializer.Serialize(new { ok = false, error = "ZalveMex couldn't prepare that safely." });
        }
    }

    // Folder paths are never told to an AI: every string in the answer has
    // them cut out.
    private static void HideFolders(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            // The keys are copied to a list first because assigning obj[key] while enumerating the
            // object itself would modify it.
            foreach (string key in obj.Select(kv => kv.Key).ToList())
            {
                if (obj[key] is JsonValue value && value.TryGetValue(out string text))
                {
                    // Matches of AiFolderRx are removed, and the value is replaced only when the
                    // text actually changed.
                    string clean = AiFolderRx.Replace(text, "");
                    if (clean != text)
                        obj[key] = clean;
                }
                else
                {
                    // Values that are not strings are passed to the recursion; numbers, booleans
                    // and nulls match neither branch and stay as they are.
                    HideFolders(obj[key]);
                }
            }
        }
        else if (node is JsonArray array)
        {
            for (int i = 0; i < array.Count; i++)
            {
                if (array[i] is JsonValue value && value.TryGetValue(out string text))
                {
                    string clean = AiFolderRx.Replace(text, "");
                    if (clean != text)
                        array[i] = clean;
                }
                else
                {
                    HideFolders(array[i]);
                }
            }
        }
    }
}
