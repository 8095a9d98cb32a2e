using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Recall;

// Reminder rows, the Trash (soft delete → restore or purge) and the never-again list.
public partial class Store
{
    /// <summary>One indexed file of the whole-PC index (a scan_files row).</summary>
    public sealed partial record ScanFile(long Id, string Path, string Name, string Kind, long Size, DateTime MtimeUtc);

    // ---- reminders ----

    /// <summary>Columns added after the first release: the repeat interval, the occurrences left and
    /// the chain to load when it fires.</summary>
    private void EnsureReminderEvery()
    {
        if (_reminderEveryReady) return;
        TryExec("ALTER TABLE reminders ADD COLUMN every INTEGER DEFAULT 0");
        TryExec("ALTER TABLE reminders ADD COLUMN times INTEGER DEFAULT 0");
        TryExec("ALTER TABLE reminders ADD COLUMN load_chain INTEGER DEFAULT 0");
        _reminderEveryReady = true;
    }

    private const string ReminderCols = "id,block_id,due,mode,COALESCE(message,''),done,COALESCE(repeat,0),COALESCE(every,0),COALESCE(times,0),COALESCE(load_chain,0)";

    private List<Reminder> ReadReminders(string where, Action<SqliteCommand>? bind = null)
    {
        EnsureReminderEvery();
        var list = new List<Reminder>();
        using var c = _db.CreateCommand();
        c.CommandText = $"SELECT {ReminderCols} FROM reminders WHERE {where} ORDER BY due, id";
        bind?.Invoke(c);
        using var r = c.ExecuteReader();
        while (r.Read())
            list.Add(new Reminder
            {
                Id = r.GetInt64(0), BlockId = r.GetInt64(1), DueUtc = DateTime.FromFileTimeUtc(r.GetInt64(2)),
                Mode = (ReminderMode)r.GetInt32(3), Message = r.GetString(4), Done = r.GetInt32(5) != 0,
                Repeat = (ReminderRepeat)r.GetInt32(6), EveryMinutes = r.GetInt32(7), Times = r.GetInt32(8),
                LoadChainId = r.GetInt64(9),
            });
        return list;
    }

    /// <summary>Adds a reminder row (due in UTC) and returns its id.</summary>
    public long AddReminder(long blockId, DateTime dueUtc, ReminderMode mode, string message,
        ReminderRepeat repeat = ReminderRepeat.Once, int everyMinutes = 0, long loadChainId = 0, int times = 0)
    {
        EnsureReminderEvery();
        using var c = _db.CreateCommand();
        c.CommandText = "INSERT INTO reminders(block_id,due,mode,message,done,repeat,every,times,load_chain) " +
                        "VALUES($b,$d,$m,$msg,0,$r,$e,$t,$l); SELECT last_insert_rowid();";
        c.Parameters.AddWithValue("$b", blockId);
        c.Parameters.AddWithValue("$d", dueUtc.ToUniversalTime().ToFileTimeUtc());
        c.Parameters.AddWithValue("$m", (int)mode);
        c.Parameters.AddWithValue("$msg", message ?? "");
        c.Parameters.AddWithValue("$r", (int)repeat);
        c.Parameters.AddWithValue("$e", everyMinutes);
        c.Parameters.AddWithValue("$t", times);
        c.Parameters.AddWithValue("$l", loadChainId);
        return (long)c.ExecuteScalar()!;
    }

    /// <summary>Every reminder not yet done, soonest first.</summary>
    public List<Reminder> GetPendingReminders() => ReadReminders("done=0");

    /// <summary>Pending reminders whose time has come.</summary>
    public List<Reminder> GetDueReminders() =>
        ReadReminders("done=0 AND due <= $now", c => c.Parameters.AddWithValue("$now", DateTime.UtcNow.ToFileTimeUtc()));

    private void ReminderUpdate(string sql, long id, Action<SqliteCommand>? bind = null)
    {
        EnsureReminderEvery();
        using var c = _db.CreateCommand();
        c.CommandText = sql;
        c.Parameters.AddWithValue("$id", id);
        bind?.Invoke(c);
        c.ExecuteNonQuery();
    }

