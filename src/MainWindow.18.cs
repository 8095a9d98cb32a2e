/*
 * Files a day's phone chat messages into one block per chain and day, and runs a phone outbox of
 * blocks whose files wait to be sent to the phone. The outbox is a single setting of id:posted
 * pairs that every reader loads through ReadPhoneOutbox and every change rewrites whole through
 * WritePhoneOutbox. PhoneFileOf decides which file a block sends, the same way for queueing,
 * listing and serving bytes. The phone lists the outbox as JSON, fetches each file, then
 * acknowledges ids so they leave the queue. A separate path takes the phone's debug and pairing
 * requests, saves a report under the data directory and drives adb against the phone's address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Web.WebView2.Core;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Recall;

public partial class MainWindow : Window
{
    private int FileChatDay(long chainId, string app, string thread, DateTime day,
                            List<PhoneChatMsg> msgs)
    {
        string key = $"chat:day:{chainId}:{day:yyyy-MM-dd}";
        // A missing, unparseable or non-positive setting leaves no block, so a new one is created
        // below.
        Block? block = long.TryParse(_store.GetSetting(key), out long bid) && bid > 0
            ? _store.GetBlock(bid) : null;
        // A block no longer in this chain is ignored, so a fresh block is made and the setting
        // repointed to it.
        if (block != null && !_store.IsInChain(chainId, block.Id)) block = null;
        string meta = block == null ? "" : _store.GetMeta(block.Id) ?? "";
        // Meta is newline-separated; the @h= line lists comma-separated hashes of messages already
        // filed, and without that line the seen set starts empty.
        var seen = meta.Split('\n').FirstOrDefault(l => l.StartsWith("@h="))?.Substring(3)
                       .Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet()
                   ?? new HashSet<string>();
        // Messages with an empty hash are never counted as seen, so they are appended on every
        // call.
        var fresh = msgs.Where(m => m.Hash.Length == 0 || !seen.Contains(m.Hash)).ToList();
        // Collapses duplicates inside this batch to the first copy, keyed by hash or, for hashless
        // messages, by sender|text|time.
        fresh = fresh.GroupBy(m => m.Hash.Length > 0 ? m.Hash : m.Sender + "|" + m.Text + "|" + m.Time)
                     .Select(g => g.First()).ToList();
        if (fresh.Count == 0) return 0;
        var lines = fresh.Select(m =>
        {
            // Uses the message's own time text; otherwise Seen is read as Unix milliseconds and
            // shown in local time, such as "3:07 PM".
            string t = m.Time.Length > 0 ? m.Time
                : DateTimeOffset.FromUnixTimeMilliseconds(m.Seen).LocalDateTime.ToString("h:mm tt");
            // Outgoing messages show as "Me"; incoming ones with no sender fall back to the thread
            // name.
            string who = m.Dir == "out" ? "Me" : m.Sender.Length > 0 ? m.Sender : thread;
            return $"[{t}] {who}: {m.Text}";
        }).ToList();
        foreach (var m in fresh)
            if (m.Hash.Length > 0) seen.Add(m.Hash);
        // The heading only becomes the first text line of a new block, or of an existing block
        // that has no text.
        string heading = $"💬 {thread} · {app} · {day:MMMM d yyyy}";
        if (block == null)
        {
            var b = _store.AddBlock(new Block {
                Title = $"💬 {thread} · {day:MMM d}", AppName = app,
                Proc = ChatDayProc, ExePath = null,
                WindowTitle = $"{app} conversation with {thread}",
                OcrText = heading + "\n" + string.Join("\n", lines),
                Hwnd = System.IntPtr.Zero, CreatedUtc = DateTime.UtcNow
            }, chainId);
            // Without a positive id nothing was stored, so the call reports nothing added.
            if (b.Id <= 0) return 0;
            block = b;
            // Records the block so later calls for the same chain and day append to it.
            _store.SetSetting(key, b.Id.ToString());
        }
        else
        {
            // Earlier text is kept; trailing whitespace is trimmed before the new lines are joined
            // on.
            var ocr = (block.OcrText ?? heading).TrimEnd() + "\n" + string.Join("\n", lines);
            _store.UpdateOcr(block.Id, ocr);
        }
        // Re-reads the stored text and counts lines starting with "[", which every message line
        // gets from its time stamp; 1 gives "1 message", 4 gives "4 messages".
        int msgCount = (_store.GetBlock(block.Id)?.OcrText ?? "").Split('\n').Count(l => l.StartsWith("["));
        _store.UpdateTitle(block.Id,
            $"💬 {thread} · {day:MMM d} — {msgCount} message{(msgCount == 1 ? "" : "s")}");
        // Keeps every other non-empty meta line, adds the chat tags only when no @chat= line
        // exists yet, then writes a fresh @h= line.
        var all = meta.Split('\n').Where(l => l.Length > 0 && !l.StartsWith("@h=")).ToList();
        if (!all.Any(l => l.StartsWith("@chat=")))
            all.AddRange(new[] { "@chat=1", "@app=" + app, "@thread=" + thread, $"@day={day:yyyy-MM-dd}" });
        // The hash list is cut to at most LibMaxRows entries by TakeLast.
        all.Add("@h=" + string.Join(",", seen.TakeLast(LibMaxRows)));
        _store.SetMeta(block.Id, string.Join("\n", all));
        // Stamps chat:dirty:{id} with the current UTC ticks after each change.
        _store.SetSetting($"chat:dirty:{block.Id}", DateTime.UtcNow.Ticks.ToString());
        // Only today's chats are also linked into the captures chain; a failure there is logged
        // and does not change the returned count.
        if (day == DateTime.Today)
        {
            try
            {
                var cap = _store.GetOrCreateCapturesChain();
                if (cap.Id > 0 && !_store.IsInChain(cap.Id, block.Id))
                    _store.AddExistingToChain(cap.Id, block.Id);
            }
            catch (Exception e) { Log.Write("[phone] chat → today: " + e.Message); }
        }
        return fresh.Count;
    }

    /// <summary>
    /// The setting reads "id:posted,id:posted"; bad or non-positive ids are dropped and a missing
    /// or bad posted value becomes 0. Example: "12:5,x:3,7" gives (12,5) and (7,0).
    /// </summary>
    private List<(long Id, long Posted)> ReadPhoneOutbox()
    {
        var list = new List<(long, long)>();
        foreach (string part in (_store.GetSetting(PhoneOutboxKey) ?? "")
                 .Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split(':');
            if (long.TryParse(kv[0], out long id) && id > 0)
                list.Add((id, kv.Length > 1 && long.TryParse(kv[1], out long p) ? p : 0));
        }
        return list;
    }
    /// <summary>
    /// Replaces the whole setting; an empty list stores an empty string.
    /// </summary>
    private void WritePhoneOutbox(List<(long Id, long Posted)> items)
        => _store.SetSetting(PhoneOutboxKey,
            string.Join(",", items.Select(i => $"{i.Id}:{i.Posted}")));

    /// <summary>
    /// Prefers Target when it is a rooted path to an existing local file and does not start with
    /// "http", sent as is; otherwise an existing screenshot flagged Encrypted, which
    /// PhoneOutboxBytes decrypts; otherwise no file.
    /// </summary>
    private (string? Path, bool Encrypted) PhoneFileOf(Block b)
    {
        var t = b.Target;
        if (t != null && t.Length > 0 && !t.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            && Path.IsPathRooted(t) && File.Exists(t))
            return (t, false);
        var shot = b.ScreenshotPath;
        if (shot != null && shot.Length > 0 && File.Exists(shot)) return (shot, true);
        return (null, false);
    }
    /// <summary>
    /// Queues every ticked block, across all rails, that has a file; blocks without one stay put
    /// and are named in the status line.
    /// </summary>
    private void SendTickedToPhone()
    {
        var all = TickedBlocksAllRails();
        var blocks = all.Select(v => v.Source).ToList();
        if (blocks.Count == 0)
        {
            Status.Text = "📱 Tick the blocks you want on your phone first.";
            return;
        }
        var ready = blocks.Where(b => PhoneFileOf(b).Path != null).ToList();
        var without = blocks.Where(b => PhoneFileOf(b).Path == null).ToList();
        if (ready.Count == 0)
        {
            Status.Text = "📱 None of " + (blocks.Count == 1 ? "that" : $"those {blocks.Count}") +
                " has a file to send — the phone takes pictures, PDFs, songs, videos and documents.";
            return;
        }
        var outbox = ReadPhoneOutbox();
        // All blocks queued by one press share this FileTime stamp as their posted value.
        long stamp = DateTime.UtcNow.ToFileTimeUtc();
        int added = 0;
        foreach (var b in ready)
            if (!outbox.Any(x => x.Id == b.Id)) { outbox.Add((b.Id, stamp)); added++; }
        WritePhoneOutbox(outbox);
        // Ticks are cleared even when nothing new was queued.
        ClearTicksQuietly();
        Log.Write($"[phone-out] 📱 {added} block(s) queued for the phone " +
            $"[{string.Join(",", ready.Select(f => f.Id))}] ({outbox.Count} waiting)" +
            (without.Count > 0 ? $"; {without.Count} skipped — no file" : ""));
        string tail = without.Count == 0 ? ""
            : without.Count == 1 ? $" \"{Trunc(without[0].Title, 40)}\" stays here — it has no file."
            : $" {without.Count} stay here — no file (links, notes, text).";
        Status.Text = (added == 0
            ? "📱 Already waiting for your phone."
            : $"📱 {added} on the way to your phone — they land in ZalveMex there the next time it checks in (within a couple of minutes while it's on).")
            + tail;
    }
    /// <summary>
    /// Text command: "list" returns the outbox JSON, "clear" empties it, anything else is ids split
    /// on commas or spaces. Example: "12, x 40" queues 12 and 40, since "x" parses to 0 and is
    /// dropped.
    /// </summary>
    private string PhoneOutDev(string args)
    {
        args = args.Trim();
        if (args.Equals("list", StringComparison.OrdinalIgnoreCase)) return PhoneOutboxJson();
        if (args.Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
            WritePhoneOutbox(new());
            return "outbox cleared";
        }
        var ids = args.Split(new[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
                      .Select(s => long.TryParse(s, out long v) ? v : 0).Where(v => v > 0).ToList();
        var outbox = ReadPhoneOutbox();
        long stamp = DateTime.UtcNow.ToFileTimeUtc();
        var ok = new System.Collections.Generic.List<long>(); var skip = new System.Collections.Generic.List<long>();
        foreach (long id in ids)
        {
            var b = _store.GetBlock(id);
            // Missing blocks and blocks without a file both land in the "no file" list.
            if (b != null && PhoneFileOf(b).Path != null)
            {
                // Ids already waiting are still reported as queued but keep their original stamp.
                if (!outbox.Any(x => x.Id == id)) outbox.Add((id, stamp));
                ok.Add(id);
            }
            else skip.Add(id);
        }
        WritePhoneOutbox(outbox);
        return $"queued [{string.Join(",", ok)}]" + (skip.Count > 0 ? $" · no file [{string.Join(",", skip)}]" : "") + $" · {outbox.Count} waiting";
    }
    /// <summary>
    /// Builds the JSON the phone reads; entries whose block is gone or has no file are left out and
    /// the outbox is rewritten, so listing also prunes the queue.
    /// </summary>
    internal string PhoneOutboxJson()
    {
        var outbox = ReadPhoneOutbox();
        var items = new List<object>();
        var live = new List<(long, long)>();
        foreach (var (id, posted) in outbox)
        {
            var b = _store.GetBlock(id);
            if (b == null) continue;
            var file = PhoneFileOf(b);
            if (file.Path == null) continue;
            live.Add((id, posted));
            // Screenshots get a name from the block title cut to 60 characters and made file-safe,
            // plus an image extension; other files keep their own name.
            string name = file.Encrypted
                ? SafeFileName(Trunc(b.Title, 60)) + ImageExt(file.Path)
                : Path.GetFileName(file.Path);
            long sz = 0;
            // Size stays 0 when the file cannot be read.
            try { sz = new FileInfo(file.Path).Length; } catch { }
            items.Add(new { id = id, title = b.Title, name = name,
                kind = file.Encrypted ? "image" : KindOfFile(file.Path), size = sz, posted = posted });
        }
        if (live.Count != outbox.Count) WritePhoneOutbox(live);
        return System.Text.Json.JsonSerializer.Serialize(new { ok = true, items });
    }
    /// <summary>
    /// Serves a file only for ids still in the outbox, otherwise (null, false, ""); the name
    /// follows the same rule as the listing.
    /// </summary>
    internal (string? Path, bool Encrypted, string Name) PhoneOutboxFileInfo(long id)
    {
        if (!ReadPhoneOutbox().Any(x => x.Id == id)) return (null, false, "");
        var b = _store.GetBlock(id);
        if (b == null) return (null, false, "");
        var file = PhoneFileOf(b);
        if (file.Path == null) return (null, false, "");
        return (file.Path, file.Encrypted,
            file.Encrypted ? SafeFileName(Trunc(b.Title, 60)) + ImageExt(file.Path) : Path.GetFileName(file.Path));
    }
    /// <summary>
    /// Any read or decrypt error is logged with the file name alone and yields null.
    /// </summary>
    internal static byte[]? PhoneOutboxBytes(string path, bool encrypted)
    {
        try { return encrypted ? ShotCrypto.DecryptFile(path) : File.ReadAllBytes(path); }
        catch (Exception e) { Log.Write("[phone-out] read " + Path.GetFileName(path) + ": " + e.Message); return null; }
    }
    /// <summary>
    /// Expects a body like {"ids":[3,9]}; non-integer elements are skipped, a body without "ids"
    /// removes nothing, and bad JSON or a non-array "ids" returns the bad json reply.
    /// </summary>
    internal string PhoneOutboxAck(string body)
    {
        var got = new System.Collections.Generic.HashSet<long>();
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("ids", out var arr))
                foreach (var el in arr.EnumerateArray())
                    if (el.TryGetInt64(out long v)) got.Add(v);
        }
        catch { return "{\"ok\":false,\"error\":\"bad json\"}"; }
        var outbox = ReadPhoneOutbox();
        int before = outbox.Count;
        outbox.RemoveAll(x => got.Contains(x.Id));
        WritePhoneOutbox(outbox);
        // Counts only acknowledged ids that were actually waiting, so unknown ids do not inflate
        // the landed count.
        int landed = before - outbox.Count;
        if (landed > 0)
        {
            Log.Write($"[phone-out] ✓ {landed} landed on the phone " +
                $"[{string.Join(",", got)}] ({outbox.Count} still waiting)");
            // The status line is set through the dispatcher so the change runs on the window's
            // thread.
            Dispatcher.BeginInvoke(() => Status.Text =
                $"📱 {landed} landed on your phone ✓ — in ZalveMex there, under \"From your PC\"." +
                (outbox.Count > 0 ? $" {outbox.Count} still on the way." : ""));
        }
        return System.Text.Json.JsonSerializer.Serialize(new { ok = true, landed, left = outbox.Count });
    }

    /// <summary>
    /// Keeps a known image extension in lower case and turns anything else into ".png"; ".JPG"
    /// gives ".jpg", ".bin" gives ".png".
    /// </summary>
    private static string ImageExt(string shotPath)
    {
        string x = Path.GetExtension(shotPath).ToLowerInvariant();
        return x is ".jpg" or ".jpeg" or ".png" or ".webp" ? x : ".png";
    }
    /// <summary>
    /// The extension is lower-cased first, so matching ignores case; anything unlisted is "file".
    /// </summary>
    private static string KindOfFile(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".webp" or ".heic" => "image",
            ".mp4" or ".mov" or ".mkv" or ".avi" or ".m4v" or ".webm" => "video",
            ".mp3" or ".wma" or ".m4a" or ".wav" or ".aac" or ".ogg" or ".flac" => "audio",
            ".pdf" => "pdf",
            _ => "file"
        };
    /// <summary>
    /// Invalid file-name characters become '_', then the result is trimmed of spaces and trailing
    /// dots or ellipses; an empty result becomes "picture".
    /// </summary>
    private static string SafeFileName(string s)
    {
        var bad = Path.GetInvalidFileNameChars().ToHashSet();
        var t = new string(s.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', '…');
        return t.Length == 0 ? "picture" : t;
    }
    /// <summary>
    /// Handles the phone's debug request; missing or wrongly typed port, ip, minutes and report
    /// fields keep their defaults of 0 or "".
    /// </summary>
    internal string PhoneDebug(string body, string from)
    {
        int port = 0; string ip = "";
        int minutes = 0; string report = "";
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("port", out var pProp) && pProp.TryGetInt32(out int pn)) port = pn;
            if (root.TryGetProperty("ip", out var ipProp) && ipProp.ValueKind == System.Text.Json.JsonValueKind.String)
                ip = ipProp.GetString() ?? "";
            if (root.TryGetProperty("minutes", out var mProp) && mProp.TryGetInt32(out int mn)) minutes = mn;
            if (root.TryGetProperty("report", out var rProp) && rProp.ValueKind == System.Text.Json.JsonValueKind.String)
                report = rProp.GetString() ?? "";
        }
        catch { return "{\"ok\":false,\"error\":\"bad json\"}"; }
        // The reported ip and the sender address are normalized through IPAddress, and unparseable
        // ones become empty.
        if (ip.Length > 0) ip = IPAddress.TryParse(ip, out var ipAddr) ? ipAddr.ToString() : "";
        string peer = IPAddress.TryParse(from, out var fromAddr) ? fromAddr.ToString() : "";
        // A sender address starting with "100." wins, then the phone's reported ip, then the
        // sender address.
        string target = peer.StartsWith("100.") ? peer : ip.Length > 0 ? ip : peer;
        string savedReport = "";
        try
        {
            string dir = Path.Combine(_store.DataDir, "phone-debug");
            Directory.CreateDirectory(dir);
            savedReport = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            File.WriteAllText(savedReport, $"Let Claude in — {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                $"from {from} · phone Wi-Fi {ip} · adb port {port} · open {minutes} min\n" +
                $"adb connect {target}:{port}\n\n{report}");
        }
        catch (Exception ex) { Log.Write("[phone-debug] report: " + ex.Message); }
        Log.Write($"[phone-debug] 🛠 the phone asked to let Claude in — adb {target}:{(port > 0 ? port.ToString() : "?")} for {minutes} min · report {savedReport}");
        // Connecting is tried only with a positive port and a non-empty target, and the grant only
        // after a successful connect.
        bool connected = port > 0 && target.Length > 0 && ConnectAdb(target, port, ip);
        bool granted = connected && GrantSecureSettings(target, port);
        Dispatcher.BeginInvoke(() => Status.Text = connected
            ? "🛠 Your phone let Claude in" + (minutes > 0 ? $" for {minutes} minutes" : "") +
              " — adb is connected over Tailscale."
            : port > 0
                ? "🛠 Your phone asked to let Claude in — this PC isn't paired with it yet; the phone pairs next."
                : "🛠 Your phone sent its diagnostics — Wireless debugging's port wasn't found, so adb can't connect yet.");
        return System.Text.Json.JsonSerializer.Serialize(new { ok = true, target, port, connected, granted, saved = savedReport.Length > 0 });
    }
    /// <summary>
    /// Handles the phone's pairing request: the code must be exactly six digits and pairPort
    /// positive, otherwise the reply is "no code".
    /// </summary>
    internal string PhoneDebugPair(string body, string from)
    {
        string ip = ""; string code = ""; string report = "";
        int pairPort = 0, connectPort = 0;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("ip", out var ipProp) && ipProp.ValueKind == System.Text.Json.JsonValueKind.String) ip = ipProp.GetString() ?? "";
            if (root.TryGetProperty("code", out var cProp) && cProp.ValueKind == System.Text.Json.JsonValueKind.String) code = cProp.GetString() ?? "";
            if (root.TryGetProperty("pairPort", out var prProp) && prProp.TryGetInt32(out int prNum)) pairPort = prNum;
            if (root.TryGetProperty("connectPort", out var crProp) && crProp.TryGetInt32(out int crNum)) connectPort = crNum;
            if (root.TryGetProperty("report", out var rProp) && rProp.ValueKind == System.Text.Json.JsonValueKind.String) report = rProp.GetString() ?? "";
        }
        catch { return "{\"ok\":false,\"error\":\"bad json\"}"; }
        if (code.Length != 6 || !code.All(char.IsDigit) || pairPort <= 0) return "{\"ok\":false,\"error\":\"no code\"}";
        if (ip.Length > 0) ip = IPAddress.TryParse(ip, out var ipAddr) ? ipAddr.ToString() : "";
        string peer = IPAddress.TryParse(from, out var fromAddr) ? fromAddr.ToString() : "";
        // Only a sender address starting with "100." becomes a second host to try.
        string ts = peer.StartsWith("100.") ? peer : "";
        try
        {
            string dir = Path.Combine(_store.DataDir, "phone-debug");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-pair.txt"),
                $"Let Claude in — PAIRING {DateTime.Now:yyyy-MM-dd HH:mm:ss}\nfrom {from} · pairing {ip}:{pairPort} · connect port {connectPort}\n\n{report}");
        }
        catch { }
        bool paired = false;
        // Tries pairing on the reported ip, then that second host, skipping empty and repeated
        // hosts, and stops at the first output containing "Successfully paired".
        foreach (var t in new[] { ip, ts }.Where(h => h.Length > 0).Distinct())
            if (paired = RunAdb($"pair {t}:{pairPort} {code}", out var po) && po.Contains("Successfully paired", StringComparison.OrdinalIgnoreCase)) break;
        bool connected = false; string via = "";
        // Connecting needs a successful pairing and a positive connect port, tries the hosts in
        // the reverse order and records the one that worked in via.
        if (paired && connectPort > 0)
            foreach (var t in new[] { ts, ip }.Where(h => h.Length > 0).Distinct())
                if (connected = ConnectAdb(t, connectPort, ip)) { via = t; break; }
        bool granted = connected && GrantSecureSettings(via, connectPort);
        Log.Write($"[phone-debug] 🛠 pairing with {ip}:{pairPort} (code read off the phone's screen) → paired {paired} · connected {connected}" + (via.Length > 0 ? $" at {via}:{connectPort}" : "") + $" · grant {granted}");
        Dispatcher.BeginInvoke(() => Status.Text = connected
            ? "🛠 Your phone is paired with this PC and Claude is connected — from now on its 🛠 Let Claude in needs one press."
            : paired
                ? "🛠 Paired with your phone — but adb couldn't connect yet; press 🛠 Let Claude in again."
                : "🛠 Your phone sent its pairing code, but pairing didn't take — keep the phone's pairing window open and press again.");
        return System.Text.Json.JsonSerializer.Serialize(new { ok = true, paired, connected, granted });
    }
    /// <summary>
    /// Returns the first existing adb.exe of the two SDK locations, or null when neither exists.
    /// </summary>
    private static string? AdbPath()
    {
        return new[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Android", "android-sdk", "platform-tools", "adb.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk", "platform-tools", "adb.exe"),
        }.FirstOrDefault(File.Exists);
    }}
