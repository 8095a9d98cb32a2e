/*
 * Shows a borderless, topmost picker of screen tiles and stores the chosen rectangle in Picked, to
 * be read once the window has closed. The constructor adds one tile per monitor, with the tile
 * matching orbMonitor moved to the front, then adds an all-screens tile. A click on any tile sets
 * Picked and closes the window. Esc or a loss of focus closes it without setting Picked, so a
 * cancelled pick leaves Picked null.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace Recall;

/// <summary>
/// Which screen should the capture session cover? Smart default: the one the orb
/// lives on, listed first and marked, with [All screens] as an explicit option.
/// </summary>
public sealed class ScreenPickDialog : Window
{
    /// <summary>
    /// Stays null when the dialog closes through Esc or deactivation rather than a tile click.
    /// </summary>
    public System.Drawing.Rectangle? Picked { get; private set; }
    bool _closing;
    /// <summary>
    /// The flag is set before Close, so any later close request (Esc, deactivation, or a click
    /// while closing) returns at once instead of calling Close a second time.
    /// </summary>
    void CloseOnce() { if (_closing) return; _closing = true; Close(); }

    public ScreenPickDialog(IReadOnlyList<(System.Drawing.Rectangle Bounds, bool Primary)> monitors,
                            System.Drawing.Rectangle orbMonitor)
    {
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; Topmost = true;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(0x16, 0x20, 0x2E));

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // OrderByDescending on a bool puts the orb's monitor first, and the sort is stable, so the
        // rest keep their order. idx keeps each screen's original number. With three monitors and
        // the orb on the third, the tiles read Screen 3, Screen 1, Screen 2.
        foreach (var (m, idx) in monitors.Select((m, i) => (m, i)).OrderByDescending(t => t.m.Bounds == orbMonitor))
        {
            bool here = m.Bounds == orbMonitor;
            var bounds = m.Bounds;
            // When the orb's monitor is also primary, only the orb label is shown, because the orb
            // check comes first.
            row.Children.Add(Tile("🖥", $"Screen {idx + 1}",
                $"{m.Bounds.Width}×{m.Bounds.Height}{(here ? " · orb is here" : m.Primary ? " · primary" : "")}",
                here ? Color.FromRgb(0x0E, 0x9F, 0x6E) : Color.FromRgb(0x22, 0x30, 0x4A),
                () => { Picked = bounds; CloseOnce(); }));
        }
        // This tile fetches the whole-desktop rectangle from Interop.VirtualBounds at click time,
        // not when the dialog is built.
        row.Children.Add(Tile("🖥🖥", "All screens", "the whole desktop", Color.FromRgb(0x7A, 0x4A, 0x12),
                              () => { Picked = Interop.VirtualBounds(); CloseOnce(); }));

        Content = new Border { Padding = new Thickness(22, 20, 22, 20), Child = new StackPanel { Children = {
            new TextBlock { Text = "Record which screen?", Foreground = Brushes.White,
                            FontSize = 15, FontWeight = FontWeights.SemiBold,
                            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 16) },
            row,
            new TextBlock { Text = "Esc to cancel", Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x69, 0x79)),
                            FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) } } } };

        // Clicking outside the dialog dismisses it like Esc and leaves Picked null.
        Deactivated += (_, _) => CloseOnce();
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) CloseOnce(); };
    }

    /// <summary>
    /// Builds one clickable card: emoji, title and subtitle stacked inside a 150-wide rounded
    /// border on the given background. The button's own background and border are cleared so only
    /// the card shows. The trailing right margin spaces the cards apart, and pick runs on click.
    /// </summary>
    private Button Tile(string emoji, string title, string sub, Color bg, Action pick)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = emoji, FontSize = 30, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 13.5,
            FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) });
        stack.Children.Add(new TextBlock { Text = sub, Foreground = new SolidColorBrush(Color.FromRgb(0xB9, 0xC4, 0xD2)),
            FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });

        var b = new Button { Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Margin = new Thickness(0, 0, 14, 0),
            Content = new Border { Width = 150, CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 16, 14, 16),
                                   Background = new SolidColorBrush(bg), Child = stack } };
        b.Click += (_, _) => pick();
        return b;
    }
}
