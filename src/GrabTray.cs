/*
 * Runs a non-activating, topmost window that trails the cursor, showing how many files are banked
 * plus chips for the newest ones. A 33 ms timer eases the window toward a point below and right of
 * the cursor, kept inside the current monitor, and tilts it in proportion to horizontal speed.
 * Report pushes updates: chips for new paths, pulses for repeats, the overflow line and a counter
 * pop. CloseSmooth fades out before closing, and closing stops the timer.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Recall;

/// <summary>
/// The tray the finder gathers grabbed files into — a little tray icon riding the cursor, with a
/// count and the most recent items listed. Click-through, always on top.
/// </summary>
public sealed class GrabTray : Window
{
    private readonly TextBlock _count;
    private readonly TextBlock _caption;
    private readonly StackPanel _chips;
    private readonly TextBlock _overflow;
    public int TotalBanked { get; private set; }
    /// <summary>
    /// Maps each banked path to its visible chip ignoring case, so a repeat in different letter
    /// case finds the same chip; entries go when their chip is trimmed.
    /// </summary>
    private readonly Dictionary<string, Border> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _follow = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// NaN marks that no position exists yet, so the first tick snaps to the target instead of
    /// easing in from zero.
    /// </summary>
    private double _fx = double.NaN, _fy;
    private readonly RotateTransform _tilt = new();
    /// <summary>
    /// Most chips kept in the panel; the rest are counted only in the overflow line.
    /// </summary>
    private const int MaxChips = 7;

    public GrabTray()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        SizeToContent = SizeToContent.WidthAndHeight;

        _count = new TextBlock
        {
            Text = "0", FontSize = 30, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Black"),
            Foreground = Ui.Brush("#F5821F"), VerticalAlignment = System.Windows.VerticalAlignment.Center,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
        };
        _caption = new TextBlock
        {
            Text = "in the tray", FontSize = 12, Foreground = Ui.Brush("#AFC0D6"),
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new System.Windows.Thickness(8, 0, 0, 6),
        };
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        head.Children.Add(new TextBlock
        {
            Text = "🗂", FontSize = 20, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 9, 0),
        });
        head.Children.Add(_count);
        head.Children.Add(_caption);

        _chips = new StackPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        _overflow = new TextBlock
        {
            FontSize = 11.5, Foreground = Ui.Brush("#7E92B0"),
            Margin = new System.Windows.Thickness(4, 5, 0, 0), Visibility = Visibility.Collapsed,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
        };
        var stack = new StackPanel { Children = { head, _chips, _overflow } };
        var bubble = new Border
        {
            Background = Ui.Brush("#121A28"), CornerRadius = new System.Windows.CornerRadius(14),
            BorderBrush = Ui.Brush("#2B3B54"), BorderThickness = new System.Windows.Thickness(1.2),
            Padding = new System.Windows.Thickness(16, 11, 16, 13), MinWidth = 230,
            Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.45, BlurRadius = 22, ShadowDepth = 5 },
            Child = stack,
        };
        // A thin line above the bubble, 26 in from the root's left; at width 1.6 its centre sits
        // near x 27, where the tilt pivots, so the tray appears to swing from the hook's top.
        var hook = new Border
        {
            Width = 1.6, Height = 14, Background = Ui.Brush("#5A7396"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new System.Windows.Thickness(26, 0, 0, -1),
        };
        var root = new StackPanel { Children = { hook, bubble }, Margin = new System.Windows.Thickness(8) };
        _tilt.CenterX = 27;
        _tilt.CenterY = 0;
        root.RenderTransform = _tilt;
        Content = root;

        // Hands the native handle to Interop.MakeClickThrough as soon as the handle exists.
        SourceInitialized += (_, _) => Interop.MakeClickThrough(new WindowInteropHelper(this).Handle);
        _follow.Tick += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            if (h == nint.Zero) { return; }
            var (cx, cy) = Interop.CursorPos();
            var mb = Interop.MonitorBoundsAt(cx, cy, true);
            var wr = Interop.GetWindowRectPx(h);
            // Target is 18 right and 92 below the cursor, pulled back so the right and bottom
            // edges stay 8 inside the monitor; with the cursor 50 from the right edge and a
            // 260-wide window, the edge limit wins.
            double tx = Math.Min(cx + 18, mb.Right - wr.Width - 8);
            double ty = Math.Min(cy + 92, mb.Bottom - wr.Height - 8);
            if (double.IsNaN(_fx)) { _fx = tx; _fy = ty; }
            // Moves 30 percent of the remaining gap per tick, so a 100-unit jump closes by 30,
            // then 21, then about 15.
            double vx = (tx - _fx) * 0.3, vy = (ty - _fy) * 0.3;
            _fx += vx; _fy += vy;
            // Keeps 75 percent of the previous angle and adds a tenth of the horizontal step,
            // clamped to ±6 degrees; a 30-unit step adds 3 degrees, and when the window stops the
            // tilt decays toward zero.
            _tilt.Angle = Math.Max(-6.0, Math.Min(6.0, _tilt.Angle * 0.75 + vx * 0.10));
            Interop.MoveWindowPx(h, (int)_fx, (int)_fy);
        };
        Loaded += (_, _) => _follow.Start();
        Closed += (_, _) => _follow.Stop();
    }

    /// <summary>Files are banked. fresh = newly added; dupes = already in the tray.</summary>
    public void Report(List<string> fresh, List<string> dupes, int total)
    {
        // Set first because RefreshOverflow reads it; the total comes from the caller, not from
        // the lists.
        TotalBanked = total;
        foreach (var path in fresh) { AddChip(path); }
        RefreshOverflow();
        // Pulsed after fresh chips are added, so a duplicate of a path added in this same call
        // still finds its chip.
        foreach (var path in dupes) { PulseExisting(path); }
        _count.Text = total.ToString();
        // Scales the counter to 1.25 and back, 140 ms each way; a new call replaces a pop still
        // running.
        var pop = new DoubleAnimation(1.0, 1.25, TimeSpan.FromMilliseconds(140)) { AutoReverse = true,
            EasingFunction = new QuadraticEase() };
        _count.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
        _count.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
        _caption.Text = total == 1 ? "in the tray" : "in the tray — all of these get filed";
    }

    private void AddChip(string path)
    {
        var name = Path.GetFileName(path);
        var chip = new Border
        {
            Background = Ui.Brush("#1B2536"), CornerRadius = new System.Windows.CornerRadius(8),
            BorderBrush = Ui.Brush("#2B3B54"), BorderThickness = new System.Windows.Thickness(1),
            Padding = new System.Windows.Thickness(9, 5, 10, 6), Margin = new System.Windows.Thickness(0, 3, 0, 0),
            RenderTransform = new TranslateTransform(18, 0), Opacity = 0,
            Child = new TextBlock
            {
                Text = FileEmoji(path) + "  " + name, FontSize = 12.5,
                Foreground = Ui.Brush("#DDE6F2"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 240,
            },
        };
        _byPath[path] = chip;
        _chips.Children.Insert(0, chip);
        chip.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        ((System.Windows.Media.TranslateTransform)chip.RenderTransform).BeginAnimation(
            System.Windows.Media.TranslateTransform.XProperty,
            new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(200)) { EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut } });
        // New chips go on top, so trimming drops the oldest from the bottom until MaxChips remain,
        // and removes every key pointing at a dropped chip so later duplicates of that path fall
        // through to the overflow bump.
        while (_chips.Children.Count > MaxChips)
        {
            var last = (Border)_chips.Children[_chips.Children.Count - 1];
            _chips.Children.RemoveAt(_chips.Children.Count - 1);
            foreach (var kv in _byPath.Where(kv => kv.Value == last).ToList())
            {
                _byPath.Remove(kv.Key);
            }
        }
    }

    private void RefreshOverflow()
    {
        // Files banked but not shown as chips; 10 banked with 7 chips reads “…and 3 more”, while
        // zero or fewer hides the line.
        var hidden = TotalBanked - _chips.Children.Count;
        _overflow.Text = $"…and {hidden} more, safely banked";
        _overflow.Visibility = hidden > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PulseExisting(string path)
    {
        // A path without a visible chip bumps the overflow line instead, and only while that line
        // is showing.
        if (!_byPath.TryGetValue(path, out var chip))
        {
            if (_overflow.Visibility == Visibility.Visible)
            {
                var bump = new DoubleAnimation(1.0, 1.12, TimeSpan.FromMilliseconds(130)) { AutoReverse = true };
                _overflow.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, bump);
                _overflow.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, bump);
            }
            return;
        }
        // A new brush per pulse, so the flash from orange back to the base fill over 420 ms
        // touches only this chip.
        var fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1B, 0x25, 0x36));
        chip.Background = fill;
        fill.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(System.Windows.Media.Color.FromRgb(0xE1, 0x66, 0x2B), System.Windows.Media.Color.FromRgb(0x1B, 0x25, 0x36), TimeSpan.FromMilliseconds(420))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        var shake = new DoubleAnimationUsingKeyFrames();
        shake.KeyFrames.Add(new LinearDoubleKeyFrame(4, TimeSpan.FromMilliseconds(60)));
        shake.KeyFrames.Add(new LinearDoubleKeyFrame(-3, TimeSpan.FromMilliseconds(120)));
        shake.KeyFrames.Add(new LinearDoubleKeyFrame(0, TimeSpan.FromMilliseconds(180)));
        // Reuses the slide transform when present, otherwise installs one so the shake has
        // something to animate.
        var tt = chip.RenderTransform as TranslateTransform ?? new TranslateTransform();
        chip.RenderTransform = tt;
        tt.BeginAnimation(TranslateTransform.XProperty, shake);
    }

    public void CloseSmooth()
    {
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(160));
        // Closes once the 160 ms fade finishes; exceptions from Close are swallowed.
        fade.Completed += (_, _) => { try { Close(); } catch { } };
        BeginAnimation(OpacityProperty, fade);
    }

    private static string FileEmoji(string path)
    {
        // Lower-casing lets .JPG match .jpg; unknown or missing extensions get the generic
        // document icon.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" or ".heic" => "🖼",
            ".mp4" or ".mkv" or ".avi" or ".mov" or ".webm" => "🎬",
            ".mp3" or ".wav" or ".flac" or ".m4a" or ".ogg" => "🎵",
            ".xls" or ".xlsx" or ".csv" => "📊",
            ".pdf" => "📕",
            ".zip" or ".7z" or ".rar" => "🗜",
            ".exe" or ".msi" => "⚙",
            _ => "📄",
        };
    }
}
