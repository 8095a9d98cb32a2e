using System.IO;
using System.Linq;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using WpfImage = System.Windows.Controls.Image;
using WpfPara = System.Windows.Documents.Paragraph;
using WpfSpan = System.Windows.Documents.Span;
using WpfRun = System.Windows.Documents.Run;
using WpfBold = System.Windows.Documents.Bold;
using WpfList = System.Windows.Documents.List;
using WpfLineBreak = System.Windows.Documents.LineBreak;

namespace Recall;

/// <summary>
/// FlowDocument → page-break-aware PDF via MigraDoc (#7). Walks the blocks the converter emits
/// (paragraphs, lists, images) and maps WPF formatting onto MigraDoc's pagination engine so the
/// PDF actually breaks at full pages with consistent margins.
/// </summary>
public static class DocRender
{
    /// <summary>The semantic rank of a paragraph, which is what styling decisions key off.</summary>
    private enum Level { Body, Title, H1, H2, H3, Lede }

    /// <summary>A paragraph whose visible runs are all bold ranks by its largest font size;
    /// anything else is body text.</summary>
    private static Level LevelOf(WpfPara p)
    {
        double surface = 0; bool any = false;
        foreach (var run in Runs(p.Inlines))
        {
            if (run.Text.Trim().Length == 0) continue;
            any = true;
            // A single visible run under semibold weight (600) makes the whole paragraph body
            // text, whatever its size; whitespace-only runs are skipped so a plain space between
            // bold runs does not demote a heading.
            if (run.FontWeight.ToOpenTypeWeight() < 600) return Level.Body;
            surface = Math.Max(surface, run.FontSize);
        }
        // A paragraph with no visible text at all ranks as body rather than falling through to the
        // size ladder with a size of zero.
        if (!any) return Level.Body;

        // Thresholds compare the run's WPF font size in device-independent units, not points: a
        // 24-unit run is a title, 19 to just under 24 is H1, and so on down to 15; anything
        // smaller is body even when fully bold.
        return surface >= 24 ? Level.Title
             : surface >= 19 ? Level.H1
             : surface >= 16.5 ? Level.H2
             : surface >= 15 ? Level.H3
             : Level.Body;
    }

