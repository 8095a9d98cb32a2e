/*
 * Builds a borderless, topmost picker window entirely in code, with a title above a row of
 * clickable cards, one per option tuple. Clicking a card stores that option's value in Picked and
 * closes the window. Escape or losing activation closes it with Picked left null. Every close path
 * goes through CloseOnce, so callers learn the choice by reading Picked after the window has
 * closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Recall;

/// <summary>
/// The grab picker: a row of cards, each with a dot, a name and a count. Click a card to pick it;
/// Esc or losing focus closes without a pick.
/// </summary>
public sealed class GrabAsk : Window
{
    public string? Picked { get; private set; }
    /// <summary>
    /// Guards against a second Close. For example, a card click closes the window, which
    /// deactivates it and queues the deactivation handler's own close.
    /// </summary>
    private bool _closing;

    private void CloseOnce()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    public GrabAsk(string title, params (string value, string dot, string name, string count, Color border)[] options)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(0x16, 0x20, 0x2E));

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        for (int i = 0; i < options.Length; i++)
        {
            // The value is what Picked returns. dot, name and count are display text, and border
            // is used as the card's background fill.
            var (value, dot, name, count, border) = options[i];
            var card = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            card.Children.Add(new TextBlock { Text = dot, FontSize = 34, HorizontalAlignment = HorizontalAlignment.Center });
            card.Children.Add(new TextBlock { Text = name, Foreground = Brushes.White, FontSize = 13.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) });
            card.Children.Add(new TextBlock { Text = count, Foreground = new SolidColorBrush(Color.FromArgb(204, 232, 238, 246)), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });

            // Every card except the last gets a 14-unit right margin, so the gaps fall only
            // between cards.
            var btn = new Button { Cursor = System.Windows.Input.Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Margin = new Thickness(0, 0, i == options.Length - 1 ? 0 : 14, 0) };
            btn.Content = new Border { Width = 168, MinHeight = 118, CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 16, 14, 12), Background = new SolidColorBrush(border), Child = card };
            var captured = value;
            // Each handler captures its own card's value, so the first card yields
            // options[0].value.
            btn.Click += (_, _) => { Picked = captured; CloseOnce(); };
            row.Children.Add(btn);
        }

        var wrap = new Border { Padding = new Thickness(26, 20, 26, 18) };
        wrap.Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) },
                row,
                new TextBlock { Text = "Esc to cancel", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x69, 0x79)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) },
            },
        };
        Content = wrap;

        // losing focus closes the picker; if nothing holds the foreground, hand it back to the owner
        Deactivated += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (Interop.GetForeground() == null) Owner?.Activate();
            CloseOnce();
        }, DispatcherPriority.Background);
        // PreviewKeyDown tunnels from the window down, so Escape is caught even while a card
        // button has keyboard focus.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) CloseOnce(); };
    }

}
