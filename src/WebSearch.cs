using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Recall;

/// <summary>Keyless web search: Wikipedia's own search and DuckDuckGo's plain-HTML page.
/// Never throws; offline or a source that doesn't answer gives fewer (or no) hits.</summary>
public static class WebSearch
{
    static readonly HttpClient Http = MakeHttp();
    static HttpClient MakeHttp()
    {
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) ZalveMex");
        return h;
    }

    public static async Task<List<WebHit>> SearchAsync(string query, int max)
    {
        var hits = new List<WebHit>();
        if (string.IsNullOrWhiteSpace(query) || max <= 0) return hits;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var wiki = WikipediaAsync(query, Math.Max(1, max / 3));
        var ddg = DuckDuckGoAsync(query, max);
        foreach (var h in (await wiki).Concat(await ddg))
            if (hits.Count < max && seen.Add(h.Url.TrimEnd('/'))) hits.Add(h);
        return hits;
    }

    static async Task<List<WebHit>> WikipediaAsync(string query, int max)
    {
        var list = new List<WebHit>();
        try
        {
            var json = await Http.GetStringAsync("https://en.wikipedia.org/w/api.php?action=query&list=search&format=json&srlimit="
                + max + "&srsearch=" + Uri.EscapeDataString(query));
            using var doc = JsonDocument.Parse(json);
            foreach (var r in doc.RootElement.GetProperty("query").GetProperty("search").EnumerateArray())
            {
                var title = r.GetProperty("title").GetString() ?? "";
                var snip = OneNoteImport.StripHtml(r.TryGetProperty("snippet", out var s) ? s.GetString() ?? "" : "");
                list.Add(new WebHit(title, "https://en.wikipedia.org/wiki/" + Uri.EscapeDataString(title.Replace(' ', '_')), snip, "Wikipedia"));
            }
        }
        catch (Exception ex) { Log.Write("[websearch] wikipedia: " + ex.Message); }
        return list;
    }

    static async Task<List<WebHit>> DuckDuckGoAsync(string query, int max)
    {
        var list = new List<WebHit>();
        try
        {
            var html = await Http.GetStringAsync("https://html.duckduckgo.com/html/?q=" + Uri.EscapeDataString(query));
            var links = Regex.Matches(html, "<a[^>]*class=\"result__a\"[^>]*href=\"([^\"]+)\"[^>]*>(.*?)</a>", RegexOptions.Singleline);
            var snips = Regex.Matches(html, "class=\"result__snippet\"[^>]*>(.*?)</a>", RegexOptions.Singleline);
            for (int i = 0; i < links.Count && list.Count < max; i++)
            {
                var url = WebUtility.HtmlDecode(links[i].Groups[1].Value);
                // Result links go through DuckDuckGo's redirect; the real address is its uddg parameter.
                var m = Regex.Match(url, "[?&]uddg=([^&]+)");
                if (m.Success) url = Uri.UnescapeDataString(m.Groups[1].Value);
                if (url.StartsWith("//")) url = "https:" + url;
                if (!url.StartsWith("http") || url.Contains("duckduckgo.com/y.js")) continue;   // ads
                list.Add(new WebHit(OneNoteImport.StripHtml(links[i].Groups[2].Value), url, i < snips.Count ? OneNoteImport.StripHtml(snips[i].Groups[1].Value) : "", "Web"));
            }
        }
        catch (Exception ex) { Log.Write("[websearch] duckduckgo: " + ex.Message); }
        return list;
    }

}
