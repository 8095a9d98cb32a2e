using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Recall;

/// <summary>
/// Content thumbnails for documents the shell can't picture: the thumbnail an Office file carries,
/// else a drawn stand-in of its content — a cell grid (xlsx, csv, tsv), a page of text (docx, text
/// files, html), a zip's file list. Each returns PNG bytes, or null when the file gives nothing.
/// </summary>
public static class OfficeThumb
{
    const int MaxRows = 18, MaxCols = 7;

    /// <summary>The picture Office saved inside the file (docProps/thumbnail.jpeg or .png).</summary>
    public static byte[]? Embedded(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var e = zip.Entries.FirstOrDefault(x => x.FullName.StartsWith("docProps/thumbnail.", StringComparison.OrdinalIgnoreCase)
                && (x.Name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) || x.Name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                    || x.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)));
            if (e is null || e.Length == 0) return null;
            using var s = e.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    /// <summary>The first sheet's top-left cells as a grid.</summary>
    public static byte[]? XlsxGrid(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            var shared = new List<string>();
            if (zip.GetEntry("xl/sharedStrings.xml") is { } ss)
                using (var s = ss.Open())
                    shared = XDocument.Load(s).Root!.Elements(ns + "si").Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value))).ToList();
            var sheet = zip.GetEntry("xl/worksheets/sheet1.xml")
                        ?? zip.Entries.FirstOrDefault(x => x.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase));
            if (sheet is null) return null;
            XDocument doc;
            using (var s = sheet.Open()) doc = XDocument.Load(s);
            var rows = new List<string[]>();
            foreach (var r in doc.Descendants(ns + "row").Take(MaxRows))
            {
                var cells = new string[MaxCols];
                foreach (var c in r.Elements(ns + "c"))
                {
                    int col = ColumnOf((string?)c.Attribute("r") ?? "");
                    if (col < 0 || col >= MaxCols) continue;
                    var v = (string?)c.Element(ns + "v") ?? string.Concat(c.Descendants(ns + "t").Select(t => t.Value));
                    if ((string?)c.Attribute("t") == "s" && int.TryParse(v, out var i) && i < shared.Count) v = shared[i];
                    cells[col] = v ?? "";
                }
                rows.Add(cells.Select(x => x ?? "").ToArray());
            }
            return rows.Count == 0 ? null : Grid(rows);
        }
        catch { return null; }
    }

    /// <summary>"C12" → 2 (zero-based column of a cell reference); -1 when there are no letters.</summary>
    internal static int ColumnOf(string cellRef)
    {
        int n = 0, i = 0;
        for (; i < cellRef.Length && char.IsAsciiLetter(cellRef[i]); i++) n = n * 26 + (char.ToUpperInvariant(cellRef[i]) - 'A' + 1);
        return i == 0 ? -1 : n - 1;
    }

    /// <summary>The document's paragraphs drawn as a page.</summary>
    public static byte[]? DocxPage(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var e = zip.GetEntry("word/document.xml");
            if (e is null) return null;
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            XDocument doc;
            using (var s = e.Open()) doc = XDocument.Load(s);
            var text = string.Join("\n", doc.Descendants(w + "p").Take(80).Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
            return string.IsNullOrWhiteSpace(text) ? null : TextPage(Path.GetFileName(path), text);
        }
        catch { return null; }
    }

    /// <summary>The first rows of a delimited text file as a grid.</summary>
    public static byte[]? CsvGrid(string path, char sep)
    {
        try
        {
            var rows = File.ReadLines(path).Take(MaxRows).Select(l => SplitRow(l, sep).Take(MaxCols).ToArray()).ToList();
            return rows.Count == 0 ? null : Grid(rows);
        }
        catch { return null; }
    }

    /// <summary>One delimited line into fields; a field in double quotes may hold the separator,
    /// and "" inside it is one quote.</summary>
    internal static List<string> SplitRow(string line, char sep)
    {
        var fields = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool q = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (q)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else if (c == '"') q = false;
                else cur.Append(c);
            }
            else if (c == '"' && cur.Length == 0) q = true;
            else if (c == sep) { fields.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        fields.Add(cur.ToString());
        return fields;
    }

    /// <summary>The zip's entries, one a line, as a page.</summary>
    public static byte[]? ZipListing(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var names = zip.Entries.Take(60).Select(e => e.FullName).ToList();
            if (names.Count == 0) return null;
            var more = zip.Entries.Count > names.Count ? $"\n… and {zip.Entries.Count - names.Count} more" : "";
            return TextPage(Path.GetFileName(path), string.Join("\n", names) + more);
        }
        catch { return null; }
    }

    /// <summary>A white page: the title on top, then the text, wrapped and cut at the page's foot.</summary>
    public static byte[]? TextPage(string title, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        const int W = 600, H = 780, Pad = 36;
        return Draw(W, H, dc =>
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, W, H));
            var head = Ft(title, 22, Brushes.Black, FontWeights.Bold, W - 2 * Pad);
            head.MaxLineCount = 2;
            dc.DrawText(head, new Point(Pad, Pad));
            double top = Pad + head.Height + 14;
            var body = Ft(text.Length > 4000 ? text[..4000] : text, 13, new SolidColorBrush(Color.FromRgb(40, 44, 52)), FontWeights.Normal, W - 2 * Pad);
            body.MaxTextHeight = H - top - Pad;
            body.Trimming = TextTrimming.WordEllipsis;
            dc.DrawText(body, new Point(Pad, top));
        });
    }

    static byte[] Grid(List<string[]> rows)
    {
        int cols = Math.Max(1, rows.Max(r => r.Length));
        const int CellW = 110, CellH = 26, Head = 24;
        int w = Head + cols * CellW, h = Head + rows.Count * CellH;
        var line = new Pen(new SolidColorBrush(Color.FromRgb(218, 220, 224)), 1);
        var band = new SolidColorBrush(Color.FromRgb(242, 243, 245));
        return Draw(w, h, dc =>
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
            dc.DrawRectangle(band, null, new Rect(0, 0, w, Head));
            dc.DrawRectangle(band, null, new Rect(0, 0, Head, h));
            for (int c = 0; c < cols; c++)
                dc.DrawText(Ft(((char)('A' + c)).ToString(), 11, Brushes.Gray, FontWeights.Normal, CellW), new Point(Head + c * CellW + CellW / 2 - 4, 5));
            for (int r = 0; r < rows.Count; r++)
            {
                double y = Head + r * CellH;
                dc.DrawText(Ft((r + 1).ToString(CultureInfo.InvariantCulture), 11, Brushes.Gray, FontWeights.Normal, Head), new Point(4, y + 6));
                for (int c = 0; c < rows[r].Length; c++)
                {
                    var ft = Ft(rows[r][c], 12, Brushes.Black, r == 0 ? FontWeights.SemiBold : FontWeights.Normal, CellW - 8);
                    ft.MaxLineCount = 1; ft.Trimming = TextTrimming.CharacterEllipsis;
                    dc.DrawText(ft, new Point(Head + c * CellW + 4, y + 5));
                }
                dc.DrawLine(line, new Point(0, y), new Point(w, y));
            }
            for (int c = 0; c <= cols; c++) dc.DrawLine(line, new Point(Head + c * CellW, 0), new Point(Head + c * CellW, h));
        });
    }

    static FormattedText Ft(string s, double size, Brush brush, FontWeight weight, double maxW) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal), size, brush, 1.0)
        { MaxTextWidth = Math.Max(1, maxW) };

    /// <summary>A w×h picture drawn by <paramref name="paint"/>, as PNG bytes.</summary>
    internal static byte[] Draw(int w, int h, Action<DrawingContext> paint)
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen()) paint(dc);
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
