using System.IO;
using Microsoft.Data.Sqlite;

namespace Recall;

public partial class Store : IDisposable
{
    private readonly SqliteConnection _db;
    private readonly string? _password;
    // Schema/migrations run ONCE per process (per vault file), not once per open.
    private static volatile bool _schemaApplied;
    private static string? _schemaAppliedTo;
    // Pending-restore is checked ONCE per process.
    private static bool _pendingRestoreChecked;
    // Real daily chains carry this link so renaming them doesn't spawn duplicates.
    private const string DayLinkKey  = "daychain:";   // yyyy-MM-dd → chain id
    /// <summary>The link FROM a renamed day chain back to its day.</summary>
    private const string DayOfKey = "daychainof:";    // chain id → yyyy-MM-dd
    private bool _scanReady;
    private bool _musicFiledReady;
    private const int CommonTermDocs = 1500;
    private bool _vocabReady;
    private bool _picReady;
    private const string PicWhere = "((b.shot IS NOT NULL AND b.shot <> '') OR lower(b.target) GLOB '*.jpg' OR lower(b.target) GLOB '*.jpeg'\r\n  OR lower(b.target) GLOB '*.png' OR lower(b.target) GLOB '*.webp' OR lower(b.target) GLOB '*.bmp' OR lower(b.target) GLOB '*.gif')";
    private static HashSet<string>? _neverAgain;
    private bool _libReadReady;
    private const string LibPicWhere = "(b.app = 'Image' OR lower(b.target) GLOB '*.jpg' OR lower(b.target) GLOB '*.jpeg' OR lower(b.target) GLOB '*.png'\r\n  OR lower(b.target) GLOB '*.webp' OR lower(b.target) GLOB '*.bmp' OR lower(b.target) GLOB '*.gif')";
    private bool _reminderEveryReady;
    public const string RemindersChainTitle = "⏰ Reminders";
    private bool _digestColumnReady;
    private bool _askLogReady;
    private bool _posterColReady;
    private const string FtsSelect = "SELECT b.id,\r\n       b.title\r\n         || CASE WHEN instr(COALESCE(b.ocr,''), '🏷') > 0\r\n                 THEN ' ' || substr(b.ocr, instr(b.ocr, '🏷')) ELSE '' END,\r\n       b.title, b.app, b.window, b.ocr\r\nFROM blocks b";
    private bool _useReady;
    private bool _anyUse;
    private bool _anyPick;
    private List<(long, float[])>? _embCache;

    private SqliteTransaction BeginTx()
    {
        // Microsoft.Data.Sqlite permits ONE transaction per connection. A write that threw
        // could strand an open transaction, and every later write on the connection died with
        // "Cannot call BeginTransaction within a transaction". Commit the stranded work in
        // that case and carry on.
        try { return _db.BeginTransaction(); }
        catch (SqliteException e) when (e.Message.Contains("within a transaction"))
        {
            try
            {
                // A COMMIT keeps the stranded writes instead of losing them; if it fails the
                // exception goes up and no new transaction is started.
                using var c = _db.CreateCommand(); c.CommandText = "COMMIT"; c.ExecuteNonQuery();
                Log.Write("[store] 🩹 stranded transaction found — committed its writes and carried on");
            }
            catch (Exception ce) { Log.Write("[store] stranded transaction: COMMIT failed — " + ce.Message); throw; }
            return _db.BeginTransaction();   // a genuine NEW transaction
        }
    }
    /// <summary>Where this vault lives — overridable via ZALVEMEX_DATA_DIR.</summary>
    public string DataDir { get; }

    /// <summary>True only when this process created vault.db fresh.</summary>
    public static bool VaultBornThisProcess { get; private set; }
    public string ShotsDir { get; }
    public string FilesDir { get; }

    /// <summary>The vault key.</summary>
    public string Key { get; }

    /// <summary>Folds the WAL into the main vault file, so a copy of the file carries the
    /// recent writes too.</summary>
    public void Checkpoint()
    {
        // A failed checkpoint is ignored; the file still holds all committed data but a copy of it
        // alone may lack recent writes.
        try { Exec("PRAGMA wal_checkpoint(TRUNCATE);"); }
        catch { }
    }

