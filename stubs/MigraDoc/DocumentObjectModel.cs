// A small stand-in for MigraDoc written for this project (the real PDFsharp-MigraDoc is AGPL and is
// not used). It holds only the document model the app calls — documents, sections, paragraphs,
// formatted text, fonts, colours, units, styles, page setup, hyperlinks, images and simple tables —
// and MigraDoc.Rendering lays it out and draws it with PDFsharp.
namespace MigraDoc.DocumentObjectModel
{
    /// <summary>A length in points.</summary>
    public readonly struct Unit
    {
        public Unit(double point) => Point = point;
        public double Point { get; }
        public static Unit FromPoint(double point) => new(point);
        public static Unit FromCentimeter(double cm) => new(cm * 72 / 2.54);
        public static implicit operator Unit(double point) => new(point);
        public override string ToString() => Point + "pt";
    }

    /// <summary>An RGB colour; the default value means "not set".</summary>
    public readonly struct Color
    {
        public Color(byte r, byte g, byte b) { R = r; G = g; B = b; IsSet = true; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        internal bool IsSet { get; }
    }

    public enum ParagraphAlignment { Left, Center, Right, Justify }
    public enum LineSpacingRule { Single, AtLeast, Exactly }
    public enum TabAlignment { Left }
    public enum Underline { None, Single }
    public enum HyperlinkType { Url, File }
    public enum PageFormat { A4, Letter }

    /// <summary>Character formatting; unset values come from the enclosing format.</summary>
    public sealed class Font
    {
        internal string? name; internal Unit? size; internal Color color; internal bool? bold, italic; internal Underline? underline;

        public string Name { get => name ?? ""; set => name = value; }
        public Unit Size { get => size ?? 0; set => size = value; }
        public Color Color { get => color; set => color = value; }
        public bool Bold { get => bold ?? false; set => bold = value; }
        public bool Italic { get => italic ?? false; set => italic = value; }
        public Underline Underline { get => underline ?? Underline.None; set => underline = value; }

        /// <summary>This font's set values over <paramref name="under"/>.</summary>
        internal Font Over(Font under) => new()
        {
            name = name ?? under.name, size = size ?? under.size, color = color.IsSet ? color : under.color,
            bold = bold ?? under.bold, italic = italic ?? under.italic, underline = underline ?? under.underline,
        };
    }

    public sealed class TabStops
    {
        internal readonly List<double> Positions = new();
        public void ClearAll() => Positions.Clear();
        public void AddTabStop(Unit position, TabAlignment alignment = TabAlignment.Left) { Positions.Add(position.Point); Positions.Sort(); }
    }

    /// <summary>Paragraph formatting; unset values come from the style.</summary>
    public sealed class ParagraphFormat
    {
        internal Unit? spaceBefore, spaceAfter, lineSpacing, leftIndent, firstLineIndent;
        internal ParagraphAlignment? alignment; internal LineSpacingRule? lineSpacingRule; internal bool? keepWithNext;

        public Font Font { get; } = new();
        public Unit SpaceBefore { get => spaceBefore ?? 0; set => spaceBefore = value; }
        public Unit SpaceAfter { get => spaceAfter ?? 0; set => spaceAfter = value; }
        public Unit LineSpacing { get => lineSpacing ?? 0; set => lineSpacing = value; }
        public LineSpacingRule LineSpacingRule { get => lineSpacingRule ?? LineSpacingRule.Single; set => lineSpacingRule = value; }
        public Unit LeftIndent { get => leftIndent ?? 0; set => leftIndent = value; }
        public Unit FirstLineIndent { get => firstLineIndent ?? 0; set => firstLineIndent = value; }
        public ParagraphAlignment Alignment { get => alignment ?? ParagraphAlignment.Left; set => alignment = value; }
        public bool KeepWithNext { get => keepWithNext ?? false; set => keepWithNext = value; }
        public TabStops TabStops { get; } = new();
    }

    public static class StyleNames
    {
        public const string Normal = "Normal";
    }

    public sealed class Style
    {
        public Font Font { get; } = new() { Name = "Arial", Size = 10 };
        public ParagraphFormat ParagraphFormat { get; } = new();
    }

    public sealed class Styles
    {
        readonly Dictionary<string, Style> _byName = new(StringComparer.OrdinalIgnoreCase) { [StyleNames.Normal] = new Style() };
        public Style? this[string name] => _byName.TryGetValue(name, out var s) ? s : null;
    }

    public sealed class PageSetup
    {
        public PageFormat PageFormat { get; set; } = PageFormat.A4;
        public Unit TopMargin { get; set; } = Unit.FromCentimeter(2.5);
        public Unit BottomMargin { get; set; } = Unit.FromCentimeter(2);
        public Unit LeftMargin { get; set; } = Unit.FromCentimeter(2.5);
        public Unit RightMargin { get; set; } = Unit.FromCentimeter(2.5);
        public Unit FooterDistance { get; set; } = Unit.FromCentimeter(1.25);
        public PageSetup Clone() => (PageSetup)MemberwiseClone();

        internal (double W, double H) Size => PageFormat == PageFormat.Letter ? (612, 792) : (595.28, 841.89);
    }

    public sealed class Document
    {
        internal readonly List<Section> Sections = new();
        public Styles Styles { get; } = new();
        public PageSetup DefaultPageSetup { get; } = new();

        public Section AddSection()
        {
            var s = new Section { PageSetup = DefaultPageSetup.Clone() };
            Sections.Add(s);
            return s;
        }
    }

    /// <summary>Any part of a document: a block (paragraph, table) or inline content.</summary>
    public abstract class DocumentObject { internal DocumentObject() { } }

    public sealed class HeaderFooter
    {
        internal readonly List<Paragraph> Paragraphs = new();
        public Paragraph AddParagraph() { var p = new Paragraph(); Paragraphs.Add(p); return p; }
    }

    public sealed class HeadersFooters
    {
        public HeaderFooter Primary { get; } = new();
    }

    public sealed class Section
    {
        internal readonly List<DocumentObject> Elements = new();
        public PageSetup PageSetup { get; set; } = new();
        public HeadersFooters Footers { get; } = new();

        public Paragraph AddParagraph() { var p = new Paragraph(); Elements.Add(p); return p; }
        public Tables.Table AddTable() { var t = new Tables.Table(); Elements.Add(t); return t; }
    }

    // ── inline content ──
    internal sealed class TextRun(string text) : DocumentObject { public readonly string Text = text; }
    internal sealed class TabMark : DocumentObject { }
    internal sealed class BreakMark : DocumentObject { }
    internal sealed class PageFieldMark(bool total) : DocumentObject { public readonly bool Total = total; }

    /// <summary>A container of inline content with its own character format.</summary>
    public class FormattedText : DocumentObject
    {
        internal readonly List<DocumentObject> Elements = new();
        public Font Font { get; } = new();
        public bool Bold { get => Font.Bold; set => Font.Bold = value; }
        public bool Italic { get => Font.Italic; set => Font.Italic = value; }
        public Underline Underline { get => Font.Underline; set => Font.Underline = value; }

        public FormattedText AddFormattedText(string text)
        {
            var ft = new FormattedText();
            ft.Elements.Add(new TextRun(text));
            Elements.Add(ft);
            return ft;
        }
    }

    public sealed class Hyperlink : FormattedText
    {
        internal Hyperlink(string name, HyperlinkType type) { Name = name; Type = type; }
        public string Name { get; }
        public HyperlinkType Type { get; }
    }

    public sealed class Paragraph : DocumentObject
    {
        internal readonly FormattedText Content = new();
        public ParagraphFormat Format { get; } = new();

        public void AddText(string text) => Content.Elements.Add(new TextRun(text));
        public FormattedText AddFormattedText(string text) => Content.AddFormattedText(text);
        public void AddTab() => Content.Elements.Add(new TabMark());
        public void AddLineBreak() => Content.Elements.Add(new BreakMark());
        public void AddPageField() => Content.Elements.Add(new PageFieldMark(false));
        public void AddNumPagesField() => Content.Elements.Add(new PageFieldMark(true));

        public Hyperlink AddHyperlink(string name, HyperlinkType type = HyperlinkType.Url)
        {
            var h = new Hyperlink(name, type);
            Content.Elements.Add(h);
            return h;
        }

        public Shapes.Image AddImage(string fileName)
        {
            var img = new Shapes.Image(fileName);
            Content.Elements.Add(img);
            return img;
        }
    }

    public sealed class Border
    {
        public Unit Width { get; set; }
        public Color Color { get; set; }
    }

    public sealed class Borders
    {
        public Border Top { get; } = new();
        public Border Bottom { get; } = new();
    }
}

namespace MigraDoc.DocumentObjectModel.Shapes
{
    /// <summary>A picture from a file, placed inline.</summary>
    public sealed class Image : DocumentObject
    {
        internal Image(string fileName) => Name = fileName;
        public string Name { get; }
        public Unit Width { get; set; }
        public Unit Height { get; set; }
        public bool LockAspectRatio { get; set; }
    }
}

namespace MigraDoc.DocumentObjectModel.Tables
{
    public enum RowHeightRule { AtLeast, Auto, Exactly }

    public sealed class Column
    {
        public Unit Width { get; set; }
    }

    public sealed class Row
    {
        public Unit Height { get; set; }
        public RowHeightRule HeightRule { get; set; } = RowHeightRule.AtLeast;
        public Borders Borders { get; } = new();
    }

    /// <summary>Rows across columns; each row takes its height and draws its borders.</summary>
    public sealed class Table : DocumentObject
    {
        internal readonly List<Column> Columns = new();
        internal readonly List<Row> Rows = new();
        public Column AddColumn(Unit width) { var c = new Column { Width = width }; Columns.Add(c); return c; }
        public Row AddRow() { var r = new Row(); Rows.Add(r); return r; }
    }
}
