/*
 * Draws a vertical drop-position marker over an adorned element: a wide translucent glow, a
 * thinner solid core, and arrowheads at both ends pointing inward. The caller positions it through
 * the public X, Top and Bottom fields, which OnRender reads on each render pass; all brushes, pens
 * and caret geometries are frozen statics shared by every instance.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Recall
{
    public class DropIndicatorAdorner : Adorner
    {
        /// <summary>
        /// Coordinates in the adorned element's space; OnRender reads them only when the adorner is
        /// rendered, so a change shows after a re-render.
        /// </summary>
        public double X;
        public double Top;
        public double Bottom;

        public DropIndicatorAdorner(UIElement adorned) : base(adorned)
        {
            // Keeps the marker out of hit testing, so mouse and drag events keep reaching the
            // elements underneath.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A glowing insertion line, capped with arrows pointing at it — it reads as “drop HERE”.
            dc.DrawLine(GlowPen, new Point(X, Top), new Point(X, Bottom));
            // The core is inset 4 at each end so its round caps stop inside the arrowheads, which
            // reach 6 pixels inward.
            dc.DrawLine(CorePen, new Point(X, Top + 4), new Point(X, Bottom - 4));
            // Filled with no outline; the top caret points down and the bottom one up, both toward
            // the line.
            dc.DrawGeometry(Line, null, Caret(X, Top, true));
            dc.DrawGeometry(Line, null, Caret(X, Bottom, false));
        }

        /// <summary>A small ▼/▲ arrowhead at the given y-line, as a frozen geometry.</summary>
        private static Geometry Caret(double cx, double y, bool down)
        {
            var sg = new StreamGeometry();
            using (var ctx = sg.Open())
            {
                // Example with cx 100, y 20, down: the base runs from (94,20) to (106,20) and the
                // tip is at (100,26); the figure is filled and closed back to its start.
                ctx.BeginFigure(new Point(cx - 6, y), true, true);
                ctx.LineTo(new Point(cx + 6, y), true, false);
                ctx.LineTo(new Point(cx, down ? y + 6 : y - 6), true, false);
            }
            sg.Freeze();
            return sg;
        }

        private static SolidColorBrush Freeze(SolidColorBrush b) { b.Freeze(); return b; }
        private static Pen FreezePen(Pen p) { p.Freeze(); return p; }

        /// <summary>
        /// Static initialisers run in textual order, so Line must stay above CorePen, which uses
        /// it.
        /// </summary>
        private static readonly Brush Line = Freeze(new SolidColorBrush(Color.FromRgb(0x18, 0x5F, 0xA5)));
        private static readonly Pen GlowPen = FreezePen(new Pen(Freeze(new SolidColorBrush(Color.FromArgb(0x4D, 0x37, 0x8A, 0xDD))), 10));
        private static readonly Pen CorePen = FreezePen(new Pen(Line, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
    }
}
