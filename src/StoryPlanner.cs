using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Recall;

// A long video's script, planned as ONE story before any section is written.
//
// THE GAP THIS CLOSES. Each section used to be drafted in isolation -- handed
// only its own bound material. Continuity was a sentence; it has to be a
// plan with state: a thesis, a hook, and per section a role, its beats and a
// handoff into the next one.
public static class StoryPlanner
{
    // title/role/beats/handoff per section, thesis + hook for the whole cut.
    public record Plan(string Thesis, string Hook, Seg[] Segments);
    public record Seg(string Title, string Role, string[] Beats, string Handoff);

    // null on ANY failure. Callers MUST treat null as "compose without a
    // plan" -- it is a quality feature, never a gate.
    public static async Task<Plan?> PlanAsync(string apiKey, string chainTitle,
        IReadOnlyList<(string Title, string Material)> sections)
    {
        // No key or no sections yields null at once, the same "no plan" result as a failed call.
        if (string.IsNullOrWhiteSpace(apiKey) || sections.Count == 0) return null;

        var ctx = new StringBuilder();
        ctx.AppendLine($"VIDEO: {chainTitle}")
           .AppendLine($"It has {sections.Count} section(s), in order:").AppendLine();
        for (int i = 0; i < sections.Count; i++)
        {
            // Material is capped per section: enough to infer the story, short
            // enough to return within the request budget.
            var mat = sections[i].Material;
            // Example: 2,600 characters of material keep the first 2,500. The cap is per section,
            // so the whole prompt still grows with the section count.
            if (mat.Length > 2500) mat = mat[..2500];
            ctx.AppendLine($"SECTION {i + 1} — \"{sections[i].Title}\"").AppendLine(mat).AppendLine();
        }

        const string system =
            "You are the director of a video. Read all the sections and the raw material captured for " +
            "each, then deduce the STORY the creator is telling. Return ONLY minified JSON, no prose, " +
            "shaped exactly: {\"thesis\":\"one sentence of what the video argues or reveals\"," +
            "\"hook\":\"the cold-open angle in one line\"," +
            "\"segments\":[{\"title\":\"<echo the section title>\"," +
            "\"role\":\"hook|context|escalation|evidence|turn|payoff|cta\"," +
            "\"beats\":[\"3-5 key points THIS section makes, grounded in its material\"]," +
            "\"handoff\":\"one line leading into the next section\"}]}. One segment per section, " +
            "same order. Make them build on each other and never repeat a point.";

        // THREE ATTEMPTS, each with a fixed per-attempt TIMEOUT. A hang without
        // a timeout is not retryable; a timed-out call is an exception, and an
        // exception gets another attempt after a growing backoff.
        const int Budget = 90, MaxAttempts = 3;
        // All three attempts share one prompt built above; only the HTTP call and the parse are
        // repeated.
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                // A fresh client per attempt, so a broken connection is never reused.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Budget) };
                // Headers are set on this attempt's own client, since it is disposed at the end of
                // each loop.
                http.DefaultRequestHeaders.Add("x-api-key", apiKey);
                http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");

                var body = new
                {
                    model = "claude-sonnet-5",
                    max_tokens = 1500,
                    system,
                    messages = new[] { new { role = "user", content = ctx.ToString() } }
                };
                using var resp = await http.PostAsJsonAsync("https://api.anthropic.com/v1/messages", body);
                string raw = await resp.Content.ReadAsStringAsync();
                // A non-success status is thrown rather than returned so it takes the same retry
                // path as a timeout.
                if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"API {(int)resp.StatusCode}");

