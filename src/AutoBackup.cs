using System.IO;
using System.Windows.Threading;

namespace Recall;

/// <summary>
/// Rolling snapshots of the vault database, made with Store.BackupTo. An hourly timer takes a
/// new snapshot once the newest one is a day old; the 5 newest are kept.
/// </summary>
public static class AutoBackup
{
    private const int Keep = 5;
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);
    private static DispatcherTimer? _timer;
    private static int _running; // Interlocked guard: a slow copy + timer re-arm must not stack two roll tasks

    /// <summary>
    /// Takes a snapshot right now, named after the reason, and keeps the 7 newest snapshots.
    /// Returns the snapshot's path, or null if it failed.
    /// </summary>
    public static string? SnapshotNow(Store store, string reason)
    {
        try
        {
            string dir = Path.Combine(store.DataDir, "autobackups");
            Directory.CreateDirectory(dir);
            // Only letters, digits, '-' and '.' survive from the reason, keeping the file name
            // valid; an all-symbol reason leaves an empty suffix.
            string safe = new(reason.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.').ToArray());
            var dst = Path.Combine(dir, $"vault-{DateTime.Now:yyyy-MM-dd-HHmm}-{safe}.trauto");
            store.BackupTo(dst);
            // On-demand snapshots share the folder and pattern with the rolling ones, so both
            // kinds count towards this limit of 7 and towards Keep.
            foreach (var old in Snapshots(dir).Skip(7))
            {
                try { old.Delete(); } catch { }
            }
            Log.Write($"Snapshot ({reason}) OK — {new FileInfo(dst).Length / 1048576.0:F1} MB → {dst}");
            return dst;
        }
        catch (Exception ex)
        {
            Log.Write($"Snapshot ({reason}) failed: {ex.Message}");
            return null;
        }
    }

    public static void Start(Store store)
    {
        // Checked once at start-up so a day-old vault is backed up without waiting for the first
        // hourly tick.
        RunIfDue(store);
        _timer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _timer.Tick += (_, _) => RunIfDue(store);
        _timer.Start();
    }

    private static void RunIfDue(Store store)
    {
        // A run that is still copying makes later ticks return here instead of starting a second
        // copy.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return; // already running
        _ = Task.Run(() =>
        {
            try
            {
                string dir = Path.Combine(store.DataDir, "autobackups");
                Directory.CreateDirectory(dir);
                var newest = Snapshots(dir).Select(f => (DateTime?)f.LastWriteTimeUtc).FirstOrDefault();
                // Age comes from the newest file's write time, so a manual snapshot also postpones
                // the next rolling one.
                if (newest is not null && DateTime.UtcNow - newest.Value < Interval) return;

                var dst = Path.Combine(dir, $"vault-{DateTime.Now:yyyy-MM-dd-HHmm}.trauto");
                store.BackupTo(dst);
                // Pruning sorts on write time, not on the name, so manual snapshots of any reason
                // are pruned together with rolling ones.
                foreach (var old in Snapshots(dir).Skip(Keep))
                {
                    try { old.Delete(); } catch { }
                }
                double mb = new FileInfo(dst).Length / 1048576.0;
                Log.Write($"Auto-backup OK — {mb:F1} MB, kept {Snapshots(dir).Count()}");
            }
            catch (Exception ex)
            {
                Log.Write($"Auto-backup failed: {ex.Message}");
            }
            finally
            {
                // Released in finally so a failed copy does not stop every later run.
                Interlocked.Exchange(ref _running, 0);
            }
        });
    }

    /// <summary>Snapshot files, newest first.</summary>
    private static IEnumerable<FileInfo> Snapshots(string dir) =>
        new DirectoryInfo(dir).EnumerateFiles("vault-*.trauto").OrderByDescending(f => f.LastWriteTimeUtc);
}
