using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Recall;

// The core of the vault: settings, block reads, the full-text index and search.
public partial class Store
{
    /// <summary>Guards the once-per-process pending-restore swap in the constructor.</summary>
    private static readonly object PendingRestoreGate = new();

    /// <summary>The open vault connection, for the few callers that run their own SQL.</summary>
    public SqliteConnection Connection => _db;

    /// <summary>Folds the WAL in and closes the connection.</summary>
    public void Dispose()
    {
        Checkpoint();
        _db.Dispose();
    }

    /// <summary>Diagnostics switch ("diag" setting = 1).</summary>
    public bool Diag => GetSetting("diag") == "1";

    // ---- settings ----

    public string? GetSetting(string key)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT value FROM settings WHERE key=$k";
        c.Parameters.AddWithValue("$k", key);
        return c.ExecuteScalar() as string;
    }

    /// <summary>Writes a setting; a null value removes it.</summary>
    public void SetSetting(string key, string? value)
    {
        using var c = _db.CreateCommand();
        c.CommandText = value is null ? "DELETE FROM settings WHERE key=$k"
            : "INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v";
        c.Parameters.AddWithValue("$k", key);
        if (value is not null) c.Parameters.AddWithValue("$v", value);
        c.ExecuteNonQuery();
    }

    // ---- blocks ----

    private const string BlockCols = "b.id,b.title,b.app,b.proc,b.exe,b.window,b.target,b.shot,b.ocr,b.created,b.hwnd,b.origin,b.added";

    /// <summary>A block from a row whose first 13 columns are <see cref="BlockCols"/>.</summary>
    private static Block Read(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Title = r.GetString(1),
        AppName = r.GetString(2),
        Proc = r.IsDBNull(3) ? "" : r.GetString(3),
        ExePath = r.IsDBNull(4) ? null! : r.GetString(4),
        WindowTitle = r.IsDBNull(5) ? "" : r.GetString(5),
        Target = r.IsDBNull(6) ? null! : r.GetString(6),
        ScreenshotPath = r.IsDBNull(7) ? null : r.GetString(7),
        OcrText = r.IsDBNull(8) ? "" : r.GetString(8),
        CreatedUtc = DateTime.FromFileTimeUtc(r.GetInt64(9)),
        Hwnd = r.IsDBNull(10) ? 0 : (nint)r.GetInt64(10),
        Origin = r.IsDBNull(11) ? null! : r.GetString(11),
        AddedUtc = r.IsDBNull(12) ? DateTime.FromFileTimeUtc(r.GetInt64(9)) : DateTime.FromFileTimeUtc(r.GetInt64(12)),
    };

    private List<Block> ReadBlocks(string sql, Action<SqliteCommand>? bind = null)
    {
        var list = new List<Block>();
        using var c = _db.CreateCommand();
        c.CommandText = sql;
        bind?.Invoke(c);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(Read(r));
        return list;
    }

    public Block? GetBlock(long id) =>
        ReadBlocks($"SELECT {BlockCols} FROM blocks b WHERE b.id=$id", c => c.Parameters.AddWithValue("$id", id)).FirstOrDefault();

    /// <summary>A chain's blocks in chain order; null = every block in the vault that is not in the Trash.</summary>
    public List<Block> GetBlocks(long? chainId)
    {
        if (chainId is null)
            return ReadBlocks($"SELECT {BlockCols} FROM blocks b WHERE b.id IN (SELECT rowid FROM blocks_fts) ORDER BY b.id");
        return ReadBlocks($"SELECT {BlockCols} FROM chain_blocks cb JOIN blocks b ON b.id=cb.block_id WHERE cb.chain_id=$c ORDER BY cb.position, cb.block_id",
            c => c.Parameters.AddWithValue("$c", chainId.Value));
    }

    public List<Block> GetBlocksByIds(params long[] ids) => GetBlocksByIds((IEnumerable<long>)ids);

    /// <summary>The blocks with these ids (missing ids skipped), in the order asked.</summary>
    public List<Block> GetBlocksByIds(IEnumerable<long> ids)
    {
        var want = ids.Distinct().ToList();
        var map = new Dictionary<long, Block>();
        foreach (var chunk in want.Chunk(400))
        {
            var names = chunk.Select((_, i) => "$i" + i).ToList();
            foreach (var b in ReadBlocks($"SELECT {BlockCols} FROM blocks b WHERE b.id IN ({string.Join(",", names)})",
                         c => { for (int i = 0; i < chunk.Length; i++) c.Parameters.AddWithValue("$i" + i, chunk[i]); }))
                map[b.Id] = b;
        }
        return want.Where(map.ContainsKey).Select(id => map[id]).ToList();
    }

    /// <summary>How many blocks sit in chains (what the app shows).</summary>
    public int BlockCount()
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT COUNT(DISTINCT block_id) FROM chain_blocks";
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>Every block row, the Trash included.</summary>
    public int CountAllBlocks()
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT COUNT(*) FROM blocks";
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>The block exists and is not in the Trash.</summary>
    public bool BlockLive(long id) => GetBlock(id) != null && !IsTrashed(id);

    /// <summary>Chain id → when its newest block joined the vault.</summary>
    public Dictionary<long, DateTime> NewestBlockTimes()
    {
        var map = new Dictionary<long, DateTime>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT cb.chain_id, MAX(COALESCE(b.added,b.created)) FROM chain_blocks cb JOIN blocks b ON b.id=cb.block_id GROUP BY cb.chain_id";
        using var r = c.ExecuteReader();
        while (r.Read()) if (!r.IsDBNull(1)) map[r.GetInt64(0)] = DateTime.FromFileTimeUtc(r.GetInt64(1));
        return map;
    }

    public List<Block> BlocksInRange(long fromFt, long toFt, int limit) =>
        ReadBlocks($"SELECT {BlockCols} FROM blocks b WHERE b.created >= $f AND b.created < $t AND b.id IN (SELECT rowid FROM blocks_fts) " +
                   "AND (b.proc IS NULL OR b.proc NOT LIKE '\\_\\_%' ESCAPE '\\') ORDER BY b.created DESC LIMIT $l",
            c => { c.Parameters.AddWithValue("$f", fromFt); c.Parameters.AddWithValue("$t", toFt); c.Parameters.AddWithValue("$l", limit); });

    public long? FindBlockByTargetInChain(long chainId, string target)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT b.id FROM blocks b JOIN chain_blocks cb ON cb.block_id=b.id WHERE cb.chain_id=$c AND b.target=$t ORDER BY b.id LIMIT 1";
        c.Parameters.AddWithValue("$c", chainId);
        c.Parameters.AddWithValue("$t", target);
        return c.ExecuteScalar() is long id ? id : null;
    }

    /// <summary>The text a block is embedded from: title, app, window and OCR.</summary>
    public static string BlockText(Block b) => $"{b.Title} {b.AppName} {b.WindowTitle} {b.OcrText}".Trim();

    // ---- chains by name ----

    public long? ChainIdByExactTitle(string title)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id FROM chains WHERE title=$t ORDER BY id LIMIT 1";
        c.Parameters.AddWithValue("$t", title);
        return c.ExecuteScalar() is long id ? id : null;
    }

    /// <summary>A chain title without its leading emoji/punctuation.</summary>
    public static string TitleCore(string title)
    {
        title = (title ?? "").Trim();
        int i = 0;
        while (i < title.Length && !char.IsLetterOrDigit(title[i])) i++;
        return title[i..].Trim();
    }

    /// <summary>The chain's name IS the query (case, decoration and spacing aside).</summary>
    public static bool IsExactChainName(string title, string query) =>
        NormalizeChainTitle(title ?? "").Length > 0 && NormalizeChainTitle(title ?? "") == NormalizeChainTitle(query ?? "");

    /// <summary>Search switch: route chain lookups through ChainNominator.</summary>
    public static bool UseChainNominator { get; set; } = true;
    /// <summary>Search switch: kind words ("photos", "songs") name a kind, not a subject.</summary>
    public static bool KindWordGate { get; set; } = true;

    private static readonly HashSet<string> ChainKindWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "chain", "chains", "day", "days", "daily", "topic", "topics", "search", "searches", "mail", "mails", "email", "emails",
        "music", "song", "songs", "saved", "session", "sessions", "reminder", "reminders", "style", "styles",
        "photo", "photos", "picture", "pictures", "image", "images", "video", "videos", "doc", "docs", "document", "documents",
        "pdf", "pdfs", "note", "notes", "file", "files", "screenshot", "screenshots", "link", "links",
    };

    public static bool IsChainKindWord(string w) => ChainKindWords.Contains(w ?? "");

    /// <summary>Chains whose name holds every subject word of the query (kind words aside while the
    /// kind-word gate is on); exact names first.</summary>
    public List<Chain> ChainsMatchingName(string query)
    {
        var words = Regex.Split((query ?? "").ToLowerInvariant(), @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 0).ToList();
        if (KindWordGate && words.Any(w => !IsChainKindWord(w))) words = words.Where(w => !IsChainKindWord(w)).ToList();
        var list = new List<Chain>();
        if (words.Count == 0) return list;
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id,title,kind,created FROM chains ORDER BY created DESC";
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            var title = r.GetString(1);
            var tw = Regex.Split(title.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 0).ToHashSet();
            if (words.All(w => tw.Contains(w) || WordForms(w).Any(tw.Contains)))
                list.Add(new Chain { Id = r.GetInt64(0), Title = title, Kind = (ChainKind)r.GetInt32(2), CreatedUtc = DateTime.FromFileTimeUtc(r.GetInt64(3)) });
        }
        return list.OrderByDescending(ch => IsExactChainName(ch.Title, query!)).ToList();
    }

    // ---- the full-text index ----

    /// <summary>Rewrites one block's blocks_fts row from its blocks row (label = title + 🏷 keywords).
    /// A block with no row loses its index row.</summary>
    public void ReindexFts(long blockId, SqliteTransaction? tx)
    {
        using var c = _db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "DELETE FROM blocks_fts WHERE rowid=$id;" +
                        "INSERT INTO blocks_fts(rowid,label,title,app,window,ocr) " + FtsSelect + " WHERE b.id=$id;";
        c.Parameters.AddWithValue("$id", blockId);
        c.ExecuteNonQuery();
    }

    /// <summary>The forms a word may take in text: itself, singular/plural and -ing/-ed stems, lowercased.</summary>
    public static List<string> WordForms(string word)
    {
        var w = (word ?? "").Trim().ToLowerInvariant();
        var forms = new List<string>();
        if (w.Length == 0) return forms;
        void Add(string f) { if (f.Length >= 2 && !forms.Contains(f)) forms.Add(f); }
        forms.Add(w);
        if (w.Length <= 2 || !w.All(char.IsLetter)) return forms;
        if (w.EndsWith("ies") && w.Length > 4) Add(w[..^3] + "y");
        else if (w.EndsWith("ches") || w.EndsWith("shes") || w.EndsWith("xes") || w.EndsWith("sses")) Add(w[..^2]);
        else if (w.EndsWith("s") && !w.EndsWith("ss") && !w.EndsWith("us")) Add(w[..^1]);
        else if (w.EndsWith("y") && w.Length > 3 && !"aeiou".Contains(w[^2])) Add(w[..^1] + "ies");
        else if (w.EndsWith("ch") || w.EndsWith("sh") || w.EndsWith("x") || w.EndsWith("ss")) Add(w + "es");
        else Add(w + "s");
        if (w.EndsWith("ing") && w.Length > 5) { Add(w[..^3]); Add(w[..^3] + "e"); }
        if (w.EndsWith("ed") && w.Length > 4) { Add(w[..^2]); Add(w[..^1]); }
        return forms;
    }

    private static string FtsTerm(string t, bool forms) =>
        "(" + string.Join(" OR ", (forms ? WordForms(t) : new List<string> { t.ToLowerInvariant() }).Select(f => "\"" + f + "\"*")) + ")";

    private static List<string> QueryTerms(string query) =>
        Regex.Split((query ?? "").ToLowerInvariant(), @"[^\p{L}\p{Nd}]+").Where(t => t.Length > 0).Distinct().ToList();

    private List<Block> FtsBlocks(string match, int limit, string order)
    {
        try
        {
            return ReadBlocks($"SELECT {BlockCols} FROM blocks_fts f JOIN blocks b ON b.id=f.rowid WHERE blocks_fts MATCH $q ORDER BY {order} LIMIT $l",
                c => { c.Parameters.AddWithValue("$q", match); c.Parameters.AddWithValue("$l", limit); });
        }
        catch (SqliteException) { return new List<Block>(); }
    }

    // Label (title + your keywords) outweighs the title, which outweighs window and the OCR body.
    private const string FtsRank = "bm25(blocks_fts, 10.0, 4.0, 1.0, 2.0, 0.5)";

    /// <summary>Keyword search over the index, best first. Every query word must match (in any of its
    /// forms when <paramref name="forms"/>); with <paramref name="anyWord"/> a search that finds
    /// nothing that way falls back to ANY word, and <paramref name="weak"/> says the hits came
    /// only from that fallback (or there were none).</summary>
    public List<Block> Search(string query, out bool weak, int limit = 200, bool forms = true, bool anyWord = false)
    {
        weak = true;
        var terms = QueryTerms(query);
        if (terms.Count == 0) return new List<Block>();
        var hits = FtsBlocks(string.Join(" AND ", terms.Select(t => FtsTerm(t, forms))), limit, FtsRank);
        if (hits.Count > 0) { weak = false; return hits; }
        if (anyWord && terms.Count > 1)
            hits = FtsBlocks(string.Join(" OR ", terms.Select(t => FtsTerm(t, forms))), limit, FtsRank);
        return hits;
    }

    /// <summary>Every block holding all the query words, newest (or oldest) first.</summary>
    public List<Block> Search(string query, int limit, bool newestFirst = true)
    {
        var terms = QueryTerms(query);
        if (terms.Count == 0) return new List<Block>();
        return FtsBlocks(string.Join(" AND ", terms.Select(t => FtsTerm(t, true))), limit, newestFirst ? "b.created DESC" : "b.created ASC");
    }

    /// <summary>Keyword hits created within [fromFt, toFt), newest first.</summary>
    public List<Block> SearchInRange(string query, long fromFt, long toFt, int limit) =>
        Search(query, int.MaxValue).Where(b => { var ft = b.CreatedUtc.ToFileTimeUtc(); return ft >= fromFt && ft < toFt; }).Take(limit).ToList();

    /// <summary>Blocks matching any of a category's keywords, best first.</summary>
    public List<Block> SearchCategory(IEnumerable<string> keywords, int limit)
    {
        var terms = keywords.SelectMany(QueryTerms).Distinct().ToList();
        if (terms.Count == 0) return new List<Block>();
        return FtsBlocks(string.Join(" OR ", terms.Select(t => FtsTerm(t, true))), limit, FtsRank);
    }

    /// <summary>How many blocks the word (in any form) finds.</summary>
    public int CountBlocksMatching(string word)
    {
        var terms = QueryTerms(word);
        if (terms.Count == 0) return 0;
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT COUNT(*) FROM blocks_fts WHERE blocks_fts MATCH $q";
        c.Parameters.AddWithValue("$q", string.Join(" AND ", terms.Select(t => FtsTerm(t, true))));
        try { return Convert.ToInt32(c.ExecuteScalar()); } catch (SqliteException) { return 0; }
    }

    /// <summary>Chain titles of each block: blockId → titles.</summary>
    public Dictionary<long, List<string>> ChainTitlesForBlocks(IEnumerable<long> blockIds)
    {
        var map = new Dictionary<long, List<string>>();
        foreach (var chunk in blockIds.Distinct().Chunk(400))
        {
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT cb.block_id, c.title FROM chain_blocks cb JOIN chains c ON c.id=cb.chain_id WHERE cb.block_id IN (" +
                            string.Join(",", chunk) + ") ORDER BY c.created";
            using var r = c.ExecuteReader();
            while (r.Read())
                (map.TryGetValue(r.GetInt64(0), out var l) ? l : map[r.GetInt64(0)] = new()).Add(r.GetString(1));
        }
        return map;
    }
}
