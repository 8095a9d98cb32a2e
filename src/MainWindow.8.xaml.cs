using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Media.Animation;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using System.Linq;

namespace Recall
{
    public partial class MainWindow : Window
    {
        /// <summary>Parses an LLM reply into (title → body) notes, (url → optional title) links,
        /// and [[id:N]] references. Each heading (<c>#</c> through <c>####</c> at a line start)
        /// starts a new note whose body runs to the next heading; unheaded text accumulates into
        /// the current note. A short unheaded lead-in (under 240 characters, at most two lines)
        /// before the first heading is dropped. A line holding only a URL or a markdown
        /// [text](url) link becomes a link rather than body text; its title is the link text, or
        /// the current heading when that note has no body yet. [[id:N]] markers are collected and
        /// removed from the line. An untitled note takes its first line as title, or the fallback
        /// title. A reply without headings, links or references that yields a single note gets the
        /// fallback title. Bold/backtick marks are stripped from titles, a trailing colon dropped,
        /// and titles are cut to 80 characters. Notes and links are capped at 100 each.</summary>
        internal static (List<(string Title, string Body)> Notes, List<(string Url, string Title)> Links,
            List<long> Refs) ParseReply(string? reply, string fallbackTitle)
        {
            static string CleanTitle(string t)
            {
                t = System.Text.RegularExpressions.Regex.Replace(t, @"[*_`]+", "").Trim().TrimEnd(':').Trim();
                // The title is cut to 80 characters before trimming, so the result can be shorter
                // than 80 if the cut lands before spaces.
                return t.Length <= 80 ? t : t.Substring(0, 80).TrimEnd();
            }

            var notes = new List<(string Title, string Body)>();
            var links = new List<(string Url, string Title)>();
            var refs = new List<long>();
            var heading = new System.Text.RegularExpressions.Regex(@"^\s{0,3}#{1,4}\s+(.+?)\s*#*\s*$");
            var refRx = new System.Text.RegularExpressions.Regex(@"\[\[\s*id\s*:\s*(\d+)\s*\]\]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A lone bullet/number or markdown [text](url) counts; a URL inside a sentence stays body text.
            var linkRx = new System.Text.RegularExpressions.Regex(
                @"^\s*(?:[-*•]\s*|\d+[.)]\s*)?(?:\*\*)?(?:\[([^\]]+)\]\((https?://[^\s)]+)\)|<?(https?://[^\s<>]+?)>?)(?:\*\*)?\s*[.,]?\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            string? title = null;
            var body = new System.Text.StringBuilder();
            void Flush()
            {
                string text = body.ToString().Trim();
                body.Clear();
                if (text.Length == 0) return;
                // The title falls back from the heading to the note's first line, then to
                // fallbackTitle. The first line can only be empty if the text starts with a
                // newline, which Trim already rules out.
                string t = !string.IsNullOrWhiteSpace(title) ? title
                    : (text.Split('\n')[0].Trim() is { Length: > 0 } first ? first : fallbackTitle);
                notes.Add((CleanTitle(t), text));
            }

            // A heading line starts a new note, closing the previous one: the body runs from one
            // heading to the next. A short unheaded lead-in before the first heading is dropped.
            bool headed = false;
            // CRLF is normalised first so that Split('\n') leaves no stray '\r' at the end of each
            // line.
            foreach (string rawLine in (reply ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string line = rawLine.TrimEnd();
                if (heading.Match(line) is { Success: true } m)
                {
                    // The check applies only before the first heading, so text between two
                    // headings is never discarded.
                    if (!headed && title == null)
                    {
                        string lead = body.ToString().Trim();
                        // Only a short lead-in is dropped, meaning under 240 characters and at
                        // most two lines. A longer preamble falls through to Flush and becomes its
                        // own note, titled by its first line.
                        if (lead is { Length: < 240 } && lead.Split('\n').Length <= 2) body.Clear();
                    }
                    Flush();
                    title = m.Groups[1].Value;
                    headed = true;
                    continue;
                }
                // [[id:N]] references are collected and removed from the line; a line holding
                // nothing else is skipped.
                bool onlyRefs = false;
                foreach (System.Text.RegularExpressions.Match rm in refRx.Matches(line))
                    if (long.TryParse(rm.Groups[1].Value, out long rid) && !refs.Contains(rid)) refs.Add(rid);
                // The line is stripped only when a marker is present, so a line with no reference
                // keeps its leading whitespace.
                if (refRx.IsMatch(line))
                {
                    line = refRx.Replace(line, "").Trim();
                    onlyRefs = line.Length == 0;
                }
                // A lone URL line becomes a link; it takes the current heading as its title
                // when that note has no body yet.
                if (!onlyRefs && linkRx.Match(line) is { Success: true } lm)
                {
                    // Group 2 is the URL of a markdown [text](url) link and group 3 is a bare or
                    // angle-bracketed URL. Exactly one of them matches.
                    string linkUrl = lm.Groups[2].Success ? lm.Groups[2].Value : lm.Groups[3].Value;
                    string? linkTitle = lm.Groups[1].Success ? lm.Groups[1].Value
                        : headed && body.Length == 0 ? title : null;
                    // Duplicate URLs keep the first title seen. A later occurrence never replaces
                    // it, even when it carries link text.
                    if (!links.Any(x => x.Url == linkUrl))
                        links.Add((linkUrl, linkTitle is null ? null : CleanTitle(linkTitle)));
                }
                else if (!onlyRefs) body.AppendLine(line);
            }
            Flush();
            // A single unheaded section with no links or references is the whole answer and
            // takes the fallback title.
            if (!headed && notes.Count == 1 && links.Count == 0 && refs.Count == 0)
                notes[0] = (CleanTitle(fallbackTitle), notes[0].Body);
            // The caps apply after parsing, so references are collected from the whole reply even
            // past the hundredth note.
            if (notes.Count > 100) notes.RemoveRange(100, notes.Count - 100);
            if (links.Count > 100) links.RemoveRange(100, links.Count - 100);
            return (notes, links, refs);
        }
    }
}
