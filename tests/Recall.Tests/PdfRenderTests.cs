using System.Text;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Fonts;
using Xunit;

namespace Recall.Tests;

/// The app's PDFs (PdfStyle / DocRender) go through the MigraDoc stand-in in stubs/MigraDoc:
/// a report built the way they build it must come out as a real, paginated PDF with its text.
public class PdfRenderTests
{
    [Fact]
    public void ReportRendersToPagedPdfWithFooterAndText()
    {
        // Linux has no Segoe UI: PDFsharp's own embedded fail-safe fonts stand in (PdfStyle keeps a resolver already set).
        GlobalFontSettings.FontResolver ??= new PdfSharp.Snippets.Font.FailsafeFontResolver();

        // PdfStyle.NewDocument + AddSection
        var doc = new Document();
        var n = doc.Styles[StyleNames.Normal]!;
        n.Font.Name = "Segoe UI"; n.Font.Size = Unit.FromPoint(10.5); n.Font.Color = new Color(27, 35, 43);
        n.ParagraphFormat.SpaceAfter = Unit.FromPoint(5);
        n.ParagraphFormat.LineSpacingRule = LineSpacingRule.AtLeast; n.ParagraphFormat.LineSpacing = Unit.FromPoint(14);
        var section = doc.AddSection();
        section.PageSetup = doc.DefaultPageSetup.Clone();
        section.PageSetup.PageFormat = PageFormat.Letter;
        section.PageSetup.BottomMargin = Unit.FromPoint(68);
        section.PageSetup.FooterDistance = Unit.FromPoint(30);
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Right;
        footer.AddText("PAGE "); footer.AddPageField(); footer.AddText(" OF "); footer.AddNumPagesField();

        // a title (HeadingFormat), the hairline table (AddHairline), keyed and linked body text (DocRender)
        var title = section.AddParagraph();
        title.Format.Font.Size = Unit.FromPoint(30); title.Format.Font.Bold = true; title.Format.KeepWithNext = true;
        title.AddFormattedText("QUARTERLY NOTES");
        var rule = section.AddTable();
        rule.AddColumn(Unit.FromPoint(504));
        var row = rule.AddRow();
        row.HeightRule = RowHeightRule.Exactly; row.Height = Unit.FromPoint(8);
        row.Borders.Bottom.Width = Unit.FromPoint(0.75); row.Borders.Bottom.Color = new Color(205, 213, 220);
        for (int i = 0; i < 60; i++)
        {
            var p = section.AddParagraph();
            p.Format.LeftIndent = Unit.FromPoint(60); p.Format.FirstLineIndent = Unit.FromPoint(-60);
            p.Format.TabStops.ClearAll(); p.Format.TabStops.AddTabStop(Unit.FromPoint(60), TabAlignment.Left);
            var key = p.AddFormattedText("ITEM " + i); key.Bold = true;
            p.AddTab();
            p.AddFormattedText("plain words that wrap across the column more than once when the line is full, ");
            p.AddHyperlink("https://example.com/" + i, HyperlinkType.File).AddFormattedText("a link").Underline = Underline.Single;
            p.AddLineBreak();
            p.AddFormattedText("second line").Italic = true;
        }

        var renderer = new PdfDocumentRenderer { Document = doc };
        renderer.RenderDocument();
        using var ms = new MemoryStream();
        renderer.PdfDocument.Save(ms, false);
        var bytes = ms.ToArray();

        Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(bytes);
        Assert.True(pdf.NumberOfPages >= 3, $"60 items should fill several Letter pages, got {pdf.NumberOfPages}");
        Assert.Equal(612, pdf.GetPage(1).Width, 0);
        var first = string.Join(" ", pdf.GetPage(1).GetWords().Select(w => w.Text));
        var last = string.Join(" ", pdf.GetPage(pdf.NumberOfPages).GetWords().Select(w => w.Text));
        Assert.Contains("QUARTERLY NOTES", first);
        Assert.Contains("ITEM 0", first);
        Assert.Contains($"PAGE 1 OF {pdf.NumberOfPages}", first);
        Assert.Contains("ITEM 59", last);
        Assert.Contains($"PAGE {pdf.NumberOfPages} OF {pdf.NumberOfPages}", last);
    }
}
