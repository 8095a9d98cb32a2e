/*
 * Shows a borderless overlay across one monitor in which a list of pictures flies out of a point
 * on screen (the orb) into a fan of tilted cards. The user can enlarge one card at a time, and at
 * the end every card folds back into that point before the window closes. The constructor only
 * sets up the window and hooks input. All layout waits for Loaded, which sizes the window in
 * device pixels and then queues BeginShow, where pixel coordinates become DIPs and the cards,
 * caption and button are built. Each card carries a four-part TransformGroup whose order
 * StageCard, Unstage and Dismiss all depend on. Two fields are shared by every handler: _staged
 * names the one enlarged card, and _closing, set by either exit path, turns card input and further
 * exit calls into no-ops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Media = System.Windows.Media;
using WpfOrb = System.Windows.Window;

namespace Recall;

/// <summary>
/// A borderless, topmost overlay covering one monitor: a dimmed veil, and the given
/// pictures unfurling as tilted cards in a fan around the orb. Hovering a card swells
/// it, clicking brings it forward to the screen centre, clicking again (or Esc, or the
/// veil) sends it back. "Send them home", Esc or a click on the veil folds every card
/// back into the orb and closes the window.
///
/// Each card is outlined in one of three accent colours, cycling with its index.
/// </summary>
public sealed class OrbConstellation : WpfOrb
{
    /// <summary>Dev mode: renders the finished scene to a PNG shortly after it opens.</summary>
    public static bool DevRender;

    /// <summary>
    /// Pictures in display order; the index decides each card's fan position, radius band, accent,
    /// idle period and base z-order. Only Image is read in this class.
    /// </summary>
    private readonly List<(ImageSource Image, string When, string Source)> _pics;
    private readonly Canvas _stage = new();
    private readonly List<Border> _cards = new();
    private readonly List<Point> _slots = new();           // local-DIP top-left slots
    private readonly string _headline, _subline;
    /// <summary>
    /// Monitor bounds in device pixels; Loaded sizes the window from it and BeginShow and StageCard
    /// convert its size to DIPs.
    /// </summary>
    private readonly System.Drawing.Rectangle _monPx;
    /// <summary>
    /// Orb centre in the same screen-pixel space as _monPx, so subtracting the monitor origin gives
    /// an offset inside the window.
    /// </summary>
    private readonly Point _orbPx;
    private readonly Action _openInApp;
    private readonly Border _veil;
    /// <summary>
    /// Orb centre in window DIPs, computed in BeginShow; every card starts its unfurl here and
    /// returns here in Dismiss.
    /// </summary>
    private Point _orbLocal;
    /// <summary>
    /// The single card brought forward, or null; Esc and veil clicks unstage it before they would
    /// dismiss.
    /// </summary>
    private Border? _staged;
    /// <summary>
    /// Set once by Dismiss or DismissFast and never cleared, so the first exit wins.
    /// </summary>
    private bool _closing;

    public OrbConstellation(List<(ImageSource Image, string When, string Source)> pics,
        string headline, string subline, System.Drawing.Rectangle monPx, Point orbCenterPx, Action openInApp)
    {
        _pics = pics; _headline = headline; _subline = subline;
        _monPx = monPx; _orbPx = orbCenterPx; _openInApp = openInApp;

        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; Topmost = true; Focusable = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = -4000; Top = 0; Width = 100; Height = 100;   // parked until content-captured

        _veil = new Border { Background = Ui.Brush("#96060B14"), Opacity = 0 };
        // The veil lies under the stage canvas in the same grid cell; the canvas has no
        // background, so clicks on its empty areas reach the veil.
        _veil.MouseLeftButtonUp += (_, _) => { if (_staged != null) Unstage(); else Dismiss(); };

        var root = new Grid();
        root.Children.Add(_veil);
        root.Children.Add(_stage);
        Content = root;

        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            if (_staged != null) Unstage(); else Dismiss();   // Esc steps back first if a card is staged
        };
        Loaded += (_, _) =>
        {
            // The native handle exists by Loaded, so both interop calls can use it here.
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            Interop.ExcludeFromCapture(h);
            Interop.SetWindowBoundsPx(h, _monPx);   // cover the source monitor exactly
            // Queued rather than run inline so BeginShow runs after this handler returns; it needs
            // the window's PresentationSource to read the device-to-DIP transform.
            Dispatcher.BeginInvoke(BeginShow, System.Windows.Threading.DispatcherPriority.Loaded);
        };
    }

    private void BeginShow()
    {
        Activate(); System.Windows.Input.Keyboard.Focus(this);
        // TransformFromDevice maps physical pixels to DIPs, e.g. at 150% scaling a 1920×1080
        // monitor becomes 1280×720 and the orb offset shrinks by the same factor.
        var tf = PresentationSource.FromVisual(this)!.CompositionTarget.TransformFromDevice;
        _orbLocal = tf.Transform(new Point(_orbPx.X - _monPx.X, _orbPx.Y - _monPx.Y));
        var end = tf.Transform(new Point(_monPx.Width, _monPx.Height));
        double w = end.X, h = end.Y;

        _veil.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)));

        // ── geometry: every card gets its own sector of a fan around the orb,
        //    clamped so it stays on-screen ──
        var bloom = new Point(w / 2, h / 2);
        // Angle from orb toward screen centre; the fan is spread symmetrically around this
        // direction.
        var theta = Math.Atan2(bloom.Y - _orbLocal.Y, bloom.X - _orbLocal.X);   // aim at screen centre
        int n = _pics.Count;
        double spread = n > 1 ? Math.PI * 0.92 : 0;                   // cards share a ~166° fan
        // Example at 1920×1080 DIPs: min side 1080 gives ringR 475.2 (inside 300..560), cw 226.8
        // and ch about 172.4.
        double ringR = Math.Clamp(Math.Min(w, h) * 0.44, 300, 560);
        double cw = Math.Clamp(Math.Min(w, h) * 0.21, 190, 260);      // generous polaroids
        double ch = cw * 0.76;
        // Seeded by day of year, so the radius jitter and tilts come out the same for every
        // opening on one day.
        var rand = new Random(DateTime.Now.DayOfYear);
        for (int i = 0; i < n; i++)
        {
            // f runs from -0.5 to 0.5, e.g. n=5 gives -0.5, -0.25, 0, 0.25, 0.5; a single card
            // gets 0 and points straight at the centre.
            double f = n > 1 ? i / (double)(n - 1) - 0.5 : 0;
            double a = theta + spread * f;
            // Even indices sit on an inner band (0.78) and odd ones on an outer band (1.18), each
            // jittered by 0.96..1.04, so neighbours in the fan don't overlap.
            double rr = ringR * (i % 2 == 0 ? 0.78 : 1.18) * (0.96 + rand.NextDouble() * 0.08);
            // The card centre is placed on the ring, then shifted by half its size to a top-left
            // corner and clamped to keep a 24-DIP margin.
            var slot = new Point(Math.Clamp(_orbLocal.X + Math.Cos(a) * rr - cw / 2, 24, w - cw - 24),
                                 Math.Clamp(_orbLocal.Y + Math.Sin(a) * rr - ch / 2, 24, h - ch - 24));
            _slots.Add(slot);
            // Next(-7, 8) yields a tilt from -7 to 7 degrees inclusive.
            var card = MakeCard(i, _pics[i], slot, cw, ch, rand.Next(-7, 8));
            _cards.Add(card);
            _stage.Children.Add(card);
        }

        // ── caption pill just above the Orb ──
        var pill = Pill(new TextBlock
        {
            Text = _headline, FontSize = 15.5, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush("#F6FAFF"), TextAlignment = TextAlignment.Center
        }, "#D90E1524", "#3A4A66");
        pill.Width = 250;
        // Width 250 minus 125 centres the pill on the orb; the upper bound keeps its 250 width
        // plus a 16 margin on screen.
        Canvas.SetLeft(pill, Math.Clamp(_orbLocal.X - 125, 16, w - 266));
        Canvas.SetTop(pill, Math.Clamp(_orbLocal.Y - 118, 16, h - 70));
        Panel.SetZIndex(pill, 150);
        // The last card starts at 140 + (n-1)·75 ms and settles 640 ms later, so at n·75 + 500 the
        // caption rises in just before the unfurl finishes.
        FadeRiseIn(pill, n * 75L + 500);
        _stage.Children.Add(pill);

        // ── ✨ SEND THEM HOME — the deliberate way back, and the obvious escape hatch ──
        var home = new Border
        {
            Width = 220, CornerRadius = new CornerRadius(999), Padding = new Thickness(0, 10, 0, 11),
            Cursor = Cursors.Hand,
            Background = new LinearGradientBrush(Color.FromRgb(0xE1, 0x66, 0x2B), Color.FromRgb(0xFF, 0xB2, 0x4A), 35),
            BorderBrush = Ui.Brush("#FFE3B0"), BorderThickness = new Thickness(1.4),
            Child = new TextBlock { Text = "✨  SEND THEM HOME", FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White, TextAlignment = TextAlignment.Center },
            ToolTip = "The pictures fly back into the orb  (Esc, or click anywhere)"
        };
        // 110 is half the button's 220 width, so it swells about its own centre.
        home.MouseEnter += (_, _) => home.RenderTransform = new ScaleTransform(1.06, 1.06) { CenterX = 110, CenterY = 20 };
        home.MouseLeave += (_, _) => home.RenderTransform = null;
        // Dismisses directly, even if a card is staged, unlike Esc and the veil.
        home.MouseLeftButtonUp += (_, e) => { e.Handled = true; Dismiss(); };
        Canvas.SetLeft(home, Math.Clamp(_orbLocal.X - 110, 16, w - 236));
        Canvas.SetTop(home, Math.Clamp(_orbLocal.Y + 62, 16, h - 70));
        Panel.SetZIndex(home, 150);
        FadeRiseIn(home, n * 75L + 650);
        _stage.Children.Add(home);

        if (DevRender)   // dev snapshot, once the unfurl has finished
        {
            // Waits n·75 + 1400 ms, past the last card's settle at about n·75 + 705 ms and the
            // button fade ending at n·75 + 1010 ms.
            var snap = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(n * 75L + 1400) };
            // Clearing the static flag limits the snapshot to the first window that opens.
            snap.Tick += (_, _) => { snap.Stop(); DumpRender(); DevRender = false; };
            snap.Start();
        }
    }

    /// <summary>Self-render the window content to a PNG in the app's data folder.</summary>
    private void DumpRender()
    {
        try
        {
            if (_closing || ActualWidth < 1) return;
            var dpi = Media.VisualTreeHelper.GetDpi(this);
            // Pixel size is the DIP size times the DPI scale, e.g. 1280 DIPs at 1.5 gives 1920
            // pixels rendered at 144 dpi.
            var rtb = new Media.Imaging.RenderTargetBitmap(
                (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY),
                96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            rtb.Render((Visual)Content!);
            var enc = new Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(Media.Imaging.BitmapFrame.Create(rtb));
            // Any failure here, such as a missing folder, lands in the catch and is only logged.
            var path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall"), "constellation_render.png");
            using var fs = File.Create(path); enc.Save(fs);
            Log.Write("Constellation: self-render saved");
        }
        catch (Exception ex) { Log.Write("Constellation render dump: " + ex.Message); }
    }

    // ───────────────────────────── pieces ─────────────────────────────

    private static Border Pill(UIElement child, string bg, string stroke) => new()
    {
        Child = child, CornerRadius = new CornerRadius(14),
        Background = Ui.Brush(bg), BorderBrush = Ui.Brush(stroke), BorderThickness = new Thickness(1.2),
        Padding = new Thickness(20, 11, 20, 11)
    };

    /// <summary>
    /// Replaces the element's RenderTransform with a plain TranslateTransform, which is why Dismiss
    /// treats the pill and button as non-cards and only fades them.
    /// </summary>
    private static void FadeRiseIn(FrameworkElement el, double delayMs)
    {
        el.Opacity = 0;
        var t = new TranslateTransform(0, 14);
        el.RenderTransform = t;
        var begin = TimeSpan.FromMilliseconds(delayMs);
        el.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(360)) { BeginTime = begin });
        t.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(360)) { BeginTime = begin, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
    }

    private Border MakeCard(int i, (ImageSource Image, string When, string Source) pic, Point slot,
                            double cw, double ch, double tilt)
    {
        var img = new Image { Source = pic.Image, Stretch = Media.Stretch.UniformToFill };
        // Selects cheaper resampling for an image that is scaled continuously during unfurl, hover
        // and staging.
        Media.RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.LowQuality);

        var inner = new Grid { ClipToBounds = true };
        inner.Children.Add(img);

        string[] accents = { "#E1662B", "#5A9BE8", "#FFD98C" };
        var card = new Border
        {
            Width = cw, Height = ch, Child = inner,
            CornerRadius = new CornerRadius(14), Background = Ui.Brush("#10141E"),
            BorderBrush = Ui.Brush(accents[i % accents.Length]), BorderThickness = new Thickness(2.2),
            Cursor = Cursors.Hand,
            RenderTransformOrigin = new Point(0.5, 0.5),
            Opacity = 0,
        };
        // The clip is the card size minus twice the 2.2 border, with a radius of 12 inside the 14
        // outer corner, so the picture stays within the rounded border.
        inner.Clip = new RectangleGeometry(new Rect(0, 0, cw - 4.4, ch - 4.4), 12, 12);

        // transforms: [0] swell scale, [1] rakish tilt, [2] orb→slot travel, [3] idle float / staging glide
        var scale = new ScaleTransform(0.12, 0.12);
        // Starts 26 degrees short of its final tilt so the unfurl swings it into place.
        var rotate = new RotateTransform(tilt - 26);          // unfurls INTO its tilt
        // Initial offset moves the card's centre onto the orb; animating it to 0 carries the card
        // out to its slot.
        var travel = new TranslateTransform(_orbLocal.X - (slot.X + cw / 2), _orbLocal.Y - (slot.Y + ch / 2));
        var stageT = new TranslateTransform();                // staging glide
        // Unstage and Dismiss read these children by index, so reordering or inserting transforms
        // breaks them.
        card.RenderTransform = new TransformGroup { Children = { scale, rotate, travel, stageT } };
        Canvas.SetLeft(card, slot.X); Canvas.SetTop(card, slot.Y);
        // Base z-order 10 + i; hover lifts to 90, staging to 200, the pill and button sit at 150.
        Panel.SetZIndex(card, 10 + i);

        // snowflake UNFURL: staggered bloom out of the orb
        var delay = TimeSpan.FromMilliseconds(140 + i * 75);
        var blossom = TimeSpan.FromMilliseconds(640);
        var settle = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.55 };
        card.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { BeginTime = delay });
        // BackEase with EaseOut overshoots slightly past the slot, scale 1 and tilt before
        // settling.
        travel.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(travel.X, 0, blossom) { BeginTime = delay, EasingFunction = settle });
        travel.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(travel.Y, 0, blossom) { BeginTime = delay, EasingFunction = settle });
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.12, 1, blossom) { BeginTime = delay, EasingFunction = settle });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.12, 1, blossom) { BeginTime = delay, EasingFunction = settle });
        rotate.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(tilt - 26, tilt, blossom) { BeginTime = delay, EasingFunction = settle });
        // idle float — each card bobs on its own period, out of sync with the others
        stageT.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(0, -6, TimeSpan.FromMilliseconds(2000 + i * 230))
            { BeginTime = delay + blossom, AutoReverse = true, RepeatBehavior = new RepeatBehavior(4),
              EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });

        // Hover straightens the card and swells it to 1.42; it is ignored while closing or when
        // this card is staged, so staging isn't undone by hover.
        card.MouseEnter += (_, _) => { if (_closing || _staged == card) return; Panel.SetZIndex(card, 90); Swell(scale, rotate, 1.42, 0); };
        card.MouseLeave += (_, _) => { if (_closing || _staged == card) return; Panel.SetZIndex(card, 10 + i); Swell(scale, rotate, 1.0, tilt); };
        // Marked handled so the click is consumed at the card; a second click on the staged card
        // sends it back.
        card.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (_closing) return;
            if (_staged == card) { Unstage(); return; }
            StageCard(card, scale, rotate, stageT, slot, cw, ch);
        };
        return card;
    }

    /// <summary>
    /// The animations have no From value, so each starts at the property's current animated value
    /// and a hover can take over mid-unfurl or mid-staging without a jump.
    /// </summary>
    private static void Swell(ScaleTransform s, RotateTransform r, double to, double angle)
    {
        var e = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        var d = TimeSpan.FromMilliseconds(150);
        s.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(to, d) { EasingFunction = e });
        s.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(to, d) { EasingFunction = e });
        r.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(angle, d) { EasingFunction = e });
    }

    // ── staging: one card comes forward to the screen centre; the others stay put ──

    private void StageCard(Border card, ScaleTransform s, RotateTransform r, TranslateTransform stageT, Point slot, double cw, double ch)
    {
        _staged = card;
        Panel.SetZIndex(card, 200);
        var tf = PresentationSource.FromVisual(this)!.CompositionTarget.TransformFromDevice;
        var scr = tf.Transform(new Point(_monPx.Width, _monPx.Height));
        // fit AND center: the card fills two thirds of the screen without clipping either side
        double bigScale = Math.Min(scr.Y * 0.66 / ch, scr.X * 0.66 / cw);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var d = TimeSpan.FromMilliseconds(320);
        s.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(bigScale, d) { EasingFunction = ease });
        s.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(bigScale, d) { EasingFunction = ease });
        r.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, d) { EasingFunction = ease });
        stageT.BeginAnimation(TranslateTransform.YProperty, null);   // stop the idle float
        // Moves the card centre, which scale and rotation keep fixed, from its slot to the screen
        // centre.
        stageT.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(scr.X / 2 - (slot.X + cw / 2), d) { EasingFunction = ease });
        stageT.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(scr.Y / 2 - (slot.Y + ch / 2), d) { EasingFunction = ease });
    }

    private void Unstage()
    {
        var card = _staged;
        if (card == null) return;
        _staged = null;
        // Only the z-order uses the index; Math.Max keeps it at least 10 if the card isn't found.
        int idx = _cards.IndexOf(card);
        // back to rest scale, un-rotated, centred on its slot
        var g = (TransformGroup)card.RenderTransform;
        var s = (ScaleTransform)g.Children[0]; var r = (RotateTransform)g.Children[1];
        var stageT = (TranslateTransform)g.Children[3];
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var d = TimeSpan.FromMilliseconds(280);
        // Returns to scale 1 with angle 0, not the card's original tilt.
        Swell(s, r, 1.0, 0);
        stageT.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, d) { EasingFunction = ease });
        stageT.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, d) { EasingFunction = ease });
        Panel.SetZIndex(card, 10 + Math.Max(0, idx));
    }

    // ── send home: every card folds back into the orb, then the window closes ──

    private void Dismiss()
    {
        if (_closing) return;
        _closing = true;
        // Counts only cards, giving each a 45 ms stagger in stage order.
        int n = 0;
        foreach (var child in _stage.Children.OfType<FrameworkElement>())
        {
            // Only cards carry a TransformGroup; the pill and button are faded out in 240 ms
            // instead.
            if (child.RenderTransform is not TransformGroup g) { child.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(240))); continue; }
            var s = (ScaleTransform)g.Children[0]; var trav = (TranslateTransform)g.Children[2];
            // Canvas position plus half size is the slot centre, so the travel offset lands the
            // card's centre on the orb.
            double cx = Canvas.GetLeft(child) + child.Width / 2, cy = Canvas.GetTop(child) + child.Height / 2;
            var delay = TimeSpan.FromMilliseconds(n * 45);
            var fold = TimeSpan.FromMilliseconds(430);
            // EaseIn BackEase pulls each card slightly outward before it dives into the orb.
            var ease = new BackEase { EasingMode = EasingMode.EaseIn, Amplitude = 0.4 };
            trav.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(_orbLocal.X - cx, fold) { BeginTime = delay, EasingFunction = ease });
            trav.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(_orbLocal.Y - cy, fold) { BeginTime = delay, EasingFunction = ease });
            s.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.08, fold) { BeginTime = delay, EasingFunction = ease });
            s.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.08, fold) { BeginTime = delay, EasingFunction = ease });
            child.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)) { BeginTime = delay + TimeSpan.FromMilliseconds(180) });
            n++;
        }
        _veil.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(520)) { BeginTime = TimeSpan.FromMilliseconds(n * 45 + 160) });

        // Example with n=5: the veil fades from 385 to 905 ms and the window closes at 945 ms,
        // after the last card's fade ends at 660 ms.
        var done = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(n * 45 + 720) };
        done.Tick += (_, _) => { done.Stop(); Close(); };
        done.Start();
    }

    /// <summary>Quick exit: fade the whole window out and close, without the fold animation.</summary>
    public void DismissFast()
    {
        // Shares _closing with Dismiss, so whichever exit starts first is the only one that runs.
        if (_closing) return;
        _closing = true;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
        fade.Completed += (_, _) => Close();
        this.BeginAnimation(UIElement.OpacityProperty, fade);
    }
}
