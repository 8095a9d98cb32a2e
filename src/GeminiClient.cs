using System.Net.Http;
using System.Text.Json;

namespace Recall;

/// <summary>The Gemini remote model. It takes the person's own key from settings, or from
/// GEMINI_API_KEY for the quick local test. The typed question, the matched words and any
/// pictures go to Google only on that path, which needs the internet.
/// <para>
/// The model version is NOT hardcoded. Google retires these, so each conversation first asks
/// the service which models THIS key can use (models.list), picks the newest plain Flash, and
/// caches the choice for a week. The fixed names below are tried after the key's own Flash models.
/// </para></summary>
public static class GeminiClient
{
    private const string Base = "https://generativelanguage.googleapis.com/v1beta/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };
    /// <summary>Fixed names tried after this key's own Flash models, current first.</summary>
    private static readonly string[] Fallbacks =
        ["gemini-2.5-flash", "gemini-2.0-flash", "gemini-2.5-flash-lite", "gemini-2.0-flash-lite"];

    /// <summary>The key the person pasted, else the environment variable; null = none set.</summary>
    public static string? KeyFrom(Store store)
    {
        // A blank saved key counts as none, so the environment variable is used instead.
        var k = store.GetSetting("geminiApiKey")?.Trim();
        return !string.IsNullOrWhiteSpace(k) ? k
            : System.Environment.GetEnvironmentVariable("GEMINI_API_KEY")?.Trim() is { Length: > 0 } e ? e : null;
    }

