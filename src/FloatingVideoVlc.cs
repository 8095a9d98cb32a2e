using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shell;

namespace Recall;

/// <summary>The movie window: an always-on-top window over a full-window VLC surface with a floating
/// control bar, so most of the display stays free. VLC renders straight into the window's hwnd, the
/// same way it does for an embedded control. Esc drops back to windowed from full screen and otherwise
/// closes it, as does the × in the bar.
/// <para><see cref="ExitPosition"/> is read from the player in <see cref="OnClosing"/>, while the player
/// is still alive, and only when the player reports a valid length.</para></summary>
public sealed class FloatingVideoVlc : Window
{
    static double _volume = 0.7;       // remembered across plays

    readonly IntPtr _mp;                // libvlc_media_player_t*
    readonly Window _barWin;            // the control bar (its own non-activating window)
    readonly TextBlock _glyph, _time;
    readonly Slider _seek;
    readonly System.Windows.Threading.DispatcherTimer _tick;
    readonly Vlc.EventCb _eventCb;      // keep the handler delegate alive
    readonly TimeSpan _startAt;
    bool _seekDragging, _seeked, _disposed;

    /// <summary>Where playback stopped — what the caller should save so the movie reopens here.
    /// Captured while the player is still alive, since it's invalid once closed.</summary>
    public TimeSpan ExitPosition { get; private set; }
    /// <summary>True when the movie played to its end — the caller should clear the resume position.</summary>
    public bool Ended { get; private set; }

    /// <summary>True when the user clicked the bar's "Pop in" button to dock the movie back into the
    /// Working History tab's inline strip rather than closing it as a floating window.</summary>
    public bool PopInRequested { get; private set; }

