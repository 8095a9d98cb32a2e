using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall;

// The Movies tab's floating player: a frameless, resizable (drag any edge or corner — full screen when
// maximised) video window with its OWN transport — play/pause, ±10 s, a seek strip, volume and a
// fill-the-screen toggle. Dragging the picture moves the window. A non-modal Window, not a modal
// dialog: the media heartbeat keeps running while the movie plays.
public class FloatingVideo : Window
{
    private readonly MediaElement _vid;
    private readonly TextBlock _play;
    private readonly Slider _seek;
    private readonly TextBlock _time;
    private readonly Border _bar;
    private readonly System.Windows.Threading.DispatcherTimer _tick;
    private readonly System.Windows.Threading.DispatcherTimer _clickWait;
    private bool _seekDragging;
    private Point _pressAt;
    private bool _pressArmed;

    // Where the movie had got to when the window closed.
    public TimeSpan ExitPosition { get; private set; }

    // True when the movie played to the very end.
    public bool Ended { get; private set; }

    // True when the user picked POP IN on the bar (instead of just closing): the host re-docks the movie
    // into the Working History strip rather than leaving it floating in its own window.
    public bool PopInRequested { get; private set; }

    // Volume of the most recent play-out, kept for the next open — the window is created fresh each
    // time, and a movie you mute should stay muted on the floater the way the docked ones are.
    static double _vidVolume = 0.7;

