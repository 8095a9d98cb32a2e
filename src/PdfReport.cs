using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MigraDoc.DocumentObjectModel;
using PdfSharp.Fonts;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Recall;

/// <summary>The look for every generated PDF: a Segoe UI body, Barlow Condensed display type,
/// a hairline rule, a wide open page.</summary>
internal static class PdfStyle
{
    // Embedded fonts need a real .ttf, so one resolver serves them all: the bundled Barlow
    // Condensed for display type, Segoe UI for body text.
    sealed class SegoeFontResolver : IFontResolver
    {
        static readonly string Dir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

        static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
            familyName.Equals(DisplayFont, StringComparison.OrdinalIgnoreCase)
                ? new FontResolverInfo(bold ? "BarlowCondensed-Bold.ttf" : "BarlowCondensed-SemiBold.ttf", false, italic)
                : new FontResolverInfo(familyName.ToLowerInvariant() switch
                {
                    "segoe ui emoji" => "seguiemj.ttf",
                    "segoe ui symbol" => "seguisym.ttf",
                    "arial" => bold && italic ? "arialbi.ttf" : bold ? "arialbd.ttf" : italic ? "ariali.ttf" : "arial.ttf",
                    _ => bold && italic ? "segoeuiz.ttf" : bold ? "segoeuib.ttf" : italic ? "segoeuii.ttf" : "segoeui.ttf",
                });

        public byte[] GetFont(string faceName)
        {
            // The shipped fonts folder is searched first, so a bundled file takes priority over a
            // system font with the same name.
            foreach (var dir in new[] { Shipped, Dir })
            {
                var path = Path.Combine(dir, faceName);
                if (File.Exists(path)) return File.ReadAllBytes(path);
            }
            // When the shipped Barlow files are missing, the bold face falls back to Segoe UI bold
            // and the others to regular. Any other missing face returns null.
            return faceName.StartsWith("BarlowCondensed", StringComparison.OrdinalIgnoreCase)
                ? GetFont(faceName.EndsWith("-Bold.ttf", StringComparison.OrdinalIgnoreCase) ? "segoeuib.ttf" : "segoeui.ttf")
                : null!;
        }
    }

    // ---- the layout: 8.5 x 11 in (PDF points), generous 0.75 in margins, 10.5 pt body ----
    public const string BodyFont = "Segoe UI";
    public const string DisplayFont = "Barlow Condensed"; // headers / small caps / labels
    public const string SymbolFont = "Segoe UI Emoji"; // Segoe UI has no emoji/dingbat/math/arrow glyphs

    public static readonly Color Ink = new(27, 35, 43);
    public static readonly Color Gray = new(86, 97, 108);
    public static readonly Color RuleGray = new(205, 213, 220);
    public static readonly Color LinkBlue = new(31, 98, 214);

    public const double PageWidthPt = 612; // 8.5 in
    public const double MarginPt = 54; // 0.75 in
    /// <summary>
    /// 612 minus twice 54 gives a content width of 504 pt, which is 7 inches.
    /// </summary>
    public const double ContentWidthPt = PageWidthPt - 2 * MarginPt;
    public const double TitlePt = 30;
    public const double H1Pt = 19;
    public const double H2Pt = 14.5;
    public const double H3Pt = 11;
    public const double LedePt = 12;

    // The accent is constant within a report and varied between reports.
    static readonly (byte, byte, byte)[] Accents =
    {
        (196, 70, 15), (31, 86, 184), (196, 70, 15), (26, 127, 64), (196, 70, 15), (122, 58, 176),
    };

    // The page under the text: a desk tone with a rounded, lighter panel inset from the edge.
    static readonly XColor Desk = XColor.FromArgb(232, 236, 239);
    static readonly XColor Panel = XColor.FromArgb(248, 250, 251);
    static readonly XColor PanelLine = XColor.FromArgb(205, 213, 220);
    const double Inset = 18;
    const double Corner = 10;

    static PdfStyle()
    {
        // Install the font resolver the first time the layout is touched, not the first time a
        // PDF is saved.
        GlobalFontSettings.FontResolver ??= new SegoeFontResolver();
    }

    /// <summary>A fresh document on the base style: the body font in ink, at 10.5 pt.</summary>
    public static Document NewDocument()
    {
        var doc = new Document();
        var n = doc.Styles[StyleNames.Normal]!;
        n.Font.Name = BodyFont;
        n.Font.Size = Unit.FromPoint(10.5);
        n.Font.Color = Ink;
        n.ParagraphFormat.SpaceAfter = Unit.FromPoint(5);
        n.ParagraphFormat.LineSpacingRule = LineSpacingRule.AtLeast;
        n.ParagraphFormat.LineSpacing = Unit.FromPoint(14);
        return doc;
    }

