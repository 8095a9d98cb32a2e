using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Media = System.Windows.Media;

namespace Recall;

// The floating capture button: an orb parked beside the screen edge. Drag it to move it;
// click it to start a capture, or to stop a running one.
public partial class FloatingCapture : Window
{
    readonly MainWindow _main;
    readonly DispatcherTimer _brain;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    bool _rendering;
    double _lastT;
    // physics + the live animation values the render ticks write:
    double _curX, _curY, _tgtX, _tgtY;
    int _lastPlacedX = int.MinValue, _lastPlacedY = int.MinValue;
    double _wPx = 88, _hPx = 88;
    double _glow = 0.35;
    double _btnScale = 1;
    bool _hover;
    bool _busy;
    // ready = the orb's own idle look; busy = a red ball with a stop mark and a crimson halo.
    Brush _idleFill;
    Mood _mood = Mood.Calm;
    int _excitedUntilTick;
    uint _clipSeq;
    IntPtr _lastFgHwnd;
    string _lastFgProc = "";
    (int X, int Y) _lastCursor;
    int _cursorStillTicks;
    OrbHoverBadge _badge;

    enum Mood { Calm = 0, Curious = 1 }

    IntPtr Hwnd => new System.Windows.Interop.WindowInteropHelper(this).Handle;

    public FloatingCapture(MainWindow main)
    {
        InitializeComponent();
        _main = main;
        _brain = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        _brain.Tick += Brain;
        Loaded += (_, _) =>
        {
            // the real size in physical pixels, for placement
            try
            {
                var d = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                _wPx = ActualWidth * d.DpiScaleX;
                _hPx = ActualHeight * d.DpiScaleY;
            }
            catch { }
            Log.Write("Orb ExcludeFromCapture: " + Interop.ExcludeFromCapture(Hwnd));
            ParkSomewhereQuiet();   // keep-away placement: the emptiest spot along the right edge
            var wa = SafeWorkArea();
            // The orb starts 10 px past the right edge of the work area and eases in toward the
            // target that ParkSomewhereQuiet set.
            _curX = wa.Right + 10;   // start just off-screen so it slides in
            _curY = _tgtY;
            _lastCursor = Interop.CursorPos();
            _clipSeq = Interop.ClipboardSequence();
            Place();
            StartRendering();   // frame loop: placement + idle animation
            _brain.Start();
        };
    }

    /// <summary>Unseen-results pill: hidden at 0 and while busy.</summary>
    public void SetUnseen(int n)
    {
        // Counts above 99 are capped in the text so the pill keeps its width.
        UnseenText.Text = n > 99 ? "99+" : n.ToString();
        UnseenBadge.Visibility = (n > 0 && !_busy) ? Visibility.Visible : Visibility.Collapsed;
    }

    string _treasureLine;   // the latest nudge line, shown in the hover badge
    public bool HasTreasure => _treasureLine != null;
    Action _treasureOpen;

