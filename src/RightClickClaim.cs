using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Recall;

/// <summary>
/// The claim the ZalveMex pop-ups lay on the mouse: after a pick, the button-up that ends the click
/// is swallowed (a low-level mouse hook, on the UI thread) so it never reaches the app behind;
/// the badge checks <see cref="LastCarriedAt"/> so it holds still right after such a click, and
/// <see cref="PauseFollow"/> says whether it follows the pointer at all.
/// </summary>
public static class RightClickClaim
{
    const int WH_MOUSE_LL = 14, WM_LBUTTONUP = 0x0202;
    delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetWindowsHookEx(int id, HookProc fn, IntPtr mod, uint thread);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string? name);

    static IntPtr _hook;
    static HookProc? _proc;   // held so the GC keeps the delegate native code calls
    static long _eatUntil;

    /// <summary>TickCount64 of the last click the claim swallowed (0 before any).</summary>
    public static long LastCarriedAt { get; private set; }

    /// <summary>True while the badge is told to stand still.</summary>
    public static bool FollowPaused { get; private set; }

    public static void PauseFollow(bool on) => FollowPaused = on;

    const int WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205;
    [StructLayout(LayoutKind.Sequential)] struct MSLLHOOKSTRUCT { public int X, Y, MouseData, Flags, Time; public IntPtr Extra; }
    static IntPtr _ringHook;
    static HookProc? _ringProc;
    static Action<int, int>? _onRight;

    /// <summary>Claims every right click while the ZalveMex capture is on: the click never reaches the
    /// app behind, and its screen point goes to <paramref name="onRightClick"/>. Installed on the
    /// badge's thread (<paramref name="hwnd"/> is the badge); <see cref="Release"/> lets go.</summary>
    public static void Install(nint hwnd, Action<int, int> onRightClick)
    {
        _onRight = onRightClick;
        if (_ringHook != IntPtr.Zero) return;
        _ringProc = OnRight;
        using var me = Process.GetCurrentProcess();
        _ringHook = SetWindowsHookEx(WH_MOUSE_LL, _ringProc, GetModuleHandle(me.MainModule?.ModuleName), 0);
        if (_ringHook == IntPtr.Zero) Log.Write("[claim] right-click hook refused: " + Marshal.GetLastWin32Error());
    }

    public static void Release()
    {
        _onRight = null;
        if (_ringHook != IntPtr.Zero) { UnhookWindowsHookEx(_ringHook); _ringHook = IntPtr.Zero; }
    }

    static IntPtr OnRight(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && _onRight is { } go && ((int)wParam == WM_RBUTTONDOWN || (int)wParam == WM_RBUTTONUP))
        {
            if ((int)wParam == WM_RBUTTONUP)
            {
                var m = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                LastCarriedAt = Environment.TickCount64;
                go(m.X, m.Y);
            }
            return (IntPtr)1;
        }
        return CallNextHookEx(_ringHook, code, wParam, lParam);
    }

    /// <summary>Swallow the next left button-up anywhere (within 3 s), then let go of the mouse.</summary>
    public static void EatNextLeftUp()
    {
        _eatUntil = Environment.TickCount64 + 3000;
        if (_hook != IntPtr.Zero) return;
        _proc = OnMouse;
        using var me = Process.GetCurrentProcess();
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(me.MainModule?.ModuleName), 0);
        if (_hook == IntPtr.Zero) Log.Write("[claim] mouse hook refused: " + Marshal.GetLastWin32Error());
    }

    static IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
    {
        var hook = _hook;
        if (code >= 0 && (int)wParam == WM_LBUTTONUP)
        {
            bool eat = Environment.TickCount64 <= _eatUntil;
            UnhookWindowsHookEx(hook);
            _hook = IntPtr.Zero;
            if (eat) { LastCarriedAt = Environment.TickCount64; return (IntPtr)1; }
        }
        return CallNextHookEx(hook, code, wParam, lParam);
    }
}
