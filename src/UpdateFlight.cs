using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Recall;

/// <summary>
/// The small card that walks an update from the site: each phase's title and words, a progress bar
/// with its note while the installer downloads, then either the hand-over or what went wrong (with
/// a Close button, since nothing changed).
/// </summary>
public sealed class UpdateFlight : Window
{
    private readonly TextBlock _title = new() { FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#1B2235"), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _body = new() { FontSize = 13, Foreground = Ui.Brush("#4A5468"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly ProgressBar _bar = new() { Height = 6, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 14, 0, 0), IsIndeterminate = true };
    private readonly TextBlock _note = new() { FontSize = 11.5, Foreground = Ui.Brush("#6E7A92"), Margin = new Thickness(0, 6, 0, 0) };
    private readonly Button _close = new() { Content = "Close", Padding = new Thickness(16, 4, 16, 4), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };

    public UpdateFlight()
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; Width = 440; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _close.Click += (_, _) => Close();
        var stack = new StackPanel { Children = { _title, _body, _bar, _note, _close } };
        Content = new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(16), Padding = new Thickness(24, 20, 24, 20), Margin = new Thickness(16),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 0, Opacity = 0.35 },
            Child = stack
        };
    }

    /// <summary>A new step: its title and words; the bar runs without a measure until progress is known.</summary>
    public void Phase(string title, string body)
    {
        _title.Text = "⬇  " + title; _body.Text = body;
        _bar.Visibility = Visibility.Visible; _bar.IsIndeterminate = true; _note.Text = "";
    }

    /// <summary>Progress of the download: a fraction 0..1 (0 while the size is unknown) and its note.</summary>
    public void Progress(double fraction, string note)
    {
        _bar.IsIndeterminate = fraction <= 0;
        if (fraction > 0) _bar.Value = Math.Clamp(fraction, 0, 1);
        _note.Text = note;
    }

    public void Complete(string title, string body)
    {
        _title.Text = "✓  " + title; _body.Text = body;
        _bar.IsIndeterminate = false; _bar.Value = 1;
    }

    public void Fail(string title, string body)
    {
        _title.Text = "⚠  " + title; _title.Foreground = Ui.Brush("#C0392B"); _body.Text = body;
        _bar.Visibility = Visibility.Collapsed; _note.Text = "";
        _close.Visibility = Visibility.Visible;
    }

    /// <summary>Holds for <paramref name="ms"/>, fades out and closes.</summary>
    public async void FadeAndClose(int ms)
    {
        await Task.Delay(ms);
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }
}