    /// <summary>Shows the treasure badge with its nudge line and click action; a null or blank line clears it.</summary>
    public void SetTreasure(string line, Action onOpen)
    {
        _treasureLine = string.IsNullOrWhiteSpace(line) ? null : line;
        _treasureOpen = onOpen;
        TreasureBadge.Visibility = (_treasureLine != null && !_busy) ? Visibility.Visible : Visibility.Collapsed;
        Log.Write("orb treasure: " + (_treasureLine ?? "(cleared)"));
        if (_treasureLine != null)   // dump a self-render two seconds later, for debugging
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            t.Tick += (_, _) => { t.Stop(); DumpRender(); };
            t.Start();
        }
    }

    // Saves a PNG of the orb's own render to the app data folder, for debugging.
    public void DumpRender()
    {
        try
        {
            if (Root.ActualWidth < 1 || Root.ActualHeight < 1) return;
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)Math.Ceiling(Root.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(Root.ActualHeight * dpi.DpiScaleY),
                96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(Root);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall", "orb_render.png");
            using (var f = File.Create(p)) enc.Save(f);
            Log.Write("orb self-render saved (treasure=" + HasTreasure + ", busy=" + _busy + ", mood=" + _mood + ")");
        }
        catch (Exception e) { Log.Write("orb render dump failed: " + e.Message); }
    }

    void Treasure_Click(object sender, MouseButtonEventArgs e)
    {
        // The preview handler runs before the orb's MouseLeftButtonDown, so marking it handled
        // stops a drag or capture from starting.
        e.Handled = true;   // keep the click from reaching the orb's drag/capture handler
        // The action is copied before SetTreasure clears it, so it can still be invoked
        // afterwards.
        var open = _treasureOpen;
        SetTreasure(null, null);
        _badge?.CloseNow(); _badge = null;
        try { open?.Invoke(); } catch (Exception x) { Log.Write("Treasure open: " + x.Message); }
    }

    // the unseen badge: a click slides the main window out
    void Badge_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _main.SlideOut();
    }

    /// <summary>Idle: the orb's own fill and spark. Busy: a red gradient ball with a stop mark and a
    /// bright crimson halo behind it, so it reads as the stop button.</summary>
    public void SetBusy(bool on)
    {
        if (_busy == on) return;
        _busy = on;
        if (on)
        {
            // The idle fill is stored only once, so repeated busy toggles never save the red brush
            // as the idle one.
            _idleFill ??= Btn.Fill;
            // a red gradient ball, lighter at top-left
            Btn.Fill = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.32, 0.25), Center = new Point(0.5, 0.55),
                RadiusX = 0.85, RadiusY = 0.85,
                GradientStops =
                {
                    new GradientStop(Media.Color.FromRgb(0xFF, 0x6A, 0x5E), 0),
                    new GradientStop(Media.Color.FromRgb(0xD3, 0x2F, 0x2F), 0.55),
                    new GradientStop(Media.Color.FromRgb(0x7A, 0x10, 0x10), 1),
                },
            };
            BtnStroke.Color = Media.Color.FromRgb(0xFF, 0xD6, 0xD1);
            SparkGrid.Visibility = Visibility.Collapsed;
            StopText.Visibility = Visibility.Visible;
            UnseenBadge.Visibility = Visibility.Collapsed;   // nothing to dismiss yet: the run is still going
            TreasureBadge.Visibility = Visibility.Collapsed;
            Glow.Opacity = 0.9;
            GlowST.ScaleX = GlowST.ScaleY = 1.16;
            GlowInner.Color = Media.Color.FromArgb(0xB4, 0xFF, 0x45, 0x3A);   // the crimson halo (#ff453a)
            // The bob offset is zeroed because Frame returns before the animation section while
            // busy, which would otherwise freeze the orb mid-bob.
            BobTT.X = BobTT.Y = 0;
            StopST.ScaleX = StopST.ScaleY = 1;
        }
        else
        {
            // The idle look restores only the fill, stroke and icons; Frame resets the glow colour
            // and scale on its next tick.
            if (_idleFill != null) Btn.Fill = _idleFill;
            BtnStroke.Color = Media.Color.FromRgb(0xD9, 0xD0, 0xFF);
            SparkGrid.Visibility = Visibility.Visible;
            StopText.Visibility = Visibility.Collapsed;
            if (HasTreasure) TreasureBadge.Visibility = Visibility.Visible;   // the treasure badge comes back
        }
    }

    // ---------- rendering ----------
    void StartRendering() { if (_rendering) return; _rendering = true; _lastT = _clock.Elapsed.TotalSeconds; CompositionTarget.Rendering += Frame; }
    void StopRendering() { if (!_rendering) return; _rendering = false; CompositionTarget.Rendering -= Frame; }

    void Frame(object sender, EventArgs e)
    {
        var elapsed = _clock.Elapsed;
        double t = elapsed.TotalSeconds;
        bool fast = _hover || _mood == Mood.Curious || HasTreasure || Math.Abs(_tgtX - _curX) + Math.Abs(_tgtY - _curY) >= 0.4;
        // Frames are throttled by wall time rather than by the render rate: with 0.03 s and 0.05 s
        // gates, a 60 Hz display gets about every second or third frame.
        if (t - _lastT < (fast ? 0.03 : 0.05)) return;   // ~20fps when settled, ~33fps when moving or worked up
        // The step is capped at 0.07 s so a stall (for example after a nested loop) moves the orb
        // only one bounded step instead of jumping.
        double dt = Math.Min(t - _lastT, 0.07); _lastT = t;

        // ---- placement physics: exponential ease toward the target (critically damped feel) ----
        double k = _mood == Mood.Curious ? 5.0 : 2.6;     // curious perks up and closes in
        // The factor 1 - e^(-k*dt) makes the ease independent of frame rate: at k = 2.6 and dt =
        // 0.05 it closes about 12% of the remaining gap.
        double a = 1 - Math.Exp(-k * dt);
        _curX += (_tgtX - _curX) * a;
        _curY += (_tgtY - _curY) * a;
        // The exponential ease never reaches the target, so once the combined gap is under 0.4 px
        // it snaps there; this also lets Frame drop back to the slower rate.
        if (Math.Abs(_tgtX - _curX) + Math.Abs(_tgtY - _curY) < 0.4) { _curX = _tgtX; _curY = _tgtY; }
        Place(); // no-ops unless the integer position changed

        if (_busy) return;   // the busy look set by SetBusy stays as it is while capturing
        // ---- alive-ness ----
        double motion = (_mood == Mood.Curious ? 2.2 : 1.1) * (_hover ? 0.25 : 1.0);
        // dual-frequency sine = a passive-float feel, not a robotic single sine
        BobTT.Y = (Math.Sin(t * 1.35) + 0.35 * Math.Sin(t * 2.93 + 1.3)) * motion;
        BobTT.X = (0.4 * Math.Sin(t * 0.9 + 0.7)) * motion;

        double glowTarget = _busy ? 0.95 : (_mood == Mood.Curious || _hover) ? 0.85 : (HasTreasure ? 0.6 : 0.32);
        double scaleTarget = _hover ? 1.14 : (_busy || _mood == Mood.Curious) ? 1.08 : 1.0;
        double k2 = 1 - Math.Exp(-6 * dt);
        _glow += (glowTarget - _glow) * k2;
        _btnScale += (scaleTarget - _btnScale) * k2;

        double breathe = 1 + Math.Sin(t * (_busy ? 3.4 : 2.1)) * (_busy ? 0.12 : (_mood == Mood.Curious ? 0.09 : 0.045));
        Glow.Opacity = _glow;
        GlowST.ScaleX = GlowST.ScaleY = breathe * (_busy ? 1.16 : (_mood == Mood.Curious ? 1.12 : 1.0));
        BtnST.ScaleX = BtnST.ScaleY = _btnScale;
        IconST.ScaleX = IconST.ScaleY = _btnScale;

        if (_busy)
        {
            // halo behind a red dot: a saturated red breathe plus a gentle 6% scale beat on the stop mark
            byte a2 = (byte)(136.0 + 68.0 * (0.5 + 0.5 * Math.Sin(t * 3.4)));
            GlowInner.Color = Media.Color.FromArgb(a2, 0xFF, 0x45, 0x3A);
            StopST.ScaleX = StopST.ScaleY = 1 + 0.06 * Math.Sin(t * 3.4);
        }
        else if (HasTreasure && _mood != Mood.Curious && !_hover)
        {
            // Alpha runs from 112 to 150, a dimmer and slower pulse than the busy halo.
            byte a3 = (byte)(112.0 + 38.0 * (0.5 + 0.5 * Math.Sin(t * 1.1)));
            GlowInner.Color = Media.Color.FromArgb(a3, 0xFF, 0xC4, 0x4D);   // a warm gold breathe — "something's waiting"
        }
        else
            GlowInner.Color = _mood == Mood.Curious ? Media.Color.FromArgb(0x99, 0xA9, 0x8F, 0xFF) : Media.Color.FromArgb(0x66, 0x7B, 0x5C, 0xF0);
        if (HasTreasure) TreasureST.ScaleX = TreasureST.ScaleY = 1 + 0.07 * Math.Sin(t * 1.1);   // a slow presence, not excitement
    }

    void Place()
    {
        int nx = (int)Math.Round(_curX), ny = (int)Math.Round(_curY);
        // Moving the window only when the rounded position changes avoids a native move call on
        // every frame while settled.
        if (nx == _lastPlacedX && ny == _lastPlacedY) return;
        _lastPlacedX = nx; _lastPlacedY = ny;
        try { Interop.MoveWindowPx(Hwnd, nx, ny); } catch { }
    }

    void Brain(object sender, EventArgs e)
    {
        int now = Environment.TickCount;
        (int X, int Y) cur = Interop.CursorPos();
        // keep the orb above other topmost windows
        Interop.KeepTopmost(Hwnd);

        // ---- excitement: the clipboard changed (a copy anywhere) ----
        uint cs = Interop.ClipboardSequence();
        // A zero _clipSeq counts as unknown, so a first reading never triggers excitement; with
        // it, the curious mood lasts 6.5 s after a copy.
        if (_clipSeq != 0 && cs != _clipSeq) _excitedUntilTick = now + 6500;
        _clipSeq = cs;

        // ---- mood: excited after a copy, or curious while the cursor rests in a reading/browsing app ----
        int moved = Math.Abs(cur.X - _lastCursor.X) + Math.Abs(cur.Y - _lastCursor.Y);
        // Movement under 6 px (Manhattan distance) between 800 ms ticks counts as still; 3 such
        // ticks, about 2.4 s, make a discovery app curious.
        _cursorStillTicks = moved < 6 ? _cursorStillTicks + 1 : 0;
        _lastCursor = cur;
        var fg = Interop.ForegroundHwnd();
        CaptureAnchor.Note(fg);   // lets CaptureAnchor track the foreground window
        // The process name is looked up only when the foreground window changes, not on every
        // tick.
        if (fg != _lastFgHwnd) { _lastFgHwnd = fg; _lastFgProc = Interop.ForegroundProcessName(); }
        bool discovery = IsDiscoveryApp(_lastFgProc);
        // Environment.TickCount wraps after about 24.9 days, so this comparison can misjudge near
        // the wrap.
        bool curious = now < _excitedUntilTick || (discovery && _cursorStillTicks >= 3);
        _mood = curious ? Mood.Curious : Mood.Calm;
    }

    // Picks the least busy spot along the right edge of the work area: a small grayscale patch of the
    // screen is sampled at each candidate height, with a gentle pull toward 55% down.
    void ParkSomewhereQuiet()
    {
        var wa = SafeWorkArea();
        // ox is the left edge of the orb, so the orb's right side sits 18 px inside the work area.
        int ox = (int)(wa.Right - _wPx - 18);   // 18px in from the right edge
        int yBest = wa.Top + (int)(wa.Height * 0.40);
        // Candidates run from 40% of the height down to the point where the orb's top still keeps
        // its bottom above 85%; if that bound is above the start, the loop is empty and the
        // favoured spot at 55% is used.
        int yLo = wa.Top + (int)(wa.Height * 0.85) - (int)_hPx;
        int yFav = wa.Top + (int)(wa.Height * 0.55);

        double best = double.NegativeInfinity;
        int bestY = yFav;
        // About 8 samples; the step is at least 40 px so small screens still progress.
        for (int y = yBest; y <= yLo; y += Math.Max(40, (yLo - yBest) / 8))
        {
            double empty = Emptiness(ox, y);
            // The pull costs 0.02 per pixel, for example 4 at 200 px away, which is small next to
            // luminance variances in the hundreds or thousands.
            double pref = -Math.Abs(y - yFav) * 0.02;   // gentle pull toward the favoured spot; not allowed to override emptiness
            double score = empty + pref;
            if (score > best) { best = score; bestY = y; }
        }
        _tgtX = ox;
        _tgtY = bestY;
    }

    double Emptiness(int x, int y)
    {
        try
        {
            using var bmp = new System.Drawing.Bitmap(26, 26);
            using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(26, 26));
            double sum = 0, sum2 = 0; int n = 0;
            // A 9x9 grid (every 3rd pixel of the 26x26 patch), 81 samples.
            for (int yy = 0; yy < 26; yy += 3) for (int xx = 0; xx < 26; xx += 3)
            {
                var c = bmp.GetPixel(xx, yy);
                double v = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;   // luminance
                sum += v; sum2 += v * v; n++;
            }
            double mean = sum / n;
            // Variance is computed as E[v²] - mean²; a uniform patch gives about 0 and scores
            // highest.
            double var = sum2 / n - mean * mean;
            return -(var); // a flat backdrop is fine; busy, cluttered content scores low
        }
        catch { return -1e9; }   // can't sample (off-monitor etc.) → treat as worst
    }

    // A press that barely moves the window is a click: it starts a capture, or stops a running one.
    // Anything else was a drag: the orb stays where it was dropped.
    void Down(object sender, MouseButtonEventArgs e)
    {
        _badge?.CloseNow(); _badge = null;   // pressing the orb answers the hover chip
        // Without stopping the loop, the time spent in DragMove would be taken as one long frame;
        // StartRendering resets _lastT when it resumes.
        StopRendering();   // DragMove runs a nested message loop; our clock must not see the gap as one frame
        BobTT.X = BobTT.Y = 0;
        double left0 = Left, top0 = Top;
        try { DragMove(); } catch { }
        // A total move under 7 device-independent units in Left plus Top counts as a click, so a
        // small wobble during the press still captures.
        bool isClick = Math.Abs(Left - left0) + Math.Abs(Top - top0) < 7;
        if (isClick)
        {
            if (_busy) _main.StopOngoingCapture();   // mid-capture the orb is the stop button
            else _main.CaptureFromTab(); // a click starts the capture under the cursor
        }
        else
        {
            var r = Interop.GetWindowRectPx(Hwnd);
            // The dropped position becomes both the current position and the target, so the ease
            // does not pull the orb back to its old spot.
            _curX = _tgtX = r.Left; _curY = _tgtY = r.Top;
            _lastPlacedX = r.Left; _lastPlacedY = r.Top;   // already there, in pixels — don't wait a frame
        }
        StartRendering();   // resume regardless of how the gesture ended
    }

    // Hover shows a small chip near the orb (vault size and the treasure line); leaving dissolves it.
    // Not while busy: the orb is the stop button then.
    void Hover(object sender, MouseEventArgs e)
    {
        bool wasHover = _hover;
        _hover = true;
        if (_busy) return;   // mid-capture is already the signal; the chip would only compete with the clickable stop button
        // Repeated enter events while the chip is already up leave the current chip in place.
        if (wasHover && _badge != null) return;
        try
        {
            _badge?.CloseNow();
            _badge = OrbHoverBadge.ShowNear(Interop.GetWindowRectPx(Hwnd), Interop.MonitorBoundsFor(Hwnd), _main.VaultBlockCount(), _treasureLine);
            OrbWarpSound.PlayOncePerSession();   // once per session
        }
        catch (Exception ex) { Log.Write("OrbHoverBadge failed: " + ex.Message); }
    }

    void Unhover(object sender, MouseEventArgs e) { _hover = false; _badge?.Dissolve(); }

    /// <summary>The work area of this window's monitor in physical pixels, never just "primary".
    /// Falls back to the main window's home work area, then 1920x1080. Never returns empty.</summary>
    System.Drawing.Rectangle SafeWorkArea()
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                var wa = Interop.MonitorWorkAreaFor(hwnd);
                if (wa.Width > 100 && wa.Height > 100) return wa;
            }
        }
        catch { }
        try
        {
            // Second fallback: the main window's home work area, under the same size check; the
            // fixed 1920x1080 rectangle is the last resort.
            var wa = _main.HomeWorkAreaPx();
            if (wa.Width > 100 && wa.Height > 100) return wa;
        }
        catch { }
        return new System.Drawing.Rectangle(0, 0, 1920, 1080);
    }

    // Browsers and reading/writing apps, where the orb gets curious.
    static bool IsDiscoveryApp(string proc)
    {
        if (string.IsNullOrEmpty(proc)) return false;
        if (UrlGrabber.IsBrowser(proc)) return true;   // a browser counts as discovery
        proc = proc.ToLowerInvariant();
        foreach (var p in new[] { "acrord32", "acrobat", "foxit", "sumatrapdf", "winword", "powerpnt", "onenote", "obsidian", "notion", "notepad", "code", "kindle", "calibre" })
            if (proc.Contains(p)) return true;
        return false;
    }

    protected override void OnClosed(EventArgs e)
    {
        StopRendering();
        _brain.Stop();
        _badge?.CloseNow(); _badge = null;
        base.OnClosed(e);
    }
}
