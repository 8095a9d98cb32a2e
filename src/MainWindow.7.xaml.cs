/*
 * Answers an outside AI's JSON requests to open or create a chain, take blocks out of one, or add
 * existing blocks, files, web links and notes to one. ApiAgent parses the body and checks the
 * chain name with AgentMayTouch. A removal is done right there; everything else goes to AgentAdd,
 * which imports each kind of input and records an undoable batch through RecordAgentBatch. Batches
 * live as JSON in a store setting, trimmed to the last 60. UndoAgentBatch reverses one, using the
 * stored chain and block stamps to leave alone anything that has since been replaced or changed.
 * File paths pass through ExpandAgentPaths, which resolves junctions with RealPath and refuses
 * system, app-data and dot folders.
 */
using System.Collections.Concurrent;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32.SafeHandles;
using WinForms = System.Windows.Forms;

namespace Recall;

public partial class MainWindow : Window
{
    // The outside AI's requests: /agent/chain opens or makes a chain, /agent/remove takes blocks out, anything else adds.
    string ApiAgent(string route, string body, string who)
    {
        // Any exception, from bad JSON or the store, becomes an AgentErr reply and a log line, so
        // the caller gets a JSON string back on every path.
        try
        {
            // An empty or blank body parses as "{}", so the route still runs with no chain name
            // and empty lists.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var r = doc.RootElement;
            // The name counts only when "chain" is a JSON string; a number, object or missing
            // field all give "" and leave the request unaimed.
            string name = (r.TryGetProperty("chain", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null)?.Trim() ?? "";
            // Over-long names are cut to 120 characters and trimmed again, so a cut that lands
            // after a space leaves no trailing blank.
            if (name.Length > 120) name = name[..120].Trim();
            // The fence is checked on the requested name before any lookup, so a reserved title is
            // refused even when no chain by that name exists yet.
            if (name.Length > 0 && !AgentMayTouch(name)) return AgentErr($"“{name}” is ZalveMex's own — pick another chain");
            if (route == "/agent/remove")
            {
                if (name.Length == 0) return AgentErr("chain required");
                // A loose match can return a chain whose title differs from the requested name,
                // which is why the fence is checked again on the title actually found.
                var hit = FindChainLoose(name);
                if (hit == null) return AgentErr("no such chain");
                if (!AgentMayTouch(hit.Title)) return AgentErr($"“{hit.Title}” is ZalveMex's own — an outside AI can't take blocks out of it");
                // Ids are de-duplicated and kept only if they are in this chain; ids that aren't
                // are dropped quietly and not counted in "removed".
                var ids = JLongs(r, "blockIds").Distinct().Where(id => _store.IsInChain(hit.Id, id)).ToList();
                var owner = ListOwningChain(hit.Id);
                // Whatever ListOwningChain returns for this chain, its id is kept out of the
                // removal even if the body names it.
                if (owner != null) ids.Remove(owner.Id);
                if (ids.Count > 0)
                {
                    _store.RemoveBlocksFromChain(hit.Id, ids);
                    // The removal goes in as a batch with empty created and existing lists;
                    // RecordAgentBatch never stitches a batch that has removals, so each remove
                    // call gets its own undo entry.
                    string? batch = RecordAgentBatch(who, hit, new(), new(), ids);
                    OutsideLedger.In(who, $"took {ids.Count} block{(ids.Count == 1 ? "" : "s")} out of “{hit.Title}” (kept in the vault)");
                    Log.Write($"[agent] {who} took [{string.Join(",", ids)}] out of chain {hit.Id} \"{hit.Title}\" · batch {batch}");
                    Reload(false);
                    Status.Text = $"🌐 {who} took {ids.Count} block{(ids.Count == 1 ? "" : "s")} out of “{ChainDisplayName(hit.Title)}” — ↩ Undo is under the ALERT button.";
                }
                // When nothing matched, the reply is still ok with removed = 0, and nothing is
                // reloaded or logged.
                return JsonSerializer.Serialize(new { ok = true, chain = hit.Title, removed = ids.Count });
            }
            // Only /agent/chain insists on a name; an add without one is unaimed and lands in the
            // active drop chain.
            if (route == "/agent/chain" && name.Length == 0) return AgentErr("chain required");
            bool made = false, unaimed = name.Length == 0;
            long chainId;
            if (unaimed) chainId = ActiveDropChainId();
            else
            {
                // The title stored on the found chain is fenced again, in case it differs from the
                // requested name.
                long? found = _store.FindChainByTitle(name);
                if (found is long fid && _store.GetChain(fid)?.Title is string foundTitle && !AgentMayTouch(foundTitle))
                    return AgentErr($"“{foundTitle}” is ZalveMex's own — pick another chain");
                // No match means a new Topic chain is made under the requested name, and "made"
                // carries that into the ledger, log and reply.
                made = found == null;
                chainId = found ?? _store.CreateChain(name, ChainKind.Topic).Id;
            }
            // If the chain can't be read back, the requested name stands in as the title.
            string title = _store.GetChain(chainId)?.Title ?? name;
            if (route == "/agent/chain")
            {
                OutsideLedger.In(who, made ? $"made the chain “{title}”" : $"opened the chain “{title}”");
                Log.Write($"[agent] {who} {(made ? "made" : "opened")} chain {chainId} \"{title}\"");
                // ShowAgentChain returns false when the chain stays off screen, and the status
                // line then points to ⛓ Load a chain.
                bool shown = ShowAgentChain(chainId);
                LandedBeacon(ChainDisplayName(title), false);
                Status.Text = $"🌐 {who} {(made ? "made" : "opened")} the chain “{ChainDisplayName(title)}”" +
                              (shown ? "." : " — it's under ⛓ Load a chain.");
                return JsonSerializer.Serialize(new { ok = true, chain = title, chainId, made });
            }
            var skipped = new List<string>();
            // The highest block id before adding is passed on to RouteCapturedBlocksAsync.
            long before = _store.MaxBlockId();
            var res = AgentAdd(chainId, who, JLongs(r, "blockIds"), JStrings(r, "files"), JUrls(r), JNotes(r), skipped, unaimed);
            // Routing near the cursor runs only for unaimed adds that made new blocks and only
            // while _llElementWatch is null; the call isn't awaited, so the reply doesn't wait on
            // it.
            if (unaimed && res.Created.Count > 0 && _llElementWatch == null)
                RouteCapturedBlocksAsync(before, false, RouteSpotNearCursor(), CursorScreenPx(), null);
            // blockIds lists the newly made blocks first, then the existing ones linked in;
            // skipped echoes each reason gathered along the way.
            return JsonSerializer.Serialize(new
            {
                ok = true, chain = title, chainId, made,
                added = new { existing = res.Existing.Count, files = res.Files, links = res.Links, notes = res.Notes },
                blockIds = res.Created.Concat(res.Existing).ToList(),
                skipped
            });
        }
        catch (Exception ex)
        {
            Log.Write($"[agent] {route}: {ex.Message}");
            return AgentErr("failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Works in four passes, each with its own cap: existing block ids (500), files (AgentMaxBytes
    /// in total), links (200) and notes (200). Each refusal adds a readable reason to skipped
    /// instead of failing the call.
    /// </summary>
    AgentResult AgentAdd(long chainId, string who, IReadOnlyList<long> ids,
                 IReadOnlyList<string> files, IReadOnlyList<(string Url, string? Title)> urls,
                 IReadOnlyList<(string Title, string Text)> notes, List<string> skipped,
                 bool unaimed = false)
    {
        long before = _store.MaxBlockId();          // anything above this was made just now
        var existing = new List<long>();
        foreach (long bid in ids.Distinct().Take(500))
        {
            // A missing or trashed block is skipped, and so is one already in the chain, so
            // sending the same id twice across calls only links it once.
            if (_store.GetBlock(bid) == null || _store.IsTrashed(bid)) skipped.Add($"block {bid}: not in the vault");
            else if (_store.IsInChain(chainId, bid)) skipped.Add($"block {bid}: already in the chain");
            else { _store.AddExistingToChain(chainId, bid); existing.Add(bid); }
        }
        int fileCount = 0;
        var paths = ExpandAgentPaths(files, skipped);
        if (paths.Count > 0)
        {
            // Files already in the chain are recognised by their Origin, compared without case, so
            // resending a path doesn't import it again.
            var have = new HashSet<string>(_store.GetBlocks(chainId).Select(b => b.Origin ?? "")
                                                  .Where(o => o.Length > 0), StringComparer.OrdinalIgnoreCase);
            var fresh = paths.Where(p => !have.Contains(p)).ToList();
            if (fresh.Count < paths.Count) skipped.Add($"{paths.Count - fresh.Count} file(s): already in the chain");
            long bytes = 0; var take = new List<string>();
            foreach (string p in fresh)
            {
                // A file whose length can't be read counts as 0 bytes and is still taken.
                long len = 0; try { len = new FileInfo(p).Length; } catch { }
                // The first file is always taken whatever its size; after that the loop stops
                // before the running total would pass AgentMaxBytes. With a 100 MB cap and files
                // of 60, 50 and 10 MB, only the first is taken and the note reads "stopped at 1
                // file(s), 60 MB".
                if (take.Count > 0 && bytes + len > AgentMaxBytes)
                {
                    skipped.Add($"stopped at {take.Count} file(s), {bytes >> 20:N0} MB — add the rest in another call");
                    break;
                }
                bytes += len; take.Add(p);
            }
            // ImportFiles returns how many files it turned into blocks, and that count goes into
            // fileCount.
            if (take.Count > 0) fileCount = ImportFiles(take, chainId);
        }
        int linkCount = 0;
        foreach (var (rawUrl, linkTitle) in urls.Take(200))
        {
            string raw = rawUrl ?? "";
            // Only absolute http or https addresses are accepted; anything else is reported by its
            // first 60 characters.
            if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https"))
            { skipped.Add($"{Trunc(raw, 60)}: not a web address"); continue; }
            if (Privacy.OffLimitsUrl(u.AbsoluteUri)) { skipped.Add($"{u.Host}: on your quiet list"); continue; }
            string title = string.IsNullOrWhiteSpace(linkTitle) ? u.Host + u.AbsolutePath.TrimEnd('/') : linkTitle!.Trim();
            if (title.Length > 80) title = title[..80];
            // The address is kept as both window title and target, and the OCR text holds title
            // plus address, so a search on either finds the link.
            var blk = new Block { Title = title, AppName = "Link", Proc = "chrome",
                                  ExePath = ChromePath(), WindowTitle = u.AbsoluteUri, Target = u.AbsoluteUri,
                                  ScreenshotPath = null, OcrText = $"{title} {u.AbsoluteUri}", Hwnd = IntPtr.Zero,
                                  CreatedUtc = DateTime.UtcNow };
            _store.AddBlock(blk, chainId);
            // An id above 0 means the store kept the block; only then is it counted and a preview
            // fetched in the background.
            if (blk.Id > 0) { linkCount++; FetchLinkPreviewAsync(blk, chainId, u.AbsoluteUri); }
        }
        int noteCount = 0;
        foreach (var (title, text) in notes.Take(200))
        {
            // A note with no title and no text is dropped without a skipped entry.
            if (string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(title)) continue;
            string t = string.IsNullOrWhiteSpace(title) ? "Note" : title.Trim();
            if (t.Length > 80) t = t[..80];
            // The note text becomes a document saved under FilesDir with a random name; that saved
            // path becomes the block's window title and target.
            var doc = DocFlow.FromPlainText(text ?? "");
            string path = DocFlow.Save(doc, Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N")));
            var blk = new Block { Title = t, AppName = "PDF", Proc = "", ExePath = null, WindowTitle = path,
                                  Target = path, ScreenshotPath = null, OcrText = $"{t} {DocFlow.PlainText(doc)}", Hwnd = IntPtr.Zero,
                                  CreatedUtc = DateTime.UtcNow };
            if (_store.AddBlock(blk, chainId).Id > 0) noteCount++;
        }
        // Every block in the chain newer than the snapshot counts as made now, which covers the
        // imported files, links and notes alike.
        var createdIds = _store.GetBlocks(chainId).Where(b => b.Id > before).Select(b => b.Id).ToList();
        int added = createdIds.Count + existing.Count;
        string chainTitle = _store.GetChain(chainId)?.Title ?? "";
        string? batch = null;
        if (added > 0)
        {
            // A batch and ledger line are written only when something landed, so a call where
            // everything was skipped leaves no undo entry.
            batch = RecordAgentBatch(who, _store.GetChain(chainId)!, createdIds, existing, new());
            OutsideLedger.In(who, $"added {added} block{(added == 1 ? "" : "s")} to “{chainTitle}”");
        }
        Log.Write($"[agent] {who} → chain {chainId} \"{chainTitle}\": {existing.Count} existing, {fileCount} file(s), {linkCount} link(s), {noteCount} note(s); " +
                  $"new [{string.Join(",", createdIds)}] linked [{string.Join(",", existing)}]" +
                  (skipped.Count > 0 ? $"; skipped {skipped.Count}: {string.Join(" · ", skipped.Take(5))}" : "") +
                  (batch != null ? " · batch " + batch : ""));
        // An unaimed add counts as shown without calling ShowAgentChain, since it went into the
        // chain already in use.
        bool shown = unaimed || ShowAgentChain(chainId);
        if (unaimed) Reload(false);          // it went to the one selected card — show it now, don't wait for a tick
        if (added > 0)
        {
            // The capture sound plays only when no file was imported.
            if (fileCount == 0) { try { CaptureSound.Play(); } catch { } }   // blocks, links, memos aren't screenshots — still a thud
            if (!unaimed) LandedBeacon(ChainDisplayName(chainTitle));
            Status.Text = $"🌐 {who} added {added} block{(added == 1 ? "" : "s")} to “{ChainDisplayName(chainTitle)}”" +
                          (shown ? "" : " (it's under ⛓ Load a chain)") + " — ↩ Undo is under the ALERT button.";
        }
        return new AgentResult(createdIds, existing, fileCount, linkCount, noteCount, batch);
    }

    // Files and folders → loose blocks. The agent's own fences apply.
    List<string> ExpandAgentPaths(IReadOnlyList<string> files, List<string> skipped)
    {
        // The roots an agent may not reach are the local, roaming and shared app-data folders,
        // Windows, both Program Files folders and the store's own data folder. Blank ones are
        // dropped, and trailing backslashes are trimmed so the prefix test below adds exactly one.
        var fenced = new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                             Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                             Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                             Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                             Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), _store.DataDir }
            .Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.TrimEnd('\\')).ToList();
        // A path is fenced when it equals a root, sits under one, or has any segment longer than
        // one character that starts with a dot. "C:\Users\me\.git\config" is fenced by its ".git"
        // segment.
        bool Fenced(string p) => fenced.Any(f => p.Equals(f, StringComparison.OrdinalIgnoreCase) ||
                                                 p.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase)) ||
                                 p.Split('\\').Any(seg => seg.Length > 1 && seg[0] == '.');   // .git and other dotfolders stay home
        var paths = new List<string>();
        // At most 100 entries are read from the request.
        foreach (string raw in files.Take(100))
        {
            // Environment variables are expanded, surrounding quotes dropped and forward slashes
            // turned into backslashes, so "%USERPROFILE%/Docs" ends up as a full Windows path.
            string p = Environment.ExpandEnvironmentVariables((raw ?? "").Trim().Trim('"')).Replace('/', '\\');
            // Network paths starting with \\ and relative paths are refused outright.
            if (p.StartsWith("\\\\") || !Path.IsPathFullyQualified(p)) { skipped.Add($"{Trunc(raw ?? "", 60)}: give a full path like C:\\Users\\…"); continue; }
            string full; try { full = Path.GetFullPath(p); }
            catch { skipped.Add($"{Trunc(raw ?? "", 60)}: not a path"); continue; }
            string? real = RealPath(full);                     // where it actually ends — a junction planted inside an
            if (Fenced(full) || real == null || Fenced(real))  // ordinary folder (junction pointed at C:\Users is enough)
            { skipped.Add($"{full}: {(real == null ? "can't be read" : "app and system folders stay private")}"); continue; }
            // Both the typed path and its resolved target must clear the fences, and a path that
            // can't be resolved is refused, before existence is even checked.
            if (File.Exists(full))
            {
                // A hidden or system file named directly is refused, matching what the folder walk
                // skips.
                if ((File.GetAttributes(full) & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                { skipped.Add($"{full}: a hidden file"); continue; }
                paths.Add(full);
            }
            else if (Directory.Exists(full))
            {
                // The walk skips hidden, system and reparse-point entries, so it doesn't follow
                // junctions inside the folder; unreadable subfolders are passed over instead of
                // throwing.
                var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint };
                try
                {
                    foreach (string f in Directory.EnumerateFiles(full, "*", opts))
                    {
                        // ListOpenCap counts files across all entries, not per folder, and the
                        // check after each entry stops the outer loop as well.
                        if (paths.Count >= ListOpenCap) break;
                        if (!Fenced(f)) paths.Add(f);
                    }
                }
                catch (Exception ex) { skipped.Add($"{full}: {ex.Message}"); }
            }
            else skipped.Add($"{full}: not found");
            if (paths.Count >= ListOpenCap) { skipped.Add($"stopped at {ListOpenCap} files"); break; }
        }
        // Duplicates are removed without regard to case, e.g. a file named directly and also found
        // inside a folder that was given.
        return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // The path with every junction and symlink resolved — where the file actually is
    static string? RealPath(string p)
    {
        try
        {
            // The handle asks only for read attributes, shares read, write and delete, and uses
            // backup semantics so folders can be opened as well as files.
            using var h = CreateFileW(p, 0x80 /*FILE_READ_ATTRIBUTES*/, 7, nint.Zero, 3 /*OPEN_EXISTING*/, 0x02000000 /*BACKUP_SEMANTICS*/, 0);
            if (h.IsInvalid) return null;
            var sb = new StringBuilder(1024);
            // Flags 0 ask for the normalised path with a drive letter.
            uint n = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
            // 0 means the call failed; a result at or above the buffer size is the length it would
            // need, and both are treated as unreadable.
            if (n == 0 || n >= sb.Capacity) return null;
            string s = sb.ToString();
            if (s.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return null;   // a network place — not here
            // The \\?\ prefix is stripped so the result compares directly with the fenced roots.
            return s.StartsWith(@"\\?\") ? s[4..] : s;
        }
        catch { return null; }
    }

    // The fences that apply to this agent too. Reminders are yours even when the card is picked on purpose.
    static bool AgentMayTouch(string title) => RoutableChain(title) &&
        !title.Equals("⏰ Reminders", StringComparison.OrdinalIgnoreCase) &&
        !title.Trim().Equals("Reminders", StringComparison.OrdinalIgnoreCase);

    // The chain the agent worked on comes up when nothing else is on screen; false when it stays under ⛓ Load a chain.
    bool ShowAgentChain(long chainId)
    {
        // A chain already on screen, as the active chain or the drop target, only needs a reload.
        if (chainId == ActiveChainId() || chainId == ActiveDropChainId()) { Reload(false); return true; }
        // With a pinned chain or auto-capture running, the current list stays, and the caller is
        // told the chain is not shown.
        if (_pinnedChainId > 0 || _autoCapture) { Reload(false); return false; }   // there's a list already — leave it
        ActivateChainById(chainId);
        return true;
    }

    // ---- Their work, gathered back up ----
    static List<long> JLongs(JsonElement r, string k)
    {
        // Accepts numbers and numeric strings, so [5, "7", "x"] gives [5, 7]; a missing or
        // non-array field gives an empty list.
        var l = new List<long>();
        if (r.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var e in a.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out long v)) l.Add(v);
                else if (e.ValueKind == JsonValueKind.String && long.TryParse(e.GetString(), out long w)) l.Add(w);
        return l;
    }
    static List<string> JStrings(JsonElement r, string k)
    {
        var l = new List<string>();
        // Only non-blank strings are kept; other element kinds are dropped.
        if (r.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var e in a.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(e.GetString())) l.Add(e.GetString()!);
        return l;
    }
    static List<(string, string?)> JUrls(JsonElement r)
    {
        var l = new List<(string, string?)>();
        // Each element may be a plain string or an object with "url" and an optional "title";
        // anything else is dropped.
        if (r.TryGetProperty("urls", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var e in a.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String) l.Add((e.GetString() ?? "", null));
                else if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                    l.Add((u.GetString() ?? "", e.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null));
        return l;
    }
    static List<(string, string)> JNotes(JsonElement r)
    {
        var l = new List<(string, string)>();
        // Only objects are read; a missing or non-string title or text becomes "".
        if (r.TryGetProperty("notes", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var e in a.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Object)
                    l.Add((e.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? "" : "",
                           e.TryGetProperty("text", out var x)  && x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : ""));
        return l;
    }

    // ----- Their work, undone from under the ALERT button — and one outside word takes it back -----

    List<AgentBatch> LoadAgentBatches()
    {
        // A missing setting reads as "", which fails to parse and is caught, so an absent or
        // corrupt setting both give an empty list.
        try { return JsonSerializer.Deserialize<List<AgentBatch>>(_store.GetSetting(BatchesKey) ?? "") ?? new(); }
        catch { return new(); }
    }
    void SaveAgentBatches(List<AgentBatch> list)
    {
        // Batches are appended in order, so trimming from the front drops the oldest.
        if (list.Count > 60) list.RemoveRange(0, list.Count - 60);      // last 60 is plenty to come back to
        _store.SetSetting(BatchesKey, JsonSerializer.Serialize(list));
    }

    // One batch per chain per outside AI, stitched whenever a word lands within five minutes. The stamp is the
    // chain's birthday — only that chain can receive "undo" for it.
    string? RecordAgentBatch(string who, Chain chainRef, List<long> created, List<long> existing, List<long> removed)
    {
        // Read the chain's birthday AFTER the writes (the caller added the blocks just before this).
        var fresh = _store.GetChain(chainRef.Id) ?? chainRef;
        // The chain's creation time goes in as the stamp, which lets undo tell whether another
        // chain has taken over the same id.
        long stamp = fresh.CreatedUtc.ToFileTimeUtc();
        var list = LoadAgentBatches();
        var last = list.LastOrDefault();
        // A word is stitched into the last batch only when it comes from the same agent on the
        // same chain and stamp, the batch isn't undone, the last word was under five minutes ago,
        // and neither side removes blocks. Two adds three minutes apart share one batch; any
        // removal starts a new one.
        if (last != null && !last.Undone && last.Who == who && last.ChainId == fresh.Id && last.ChainStamp == stamp &&
            (DateTime.UtcNow - last.Utc).TotalMinutes < 5 && removed.Count == 0 && last.Removed.Count == 0)
        { last.Created.AddRange(created); last.Existing.AddRange(existing); last.Utc = DateTime.UtcNow; last.Chain = fresh.Title; }
        else
        {
            // A batch id is the first 12 hex characters of a new Guid.
            last = new AgentBatch { Id = Guid.NewGuid().ToString("N")[..12], Who = who, ChainId = fresh.Id,
                Chain = fresh.Title, ChainStamp = stamp, Utc = DateTime.UtcNow,
                Created = created, Existing = existing, Removed = removed };
            list.Add(last);
        }
        foreach (long b in created.Concat(existing).Concat(removed))     // the block's own birthday, not our last word about it
            if (_store.GetBlock(b) is { } blk) last.Stamps[b] = blk.AddedUtc.ToFileTimeUtc();
        SaveAgentBatches(list);
        return last.Id;
    }

    // A block still there and still what they left there
    bool SameBlock(AgentBatch b, long id) =>
        b.Stamps.TryGetValue(id, out long s) && _store.GetBlock(id) is { } blk &&
        blk.AddedUtc.ToFileTimeUtc() == s && !_store.IsTrashed(id);

    /// <summary>
    /// Reverses one batch: linked blocks are unlinked, lifted blocks put back, and blocks made by
    /// the agent either leave only this chain or are set aside. Each step checks SameBlock first,
    /// so a block that was trashed or replaced since is left alone.
    /// </summary>
    void UndoAgentBatch(string id)
    {
        var list = LoadAgentBatches();
        var b = list.FirstOrDefault(x => x.Id == id);
        // An unknown id or a batch already undone does nothing.
        if (b == null || b.Undone) return;
        b.Undone = true; SaveAgentBatches(list);                              // one word, however many cards flash
        var chain = _store.GetChain(b.ChainId);
        // When the chain is gone or its creation stamp differs, nothing is touched, but the batch
        // still stays marked undone.
        if (chain == null || chain.CreatedUtc.ToFileTimeUtc() != b.ChainStamp)
        {
            Status.Text = "↩ “" + b.Chain + "” is gone already — nothing to undo.";
            Log.Write($"[agent] undo {b.Id}: chain {b.ChainId} is gone (or another chain has its number)");
            RefreshAlert(); return;
        }
        // A linked block is lifted only if it is unchanged and still in this chain.
        var liftable = b.Existing.Where(i => SameBlock(b, i) && _store.IsInChain(b.ChainId, i)).ToList();
        if (liftable.Count > 0) _store.RemoveBlocksFromChain(b.ChainId, liftable);                  // their own blocks stay in the vault
        int put = 0;
        foreach (long rid in b.Removed)                                                              // they lifted one out — put it back
            if (SameBlock(b, rid) && !_store.IsInChain(b.ChainId, rid)) { _store.AddExistingToChain(b.ChainId, rid); put++; }
        var createdIn = b.Created.Where(i => SameBlock(b, i) && _store.IsInChain(b.ChainId, i)).ToList();
        // Blocks the agent made that are unchanged but no longer in this chain were moved out by
        // the user and are only counted here.
        int moved = b.Created.Count(i => SameBlock(b, i)) - createdIn.Count;
        var memberships = _store.ChainTitlesForBlocks(createdIn);                                    // memberships: does that block sit in any other chain too?
        var homed  = createdIn.Where(i => memberships.TryGetValue(i, out var cs) && cs.Count > 1).ToList();   // it lives in another chain too — leaves this one, stays
        // Made blocks that sit in this chain alone are set aside; those that also sit in another
        // chain only leave this one.
        var toTrash = createdIn.Except(homed).ToList();
        if (homed.Count > 0) _store.RemoveBlocksFromChain(b.ChainId, homed);
        if (toTrash.Count > 0)
        {
            CommitPendingTrash();                                                                    // an earlier set-aside is made final first
            _pendingTrash = _store.SoftDelete(toTrash);                                              // off every chain, still ↶-able for 20 s
            Log.Write($"[delete] {toTrash.Count} block(s) {b.Who} made, set aside by ↩ Undo — off every chain, ↶ for 20 s: [{string.Join(",", toTrash)}]");
            DropFromResultView(toTrash);
            ShowUndoBar(toTrash.Count);
        }
        Log.Write($"[agent] undo {b.Id}: {b.Who} on \"{b.Chain}\" — {toTrash.Count} made set aside, {homed.Count + liftable.Count} off the chain only, {put} put back, {moved} you'd moved out left alone");
        Reload(false);
        // The status line counts both the blocks that sit in another chain and the ones moved out,
        // as the ones that stay where the user put them.
        int keptHome = homed.Count + moved;
        Status.Text = $"↩ Undid what {b.Who} did to “{ChainDisplayName(b.Chain)}”" + (keptHome > 0 ? $" — {keptHome} you'd put in your own chains stay there." : ".");
        RefreshAlert();
    }

    void MountAlertButton()     // once — it goes in the bar just before Settings
    {
        // _alertSlot being set means the button is already mounted, so a second call changes
        // nothing.
        if (_alertSlot != null) return;
        if (BigGear.Parent is not Panel bar) { Log.Write("[alert] Settings isn't on a bar — no ALERT button"); return; }
        _alertSlot = BuildAlertButton(true);
        // Inserting at BigGear's current index places the ALERT button directly before it and
        // pushes BigGear one slot along.
        int i = bar.Children.IndexOf(BigGear);
        bar.Children.Insert(i, _alertSlot);
        RefreshAlert();
    }
}
