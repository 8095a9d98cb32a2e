using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Recall;

/// <summary>
/// "Ask my blocks" - the headline feature. qwen3:8b reads the user's own saved
/// blocks and answers in plain English with citations. Fully local via Ollama,
/// no API key, nothing leaves the machine. Degrades gracefully: when Ollama
/// isn't running, the capability simply disappears and FTS search still works.
/// </summary>
public static class AskEngine
{
    public const string Model = "qwen3:8b";
    private const string FastModel = "qwen3:4b";
    public const string VisionModel = "gemma3:4b";
    private const string Api = "http://127.0.0.1:11434";
    private const string FastVisionModel = "moondream";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    // Quick presence check with a short timeout so the UI can state the truth.
    private static readonly HttpClient ProbeHttp = new() { Timeout = TimeSpan.FromSeconds(3) };
    private static DateTime _lastStartAttempt = DateTime.MinValue;
    private static bool? _available;
    private static string? _planModel;   // qwen3:4b when installed
    private static bool _visionReady;
    private static DateTime _probedAt;

    // When set, background helpers request more cores than the usual budget.
    public static volatile bool FullThrottle;

    // If vision keeps timing out under full throttle, drop back to HalfThreads
    // for the rest of the session.
    private static int _fullThrottleTimeouts;
    private static bool _fullThrottleDemoted;
    /// <summary>
    /// Leaves 4 logical cores to the user with a floor of 2, e.g. 16 cores give 12 threads and 4
    /// cores give 2.
    /// </summary>
    private static int TurboThreads => Math.Max(2, Environment.ProcessorCount - 4);
    /// <summary>
    /// Falls back to HalfThreads once full throttle has been demoted, even while FullThrottle stays
    /// set.
    /// </summary>
    private static int BgThreads => FullThrottle && !_fullThrottleDemoted ? TurboThreads : HalfThreads;
    private static void NoteVisionTimeout()
    {
        if (!FullThrottle || _fullThrottleDemoted) return;
        // Two timeouts under full throttle demote it for the rest of the session; nothing in this
        // class resets the flag.
        if (++_fullThrottleTimeouts >= 2)
        {
            _fullThrottleDemoted = true;
            Log.Write($"[vision] full-throttle timed out twice — demoting to {HalfThreads} threads for this session");
        }
    }

    // Background work ONLY (digests, vision, chain naming). A quarter of the
    // logical cores, clamped to 2-4, so the user keeps the rest.
    // The interactive Ask chat never passes this option and keeps full speed.
    private static readonly int HalfThreads = Math.Clamp(Environment.ProcessorCount / 4, 2, 4);

    public static bool VisionReady => _visionReady;

    // Vision model for library work: moondream when installed, else gemma3:4b.
    private static bool _fastVision;
    public static string LibVisionModel => _fastVision ? FastVisionModel : VisionModel;
    public static string PlanModel => _planModel ?? Model;

    public static async Task<bool> AvailableAsync()
    {
        // The cached result is used for 2 minutes; after that the server is probed again, and a
        // failed probe may trigger one auto-start attempt.
        if (_available.HasValue && (DateTime.UtcNow - _probedAt).TotalMinutes < 2)
            return _available.Value;
        var ok = await ProbeAsync();
        // Cold boot: the user turned Recall on, so bring the engine up too.
        if (!ok && await TryStartOllamaAsync()) ok = await ProbeAsync();
        // The timestamp is set after the probe even when it failed, so a "not available" result is
        // also cached for 2 minutes.
        _probedAt = DateTime.UtcNow;
        return ok;
    }

    // Reads the installed tags: any qwen3 makes Ask available, qwen3:4b becomes
    // the planner, gemma3 enables vision and moondream the fast library eye.
    private static async Task<bool> ProbeAsync()
    {
        try
        {
            var tags = await ProbeHttp.GetStringAsync($"{Api}/api/tags");
            // A plain substring test: any tag containing "qwen3" counts, whatever its size.
            _available = tags.Contains("qwen3", StringComparison.OrdinalIgnoreCase);
            // With no qwen3:4b installed, PlanModel falls back to the 8b model.
            _planModel = tags.Contains(FastModel, StringComparison.OrdinalIgnoreCase) ? FastModel : null;
            _visionReady = tags.Contains("gemma3", StringComparison.OrdinalIgnoreCase);
            _fastVision = tags.Contains(FastVisionModel, StringComparison.OrdinalIgnoreCase);
        }
        catch { _available = false; }
        return _available.Value;
    }

