using System.Text.RegularExpressions;

namespace Recall;

/// <summary>
/// Pulls candidate keywords out of a captured page or a selection so the
/// new highlight comes pre-loaded with ~3 guesses (WF#74) — never saved
/// until the user has seen them (see KeywordDialog). More or fewer is
/// fine, and nothing here is ever authoritative.
/// </summary>
public static class KeywordSuggest
{
    private const int MaxKeywords = 3;

    /// <summary>A transcript is longer and messier than a title — keep the first sentence or two.</summary>
    public static string FromSpeech(string? transcript)
    {
        if (string.IsNullOrWhiteSpace(transcript)) return "";
        // First sentence (or so) — a whole paragraph would leave three garbage "keywords".
        int stop = transcript.IndexOfAny(['.', '!', '?', '\n']);
        // A stop at index 8 or earlier is treated as too short, so the text is cut at 120
        // characters instead; the whole transcript still feeds in as the low-weight body.
        var basis = stop > 8 ? transcript[..stop] : transcript[..Math.Min(120, transcript.Length)];
        return From(basis, null, transcript);
    }

    /// <param name="title">Window/page title — strongest single signal.</param>
    /// <param name="url">Full URL if known; host + path segments add a little.</param>
    /// <param name="ocr">Whatever visible text we have (OCR, selection text, etc.).</param>
    public static string From(string? title, string? url, string? ocr)
    {
        var scores = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var inTitle = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        void Add(string? raw, int weight, bool titleish)
        {
            foreach (var w in Words(raw ?? ""))
            {
                // Order is recorded only on first sight; the earlier source, and the earlier
                // position within it, wins ties.
                if (!scores.ContainsKey(w)) order[w] = order.Count;
                scores[w] = scores.GetValueOrDefault(w) + weight;
                if (titleish) inTitle.Add(w);
            }
        }

        Add(StripBrowserTail(title ?? ""), 10, true);

        if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            Add(uri.Host.Replace("www.", " "), 8, true);       // the site is a strong topic signal
            Add(uri.AbsolutePath.Replace('/', ' ').Replace('-', ' ').Replace('_', ' '), 6, true);
        }

        // OCR text is the richest source but the noisiest too — count words
        // by how often they recur rather than trusting one mention.
        var body = ocr ?? "";
        // The body is capped at 4000 characters, so words past that cap never count.
        if (body.Length > 4000) body = body[..4000];   // don't tokenise a whole novel per keystroke
        Add(body, 1, false);

        // Score = frequency + bonus for appearing in the title/URL area,
        // where a real topic is most likely to sit.
        var pick = scores.Keys
            .OrderByDescending(w => scores[w] + (inTitle.Contains(w) && scores[w] > 10 ? 25 : 0))
            .ThenBy(w => order[w])
            .Take(MaxKeywords)
            .ToList();

        // The top three are chosen by score but shown in first-seen order, so the title words read
        // in their original order.
        pick.Sort((a, b) => order[a].CompareTo(order[b]));    // keep title order, not score order
        return string.Join(" ", pick);
    }

    /// <summary>"Page Title — Google Chrome" → "Page Title".</summary>
    private static string StripBrowserTail(string title)
    {
        // The title is checked against each tail in turn and only the first match is removed.
        foreach (var tail in new[] { " - Google Chrome", " — Google Chrome",
                                     " - Microsoft\u200B Edge", " - Microsoft Edge", " - Brave", " - Mozilla Firefox" })
            if (title.EndsWith(tail, StringComparison.OrdinalIgnoreCase))
                return title[..^tail.Length];
        return title;
    }

    private static readonly HashSet<string> WebChrome = new(StringComparer.OrdinalIgnoreCase)
    {
        "google", "chrome", "edge", "firefox", "safari", "brave", "mozilla",
        "tab", "tabs", "http", "https", "www", "com", "net", "org", "html", "htm", "php", "aspx",
        "index", "sign", "signin", "login", "logout", "register", "account", "menu", "home",
        "search", "skip", "main", "content", "navigation", "nav", "footer", "header", "sidebar",
        "cookie", "cookies", "accept", "decline", "privacy", "terms", "policy", "consent",
        "click", "here", "more", "read", "view", "back", "next", "previous", "close", "open",
        "loading", "error", "page", "site", "website", "web", "link", "links", "url", "share",
        "print", "help", "support", "contact", "about", "settings", "profile", "new", "all",
        "your", "you", "our", "we", "us", "the", "and", "for", "with", "from", "this", "that",
        "will", "can", "are", "was", "has", "have", "not", "but", "its",
    };

    private static IEnumerable<string> Words(string text)
    {
        // Keep hyphenated/apostrophised words whole ("child's") and drop everything
        // else, including common browser and web-page chrome words.
        foreach (Match m in Regex.Matches(text, @"[\p{L}][\p{L}\p{Nd}'’-]{2,}"))
        {
            var w = m.Value.Trim('-', '\'', '’').ToLowerInvariant();
            // After trimming edge hyphens and apostrophes, the word must still be 3 to 24
            // characters long.
            if (w.Length is < 3 or > 24) continue;
            if (WebChrome.Contains(w)) continue;
            if (!w.Any(char.IsLetter)) continue;   // pure numbers are never a useful keyword
            yield return w;
        }
    }
}