    /// <summary>Page setup and the right-aligned page-number footer for every section.</summary>
    public static Section AddSection(Document doc)
    {
        var section = doc.AddSection();
        // Cloning gives each section its own page setup, so changing the margins never touches the
        // document default.
        section.PageSetup = doc.DefaultPageSetup.Clone();
        section.PageSetup.PageFormat = PageFormat.Letter;
        section.PageSetup.TopMargin = Unit.FromPoint(MarginPt);
        section.PageSetup.LeftMargin = Unit.FromPoint(MarginPt);
        section.PageSetup.RightMargin = Unit.FromPoint(MarginPt);
        // The bottom margin is larger than the 54 pt sides so that body text stays above the
        // footer, which sits 30 pt from the edge.
        section.PageSetup.BottomMargin = Unit.FromPoint(68); // clear of the footer step
        section.PageSetup.FooterDistance = Unit.FromPoint(30);

        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Font.Name = DisplayFont;
        footer.Format.Font.Size = Unit.FromPoint(8.5);
        footer.Format.Font.Color = Gray;
        footer.Format.SpaceAfter = 0;
        footer.Format.Alignment = ParagraphAlignment.Right;
        footer.AddText("PAGE ");
        footer.AddPageField();
        footer.AddText(" OF ");
        footer.AddNumPagesField();
        return section;
    }

    public static string Upper(string s) => s.ToUpper();

    public static void HeadingFormat(Paragraph p, double sizePt, bool bold, Color color,
        double before, double after)
    {
        p.Format.Font.Name = DisplayFont;
        p.Format.Font.Size = Unit.FromPoint(sizePt);
        p.Format.Font.Bold = bold;
        p.Format.Font.Color = color;
        p.Format.SpaceBefore = Unit.FromPoint(before);
        p.Format.SpaceAfter = Unit.FromPoint(after);
        p.Format.LineSpacingRule = LineSpacingRule.Exactly;
        // Sizes of 20 pt and above get a line height equal to the font size. Smaller ones get 1.18
        // times. For example, 14.5 pt gives 17.1 pt, and 30 pt gives 30.
        p.Format.LineSpacing = Unit.FromPoint(Math.Round(sizePt * (sizePt >= 20 ? 1.0 : 1.18), 1)); // display lines stay tight
        p.Format.KeepWithNext = true;
    }

    /// <summary>A 0.75 pt hairline across the content width, followed by an optional spacer of
    /// the given height.</summary>
    public static void AddHairline(Section section, double before, double after)
    {
        var table = section.AddTable();
        table.AddColumn(Unit.FromPoint(ContentWidthPt));
        var row = table.AddRow();
        row.HeightRule = RowHeightRule.Exactly;
        // The row height is the space above the rule. It is held at 1 pt or more, so a zero never
        // collapses the row.
        row.Height = Unit.FromPoint(Math.Max(before, 1));
        row.Borders.Bottom.Width = Unit.FromPoint(0.75);
        row.Borders.Bottom.Color = RuleGray;
        if (after > 0)
        {
            var spacer = section.AddParagraph();
            spacer.Format.SpaceBefore = 0;
            spacer.Format.SpaceAfter = 0;
            // The 1 pt font keeps the spacer's own glyph height from overriding the exact line
            // spacing.
            spacer.Format.Font.Size = Unit.FromPoint(1);
            spacer.Format.LineSpacingRule = LineSpacingRule.Exactly;
            spacer.Format.LineSpacing = Unit.FromPoint(after);
        }
    }

    /// <summary>Adds text run by run, setting the symbol font on the runs that need it.</summary>
    public static void AddRuns(Func<string, FormattedText> add, string text, Action<FormattedText>? style = null)
    {
        foreach (var (run, isSymbol) in TextStruct.SplitSymbols(text))
        {
            var formatted = add(run);
            style?.Invoke(formatted);
            // The symbol font is set after the caller's style, so a style that sets a font cannot
            // undo it.
            if (isSymbol) formatted.Font.Name = SymbolFont;
        }
    }

    /// <summary>Renders the document, paints the page decor under it in the report's accent,
    /// and saves it to path.</summary>
    public static void Save(Document doc, string path, string? accentSeed = null)
    {
        var renderer = new PdfDocumentRenderer { Document = doc };
        renderer.RenderDocument();
        // Decor is optional. If painting fails, it is logged, and the undecorated render is still
        // saved.
        try { PaintDecor(renderer.PdfDocument, AccentIndex(accentSeed ?? "")); }
        catch (Exception ex) { Log.Write("pdf decor: " + ex.Message); }
        renderer.PdfDocument.Save(path);
    }

