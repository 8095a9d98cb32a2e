using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Recall;

// Web Scout's plan: what the concept is read from, the plan prompt, and picture search.
public partial class MainWindow
{
    const string ScoutPlanSystem = """
        You plan a web exploration for a CONCEPT the user ticked in their memory — its words and, when there is one, its picture.
        Read what the concept IS (by meaning, in any language) and plan how to find more of it on the web.

        Respond with ONLY this JSON, nothing around it:
        {"name": "a short chain name for the concept, at most 6 words",
         "looking_for": "one sentence: what a page must show to count as evidence of the concept",
         "searches": ["up to 3 web searches, most promising first"],
         "pictures": "one image search that would find pictures of the concept"}
        """;

    /// <summary>The concept as Gemini reads it: each ticked block's title and words (trimmed), and
    /// the pictures of the first few.</summary>
    private List<GeminiClient.Part> ScoutConceptParts(ScoutRun run)
    {
        var parts = new List<GeminiClient.Part>();
        var sb = new StringBuilder("CONCEPT — what the user ticked:\n");
        int pics = 0;
        foreach (var b in run.Concept.Take(8))
        {
            sb.AppendLine($"• {b.Title} ({b.AppName}){(string.IsNullOrWhiteSpace(b.Target) ? "" : " — " + b.Target)}");
            var words = (b.OcrText ?? "").Trim();
            if (words.Length > 0) sb.AppendLine("  " + Trunc(words.Replace('\n', ' '), 600));
            if (pics >= 3) continue;
            try
            {
                byte[]? img = !string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath) ? ShotCrypto.DecryptFile(b.ScreenshotPath)
                            : KindOfFile(b.Target ?? "") == "image" && File.Exists(b.Target) ? File.ReadAllBytes(b.Target!) : null;
                if (img is { Length: > 0 } && img.Length < 6_000_000)
                {
                    bool png = img.Length > 4 && img[0] == 0x89 && img[1] == 0x50;
                    parts.Add(new GeminiClient.Part(null, img, png ? "image/png" : "image/jpeg"));
                    pics++;
                }
            }
            catch (Exception ex) { Log.Write("[scout] concept picture: " + ex.Message); }
        }
        parts.Insert(0, new GeminiClient.Part(sb.ToString(), null, null));
        return parts;
    }

    /// <summary>Pages found through a Google image search for the concept's picture words: each
    /// result tile is read for the page it sits on; pages already brought back are skipped.</summary>
    private async Task<List<WebHit>> ScoutPicturesAsync(ScoutRun run, ScoutBrowser web, string key, string name, string lookingFor,
        string pictures, int max, HashSet<string> known, CancellationToken ct)
    {
        var hits = new List<WebHit>();
        try
        {
            ScoutStep(run, "Looking at pictures…", "“" + Trunc(pictures, 40) + "” on Google Images");
            if (!await web.LoadAsync(ScoutBrowser.GoogleImagesUrl(pictures), ct)) return hits;
            var json = await web.EvalStringAsync(ScoutBrowser.ImageResultsJs, ct);
            if (string.IsNullOrWhiteSpace(json)) return hits;
            using var doc = JsonDocument.Parse(json);
            foreach (var r in doc.RootElement.EnumerateArray())
            {
                var page = r.TryGetProperty("lpage", out var lp) ? lp.GetString() ?? "" : "";
                if (page.Length == 0 || known.Contains(ScoutUrlKey(page))) continue;
                var alt = r.TryGetProperty("alt", out var a) ? a.GetString() ?? "" : "";
                var host = r.TryGetProperty("host", out var h) ? h.GetString() ?? "" : "";
                hits.Add(new WebHit(alt.Length > 0 ? alt : host, page, alt, "Google Images"));
                if (hits.Count >= max) break;
            }
            Log.Write($"[scout] pictures \"{pictures}\": {hits.Count} page(s) behind the images");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Log.Write("[scout] pictures: " + ex.Message); }
        return hits;
    }
}
