using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Recall;

/// <summary>
/// The handle on the screen's edge while the panel is away: drag its face outward to pull the
/// panel in (PullBegin → PullUpdate(frac) → PullEnd(frac)), tap it to bring the panel, use its
/// capture button, and its orb shows what is waiting (the reminder waiting list) and the
/// librarian's news. MainWindow places it (Home*, Top) and slides it in and out.
/// </summary>
public sealed class PullTab : Window
{
    /// <summary>The tab's width and its capture button's height, in DIPs at 100%.</summary>
    public const double WindowW = 52, CaptureH = 44;
    const double FaceTop = 24, FaceH = 170, OrbH = 44;

    /// <summary>Where the face and the orb are centred, from the tab's top (DIPs).</summary>
    public double FaceCenterFromTop => FaceTop + FaceH / 2;
    public double OrbCenterFromTop => FaceTop + FaceH + CaptureH + OrbH / 2;

    public double HomeLeftDip { get; set; }
    public int HomeLeftPx { get; set; }
    public int HomeTopPx { get; set; }
    public int MonWPx { get; set; }
    public double MonScale { get; set; } = 1;
    public bool PxPlaced { get; set; }
    /// <summary>The tab stands over the panel (a tap then means "back to your program").</summary>
    public bool OverPanel { get; set; }

    public event Action<bool>? FaceHover;
    public event Action? TappedOverPanel;
    public event Action? WaitingClicked;
    public event Action? LibrarianClicked;

    readonly Action _begin;
    readonly Action<double> _update, _end;
    readonly Action<string> _capture;
    readonly Border _face, _orb, _lib;
    readonly TextBlock _orbText, _libText;
    readonly TranslateTransform _slide = new();
    readonly DispatcherTimer _sleep = new() { Interval = TimeSpan.FromSeconds(8) };
    bool _persist, _dragging;
    Point _downAt;
    double _frac;

    public PullTab(Action begin, Action<double> update, Action<double> end, Action<string> capture)
    {
        _begin = begin; _update = update; _end = end; _capture = capture;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = true;
        Background = Brushes.Transparent; Topmost = true; ShowInTaskbar = false; ShowActivated = false;
        Width = WindowW; Height = FaceTop + FaceH + CaptureH + OrbH;

        _lib = new Border
        {
            Height = FaceTop - 4, Margin = new Thickness(6, 0, 10, 4), CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand,
            Background = Ui.Brush("#2B3A52"), Visibility = Visibility.Hidden, ToolTip = "What the librarian filed for you"
        };
        _libText = new TextBlock { FontSize = 10, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _lib.Child = _libText;
        _lib.MouseLeftButtonUp += (_, e) => { e.Handled = true; LibrarianClicked?.Invoke(); };

        _face = new Border
        {
            Height = FaceH, Width = WindowW - 8, HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.SizeWE,
            CornerRadius = new CornerRadius(0, 14, 14, 0), Background = new LinearGradientBrush(Color.FromRgb(0x2D, 0x6C, 0xDF), Color.FromRgb(0x5B, 0x3F, 0xE0), 90),
            ToolTip = "Pull me to bring ZalveMex in · tap to open",
            Child = new TextBlock
            {
                Text = "P\nU\nL\nL", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            }
        };
        _face.MouseEnter += (_, _) => { Wake(); FaceHover?.Invoke(true); };
        _face.MouseLeave += (_, _) => FaceHover?.Invoke(false);
        _face.MouseLeftButtonDown += Face_Down;
        _face.MouseMove += Face_Move;
        _face.MouseLeftButtonUp += Face_Up;
        _face.LostMouseCapture += (_, _) => { if (_dragging) { _dragging = false; _end(_frac); } };

        var cap = new Border
        {
            Height = CaptureH - 4, Width = WindowW - 8, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(0, 12, 12, 0), Background = Ui.Brush("#E1662B"), Cursor = Cursors.Hand,
            ToolTip = "Capture a box of the screen · right-click for every kind",
            Child = new TextBlock { Text = "📸", FontSize = 17, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        cap.MouseLeftButtonUp += (_, e) => { e.Handled = true; _capture("box"); };
        cap.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            var menu = new ContextMenu { PlacementTarget = cap };
            foreach (var r in CaptureRows.All)
            {
                var mi = new MenuItem { Header = r.Label, ToolTip = r.Tip };
                var kind = r.Kind;
                mi.Click += (_, _) => _capture(kind);
                menu.Items.Add(mi);
            }
            menu.Items.Add(new Separator());
            var arm = new MenuItem { Header = "ZalveMex Capture…" };
            arm.Click += (_, _) => _capture("mode");
            menu.Items.Add(arm);
            menu.IsOpen = true;
        };

        _orb = new Border
        {
            Width = OrbH - 6, Height = OrbH - 6, Margin = new Thickness(2, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius((OrbH - 6) / 2), Background = Ui.Brush("#F5A524"), Cursor = Cursors.Hand, Visibility = Visibility.Hidden,
            ToolTip = "Reminders waiting for you"
        };
        _orbText = new TextBlock { FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#1A1206"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _orb.Child = _orbText;
        _orb.MouseLeftButtonUp += (_, e) => { e.Handled = true; WaitingClicked?.Invoke(); };

        var stack = new StackPanel { RenderTransform = _slide };
        stack.Children.Add(_lib);
        stack.Children.Add(_face);
        stack.Children.Add(cap);
        stack.Children.Add(_orb);
        Content = stack;

        _sleep.Tick += (_, _) => { _sleep.Stop(); if (!IsMouseOver && !_dragging) BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, TimeSpan.FromMilliseconds(600))); };
        SourceInitialized += (_, _) => PlacePx();
        Closing += (_, e) => { if (_persist && !App.ShuttingDown) { e.Cancel = true; HideNow(); } };
    }

    void PlacePx()
    {
        if (!PxPlaced) { Left = HomeLeftDip; return; }
        var h = new WindowInteropHelper(this).Handle;
        if (h != IntPtr.Zero) Interop.MoveWindowPx(h, HomeLeftPx, HomeTopPx);
    }

    void Face_Down(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _downAt = PointToScreen(e.GetPosition(this));
        _frac = 0;
        _face.CaptureMouse();
    }

    void Face_Move(object sender, MouseEventArgs e)
    {
        if (!_face.IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed) return;
        var p = PointToScreen(e.GetPosition(this));
        double dx = p.X - _downAt.X;
        if (!_dragging)
        {
            if (dx < 6) return;
            _dragging = true;
            _begin();
        }
        // The pull is measured against the monitor's width in pixels: half-way across opens it.
        _frac = Math.Clamp(dx / Math.Max(1, MonWPx > 0 ? MonWPx : SystemParameters.PrimaryScreenWidth), 0, 1);
        _update(_frac);
    }

    void Face_Up(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        bool dragged = _dragging;
        _dragging = false;
        if (_face.IsMouseCaptured) _face.ReleaseMouseCapture();
        if (dragged) { _end(_frac); return; }
        // A tap: over the panel it hands back to your program; at the edge it brings the panel in.
        if (OverPanel) { TappedOverPanel?.Invoke(); return; }
        _begin(); _update(1); _end(1);
    }

    /// <summary>Full strength again, and the fade-to-rest starts over.</summary>
    public void Wake()
    {
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        _sleep.Stop(); _sleep.Start();
    }

    /// <summary>Shows the tab sliding out from the edge (or at once).</summary>
    public void ShowSlide(bool instant)
    {
        if (!IsVisible) Show();
        PlacePx();
        Wake();
        if (instant) { _slide.BeginAnimation(TranslateTransform.XProperty, null); _slide.X = 0; return; }
        _slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-WindowW, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase() });
    }

