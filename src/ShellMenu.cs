using System.IO;
using Microsoft.Win32;

namespace Recall;

/// <summary>
/// The opt-in "Capture with ZalveMex" item on the Windows right-click menu, for files, folders and the empty
/// area of a folder or the desktop. It is written under HKCU only, so it needs no elevation. The `shellMenu`
/// setting gates it. <c>ApplyDefaultOnce</c> turns it on for an install that was never asked, and leaves a
/// declined item alone.
///
/// Clicking the item launches the exe with <c>--capture</c>. Each enable re-points it at the launcher, so it
/// always aims at the current build.
/// </summary>
public static class ShellMenu
{
    // The four places Explorer builds its context menu from, under HKCU\Software\Classes: `*` for any file,
    // Directory and its empty background, and the desktop background.
    private static readonly string[] Surfaces =
        [@"Software\Classes\*\shell", @"Software\Classes\Directory\shell", @"Software\Classes\Directory\Background\shell", @"Software\Classes\DesktopBackground\shell"];
    private const string KeyName = "ZalveMexCapture";
    private const string Label = "Capture with ZalveMex";

    /// <summary>
    /// What to point the menu at: the launcher when the install has one on disk, else the running exe (a dev
    /// build). Null when neither exists.
    /// </summary>
    public static string? LauncherPath()
    {
        try
        {
            var dir = StartupEntry.LauncherPath();
            // The launcher is preferred only if its file exists, so a stale path falls through to
            // the running process.
            if (dir != null && File.Exists(dir)) return dir;
            var me = Environment.ProcessPath ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            return !string.IsNullOrWhiteSpace(me) && File.Exists(me) ? me : null;
        }
        catch { return null; }
    }

    /// <summary>True when the item is currently registered. Reads the first surface; Set keeps them in lockstep.</summary>
    public static bool Enabled()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Surfaces[0] + "\\" + KeyName);
            // An empty default value counts as not registered, matching what Set writes as the
            // label.
            return k?.GetValue("") is string s && s.Length > 0;
        }
        catch { return false; }
    }

    /// <summary>Registers (or removes) the item, pointing it at the current launcher. Returns the resulting state.</summary>
    public static bool Set(bool on)
    {
        try
        {
            var exe = LauncherPath();
            // Only enabling needs a target; disabling proceeds with a null exe, since it just
            // deletes keys.
            if (on && exe == null) { Log.Write("[shellmenu] nothing safe to point at — not registering"); return false; }

            foreach (var s in Surfaces)
            {
                var sub = s + "\\" + KeyName;
                if (on)
                {
                    using var key = Registry.CurrentUser.CreateSubKey(sub, true);
                    // A null key skips this surface but still lets the others register, so
                    // surfaces can end up out of step.
                    if (key == null) continue;
                    key.SetValue("", Label);
                    // The exe path is quoted so a path with spaces stays one argument; ",0" picks
                    // the first icon resource in the file.
                    key.SetValue("Icon", "\"" + exe + "\",0");
                    using var cmd = key.CreateSubKey("command", true);
                    cmd?.SetValue("", "\"" + exe + "\" --capture");
                }
                else
                {
                    // A per-surface try lets one undeletable key leave the rest still removed; the
                    // false argument makes an absent key a no-op.
                    try { Registry.CurrentUser.DeleteSubKeyTree(sub, false); } catch { }
                }
            }
            Log.Write(on ? $"[shellmenu] \"{Label}\" registered → {exe}" : "[shellmenu] removed from the right-click menu");
        }
        catch (Exception ex) { Log.Write($"[shellmenu] {ex.Message}"); }
        // The result is re-read from the registry rather than assumed, so a surface that failed to
        // create, or a delete that threw, shows up in the returned state.
        return Enabled();
    }

    /// <summary>
    /// Registers the item on an install that has never been asked about it. If <c>shellMenu</c> is unset or
    /// empty, the user was never asked, so this records "1" and writes the menu. <c>"1"</c> means the user
    /// accepted, so the item is re-registered if it is missing or points at another exe. Any other value means
    /// the user declined, so nothing is touched.
    /// </summary>
    public static void ApplyDefaultOnce(Store store)
    {
        try
        {
            var exe = LauncherPath();
            var asked = store.GetSetting("shellMenu");

            if (!string.IsNullOrEmpty(asked))
            {
                if (asked != "1") return;
                // Already answered yes: repair a missing item, or one that points at a different exe.
                if (!Enabled()) Set(true);
                else
                {
                    using var c = Registry.CurrentUser.OpenSubKey(Surfaces[0] + "\\" + KeyName + "\\command");
                    var cmd = c?.GetValue("") as string ?? "";
                    // Matching is a case-insensitive substring test on the command, so any command
                    // containing the exe path counts as current.
                    if (exe != null && !cmd.Contains(exe, StringComparison.OrdinalIgnoreCase)) Set(true);
                }
                return;
            }

            // Never asked: no exe, no menu, and nothing to record (retried next launch).
            if (exe == null) return;
            // The setting is written first, so if Set fails the install is not treated as unasked
            // and re-forced on every launch; the repair branch handles it next time.
            store.SetSetting("shellMenu", "1");   // record the answer before the write
            Set(true);
        }
        catch (Exception ex) { Log.Write($"[shellmenu] default: {ex.Message}"); }
    }
}