    /// <summary>One conversation. <paramref name="parts"/> are sent in order: text parts carry
    /// the matched words and the question, image parts are the pictures. Returns the answer,
    /// or throws GeminiException with Kind = "key" / "limit" / "blocked" / "net" saying why.
    /// <paramref name="webLinks"/> turns the service's Google-Search grounding on and receives
    /// the pages it checked, so the answer can link them as web sources.</summary>
    /// <seealso>https://ai.google.dev/api/generate-content</seealso>
    public static async Task<string> AskAsync(string key, Store store, string? system,
        IReadOnlyList<Part> parts, CancellationToken ct = default,
        List<(string Title, string Url)>? webLinks = null)
    {
        int chars = parts.Sum(p => p.Text?.Length ?? 0);
        // The image and PDF counts feed only the ledger line. The request sends every part with
        // bytes as inlineData, whatever its MIME type.
        int pictures = parts.Count(p => p.Mime?.StartsWith("image/") is true);
        int pdfs = parts.Count(p => p.Mime == "application/pdf");
        OutsideLedger.Out("Google Gemini", $"got {chars:N0} characters of words" +
            (pictures > 0 ? $", {pictures} picture{(pictures == 1 ? "" : "s")}" : "") +
            (pdfs > 0 ? $", {pdfs} PDF{(pdfs == 1 ? "" : "s")}" : "") + " on your key");
        // The chosen model first, then the newest Flash models THIS key serves, then the
        // fixed fallbacks. A 404 on the first also means the cached choice went stale — it
        // is chosen again once.
        var models = new List<string>();
        GeminiException? lastFailure = null;
        bool proceeded = false;
        // The "i == 0" clause lets the first pass run while models is still empty. That pass fills
        // the list, and the restart after a 404 enters it again.
        for (int i = 0; i < models.Count || i == 0; i++)
        {
            if (i == 0)
            {
                models.Clear();
                string model = await ModelAsync(key, store, ct);
                models.Add(model);
                List<string> flashes;
                // A GeminiException (key, limit, net) and the caller's own cancel propagate. Any
                // other failure to read the list just leaves the fixed fallbacks.
                try { flashes = await KeyFlashesAsync(key, store, ct); }
                catch (GeminiException) { throw; }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { Log.Write($"[gemini] this key's models: {ex.Message}"); flashes = []; }
                // The chosen model is dropped from the rest so it isn't asked twice. Distinct
                // removes names that appear both in this key's Flash list and in Fallbacks.
                models.AddRange(flashes.Concat(Fallbacks).Where(f => f != models[0]).Distinct());
            }
            if (i >= models.Count) break;
            string model2 = models[i];
            var body = new Dictionary<string, object?>
            {
                ["contents"] = new object[] { new { role = "user", parts = parts.Select(p => p.Data is null
                    ? (object)new { text = p.Text ?? "" }
                    : new { inlineData = new { mimeType = p.Mime ?? "application/octet-stream",
                                               data = Convert.ToBase64String(p.Data) } }).ToArray() } },
                ["generationConfig"] = new { temperature = 0.3, maxOutputTokens = 4096 },
            };
            if (!string.IsNullOrWhiteSpace(system))
                body["systemInstruction"] = new { parts = new object?[] { new { text = system } } };
            if (webLinks is not null)
                body["tools"] = new object[] { new { google_search = new { } } };
            using var req = Req(HttpMethod.Post, $"models/{model2}:generateContent", key);
            req.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
            // The linked source cancels on either the caller's token or the 60 s limit. The
            // filters below tell the two apart by checking ct itself.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // ct is the caller's own cancel; a model that stays silent for 60 s hands over to the next.
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
            HttpResponseMessage resp;
            // A silent model is skipped rather than failing the whole ask. Any other send error
            // means the network is down, so the remaining models aren't tried.
            try { resp = await Http.SendAsync(req, timeout.Token); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) { lastFailure = new GeminiException("net", "Gemini is busy right now — try again in a moment."); if (i + 1 < models.Count) Log.Write($"[gemini] {model2} didn't answer in 60 s — asking {models[i + 1]}"); continue; }
            catch (Exception ex) { throw new GeminiException("net", $"Google didn't answer — check the internet connection. ({ex.Message})"); }
            string json;
            using (resp)
            {
                // The body is read before the status check so Fail can pull Google's own error
                // message from it.
                json = await resp.Content.ReadAsStringAsync(ct);
                int status = (int)resp.StatusCode;
                // A 404 on any later model, or on the first after one re-pick, is not treated as a
                // stale cache. It falls through to the "next model" branch.
                if (status == 404 && i == 0 && !proceeded)
                {
                    // Emptying both caches forces ModelAsync and KeyFlashesAsync to list the key's
                    // models again instead of reusing a stale week-old choice.
                    store.SetSetting("gemini:model", "");
                    store.SetSetting("gemini:flashes", "");
                    Log.Write($"[gemini] {model2} is gone (404) — choosing again");
                    // Setting i to -1 makes the loop's i++ land on 0, so the model list is rebuilt
                    // from a fresh models.list. The proceeded flag allows this only once, so a
                    // model that keeps answering 404 can't loop forever.
                    proceeded = true; i = -1; continue;
                }
                // A 404 leaves lastFailure as it was. If every model returns 404, the final throw
                // reports the earlier failure or the generic busy message.
                if (status == 404 && i > 0)
                { Log.Write($"[gemini] {model2}: not on this key — next"); continue; }
                // 429 and 5xx are recorded and the next model is tried. Only when the list runs
                // out is lastFailure thrown, so the caller sees the last model's reason.
                if (status >= 500 || status == 429)
                {
                    lastFailure = Fail(status, json);
                    if (i + 1 < models.Count) Log.Write($"[gemini] {model2} {(status == 429 ? "out of allowance" : "busy")} — asking {models[i + 1]}");
                    continue;
                }
                // Any other non-success status, such as a bad key (400/401/403), stops at once,
                // since another model would fail the same way.
                if (!resp.IsSuccessStatusCode) throw Fail(status, json);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("promptFeedback", out var feedback)
                    && feedback.TryGetProperty("blockReason", out var reason))
                    throw new GeminiException("blocked", $"Gemini declined these blocks ({reason.GetString()}).");
                var sb = new System.Text.StringBuilder();
                string finish = "";
                if (root.TryGetProperty("candidates", out var cands) && cands.GetArrayLength() > 0)
                {
                    var cand = cands[0];
                    finish = cand.TryGetProperty("finishReason", out var fr) ? fr.GetString() ?? "" : "";
                    // Grounding sources are collected only when the caller passed a list. A source
                    // without a URL is skipped, and a missing title becomes "".
                    if (webLinks is not null
                        && cand.TryGetProperty("groundingMetadata", out var gm)
                        && gm.TryGetProperty("groundingChunks", out var chunks))
                        foreach (var c in chunks.EnumerateArray())
                            if (c.TryGetProperty("web", out var web)
                                && web.TryGetProperty("uri", out var uri)
                                && uri.GetString() is { Length: > 0 } u)
                                webLinks.Add((web.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "", u));
                    if (cand.TryGetProperty("content", out var content)
                        && content.TryGetProperty("parts", out var pa))
                        foreach (var part in pa.EnumerateArray())
                            if (part.TryGetProperty("text", out var t)
                                && !(part.TryGetProperty("thought", out var th) && th.ValueKind == JsonValueKind.True))
                                sb.Append(t.GetString());   // thinking text, if any, is not the answer
                }
                string answer = sb.ToString().Trim();
                // An empty answer with a SAFETY, PROHIBITED_CONTENT or BLOCKLIST finish reason is
                // reported as declined. Any other empty answer is reported as empty.
                if (answer.Length == 0)
                    throw new GeminiException("blocked", finish is "SAFETY" or "PROHIBITED_CONTENT" or "BLOCKLIST"
                        ? "Gemini declined to answer about these blocks."
                        : "Gemini sent back an empty answer — try asking another way.");
                Log.Write($"[gemini] {model2}: {answer.Length} chars{(finish == "MAX_TOKENS" ? " (cut short at the length limit)" : "")}");
                return answer;
            }
        }
        throw lastFailure ?? new GeminiException("net", "Gemini is busy right now — try again in a moment.");
    }

    /// <summary>The model to use — cached until the choice is a week old. 'gemini-flash-latest'
    /// when this key has it, else the newest plain Flash this key can use; gemini-2.5-flash when
    /// the list can't be read.</summary>
    public static async Task<string> ModelAsync(string key, Store store, CancellationToken ct = default)
    {
        // The setting is stored as "name|ISO-8601 UTC time". Anything else, such as the "" written
        // after a 404, fails the Length == 2 check and triggers a fresh list.
        var cached = (store.GetSetting("gemini:model") ?? "").Split('|');
        // With RoundtripKind, the "o" timestamp parses back as UTC, so subtracting it from UtcNow
        // gives the real age.
        if (cached.Length == 2 && DateTime.TryParse(cached[1], null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var when)
            && DateTime.UtcNow - when < TimeSpan.FromDays(7) && cached[0].Length > 0)
            return cached[0];
        // This stays the pick if the list can't be read or ChooseFlash finds nothing. Either way
        // it is cached for a week like a real choice.
        string pick = "gemini-2.5-flash";
        try
        {
            var models = await ListModelsAsync(key, ct);
            pick = ChooseFlash(models) ?? pick;
            // The Flash list is saved from the same models.list call, so one listing refreshes
            // both caches.
            SaveFlashes(store, models);
        }
        catch (GeminiException) { throw; }   // key/limit/net — the asker turns these into speech
        catch (Exception ex) { Log.Write($"[gemini] model list: {ex.Message} — using {pick}"); }
        store.SetSetting("gemini:model", pick + "|" + DateTime.UtcNow.ToString("o"));
        Log.Write($"[gemini] model → {pick}");
        return pick;
    }

    private static async Task<List<string>> ListModelsAsync(string key, CancellationToken ct)
    {
        using var req = Req(HttpMethod.Get, "models?pageSize=200", key);
        using var resp = await Http.SendAsync(req, ct);
        string json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw Fail((int)resp.StatusCode, json);
        using var doc = JsonDocument.Parse(json);
        var names = new List<string>();
        if (doc.RootElement.TryGetProperty("models", out var arr))
            foreach (var m in arr.EnumerateArray())
            {
                string name = m.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                // Only models that support generateContent are kept, with their "models/" prefix
                // removed to match the request path.
                if (m.TryGetProperty("supportedGenerationMethods", out var meths)
                    && meths.EnumerateArray().Any(x => x.GetString() == "generateContent")
                    && name.StartsWith("models/"))
                    names.Add(name["models/".Length..]);
            }
        return names;
    }

    /// <summary>This key's Flash models in the order they'd be tried — for the retry fallback.
    /// Cached alongside the chosen model (one models.list per week, not per ask).</summary>
    private static async Task<List<string>> KeyFlashesAsync(string key, Store store, CancellationToken ct)
    {
        var cached = (store.GetSetting("gemini:flashes") ?? "").Split('|');
        if (cached.Length == 2 && DateTime.TryParse(cached[1], null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var when)
            && DateTime.UtcNow - when < TimeSpan.FromDays(7))
            return [.. cached[0].Split(',', StringSplitOptions.RemoveEmptyEntries)];
        return SaveFlashes(store, await ListModelsAsync(key, ct));
    }

    private static List<string> SaveFlashes(Store store, IEnumerable<string> names)
    {
        var flashes = FlashFamily(names);
        store.SetSetting("gemini:flashes", string.Join(",", flashes) + "|" + DateTime.UtcNow.ToString("o"));
        Log.Write("[gemini] this key's Flash models: " + (flashes.Count > 0 ? string.Join(", ", flashes) : "(none)"));
        return flashes;
    }

    /// <summary>THIS key's Flash-family models in the order they'd be asked: 'gemini-flash-latest'
    /// first, then the higher release; within a release the full model before '-lite', stable
    /// before preview/experimental, the shorter name first. Image, audio, live, tts, embedding
    /// and 8b models are left out.</summary>
    internal static List<string> FlashFamily(IEnumerable<string> names) =>
        names.Where(n => n.StartsWith("gemini-")
                      && n.Contains("flash")
                      && !new[] { "image", "audio", "live", "tts", "embedding", "8b" }
                             .Any(n.Contains))
            .Distinct().OrderByDescending(n => n == "gemini-flash-latest" ? 99.0 : ReleaseNumber(n))
            .ThenBy(n => n.Contains("lite") ? 1 : 0)
            .ThenBy(n => n.Contains("preview") || n.Contains("exp") ? 1 : 0)
            .ThenBy(n => n.Length).ToList();

    /// <summary>The newest plain Flash: gemini-flash-latest first when the key has it, else the
    /// release with the highest version ("gemini-2.5-flash" beats "1.5"). Lite, preview,
    /// experimental, thinking, 8b, image, audio, live and tts models are never picked.</summary>
    internal static string? ChooseFlash(IEnumerable<string> names)
    {
        // "-flash" with a dash means "gemini-flash-latest" also passes. It is returned by name
        // before this filter is applied.
        bool Plain(string n) => n.StartsWith("gemini-") && n.Contains("-flash") &&
            !new[] { "lite", "image", "audio", "live", "tts", "preview", "exp", "thinking", "8b" }
                .Any(n.Contains);
        // InvariantCulture makes "2.5" parse as 2.5 even where the system's decimal separator is a
        // comma. A name with no number scores 0.
        double Ver(string n) => System.Text.RegularExpressions.Regex.Match(n, @"gemini-(\d+(\.\d+)?)") is { Success: true } m
            && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;
        var nameList = names.ToList();
        if (nameList.Contains("gemini-flash-latest")) return "gemini-flash-latest";
        // Among equal versions the shorter name wins, so gemini-2.5-flash comes before a longer
        // variant of 2.5.
        return nameList.Where(Plain).OrderByDescending(Ver).ThenBy(n => n.Length).FirstOrDefault();
    }

    private static HttpRequestMessage Req(HttpMethod m, string path, string key) =>
        new(m, Base + path) { Headers = { { "x-goog-api-key", key } } };

    /// <summary>One ordered piece: word text, or an image (bytes + MIME type).</summary>
    /// <seealso>https://ai.google.dev/api/generate-content#v1beta.Part</seealso>
    public sealed record Part(string? Text, byte[]? Data = null, string? Mime = null);

    private static GeminiException Fail(int status, string json)
    {
        string msg = "";
        // A body that isn't JSON or has no error.message leaves msg empty, and the log falls back
        // to the first 200 characters of the raw body.
        try { using var d = JsonDocument.Parse(json); msg = d.RootElement.GetProperty("error").GetProperty("message").GetString() ?? ""; }
        catch { }
        Log.Write($"[gemini] HTTP {status}: {(msg.Length > 0 ? msg : json[..Math.Min(200, json.Length)])}");
        return status switch {
            400 when msg.Contains("API key", StringComparison.OrdinalIgnoreCase)
                => new("key", "Google didn't accept that key — check it was copied whole."),
            401 or 403 => new("key", "Google didn't accept that key — check it was copied whole, or make a new one."),
            429 => new("limit", "Gemini's free allowance is used up for the moment — try again in a minute (or tomorrow)."),
            402 => new("net", $"Gemini said no ({status}){(msg.Length > 0 ? ": " + msg : "")}"),
            >= 500 => new("net", "Gemini is busy right now — try again in a moment."),
            _ => new("net", $"Gemini said no ({status}){(msg.Length > 0 ? ": " + msg : "")}"),
        };
    }

    /// <summary>Numeric value of a 'gemini-N' name; 0 when there's no such token.</summary>
    internal static double ReleaseNumber(string n) =>
        System.Text.RegularExpressions.Regex.Match(n, @"gemini-(\d+(\.\d+)?)") is { Success: true } dm
        && double.TryParse(dm.Groups[1].Value, System.Globalization.NumberStyles.Float,
               System.Globalization.CultureInfo.InvariantCulture, out double dv) ? dv : 0;

    /// <summary>The client's failure, carrying the reason the screen needs to say the right thing
    /// ("key" → Settings; "limit" → wait and try again; "blocked" → declined; "net" → check the connection).</summary>
    public sealed class GeminiException(string kind, string message) : Exception(message)
    { public string Kind { get; } = kind; }
}
