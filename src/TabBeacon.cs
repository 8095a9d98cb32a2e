using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Recall;

/// <summary>
/// Tab beacon: a cue pinned to the tab, vertically centred on it. A soft blue (or amber) ring
/// expands behind a "pull" wisp, all inside one click-through 440x380 layered window.
/// </summary>
public sealed class TabBeacon : Window
{
    const double W = 440, H = 380, RING = 270;
    (int L, int Cy, double Scale)? _px; // primary-display px

    readonly DispatcherTimer _done = new() { Interval = TimeSpan.FromMilliseconds(3700) };

    public void PlacePx(int leftPx, int centerYPx, double scale)
    {
        // Read only in SourceInitialized and DpiChanged, so it must be set before the window is
        // shown to affect the first placement.
        _px = (leftPx, centerYPx, scale);
    }

    // extraHoldMs: lengthens the hold phase (fade-in → hold → fade-out) of the wisp and the close timer.
    public TabBeacon(double tabLeftDip, double tabCenterYDip, string label = "←  P U L L", bool amber = false, int extraHoldMs = 0)
    {
        // Close delay in ms is 3700 with no extra hold, otherwise 4000 plus the extra. For
        // example, extraHoldMs 500 gives 4500. Negative extras count as zero.
        _done.Interval = TimeSpan.FromMilliseconds((extraHoldMs > 0 ? 4000 : 3700) + Math.Max(0, extraHoldMs));
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true; Background = Brushes.Transparent;
        // Focus and hit testing are disabled as well as the native click-through, so the overlay
        // never takes input or activation.
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; Focusable = false; IsHitTestVisible = false;
        Width = W; Height = H;
        // Left edge at the tab; vertically centred on the tab
        Left = tabLeftDip;
        Top = tabCenterYDip - H / 2;

        var c = new Canvas();
        double cy = H / 2;
        const double cx = 23;
        // Rings first (behind), staggered; wisp and chip sit on top
        for (int i = 0; i < 3; i++)
            c.Children.Add(Ring(cx, cy, TimeSpan.FromMilliseconds(120 + i * 450), amber));
        // The chip appears after the first ring starts, and its own timeline is offset by 500 ms.
        c.Children.Add(Wisp(label, 62, cy, TimeSpan.FromMilliseconds(500), Math.Max(0, extraHoldMs)));
        Content = c;

        SourceInitialized += (_, _) =>
        {
            nint h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            Interop.MakeClickThrough(h);
            // When PlacePx was called, physical-pixel placement replaces the DIP Left/Top. Half
            // the height is scaled to pixels, so at scale 1.5 the top sits 285 px above the
            // centre.
            if (_px is var (L, Cy, S)) Interop.MoveWindowPx(h, L, Cy - (int)Math.Round(H / 2 * S));
        };

        // Stops first so the tick cannot fire again. Close may throw if the window is already
        // closing, and that is swallowed here.
        _done.Tick += (_, _) => { _done.Stop(); try { Close(); } catch { } };
        Loaded += (_, _) => _done.Start();
        // Re-centres with the new vertical DPI scale so a monitor change keeps the beacon on the
        // tab. It does nothing unless PlacePx was called.
        DpiChanged += (_, e) => { if (_px is var (L, Cy, _)) Interop.MoveWindowPx(new System.Windows.Interop.WindowInteropHelper(this).Handle, L, Cy - (int)Math.Round(H / 2 * e.NewDpi.DpiScaleY)); };
        Closed += (_, _) => _done.Stop();
    }

