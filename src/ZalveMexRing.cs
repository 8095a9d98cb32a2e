using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall;

/// <summary>The capture ring menu.
///
/// Borderless / transparent / topmost, opened beside the cursor without taking
/// focus (ShowActivated=false). Lists the capture kinds, marking the current one,
/// followed by Cancel and Exit rows.
///   • A left-click on a row dispatches and closes; the next button-UP anywhere
///     is eaten so it does not reach the app behind.
///   • ESC dismisses it as a cancel.</summary>
public sealed class ZalveMexRing : Window
{
    /// <summary>
    /// Set once a row is chosen, so a later Dismiss does not report a second outcome.
    /// </summary>
    private bool _answered;
    /// <summary>
    /// The ring's on-screen rectangle in physical pixels; empty until Loaded runs.
    /// </summary>
    private System.Drawing.Rectangle _px;
    private readonly Action _cancel;

    public ZalveMexRing(int atX, int atY, string setKind, Action<string> onPick, Action onCancel, Action onExit)
    {
        _cancel = onCancel;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        // Nearly transparent rather than fully transparent, so the whole window, margin included,
        // still receives mouse input.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = (FontFamily)Application.Current.FindResource("Sans");

        var rows = new StackPanel();
        rows.Children.Add(new TextBlock
        {
            Text = "L L   C A P T U R E",
            FontSize = 9,
            FontWeight = FontWeights.Black,
            Foreground = new SolidColorBrush(Color.FromRgb(0xe1, 0x66, 0x2b)),
            Margin = new Thickness(12, 9, 12, 7),
        });

        foreach (var r in CaptureRows.All)
            AddRow(r.Label.ToUpperInvariant(), r.Kind);

        // Bookkeeping rows, set off from the captures by a hairline.
        // Cancel cancels the capture; Exit ends the session.
        rows.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(12, 6, 12, 5),
            Background = new SolidColorBrush(Color.FromArgb(0x55, 0x33, 0x50, 0x7c)),
        });
        AddRow("Cancel", cancel: true);
        AddRow("Exit", exit: true);

        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromArgb(0xfa, 0x12, 0x1a, 0x28)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2d, 0x6c, 0xdf)),
            BorderThickness = new Thickness(1.4),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 5, Opacity = 0.5 },
            Margin = new Thickness(10),
            Child = rows,
        };
        Content = card;

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Dismiss(); };

        void AddRow(string label, string? kind = null, bool exit = false, bool cancel = false)
        {
            // An empty or null kind never counts as current, so the Cancel and Exit rows are never
            // marked.
            bool current = kind is { Length: > 0 } && kind == setKind;
            var tb = new TextBlock
            {
                Text = (current ? "●  " : "") + label,
                FontSize = 12.5,
                FontWeight = exit || cancel ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = new SolidColorBrush(exit ? Color.FromRgb(0xf2, 0xa9, 0xa4)
                    : cancel ? Color.FromRgb(0x9f, 0xb2, 0xca)
                    : current ? Color.FromRgb(0x8f, 0xe3, 0xb0) : Color.FromRgb(0xe8, 0xed, 0xf4)),
            };
            var b = new Border
            {
                Padding = new Thickness(14, 7, 22, 8),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Child = tb,
            };
            b.MouseEnter += (_, _) => b.Background = new SolidColorBrush(Color.FromRgb(0x1e, 0x2a, 0x3d));
            b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
            b.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // Handled in Preview stage so the press is taken before anything else inside the
                // ring sees it.
                e.Handled = true;
                _answered = true;

                // Swallow the next button-UP anywhere so it does not reach the app behind.
                RightClickClaim.EatNextLeftUp();
                Log.Write($"[ring] {label}");
                // Closed before the callback, matching the order in the prompt.
                Close();
                if (exit) onExit();
                else if (cancel) onCancel();
                else onPick(kind!);
            };
            rows.Children.Add(b);
        }

        Loaded += (_, _) =>
        {
            // Open where the cursor is; never move the cursor.
            var mb = Interop.MonitorBoundsAt(atX, atY, interactiveScope: false);
            // WPF sizes are device-independent; scaling by the DPI factor gives physical pixels to
            // compare with the monitor bounds.
            double k = VisualTreeHelper.GetDpi(this).DpiScaleX;
            int w = (int)(ActualWidth * k), h = (int)(ActualHeight * k);
            int left = atX + 18, top = atY + 20; // down-and-right of the cursor
            // Flips to the cursor's other side when either edge overflows, then clamps to the
            // monitor's left and top.
            if (left + w > mb.Right) left = atX - w + 6;
            if (top + h > mb.Bottom) top = atY - h + 6;
            left = Math.Max(mb.Left, left);
            top = Math.Max(mb.Top, top);
            Interop.MoveWindowPx(new System.Windows.Interop.WindowInteropHelper(this).Handle, left, top);
            // Sizes are floored at 1, and Covers needs a width above 1, so a zero-size layout is
            // never reported as covering a point.
            _px = new System.Drawing.Rectangle(left, top, Math.Max(w, 1), Math.Max(h, 1));
        };
    }

    /// True if a physical-pixel point lies on this ring.
    public bool Covers(int px, int py) => _px.Width > 1 && _px.Contains(px, py);

    /// Dismissal without a pick (ESC): closes and cancels, once.
    public void Dismiss()
    {
        // Guards against a second cancel after a pick or an earlier dismiss.
        if (_answered) return;
        _answered = true;
        Log.Write("[ring] dismissed");
        Close();
        _cancel();
    }
}
