/*
 * Backs a SQLite-based store: scan-table queries for photos still needing a vision summary, scan
 * statistics, full-text and vector search, block listings, reminder cancel and reopen helpers,
 * chain delete, snapshot and restore, portal cleanup, and block insertion. Every method runs its
 * commands on the shared `_db` connection. Undo depends on call order: `SnapshotChain` must run
 * before `DeleteChain` so `RestoreChain` can rebuild the chain, and `PendingReminderIds` is read
 * before cancelling so `ReopenReminders` can reopen exactly those rows. `AddBlock` stores the
 * block, its chain membership and its full-text index entry in one transaction, then runs the
 * follow-up work outside it.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace Recall;

public partial class Store : IDisposable
{
    // ── backfill: indexed photos of 25 KB+ that still have no vision
    // summary. Screenshots come last, the rest newest-first.
    public List<ScanFile> PhotosNeedingVision(int limit)
    {
        EnsureScanTables();
        var l = new List<ScanFile>();
        using var c = _db.CreateCommand();
        // Photos need at least 25*1024 = 25600 bytes. A row stays eligible while its content is
        // NULL or any text other than the exact '·' or something starting with '👁 '. The CASE
        // sorts screenshot-like names after the rest: "Screenshot 1.png" gets 1 and "IMG_1.jpg"
        // gets 0, and each group is then ordered newest mtime first.
        c.CommandText =
            @"SELECT id,path,name,kind,size,mtime FROM scan_files
WHERE kind='photo' AND indexed=1 AND size >= 25*1024
  AND (content IS NULL OR (content != '·' AND content NOT LIKE '👁 %'))
ORDER BY CASE WHEN name LIKE 'Screenshot%' OR name LIKE '%screen%shot%' THEN 1 ELSE 0 END,
         mtime DESC
LIMIT $l";
        c.Parameters.AddWithValue("$l", limit);
        using var r = c.ExecuteReader();
        while (r.Read()) l.Add(new ScanFile(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(4), DateTime.FromFileTimeUtc(r.GetInt64(5))));
        return l;
    }

    /// <summary>
    /// Uses the same WHERE clause as PhotosNeedingVision without the LIMIT, so the two filters must
    /// be changed together or the count will disagree with the list.
    /// </summary>
    public int CountPhotosNeedingVision()
    {
        EnsureScanTables();
        using var c = _db.CreateCommand();
        c.CommandText = @"SELECT COUNT(*) FROM scan_files WHERE kind='photo' AND indexed=1 AND size >= 25*1024
  AND (content IS NULL OR (content != '·' AND content NOT LIKE '👁 %'))";
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// How many files per kind, total bytes, the date spread, and how
    /// many files are still awaiting indexing out of the total.
    public (Dictionary<string, int> kinds, long bytes, DateTime? oldest, DateTime? newest, int awaiting, int total) ScanStats()
    {
        EnsureScanTables();
        var kinds = new Dictionary<string, int>();
        long bytes = 0; DateTime? oldest = null, newest = null; int awaiting = 0, total = 0;
        using (var c = _db.CreateCommand())
        {
            // SUM(size) is NULL when a kind has no non-null sizes, and such a group then adds 0 to
            // the byte total.
            c.CommandText = "SELECT kind, COUNT(*), SUM(size) FROM scan_files GROUP BY kind";
            using var r = c.ExecuteReader();
            while (r.Read()) { kinds[r.GetString(0)] = r.GetInt32(1); bytes += r.IsDBNull(2) ? 0 : r.GetInt64(2); }
        }
        using (var c = _db.CreateCommand())
        {
            // SUM(indexed=0) adds the 0/1 result of the comparison, so it counts rows not yet
            // indexed. On an empty table MIN is NULL, the block below is skipped, and the dates
            // stay null while awaiting and total stay 0.
            c.CommandText = "SELECT MIN(mtime), MAX(mtime), SUM(indexed=0), COUNT(*) FROM scan_files";
            using var r = c.ExecuteReader();
            if (r.Read() && !r.IsDBNull(0))
            {
                oldest = DateTime.FromFileTimeUtc(r.GetInt64(0));
                newest = DateTime.FromFileTimeUtc(r.GetInt64(1));
                awaiting = r.GetInt32(2); total = r.GetInt32(3);
            }
        }
        return (kinds, bytes, oldest, newest, awaiting, total);
    }

    /// How many photos are indexed but have no content yet.
    public int PhotosAwaitingVision()
    {
        EnsureScanTables();
        using var c = _db.CreateCommand();
        // The condition differs from CountPhotosNeedingVision: there is no size threshold, and
        // only NULL or empty content counts. A small photo is included here, while one whose
        // content is '·' is not.
        c.CommandText = "SELECT COUNT(*) FROM scan_files WHERE kind='photo' AND indexed=1 AND (content IS NULL OR content='')";
        return Convert.ToInt32(c.ExecuteScalar() ?? 0);
    }

    public List<(ScanFile File, double Score)> ScanSearchFts(string query, int limit)
    {
        EnsureScanTables();
        var l = new List<(ScanFile, double)>();
        // each term expands to its word forms, all prefix-wild, all OR'd.
        var fq = string.Join(" OR ", query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(t => WordForms(t.Replace("\"", ""))).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(t => $"\"{t}\"*"));
        // An empty or all-space query produces an empty MATCH string, so the method returns before
        // querying.
        if (fq.Length == 0) return l;
        using var c = _db.CreateCommand();
        // Ordering by rank ascending puts the best matches first. The rank is negated when read,
        // so a higher Score means a better match.
        c.CommandText = @"SELECT f.id,f.path,f.name,f.kind,f.size,f.mtime, rank
FROM scan_fts s JOIN scan_files f ON f.id=s.rowid
WHERE scan_fts MATCH $q ORDER BY rank LIMIT $l";
        c.Parameters.AddWithValue("$q", fq);
        c.Parameters.AddWithValue("$l", limit);
        try { using var r = c.ExecuteReader();
            while (r.Read()) l.Add((new ScanFile(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(4), DateTime.FromFileTimeUtc(r.GetInt64(5))), -r.GetDouble(6))); }
        catch (SqliteException) { }
        return l;
    }

    /// <summary>
    /// Results are produced lazily through yield, so the command and reader stay open until the
    /// caller finishes or disposes the enumeration.
    /// </summary>
    public IEnumerable<(ScanFile f, float[] vec)> ScanVectors()
    {
        using var c = _db.CreateCommand();
        c.CommandText =
            @"SELECT f.id,f.path,f.name,f.kind,f.size,f.mtime, v.dim,v.embedding
FROM scan_vectors v JOIN scan_files f ON f.id=v.file_id";
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            int dim = r.GetInt32(6);
            var v = new float[dim];
            var blob = (byte[])r[7];
            // Copies at most dim*4 bytes. With dim 384 that is 1536 bytes, and a shorter blob
            // leaves the trailing floats at zero.
            Buffer.BlockCopy(blob, 0, v, 0, Math.Min(blob.Length, dim * 4));
            yield return (new ScanFile(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(4), DateTime.FromFileTimeUtc(r.GetInt64(5))), v);
        }
    }

    /// <summary>
    /// Floats are kept as 4 raw bytes each in native byte order. BytesToFloats drops any leftover
    /// bytes, so a 10-byte blob yields 2 floats.
    /// </summary>
    private static byte[] FloatsToBytes(float[] v)
    { var b = new byte[v.Length * 4]; Buffer.BlockCopy(v, 0, b, 0, b.Length); return b; }
    private static float[] BytesToFloats(byte[] b)
    { var v = new float[b.Length / 4]; Buffer.BlockCopy(b, 0, v, 0, v.Length * 4); return v; }

    /// <summary>
    /// Returns 0 for an empty table. Together with CountBlocksAfter and BlocksAfter, a caller can
    /// keep this value and later read only the blocks with a higher id.
    /// </summary>
    public long MaxBlockId()
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(MAX(id),0) FROM blocks";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public int CountBlocksAfter(long id)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM blocks WHERE id>$id";
        cmd.Parameters.AddWithValue("$id", id);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public List<Block> BlocksAfter(long id)
    {
        var l = new List<Block>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText =
            @"SELECT id,title,app,proc,exe,window,target,shot,ocr,created,hwnd,origin,added
FROM blocks WHERE id>$id ORDER BY id";
        cmd.Parameters.AddWithValue("$id", id);
        // Read maps columns by position, so the SELECT list must keep this exact order.
        using var r = cmd.ExecuteReader(); while (r.Read()) l.Add(Read(r)); return l;
    }

    public List<Block> BlocksByProc(string proc)
    {
        var l = new List<Block>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText =
            @"SELECT id,title,app,proc,exe,window,target,shot,ocr,created,hwnd,origin,added
FROM blocks WHERE proc=$p ORDER BY title";
        cmd.Parameters.AddWithValue("$p", proc);
        using var r = cmd.ExecuteReader(); while (r.Read()) l.Add(Read(r));
        return l;
    }

    public List<Block> GetPendingReminderBlocks()
    {
        var l = new List<Block>();
        using var cmd = _db.CreateCommand();
        // GROUP BY lists a block with several open reminders once, and blocks are ordered by their
        // earliest open due time.
        cmd.CommandText = @"SELECT b.id,b.title,b.app,b.proc,b.exe,b.window,b.target,b.shot,b.ocr,b.created,b.hwnd,b.origin,b.added
FROM reminders rem JOIN blocks b ON b.id=rem.block_id
WHERE rem.done=0
GROUP BY b.id
ORDER BY MIN(rem.due) ASC";
        using var r = cmd.ExecuteReader(); while (r.Read()) l.Add(Read(r));
        return l;
    }

    public int PendingReminderCount()
    {
        using var cmd = _db.CreateCommand();
        // Counts open reminder rows rather than blocks, so the result can exceed
        // GetPendingReminderBlocks().Count when one block holds several reminders.
        cmd.CommandText = "SELECT COUNT(*) FROM reminders WHERE done=0";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Cancel every pending reminder. Reminders already done
    /// (done=1) are left alone.</summary>
    public void CancelAllReminders()
    {
        using var c = _db.CreateCommand();
        c.CommandText = "UPDATE reminders SET done=1 WHERE done=0";
        c.ExecuteNonQuery();
    }

    /// <summary>Pending reminder IDs for a block — so undo can tell
    /// what was already open before we touched it.</summary>
    public List<long> PendingReminderIds(long blockId)
    {
        var ids = new List<long>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id FROM reminders WHERE block_id=$b AND done=0";
        c.Parameters.AddWithValue("$b", blockId);
        using var r = c.ExecuteReader(); while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>Flip done back to 0 on these reminder rows.
    /// Returns how many rows came back.</summary>
    public int ReopenReminders(IEnumerable<long> ids)
    {
        // Each id runs its own UPDATE outside any transaction. SQLite counts a row as changed even
        // if done was already 0, so n counts the ids that exist rather than the ids that actually
        // flipped.
        int n = 0;
        foreach (var id in ids)
        {
            using var c = _db.CreateCommand();
            c.CommandText = "UPDATE reminders SET done=0 WHERE id=$i";
            c.Parameters.AddWithValue("$i", id);
            n += c.ExecuteNonQuery();
        }
        return n;
    }

    /// <summary>Reminders of a block that were cancelled (done=1) but
    /// whose due date is still in the future — the ones worth
    /// reopening.</summary>
    public List<(long id, DateTime due)> CancelledFutureReminders(long blockId)
    {
        var l = new List<(long, DateTime)>();
        using var c = _db.CreateCommand();
        // due is compared as FILETIME ticks against the current UTC time, and the newest id comes
        // first.
        c.CommandText = "SELECT id, due FROM reminders WHERE block_id=$b AND done=1 AND due>$now ORDER BY id DESC";
        c.Parameters.AddWithValue("$b", blockId);
        c.Parameters.AddWithValue("$now", DateTime.UtcNow.ToFileTimeUtc());
        using var r = c.ExecuteReader();
        while (r.Read()) l.Add((r.GetInt64(0), DateTime.FromFileTimeUtc(r.GetInt64(1))));
        return l;
    }

    /// <summary>Cancel every pending reminder belonging to a block; returns how many.</summary>
    public int CancelRemindersFor(long blockId)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "UPDATE reminders SET done=1 WHERE block_id=$b AND done=0";
        c.Parameters.AddWithValue("$b", blockId);
        return c.ExecuteNonQuery();
    }

    /// <summary>Which blocks belong to no other chain than this one —
    /// i.e. this is their only home. Returned as ids so the caller can
    /// confirm before destroying them.</summary>
    public List<long> BlocksOwnedOnlyBy(long chainId)
    {
        var ids = new List<long>();
        using var c = _db.CreateCommand();
        // Internal blocks (proc starting with "__") are not counted.
        c.CommandText = @"SELECT cb.block_id
FROM chain_blocks cb
JOIN blocks b ON b.id = cb.block_id
WHERE cb.chain_id = $c
  AND (b.proc IS NULL OR b.proc NOT LIKE '\_\_%' ESCAPE '\')
  AND NOT EXISTS (SELECT 1 FROM chain_blocks o
                  WHERE o.block_id = cb.block_id AND o.chain_id <> $c)";
        c.Parameters.AddWithValue("$c", chainId);
        using var r = c.ExecuteReader(); while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>Delete a chain: its row and its membership rows. The
    /// member blocks themselves are left untouched.</summary>
    public void DeleteChain(long chainId)
    {
        using var c = _db.CreateCommand();
        // Both statements run in one command without a transaction. Membership rows go first, then
        // the chain row.
        c.CommandText = "DELETE FROM chain_blocks WHERE chain_id=$id; DELETE FROM chains WHERE id=$id;";
        c.Parameters.AddWithValue("$id", chainId);
        c.ExecuteNonQuery();
    }

    /// The chain's row and its members, as plain data, for the undo — taken
    /// BEFORE the delete, because afterwards they are not coming back.
    public ChainSnapshot? SnapshotChain(long chainId)
    {
        // SELECT * captures every column with its name, so RestoreChain can rebuild the row. A
        // missing chain returns null before members are read.
        var snap = new ChainSnapshot { Id = chainId };
        using (var c = _db.CreateCommand())
        {
            c.CommandText = "SELECT * FROM chains WHERE id=$id"; c.Parameters.AddWithValue("$id", chainId);
            using var r = c.ExecuteReader();
            if (!r.Read()) return null;
            for (int i = 0; i < r.FieldCount; i++)
                snap.Row.Add((r.GetName(i), r.IsDBNull(i) ? null : r.GetValue(i)));
        }
        using (var c = _db.CreateCommand())
        {
            c.CommandText = "SELECT block_id, position FROM chain_blocks WHERE chain_id=$id";
            c.Parameters.AddWithValue("$id", chainId);
            using var r = c.ExecuteReader();
            while (r.Read()) snap.Members.Add((r.GetInt64(0), r.GetInt32(1)));
        }
        return snap;
    }

    /// Put a chain back exactly as it was — its row INCLUDING ITS ID, so
    /// every reference that still names it is true again without being
    /// rewritten. Column names come from the row itself, so a column
    /// added later can't make the restore silently drop it.
    public void RestoreChain(ChainSnapshot s)
    {
        using (var tx = BeginTx())
        {
            using (var c = _db.CreateCommand())
            {
                c.Transaction = tx;
                var cols = string.Join(",", s.Row.Select(x => x.col));
                var ps = string.Join(",", s.Row.Select((_, i) => "$p" + i));
                // INSERT OR IGNORE leaves an existing chain with the same id untouched instead of
                // failing, and the whole restore then commits only the members that do not yet
                // exist.
                c.CommandText = $"INSERT OR IGNORE INTO chains({cols}) VALUES({ps})";
                for (int i = 0; i < s.Row.Count; i++) c.Parameters.AddWithValue("$p" + i, s.Row[i].value ?? DBNull.Value);
                c.ExecuteNonQuery();
            }
            foreach (var (blockId, pos) in s.Members)
                using (var c = _db.CreateCommand())
                {
                    c.Transaction = tx;
                    // A member is restored at its saved position only if its block row still
                    // exists. Blocks removed since the snapshot are skipped silently.
                    c.CommandText = "INSERT OR IGNORE INTO chain_blocks(chain_id,block_id,position) SELECT $c,$b,$p WHERE EXISTS(SELECT 1 FROM blocks WHERE id=$b)";
                    c.Parameters.AddWithValue("$c", s.Id); c.Parameters.AddWithValue("$b", blockId); c.Parameters.AddWithValue("$p", pos);
                    c.ExecuteNonQuery();
                }
            tx.Commit();
        }
        // each restored member is reindexed; a failure there doesn't undo
        // the restore.
        foreach (var (blockId, _) in s.Members) try { ReindexFts(blockId, null); } catch { }
    }

    /// Pull a handful of members out of a chain's membership only — the
    /// blocks themselves are untouched.
    public void RemoveBlocksFromChain(long chainId, IReadOnlyCollection<long> blockIds)
    {
        // The early return skips the DELETE and the reindex loop when there is nothing to remove.
        if (blockIds.Count == 0) return;
        using var c = _db.CreateCommand();
        // The ids are formatted into the SQL text as numbers, while the chain id is bound as a
        // parameter.
        c.CommandText = "DELETE FROM chain_blocks WHERE chain_id=$ch AND block_id IN (" + string.Join(",", blockIds) + ")";
        c.Parameters.AddWithValue("$ch", chainId);
        c.ExecuteNonQuery();
        // Each removed block is reindexed once its membership row is gone.
        foreach (var id in blockIds) ReindexFts(id, null);
    }

    /// Delete the portal blocks that point at a chain.
    public void DeletePortalsTo(long targetChainId)
    {
        var ids = new List<long>();
        using (var c = _db.CreateCommand()) {
            c.CommandText = "SELECT id FROM blocks WHERE proc=$p AND target=$g";
            c.Parameters.AddWithValue("$p", "__portal__");
            // The target must equal "chain:" plus the id exactly, so chain 1 does not match
            // "chain:12".
            c.Parameters.AddWithValue("$g", "chain:" + targetChainId); // exact, not a prefix match
            using var r = c.ExecuteReader(); while (r.Read()) ids.Add(r.GetInt64(0)); }
        if (ids.Count > 0) DeleteBlocksCore(ids, false);
    }

    /// Of the given ids, delete the portal blocks that are in no chain.
    /// Returns how many were deleted.
    public int DeleteChainlessPortals(IReadOnlyCollection<long> ids)
    {
        if (ids.Count == 0) return 0;
        var gone = new List<long>();
        using (var c = _db.CreateCommand()) {
            // A portal qualifies only if no chain_blocks row at all references it. Ids that are
            // not portals are ignored.
            c.CommandText = "SELECT b.id FROM blocks b WHERE b.id IN (" + string.Join(",", ids.Select(i => i.ToString())) + @") AND b.proc=$p
AND NOT EXISTS (SELECT 1 FROM chain_blocks cb WHERE cb.block_id=b.id)";
            c.Parameters.AddWithValue("$p", "__portal__");
            using var r = c.ExecuteReader(); while (r.Read()) gone.Add(r.GetInt64(0)); }
        if (gone.Count > 0) DeleteBlocksCore(gone, false);
        return gone.Count;
    }

    /// Copy a file into its own fresh folder under the files directory
    /// and return the copy's path.
    public string ImportFileCopy(string sourcePath)
    {
        var name = Path.GetFileName(sourcePath);
        // Each import gets a new 32-hex-digit folder, so files with the same name never collide,
        // and File.Copy with overwrite false cannot replace anything.
        var dir = Path.Combine(FilesDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, name);
        File.Copy(sourcePath, dest, false);
        return dest;
    }

    public Block AddBlock(Block b, long chainId)
    {
        // An off-limits block is not stored. Its screenshot file is deleted with errors ignored,
        // and the block is returned with whatever Id it already had.
        if (Privacy.OffLimits(b))
        {
            try { if (!string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath)) File.Delete(b.ScreenshotPath); } catch { }
            return b;
        }
        // A block whose target or origin is on the never-again list is refused and logged, and is
        // returned unsaved just like an off-limits block.
        if (AnyNeverAgain && (IsNeverAgainPath(b.Target) || IsNeverAgainPath(b.Origin)))
        {
            Log.Write($"[never-again] refused \"{b.Title}\" ({b.AppName}) — {b.Origin ?? b.Target} was deleted for good");
            return b;
        }
        using var tx = BeginTx();
        using (var c = _db.CreateCommand())
        {
            c.Transaction = tx;
            // AddedUtc is set on the caller's object as well as in the row, so the returned block
            // matches what was stored.
            b.AddedUtc = DateTime.UtcNow;
            c.CommandText = @"INSERT INTO blocks(title,app,proc,exe,window,target,shot,ocr,created,hwnd,origin,added)
VALUES($t,$a,$pr,$e,$w,$g,$s,$o,$c,$hw,$or,$ad); SELECT last_insert_rowid();";
            c.Parameters.AddWithValue("$ad", b.AddedUtc.ToFileTimeUtc());
            c.Parameters.AddWithValue("$or", (object?)b.Origin ?? DBNull.Value);
            c.Parameters.AddWithValue("$t", b.Title);
            c.Parameters.AddWithValue("$a", b.AppName);
            c.Parameters.AddWithValue("$pr", (object?)b.Proc ?? DBNull.Value);
            c.Parameters.AddWithValue("$e", (object?)b.ExePath ?? DBNull.Value);
            c.Parameters.AddWithValue("$hw", b.Hwnd.ToInt64());
            c.Parameters.AddWithValue("$w", b.WindowTitle);
            c.Parameters.AddWithValue("$g", (object?)b.Target ?? DBNull.Value);
            c.Parameters.AddWithValue("$s", (object?)b.ScreenshotPath ?? DBNull.Value);
            c.Parameters.AddWithValue("$o", b.OcrText);
            c.Parameters.AddWithValue("$c", b.CreatedUtc.ToFileTimeUtc());
            // last_insert_rowid runs in the same command right after the INSERT, so it returns
            // this block's new id.
            b.Id = (long)c.ExecuteScalar()!;
        }
        using (var c = _db.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = @"INSERT OR IGNORE INTO chain_blocks(chain_id,block_id,position)
VALUES($ch,$bl,(SELECT COALESCE(MAX(position),0)+1 FROM chain_blocks WHERE chain_id=$ch));";
            c.Parameters.AddWithValue("$ch", chainId);
            c.Parameters.AddWithValue("$bl", b.Id);
            c.ExecuteNonQuery();
        }
        // Reindexing inside the transaction means the block, its membership and its FTS entry
        // commit or roll back together.
        ReindexFts(b.Id, tx);
        tx.Commit();
        // a chain may ask for every new block to get a reminder
        try
        {
            var every = GetSetting($"autoRemind:{chainId}");
            // Internal blocks, whose proc starts with "__", never get auto-reminders. The setting
            // text is trimmed and lowercased, so "Weekdays " maps to Weekday with a first due date
            // 1 day out. Any unrecognised value falls back to Weekly, 7 days out.
            if (!string.IsNullOrWhiteSpace(every) && !(b.Proc?.StartsWith("__") ?? false))
            {
                var repeat = every.Trim().ToLowerInvariant() switch
                {
                    "daily" => ReminderRepeat.Daily,
                    "weekday" or "weekdays" => ReminderRepeat.Weekday,
                    "monthly" => ReminderRepeat.Monthly,
                    _ => ReminderRepeat.Weekly,
                };
                double days = repeat switch
                {
                    ReminderRepeat.Daily => 1,
                    ReminderRepeat.Weekday => 1,
                    ReminderRepeat.Monthly => 30,
                    _ => 7,
                };
                AddReminder(b.Id, DateTime.UtcNow.AddDays(days), ReminderMode.Subtle, GetSetting($"autoRemindMsg:{chainId}") ?? "", repeat, 0, 0L, 0);
            }
        }
        catch (Exception ex) { Log.Write("auto-remind: " + ex.Message); }
        // Runs after the commit. Failures here and in auto-remind are logged without undoing the
        // stored block.
        try { PinDestinationLast(chainId); }
        catch (Exception ex) { Log.Write("live-insert/pin: " + ex.Message); }
        // The event fires only after the block is committed and any auto-reminder has been
        // attempted.
        BlockAdded?.Invoke(b.Id, chainId);
        return b;
    }

    public bool SuppressLiveInserts { get; set; }
    /// Does this chain already hold video machinery (a producer or an
    /// assembler block)?
    public bool ChainHasVideoMachinery(long chainId)
    {
        using var c = _db.CreateCommand();
        c.CommandText = @"SELECT EXISTS(SELECT 1 FROM blocks b JOIN chain_blocks cb ON cb.block_id=b.id
              WHERE cb.chain_id=$ch AND b.proc IN ($p1,$p2))";
        c.Parameters.AddWithValue("$ch", chainId);
        c.Parameters.AddWithValue("$p1", "__producer__");
        c.Parameters.AddWithValue("$p2", "__assembler__");
        // SELECT EXISTS yields 0 or 1, so comparing with 1 gives the boolean result.
        return Convert.ToInt64(c.ExecuteScalar()) == 1;
    }
}
