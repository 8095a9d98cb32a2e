using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Recall;

/// <summary>
/// Turns HTML (e-mail bodies above all) into readable plain text, keeping links usable: an opaque
/// marked link rides through the text as "␂url␃label" and survives line reflowing, so the renderer
/// can turn it back into a real clickable Hyperlink later. Shared by the e-mail reader and the
/// calendar-invite view.
/// </summary>
public static class HtmlText
{
    /// <summary>
    /// These control characters bracket link tokens as LinkStart url LinkSep label. Labels have
    /// them replaced with spaces so tokens cannot be forged.
    /// </summary>
    public const char LinkStart = '\u0002';
    public const char LinkSep = '\u0003';

    /// <summary>
    /// Core HTML-to-text pass. Tags and whitespace are source formatting, meaningful only as line
    /// breaks; anchors become marked, URL-resolved labels.
    /// </summary>
    public static string Convert(string html, string? baseUrl = null)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        string t = Regex.Replace(html, @"<(script|style|head|title|noscript)\b[^>]*>.*?</\1>", " ",
                                 RegexOptions.IgnoreCase | RegexOptions.Singleline);
        t = Regex.Replace(t, @"<!--.*?-->", " ", RegexOptions.Singleline);

        // Anchors first, while their tags still exist. The URL rides through the text encoded and
        // opaque; every later step (tag strip, whitespace collapse, reflow) works on spaces only,
        // so it arrives intact and the renderer can turn it back into a real link.
        t = Regex.Replace(t, @"<a\b[^>]*?href\s*=\s*(?:""([^""]*)""|'([^']*)')[^>]*>(.*?)</a>",
                          m => EncodeAnchor(
                              m.Groups[1].Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : m.Groups[2].Value,
                              m.Groups[3].Value, baseUrl),
                          RegexOptions.IgnoreCase | RegexOptions.Singleline);

        t = Regex.Replace(t, @"<h1\b[^>]*>", "\n# ", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"<h2\b[^>]*>", "\n## ", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"<h[3-6]\b[^>]*>", "\n### ", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"<li\b[^>]*>", "\n- ", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        // Block-closing tags become a blank line. The collapse loop below cuts longer runs down to
        // one blank line.
        t = Regex.Replace(t, @"</(p|div|h[1-6]|li|tr|ul|ol|table|section|article|header|footer|blockquote)\s*>",
                          "\n\n", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"<[^>]+>", "");
        // Entities are decoded only after tags are stripped, so an encoded &lt;b&gt; survives as
        // literal text.
        t = WebUtility.HtmlDecode(t);
        var lines = new List<string>();
        int blank = 0;
        foreach (string raw in t.Replace("\r", "").Split('\n'))
        {
            string line = Regex.Replace(raw, @"[ \t\f\u00A0]+", " ").Trim();
            // Leading blank lines are never added. The final Trim removes a trailing one.
            if (line.Length == 0) { if (lines.Count > 0 && blank++ < 1) lines.Add(""); }   // at most one blank line
            else { blank = 0; lines.Add(line); }
        }
        return string.Join("\n", lines).Trim();
    }

    static string EncodeAnchor(string href, string inner, string? baseUrl)
    {
        string label = Regex.Replace(inner, @"<[^>]+>", " ");
        label = WebUtility.HtmlDecode(label);
        label = Regex.Replace(label, @"\s+", " ").Trim();
        // An anchor with no visible label turns into a single space, and its URL is dropped.
        if (label.Length == 0) return " ";
        string? url = ResolveUrl(WebUtility.HtmlDecode(href).Trim(), baseUrl);
        if (url == null) return " " + label + " ";           // not an http/mailto link — keep plain
        var sb = new StringBuilder(" ");
        // Each word gets its own copy of the URL, so reflow can break lines between words. For
        // example, "Read more" becomes two tokens that carry the same URL.
        foreach (string w in label.Split(' '))               // keep every word its own token...
        {
            if (w.Length == 0) continue;
            string x = w.Replace(LinkStart, ' ').Replace(LinkSep, ' ');
            sb.Append(LinkStart).Append(url).Append(LinkSep).Append(x).Append(' ');   // ...and marked
        }
        return sb.ToString();
    }

    static string? ResolveUrl(string href, string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(href)) return null;
        if (href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) return null;   // never
        if (href.StartsWith("#")) return null;                                                  // in-page jump
        if (Uri.TryCreate(href, UriKind.Absolute, out var abs))
            return abs.Scheme is "http" or "https" or "mailto" ? abs.ToString() : null;
        if (!string.IsNullOrEmpty(baseUrl) && Uri.TryCreate(new Uri(baseUrl), href, out var rel)
            && rel.Scheme is "http" or "https")
            return rel.ToString();                                                              // relative, e.g. /support/...
        return null;
    }
}
