using System.Windows.Automation;

namespace Recall;

/// <summary>
/// The page address of a browser window, read from its address bar through UI Automation.
/// Failures are swallowed: callers get null.
/// </summary>
public static class UrlGrabber
{
    static readonly string[] Browsers = { "chrome", "msedge", "brave", "opera", "vivaldi", "firefox", "chromium", "arc", "iexplore" };

    /// <summary>True for a browser's process name (with or without ".exe").</summary>
    public static bool IsBrowser(string? proc)
    {
        if (string.IsNullOrWhiteSpace(proc)) return false;
        var p = proc.Trim();
        if (p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) p = p[..^4];
        return Browsers.Contains(p, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The address shown in the window's address bar (the first edit box whose value reads
    /// as a web address), with "https://" put back where the browser hides it; null if none.</summary>
    public static string? GetUrl(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        try
        {
            var root = AutomationElement.FromHandle(hwnd);
            var edits = root.FindAll(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
            foreach (AutomationElement e in edits)
            {
                if (!e.TryGetCurrentPattern(ValuePattern.Pattern, out var vp)) continue;
                var v = ((ValuePattern)vp).Current.Value?.Trim();
                if (string.IsNullOrEmpty(v) || v.Contains(' ')) continue;
                if (!v.Contains("://")) v = "https://" + v;
                if (Uri.TryCreate(v, UriKind.Absolute, out var u) && u.Host.Contains('.')) return v;
            }
        }
        catch (Exception ex) { Log.Write("[url] " + ex.Message); }
        return null;
    }
}