    static int AccentIndex(string seed)
    {
        var index = 0;
        // This is a 31-multiplier string hash with wrapping overflow. The mask clears the sign
        // bit, so the modulo is never negative. An empty seed gives index 0.
        foreach (var ch in seed) unchecked { index = index * 31 + ch; }
        return (index & 0x7FFFFFFF) % Accents.Length;
    }

    /// <summary>The report's accent as a MigraDoc color: constant within a report, varied
    /// between reports.</summary>
    public static Color Accent(string seed)
    {
        var (r, g, b) = Accents[AccentIndex(seed)];
        return new Color(r, g, b);
    }

    // The page decor, drawn under the text: the desk tone, the rounded panel, and the ZALVEMEX
    // wordmark on every page; page 1 carries it in the accent with a dot and today's date.
    static void PaintDecor(PdfDocument pdf, int accentIndex)
    {
        var (red, green, blue) = Accents[accentIndex];
        var accent = new XSolidBrush(XColor.FromArgb(red, green, blue));
        var gray = new XSolidBrush(XColor.FromArgb(86, 97, 108));
        var desk = new XSolidBrush(Desk);
        var panel = new XSolidBrush(Panel);
        var panelLine = new XPen(PanelLine, 0.75);

        var display = new XFont(DisplayFont, 9, XFontStyleEx.Regular);

        var today = Upper(DateTime.Now.ToString("MMMM d, yyyy"));
        for (int i = 0; i < pdf.Pages.Count; i++)
        {
            var page = pdf.Pages[i];
            // Prepend draws beneath the content that was already rendered, so the desk and panel
            // sit under the text.
            using var g = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Prepend);
            double w = page.Width.Point, h = page.Height.Point;

            g.DrawRectangle(desk, 0, 0, w, h);
            // Corner is a radius, while the ellipse size is a diameter, hence the doubling.
            g.DrawRoundedRectangle(panelLine, panel, Inset, Inset, w - 2 * Inset, h - 2 * Inset, 2 * Corner, 2 * Corner);

            double ox = MarginPt;
            double top = 40; // baseline of the wordmark
            // Only page 1 gets the accent wordmark, the dot and the date. The other pages stop
            // after a gray wordmark.
            double right = Tracked(g, "ZALVEMEX", display, i == 0 ? accent : gray, ox, top, 1.2);
            if (i != 0) continue;
            // The 2.4 pt dot is set 5 pt past the wordmark and raised to sit near mid-height of
            // the 9 pt caps.
            g.DrawEllipse(accent, right + 5, top - 4.4, 2.4, 2.4);
            Tracked(g, today, display, accent,
                right + 13, top, 1.2);
        }
    }

    /// <summary>Letter-spaced text. Returns the x after the last glyph.</summary>
    static double Tracked(XGraphics g, string text, XFont font, XBrush brush,
        double x, double baseline, double tracking)
    {
        foreach (var ch in text)
        {
            var one = ch.ToString();
            g.DrawString(one, font, brush, x, baseline, XStringFormats.BaseLineLeft);
            x += g.MeasureString(one, font).Width + tracking;
        }
        // Tracking is added after every glyph, so the last one is taken back, and the return value
        // is the true end of the ink.
        return x - tracking;
    }
}

/// <summary>Extracts plain text from a PDF: embedded text via PdfPig, plus OCR of the pages that
/// have no usable text layer (scanned documents).</summary>
public static class PdfText
{
    /// <summary>One document's reading. Ms is the time spent reading this document.</summary>
    public sealed record Result(string Text, int Pages, int TextPages, int OcrPages, bool Truncated, long Ms);

    public const int MaxChars = 200_000;
    public const int MaxPages = 500;
    public const int MaxOcrPages = 15;
    public const long MaxBytes = 100L * 1024 * 1024;
    const int ThinPage = 24;
    const int TextLayerBudgetMs = 20000;

