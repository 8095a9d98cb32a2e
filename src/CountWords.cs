using System.Text.RegularExpressions;

namespace Recall;

/// <summary>
/// Pulls an explicit item count out of a user's question — "give me 8 files", "5 pdfs",
/// "top ten photos" — so retrieval can match it instead of shipping the same six results
/// whatever was asked. Deterministic on purpose: it has to behave identically every run.
/// </summary>
public static class CountWords
{
    /// <summary>
    /// Case-insensitive, so lookups succeed even on text already lowered.
    /// </summary>
    internal static readonly Dictionary<string, int> Spelled =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
            ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10,
            ["eleven"] = 11, ["twelve"] = 12, ["dozen"] = 12,
            ["fifteen"] = 15, ["twenty"] = 20, ["thirty"] = 30, ["fifty"] = 50, ["hundred"] = 100,
        };

    /// <summary>Ceiling on how many results one answer may return.</summary>
    const int MaxCount = 500;

    /// <summary>Keeps a number followed by a unit ("5 GB", "4k", "60 fps") from reading as a count.</summary>
    const string UnitTail = @"(?!\s*(?:mb|gb|kb|tb|px|%|k\b|fps|hz|bit|p\b|x\d))";

    /// <summary>
    /// The count the user asked for, or null when they didn't ask for one.
    /// </summary>
    public static int? Parse(string? question)
    {
        if (string.IsNullOrWhiteSpace(question)) return null;
        string q = question.ToLowerInvariant();

        // "give me 8", "give 20 photos", "show 5 results" — a number right after the verb.
        // The lookahead keeps "give me 5 GB of disk" and "give me 4k video" from reading as counts.
        var m = Regex.Match(q, @"\b(?:give|show|get|find|fetch|grab|list|make|build)\b[^.\d]{0,18}?(\d{1,3})(?!\d)" + UnitTail);
        // Example: "give me 8 files" yields 8; "give me 5 gb" fails the lookahead and falls
        // through.
        if (m.Success) return Clamp(int.Parse(m.Groups[1].Value));

        // "the top 10 matches", "first 3 results", "latest 6".
        m = Regex.Match(q, @"\b(?:top|first|latest|newest|oldest|best|only|any)\s+(\d{1,3})(?!\d)" + UnitTail);
        if (m.Success) return Clamp(int.Parse(m.Groups[1].Value));

        // The same two patterns with the number written as a word. Only reached when no digit
        // form matched, so "the top 10 of 50" still resolves on "10".
        m = Regex.Match(q, @"\b(?:give|show|get|find|fetch|grab|list|make|build|top|first|latest|newest|only)\b[^.\d]{0,18}?\b("
                         + string.Join("|", Spelled.Keys) + @")\b");
        if (m.Success) return Clamp(Spelled[m.Groups[1].Value]);

        // "a dozen" carries its meaning as a phrase, without a number or a verb.
        if (Regex.IsMatch(q, @"\ba dozen\b")) return 12;

        // "5 pdfs are pictures of my children" — a number directly bound to the plural noun it counts,
        // so the first bare integer in a long sentence isn't taken blindly.
        m = Regex.Match(q, @"\b(\d{1,3})(?!\d)" + UnitTail + @"\s+(?:of\s+)?(?:my\s+)?[a-z]{3,}s\b");
        if (m.Success) return Clamp(int.Parse(m.Groups[1].Value));

        return null;
    }

    /// <summary>
    /// Zero or negative means no count; "give me 900" yields 500.
    /// </summary>
    static int? Clamp(int n) => n <= 0 ? null : Math.Min(n, MaxCount);
}
