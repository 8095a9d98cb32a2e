using System.IO;
using System.Reflection;
using Velopack;

namespace Recall;

/// <summary>
/// Updates through Velopack. The feed (a folder or https address holding the Velopack releases) is
/// the <c>update:feed</c> setting, else ZALVEMEX_UPDATE_FEED; with neither, nothing is checked.
/// A new version is downloaded and staged; the five-minute beat applies it once the PC is idle.
/// Rollback guard: every launch is marked; three launches of a freshly updated version each
/// started less than two minutes after the one before (a crash loop) roll back to the version
/// that ran before it, when the feed still offers it.
/// </summary>
public static class UpdateService
{
    const string KeyVersion = "update:version", KeyPrevious = "update:previous", KeyLaunches = "update:launches";
    const int CrashLoopLaunches = 3;
    static readonly TimeSpan CrashLoopGap = TimeSpan.FromMinutes(2);
    static string? _feed;
    static VelopackAsset? _staged;

    static string? Feed(Store? store) =>
        _feed = store?.GetSetting("update:feed") is { Length: > 0 } f ? f
              : Environment.GetEnvironmentVariable("ZALVEMEX_UPDATE_FEED") is { Length: > 0 } e ? e : _feed;

    static UpdateManager? Manager(Store? store, bool allowDowngrade = false)
    {
        var feed = Feed(store);
        if (feed == null) return null;
        return new UpdateManager(feed, new UpdateOptions { AllowVersionDowngrade = allowDowngrade });
    }

    /// <summary>Not installed by Velopack (run from a build folder): never updates itself.</summary>
    public static bool IsDevBuild
    {
        get
        {
            try { return !new UpdateManager(Feed(null) ?? AppContext.BaseDirectory).IsInstalled; }
            catch { return true; }
        }
    }

    public static string CurrentVersion
    {
        get
        {
            try
            {
                var m = new UpdateManager(Feed(null) ?? AppContext.BaseDirectory);
                if (m.IsInstalled && m.CurrentVersion != null) return m.CurrentVersion.ToString();
            }
            catch { }
            return Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
        }
    }

    /// <summary>The version downloaded and waiting to be applied, or null.</summary>
    public static string? StagedVersion
    {
        get
        {
            if (_staged != null) return _staged.Version.ToString();
            try { return Manager(null)?.UpdatePendingRestart?.Version.ToString(); } catch { return null; }
        }
    }

    public static async Task CheckAndDownloadAsync(Store store)
    {
        try
        {
            var mgr = Manager(store);
            if (mgr == null || !mgr.IsInstalled) return;
            var info = await mgr.CheckForUpdatesAsync();
            if (info == null) return;
            await mgr.DownloadUpdatesAsync(info);
            _staged = info.TargetFullRelease;
            Log.Write("[update] " + _staged.Version + " downloaded and staged");
        }
        catch (Exception ex) { Log.Write("[update] check: " + ex.Message); }
    }

    public static void ApplyStagedNow(string why)
    {
        try
        {
            var mgr = Manager(null);
            var asset = _staged ?? mgr?.UpdatePendingRestart;
            if (mgr == null || asset == null) return;
            Log.Write($"[update] applying {asset.Version} ({why})");
            Log.FlushNow();
            mgr.ApplyUpdatesAndRestart(asset);
        }
        catch (Exception ex) { Log.Write("[update] apply: " + ex.Message); }
    }

    /// <summary>Records the running version; when it differs from the last one, that one becomes
    /// the rollback target and the launch count starts over.</summary>
    public static void RememberVersion(Store store)
    {
        string now = CurrentVersion, was = store.GetSetting(KeyVersion) ?? "";
        if (was == now) return;
        if (was.Length > 0) store.SetSetting(KeyPrevious, was);
        store.SetSetting(KeyVersion, now);
        store.SetSetting(KeyLaunches, "");
    }

    public static void MarkLaunchAttempt(Store store)
    {
        var stamps = Launches(store);
        stamps.Add(DateTime.UtcNow);
        store.SetSetting(KeyLaunches, string.Join(",", stamps.TakeLast(CrashLoopLaunches).Select(t => t.ToFileTimeUtc())));
    }

    static List<DateTime> Launches(Store store) =>
        (store.GetSetting(KeyLaunches) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, out var ft) ? DateTime.FromFileTimeUtc(ft) : DateTime.MinValue)
            .Where(t => t != DateTime.MinValue).ToList();

    public static bool ShouldRollBackOnLaunch(Store store, out string target)
    {
        target = store.GetSetting(KeyPrevious) ?? "";
        if (target.Length == 0 || store.GetSetting(KeyVersion) != CurrentVersion) return false;
        return IsCrashLoop(Launches(store), DateTime.UtcNow);
    }

    internal static bool IsCrashLoop(List<DateTime> launches, DateTime now)
    {
        if (launches.Count < CrashLoopLaunches) return false;
        var times = launches.TakeLast(CrashLoopLaunches).Append(now).ToList();
        for (int i = 1; i < times.Count; i++)
            if (times[i] - times[i - 1] > CrashLoopGap) return false;
        return true;
    }

    public static bool RollBack(Store store, out string outcome)
    {
        string target = store.GetSetting(KeyPrevious) ?? "";
        try
        {
            var mgr = Manager(store, allowDowngrade: true);
            if (mgr == null || !mgr.IsInstalled) { outcome = "no update feed — staying on " + CurrentVersion; return false; }
            var info = mgr.CheckForUpdatesAsync().GetAwaiter().GetResult();
            if (info == null || info.TargetFullRelease.Version.ToString() != target)
            { outcome = $"the feed doesn't offer {target} — staying on {CurrentVersion}"; return false; }
            mgr.DownloadUpdatesAsync(info).GetAwaiter().GetResult();
            store.SetSetting(KeyLaunches, "");
            outcome = "rolled back to " + target;
            mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);
            return true;
        }
        catch (Exception ex) { outcome = "rollback failed: " + ex.Message; return false; }
    }
}
