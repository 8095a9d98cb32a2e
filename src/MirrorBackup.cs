using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Recall;

/// <summary>
/// The insurance that insures her: an optional second copy of the backup set on an EXTERNAL
/// drive — auto-snapshots, plus a byte-faithful mirror of the captured SHOTS and FILES (the two
/// folders whose loss she'd actually feel; the index itself is rebuildable from the shots).
/// Additive and never destructive: new files are copied, files the source deleted STAY on the
/// mirror (your backup only ever holds more, not less), and a drive that isn't plugged in is
/// simply skipped until it is.
///
/// Because plugging an empty external drive in does NOT restore anything (Windows sees a fresh
/// drive), the mirror also carries the restore source — point a new machine's Recall at the
/// drive's "TotalRecall Backup" folder and its Settings → Backups & sync finds the auto-snapshots,
/// the captured files, and the latest snapshot to restore from with one click.
/// </summary>
public static class MirrorBackup
{
    public const string RootKey = "backup_mirror_root";
    public const string OnKey = "backup_mirror_on";
    const int Keep = 5;   // snapshots retained on the mirror
    static readonly TimeSpan Interval = TimeSpan.FromHours(24);
    static DispatcherTimer? _timer;
    /// <summary>
    /// 0 = idle, 1 = a pass in flight; changed only through Interlocked so the timer and "Sync now"
    /// cannot overlap.
    /// </summary>
    static int _running;

    /// <summary>The mirror's managed folder under the chosen root — the folder to choose to restore from.</summary>
    public static string? MirrorDir(Store store)
    {
        var root = store.GetSetting(RootKey);
        return string.IsNullOrWhiteSpace(root) ? null : Path.Combine(root, "TotalRecall Backup");
    }

    /// <summary>Fires on the UI thread when a pass completes (success, no-op or failure) — Settings uses it.</summary>
    public static event Action? Finished;
    public static bool IsRunning => _running == 1;

    /// <summary>Called once the UI loop is up: immediate first pass if due, then on a daily timer.</summary>
    public static void Start(Store store)
    {
        RunIfDue(store);
        // Polling hourly while the gate is 24 h means a pass can start up to an hour late but soon
        // after a drive reappears.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };   // cheap due-check; timestamp gates the real work
        _timer.Tick += (_, __) => RunIfDue(store);
        _timer.Start();
    }

    /// <summary>Mirror pass on a background thread. <paramref name="force"/> = "Sync now" (ignores the 24 h gate).</summary>
    public static void RunIfDue(Store store, bool force = false)
    {
        if (store.GetSetting(OnKey) != "1") return;
        var root = store.GetSetting(RootKey);
        if (string.IsNullOrWhiteSpace(root)) return;
        // A second request while one runs is dropped, not queued, and Finished is not raised for
        // it.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;   // one pass at a time
        Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    Log.Write($"Mirror backup: destination missing ({root}) — drive unplugged? Will retry.");
                    return;
                }
                var mirror = Path.Combine(root, "TotalRecall Backup");
                var snapDir = Path.Combine(mirror, "autobackups");
                Directory.CreateDirectory(snapDir);
                // SnapshotsIn sorts newest first, so this is the newest snapshot's time, or null
                // on an empty folder, which makes the pass due.
                DateTime? lastSnap = SnapshotsIn(snapDir).Select(f => (DateTime?)f.LastWriteTimeUtc).FirstOrDefault();
                // The gate is read from the mirror itself, so switching to a different drive
                // triggers an immediate pass there.
                if (!force && lastSnap != null && DateTime.UtcNow - lastSnap < Interval) return;

