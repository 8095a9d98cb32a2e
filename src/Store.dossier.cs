/*
 * Stores and queries, over one shared SQLite connection `_db`, the chain-related data of `Store`:
 * dossiers (a chain's query plus an optional float vector), scored block suggestions for those
 * chains, chain membership and order, chain listings and counts, and a file-scan cache.
 * Suggestions move through `AddDossierSuggestion`, are listed by `GetDossierSuggestions`, and
 * leave through accept (join the chain, then delete), remove (delete) or reject (score set to -1
 * so every `score>=0` filter hides it). Vectors are written as raw float bytes by `VecToBytes` and
 * read back with `Buffer.BlockCopy`. Every scan-cache method calls `EnsureScanTables` first, which
 * the `_scanReady` flag turns into a one-time setup.
 */
using Microsoft.Data.Sqlite;

namespace Recall;

public partial class Store
{
    /// register a dossier for a chain — the query and its embedding, so
    /// captures can be RANKED against it
    public void CreateDossier(long chainId, string query, float[] qvec)
    {
        // The upsert needs a uniqueness constraint on `chain_id`, so each chain holds at most one
        // dossier. Calling again replaces the query and vector but keeps the first `created`
        // value, so ordering by `created` does not move.
        using var c = _db.CreateCommand();
        c.CommandText = @"INSERT INTO dossiers(chain_id, query, qvec, created) VALUES($c,$q,$v,$t)
ON CONFLICT(chain_id) DO UPDATE SET query=$q, qvec=$v;";
        c.Parameters.AddWithValue("$c", chainId);
        c.Parameters.AddWithValue("$q", query);
        // A null vector is stored as SQL NULL, and `GetDossiers` hands it back as a null array.
        c.Parameters.AddWithValue("$v", qvec == null ? DBNull.Value : (object)VecToBytes(qvec));
        c.Parameters.AddWithValue("$t", DateTime.UtcNow.ToFileTimeUtc());
        c.ExecuteNonQuery();
    }

