/*
 * Converts an HTML string into a WPF FlowDocument in one regex pass over its tags. Script, style,
 * head, title and noscript blocks and comments are removed first. After that, the text between
 * tags goes to the local Text function and each tag goes to Tag. Tag updates the shared formatting
 * State, the pending-bullet flag and the open paragraph. Text opens a paragraph only when it has
 * something to add, and block tags call Leave so the next text starts a new one.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Recall;

/// <summary>
/// Renders simple HTML as a WPF FlowDocument so the calendar invite text shows real structure
/// (paragraphs, bold, bullets, links) instead of a wall of plain text. Deliberately tiny and
/// dependency-free: invites and newsletters only use a handful of tags.
/// </summary>
public static class HtmlFlow
{
    public static FlowDocument ToFlowDocument(string html, string? baseUrl = null)
    {
        var doc = new FlowDocument();

        // Drop non-content elements wholesale.
        html = Regex.Replace(html, @"<(script|style|head|title|noscript)\b[^>]*>.*?</\1>", " ",
                             RegexOptions.IgnoreCase | RegexOptions.Singleline);
        html = Regex.Replace(html, @"<!--.*?-->", " ", RegexOptions.Singleline);

        Paragraph? para = null;
        // State is a struct held in a local that both local functions capture, so Tag's changes
        // are seen by later Text calls; 11.0 is the base size, which Text leaves unset on runs.
        var st = new State { Size = 11.0 };
        bool pendingBullet = false;

        // Open the current paragraph, or start a new one if there isn't one yet.
        Paragraph P()
        {
            if (para == null)
            {
                para = new Paragraph { Margin = new Thickness(0, 0, 0, 6) };
                doc.Blocks.Add(para);
            }
            return para;
        }
        void Leave() => para = null;

        void Text(string raw)
        {
            // Collapse source whitespace, the way a browser would (tabs/newlines in the HTML
            // source are not meaningful — only tags create breaks).
            string t = WebUtility.HtmlDecode(Regex.Replace(raw, @"\s+", " "));
            if (t.Length == 0) return;
            // Whitespace between blocks is dropped when no paragraph is open, so source
            // indentation makes no empty paragraphs; inside a paragraph it stays as a separating
            // space.
            if (string.IsNullOrWhiteSpace(t) && para == null) return;

            var p = P();
            if (pendingBullet)
            {
                p.Inlines.Add(new Run("•  "));
                pendingBullet = false;
            }

            var run = new Run(t);
            if (st.Bold > 0) run.FontWeight = FontWeights.Bold;
            if (st.Italic > 0) run.FontStyle = FontStyles.Italic;
            if (st.Underline > 0) run.TextDecorations = TextDecorations.Underline;
            double size = st.Size;
            // Only sizes strictly between 1 and 80 that differ from 11 are applied; for example
            // text inside an h2 gets 17.
            if (size > 1 && size < 80 && size != 11) run.FontSize = st.Size;

            if (st.Url != null)
            {
                var link = new Hyperlink(run) { Foreground = Brushes.RoyalBlue };
                // An absolute href is used directly, otherwise it is resolved against baseUrl; if
                // neither works the Hyperlink is still added, just without a NavigateUri.
                if (Uri.TryCreate(st.Url, UriKind.Absolute, out var abs))
                    link.NavigateUri = abs;
                else if (baseUrl != null && Uri.TryCreate(new Uri(baseUrl), st.Url, out var rel))
                    link.NavigateUri = rel;
                p.Inlines.Add(link);
            }
            else
            {
                p.Inlines.Add(run);
            }
        }

        int pos = 0;
        foreach (Match m in Regex.Matches(html, @"<[^>]+>"))
        {
            // Text before a tag is emitted before the tag is applied, so a formatting tag affects
            // only the text that follows it.
            if (m.Index > pos) Text(html.Substring(pos, m.Index - pos));
            pos = m.Index + m.Length;
            Tag(m.Value);
        }
        if (pos < html.Length) Text(html.Substring(pos));

        // An input with no text still returns a document with one empty paragraph.
        if (doc.Blocks.Count == 0) doc.Blocks.Add(new Paragraph(new Run("")));
        return doc;

        void Tag(string tag)
        {
            bool close = tag.StartsWith("</");
            var nameM = Regex.Match(tag, @"</?\s*([a-zA-Z0-9]+)");
            string name = nameM.Groups[1].Value.ToLowerInvariant();
            switch (name)
            {
                // These are counters, so nesting works: in <b>a<b>b</b>c</b> the c is still bold.
                case "strong": case "b": st.Bold += close ? -1 : 1; break;
                case "em": case "i": st.Italic += close ? -1 : 1; break;
                case "u": st.Underline += close ? -1 : 1; break;
                case "a":
                    // Links do not nest; any closing a clears the current URL.
                    if (close) st.Url = null;
                    else
                    {
                        var hm = Regex.Match(tag, @"href\s*=\s*(?:""([^""]*)""|'([^']*)')",
                                             RegexOptions.IgnoreCase);
                        string href = hm.Groups[1].Success && hm.Groups[1].Value.Length > 0
                            ? hm.Groups[1].Value : hm.Groups[2].Value;
                        href = WebUtility.HtmlDecode(href).Trim();
                        // Empty, fragment-only and javascript: hrefs set no URL, so their text
                        // renders as plain runs.
                        st.Url = href.Length == 0 || href.StartsWith("#")
                                 || href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
                            ? null : href;
                    }
                    break;
                case "br":
                    P().Inlines.Add(new LineBreak());
                    break;
                case "p": case "div": case "section": case "article": case "blockquote":
                case "tr":
                    Leave();
                    break;
                case "li":
                    Leave();
                    // The bullet is added by Text in front of the first non-blank text, not here,
                    // so it lands in the new paragraph.
                    pendingBullet = true;
                    break;
                case "ul": case "ol":
                    Leave();
                    break;
                case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                    if (close)
                    {
                        st.Size = 11.0;
                        // Closing a heading resets the size to the base 11 rather than to an
                        // earlier value, and does not let the bold counter drop below zero.
                        st.Bold = Math.Max(0, st.Bold - 1);
                        Leave();
                    }
                    else
                    {
                        Leave();
                        st.Bold++;
                        st.Size = name switch { "h1" => 20, "h2" => 17, "h3" => 15, _ => 13 };
                        // The heading paragraph is opened now so that its text cannot join the
                        // previous block.
                        P();
                    }
                    break;
            }
        }
    }

    struct State
    {
        public int Bold;
        public int Italic;
        public int Underline;
        public string? Url;
        public double Size;
    }
}
