using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Recall;

public partial class Store : IDisposable
{
    /// <summary>Extension + date + subject-word filter over the index. Every
    /// value goes in as a parameter; only the placeholders are folded into the
    /// SQL string. Returns the total match count too, so a capped page still
    /// says how many matched.</summary>
    public List<ScanFile> ScanByExtensions(
        IReadOnlyList<string> exts, long fromFt, long toFt, IReadOnlyList<string> subject,
        int limit, out int count)
    {
        EnsureScanTables();
        var outList = new List<ScanFile>();
        count = 0;
        if (exts.Count == 0) return outList;
        // Only numbered placeholders such as "$e0,$e1" enter the SQL. An empty extension list
        // returns before any query runs.
        string inList = string.Join(",", exts.Select((_, i) => "$e" + i));
        string where =
            $"ext IN ({inList}) AND name NOT LIKE '~$%' AND name NOT LIKE '.~lock%' " +
            $"AND ($f = 0 OR mtime >= $f) AND ($to = 0 OR mtime < $to)" +
            string.Concat(subject.Select((_, i) =>
                $" AND (name LIKE $w{i} OR content LIKE $w{i})"));
        void Bind(SqliteCommand c)
        {
            // Extensions are bound in lower case, so callers may pass any case, but the stored ext
            // must be lower case to match.
            for (int i = 0; i < exts.Count; i++) c.Parameters.AddWithValue("$e" + i, exts[i].ToLowerInvariant());
            // LIKE wildcards typed inside a word are not escaped, so "%" or "_" in a word act as
            // patterns.
            for (int i = 0; i < subject.Count; i++) c.Parameters.AddWithValue("$w" + i, "%" + subject[i] + "%");
            c.Parameters.AddWithValue("$f", fromFt);
            c.Parameters.AddWithValue("$to", toFt);
        }
        using (var cnt = _db.CreateCommand())
        {
            cnt.CommandText = "SELECT COUNT(*) FROM scan_files WHERE " + where;
            Bind(cnt);
            count = Convert.ToInt32(cnt.ExecuteScalar());
        }
        // The count is always filled, even when limit is 0 or below and no rows are returned.
        if (limit <= 0 || count == 0) return outList;
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT id,path,name,kind,size,mtime FROM scan_files WHERE " + where +
                          " ORDER BY mtime DESC LIMIT $l";
        Bind(cmd);
        cmd.Parameters.AddWithValue("$l", limit);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            outList.Add(new ScanFile(rd.GetInt64(0), rd.GetString(1), rd.GetString(2), rd.GetString(3),
                rd.GetInt64(4), DateTime.FromFileTimeUtc(rd.GetInt64(5))));
        return outList;
    }

    // ----------------------------------------------------- full machine index