    /// <summary>While persisting, closing the tab only hides it.</summary>
    public void Persist(bool on) => _persist = on;

    /// <summary>Slides the tab into the edge, leaving a sliver to find it by.</summary>
    public void SlideAwayHome(int ms) => _slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-(WindowW - 8), TimeSpan.FromMilliseconds(Math.Max(1, ms))));

    /// <summary>Slides the tab back out to its home.</summary>
    public void SlideBackHome(int ms)
    {
        Wake();
        _slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(Math.Max(1, ms))));
    }

    public void HideNow()
    {
        _sleep.Stop();
        _slide.BeginAnimation(TranslateTransform.XProperty, null);
        Hide();
    }

    /// <summary>Moves the tab's home to a new pixel top, keeping it on its edge.</summary>
    public void MoveHomeTop(int px)
    {
        HomeTopPx = px;
        if (IsVisible) PlacePx();
    }

    /// <summary>The orb: how many reminders are waiting (0 hides it).</summary>
    public void SetWaiting(int n)
    {
        _orb.Visibility = n > 0 ? Visibility.Visible : Visibility.Hidden;
        _orbText.Text = n > 99 ? "99+" : n.ToString();
    }

    /// <summary>The librarian badge: working shows a spinner glyph, unseen a count.</summary>
    public void SetLibrarian(bool working, int unseen, bool show)
    {
        _lib.Visibility = show && (working || unseen > 0) ? Visibility.Visible : Visibility.Hidden;
        _libText.Text = working ? "⟳" : unseen > 99 ? "99+" : unseen.ToString();
    }

    /// <summary>Draws the tab as it looks <paramref name="ageSec"/> seconds after showing (faded
    /// when past its rest time) into a PNG — the --pulltab-shot check.</summary>
    public static void DrawTo(string png, double ageSec)
    {
        var tab = new PullTab(() => { }, _ => { }, _ => { }, _ => { });
        tab.SetWaiting(3);
        var root = (FrameworkElement)tab.Content;
        root.Opacity = ageSec >= 8 ? 0.55 : 1;
        var size = new Size(WindowW, tab.Height);
        root.Measure(size); root.Arrange(new Rect(size)); root.UpdateLayout();
        var rtb = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
        rtb.Render(root);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        var dir = Path.GetDirectoryName(Path.GetFullPath(png));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var fs = File.Create(png);
        enc.Save(fs);
    }
}
