namespace Recall;

/// <summary>
/// The app a capture belongs to. The orb notes the foreground window on every tick; a capture
/// started from one of our own windows (the ring, the badge) is credited to the last other app
/// that was in front, not to ZalveMex.
/// </summary>
public static class CaptureAnchor
{
    static IntPtr _last;

    static bool Ours(IntPtr hwnd) => Interop.GetWindowPid(hwnd) == Environment.ProcessId;

    /// <summary>Remember the foreground window when it is another app's.</summary>
    public static void Note(IntPtr foreground)
    {
        if (foreground != IntPtr.Zero && !Ours(foreground)) _last = foreground;
    }

    /// <summary>The window under the capture when it is another app's, else the last one noted;
    /// null when there is neither.</summary>
    public static ForegroundInfo? ResolveAt(IntPtr root)
    {
        var w = root != IntPtr.Zero && !Ours(root) ? root : _last;
        if (w == IntPtr.Zero) return null;
        try { return Interop.Describe(w); }
        catch (Exception ex) { Log.Write("[anchor] " + ex.Message); return null; }
    }
}
