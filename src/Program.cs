using System.IO;
using Microsoft.Win32;

namespace Recall;

// Run-at-login is a plain Registry value under the user's Run key.
//
// THE VALUE POINTS AT THE LAUNCHER, NEVER AT THE WORKHORSE. A startup
// entry must come back after the user installs a new version, and the
// workhorse's own path is wrong by then: its install folder is the version
// folder being replaced. The launcher is the one executable whose path
// never changes, and it resolves the live workhorse itself.
public static class StartupEntry
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "ZalveMex";
    const string OwnKey = @"Software\ZalveMex";

    // Where the launcher lives on disk. Not a guess at the workhorse -- that
    // is what we are closing off.
    //
    // In a dotnet run build there is no launcher; only a development exe that
    // was registered before (and still exists in its build tree) is accepted.
    // Otherwise null: nothing safe to start.
    public static string? LauncherPath()
    {
        try
        {
            // A registered dev build wins over the running exe, so a dotnet run session never
            // swaps a working dev registration for an exe in its own bin folder.
            string? dev = RegisteredDevBuild();
            if (dev != null) return dev;

            // The exe beside us IS the launcher only in an installed build. A
            // dotnet run workhorse sits in bin\Debug or bin\Release.
            string exe = Environment.ProcessPath
                      ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";
            // Whitespace or an empty path means neither ProcessPath nor MainModule gave a name. A
            // bin\Debug or bin\Release path is a build output, not a launcher, so it falls through
            // to the installed layout.
            if (!string.IsNullOrWhiteSpace(exe)
                && !exe.Contains(@"\bin\Debug\", StringComparison.OrdinalIgnoreCase)
                && !exe.Contains(@"\bin\Release\", StringComparison.OrdinalIgnoreCase)
                && File.Exists(exe)) return exe;

            // Installed but launched some other way -- resolve the known layout.
            string fixedPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ValueName, "current", "TotalRecall.exe");
            // Null, not a guessed path, when the installed launcher is absent; callers read null
            // as "nothing to register".
            return File.Exists(fixedPath) ? fixedPath : null;
        }
        catch { return null; }
    }

    // The development exception: a value existing is not proof it points at
    // our bin\. The path has to be the live dev exe -- a build tree and present
    // on disk. The Run value is checked first, then the path remembered under
    // our own key.
    static string? RegisteredDevBuild()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            // The Run value is written quoted, so it only counts once IsLiveDevExe has stripped
            // the quotes and found the file.
            if (key?.GetValue(ValueName) is string raw && raw.Length > 0
                && IsLiveDevExe(raw, out string live))
                return live;
            // The remembered path, for when the Run value itself is gone.
            using var own = Registry.CurrentUser.OpenSubKey(OwnKey);
            if (own?.GetValue(DevPathValue) is string second && second.Length > 0
                && IsLiveDevExe(second, out string s2))
                return s2;
        }
        catch { }
        return null;
    }

    static bool IsLiveDevExe(string raw, out string path)
    {
        // A stale value can carry quotes; strip and verify rather than
        // trusting a path-looking string.
        path = raw.Trim().Trim('"');
        // Both tests must hold: a bin path that has since been deleted is rejected, as is a
        // present exe outside a build tree.
        return (path.Contains(@"\bin\Debug\",   StringComparison.OrdinalIgnoreCase)
             || path.Contains(@"\bin\Release\", StringComparison.OrdinalIgnoreCase))
            && File.Exists(path);
    }

    // The development exe that was last registered, kept under our own key so
    // it can be found again after the Run value has been removed.
    // DEV BUILDS ONLY: nothing else is ever written here.
    const string DevPathValue = "StartupDevBuildPath";

    static void RememberDevPath(string path)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(OwnKey);
            // Failure to remember is swallowed; it only loses the fallback for a later lookup, not
            // the registration itself.
            key?.SetValue(DevPathValue, path);
        }
        catch { }
    }

    // True while NOTHING -- no installed ZalveMex and no verified dev exe -- can
    // safely be started at login.
    public static bool NoLauncher => LauncherPath() == null;

    public static bool Enabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            return key?.GetValue(ValueName) is string s && s.Length > 0;
        }
        catch (Exception ex) { Log.Write("StartupEntry read: " + ex.Message); return false; }
    }

    // On = present, Off = absent.
    public static bool Set(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            // Without a key nothing can be written, so the current state is reported instead of
            // the requested one.
            if (key is null) return Enabled();

            if (on)
            {
                string? target = LauncherPath();
                if (target is null)
                {
                    Log.Write("[startup] nothing safe to register — no installed ZalveMex found");
                    return false;
                }
                // Quoted so a path containing spaces is read as one executable at login.
                key.SetValue(ValueName, $"\"{target}\"");
                // Only a genuine DEV executable is remembered -- never an installed
                // ZalveMex.
                if (IsLiveDevExe(target, out _)) RememberDevPath(target);
                Log.Write($"[startup] registered: {target}");
            }
            else { key.DeleteValue(ValueName, throwOnMissingValue: false); Log.Write("[startup] removed"); }
        }
        catch (Exception ex) { Log.Write("StartupEntry write: " + ex.Message); }
        // The return is read back from the registry, so a swallowed write failure shows up as the
        // real state rather than the request.
        return Enabled();
    }

    // Fresh installs default to ON -- but a one-time default, never a
    // perpetually re-asserted one. Once the setting holds a decision, only
    // that decision is honoured.
    public static void ApplyDefaultOnce(Store store)
    {
        try
        {
            string? seen = store.GetSetting("startWithWindows");
            // Any non-empty setting counts as a decision, including "0"; only an unset or empty
            // one gets the default.
            if (seen is not null && seen.Length > 0)
            {
                // A real DECISION stands: if the setting says on but the value is
                // missing (a clean installer pass, a new machine), put it back.
                if (seen == "1" && !Enabled()) Set(true);
                return;
            }
            // The setting stays unset here so that a later run, once a launcher exists, still gets
            // the one-time default.
            if (NoLauncher) return;   // nothing safe to start; leave the setting unset
            // The decision is stored before Set, so even if the registry write fails the default
            // is not applied a second time.
            store.SetSetting("startWithWindows", "1");
            Set(true);
        }
        catch (Exception ex) { Log.Write("StartupEntry default: " + ex.Message); }
    }
}
