using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>Extract a time-range phrase from either end of the query.
    /// Tries longer phrases first so "less than a week ago" beats "a week ago".</summary>
    private static (DateRange Range, string Remainder)? ExtractTime(string query)
    {
        var words = query.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2) return null; // need at least a time phrase + something else

        // From END: try the last N words as a range phrase.
        for (int cut = Math.Min(4, words.Length - 1); cut >= 1; cut--)
        {
            // The loop stops at cut 1 and caps at Length-1, so at least one word is always left as
            // the remainder.
            var tail = string.Join(' ', words[^cut..]);
            var parsed = ParseRange(tail);
            if (parsed != null)
                return (parsed, string.Join(' ', words[..^cut]));
        }
        // From START: try "past a week", "last 3 days", "today".
        for (int cut = Math.Min(4, words.Length - 1); cut >= 1; cut--)
        {
            var head = string.Join(' ', words[..cut]);
            var parsed = ParseRange(head);
            if (parsed != null)
                return (parsed, string.Join(' ', words[cut..]));
        }
        return null;
    }

    /// <summary>Given raw user text, return a target local date if it looks
    /// like a date query ("today", "2021-07-14", "last friday", "3 days ago"),
    /// otherwise null. Deliberately conservative — only fire for inputs that
    /// actually read as a date.</summary>
    private static DateTime? ParseDateQuery(string raw)
    {
        var q = raw.Trim().ToLowerInvariant();
        if (q.Length == 0) return null;
        var now = DateTime.Today;
        switch (q)
        {
            case "today" or "tod" or "now": return now;
            case "yda" or "yesterday" or "yest": return now.AddDays(-1);
            case "tom" or "tomorrow": return now.AddDays(1);
        }
        var d = System.Text.RegularExpressions.Regex.Match(q, @"^(\d+|a|an|one|two|three|four|five|six|seven|eight|nine|ten)\s+days?\s+ago$");
        if (d.Success)
        {
            var ns = d.Groups[1].Value;
            // Digits parse directly, words go through NumWords; an unknown word or "0" gives 0 and
            // falls through to later checks.
            int n = int.TryParse(ns, out var direct) ? direct : NumWords.GetValueOrDefault(ns, 0);
            if (n > 0) return now.AddDays(-n);
        }
        // "last <weekday>" rolls to the most recent past occurrence.
        bool last = q.StartsWith("last ");
        var target = WeekdayIndex((last ? q[5..] : q).Trim());
        if (target is { } t)
        {
            // Days back to the most recent t, 0..6; +7 keeps the left side non-negative. E.g.
            // today Tuesday (2), target Friday (5): (2-5+7)%7 = 4 days back.
            int diff = ((int)now.DayOfWeek - t + 7) % 7;
            // A bare weekday matching today gives today, but "last" with diff 0 goes back a full
            // week.
            return now.AddDays(-(last && diff == 0 ? 7 : diff));
        }
        // Formats like 2021-07-14, Jul 14, 14 Jul 2021 — DateTime.Parse handles
        // most. Require it to at least contain a month-name or slash so bare
        // numbers like "3000" don't get matched.
        if (System.Text.RegularExpressions.Regex.IsMatch(q, @"(jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)") ||
            System.Text.RegularExpressions.Regex.IsMatch(q, @"^\d{1,2}/\d{1,2}(/\d{2,4})?$"))
        {
            // Parses the original casing rather than q, using the current culture, and drops any
            // time of day.
            if (DateTime.TryParse(raw.Trim(), out var p)) return p.Date;
        }
        return null;
    }

    private static int? WeekdayIndex(string s)
    {
        // Lets "fri." or "thurs." match.
        s = s.TrimEnd('.');
        string[] names = { "sunday","monday","tuesday","wednesday","thursday","friday","saturday" };
        for (int i = 0; i < 7; i++)
            if (names[i] == s || names[i][..3] == s) return i;
        // The three-letter check already covers "tue", so only the longer abbreviations need their
        // own cases.
        if (s == "tues") return 2;       // "tue" is covered by names[2][..3]
        if (s is "thur" or "thurs") return 4;
        return null;
    }
}
