using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Recall;

// The answer when you search something and nothing in your blocks matches.
//
// The wire: Kilo.ai's Gateway at api.kilo.ai, which speaks the OpenAI wire format (/chat/completions).
// No account, no key: the token that stands in is the word anonymous. Only free models from the
// gateway's catalogue are asked; one that fails (an HTTP error, an error body, no content) is skipped
// and the next is asked. When none answers, the reasons are handed back.
static class KiloGateway
{
    private const string Base = "https://api.kilo.ai/api/gateway";

    // Plain text only, short: at most five sentences or four bullets.
    const string SystemPrompt =
        "You answer what someone typed into the search box of ZalveMex, their personal memory app. Reply in plain " +
        "text — no markdown, no headings, no asterisks. At most five short sentences, or up to four bullets that " +
        "each start with \"• \". If they typed just a word or a name, say briefly what it is. If you don't know, say so in one sentence.";

    public static Task<(string Answer, string Model, string Why)> AskAsync(string question, CancellationToken ct)
        => AskAsync(SystemPrompt, question, ct);

    /// <summary>One free voice, with a system prompt of its own — the same line.
    /// Returns the answer, the model that gave it, and why none did.</summary>
    public static async Task<(string Answer, string Model, string Why)> AskAsync(string system, string question, CancellationToken ct = default)
    {
        string why = "";
        // The search is logged cut to 40 characters; other prompts log only a character count,
        // e.g. "got 12,345 characters of your blocks' words".
        OutsideLedger.Out("Free AI (Kilo Gateway)", ReferenceEquals(system, SystemPrompt) ? "got your search “" + (question.Length <= 40 ? question : question.Substring(0, 40) + "…") + "”" : $"got {question.Length:N0} characters of your blocks' words");
        var models = await FreeModelsAsync(ct);
        // At most three models are tried, so a failing search waits for no more than three
        // requests of up to 45 seconds each.
        foreach (var m in models.Take(3))
        {
            // Checked before each model, so a cancel between attempts stops the loop without
            // sending another request.
            if (ct.IsCancellationRequested) return (null, "", "cancelled");
            try
            {
                string body = JsonSerializer.Serialize(new
                {
                    model = m,
                    max_tokens = 1500, // output: reasoning and answer share this
                    temperature = 0.3,
                    // Keeps the thinking short so the answer comes quickly.
                    reasoning = new { effort = "low" },
                    messages = new object[] { new { role = "system", content = system }, new { role = "user", content = question } }
                });
                using var req = new HttpRequestMessage(HttpMethod.Post, Base + "/chat/completions");
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer anonymous");
                using var res = await Http.SendAsync(req, ct);
                string s = await res.Content.ReadAsStringAsync(ct);
                // The body is read before the status check but is not used on failure; only the
                // status code goes into the reasons.
                if (!res.IsSuccessStatusCode) { why += m + ": HTTP " + (int)res.StatusCode + "; "; continue; }
                using var doc = JsonDocument.Parse(s);
                var root = doc.RootElement;
                // A 200 reply can still carry an error object and no choices; its message, cut to
                // 120 characters, or else the raw body, becomes the reason.
                if (!root.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
                {
                    string msg = root.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var em) ? em.GetString() ?? "" : s;
                    why += m + ": " + (msg.Length > 120 ? msg.Substring(0, 120) : msg) + "; ";
                    continue;
                }
                var c0 = choices[0];
                // Content that is absent, null or not a string turns into an empty string in
                // Clean, so this model is skipped and the reply's finish_reason is recorded.
                string text = Clean(c0.TryGetProperty("message", out var msg2) && msg2.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String ? content.GetString() : null);
                if (text.Length > 0) return (text, m, "");
                why += m + ": empty (" + (c0.TryGetProperty("finish_reason", out var fr) ? fr.ToString() : "?") + "); ";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return (null, "", "cancelled"); }
            catch (Exception ex) { why += m + ": " + ex.Message + "; "; }
        }
        // An empty reason after the loop means no model was tried at all.
        return (null, "", why.Length > 0 ? why : "no free model listed");
    }

    // -- the models, from Kilo's own catalogue --
    //    Only ids ending in ":free", minus those not meant for answers; the preferred ones go first.
    //    The list is kept for an hour. When the catalogue yields nothing, the preferred list is used.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };
    static readonly string[] Prefer = {
        "nvidia/nemotron-3.5-super-vl:free",
        "nvidia/nemotron-3.5-lightning:free",
        "nvidia/nemotron-3-ultra-550b-a55b:free",
    };
    static readonly Regex NotForAnswers = new("safety|guard|code|embed|ocr|rerank|moderation", RegexOptions.IgnoreCase);
    static List<string> _models;
    static DateTime _modelsAt;

    static async Task<List<string>> FreeModelsAsync(CancellationToken ct)
    {
        // The cache is shared and static with no lock, so two searches at once can both fetch the
        // catalogue; the last one written wins.
        if (_models != null && DateTime.UtcNow - _modelsAt < TimeSpan.FromHours(1)) return _models;
        var all = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(Base + "/models", ct));
            foreach (var e in doc.RootElement.GetProperty("data").EnumerateArray())
            {
                var id = e.GetProperty("id").GetString();
                if (id != null && id.EndsWith(":free", StringComparison.Ordinal) && !NotForAnswers.IsMatch(id)) all.Add(id);
            }
        }
        catch (Exception e) { Log.Write("[kilo] models: " + e.Message); }
        // Preferred ids come first in their listed order, but only when the catalogue lists them;
        // the rest keep the catalogue's order.
        var list = Prefer.Where(all.Contains).Concat(all.Where(id => !Prefer.Contains(id))).ToList();
        // This also covers a failed fetch, so there are always models to try, and the fallback is
        // cached for the full hour too.
        if (list.Count == 0) list = Prefer.ToList();
        _models = list; _modelsAt = DateTime.UtcNow;
        return list;
    }

    // Drops the reasoning trace some models put before their answer, then the markdown the prompt
    // asks them not to write.
    static string Clean(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Non-greedy, so each think block is removed on its own and the text between two blocks
        // stays.
        s = Regex.Replace(s, @"<think>[\s\S]*?</think>", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\*\*|__|`", "");
        s = Regex.Replace(s, @"(?m)^\s*#{1,6}\s*", "");
        // Markdown list markers become the bullet the prompt asks for; this runs after the bold
        // removal, so a line that begins with "**" is not taken for a list item.
        s = Regex.Replace(s, @"(?m)^\s*[\*\-]\s+", "• ");
        // Three or more line breaks collapse to one blank line.
        s = Regex.Replace(s, @"\n{3,}", "\n\n");
        return s.Trim();
    }
}
