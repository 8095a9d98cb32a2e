using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Recall;

// The Librarian's rows (lib_read, lib_log), the picture vectors (pic_vec), music covers and the
// background repair passes' work lists.
public partial class Store
{
    /// <summary>The chain that holds portals parked on the bench (none by default).</summary>
    public static long PortalBenchId { get; set; }

    // ---- the Librarian: which shelf each picture went to, and its thoughts log ----

    private void EnsureLibRead()
    {
        if (_libReadReady) return;
        Exec("CREATE TABLE IF NOT EXISTS lib_read(block_id INTEGER PRIMARY KEY, shelf TEXT, by_you INTEGER NOT NULL DEFAULT 0, at INTEGER NOT NULL);" +
             "CREATE TABLE IF NOT EXISTS lib_log(id INTEGER PRIMARY KEY, at INTEGER NOT NULL, json TEXT NOT NULL);" +
             "CREATE INDEX IF NOT EXISTS ix_lib_log_at ON lib_log(at);");
        _libReadReady = true;
    }

    /// <summary>A picture that has just been seen (its first seen-caption) is read again by the Librarian —
    /// unless you shelved it yourself.</summary>
    private void LibRereadOnSight(long blockId, SqliteTransaction? tx)
    {
        EnsureLibRead();
        using var c = _db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "DELETE FROM lib_read WHERE block_id=$b AND by_you=0";
        c.Parameters.AddWithValue("$b", blockId);
        c.ExecuteNonQuery();
    }

    /// <summary>True when the new OCR brings the block's first seen-caption.</summary>
    private bool FirstSight(long blockId, string ocr)
    {
        if (ocr == null || !ocr.Contains("[seen:", StringComparison.Ordinal)) return false;
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT COALESCE(ocr,'') FROM blocks WHERE id=$id";
        c.Parameters.AddWithValue("$id", blockId);
        return c.ExecuteScalar() is string old && !old.Contains("[seen:", StringComparison.Ordinal);
    }

    public string? LibShelfOf(long blockId)
    {
        EnsureLibRead();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT shelf FROM lib_read WHERE block_id=$b";
        c.Parameters.AddWithValue("$b", blockId);
        return c.ExecuteScalar() as string;
    }

    private void WriteLibShelf(long blockId, string? shelf, bool byYou)
    {
        EnsureLibRead();
        using var c = _db.CreateCommand();
        c.CommandText = "INSERT INTO lib_read(block_id,shelf,by_you,at) VALUES($b,$s,$y,$t) " +
                        "ON CONFLICT(block_id) DO UPDATE SET shelf=$s, by_you=$y, at=$t";
        c.Parameters.AddWithValue("$b", blockId);
        c.Parameters.AddWithValue("$s", (object?)shelf ?? DBNull.Value);
        c.Parameters.AddWithValue("$y", byYou ? 1 : 0);
        c.Parameters.AddWithValue("$t", DateTime.UtcNow.ToFileTimeUtc());
        c.ExecuteNonQuery();
    }

    /// <summary>The Librarian's pick for a picture ("-" = read, stays where it is).</summary>
    public void SetLibShelf(long blockId, string shelf) => WriteLibShelf(blockId, shelf, false);

    /// <summary>You moved the picture to this shelf: the Librarian never re-reads it.</summary>
    public void SetLibShelfByYou(long blockId, string shelf) => WriteLibShelf(blockId, shelf, true);

    /// <summary>Undo: the shelf a picture had before (null = it had not been read).</summary>
    public void RestoreLibShelf(long blockId, string? previous)
    {
        if (previous != null) { WriteLibShelf(blockId, previous, false); return; }
        EnsureLibRead();
        using var c = _db.CreateCommand();
        c.CommandText = "DELETE FROM lib_read WHERE block_id=$b";
        c.Parameters.AddWithValue("$b", blockId);
        c.ExecuteNonQuery();
    }

