/*
 * Produces a spoken narration script for a video segment from captured research text, and can also
 * test an API key. WriteAsync sends the material, optional soundbite descriptions and story
 * context through Claude to the Anthropic messages API, with up to three attempts. When the key is
 * blank or every attempt throws, Extractive builds a rough draft from the material's own lines
 * instead. CheckAsync sends a tiny request and returns success or the error text without throwing.
 * Each call creates its own HttpClient carrying the key and version headers.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Recall;

public static class ScriptGen
{
    // Retried with backoff before falling through to the extractive draft.
    public static async Task<string> WriteAsync(string apiKey, string styleHint, string segmentTitle, string material,
                                                IReadOnlyList<string>? soundbites = null, string? storyContext = null)
    {
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            // Attempt 1 waits 1500 ms after failing and attempt 2 waits 3000 ms, while attempt 3
            // does not wait. A key that always fails therefore adds about 4.5 seconds of delay, on
            // top of the request time, before the fallback.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                // Any exception counts as a failed attempt: a bad status, missing content or empty
                // text thrown by Claude, as well as HttpClient timeouts.
                try { return await Claude(apiKey, styleHint, segmentTitle, material, soundbites, storyContext); }
                catch (Exception ex)
                { Log.Write($"ScriptGen: Claude attempt {attempt}/3 failed — {ex.Message}");
                  if (attempt < 3) await Task.Delay(1500 * attempt); }
            }
            Log.Write("ScriptGen: all Claude attempts failed — falling back to extractive draft.");
        }
        // Reached directly when the key is blank, so no request is made at all.
        return Extractive(segmentTitle, material);
    }

    // Cheap ping so the home screen can show the key actually works.
    public static async Task<(bool Ok, string Detail)> CheckAsync(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) return (false, "no key");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.Add("x-api-key", apiKey);
            http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
            // A max_tokens of 4 keeps the test reply minimal; only the status code is inspected.
            var body = new { model = "claude-sonnet-5", max_tokens = 4, messages = new[] { new { role = "user", content = "hi" } } };
            var resp = await http.PostAsJsonAsync("https://api.anthropic.com/v1/messages", body);
            if (resp.IsSuccessStatusCode) return (true, "ok");
            string detail = await resp.Content.ReadAsStringAsync();
            // The error body is cut to at most 160 characters, so a shorter body is shown whole.
            return (false, $"HTTP {(int)resp.StatusCode}: {detail[..Math.Min(160, detail.Length)]}");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    static async Task<string> Claude(string key, string styleHint, string segmentTitle, string material,
                                     IReadOnlyList<string>? soundbites, string? storyContext = null)
    {
        // Empty when storyContext is null or blank; otherwise it is appended after the clip
        // guidance in the user message.
        string contextBlock = string.IsNullOrWhiteSpace(storyContext) ? "" : "\n\nSTORY CONTEXT:\n" + storyContext.Trim();

        // Soundbite markers: tell Claude which clips exist and where to anchor them.
        string clipGuidance = "";
        // Clips are numbered from 1 in list order, so [CLIP 2] refers to soundbites[1]. Without
        // clips, the system prompt forbids bracketed markers altogether.
        if (soundbites != null && soundbites.Count > 0)
        {
            string list = string.Join("\n", soundbites.Select((d, i) => $"  [CLIP {i + 1}] — {d}"));
            clipGuidance =
                "\n\nSOUNDBITE CLIPS available (each plays its OWN audio while your narration pauses):\n" + list +
                "\nWhere a clip belongs, put its marker on its own line — a line containing exactly [CLIP 1] (or 2, 3…). " +
                "Set each one up like a real commentator ('here is what they actually said') and react right after it. " +
                "Place every clip once, in an order that flows. Do NOT describe the clip's contents in your narration — the clip speaks for itself.";
        }

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        http.DefaultRequestHeaders.Add("x-api-key", key);
        http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");

        var body = new
        {
            model = "claude-sonnet-5",
            max_tokens = 1200,
            system = "You write narration scripts for video segments. Output ONLY the words the narrator speaks — no headings, no stage directions, no markdown, and NO bracketed markers of any kind unless soundbite clips are explicitly listed below (only then, place their exact [CLIP n] markers). Ground every claim in the provided research material; never invent facts. Aim for roughly 45-90 seconds of narration. Write for a text-to-speech narrator: plain speakable words only — no symbols, parentheses, or abbreviations; write initialisms as spaced letters (U F C); write numbers and money the way a narrator would actually say them (thirteen point one million dollars).",
            messages = new[]
            {
                new { role = "user", content = $"Segment: {segmentTitle}\nStyle: {styleHint}\n\nResearch material captured for this segment:\n{material}\n{clipGuidance}{contextBlock}\n\nWrite the narration for this segment." }
            }
        };

        var resp = await http.PostAsJsonAsync("https://api.anthropic.com/v1/messages", body);
        string json = await resp.Content.ReadAsStringAsync();
        // The body is read before the status check so the thrown message can include up to 300
        // characters of it.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"API {(int)resp.StatusCode}: {json[..Math.Min(300, json.Length)]}");

        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("no content[] in response: " + json[..Math.Min(300, json.Length)]);
        string text = "";
        // Only the first part whose type is text is taken; any later parts are ignored.
        foreach (var part in content.EnumerateArray())
            if (part.TryGetProperty("type", out var t) && t.GetString() == "text" && part.TryGetProperty("text", out var txt))
            { text = txt.GetString() ?? ""; break; }
        // An empty reply throws rather than returning, so WriteAsync retries it like a network
        // failure.
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("empty script: " + json[..Math.Min(200, json.Length)]);

        return text.Trim();
    }

    // No-key / API-failure fallback: stitch the research together into a rough draft narration.
    private static string Extractive(string segmentTitle, string material)
    {
        // TrimEntries also strips any carriage return left by splitting on newline. Leading dashes
        // and spaces are then removed as bullet marks, lines of 12 characters or fewer are
        // dropped, and at most the first 8 are kept.
        var lines = material.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .Select(l => l.TrimStart('-', ' '))
                            .Where(l => l.Length > 12)
                            .Take(8);
        string body = string.Join(" ", lines.Select(l => TrimToWord(l, 240)));
        // With no usable lines, the result is just the title followed by a period and a space.
        return $"{segmentTitle}. " + body;
    }

    /// <summary>
    /// Keeps at most max characters of a line and ends it with a single period. A line within max
    /// only loses trailing periods and spaces before the period is added. For a longer line, the
    /// search runs back from index max to the nearest space. A 300-character line whose last space
    /// before 240 sits at 231 becomes its first 231 characters plus a period. If that space is at
    /// index 40 or earlier, or there is none, the line is cut at exactly max instead.
    /// </summary>
    private static string TrimToWord(string s, int max)
    {
        if (s.Length <= max) return s.TrimEnd('.', ' ') + ".";
        int cut = s.LastIndexOf(' ', Math.Min(max, s.Length - 1));
        return (cut > 40 ? s[..cut] : s[..max]).TrimEnd('.', ' ') + ".";
    }
}
