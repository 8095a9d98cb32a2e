using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Recall
{
    /// <summary>
    /// Docs storage. A saved document is a folder holding two files:
    ///   • note.pdf   — the rendered <b>master</b>
    ///   • source.xpkg — the editable source (the FlowDocument as a WPF .xpkg package) that
    ///     enables "convert back to editable".
    /// All methods here are stateless helpers (no UI, no settings) so they're easy to keep boring.
    /// </summary>
    public static class DocFlow
    {
        public const string PdfName    = "note.pdf";
        public const string SourceName = "source.xpkg";

        /// <summary>
        /// The editable <c>source.xpkg</c> next to this saved document's PDF, or null when it has none.
        /// </summary>
        public static string? SourcePathFor(string? pdfPath)
        {
            // A bare file name yields an empty directory, so such a path is treated as having no
            // source.
            var dir = Path.GetDirectoryName(pdfPath);
            if (string.IsNullOrEmpty(dir)) return null;
            var source = Path.Combine(dir, SourceName);
            // Null also when the folder exists but holds no source file, which is what marks a
            // document uneditable.
            return File.Exists(source) ? source : null;
        }

        /// <summary>True when this saved document has its editable source (no source = "uneditable").</summary>
        public static bool HasSource(string? pdfPath) => SourcePathFor(pdfPath) != null;

        /// <summary>Save <paramref name="doc"/> as a ZalveMex Doc: the .xpkg source + the master .pdf.</summary>
        public static string Save(FlowDocument doc, string destDir)
        {
            // An existing folder is fine; both files are overwritten.
            Directory.CreateDirectory(destDir);
            var pdf    = Path.Combine(destDir, PdfName);
            var source = Path.Combine(destDir, SourceName);

            var fromRange = new TextRange(doc.ContentStart, doc.ContentEnd);
            // The source is written first so an editable copy exists even if the PDF render below
            // throws.
            using (var fs = File.Create(source))
                fromRange.Save(fs, DataFormats.XamlPackage);

            DocRender.Render(doc, pdf);
            return pdf;
        }

        /// <summary>Load a FlowDocument from a .xpkg source file.</summary>
        public static FlowDocument LoadSource(string srcPath)
        {
            var doc = new FlowDocument();
            var range = new TextRange(doc.ContentStart, doc.ContentEnd);
            using (var fs = File.OpenRead(srcPath))
                range.Load(fs, DataFormats.XamlPackage);
            return doc;
        }

        /// <summary>
        /// Build an editable FlowDocument from plain paste text, with the structures the parser knows: paragraphs,
        /// title and headings, bullets, numbering, rules, "Key: value" lines, bold + italic, links —
        /// and it keeps the paste's blank-line gaps between paragraphs instead of crushing everything together.
        /// Uses the <see cref="TextStruct"/> parser.
        /// </summary>
        public static FlowDocument FromPlainText(string? text)
        {
            var doc = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 14 };
            var ruleBrush = new SolidColorBrush(Color.FromRgb(0xC9, 0xC9, 0xC9));
            List? currentList = null;

            // A list is only added to the document once it ends, so any non-list block, a marker
            // change or the end of input must call this first or the list is lost or misordered.
            void EndList() { if (currentList != null) { doc.Blocks.Add(currentList); currentList = null; } }

            foreach (var seg in TextStruct.Parse(text ?? ""))
            {
                // Any number of blank lines maps to one fixed 9 px gap; the count itself is not
                // used beyond zero or not.
                var gap = seg.BlanksBefore > 0 ? 9.0 : 0.0;   // preserved paste gap before this block

                if (seg.Kind == TextStruct.Kind.Bullet || seg.Kind == TextStruct.Kind.Numbered)
                {
                    var markerStyle = seg.Kind == TextStruct.Kind.Bullet ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal;
                    // A bullet following a numbered item (or the reverse) closes the open list and
                    // starts a new one.
                    if (currentList == null || currentList.MarkerStyle != markerStyle)
                    { EndList(); currentList = new List { MarkerStyle = markerStyle, Margin = new Thickness(24, 3, 0, 5), Padding = new Thickness(0) }; }

                    var item = new Paragraph { Margin = new Thickness(0, 0, 0, 2) };
                    AddSpans(item, seg.Spans);
                    currentList.ListItems.Add(new ListItem(item));
                    continue;
                }

                EndList();
                var p = new Paragraph();
                switch (seg.Kind)
                {
                    case TextStruct.Kind.Title:
                        p.FontSize = 25; p.FontWeight = FontWeights.Bold;
                        p.BorderBrush = ruleBrush; p.BorderThickness = new Thickness(0, 0, 0, 1);
                        p.Padding = new Thickness(0, 0, 0, 6); p.Margin = new Thickness(0, 0, 0, 12);
                        break;
                    case TextStruct.Kind.Heading1:
                        p.FontSize = 20; p.FontWeight = FontWeights.Bold;
                        // Headings take the larger of the paste gap and their own minimum space,
                        // so a 9 px gap still gets 16 px here.
                        p.Margin = new Thickness(0, Math.Max(gap, 16.0), 0, 4);
                        break;
                    case TextStruct.Kind.Heading2:
                        p.FontSize = 17; p.FontWeight = FontWeights.Bold;
                        p.Margin = new Thickness(0, Math.Max(gap, 14.0), 0, 3);
                        break;
                    case TextStruct.Kind.Heading3:
                        p.FontSize = 15; p.FontWeight = FontWeights.Bold;
                        p.Margin = new Thickness(0, Math.Max(gap, 12.0), 0, 2);
                        break;
                    case TextStruct.Kind.Rule:
                        p.BorderBrush = ruleBrush; p.BorderThickness = new Thickness(0, 0, 0, 1);
                        p.Margin = new Thickness(0, 10, 0, 10);
                        break;
                    case TextStruct.Kind.KeyValue:
                        p.Margin = new Thickness(0, gap, 0, 2);
                        // The marker holds the key; the colon and two-space separator are added
                        // here, not taken from the paste.
                        p.Inlines.Add(new Bold(new Run(seg.Marker + ":")));
                        p.Inlines.Add(new Run("  "));
                        break;
                    default:
                        p.Margin = new Thickness(0, gap, 0, 2);
                        break;
                }
                AddSpans(p, seg.Spans);
                doc.Blocks.Add(p);
            }
            EndList();

            // An empty or all-blank paste still returns one empty paragraph so the editor has
            // somewhere to type.
            if (doc.Blocks.Count == 0) doc.Blocks.Add(new Paragraph(new Run("")));
            return doc;
        }

        /// <summary>Turn inline spans (bold / italic / link) into WPF inlines on the paragraph.</summary>
        private static void AddSpans(Paragraph p, List<TextStruct.Span> spans)
        {
            foreach (var span in spans)
            {
                if (span.Text.Length == 0) continue;
                Inline inline = new Run(span.Text);
                if (span.Italic) inline = new Italic(inline);
                // Bold wraps Italic, so a span marked both shows as bold italic.
                if (span.Bold) inline = new Bold(inline);
                // A link that is not an absolute URI keeps its styled text but gets no hyperlink.
                if (span.Link != null && Uri.TryCreate(span.Link, UriKind.Absolute, out var uri))
                    inline = new Hyperlink(inline) { NavigateUri = uri };
                p.Inlines.Add(inline);
            }
            // Keeps even a paragraph with only empty spans non-empty, so rules and blank lines
            // still take up their height.
            if (p.Inlines.Count == 0) p.Inlines.Add(new Run(""));
        }

        /// <summary>Plain text of a document.</summary>
        public static string PlainText(FlowDocument doc)
        {
            var r = new TextRange(doc.ContentStart, doc.ContentEnd);
            // Trimmed, so surrounding blank lines and the trailing paragraph break are not part of
            // the result.
            return r.Text.Trim();
        }
    }
}