    /// <summary>Appends one thought (JSON) to the Librarian's log, keeping at most
    /// <paramref name="keep"/> newest entries.</summary>
    public void AddLibLog(string json, int keep)
    {
        EnsureLibRead();
        using var c = _db.CreateCommand();
        c.CommandText = "INSERT INTO lib_log(at,json) VALUES($t,$j);" +
                        "DELETE FROM lib_log WHERE id <= (SELECT id FROM lib_log ORDER BY id DESC LIMIT 1 OFFSET $k);";
        c.Parameters.AddWithValue("$t", DateTime.UtcNow.ToFileTimeUtc());
        c.Parameters.AddWithValue("$j", json);
        c.Parameters.AddWithValue("$k", Math.Max(1, keep));
        c.ExecuteNonQuery();
    }

    /// <summary>The thoughts logged since a time, oldest first (the newest <paramref name="limit"/>).</summary>
    public List<string> LibLogSince(DateTime sinceUtc, int limit)
    {
        EnsureLibRead();
        var list = new List<string>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT json FROM (SELECT id, json FROM lib_log WHERE at >= $s ORDER BY id DESC LIMIT $l) ORDER BY id";
        c.Parameters.AddWithValue("$s", sinceUtc.ToUniversalTime().ToFileTimeUtc());
        c.Parameters.AddWithValue("$l", limit);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>What the Librarian did since a time: pictures read, how many were shelved, the shelves
    /// used, when it last read, and how many new shelves it opened.</summary>
    public (int NewCount, int Filed, List<string> Shelves, DateTime LastAtUtc, int NewShelves) LibSummarySince(DateTime sinceUtc)
    {
        int n = 0, filed = 0, fresh = 0;
        var shelves = new List<string>();
        var last = sinceUtc;
        foreach (var json in LibLogSince(sinceUtc, int.MaxValue))
        {
            LibThought? t;
            try { t = System.Text.Json.JsonSerializer.Deserialize<LibThought>(json); } catch { continue; }
            if (t == null) continue;
            n++;
            if (t.AtUtc > last) last = t.AtUtc;
            if (t.Shelf.Length == 0) continue;
            filed++;
            shelves.Add(t.Shelf);
            if (t.ShelfNew) fresh++;
        }
        return (n, filed, shelves, last, fresh);
    }

    /// <summary>(pictures read, pictures in the library, seconds left at the recent pace, pictures per second).</summary>
    public (int Classified, int Total, int Seconds, double Sps) LibTotals()
    {
        EnsureLibRead();
        using var c = _db.CreateCommand();
        c.CommandText = $"SELECT (SELECT COUNT(*) FROM lib_read lr JOIN blocks b ON b.id=lr.block_id WHERE {LibPicWhere})," +
                        $" (SELECT COUNT(*) FROM blocks b WHERE {LibPicWhere} AND b.id IN (SELECT rowid FROM blocks_fts))," +
                        " (SELECT COUNT(*) FROM lib_log WHERE at >= $since)";
        c.Parameters.AddWithValue("$since", DateTime.UtcNow.AddMinutes(-10).ToFileTimeUtc());
        using var r = c.ExecuteReader();
        r.Read();
        int done = r.GetInt32(0), total = r.GetInt32(1);
        double sps = r.GetInt32(2) / 600.0;
        return (done, total, sps > 0 ? (int)(Math.Max(0, total - done) / sps) : 0, sps);
    }

    /// <summary>A random sample of picture blocks (for the Librarian's test read).</summary>
    public List<long> LibSample(int n)
    {
        var ids = new List<long>();
        using var c = _db.CreateCommand();
        c.CommandText = $"SELECT b.id FROM blocks b WHERE {LibPicWhere} AND b.id IN (SELECT rowid FROM blocks_fts) ORDER BY random() LIMIT $n";
        c.Parameters.AddWithValue("$n", n);
        using var r = c.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>The newest live, non-machinery blocks with what the Librarian reads of them
    /// (and their stored embedding, when there is one).</summary>
    public List<LibRow> LibrarianRows(int limit)
    {
        EnsureDigestColumn();
        var list = new List<LibRow>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT b.id, b.digest, b.title, b.app, COALESCE(b.proc,''), COALESCE(b.ocr,''), b.created, b.embedding FROM blocks b " +
                        "WHERE b.id IN (SELECT rowid FROM blocks_fts) AND (b.proc IS NULL OR b.proc NOT LIKE '\\_\\_%' ESCAPE '\\') " +
                        "ORDER BY b.created DESC LIMIT $l";
        c.Parameters.AddWithValue("$l", limit);
        using var r = c.ExecuteReader();
        while (r.Read())
            list.Add(new LibRow
            {
                Id = r.GetInt64(0), Digest = r.IsDBNull(1) ? null! : r.GetString(1), Title = r.GetString(2), App = r.GetString(3),
                Proc = r.GetString(4), Ocr = r.GetString(5), CreatedUtc = DateTime.FromFileTimeUtc(r.GetInt64(6)),
                Vec = r.IsDBNull(7) ? null! : BytesToFloats((byte[])r[7]),
            });
        return list;
    }

    /// <summary>blockId → the topic chains that hold it.</summary>
    public Dictionary<long, List<long>> TopicMembership()
    {
        var map = new Dictionary<long, List<long>>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT cb.block_id, cb.chain_id FROM chain_blocks cb JOIN chains c ON c.id=cb.chain_id WHERE c.kind=$k";
        c.Parameters.AddWithValue("$k", (int)ChainKind.Topic);
        using var r = c.ExecuteReader();
        while (r.Read()) (map.TryGetValue(r.GetInt64(0), out var l) ? l : map[r.GetInt64(0)] = new()).Add(r.GetInt64(1));
        return map;
    }

    // ---- picture vectors (pic_vec: 512 signed bytes per picture block) ----

    private void EnsurePicVec()
    {
        if (_picReady) return;
        Exec("CREATE TABLE IF NOT EXISTS pic_vec(block_id INTEGER PRIMARY KEY, vec BLOB)");
        _picReady = true;
    }

    /// <summary>Picture blocks not looked at yet: (id, picture file, the screenshot as a fallback).</summary>
    public List<(long Id, string? FilePath, string? AltPath)> PicVecTodo(int limit)
    {
        EnsurePicVec();
        var list = new List<(long, string?, string?)>();
        using var c = _db.CreateCommand();
        c.CommandText = $"SELECT b.id, b.target, b.shot FROM blocks b WHERE {PicWhere} AND b.id NOT IN (SELECT block_id FROM pic_vec) " +
                        "AND b.id IN (SELECT rowid FROM blocks_fts) ORDER BY b.id DESC LIMIT $l";
        c.Parameters.AddWithValue("$l", limit);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.IsDBNull(1) ? null : r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2)));
        return list;
    }

    public int PicVecTodoCount()
    {
        EnsurePicVec();
        using var c = _db.CreateCommand();
        c.CommandText = $"SELECT COUNT(*) FROM blocks b WHERE {PicWhere} AND b.id NOT IN (SELECT block_id FROM pic_vec) AND b.id IN (SELECT rowid FROM blocks_fts)";
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>Stores looked-at pictures; a null vector marks one that could not be read (not retried).</summary>
    public void SetPicVecs(IEnumerable<(long Id, byte[]? Vec)> rows)
    {
        EnsurePicVec();
        using var tx = BeginTx();
        foreach (var (id, vec) in rows)
        {
            using var c = _db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "INSERT OR REPLACE INTO pic_vec(block_id,vec) VALUES($b,$v)";
            c.Parameters.AddWithValue("$b", id);
            c.Parameters.AddWithValue("$v", (object?)vec ?? DBNull.Value);
            c.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public List<(long Id, byte[] Vec)> AllPicVecs()
    {
        EnsurePicVec();
        var list = new List<(long, byte[])>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT p.block_id, p.vec FROM pic_vec p WHERE p.vec IS NOT NULL AND p.block_id IN (SELECT rowid FROM blocks_fts)";
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), (byte[])r[1]));
        return list;
    }

    /// <summary>Drops every picture vector (a new picture model re-reads them all).</summary>
    public void ClearPicVecs() { EnsurePicVec(); Exec("DELETE FROM pic_vec"); }

    /// <summary>Of these blocks, the ones that are live pictures.</summary>
    public HashSet<long> PicSearchable(IReadOnlyCollection<long> ids)
    {
        var set = new HashSet<long>();
        foreach (var chunk in ids.Distinct().Chunk(400))
        {
            using var c = _db.CreateCommand();
            c.CommandText = $"SELECT b.id FROM blocks b WHERE b.id IN ({string.Join(",", chunk.Select((_, i) => "$i" + i))}) AND {PicWhere} AND b.id IN (SELECT rowid FROM blocks_fts)";
            for (int i = 0; i < chunk.Length; i++) c.Parameters.AddWithValue("$i" + i, chunk[i]);
            using var r = c.ExecuteReader();
            while (r.Read()) set.Add(r.GetInt64(0));
        }
        return set;
    }

    private static readonly Regex IntentWords = new(@"\b(my|mine|me|our|ours|we|us|i|family|mom|mum|dad|wife|husband|son|daughter|kids?|baby|grandma|grandpa|home|love|favou?rite)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A caption in personal words ("my", "our", "family"…) marks a picture someone meant to keep.</summary>
    public static bool IsIntent(string? caption) => !string.IsNullOrWhiteSpace(caption) && IntentWords.IsMatch(caption);

    // ---- music covers (blocks.media_poster_state: 0 unknown, 1 cover found, 2 refused, 3 checked, -1 none) ----

    private void EnsurePosterCol()
    {
        if (_posterColReady) return;
        TryExec("ALTER TABLE blocks ADD COLUMN media_poster_state INTEGER");
        _posterColReady = true;
    }

    public void SetPosterState(long blockId, int state)
    {
        EnsurePosterCol();
        using var c = _db.CreateCommand();
        c.CommandText = "UPDATE blocks SET media_poster_state=$s WHERE id=$id";
        c.Parameters.AddWithValue("$s", state);
        c.Parameters.AddWithValue("$id", blockId);
        c.ExecuteNonQuery();
    }

    /// <summary>A cover found for a block: with a tag (a fix run) it is written, encrypted, as the block's
    /// picture — over its stored cover when that lives in the shots folder, else as a new file there —
    /// and the poster state set to 1; with an empty tag (a dry run) nothing is written. Returns the log line.</summary>
    public string PendingPoster(string source, long blockId, string kind, byte[]? bytes, string tag)
    {
        var b = GetBlock(blockId);
        if (b == null) return $"[{kind}] {source}: block {blockId} is gone";
        if (bytes is not { Length: > 0 }) return $"[{kind}] {source}: #{blockId} \"{b.Title}\" — no picture";
        if (string.IsNullOrEmpty(tag)) return $"[{kind}] {source}: #{blockId} \"{b.Title}\" — cover found ({bytes.Length:N0} bytes), dry run";
        var shots = Path.GetFullPath(ShotsDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = !string.IsNullOrEmpty(b.ScreenshotPath) && Path.GetFullPath(b.ScreenshotPath).StartsWith(shots, StringComparison.OrdinalIgnoreCase)
            ? b.ScreenshotPath : Path.Combine(ShotsDir, $"thumb_{Guid.NewGuid():N}.png");
        ShotCrypto.EncryptToFile(bytes, path);
        UpdateScreenshotPath(blockId, path);
        SetPosterState(blockId, 1);
        return $"[{kind}] {source}: #{blockId} \"{b.Title}\" — cover written ({tag})";
    }

    /// <summary>Music blocks: (id, title, song file, stored cover, window title).</summary>
    public List<(long, string, string, string, string)> SongRows()
    {
        var list = new List<(long, string, string, string, string)>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id, title, COALESCE(target,''), COALESCE(shot,''), COALESCE(window,'') FROM blocks WHERE target IS NOT NULL AND " +
                        "(lower(target) GLOB '*.mp3' OR lower(target) GLOB '*.m4a' OR lower(target) GLOB '*.flac' OR lower(target) GLOB '*.wav' OR lower(target) GLOB '*.ogg') " +
                        "AND id IN (SELECT rowid FROM blocks_fts) ORDER BY id";
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4)));
        return list;
    }

    /// <summary>A cover another block at the same target already wears: (its path, that block's id).</summary>
    public (string? Path, long BlockId) ArtKnownForTarget(string target)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT shot, id FROM blocks WHERE target=$t AND shot IS NOT NULL AND shot <> '' ORDER BY id DESC";
        c.Parameters.AddWithValue("$t", target);
        using var r = c.ExecuteReader();
        while (r.Read())
            if (File.Exists(r.GetString(0))) return (r.GetString(0), r.GetInt64(1));
        return (null, 0);
    }

    /// <summary>Chains holding at least one audio block.</summary>
    public HashSet<long> ChainsWithAudio()
    {
        var set = new HashSet<long>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT DISTINCT cb.chain_id FROM chain_blocks cb JOIN blocks b ON b.id=cb.block_id WHERE b.target IS NOT NULL AND " +
                        "(lower(b.target) GLOB '*.mp3' OR lower(b.target) GLOB '*.m4a' OR lower(b.target) GLOB '*.flac' OR lower(b.target) GLOB '*.wav' OR lower(b.target) GLOB '*.ogg' OR b.proc=$m)";
        c.Parameters.AddWithValue("$m", Block.MusicProc);
        using var r = c.ExecuteReader();
        while (r.Read()) set.Add(r.GetInt64(0));
        return set;
    }

    // ---- work lists of the background repair passes ----

    /// <summary>Chain rows pointing at no block: removed. Returns how many.</summary>
    public int PurgePhantomChainRows()
    {
        using var c = _db.CreateCommand();
        c.CommandText = "DELETE FROM chain_blocks WHERE block_id NOT IN (SELECT id FROM blocks)";
        return c.ExecuteNonQuery();
    }

    /// <summary>Blocks with a screenshot but no OCR text yet: (id, shot, title, app), newest first.</summary>
    public List<(long Id, string Path, string Start, string App)> BlocksNeedingOcr(int limit)
    {
        var list = new List<(long, string, string, string)>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id, shot, title, app FROM blocks WHERE shot IS NOT NULL AND shot <> '' AND (ocr IS NULL OR ocr='') " +
                        "AND id IN (SELECT rowid FROM blocks_fts) ORDER BY id DESC LIMIT $l";
        c.Parameters.AddWithValue("$l", limit);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3)));
        return list;
    }

    /// <summary>Blocks with a screenshot but no OCR word boxes yet: (id, shot), newest first.</summary>
    public List<(long Id, string Path)> BlocksNeedingBoxes(int limit)
    {
        var list = new List<(long, string)>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id, shot FROM blocks WHERE shot IS NOT NULL AND shot <> '' AND id NOT IN (SELECT block_id FROM ocr_boxes) " +
                        "AND id IN (SELECT rowid FROM blocks_fts) ORDER BY id DESC LIMIT $l";
        c.Parameters.AddWithValue("$l", limit);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1)));
        return list;
    }

    private static readonly string[] BrowserApps = { "Chrome", "Google Chrome", "Edge", "Microsoft Edge", "Firefox", "Brave", "Opera", "Vivaldi" };

    /// <summary>Browser captures with a screenshot at or below an id cursor (the scrub walks down):
    /// (id, shot, app, title, ocr).</summary>
    public List<(long Id, string Path, string App, string Title, string Ocr)> BrowserBlocksBelow(long cursor, int limit)
    {
        var list = new List<(long, string, string, string, string)>();
        using var c = _db.CreateCommand();
        var names = BrowserApps.Select((_, i) => "$a" + i).ToList();
        c.CommandText = $"SELECT id, shot, app, title, COALESCE(ocr,'') FROM blocks WHERE id <= $c AND shot IS NOT NULL AND shot <> '' " +
                        $"AND (app IN ({string.Join(",", names)}) OR lower(proc) IN ('chrome','msedge','firefox','brave','opera','vivaldi')) ORDER BY id DESC LIMIT $l";
        for (int i = 0; i < BrowserApps.Length; i++) c.Parameters.AddWithValue("$a" + i, BrowserApps[i]);
        c.Parameters.AddWithValue("$c", cursor);
        c.Parameters.AddWithValue("$l", limit);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4)));
        return list;
    }

    /// <summary>Auto-captured blocks of AI-chat apps that you never kept: no 🏷, no clip, no topic-chain home.</summary>
    public List<long> AutoAiChatCaptureIds(IEnumerable<string> apps)
    {
        var a = apps.ToList();
        var ids = new List<long>();
        if (a.Count == 0) return ids;
        using var c = _db.CreateCommand();
        var names = a.Select((_, i) => "$a" + i).ToList();
        c.CommandText = $"SELECT b.id FROM blocks b WHERE b.app COLLATE NOCASE IN ({string.Join(",", names)}) " +
                        "AND instr(COALESCE(b.ocr,''), '🏷') = 0 AND (b.proc IS NULL OR b.proc NOT LIKE '\\_\\_%' ESCAPE '\\') " +
                        "AND b.id IN (SELECT rowid FROM blocks_fts) " +
                        "AND NOT EXISTS (SELECT 1 FROM chain_blocks cb JOIN chains ch ON ch.id=cb.chain_id WHERE cb.block_id=b.id AND ch.kind=$topic)";
        for (int i = 0; i < a.Count; i++) c.Parameters.AddWithValue("$a" + i, a[i]);
        c.Parameters.AddWithValue("$topic", (int)ChainKind.Topic);
        using var r = c.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>Recent live blocks with no 🏷 keywords yet, newest first.</summary>
    public List<Block> BlocksWithoutTags(int limit) =>
        ReadBlocks($"SELECT {BlockCols} FROM blocks b WHERE instr(COALESCE(b.ocr,''), '🏷') = 0 AND b.id IN (SELECT rowid FROM blocks_fts) " +
                   "AND (b.proc IS NULL OR b.proc NOT LIKE '\\_\\_%' ESCAPE '\\') ORDER BY b.created DESC LIMIT $l",
            c => c.Parameters.AddWithValue("$l", limit));

    /// <summary>Grabbed files (a file target) that wear a thumbnail face, whose OCR is still short.</summary>
    public List<Block> GrabbedFileBlocksWithThumbFace(int maxChars) =>
        ReadBlocks($"SELECT {BlockCols} FROM blocks b WHERE b.target IS NOT NULL AND b.target NOT LIKE '%://%' AND b.shot IS NOT NULL AND b.shot <> '' " +
                   "AND LENGTH(COALESCE(b.ocr,'')) < $n AND b.id IN (SELECT rowid FROM blocks_fts) ORDER BY b.id DESC",
            c => c.Parameters.AddWithValue("$n", maxChars));

    /// <summary>Chains your captures from this site/app went to lately: (chain id, how many of the
    /// last <paramref name="window"/> such captures), busiest first, at least <paramref name="min"/>.</summary>
    public List<(long, int)> ChainsForContext(string? host, string? app, int window, int min)
    {
        var list = new List<(long, int)>();
        if (string.IsNullOrWhiteSpace(host) && string.IsNullOrWhiteSpace(app)) return list;
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT cb.chain_id, COUNT(*) n FROM (SELECT id FROM blocks WHERE " +
                        "(($h <> '' AND target LIKE $hl) OR ($a <> '' AND app=$a)) ORDER BY id DESC LIMIT $w) r " +
                        "JOIN chain_blocks cb ON cb.block_id=r.id JOIN chains ch ON ch.id=cb.chain_id WHERE ch.kind=$topic " +
                        "GROUP BY cb.chain_id HAVING n >= $min ORDER BY n DESC";
        c.Parameters.AddWithValue("$h", host ?? "");
        c.Parameters.AddWithValue("$hl", "%://" + (host ?? "") + "%");
        c.Parameters.AddWithValue("$a", app ?? "");
        c.Parameters.AddWithValue("$w", window);
        c.Parameters.AddWithValue("$topic", (int)ChainKind.Topic);
        c.Parameters.AddWithValue("$min", min);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetInt32(1)));
        return list;
    }

    // ---- the digester's and the sweeps' work lists ----

    private const string LiveNotMachinery = "b.id IN (SELECT rowid FROM blocks_fts) AND (b.proc IS NULL OR b.proc NOT LIKE '\\_\\_%' ESCAPE '\\')";

    /// <summary>Live blocks with no digest yet, newest first.</summary>
    public List<Block> BlocksMissingDigest(int limit)
    {
        EnsureDigestColumn();
        return ReadBlocks($"SELECT {BlockCols} FROM blocks b WHERE (b.digest IS NULL OR b.digest='') AND {LiveNotMachinery} ORDER BY b.id DESC LIMIT $l",
            c => c.Parameters.AddWithValue("$l", limit));
    }

    public int CountMissingDigests()
    {
        EnsureDigestColumn();
        using var c = _db.CreateCommand();
        c.CommandText = $"SELECT COUNT(*) FROM blocks b WHERE (b.digest IS NULL OR b.digest='') AND {LiveNotMachinery}";
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>Live blocks with a screenshot that no vision caption (👁 digest, [seen:] tag) covers yet
    /// and that are not marked unreadable (·), newest first.</summary>
    public List<Block> BlocksNeedingVision(int limit)
    {
        EnsureDigestColumn();
        return ReadBlocks($"SELECT {BlockCols} FROM blocks b WHERE b.shot IS NOT NULL AND b.shot <> '' AND COALESCE(b.digest,'') NOT LIKE '👁%' " +
                          $"AND COALESCE(b.digest,'') <> '·' AND COALESCE(b.ocr,'') NOT LIKE '%[seen:%' AND {LiveNotMachinery} ORDER BY b.id DESC LIMIT $l",
            c => c.Parameters.AddWithValue("$l", limit));
    }

    /// <summary>Receipts (by digest, title or text) with a screenshot whose total has not been read
    /// yet (no [total: …] in the text), newest first.</summary>
    public List<Block> BlocksNeedingTotalRead(int limit)
    {
        EnsureDigestColumn();
        return ReadBlocks($"SELECT {BlockCols} FROM blocks b WHERE b.shot IS NOT NULL AND b.shot <> '' AND COALESCE(b.ocr,'') NOT LIKE '%[total:%' " +
                          "AND (lower(COALESCE(b.digest,'')) LIKE '%receipt%' OR lower(b.title) LIKE '%receipt%' OR lower(COALESCE(b.ocr,'')) LIKE '%receipt%') " +
                          $"AND {LiveNotMachinery} ORDER BY b.id DESC LIMIT $l",
            c => c.Parameters.AddWithValue("$l", limit));
    }


    /// <summary>Music and video blocks whose cover is still to fetch (poster state unset or 0), below an
    /// id cursor, highest id first.</summary>
    public List<Block> PosterSweepCandidates(int limit, long belowId)
    {
        EnsurePosterCol();
        return ReadBlocks($"SELECT {BlockCols} FROM blocks b WHERE b.app IN ('Music','Video') AND b.target IS NOT NULL AND b.target <> '' " +
                          $"AND COALESCE(b.media_poster_state,0)=0 AND b.id < $below AND b.id IN (SELECT rowid FROM blocks_fts) ORDER BY b.id DESC LIMIT $l", c =>
        {
            c.Parameters.AddWithValue("$below", belowId);
            c.Parameters.AddWithValue("$l", limit);
        });
    }

    /// <summary>Every live block's face: (id, title, app, target, screenshot), "" for none.</summary>
    public List<(long, string, string, string, string)> AllFaces()
    {
        var list = new List<(long, string, string, string, string)>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id, title, app, COALESCE(target,''), COALESCE(shot,'') FROM blocks WHERE id IN (SELECT rowid FROM blocks_fts) ORDER BY id";
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4)));
        return list;
    }

    /// <summary>Chains that got blocks in [fromUtc, toUtc), the most filled first.</summary>
    public List<long> ChainsFilledBetween(DateTime fromUtc, DateTime toUtc, int limit)
    {
        var ids = new List<long>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT cb.chain_id FROM chain_blocks cb JOIN blocks b ON b.id=cb.block_id " +
                        "WHERE COALESCE(b.added,b.created) >= $f AND COALESCE(b.added,b.created) < $t GROUP BY cb.chain_id ORDER BY COUNT(*) DESC LIMIT $l";
        c.Parameters.AddWithValue("$f", fromUtc.ToUniversalTime().ToFileTimeUtc());
        c.Parameters.AddWithValue("$t", toUtc.ToUniversalTime().ToFileTimeUtc());
        c.Parameters.AddWithValue("$l", limit);
        using var r = c.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }
}