    /// <summary>Lower a local Ollama client to BelowNormal priority. Every model request funnels
    /// through that one process, so this is a single point of control for how hard local AI
    /// work can compete with the user's own applications.</summary>
    public static void TameServer()
    {
        foreach (var p in Process.GetProcessesByName("ollama"))
        {
            try
            {
                // The priority is only set when it differs, so repeated calls don't write the log
                // line again.
                if (p.PriorityClass != ProcessPriorityClass.BelowNormal)
                {
                    p.PriorityClass = ProcessPriorityClass.BelowNormal;
                    Log.Write($"Ollama pid {p.Id} → BelowNormal (the UI always wins a contended core).");
                }
            }
            catch { /* already exited or access denied - either way nothing to do */ }
            finally { try { p.Dispose(); } catch { } }
        }
    }

    /// <summary>Unloads every model Ollama currently holds in memory. /api/generate with no
    /// prompt and keep_alive 0 is the documented "unload now" - only what is actually loaded
    /// gets sent, so a user with no Ollama at all costs one GET and nothing else.</summary>
    public static async Task UnloadAsync()
    {
        try
        {
            var ps = await ProbeHttp.GetStringAsync($"{Api}/api/ps");
            using var doc = JsonDocument.Parse(ps);
            if (!doc.RootElement.TryGetProperty("models", out var models)) return;
            int freedMb = 0;
            var names = new List<string>();
            foreach (var m in models.EnumerateArray())
            {
                var name = m.GetProperty("model").GetString();
                if (string.IsNullOrEmpty(name)) continue;
                names.Add(name);
                // Sizes are summed in bytes and converted to whole megabytes per model, e.g.
                // 5,368,709,120 bytes adds 5,120 MB.
                if (m.TryGetProperty("size", out var size)) freedMb += (int)(size.GetInt64() / 1048576);
                // An empty prompt with keep_alive 0 makes Ollama drop the model from memory
                // without generating anything.
                var body = JsonSerializer.Serialize(new { model = name, keep_alive = 0, prompt = "" });
                // The unload posts run one at a time; a failure on any model jumps to the catch
                // and skips the ones after it.
                await Http.PostAsync($"{Api}/api/generate",
                    new StringContent(body, Encoding.UTF8, "application/json"));
            }
            if (names.Count > 0)
                Log.Write($"[ollama] unloaded {string.Join(", ", names)} — {freedMb} MB back to the machine");
        }
        catch { /* nothing listening, or no /api/ps route - already as low as it gets */ }
    }

    private static async Task<bool> TryStartOllamaAsync()
    {
        // Throttle: if ollama.exe dies or won't start, AvailableAsync would
        // otherwise respawn it on every status poll. Once per 30s is plenty.
        if ((DateTime.UtcNow - _lastStartAttempt).TotalSeconds < 30) return false;
        // The attempt is stamped before it runs, so even a failed start counts toward the
        // 30-second throttle.
        _lastStartAttempt = DateTime.UtcNow;
        try
        {
            // Already running but not answering yet: never start a second
            // `ollama serve`, just give the running one a moment.
            if (Process.GetProcessesByName("ollama").Length > 0)
            {
                // Returns true so the caller probes once more after the pause.
                await Task.Delay(TimeSpan.FromMilliseconds(1500));
                return true;
            }
        }
        catch { }
        try
        {
            // No window, no console: an unattended boot-start.
            Process.Start(new ProcessStartInfo("ollama", "serve")
            {
                CreateNoWindow = true, UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            });
            Log.Write("Ollama not answering — ZalveMex started it (ollama serve).");
            // Gives the new server 2.5 seconds to bind its port before the caller probes again.
            await Task.Delay(TimeSpan.FromMilliseconds(2500));
            return true;
        }
        catch (Exception ex)
        {
            // Process.Start throws when the executable can't be found, which lands here.
            Log.Write("Ollama auto-start failed (not installed / not on PATH): " + ex.Message);
            return false;
        }
    }