    /// <summary>
    /// One expanding band: nothing inside its inner radius, ramping to a bright edge-lit ring
    /// that fades out as it grows. RadialGradientBrush has no native per-property animation,
    /// so the scale transform carries the growth and opacity the fade.
    /// </summary>
    static Ellipse Ring(double cx, double cy, TimeSpan begin, bool amber = false)
    {
        var base1 = amber ? Color.FromArgb(200, 245, 165, 36) : Color.FromArgb(176, 45, 108, 223);
        var inner = amber ? Color.FromArgb(240, 255, 241, 200) : Color.FromArgb(240, 244, 248, 255);
        var grad = new RadialGradientBrush();
        grad.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
        // The inner 80% of the radius stays transparent, so only a thin band near the edge shows.
        grad.GradientStops.Add(new GradientStop(Colors.Transparent, 0.80));
        grad.GradientStops.Add(new GradientStop(base1, 0.88));
        grad.GradientStops.Add(new GradientStop(inner, 0.935));
        grad.GradientStops.Add(new GradientStop(base1, 0.98));
        grad.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        grad.Freeze();

        // Scale 0 together with Opacity 0 keeps the ring invisible until its BeginTime.
        var xform = new ScaleTransform(0, 0);
        var el = new Ellipse
        {
            Width = RING, Height = RING,
            Fill = grad, Opacity = 0,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = xform,
        };
        // Centres the ring on (cx, cy). With a radius of 135 and cx at 23, most of the left half
        // lies outside the window.
        Canvas.SetLeft(el, cx - RING / 2);
        Canvas.SetTop(el, cy - RING / 2);

        var dur = TimeSpan.FromMilliseconds(1650);
        var grow = new DoubleAnimation(0, 1.0, dur) { BeginTime = begin, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        var fade = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
        // Jumps straight to 0.95 at the ring's start instead of fading in, then eases to 0 as it
        // reaches full size.
        fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.95, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        fade.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(dur), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
        xform.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        xform.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        el.BeginAnimation(UIElement.OpacityProperty, fade);
        return el;
    }

    /// <summary>
    /// Violet chip reading the gesture ("← P U L L") just beside the tab: slides in from the right
    /// while fading in, holds, then drifts left and fades out. extraHoldMs lengthens the hold.
    /// </summary>
    static FrameworkElement Wisp(string label, double x, double cy, TimeSpan begin, int extraHoldMs = 0)
    {
        // Times are relative to the wisp's BeginTime. With the 500 ms begin, the chip holds until
        // 3050 ms and is gone by 3900 ms, plus any extra hold.
        double holdEnd = 2550 + extraHoldMs, visEnd = 3400 + extraHoldMs;
        // Starts 10 px right so the fade-in doubles as a leftward slide into place.
        var tt = new TranslateTransform(10, 0);
        var chip = new Border
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(13, 5, 13, 6),
            Background = new SolidColorBrush(Color.FromArgb(224, 29, 22, 43)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(91, 63, 224)),
            BorderThickness = new Thickness(1.2),
            Opacity = 0, RenderTransform = tt,
            Effect = new DropShadowEffect { Color = Edge, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.9 },
            Child = new TextBlock
            {
                Text = label, FontFamily = new FontFamily("Segoe UI"), FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0xE7, 0xFF))
            }
        };
        Canvas.SetLeft(chip, x); Canvas.SetTop(chip, cy - 16);

        var fade = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
        fade.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600)),
            new QuadraticEase { EasingMode = EasingMode.EaseOut }));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(holdEnd))));
        fade.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(visEnd)),
            new QuadraticEase { EasingMode = EasingMode.EaseIn }));
        var slide = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
        slide.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600)),
            new QuadraticEase { EasingMode = EasingMode.EaseOut }));
        slide.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(holdEnd))));
        // Drifts 6 px left while fading, continuing the "pull" direction.
        slide.KeyFrames.Add(new EasingDoubleKeyFrame(-6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(visEnd)),
            new QuadraticEase { EasingMode = EasingMode.EaseIn }));

        chip.BeginAnimation(UIElement.OpacityProperty, fade);
        tt.BeginAnimation(TranslateTransform.XProperty, slide);
        return chip;
    }

    static readonly Color Edge = Color.FromRgb(143, 180, 242);
}
