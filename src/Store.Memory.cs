using Microsoft.Data.Sqlite;

namespace Recall;

// What the vault remembers about use: embeddings, digests, the viewed/open/ask logs, search
// picks and pins, contacts.
public partial class Store
{
    // ---- embeddings (blocks.embedding) ----

    public void SetEmbedding(long blockId, float[] vec)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "UPDATE blocks SET embedding=$v WHERE id=$id";
        c.Parameters.AddWithValue("$v", VecToBytes(vec));
        c.Parameters.AddWithValue("$id", blockId);
        c.ExecuteNonQuery();
        _embCache = null;
    }

    /// <summary>Live blocks without an embedding yet, newest first: (id, text to embed).</summary>
    public List<(long Id, string Text)> BlocksNeedingEmbedding(int limit)
    {
        var list = new List<(long, string)>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT b.id, b.title || ' ' || b.app || ' ' || COALESCE(b.window,'') || ' ' || COALESCE(b.ocr,'') FROM blocks b " +
                        "WHERE b.embedding IS NULL AND b.id IN (SELECT rowid FROM blocks_fts) ORDER BY b.id DESC LIMIT $l";
        c.Parameters.AddWithValue("$l", limit);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1).Trim()));
        return list;
    }

    /// <summary>Every stored embedding of a live block (cached until a write).</summary>
    private List<(long, float[])> Embeddings()
    {
        if (_embCache != null) return _embCache;
        var list = new List<(long, float[])>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id, embedding FROM blocks WHERE embedding IS NOT NULL AND id IN (SELECT rowid FROM blocks_fts)";
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), BytesToFloats((byte[])r[1])));
        return _embCache = list;
    }

    private static float Cosine(float[] a, float[] b)
    {
        int n = Math.Min(a.Length, b.Length);
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < n; i++) { dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; }
        return na == 0 || nb == 0 ? 0 : (float)(dot / Math.Sqrt(na * nb));
    }

    /// <summary>Blocks whose meaning is near the query, best first, at or above the floor.</summary>
    public IEnumerable<(Block Block, float Score)> SemanticScored(string query, EmbeddingService embed, int limit, float floor)
    {
        if (embed == null || !embed.Available || string.IsNullOrWhiteSpace(query)) return Array.Empty<(Block, float)>();
        var q = embed.Embed(query);
        if (q == null) return Array.Empty<(Block, float)>();
        var top = Embeddings().Select(e => (e.Item1, s: Cosine(q, e.Item2))).Where(x => x.s >= floor)
                              .OrderByDescending(x => x.s).Take(limit).ToList();
        var blocks = GetBlocksByIds(top.Select(t => t.Item1)).ToDictionary(b => b.Id);
        return top.Where(t => blocks.ContainsKey(t.Item1)).Select(t => (blocks[t.Item1], t.s)).ToList();
    }

    /// <summary>Blocks nearest in meaning to one block (itself excluded), best first.</summary>
    public List<Block> FindRelated(long blockId, EmbeddingService embed, int limit, float floor)
    {
        var src = GetEmbedding(blockId);
        if (src == null && embed != null && embed.Available && GetBlock(blockId) is { } b)
        {
            src = embed.Embed(BlockText(b));
            if (src != null) SetEmbedding(blockId, src);
        }
        if (src == null) return new List<Block>();
        var top = Embeddings().Where(e => e.Item1 != blockId).Select(e => (e.Item1, s: Cosine(src, e.Item2)))
                              .Where(x => x.s >= floor).OrderByDescending(x => x.s).Take(limit).Select(x => x.Item1).ToList();
        return GetBlocksByIds(top);
    }

    // ---- digests (blocks.digest: what a block means, "·" = unreadable) ----

    private void EnsureDigestColumn()
    {
        if (_digestColumnReady) return;
        TryExec("ALTER TABLE blocks ADD COLUMN digest TEXT");
        TryExec("ALTER TABLE blocks ADD COLUMN reason TEXT");
        _digestColumnReady = true;
    }

    public void SetDigest(long blockId, string digest)
    {
        EnsureDigestColumn();
        using var c = _db.CreateCommand();
        c.CommandText = "UPDATE blocks SET digest=$d WHERE id=$id";
        c.Parameters.AddWithValue("$d", digest);
        c.Parameters.AddWithValue("$id", blockId);
        c.ExecuteNonQuery();
    }

    /// <summary>blockId → digest, for the blocks that have a non-empty one.</summary>
    public Dictionary<long, string> GetDigests(IEnumerable<long> blockIds)
    {
        EnsureDigestColumn();
        var map = new Dictionary<long, string>();
        foreach (var chunk in blockIds.Distinct().Chunk(400))
        {
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT id, digest FROM blocks WHERE digest IS NOT NULL AND digest <> '' AND id IN (" + string.Join(",", chunk.Select((_, i) => "$i" + i)) + ")";
            for (int i = 0; i < chunk.Length; i++) c.Parameters.AddWithValue("$i" + i, chunk[i]);
            using var r = c.ExecuteReader();
            while (r.Read()) map[r.GetInt64(0)] = r.GetString(1);
        }
        return map;
    }

    /// <summary>Document blocks (a file target) not yet given a reason (why they were kept).</summary>
    public List<long> DocsWithoutReason(int limit)
    {
        EnsureDigestColumn();
        var ids = new List<long>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id FROM blocks WHERE reason IS NULL AND target IS NOT NULL AND target NOT LIKE '%://%' " +
                        "AND (lower(target) GLOB '*.pdf' OR lower(target) GLOB '*.doc*' OR lower(target) GLOB '*.txt' OR lower(target) GLOB '*.md' OR lower(target) GLOB '*.rtf') " +
                        "AND id IN (SELECT rowid FROM blocks_fts) ORDER BY id DESC LIMIT $l";
        c.Parameters.AddWithValue("$l", limit);
        using var r = c.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    public void SetReason(long blockId, string reason)
    {
        EnsureDigestColumn();
        using var c = _db.CreateCommand();
        c.CommandText = "UPDATE blocks SET reason=$r WHERE id=$id";
        c.Parameters.AddWithValue("$r", reason);
        c.Parameters.AddWithValue("$id", blockId);
        c.ExecuteNonQuery();
    }

    // ---- the viewed trail (viewed_log) ----

    public void LogViewed(long blockId)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "INSERT INTO viewed_log(block_id,at) VALUES($b,$t) ON CONFLICT(block_id) DO UPDATE SET at=$t";
        c.Parameters.AddWithValue("$b", blockId);
        c.Parameters.AddWithValue("$t", DateTime.UtcNow.ToFileTimeUtc());
        c.ExecuteNonQuery();
    }

    public void RemoveViewed(long blockId)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "DELETE FROM viewed_log WHERE block_id=$b";
        c.Parameters.AddWithValue("$b", blockId);
        c.ExecuteNonQuery();
    }

    /// <summary>Blocks last looked at, newest first (Trash left out).</summary>
    public List<Block> GetViewedTrail(int limit) =>
        ReadBlocks($"SELECT {BlockCols} FROM viewed_log v JOIN blocks b ON b.id=v.block_id WHERE b.id IN (SELECT rowid FROM blocks_fts) ORDER BY v.at DESC LIMIT $l",
            c => c.Parameters.AddWithValue("$l", limit));

    public List<Block> GetViewedBetween(DateTime fromUtc, DateTime toUtc, int limit) =>
        ReadBlocks($"SELECT {BlockCols} FROM viewed_log v JOIN blocks b ON b.id=v.block_id WHERE v.at >= $f AND v.at < $t " +
                   "AND b.id IN (SELECT rowid FROM blocks_fts) ORDER BY v.at DESC LIMIT $l", c =>
        {
            c.Parameters.AddWithValue("$f", fromUtc.ToUniversalTime().ToFileTimeUtc());
            c.Parameters.AddWithValue("$t", toUtc.ToUniversalTime().ToFileTimeUtc());
            c.Parameters.AddWithValue("$l", limit);
        });

    // ---- opens and search picks (block_use, search_pick) ----

    private void EnsureUseTables()
    {
        if (_useReady) return;
        Exec("CREATE TABLE IF NOT EXISTS block_use(block_id INTEGER PRIMARY KEY, opens INTEGER NOT NULL DEFAULT 0, last_at INTEGER NOT NULL DEFAULT 0, fre REAL NOT NULL DEFAULT 0);" +
             "CREATE TABLE IF NOT EXISTS search_pick(q TEXT NOT NULL, block_id INTEGER NOT NULL, uses INTEGER NOT NULL DEFAULT 0, last_at INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(q, block_id));");
        _useReady = true;
    }

    // Frecency halves every 30 days.
    private static double Decay(long lastFt, DateTime now) =>
        lastFt <= 0 ? 0 : Math.Pow(0.5, Math.Max(0, (now - DateTime.FromFileTimeUtc(lastFt)).TotalDays) / 30);

    /// <summary>Records an opening: the block's use count and frecency, and — when it was opened from
    /// a search (<paramref name="query"/>) — a pick of that block for that query.</summary>
    public void LogOpen(long blockId, string? query, bool fromResults)
    {
        EnsureUseTables();
        var now = DateTime.UtcNow;
        using var tx = BeginTx();
        double fre = 0; long last = 0;
        using (var q = _db.CreateCommand())
        {
            q.Transaction = tx;
            q.CommandText = "SELECT fre, last_at FROM block_use WHERE block_id=$b";
            q.Parameters.AddWithValue("$b", blockId);
            using var r = q.ExecuteReader();
            if (r.Read()) { fre = r.GetDouble(0); last = r.GetInt64(1); }
        }
        using (var c = _db.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "INSERT INTO block_use(block_id,opens,last_at,fre) VALUES($b,1,$t,$f) " +
                            "ON CONFLICT(block_id) DO UPDATE SET opens=opens+1, last_at=$t, fre=$f";
            c.Parameters.AddWithValue("$b", blockId);
            c.Parameters.AddWithValue("$t", now.ToFileTimeUtc());
            c.Parameters.AddWithValue("$f", fre * Decay(last, now) + 1);
            c.ExecuteNonQuery();
        }
        if (!string.IsNullOrWhiteSpace(query))
            using (var c = _db.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = "INSERT INTO search_pick(q,block_id,uses,last_at) VALUES($q,$b,1,$t) " +
                                "ON CONFLICT(q,block_id) DO UPDATE SET uses=uses+1, last_at=$t";
                c.Parameters.AddWithValue("$q", query);
                c.Parameters.AddWithValue("$b", blockId);
                c.Parameters.AddWithValue("$t", now.ToFileTimeUtc());
                c.ExecuteNonQuery();
            }
        tx.Commit();
        _anyUse = true;
        if (!string.IsNullOrWhiteSpace(query)) _anyPick = true;
    }

    /// <summary>blockId → how often (decayed) it was picked for this exact query.</summary>
    public Dictionary<long, double> PicksFor(string query)
    {
        EnsureUseTables();
        var map = new Dictionary<long, double>();
        var now = DateTime.UtcNow;
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT block_id, uses, last_at FROM search_pick WHERE q=$q";
        c.Parameters.AddWithValue("$q", query ?? "");
        using var r = c.ExecuteReader();
        while (r.Read()) map[r.GetInt64(0)] = r.GetInt64(1) * Decay(r.GetInt64(2), now);
        return map;
    }

    public void ForgetPick(string query, long blockId)
    {
        EnsureUseTables();
        using var c = _db.CreateCommand();
        c.CommandText = "DELETE FROM search_pick WHERE q=$q AND block_id=$b";
        c.Parameters.AddWithValue("$q", query ?? "");
        c.Parameters.AddWithValue("$b", blockId);
        c.ExecuteNonQuery();
    }

    /// <summary>blockId → its opening frecency today (a small boost, log-scaled).</summary>
    public Dictionary<long, double> FrecencyFor(IEnumerable<long> blockIds)
    {
        EnsureUseTables();
        var map = new Dictionary<long, double>();
        var now = DateTime.UtcNow;
        foreach (var chunk in blockIds.Distinct().Chunk(400))
        {
            using var c = _db.CreateCommand();
            c.CommandText = "SELECT block_id, fre, last_at FROM block_use WHERE block_id IN (" + string.Join(",", chunk.Select((_, i) => "$i" + i)) + ")";
            for (int i = 0; i < chunk.Length; i++) c.Parameters.AddWithValue("$i" + i, chunk[i]);
            using var r = c.ExecuteReader();
            while (r.Read()) map[r.GetInt64(0)] = Math.Log(1 + r.GetDouble(1) * Decay(r.GetInt64(2), now)) * 0.1;
        }
        return map;
    }

    // ---- search pins ----

    private static string PinKey(string q) => string.Join(" ", (q ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The hand-arranged order for one query (block ids, leftmost first).</summary>
    public List<long> GetSearchPins(string query)
    {
        var ids = new List<long>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT block_id FROM search_pins WHERE q=$q ORDER BY rank";
        c.Parameters.AddWithValue("$q", PinKey(query));
        using var r = c.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    public void SetSearchPins(string query, IList<long> orderedIds)
    {
        using var tx = BeginTx();
        using (var d = _db.CreateCommand())
        {
            d.Transaction = tx;
            d.CommandText = "DELETE FROM search_pins WHERE q=$q";
            d.Parameters.AddWithValue("$q", PinKey(query));
            d.ExecuteNonQuery();
        }
        for (int i = 0; i < orderedIds.Count; i++)
        {
            using var c = _db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "INSERT OR IGNORE INTO search_pins(q,block_id,rank) VALUES($q,$b,$r)";
            c.Parameters.AddWithValue("$q", PinKey(query));
            c.Parameters.AddWithValue("$b", orderedIds[i]);
            c.Parameters.AddWithValue("$r", i);
            c.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // ---- the ask log ----

    public void LogAsk(string question, string answer, string? model)
    {
        if (!_askLogReady)
        {
            Exec("CREATE TABLE IF NOT EXISTS ask_log(id INTEGER PRIMARY KEY, at INTEGER NOT NULL, question TEXT, answer TEXT, model TEXT)");
            _askLogReady = true;
        }
        using var c = _db.CreateCommand();
        c.CommandText = "INSERT INTO ask_log(at,question,answer,model) VALUES($t,$q,$a,$m)";
        c.Parameters.AddWithValue("$t", DateTime.UtcNow.ToFileTimeUtc());
        c.Parameters.AddWithValue("$q", question ?? "");
        c.Parameters.AddWithValue("$a", answer ?? "");
        c.Parameters.AddWithValue("$m", (object?)model ?? DBNull.Value);
        c.ExecuteNonQuery();
    }

    // ---- contacts ----

    /// <summary>Adds or updates an address; a newer name replaces an empty one, and
    /// <paramref name="used"/> (an address really written to) stamps last_used.</summary>
    public void UpsertContact(string email, string? name, string source, bool used = false)
    {
        var e = (email ?? "").Trim().ToLowerInvariant();
        if (e.Length == 0 || !e.Contains('@')) return;
        using var c = _db.CreateCommand();
        c.CommandText = "INSERT INTO contacts(email,name,source,last_used) VALUES($e,$n,$s,$u) ON CONFLICT(email) DO UPDATE SET " +
                        "name=CASE WHEN $n <> '' THEN $n ELSE name END, last_used=MAX(last_used,$u)";
        c.Parameters.AddWithValue("$e", e);
        c.Parameters.AddWithValue("$n", (name ?? "").Trim());
        c.Parameters.AddWithValue("$s", source);
        c.Parameters.AddWithValue("$u", used ? DateTime.UtcNow.ToFileTimeUtc() : 0L);
        c.ExecuteNonQuery();
    }

    /// <summary>Addresses whose email or name starts a word with the text, most recently used first.</summary>
    public List<(string email, string name)> SearchContacts(string text, int limit)
    {
        var list = new List<(string, string)>();
        var t = (text ?? "").Trim().ToLowerInvariant();
        if (t.Length == 0) return list;
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT email, COALESCE(name,'') FROM contacts WHERE email LIKE $p ESCAPE '\\' OR lower(name) LIKE $p ESCAPE '\\' OR lower(name) LIKE $w ESCAPE '\\' " +
                        "ORDER BY last_used DESC, email LIMIT $l";
        var esc = t.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        c.Parameters.AddWithValue("$p", esc + "%");
        c.Parameters.AddWithValue("$w", "% " + esc + "%");
        c.Parameters.AddWithValue("$l", limit);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
        return list;
    }

    /// <summary>Chain id → its customer email (the customerEmail:&lt;id&gt; settings), in one pass.</summary>
    public Dictionary<long, string> CustomerEmails()
    {
        var map = new Dictionary<long, string>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT key, value FROM settings WHERE key LIKE 'customerEmail:%' AND value IS NOT NULL AND value <> ''";
        using var r = c.ExecuteReader();
        while (r.Read())
            if (long.TryParse(r.GetString(0)["customerEmail:".Length..], out var id)) map[id] = r.GetString(1);
        return map;
    }
}