    /// <summary>Filtered listing for the Files tab. 0 = no bound.</summary>
    public List<ScanFile> ScanQuery(string? kind, long minBytes = 0, string? nameLike = null,
                                    int limit = 80, long fromFt = 0, long toFt = 0)
    {
        EnsureScanTables();
        var list = new List<ScanFile>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            SELECT id,path,name,kind,size,mtime FROM scan_files
            WHERE ($k IS NULL OR kind=$k) AND size >= $s
              AND ($f = 0 OR mtime >= $f) AND ($to = 0 OR mtime < $to)
              AND ($n IS NULL OR name LIKE $n OR content LIKE $n)
            ORDER BY size DESC LIMIT $l
            """;
        cmd.Parameters.AddWithValue("$k", kind is null ? DBNull.Value : kind);
        cmd.Parameters.AddWithValue("$s", minBytes);
        cmd.Parameters.AddWithValue("$n", nameLike is null ? DBNull.Value : "%" + nameLike + "%");
        cmd.Parameters.AddWithValue("$l", limit);
        cmd.Parameters.AddWithValue("$f", fromFt);
        cmd.Parameters.AddWithValue("$to", toFt);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            list.Add(new ScanFile(rd.GetInt64(0), rd.GetString(1), rd.GetString(2),
                rd.GetString(3), rd.GetInt64(4), DateTime.FromFileTimeUtc(rd.GetInt64(5))));
        return list;
    }

    /// <summary>Path → (size, fs write time) for every indexed file, read once
    /// per scan so a rescan can skip unchanged rows. fsmtime is the change
    /// stamp; the mtime column holds the displayed date, which for photos may
    /// be the EXIF capture date.</summary>
    public Dictionary<string, (long size, long fsmtime)> ScanCompareMap()
    {
        EnsureScanTables();
        // Paths are compared with ordinal, case-sensitive matching, so a path that differs only in
        // case counts as a different file.
        var map = new Dictionary<string, (long, long)>(StringComparer.Ordinal);
        using var cmd = _db.CreateCommand();
        // Rows written before fsmtime existed read back as 0.
        cmd.CommandText = "SELECT path, size, COALESCE(fsmtime,0) FROM scan_files";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) map[rd.GetString(0)] = (rd.GetInt64(1), rd.GetInt64(2));
        return map;
    }

    /// <summary>Returns whether the row must be (re)indexed (new or changed).</summary>
    public bool ScanUpsert(string path, string name, string ext, string kind, long size, DateTime mtimeUtc)
    {
        // Paths marked never-again are skipped.
        if (IsNeverAgainPath(path)) return false;
        EnsureScanTables();
        long ft = mtimeUtc.ToFileTimeUtc();
        // -1 values mark "no row". id 0 means the path is new.
        long id = 0, oldSize = -1, oldFs = -1, oldM = -1;
        using (var q = _db.CreateCommand())
        {
            q.CommandText = "SELECT id, size, COALESCE(fsmtime,0), mtime FROM scan_files WHERE path=$p";
            q.Parameters.AddWithValue("$p", path);
            using var rd = q.ExecuteReader();
            if (rd.Read()) { id = rd.GetInt64(0); oldSize = rd.GetInt64(1); oldFs = rd.GetInt64(2); oldM = rd.GetInt64(3); }
        }
        if (id > 0)
        {
            // A row is unchanged only when both the file stamp and the size match; any other
            // difference falls through to re-index.
            if (oldFs == ft && oldSize == size) return false;          // genuinely unchanged
            // Legacy row (no fsmtime stamp yet): adopt the CURRENT fs time
            // without invalidating — otherwise every resumed scan would
            // re-extract the whole file tree from scratch.
            if (oldFs == 0 && oldSize == size)
            {
                // A photo's mtime may already hold the EXIF capture date, so it is not compared
                // with the file time; any other kind is adopted only when its stored date still
                // equals the file time.
                if (kind == "photo" || oldM == ft)
                {
                    using var fill = _db.CreateCommand();
                    fill.CommandText = "UPDATE scan_files SET fsmtime=$f WHERE id=$i";
                    fill.Parameters.AddWithValue("$f", ft);
                    fill.Parameters.AddWithValue("$i", id);
                    fill.ExecuteNonQuery();
                    return false;
                }
            }
            using var upd = _db.CreateCommand();
            // fsmtime := the new fs stamp (changed); exifdone reset so the EXIF
            // pass re-checks the photo.
            upd.CommandText = "UPDATE scan_files SET size=$s, mtime=$m, fsmtime=$f, indexed=0, exifdone=0 WHERE id=$i";
            upd.Parameters.AddWithValue("$s", size); upd.Parameters.AddWithValue("$m", ft);
            upd.Parameters.AddWithValue("$f", ft);
            upd.Parameters.AddWithValue("$i", id);
            upd.ExecuteNonQuery();
            return true;
        }
        long newId;
        using (var ins = _db.CreateCommand())
        {
            ins.CommandText = "INSERT INTO scan_files(path,name,ext,kind,size,mtime,fsmtime) VALUES($p,$n,$e,$k,$s,$m,$f); SELECT last_insert_rowid();";
            ins.Parameters.AddWithValue("$p", path); ins.Parameters.AddWithValue("$n", name);
            ins.Parameters.AddWithValue("$e", ext); ins.Parameters.AddWithValue("$k", kind);
            ins.Parameters.AddWithValue("$s", size); ins.Parameters.AddWithValue("$m", ft);
            ins.Parameters.AddWithValue("$f", ft);
            // Both statements run in one command, so the scalar is the id of the row that was just
            // inserted.
            newId = (long)ins.ExecuteScalar()!;
        }
        using (var fts = _db.CreateCommand())
        {
            string trail = FolderTrail(path);
            // The keyword row shares the file's id as its rowid. Content starts empty until
            // ScanSetContent fills it.
            fts.CommandText = "INSERT INTO scan_fts(rowid,name,content) VALUES($id,$n,'')";
            fts.Parameters.AddWithValue("$id", newId);
            fts.Parameters.AddWithValue("$n", trail.Length > 0 ? name + "  " + trail : name);
            fts.ExecuteNonQuery();
        }
        return true;
    }

    /// <summary>Adds the "name + folder trail" FTS row for every indexed file
    /// that has none yet, so a file named only by the folders it sits in is
    /// findable. Returns how many rows were added.</summary>
    public int ScanFtsNameBackfill()
    {
        EnsureScanTables();
        var ids = new List<(long Id, string Path, string Name)>();
        using (var q = _db.CreateCommand())
        {
            // These are files with no keyword row, for example rows created before the keyword
            // table. The whole insert runs in one transaction.
            q.CommandText = @"SELECT f.id, f.path, f.name FROM scan_files f
WHERE NOT EXISTS (SELECT 1 FROM scan_fts s WHERE s.rowid = f.id)";
            using var rd = q.ExecuteReader();
            while (rd.Read()) ids.Add((rd.GetInt64(0), rd.GetString(1), rd.GetString(2)));
        }
        if (ids.Count == 0) return 0;
        // The ids are read in full before the transaction opens, so the reader is closed before
        // the writes.
        using var tx = BeginTx();
        foreach (var (id, path, name) in ids)
        {
            using var ins = _db.CreateCommand();
            ins.Transaction = tx;
            string trail = FolderTrail(path);
            ins.CommandText = "INSERT INTO scan_fts(rowid,name,content) VALUES($id,$n,'')";
            ins.Parameters.AddWithValue("$id", id);
            ins.Parameters.AddWithValue("$n", trail.Length > 0 ? name + "  " + trail : name);
            ins.ExecuteNonQuery();
        }
        tx.Commit();
        return ids.Count;
    }

    /// <summary>Next batch of photos after the given id, in id order, so a
    /// resumed pass never revisits a settled row.</summary>
    public List<(long Id, string Path)> PhotosToJudge(long afterId, int limit = 200)
    {
        EnsureScanTables();
        var list = new List<(long, string)>();
        using var q = _db.CreateCommand();
        // Ordering by id with "id > $a" lets the caller pass the last id it saw to resume.
        q.CommandText = "SELECT id, path FROM scan_files WHERE kind='photo' AND id > $a ORDER BY id LIMIT $n";
        q.Parameters.AddWithValue("$a", afterId);
        q.Parameters.AddWithValue("$n", limit);
        using var rd = q.ExecuteReader();
        while (rd.Read()) list.Add((rd.GetInt64(0), rd.GetString(1)));
        return list;
    }

    public void DemoteImages(List<long> ids)
    {
        if (ids.Count == 0) return;
        using var cmd = _db.CreateCommand();
        // The ids are longs joined as numbers, so the list needs no parameters. An empty list
        // returns early because "IN ()" would be invalid.
        cmd.CommandText = "UPDATE scan_files SET kind='image' WHERE id IN (" + string.Join(",", ids) + ")";
        cmd.ExecuteNonQuery();
    }

    /// <summary>Years the photo library spans, with counts (newest first).</summary>
    public List<(int Year, int Count)> PhotoYears(int minCount = 8)
    {
        EnsureScanTables();
        var list = new List<(int, int)>();
        using var cmd = _db.CreateCommand();
        // mtime holds FILETIME ticks. Subtracting the offset and dividing by 10,000,000 gives Unix
        // seconds for 'unixepoch', and the year is then taken in local time.
        cmd.CommandText = @"SELECT CAST(strftime('%Y', (mtime - 116444736000000000) / 10000000, 'unixepoch', 'localtime') AS INTEGER) AS yr,
       COUNT(*) AS n
FROM scan_files
WHERE kind='photo' AND mtime > 0
GROUP BY yr HAVING n >= $min AND yr BETWEEN 1990 AND 2100
ORDER BY yr DESC";
        cmd.Parameters.AddWithValue("$min", minCount);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) list.Add((rd.GetInt32(0), rd.GetInt32(1)));
        return list;
    }

    /// <summary>Re-read real capture dates (EXIF) for a batch of photos not yet
    /// checked and move their mtime to it; the exifdone marker keeps a row from
    /// being checked twice. Returns (examined, corrected) for the log line.</summary>
    public (int Done, int Corrected) BackfillPhotoDates(int limit = 400)
    {
        EnsureScanTables();
        var batch = new List<(long Id, string Path, long Mtime)>();
        using (var q = _db.CreateCommand())
        {
            // There is no ORDER BY. Each batch sets exifdone=1 on every row it reads, so repeated
            // calls work through all photos.
            q.CommandText = "SELECT id,path,mtime FROM scan_files WHERE kind='photo' AND COALESCE(exifdone,0)=0 LIMIT $l";
            q.Parameters.AddWithValue("$l", limit);
            using var rd = q.ExecuteReader();
            while (rd.Read()) batch.Add((rd.GetInt64(0), rd.GetString(1), rd.GetInt64(2)));
        }
        if (batch.Count == 0) return (0, 0);

        // Decode dates OUTSIDE the write transaction (the expensive part), then
        // land every row + its exifdone flag in ONE transaction — a per-row auto
        // commit was a sync disk flush each.
        var reads = new List<(long Id, long? TakenFt, long Mtime)>(batch.Count);
        foreach (var (id, path, mtime) in batch)
        {
            long? takenFt = null;
            // A missing or unreadable file leaves takenFt null, so the row is marked done with its
            // date untouched rather than failing the batch.
            try { if (File.Exists(path)) { var dt = PhotoDate.TakenUtc(path); if (dt is not null) takenFt = dt.Value.ToFileTimeUtc(); } }
            catch { /* unreadable now -> just mark it done */ }
            reads.Add((id, takenFt, mtime));
        }
        int corrected = 0;
        // The writes begin only after every decode has finished, so the transaction stays short.
        using var tx = BeginTx();
        foreach (var (id, takenFt, mtime) in reads)
        {
            using var u = _db.CreateCommand();
            u.Transaction = tx;
            // The file is only rewritten when EXIF gave a date that differs from the stored one. A
            // photo with no readable date still gets exifdone=1, so it is never decoded again.
            if (takenFt is { } ft && ft != mtime)
            {
                u.CommandText = "UPDATE scan_files SET mtime=$m, exifdone=1 WHERE id=$id";
                u.Parameters.AddWithValue("$m", ft);
                corrected++;
            }
            else u.CommandText = "UPDATE scan_files SET exifdone=1 WHERE id=$id";
            u.Parameters.AddWithValue("$id", id);
            u.ExecuteNonQuery();
        }
        tx.Commit();
        return (batch.Count, corrected);
    }

    public List<ScanFile> ScanPending(int limit)
    {
        EnsureScanTables();
        var list = new List<ScanFile>();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT id,path,name,kind,size,mtime FROM scan_files WHERE indexed=0 ORDER BY mtime DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$l", limit);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            list.Add(new ScanFile(rd.GetInt64(0), rd.GetString(1), rd.GetString(2),
                rd.GetString(3), rd.GetInt64(4), DateTime.FromFileTimeUtc(rd.GetInt64(5))));
        return list;
    }

    public string? ScanContent(long id)
    {
        EnsureScanTables();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT content FROM scan_files WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Up to three nearest folder names above the file, skipping
    /// Drive/user boilerplate folders, outermost first and space-separated,
    /// so a file is also findable by the folders it sits in.</summary>
    public static string FolderTrail(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            string? dir = Path.GetDirectoryName(path);
            var domain = new List<string>();
            // At most three folder names are kept. Skipped names such as "Users" or the current
            // user do not count toward the three.
            for (; !string.IsNullOrEmpty(dir) && domain.Count < 3; dir = Path.GetDirectoryName(dir))
            {
                string? seg = Path.GetFileName(dir);
                // The drive root has no file name part, so the climb stops there.
                if (string.IsNullOrEmpty(seg)) break;
                if (!seg.Equals("My Drive", StringComparison.OrdinalIgnoreCase) &&
                    !seg.Equals("Users", StringComparison.OrdinalIgnoreCase) &&
                    !seg.Equals("OneDrive", StringComparison.OrdinalIgnoreCase) &&
                    !seg.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase))
                    domain.Add(seg);
            }
            // Names were collected innermost first, so reversing them gives outermost first. For
            // example "C:\Users\me\Docs\Tax\2023\a.pdf" gives "Docs Tax 2023".
            domain.Reverse();
            return string.Join(" ", domain);
        }
        catch { return ""; }
    }

    public void ScanSetContent(long id, string name, string content, float[]? vec)
    {
        EnsureScanTables();
        using var tx = BeginTx();
        string? path;
        using (var q = _db.CreateCommand())
        {
            q.Transaction = tx;
            q.CommandText = "SELECT path FROM scan_files WHERE id=$id";
            q.Parameters.AddWithValue("$id", id);
            path = q.ExecuteScalar() as string;
        }
        using (var u = _db.CreateCommand())
        {
            u.Transaction = tx;
            // Setting pdffull=1 here means a freshly indexed PDF is not queued by
            // PdfBackfillBatch.
            u.CommandText = "UPDATE scan_files SET content=$c, vec=$v, indexed=1, pdffull=1, upright=1 WHERE id=$id";
            u.Parameters.AddWithValue("$c", content);
            u.Parameters.AddWithValue("$v", vec is null ? DBNull.Value : FloatsToBytes(vec));
            u.Parameters.AddWithValue("$id", id);
            u.ExecuteNonQuery();
        }
        // Keyword index = name + folder trail + content, so file text is findable.
        string trail = FolderTrail(path);
        using var f = _db.CreateCommand();
        f.Transaction = tx;
        // The keyword row is deleted and inserted again rather than updated, so the rowid always
        // matches the file id even when no row existed yet.
        f.CommandText = "DELETE FROM scan_fts WHERE rowid=$id; INSERT INTO scan_fts(rowid,name,content) VALUES($id,$n,$c)";
        f.Parameters.AddWithValue("$id", id);
        f.Parameters.AddWithValue("$n", trail.Length > 0 ? name + "  " + trail : name);
        f.Parameters.AddWithValue("$c", content);
        f.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>Batch of indexed PDFs whose full text hasn't been read yet, newest first.</summary>
    public List<(long Id, string Path, string Name, long Size)> PdfBackfillBatch(int limit)
    {
        EnsureScanTables();
        var list = new List<(long, string, string, long)>();
        using var cmd = _db.CreateCommand();
        // Only rows that already have content are queued. The ".pdf" test is on the lower-cased
        // path, not the ext column.
        cmd.CommandText = "SELECT id,path,name,size FROM scan_files WHERE indexed=1 AND COALESCE(pdffull,0)=0 AND lower(path) LIKE '%.pdf' ORDER BY mtime DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$l", limit);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) list.Add((rd.GetInt64(0), rd.GetString(1), rd.GetString(2), rd.GetInt64(3)));
        return list;
    }

    public void ScanSetPdfText(long id, string name, string content)
    {
        EnsureScanTables();
        using var tx = BeginTx();
        string? path = null;
        int oldLen = 0;
        using (var q = _db.CreateCommand())
        {
            q.Transaction = tx;
            q.CommandText = "SELECT path, LENGTH(COALESCE(content,'')) FROM scan_files WHERE id=$id";
            q.Parameters.AddWithValue("$id", id);
            using var rd = q.ExecuteReader();
            if (rd.Read()) { path = rd.IsDBNull(0) ? null : rd.GetString(0); oldLen = rd.GetInt32(1); }
        }
        // Text is replaced only when it is longer than what is stored, so a shorter full read
        // never overwrites a richer earlier extract. pdffull is set either way.
        bool grew = content.Length > oldLen;
        using (var u = _db.CreateCommand())
        {
            u.Transaction = tx;
            u.CommandText = grew ? "UPDATE scan_files SET content=$c, pdffull=1 WHERE id=$id" : "UPDATE scan_files SET pdffull=1 WHERE id=$id";
            if (grew) u.Parameters.AddWithValue("$c", content);
            u.Parameters.AddWithValue("$id", id);
            u.ExecuteNonQuery();
        }
        if (grew)
        {
            string trail = FolderTrail(path);
            using var f = _db.CreateCommand();
            f.Transaction = tx;
            f.CommandText = "DELETE FROM scan_fts WHERE rowid=$id; INSERT INTO scan_fts(rowid,name,content) VALUES($id,$n,$c)";
            f.Parameters.AddWithValue("$id", id);
            f.Parameters.AddWithValue("$n", trail.Length > 0 ? name + "  " + trail : name);
            f.Parameters.AddWithValue("$c", content);
            f.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Re-base captured file payloads (and their shots) from the data
    /// dir the rows were recorded under to this one. The old dir is taken from
    /// the newest shot path, or else the newest file payload path.
    /// Returns (shots repointed, files repointed).</summary>
    public (int Shots, int Files) RebaseVaultPaths()
    {
        int Move(string column, string oldPrefix, string newPrefix)
        {
            using var u = _db.CreateCommand();
            // The prefix is matched without regard to case on the first $len characters, and the
            // rest of the path is kept. For example, old "C:\A\shots\" (length 11) plus "x.png"
            // becomes new prefix + "x.png".
            u.CommandText = $"UPDATE blocks SET {column} = $new || substr({column}, $len + 1) WHERE substr({column}, 1, $len) = $old COLLATE NOCASE";
            u.Parameters.AddWithValue("$new", newPrefix);
            u.Parameters.AddWithValue("$old", oldPrefix);
            u.Parameters.AddWithValue("$len", oldPrefix.Length);
            return u.ExecuteNonQuery();
        }
        string? sample;
        using (var q = _db.CreateCommand())
        {
            q.CommandText = "SELECT shot FROM blocks WHERE shot IS NOT NULL AND shot != '' ORDER BY id DESC LIMIT 1";
            sample = q.ExecuteScalar() as string;
        }
        string marker = @"\shots\";
        if (string.IsNullOrEmpty(sample))
        {
            using var q = _db.CreateCommand();
            q.CommandText = @"SELECT target FROM blocks WHERE target LIKE '%\files\%' ORDER BY id DESC LIMIT 1";
            sample = q.ExecuteScalar() as string;
            marker = @"\files\";
        }
        if (string.IsNullOrEmpty(sample)) return (0, 0);
        // The last match of the marker is used, so a data folder whose own path contains "\shots\"
        // still splits at the payload folder.
        int cut = sample.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
        // A marker at position 0 or absent leaves no folder to strip, so nothing is moved.
        if (cut <= 0) return (0, 0);
        string oldDir = sample[..cut].TrimEnd('\\');
        // When the stored folder already equals DataDir, running this again is a no-op.
        if (string.Equals(oldDir, DataDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return (0, 0); // rows already ours; nothing to re-home
        // The old folder comes from one sample row. Rows recorded under any other folder keep
        // their paths.
        int shots = Move("shot", oldDir + @"\shots\", ShotsDir.TrimEnd('\\') + @"\");
        int files = Move("target", oldDir + @"\files\", FilesDir.TrimEnd('\\') + @"\");
        return (shots, files);
    }

    /// <summary>Start this release's PDF full-text catch-up: once per catch-up
    /// version, short settled PDFs are queued again, and interrupted ones
    /// always are. Returns how many are left.</summary>
    public int PdfBackfillBegin()
    {
        EnsureScanTables();
        // The short-PDF re-queue runs once per catch-up marker. After "v2" is saved it is skipped
        // on later starts.
        if (GetSetting("pdf:catchup") != "v2")
        {
            // Only PDFs whose stored text is 6000 characters or fewer are queued again. Longer
            // ones are left as settled.
            Exec("UPDATE scan_files SET pdffull=0 WHERE pdffull=1 AND indexed=1 AND lower(path) LIKE '%.pdf' AND LENGTH(COALESCE(content,'')) <= 6000");
            SetSetting("pdf:catchup", "v2");
        }
        // Rows left at pdffull=2 are queued again on every start.
        Exec("UPDATE scan_files SET pdffull=0 WHERE pdffull=2");
        return PdfBackfillLeft();
    }

    public int PdfBackfillLeft()
    {
        EnsureScanTables();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM scan_files WHERE indexed=1 AND COALESCE(pdffull,0)=0 AND lower(path) LIKE '%.pdf'";
        // COUNT always returns a row. The "?? 0" guards only a null scalar.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }
}
