using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Recall.Native;

/// <summary>
/// The user32 / dwmapi / gdi32 / kernel32 calls the app makes on other windows and on the screen.
/// All coordinates are physical screen pixels (the app is per-monitor DPI aware).
/// </summary>
public static class Interop
{
    // ── window position and size ──────────────────────────────────────────────

    public static Rectangle GetWindowRectPx(nint hwnd)
        => GetWindowRect(hwnd, out var r) ? r.ToRectangle() : Rectangle.Empty;

    public static Rectangle GetWindowRectPx(System.Windows.Window w)
        => GetWindowRectPx(new System.Windows.Interop.WindowInteropHelper(w).Handle);

    /// <summary>The visible frame (DWM extended frame bounds, without the drop shadow).</summary>
    public static Rectangle GetRect(nint hwnd)
        => DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) == 0
            ? r.ToRectangle() : GetWindowRectPx(hwnd);

    public static void MoveWindowPx(nint hwnd, int x, int y)
        => SetWindowPos(hwnd, 0, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);

    public static void SetWindowBoundsPx(nint hwnd, Rectangle r)
        => SetWindowPos(hwnd, 0, r.X, r.Y, r.Width, r.Height, SWP_NOZORDER | SWP_NOACTIVATE);

    /// <summary>Clips the window to its left <paramref name="px"/> pixels; null lifts the clip.</summary>
    public static void ClipWindowWidth(nint hwnd, int? px)
    {
        if (px is not { } w) { SetWindowRgn(hwnd, 0, true); return; }
        var r = GetWindowRectPx(hwnd);
        var rgn = CreateRectRgn(0, 0, Math.Max(0, w), Math.Max(1, r.Height));
        if (SetWindowRgn(hwnd, rgn, true) == 0) DeleteObject(rgn);   // on success the system owns it
    }

    /// <summary>The window's current clip for the log: "none", or the region box "W×H".</summary>
    public static string ClipNow(nint hwnd)
    {
        int kind = GetWindowRgnBox(hwnd, out var r);
        return kind is 0 or 1 /*ERROR, NULLREGION*/ ? "none" : $"{r.Right - r.Left}×{r.Bottom - r.Top}";
    }

    // ── monitors ──────────────────────────────────────────────────────────────

    /// <summary>The monitor under the point; <paramref name="interactiveScope"/> gives its work
    /// area (without the taskbar), else its full bounds.</summary>
    public static Rectangle MonitorBoundsAt(int x, int y, bool interactiveScope = false)
        => MonitorRect(MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST), interactiveScope);

    public static Rectangle MonitorBoundsFor(nint hwnd)
        => MonitorRect(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), false);

    public static Rectangle MonitorWorkAreaFor(nint hwnd)
        => MonitorRect(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), true);

    /// <summary>The monitor's scale (1.0 = 96 dpi) at a screen point.</summary>
    public static double MonitorScaleAt(int x, int y)
    {
        try
        {
            var mon = MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONEAREST);
            if (GetDpiForMonitor(mon, 0, out uint dx, out _) == 0 && dx > 0) return dx / 96.0;
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return 1.0;
    }

    /// <summary>The whole desktop across all monitors.</summary>
    public static Rectangle VirtualBounds()
        => new(GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79));

    public static List<(Rectangle Bounds, bool Primary)> AllMonitors()
    {
        var list = new List<(Rectangle, bool)>();
        EnumDisplayMonitors(0, 0, (mon, _, _, _) =>
        {
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(mon, ref mi)) list.Add((mi.rcMonitor.ToRectangle(), (mi.dwFlags & 1) != 0));
            return true;
        }, 0);
        return list;
    }

    static Rectangle MonitorRect(nint mon, bool work)
    {
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (mon == 0 || !GetMonitorInfo(mon, ref mi)) return VirtualBounds();
        return (work ? mi.rcWork : mi.rcMonitor).ToRectangle();
    }

    // ── cursor, input, clipboard, power ──────────────────────────────────────

    public static (int X, int Y) CursorPos() => GetCursorPos(out var p) ? (p.X, p.Y) : (0, 0);

    public static uint ClipboardSequence() => GetClipboardSequenceNumber();

    /// <summary>Seconds since the last keyboard or mouse input anywhere on the machine.</summary>
    public static double IdleSeconds()
    {
        var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref li)) return 0;
        return Math.Max(0, unchecked((uint)Environment.TickCount - li.dwTime)) / 1000.0;
    }

    /// <summary>Holds the machine out of sleep (true) or releases the hold (false).</summary>
    public static void KeepSystemAwake(bool keep)
        => SetThreadExecutionState(keep ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED : ES_CONTINUOUS);

    /// <summary>The browser extension's element-picker command key: Alt+Shift+G.</summary>
    public static void SendPickerHotkey()
    {
        ushort[] keys = { 0x12 /*ALT*/, 0x10 /*SHIFT*/, (ushort)'G' };
        var inputs = new List<INPUT>();
        foreach (var k in keys) inputs.Add(Key(k, false));
        for (int i = keys.Length - 1; i >= 0; i--) inputs.Add(Key(keys[i], true));
        SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<INPUT>());

        static INPUT Key(ushort vk, bool up) => new()
        {
            type = 1, // INPUT_KEYBOARD
            ki = new KEYBDINPUT { wVk = vk, dwFlags = up ? 2u /*KEYEVENTF_KEYUP*/ : 0 },
        };
    }

    // ── foreground and window facts ──────────────────────────────────────────

    public static nint ForegroundHwnd() => GetForegroundWindow();

    public static ForegroundInfo? GetForeground() => Describe(GetForegroundWindow());

    public static string ForegroundProcessName() => GetForeground()?.ProcessName ?? "";

    /// <summary>Title, process, exe path and bounds of a window; null for no window.</summary>
    public static ForegroundInfo? Describe(nint hwnd)
    {
        if (hwnd == 0 || !IsWindow(hwnd)) return null;
        uint pid = GetWindowPid(hwnd);
        string proc = "", exe = "";
        try { using var p = Process.GetProcessById((int)pid); proc = p.ProcessName; } catch { }
        try { exe = ExePathOf(pid); } catch { }
        return new ForegroundInfo(hwnd, GetTitle(hwnd), proc, exe, GetWindowRectPx(hwnd));
    }

    public static string GetTitle(nint hwnd)
    {
        int n = GetWindowTextLength(hwnd);
        if (n <= 0) return "";
        var sb = new StringBuilder(n + 1);
        GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }

    public static string GetClass(nint hwnd)
    {
        var sb = new StringBuilder(256);
        return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    public static uint GetWindowPid(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out uint pid);
        return pid;
    }

    public static bool IsAlive(nint hwnd) => hwnd != 0 && IsWindow(hwnd);

    public static bool IsIconicPub(nint hwnd) => hwnd != 0 && IsIconic(hwnd);

    /// <summary>True when the window is not on screen: gone, hidden, minimized or cloaked.</summary>
    public static bool WindowIsAway(nint hwnd)
        => hwnd == 0 || !IsWindow(hwnd) || !IsWindowVisible(hwnd) || IsIconic(hwnd) || IsCloaked(hwnd);

    static bool IsCloaked(nint hwnd)
        => DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int c, sizeof(int)) == 0 && c != 0;

    static string ExePathOf(uint pid)
    {
        nint h = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, pid);
        if (h == 0) return "";
        try
        {
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : "";
        }
        finally { CloseHandle(h); }
    }

    // ── finding windows ──────────────────────────────────────────────────────

    static readonly string[] Browsers = { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc" };

    /// <summary>Visible, uncloaked top-level windows with a title, topmost first.</summary>
    static List<nint> TopWindows()
    {
        var list = new List<nint>();
        EnumWindows((h, _) =>
        {
            if (IsWindowVisible(h) && !IsCloaked(h) && GetWindowTextLength(h) > 0) list.Add(h);
            return true;
        }, 0);
        return list;
    }

    static bool IsBrowser(nint hwnd)
    {
        var name = Describe(hwnd)?.ProcessName ?? "";
        return Browsers.Any(b => name.Equals(b, StringComparison.OrdinalIgnoreCase));
    }

    public static nint FindWindowByTitle(string? title)
    {
        if (string.IsNullOrEmpty(title)) return 0;
        return TopWindows().FirstOrDefault(h => GetTitle(h) == title);
    }

    public static nint FindWindowByProcess(string? process)
    {
        if (string.IsNullOrWhiteSpace(process)) return 0;
        var name = Path.GetFileNameWithoutExtension(process.Trim());
        try
        {
            foreach (var p in Process.GetProcessesByName(name))
                using (p) if (p.MainWindowHandle != 0) return p.MainWindowHandle;
        }
        catch { }
        return 0;
    }

    /// <summary>The preferred window when it is a live browser window, else the topmost browser window.</summary>
    public static nint FindBrowserWindow(nint preferred)
    {
        if (IsAlive(preferred) && IsBrowser(preferred)) return preferred;
        return TopWindows().FirstOrDefault(IsBrowser);
    }

    /// <summary>The topmost browser window whose title contains <paramref name="titlePart"/>.</summary>
    public static nint FindBrowserWindowTitled(string titlePart)
        => TopWindows().FirstOrDefault(h => GetTitle(h).Contains(titlePart, StringComparison.OrdinalIgnoreCase) && IsBrowser(h));

    /// <summary>This process's visible top-level windows.</summary>
    public static List<nint> OurVisibleTopWindows()
    {
        uint me = (uint)Environment.ProcessId;
        var list = new List<nint>();
        EnumWindows((h, _) => { if (IsWindowVisible(h) && GetWindowPid(h) == me) list.Add(h); return true; }, 0);
        return list;
    }

    public static nint RootWindowFromPoint(int x, int y)
    {
        var h = WindowFromPoint(new POINT { X = x, Y = y });
        return h == 0 ? 0 : GetAncestor(h, GA_ROOT);
    }

    /// <summary>The topmost window of another process that contains the point.</summary>
    public static nint TopOtherAppWindowAt(int x, int y)
    {
        uint me = (uint)Environment.ProcessId;
        return TopWindows().FirstOrDefault(h => !IsIconic(h) && GetWindowPid(h) != me && GetWindowRectPx(h).Contains(x, y));
    }

    // ── z-order and activation ───────────────────────────────────────────────

    /// <summary>Brings the window to the foreground even when another process owns it
    /// (joins the foreground thread's input for the call).</summary>
    public static void ForceForeground(nint hwnd)
    {
        if (hwnd == 0) return;
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
        var fg = GetForegroundWindow();
        uint fgThread = GetWindowThreadProcessId(fg, out _);
        uint me = GetCurrentThreadId();
        bool attached = fgThread != 0 && fgThread != me && AttachThreadInput(me, fgThread, true);
        try
        {
            BringWindowToTop(hwnd);
            if (!SetForegroundWindow(hwnd))
            {
                // Refused by the foreground lock: a lone ALT tap counts as input and lifts it.
                keybd_event(0x12, 0, 0, 0); keybd_event(0x12, 0, 2, 0);
                SetForegroundWindow(hwnd);
            }
        }
        finally { if (attached) AttachThreadInput(me, fgThread, false); }
    }

    public static bool BringToFront(nint hwnd)
    {
        if (!IsAlive(hwnd)) return false;
        ForceForeground(hwnd);
        return GetForegroundWindow() == hwnd;
    }

    /// <summary>Raises the window above others without activating it.</summary>
    public static void RaiseNoActivate(nint hwnd)
    {
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
    }

    public static void KeepTopmost(nint hwnd)
        => SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

    /// <summary>Mouse clicks fall through the window to whatever is under it.</summary>
    public static void MakeClickThrough(nint hwnd)
    {
        long ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, (nint)(ex | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE));
        // A window that was not layered yet shows nothing until it is given an opacity.
        if ((ex & WS_EX_LAYERED) == 0) SetLayeredWindowAttributes(hwnd, 0, 255, 0x2 /*LWA_ALPHA*/);
    }

    /// <summary>Hides (true) or shows (false) the window through DWM without changing its state.</summary>
    public static void Cloak(nint hwnd, bool cloak)
    {
        int v = cloak ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DWMWA_CLOAK, ref v, sizeof(int));
    }

    /// <summary>True when the foreground window belongs to another app and covers the window's centre.</summary>
    public static bool CoveredByOtherApp(nint hwnd)
    {
        if (hwnd == 0) return false;
        var fg = GetForegroundWindow();
        if (fg == 0 || fg == hwnd || GetWindowPid(fg) == (uint)Environment.ProcessId || IsIconic(fg)) return false;
        var me = GetWindowRectPx(hwnd);
        return GetRect(fg).Contains(me.X + me.Width / 2, me.Y + me.Height / 2);
    }

    /// <summary>The share (0–1) of the window's area covered by other apps' windows above it.</summary>
    public static double CoveredFraction(nint hwnd)
    {
        if (hwnd == 0) return 0;
        var me = GetWindowRectPx(hwnd);
        if (me.Width <= 0 || me.Height <= 0) return 0;
        uint pid = (uint)Environment.ProcessId;
        var above = new List<Rectangle>();
        for (var h = GetWindow(hwnd, GW_HWNDPREV); h != 0; h = GetWindow(h, GW_HWNDPREV))
        {
            if (!IsWindowVisible(h) || IsIconic(h) || IsCloaked(h) || GetWindowPid(h) == pid) continue;
            var r = Rectangle.Intersect(GetRect(h), me);
            if (r.Width > 0 && r.Height > 0) above.Add(r);
        }
        if (above.Count == 0) return 0;
        // Area of the union: sweep over a coarse grid (every 8 px) — plenty for a threshold.
        int hit = 0, all = 0;
        for (int y = me.Top; y < me.Bottom; y += 8)
            for (int x = me.Left; x < me.Right; x += 8)
            {
                all++;
                foreach (var r in above) if (r.Contains(x, y)) { hit++; break; }
            }
        return all == 0 ? 0 : (double)hit / all;
    }

    // ── capture ──────────────────────────────────────────────────────────────

    /// <summary>Leaves the window out of screenshots and recordings (Win10 2004+). True on success.</summary>
    public static bool ExcludeFromCapture(nint hwnd) => hwnd != 0 && SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);

    /// <summary>Puts an excluded window back into screenshots.</summary>
    public static bool IncludeInCapture(nint hwnd) => hwnd != 0 && SetWindowDisplayAffinity(hwnd, WDA_NONE);

    /// <summary>True when the window's capture affinity is the default (it shows in captures).</summary>
    public static bool CaptureAffinityNone(nint hwnd) => GetWindowDisplayAffinity(hwnd, out uint a) && a == WDA_NONE;

    /// <summary>A screenshot of the given screen rectangle.</summary>
    public static Bitmap CaptureBounds(Rectangle r)
    {
        var bmp = new Bitmap(Math.Max(1, r.Width), Math.Max(1, r.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.CopyFromScreen(r.Left, r.Top, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);
        return bmp;
    }

    /// <summary>A frozen WPF copy of the screen rectangle; null when the screen can't be read.</summary>
    public static System.Windows.Media.Imaging.BitmapSource? ScreenSnapshot(Rectangle r)
    {
        try
        {
            using var bmp = CaptureBounds(r);
            nint hb = bmp.GetHbitmap();
            try
            {
                var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hb, 0, System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                src.Freeze();
                return src;
            }
            finally { DeleteObject(hb); }
        }
        catch (Exception ex) { Log.Write("ScreenSnapshot: " + ex.Message); return null; }
    }

    /// <summary>Saves the region of the shot as a PNG in <paramref name="dir"/>; returns its path.</summary>
    public static string SaveBitmapRegion(Bitmap full, Rectangle rect, string dir)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"{Guid.NewGuid():N}.png");
        using var crop = full.Clone(Rectangle.Intersect(rect, new Rectangle(Point.Empty, full.Size)), full.PixelFormat);
        crop.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    // ── native declarations ──────────────────────────────────────────────────

    const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;
    static readonly nint HWND_TOPMOST = -1, HWND_NOTOPMOST = -2;
    const uint MONITOR_DEFAULTTONEAREST = 2, GA_ROOT = 2, GW_HWNDPREV = 3;
    const int SW_RESTORE = 9, GWL_EXSTYLE = -20;
    const long WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;
    const int DWMWA_EXTENDED_FRAME_BOUNDS = 9, DWMWA_CLOAK = 13, DWMWA_CLOAKED = 14;
    const uint WDA_NONE = 0, WDA_EXCLUDEFROMCAPTURE = 0x11;
    const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x1;

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    struct RECT
    {
        public int Left, Top, Right, Bottom;
        public Rectangle ToRectangle() => Rectangle.FromLTRB(Left, Top, Right, Bottom);
    }
    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
    [StructLayout(LayoutKind.Sequential)] struct LASTINPUTINFO { public uint cbSize, dwTime; }
    [StructLayout(LayoutKind.Sequential)]
    struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }
    [StructLayout(LayoutKind.Explicit)]
    struct INPUT
    {
        [FieldOffset(0)] public uint type;
        [FieldOffset(8)] public KEYBDINPUT ki;        // 64-bit layout (union after an 8-aligned header)
        [FieldOffset(8)] readonly MOUSEPAD pad;        // keeps sizeof(INPUT) = the union's largest member
    }
    [StructLayout(LayoutKind.Sequential)] struct MOUSEPAD { int dx, dy; uint data, flags, time; nint extra; }

    delegate bool EnumWindowsProc(nint hwnd, nint lParam);
    delegate bool MonitorEnumProc(nint hMonitor, nint hdc, nint rect, nint data);

    [DllImport("user32.dll")] static extern bool GetWindowRect(nint hwnd, out RECT r);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern int SetWindowRgn(nint hwnd, nint rgn, bool redraw);
    [DllImport("user32.dll")] static extern int GetWindowRgnBox(nint hwnd, out RECT r);
    [DllImport("gdi32.dll")] static extern nint CreateRectRgn(int l, int t, int r, int b);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
    [DllImport("user32.dll")] static extern nint MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(nint mon, ref MONITORINFO mi);
    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint mon, int type, out uint dpiX, out uint dpiY);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO li);
    [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);
    [DllImport("user32.dll")] static extern uint SendInput(uint n, INPUT[] inputs, int size);
    [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, nint extra);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] static extern bool BringWindowToTop(nint hwnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] static extern bool AttachThreadInput(uint a, uint b, bool attach);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint hwnd, StringBuilder sb, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextLength(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(nint hwnd, StringBuilder sb, int max);
    [DllImport("user32.dll")] static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);
    [DllImport("user32.dll")] static extern nint WindowFromPoint(POINT pt);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] static extern nint GetWindow(nint hwnd, uint cmd);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("user32.dll")] static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint hwnd, int attr, out RECT value, int size);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint hwnd, int attr, out int value, int size);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
    [DllImport("kernel32.dll")] static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(nint h, int flags, StringBuilder sb, ref int size);
}