    /// <summary>The data folder: ZALVEMEX_DATA_DIR when set, else %LOCALAPPDATA%\TotalRecall.</summary>
    public static string DataDirFromEnv()
    {
        var dataDir = Environment.GetEnvironmentVariable("ZALVEMEX_DATA_DIR");
        return dataDir is { Length: > 0 } ? dataDir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall");
    }

    public Store()
    {
        DataDir = DataDirFromEnv();
        ShotsDir = Path.Combine(DataDir, "shots");
        FilesDir = Path.Combine(DataDir, "files");
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(ShotsDir);
        Directory.CreateDirectory(FilesDir);
        // A pending restore is applied once per process, before the vault is opened.
        lock (PendingRestoreGate)
        {
            // The flag is set before the restore runs, so a restore that throws is not retried by
            // a later Store in the same process.
            if (!_pendingRestoreChecked) { _pendingRestoreChecked = true; VaultBackup.ApplyPendingRestore(DataDir); }
        }
        var dbPath = Path.Combine(DataDir, "vault.db");

        // Open the ENCRYPTED database with the vault key. Three cases for an existing file:
        // plaintext → one-time encrypting migration; anything else → open with the key.

        var swAll = System.Diagnostics.Stopwatch.StartNew();
        // The key is fetched before the file checks because every branch below, including the
        // legacy migration, needs it.
        string? key = VaultKey.GetOrCreate(DataDir);
        long tKey = swAll.ElapsedMilliseconds;
        Key = key;
        string? openPassword;
        if (!File.Exists(dbPath))
        {
            // Fresh vault: born encrypted from day one.
            openPassword = key;
            VaultBornThisProcess = true;
        }
        else if (IsPlaintextSqlite(dbPath))
        {
            // True legacy database (written before any encryption existed): migrate exactly once.
            openPassword = TryEncryptInPlace(dbPath, key) ? key : null;
        }
        else
        {
            // Encrypted vault (or an unrecognized header) — open with the vault key; an
            // already-encrypted vault never goes through the plaintext migration.
            openPassword = key;
        }

        var cs = new SqliteConnectionStringBuilder { DataSource = dbPath };
        // With no Password set the connection opens a plain SQLite file; setting a key on a
        // plaintext file would make every read fail.
        if (openPassword != null) cs.Password = openPassword;
        _password = openPassword;
        _db = new SqliteConnection(cs.ToString());
        _db.Open();
        long tConnect = swAll.ElapsedMilliseconds;

        ShotCrypto.Init(key);
        if (_schemaApplied && _schemaAppliedTo == dbPath)
        {
            // Schema/migrations already ran in this process. journal_mode is persistent,
            // but the other pragmas must be set again on every new connection.
            Exec("PRAGMA synchronous=NORMAL; PRAGMA temp_store=MEMORY; PRAGMA cache_size=-16384; PRAGMA mmap_size=268435456;");
            // Log slow opens (> 1500ms) so they can be diagnosed.
            if (swAll.ElapsedMilliseconds > 1500)
                Log.Write($"[store] slow open: {swAll.ElapsedMilliseconds}ms — key {tKey}ms, connect {tConnect - tKey}ms");
            return;
        }
        // First open in this process: encrypt any legacy plaintext shots, off the startup path.
        ShotCrypto.MigratePlaintextLater(ShotsDir, DataDir);
        long tSweep = swAll.ElapsedMilliseconds;

        Exec(@"PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;    -- safe with WAL; far fewer fsyncs -> snappier writes/captures
PRAGMA temp_store=MEMORY;     -- sorts/temp B-trees in RAM
PRAGMA cache_size=-16384;     -- ~16 MB page cache
PRAGMA mmap_size=268435456;   -- 256 MB memory-mapped I/O
CREATE TABLE IF NOT EXISTS chains(
    id INTEGER PRIMARY KEY,
    title TEXT NOT NULL,
    kind INTEGER NOT NULL,
    created INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS blocks(
    id INTEGER PRIMARY KEY,
    title TEXT NOT NULL,
    app TEXT NOT NULL,
    proc TEXT,
    exe TEXT,
    window TEXT NOT NULL,
    target TEXT,
    shot TEXT,
    ocr TEXT NOT NULL,
    created INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS chain_blocks(
    chain_id INTEGER NOT NULL,
    block_id INTEGER NOT NULL,
    position INTEGER NOT NULL,
    PRIMARY KEY(chain_id, block_id)
);
-- label = the HIGH-TRUST words about a block (its title + the 🏷 keywords its human
-- stamped on it); ocr = the LOW-TRUST body (a screenshot carries nav bars, cookie
-- banners and ads). Ranking weights them apart so a word buried in page chrome can
-- never outrank a block that's genuinely ABOUT that word. Chain names are deliberately
-- NOT here — a chain whose NAME matches surfaces in the RAIL for the user to open, it
-- does not drag all of its members into the results (CEO).
--
-- ⚠ SQL comments in this batch are `--` ONLY. Lines starting with \ or // are a SQLITE
-- SYNTAX ERROR that Microsoft.Data.Sqlite can swallow SILENTLY mid-batch — v0.4.2/0.4.3
-- shipped with such lines here, and every fresh install crashed with ""no such table""
-- because everything below the bad line was never created (the wife's-laptop bug).
CREATE VIRTUAL TABLE IF NOT EXISTS blocks_fts USING fts5(
    label, title, app, window, ocr, tokenize='porter unicode61'
);
CREATE TABLE IF NOT EXISTS settings(
    key TEXT PRIMARY KEY,
    value TEXT
);
CREATE TABLE IF NOT EXISTS block_meta(
    block_id INTEGER PRIMARY KEY,
    meta TEXT
);
CREATE TABLE IF NOT EXISTS ocr_boxes(
    block_id INTEGER PRIMARY KEY,
    data TEXT
);
CREATE TABLE IF NOT EXISTS reminders(
    id INTEGER PRIMARY KEY,
    block_id INTEGER NOT NULL,
    due INTEGER NOT NULL,
    mode INTEGER NOT NULL,
    message TEXT,
    done INTEGER NOT NULL DEFAULT 0
);

-- 👁 Viewed trail: every block whose preview was actually LOOKED AT, newest first —
-- the visual breadcrumb strip under the chain history. Re-viewing moves to front.
CREATE TABLE IF NOT EXISTS viewed_log(
    id INTEGER PRIMARY KEY,
    block_id INTEGER NOT NULL UNIQUE,
    at INTEGER NOT NULL
);

-- ✉ Contacts: addresses for the email compose autocomplete. Filled by imports (CSV/vCard),
-- Outlook, harvesting the vault's own .eml files, and every address actually sent to.
CREATE TABLE IF NOT EXISTS contacts(
    email TEXT PRIMARY KEY,          -- lowercased; the identity
    name TEXT,
    source TEXT,                     -- csv | vcard | outlook | harvest | sent
    last_used INTEGER NOT NULL DEFAULT 0
);

-- 📌 Search pins: a hand-arranged order for ONE exact query. Chains remember manual
-- order in chain_blocks.position; a search result set changes per query, so what's
-- stored is the user's JUDGMENT — block ranks for the normalized query text. Human
-- signal outranks the ranker (same principle as the 🏷 taught keywords).
CREATE TABLE IF NOT EXISTS search_pins(
    q TEXT NOT NULL,                 -- normalized query (lower, single-spaced)
    block_id INTEGER NOT NULL,
    rank INTEGER NOT NULL,           -- 0 = leftmost
    PRIMARY KEY(q, block_id)
);

-- Dossiers: a topic chain with a STANDING QUERY. New captures that match keep filing
-- themselves in (the radar); uncertain matches wait in dossier_suggestions for review.
CREATE TABLE IF NOT EXISTS dossiers(
    chain_id INTEGER PRIMARY KEY,
    query TEXT NOT NULL,
    qvec BLOB,
    created INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS dossier_suggestions(
    chain_id INTEGER NOT NULL,
    block_id INTEGER NOT NULL,
    score REAL NOT NULL,          -- score < 0 marks a REJECTED suggestion (never re-offered)
    PRIMARY KEY(chain_id, block_id)
);

-- Secondary indexes for the hot lookups (chain_blocks PK is (chain_id,block_id), so a
-- lookup by block_id alone would otherwise scan the whole table).
CREATE INDEX IF NOT EXISTS ix_chain_blocks_block ON chain_blocks(block_id);
CREATE INDEX IF NOT EXISTS ix_reminders_pending  ON reminders(done, due);
CREATE INDEX IF NOT EXISTS ix_reminders_block    ON reminders(block_id);
CREATE INDEX IF NOT EXISTS ix_blocks_created     ON blocks(created);
CREATE INDEX IF NOT EXISTS ix_blocks_target      ON blocks(target);");
        // Integrity check: after the schema batch, prove the tables the app unconditionally
        // queries actually exist — so a batch failure can never strand a user at startup
        // with "no such table". The last index is the canary for a silently truncated batch.
        using (var chk = _db.CreateCommand())
        {
            chk.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE name IN ('settings','reminders','ix_blocks_target')";
            // The count is exactly 3 only if both tables and the last index in the batch exist; a
            // batch that stopped early leaves ix_blocks_target missing even when the tables were
            // made.
            if (Convert.ToInt32(chk.ExecuteScalar()) != 3)
                throw new InvalidOperationException(
                    "The vault schema did not fully apply — a statement in the schema batch failed silently.");
        }

        // Column migration: an FTS5 vtable can't be ALTER-ed, so an index without the label
        // column (or with the old chain_names column) is dropped and rebuilt from blocks.
        try
        {
            var ftsCols = new List<string>();
            using (var ic = _db.CreateCommand())
            {
                ic.CommandText = "PRAGMA table_info(blocks_fts)";
                try { using var r = ic.ExecuteReader(); while (r.Read()) ftsCols.Add(r.GetString(1).ToLowerInvariant()); }
                catch { }
            }
            // An index whose shape can't be read at all is left alone.
            bool correctShape = ftsCols.Count == 5 && ftsCols.Contains("label") && !ftsCols.Contains("chain_names");
            // An empty column list means the shape could not be read, and that index is left as it
            // is instead of being dropped.
            if (ftsCols.Count > 0 && !correctShape)
            {
                using (var mc = _db.CreateCommand())
                {
                    mc.CommandText = @"DROP TABLE IF EXISTS blocks_fts;
CREATE VIRTUAL TABLE blocks_fts USING fts5(
    label, title, app, window, ocr, tokenize='porter unicode61');";
                    mc.ExecuteNonQuery();
                    // Refill from the blocks table: label = title plus the 🏷 keywords.
                    using (var ic = _db.CreateCommand())
                    {
                        // Label is built like FtsSelect: the title plus everything from the first
                        // 🏷 in the ocr text onward, so a block titled "Notes" with ocr "x 🏷 tax"
                        // gets label "Notes 🏷 tax".
                        ic.CommandText = @"INSERT INTO blocks_fts(rowid,label,title,app,window,ocr) SELECT b.id,
       b.title
         || CASE WHEN instr(COALESCE(b.ocr,''), '🏷') > 0
                 THEN ' ' || substr(b.ocr, instr(b.ocr, '🏷')) ELSE '' END,
       b.title, b.app, b.window, b.ocr
FROM blocks b ";
                        int rebuilt = ic.ExecuteNonQuery();
                        Log.Write($"Search: blocks_fts rebuilt (blocks match on their OWN text) — {rebuilt} block(s) reindexed.");
                    }
                }
            }
        }
        catch (Exception ex) { Log.Write("blocks_fts label migration: " + ex.Message); }
        TryExec("ALTER TABLE blocks ADD COLUMN proc TEXT");
        TryExec("ALTER TABLE blocks ADD COLUMN exe TEXT");
        TryExec("ALTER TABLE blocks ADD COLUMN hwnd INTEGER");
        TryExec("ALTER TABLE blocks ADD COLUMN embedding BLOB");
        TryExec("ALTER TABLE reminders ADD COLUMN repeat INTEGER DEFAULT 0");
        TryExec("ALTER TABLE blocks ADD COLUMN origin TEXT");
        // added = when the item joined the vault; backfilled from created for older rows.
        TryExec("ALTER TABLE blocks ADD COLUMN added INTEGER");
        // Runs on every first open; it touches only rows where added is still NULL, so later runs
        // change nothing and never overwrite a real added value.
        TryExec("UPDATE blocks SET added = created WHERE added IS NULL");
        TryExec("CREATE INDEX IF NOT EXISTS idx_blocks_added ON blocks(added)");
        TryExec("CREATE INDEX IF NOT EXISTS idx_blocks_created ON blocks(created)");
        // Backfill origin from a window title that is a local drive or UNC path.
        TryExec(@"UPDATE blocks SET origin = window
WHERE origin IS NULL AND target IS NOT NULL AND window <> target
  AND (window LIKE '_:\%' OR window LIKE '\\\\%')");

        // Set only after every step above has run; if the integrity check throws, the next Store
        // in this process retries the whole schema batch.
        _schemaAppliedTo = dbPath;
        _schemaApplied = true;
        if (swAll.ElapsedMilliseconds > 1500)
            Log.Write($"[store] slow first open: {swAll.ElapsedMilliseconds}ms — key {tKey}ms, connect {tConnect - tKey}ms, " +
                      $"shot sweep {tSweep - tConnect}ms, schema+migrations {swAll.ElapsedMilliseconds - tSweep}ms");
    }

    /// <summary>Hot-backup the vault into destPath, keyed with the same password.</summary>
    public void BackupTo(string destPath)
    {
        // BackupDatabase writes into whatever file dst opens, so an old file at destPath is
        // removed first rather than merged into.
        if (File.Exists(destPath)) File.Delete(destPath);
        var srcCs = new SqliteConnectionStringBuilder { DataSource = Path.Combine(DataDir, "vault.db"), Pooling = false };
        var dstCs = new SqliteConnectionStringBuilder { DataSource = destPath, Pooling = false };
        // The backup and the source share one key; a vault opened without a password is backed up
        // without one.
        if (_password != null) { srcCs.Password = _password; dstCs.Password = _password; }
        using var src = new SqliteConnection(srcCs.ToString());
        using var dst = new SqliteConnection(dstCs.ToString());
        src.Open(); dst.Open();
        // Reads through a second connection, so writes still held only in the WAL are seen the
        // same as committed pages.
        src.BackupDatabase(dst);
    }

    /// <summary>A chain's members in member order, read read-only from a COPY of the vault
    /// rather than from the live connection. Pooling is off because a copy is read once.</summary>
    public List<long> ChainOrderFromSnapshot(string snapshotPath, long chainId)
    {
        var ids = new List<long>();
        var cs = new SqliteConnectionStringBuilder { DataSource = snapshotPath, Pooling = false, Mode = SqliteOpenMode.ReadOnly };
        // With no password the snapshot is opened as plain SQLite, matching how the live vault was
        // opened.
        if (_password != null) cs.Password = _password;   // the snapshot carries the same SQLCipher body
        using var conn = new SqliteConnection(cs.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Ties in position fall back to block_id, so the order is stable even when two members
        // share a position.
        cmd.CommandText = "SELECT block_id FROM chain_blocks WHERE chain_id=$c ORDER BY position, block_id";
        cmd.Parameters.AddWithValue("$c", chainId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    private void Exec(string sql)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>True if the file starts with the plain-SQLite magic header (unencrypted db).</summary>
    private static bool IsPlaintextSqlite(string dbPath)
    {
        try
        {
            using var fs = File.OpenRead(dbPath);
            var header = new byte[16];
            // A file shorter than 16 bytes, or one that cannot be opened, counts as not plaintext
            // and is later opened with the key.
            return fs.Read(header, 0, 16) == 16
                && System.Text.Encoding.ASCII.GetString(header).StartsWith("SQLite format 3");
        }
        catch { return false; }
    }

    /// <summary>
    /// One-time migration: copy the plaintext vault into an encrypted database via
    /// VACUUM INTO, keeping a plaintext .plainbak of the original for safety.
    /// Returns true on success (caller then opens with the key).
    /// </summary>
    private static bool TryEncryptInPlace(string dbPath, string key)
    {
        try
        {
            Log.Write("Encrypting vault (one-time migration)…");
            var bak = dbPath + ".plainbak";
            // The plain copy is made before anything else, so a failure at any later step still
            // leaves the original data in vault.db and .plainbak.
            File.Copy(dbPath, bak, overwrite: true);
            var tmp = dbPath + ".enc";
            // A leftover .enc from an earlier failed run would make ATTACH open an existing file;
            // removing it gives the export a fresh target.
            if (File.Exists(tmp)) File.Delete(tmp);

            var cs = new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false };
            using (var conn = new SqliteConnection(cs.ToString()))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                // SQLite3 Multiple Ciphers has no sqlcipher_export: VACUUM INTO a URI that carries
                // the key writes the encrypted copy (default cipher, same as a keyed open).
                cmd.CommandText = "VACUUM INTO $uri";
                cmd.Parameters.AddWithValue("$uri", new Uri(tmp).AbsoluteUri + "?key=" + Uri.EscapeDataString(key));
                cmd.ExecuteNonQuery();
            }
            // Release file handles, swap in the encrypted database.
            SqliteConnection.ClearAllPools();
            // The old -wal and -shm belong to the plaintext file; left beside the encrypted one
            // they would not match it.
            foreach (var f in new[] { dbPath, dbPath + "-wal", dbPath + "-shm" })
                if (File.Exists(f)) File.Delete(f);
            File.Move(tmp, dbPath);
            Log.Write("Vault encrypted. Plaintext backup at vault.db.plainbak (delete when satisfied).");
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("Vault encryption migration FAILED (keeping plaintext): " + ex.Message);
            return false;
        }
    }

    private void TryExec(string sql)
    {
        // "no such column" / "already exists" mean schema matches — expected.
        try { Exec(sql); } catch (SqliteException) { }
    }

/// <summary>Canonical title for a daily chain — a plain date, no weekday line, no "— Daily Activity" suffix.</summary>
public static string DayTitle(DateTime date) => date.ToString("MMMM d yyyy");

private Chain? LinkedDay(DateTime date)
{
    // A missing or non-numeric day link returns null, and the caller then falls back to matching
    // by title.
    if (!long.TryParse(GetSetting(DayLinkKey + date.ToString("yyyy-MM-dd")), out var id)) return null;
    using var q = _db.CreateCommand();
    q.CommandText = "SELECT title, created FROM chains WHERE id=$id";
    q.Parameters.AddWithValue("$id", id);
    using var r = q.ExecuteReader();
    // A link pointing at a deleted chain also returns null, so the day is looked up by title or
    // made again.
    if (!r.Read()) return null;
    return new Chain { Id = id, Title = r.GetString(0), Kind = ChainKind.Daily,
                       CreatedUtc = DateTime.FromFileTimeUtc(r.GetInt64(1)) };
}
public DateTime? DayOfRenamedChain(long chainId)
{
    if (DateTime.TryParseExact(GetSetting(DayOfKey + chainId), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
        return d;
    return null;
}
private Chain GetOrCreateDay(DateTime date)
{
    // The link is tried first because a renamed day chain no longer wears DayTitle and would
    // otherwise get a second chain for the same day.
    if (LinkedDay(date) is { } linked) return linked;   // survives renames
    var title = DayTitle(date);
    using (var q = _db.CreateCommand())
    {
        q.CommandText = "SELECT id, created FROM chains WHERE title=$t";
        q.Parameters.AddWithValue("$t", title);
        using var r = q.ExecuteReader();
        if (r.Read()) return new Chain { Id = r.GetInt64(0), Title = title, Kind = ChainKind.Daily,
                                         CreatedUtc = DateTime.FromFileTimeUtc(r.GetInt64(1)) };
    }
    // The new chain is not linked here, so until a link is written it is found again only by its
    // title.
    return CreateChain(title, ChainKind.Daily);
}

    /// <summary>The daily chain where background program activity (apps opened/closed) is filed.</summary>
    public Chain GetOrCreateProgramChain() => GetOrCreateDay(DateTime.Now);

    /// <summary>Captures you actually saw: screenshot, OCR, clipboard here. The same daily chain.</summary>
    public Chain GetOrCreateCapturesChain() => GetOrCreateDay(DateTime.Now);

    /// <summary>One daily chain per day — the single stack all automatic captures go into.
    /// Renaming it doesn't fork a duplicate: the day link outlives the title check.</summary>
    public Chain GetOrCreateTodayChain() => GetOrCreateDay(DateTime.Now);

    /// <summary>Daily chain for a specific date, without creating one. Finds the linked one;
    /// then falls back to the canonical title, then the legacy titles.</summary>
    public Chain? GetDailyChainForDate(DateTime date)
    {
        if (LinkedDay(date) is { } linked) return linked;
        // Order matters: the plain date title wins over the three legacy "weekday, date — suffix"
        // titles.
        var titles = new[] { DayTitle(date), $"{date:dddd, MMMM d, yyyy} — Program Activity", $"{date:dddd, MMMM d, yyyy} — Captures", $"{date:dddd, MMMM d, yyyy} — Daily Activity" };
        foreach (var t in titles)
        {
            using var q = _db.CreateCommand();
            q.CommandText = "SELECT id, created FROM chains WHERE title=$t";
            q.Parameters.AddWithValue("$t", t);
            using var r = q.ExecuteReader();
            if (r.Read()) return new Chain { Id = r.GetInt64(0), Title = t, Kind = ChainKind.Daily,
                                             CreatedUtc = DateTime.FromFileTimeUtc(r.GetInt64(1)) };
        }
        return null;
    }

    /// <summary>One-time tidy: a daily chain titled "&lt;weekday date&gt; — &lt;old suffix&gt;" is
    /// renamed to the plain date. If a chain already wears that title, its members are merged
    /// into it and the old chain is deleted. Chains with a day link are left as they are.</summary>
    public void RenameDayChainsToDates()
    {
        foreach (var c in GetDailyChains(10000))
        {
            var dash = c.Title.IndexOf(" — ", StringComparison.Ordinal);
            // A title without " — " is already a plain date or a user name and is skipped.
            if (dash < 0) continue;
            // A chain that has a day-of link was renamed on purpose and keeps its name.
            if (GetSetting(DayOfKey + c.Id) != null) continue;
            // DateTime.TryParse uses the current culture; a prefix it cannot parse leaves the
            // chain untouched.
            if (DateTime.TryParse(c.Title[..dash], out var d))
            {
                var canon = DayTitle(d);
                long dup = 0;
                { using var dq = _db.CreateCommand(); dq.CommandText = "SELECT id FROM chains WHERE title=$t AND id<>$id";
                  dq.Parameters.AddWithValue("$t", canon); dq.Parameters.AddWithValue("$id", c.Id);
                  dup = dq.ExecuteScalar() is long dl ? dl : 0; }
                if (dup == 0) { RenameChain(c.Id, canon); Log.Write($"[daychains] renamed {c.Id} \"{c.Title}\" → \"{canon}\""); }
                else // the target title already exists: merge the memberships first, delete last
                {
                    using var mv = _db.CreateCommand();
                    // INSERT OR IGNORE skips blocks already in the target, so a block in both
                    // chains keeps its existing position there and the count is of new rows only.
                    mv.CommandText = "INSERT OR IGNORE INTO chain_blocks(chain_id, block_id, position) " +
                                     "SELECT $to, block_id, position FROM chain_blocks WHERE chain_id=$from";
                    mv.Parameters.AddWithValue("$to", dup);
                    mv.Parameters.AddWithValue("$from", c.Id);
                    int moved = mv.ExecuteNonQuery();
                    Log.Write($"[daychains] merged {c.Id} \"{c.Title}\" → {dup} \"{canon}\" ({moved} membership(s) copied)");
                    // Deleted only after the copy, so a failed copy throws before any membership
                    // is lost.
                    DeleteChain(c.Id);
                }
            }
        }
    }

    public Chain CreateChain(string title, ChainKind kind)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "INSERT INTO chains(title,kind,created) VALUES($t,$k,$c); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$t", title);
        cmd.Parameters.AddWithValue("$k", (int)kind);
        cmd.Parameters.AddWithValue("$c", DateTime.UtcNow.ToFileTimeUtc());
        var id = (long)cmd.ExecuteScalar()!;
        return new Chain { Id = id, Title = title, Kind = kind };
    }

    // ---- Portals: a chain-target block (`chain:<id>`) inside a host chain --------

    public Block AddPortalBlock(long hostChainId, long targetChainId, string title) =>
        AddBlock(new Block { Title = title, AppName = "Chain", Proc = "__portal__",
            Target = "chain:" + targetChainId, OcrText = "", CreatedUtc = DateTime.UtcNow },
            hostChainId);

    /// <summary>A portal tracks its chain's CURRENT name — renaming the chain would
    /// otherwise strand its portals under the old name.</summary>
    public void UpdatePortalTitles(long targetChainId, string newTitle)
    {
        using var cmd = _db.CreateCommand();
        // Only portal rows are renamed: proc "__portal__" and target "chain:<id>", the form
        // AddPortalBlock writes.
        cmd.CommandText = "UPDATE blocks SET title=$t WHERE proc=$p AND target=$g";
        cmd.Parameters.AddWithValue("$t", newTitle);
        cmd.Parameters.AddWithValue("$p", "__portal__");
        cmd.Parameters.AddWithValue("$g", "chain:" + targetChainId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Find a chain by its EXACT title; only if no chain wears that exact title, fall
    /// back to the normalized form (leading emoji/punctuation stripped). No side effects.</summary>
    public long? FindChainByTitle(string title)
    {
        var norm = NormalizeChainTitle(title);
        var normHit = (long?)null;
        using var q = _db.CreateCommand();
        // Sorting by id makes the oldest chain win when several normalize to the same text.
        q.CommandText = "SELECT id,title FROM chains ORDER BY id";  // oldest wins
        using var r = q.ExecuteReader();
        while (r.Read())
        {
            var t = r.GetString(1);
            // An exact match returns at once even if a normalized match was seen earlier.
            if (t == title) return r.GetInt64(0);              // exact always, immediately
            // A title made only of emoji or punctuation normalizes to empty and never takes part
            // in normalized matching.
            if (normHit is null && norm.Length > 0 && NormalizeChainTitle(t) == norm)
                normHit = r.GetInt64(0);                       // normalized: first in id order
        }
        return normHit;
    }

    /// <summary>Strip leading emoji/punctuation/symbols and lowercase, so a decorated chain
    /// title ("🔝 Notes") matches a bare query term ("notes").</summary>
    private static string NormalizeChainTitle(string s)
    {
        s = s.Trim();
        int i = 0;
        while (i < s.Length && !char.IsLetterOrDigit(s[i])) i++;  // emoji/punct/space
        return s[i..].Trim().ToLowerInvariant();
    }

    /// <summary>Insert-or-find keyed on the EXACT title only.</summary>
    public long GetOrCreateChainByExactTitle(string title, ChainKind kind = ChainKind.Topic)
    {
        using (var q = _db.CreateCommand())
        {
            // LIMIT 1 with ORDER BY id returns the oldest chain when duplicates share the title.
            q.CommandText = "SELECT id FROM chains WHERE title = $t ORDER BY id LIMIT 1";
            q.Parameters.AddWithValue("$t", title);
            if (q.ExecuteScalar() is long eid) return eid;   // exact title always wins
        }
        return CreateChain(title, kind).Id;
    }

    /// <summary>Existing chain by exact or normalized title; otherwise a new topic chain.</summary>
    public long GetOrCreateChainByTitle(string title)
    {
        var found = FindChainByTitle(title);
        return found ?? CreateChain(title, ChainKind.Topic).Id;
    }
}
