using System.Net.Http;
using System.Net.Http.Json;

namespace Recall;

/// <summary>
/// Tiny AI EXTENSION — the user's own machine doing real work with one click.
/// The app sends the selected text + a fixed research prompt to one of five
/// providers and keeps the answer as a result. A free tier, Claude, ChatGPT,
/// Gemini and Ollama are the motors. Every key is the user's OWN, held in a
/// Setting or an environment variable — the app ships with none.
/// </summary>
public static class AiResearch
{
    /// <summary>
    /// Id is the key RunAsync switches on; Label, Emoji and Hex are display data only.
    /// </summary>
    public record ModelInfo(string Id, string Label, string Emoji, string Hex);

    public static readonly ModelInfo[] Models =
    {
        new("free",   "Free AI",            "☁",  "#2D6CDF"),
        new("claude", "Claude",    "🧠", "#D97757"),
        new("openai", "ChatGPT",   "🟢", "#10A37F"),
        new("gemini", "Gemini",    "✦",  "#4285F4"),
        new("ollama", "Ollama · local", "🦙", "#6B7280"),
    };

    /// <summary>
    /// Returns null for an unknown id; matching is exact and case-sensitive.
    /// </summary>
    public static ModelInfo? Find(string id) => Models.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// The default research prompt; a non-empty skill text replaces it.
    /// </summary>
    const string SystemPrompt = "You are a research assistant for a video creator. From the notes below, return concise, factual research: key facts, useful context, and the strongest counter-arguments worth addressing. Plain prose a narrator could read. No preamble, no markdown headers.";

    /// <summary>
    /// An empty or whitespace-only skill falls back to the fixed prompt; the notes always follow a
    /// "NOTES:" marker, so an empty content still sends the prompt alone.
    /// </summary>
    public static async Task<string> RunAsync(string modelId, string content, Store store, string? skill = null)
    {
        var prompt = (string.IsNullOrWhiteSpace(skill) ? SystemPrompt : skill.Trim()) + "\n\nNOTES:\n" + content;
        // A saved setting wins; otherwise the app TRIES the ENVIRONMENT VARIABLE
        // (e.g. OPENAI_API_KEY) before giving up.
        string? key(string k, string env) =>
            string.IsNullOrWhiteSpace(store.GetSetting(k)) ? Environment.GetEnvironmentVariable(env) : store.GetSetting(k);
        // An id not in this switch throws, so adding a ModelInfo entry also needs a case here.
        return modelId switch
        {
            "free"   => await FreeAi(prompt, store),
            "claude" => await Anthropic(key("anthropicApiKey", "ANTHROPIC_API_KEY"), prompt),
            "openai" => await OpenAi(key("openaiApiKey", "OPENAI_API_KEY"), prompt),
            "gemini" => await Gemini(key("geminiApiKey", "GEMINI_API_KEY"), prompt, store),
            "ollama" => await Ollama(prompt),
            _        => throw new InvalidOperationException("Unknown model: " + modelId),
        };
    }

    /// <summary>
    /// A fresh client per call, with a two-minute ceiling because long answers can take a while.
    /// </summary>
    static HttpClient Http() => new() { Timeout = TimeSpan.FromSeconds(120) };

