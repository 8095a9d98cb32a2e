/*
 * Keeps the scan index and the block tables in the shared SQLite connection `_db`. Its methods
 * select and delete scan rows by folder, kind or path pattern, page through images, documents and
 * unfiled audio by id, and move a block's references onto another block. Most scan methods call
 * EnsureScanTables first so the tables exist before the query runs. Deletes of scan rows by id go
 * through DeleteScanRows, which removes full-text rows and file rows together and clears
 * ScanIndex's known-path cache. Multi-step writes run inside BeginTx transactions, while
 * BeginBatch and EndBatch wrap a caller's series of writes in one explicit transaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Recall;

public partial class Store
{
    /// <summary>
    /// Removes every scan row whose path is the folder itself or lies beneath it, and returns the
    /// number of file rows deleted. A blank folder, or one that GetFullPath rejects, returns 0.
    /// Paths are matched in C# with a case-insensitive comparison, not in SQL.
    /// </summary>
    public int ScanForgetUnder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return 0;
        EnsureScanTables();
        string root;
        try
        {
            // Trailing separators are trimmed so that root plus one separator marks the folder
            // boundary. For example "C:\Photos\" becomes "C:\Photos", which matches
            // "C:\Photos\a.jpg" but not "C:\PhotosOld\a.jpg".
            root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch { return 0; }
        // Ids are collected first and deleted only after the reader is disposed, because the
        // delete opens its own transaction.
        var ids = new List<long>();
        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = "SELECT id, path FROM scan_files";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string path = r.GetString(1);
                if (!path.Equals(root, StringComparison.OrdinalIgnoreCase)
                    && !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;
                ids.Add(r.GetInt64(0));
            }
        }
        return DeleteScanRows(ids);
    }

    /// <summary>
    /// Forgets the scan rows whose path ScanIndex.IsShotBlobPath accepts and returns how many file
    /// rows were removed.
    /// </summary>
    public int ScanForgetShotBlobs()
    {
        EnsureScanTables();
        var ids = new List<long>();
        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = "SELECT id, path FROM scan_files";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (ScanIndex.IsShotBlobPath(r.GetString(1)))
                    ids.Add(r.GetInt64(0));
        }
        return DeleteScanRows(ids);
    }

    /// <summary>
    /// Returns the count of scan_files rows deleted. The matching scan_fts rows, keyed by a rowid
    /// equal to the file id, go first in each chunk. Empty input returns 0 without clearing the
    /// cache or opening a transaction.
    /// </summary>
    private int DeleteScanRows(IReadOnlyCollection<long> ids)
    {
        if (ids.Count == 0) return 0;
        ScanIndex.InvalidateKnown();
        int deleted = 0;
        using var tx = BeginTx();
        // Ids are sent in chunks of 400 so each statement binds at most 400 parameters, which
        // stays under SQLite's per-statement variable limit. For example, 1000 ids become chunks
        // of 400, 400 and 200.
        foreach (long[] chunk in ids.Chunk(400))
        {
            var names = new List<string>();
            // Both deletes share the placeholder list $i0..$iN-1, so each command binds the
            // chunk's values again.
            for (int i = 0; i < chunk.Length; i++) names.Add($"$i{i}");
            string list = string.Join(",", names);
            using (var cmd = _db.CreateCommand())
            {
                cmd.Transaction = tx;
                for (int i = 0; i < chunk.Length; i++) cmd.Parameters.AddWithValue($"$i{i}", chunk[i]);
                cmd.CommandText = "DELETE FROM scan_fts WHERE rowid IN (" + list + ")";
                cmd.ExecuteNonQuery();
            }
            using (var cmd = _db.CreateCommand())
            {
                cmd.Transaction = tx;
                for (int i = 0; i < chunk.Length; i++) cmd.Parameters.AddWithValue($"$i{i}", chunk[i]);
                cmd.CommandText = "DELETE FROM scan_files WHERE id IN (" + list + ")";
                deleted += cmd.ExecuteNonQuery();
            }
        }
        // Nothing is committed unless every chunk succeeds.
        tx.Commit();
        return deleted;
    }

    /// <summary>
    /// Deletes full-text rows whose rowid has no matching scan_files id and returns how many were
    /// removed.
    /// </summary>
    public int ScanFtsDropOrphans()
    {
        EnsureScanTables();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "DELETE FROM scan_fts WHERE rowid NOT IN (SELECT id FROM scan_files)";
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Keyset paging: returns up to limit photo or image rows with an id above afterId, in id
    /// order. The caller passes the last id it saw to get the next page. Null content comes back as
    /// an empty string, and mtime is read as a file-time integer and converted to UTC.
    /// </summary>
    public List<(long Id, string Path, string Name, DateTime Mtime, string Content)> ScanImagesAfter(long afterId, int limit)
    {
        EnsureScanTables();
        var list = new List<(long, string, string, DateTime, string)>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT id, path, name, mtime, COALESCE(content,'')\r\nFROM scan_files WHERE id > $a AND kind IN ('photo','image')\r\nORDER BY id LIMIT $l";
        cmd.Parameters.AddWithValue("$a", afterId);
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), DateTime.FromFileTimeUtc(r.GetInt64(3)), r.GetString(4)));
        return list;
    }

    /// <summary>
    /// Uses the same paging as ScanImagesAfter for documents, spreadsheets and slides, plus text
    /// files whose lower-cased extension is .txt, .md, .rtf or .csv.
    /// </summary>
    public List<(long Id, string Path, string Name, DateTime Mtime, string Content)> ScanDocsAfter(long afterId, int limit)
    {
        EnsureScanTables();
        var list = new List<(long, string, string, DateTime, string)>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT id, path, name, mtime, COALESCE(content,'')\r\nFROM scan_files WHERE id > $a\r\n  AND (kind IN ('document','spreadsheet','slides') OR (kind = 'text' AND lower(ext) IN ('.txt','.md','.rtf','.csv')))\r\nORDER BY id LIMIT $l";
        cmd.Parameters.AddWithValue("$a", afterId);
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), DateTime.FromFileTimeUtc(r.GetInt64(3)), r.GetString(4)));
        return list;
    }

    /// <summary>
    /// Returns up to limit indexed audio rows not yet recorded in music_filed, lowest id first.
    /// There is no offset, so callers move past rows by recording them through MarkMusicFiled.
    /// </summary>
    public List<(long Id, string Path, string Name, long Size, DateTime Mtime, string Content)> ScanAudioUnfiled(int limit)
    {
        EnsureScanTables();
        EnsureMusicFiled();
        var list = new List<(long, string, string, long, DateTime, string)>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT id, path, name, size, mtime, COALESCE(content,'')\r\nFROM scan_files WHERE kind = 'audio' AND indexed = 1\r\n  AND id NOT IN (SELECT scan_id FROM music_filed)\r\nORDER BY id LIMIT $l";
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3), DateTime.FromFileTimeUtc(r.GetInt64(4)), r.GetString(5)));
        return list;
    }

    /// <summary>
    /// Records all ids in one transaction and reuses one command with a rebound parameter. Because
    /// scan_id is the primary key, INSERT OR IGNORE makes repeated ids harmless.
    /// </summary>
    public void MarkMusicFiled(IEnumerable<long> scanIds)
    {
        EnsureMusicFiled();
        using var tx = BeginTx();
        using var cmd = _db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT OR IGNORE INTO music_filed(scan_id) VALUES ($i)";
        var p = cmd.Parameters.Add("$i", SqliteType.Integer);
        foreach (long id in scanIds)
        {
            p.Value = id;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    private void EnsureMusicFiled()
    {
        // The flag limits the CREATE TABLE to the first call on this Store instance.
        if (_musicFiledReady) return;
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS music_filed(scan_id INTEGER PRIMARY KEY)";
        cmd.ExecuteNonQuery();
        _musicFiledReady = true;
    }

    /// <summary>
    /// Returns which of the given target paths occur in blocks. Input paths are deduplicated
    /// case-insensitively so each is bound once, and the returned set also compares
    /// case-insensitively. Empty input returns an empty set without a query.
    /// </summary>
    public HashSet<string> TargetsWithBlocks(IEnumerable<string> paths)
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var distinct = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (distinct.Count == 0) return found;
        using var cmd = _db.CreateCommand();
        var names = new List<string>();
        for (int i = 0; i < distinct.Count; i++)
        {
            names.Add("$p" + i);
            cmd.Parameters.AddWithValue("$p" + i, distinct[i]);
        }
        cmd.CommandText = "SELECT DISTINCT target FROM blocks WHERE target IN (" + string.Join(",", names) + ")";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (!r.IsDBNull(0)) found.Add(r.GetString(0));
        return found;
    }

    /// <summary>
    /// Groups block ids by target for the given paths, with each list in ascending id order. A path
    /// with no blocks gets no key, and null targets are skipped.
    /// </summary>
    public Dictionary<string, List<long>> BlockIdsForTargets(IEnumerable<string> paths)
    {
        var map = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
        var distinct = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (distinct.Count == 0) return map;
        using var cmd = _db.CreateCommand();
        var names = new List<string>();
        for (int i = 0; i < distinct.Count; i++)
        {
            names.Add("$p" + i);
            cmd.Parameters.AddWithValue("$p" + i, distinct[i]);
        }
        cmd.CommandText = "SELECT target, id FROM blocks WHERE target IN (" + string.Join(",", names) + ") ORDER BY id";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (r.IsDBNull(0)) continue;
            string target = r.GetString(0);
            if (!map.TryGetValue(target, out var ids))
                map[target] = ids = new List<long>();
            ids.Add(r.GetInt64(1));
        }
        return map;
    }

    /// <summary>
    /// Returns the distinct block ids that belong to any of the given chains. The deduplicated ids
    /// are written into the SQL as numeric literals, and empty input skips the query.
    /// </summary>
    public HashSet<long> BlockIdsInChains(IEnumerable<long> chainIds)
    {
        var found = new HashSet<long>();
        var distinct = chainIds.Distinct().ToList();
        if (distinct.Count == 0) return found;
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT block_id FROM chain_blocks WHERE chain_id IN (" + string.Join(",", distinct) + ")";
        using var r = cmd.ExecuteReader();
        while (r.Read()) found.Add(r.GetInt64(0));
        return found;
    }

    /// <summary>
    /// The where text is inserted directly as the SQL filter. Returns up to limit blocks, newest
    /// created first; a null proc becomes an empty string and a null target stays null.
    /// </summary>
    public List<(long Id, string Title, string App, string Proc, string Window, string? Target, DateTime Created)> DevBlockRows(string where, int limit)
    {
        var list = new List<(long, string, string, string, string, string?, DateTime)>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT id, title, app, COALESCE(proc,''), window, target, created FROM blocks WHERE " + where + " ORDER BY created DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5), DateTime.FromFileTimeUtc(r.GetInt64(6))));
        return list;
    }

    /// <summary>
    /// Clears the shot path of each given block whose shot is set and does not start with ShotsDir,
    /// comparing the prefix case-insensitively. With countOnly it only counts those blocks. For
    /// example, with ShotsDir "D:\Shots" the prefix is "D:\Shots\" (9 chars), so "d:\shots\x.png"
    /// is kept and "E:\img.png" is cleared.
    /// </summary>
    public int ForgetForeignShots(IReadOnlyCollection<long> ids, bool countOnly = false)
    {
        string mine = ShotsDir.TrimEnd('\\') + "\\";
        int total = 0;
        // In count mode no transaction is opened; the null is allowed in a using declaration, and
        // tx?.Commit skips the commit.
        using var tx = countOnly ? null : BeginTx();
        foreach (long id in ids)
        {
            using var cmd = _db.CreateCommand();
            if (tx != null) cmd.Transaction = tx;
            cmd.CommandText = countOnly
                ? "SELECT COUNT(*) FROM blocks WHERE id=$id AND shot IS NOT NULL AND shot <> '' AND lower(substr(shot,1,$len)) <> $mine"
                : "UPDATE blocks SET shot=NULL WHERE id=$id AND shot IS NOT NULL AND shot <> '' AND lower(substr(shot,1,$len)) <> $mine";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$len", mine.Length);
            cmd.Parameters.AddWithValue("$mine", mine.ToLowerInvariant());
            total += countOnly ? Convert.ToInt32(cmd.ExecuteScalar()) : cmd.ExecuteNonQuery();
        }
        tx?.Commit();
        return total;
    }

    /// <summary>
    /// Returns scan rows whose lower-cased path matches the LIKE pattern, optionally excluding rows
    /// that match notLike. Only the path is lower-cased, so both patterns must already be
    /// lower-case to match.
    /// </summary>
    public List<(long Id, string Path)> ScanRowsWherePathLike(string lowerLike, string? notLike = null)
    {
        EnsureScanTables();
        var list = new List<(long, string)>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT id, path FROM scan_files WHERE lower(path) LIKE $p" + (notLike != null ? " AND lower(path) NOT LIKE $n" : "");
        cmd.Parameters.AddWithValue("$p", lowerLike);
        if (notLike != null) cmd.Parameters.AddWithValue("$n", notLike);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1)));
        return list;
    }

    /// <summary>
    /// Public entry point for deleting scan rows by id, with the same chunking, cache clearing and
    /// transaction as DeleteScanRows.
    /// </summary>
    public int ScanForget(IReadOnlyCollection<long> ids) => DeleteScanRows(ids);

    /// <summary>
    /// Lists each chain that contains the block, with the chain's title and the block's position in
    /// it.
    /// </summary>
    public List<(long ChainId, string Title, int Position)> ChainSpotsOf(long blockId)
    {
        var list = new List<(long, string, int)>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT cb.chain_id, c.title, cb.position FROM chain_blocks cb JOIN chains c ON c.id = cb.chain_id WHERE cb.block_id=$b";
        cmd.Parameters.AddWithValue("$b", blockId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1), r.GetInt32(2)));
        return list;
    }

    /// <summary>
    /// Moves references from oldId onto newId in one transaction and returns the chains whose
    /// membership was repointed. Chains that already hold newId keep their oldId row as it is. The
    /// old block row is not deleted; only its shot is cleared.
    /// </summary>
    public List<long> MergeBlockInto(long oldId, long newId)
    {
        EnsureDigestColumn();
        EnsureUseTables();
        var movedChains = new List<long>();
        using var tx = BeginTx();
        // Local helper that enlists each command in the merge transaction and binds $o and $n on
        // it.
        SqliteCommand Cmd(string sql)
        {
            var c = _db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = sql;
            c.Parameters.AddWithValue("$o", oldId);
            c.Parameters.AddWithValue("$n", newId);
            return c;
        }
        // Chains that already contain newId are left out so the update cannot put the same block
        // in a chain twice.
        using (var cmd = Cmd("SELECT chain_id FROM chain_blocks WHERE block_id=$o AND chain_id NOT IN (SELECT chain_id FROM chain_blocks WHERE block_id=$n)"))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) movedChains.Add(r.GetInt64(0));
        foreach (long chainId in movedChains)
        {
            using var cmd = Cmd("UPDATE chain_blocks SET block_id=$n WHERE chain_id=$c AND block_id=$o");
            cmd.Parameters.AddWithValue("$c", chainId);
            cmd.ExecuteNonQuery();
        }
        // Only reminders that are not done move to the new block.
        using (var cmd = Cmd("UPDATE reminders SET block_id=$n WHERE block_id=$o AND done=0")) cmd.ExecuteNonQuery();
        // UPDATE OR IGNORE skips any pin whose move would break a constraint, and the DELETE that
        // follows drops the old pins left behind.
        using (var cmd = Cmd("UPDATE OR IGNORE search_pins SET block_id=$n WHERE block_id=$o")) cmd.ExecuteNonQuery();
        using (var cmd = Cmd("DELETE FROM search_pins WHERE block_id=$o")) cmd.ExecuteNonQuery();
        // The digest is copied only when the new block's digest is null, empty or "·" and the old
        // one is neither empty nor "·".
        using (var cmd = Cmd("UPDATE blocks SET digest=(SELECT digest FROM blocks WHERE id=$o)\r\nWHERE id=$n AND (digest IS NULL OR digest IN ('','·')) AND (SELECT digest FROM blocks WHERE id=$o) NOT IN ('','·')")) cmd.ExecuteNonQuery();
        using (var cmd = Cmd("INSERT OR IGNORE INTO block_meta(block_id,meta) SELECT $n, meta FROM block_meta WHERE block_id=$o")) cmd.ExecuteNonQuery();
        // For search_pick, a zero row is created for newId for each query oldId has; then oldId's
        // uses are added and the later last_at is kept. For example, old uses 3 plus new uses 2 on
        // the same query gives 5. block_use sums opens and fre the same way. viewed_log moves
        // oldId's row only when newId has none.
        using (var cmd = Cmd("INSERT OR IGNORE INTO search_pick(q,block_id,uses,last_at) SELECT q,$n,0,0 FROM search_pick WHERE block_id=$o;\r\nUPDATE search_pick SET\r\n    uses = uses + (SELECT o.uses FROM search_pick o WHERE o.q = search_pick.q AND o.block_id = $o),\r\n    last_at = MAX(last_at, (SELECT o.last_at FROM search_pick o WHERE o.q = search_pick.q AND o.block_id = $o))\r\nWHERE block_id = $n AND q IN (SELECT q FROM search_pick WHERE block_id = $o);\r\nDELETE FROM search_pick WHERE block_id = $o;\r\nINSERT OR IGNORE INTO block_use(block_id,opens,last_at,fre) SELECT $n,0,0,0 FROM block_use WHERE block_id=$o;\r\nUPDATE block_use SET\r\n    opens = opens + (SELECT o.opens FROM block_use o WHERE o.block_id = $o),\r\n    fre = fre + (SELECT o.fre FROM block_use o WHERE o.block_id = $o),\r\n    last_at = MAX(last_at, (SELECT o.last_at FROM block_use o WHERE o.block_id = $o))\r\nWHERE block_id = $n AND EXISTS (SELECT 1 FROM block_use WHERE block_id = $o);\r\nDELETE FROM block_use WHERE block_id = $o;\r\nUPDATE viewed_log SET block_id = $n WHERE block_id = $o AND NOT EXISTS (SELECT 1 FROM viewed_log WHERE block_id = $n);\r\nDELETE FROM viewed_log WHERE block_id = $o;")) cmd.ExecuteNonQuery();
        using (var cmd = Cmd("UPDATE blocks SET shot=NULL WHERE id=$o")) cmd.ExecuteNonQuery();
        tx.Commit();
        return movedChains;
    }

    /// <summary>
    /// For blocks in the chain whose target has scan content longer than the block's current ocr,
    /// it sets the ocr text to title + " " + content through UpdateOcr, up to cap blocks, and
    /// returns how many were updated. A null ocr makes the LENGTH comparison null, so those blocks
    /// are not selected.
    /// </summary>
    public int SyncImageChainOcr(long chainId, int cap = 200)
    {
        EnsureScanTables();
        var updates = new List<(long Id, string Text)>();
        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = "SELECT b.id, b.title, s.content FROM blocks b\r\nJOIN chain_blocks cb ON cb.block_id = b.id AND cb.chain_id = $c\r\nJOIN scan_files s ON s.path = b.target\r\nWHERE s.content != '' AND s.content != '·' AND LENGTH(b.ocr) < LENGTH(s.content)\r\nLIMIT $l";
            cmd.Parameters.AddWithValue("$c", chainId);
            cmd.Parameters.AddWithValue("$l", cap);
            using var r = cmd.ExecuteReader();
            while (r.Read()) updates.Add((r.GetInt64(0), r.GetString(1) + " " + r.GetString(2)));
        }
        // Updates run after the reader is disposed, because the rows were collected into a list
        // first.
        foreach (var u in updates) UpdateOcr(u.Id, u.Text);
        return updates.Count;
    }

    public void BeginBatch()
    {
        // IMMEDIATE takes the write lock at once. Any error, such as a transaction already being
        // open, is swallowed, and EndBatch swallows commit errors in the same way, so callers
        // should pair the two calls.
        try { Exec("BEGIN IMMEDIATE"); } catch { }
    }

    public void EndBatch()
    {
        try { Exec("COMMIT"); } catch { }
    }

    /// <summary>
    /// Selects by range: every path starting with prefix sorts between prefix and prefix + U+FFFF.
    /// For example, "C:\A" covers "C:\A\x" but not "C:\AB\x". Only scan_files rows are deleted;
    /// scan_fts rows and the ScanIndex cache are left unchanged.
    /// </summary>
    public int ScanDeleteUnder(string dir)
    {
        EnsureScanTables();
        using var cmd = _db.CreateCommand();
        string prefix = dir.TrimEnd('\\') + "\\";
        cmd.CommandText = "DELETE FROM scan_files WHERE path >= $a AND path < $b";
        cmd.Parameters.AddWithValue("$a", prefix);
        cmd.Parameters.AddWithValue("$b", prefix + "\uFFFF");
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts rows over the same path range that ScanDeleteUnder deletes.
    /// </summary>
    public int ScanCountUnder(string dir)
    {
        EnsureScanTables();
        using var cmd = _db.CreateCommand();
        string prefix = dir.TrimEnd('\\') + "\\";
        cmd.CommandText = "SELECT COUNT(*) FROM scan_files WHERE path >= $a AND path < $b";
        cmd.Parameters.AddWithValue("$a", prefix);
        cmd.Parameters.AddWithValue("$b", prefix + "\uFFFF");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Maps up to cap paths under dir to a state taken from their content: empty gives "named", "·"
    /// gives "unreadable", a "👁" prefix gives "seen", and anything else gives "read". The
    /// case-insensitive keys mean paths that differ only in case collapse to the last one read.
    /// </summary>
    public Dictionary<string, string> ScanStatesUnder(string dir, int cap = 30000)
    {
        EnsureScanTables();
        var states = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string prefix = dir.TrimEnd('\\') + "\\";
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT path, COALESCE(content,'') FROM scan_files WHERE path >= $a AND path < $b LIMIT $l";
        cmd.Parameters.AddWithValue("$a", prefix);
        cmd.Parameters.AddWithValue("$b", prefix + "\uFFFF");
        cmd.Parameters.AddWithValue("$l", cap);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string content = r.GetString(1);
            states[r.GetString(0)] = content.Length == 0 ? "named"
                : content == "·" ? "unreadable"
                : content.StartsWith("👁") ? "seen"
                : "read";
        }
        return states;
    }

    /// <summary>
    /// The sqlite_master check returns early when the index exists, so the build is timed and
    /// logged only when it is actually created.
    /// </summary>
    public void EnsureScanExtIndex()
    {
        EnsureScanTables();
        using (var check = _db.CreateCommand())
        {
            check.CommandText = "SELECT 1 FROM sqlite_master WHERE type='index' AND name='idx_scan_ext_mtime'";
            if (check.ExecuteScalar() != null) return;
        }
        var sw = Stopwatch.StartNew();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "CREATE INDEX IF NOT EXISTS idx_scan_ext_mtime ON scan_files(ext, mtime)";
        cmd.ExecuteNonQuery();
        Log.Write($"[filelist] the disk index learned file types: idx_scan_ext_mtime built in {sw.ElapsedMilliseconds} ms (once)");
    }
}
