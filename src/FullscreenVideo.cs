using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Recall;

// Fullscreen window for replaying a stored video clip. It fills a chosen monitor edge to edge.
// The video's native aspect is preserved by the MediaElement's Uniform stretch, so it
// letterboxes as needed — never crops. Esc / F11 / double-click closes it and reports the
// position playback had reached.
public sealed class FullscreenVideo : Window
{
    private readonly MediaElement _me;
    private bool _playing;

    public TimeSpan ExitPosition { get; private set; }
    public bool Ended { get; private set; }

    public FullscreenVideo(string path, TimeSpan startAt, bool playing, System.Drawing.Rectangle monitorPx)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = false;
        Background = Brushes.Black;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Focusable = true;
        _playing = playing;

        _me = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            Stretch = Stretch.Uniform,
            ScrubbingEnabled = true,
            Source = new Uri(path)
        };
        Content = new Grid { Background = Brushes.Black, Children = { _me } };

        // A faint hint for the first few seconds, then it fades out so the frame is clean.
        var hint = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x0B, 0x11, 0x1C)),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(0, 26, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = "Esc  or  double-click  to come back",
                Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xD6, 0xEA)),
                FontSize = 12.5
            }
        };
        ((Grid)Content).Children.Add(hint);

        // Start at the clip's own position and honour whether it was playing when you left.
        _me.MediaOpened += (_, _) =>
        {
            // Set only after MediaOpened, because the position cannot be applied before the media
            // has opened.
            _me.Position = startAt;
            if (playing) _me.Play(); else _me.Pause();
        };
        _me.MediaEnded += (_, _) => { Ended = true; Close(); };
        _me.MediaFailed += (_, _) => Close();

        Loaded += (_, _) =>
        {
            // Bounds are applied in physical pixels once a window handle exists, so the window
            // covers the monitor exactly whatever its DPI scale.
            Interop.SetWindowBoundsPx(new System.Windows.Interop.WindowInteropHelper(this).Handle, monitorPx);
            // Play then Pause makes the element open the media in Manual mode; a paused start
            // still needs MediaOpened to fire so the start position can be applied.
            _me.Play();
            if (!playing) _me.Pause();
            Activate();
            Keyboard.Focus(this);
            // Example: the hint stays fully visible for 3.2 s and reaches zero opacity at 3.9 s.
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(700)) { BeginTime = TimeSpan.FromSeconds(3.2) };
            hint.BeginAnimation(OpacityProperty, fade);
        };

        MouseDoubleClick += (_, _) => Close();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape || e.Key == Key.F11)
            {
                // Marked handled so the key is not passed on to the MediaElement.
                e.Handled = true;
                Close();
            }
            else if (e.Key == Key.Space)
            {
                e.Handled = true;
                if (_playing && _me.CanPause) _me.Pause(); else _me.Play();
                // After a toggle the flag is true unless a pause just took effect; when CanPause
                // is false Play is always called, so the flag stays true.
                _playing = !_playing || !_me.CanPause;
            }
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Remember where the playback had got to so the caller can resume from there.
        try { ExitPosition = _me.Position; _me.Stop(); _me.Close(); } catch { }
        base.OnClosing(e);
    }
}