    /// <summary>Prefetch the planner into RAM the moment a human looks at Ask, so the
    /// first real question doesn't pay a cold model load on top of the plan's own time.</summary>
    public static async Task WarmPlannerAsync()
    {
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                model = PlanModel,
                stream = false,
                think = false,
                keep_alive = "5m",
                options = new { num_predict = 1 },
                messages = new object[] { new { role = "user", content = "hi" } }
            });
            await Http.PostAsync($"{Api}/api/chat",
                new StringContent(body, Encoding.UTF8, "application/json"));
        }
        catch { /* best-effort prefetch */ }
    }

    public sealed record AskResult(string Answer, List<long> CitedIds, double Seconds);

    /// <summary>
    /// Asks qwen3:8b a question against the given blocks, streaming the reply.
    /// context: (Block, chainTitle, passage) - passage is the question-specific
    /// text when one exists, else the first 350 characters of the block's OCR.
    /// onDelta receives the answer so far with citations hidden. Only citations
    /// of blocks that were actually sent are returned.
    /// </summary>
    public static async Task<AskResult> AskAsync(
        string question, IReadOnlyList<(Block Block, string Chain, string? Passage)> context,
        Action<string>? onDelta = null)
    {
        var sb = new StringBuilder();
        foreach (var (b, chain, passage) in context)
        {
            // A question-specific passage wins; otherwise the OCR text is cut to 350 characters,
            // e.g. 1,200 characters become the first 350.
            var text = !string.IsNullOrWhiteSpace(passage) ? passage
                       : b.OcrText.Length > 350 ? b.OcrText[..350] : b.OcrText;
            var chainPart = string.IsNullOrWhiteSpace(chain) ? "" : $", in chain \"{chain}\"";
            sb.AppendLine($"[block {b.Id}] {b.Title} (saved {b.CreatedUtc:yyyy-MM-dd}{chainPart})");
            sb.AppendLine(text).AppendLine();
        }

        const string system = "You answer questions using ONLY the user's memory blocks provided. " +
                              "Answer in 1-3 plain, direct sentences. Cite the blocks you used like [block 123]. " +
                              "If the blocks don't contain the answer, say so plainly - never invent anything.";

        var body = new
        {
            model = Model,
            stream = true,
            think = false,       // direct answers - skips the multi-second chain-of-thought
            keep_alive = "30m",
            options = new { temperature = 0.2, num_predict = 220 },
            messages = new object[]
            {
                new { role = "system", content = system },
                new { role = "user", content = "MEMORY BLOCKS:\n" + sb + "\nQUESTION: " + question }
            }
        };
        var json = JsonSerializer.Serialize(body);
        var sw = Stopwatch.StartNew();
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{Api}/api/chat")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        // ResponseHeadersRead returns as soon as headers arrive so chunks can be read while the
        // model is still generating; the 5-minute client timeout still bounds the whole call.
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        var raw = new StringBuilder();
        using (var stream = await resp.Content.ReadAsStreamAsync())
        using (var reader = new StreamReader(stream))
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Each non-empty line of the stream is one standalone JSON object; a line that
                // fails to parse throws out of AskAsync, which has no catch of its own.
                using var chunk = JsonDocument.Parse(line);
                if (chunk.RootElement.TryGetProperty("message", out var msg) &&
                    msg.TryGetProperty("content", out var content) &&
                    content.GetString() is { Length: > 0 } piece)
                {
                    raw.Append(piece);
                    if (onDelta != null)
                    {
                        // The think-strip also eats an unclosed "<think>" to the end, so reasoning
                        // text being streamed never reaches onDelta even before its closing tag
                        // arrives.
                        var shown = Regex.Replace(raw.ToString(), @"<think>.*?(</think>|$)", "", RegexOptions.Singleline);
                        // Hide a citation still being typed at the end, then every complete one.
                        shown = Regex.Replace(shown, @"\s*\[(?:b(?:l(?:o(?:c(?:k)?)?)?)?)?(?: ?\d*\]?)?$", "");
                        shown = Regex.Replace(shown, @"\s*\[block \d+\]", "");
                        onDelta(shown.TrimStart());
                    }
                }
                // Stops at the first chunk with done:true rather than waiting for the server to
                // close the stream.
                if (chunk.RootElement.TryGetProperty("done", out var done) && done.GetBoolean()) break;
            }
        }
        sw.Stop();
        // The final answer keeps its citations until after they are parsed; only the returned text
        // has them removed.
        var answer = Regex.Replace(raw.ToString(), @"<think>.*?(</think>|$)", "", RegexOptions.Singleline).Trim();
        // Only ids of blocks that were actually in the context survive, so a block number the
        // model invents is dropped rather than shown as a citation.
        var cited = Regex.Matches(answer, @"\[block (\d+)\]")
            .Select(m => long.Parse(m.Groups[1].Value))
            .Distinct()
            .Where(id => context.Any(c => c.Block.Id == id))
            .ToList();
        return new AskResult(Regex.Replace(answer, @"\s*\[block \d+\]", "").Trim(), cited, sw.Elapsed.TotalSeconds);
    }

    /// <summary>The planner's classification of a request and its extracted criteria.</summary>
    public sealed record AskPlan(string Action, string[] Kinds, int MinMb, string[] NameTerms,
                                 string[] TopicTerms, string? ChainTitle, string? Reply,
                                 string[]? Options = null);

    /// <summary>
    /// The brain's first move on any question (or spoken command): classify it, and for
    /// build_chain extract the criteria - kinds, size floor, filename hints and topic words.
    /// Returns null when Ollama is unreachable or the reply isn't usable, so the caller
    /// falls back to the deterministic path.
    /// </summary>
    public static async Task<AskPlan?> PlanAsync(string question)
    {
        var body = new
        {
            model = PlanModel,
            stream = false,
            think = false,               // a classifier doesn't need reasoning text
            format = "json",             // forces a well-formed JSON reply
            keep_alive = "30m",
            options = new { temperature = 0.0, num_predict = 400 },
            messages = new object[]
            {
                new { role = "system", content =
                    "/no_think You are the query planner for RECALL, a personal-memory app. " +
                    "The machine has: (1) BLOCKS: captured memories (screenshots, files, notes) organized into named CHAINS; " +
                    "(2) a DISK INDEX of every file, with kind (video, audio, photo, document, spreadsheet, text, other) and size. " +
                    "Classify the user's request and reply with ONLY this JSON, nothing else: " +
                    "{\"action\":\"answer|build_chain|general|clarify\",\"kinds\":[],\"min_mb\":0,\"name_terms\":[],\"topic_terms\":[],\"chain_title\":\"\",\"reply\":\"\",\"options\":[]} " +
                    "Rules: action=build_chain when they want a collection/chain created, every X gathered, or a LISTING of their files: " +
                    "'list my movies', 'show me all my photos', 'find all my music' are ALL build_chain. " +
                    "action=answer when they ask a question about their own saved stuff ('what did I pay for groceries'). " +
                    "CRITICAL: computing/summarizing over an EXISTING chain is answer, NEVER build_chain — 'add up my receipt totals from the chain Grocery Costs', " +
                    "'summarize chain X', 'total my costs and put it in a block' all mean answer: they want a RESULT written, not files gathered. " +
                    "Referring to an existing chain as a SOURCE ('from the chain X', 'in my X chain') means answer; 'make/build/create a chain of…' is always build_chain. " +
                    "action=general for greetings, chat, or world knowledge unrelated to their files — " +
                    "and for general, put your short friendly answer directly in reply. " +
                    "action=clarify RARELY: ONLY when the request has two very different readings and picking wrong would waste the user's time — " +
                    "put ONE short question in reply and 2-4 short rephrasings of the possible meanings in options (each a complete, ready-to-run request). " +
                    "A clear request is NEVER clarified. " +
                    "movies/films → kinds [video], min_mb 200. music/songs → [audio]. photos → [photo]. " +
                    "name_terms = words expected in FILENAMES. topic_terms = the meaningful subject words for searching their memories. " +
                    "chain_title = a short pretty title with a fitting emoji when building."
                },
                new { role = "user", content = question }
            }
        };

        try
        {
            var resp = await Http.PostAsync($"{Api}/api/chat",
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode)
            {
                Log.Write($"PlanAsync: HTTP {(int)resp.StatusCode}");
                return null;
            }
            using var raw = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var text = raw.RootElement.GetProperty("message").GetProperty("content").GetString() ?? "";
            text = Regex.Replace(text, @"<think>.*?(</think>|$)", "", RegexOptions.Singleline);
            // Takes the text from the first "{" to the last "}", so prose the model wraps around
            // the JSON is cut away before parsing.
            var start = text.IndexOf('{');
            var end = text.LastIndexOf('}');
            // end <= start also catches a stray "}" that comes before the first "{".
            if (start < 0 || end <= start)
            {
                Log.Write("PlanAsync: no JSON in output — head: " + (text.Length > 160 ? text[..160] : text).Replace('\n', ' '));
                return null;
            }
            using var doc = JsonDocument.Parse(text[start..(end + 1)]);
            var r = doc.RootElement;
            // Returns null, not an empty array, when a key is missing or isn't an array, so
            // AskPlan's array fields can be null and callers must check.
            string[] Arr(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)
                    .Where(x => x.Length > 0).ToArray()
                : null!;
            return new AskPlan(
                r.TryGetProperty("action", out var a) ? a.GetString()?.ToLowerInvariant() ?? "answer" : "answer",
                Arr("kinds"),
                r.TryGetProperty("min_mb", out var m) && m.TryGetInt32(out var mb) ? mb : 0,
                Arr("name_terms"),
                Arr("topic_terms"),
                r.TryGetProperty("chain_title", out var t) ? t.GetString() : null,
                r.TryGetProperty("reply", out var rep) ? rep.GetString() : null,
                Arr("options"));
        }
        catch (Exception ex)
        {
            Log.Write("PlanAsync: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Describes an image (QR crop, thumbnail) with a local vision model -
    /// gemma3:4b unless another model is named. Gives up after 180 seconds.
    /// Null when unavailable or the reply is unusable. Caller owns caching.
    /// </summary>
    public static async Task<string?> SeeAsync(byte[] imageBytes, string? model = null)
    {
        // Keep the user's Ollama at low priority before handing it work.
        TameServer();
        var eye = model ?? VisionModel;
        // moondream gets a bare prompt; the longer instruction is for the larger models.
        var fast = eye.StartsWith(FastVisionModel, StringComparison.OrdinalIgnoreCase);
        var body = JsonSerializer.Serialize(new
        {
            model = eye,
            stream = false,
            keep_alive = "5m",
            options = new { temperature = 0.1, num_predict = fast ? 72 : 68, num_thread = BgThreads },
            messages = new object[]
            {
                new
                {
                    role = "user",
                    content = fast
                        ? "Describe this image."
                        : "Describe this image in 1-2 factual lines for a search index. If it shows a document, letter, form, or sign, " +
                          "QUOTE its largest printed headings and key labels word-for-word first, then describe. " +
                          "Otherwise: what it shows, any people, objects, places, brands, text, or amounts. No preamble.",
                    images = new[] { Convert.ToBase64String(imageBytes) }
                }
            }
        });
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(180));
            var resp = await Http.PostAsync($"{Api}/api/chat",
                new StringContent(body, Encoding.UTF8, "application/json"), cts.Token);
            if (!resp.IsSuccessStatusCode)
            {
                Log.Write($"SeeAsync: HTTP {(int)resp.StatusCode} from {eye}");
                return null;
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(cts.Token));
            var text = (doc.RootElement.GetProperty("message").GetProperty("content").GetString() ?? "")
                .Trim().Replace('\n', ' ');
            // Strip model chatter in front of the line ("Here's a 1-sentence description of the image:")
            // before the 260 cap so the cap sees the description itself.
            text = Regex.Replace(text, @"^\s*here'?s?(\s+is)?\b[^:]{0,80}:\s*", "", RegexOptions.IgnoreCase).Trim();
            if (text.Length == 0)
            {
                Log.Write("SeeAsync: EMPTY caption from " + eye + " (instant EOS)");
                return null;
            }
            // Capped at 260 characters after the lead-in is removed.
            return (text.Length > 260 ? text[..260] : text);
        }
        catch (OperationCanceledException)
        {
            // Only timeouts count toward demoting full throttle; HTTP errors and parse failures
            // don't.
            NoteVisionTimeout();
            Log.Write("SeeAsync: TIMEOUT (180s) from " + eye + " — skipped");
            return null;
        }
        catch (Exception ex)
        {
            Log.Write("SeeAsync: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads the grand total printed on a receipt/bill image with gemma3:4b.
    /// Returns the first amount with two decimals in the reply (comma turned
    /// into a dot), or null when none is found, the call fails or it takes
    /// longer than 180 seconds.
    /// </summary>
    public static async Task<string?> ReadTotalAsync(byte[] imageBytes)
    {
        var body = JsonSerializer.Serialize(new
        {
            model = VisionModel,
            stream = false,
            keep_alive = "5m",
            options = new { temperature = 0.0, num_predict = 24, num_thread = BgThreads },
            messages = new object[]
            {
                new
                {
                    role = "user",
                    content = "This is a photo of a receipt, bill, or invoice. Find the final grand TOTAL charged. " +
                              "Reply with ONLY the amount as digits, like: 175.84 — If this is NOT a store receipt with one grand total " +
                              "(a bank deposit slip, a statement, a screen), reply exactly: NONE",
                    images = new[] { Convert.ToBase64String(imageBytes) }
                }
            }
        });
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(180));
            var resp = await Http.PostAsync($"{Api}/api/chat",
                new StringContent(body, Encoding.UTF8, "application/json"), cts.Token);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(cts.Token));
            var text = doc.RootElement.GetProperty("message").GetProperty("content").GetString() ?? "";
            // Takes the first amount with 1-6 digits and exactly two decimals, e.g. "Total:
            // 1,234.56" yields "234.56" because the thousands comma breaks the run, and "12,50"
            // becomes "12.50". A "NONE" reply has no match and returns null.
            var m = Regex.Match(text, @"\d{1,6}[.,]\d{2}(?!\d)");
            return m.Success ? m.Value.Replace(',', '.') : null;
        }
        catch (OperationCanceledException)
        {
            Log.Write("ReadTotalAsync: TIMEOUT (180s) — skipped");
            return null;
        }
        catch (Exception ex)
        {
            Log.Write("ReadTotalAsync: " + ex.Message);
            return null;
        }
    }

    /// <summary>General world-knowledge answer for clearly non-personal questions.
    /// Plain flowing prose, short - no citations.</summary>
    public static async Task<string?> AskGeneralAsync(string question)
    {
        var body = new
        {
            model = PlanModel, stream = false, think = false, keep_alive = "30m",
            options = new { temperature = 0.3, num_predict = 220 },
            messages = new object[]
            {
                new { role = "system", content = "Answer briefly and plainly in a few sentences." },
                new { role = "user", content = question }
            }
        };
        try
        {
            var resp = await Http.PostAsync($"{Api}/api/chat",
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var t = doc.RootElement.GetProperty("message").GetProperty("content").GetString() ?? "";
            // Unlike PlanAsync, this pattern only removes a closed think block; an unclosed
            // "<think>" is left in the text.
            return Regex.Replace(t, @"<think>.*?</think>", "", RegexOptions.Singleline).Trim();
        }
        catch { return null; }
    }

    /// <summary>Free-form chat without citations, with think disabled so the answer isn't
    /// buried in a chain of thought. Used for drafting chain summaries and similar
    /// generated reports.</summary>
    public static async Task<string?> ChatAsync(string system, string user, int maxTokens = 700,
        bool fast = true, double temperature = 0.3, string? model = null)
    {
        var body = new
        {
            model = model ?? (fast ? FastModel : Model), stream = false, think = false,
            keep_alive = "10m",
            options = new { temperature, num_predict = maxTokens },
            messages = new object[] { new { role = "system", content = system }, new { role = "user", content = user } }
        };
        try
        {
            var resp = await Http.PostAsync($"{Api}/api/chat",
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var text = doc.RootElement.GetProperty("message").GetProperty("content").GetString() ?? "";
            return Regex.Replace(text, @"<think>.*?</think>", "", RegexOptions.Singleline).Trim();
        }
        catch { return null; }
    }

    /// <summary>
    /// Second-level compression: writes a short retrievable DIGEST of a block.
    /// One factual line, capped at 180 characters, no citations. Null on an
    /// HTTP error or an empty reply.
    /// </summary>
    public static async Task<string?> DigestAsync(string title, string? chain, string ocr)
    {
        var body = new
        {
            model = Model, stream = false, think = false, keep_alive = "5m",
            options = new { temperature = 0.1, num_predict = 60, num_thread = BgThreads },
            messages = new object[]
            {
                new { role = "system", content = "Write ONE factual line (max 140 characters) describing this saved item for an index. Include concrete facts: names, amounts, dates, what it IS. No preamble, no quotes, just the line." },
                new { role = "user", content = $"Title: {title}\nChain: {chain ?? "none"}\nText:\n{(ocr.Length > 1000 ? ocr[..1000] : ocr)}" }
            }
        };
        // This method has no try/catch, so an unreachable server or malformed reply throws to the
        // caller instead of returning null.
        var resp = await Http.PostAsync($"{Api}/api/chat",
            new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        if (!resp.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        var text = doc.RootElement.GetProperty("message").GetProperty("content").GetString() ?? "";
        var line = Regex.Replace(text, @"<think>.*?</think>", "", RegexOptions.Singleline).Trim().Trim('"').Replace('\n', ' ');
        // The prompt asks for 140 characters but the cap is 180, so a slightly long line is kept
        // whole; an empty line returns null.
        return line.Length > 180 ? line[..180] : line.Length > 0 ? line : null;
    }

    /// <summary>
    /// Names a group of items captured together by meaning: returns the chain
    /// name, a one-line "why" on what ties the members together, and whether
    /// the group is worth keeping. Only an explicit worth:false rejects it.
    /// Null on any failure - callers defer and retry on the next pass.
    /// </summary>
    public static async Task<(string Name, string Why, bool Worth)?> NameChainAsync(string material)
    {
        var body = JsonSerializer.Serialize(new
        {
            model = PlanModel, stream = false, think = false, format = "json", keep_alive = "5m",
            options = new { temperature = 0.2, num_predict = 160, num_thread = BgThreads },
            messages = new object[]
            {
                new { role = "system", content =
                    "You organise a person's saved screenshots, files and pages into named collections called chains. " +
                    "Given a group of items that were captured together by meaning, decide whether they form ONE coherent, " +
                    "useful collection a person would want to open by name. Reply with JSON only: " +
                    "{\"name\":\"2-4 word chain name, Title Case, no emoji\",\"why\":\"one plain sentence, max 140 chars, on what ties them and why it matters\",\"worth\":true|false}. " +
                    "Say worth:false when the items are random, mostly system noise, or share only a file type. " +
                    "Never invent facts not in the items."
                },
                new { role = "user", content = material.Length > 3500 ? material[..3500] : material }
            }
        });
        try
        {
            var resp = await Http.PostAsync($"{Api}/api/chat",
                new StringContent(body, Encoding.UTF8, "application/json"));
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var text = doc.RootElement.GetProperty("message").GetProperty("content").GetString() ?? "";
            text = Regex.Replace(text, @"<think>.*?</think>", "", RegexOptions.Singleline).Trim();
            var start = text.IndexOf('{');
            var end = text.LastIndexOf('}');
            // No braces means no JSON, which returns null so the caller defers the group to the
            // next pass.
            if (start < 0 || end <= start) return null;
            using var reply = JsonDocument.Parse(text[start..(end + 1)]);
            var r = reply.RootElement;
            var name = r.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            var why = r.TryGetProperty("why", out var w) ? w.GetString() ?? "" : "";
            // Only an explicit JSON false rejects the group; a missing "worth", true, a string or
            // a number all count as worth keeping.
            var worth = !r.TryGetProperty("worth", out var v) || v.ValueKind != JsonValueKind.False;
            return (name, why, worth);
        }
        catch (Exception ex)
        {
            Log.Write("[librarian] name: " + ex.Message);
            return null;
        }
    }
}
