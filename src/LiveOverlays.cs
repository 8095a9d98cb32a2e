using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Rect32 = System.Drawing.Rectangle;

namespace Recall;

/// <summary>Shared bits of the small overlay windows: borderless, transparent, topmost, never in
/// the taskbar, placed in physical pixels, and optionally kept out of screen captures.</summary>
public abstract class OverlayWindow : Window
{
    protected OverlayWindow(bool excludeFromCapture, bool clickThrough)
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ShowInTaskbar = false; Topmost = true; ShowActivated = false; ResizeMode = ResizeMode.NoResize;
        Left = -10000; Top = -10000;
        SourceInitialized += (_, _) =>
        {
            var h = Hwnd;
            if (clickThrough) Interop.MakeClickThrough(h);
            if (excludeFromCapture) Interop.ExcludeFromCapture(h);
        };
    }

    public nint Hwnd => new System.Windows.Interop.WindowInteropHelper(this).Handle;

    /// <summary>Places the window on a physical-pixel rectangle.</summary>
    protected void PlacePx(Rect32 r)
    {
        if (Hwnd != 0) Interop.SetWindowBoundsPx(Hwnd, r);
    }
}

/// <summary>A label that rides beside the cursor while a pick is armed (two words and a hint), or a
/// logo in its place.</summary>
public sealed class CursorTag : OverlayWindow
{
    private readonly DispatcherTimer _follow = new() { Interval = TimeSpan.FromMilliseconds(15) };

    public CursorTag(string lead, string rest, string hint) : this(Card(lead, rest, hint)) { }

    private CursorTag(UIElement content) : base(true, true)
    {
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = content;
        _follow.Tick += (_, _) => Follow();
        Loaded += (_, _) => { Follow(); _follow.Start(); };
        Closed += (_, _) => _follow.Stop();
    }

    /// <summary>A tag that shows a logo by the cursor (used when the system pointer can't be swapped).</summary>
    public static CursorTag Logo(UIElement logo) => new(logo);

    /// <summary>The YouTube logo: a red rounded badge with a white play triangle.</summary>
    public static UIElement YouTubeLogo()
    {
        var g = new Grid { Width = 34, Height = 24 };
        g.Children.Add(new Border { CornerRadius = new CornerRadius(6), Background = Ui.Brush("#FF0000") });
        g.Children.Add(new System.Windows.Shapes.Polygon
        {
            Points = new PointCollection { new(13, 7), new(13, 17), new(22, 12) },
            Fill = Brushes.White
        });
        return g;
    }

    private static UIElement Card(string lead, string rest, string hint)
    {
        var words = new TextBlock { FontSize = 13, Foreground = Brushes.White };
        words.Inlines.Add(new System.Windows.Documents.Run(lead) { FontWeight = FontWeights.Bold });
        words.Inlines.Add(new System.Windows.Documents.Run(rest));
        var stack = new StackPanel();
        stack.Children.Add(words);
        if (hint.Length > 0)
            stack.Children.Add(new TextBlock { Text = hint, FontSize = 10.5, Foreground = Ui.Brush("#AAB8D0"), Margin = new Thickness(0, 2, 0, 0) });
        return new Border
        {
            Background = Ui.Brush("#E61B2235"), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6), Child = stack
        };
    }

    private void Follow()
    {
        var (x, y) = Interop.CursorPos();
        if (Hwnd != 0) Interop.MoveWindowPx(Hwnd, x + 22, y + 22);
    }
}

/// <summary>A glowing frame round the screen while a YouTube clip is being watched for, locked on,
/// and captured: its colour tells the phase.</summary>
public sealed class ClipAura : OverlayWindow
{
    public enum Phase { Watching, Locking, Locked }

    private readonly Border _frame = new() { BorderThickness = new Thickness(6), CornerRadius = new CornerRadius(4) };

    public ClipAura() : base(true, true)
    {
        Content = _frame;
        SetPhase(Phase.Watching);
        SourceInitialized += (_, _) =>
        {
            var (x, y) = Interop.CursorPos();
            PlacePx(Interop.MonitorBoundsAt(x, y, false));
        };
    }

    public void SetPhase(Phase phase)
    {
        var c = phase switch
        {
            Phase.Locking => Color.FromRgb(0xF5, 0xA6, 0x23),
            Phase.Locked => Color.FromRgb(0x1E, 0xB9, 0x80),
            _ => Color.FromRgb(0x4F, 0x6B, 0xED),
        };
        _frame.BorderBrush = new SolidColorBrush(c);
        _frame.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = c, BlurRadius = 24, ShadowDepth = 0, Opacity = 0.9 };
        var pulse = new DoubleAnimation(1, 0.45, TimeSpan.FromMilliseconds(phase == Phase.Locking ? 260 : 900))
        { AutoReverse = true, RepeatBehavior = phase == Phase.Locked ? new RepeatBehavior(1) : RepeatBehavior.Forever };
        _frame.BeginAnimation(OpacityProperty, pulse);
    }
}

