using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Rectangle = System.Drawing.Rectangle;

namespace Recall;

/// <summary>
/// The chip beside the orb while the pointer rests on it: how many memories the vault holds and,
/// when there is one, the latest treasure line. Shown without taking focus; leaving the orb
/// dissolves it, pressing the orb closes it at once.
/// </summary>
public sealed class OrbHoverBadge : Window
{
    const int Gap = 10;
    bool _closing, _closed;

    OrbHoverBadge(long count, string? treasure)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Closed += (_, _) => _closed = true;
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = $"🧠 {count:N0} {(count == 1 ? "memory" : "memories")}",
            FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
        });
        if (!string.IsNullOrWhiteSpace(treasure))
            stack.Children.Add(new TextBlock
            {
                Text = treasure, FontSize = 12, MaxWidth = 260, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xD9, 0x8A)),
            });
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x1B, 0x22, 0x30)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 9), Child = stack,
        };
    }

    /// <summary>Opens the chip beside the orb (both rectangles in physical pixels): on the side
    /// with more room on the orb's monitor, level with the orb's middle, kept on that monitor.</summary>
    public static OrbHoverBadge ShowNear(Rectangle orbPx, Rectangle monitorPx, long count, string? treasure)
    {
        var b = new OrbHoverBadge(count, treasure) { Opacity = 0, Left = -10000, Top = -10000 };
        b.Loaded += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(b).Handle;
            var me = Interop.GetWindowRectPx(h);
            bool left = orbPx.Left - monitorPx.Left > monitorPx.Right - orbPx.Right;
            int x = left ? orbPx.Left - Gap - me.Width : orbPx.Right + Gap;
            int y = orbPx.Top + (orbPx.Height - me.Height) / 2;
            x = Math.Clamp(x, monitorPx.Left, Math.Max(monitorPx.Left, monitorPx.Right - me.Width));
            y = Math.Clamp(y, monitorPx.Top, Math.Max(monitorPx.Top, monitorPx.Bottom - me.Height));
            Interop.MoveWindowPx(h, x, y);
            b.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)));
        };
        b.Show();
        return b;
    }

    /// <summary>Fades out, then closes.</summary>
    public void Dissolve()
    {
        if (_closing) return;
        _closing = true;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(260));
        fade.Completed += (_, _) => { if (!_closed) Close(); };
        BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>Closes at once.</summary>
    public void CloseNow()
    {
        _closing = true;
        if (_closed) return;
        BeginAnimation(OpacityProperty, null);
        Close();
    }
}