    public void MarkReminderDone(long id) => ReminderUpdate("UPDATE reminders SET done=1 WHERE id=$id", id);

    /// <summary>Moves a reminder to a new due time and makes it pending again (also the undo of a
    /// cancel: the reminder comes back at the time it carried).</summary>
    public void SnoozeReminder(long id, DateTime dueUtc) =>
        ReminderUpdate("UPDATE reminders SET due=$d, done=0 WHERE id=$id", id,
            c => c.Parameters.AddWithValue("$d", dueUtc.ToUniversalTime().ToFileTimeUtc()));

    /// <summary>Puts reminder rows back exactly as they were (ids included), pending.</summary>
    public void RestoreReminders(IEnumerable<Reminder> rems)
    {
        EnsureReminderEvery();
        using var tx = BeginTx();
        foreach (var r in rems)
        {
            using var c = _db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "INSERT OR REPLACE INTO reminders(id,block_id,due,mode,message,done,repeat,every,times,load_chain) " +
                            "VALUES($id,$b,$d,$m,$msg,0,$r,$e,$t,$l)";
            c.Parameters.AddWithValue("$id", r.Id);
            c.Parameters.AddWithValue("$b", r.BlockId);
            c.Parameters.AddWithValue("$d", r.DueUtc.ToUniversalTime().ToFileTimeUtc());
            c.Parameters.AddWithValue("$m", (int)r.Mode);
            c.Parameters.AddWithValue("$msg", r.Message ?? "");
            c.Parameters.AddWithValue("$r", (int)r.Repeat);
            c.Parameters.AddWithValue("$e", r.EveryMinutes);
            c.Parameters.AddWithValue("$t", r.Times);
            c.Parameters.AddWithValue("$l", r.LoadChainId);
            c.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Mirrors pending reminders onto the "⏰ Reminders" chain: blocks with a pending reminder
    /// join it; members whose reminders are all over leave it when another chain still holds them.
    /// Returns whether the chain changed.</summary>
    public bool SyncRemindersChain()
    {
        var pending = GetPendingReminders().Select(r => r.BlockId).Where(id => GetBlock(id) != null && !IsTrashed(id)).ToHashSet();
        var chainId = ChainIdByExactTitle(RemindersChainTitle);
        if (chainId is null)
        {
            if (pending.Count == 0) return false;
            chainId = CreateChain(RemindersChainTitle, ChainKind.Reminders).Id;
        }
        var members = GetChainOrder(chainId.Value).ToHashSet();
        bool changed = false;
        foreach (var id in pending.Where(id => !members.Contains(id)))
        {
            AddExistingToChain(chainId.Value, id);
            changed = true;
        }
        var over = members.Where(id => !pending.Contains(id) && ChainSpotsOf(id).Count > 1).ToList();
        if (over.Count > 0) { RemoveBlocksFromChain(chainId.Value, over); changed = true; }
        return changed;
    }

    // ---- the Trash ----

    /// <summary>A soft-deleted block keeps its row but has no index row and no chain.</summary>
    public bool IsTrashed(long blockId)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT EXISTS(SELECT 1 FROM blocks WHERE id=$id) AND NOT EXISTS(SELECT 1 FROM blocks_fts WHERE rowid=$id) " +
                        "AND NOT EXISTS(SELECT 1 FROM chain_blocks WHERE block_id=$id)";
        c.Parameters.AddWithValue("$id", blockId);
        return Convert.ToInt64(c.ExecuteScalar()) == 1;
    }

    /// <summary>Undo of <see cref="SoftDelete"/>: chain places, index rows and reminders come back.</summary>
    public void Restore(TrashBatch batch)
    {
        if (batch == null || batch.Count == 0) return;
        using (var tx = BeginTx())
        {
            foreach (var (blockId, snap) in batch.Items)
            {
                foreach (var (chainId, pos) in snap)
                {
                    using var c = _db.CreateCommand();
                    c.Transaction = tx;
                    c.CommandText = "INSERT OR IGNORE INTO chain_blocks(chain_id,block_id,position) SELECT $c,$b,$p WHERE EXISTS(SELECT 1 FROM chains WHERE id=$c)";
                    c.Parameters.AddWithValue("$c", chainId);
                    c.Parameters.AddWithValue("$b", blockId);
                    c.Parameters.AddWithValue("$p", pos);
                    c.ExecuteNonQuery();
                }
                ReindexFts(blockId, tx);
            }
            tx.Commit();
        }
        if (batch.Reminders.Count > 0) RestoreReminders(batch.Reminders);
    }

    /// <summary>Deletes a soft-deleted batch for good (rows and files) and remembers what it held, so
    /// the same file or picture is never captured again. Blocks restored meanwhile are left alone.</summary>
    public void PurgeTrash(TrashBatch batch)
    {
        if (batch == null || batch.Count == 0) return;
        var gone = batch.Ids.Where(IsTrashed).ToList();
        if (gone.Count == 0) return;
        var keys = new List<string>();
        foreach (var b in GetBlocksByIds(gone))
        {
            foreach (var p in new[] { b.Target, b.Origin })
                if (!string.IsNullOrWhiteSpace(p) && !p.Contains("://") && !p.StartsWith("chain:"))
                {
                    keys.Add("path:" + p.ToLowerInvariant());
                    try { if (File.Exists(p) && new FileInfo(p).Length < 256L << 20) keys.Add("sha:" + BytesSha256(File.ReadAllBytes(p))); } catch { }
                }
            if (!string.IsNullOrEmpty(b.ScreenshotPath))
                try { if (File.Exists(b.ScreenshotPath) && ShotCrypto.DecryptFile(b.ScreenshotPath) is { } png) keys.Add("sha:" + BytesSha256(png)); } catch { }
        }
        AddNeverAgain(keys);
        DeleteBlocksCore(gone);
    }

    // ---- never again: what was deleted for good is refused when it comes back ----

    // The set is shared by every Store of the process; it belongs to one data folder.
    private static string? _neverAgainDir;

    private HashSet<string> NeverAgain()
    {
        if (_neverAgain != null && _neverAgainDir == DataDir) return _neverAgain;
        Exec("CREATE TABLE IF NOT EXISTS never_again(k TEXT PRIMARY KEY, at INTEGER)");
        var set = new HashSet<string>(StringComparer.Ordinal);
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT k FROM never_again";
        using var r = c.ExecuteReader();
        while (r.Read()) set.Add(r.GetString(0));
        _neverAgainDir = DataDir;
        return _neverAgain = set;
    }

    private void AddNeverAgain(IEnumerable<string> keys)
    {
        var set = NeverAgain();
        foreach (var k in keys.Distinct())
        {
            using var c = _db.CreateCommand();
            c.CommandText = "INSERT OR IGNORE INTO never_again(k,at) VALUES($k,$t)";
            c.Parameters.AddWithValue("$k", k);
            c.Parameters.AddWithValue("$t", DateTime.UtcNow.ToFileTimeUtc());
            c.ExecuteNonQuery();
            set.Add(k);
        }
    }

    /// <summary>Anything was ever deleted for good (so the checks are worth making).</summary>
    public bool AnyNeverAgain => NeverAgain().Count > 0;

    public bool IsNeverAgainPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && AnyNeverAgain && NeverAgain().Contains("path:" + path.ToLowerInvariant());

    public bool IsNeverAgainHash(string sha) => !string.IsNullOrEmpty(sha) && NeverAgain().Contains("sha:" + sha);

    /// <summary>The path, or the file's content, was deleted for good.</summary>
    public bool IsNeverAgainFile(string path)
    {
        if (!AnyNeverAgain) return false;
        if (IsNeverAgainPath(path)) return true;
        try { return File.Exists(path) && new FileInfo(path).Length < 256L << 20 && IsNeverAgainHash(BytesSha256(File.ReadAllBytes(path))); }
        catch { return false; }
    }

    public static string BytesSha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
