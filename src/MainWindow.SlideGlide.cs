using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using Rect32 = System.Drawing.Rectangle;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// A still picture of the panel that glides on its own thread: a layered popup showing the
    /// picture (printed from the window, or rendered into <see cref="Bits"/>) moves so that its right
    /// edge runs from one x to another over the slide's time, frame by frame on the compositor's beat,
    /// whatever the UI thread is doing. "covered" fires once the picture is up over the real panel,
    /// "arrived" (on the UI thread) when the edge lands; the picture stays until Release or Cancel
    /// (or a short safety net) takes it down. Frame times and edges are kept for the slide meter.
    /// </summary>
    public sealed class SlideGlide
    {
        public readonly int W, H;
        /// <summary>The picture's premultiplied BGRA pixels, top-down, W×4 bytes a row.</summary>
        public readonly IntPtr Bits;
        public string PrintNote { get; private set; } = "";
        public int ThreadId { get; private set; }
        public readonly List<double> Times = new();
        public readonly List<int> Edges = new();
        /// <summary>The slide meter's costs: time inside UpdateLayeredWindow (total, calls, worst) and the glide thread's CPU time.</summary>
        public double UlwMs { get; private set; }
        public int UlwN { get; private set; }
        public double UlwMax { get; private set; }
        public double CpuMs { get; private set; }

        private readonly IntPtr _dc, _bmp, _old;
        private readonly ManualResetEventSlim _end = new();
        private volatile bool _cancel;
        private int _freed;
        private const int SafetyMs = 4000;

        public SlideGlide(int w, int h)
        {
            W = w; H = h;
            var bi = new BITMAPINFO { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            var screen = GetDC(IntPtr.Zero);
            _dc = CreateCompatibleDC(screen);
            ReleaseDC(IntPtr.Zero, screen);
            _bmp = CreateDIBSection(_dc, ref bi, 0, out var bits, IntPtr.Zero, 0);
            if (_dc == IntPtr.Zero || _bmp == IntPtr.Zero) { Free(); throw new InvalidOperationException("no picture memory"); }
            Bits = bits;
            _old = SelectObject(_dc, _bmp);
        }

        /// <summary>Prints the window into the picture. False (with <see cref="PrintNote"/>) when the
        /// print failed or came back dark.</summary>
        public bool PrintFrom(IntPtr hwnd)
        {
            if (!PrintWindow(hwnd, _dc, PW_RENDERFULLCONTENT)) { PrintNote = "PrintWindow refused"; return false; }
            GdiFlush();
            // A print leaves alpha unset: the picture is opaque.
            unsafe
            {
                byte* p = (byte*)Bits;
                for (long i = 3, n = (long)W * H * 4; i < n; i += 4) p[i] = 255;
            }
            int lit = Lit();
            if (lit <= 3) { PrintNote = $"{lit}/97 pixels lit"; return false; }
            PrintNote = "";
            return true;
        }

        /// <summary>How many of 97 pixels spread over the picture have any brightness.</summary>
        public int Lit()
        {
            int n = 0;
            unsafe
            {
                byte* p = (byte*)Bits;
                for (int i = 0; i < 97; i++)
                {
                    int x = (int)((i * 0.618034 % 1.0) * (W - 1)), y = (int)((i + 0.5) / 97.0 * (H - 1));
                    byte* px = p + ((long)y * W + x) * 4;
                    if (px[0] > 24 || px[1] > 24 || px[2] > 24) n++;
                }
            }
            return n;
        }

        /// <summary>Glides the picture over <paramref name="rect"/>'s row: its right edge from
        /// <paramref name="fromEdge"/> to <paramref name="toEdge"/> (pixels from rect's left) in
        /// <paramref name="ms"/>, through <paramref name="ease"/> (linear when null).</summary>
        public void Start(IntPtr below, Rect32 rect, double fromEdge, double toEdge, double ms,
            Func<double, double>? ease, Action? covered, Action arrived)
        {
            var ui = Dispatcher.CurrentDispatcher;
            var th = new Thread(() => Run(rect, fromEdge, toEdge, ms, ease ?? (t => t), covered, () => ui.BeginInvoke(arrived)))
            { IsBackground = true, Name = "ZalveMex glide", Priority = ThreadPriority.AboveNormal };
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        /// <summary>Takes the picture down now, wherever it is.</summary>
        public void Cancel() { _cancel = true; _end.Set(); }

        /// <summary>The landing is done: the picture may go.</summary>
        public void Release() => _end.Set();

        /// <summary>Frees a picture that never glided.</summary>
        public void Discard() => Free();

        private void Run(Rect32 rect, double from, double to, double ms, Func<double, double> ease, Action? covered, Action arrived)
        {
            IntPtr hwnd = IntPtr.Zero;
            try
            {
                try { SetThreadDpiAwarenessContext(new IntPtr(-4)); } catch { }
                ThreadId = (int)GetCurrentThreadId();
                hwnd = CreateWindowEx(WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT, "Static", "ZalveMex glide",
                    WS_POPUP, rect.X, rect.Y, W, H, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (hwnd == IntPtr.Zero) throw new InvalidOperationException("glide window: " + Marshal.GetLastWin32Error());
                Interop.KeepTopmost(hwnd);
                var sw = Stopwatch.StartNew();
                bool first = true;
                while (!_cancel)
                {
                    double f = ms <= 0 ? 1 : Math.Min(1, sw.Elapsed.TotalMilliseconds / ms);
                    int edge = (int)Math.Round(from + (to - from) * ease(f));
                    Show(hwnd, rect.X + edge - W, rect.Y);
                    lock (Times) { Times.Add(sw.Elapsed.TotalMilliseconds); Edges.Add(edge); }
                    if (first) { first = false; ShowWindow(hwnd, SW_SHOWNOACTIVATE); covered?.Invoke(); }
                    Pump();
                    if (f >= 1) break;
                    if (DwmFlush() != 0) Thread.Sleep(8);
                }
                if (!_cancel) arrived();
                // Hold the picture until the landing lets it go (or the safety net).
                var hold = Stopwatch.StartNew();
                while (!_end.Wait(15) && hold.ElapsedMilliseconds < SafetyMs) Pump();
                DwmFlush();
            }
            catch (Exception ex) { Log.Write("[glide] " + ex.Message); }
            finally
            {
                if (GetThreadTimes(GetCurrentThread(), out _, out _, out long kernel, out long user)) CpuMs = (kernel + user) / 10_000.0;
                if (hwnd != IntPtr.Zero) DestroyWindow(hwnd);
                Free();
            }
        }

        private void Show(IntPtr hwnd, int x, int y)
        {
            var blend = new BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
            var dst = new POINT { X = x, Y = y };
            var size = new SIZE { cx = W, cy = H };
            var zero = new POINT();
            long t0 = Stopwatch.GetTimestamp();
            UpdateLayeredWindow(hwnd, IntPtr.Zero, ref dst, ref size, _dc, ref zero, 0, ref blend, ULW_ALPHA);
            double took = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
            UlwMs += took; UlwN++; UlwMax = Math.Max(UlwMax, took);
        }

        private void Free()
        {
            if (Interlocked.Exchange(ref _freed, 1) == 1) return;
            if (_dc != IntPtr.Zero) { if (_old != IntPtr.Zero) SelectObject(_dc, _old); DeleteDC(_dc); }
            if (_bmp != IntPtr.Zero) DeleteObject(_bmp);
        }

        private static void Pump()
        {
            while (PeekMessage(out var m, IntPtr.Zero, 0, 0, 1)) { TranslateMessage(ref m); DispatchMessage(ref m); }
        }

        private const int WS_EX_LAYERED = 0x80000, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x8000000, WS_EX_TRANSPARENT = 0x20;
        private const uint WS_POPUP = 0x80000000;
        private const int SW_SHOWNOACTIVATE = 4, ULW_ALPHA = 2;
        private const uint PW_RENDERFULLCONTENT = 2;

        [StructLayout(LayoutKind.Sequential)] private struct BITMAPINFO { public int biSize, biWidth, biHeight; public short biPlanes, biBitCount; public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant, bmiColors; }
        [StructLayout(LayoutKind.Sequential)] private struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct SIZE { public int cx, cy; }
        [StructLayout(LayoutKind.Sequential)] private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int ptX, ptY; }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(int exStyle, string cls, string name, uint style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
        [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr h, IntPtr dc, uint flags);
        [DllImport("kernel32.dll")]
        private static extern bool GetThreadTimes(IntPtr thread, out long created, out long exited, out long kernel, out long user);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dcDst, ref POINT dst, ref SIZE size, IntPtr dcSrc, ref POINT src, int key, ref BLENDFUNCTION blend, int flags);
        [DllImport("user32.dll")] private static extern bool PeekMessage(out MSG m, IntPtr h, uint min, uint max, uint remove);
        [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG m);
        [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref MSG m);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr ctx);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFO bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool GdiFlush();
        [DllImport("dwmapi.dll")] private static extern int DwmFlush();
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    }
}
