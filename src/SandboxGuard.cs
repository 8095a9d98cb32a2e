// SandboxGuard.cs — ZalveMexRecallV2 module #09 (security)
//
// WHY: ZalveMex's vault — every note the user has ever written or saved —
// lives under %LOCALAPPDATA%. A sandbox-like LAUNCHER may wrap the app in an
// AppContainer whose LocalCache is a REDIRECTED VIEW of another package's
// LocalCache. That is ZalveMex waking up inside a foreign app's private
// folder: a startling, silent data corruption.
//
// HOW: write a uniquely named probe file under %LOCALAPPDATA%, then look for
// that same file name under
//     %LOCALAPPDATA%\Packages\<packageFamily>\LocalCache\Local\
// Where it shows up, our writes are being redirected into that package.
//
// CONTRACT:
//   string SandboxGuard.RedirectedInto()
//     null                 -> not redirected (normal)
//     packageFamilyName    -> redirected into that foreign package
//   The probe file carries a GUID name so no collision with any real Recall
//   data. Every filesystem touch is wrapped in try/catch — an odd filesystem
//   must never crash ZalveMex.

using System;
using System.IO;

namespace Recall;

public static class SandboxGuard
{
    // Returns the foreign package family name when the probe shows up inside
    // it, else null.
    public static string? RedirectedInto()
    {
        // An empty LocalApplicationData result makes the probe path relative to the working
        // directory; the write then lands wherever that is.
        var localAppData = System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData);
        // The GUID keeps concurrent calls from matching each other's probes and keeps stale probes
        // from an earlier run from counting.
        var probeName = "zalvemex-sbx-probe-" + Guid.NewGuid().ToString("N") + ".tmp";
        var probePath = Path.Combine(localAppData, probeName);
        try
        {
            // The probe must exist before the Packages walk; a failed write falls to the catch and
            // reports not redirected.
            File.WriteAllText(probePath, "");
            var packagesRoot = Path.Combine(localAppData, "Packages");
            if (!Directory.Exists(packagesRoot)) return null;
            foreach (var pkg in Directory.EnumerateDirectories(packagesRoot))
            {
                // Host-visible folder that should NOT carry our probe name.
                if (File.Exists(Path.Combine(pkg, "LocalCache", "Local", probeName)))
                    return Path.GetFileName(pkg);
            }
            // No package carried the probe name, so writes land where they appear to.
            return null;
        }
        catch { return null; }
        finally { try { File.Delete(probePath); } catch { } }
    }
}
