using System.Text;
using System.Text.RegularExpressions;

namespace Recall;

/// <summary>
/// Lightweight structure inference for extracted plain text (no ML needed).
/// Block types cover titles, headings, list items, key-value rows, rules
/// and plain paragraphs.
/// </summary>
public static class TextStruct
{
    public enum Kind { Title, Heading1, Heading2, Heading3, Bullet, Numbered, KeyValue, Rule, Para }
    public readonly record struct Span(string Text, bool Bold, bool Italic, string? Link);
    public sealed record Seg(Kind Kind, List<Span> Spans, int BlanksBefore, string? Marker = null);

    public static List<Seg> Parse(string? text)
    {
        // CRLF is replaced before lone CR so a Windows line break yields one line, not a line plus
        // a blank. Tabs become four spaces so indented lines trim the same way.
        string[] lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n')
                                     .Replace("\t", "    ").Split('\n');
        List<Seg> segs = new();
        bool first = true;
        int blanks = 0;

        for (int i = 0; i < lines.Length; i++)
        {
            string t = lines[i].Trim();
            if (t.Length == 0) { blanks++; continue; }

            // A line counts as last in its block when the next line is blank or the text ends. The
            // sub-heading rule below needs a line that stands alone between blank lines.
            bool isLast = i + 1 >= lines.Length || lines[i + 1].Trim().Length == 0;
            Seg? s = null;

            if (IsRuleLine(t, out char rc))
            {
                // An underline directly under a plain line is a setext-style
                // heading ("DAILY USAGE REPORT" over "========="); anything
                // else is a divider.
                if (blanks == 0 && segs.Count > 0 && segs[^1].Kind == Kind.Para)
                    segs[^1] = segs[^1] with { Kind = rc == '=' ? Kind.Heading1 : Kind.Heading2 };
                else
                    s = new Seg(Kind.Rule, [], blanks);
            }
            else if (t.StartsWith("### "))
                s = new Seg(Kind.Heading3, Inline(t[4..].Trim()), blanks);
            else if (t.StartsWith("## "))
                s = new Seg(Kind.Heading2, Inline(t[3..].Trim()), blanks);
            else if (t.StartsWith("# "))
                s = new Seg(Kind.Heading1, Inline(t[2..].Trim()), blanks);
            // *, -, – and • are common converter bullet marks.
            else if (t is ['*' or '-' or '–' or '•', ' ', ..])
                s = new Seg(Kind.Bullet, Inline(t[2..].Trim()), blanks, "•");
            else if (NumPat.Match(t) is { Success: true } nm)
                s = new Seg(Kind.Numbered, Inline(nm.Groups["t"].Value), blanks,
                    nm.Groups["n"].Value + ".");
            else if (IsAllCapsHeading(t)
                     && (blanks > 0 || segs.Count == 0
                         || segs[^1].Kind switch { Kind.KeyValue or Kind.Para => false, _ => true }))
                s = new Seg(Kind.Heading2, Inline(t), blanks);
            else if (t.Length <= 60 && t.IndexOf(':') == t.Length - 1)
                s = new Seg(Kind.Heading3, Inline(t[..^1].Trim()), blanks);
            else if (KvPat.Match(t) is { Success: true } kv
                     && (MatchesKv(lines, i - 1) || MatchesKv(lines, i + 1)))
                s = new Seg(Kind.KeyValue, Inline(kv.Groups["v"].Value), blanks,
                    kv.Groups["k"].Value.Trim());
            // A short non-sentence line between paragraphs is a sub-heading.
            else if (!first && t.Length < 50 && blanks > 0 && isLast && !EndsSentence(t))
                s = new Seg(Kind.Heading3, Inline(t), blanks);
            else
                s = new Seg(Kind.Para, Inline(t), blanks);

            if (s is not null)
            {
                // First substantive block that is a plain line and short enough
                // reads as the document title.
                if (first && s.Kind is >= Kind.Heading1 and <= Kind.Heading3 or Kind.Para && t.Length <= 100)
                    s = s with { Kind = Kind.Title };
                segs.Add(s);
                blanks = 0;
            }
            // This is cleared after the first non-blank line even when no block was added (the
            // underline case), so no later line can become the title.
            first = false;
        }
        return segs;
    }

