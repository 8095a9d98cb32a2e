// A small stand-in for MigraDoc's renderer written for this project (the real PDFsharp-MigraDoc is
// AGPL and is not used): a simple flow layout of the stand-in document model — lines broken at
// spaces, tab stops, line breaks, fonts/sizes/colours, line-spacing rules, alignment, hyperlinks,
// inline images, table rows with borders, page breaks, and a footer with page fields on every
// page — drawn with PDFsharp.
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace MigraDoc.Rendering
{
    public sealed class PdfDocumentRenderer
    {
        public Document? Document { get; set; }
        public PdfDocument PdfDocument { get; private set; } = new();

        /// <summary>Lays the document out into <see cref="PdfDocument"/>'s pages.</summary>
        public void RenderDocument()
        {
            if (Document == null) throw new InvalidOperationException("Set Document before rendering.");
            new FlowLayout(Document, PdfDocument).Run();
        }
    }

    internal sealed class FlowLayout
    {
        const double DefaultTab = 35.43; // 1.25 cm

        enum Kind { Text, Field, Image }

        sealed class Piece
        {
            public Kind Kind; public string Text = ""; public XFont Font = null!; public XBrush Brush = XBrushes.Black;
            public string? Link; public HyperlinkType LinkType; public bool Total; public XImage? Image;
            public double W, H; public bool IsSpace, IsTab, IsBreak;
        }

        sealed class Item { public Piece P = null!; public double X; public int GapsBefore; }

        sealed class Line
        {
            public readonly List<Item> Items = new();
            public double Height, Baseline, Shift, GapExtra;
        }

        /// <summary>A paragraph's format resolved against the Normal style.</summary>
        sealed record Pf(Font Font, double Before, double After, double Spacing, LineSpacingRule Rule, double Left,
            double First, ParagraphAlignment Align, bool KeepWithNext, List<double> Tabs);

        readonly Document _doc;
        readonly PdfDocument _pdf;
        readonly XGraphics _measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
        readonly Dictionary<(string, double, XFontStyleEx), XFont> _fonts = new();
        readonly List<(PdfPage Page, List<Action<XGraphics, PdfPage, int, int>> Ops)> _pages = new();
        readonly Style _normal;

        PageSetup _setup = new();
        double _w, _h, _left, _width, _top, _bottom, _y;
        bool _pageHasContent;
        List<Action<XGraphics, PdfPage, int, int>> _ops = new();

        public FlowLayout(Document doc, PdfDocument pdf)
        {
            _doc = doc; _pdf = pdf;
            _normal = doc.Styles[StyleNames.Normal]!;
        }

        public void Run()
        {
            foreach (var section in _doc.Sections)
            {
                _setup = section.PageSetup;
                (_w, _h) = _setup.Size;
                _left = _setup.LeftMargin.Point;
                _width = _w - _setup.LeftMargin.Point - _setup.RightMargin.Point;
                _top = _setup.TopMargin.Point;
                _bottom = _h - _setup.BottomMargin.Point;
                int firstPage = _pages.Count;
                NewPage();
                var blocks = section.Elements;
                for (int i = 0; i < blocks.Count; i++)
                {
                    if (blocks[i] is Paragraph p) PlaceParagraph(p, i + 1 < blocks.Count ? blocks[i + 1] : null);
                    else if (blocks[i] is Table t) PlaceTable(t);
                }
                AddFooter(section, firstPage);
            }
            int total = _pages.Count;
            for (int i = 0; i < total; i++)
            {
                using var g = XGraphics.FromPdfPage(_pages[i].Page);
                foreach (var op in _pages[i].Ops) op(g, _pages[i].Page, i + 1, total);
            }
        }

        void NewPage()
        {
            var page = _pdf.AddPage();
            page.Width = XUnit.FromPoint(_w);
            page.Height = XUnit.FromPoint(_h);
            _ops = new();
            _pages.Add((page, _ops));
            _y = _top;
            _pageHasContent = false;
        }

        Pf Resolve(ParagraphFormat f)
        {
            var n = _normal.ParagraphFormat;
            var tabs = f.TabStops.Positions.Count > 0 ? f.TabStops.Positions : n.TabStops.Positions;
            return new Pf(f.Font.Over(n.Font.Over(_normal.Font)),
                (f.spaceBefore ?? n.spaceBefore ?? 0).Point, (f.spaceAfter ?? n.spaceAfter ?? 0).Point,
                (f.lineSpacing ?? n.lineSpacing ?? 0).Point, f.lineSpacingRule ?? n.lineSpacingRule ?? LineSpacingRule.Single,
                (f.leftIndent ?? n.leftIndent ?? 0).Point, (f.firstLineIndent ?? n.firstLineIndent ?? 0).Point,
                f.alignment ?? n.alignment ?? ParagraphAlignment.Left, f.keepWithNext ?? n.keepWithNext ?? false, tabs);
        }

        XFont FontOf(Font f)
        {
            var name = string.IsNullOrEmpty(f.name) ? "Arial" : f.name!;
            double size = f.size is { Point: > 0 } s ? s.Point : 10;
            var style = (f.Bold ? XFontStyleEx.Bold : 0) | (f.Italic ? XFontStyleEx.Italic : 0)
                        | (f.Underline == Underline.Single ? XFontStyleEx.Underline : 0);
            var key = (name, size, style);
            if (!_fonts.TryGetValue(key, out var font)) _fonts[key] = font = new XFont(name, size, style);
            return font;
        }

        static XBrush BrushOf(Color c) => c.IsSet ? new XSolidBrush(XColor.FromArgb(c.R, c.G, c.B)) : XBrushes.Black;

        // ── inline content → pieces ──
        void Flatten(FormattedText box, Font inherited, string? link, HyperlinkType linkType, List<Piece> into)
        {
            var font = box.Font.Over(inherited);
            if (box is Hyperlink h) { link = h.Name; linkType = h.Type; }
            foreach (var el in box.Elements)
            {
                switch (el)
                {
                    case TextRun run:
                    {
                        var xf = FontOf(font); var brush = BrushOf(font.Color);
                        foreach (var token in Tokens(run.Text))
                            into.Add(new Piece
                            {
                                Kind = Kind.Text, Text = token, Font = xf, Brush = brush, Link = link, LinkType = linkType,
                                IsSpace = token == " ", W = _measure.MeasureString(token, xf).Width, H = xf.GetHeight(),
                            });
                        break;
                    }
                    case TabMark: into.Add(new Piece { IsTab = true, Font = FontOf(font) }); break;
                    case BreakMark: into.Add(new Piece { IsBreak = true, Font = FontOf(font) }); break;
                    case PageFieldMark f:
                    {
                        var xf = FontOf(font);
                        into.Add(new Piece { Kind = Kind.Field, Total = f.Total, Font = xf, Brush = BrushOf(font.Color),
                            W = _measure.MeasureString("00", xf).Width, H = xf.GetHeight() });
                        break;
                    }
                    case DocumentObjectModel.Shapes.Image img:
                    {
                        var xi = XImage.FromFile(img.Name);
                        double w = img.Width.Point > 0 ? img.Width.Point : xi.PointWidth;
                        double ht = img.Height.Point > 0 && !img.LockAspectRatio ? img.Height.Point
                                  : xi.PixelWidth > 0 ? w * xi.PixelHeight / xi.PixelWidth : xi.PointHeight;
                        into.Add(new Piece { Kind = Kind.Image, Image = xi, W = w, H = ht, Font = FontOf(font), Link = link, LinkType = linkType });
                        break;
                    }
                    case FormattedText inner: Flatten(inner, font, link, linkType, into); break;
                }
            }
        }

        /// <summary>Words and single spaces; newlines count as spaces.</summary>
        static IEnumerable<string> Tokens(string text)
        {
            int start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && !char.IsWhiteSpace(text[i])) continue;
                if (i > start) yield return text[start..i];
                if (i < text.Length) yield return " ";
                start = i + 1;
            }
        }

        double Ascent(XFont f) => f.Size * f.Metrics.Ascent / f.Metrics.UnitsPerEm;

        // ── pieces → lines ──
        List<Line> BreakLines(List<Piece> pieces, Pf pf, double width)
        {
            var lines = new List<Line>();
            var defaultFont = FontOf(pf.Font);
            var line = new Line();
            double x = pf.Left + pf.First, pending = 0;
            int gaps = 0;

            void Finish(bool last)
            {
                double natural = 0, ascent = 0, end = pf.Left;
                foreach (var it in line.Items)
                {
                    end = Math.Max(end, it.X + it.P.W);
                    if (it.P.Kind == Kind.Image) { natural = Math.Max(natural, it.P.H + it.P.Font.GetHeight() * 0.25); ascent = Math.Max(ascent, it.P.H); }
                    else { natural = Math.Max(natural, it.P.H); ascent = Math.Max(ascent, Ascent(it.P.Font)); }
                }
                if (line.Items.Count == 0) { natural = defaultFont.GetHeight(); ascent = Ascent(defaultFont); }
                double lh = pf.Rule switch
                {
                    LineSpacingRule.Exactly when pf.Spacing > 0 => pf.Spacing,
                    LineSpacingRule.AtLeast => Math.Max(pf.Spacing, natural),
                    _ => natural,
                };
                line.Height = lh;
                line.Baseline = pf.Rule == LineSpacingRule.Exactly ? lh * (natural > 0 ? ascent / natural : 0.8) : lh - natural + ascent;
                double free = Math.Max(0, width - end);
                line.Shift = pf.Align switch { ParagraphAlignment.Center => free / 2, ParagraphAlignment.Right => free, _ => 0 };
                int lastGaps = line.Items.Count > 0 ? line.Items[^1].GapsBefore : 0;
                if (pf.Align == ParagraphAlignment.Justify && !last && lastGaps > 0) line.GapExtra = free / lastGaps;
                lines.Add(line);
                line = new Line();
                x = pf.Left; pending = 0; gaps = 0;
            }

            foreach (var p in pieces)
            {
                if (p.IsBreak) { Finish(true); continue; }
                if (p.IsTab)
                {
                    double next = pf.Tabs.Where(t => t > x + 0.01).DefaultIfEmpty(Math.Ceiling((x + 0.01) / DefaultTab) * DefaultTab).First();
                    if (next > width && line.Items.Count > 0) Finish(false);
                    else x = next;
                    pending = 0;
                    continue;
                }
                if (p.IsSpace) { if (line.Items.Count > 0) { pending += p.W; gaps++; } continue; }
                double w = p.Kind == Kind.Image ? Math.Min(p.W, width - pf.Left) : p.W;
                if (p.Kind == Kind.Image && w < p.W) { p.H *= w / p.W; p.W = w; }
                if (x + pending + w > width + 0.01 && line.Items.Count > 0) Finish(false);
                line.Items.Add(new Item { P = p, X = x + pending, GapsBefore = gaps });
                x += pending + w; pending = 0;
            }
            Finish(true);
            return lines;
        }

        /// <summary>Queues the drawing of one line whose top is at <paramref name="top"/> on the current page.</summary>
        void Draw(List<Action<XGraphics, PdfPage, int, int>> ops, Line line, double left, double top)
        {
            ops.Add((g, page, number, total) =>
            {
                double baseline = top + line.Baseline;
                foreach (var it in line.Items)
                {
                    var p = it.P;
                    double x = left + line.Shift + it.X + it.GapsBefore * line.GapExtra;
                    switch (p.Kind)
                    {
                        case Kind.Text: g.DrawString(p.Text, p.Font, p.Brush, x, baseline, XStringFormats.BaseLineLeft); break;
                        case Kind.Field: g.DrawString((p.Total ? total : number).ToString(), p.Font, p.Brush, x, baseline, XStringFormats.BaseLineLeft); break;
                        case Kind.Image: g.DrawImage(p.Image!, x, baseline - p.H, p.W, p.H); break;
                    }
                    if (p.Link is { Length: > 0 } url)
                    {
                        double ph = page.Height.Point, hi = p.Kind == Kind.Image ? p.H : Ascent(p.Font);
                        var rect = new PdfRectangle(new XPoint(x, ph - baseline), new XPoint(x + p.W, ph - baseline + hi));
                        bool web = Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" or "mailto";
                        if (web || p.LinkType == HyperlinkType.Url) page.AddWebLink(rect, url);
                        else page.AddFileLink(rect, url);
                    }
                }
            });
        }

        // ── blocks ──
        void PlaceParagraph(Paragraph para, DocumentObject? next)
        {
            var pf = Resolve(para.Format);
            var pieces = new List<Piece>();
            Flatten(para.Content, pf.Font, null, HyperlinkType.Url, pieces);
            var lines = BreakLines(pieces, pf, _width);
            if (_pageHasContent) _y += pf.Before;
            double height = lines.Sum(l => l.Height);
            double lead = next is Paragraph ? FontOf(_normal.Font).GetHeight() * 1.2 : 0;
            if (pf.KeepWithNext && _pageHasContent && _y + height + lead > _bottom) NewPage();
            foreach (var line in lines)
            {
                if (_y + line.Height > _bottom + 0.01 && _pageHasContent) NewPage();
                Draw(_ops, line, _left, _y);
                _y += line.Height;
                _pageHasContent = true;
            }
            _y += pf.After;
        }

        void PlaceTable(Table table)
        {
            double width = table.Columns.Sum(c => c.Width.Point);
            foreach (var row in table.Rows)
            {
                double h = Math.Max(0, row.Height.Point);
                if (_y + h > _bottom + 0.01 && _pageHasContent) NewPage();
                double top = _y, left = _left;
                var (tb, bb) = (row.Borders.Top, row.Borders.Bottom);
                _ops.Add((g, _, _, _) =>
                {
                    if (tb.Width.Point > 0) g.DrawLine(PenOf(tb), left, top, left + width, top);
                    if (bb.Width.Point > 0) g.DrawLine(PenOf(bb), left, top + h, left + width, top + h);
                });
                _y += h;
                _pageHasContent = true;
            }
        }

        static XPen PenOf(Border b) => new(b.Color.IsSet ? XColor.FromArgb(b.Color.R, b.Color.G, b.Color.B) : XColors.Black, b.Width.Point);

        /// <summary>The section's footer on each of its pages, its bottom FooterDistance above the page edge.</summary>
        void AddFooter(Section section, int firstPage)
        {
            var lines = new List<Line>();
            foreach (var p in section.Footers.Primary.Paragraphs)
            {
                var pf = Resolve(p.Format);
                var pieces = new List<Piece>();
                Flatten(p.Content, pf.Font, null, HyperlinkType.Url, pieces);
                lines.AddRange(BreakLines(pieces, pf, _width));
            }
            if (lines.Count == 0) return;
            double y = _h - _setup.FooterDistance.Point - lines.Sum(l => l.Height);
            for (int i = firstPage; i < _pages.Count; i++)
            {
                double top = y;
                foreach (var line in lines) { Draw(_pages[i].Ops, line, _left, top); top += line.Height; }
            }
        }
    }
}
