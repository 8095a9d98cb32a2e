using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Recall;

/// <summary>
/// Thumbnail art direction: a quick Claude pass that reads the chain's research notes and decides
/// the avatar's emotion, the headline wording, and the accent color — so the thumbnail says what
/// THIS video is about instead of a canned face.
/// </summary>
public static class ArtDirector
{
    private const string DefaultAccent = "#FFD13B";

    /// <summary>
    /// The emotions the avatar can show. The names mirror what Claude is asked to pick
    /// (keep this list and the prompt in step).
    /// </summary>
    public static readonly string[] Emotions =
        { "shocked", "thrilled", "angry", "skeptical", "mindblown", "laughing", "serious", "curious" };

    /// <summary>The minimal usable direction (no network): a punchy chain-name headline + default accent.</summary>
    public static Direction Fallback(string chainName)
        => new("shocked", CleanHeadline(chainName), DefaultAccent);

    /// <summary>
    /// Ask Claude for a direction based on the accumulated research for the chain. Never throws:
    /// no key, a network error, or unparseable output all fall back to <see cref="Fallback"/>
    /// (so thumbnail generation is never blocked on the creative pass).
    /// </summary>
    public static async Task<Direction> DirectAsync(string apiKey, string chainName, string material)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) return Fallback(chainName);
        try
        {
            // A fresh client per call; the 45-second timeout bounds how long thumbnail generation
            // can wait.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
            http.DefaultRequestHeaders.Add("x-api-key", apiKey);
            http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
            var body = new
            {
                model = "claude-sonnet-5",
                max_tokens = 200,
                system =
                    "You are a YouTube thumbnail art director. Given a video's topic and research notes, " +
                    "return ONLY a JSON object, no prose, no markdown fences: " +
                    "{\"emotion\": one of [shocked, thrilled, angry, skeptical, mindblown, laughing, serious, curious], " +
                    "\"headline\": 3-5 punchy words in UPPERCASE that make people click (never clickbait lies), " +
                    "\"accentHex\": a bold accent color as #RRGGBB that fits the topic's mood}.",
                messages = new[] { new { role = "user", content = "Video/chain: " + chainName + "\n\nMaterial:\n" + material } },
            };
            using var resp = await http.PostAsJsonAsync("https://api.anthropic.com/v1/messages", body);
            string raw = await resp.Content.ReadAsStringAsync();
            // Error text is capped at 200 chars to keep log lines short; the exception is caught
            // below and logged.
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"API {(int)resp.StatusCode}: {raw[..Math.Min(200, raw.Length)]}");
            using var doc = JsonDocument.Parse(raw);
            // Only the first content block is read; a missing or non-text block throws and lands
            // in the fallback.
            string text = doc.RootElement.GetProperty("content")[0].GetProperty("text").GetString() ?? "";
            return Parse(text, chainName);
        }
        catch (Exception ex)
        {
            // Every failure, including timeouts and JSON shape errors, ends here so the caller
            // always gets a Direction.
            Log.Write("ArtDirector: falling back — " + ex.Message);
            return Fallback(chainName);
        }
    }

    /// <summary>
    /// Parse the model's JSON into a sanitized <see cref="Direction"/>: emotion validated against
    /// the known set, accent normalized to #RRGGBB, headline cleaned to thumbnail-safe caps.
    /// Anything missing/invalid falls back per-field; an unparseable reply falls back entirely.
    /// </summary>
    public static Direction Parse(string modelText, string chainName)
    {
        var fb = Fallback(chainName);
        try
        {
            // Takes the outermost braces so prose or markdown fences around the object are
            // ignored; e.g. "Sure: {..} done" parses just the object.
            int start = modelText.IndexOf('{'), end = modelText.LastIndexOf('}');
            if (start < 0 || end <= start) return fb;
            using var doc = JsonDocument.Parse(modelText.Substring(start, end - start + 1));
            var root = doc.RootElement;

            // Emotion is matched case-insensitively by lowering first, since Emotions holds only
            // lowercase names.
            string emotion = Str(root, "emotion")?.Trim().ToLowerInvariant() ?? "";
            if (!Emotions.Contains(emotion)) emotion = fb.Emotion;

            string headline = CleanHeadline(Str(root, "headline") ?? "");
            if (headline.Length == 0) headline = fb.Headline;

            // Tries the prompt's key first, then two spellings the model might use instead.
            string raw = Str(root, "accentHex") ?? Str(root, "accent_hex") ?? Str(root, "accent") ?? "";
            string accent = NormalizeHex(raw) ?? fb.AccentHex;

            return new Direction(emotion, headline, accent);
        }
        catch
        {
            // Any parse exception yields the whole fallback rather than a partial result.
            return fb;
        }
    }

    /// <summary>The string value of a JSON property, or null when absent / not a string.</summary>
    private static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>Normalize "RGB"/"#RGB"/"#RRGGBB"/"RRGGBB" to uppercase "#RRGGBB", or null if invalid.</summary>
    private static string? NormalizeHex(string s)
    {
        // TrimStart removes every leading '#', so "##FFF" is still accepted.
        s = s.Trim().TrimStart('#');
        if (System.Text.RegularExpressions.Regex.IsMatch(s, "^[0-9a-fA-F]{6}$"))
            return "#" + s.ToUpperInvariant();
        // Three-digit shorthand doubles each digit, e.g. "f0a" becomes "#FF00AA".
        if (System.Text.RegularExpressions.Regex.IsMatch(s, "^[0-9a-fA-F]{3}$"))
            return "#" + string.Concat(s.Select(c => $"{c}{c}")).ToUpperInvariant();
        return null;
    }

    /// <summary>Uppercase, collapse whitespace, drop control characters and surrogates, cap the length —
    /// keeps the model's headline painting-safe and thumbnail-sized.</summary>
    private static string CleanHeadline(string s)
    {
        // Keeps only chars from space up to just below U+D800, so control chars, every surrogate
        // half (emoji are dropped whole) and anything at or above U+D800, including CJK
        // compatibility and private-use ranges, are removed. Filtering happens before whitespace
        // collapse so tabs and newlines vanish rather than becoming spaces.
        string t = new string(s.Where(c => c >= ' ' && c < '\uD800').ToArray());
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\s+", " ").Trim().ToUpperInvariant();
        // Cut at 48 chars, then trim so a cut landing after a space leaves no trailing blank; e.g.
        // 50 chars with a space at index 47 gives 47.
        if (t.Length > 48) t = t[..48].TrimEnd();
        // Never returns empty, so Fallback always has a headline even for a blank chain name.
        return t.Length == 0 ? "UNTITLED" : t;
    }

    /// <summary>
    /// A validated creative direction: one of <see cref="Emotions"/> (always a known one),
    /// a non-empty headline (uppercase, trimmed, length-capped), and a #RRGGBB accent.
    /// </summary>
    public sealed record Direction(string Emotion, string Headline, string AccentHex);
}