    // --- inline: bold / italic / autolink ------------------------------
    public static List<Span> Inline(string s)
    {
        List<Span> spans = new();
        int last = 0;
        foreach (Match m in InlinePat.Matches(s))
        {
            // Plain text between the previous match and this one is kept as its own unformatted
            // span.
            if (m.Index > last) spans.Add(new(s[last..m.Index], false, false, null));
            if (m.Groups["b"].Success) spans.Add(new(m.Groups["b"].Value, true, false, null));
            else if (m.Groups["i"].Success) spans.Add(new(m.Groups["i"].Value, false, true, null));
            else
            {
                string raw = m.Groups["u"].Value;
                string u = raw.TrimEnd('.', ',', ')', ']', '}', '!', '?', ';', ':', '\'', '"');
                spans.Add(ToLink(u) is { } href ? new Span(u, false, false, href) : new Span(u, false, false, null));
                if (u.Length < raw.Length) spans.Add(new(raw[u.Length..], false, false, null));
            }
            last = m.Index + m.Length;
        }
        // Text after the last match. An empty input gives an empty list.
        if (last < s.Length) spans.Add(new(s[last..], false, false, null));
        return spans;
    }

    private static string? ToLink(string t)
    {
        // Fragments under four characters never become links.
        if (t.Length < 4) return null;
        if (t.Contains('@') && !t.Contains("//")) return "mailto:" + t;
        if (!Uri.TryCreate(t.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? "https://" + t : t, UriKind.Absolute, out Uri? u) || (u.Scheme != "http" && u.Scheme != "https"))
            return null;
        return u.ToString();
    }

    /// <summary>
    /// A key-value row counts as one when it sits next to another KV row —
    /// either end of the contiguous key-value block.
    /// </summary>
    private static bool MatchesKv(string[] lines, int i)
        => (uint)i < (uint)lines.Length && KvPat.IsMatch(lines[i].Trim());

    private static bool IsRuleLine(string t, out char c)
    {
        // The caller skips empty lines, so t[0] always exists here.
        c = t[0];
        // Three or more of the same mark ("---", "===", "___", "***") counts as a rule. Shorter
        // runs stay ordinary text.
        return t.Length >= 3 && c is '-' or '=' or '_' or '*' && t.All(ch => ch == t[0]);
    }

    /// <summary>
    /// Detects a heading line typed in capitals, the way converters emit
    /// them: "FIELD DESCRIPTIONS", "THIS MONTH BY SERVICE".
    /// Short, at least two letters, no lowercase, no period ending, and not a URL.
    /// </summary>
    private static bool IsAllCapsHeading(string t)
        => t.Length is >= 3 and <= 60
           && t.Count(char.IsLetter) >= 2
           && !t.Any(char.IsLower)
           && !t.EndsWith('.')
           && !t.Contains("://");

    /// <summary>
    /// A trailing comma, semicolon or colon also counts, so a line that continues a sentence is
    /// never taken as a sub-heading.
    /// </summary>
    private static bool EndsSentence(string t)
        => t[^1] is '.' or '?' or '!' or ',' or ';' or ':';

    // --- symbol-aware splitting (verbatim text segments) ---------------
    public static IEnumerable<(string Text, bool Sym)> SplitSymbols(string s)
    {
        StringBuilder sb = new();
        bool isSym = false;
        for (int i = 0; i < s.Length; i++)
        {
            // A surrogate pair is joined into one code point, and i skips past the low half.
            int cp = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])
                ? char.ConvertToUtf32(s[i], s[++i]) : s[i];
            // Variation selectors and zero-width space/joiner are dropped.
            if (cp is >= 0xFE00 and <= 0xFE0F or 0x200B or 0x200D) continue;
            bool sym = cp is 0x20E3 or 0x2139
                || cp is >= 0x2600 and <= 0x27BF
                || cp is >= 0x2B00 and <= 0x2BFF
                || cp is >= 0x1F000 and <= 0x1FAFF;
            // A new segment starts whenever text switches between symbol and non-symbol
            // characters. "Hi 👋 there" gives three segments.
            if (sb.Length > 0 && sym != isSym)
            {
                yield return (sb.ToString(), isSym);
                sb.Clear();
            }
            isSym = sym;
            sb.Append(char.ConvertFromUtf32(cp));
        }
        if (sb.Length > 0) yield return (sb.ToString(), isSym);
    }

    private static readonly Regex KvPat = new(@"^(?<k>[^:\s][^:]{0,34}):\s+(?<v>\S.*)$", RegexOptions.Compiled);
    /// <summary>
    /// One to three digits, then '.' or ')'. "12) Item" gives marker "12." and text "Item".
    /// </summary>
    private static readonly Regex NumPat = new(@"^(?<n>\d{1,3})[.)]\s+(?<t>\S.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Bold is tried before italic, so "**x**" is never read as two italics. The italic lookarounds
    /// skip asterisks inside words such as "a*b*c".
    /// </summary>
    private static readonly Regex InlinePat = new(
        @"\*\*(?<b>[^*]+)\*\*|(?<![\w*])\*(?<i>[^\s*][^*]*)\*(?!\w)" +
        @"|(?<u>https?://\S+|www\.\S+|[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+\.[A-Za-z0-9.\-]+)",
        RegexOptions.Compiled);
}