    public FloatingVideoVlc(string path, TimeSpan startAt, bool playing, string title)
    {
        ExitPosition = startAt;     // fallback if anything goes wrong before a tick
        _startAt = startAt;
        Title = title;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        Background = System.Windows.Media.Brushes.Black;
        Width = 880; Height = 528; MinWidth = 320; MinHeight = 200;
        Topmost = true;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Focusable = true;
        // No visible frame or caption bar, but keep an 7px resize margin at the edges — without
        // CaptionHeight=0 WindowChrome would reserve a strip at the top that contradicts the WindowStyle="None" above.
        // GlassFrameThickness=0 rejects the DWM frame.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(7),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
        });

        // avcodec-hw=any turns on hardware decode where the GPU supports the codec, which cuts
        // CPU load sharply on hi-res footage; :input-fast-seek makes drag-seeking land on keyframes fast.
        nint c = Marshal.StringToCoTaskMemUTF8(path);
        nint media;
        // The UTF-8 buffer is freed right after the call, so the native side must copy the path.
        try { media = Vlc.libvlc_media_new_path(VlcEngine.Instance, c); }
        finally { Marshal.FreeCoTaskMem(c); }
        AddOpt(media, ":avcodec-hw=any");
        AddOpt(media, ":input-fast-seek");
        _mp = Vlc.libvlc_media_player_new_from_media(media);
        // Releasing straight away is allowed because the player holds its own reference to the
        // media.
        Vlc.libvlc_media_release(media);

        // Playing applies the volume and the resume seek; end-of-media and errors close the window.
        // The event manager is global to the player, so one handler covers them all.
        _eventCb = OnVlcEvent;
        nint em = Vlc.libvlc_media_player_event_manager(_mp);
        Vlc.libvlc_event_attach(em, (int)Vlc.Event.MediaPlayerPlaying, _eventCb, IntPtr.Zero);
        Vlc.libvlc_event_attach(em, (int)Vlc.Event.MediaPlayerEndReached, _eventCb, IntPtr.Zero);
        Vlc.libvlc_event_attach(em, (int)Vlc.Event.MediaPlayerEncounteredError, _eventCb, IntPtr.Zero);

        // The control bar, floating over the picture near the bottom.
        _glyph = Glyph(playing ? "⏸" : "▶", 16, "Play / pause  (Space)");
        _glyph.MouseLeftButtonUp += (_, e) => { e.Handled = true; Toggle(); };
        var back = Glyph("⏪", 14, "Back 10 seconds  (←)");
        back.MouseLeftButtonUp += (_, e) => { e.Handled = true; Skip(-10); };
        var fwd = Glyph("⏩", 14, "Ahead 10 seconds  (→)");
        fwd.MouseLeftButtonUp += (_, e) => { e.Handled = true; Skip(10); };
        _seek = new Slider { Width = 230, Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        _seek.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _seekDragging = true));
        // Seeking happens once when the drag ends, not on every value change, so a drag doesn't
        // fire a burst of seeks.
        _seek.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { _seekDragging = false; Vlc.libvlc_media_player_set_time(_mp, (long)(_seek.Value * 1000)); }));
        // A plain click on the track jumps there.
        _seek.PreviewMouseLeftButtonUp += (_, _) => { if (!_seekDragging) Vlc.libvlc_media_player_set_time(_mp, (long)(_seek.Value * 1000)); };
        _time = new TextBlock { Text = "0:00 / 0:00", FontSize = 11, Foreground = Ui.Brush("#C9D6EA"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0) };
        var volGlyph = new TextBlock { Text = "🔊", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 4, 0) };
        var vol = new Slider { Width = 64, Minimum = 0, Maximum = 1, Value = _volume, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Volume" };
        // Also fires when Value is first set from _volume; the static field keeps the level for
        // the next movie opened in this process.
        vol.ValueChanged += (_, e) => { _volume = e.NewValue; Vlc.libvlc_audio_set_volume(_mp, (int)(_volume * 100)); };
        var full = Glyph("⛶", 16, "Fill the screen  (Esc restores)");
        full.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleFull(); };
        // Pop-in — closes the floating window and tells the caller, through PopInRequested, to dock
        // the movie back into the inline strip in Working History.
        var popIn = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(12, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = Ui.Brush("#1E2B40"),
            BorderBrush = Ui.Brush("#4A6A9C"), BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = "⧈ POP IN", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#BCD2F2") },
            ToolTip = "Dock the movie back into the Working History strip",
        };
        popIn.MouseEnter += (_, _) => popIn.Background = Ui.Brush("#2A3E5C");
        popIn.MouseLeave += (_, _) => popIn.Background = Ui.Brush("#1E2B40");
        popIn.MouseLeftButtonUp += (_, e) => { e.Handled = true; PopInRequested = true; Close(); };
        var close = Glyph("✕", 14, "Close — the movie resumes here next time");
        close.Foreground = Ui.Brush("#F2B8B0");
        close.Margin = new Thickness(12, 0, 0, 0);
        // Single-click close — no prompt.
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); };

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var el in new FrameworkElement[] { _glyph, back, fwd, _seek, _time, volGlyph, vol, full, popIn, close })
            bar.Children.Add(el);
        // The bar lives in its own non-activating window so the video window keeps keyboard focus.
        _barWin = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false, ShowActivated = false, Topmost = true, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight,
            Content = new Border
            {
                Background = Ui.Brush("#E60B111C"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 7, 12, 7), Child = bar
            }
        };

        // Keys while the video window is focused.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Space) { Toggle(); e.Handled = true; }
            else if (e.Key == Key.Left) { Skip(-10); e.Handled = true; }
            else if (e.Key == Key.Right) { Skip(10); e.Handled = true; }
            else if (e.Key == Key.Escape)
            {
                if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
                else Close();   // Esc routes through Close() so the resume position is captured
                e.Handled = true;
            }
        };

        _tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _tick.Tick += (_, _) =>
        {
            if (_disposed) return;   // never touch a player that's released or being released
            // The glyph is the play-state flag: "⏸" means playing. Toggle is the only place that
            // changes it.
            if (_glyph.Text == "⏸") App.MediaHeartbeat = DateTime.UtcNow;   // playing — liveness for the watchdog
            PositionBar();
            long len = Vlc.libvlc_media_player_get_length(_mp);
            // Length is 0 or -1 until the media is parsed; until then the bar and time text keep
            // their last values.
            if (len <= 0) return;
            long t = Vlc.libvlc_media_player_get_time(_mp);
            // Slider units are seconds. Maximum is at least 1 so a clip shorter than a second
            // still gives a usable range; updates pause during a drag so the thumb doesn't jump
            // back under the cursor.
            if (!_seekDragging) { _seek.Maximum = Math.Max(1, len / 1000.0); _seek.Value = Math.Max(0, t / 1000.0); }
            _time.Text = $"{Fmt(TimeSpan.FromMilliseconds(Math.Max(0, t)))} / {Fmt(TimeSpan.FromMilliseconds(len))}";
        };

        Loaded += (_, _) =>
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // The hwnd exists only once the window is loaded, and VLC must have it before play, or
            // it opens its own output window.
            Vlc.libvlc_media_player_set_hwnd(_mp, hwnd);
            Vlc.libvlc_media_player_play(_mp);
            // A paused start still calls play first so the media opens, the length becomes known
            // and the Playing event can apply the resume seek.
            if (!playing) Vlc.libvlc_media_player_set_pause(_mp, 1);
            // Owner can be set only after this window is shown; an owned bar stays above it and
            // closes and minimizes along with it.
            Activate(); Keyboard.Focus(this); _barWin.Owner = this; _barWin.Show(); PositionBar();
            _tick.Start();
        };
        LocationChanged += (_, _) => PositionBar();
        SizeChanged += (_, _) => PositionBar();
        Closed += (_, _) =>
        {
            _tick.Stop();
            try { _barWin.Close(); } catch { }
        };
    }

    /// <summary>The control bar stands alone over the picture — show it while the cursor is over the
    /// video, and hide it otherwise. It's clamped to the window's usable width so a fullscreen window
    /// can't push its close button past the edge.</summary>
    void PositionBar()
    {
        // Closed stops the timer, but a tick already queued can still arrive after the player is
        // released.
        if (_disposed) return;   // a stray timer tick can beat the Dispatcher to cancelling it
        // Before the bar window is shown its ActualWidth and ActualHeight are zero, so the
        // placement would be wrong.
        if (!_barWin.IsLoaded) return;
        // Never narrower than 320 DIPs; a 1920-wide maximized window gives a limit of 1896.
        _barWin.MaxWidth = Math.Max(320, ActualWidth - 24);
        _barWin.Left = Left + (ActualWidth - _barWin.ActualWidth) / 2;
        _barWin.Top = Top + ActualHeight - _barWin.ActualHeight - 18;
        var (px, py) = Interop.CursorPos();
        // Without this conversion, at 150% scaling the cursor at physical x=1500 would be compared
        // as 1500 rather than 1000 DIPs, and the hover test would miss.
        double cx = px, cy = py;   // CursorPos is physical px; Left/Top/ActualWidth below are WPF DIPs — convert for HiDPI
        var cm = PresentationSource.FromVisual(this)?.CompositionTarget;
        if (cm != null)
        {
            var d = cm.TransformFromDevice.Transform(new Point(px, py));
            cx = d.X; cy = d.Y;
        }
        // Any point within the window's bounds counts, including the resize margin; the bar window
        // itself lies inside those bounds, so hovering the bar keeps it visible.
        bool over = cx >= Left && cx <= Left + ActualWidth && cy >= Top && cy <= Top + ActualHeight;
        _barWin.Opacity = over ? 1 : 0;
        // IsHitTestVisible tracks Opacity so the Opacity=0 state actually lets clicks fall through to the window behind it.
        _barWin.IsHitTestVisible = over;
    }

    void OnVlcEvent(IntPtr evPtr, IntPtr userData)
    {
        // The callback runs on a VLC thread, so only the event type is read here and all player
        // and UI work is posted to the Dispatcher.
        int type = Marshal.ReadInt32(evPtr);   // libvlc_event_t.type is the first field
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_disposed) return;

            switch ((Vlc.Event)type)
            {
                case Vlc.Event.MediaPlayerPlaying:
                    // Volume is reapplied on Playing because setting it before the audio output
                    // exists may not take effect.
                    Vlc.libvlc_audio_set_mute(_mp, 0);
                    Vlc.libvlc_audio_set_volume(_mp, (int)(_volume * 100));
                    // The resume seek runs only once: MediaPlayerPlaying fires again after every
                    // unpause, and without _seeked each resume would jump back to the start
                    // position.
                    if (!_seeked && _startAt > TimeSpan.Zero)
                    {
                        _seeked = true;
                        Vlc.libvlc_media_player_set_time(_mp, (long)_startAt.TotalMilliseconds);
                    }
                    break;

                case Vlc.Event.MediaPlayerEndReached:
                    // ExitPosition is zeroed so the caller stores no resume point for a finished
                    // movie; OnClosing skips re-reading the time because Ended is set.
                    Ended = true; ExitPosition = TimeSpan.Zero; Close();
                    break;

                case Vlc.Event.MediaPlayerEncounteredError:
                    // On an error the window closes without setting Ended, so ExitPosition keeps
                    // the start position, or the last time read when the length was valid.
                    Close();
                    break;
            }
        }));
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_disposed)
        {
            // Set before anything else: VLC callbacks are marshalled through BeginInvoke, so an
            // event queued before the close can still run afterwards and must find the flag
            // already set.
            _disposed = true;   // any event still queued after we return must not touch the player
            // Read the position while the player is still alive, and only when it reports a valid length.
            if (!Ended && Vlc.libvlc_media_player_get_length(_mp) > 0)
            {
                ExitPosition = TimeSpan.FromMilliseconds(Math.Max(0, Vlc.libvlc_media_player_get_time(_mp)));
            }
            // Stop + Release block for up to 500 ms — run them off the UI thread so the close is instant
            // (the floating window appears to close the moment you click ✕, not after a half-second freeze).
            var mp = _mp;
            var cb = _eventCb;
            Task.Run(() =>
            {
                try { Vlc.libvlc_media_player_stop(mp); Vlc.libvlc_media_player_release(mp); } catch { }
                // Holding the delegate until after release keeps the native event manager from
                // calling into a collected delegate while stop is still firing events.
                GC.KeepAlive(cb);   // the unmanaged callback stays referenced until the player is gone
            });
        }
        base.OnClosing(e);
    }

    static void AddOpt(IntPtr media, string option)
    {
        nint p = Marshal.StringToCoTaskMemUTF8(option);
        try { Vlc.libvlc_media_add_option(media, p); } finally { Marshal.FreeCoTaskMem(p); }
    }

    void Toggle()
    {
        // "show" is true while playing; pause=1 pauses, and the glyph then turns to ▶.
        bool show = _glyph.Text == "⏸"; // currently playing
        Vlc.libvlc_media_player_set_pause(_mp, show ? 1 : 0);
        _glyph.Text = show ? "▶" : "⏸";
    }

    void Skip(int seconds)
    {
        long len = Vlc.libvlc_media_player_get_length(_mp);
        if (len <= 0) return;
        // The 1000L literal keeps the arithmetic in long; the target is clamped to the range 0
        // through len, so skipping back from 0:05 lands on 0:00.
        long to = Vlc.libvlc_media_player_get_time(_mp) + seconds * 1000L;
        Vlc.libvlc_media_player_set_time(_mp, Math.Clamp(to, 0, len));
    }

    void ToggleFull() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    static TextBlock Glyph(string text, double size, string tip) => new()
    {
        Text = text, FontSize = size, Foreground = System.Windows.Media.Brushes.White,
        Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(10, 0, 0, 0), ToolTip = tip,
    };

    /// <summary>
    /// Hours appear only from one hour on: 75 s gives "1:15" and 3725 s gives "1:02:05".
    /// </summary>
    static string Fmt(TimeSpan t) => t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
}

internal static class NativeHotkey
{
    public const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_WIN = 0x0008;

    [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public static bool Register(IntPtr hwnd, int id, uint mods, uint vk)
    {
        // Any exception from the call is reported as failure, like a refused registration.
        try { return RegisterHotKey(hwnd, id, mods, vk); }
        catch { return false; }
    }

    public static void Unregister(IntPtr hwnd, int id)
    {
        // Errors here are ignored, so unregistering an id that was never registered is harmless.
        try { UnregisterHotKey(hwnd, id); } catch { }
    }
}