/// <summary>The 3-2-1 before a live take, big in the middle of the monitor being recorded; it closes
/// before the recorder starts, so it is never in the take.</summary>
public sealed class CountdownOverlay : OverlayWindow
{
    private readonly TextBlock _num = new()
    {
        FontSize = 160, FontWeight = FontWeights.Black, Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 0, Opacity = 0.8 }
    };

    private CountdownOverlay(Rect32 monitor) : base(true, true)
    {
        Content = new Grid { Background = Ui.Brush("#55000000"), Children = { _num } };
        SourceInitialized += (_, _) => PlacePx(monitor);
    }

    /// <summary>Counts down from <paramref name="seconds"/> on the monitor and returns when it reaches zero.</summary>
    public static async Task Run(Rect32 monitor, int seconds)
    {
        if (seconds <= 0) return;
        var w = new CountdownOverlay(monitor);
        w.Show();
        try
        {
            for (int n = seconds; n > 0; n--)
            {
                w._num.Text = n.ToString();
                w._num.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.25, TimeSpan.FromMilliseconds(950)));
                await Task.Delay(1000);
            }
        }
        finally { w.Close(); }
    }
}

/// <summary>The teleprompter: the script scrolls up a band at the top of the monitor at the chosen
/// speed (pixels a second) and size; kept out of the recording.</summary>
public sealed class TeleprompterOverlay : OverlayWindow
{
    private readonly TranslateTransform _shift = new();
    private readonly double _speed;
    private DateTime _start;

    public TeleprompterOverlay(Rect32 monitor, string text, double speed, double fontSize) : base(true, true)
    {
        _speed = Math.Max(1, speed);
        var words = new TextBlock
        {
            Text = text, FontSize = Math.Max(10, fontSize), Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(40, 0, 40, 0), RenderTransform = _shift
        };
        Content = new Border
        {
            Background = Ui.Brush("#CC0B0E14"), CornerRadius = new CornerRadius(0, 0, 14, 14), ClipToBounds = true,
            Child = new Canvas { Children = { words } }
        };
        words.Loaded += (_, _) => { words.Width = Math.Max(100, ActualWidth - 80); };
        SourceInitialized += (_, _) =>
        {
            // A band over the top third of the monitor, centred, two thirds wide.
            PlacePx(new Rect32(monitor.X + monitor.Width / 6, monitor.Y, monitor.Width * 2 / 3, monitor.Height / 3));
        };
        Loaded += (_, _) =>
        {
            _start = DateTime.UtcNow;
            _shift.Y = ActualHeight * 0.4;
            CompositionTarget.Rendering += Scroll;
        };
        Closed += (_, _) => CompositionTarget.Rendering -= Scroll;
    }

    private void Scroll(object? sender, EventArgs e)
        => _shift.Y = ActualHeight * 0.4 - (DateTime.UtcNow - _start).TotalSeconds * _speed;
}

/// <summary>The ⏹ STOP button of a live take with its running time, at the bottom of the monitor and
/// kept out of the recording. Raises <see cref="StopRequested"/> on a click or when the limit (if
/// any) is reached.</summary>
public sealed class StopOverlay : OverlayWindow
{
    public event Action? StopRequested;
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly DateTime _start = DateTime.UtcNow;
    private bool _raised;

    public StopOverlay(Rect32 monitor, int maxSec, string? note) : base(true, false)
    {
        var time = new TextBlock { FontSize = 15, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        var btn = new Border
        {
            Background = Ui.Brush("#E5484D"), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 8, 16, 8),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = "⏹  STOP", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.White }
        };
        btn.MouseLeftButtonUp += (_, _) => Raise();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Children = { btn, time } };
        if (!string.IsNullOrEmpty(note))
            row.Children.Add(new TextBlock { Text = note, FontSize = 12, Foreground = Ui.Brush("#C8D0DC"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) });
        Content = new Border { Background = Ui.Brush("#D91B2235"), CornerRadius = new CornerRadius(14), Padding = new Thickness(10), Child = row };
        SizeToContent = SizeToContent.WidthAndHeight;
        _tick.Tick += (_, _) =>
        {
            var secs = (int)(DateTime.UtcNow - _start).TotalSeconds;
            time.Text = maxSec > 0 ? $"● {secs / 60}:{secs % 60:00} / {maxSec / 60}:{maxSec % 60:00}" : $"● {secs / 60}:{secs % 60:00}";
            if (maxSec > 0 && secs >= maxSec) Raise();
        };
        Loaded += (_, _) =>
        {
            var scale = Interop.MonitorScaleAt(monitor.X + monitor.Width / 2, monitor.Y + monitor.Height / 2);
            int w = (int)(ActualWidth * scale), h = (int)(ActualHeight * scale);
            PlacePx(new Rect32(monitor.X + (monitor.Width - w) / 2, monitor.Bottom - h - (int)(60 * scale), w, h));
            _tick.Start();
        };
        Closed += (_, _) => _tick.Stop();
    }

    private void Raise()
    {
        if (_raised) return;
        _raised = true;
        StopRequested?.Invoke();
    }
}