    public FloatingVideo(string path, TimeSpan startAt, bool playing, string title)
    {
        ExitPosition = startAt;
        Title = title;
        WindowStyle = WindowStyle.None;                 // borderless chrome, but keeps resize + snap
        ResizeMode = ResizeMode.CanResize;              // drag any edge or corner to resize
        Background = Brushes.Black;
        Width = 880;
        Height = 528;                                   // 5:3 — a 16:9 picture fits whole, the bar just under it (drag an edge to resize)
        MinWidth = 320;
        MinHeight = 200;
        Topmost = true;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Focusable = true;
        // No caption strip; a border all round resizes the window.
        System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(7),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0)
        });

        // ----- the video surface -----
        _vid = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            Stretch = Stretch.Uniform,
            ScrubbingEnabled = true,
            Source = new Uri(path)
        };
        _vid.MediaOpened += (_, _) =>
        {
            _vid.Position = startAt;
            // The play glyph doubles as the play state: "⏸" means playing. Opening may finish
            // after Loaded has already called Play, so a paused start is re-applied here.
            if (_play.Text != "⏸") _vid.Pause();
        };
        // Zeroing ExitPosition before Close matters: OnClosing skips its save when Ended is true,
        // so the next open starts from the beginning.
        _vid.MediaEnded += (_, _) => { Ended = true; ExitPosition = TimeSpan.Zero; Close(); };   // done → resumes from the start next time
        _vid.MediaFailed += (_, _) => Close();

        // ----- transport bar -----
        _play = Glyph(playing ? "⏸" : "▶", 16, "Play / pause  (Space)");
        _play.MouseLeftButtonUp += (_, e) => { e.Handled = true; Toggle(); };
        var back = Glyph("⏪", 14, "Back 10 seconds  (←)");
        back.MouseLeftButtonUp += (_, e) => { e.Handled = true; Skip(-10); };
        var fwd = Glyph("⏩", 14, "Ahead 10 seconds  (→)");
        fwd.MouseLeftButtonUp += (_, e) => { e.Handled = true; Skip(10); };

        _seek = new Slider { Width = 210, Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // While the thumb is dragged the tick must not write Value or Maximum, or the thumb would
        // jump back under the mouse.
        _seek.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent, new System.Windows.Controls.Primitives.DragStartedEventHandler((_, _) => _seekDragging = true));
        _seek.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, _) =>
        {
            _seekDragging = false;
            _vid.Position = TimeSpan.FromSeconds(_seek.Value);
        }));
        // Covers a click on the track, which jumps the thumb there via IsMoveToPointEnabled
        // without any drag events.
        _seek.PreviewMouseLeftButtonUp += (_, _) => { if (!_seekDragging) _vid.Position = TimeSpan.FromSeconds(_seek.Value); };
        _time = new TextBlock { Text = "0:00 / 0:00", FontSize = 11, Foreground = Ui.Brush("#C9D6EA"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0) };

        var volIcon = new TextBlock { Text = "🔊", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 4, 0) };
        var vol = new Slider { Width = 64, Minimum = 0, Maximum = 1, Value = _vidVolume, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Volume" };
        // Every change is written to the static too, so the next window opens at this level,
        // including mute at 0.
        vol.ValueChanged += (_, e) => { _vid.Volume = e.NewValue; _vidVolume = e.NewValue; };
        // Set before the window opens so the remembered level applies even if the volume slider is
        // never touched.
        _vid.Volume = _vidVolume;
        var full = Glyph("⛶", 16, "Fill the screen  (double-click · Esc restores)");
        full.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleFull(); };
        // POP IN — closes the floater and hands the movie back to the host to re-dock it.
        var popIn = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(12, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand, Background = Ui.Brush("#1E2B40"), BorderBrush = Ui.Brush("#4A6A9C"), BorderThickness = new Thickness(1), Child = new TextBlock { Text = "⧈ POP IN", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#BCD2F2") }, ToolTip = "Dock the movie back into the Working History strip" };
        popIn.MouseEnter += (_, _) => popIn.Background = Ui.Brush("#2A3E5C");
        popIn.MouseLeave += (_, _) => popIn.Background = Ui.Brush("#1E2B40");
        popIn.MouseLeftButtonUp += (_, e) => { e.Handled = true; PopInRequested = true; Close(); };
        var close = Glyph("✕", 14, "Close — the movie resumes here next time");
        close.Foreground = Ui.Brush("#F2B8B0");
        close.Margin = new Thickness(12, 0, 0, 0);
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); };

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (FrameworkElement node in new FrameworkElement[] { _play, back, fwd, _seek, _time, volIcon, vol, full, popIn, close })
            bar.Children.Add(node);

        _bar = new Border
        {
            Visibility = Visibility.Collapsed,   // only on hover (keeps the picture uncluttered)
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Background = Ui.Brush("#D90B111C"),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(12),
            Padding = new Thickness(12, 7, 12, 7),
            Child = bar
        };

        var stage = new Grid { Background = Brushes.Black };
        stage.Children.Add(_vid);
        stage.Children.Add(_bar);

        // An orange frame around the stage.
        var frame = new Border { BorderBrush = Ui.Brush("#E1662B"), BorderThickness = new Thickness(2), Child = stage };
        Content = frame;

        MouseEnter += (_, _) => _bar.Visibility = Visibility.Visible;
        MouseLeave += (_, _) => _bar.Visibility = Visibility.Collapsed;

        // One click toggles play/pause (after a short wait, so a double-click still means "go full
        // screen" without pausing first). A click that began on the bar is the bar's business.
        _clickWait = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
        _clickWait.Tick += (_, _) => { _clickWait.Stop(); Toggle(); };
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject origin && IsOverBar(origin)) return;      // the bar's buttons keep their own click
            if (e.ClickCount == 2)
            {
                // A pending single-click toggle from the first press is cancelled so a
                // double-click only changes full screen.
                _clickWait.Stop();
                _pressArmed = false;
                ToggleFull();
                return;
            }
            // Arm a move — dragging the surface moves the window.
            _pressAt = e.GetPosition(this);
            _pressArmed = true;
        };
        MouseMove += (_, e) =>
        {
            if (!_pressArmed || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(this);
            // Manhattan distance in device-independent pixels: moving 3 right and 2 down (5) still
            // counts as a click, 4 and 2 (6) starts a window move.
            if (Math.Abs(p.X - _pressAt.X) + Math.Abs(p.Y - _pressAt.Y) < 6) return;           // a wiggle, not a drag
            _pressArmed = false;
            // DragMove throws if the button is no longer down by the time this runs, so the
            // failure is swallowed.
            try { DragMove(); } catch { /* mouse already up */ }
        };
        MouseLeftButtonUp += (_, e) =>
        {
            // A drag or a double-click clears _pressArmed, so neither reaches the delayed toggle
            // below.
            if (!_pressArmed) return;                                                           // the drag took it
            _pressArmed = false;
            if (e.OriginalSource is DependencyObject origin && IsOverBar(origin)) return;       // bar or a popup on it
            // Restarting rather than only starting means a burst of clicks yields one toggle, 260
            // ms after the last release.
            _clickWait.Stop();
            _clickWait.Start();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Space) { Toggle(); e.Handled = true; }
            else if (e.Key == Key.Left) { Skip(-10); e.Handled = true; }
            else if (e.Key == Key.Right) { Skip(10); e.Handled = true; }
            else if (e.Key == Key.Escape) { if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal; else Close(); e.Handled = true; }
        };

        _tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _tick.Tick += (_, _) =>
        {
            // The heartbeat is stamped only while the glyph says playing, every 250 ms, whether or
            // not the duration is known yet.
            if (_play.Text == "⏸") App.MediaHeartbeat = DateTime.UtcNow;   // the movie heartbeat
            // Until the media has opened there is no duration, so the seek strip and readout stay
            // as they are.
            if (!_vid.NaturalDuration.HasTimeSpan) return;
            TimeSpan total = _vid.NaturalDuration.TimeSpan;
            if (!_seekDragging)
            {
                // Floor of 1 keeps Maximum above Minimum for media shorter than a second or still
                // reporting zero length.
                _seek.Maximum = Math.Max(1, total.TotalSeconds);
                _seek.Value = _vid.Position.TotalSeconds;
            }
            _time.Text = Fmt(_vid.Position) + " / " + Fmt(total);
        };
        _tick.Start();
        Loaded += (_, _) =>
        {
            _vid.Play();
            // Play then Pause, rather than nothing, so a paused start still opens the media and
            // shows a frame at startAt; MediaOpened then seeks and keeps it paused.
            if (!playing) _vid.Pause();
            Activate();
            Keyboard.Focus(this);   // so space / arrows land on the floater straight away
        };
        // Both timers are stopped so their ticks no longer run against the closed window.
        Closed += (_, _) => { _tick.Stop(); _clickWait.Stop(); };
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Release the movie the moment the window closes, remembering where it got to.
        try
        {
            // Only overwrite the saved position once the media has opened; a window closed before
            // that keeps startAt. Ended already reset it to zero, so that must not be overwritten
            // either.
            if (!Ended && _vid.NaturalDuration.HasTimeSpan) ExitPosition = _vid.Position;   // remember where it got to
            _vid.Stop();
            _vid.Close();
            _vid.Source = null;
        }
        catch { }
        // Media release runs before the base call, so it happens even if a Closing handler later
        // cancels the close.
        base.OnClosing(e);
    }

    // True when a visual-tree element sits on the transport bar, so a click there belongs to the bar
    // (sliders, buttons) — and a drag that began on it is not a window move.
    bool IsOverBar(DependencyObject? d)
    {
        try
        {
            // Walks up the visual tree from the clicked element; reaching _bar means the press
            // belongs to the bar.
            while (d is not null)
            {
                if (ReferenceEquals(d, _bar)) return true;
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Flips playback and the glyph together so the glyph stays the one record of the play state.
    /// </summary>
    void Toggle()
    {
        bool wasPlaying = _play.Text == "⏸";
        if (wasPlaying) _vid.Pause();
        else _vid.Play();
        SetGlyph(!wasPlaying);
    }

    void SetGlyph(bool playing)
    {
        _play.Text = playing ? "⏸" : "▶";
    }

    void Skip(int seconds)
    {
        // Seeking needs a known duration to clamp against; before the media opens skips are
        // ignored.
        if (!_vid.NaturalDuration.HasTimeSpan) return;
        TimeSpan target = _vid.Position + TimeSpan.FromSeconds(seconds);
        if (target < TimeSpan.Zero) target = TimeSpan.Zero;
        TimeSpan total = _vid.NaturalDuration.TimeSpan;
        // The target is clamped to 0..total: at 5 s, Back 10 goes to 0; 5 s from the end, Ahead 10
        // goes to the end.
        _vid.Position = target > total ? total : target;
    }

    void ToggleFull()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    static TextBlock Glyph(string text, double size, string tip) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Brushes.White,
        Cursor = System.Windows.Input.Cursors.Hand,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 0, 0),
        ToolTip = tip
    };

    // m:ss, or h:mm:ss past an hour — the transport readout.
    static string Fmt(TimeSpan t) => t.TotalHours >= 1
        ? (int)t.TotalHours + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00")
        : t.Minutes + ":" + t.Seconds.ToString("00");
}
