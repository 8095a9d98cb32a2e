using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Recall;

/// <summary>
/// The auto-running tour's overlay over the main window: a light veil, a highlight round the control
/// being shown, a ghost cursor that glides to it (and ripples when it "clicks", or carries a picture
/// of what it drags), and the caption bubble with the step count. Click-through and never activated,
/// so the real window keeps the focus and the tour's clicks, typing and drops land on it.
/// </summary>
public sealed class TourOverlay : OverlayWindow
{
    /// <summary>Everything the overlay draws (rendered on its own for the bubble sheet).</summary>
    public readonly Canvas Stage = new() { Background = Ui.Brush("#14101828") };

    private readonly Rectangle _hi = new() { Stroke = Ui.Brush("#2D6CDF"), StrokeThickness = 2, RadiusX = 10, RadiusY = 10, Fill = Ui.Brush("#262D6CDF"), Visibility = Visibility.Collapsed };
    private readonly Path _cursor = new()
    {
        Data = Geometry.Parse("M0,0 L0,22 L6,17 L10,26 L14,24 L10,15 L18,15 Z"),
        Fill = Brushes.White, Stroke = Ui.Brush("#1B2235"), StrokeThickness = 1.5, Opacity = 0,
        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.5 }
    };
    private readonly Image _carry = new() { Opacity = 0.85, Visibility = Visibility.Collapsed };
    private readonly Border _bubble;
    private readonly TextBlock _bTitle = new() { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _bText = new() { FontSize = 13.5, Foreground = Ui.Brush("#DCE3F0"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock _bFoot = new() { FontSize = 11, Foreground = Ui.Brush("#9FB0CF"), Margin = new Thickness(0, 8, 0, 0) };
    private Point _at = new(-40, -40);

    public TourOverlay() : base(false, true)
    {
        _bubble = new Border
        {
            Width = 340, Background = Ui.Brush("#F21B2235"), CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 12, 16, 12),
            Opacity = 0, Child = new StackPanel { Children = { _bTitle, _bText, _bFoot } },
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Opacity = 0.45 }
        };
        Stage.Children.Add(_hi);
        Stage.Children.Add(_carry);
        Stage.Children.Add(_bubble);
        Stage.Children.Add(_cursor);
        Content = Stage;
        Opacity = 0;
        Place(_cursor, _at);
    }

    /// <summary>Covers a physical-pixel rectangle (the main window's).</summary>
    public void Cover(System.Drawing.Rectangle px) => PlacePx(px);

    /// <summary>Fades the veil in and shows the ghost cursor.</summary>
    public void Begin()
    {
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
        _cursor.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
        _at = new Point(Math.Max(40, ActualWidth / 2), Math.Max(40, ActualHeight / 2));
        Place(_cursor, _at);
    }

    public Task FadeOut()
    {
        var done = new TaskCompletionSource();
        var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(320));
        fade.Completed += (_, _) => done.TrySetResult();
        BeginAnimation(OpacityProperty, fade);
        return done.Task;
    }

    /// <summary>Keeps the overlay above a popup or menu the tour just opened.</summary>
    public void Raise()
    {
        if (Hwnd != 0) Interop.KeepTopmost(Hwnd);
    }

    /// <summary>A screen point (physical pixels) in the overlay's own coordinates.</summary>
    public Point FromScreen(Point screen) => PointFromScreen(screen);

    public void Highlight(Rect? r)
    {
        if (r is not { } v) { _hi.Visibility = Visibility.Collapsed; return; }
        _hi.Width = v.Width + 12; _hi.Height = v.Height + 12;
        Canvas.SetLeft(_hi, v.X - 6); Canvas.SetTop(_hi, v.Y - 6);
        _hi.Visibility = Visibility.Visible;
    }

    /// <summary>The caption bubble: placed under the target (above when there's no room), or centred
    /// low on the window without one. Step 0 shows no count.</summary>
    internal void Caption(string title, string text, int step, int planned, string tourTitle, Rect? near, TourAct act)
    {
        string verb = act switch { TourAct.Click => "🖱 ", TourAct.Type => "⌨ ", TourAct.Drag => "✋ ", TourAct.Done => "✓ ", _ => "" };
        _bTitle.Text = verb + title;
        _bText.Text = text;
        _bFoot.Text = step > 0 ? $"{tourTitle} · step {step} of {Math.Max(step, planned)}" : tourTitle;
        _bubble.Measure(new Size(_bubble.Width, double.PositiveInfinity));
        double w = _bubble.Width, h = _bubble.DesiredSize.Height, W = Math.Max(ActualWidth, w), H = Math.Max(ActualHeight, h);
        double x, y;
        if (near is { } r)
        {
            x = Math.Clamp(r.X + r.Width / 2 - w / 2, 10, W - w - 10);
            y = r.Bottom + 18 + h < H ? r.Bottom + 18 : Math.Max(10, r.Y - h - 18);
        }
        else { x = (W - w) / 2; y = H - h - 60; }
        Canvas.SetLeft(_bubble, x); Canvas.SetTop(_bubble, Math.Max(10, y));
        _bubble.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(220)));
    }

    /// <summary>Glides the ghost cursor to a point, eased; longer ways take longer (at least minMs).</summary>
    public async Task MoveTo(Point to, CancellationToken ct, int minMs = 450)
    {
        var from = _at;
        double dist = (to - from).Length;
        double ms = Math.Max(minMs, Math.Min(1400, 300 + dist * 0.9));
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed.TotalMilliseconds < ms)
        {
            ct.ThrowIfCancellationRequested();
            double k = ease.Ease(sw.Elapsed.TotalMilliseconds / ms);
            _at = from + (to - from) * k;
            Place(_cursor, _at);
            PlaceCarry();
            await Task.Delay(15, ct);
        }
        _at = to;
        Place(_cursor, _at);
        PlaceCarry();
    }

    /// <summary>The "click": a ring spreads from the ghost cursor.</summary>
    public async Task Ripple(CancellationToken ct)
    {
        var ring = new Ellipse { Width = 12, Height = 12, Stroke = Ui.Brush("#2D6CDF"), StrokeThickness = 3, RenderTransformOrigin = new Point(0.5, 0.5) };
        var scale = new ScaleTransform(1, 1);
        ring.RenderTransform = scale;
        Canvas.SetLeft(ring, _at.X - 6); Canvas.SetTop(ring, _at.Y - 6);
        Stage.Children.Insert(Stage.Children.IndexOf(_cursor), ring);
        var dur = TimeSpan.FromMilliseconds(420);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 4, dur));
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 4, dur));
        ring.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, dur));
        try { await Task.Delay(dur, ct); }
        finally { Stage.Children.Remove(ring); }
    }

    /// <summary>A picture that rides under the ghost cursor (a drag); null drops it.</summary>
    public void Carry(ImageSource? picture, double w = 0, double h = 0)
    {
        if (picture == null) { _carry.Source = null; _carry.Visibility = Visibility.Collapsed; return; }
        _carry.Source = picture; _carry.Width = w; _carry.Height = h;
        _carry.Visibility = Visibility.Visible;
        PlaceCarry();
    }

    private void PlaceCarry()
    {
        if (_carry.Visibility == Visibility.Visible)
            Place(_carry, new Point(_at.X - _carry.Width / 2, _at.Y - _carry.Height / 2));
    }

    private static void Place(UIElement el, Point p) { Canvas.SetLeft(el, p.X); Canvas.SetTop(el, p.Y); }
}
