/*
 * Routes the person's ticked blocks and search results to AI answers, and carries developer
 * commands typed into the recall box for checking that path. One route builds a plain-text prompt
 * from ticked blocks, puts it on the clipboard and opens the Claude app, so nothing is sent until
 * the person sends it there. Another route, "asking results", saves the search text, then points
 * the recall box at the ticked results on the active search shelf. Questions asked there go to a
 * local model, or to a money ledger that counts every ticked result. The ask-mode fields
 * (_askScopeIds, _askScopeAllIds, _askSavedQuery, _askSavedPlaceholder) are set together when
 * entering that mode and cleared together when leaving it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Recall;

public partial class MainWindow
{
    /// <summary>Dev door to the AI consent layer (v9 step 34). Type the words and
    /// press Enter to see exactly what an outside AI would be handed — the raw
    /// vault answer and the consent-trimmed one, side by side, in aitrim.txt.
    ///   dev:aiconsent                       — what the AI-read setting is now
    ///   dev:aiconsent trim /chain {&quot;chain&quot;:&quot;X&quot;}   — raw vs what's shown
    ///   dev:aiconsent ask|on|off            — set the AI-read mode</summary>
    private bool TryDevAiConsent(string question)
    {
        // Returns false for anything that isn't this command, so the caller can try its other
        // commands; every other path returns true, even after an error.
        var t = question.Trim();
        if (!t.StartsWith("dev:aiconsent", StringComparison.OrdinalIgnoreCase)) return false;
        // The flag is raised only around the clear, so code that checks it can tell this
        // programmatic edit apart from typing.
        _suppressRecall = true;
        RecallBox.Clear();
        _suppressRecall = false;
        try
        {
            // Whatever follows the command word picks the action; an empty remainder falls through
            // to the status line at the end.
            var arg = t["dev:aiconsent".Length..].Trim();
            if (arg == "off" || arg == "ask" || arg == "on") { SetAiMode(arg); return true; }
            if (arg.StartsWith("trim ", StringComparison.OrdinalIgnoreCase))
            {
                // Splits once, so the query may hold spaces: "trim /search tax forms" gives route
                // "/search" and q "tax forms".
                var parts = arg[5..].Trim().Split(' ', 2);
                var route = parts[0]; var q = parts.Length > 1 ? parts[1] : "";
                // Builds the request body for the route; any route not listed gets an empty
                // object.
                var json = route switch
                {
                    "/search" => JsonSerializer.Serialize(new { query = q, limit = 50 }),
                    "/chain" => JsonSerializer.Serialize(new { chain = q }),
                    "/block" => $"{{\"id\":{(long.TryParse(q, out var bid) ? bid : 0)}}}",
                    _ => "{}",
                };
                // The raw side comes from ChainsJson for "/chains" and from ApiRead for every
                // other route; the shown side always comes from ApiReadForAgent, so the two can be
                // compared.
                var raw = route == "/chains" ? ChainsJson() : ApiRead(route, json);
                var shown = ApiReadForAgent(route, json);
                var file = Path.Combine(_store.DataDir, "aitrim.txt");
                // Written without a byte-order mark; the file is overwritten on each run.
                File.WriteAllText(file, "RAW\n" + raw + "\n\nWHAT AN AI WOULD BE SHOWN\n" + shown, new UTF8Encoding(false));
                Log.Write($"[ai-consent] trim {route} \"{q}\": raw {raw.Length:N0} chars → shown {shown.Length:N0} chars → {file}");
                return true;
            }
            if (arg == "cardshot")
            {
                // This source is passed to the card and never awaited here; the card is also given
                // a file name to write.
                var why = new TaskCompletionSource<string>();
                ShowAiAskCard("Claude Code", AiAskWhat("/chain", "{\"chain\":\"Plant Memories\"}"), "/chain",
                    "{\"chain\":\"Plant Memories\"}", why, "aicardshot.png");
                return true;
            }
            if (arg.StartsWith("keep ", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("unkeep ", StringComparison.OrdinalIgnoreCase))
            {
                // Works out which of the two prefixes matched, so the right length can be cut off:
                // five characters for "keep ", seven for "unkeep ".
                var keep = arg.StartsWith("keep ", StringComparison.OrdinalIgnoreCase);
                var name = arg[(keep ? 5 : 7)..].Trim();
                // Loose match on the chain name; when nothing matches, only a log line is written
                // and no setting changes.
                var fnd = FindChainLoose(name);
                if (fnd != null) SetAiPrivate(fnd.Id, keep);
                else Log.Write($"[ai-consent] no chain \"{name}\"");
                return true;
            }
            if (arg == "card")
            {
                var why = new TaskCompletionSource<string>();
                // Logs the person's answer once the card completes the source; no screenshot file
                // is asked for in this case.
                _ = why.Task.ContinueWith(t => Log.Write($"[ai-consent] card answer: {t.Result}"));
                ShowAiAskCard("Claude Code", "search your vault for “license”", "/search",
                    "{\"query\":\"license\"}", why, shotFile: null);
                return true;
            }
            // The final line lists only the grants whose expiry is still later than the current
            // UTC time.
            Log.Write($"[ai-consent] AI reads: {AiMode.ToUpperInvariant()} · kept chains: {AiPrivateChains().Count} · allowed now: " +
                      string.Join(", ", _aiGrantUntil.Where(kv => kv.Value > DateTime.UtcNow).Select(kv => kv.Key)));
        }
        catch (Exception ex) { Log.Write("[ai-consent] dev: " + ex.Message); }
        return true;
    }

    // ───────────────────────── ASK CLAUDE (v9 step 42) ─────────────────────────

    /// <summary>Hands the ticked blocks (from every rail) to the Claude desktop app.</summary>
    private void AskClaudeAboutTicked()
    {
        // Blocks with a non-positive id are dropped before counting, so a rail showing only those
        // counts as nothing ticked.
        var blocks = TickedBlocksAllRails().Select(v => v.Source).Where(b => b.Id > 0).ToList();
        if (blocks.Count == 0)
        {
            Status.Text = "✦ Tick the blocks you want to ask Claude about first.";
            return;
        }
        // put receives how many blocks fitted in the prompt, which can be fewer than blocks.Count.
        var prompt = ClaudeHandoffPrompt(blocks, out var put);
        // The app is opened only after the clipboard holds the prompt; if the clipboard can't be
        // set, nothing opens.
        if (!TrySetClipboard(prompt))
        {
            Status.Text = "✦ Couldn't put the blocks on the clipboard — another program is holding it. Try again in a moment.";
            return;
        }
        try
        {
            // Shell execute hands the target to whatever handler Windows has registered for it.
            Process.Start(new ProcessStartInfo(ClaudeNewChat) { UseShellExecute = true });
            Status.Text = "✦ Opened your Claude app — press Ctrl+V, add your question, send.";
        }
        catch (Exception ex)
        {
            // No claude:// handler registered (app not installed, or not yet signed in) —
            // say so plainly; the blocks are still on the clipboard either way.
            Log.Write("[askclaude] open the Claude app: " + ex.Message);
            Status.Text = "✦ The blocks are on the clipboard — open your Claude app (or claude.ai), press Ctrl+V, add your question, send.";
        }
        // Logged on both paths, after the status text has been set either way.
        Log.Write($"[askclaude] {put} of {blocks.Count} block(s), {prompt.Length:N0} chars → clipboard; opened {ClaudeNewChat}");
        // "We send nothing" — this door's signal: the blocks leave the machine only
        // when the person presses send inside Claude, and the Ledger says so.
        OutsideLedger.Out("Claude", $"got {put} block{(put == 1 ? "" : "s")} on the clipboard — they leave when you press send in Claude");
    }

    /// <summary>The prompt that travels with the blocks: what they are, then the
    /// person's own words at the end (they type the question after pasting).</summary>
    private string ClaudeHandoffPrompt(List<Block> blocks, out int put)
    {
        var title = "";
        // Any failure leaves the title empty, and the save hint then drops its chain clause.
        try { title = _store.GetChain(ActiveDropChainId())?.Title ?? ""; } catch { }
        var sb = new StringBuilder();
        sb.AppendLine("I'm asking about " + (blocks.Count == 1 ? "a block" : $"{blocks.Count} blocks")
                      + " from my ZalveMex memory (my own personal memory app on my PC). Read them, then "
                      + "answer the question I've written at the end — concisely, copying names, numbers "
                      + "and dates exactly. If the blocks don't hold the answer, say so plainly.");
        sb.AppendLine();
        put = 0;
        // Each block is built in its own buffer first, so its full size is known before it is
        // added.
        for (var i = 0; i < blocks.Count; i++)
        {
            var b = blocks[i];
            var one = new StringBuilder();
            one.AppendLine($"[Block {i + 1} · ZalveMex id {b.Id}] {b.Title}");
            one.AppendLine($"Kind: {(string.IsNullOrWhiteSpace(b.AppName) ? "item" : b.AppName)} · {b.CreatedUtc.ToLocalTime():MMM d, yyyy h:mm tt}");
            // A web Target wins; otherwise a window title starting with "http" gives its first
            // space-separated word as the link.
            if (!string.IsNullOrWhiteSpace(b.Target) && b.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                one.AppendLine("Link: " + b.Target);
            else if ((b.WindowTitle ?? "").StartsWith("http", StringComparison.OrdinalIgnoreCase))
                one.AppendLine("Link: " + b.WindowTitle.Split(' ')[0]);
            // Either a screenshot path or a picture-file target marks the block as a picture.
            if (!string.IsNullOrEmpty(b.ScreenshotPath) || (b.Target != null && IsPictureFile(b.Target)))
                one.AppendLine("(It's a picture — its words are below; the picture itself isn't included.)");
            var ocr = (b.OcrText ?? "").Trim();
            // Text longer than HandoffBlockChars is cut to that length and marked with " …".
            if (ocr.Length > HandoffBlockChars) ocr = ocr[..HandoffBlockChars] + " …";
            if (ocr.Length > 0) one.AppendLine("Text:\n" + ocr);
            one.AppendLine();
            // The first block always goes in, even if it alone passes HandoffTotalChars; after
            // that the loop stops at the first block that would overflow, so no later, shorter
            // block is tried.
            if (put > 0 && sb.Length + one.Length > HandoffTotalChars) break; // room left for the question + tool hint
            sb.Append(one);
            put++;
        }
        // Tells the reader how many ticked blocks were left out; with 5 ticked and 3 put, it says
        // "+2 more".
        if (put < blocks.Count)
            sb.AppendLine($"(+{blocks.Count - put} more ticked block{(blocks.Count - put == 1 ? "" : "s")} left out — too long to paste in one go.)").AppendLine();
        sb.AppendLine("If the ZalveMex tools are connected, save your final answer with recall_capture (title \"✦ Claude: <short question>\""
                      + (title.Length > 0 ? ", chain \"" + title + "\")." : ")."));
        sb.AppendLine();
        // The prompt ends on this heading, so the person's pasted text is followed directly by the
        // question they type.
        sb.AppendLine("MY QUESTION:");
        return sb.ToString();
    }

    /// <summary>SetText with the retry every clipboard user needs — Windows holds the
    /// clipboard from whoever last had it, for moments at a time.</summary>
    private static bool TrySetClipboard(string text)
    {
        // Up to four tries, sleeping 120 ms after each failure, including the last, so a held
        // clipboard blocks the caller for about half a second before false comes back.
        for (var i = 0; i < 4; i++)
        {
            try { System.Windows.Clipboard.SetText(text); return true; }
            catch (Exception ex) { Log.Write($"[askclaude] clipboard try {i + 1}: {ex.Message}"); Thread.Sleep(120); }
        }
        return false;
    }

    /// <summary>Dev door: build (and return) the Claude handoff prompt for block
    /// ids so the wording can be checked without the clipboard.
    /// Also writes it to askclaude.txt in the data folder.</summary>
    private string AskClaudeDev(string args)
    {
        // Ids that don't parse or have no block are dropped: "12,abc,99" gives the blocks for 12
        // and 99 if both exist.
        var ids = args.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                      .Select(x => long.TryParse(x, out var i) ? _store.GetBlock(i) : null)
                      .OfType<Block>().ToList();
        if (ids.Count == 0) return "usage: dev:askclaude <id[,id]>";
        // Uses the same builder as the clipboard path, so the file shows the exact prompt text.
        var prompt = ClaudeHandoffPrompt(ids, out var put);
        var file = Path.Combine(_store.DataDir, "askclaude.txt");
        File.WriteAllText(file, prompt, new UTF8Encoding(false));
        return $"{put} of {ids.Count} block(s), {prompt.Length:N0} chars → {file}";
    }

    // ───────────────────────── ASK THESE RESULTS (Pro) ─────────────────────────

    /// <summary>The result set behind the ask chip — the active search shelf's filtered
    /// blocks, minus what never reaches the model. Ticks decide WHICH ones. The second
    /// list is what the model reads: the first 20 of them. The flag says whether the
    /// shelf has any askable blocks at all.</summary>
    private (List<long> all, List<long> shown, bool onCatchAll) CurrentResultScope()
    {
        // Only a search chain that is active counts; any other shelf yields empty lists and false.
        var chain = _chains.FirstOrDefault(c => c.IsActive);
        if (chain is not { IsSearch: true }) return (new List<long>(), new List<long>(), false);
        // Blocks with non-positive ids, "Answer" blocks and anything IsTaskContent rejects are
        // left out before ticks are read.
        var askable = chain.FilteredBlocks.Where(b => b.Source.Id > 0 && b.Source.AppName != "Answer" && IsTaskContent(b.Source))
                      .ToList();
        var ticked = askable.Where(b => b.IsSelected).Select(b => b.Source.Id).ToList();
        // The first list is every ticked askable id and the second is its first 20, in shelf
        // order: 35 ticked gives 35 and 20. The flag is true whenever any askable block exists,
        // ticked or not.
        return (ticked, ticked.Take(20).ToList(), askable.Count > 0);
    }

    /// <summary>Show the chip only when a result set is on screen.</summary>
    private void UpdateAskResultsChip()
    {
        try
        {
            // The setting is read once and cached in the nullable field; only the value "1" turns
            // the chip on.
            _askChipEnabled ??= _store.GetSetting("ui:askResults") == "1";
            if (_askChipEnabled != true)
            {
                // Turning the chip off while asking also leaves ask mode and brings the saved
                // search back.
                if (_askScopeIds != null) ExitAskResults(restoreQuery: true);
                AskResultsChip.Visibility = Visibility.Collapsed;
                return;
            }
            if (_askScopeIds != null)
            {
                // Leaving the search shelf ends the ask.
                var go = _chains.FirstOrDefault(c => c.IsActive);
                // Leaves ask mode without restoring the saved query, then falls through to the
                // normal chip state.
                if (go is not { IsSearch: true }) ExitAskResults(restoreQuery: false);
                else
                {
                    AskResultsChip.Content = "✕ Stop asking";
                    AskResultsChip.Opacity = 1;
                    AskResultsChip.Visibility = Visibility.Visible;
                    return;
                }
            }
            var (all, _, onTrail) = CurrentResultScope();
            // Hidden when the shelf has no askable blocks; shown at half opacity when some exist
            // but none are ticked.
            if (!onTrail) { AskResultsChip.Visibility = Visibility.Collapsed; return; }
            var has = all.Count > 0;
            AskResultsChip.Content = has ? $"💬 Ask these {all.Count}" : "💬 Ask…";
            AskResultsChip.Opacity = has ? 1 : 0.5;
            AskResultsChip.ToolTip = has ? $"Ask a question about the {all.Count} block{(all.Count == 1 ? "" : "s")} you ticked (Pro)" : "Tick the blocks you want to ask about — ☑ All takes every result (Pro)";
            AskResultsChip.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Log.Write("ask chip: " + ex.Message); }
    }

    /// <summary>Enter the asking-results mode over the ticked results, or leave it
    /// when already in it.</summary>
    private void AskResultsChip_Click(object sender, RoutedEventArgs e)
    {
        // The same chip toggles the mode, so a second click leaves it.
        if (_askScopeIds != null)
        {
            ExitAskResults(restoreQuery: true);
            return;
        }
        // The Pro check comes before any state changes, so a blocked click leaves the search as it
        // was.
        if (!Pro.IsActive(_store)) { Pro.GateHit(_store, "ask-results"); Status.Text = "💎 Asking questions about just your search results is a Pro feature. Add your Pro key under Settings › Pro."; return; }
        var (all, shown, _) = CurrentResultScope();
        if (all.Count == 0)
        {
            ShowUpperInstructions("💬 Tick the blocks to ask about — ", "or ☑ All for every result", false);
            Status.Text = "💬 Asking works on the blocks you tick — tick some, or ☑ All for every result, then click Ask.";
            return;
        }
        // Both id lists are taken from one scope call, so they agree with each other.
        _askScopeAllIds = all;
        _askScopeIds = shown;
        // The query and placeholder are saved before the box is cleared, so ExitAskResults can put
        // them back.
        _askSavedQuery = RecallBox.Text;
        _askSavedPlaceholder = Placeholder.Text;
        _suppressRecall = true;
        RecallBox.Clear();
        _suppressRecall = false;
        // When more than 20 are ticked, the placeholder says that only the first ones are read.
        Placeholder.Text = shown.Count >= all.Count
            ? $"Ask about your {all.Count} selected block{(all.Count == 1 ? "" : "s")}…"
            : $"Ask about your {all.Count} selected blocks… (reads the first {shown.Count}; money questions count all)";
        AskResultsChip.Content = "✕ Stop asking";
        AskResultsChip.Opacity = 1;
        RecallBox.Focus();
        // Started without waiting, so the box is ready to type into while the planner warms.
        AskEngine.WarmPlannerAsync();
        Status.Text = $"💬 Your question goes to the {all.Count} ticked block{(all.Count == 1 ? "" : "s")} — type it and press Enter. Esc goes back to searching.";
        Log.Write($"[ask-results] on: {shown.Count} of {all.Count} blocks");
    }

    /// <summary>Leave the asking-results mode — by the chip again or by Esc.</summary>
    private void ExitAskResults(bool restoreQuery = true)
    {
        // Ask state is cleared before UpdateAskResultsChip runs below; that check sees null and
        // does not call this method again.
        _askScopeIds = null;
        _askScopeAllIds = null;
        if (_askSavedPlaceholder != null) Placeholder.Text = _askSavedPlaceholder;
        // A query is restored only when asked for and only when one was saved.
        if (restoreQuery && _askSavedQuery != null)
        {
            _suppressRecall = true;
            RecallBox.Text = _askSavedQuery;
            RecallBox.CaretIndex = RecallBox.Text.Length;
            _suppressRecall = false;
        }
        _askSavedQuery = null;
        _askSavedPlaceholder = null;
        UpdateAskResultsChip();
    }

    /// <summary>Every block handed over, one at a time with its main chain's title and
    /// its digest, from the database rather than the screen.</summary>
    private List<(Block b, string? chains, string? digest)> ScopeContext(IEnumerable<long> ids)
    {
        var list = ids.ToList();
        // All digests are fetched at once; a block without an entry gets a null digest.
        var digests = _store.GetDigests(list); // one read for the whole set
        var rows = new List<(Block, string?, string?)>();
        foreach (var id in list)
        {
            var b = _store.GetBlock(id);
            // Ids whose block no longer exists are skipped, so fewer rows than ids can come back,
            // in the order given.
            if (b == null) continue;
            string? chain = null;
            try
            {
                // A lookup error or a chain id of 0 or less leaves the chain title null, and the
                // row is still added.
                var chainId = _store.PrimaryChainForBlock(id);
                if (chainId > 0) chain = _store.GetChain(chainId)?.Title;
            }
            catch { }
            rows.Add((b, chain, digests.TryGetValue(id, out var d) ? d : null));
        }
        return rows;
    }

    /// <summary>
    /// Answers a question typed in ask mode. Money questions go to the ledger over every ticked
    /// result; other questions stream from the local model over the first 20, and the answer is
    /// saved and cited.
    /// </summary>
    private async void RunResultsAsk(string question)
    {
        // Does nothing unless ask mode is on.
        if (_askScopeIds == null) return;
        // Only one question runs at a time; a second is turned away with a status line, not
        // queued.
        if (_asking)
        {
            Status.Text = "💬 Still answering the last question — this one can go as soon as it's done.";
            return;
        }
        // Money questions (the total, the earliest, the biggest) need EVERY result,
        // not just the ones the model reads.
        if (MoneyWords.IsMatch(question))
        {
            // The note lives only for the ledger call; the finally clears it even when the call
            // throws.
            _askScopeNote = $"Counted over all {_askScopeAllIds.Count} search results.";
            try { RunMoneyLedger(question, ScopeContext(_askScopeAllIds)); } finally { _askScopeNote = null; }
            return;
        }
        // The id list is held locally so the question keeps its scope even if ask mode ends during
        // the await.
        var ids = _askScopeIds;
        _asking = true;
        _lastAskAt = DateTime.UtcNow;
        AskPanel.Visibility = Visibility.Visible;
        AskAnswer.Visibility = Visibility.Collapsed;
        AskCites.Children.Clear();
        AskThinking.Text = $"reading {ids.Count} results… your memory never leaves this machine";
        AskThinking.Visibility = Visibility.Visible;
        AskModelTag.Text = $"qwen3:8b · local · {ids.Count} results";
        _traceQuestion = question;
        try
        {
            var ctx = ScopeContext(ids);
            // Partial text replaces the thinking line only once it is non-empty, so the line stays
            // up until the first words arrive.
            var result = await AskEngine.AskAsync(question, ctx, visible =>
            {
                if (visible.Length == 0) return;
                AskThinking.Visibility = Visibility.Collapsed;
                AskAnswer.Text = visible;
                AskAnswer.Visibility = Visibility.Visible;
            });
            AskThinking.Visibility = Visibility.Collapsed;
            // The final answer replaces the streamed text; an empty answer shows a fallback
            // sentence.
            AskAnswer.Text = result.Answer.Length > 0 ? result.Answer : "The model had nothing to say about these results.";
            AskAnswer.Visibility = Visibility.Visible;
            var cited = result.CitedIds.Count > 0 ? result.CitedIds : new List<long>();
            foreach (var id in cited)
            {
                // Cited ids are looked up among the blocks that were handed over; a cited id that
                // isn't there gets no chip.
                var b = ctx.FirstOrDefault(c => c.b.Id == id).b;
                if (b != null) AskCites.Children.Add(MakeCiteChip(b));
            }
            AskModelTag.Text = $"qwen3:8b · local · {ids.Count} results · {result.Seconds:0}s";
            // A logging failure is ignored so the answer is still saved to the trail.
            try { _store.LogAsk(question, AskAnswer.Text, null); } catch { }
            SaveAnswerToTrail(question, AskAnswer.Text, $"from {ids.Count} search results · qwen3:8b · {DateTime.Now:MMM d, h:mm tt}");
            Log.Write($"[ask-results] answered in {result.Seconds:0.0}s over {ids.Count} blocks, cited {cited.Count}");
        }
        catch (Exception ex)
        {
            Log.Write("ask-results: " + ex.Message);
            // Every failure lands here, whether it came from the model or from the saving steps
            // after it.
            ShowAskFailure("The local AI didn't answer. Is Ollama running? Your results are still on the rail.");
        }
        finally
        {
            // Reset on every path, so a failed question doesn't block the next one.
            _asking = false;
        }
    }

    /// <summary>Dev door for the undo checks: make or drop a throwaway test chain, or
    /// run the chain delete-undo round trip and a free-AI call, with PASS/FAIL in the
    /// activity log.</summary>
    private bool TryAuditDoor(string question)
    {
        // The drop command deletes only a chain with exactly this title, so an id typed by mistake
        // can't remove a real chain.
        const string ThrowawayTitle = "zz delete-undo test";
        var t = question.Trim();
        // Makes a chain with two notes, reloads the view and makes the new chain active.
        if (t.StartsWith("dev:audittest chain", StringComparison.OrdinalIgnoreCase))
        {
            _suppressRecall = true;
            RecallBox.Clear();
            _suppressRecall = false;
            var chain = _store.CreateChain(ThrowawayTitle, ChainKind.Topic);
            for (var i = 1; i <= 2; i++)
                _store.AddBlock(new Block
                {
                    Title = $"delete-undo test note {i}", AppName = "Note", Proc = "", WindowTitle = "", Target = null,
                    ScreenshotPath = null, OcrText = $"delete undo test throwaway {i}", Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
                }, chain.Id);
            Reload(false);
            ActivateChainById(chain.Id);
            Log.Write($"[audittest] throwaway chain {chain.Id} \"{ThrowawayTitle}\" on the 1st");
            return true;
        }
        if (t.StartsWith("dev:audittest drop ", StringComparison.OrdinalIgnoreCase))
        {
            _suppressRecall = true;
            RecallBox.Clear();
            _suppressRecall = false;
            // The id must parse and must name a chain with the throwaway title; anything else only
            // logs.
            if (long.TryParse(t["dev:audittest drop ".Length..].Trim(), out var id)
                && _store.GetChain(id) is { } drop && drop.Title == ThrowawayTitle)
            {
                // The block order is read before the chain is deleted, so its blocks can be
                // deleted afterwards.
                var order = _store.GetChainOrder(id);
                _store.DeleteChain(id);
                _store.DeleteBlocks(order);
                Reload(false);
                RefreshViewedTrail();
                Log.Write($"[audittest] throwaway chain {id} dropped with {order.Count} block(s)");
            }
            else Log.Write("[audittest] drop: not a throwaway test chain — nothing done");
            return true;
        }
        // Exact match only; any other text returns false to the caller.
        if (!t.Equals("dev:audittest", StringComparison.OrdinalIgnoreCase)) return false;
        _suppressRecall = true;
        RecallBox.Clear();
        _suppressRecall = false;
        try
        {
            var chain = _store.CreateChain("zz audittest " + DateTime.Now.ToString("HHmmss"), ChainKind.Topic);
            var made = new List<long>();
            for (var i = 1; i <= 3; i++)
                made.Add(_store.AddBlock(new Block
                {
                    Title = $"audittest block {i}", AppName = "Note", Proc = "", WindowTitle = "", Target = null,
                    ScreenshotPath = null, OcrText = $"audittest throwaway {i}", Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
                }, chain.Id).Id);
            // The order and a snapshot are taken before anything is removed, to compare with after
            // the undo.
            var before = _store.GetChainOrder(chain.Id);
            var snap = _store.SnapshotChain(chain.Id);
            // Soft-deletes two of the blocks owned only by this chain, then deletes the chain
            // itself.
            var trash = _store.SoftDelete(_store.BlocksOwnedOnlyBy(chain.Id).Take(2).ToList());
            _store.DeleteChain(chain.Id);
            var deleted = _store.GetChain(chain.Id) == null;
            // Undo runs in reverse order: blocks back first, then the chain from its snapshot.
            // PASS needs the chain gone after the delete, then back with the same id and the same
            // block order.
            _store.Restore(trash);
            if (snap != null) _store.RestoreChain(snap);
            var after = _store.GetChainOrder(chain.Id);
            var restored = _store.GetChain(chain.Id) != null && after.SequenceEqual(before);
            Log.Write($"[audittest] chain undo: {(deleted && restored ? "PASS" : "FAIL")} — deleted={deleted}, restored same id+order={restored} (before [{string.Join(",", before)}], after [{string.Join(",", after)}])");
            // The test chain and its three blocks are removed whether the check passed or failed.
            _store.DeleteChain(chain.Id);
            _store.DeleteBlocks(made);
        }
        catch (Exception ex) { Log.Write("[audittest] chain undo: FAIL — " + ex.Message); }
        // The AI check runs on a background task nobody waits for; its PASS or FAIL shows up later
        // in the log, with the reply cut to 120 characters.
        _ = Task.Run(async () =>
        {
            try
            {
                var reply = await AiResearch.RunAsync("free", "ZalveMex keeps a person's screenshots, files and notes as chains.", _store,
                    "In one short sentence, say what kind of app this is.");
                Log.Write($"[audittest] free AI: PASS — {reply.Length} chars: {(reply.Length > 120 ? reply[..120] + "…" : reply)}");
            }
            catch (Exception ex) { Log.Write("[audittest] free AI: FAIL — " + ex.Message); }
        });
        return true;
    }

    /// <summary>
    /// True only when a second playlist id is set, the block's process isn't PlaylistProc, a single
    /// click doesn't open it, and its id isn't WeakGateId.
    /// </summary>
    private bool BenchTakesClicks(BlockVM vm) =>
        _secondPlaylistId > 0 && vm.Source.Proc != PlaylistProc && !vm.SingleClickOpens && vm.Source.Id != WeakGateId;
}
