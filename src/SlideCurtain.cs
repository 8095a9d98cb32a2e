/*
 * Shows a full-screen layered popup over one monitor rectangle on its own STA thread. It fades a
 * rendered picture in, holds it until asked to lower or until a time limit passes, then fades it
 * out or removes it at once. Raise copies the caller's ask into volatile fields and starts Run,
 * which gets pixels from GetPicture, a small static cache shared with Prewarm, copies them into a
 * GDI DIB section and hands that to UpdateLayeredWindow. Reseat and Lower only write fields or set
 * an event from other threads; the painter thread polls them between frames, so every window call
 * stays on the thread that created the window. Draw renders the picture with WPF drawing objects,
 * and the rest declares the Win32 functions, structs and single window class used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;
using Rectangle = System.Drawing.Rectangle;

namespace Recall;

/// <summary>
///  A layered, click-through window of its own thread that fades a drawn
///  picture (logo, wordmark and tagline) in over one screen and out again.
/// </summary>
internal sealed class SlideCurtain
{
    /// <summary>
    ///  The logo, decoded once per process.
    /// </summary>
    private static BitmapSource? _mark;

    /// <summary>
    ///  The cached picture for this size, if one was built.
    /// </summary>
    private static SlideCurtain.Pic? Cached(int w, int h)
    {
        // Monitor locks are reentrant, so GetPicture can call this while already holding _picGate.
        // Matching is on exact pixel size, so a 1920×1080 ask never reuses a 1920×1200 picture.
        lock (_picGate)
            return _pics.FirstOrDefault(p => p.W == w && p.H == h);
    }

    /// <summary>
    /// Both durations are in milliseconds and set the length of the eased alpha ramps in Run;
    /// changing them does not change the frame pacing.
    /// </summary>
    private const double FadeInMs = 170;
    private const double FadeOutMs = 140;
    /// <summary>
    ///  Past this the curtain lowers itself, should no Lower come.
    /// </summary>
    private const double MaxLifeMs = 6000;

    /// <summary>
    /// EnsureClass registers this name and CreateWindowEx asks for it, so the two must stay equal.
    /// </summary>
    private const string ClassName = "ZalveMexSlideCurtain";
    /// <summary>
    /// Win32 style and SetWindowPos flag values, passed straight to the native calls and combined
    /// with |; WS_POPUP needs unchecked because its high bit does not fit a positive int.
    /// </summary>
    private const int WS_POPUP = unchecked((int)0x80000000);
    private const int WS_EX_LAYERED = 0x80000;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x8000000;
    private const int ULW_ALPHA = 2;
    private const uint SWP_NOSIZE = 0x1;
    private const uint SWP_NOMOVE = 0x2;
    private const uint SWP_NOZORDER = 0x4;
    private const uint SWP_NOACTIVATE = 0x10;
    private const uint SWP_SHOWWINDOW = 0x40;
    private const uint SWP_ASYNCWINDOWPOS = 0x4000;

    /// <summary>
    /// The monitor rectangle in physical pixels the curtain covers, fixed by Raise through the init
    /// accessor.
    /// </summary>
    public Rectangle Screen { get; private init; }
    /// <summary>
    /// Set by Lower; both of Run's wait loops end once it is set, and Alive treats it as lowering
    /// already asked for.
    /// </summary>
    private readonly ManualResetEventSlim _close = new(false);
    /// <summary>
    /// Read once by Run after the hold loop: true fades out over FadeOutMs, false waits two
    /// compositor frames and destroys the window at once. The safety net also sets it to true.
    /// </summary>
    private volatile bool _fadeOut;
    /// <summary>
    /// Set in Run's finally block, so it turns true even when Run fails before any window exists.
    /// </summary>
    private volatile bool _done;
    private Thread? _thread;
    /// <summary>
    /// The window the curtain orders itself against; zero means none. Only Place reads it, on the
    /// painter thread.
    /// </summary>
    private volatile IntPtr _below;

    /// <summary>
    ///  Written by the caller, read by the painter thread, like the other two.
    /// </summary>
    private volatile bool _topmost;

    /// <summary>
    ///  The WndProc delegate and the class registration are process-global, taken
    ///  once, owned by no instance: nothing disposes them.
    /// </summary>
    private static WndProcFn? _proc;
    /// <summary>
    /// Guarded by _gate; once true, EnsureClass returns without doing anything.
    /// </summary>
    private static bool _registered;
    private static readonly object _gate = new();

    /// <summary>
    /// False once Lower was called or the painter thread finished, including when Run threw early.
    /// </summary>
    public bool Alive => !_close.IsSet && !_done;

    /// <summary>
    /// Returns at once; the window appears later on the new thread. The fields are written before
    /// Start, so Run sees them, and photograph selects the topmost style at creation as well as the
    /// topmost branch of Place.
    /// </summary>
    public static SlideCurtain Raise(IntPtr below, Rectangle screenPx, bool photograph = false)
    {
        var c = new SlideCurtain { Screen = screenPx };
        c._below = below;
        c._topmost = photograph;
        // A background thread never keeps the process alive; STA is needed because Draw creates
        // WPF objects on this thread.
        c._thread = new Thread(() => c.Run(screenPx)) { IsBackground = true, Name = "ZalveMex curtain", Priority = ThreadPriority.AboveNormal };
        c._thread.SetApartmentState(ApartmentState.STA);
        c._thread.Start();
        return c;
    }

    /// <summary>
    ///  Bumped by the caller; the painter re-seats the panel between frames.
    /// </summary>
    private int _placeAsk;
    /// <summary>
    /// The fields are written before the counter is bumped, and Moved in Run compares the counter
    /// with the last value it placed for, so several quick calls collapse into one Place with the
    /// latest values.
    /// </summary>
    public void Reseat(IntPtr below, bool photograph) { _below = below; _topmost = photograph; Interlocked.Increment(ref _placeAsk); }

    public void Lower(bool fade)
    {
        // _fadeOut is written before _close is set, and Run reads _fadeOut only after seeing
        // _close set, so the painter gets this call's choice.
        _fadeOut = fade;
        _close.Set();
    }

    /// <summary>
    ///  Sits the curtain where the ask says it belongs, on the thread that owns
    ///  the window: topmost with the window below ordered over it, or just
    ///  beneath the window below. Re-called as the ask moves so an already-up
    ///  curtain re-seats in place.
    /// </summary>
    private void Place(IntPtr hwnd)
    {
        // Reads the extended style of any window handle, including one owned by another thread.
        static bool Topmost(IntPtr w) => (GetWindowLong(w, GWL_EXSTYLE) & WS_EX_TOPMOST) != 0;
        // Each volatile field is read once here so the rest of the call does not see it change
        // midway if Reseat runs meanwhile.
        var below = _below;
        var top = _topmost;
        if (top)
        {
            // Skipped when the curtain already carries the topmost style; a refusal is only logged
            // and placement carries on.
            if (!Topmost(hwnd) && !SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE))
                Log.Write($"[curtain] topmost refused: {Marshal.GetLastWin32Error()}");
            // The pull tab itself is Topmost, so it has to be ordered over the
            // curtain.
            if (below != IntPtr.Zero)
                SetWindowPos(below, HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_ASYNCWINDOWPOS);
            // SWP_NOZORDER here makes this call only show the window, keeping the order set just
            // above.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }
        else
        {
            // The curtain leaves the topmost band only when there is no window below or that
            // window is not topmost; otherwise its style is left alone and only the ordering after
            // that window is applied.
            if (below == IntPtr.Zero || !Topmost(below))
                SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
            // Inserting after below puts the curtain directly beneath that window in the z-order.
            if (below != IntPtr.Zero)
                SetWindowPos(hwnd, below, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }
        // Styles are read back after placing, so the log shows the outcome rather than the ask.
        Log.Write($"[curtain] sits {(top ? "under the pull tab, over every app" : "under the panel")} (topmost={Topmost(hwnd)}, below topmost={below != IntPtr.Zero && Topmost(below)})");
    }

    /// <summary>
    /// Every handle the thread creates lives in these locals, zero meaning not made, so the finally
    /// block can release exactly what exists when a step fails.
    /// </summary>
    private void Run(Rectangle scr)
    {
        var hwnd = IntPtr.Zero; var hb = IntPtr.Zero; var bmp = IntPtr.Zero; var old = IntPtr.Zero;
        // Counts from thread start; the up-log reports it, the safety net checks it and Moved
        // restarts it.
        var life = Stopwatch.StartNew();
        try
        {
            // Per Monitor v2, on this thread only.
            try { SetThreadDpiAwarenessContext(new IntPtr(-4)); } catch { }
            // Checked before the picture is asked for, so the log can tell a
            // ready picture from a drawn one.
            var fromCache = Cached(scr.Width, scr.Height) != null;
            // May draw the picture on this thread, which takes time; a Lower arriving meanwhile is
            // caught on the next line and nothing is shown.
            var pic = GetPicture(scr.Width, scr.Height);
            // Returning here still runs finally, which marks the curtain done and shuts down any
            // WPF dispatcher Draw made.
            if (_close.IsSet) return;

            // A negative height makes the DIB top-down, matching the row order CopyPixels
            // produced; 32 bits per pixel matches the four bytes per pixel of the buffer, and 40
            // is the size of the header fields before bmiColors.
            var bi = new BITMAPINFO { biSize = 40, biWidth = pic.W, biHeight = -pic.H, biPlanes = 1, biBitCount = 32 };
            // The memory DC is made compatible with the screen and the screen DC is given back
            // right away.
            var scr0 = GetDC(IntPtr.Zero);
            hb = CreateCompatibleDC(scr0);
            ReleaseDC(IntPtr.Zero, scr0);
            // bits receives a pointer to the DIB's own pixel memory, which stays selected into hb
            // until cleanup.
            bmp = CreateDIBSection(hb, ref bi, 0, out var bits, IntPtr.Zero, 0);
            if (hb == IntPtr.Zero || bmp == IntPtr.Zero) throw new InvalidOperationException("no picture memory");
            old = SelectObject(hb, bmp);
            // Copies W×H×4 bytes; for 1920×1080 that is 8,294,400 bytes.
            Marshal.Copy(pic.Bgra, 0, bits, pic.Bgra.Length);
            // Pending GDI work is flushed before the DIB is handed to UpdateLayeredWindow.
            GdiFlush();

            EnsureClass();
            // Topmost from the first frame when the caller asked for it.
            hwnd = CreateWindowEx(WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | (_topmost ? WS_EX_TOPMOST : 0), ClassName, "ZalveMex curtain",
                WS_POPUP, scr.Left, scr.Top, scr.Width, scr.Height, IntPtr.Zero, IntPtr.Zero, GetModuleHandle(null), IntPtr.Zero);
            // Throwing reaches the catch, which logs, and then finally, which frees the DC and
            // bitmap already made.
            if (hwnd == IntPtr.Zero) throw new InvalidOperationException("curtain window: " + Marshal.GetLastWin32Error());

            // The picture goes up fully transparent; the fade raises it.
            var blend = new BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = 0 };
            // The window sits at the monitor's top-left in screen pixels, sized to the picture,
            // with the source read from the DC's origin.
            var dst = new POINT { X = scr.Left, Y = scr.Top };
            var size = new SIZE { cx = pic.W, cy = pic.H };
            var zero = new POINT();
            UpdateLayeredWindow(hwnd, IntPtr.Zero, ref dst, ref size, hb, ref zero, 0, ref blend, ULW_ALPHA);

            // Last, so an ask that has moved on lands after this and wins.
            var placed = Volatile.Read(ref _placeAsk);
            // Calls Place only when the counter has moved since the last placement, so a steady
            // curtain makes no SetWindowPos calls per frame.
            void Moved()
            {
                var asked = Volatile.Read(ref _placeAsk);
                if (asked == placed) return;
                placed = asked;
                Place(hwnd);
                // A re-seat restarts the safety-net clock.
                life.Restart();
            }
            // placed was read before this call, so a Reseat landing during it still differs from
            // placed and is applied at the next Moved.
            Place(hwnd);
            Log.Write($"[curtain] up {life.Elapsed.TotalMilliseconds:0}ms after the ask ({(fromCache ? "picture ready" : $"picture drawn {pic.DrawMs:0}ms")}) · {pic.W}×{pic.H}");

            // The last alpha sent. The fade-out starts from it, so a curtain lowered mid-fade-in
            // falls from where it got, not from full.
            byte shown = 0;
            // Times only the fades, apart from life, which Moved restarts.
            var life2 = Stopwatch.StartNew();
            while (!_close.IsSet)
            {
                // Fade in over FadeInMs, easing out.
                var f = Math.Min(1, life2.Elapsed.TotalMilliseconds / FadeInMs);
                // Ease-out: f = 0.5 gives 255 × (1 − 0.25) ≈ 191, so most of the rise comes early;
                // f = 1 gives 255.
                var a = (byte)Math.Round(255 * (1 - (1 - f) * (1 - f)));
                // The window is only updated when the rounded alpha actually changed.
                if (a != shown) { shown = a; SetAlpha(hwnd, a); }
                Moved();
                Pump();
                // The break comes after the final alpha was sent, so without a Lower the curtain
                // always reaches 255.
                if (f >= 1) break;
                Frame();
            }
            // Holds at full alpha, waking every 15 ms to re-seat and pump; a Lower ends the wait
            // at once and skips this loop entirely if it came during the fade-in.
            while (!_close.Wait(15))
            {
                Moved();
                Pump();
                // life counts from thread start or the last re-seat, so each Reseat grants another
                // MaxLifeMs.
                if (life.Elapsed.TotalMilliseconds > MaxLifeMs)
                {
                    Log.Write("[curtain] lowered by its own safety net");
                    _fadeOut = true;
                    break;
                }
            }
            // Lower(false) skips the fade; the safety net always fades.
            if (_fadeOut)
            {
                // With shown = 191 and f = 0.5 the alpha is 191 × 0.25 ≈ 48; squaring makes the
                // fall fastest at the start.
                var from = shown;
                life2.Restart();
                while (true)
                {
                    var f = Math.Min(1, life2.Elapsed.TotalMilliseconds / FadeOutMs);
                    SetAlpha(hwnd, (byte)Math.Round(from * (1 - f) * (1 - f)));
                    Pump();
                    if (f >= 1) break;
                    Frame();
                }
            }
            else
            {
                // Without a fade, wait out two compositor frames before the
                // window goes.
                DwmFlush();
                DwmFlush();
            }
        }
        catch (Exception e) { Log.Write("[curtain] " + e.Message); }
        finally
        {
            // Set first, so Alive turns false before the window is destroyed.
            _done = true;
            if (hwnd != IntPtr.Zero) DestroyWindow(hwnd);
            // The original bitmap is selected back before the DC is deleted, and only then is the
            // DIB deleted, since a bitmap still selected into a DC cannot be deleted.
            if (hb != IntPtr.Zero) { if (old != IntPtr.Zero) SelectObject(hb, old); DeleteDC(hb); }
            if (bmp != IntPtr.Zero) DeleteObject(bmp);
            // Shuts down a dispatcher that WPF objects may have created on this thread.
            EndWpf();
        }
    }

    private static void SetAlpha(IntPtr hwnd, byte a)
    {
        var blend = new BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = a };
        // With no position, size or source, the call changes only the constant alpha and keeps the
        // pixels given at creation.
        UpdateLayeredWindowAlpha(hwnd, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref blend, ULW_ALPHA);
    }

    /// <summary>
    ///  Waits for the next compositor frame, or sleeps briefly when that wait
    ///  failed or came back at once.
    /// </summary>
    private static void Frame()
    {
        var t0 = Stopwatch.GetTimestamp();
        // DwmFlush returns nonzero on failure, and a return under 2 ms means it did not block;
        // either way the sleep keeps the fade loops from spinning.
        if (DwmFlush() != 0 || Stopwatch.GetElapsedTime(t0).TotalMilliseconds < 2)
            Thread.Sleep(8);
    }

    private static void Pump()
    {
        // Removes and dispatches every queued message for this thread without blocking, so the
        // fade and hold loops keep their pace while WndProc still gets its messages.
        while (PeekMessage(out var m, IntPtr.Zero, 0, 0, 1))
        {
            TranslateMessage(ref m);
            DispatchMessage(ref m);
        }
    }

    /// <summary>
    ///  Shuts down this thread's WPF dispatcher, if one was made.
    /// </summary>
    private static void EndWpf()
    {
        // Any failure is ignored so the callers' finally blocks always complete.
        try { Dispatcher.FromThread(Thread.CurrentThread)?.InvokeShutdown(); } catch { }
    }

    /// <summary>
    ///  Builds the picture for a size ahead of time on a background thread.
    /// </summary>
    public static void Prewarm(int w, int h)
    {
        // Sizes under 200 px on either side and sizes already cached are skipped. A prewarm racing
        // a Raise for the same size can still draw it twice; GetPicture then keeps one copy.
        if (w < 200 || h < 200 || Cached(w, h) != null) return;
        var th = new Thread(() =>
        {
            try { GetPicture(w, h); }
            catch (Exception e) { Log.Write("[curtain] prewarm: " + e.Message); }
            finally { EndWpf(); }
        })
        { IsBackground = true, Name = "ZalveMex curtain prewarm", Priority = ThreadPriority.BelowNormal };
        // STA because Draw creates WPF visuals on this thread.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
    }

    /// <summary>
    /// Returns the cached picture for a size or draws it; at most three sizes
    /// are kept.
    /// </summary>
    private static SlideCurtain.Pic GetPicture(int w, int h)
    {
        // The lock is released before drawing, so cache hits and other sizes are not held up by a
        // slow draw.
        lock (_picGate)
        {
            var p = Cached(w, h);
            if (p != null) return p;
        }

        var sw = Stopwatch.StartNew();
        var rt = Draw(w, h);
        // Four bytes per pixel with a stride of w × 4, rows top-down.
        var bgra = new byte[w * h * 4];
        rt.CopyPixels(bgra, w * 4, 0);
        var built = new Pic(w, h, bgra, sw.Elapsed.TotalMilliseconds);
        lock (_picGate)
        {
            // Drops a copy another thread may have added for the same size while this one was
            // drawing.
            _pics.RemoveAll(p => p.W == w && p.H == h);
            // New entries go to the end and a hit never moves one, so removing index 0 evicts the
            // oldest-added size.
            _pics.Add(built);
            while (_pics.Count > 3) _pics.RemoveAt(0);
        }
        return built;
    }

    /// <summary>
    /// Bgra holds premultiplied pixels from the Pbgra32 render; DrawMs is only logged.
    /// </summary>
    private sealed record Pic(int W, int H, byte[] Bgra, double DrawMs);
    private static readonly object _picGate = new();
    private static readonly List<Pic> _pics = [];

    /// <summary>
    /// Parses a color string; a string the converter cannot read throws.
    /// </summary>
    private static Color Hex(string h) => (Color)ColorConverter.ConvertFromString(h);

    /// <summary>
    /// Text is laid out with invariant culture at one pixel per DIP, matching the 96 DPI render
    /// target.
    /// </summary>
    private static FormattedText Text(string s, double size, string font, FontWeight weight, Brush fill) =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(font), FontStyles.Normal, weight, FontStretches.Normal),
            size, fill, 1);

    /// <summary>
    ///  A frozen top-to-bottom gradient.
    /// </summary>
    private static Brush Down(string top, string bottom)
    {
        // An angle of 90 degrees runs the gradient from top to bottom.
        var b = new LinearGradientBrush(Hex(top), Hex(bottom), 90);
        // Frozen brushes can be used from any thread and need no change tracking.
        b.Freeze();
        return b;
    }

    private static BitmapSource? LoadMark()
    {
        // _mark is read and written without a lock, so two threads may each decode once; the later
        // write wins and both results are usable.
        if (_mark != null) return _mark;
        try
        {
            // The pack URI works on any thread once the app's resource manager is
            // up.
            var res = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/zalvemex-1024.png"));
            // A missing resource yields null and nothing is cached, so a later call tries again.
            if (res == null) return null;
            using var s = res.Stream;
            // OnLoad reads the whole image before the using closes the stream.
            var f = BitmapFrame.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            f.Freeze();
            _mark = f;
            return f;
        }
        catch (Exception e) { Log.Write("[curtain] mark: " + e.Message); }
        return null;
    }

    /// <summary>
    /// Renders into a frozen W×H bitmap at 96 DPI, so one DIP is one pixel and every size below is
    /// in pixels.
    /// </summary>
    public static RenderTargetBitmap Draw(int W, int H)
    {
        var v = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(v, BitmapScalingMode.HighQuality);
        using (var dc = v.RenderOpen())
        {
            // The ground, an ellipse centred just above middle and fading
            // out inside the box.
            var bg = new RadialGradientBrush
            {
                Center = new Point(.5, .47), GradientOrigin = new Point(.5, .47),
                RadiusX = .62, RadiusY = .85
            };
            // Three stops from the centre out; past the ellipse the last stop's black fills the
            // rest, so corners stay black.
            bg.GradientStops.Add(new GradientStop(Hex("#16213A"), 0));
            bg.GradientStops.Add(new GradientStop(Hex("#0A1020"), .45));
            bg.GradientStops.Add(new GradientStop(Hex("#000000"), 1));
            dc.DrawRectangle(bg, null, new Rect(0, 0, W, H));

            // Scaled so the mark and logotype fit within 80% of the width.
            var mark = Math.Round(H * .30);
            {
                // Sizes the row at 30% of the height, then measures the width it would give: mark
                // square, gap, first word and second word.
                var mk = Math.Round(mark * .74);
                var extent = mark + Math.Round(mark * .16) + Text("Link", mk, "Segoe UI Black", FontWeights.Black, Brushes.White).WidthIncludingTrailingWhitespace + Text("Lore", mk, "Segoe UI Black", FontWeights.Black, Brushes.White).Width;
                // Text width grows with font size, so shrinking mark by the overshoot ratio brings
                // the row to about 80%; H = 1080 gives mark = 324, and an extent of 2000 on W =
                // 1920 gives floor(324 × 1536 / 2000) = 248.
                if (extent > W * .8) mark = Math.Floor(mark * W * .8 / extent);
            }
            // Font size, gap and tagline size all follow the final mark, so the whole layout
            // scales together.
            var fs = Math.Round(mark * .74);
            var work = Text("Link", fs, "Segoe UI Black", FontWeights.Black, Down("#86B4F7", "#2F67D2"));
            var hear = Text("Lore", fs, "Segoe UI Black", FontWeights.Black, Down("#F7A070", "#D9582A"));
            var gap = Math.Round(mark * .16);
            // The first word's trailing whitespace is counted so the second word starts right
            // after it.
            var wIn = work.WidthIncludingTrailingWhitespace;
            // W2 is the logo row's width and H2 the block's height from the mark's top to the
            // tagline's bottom; both centre the block in W×H.
            var W2 = mark + gap + wIn + hear.Width;
            var tag = Math.Round(mark * .09);
            var H2 = mark + Math.Round(mark * .25) + tag;
            var x0 = Math.Round((W - W2) / 2);
            var y0 = Math.Round((H - H2) / 2);

            var logo = LoadMark();
            if (logo != null)
            {
                // The image is drawn 1024 × s wide at an offset of 60 × s up and left, with s =
                // mark / 903, so the part spanning 60 to 963 of its 1024 units lands exactly on
                // the mark square at (x0, y0).
                var s = mark / 903.0;
                dc.DrawImage(logo, new Rect(x0 - 60 * s, y0 - 60 * s, 1024 * s, 1024 * s));
            }

            // One cap height across both words, centred on the mark.
            var capH = fs * .715;
            // Baseline − capH is the distance from the text top to the cap tops, so this puts the
            // middle of the caps on the mark's vertical centre.
            var wy = Math.Round(y0 + mark / 2 - (work.Baseline - capH) - capH / 2);
            var wx = x0 + mark + gap;
            var shadow = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
            shadow.Freeze();
            // The shadow offset is 3.5% of the font size, at least 2 px; fs = 240 gives 8.
            var so = Math.Max(2, Math.Round(fs * .035));
            // Shadows are drawn first so the gradient words paint over them.
            dc.DrawText(Text("Link", fs, "Segoe UI Black", FontWeights.Black, shadow), new Point(wx + so, wy + so));
            dc.DrawText(Text("Lore", fs, "Segoe UI Black", FontWeights.Black, shadow), new Point(wx + wIn + so, wy + so));
            dc.DrawText(work, new Point(wx, wy));
            dc.DrawText(hear, new Point(wx + wIn, wy));

            // Rule and tagline: grey lead-in, gradient emphasis.
            var cy = y0 + mark + Math.Round(mark * .117);
            // The gradient runs across the rule's own box, transparent at both ends.
            var rule = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            rule.GradientStops.Add(new GradientStop(Color.FromArgb(0, 45, 108, 223), 0));
            rule.GradientStops.Add(new GradientStop(Hex("#2D6CDF"), .25));
            rule.GradientStops.Add(new GradientStop(Hex("#8B5CF6"), .5));
            rule.GradientStops.Add(new GradientStop(Hex("#E1662B"), .75));
            rule.GradientStops.Add(new GradientStop(Color.FromArgb(0, 225, 102, 43), 1));
            // The rule spans 62% of the logo row's width, centred on the picture, and is at least
            // 2 px tall.
            var gw = Math.Round(W2 * .62);
            dc.DrawRectangle(rule, null, new Rect(Math.Round((W - gw) / 2), cy, gw, Math.Max(2, Math.Round(mark * .01))));
            // A uniform letter-spacing, via one FormattedText per glyph: WPF
            // FormattedText has no letter spacing property.
            var track = tag * .32;
            var ty2 = cy + Math.Round(mark * .10);
            // Each character is measured alone and followed by track, so the total includes one
            // track after the last character.
            double TrackedWidth(string str, FontWeight wt) => str.Sum(ch => Text(ch.ToString(), tag, "Segoe UI", wt, Brushes.White).WidthIncludingTrailingWhitespace + track);
            void DrawTracked(string str, double startX, Brush fill, FontWeight wt)
            {
                var run = startX;
                foreach (var ch in str)
                {
                    var g = Text(ch.ToString(), tag, "Segoe UI", wt, fill);
                    dc.DrawText(g, new Point(run, ty2));
                    run += g.WidthIncludingTrailingWhitespace + track;
                }
            }
            var aw = TrackedWidth("YOUR COMPUTER'S  ", FontWeights.SemiBold);
            var bw = TrackedWidth("PHOTOGRAPHIC MEMORY", FontWeights.Bold);
            // Both runs are centred as one line; the second run's trailing track is taken off,
            // while the first run's becomes the gap before the second.
            var ax = Math.Round((W - (aw + bw - track)) / 2);
            var grey = new SolidColorBrush(Hex("#8E97A6"));
            grey.Freeze();
            DrawTracked("YOUR COMPUTER'S  ", ax, grey, FontWeights.SemiBold);
            // Absolute mapping spans the gradient over exactly the second run's x range, so the
            // colors run across the phrase rather than restarting in each glyph's box.
            var accent = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(ax + aw, 0), EndPoint = new Point(ax + aw + bw, 0) };
            accent.GradientStops.Add(new GradientStop(Hex("#5B95F0"), 0));
            accent.GradientStops.Add(new GradientStop(Hex("#A77BF3"), .5));
            accent.GradientStops.Add(new GradientStop(Hex("#EE7A40"), 1));
            accent.Freeze();
            DrawTracked("PHOTOGRAPHIC MEMORY", ax + aw, accent, FontWeights.Bold);
        }
        // Pbgra32 yields premultiplied BGRA bytes, the layout Run copies into the DIB.
        var rt = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        rt.Render(v);
        rt.Freeze();
        return rt;
    }

    /// <summary>
    /// SetLastError is set on the imports whose failures are read through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int exStyle, string cls, string name, int style,
        int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint h, uint msg, nint w, nint l);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint h);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint h, int idx);
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOPMOST = 0x8;
    private static readonly nint HWND_TOPMOST = new(-1);
    private static readonly nint HWND_NOTOPMOST = new(-2);

    [DllImport("user32.dll")]
    private static extern nint LoadCursor(nint inst, int id);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(nint hwnd, nint hdcDst, ref POINT dst, ref SIZE size,
        nint hdcSrc, ref POINT src, int key, ref BLENDFUNCTION blend, int flags);

    /// <summary>
    /// A second binding to the same export with pointer-sized arguments, so zero can be passed for
    /// position, size and source.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", SetLastError = true)]
    private static extern bool UpdateLayeredWindowAlpha(nint hwnd, nint hdcDst, nint dst, nint size,
        nint hdcSrc, nint src, int key, ref BLENDFUNCTION blend, int flags);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG m, nint h, uint min, uint max, uint remove);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG m);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG m);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref BITMAPINFO bmi, uint usage,
        out nint bits, nint sec, uint off);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern bool GdiFlush();

    [DllImport("dwmapi.dll")]
    private static extern int DwmFlush();

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint ctx);

    /// <summary>
    /// The window procedure's signature; EnsureClass turns a delegate of it into a native function
    /// pointer.
    /// </summary>
    private delegate nint WndProcFn(nint h, uint msg, nint w, nint l);

    /// <summary>
    /// Header fields followed by one color slot; Run sets biSize to 40, which excludes that slot,
    /// and leaves biCompression at zero.
    /// </summary>
    private struct BITMAPINFO
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
        public int bmiColors;
    }

    /// <summary>
    /// Packed to four bytes, one per field, as the native call reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    /// <summary>
    /// Field order follows the native message record so PeekMessage can fill it in place.
    /// </summary>
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }

    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    /// <summary>
    /// Unicode charset marshals both strings as UTF-16 pointers for the wide registration call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    ///  Registered once per process, by the first curtain's thread; the class
    ///  holds a pointer to one static delegate, held alive in _proc for the life
    ///  of the process rather than by any instance.
    /// </summary>
    private static void EnsureClass()
    {
        // Serialises first-time registration across curtain threads.
        lock (_gate)
        {
            if (_registered) return;
            _proc = WndProc;   // kept alive for the life of the process
            var wc = new WNDCLASSEX
            {
                cbSize = Marshal.SizeOf<WNDCLASSEX>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
                hInstance = GetModuleHandle(null),
                lpszClassName = ClassName,
                hCursor = LoadCursor(IntPtr.Zero, 32512)
            };
            // ERROR_CLASS_ALREADY_EXISTS is not a reason to lose the curtain.
            if (RegisterClassEx(ref wc) == 0 && Marshal.GetLastWin32Error() != 1410)
                throw new InvalidOperationException("curtain class: " + Marshal.GetLastWin32Error());
            // Also set when the class already existed, so later curtains skip registration.
            _registered = true;
        }
    }

    /// <summary>
    /// Two message numbers get fixed answers; every other message takes the default handling.
    /// </summary>
    private static nint WndProc(nint h, uint msg, nint w, nint l) =>
        msg == 0x0021 ? (nint)3 : msg == 0x0084 ? 1 : DefWindowProc(h, msg, w, l);
}