    /// every dossier with its pending-suggestion count
    public List<(long chainId, string title, string query, float[] qvec, int suggestions)> GetDossiers()
    {
        var list = new List<(long, string, string, float[], int)>();
        using var c = _db.CreateCommand();
        // The subquery counts only suggestions with `score>=0`, so rejected ones (-1) are left
        // out. The inner JOIN drops any dossier whose chain row is missing.
        c.CommandText = @"SELECT d.chain_id, c.title, d.query, d.qvec,
       (SELECT COUNT(*) FROM dossier_suggestions s WHERE s.chain_id=d.chain_id AND s.score>=0)
FROM dossiers d JOIN chains c ON c.id=d.chain_id ORDER BY d.created DESC";
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            float[]? q = null;
            if (!r.IsDBNull(3))
            {
                // Four bytes per float, read back in the machine's byte order as `VecToBytes`
                // wrote them. Example: a 12-byte blob gives a 3-element array.
                var b = (byte[])r[3]; q = new float[b.Length / 4];
                Buffer.BlockCopy(b, 0, q, 0, b.Length);
            }
            // The tuple types `qvec` as non-nullable, but it is null here when the stored vector
            // is NULL.
            list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), q!, r.GetInt32(4)));
        }
        return list;
    }

    /// a Block that may belong in a dossier's chain; skipped if already in it
    public void AddDossierSuggestion(long chainId, long blockId, float score)
    {
        // This membership check runs as its own query before the insert. A block already in the
        // chain never gets a suggestion row.
        if (IsInChain(chainId, blockId)) return;
        using var c = _db.CreateCommand();
        // `OR IGNORE` leaves any conflicting existing row as it is, including its score, so
        // re-suggesting does not overwrite an earlier score. Any negative score passed in is
        // hidden by the `score>=0` filters, just like a rejected one.
        c.CommandText = "INSERT OR IGNORE INTO dossier_suggestions(chain_id,block_id,score) VALUES($c,$b,$s);";
        c.Parameters.AddWithValue("$c", chainId); c.Parameters.AddWithValue("$b", blockId);
        c.Parameters.AddWithValue("$s", score);
        c.ExecuteNonQuery();
    }

    public List<(Block block, float score)> GetDossierSuggestions(long chainId)
    {
        var list = new List<(Block, float)>();
        using var c = _db.CreateCommand();
        // The first 13 columns are the ones `Read(r)` maps into a `Block`. The score is appended
        // after them at index 13, so adding a block column means moving that index as well.
        // Highest score comes first.
        c.CommandText = @"SELECT b.id,b.title,b.app,b.proc,b.exe,b.window,b.target,b.shot,b.ocr,b.created,b.hwnd,b.origin,b.added, s.score
FROM dossier_suggestions s JOIN blocks b ON b.id=s.block_id
WHERE s.chain_id=$c AND s.score>=0 ORDER BY s.score DESC";
        c.Parameters.AddWithValue("$c", chainId);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((Read(r), r.GetFloat(13)));
        return list;
    }

    /// accept ⇒ the block joins the dossier's chain
    public void AcceptDossierSuggestion(long chainId, long blockId)
    {
        // The block joins the chain first, which also reindexes it and raises `BlockAdded`. The
        // suggestion row is deleted afterwards.
        AddExistingToChain(chainId, blockId);
        using var c = _db.CreateCommand();
        c.CommandText = "DELETE FROM dossier_suggestions WHERE chain_id=$c AND block_id=$b;";
        c.Parameters.AddWithValue("$c", chainId); c.Parameters.AddWithValue("$b", blockId);
        c.ExecuteNonQuery();
    }

    public void RemoveDossierSuggestion(long chainId, long blockId)
    {
        using var c = _db.CreateCommand();
        // Removing deletes the row. Unlike rejecting, this lets a later `AddDossierSuggestion`
        // insert the same pair again.
        c.CommandText = "DELETE FROM dossier_suggestions WHERE chain_id=$c AND block_id=$b;";
        c.Parameters.AddWithValue("$c", chainId); c.Parameters.AddWithValue("$b", blockId);
        c.ExecuteNonQuery();
    }

    public void RejectDossierSuggestion(long chainId, long blockId)
    {
        using var c = _db.CreateCommand();
        // Rejection keeps the row with score -1 rather than deleting it. The lists and counts
        // filter it out, and an `INSERT OR IGNORE` that conflicts with it keeps the -1.
        c.CommandText = "UPDATE dossier_suggestions SET score=-1 WHERE chain_id=$c AND block_id=$b;";
        c.Parameters.AddWithValue("$c", chainId);
        c.Parameters.AddWithValue("$b", blockId);
        c.ExecuteNonQuery();
    }

    /// append a note to a Block's window text, then reindex it
    public void AppendNote(long blockId, string note)
    {
        using (var c = _db.CreateCommand())
        {
            // A space joins the note to the existing text, and `TRIM` removes the leading space
            // that remains when the window was empty. Example: window '' with note 'x' becomes '
            // x', then 'x'.
            c.CommandText = "UPDATE blocks SET window = TRIM(window || ' ' || $n) WHERE id=$id;";
            c.Parameters.AddWithValue("$n", note);
            c.Parameters.AddWithValue("$id", blockId);
            c.ExecuteNonQuery();
        }
        // The full-text index is refreshed after the update so the new text becomes searchable.
        ReindexFts(blockId, null);
    }

    public bool IsInChain(long chainId, long blockId)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT 1 FROM chain_blocks WHERE chain_id=$c AND block_id=$b LIMIT 1;";
        c.Parameters.AddWithValue("$c", chainId); c.Parameters.AddWithValue("$b", blockId);
        // `ExecuteScalar` returns null when no row matches, which is the "not a member" case.
        return c.ExecuteScalar() != null;
    }

    /// the vec-index embedding of one block, for the ranking scorer (null if never embedded)
    public float[]? GetEmbedding(long blockId)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT embedding FROM blocks WHERE id=$id;";
        c.Parameters.AddWithValue("$id", blockId);
        // A NULL or non-blob column fails the pattern, so the method returns null instead of
        // throwing.
        if (c.ExecuteScalar() is not byte[] bytes) return null;
        var v = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, v, 0, bytes.Length);
        return v;
    }

    private static byte[] VecToBytes(float[] vec)
    {
        // This is the inverse of the reads above: 3 floats become 12 bytes copied straight from
        // memory, with no header or length prefix.
        var b = new byte[vec.Length * 4];
        Buffer.BlockCopy(vec, 0, b, 0, b.Length);
        return b;
    }

    /// append an existing Block to a chain + a live reindex of the shelf
    public void AddExistingToChain(long chainId, long blockId)
    {
        using var c = _db.CreateCommand();
        // The new block goes one past the chain's highest position, or to 1 in an empty chain.
        // Example: positions 1, 2 and 5 give 6, so gaps are not reused.
        c.CommandText = "INSERT OR IGNORE INTO chain_blocks(chain_id,block_id,position)\r\n" +
            "VALUES($ch,$bl,(SELECT COALESCE(MAX(position),0)+1 FROM chain_blocks WHERE chain_id=$ch));";
        c.Parameters.AddWithValue("$ch", chainId);
        c.Parameters.AddWithValue("$bl", blockId);
        c.ExecuteNonQuery();
        // a new member changes no block's text, so the shelf would keep the
        // stale set until the next global reindex — reindex THIS block now
        ReindexFts(blockId, null);
        // The reindex and the `BlockAdded` event both run even when `OR IGNORE` skipped the
        // insert.
        BlockAdded?.Invoke(blockId, chainId);
    }

    /// The chain a block belongs to for research bundling / banner labels.
    /// Daily and topic chains count; topic chains are preferred.
    /// When several are candidates, pick most recently created.
    public long PrimaryChainForBlock(long blockId)
    {
        using var c = _db.CreateCommand();
        // The CASE puts topic chains ahead of daily ones, and newer chains win among chains of the
        // same kind. Chains of any other kind are never returned.
        c.CommandText = @"SELECT c.id FROM chains c JOIN chain_blocks cb ON cb.chain_id=c.id
WHERE cb.block_id=$b AND c.kind IN ($daily,$topic)
ORDER BY CASE WHEN c.kind=$topic THEN 0 ELSE 1 END, c.created DESC
LIMIT 1";
        c.Parameters.AddWithValue("$b", blockId);
        c.Parameters.AddWithValue("$daily", (int)ChainKind.Daily);
        c.Parameters.AddWithValue("$topic", (int)ChainKind.Topic);
        // Returns 0 when the block is in no daily or topic chain.
        return c.ExecuteScalar() is long id ? id : 0;
    }

    /// batched chain lookup — blockId → (chainId, title). Daily AND topic
    /// chains; topic preferred when both hold the block, then newest.
    public Dictionary<long, (long chainId, string title)> PrimaryChainsForBlocks(
            IReadOnlyCollection<long> blockIds)
    {
        var map = new Dictionary<long, (long, string)>();
        if (blockIds == null || blockIds.Count == 0) return map;
        // Non-positive and repeated ids are dropped before the list is joined into the SQL text.
        // If nothing is left, the method returns an empty map without querying.
        var idList = string.Join(",", blockIds.Where(x => x > 0)
            .Distinct().Select(x => x.ToString()));
        if (idList.Length == 0) return map;
        var best = new Dictionary<long, (long cid, string title, int rank, long created)>();
        using (var c = _db.CreateCommand())
        {
            c.CommandText = "SELECT cb.block_id, c.id, c.title, c.kind, c.created\r\n" +
                "FROM chain_blocks cb JOIN chains c ON c.id = cb.chain_id\r\n" +
                "WHERE cb.block_id IN (" + idList + ") AND c.kind IN ($daily,$topic)";
            c.Parameters.AddWithValue("$daily", (int)ChainKind.Daily);
            c.Parameters.AddWithValue("$topic", (int)ChainKind.Topic);
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                long bid = r.GetInt64(0);
                // Topic ranks 0 and daily ranks 1, so a lower rank wins. This repeats in C# the
                // ordering that `PrimaryChainForBlock` does in SQL.
                var kind = r.GetInt32(3) == (int)ChainKind.Topic ? 0 : 1;
                var cand = (cid: r.GetInt64(1), title: r.GetString(2), rank: kind, created: r.GetInt64(4));
                // A candidate replaces the current pick when it has a better rank, or the same
                // rank and a later `created`. Example: a daily chain created at 200 and a topic
                // chain created at 100 resolve to the topic chain whatever order the rows arrive
                // in.
                if (!best.TryGetValue(bid, out var cur) ||
                    cand.rank < cur.rank ||
                    (cand.rank == cur.rank && cand.created > cur.created))
                {
                    best[bid] = cand;
                }
            }
        }
        // Blocks that belong to no daily or topic chain have no entry in the map.
        foreach (var kv in best) map[kv.Key] = (kv.Value.cid, kv.Value.title);
        return map;
    }

    /// ChainsForBlocks with hit counts — how many of the given Blocks each
    /// chain holds. Topic chains sort FIRST so research groups by theme
    /// instead of piling everything into Daily Chains (#55).
    public List<(Chain chain, int hits)> ChainsForBlocks(IReadOnlyCollection<long> blockIds)
    {
        var list = new List<(Chain, int)>();
        if (blockIds == null || blockIds.Count == 0) return list;
        // Unlike `PrimaryChainsForBlocks`, this does not filter or deduplicate ids. It also
        // applies no kind filter, so chains of every kind are counted.
        var idList = string.Join(",", blockIds.Select(x => x.ToString()));
        using var c = _db.CreateCommand();
        // `COUNT(DISTINCT)` counts each block once per chain. Sorting is topic chains first, then
        // by hit count, then newest, and every non-topic kind shares the second tier.
        c.CommandText = "SELECT c.id,c.title,c.kind,c.created, COUNT(DISTINCT cb.block_id) AS hits\r\n" +
            "FROM chains c JOIN chain_blocks cb ON cb.chain_id=c.id\r\n" +
            "WHERE cb.block_id IN (" + idList + ")\r\n" +
            "GROUP BY c.id\r\n" +
            "ORDER BY CASE WHEN c.kind=$topic THEN 0 ELSE 1 END, hits DESC, c.created DESC";
        c.Parameters.AddWithValue("$topic", (int)ChainKind.Topic);
        using var r = c.ExecuteReader();
        while (r.Read())
            list.Add((new Chain
            {
                Id = r.GetInt64(0),
                Title = r.GetString(1),
                Kind = (ChainKind)r.GetInt32(2),
                CreatedUtc = DateTime.FromFileTimeUtc(r.GetInt64(3))
            }, r.GetInt32(4)));
        return list;
    }

    //  ---- chains ----
    public Chain GetChain(long id)
    {
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id,title,kind,created FROM chains WHERE id=$id";
        c.Parameters.AddWithValue("$id", id);
        using var r = c.ExecuteReader();
        // Returns null for an unknown id, even though the return type is declared non-nullable.
        if (!r.Read()) return null;
        return new Chain { Id = r.GetInt64(0), Title = r.GetString(1),
            Kind = (ChainKind)r.GetInt32(2), CreatedUtc = DateTime.FromFileTimeUtc(r.GetInt64(3)) };
    }

    /// recent Daily Chains, newest first — the switcher pool
    public List<Chain> GetDailyChains(int limit = 10)
    {
        var list = new List<Chain>();
        using var c = _db.CreateCommand();
        // `Kind` is not read from the row. It is set from the filter value when the chain is
        // built.
        c.CommandText = "SELECT id,title,created FROM chains WHERE kind=$k ORDER BY created DESC LIMIT $lim";
        c.Parameters.AddWithValue("$k", (int)ChainKind.Daily);
        c.Parameters.AddWithValue("$lim", limit);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(new Chain { Id = r.GetInt64(0), Title = r.GetString(1),
            Kind = ChainKind.Daily, CreatedUtc = DateTime.FromFileTimeUtc(r.GetInt64(2)) });
        return list;
    }

    public List<long> GetChainOrder(long chainId)
    {
        var list = new List<long>();
        using var c = _db.CreateCommand();
        // Positions sort first, and `block_id` breaks ties, so equal positions still give a stable
        // order.
        c.CommandText = "SELECT block_id FROM chain_blocks WHERE chain_id=$c ORDER BY position, block_id";
        c.Parameters.AddWithValue("$c", chainId);
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(r.GetInt64(0));
        return list;
    }

    /// rewrite a chain's order from a new list of block ids
    public void SetChainOrder(long chainId, IList<long> orderedBlockIds)
    {
        // The delete and every insert share one transaction. If any insert throws, `Commit` is
        // never reached and disposing `tx` discards the delete as well, so the old order stays.
        using var tx = BeginTx();
        using (var d = _db.CreateCommand())
        {
            d.Transaction = tx; d.CommandText = "DELETE FROM chain_blocks WHERE chain_id=$c";
            d.Parameters.AddWithValue("$c", chainId); d.ExecuteNonQuery();
        }
        // Positions are rebuilt densely as 1..n in list order. An empty list leaves the chain with
        // no members. No full-text reindex or `BlockAdded` event runs here.
        for (int i = 0; i < orderedBlockIds.Count; i++)
        {
            using var c = _db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "INSERT INTO chain_blocks(chain_id,block_id,position) VALUES($c,$b,$p)";
            c.Parameters.AddWithValue("$c", chainId);
            c.Parameters.AddWithValue("$b", orderedBlockIds[i]);
            c.Parameters.AddWithValue("$p", i + 1);
            c.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// every Block captured from a given app/quiver
    public List<Block> FindBlocksByApp(string app)
    {
        var ids = new List<long>();
        using (var c = _db.CreateCommand())
        {
            c.CommandText = "SELECT id FROM blocks WHERE app=$a";
            c.Parameters.AddWithValue("$a", app);
            using var r = c.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        // The id reader is closed before the `GetBlock` calls, so each lookup runs its own command
        // on the connection. Ids that `GetBlock` returns null for are skipped.
        var blocks = new List<Block>();
        foreach (var id in ids) { var b = GetBlock(id); if (b != null) blocks.Add(b); }
        return blocks;
    }

    public List<Chain> GetChainsOfKind(ChainKind kind)
    {
        var list = new List<Chain>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id,title,created FROM chains WHERE kind=$k ORDER BY created DESC";
        c.Parameters.AddWithValue("$k", (int)kind);
        using var r = c.ExecuteReader();
        // `Kind` is taken from the argument, not read from the row.
        while (r.Read())
            list.Add(new Chain { Id = r.GetInt64(0), Title = r.GetString(1), Kind = kind,
                CreatedUtc = DateTime.FromFileTimeUtc(r.GetInt64(2)) });
        return list;
    }

    /// every Topic Chain, newest first — the destinations the Context Card offers
    public List<Chain> GetTopicChains()
    {
        var list = new List<Chain>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id,title,created FROM chains WHERE kind=$k ORDER BY created DESC";
        c.Parameters.AddWithValue("$k", (int)ChainKind.Topic);
        using var r = c.ExecuteReader();
        while (r.Read())
            list.Add(new Chain { Id = r.GetInt64(0), Title = r.GetString(1), Kind = ChainKind.Topic,
                CreatedUtc = DateTime.FromFileTimeUtc(r.GetInt64(2)) });
        return list;
    }

    /// Daily + Topic chains — what the Saves pane can file INTO (not set-apart piles)
    public List<Chain> GetFileableChains()
    {
        var list = new List<Chain>();
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id,title,created,kind FROM chains WHERE kind IN ($d,$t) ORDER BY created DESC";
        c.Parameters.AddWithValue("$d", (int)ChainKind.Daily);
        c.Parameters.AddWithValue("$t", (int)ChainKind.Topic);
        using var r = c.ExecuteReader();
        while (r.Read())
            list.Add(new Chain { Id = r.GetInt64(0), Title = r.GetString(1),
                Kind = (ChainKind)r.GetInt32(3), CreatedUtc = DateTime.FromFileTimeUtc(r.GetInt64(2)) });
        return list;
    }

    /// how many Blocks each of the given chains holds, in one round trip
    public Dictionary<long, int> CountBlocksIn(IReadOnlyCollection<long> chainIds)
    {
        var counts = new Dictionary<long, int>();
        if (chainIds.Count == 0) return counts;
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT chain_id, COUNT(*) FROM chain_blocks WHERE chain_id IN (" +
                        string.Join(",", chainIds.Select(id => id.ToString())) + ") GROUP BY chain_id";
        using var r = c.ExecuteReader();
        while (r.Read()) counts[r.GetInt64(0)] = r.GetInt32(1);
        return counts;
    }

    /// block count per chain, one pass — the Daily rail uses it to spot
    /// days with something to assemble
    public Dictionary<long, int> CountBlocksPerChain()
    {
        var counts = new Dictionary<long, int>();
        using var c = _db.CreateCommand();
        // Only chains with at least one member appear in the result.
        c.CommandText = "SELECT chain_id, COUNT(*) FROM chain_blocks GROUP BY chain_id";
        using var r = c.ExecuteReader();
        while (r.Read()) counts[r.GetInt64(0)] = r.GetInt32(1);
        return counts;
    }

    /// Renaming a day-named Daily Chain by hand pins it as the chain for
    /// that date (once per Chain); then the new title is written.
    public void RenameChain(long chainId, string title)
    {
        using (var q = _db.CreateCommand())
        {
            q.CommandText = "SELECT title, kind FROM chains WHERE id=$id";
            q.Parameters.AddWithValue("$id", chainId);
            using var qr = q.ExecuteReader();
            // Pinning happens only when the chain is daily, no day is recorded for it yet, and the
            // current title (before the rename) parses as a full month name, day number and
            // four-digit year. The `DayOfKey` check makes this a one-time step per chain.
            if (qr.Read() && qr.GetInt32(1) == (int)ChainKind.Daily
                && GetSetting(DayOfKey + chainId) == null
                && DateTime.TryParseExact(qr.GetString(0).Trim(), "MMMM d yyyy",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var day))
            {
                // The reader is closed before the settings are written, so those writes do not run
                // while this query is still open.
                qr.Close();
                // Two settings link both ways: the date maps to the chain id, and the chain id
                // maps to the date, both as `yyyy-MM-dd`.
                SetSetting(DayLinkKey + day.ToString("yyyy-MM-dd"), chainId.ToString());
                SetSetting(DayOfKey + chainId, day.ToString("yyyy-MM-dd"));
                Log.Write($"[daychains] {chainId} renamed by hand → stays the chain for {day:yyyy-MM-dd}");
            }
        }
        // The title is written whether or not pinning happened.
        using var c = _db.CreateCommand();
        c.CommandText = "UPDATE chains SET title=$t WHERE id=$id";
        c.Parameters.AddWithValue("$t", title);
        c.Parameters.AddWithValue("$id", chainId);
        c.ExecuteNonQuery();
    }

    //  ---- file scan cache ----
    private void EnsureScanTables()
    {
        // The flag is set only after every step has finished. If the CREATE throws, the next call
        // tries again.
        if (_scanReady) return;
        using var c = _db.CreateCommand();
        c.CommandText = @"CREATE TABLE IF NOT EXISTS scan_files(
    id INTEGER PRIMARY KEY, path TEXT UNIQUE, name TEXT, ext TEXT, kind TEXT,
    size INTEGER, mtime INTEGER, content TEXT, vec BLOB, indexed INTEGER DEFAULT 0);
CREATE VIRTUAL TABLE IF NOT EXISTS scan_fts USING fts5(name, content);
CREATE INDEX IF NOT EXISTS idx_scan_kind_mtime ON scan_files(kind, mtime);
CREATE INDEX IF NOT EXISTS idx_scan_pending ON scan_files(indexed, mtime);";
        c.ExecuteNonQuery();
        // columns added after first rollout
        try { Exec("ALTER TABLE scan_files ADD COLUMN exifdone INTEGER DEFAULT 0"); } catch { }
        try { Exec("ALTER TABLE scan_files ADD COLUMN fsmtime INTEGER DEFAULT 0"); } catch { }
        try { Exec("ALTER TABLE scan_files ADD COLUMN pdffull INTEGER DEFAULT 0"); } catch { }
        try { Exec("ALTER TABLE scan_files ADD COLUMN upright INTEGER DEFAULT 0"); } catch { }
        _scanReady = true;
    }

    /// stored content for the given scan-file ids (empty and '·' bodies
    /// skipped). Bounded to 64 ids per call.
    public Dictionary<long, string> ScanContentFor(IEnumerable<long> ids)
    {
        EnsureScanTables();
        var map = new Dictionary<long, string>();
        // Ids past the 64th are silently ignored. Ids whose content is empty, '·' or missing have
        // no entry.
        var list = ids.Take(64).ToList();
        if (list.Count == 0) return map;
        using var c = _db.CreateCommand();
        c.CommandText = "SELECT id, content FROM scan_files WHERE id IN (" +
            string.Join(",", list) + ") AND content != '' AND content != '·'";
        using var r = c.ExecuteReader();
        while (r.Read()) map[r.GetInt64(0)] = r.GetString(1);
        return map;
    }

    /// Relocation (issue #21): drop the scan-cache rows for these paths.
    /// Paths go in as PARAMETERS (no SQL escaping, roots with quotes stay
    /// safe), 400 per statement. Returns the number of rows removed.
    public int ScanForgetPaths(IReadOnlyCollection<string> paths)
    {
        EnsureScanTables();
        var ids = new List<long>();
        // Example: 900 paths become three statements of 400, 400 and 100. Parameter names restart
        // at `$p0` in each new command.
        foreach (var batch in paths.Chunk(400))
        {
            using var c = _db.CreateCommand();
            var names = new List<string>();
            for (int j = 0; j < batch.Length; j++)
            {
                names.Add("$p" + j);
                c.Parameters.AddWithValue("$p" + j, batch[j]);
            }
            c.CommandText = "SELECT id FROM scan_files WHERE path IN (" + string.Join(",", names) + ")";
            using var r = c.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        // The ids from every batch are deleted together in one call. The count returned is
        // whatever `DeleteScanRows` reports, and an empty path list passes it an empty id list.
        return DeleteScanRows(ids);
    }

    /// count the scan-cache shot blobs
    public int ScanCountShotBlobs()
    {
        EnsureScanTables();
        int n = 0;
        using var c = _db.CreateCommand();
        // Every path is read and checked in C# by `ScanIndex.IsShotBlobPath`, so the cost grows
        // with the whole scan table, not just the matches.
        c.CommandText = "SELECT path FROM scan_files";
        using var r = c.ExecuteReader();
        while (r.Read())
            if (ScanIndex.IsShotBlobPath(r.GetString(0))) n++;
        return n;
    }
}
