/*
 * Shows a borderless, always-on-top recording panel with a pulsing red dot, an elapsed-time
 * counter and two buttons, and reports the user's choice through DialogResult. Stop & Save or
 * Enter sets it to true, while Discard or Escape sets it to false. Elapsed is measured from when
 * the window object is constructed, not from when it is shown. A DispatcherTimer refreshes the
 * counter from Elapsed until the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Recall;

/// <summary>The "record your voice" affordance: a small always-on-top panel
/// with a pulsing red dot and a live timer, plus Stop &amp; Save / Discard. An explicit UI is the point —
/// the user has to see *something* that says the microphone is live.</summary>
public sealed class VoiceNoteRecorder : Window
{
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Captured once at construction, so Elapsed and the displayed counter both run from the moment
    /// this object is created.
    /// </summary>
    private readonly DateTime _start = DateTime.Now;
    private readonly TextBlock _elapsed;
    public TimeSpan Elapsed => DateTime.Now - _start;

    public VoiceNoteRecorder()
    {
        Title = "ZalveMex — voice note";
        Width = 380; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // WPF requires WindowStyle.None whenever AllowsTransparency is true; with the transparent
        // background, only the rounded Border below is visible.
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = true;
        Background = Brushes.Transparent; Topmost = true;

        var dot = new Ellipse { Width = 14, Height = 14, Fill = Brush("#E5484D"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        // Fades from 1 to 0.25 in 0.75 s and back again, giving a 1.5 s pulse that repeats for as
        // long as the window is open.
        dot.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.25, TimeSpan.FromSeconds(0.75))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        });
        _elapsed = new TextBlock { Text = "0:00", Foreground = Brushes.White, FontSize = 26,
            FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };

        var header = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        header.Children.Add(dot);
        header.Children.Add(_elapsed);

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(new TextBlock
        {
            Text = "Recording your voice note", Foreground = Brush("#C7D6EC"), FontSize = 13.5,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Microphone only — nothing else on your machine is being recorded.",
            Foreground = Brush("#6C7F99"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(6, 4, 6, 0),
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
        };
        buttons.Children.Add(Ui.Btn("Discard", "#243349", "#AFC0D6", () => DialogResult = false));
        buttons.Children.Add(Ui.Btn("Stop & Save", "#2F6FE4", "#FFFFFF", () => DialogResult = true, primary: true));
        stack.Children.Add(buttons);

        Content = new Border
        {
            Background = Brush("#121A28"), CornerRadius = new CornerRadius(16),
            BorderBrush = Brush("#2B3B54"), BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 16, 20, 18),
            Effect = new DropShadowEffect { Color = Colors.Black, Opacity = .45, BlurRadius = 28, ShadowDepth = 8 },
            Child = stack,
        };

        // A 200 ms interval keeps the seconds display at most a fifth of a second behind the real
        // elapsed time.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _clock.Tick += (_, _) =>
        {
            var e = Elapsed;
            // Minutes are truncated and not wrapped into hours. For example, 75.4 s gives
            // (int)1.256 = 1 and Seconds = 15, shown as "1:15"; an hour and five seconds shows
            // "60:05".
            _elapsed.Text = $"{(int)e.TotalMinutes}:{e.Seconds:00}";
        };
        _clock.Start();

        // The native handle exists only once the window is loaded. Activating it here lets Enter
        // and Escape reach OnKeyDown without a click.
        Loaded += (_, _) => { Interop.ForceForeground(new System.Windows.Interop.WindowInteropHelper(this).Handle); Activate(); };
        // Stops the ticks once the window has closed, so they no longer write to its TextBlock.
        Closed += (_, _) => _clock.Stop();
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) DialogResult = true;   // done recording, keep it
        if (e.Key == System.Windows.Input.Key.Escape) DialogResult = false;
        // The base handler still runs after the result is set.
        base.OnKeyDown(e);
    }

    private static SolidColorBrush Brush(string hex) => Ui.Brush(hex);
}