                using var doc = JsonDocument.Parse(raw);
                string m = "";
                // The first text block of the reply carries the JSON plan.
                foreach (var block in doc.RootElement.GetProperty("content").EnumerateArray())
                {
                    // Blocks of other types are skipped. If no text block exists, m stays empty
                    // and Parse returns null.
                    if (block.TryGetProperty("type", out var t) && t.GetString() == "text")
                    {
                        m = block.GetProperty("text").GetString() ?? "";
                        break;
                    }
                }
                // A null from Parse is returned directly, not retried; only exceptions earn
                // another attempt.
                var plan = StoryPlanner.Parse(m);
                return plan;
            }
            catch (Exception ex)
            {
                Log.Write($"StoryPlanner attempt {attempt}/{MaxAttempts} failed — {ex.Message}");
                // The backoff grows linearly: 1.5 s after the first failure, 3 s after the second.
                // There is no wait after the last attempt.
                if (attempt < MaxAttempts) await Task.Delay(1500 * attempt);
            }
        }
        return null;
    }

    // null when the reply holds no JSON object; missing fields read as empty.
    public static Plan? Parse(string reply)
    {
        try
        {
            // The outermost braces are taken so that prose or code fences around the JSON are
            // ignored. A reply like "x}{" fails en > s and gives null.
            int s = reply.IndexOf('{'), en = reply.LastIndexOf('}');
            if (s < 0 || en <= s) return null;
            using var doc = JsonDocument.Parse(reply[s..(en + 1)]);
            var r = doc.RootElement;
            string thesis = r.TryGetProperty("thesis", out var x) ? x.GetString() ?? "" : "";
            string hook = r.TryGetProperty("hook", out var y) ? y.GetString() ?? "" : "";
            var segs = new List<Seg>();
            // A missing or non-array segments field yields a plan with zero segments, not null;
            // ContextFor then returns "" for every index.
            if (r.TryGetProperty("segments", out var z) && z.ValueKind == JsonValueKind.Array)
                foreach (var el in z.EnumerateArray())
                {
                    string title = el.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                    string role = el.TryGetProperty("role", out var u) ? u.GetString() ?? "" : "";
                    string handoff = el.TryGetProperty("handoff", out var h) ? h.GetString() ?? "" : "";
                    var beats = new List<string>();
                    if (el.TryGetProperty("beats", out var bs) && bs.ValueKind == JsonValueKind.Array)
                        foreach (var b in bs.EnumerateArray()) { var p = b.GetString(); if (p != null) beats.Add(p); }
                    segs.Add(new Seg(title, role, beats.ToArray(), handoff));
                }
            return new Plan(thesis, hook, segs.ToArray());
        }
        catch (Exception ex) { Log.Write($"StoryPlanner parse failed: {ex.Message}"); return null; }
    }

    // The plan, as prose to splice into one section's prompt. Empty when the
    // index is outside the plan.
    public static string ContextFor(Plan plan, int index)
    {
        // An out-of-range index, including the -1 from IndexOf, gives an empty string so callers
        // can splice it in unconditionally.
        if (index < 0 || index >= plan.Segments.Length) return "";
        var me = plan.Segments[index];
        var sb = new StringBuilder();
        sb.AppendLine("This segment is part of a larger video — write it to fit the whole story, not standalone.");
        if (!string.IsNullOrWhiteSpace(plan.Thesis)) sb.AppendLine($"OVERALL STORY: {plan.Thesis}");
        // The hook belongs to the cold open, so only the first segment is told to use it.
        if (index == 0 && !string.IsNullOrWhiteSpace(plan.Hook))
            sb.AppendLine($"OPEN THE VIDEO WITH THIS HOOK: {plan.Hook}");
        if (!string.IsNullOrWhiteSpace(me.Role)) sb.AppendLine($"THIS SEGMENT'S ROLE: {me.Role}");
        if (me.Beats.Length > 0) sb.AppendLine("COVER THESE BEATS: " + string.Join("; ", me.Beats));
        if (index > 0)
        {
            var prev = plan.Segments[index - 1];
            // This line is written even when the previous segment had no beats; the join is then
            // empty.
            sb.AppendLine($"THE PREVIOUS SEGMENT (\"{prev.Title}\") already covered: {string.Join("; ", prev.Beats)}. Do not repeat it; flow on from it.");
        }
        // The last segment gets no handoff, since there is no next section to lead into.
        if (index < plan.Segments.Length - 1 && !string.IsNullOrWhiteSpace(me.Handoff))
            sb.AppendLine($"LEAD INTO THE NEXT SEGMENT: {me.Handoff}");
        return sb.ToString();
    }

    // THE MAPPING. A section finds its segment by title first (case-insensitive);
    // THE INDEX IS A FALLBACK, used only when no title matches. -1 when neither
    // fits.
    public static int IndexOf(Plan plan, string producerTitle, int producerOrdinal)
    {
        // A title match wins even when the model reordered segments, so each section keeps its own
        // plan entry.
        for (int i = 0; i < plan.Segments.Length; i++)
            if (string.Equals(plan.Segments[i].Title, producerTitle, StringComparison.OrdinalIgnoreCase)) return i;
        // The ordinal is used only when no title matched, and only if it falls inside the plan.
        if (producerOrdinal < plan.Segments.Length) return producerOrdinal;
        return -1;
    }
}