    /// <summary>Every run in the inlines, nested spans included, in reading order.</summary>
    private static IEnumerable<WpfRun> Runs(System.Windows.Documents.InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            // Only runs and spans are descended; line breaks, images and other inline elements
            // contribute no text and do not affect the rank.
            if (inline is WpfRun run) yield return run;
            else if (inline is WpfSpan span)
                foreach (var inner in Runs(span.Inlines)) yield return inner;
        }
    }

    /// <summary>A key, or a list marker, stands in a left column set off by a hanging indent, so
    /// wrapped lines start under the text.</summary>
    private static void Hang(MigraDoc.DocumentObjectModel.Paragraph mp, double pt)
    {
        mp.Format.LeftIndent = Unit.FromPoint(pt);
        // The negative first-line indent pulls the first line back to the margin so the key or
        // marker sits in the column, and the tab stop at the same offset brings the text to where
        // wrapped lines begin.
        mp.Format.FirstLineIndent = Unit.FromPoint(-pt);
        // Existing tab stops are cleared so the single AddTab after the key or marker always lands
        // on this column edge.
        mp.Format.TabStops.ClearAll();
        mp.Format.TabStops.AddTabStop(Unit.FromPoint(pt), TabAlignment.Left);
    }

    private static string? KeyOf(WpfPara p)
    {
        if (p.Inlines.FirstInline is not WpfBold b) return null;
        var label = new System.Windows.Documents.TextRange(b.ContentStart, b.ContentEnd).Text;
        // The key must be more than just a colon, end with a colon, and leave some value text
        // after it; a bold label standing alone on its line stays an ordinary paragraph.
        if (label.Length <= 1 || !label.EndsWith(':') || PlainOf(p).Length <= label.Length) return null;
        // The trailing colon is dropped; the key is later set in caps in its own column.
        return label[..^1];
    }

    /// <summary>How wide the key column must be: the longest key here or next door, so a run of
    /// details keeps one tidy left edge to the point where the value turns.</summary>
    private static double KeyTab(WpfPara p)
    {
        int longest = 0;
        // Walks back from this paragraph through consecutive keyed paragraphs, stopping at the
        // first block that is not a paragraph or has no key.
        for (var b = (System.Windows.Documents.Block)p; b is WpfPara w && KeyOf(w) is { } k; b = b.PreviousBlock)
            longest = Math.Max(longest, k.Length);
        for (var b = ((System.Windows.Documents.Block)p).NextBlock; b is WpfPara w && KeyOf(w) is { } k;)
        {
            longest = Math.Max(longest, k.Length);
            b = b.NextBlock;
        }
        // The width is estimated from character count at about 5.2 points per character plus 16
        // points of padding, capped at 200; a 10-character key gives 16 + 52 = 68 points.
        return Math.Min(200, 16 + longest * 5.2);
    }

    public static void Render(System.Windows.Documents.FlowDocument doc, string pdfPath)
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "recall_img_" + Guid.NewGuid().ToString("N"));
        try
        {
            var mdDoc = PdfStyle.NewDocument();
            var section = PdfStyle.AddSection(mdDoc);
            // Content width for a Letter page with three-quarter-inch side margins: 612 − 54 − 54
            // = 504 points. Images are never scaled wider than this.
            double contentWidthPt = 8.5 * 72 - 0.75 * 72 - 0.75 * 72;

            string text = DocFlow.PlainText(doc);
            // Only the first line of the document's plain text is kept; it seeds the accent colour
            // and is passed to Save with the document.
            int nl = text.IndexOf('\n');
            // When the text starts with a newline (nl is 0) or has none, the whole text is kept
            // unchanged.
            if (nl > 0) text = text[..nl];

            var sheet = new Sheet { Accent = PdfStyle.Accent(text) };
            foreach (var block in doc.Blocks)
                RenderBlock(block, section, tempDir, ref contentWidthPt, null, sheet);
            // A rule still owed after the last block, such as a title with nothing after it, is
            // drawn here so it is never lost.
            sheet.PayRule(section);

            PdfStyle.Save(mdDoc, pdfPath, text);
        }
        finally
        {
            // Cleanup failures are swallowed so a locked temporary image cannot hide the outcome
            // of rendering.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }

    /// <summary>State carried from block to block: the accent colour, whether the title was just
    /// set, and whether a rule is still owed under it.</summary>
    private sealed class Sheet
    {
        public MigraDoc.DocumentObjectModel.Color Accent;
        public bool AfterTitle;
        public bool RuleOwed;
        public void PayRule(MigraDoc.DocumentObjectModel.Section s)
        {
            if (RuleOwed) PdfStyle.AddHairline(s, 8, 10);
            // Paying the rule also ends the just-after-title state, so a lede can only follow the
            // title directly.
            RuleOwed = AfterTitle = false;
        }
    }

    private static void RenderBlock(System.Windows.Documents.Block block, MigraDoc.DocumentObjectModel.Section section,
        string tempDir, ref double contentWidthPt, (string marker, bool num)? listInfo, Sheet sheet)
    {
        switch (block)
        {
            case WpfPara wpfPara:
            {
                // WPF margins are in device-independent units of 1/96 inch; multiplying by 0.75
                // gives points. A NaN margin becomes −1, which means "not set" in the spacing
                // checks below.
                double beforePt = !double.IsNaN(wpfPara.Margin.Top) ? wpfPara.Margin.Top * 0.75 : -1;
                double afterPt = !double.IsNaN(wpfPara.Margin.Bottom) ? wpfPara.Margin.Bottom * 0.75 : -1;
                bool wantsRule = wpfPara.BorderThickness.Bottom > 0;   // a bottom border asks for a hair rule

                // A hair rule is just a dash of border on a paragraph with nothing in it; it becomes
                // a real line.
                if (wantsRule && PlainOf(wpfPara).Length == 0)
                {
                    sheet.PayRule(section);
                    // The rule gets at least 1 point before it and never a negative space after
                    // it, even when margins were unset.
                    PdfStyle.AddHairline(section, Math.Max(beforePt, 1), Math.Max(afterPt, 0));
                    return;
                }

                var level = listInfo == null ? LevelOf(wpfPara) : Level.Body;
                bool firstParagraph = sheet.AfterTitle;
                if (firstParagraph)
                {
                    // The first plain paragraph straight after the title becomes the lede; anything
                    // else settles the title's rule first.
                    if (level == Level.Body && listInfo == null && beforePt == 0)
                    {
                        level = Level.Lede;
                        sheet.AfterTitle = false;
                    }
                    else sheet.PayRule(section);
                }

                var mp = section.AddParagraph();
                ApplyAlignment(mp, wpfPara.TextAlignment);

                var inlines = wpfPara.Inlines.ToList();

                if (listInfo is var (marker, num))
                {
                    Hang(mp, 20);   // the marker gets a column and every wrapped line starts with the text
                    // Numbered markers use the condensed face at 13.5 points; an empty marker,
                    // used for an item's later paragraphs, adds nothing but still takes the tab.
                    if (marker.Length > 0) { var mk = mp.AddFormattedText(marker); mk.Font.Color = sheet.Accent; mk.Font.Bold = true; if (num) { mk.Font.Name = "Barlow Condensed"; mk.Font.Size = Unit.FromPoint(13.5); } }
                    mp.AddTab();   // the body starts at the marker column's stop
                }
                else if (level == Level.Body && beforePt >= 0 && KeyOf(wpfPara) is { } key)
                {
                    // A key and its value share the row: the key in small caps, the value starting
                    // at the key column's edge.
                    Hang(mp, KeyTab(wpfPara));
                    PdfStyle.AddRuns(mp.AddFormattedText, PdfStyle.Upper(key), ft =>
                    {
                        ft.Font.Name = "Barlow Condensed";
                        ft.Bold = true;
                        ft.Font.Size = Unit.FromPoint(9.5);
                        ft.Font.Color = PdfStyle.Gray;
                    });
                    mp.AddTab();
                    // This assumes the first inline is the bold key, which KeyOf has just
                    // confirmed.
                    inlines.RemoveAt(0);   // the bold that made this a key, and the space that trailed it
                    while (inlines.Count > 0 && inlines[0] is WpfRun lead && lead.Text.Trim().Length == 0)
                        inlines.RemoveAt(0);
                }

                // Headings come down from the parser as one bold run at a point size, so the document
                // structure has to be re-established here.
                switch (level)
                {
                    case Level.Title: PdfStyle.HeadingFormat(mp, 30, true, PdfStyle.Ink, 2, 6); break;
                    // Heading spacing never shrinks below a per-rank floor but grows when the
                    // source asked for more room above.
                    case Level.H1: PdfStyle.HeadingFormat(mp, 19, true, PdfStyle.Ink, Math.Max(beforePt, 18), 5); break;
                    case Level.H2: PdfStyle.HeadingFormat(mp, 14.5, true, PdfStyle.Ink, Math.Max(beforePt, 14), 4); break;
                    case Level.H3: PdfStyle.HeadingFormat(mp, 11, false, sheet.Accent, Math.Max(beforePt, 12), 3); break;
                    case Level.Lede:   // the lede: a size up, in gray, tight to its neighbours
                        mp.Format.Font.Size = Unit.FromPoint(12);
                        mp.Format.Font.Color = PdfStyle.Gray;
                        mp.Format.SpaceBefore = 0; mp.Format.SpaceAfter = 0;
                        break;
                    default:
                        // A zero top margin leaves MigraDoc's default spacing in place, while a
                        // zero bottom margin is applied.
                        if (beforePt > 0) mp.Format.SpaceBefore = Unit.FromPoint(beforePt);
                        if (afterPt >= 0) mp.Format.SpaceAfter = Unit.FromPoint(afterPt);
                        break;
                }

                WalkInlines(inlines, mp, section, tempDir, contentWidthPt, new Ctx(false, null, level));

                if (level == Level.Title)
                {
                    // The title's rule waits until the next block shows whether a lede follows.
                    sheet.AfterTitle = true;
                    // A title without a bottom border owes no rule, but still opens the window in
                    // which a lede can follow.
                    sheet.RuleOwed = wantsRule;
                }
                else if (level == Level.Lede) sheet.PayRule(section);   // the lede settles the title's rule
                else if (wantsRule)
                {
                    // The paragraph's own space-after is cleared so the hairline sits tight under
                    // the text and the source's bottom margin goes below the line instead.
                    mp.Format.SpaceAfter = 0;
                    // The paragraph's bottom padding, in points, sets the line's gap from the
                    // text, never less than 1 point.
                    double thick = !double.IsNaN(wpfPara.Padding.Bottom) ? wpfPara.Padding.Bottom * 0.75 : 0;
                    PdfStyle.AddHairline(section, Math.Max(thick, 1), Math.Max(afterPt, 0));
                }
                break;
            }
            case WpfList wpfList:
                bool isNum = wpfList.MarkerStyle == System.Windows.TextMarkerStyle.Decimal;
                // Numbering starts at the list's StartIndex but never below 1.
                int idx = Math.Max(1, wpfList.StartIndex);
                foreach (var item in wpfList.ListItems)
                {
                    // The marker rides the item's first paragraph only; later paragraphs hang off
                    // the same column.
                    bool first = true;
                    foreach (var b in item.Blocks)
                    {
                        bool para = b is WpfPara;
                        // Non-paragraph blocks inside an item, such as nested lists, get no marker
                        // info and so render without the hanging column.
                        RenderBlock(b, section, tempDir, ref contentWidthPt, para ? ((first ? (isNum ? idx.ToString() : "•") : "", isNum)) : null, sheet);
                        if (para) first = false;
                    }
                    idx++;
                }
                break;
            case System.Windows.Documents.Section sec:   // a section just wraps more blocks
                foreach (var inner in sec.Blocks)
                    RenderBlock(inner, section, tempDir, ref contentWidthPt, null, sheet);
                break;
            case System.Windows.Documents.BlockUIContainer buic when buic.Child is WpfImage pending:
                // Block-level image: settle any owed rule, then the picture in its own paragraph.
                sheet.PayRule(section);
                AddImage(section.AddParagraph(), pending, tempDir, contentWidthPt);
                break;
        }
    }

    /// <summary>Where an inline stands: underlined, under a link, and in which rank of paragraph.</summary>
    private readonly record struct Ctx(bool Underline, string? Url, Level Level = Level.Body);

    /// <summary>Walks inline content recursively, carrying formatting state down, and adds each
    /// run to the one MigraDoc paragraph with AddFormattedText.</summary>
    private static void WalkInlines(IEnumerable<System.Windows.Documents.Inline> inlines,
        MigraDoc.DocumentObjectModel.Paragraph mp, MigraDoc.DocumentObjectModel.Section section, string tempDir,
        double contentWidthPt, Ctx ctx)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case WpfRun run:
                    Emit(mp, run.Text, run, ctx);
                    break;
                case System.Windows.Documents.Hyperlink link:
                    WalkInlines(link.Inlines, mp, section, tempDir, contentWidthPt,
                        ctx with { Url = link.NavigateUri?.ToString() ?? ctx.Url });
                    break;
                case System.Windows.Documents.Underline ul:
                    WalkInlines(ul.Inlines, mp, section, tempDir, contentWidthPt, ctx with { Underline = true });
                    break;
                case WpfSpan span:
                    WalkInlines(span.Inlines, mp, section, tempDir, contentWidthPt, ctx);
                    break;
                case WpfLineBreak:
                    mp.AddLineBreak();
                    break;
                case System.Windows.Documents.InlineUIContainer { Child: WpfImage img }:
                    AddImage(mp, img, tempDir, contentWidthPt);
                    break;
            }
        }
    }

    /// <summary>One styled slice of text. Headings go to caps and take their weight from the
    /// paragraph format; links fall back to link blue; everything else carries its own bold,
    /// italic, underline and size.</summary>
    private static void Emit(MigraDoc.DocumentObjectModel.Paragraph mp, string text,
        System.Windows.Documents.Inline el, Ctx ctx)
    {
        if (string.IsNullOrEmpty(text)) return;

        bool bold = el.FontWeight.ToOpenTypeWeight() >= 600;
        bool italic = el.FontStyle == System.Windows.FontStyles.Italic;
        bool under = ctx.Underline || HasUnderline(el.TextDecorations);
        // Device-independent units to points: a 16-unit run comes out at 12 points.
        double sizePt = el.FontSize * 0.75;
        MigraDoc.DocumentObjectModel.Color? color = ToMdColor(el.Foreground);
        // This range covers Title, H1, H2 and H3 because of the declaration order of Level;
        // reordering the enum changes it.
        bool display = ctx.Level is >= Level.Title and <= Level.H3;
        if (display) text = PdfStyle.Upper(text);
        // Headings and the lede keep their paragraph's size: italic stays, and only the lede keeps
        // its own weight.
        bool paraLook = display || ctx.Level == Level.Lede;

        void Look(MigraDoc.DocumentObjectModel.FormattedText ft, bool linked)
        {
            // A link in body text is always underlined; outside a link, underline comes from an
            // enclosing Underline or the run's own decorations.
            if (!paraLook) Apply(ft, bold, italic, linked, sizePt);
            else
            {
                ft.Italic = italic;
                if (linked) ft.Underline = MigraDoc.DocumentObjectModel.Underline.Single;
                if (!display) ft.Bold = bold;
            }
        }

        if (ctx.Url is { } href)
        {
            PdfStyle.AddRuns(mp.AddHyperlink(href, HyperlinkType.File).AddFormattedText, text, ft =>
            {
                Look(ft, true);
                ft.Font.Color = color ?? PdfStyle.LinkBlue;   // reads as a link even without an explicit colour
            });
            return;
        }
        PdfStyle.AddRuns(mp.AddFormattedText, text, ft =>
        {
            Look(ft, under);
            if (color is { } c) ft.Font.Color = c;
        });
    }

    private static void Apply(MigraDoc.DocumentObjectModel.FormattedText ft, bool bold, bool italic, bool underline, double sizePt)
    {
        ft.Bold = bold; ft.Italic = italic;
        if (underline) ft.Underline = MigraDoc.DocumentObjectModel.Underline.Single;
        // Sizes of 1 point or less, or 200 or more, are ignored and the paragraph's size is kept.
        if (sizePt > 1 && sizePt < 200) ft.Font.Size = Unit.FromPoint(sizePt);
    }

    private static void AddImage(MigraDoc.DocumentObjectModel.Paragraph mp, WpfImage img, string tempDir, double contentWidthPt)
    {
        // Non-bitmap sources such as drawings are skipped without output.
        if (img.Source is not System.Windows.Media.Imaging.BitmapSource bmp) return;
        try
        {
            // The temporary folder is created on the first image and removed by Render once the
            // PDF is saved.
            Directory.CreateDirectory(tempDir);
            var path = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".png");
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var fs = File.Create(path)) encoder.Save(fs);
            var mpImage = mp.AddImage(path);
            double scale = 0.75;   // DIP → pt
            // The pixel width is treated as device-independent units: an 800-pixel image would be
            // 600 points, capped here at the content width.
            mpImage.Width = Unit.FromPoint(Math.Min(bmp.PixelWidth * scale, contentWidthPt));
            mpImage.LockAspectRatio = true;
        }
        catch (Exception ex) { Log.Write("DocRender image failed: " + ex.Message); }
    }

    private static string PlainOf(WpfPara p)
        => new System.Windows.Documents.TextRange(p.ContentStart, p.ContentEnd).Text.Trim();

    private static bool HasUnderline(System.Windows.TextDecorationCollection? td)
        => td != null && td.Any(d => d.Location == System.Windows.TextDecorationLocation.Underline);

    private static Color? ToMdColor(System.Windows.Media.Brush brush)
    {
        if (brush is not System.Windows.Media.SolidColorBrush sc) return null;
        var c = sc.Color;
        // Near-black text gives no colour, so it takes the document's default instead of a
        // hard-coded black.
        if (c.R < 24 && c.G < 24 && c.B < 24) return null;   // near-black: inherit the charcoal
        return new Color(c.R, c.G, c.B);
    }

    private static void ApplyAlignment(MigraDoc.DocumentObjectModel.Paragraph mp, System.Windows.TextAlignment a)
        => mp.Format.Alignment = a switch
        {
            System.Windows.TextAlignment.Center => ParagraphAlignment.Center,
            System.Windows.TextAlignment.Right => ParagraphAlignment.Right,
            System.Windows.TextAlignment.Justify => ParagraphAlignment.Justify,
            _ => ParagraphAlignment.Left,
        };
}
