using MigraDoc.DocumentObjectModel;
using PdfSharp.Fonts;
using Recall;
using Xunit;

namespace Recall.Tests;

/// A report laid out with PdfStyle (the look every generated PDF shares) is saved as a PDF whose
/// text the index's PdfText reads back.
public class PdfReportTests
{
    [Fact]
    public async Task StyledReportSavesAndItsTextReadsBack()
    {
        // Linux has no Segoe UI: PDFsharp's fail-safe fonts stand in (PdfStyle keeps a resolver already set).
        GlobalFontSettings.FontResolver ??= new PdfSharp.Snippets.Font.FailsafeFontResolver();
        var doc = PdfStyle.NewDocument();
        var section = PdfStyle.AddSection(doc);
        var title = section.AddParagraph();
        PdfStyle.HeadingFormat(title, 30, true, PdfStyle.Ink, 2, 6);
        title.AddText("Quarterly garden notes");
        PdfStyle.AddHairline(section, 8, 10);
        for (int i = 0; i < 60; i++)
            section.AddParagraph().AddText($"Line {i}: the tomatoes and the basil grew well along the south fence this season.");

        var path = Path.Combine(Path.GetTempPath(), "zmx-report-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            PdfStyle.Save(doc, path, "garden");
            var read = await PdfText.ReadAsync(path);
            Assert.True(read.Pages >= 2);
            Assert.Equal(read.Pages, read.TextPages);
            Assert.Contains("basil", read.Text);
            Assert.Contains("Line 59", read.Text);
        }
        finally { File.Delete(path); }
    }

    // Plain text (demo chains, notes, --pdf-test) becomes Letter pages of wrapped lines.
    [Fact]
    public async Task PlainTextBecomesAPagedPdfWithEveryWord()
    {
        GlobalFontSettings.FontResolver ??= new PdfSharp.Snippets.Font.FailsafeFontResolver();
        var text = "Heron log\n\n" + string.Join("\n", Enumerable.Range(1, 70).Select(i => $"Day {i}: the heron stood in the shallows by the reeds.")) +
                   "\n" + new string('x', 300);
        var path = Path.Combine(Path.GetTempPath(), "zmx-text-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            TextPdf.Create(text, path);
            var read = await PdfText.ReadAsync(path);
            Assert.True(read.Pages >= 2);
            Assert.Contains("Heron log", read.Text);
            Assert.Contains("Day 70", read.Text);
            Assert.Equal(300, read.Text.Count(c => c == 'x'));     // a word wider than a line is cut, not lost
        }
        finally { File.Delete(path); }
    }
}