    /// <summary>Reads the text layer first; OCRs only the pages whose layer is empty or thin,
    /// at most [MaxOcrPages] of them.</summary>
    public static async Task<Result> ReadAsync(string path, int maxChars = MaxChars)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The text layer is read on its own background thread with a wall budget: the read
        // stops at the deadline, keeping everything read so far.
        string?[]? layer = null;
        int pages = 0;
        bool truncated = false;
        try
        {
            var (lt, lp, ltrunc) = await OnQuietThread(() => ReadTextLayer(path, maxChars));
            layer = lt;
            pages = lp;
            truncated = ltrunc;
        }
        catch (Exception ex) { Log.Write($"[pdf] text layer of \"{Path.GetFileName(path)}\": {ex.Message}"); }
        var needOcr = new List<int>();
        if (layer != null)
        {
            // The scan stops at MaxOcrPages candidates, so thin pages after the fifteenth one
            // found are never OCR'd and keep their thin layer text.
            for (int i = 0; i < layer.Length && needOcr.Count < MaxOcrPages; i++)
                if (layer[i]!.Length < ThinPage) needOcr.Add(i);
        }
        else
        {
            // The text layer could not be read at all: OCR the front.
            for (int i = 0; i < MaxOcrPages; i++) needOcr.Add(i);
        }
        var ocr = new Dictionary<int, string>();
        var textChars = (layer?.Sum(t => t!.Length) ?? 0);
        // OCR is skipped once the layer alone already fills maxChars, because nothing OCR adds
        // could be kept.
        if (needOcr.Count > 0 && textChars < maxChars)
        {
            var renderedPages = await PdfPreview.RenderPagesAsync(path, needOcr, 1400,
                async (pageIndex, png) =>
                {
                    while (App.MediaBusy) await Task.Delay(500);
                    var ocrText = (await OcrService.ReadBytesAsync(png)).Item1;
                    if (!string.IsNullOrWhiteSpace(ocrText)) ocr[pageIndex] = ocrText.Trim();
                    await Task.Delay(40);
                });
            // The page count is taken from the render only when the layer failed. Otherwise it
            // stays the physical count that PdfPig reported.
            if (layer == null && renderedPages > 0) pages = renderedPages;
        }
        var sb = new System.Text.StringBuilder();
        // With no text layer, the page count comes from the highest OCR'd index. For example, OCR
        // text on pages 0 and 3 gives four pages, and pages 1 and 2 are skipped as empty.
        var total = layer?.Length ?? (ocr.Count > 0 ? ocr.Keys.Max() + 1 : 0);
        for (int i = 0; i < total && sb.Length < maxChars; i++)
        {
            // A page with a layer of at least ThinPage characters always keeps its own text. A
            // thinner one takes its OCR result if there is one, else its thin layer text. Past the
            // end of a null layer, the empty string is used.
            var pageText = layer != null && layer[i]!.Length >= ThinPage
                ? layer[i]!
                : (ocr.TryGetValue(i, out var o) ? o : (layer?[i] ?? ""));
            if (pageText.Length == 0) continue;
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(pageText);
        }
        // The loop stops only after a page that crosses the limit, so the text is cut back to
        // exactly maxChars here.
        if (sb.Length > maxChars) { sb.Length = maxChars; truncated = true; }
        var text = sb.ToString();
        int physical = pages;
        int textPages = layer?.Count(t => t!.Length >= ThinPage) ?? 0;
        int ocrDone = ocr.Count;

        return new Result(text, physical, textPages, ocrDone, truncated, sw.ElapsedMilliseconds);
    }

    static (string[] Pages, int Physical, bool Truncated) ReadTextLayer(string path, int maxChars)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using var doc = UglyToad.PdfPig.PdfDocument.Open(path);
        int physical = doc.NumberOfPages;
        int scan = Math.Min(physical, MaxPages);
        var pages = new List<string>(scan);
        int total = 0;
        // Documents longer than MaxPages are flagged as truncated before any page is read.
        bool truncated = physical > scan;
        for (int i = 1; i <= scan; i++)
        {
            string pageText = "";
            // A page that fails to parse counts as empty text, which makes it an OCR candidate
            // rather than aborting the whole read.
            try { pageText = string.Join(" ", doc.GetPage(i).GetWords().Select(w => w.Text)); }
            catch { }
            pages.Add(pageText);
            total += pageText.Length;
            // The budget is checked between pages, so one slow page can still run past it. The
            // truncated flag is true only when pages remain unread. Stopping on the very last page
            // is not a truncation.
            if (total >= maxChars || sw.ElapsedMilliseconds > TextLayerBudgetMs) { truncated = i < physical; break; }
        }
        return (pages.ToArray(), physical, truncated);
    }

    /// <summary>Runs work on a dedicated background thread at below-normal priority, off the
    /// thread pool, and completes the returned task with its result or exception.</summary>
    static Task<T> OnQuietThread<T>(Func<T> work)
    {
        // Continuations run asynchronously, so the awaiting code does not resume on this
        // low-priority thread.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The exception is carried into the task, so the await in ReadAsync rethrows it and the
        // caller's catch logs it.
        new Thread(() => { try { done.SetResult(work()); } catch (Exception ex) { done.SetException(ex); } })
            { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ZalveMex PDF text" }.Start();
        return done.Task;
    }
}