    static async Task<string> Anthropic(string? key, string prompt)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("No Anthropic API key — set it with the ⚙ AI key button.");
        // RELIABILITY: up to three tries with a short, growing pause after a failure.
        Exception? last = null;
        // Every failure inside the loop is retried, including a non-success status and a reply
        // with no text.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // The client is rebuilt on each attempt so the headers are added only once per
                // client.
                using var http = Http();
                http.DefaultRequestHeaders.Add("x-api-key", key);
                http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
                var resp = await http.PostAsJsonAsync("https://api.anthropic.com/v1/messages", new
                {
                    model = "claude-sonnet-5",
                    max_tokens = 4000,
                    messages = new[] { new { role = "user", content = prompt } },
                });
                var text = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Claude API {(int)resp.StatusCode}: {Trunc(text)}");
                using var doc = System.Text.Json.JsonDocument.Parse(text);
                // ROBUST: the first non-empty text part of content[] is the answer;
                // none at all is treated as a failure (never save or show empty findings).
                if (doc.RootElement.TryGetProperty("content", out var content) && content.ValueKind == System.Text.Json.JsonValueKind.Array)
                    foreach (var part in content.EnumerateArray())
                        if (part.TryGetProperty("text", out var t) && t.GetString() is { Length: > 0 } txt)
                            return txt.Trim();
                Log.Write("AiResearch: Claude response had no text part — raw: " + Trunc(text));
                throw new InvalidOperationException("Claude returned no text.");
            }
            catch (Exception ex)
            {
                last = ex;
                Log.Write($"AiResearch Claude attempt {attempt}/3 failed: {ex.Message}");
                // Waits 1.2 s after the first failure and 2.4 s after the second; no wait follows
                // the third.
                if (attempt < 3) await Task.Delay(1200 * attempt); // brief backoff before retry
            }
        }
        // last is always set here, since the loop only ends after three caught failures.
        throw new InvalidOperationException("Claude failed after 3 tries: " + last!.Message);
    }

    static async Task<string> OpenAi(string? key, string prompt)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("No OpenAI API key — set OPENAI_API_KEY (or the openaiApiKey setting).");
        using var http = Http();
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + key);
        var resp = await http.PostAsJsonAsync("https://api.openai.com/v1/chat/completions", new
        {
            model = "gpt-4o-mini",
            messages = new[] { new { role = "user", content = prompt } },
        });
        var text = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"OpenAI API {(int)resp.StatusCode}: {Trunc(text)}");
        using var doc = System.Text.Json.JsonDocument.Parse(text);
        // Unlike Claude, no retry and no empty-text check: a missing choices array throws, and a
        // null content comes back as an empty string.
        return doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString()?.Trim() ?? "";
    }

    // The universal no-key provider: Gemini when a key is available, with
    // KiloGateway's free models as the second tier.
    static async Task<string> FreeAi(string prompt, Store store)
    {
        // A null key skips Gemini entirely and goes straight to the free models.
        var gemKey = GeminiClient.KeyFrom(store);
        if (gemKey != null)
        {
            // Any Gemini failure is logged and swallowed so the free models still get a try.
            try
            { return await GeminiClient.AskAsync(gemKey, store, "", new[] { new GeminiClient.Part(prompt) }); }
            catch (Exception ex) { Log.Write("[free-ai] Gemini didn't answer, trying the free models: " + ex.Message); }
        }
        var (ans, model, err) = await KiloGateway.AskAsync(
            "You are a careful assistant. Follow the task exactly.", prompt);
        // The gateway's error value is not used; only a blank answer counts as failure.
        if (string.IsNullOrWhiteSpace(ans))
            throw new InvalidOperationException("The free AI didn't answer just now (free models get busy) — try again in a moment.");
        Log.Write("[free-ai] answered by " + model);
        return ans;
    }

    static async Task<string> Gemini(string? key, string prompt, Store store)
    {
        // Only GeminiException is rewrapped; any other exception passes through unchanged.
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("No Gemini API key — add your free key with ✦ Ask Gemini (Send To on any ticked block), or set GEMINI_API_KEY.");
        try { return await GeminiClient.AskAsync(key, store, "", new[] { new GeminiClient.Part(prompt) }); }
        catch (GeminiClient.GeminiException ex) { throw new InvalidOperationException("Gemini: " + ex.Message); }
    }

    static async Task<string> Ollama(string prompt)
    {
        using var http = Http();
        string model;
        try
        {
            // Asks the local server for its installed models so the first one can be used without
            // configuration.
            var tags = await http.GetFromJsonAsync<System.Text.Json.JsonElement>("http://localhost:11434/api/tags");
            // With no models installed, first is a default element and GetProperty throws, which
            // lands in the catch below.
            var first = tags.GetProperty("models").EnumerateArray().FirstOrDefault();
            model = first.GetProperty("name").GetString() ?? "llama3.2";
        }
        catch { throw new InvalidOperationException("Ollama isn't running — start it (and pull a model, e.g. `ollama pull llama3.2`)."); }
        var resp = await http.PostAsJsonAsync("http://localhost:11434/api/generate",
            new { model, prompt, stream = false });
        var text = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"Ollama {(int)resp.StatusCode}: {Trunc(text)}");
        using var doc = System.Text.Json.JsonDocument.Parse(text);
        return doc.RootElement.GetProperty("response").GetString()?.Trim() ?? "";
    }

    // Error text is kept short: a dead-simple first-N cut.
    static string Trunc(string s) => s.Length <= 200 ? s : s[..200];
}