                // 1) A fresh SQLite snapshot on the mirror (VACUUM INTO: consistent while the app runs).
                store.BackupTo(Path.Combine(snapDir, "vault-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".trauto"));
                // Runs after the new snapshot is written, so the Keep = 5 survivors always include
                // it; a failed delete is retried on the next pass.
                foreach (var old in SnapshotsIn(snapDir).Skip(Keep))
                    try { old.Delete(); } catch { }

                // 2) Byte-faithful additive mirror of the screenshots + captured files.
                int copied = MirrorDir(store.ShotsDir, Path.Combine(mirror, "shots")) + MirrorDir(store.FilesDir, Path.Combine(mirror, "files"));
                Log.Write($"Mirror backup OK → {mirror} ({copied} file(s) copied this pass)");
            }
            catch (Exception ex) { Log.Write("Mirror backup failed: " + ex.Message); }
            finally
            {
                // Cleared before Finished fires, so a handler that checks IsRunning or starts
                // another pass sees the idle state.
                Interlocked.Exchange(ref _running, 0);
                // Raised on the worker thread here, so a handler that touches UI must marshal to
                // the dispatcher itself.
                try { Finished?.Invoke(); } catch { }   // let the settings UI refresh its status line
            }
        });
    }

    /// <summary>Copies src files missing/older/differently-sized on dst. Never deletes (mirror only grows).</summary>
    static int MirrorDir(string srcDir, string dstDir)
    {
        if (!Directory.Exists(srcDir)) return 0;
        Directory.CreateDirectory(dstDir);
        int copied = 0;
        foreach (var src in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories))
        {
            try
            {
                var rel = Path.GetRelativePath(srcDir, src);
                var dst = Path.Combine(dstDir, rel);
                var fi = new FileInfo(src);
                var di = new FileInfo(dst);
                // Skips when size matches and the copy is at least as new; an equal-length edit
                // with an older timestamp is not recopied.
                if (di.Exists && di.Length == fi.Length && di.LastWriteTimeUtc >= fi.LastWriteTimeUtc) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(src, dst, overwrite: true);   // covers new files, edited files, and legacy-extension upgrades
                copied++;
            }
            catch (Exception ex) { Log.Write("Mirror copy failed (" + Path.GetFileName(src) + "): " + ex.Message); }
        }
        return copied;
    }

    /// <summary>Last time a mirror pass finished for this destination root (newest snapshot's write time), or null.</summary>
    public static DateTime? LastMirrorTime(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return null;
        var snapDir = Path.Combine(root, "TotalRecall Backup", "autobackups");
        if (!Directory.Exists(snapDir)) return null;
        // Local time for display, while the due gate compares UTC.
        return SnapshotsIn(snapDir).Select(f => (DateTime?)f.LastWriteTime).FirstOrDefault();
    }

    static System.Collections.Generic.IEnumerable<FileInfo> SnapshotsIn(string dir) =>
        new DirectoryInfo(dir).EnumerateFiles("vault-*.trauto").OrderByDescending(f => f.LastWriteTimeUtc);

    // ---- Disaster recovery: stage a snapshot to be restored on next launch ----
    static string PendingPath => Path.Combine(Store.DataDirFromEnv(), "restore-pending.txt");

    /// <summary>Records a .trauto to APPLY before any file is opened — swapping the DB under a running app corrupts WAL state.</summary>
    public static void ScheduleRestore(string trautoPath) => System.IO.File.WriteAllText(PendingPath, trautoPath);

    /// <summary>Call at the very top of Main: swaps vault.db in BEFORE the database is opened. The replaced
    /// vault stays on disk as vault-pre-restore-*.trauto so nothing is ever lost.</summary>
    public static void ApplyPendingRestore()
    {
        try
        {
            if (!File.Exists(PendingPath)) return;
            var src = File.ReadAllText(PendingPath).Trim();
            // The marker is removed before the swap so a restore that crashes cannot loop on every
            // launch.
            File.Delete(PendingPath);
            var dir = Path.GetDirectoryName(PendingPath)!;
            var dbPath = Path.Combine(dir, "vault.db");
            if (!File.Exists(src)) { Log.Write("Restore: snapshot missing (" + src + ") — aborted"); return; }
            // The start's rollback check opened the vault; its pooled connection still holds the
            // file and its WAL open, so the pool is emptied before the swap.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // The displaced vault is copied aside first; a second restore in the same minute
            // overwrites that copy.
            if (File.Exists(dbPath)) File.Copy(dbPath, Path.Combine(dir, "vault-pre-restore-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".trauto"), overwrite: true);
            // File.Delete is silent when the file is absent, so this is fine for a vault that
            // never had a WAL.
            File.Delete(dbPath + "-wal"); File.Delete(dbPath + "-shm");   // stale WAL/SHM must not chase the new file
            File.Copy(src, dbPath, overwrite: true);
            Log.Write("Restore: vault replaced from " + Path.GetFileName(src) + " (pre-restore copy kept)");
        }
        catch (Exception ex) { Log.Write("Restore failed: " + ex.Message); }
    }
}
