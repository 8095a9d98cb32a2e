using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Recall;

/// <summary>A short line of news in the corner of the screen that goes away by itself.
/// A newer line replaces the one showing.</summary>
public static class Toast
{
    /// <summary>The pull-up capture pop-up holds one note.</summary>
    public const int PullUp = 1;

    static Window? _win;
    static DispatcherTimer? _timer;

    public static void Show(string text, int ms = 4000)
    {
        _timer?.Stop();
        _win?.Close();
        var area = SystemParameters.WorkArea;
        var win = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ShowInTaskbar = false, Topmost = true, ShowActivated = false, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x22, 0x27, 0x30)), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 10, 16, 10), MaxWidth = 460,
                Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 13.5, TextWrapping = TextWrapping.Wrap },
            },
        };
        win.Loaded += (_, _) => { win.Left = area.Right - win.ActualWidth - 24; win.Top = area.Bottom - win.ActualHeight - 24; };
        win.MouseLeftButtonUp += (_, _) => win.Close();
        _win = win;
        win.Show();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(500, ms)) };
        _timer.Tick += (_, _) => { _timer.Stop(); if (ReferenceEquals(_win, win)) _win = null; win.Close(); };
        _timer.Start();
    }
}
