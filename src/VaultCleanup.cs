using System.IO;
namespace Recall;

/// <summary>Finds every block whose target lives under ZalveMex's own backup mirror or its vault
/// blob store and puts them in the Trash through <see cref="Store.SoftDelete"/>. Before anything is
/// removed, a JSON snapshot of the removed blocks is written.</summary>
public static class VaultCleanup
{
    /// <summary>What a cleanup run found and removed.</summary>
    public sealed record Report(int Found, int Removed, int ScanRowsForgotten, string? SnapshotPath,
                                IReadOnlyList<string> Folders, Store.TrashBatch? Trash);

    /// <summary>Whether a block's target lies under the backup mirror or is a shot blob path.</summary>
    public static bool IsPollution(Block b, string mirrorDir)
    {
        var t = b.Target;
        if (string.IsNullOrWhiteSpace(t))
            return false;
        return IsUnder(t, mirrorDir) || ScanIndex.IsShotBlobPath(t);
    }

    private static bool IsUnder(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(root))
            return false;
        try
        {
            var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return p.Equals(r, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Finds the polluting blocks. A dry run only counts them. Otherwise the blocks are
    /// snapshotted to a JSON file, moved to the Trash, and their scan rows are forgotten.</summary>
    public static Report Run(Store store, bool dryRun)
    {
        var mirror = MirrorBackup.MirrorDir(store);
        var targets = store.BlocksAfter(0)
                            .Where(b => IsPollution(b, mirror))
                            .ToList();
        var folders = targets
            .Select(b => Path.GetDirectoryName(b.Target) ?? "")
            .Where(d => d.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (dryRun || targets.Count == 0)
            return new Report(targets.Count, 0, 0, null, folders, null);

        var snapshotDir = Path.Combine(store.DataDir, "snapshots");
        Directory.CreateDirectory(snapshotDir);
        var snapshot = Path.Combine(snapshotDir, $"vaultcleanup-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        File.WriteAllText(snapshot, System.Text.Json.JsonSerializer.Serialize(new
        {
            at = DateTime.Now,
            description = "blocks pointing into ZalveMex's own backup mirror / vault blob store",
            folders,
            blocks = targets.Select(b => new { id = b.Id, title = b.Title, app = b.AppName, path = b.Target, created = b.CreatedUtc }),
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        var trash = store.SoftDelete(targets.Select(b => b.Id).ToList());
        int scan = store.ScanForgetPaths(targets.Select(b => b.Target).ToList()) + store.ScanForgetShotBlobs()
                   + store.ScanForgetUnder(mirror);
        Log.Write($"[cleanup] {targets.Count} polluting block(s) removed, {scan} scan row(s) forgotten — snapshot {snapshot}");
        return new Report(targets.Count, targets.Count, scan, snapshot, folders, trash);
    }
}
