using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Recall;

/// <summary>
/// Extractive summary for a saved chain. Reads like a
/// polished note — header, a subtle meta line, bulleted key sentences as soft cards, and the
/// key terms as pillow chips — with everything still selectable and copyable underneath. The
/// full captured text sits in its own tab, also selectable.
/// </summary>
public partial class SummaryWindow : Window
{
    private readonly string _summaryText;
    private readonly string _fullText;

    public SummaryWindow(string chainName, SummaryResult r, string fullText)
    {
        InitializeComponent();
        HeaderText.Text = "Summary · " + chainName;
        SubHeader.Text = $"{r.BlockCount} selected blocks · select any text to copy";
        // A null full text becomes an empty string, so the Full text tab and its copy button
        // always have a string to work with.
        _fullText = fullText ?? "";
        FullBox.Text = _fullText;

        // Plain text that mirrors what's shown (used by the copy button).
        var sb = new System.Text.StringBuilder();

        // With no points only the muted note is shown. The note is never added to the copy text,
        // so the copied summary then holds only the key terms, or nothing at all.
        if (r.Points.Count == 0)
        {
            Points.Children.Add(Note("Not enough readable text in the selected blocks to summarize."));
        }
        else
        {
            foreach (var p in r.Points)
            {
                Points.Children.Add(BulletCard(p));
                sb.AppendLine("• " + p);
            }
        }

        if (r.KeyTerms.Count > 0)
        {
            foreach (var t in r.KeyTerms) Terms.Children.Add(Chip(t));
            // A blank line comes before the joined terms. Points "A" and "B" with terms x and y
            // copy as "• A", "• B", a blank line, then "Key terms: x, y".
            sb.AppendLine().Append("Key terms: ").Append(string.Join(", ", r.KeyTerms));
        }
        else
        {
            Terms.Children.Add(Note("—"));
        }

        // TrimEnd drops the newline that the last AppendLine leaves behind when there are no key
        // terms.
        _summaryText = sb.ToString().TrimEnd();
    }

    /// <summary>A bullet + a soft card holding a selectable, wrapping sentence.</summary>
    private static Border BulletCard(string text)
    {
        var card = new Border
        {
            Background = Brush("#FFFFFF"),
            BorderBrush = Brush("#E7ECF3"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 0, 0, 8),
        };
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        row.Children.Add(Col(new TextBlock
        {
            Text = "•",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("#7C3AED"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
        }, 0));

        // This is a read-only, borderless TextBox rather than a TextBlock so each sentence can be
        // selected by hand. The inactive highlight keeps a selection visible after focus moves,
        // for example to a copy button.
        var body = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = Brush("#27313F"),
            FontSize = 14,
            Padding = new Thickness(0),
            Margin = new Thickness(10, 0, 0, 0),
            IsInactiveSelectionHighlightEnabled = true,
        };
        row.Children.Add(Col(body, 1));

        card.Child = row;
        return card;
    }

    /// <summary>Place <paramref name="e"/> in grid column <paramref name="c"/> and return it.</summary>
    private static UIElement Col(UIElement e, int c) { Grid.SetColumn(e, c); return e; }

    /// <summary>Small muted note (used for the empty states).</summary>
    private static TextBlock Note(string t) => new()
    {
        Text = t,
        FontSize = 13.5,
        Foreground = Brush("#7A8694"),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Key-term pillow chip — rounded, lavender, semibold. Wrapped in a Border rather than a
    /// Button so no native chrome bleeds around the rounding. Plain display (not selectable),
    /// sized to its text, so chips wrap into a tidy row inside the WrapPanel.
    /// </summary>
    private static Border Chip(string text) => new()
    {
        Child = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("#6D28D9"),
        },
        Background = Brush("#EFE7FD"),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(10, 4, 10, 4),
        Margin = new Thickness(0, 0, 7, 7),
    };

    private void CopySummary_Click(object sender, RoutedEventArgs e) => TryCopy(_summaryText);

    private void CopyFull_Click(object sender, RoutedEventArgs e) => TryCopy(_fullText);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Clipboard.SetText can throw while another process holds the clipboard open. A failed copy is
    /// dropped without any message to the user.
    /// </summary>
    private static void TryCopy(string s) { try { Clipboard.SetText(s); } catch { /* ignore */ } }

    /// <summary>Resolve a hex color string (#RRGGBB) to a brush for inline element colors.</summary>
    private static SolidColorBrush Brush(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
