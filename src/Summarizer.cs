using System.Text.RegularExpressions;

namespace Recall;

/// <summary>
/// Extractive summaries, all local: sentences are ranked by how many of the text's frequent words
/// they carry, the best third (up to seven) come back in reading order as key points, the most frequent words as key
/// terms.
/// </summary>
public static class Summarizer
{
    const int MaxPoints = 7, MaxTerms = 8;

    static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "the","a","an","and","or","but","if","then","of","to","in","on","at","by","for","with","from","as","is","are","was",
        "were","be","been","being","it","its","this","that","these","those","there","here","i","you","he","she","we","they",
        "me","him","her","us","them","my","your","his","our","their","not","no","so","do","does","did","have","has","had",
        "will","would","can","could","should","may","might","must","just","also","than","too","very","about","into","out",
        "up","down","over","more","most","some","any","all","what","which","who","when","where","why","how","one","new",
    };

    static readonly Regex WordRx = new(@"[\p{L}][\p{L}\p{N}'’-]*", RegexOptions.Compiled);
    static readonly Regex SentenceRx = new(@"(?<=[.!?])\s+|\n+", RegexOptions.Compiled);

    public static SummaryResult Summarize(IReadOnlyList<string> texts)
    {
        var all = string.Join("\n", texts.Where(t => !string.IsNullOrWhiteSpace(t)));
        var words = WordRx.Matches(all).Select(m => m.Value.ToLowerInvariant()).ToList();
        var freq = words.Where(w => w.Length > 2 && !Stop.Contains(w))
                        .GroupBy(w => w).ToDictionary(g => g.Key, g => g.Count());

        // A point is a sentence of 6 to 60 words; a repeated one (the same text captured twice)
        // counts once.
        var sentences = SentenceRx.Split(all).Select(s => Regex.Replace(s, @"\s+", " ").Trim())
            .Where(s => { int n = WordRx.Matches(s).Count; return n >= 6 && n <= 60; })
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var ranked = sentences.Select((s, i) =>
        {
            var ws = WordRx.Matches(s).Select(m => m.Value.ToLowerInvariant()).ToList();
            double score = ws.Sum(w => freq.TryGetValue(w, out var f) ? f : 0) / Math.Sqrt(ws.Count);
            return (s, i, score);
        }).OrderByDescending(x => x.score).Take(Math.Clamp((sentences.Count + 2) / 3, 1, MaxPoints)).OrderBy(x => x.i).Select(x => x.s).ToList();

        var terms = freq.Where(kv => kv.Value > 1).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key)
                        .Take(MaxTerms).Select(kv => kv.Key).ToList();
        return new SummaryResult { BlockCount = texts.Count, WordCount = words.Count, Points = ranked, KeyTerms = terms };
    }

    /// <summary>The first readable line of OCR text, cut at a word to <paramref name="max"/>
    /// characters; null when no line has three letters in a row.</summary>
    public static string? Headline(string? text, int max)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        foreach (var raw in text.Split('\n'))
        {
            var line = Regex.Replace(raw, @"\s+", " ").Trim();
            if (!Regex.IsMatch(line, @"\p{L}{3}")) continue;
            if (line.Length <= max) return line;
            int cut = line.LastIndexOf(' ', max - 1);
            return (cut > max / 2 ? line[..cut] : line[..(max - 1)]).TrimEnd() + "…";
        }
        return null;
    }
}
