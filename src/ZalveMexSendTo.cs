using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Recall;

/// Ill 0278 — "Send To": the linked-folder chain menu. Right-drag a folder and drop DIRECTLY on a linked folder
/// (or its worm) to open this blade AT THE DROP POINT:
///
///     ⛓  PRIMARY
///     Funding
///     ⛓⛓ SECONDARY
///     Company
///
/// Pick a name to file the dragged docs into that folder. It's a REAL foreground window that eats its own input
/// rather than leaning on the app's cross-process suppression — this one also has to click cleanly over OTHER
/// apps. Escape cancels; a third (SUGGESTED) row is reserved for the reconciler's suggestion.
public sealed class ZalveMexSendTo : Window
{
    // Index 2 = the reconciler's SUGGESTED folder, for when one exists.
    public ZalveMexSendTo(int atX, int atY, string primaryName, string secondaryName,
                          string suggestedName, Action<int> onPick, Action onCancel)
    {
        // Invoked only through Dismiss, which is how the documents stay in the primary chain.
        _cancel = onCancel;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        // The near-invisible alpha of 1 keeps the transparent margin around the border
        // hit-testable, so clicks there go to this window and not to whatever is beneath it.
        AllowsTransparency = true; Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        // Opening without activation leaves focus with the current foreground app.
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = (FontFamily)Application.Current.FindResource("Sans");

        var rows = new StackPanel();
        rows.Children.Add(new TextBlock
        {
            Text = "S E N D   T O", FontSize = 9, FontWeight = FontWeights.Black,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE1, 0x66, 0x2B)),
            Margin = new Thickness(14, 10, 14, 8)
        });
        // The primary row is always added, even if its name is blank. The other rows appear only
        // when they have a name.
        AddRow("⛓  PRIMARY", primaryName, 0);
        if (!string.IsNullOrWhiteSpace(secondaryName)) AddRow("⛓⛓  SECONDARY", secondaryName, 1);
        if (!string.IsNullOrWhiteSpace(suggestedName))
        {
            // This thin rule separates the suggestion from the chain rows.
            rows.Children.Add(new Border
            {
                Height = 1, Margin = new Thickness(14, 5, 14, 4),
                Background = new SolidColorBrush(Color.FromArgb(0x55, 0xE1, 0x66, 0x2B))
            });
            AddRow(SuggestTag, suggestedName, 2);
        }

        Content = new Border
        {
            Margin = new Thickness(10), CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromArgb(0xFA, 0x12, 0x1A, 0x28)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE1, 0x66, 0x2B)), BorderThickness = new Thickness(1.4),
            Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 5, Opacity = 0.5 },
            Child = rows
        };

        Loaded += (_, _) =>
        {
            var g = Interop.MonitorBoundsAt(atX, atY, false);
            var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // ActualWidth and ActualHeight are in device-independent units. Multiplying by the DPI
            // scale gives monitor pixels, so they compare correctly with the monitor bounds and
            // the drop point. For example, 200 units at scale 1.5 becomes 300 px.
            int w = (int)(ActualWidth * dpi), h = (int)(ActualHeight * dpi);
            int x = atX + 18, y = atY + 20;                    // just under the drop point
            // Flipping puts the popup's right edge 6 px past the drop point. For example, with
            // atX=1900, w=300 and Right=1920, x becomes 1606.
            if (x + w > g.Right) x = atX - w + 6;              // flip when it would run off this monitor
            if (y + h > g.Bottom) y = atY - h + 6;
            // Clamping comes after the flips, so a popup bigger than the space on either side is
            // pinned to the monitor's top-left edge.
            x = Math.Max(g.Left, x); y = Math.Max(g.Top, y);
            Interop.MoveWindowPx(new System.Windows.Interop.WindowInteropHelper(this).Handle, x, y);
            // Screen-pixel rectangle used by Covers. Width and height are clamped to at least 1,
            // so once the popup is placed, Width > 1 fails only for a popup one pixel wide.
            _px = new System.Drawing.Rectangle(x, y, Math.Max(w, 1), Math.Max(h, 1));
        };

        void AddRow(string tag, string name, int which)
        {
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = tag, FontSize = 8.5, FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(which == 2
                    ? Color.FromRgb(0xE1, 0x66, 0x2B) : Color.FromRgb(0x7E, 0x92, 0xB0)),
                Margin = new Thickness(0, 0, 0, 2)
            });
            inner.Children.Add(new TextBlock
            {
                Text = name, FontSize = 13, FontWeight = FontWeights.Bold, MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xED, 0xF4))
            });
            var b = new Border { Padding = new Thickness(14, 8, 24, 9), Cursor = Cursors.Hand, Background = Brushes.Transparent, Child = inner };
            b.MouseEnter += (_, _) => b.Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x2A, 0x3D));
            b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
            // PreviewMouseLeftButtonDown + Handled=true: this row would otherwise only go hot on LIFT (Button's Click)
            // and our own key-press-and-release coattail noise could swallow even that. A press is the exact hit and
            // needs no release at all. The parent click-through eat below also makes this safe over TOTAL RECALL itself.
            b.PreviewMouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                // Picking and Dismiss share this flag, so only the first of them runs. A second
                // click, or a dismiss after a pick, does nothing.
                if (_answered) return;
                _answered = true;
                //  Ill 0161 — our down was eaten, so eat THIS up too or it lands on whatever sits under the
                // menu. Armed for ONE up: a drag that started on us must keep the up it legitimately owns.
                RightClickClaim.EatNextLeftUp();
                Log.Write("[sendto] " + (which == 1 ? "secondary" : which == 2 ? "suggested" : "primary") + "— " + name);
                // The window closes before the callback runs, so the handler for onPick never sees
                // the popup still on screen.
                Close();
                onPick(which);
            };
            rows.Children.Add(b);
        }
    }

    private bool _answered;
    private System.Drawing.Rectangle _px;
    private readonly Action _cancel;

    private const string SuggestTag = "➤  SUGGESTED";

    /// <summary>
    /// Reports false until Loaded has set the pixel rectangle, because the default rectangle is
    /// empty and so has a width of 0.
    /// </summary>
    public bool Covers(int px, int py) => _px.Width > 1 && _px.Contains(px, py);

    public void Dismiss()
    {
        // Once a row has been picked, dismissing does nothing, so onCancel never follows an
        // onPick.
        if (_answered) return;
        _answered = true;
        Log.Write("[sendto] dismissed — left in the primary chain");
        Close();
        _cancel();
    }
}
