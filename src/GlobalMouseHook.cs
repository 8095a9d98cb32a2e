using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Recall;

/// <summary>
/// A low-level mouse hook (WH_MOUSE_LL) for picking things in other programs: every left click goes to
/// a handler that may take it (the click then never reaches the program under it), a right click
/// cancels. Installed from the UI thread, whose message loop runs the hook.
/// </summary>
public static class GlobalMouseHook
{
    private const int WH_MOUSE_LL = 14;
    private const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205;

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT { public int X, Y; public uint MouseData, Flags, Time; public nint Extra; }
    private delegate nint HookProc(int code, nint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int id, HookProc proc, nint mod, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern nint GetModuleHandle(string? name);

    private static nint _hook;
    private static HookProc? _proc;                 // kept alive while the hook is in
    private static Action<int, int>? _onMove;
    private static Action? _onCancel;
    private static Func<int, int, bool>? _onClick;
    private static bool _swallowUp, _swallowRightUp;

    /// <summary>Starts watching: onMove for each move, onCancel on a right click, onClick for each left
    /// click — when it returns true the click is taken and never reaches the window under it.</summary>
    public static void StartWatch(Action<int, int> onMove, Action onCancel, Func<int, int, bool> onClick)
    {
        StopWatch();
        _onMove = onMove; _onCancel = onCancel; _onClick = onClick;
        _proc = Proc;
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
        if (_hook == 0) Log.Write("[mousehook] couldn't install the hook: " + Marshal.GetLastWin32Error());
    }

    public static void StopWatch()
    {
        if (_hook != 0) { UnhookWindowsHookEx(_hook); _hook = 0; }
        _onMove = null; _onCancel = null; _onClick = null;
        _swallowUp = _swallowRightUp = false;
    }

    /// <summary>The next left click's screen point; (int.MinValue, int.MinValue) when a right click
    /// cancels. Clicks where <paramref name="passThrough"/> says so reach their window as usual.</summary>
    public static Task<(int X, int Y)> NextClickAsync(Func<int, int, bool>? passThrough = null)
    {
        var tcs = new TaskCompletionSource<(int, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        StartWatch((_, _) => { },
            () => { StopWatch(); tcs.TrySetResult((int.MinValue, int.MinValue)); },
            (x, y) =>
            {
                if (passThrough?.Invoke(x, y) == true) return false;
                StopWatch();
                tcs.TrySetResult((x, y));
                return true;
            });
        return tcs.Task;
    }

    private static nint Proc(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var m = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            int msg = (int)wParam;
            try
            {
                switch (msg)
                {
                    case WM_MOUSEMOVE: _onMove?.Invoke(m.X, m.Y); break;
                    case WM_LBUTTONDOWN:
                        if (_onClick?.Invoke(m.X, m.Y) == true) { _swallowUp = true; return 1; }
                        break;
                    case WM_LBUTTONUP:
                        if (_swallowUp) { _swallowUp = false; return 1; }
                        break;
                    case WM_RBUTTONDOWN:
                        if (_onCancel is { } cancel) { _swallowRightUp = true; cancel(); return 1; }
                        break;
                    case WM_RBUTTONUP:
                        if (_swallowRightUp) { _swallowRightUp = false; return 1; }
                        break;
                }
            }
            catch (Exception ex) { Log.Write("[mousehook] " + ex.Message); }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    /// <summary>A red ring flashed at a screen point: the click was seen but not taken.</summary>
    public static void FlashMissed(int x, int y)
    {
        App.UI(() =>
        {
            const int size = 44;
            var ring = new Ellipse { Width = size, Height = size, Stroke = Brushes.IndianRed, StrokeThickness = 4 };
            var w = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                ShowInTaskbar = false, Topmost = true, ShowActivated = false, Focusable = false,
                Width = size, Height = size, Content = ring, Left = -10000, Top = -10000
            };
            w.SourceInitialized += (_, _) =>
            {
                var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                Interop.MakeClickThrough(h);
                double scale = Interop.MonitorScaleAt(x, y);
                Interop.SetWindowBoundsPx(h, new System.Drawing.Rectangle(x - (int)(size * scale / 2), y - (int)(size * scale / 2),
                    (int)(size * scale), (int)(size * scale)));
            };
            w.Show();
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(450));
            fade.Completed += (_, _) => w.Close();
            w.BeginAnimation(UIElement.OpacityProperty, fade);
        });
    }
}

/// <summary>
/// Claims the Escape key system-wide while a pick is armed (a low-level keyboard hook): Escape runs the
/// given action and never reaches the program in front.
/// </summary>
public static class EscapeClaim
{
    private const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, VK_ESCAPE = 0x1B;
    private delegate nint HookProc(int code, nint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int id, HookProc proc, nint mod, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern nint GetModuleHandle(string? name);

    private static nint _hook;
    private static HookProc? _proc;
    private static Action? _onEscape;

    public static void Start(Action onEscape)
    {
        Stop();
        _onEscape = onEscape;
        _proc = Proc;
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
    }

    public static void Stop()
    {
        if (_hook != 0) { UnhookWindowsHookEx(_hook); _hook = 0; }
        _onEscape = null;
    }

    private static nint Proc(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && Marshal.ReadInt32(lParam) == VK_ESCAPE && _onEscape is { } act)
        {
            if ((int)wParam == WM_KEYDOWN)
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(act);
            if ((int)wParam is WM_KEYDOWN or WM_KEYUP) return 1;
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }
}
