/*
 * Shows a borderless, topmost card confirming the grabbed item and asking whether to choose
 * another, exposing the reply as the awaitable Answer task. The YES button and Enter resolve it to
 * true, while the NO button, Escape, or closing the window any other way resolve it to false. The
 * cursor position is read once, at construction, and the window is moved beside it after loading
 * and then activated so it receives keys.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Recall;

/// <summary>
/// “Got it — choose another?” popup. YES: the finder stays armed for the next file. NO/Esc: standing down.
/// It opens beside the cursor.
/// </summary>
public sealed class GrabMorePopup : Window
{
    /// <summary>
    /// Completed only through TrySetResult, so the first writer wins: Finish sets its value before
    /// calling Close, which makes the later false from the Closed handler a no-op.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();
    public Task<bool> Answer => _tcs.Task;

    public GrabMorePopup(string grabbed)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;

        var ok = new TextBlock
        {
            FontSize = 13.5, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = Ui.Brush("#E8EDF4"), TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 280, Text = "✓ " + grabbed,
        };
        var ask = new TextBlock
        {
            Text = "Choose another?", FontSize = 15, FontWeight = System.Windows.FontWeights.Bold,
            Foreground = Ui.Brush("#8FB7E8"), Margin = new System.Windows.Thickness(0, 5, 0, 0),
        };
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 10, 0, 0),
        };
        row.Children.Add(Ui.Btn("NO — done", "#243349", "#AFC0D6", () => Finish(false), accent: false));
        row.Children.Add(Ui.Btn("YES", "#0E9F6E", "#FFFFFF", () => Finish(true), accent: true));

        var card = new Border
        {
            Background = Ui.Brush("#121A28"),
            CornerRadius = new System.Windows.CornerRadius(13),
            BorderBrush = Ui.Brush("#2B3B54"),
            BorderThickness = new System.Windows.Thickness(1.2),
            Padding = new System.Windows.Thickness(16, 12, 16, 13),
            Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.45, BlurRadius = 22, ShadowDepth = 5 },
            Child = new StackPanel { Children = { ok, ask, row } },
        };
        Content = card;
        // Captured at construction rather than at load, so the popup lands 16 right and 12 below
        // where the cursor was when it was created.
        var (cx, cy) = Interop.CursorPos();
        Loaded += (_, _) =>
        {
            // The native handle is available by Loaded, so the move happens here; Activate then
            // gives the popup keyboard focus so Enter and Escape reach OnKeyDown.
            Interop.MoveWindowPx(new WindowInteropHelper(this).Handle, cx + 16, cy + 12);
            Activate();
        };
        Closed += (_, _) => _tcs.TrySetResult(false);
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { Finish(true); }
        else if (e.Key == Key.Escape) { Finish(false); }
        base.OnKeyDown(e);
    }

    private void Finish(bool more) { _tcs.TrySetResult(more); Close(); }
}
