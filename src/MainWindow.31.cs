/*
 * Helper types for a scripted 1920x1080 film built from WPF elements. FilmKit owns the stage, with
 * an overlay canvas, a caption box and a pointer canvas holding a cursor image and ripple. Scenes
 * are inserted beneath those three layers by Add, and Frame(t) sets the caption and cursor for
 * time t from the Caps and Keys lists. FilmGlance builds a picture card that Place moves toward a
 * fixed center point. FilmSearch animates a search capsule that types Word one character at a time
 * and staggers a lane of tiles.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Recall;
public partial class MainWindow
{
    public sealed record DayBrief(string Date, string Summary, List<long> KeyIds, string Source, DateTime WrittenUtc);

    private sealed record DemoChain(string Folder, string Title, string Words, (string, string)[] Pdfs);

    private sealed class FilmKit
    {
        /// <summary>
        /// Clipping keeps scenes that are moved or scaled past the 1920x1080 frame from drawing
        /// outside the stage.
        /// </summary>
        public readonly Grid Stage = new Grid { Width = 1920, Height = 1080, Background = Ui.Brush("#F1EFE8"), ClipToBounds = true };
        public readonly Canvas Over = new Canvas { IsHitTestVisible = false };
        public readonly TextBlock CapText = new TextBlock
        {
            FontFamily = new FontFamily("Bahnschrift"),
            FontSize = 44,
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 1500
        };
        public readonly Border Caption;
        public readonly Image Cursor = new Image { Width = 72, Height = 72, Opacity = 0 };
        public readonly Ellipse Ripple = new Ellipse
        {
            Width = LaneArrowGap,
            Height = LaneArrowGap,
            Stroke = Ui.Brush("#E1662B"),
            StrokeThickness = 5,
            Opacity = 0
        };
        /// <summary>
        /// Up is null when cursor.png is absent, and Down falls back to Up when cursor-pressed.png
        /// is absent.
        /// </summary>
        public ImageSource Up;
        public ImageSource Down;
        /// <summary>
        /// Keys must be sorted by ascending T, because Frame stops scanning at the first key later
        /// than t.
        /// </summary>
        public readonly List<CursorKey> Keys = new List<CursorKey>();
        public readonly List<(double, double, string)> Caps = new List<(double, double, string)>();
        /// <summary>
        /// Because this defaults to zero, the cursor stays hidden until a caller assigns a
        /// visibility curve.
        /// </summary>
        public Func<double, double> CursorAlpha = _ => 0;
        /// <summary>
        /// Resolved four directories above the build output folder, so the cursor images load only
        /// when that folder layout exists.
        /// </summary>
        public readonly string Tools = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "tools"));

        public FilmKit()
        {
            Caption = new Border
            {
                CornerRadius = new CornerRadius(20),
                Background = Ui.Brush("#D90E1320"),
                Padding = new Thickness(40, 16, 40, 20),
                Opacity = 0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 70),
                Child = CapText
            };
            string upPath = System.IO.Path.Combine(Tools, "cursor.png");
            string downPath = System.IO.Path.Combine(Tools, "cursor-pressed.png");
            Up = System.IO.File.Exists(upPath) ? new BitmapImage(new Uri(upPath)) : null;
            Down = System.IO.File.Exists(downPath) ? new BitmapImage(new Uri(downPath)) : Up;
            Cursor.Source = Up;
            var pointer = new Canvas { IsHitTestVisible = false };
            pointer.Children.Add(Ripple);
            pointer.Children.Add(Cursor);
            // Over, Caption and pointer are added last and must stay the final three children,
            // because Add inserts scenes at Count - 3 and the pointer draws on top.
            Stage.Children.Add(Over);
            Stage.Children.Add(Caption);
            Stage.Children.Add(pointer);
        }

        public T Add<T>(T scene) where T : UIElement
        {
            scene.Opacity = 0;
            // With only the three fixed layers present, the first scene goes to index 0 and the
            // next to index 1, so later scenes draw above earlier ones but below the overlay. Each
            // scene starts hidden.
            Stage.Children.Insert(Stage.Children.Count - 3, scene);
            return scene;
        }

        public void Frame(double t)
        {
            string caption = null;
            double best = 0;
            // The span with the highest Window weight wins, and ties keep the earlier entry. When
            // no weight exceeds zero, the opacity becomes 0 but the old text is kept, so a fading
            // caption never goes blank.
            foreach (var (from, to, text) in Caps)
            {
                double k = MainWindow.Window(t, from, to, 0.35);
                if (k > best)
                {
                    best = k;
                    caption = text;
                }
            }
            Caption.Opacity = best;
            if (caption != null && CapText.Text != caption)
                CapText.Text = caption;

            CursorKey prev = null;
            CursorKey next = null;
            foreach (var key in Keys)
            {
                if (key.T <= t)
                {
                    prev = key;
                }
                else
                {
                    next = key;
                    break;
                }
            }
            double alpha = CursorAlpha(t);
            // The cursor is hidden before the first key and whenever CursorAlpha is not positive.
            if (prev == null || alpha <= 0)
            {
                Cursor.Opacity = 0;
                Ripple.Opacity = 0;
                return;
            }
            Cursor.Opacity = alpha;
            Point at = prev.At();
            // The cursor glides only toward a next key less than 3 time units away. Otherwise it
            // waits at the previous key's point.
            Point pos = next != null && next.T - prev.T < 3
                ? at + (next.At() - at) * Sm(Sg(t, prev.T, next.T))
                : at;
            // The 4-unit offset aligns the image's tip with the key point.
            Canvas.SetLeft(Cursor, pos.X - 4);
            Canvas.SetTop(Cursor, pos.Y - 4);
            // The pressed image shows for 0.18 after a press key.
            Cursor.Source = prev.Press && t - prev.T < 0.18 ? Down : Up;
            // For a key that is not a press, press is 1, which makes the ripple opacity 0.
            double press = prev.Press ? Sg(t, prev.T, prev.T + 0.5) : 1;
            Ripple.Opacity = prev.Press ? (1 - press) * 0.9 * alpha : 0;
            Ripple.Width = Ripple.Height = LaneArrowGap + 70 * Sm(press);
            // The ripple is centered on the key's own point, not on the gliding position, so it
            // stays where the click landed.
            Canvas.SetLeft(Ripple, at.X - Ripple.Width / 2);
            Canvas.SetTop(Ripple, at.Y - Ripple.Height / 2);
        }
    }

    private sealed class FilmGlance
    {
        public const double W = 1120;
        public const double H = 720;
        public readonly Border Card;
        public readonly ScaleTransform Zoom = new ScaleTransform();
        private readonly ScaleTransform _s = new ScaleTransform();
        private readonly TranslateTransform _t = new TranslateTransform();

        /// <summary>
        /// The card is appended to the caller's layer and starts fully transparent until Place sets
        /// its opacity.
        /// </summary>
        public FilmGlance(string pic, string name, Canvas layer)
        {
            var image = new Image
            {
                Source = FilmBitmap(pic, 1800),
                Stretch = Stretch.Uniform,
                RenderTransformOrigin = new Point(0.55, 0.5),
                RenderTransform = Zoom
            };
            var frame = new Border
            {
                ClipToBounds = true,
                Child = image,
                Background = Ui.Brush("#111318")
            };
            var label = new TextBlock
            {
                Text = name + "   ·   scroll to zoom   ·   click to open",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 20,
                Foreground = Ui.Brush("#6B7280"),
                Margin = new Thickness(4, LaneArrowGap, 4, 0)
            };
            var dock = new DockPanel();
            // The label is docked to the bottom and added before the frame, so the frame, as the
            // last child, fills the remaining space.
            DockPanel.SetDock(label, Dock.Bottom);
            dock.Children.Add(label);
            dock.Children.Add(frame);
            Card = new Border
            {
                Width = W,
                Height = H,
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(HandoffMargin, HandoffMargin, HandoffMargin, 12),
                Child = dock,
                Opacity = 0,
                Effect = new DropShadowEffect { BlurRadius = 44, ShadowDepth = 8, Opacity = 0.45 },
                RenderTransform = new TransformGroup { Children = { _s, _t } }
            };
            layer.Children.Add(Card);
        }

        public void Place(Point from, double k, double opacity, double zoom = 1)
        {
            var center = new Point(960, 470);
            double scale = Lp(0.16, 1, k);
            _s.ScaleX = _s.ScaleY = scale;
            // The scale transform runs first about the card's top-left corner, so subtracting half
            // the scaled size centers the card on the point that Lp gives.
            _t.X = Lp(from.X, center.X, k) - W * scale / 2;
            _t.Y = Lp(from.Y, center.Y, k) - H * scale / 2;
            Card.Opacity = opacity;
            // Zoom scales only the inner image about its (0.55, 0.5) origin. The clipping frame
            // keeps the card's outline unchanged.
            Zoom.ScaleX = Zoom.ScaleY = zoom;
        }
    }

    private sealed class FilmSearch
    {
        public Canvas World;
        public FilmCam Cam;
        public Border Capsule;
        public TextBlock Typed;
        public TextBlock Hint;
        public ItemsControl Lane;
        public string Word = "";

        public void Frame(double w, double typeAt, double tilesAt)
        {
            Capsule.Opacity = Sm(Sg(w, RemZoomStep, 0.7));
            // One character appears every 0.16 time units after typeAt. For example, with Word
            // "notes" and w = typeAt + 0.4, the division gives 2.5, which truncates to 2 and shows
            // "no".
            int shown = (int)Math.Clamp((w - typeAt) / 0.16, 0, Word.Length);
            // The caret appears 0.2 before typing begins and blinks on whenever (int)(w * 2.2) is
            // even. At w = 1.0, 2.2 truncates to 2, so the caret is visible.
            bool caret = w > typeAt - 0.2 && (int)(w * 2.2) % 2 == 0;
            Typed.Text = Word.Substring(0, shown) + (caret ? "|" : " ");
            // The hint shows only before the capsule takes focus and while nothing is typed. The
            // blue border switches on at the same 0.2 lead.
            Hint.Visibility = shown == 0 && w < typeAt - 0.2 ? Visibility.Visible : Visibility.Hidden;
            Capsule.BorderBrush = w > typeAt - 0.2 ? Ui.Brush("#2D6CDF") : Ui.Brush("#D6DAE2");
            FilmStagger(Lane, w, tilesAt, 0.22);
        }
    }

    private sealed record OutsideAi(string Key, string Name, string Maker, string Url, string C1, string C2, string Mark, bool Connector);

}
