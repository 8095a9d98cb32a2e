using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Recall;

/// <summary>
/// Plain text → a PDF (PDFsharp): the house body font and margins (<see cref="PdfStyle"/>, whose
/// font resolver serves the fonts), lines wrapped at words, as many Letter pages as it takes.
/// </summary>
public static class TextPdf
{
    const double FontPt = 10.5, LinePt = 14;

    public static void Create(string text, string path)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(PdfStyle).TypeHandle);   // installs the font resolver
        using var doc = new PdfDocument();
        var font = new XFont(PdfStyle.BodyFont, FontPt);
        double width = PdfStyle.ContentWidthPt, top = PdfStyle.MarginPt;
        XGraphics? g = null;
        double y = 0, bottom = 0;
        void NewPage()
        {
            g?.Dispose();
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(PdfStyle.PageWidthPt);
            page.Height = XUnit.FromPoint(792);
            g = XGraphics.FromPdfPage(page);
            y = top;
            bottom = 792 - PdfStyle.MarginPt;
        }
        NewPage();
        foreach (var raw in (text ?? "").Replace("\r\n", "\n").Replace('\t', ' ').Split('\n'))
        {
            foreach (var line in Wrap(raw, s => g!.MeasureString(s, font).Width, width))
            {
                if (y + LinePt > bottom) NewPage();
                g!.DrawString(line, font, XBrushes.Black, new XRect(PdfStyle.MarginPt, y, width, LinePt), XStringFormats.TopLeft);
                y += LinePt;
            }
        }
        g?.Dispose();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        doc.Save(path);
    }

    /// <summary>Breaks one paragraph into lines no wider than <paramref name="max"/>; a word wider
    /// than a line is cut by characters. An empty paragraph is one empty line.</summary>
    internal static List<string> Wrap(string para, Func<string, double> measure, double max)
    {
        var lines = new List<string>();
        var cur = "";
        foreach (var word in para.Split(' '))
        {
            var w = word;
            var tryLine = cur.Length == 0 ? w : cur + " " + w;
            if (measure(tryLine) <= max) { cur = tryLine; continue; }
            if (cur.Length > 0) { lines.Add(cur); cur = ""; }
            while (w.Length > 1 && measure(w) > max)
            {
                int n = w.Length - 1;
                while (n > 1 && measure(w[..n]) > max) n--;
                lines.Add(w[..n]);
                w = w[n..];
            }
            cur = w;
        }
        lines.Add(cur);
        return lines;
    }
}

/// <summary>The sample PDFs the --pdf-test switch and the dev console write, to check the text
/// writer and the renderers against known documents.</summary>
public static class PdfSamples
{
    public static void WriteAll(string dir)
    {
        Directory.CreateDirectory(dir);
        TextPdf.Create("ZalveMex sample\n\nA short page of plain text, written by the app's own PDF writer.", Path.Combine(dir, "sample-short.pdf"));
        TextPdf.Create(string.Join("\n\n", Enumerable.Range(1, 60).Select(i =>
            $"Paragraph {i}. " + string.Concat(Enumerable.Repeat("Every chain can be kept, read and searched later. ", 4)))),
            Path.Combine(dir, "sample-long.pdf"));
        TextPdf.Create("Accents and signs: café, naïve, Zürich, São Paulo, 10 € · 20 £ — “quotes” and ‘apostrophes’.\n"
            + "A very long unbroken token: " + new string('x', 300), Path.Combine(dir, "sample-text.pdf"));
    }
}
