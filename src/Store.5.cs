/*
 * Stores and edits captured blocks, their chains, OCR text and metadata, and scanned-file rows,
 * all on one SQLite connection. Most writers open a transaction, change the blocks row, then
 * refresh blocks_fts before committing, so the search index moves with the row. OCR text has a
 * shared layout used by ComposeOcr, AppendOcrBody and ReplaceSeenCaption: the body comes first,
 * then an optional '[seen: …]' tag, and last a tags tail that starts at the first 🏷 marker, which
 * every edit keeps at the end. Deletions go through WithoutMachinery before DeleteBlocksCore or
 * SoftDelete. PurgeOrphanScaffolding is the exception and selects scaffolding rows directly.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;

namespace Recall
{
    public partial class Store : IDisposable
    {
        /// <summary>Keep a chain's destination block at the end of the chain.</summary>
        public void PinDestinationLast(long chainId)
        {
            // One row gives the destination block's id and position together with the chain's
            // highest position. A chain with no destination block yields no row, and the method
            // returns without changes.
            long blockId, pos, lastPos;
            using (var cmd = _db.CreateCommand())
            {
                cmd.CommandText = @"SELECT cb.block_id, cb.position,
       (SELECT MAX(position) FROM chain_blocks WHERE chain_id=$ch)
FROM chain_blocks cb JOIN blocks b ON b.id=cb.block_id
WHERE cb.chain_id=$ch AND b.proc=$p LIMIT 1";
                cmd.Parameters.AddWithValue("$ch", chainId);
                cmd.Parameters.AddWithValue("$p", "__destination__");
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return;
                blockId = r.GetInt64(0); pos = r.GetInt64(1); lastPos = r.GetInt64(2);
            }
            if (pos >= lastPos) return; // already the last block
            // Example: with positions 0 to 4 and the destination at 2, lastPos is 4, so the
            // destination moves to 5. The gap left at 2 is not closed.
            using var bump = _db.CreateCommand();
            bump.CommandText = "UPDATE chain_blocks SET position=$p WHERE chain_id=$ch AND block_id=$b";
            bump.Parameters.AddWithValue("$p", lastPos + 1); // after every block in the chain
            bump.Parameters.AddWithValue("$ch", chainId);
            bump.Parameters.AddWithValue("$b", blockId);
            bump.ExecuteNonQuery();
        }
        public event Action<long, long>? BlockAdded;

        /// <summary>Update the resolved URL/target of a block (e.g., after page loads).</summary>
        public void UpdateTarget(long blockId, string target)
        {
            // An off-limits target removes the block instead of storing the URL. DeleteBlocks
            // still filters out machinery blocks and deletes the screenshot file. Any error is
            // swallowed, and the target is never written.
            if (Privacy.OffLimitsUrl(target))
            { try { DeleteBlocks(new long[] { blockId }); } catch { } return; }
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "UPDATE blocks SET target=$t WHERE id=$id";
            cmd.Parameters.AddWithValue("$t", target);
            cmd.Parameters.AddWithValue("$id", blockId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Store or replace the metadata of a block.</summary>
        public void SetMeta(long blockId, string meta)
        {
            using var cmd = _db.CreateCommand();
            // ON CONFLICT(block_id) turns the insert into an update of the existing row. SQLite
            // accepts this only if block_id is unique or the primary key in block_meta.
            cmd.CommandText = "INSERT INTO block_meta(block_id,meta) VALUES($id,$m) ON CONFLICT(block_id) DO UPDATE SET meta=$m";
            cmd.Parameters.AddWithValue("$id", blockId);
            cmd.Parameters.AddWithValue("$m", meta);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Store or replace the OCR word boxes (JSON) of a block.</summary>
        public void SetOcrBoxes(long blockId, string json)
        {
            using var cmd = _db.CreateCommand();
            // This is the same upsert as SetMeta, keyed on ocr_boxes.block_id. The JSON is stored
            // as given and is not parsed here.
            cmd.CommandText = "INSERT INTO ocr_boxes(block_id,data) VALUES($id,$d) ON CONFLICT(block_id) DO UPDATE SET data=$d";
            cmd.Parameters.AddWithValue("$id", blockId);
            cmd.Parameters.AddWithValue("$d", json);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null both when no row exists and when data is NULL, because a DBNull result does
        /// not cast to string.
        /// </summary>
        public string? GetOcrBoxes(long blockId)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT data FROM ocr_boxes WHERE block_id=$id";
            cmd.Parameters.AddWithValue("$id", blockId);
            return cmd.ExecuteScalar() as string;
        }

        public string? GetMeta(long blockId)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT meta FROM block_meta WHERE block_id=$id";
            cmd.Parameters.AddWithValue("$id", blockId);
            return cmd.ExecuteScalar() as string;
        }

        /// <summary>Update the title of a block and keep blocks_fts in sync.</summary>
        public void UpdateTitle(long blockId, string title)
        {
            // The title write and the FTS refresh share one transaction. If either throws, Commit
            // is never reached and neither change is kept.
            using var tx = BeginTx();
            using (var cmd = _db.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE blocks SET title=$t WHERE id=$id";
                cmd.Parameters.AddWithValue("$t", title);
                cmd.Parameters.AddWithValue("$id", blockId);
                cmd.ExecuteNonQuery();
            }
            // ReindexFts runs after the UPDATE on the same transaction, so anything it reads from
            // blocks already sees the new title.
            ReindexFts(blockId, tx);
            tx.Commit();
        }

        /// <summary>Update the window title of a block and its blocks_fts row.</summary>
        public void UpdateWindowTitle(long blockId, string window)
        {
            using var tx = BeginTx();
            using (var cmd = _db.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE blocks SET window=$w WHERE id=$id";
                cmd.Parameters.AddWithValue("$w", window);
                cmd.Parameters.AddWithValue("$id", blockId);
                cmd.ExecuteNonQuery();
            }
            // Only the window column of the FTS row is set, matched by rowid, which here is the
            // block id. If the block has no FTS row, nothing changes.
            using (var cmd = _db.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE blocks_fts SET window=$w WHERE rowid=$id";
                cmd.Parameters.AddWithValue("$w", window);
                cmd.Parameters.AddWithValue("$id", blockId);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>Join the OCR body and the tags, separated by the tag marker.</summary>
        public static string ComposeOcr(string body, string tags)
            => string.IsNullOrWhiteSpace(tags) ? body.Trim() : body.Trim() + " 🏷 " + tags.Trim();

        /// <summary>Append <paramref name="extra"/> to the OCR body, keeping the tags
        /// part at the end.</summary>
        public void AppendOcrBody(long blockId, string ocr, string extra)
        {
            // Only the first 🏷 starts the tags tail. Example: ocr "hello 🏷 work" with extra "
            // more" gives "hello" + " more", then " " + "🏷 work", so the result is "hello more 🏷
            // work". Extra must bring its own leading space, or the words run together.
            int cut = ocr.IndexOf("🏷", StringComparison.Ordinal);
            string next = cut < 0 ? (ocr + extra).Trim()
                : (ocr.Substring(0, cut).TrimEnd() + extra).Trim() + " " + ocr.Substring(cut);
            // Going through UpdateOcr means appended text also gets the FTS refresh and the
            // first-sight handling.
            UpdateOcr(blockId, next);
        }

        /// <summary>Ids of the blocks at a path whose OCR has no seen-caption yet.</summary>
        public System.Collections.Generic.List<long> BlockIdsNeedingSeen(string path)
        {
            var ids = new System.Collections.Generic.List<long>();
            using var cmd = _db.CreateCommand();
            // SQLite LIKE treats only % and _ as wildcards, so '[seen:' is matched literally. NULL
            // ocr is tested separately because NOT LIKE on NULL yields NULL, which would drop the
            // row.
            cmd.CommandText = "SELECT id FROM blocks WHERE target=$p AND (ocr IS NULL OR ocr NOT LIKE '%[seen:%')";
            cmd.Parameters.AddWithValue("$p", path);
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
            return ids;
        }

        /// <summary>Captioned photos not yet marked upright, in id order after
        /// <paramref name="afterId"/>, at most <paramref name="limit"/> of them.</summary>
        public System.Collections.Generic.List<ScanFile> CaptionedPhotosToStandUp(long afterId, int limit)
        {
            EnsureScanTables();
            var files = new System.Collections.Generic.List<ScanFile>();
            using var cmd = _db.CreateCommand();
            // Pages are keyed by id: pass the last id of the previous page as afterId. A NULL
            // upright counts as not upright. Only content starting with '👁 ' qualifies.
            cmd.CommandText =
@"SELECT id,path,name,kind,size,mtime FROM scan_files
WHERE id > $a AND kind='photo' AND COALESCE(upright,0)=0 AND content LIKE '👁 %'
ORDER BY id LIMIT $l";
            cmd.Parameters.AddWithValue("$a", afterId);
            cmd.Parameters.AddWithValue("$l", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                files.Add(new ScanFile(r.GetInt64(0), r.GetString(1), r.GetString(2),
                    r.GetString(3), r.GetInt64(4), System.DateTime.FromFileTimeUtc(r.GetInt64(5))));
            return files;
        }

        /// <summary>Mark these scan_files rows as upright so they are not considered again.</summary>
        public void ScanMarkUpright(System.Collections.Generic.IReadOnlyList<long> ids)
        {
            // An empty list returns before EnsureScanTables runs or a transaction opens.
            if (ids.Count == 0) return;
            EnsureScanTables();
            using var tx = BeginTx();
            using var cmd = _db.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "UPDATE scan_files SET upright=1 WHERE id=$id";
            // One command and one parameter are reused, with only the value changing per id, and
            // all updates commit together. An id with no row is skipped by the UPDATE.
            var p = cmd.Parameters.Add("$id", SqliteType.Integer);
            foreach (long id in ids) { p.Value = id; cmd.ExecuteNonQuery(); }
            tx.Commit();
        }

        /// <summary>Every scan_files row whose file name is one of <paramref name="names"/>
        /// (case-insensitive).</summary>
        public System.Collections.Generic.List<ScanFile> ScanFilesNamed(System.Collections.Generic.IEnumerable<string> names)
        {
            EnsureScanTables();
            var rows = new System.Collections.Generic.List<ScanFile>();
            // Blank names are dropped and duplicates removed, ignoring case, before chunking. An
            // empty input runs no query and returns an empty list.
            foreach (var chunk in names.Where(n => !string.IsNullOrWhiteSpace(n))
                                        .Distinct(System.StringComparer.OrdinalIgnoreCase).Chunk(400))
            {
                // Each chunk of at most 400 names gets its own statement with parameters $n0, $n1
                // and so on. This keeps the bound-parameter count under SQLite's limit. Rows from
                // all chunks collect in one list.
                using var cmd = _db.CreateCommand();
                var ph = new System.Collections.Generic.List<string>();
                for (int i = 0; i < chunk.Length; i++) { ph.Add("$n" + i); cmd.Parameters.AddWithValue("$n" + i, chunk[i]); }
                // SQLite's NOCASE folds only ASCII letters, so names differing in non-ASCII case
                // do not match.
                cmd.CommandText = "SELECT id,path,name,kind,size,mtime FROM scan_files WHERE name COLLATE NOCASE IN (" + string.Join(",", ph) + ")";
                using var r = cmd.ExecuteReader();
                while (r.Read()) rows.Add(new ScanFile(r.GetInt64(0), r.GetString(1), r.GetString(2),
                    r.GetString(3), r.GetInt64(4), System.DateTime.FromFileTimeUtc(r.GetInt64(5))));
            }
            return rows;
        }

        /// <summary>The scan_files row for one path, or null if the file was never added.</summary>
        public ScanFile? ScanFileByPath(string path) 
        {
            EnsureScanTables();
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT id,path,name,kind,size,mtime FROM scan_files WHERE path=$p";
            cmd.Parameters.AddWithValue("$p", path);
            using var r = cmd.ExecuteReader();
            // A null result means no row has exactly this path. Otherwise the first row read is
            // returned.
            return r.Read() ? new ScanFile(r.GetInt64(0), r.GetString(1), r.GetString(2),
                r.GetString(3), r.GetInt64(4), DateTime.FromFileTimeUtc(r.GetInt64(5))) : null;
        } 
        /// <summary>The bare photo caption inside a scan_files content ('👁 caption'),
        /// without the '  ·  txt: …' transcript tail the scan appends.</summary>
        public static string CaptionOf(string content)
        {
            // "👁".Length is used because the emoji takes two UTF-16 units. Example: "👁 a cat  ·
            // txt: hi" loses the eye, is cut before the separator, and trims to "a cat". Content
            // without an eye or a tail is only trimmed.
            var body = content.StartsWith("👁", StringComparison.Ordinal) ? content.Substring("👁".Length) : content;
            int cut = body.IndexOf("  ·  txt: ", StringComparison.Ordinal);
            return (cut >= 0 ? body.Substring(0, cut) : body).Trim();
        }

        /// <summary>Replace the seen-caption in the OCR of every block at this path with
        /// the new caption, keeping exactly one seen-tag per block, and drop the pic_vec
        /// row of blocks without a screenshot.
        /// Returns: (block id, '&lt;title&gt;  &lt;app&gt;  &lt;ocr&gt;') pairs for blocks whose
        /// ocr changed, and the ids of blocks whose pic_vec row was dropped.</summary>
        public (System.Collections.Generic.List<(long, string)> changed, System.Collections.Generic.List<long> devectorized)
        ReplaceSeenCaption(string path, string oldContent, string newContent)
        {
            var changed = new System.Collections.Generic.List<(long, string)>();
            var devectorized = new System.Collections.Generic.List<long>();
            var blocks = new System.Collections.Generic.List<(long id, string title, string app, string ocr, bool hasShot)>();
            using (var cmd = _db.CreateCommand())
            {
                // hasShot is computed in SQL, and both a NULL and an empty shot give false. All
                // rows are read, and the reader disposed, before the transaction and the writes
                // begin.
                cmd.CommandText = "SELECT id, COALESCE(title,''), COALESCE(app,''), COALESCE(ocr,''), COALESCE(shot,'') <> '' FROM blocks WHERE target=$p";
                cmd.Parameters.AddWithValue("$p", path);
                using var r = cmd.ExecuteReader();
                while (r.Read()) blocks.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetBoolean(4)));
            }
            if (blocks.Count == 0) return (changed, devectorized);
            bool canLibRead = false;
            // A failing EnsureLibRead only disables LibRereadOnSight for this call. A failing
            // EnsurePicVec is ignored.
            try { EnsureLibRead(); canLibRead = true; } catch { }
            try { EnsurePicVec(); } catch { }
            // Two forms of the old text are searched for. The caption form comes from CaptionOf,
            // with the transcript tail removed. The hollow form is the content minus the eye, with
            // any '  ·  txt: …' tail kept.
            string oldCaption = CaptionOf(oldContent), newCaption = CaptionOf(newContent);
            string oldHollow = (oldContent.StartsWith("👁", StringComparison.Ordinal) ? oldContent.Substring("👁".Length) : oldContent).Trim();
            string newHollow = (newContent.StartsWith("👁", StringComparison.Ordinal) ? newContent.Substring("👁".Length) : newContent).Trim();
            // Any ']' in the new caption becomes ')', so the tag closes at its own bracket and the
            // [^\]]* regex matches it whole.
            string fresh = "[seen: " + newCaption.Replace("]", ")") + "]";
            var seenTag = new Regex(@"\[seen:[^\]]*\]");
            using var tx = BeginTx();
            foreach (var (id, title, app, ocr, hasShot) in blocks)
            {
                string next = ocr;
                // The passes run in order: the full hollow tag, then the caption-only tag, then
                // inline '👁 caption' text. Each pass runs only when its old form is non-empty, so
                // an empty old caption cannot match '[seen: ]' or every '👁 '.
                if (oldHollow.Length > 0) next = next.Replace("[seen: " + oldHollow + "]", "[seen: " + newHollow.Replace("]", ")") + "]");
                if (oldCaption.Length > 0) next = next.Replace("[seen: " + oldCaption + "]", fresh);
                if (oldCaption.Length > 0) next = next.Replace("👁 " + oldCaption, "👁 " + newCaption);
                if (next == ocr)
                {
                    if (seenTag.IsMatch(ocr))
                    {
                        int seen = 0;
                        // The first tag becomes fresh, later tags become empty, and the ends are
                        // trimmed. Example: "a [seen: x] b [seen: y]" becomes "a [seen: NEW] b".
                        next = seenTag.Replace(ocr, m => seen++ == 0 ? fresh : "").Trim();
                    }
                    else
                    {
                        // With no tag at all, fresh goes before the first 🏷, so the tags tail
                        // stays last; without a 🏷 it goes at the end. Example: "note 🏷 home"
                        // becomes "note [seen: NEW] 🏷 home".
                        int tags = ocr.IndexOf("🏷", StringComparison.Ordinal);
                        next = tags < 0
                            ? (ocr + " " + fresh).Trim()
                            : (ocr.Substring(0, tags).TrimEnd() + " " + fresh).Trim() + " " + ocr.Substring(tags);
                    }
                }
                // The pic_vec row is dropped for each block without a screenshot, even when its
                // OCR ends up unchanged. An id is reported only if a row was actually deleted.
                if (!hasShot)
                {
                    using var dv = _db.CreateCommand(); dv.Transaction = tx;
                    dv.CommandText = "DELETE FROM pic_vec WHERE block_id=$id";
                    dv.Parameters.AddWithValue("$id", id);
                    if (dv.ExecuteNonQuery() > 0) devectorized.Add(id);
                }
                // An unchanged OCR needs no write, no reindex and no reread.
                if (next == ocr) continue;
                using (var cmd = _db.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE blocks SET ocr=$o WHERE id=$id";
                    cmd.Parameters.AddWithValue("$o", next);
                    cmd.Parameters.AddWithValue("$id", id);
                    cmd.ExecuteNonQuery();
                }
                // ReindexFts and LibRereadOnSight follow the UPDATE on the same transaction, and
                // every block commits together after the loop.
                ReindexFts(id, tx);
                if (canLibRead) LibRereadOnSight(id, tx);
                // The reported text joins title, app and the new OCR, with two spaces between
                // each.
                changed.Add((id, $"{title}  {app}  {next}"));
            }
            tx.Commit();
            return (changed, devectorized);
        }

        /// <summary>Every (block id, ocr, scan caption) where a photo caption exists at the
        /// block's target but the block's OCR has no seen-tag yet.</summary>
        public List<(long id, string body, string caption)> SeenCaptionBacklog()
        {
            EnsureScanTables();
            var todo = new List<(long, string, string)>();
            using var cmd = _db.CreateCommand();
            // Each block is paired with every scan_files row at its target whose content starts
            // with '👁 '. The raw content is returned with the eye and any transcript tail still in
            // it.
            cmd.CommandText = @"SELECT b.id, COALESCE(b.ocr,''), s.content FROM blocks b
JOIN scan_files s ON s.path = b.target
WHERE s.content LIKE '👁 %' AND (b.ocr IS NULL OR b.ocr NOT LIKE '%[seen:%')";
            using var r = cmd.ExecuteReader();
            while (r.Read()) todo.Add((r.GetInt64(0), r.GetString(1), r.GetString(2)));
            return todo;
        }

        /// <summary>The scan's photo caption content for one file, or null if there is none.</summary>
        public string? ScanCaptionFor(string path)
        {
            EnsureScanTables();
            using var cmd = _db.CreateCommand();
            // ExecuteScalar returns the first matching content, or null when the file has no
            // captioned row.
            cmd.CommandText = "SELECT content FROM scan_files WHERE path=$p AND content LIKE '👁 %'";
            cmd.Parameters.AddWithValue("$p", path);
            return cmd.ExecuteScalar() as string;
        }

        public void UpdateOcr(long blockId, string ocr)
        {
            // FirstSight runs before the transaction opens and before the new ocr is written, so
            // anything it reads from blocks is the old state. LibRereadOnSight then runs inside
            // the transaction, ahead of the write.
            bool firstSight = FirstSight(blockId, ocr);
            using var tx = BeginTx();
            if (firstSight) LibRereadOnSight(blockId, tx);
            using (var cmd = _db.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE blocks SET ocr=$o WHERE id=$id";
                cmd.Parameters.AddWithValue("$o", ocr);
                cmd.Parameters.AddWithValue("$id", blockId);
                cmd.ExecuteNonQuery();
            }
            // ReindexFts follows the write, so the index receives the new ocr, and both commit
            // together.
            ReindexFts(blockId, tx);
            tx.Commit();
        }

        /// <summary>Update the screenshot path of a block.</summary>
        public void UpdateScreenshotPath(long blockId, string path)
        {
            // Only the shot column changes, with no FTS refresh. DeleteBlocksCore later reads this
            // path to delete the file.
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "UPDATE blocks SET shot=$s WHERE id=$id";
            cmd.Parameters.AddWithValue("$s", path);
            cmd.Parameters.AddWithValue("$id", blockId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Machinery blocks are never deleted directly. Returns the survivors;
        /// logs a refusal.</summary>
        private System.Collections.Generic.List<long> WithoutMachinery(System.Collections.Generic.IReadOnlyCollection<long> ids, string op)
        {
            var safe = new System.Collections.Generic.List<long>(ids.Count);
            // An empty input returns at once, without a query.
            if (ids.Count == 0) return safe;
            int refused = 0;
            using var cmd = _db.CreateCommand();
            // The ids are longs formatted straight into the IN list. An id with no blocks row
            // returns no row, so it is left out of the result too.
            cmd.CommandText = "SELECT id,proc FROM blocks WHERE id IN (" + string.Join(",", ids) + ")";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // A NULL proc is passed to Block.IsMachinery as null. Refused ids are counted, and
                // a single log line reports the total.
                if (Block.IsMachinery(r.IsDBNull(1) ? null : r.GetString(1))) refused++;
                else safe.Add(r.GetInt64(0));
            }
            if (refused > 0) Log.Write($"{op}: refused to delete {refused} machinery block(s) — they can only be removed from a chain.");
            return safe;
        }

        /// <summary>Delete blocks and their FTS rows, AND the screenshot file each one
        /// references.</summary>
        public void DeleteBlocks(IReadOnlyCollection<long> ids) => DeleteBlocksCore(WithoutMachinery(ids, nameof(DeleteBlocks)));

        /// <summary>Delete blocks and their rows but leave their files on disk.
        /// Returns the ids that were deleted.</summary>
        public System.Collections.Generic.List<long> DeleteBlocksKeepFiles(System.Collections.Generic.IReadOnlyCollection<long> ids)
        {
            // The returned list is a separate copy of the ids that had a blocks row and passed the
            // machinery check.
            var safe = WithoutMachinery(ids, nameof(DeleteBlocksKeepFiles));
            DeleteBlocksCore(safe, keepFiles: true);
            return safe.ToList();
        }

        /// <summary>How many pending reminders are anchored to these blocks.</summary>
        public int PendingRemindersOn(IReadOnlyCollection<long> ids)
        {
            int n = 0;
            // Only undone reminders (done=0) are counted. Ids are queried in chunks of 400 and the
            // counts summed, so an empty set gives 0.
            foreach (var chunk in ids.Chunk(400))
            {
                using var cmd = _db.CreateCommand();
                var ph = new List<string>();
                for (int i = 0; i < chunk.Length; i++) { ph.Add($"$i{i}"); cmd.Parameters.AddWithValue($"$i{i}", chunk[i]); }
                cmd.CommandText = "SELECT COUNT(*) FROM reminders WHERE done=0 AND block_id IN (" + string.Join(",", ph) + ")";
                n += Convert.ToInt32(cmd.ExecuteScalar());
            }
            return n;
        }

        /// <summary>Remove producer/assembler/destination/live scaffolding blocks that
        /// belong to no chain (live blocks only when they have no target and no shot).
        /// Returns how many were removed.</summary>
        public int PurgeOrphanScaffolding()
        {
            // WithoutMachinery is bypassed here because rows are chosen by their scaffolding proc
            // value, and only those outside every chain.
            var ids = new List<long>();
            using (var cmd = _db.CreateCommand())
            {
                // A __live__ block qualifies only when both target and shot are NULL; an empty
                // string counts as present. The other procs qualify by chain absence alone.
                cmd.CommandText =
@"SELECT b.id FROM blocks b
WHERE b.proc IN ($prod,$asm,$dest,$live)
  AND NOT EXISTS(SELECT 1 FROM chain_blocks cb WHERE cb.block_id=b.id)
  AND (b.proc <> $live OR (b.target IS NULL AND b.shot IS NULL))";
                cmd.Parameters.AddWithValue("$prod", "__producer__");
                cmd.Parameters.AddWithValue("$asm", "__assembler__");
                cmd.Parameters.AddWithValue("$dest", "__destination__");
                cmd.Parameters.AddWithValue("$live", "__live__");
                using var r = cmd.ExecuteReader();
                while (r.Read()) ids.Add(r.GetInt64(0));
            }
            if (ids.Count > 0)
            {
                // keepFiles is left false, so any screenshot file these rows reference is deleted
                // as well.
                DeleteBlocksCore(ids);
                Log.Write($"PurgeOrphanScaffolding: removed {ids.Count} orphaned video-scaffold block(s).");
            }
            return ids.Count;
        }

        private void DeleteBlocksCore(IReadOnlyCollection<long> ids, bool keepFiles = false)
        {
            // An empty input returns before a transaction is opened.
            if (ids.Count == 0) return;
            var orphanPaths = new List<string>();
            using var tx = BeginTx();
            foreach (var id in ids)
            {
                using (var cmd = _db.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT shot FROM blocks WHERE id=$id";
                    cmd.Parameters.AddWithValue("$id", id);
                    // The shot path is read before the row is deleted. NULL or empty paths are not
                    // collected.
                    if (cmd.ExecuteScalar() is string path && !string.IsNullOrEmpty(path))
                        orphanPaths.Add(path);
                }
                using var cmd2 = _db.CreateCommand();
                cmd2.Transaction = tx;
                // Microsoft.Data.Sqlite runs these statements in order: FTS row, chain
                // memberships, pending reminders, then the block row. Reminders with done set are
                // not deleted.
                cmd2.CommandText = "DELETE FROM blocks_fts WHERE rowid=$id;\nDELETE FROM chain_blocks WHERE block_id=$id;\nDELETE FROM reminders WHERE block_id=$id AND done=0;\nDELETE FROM blocks WHERE id=$id;";
                cmd2.Parameters.AddWithValue("$id", id);
                cmd2.ExecuteNonQuery();
            }
            tx.Commit();
            _embCache = null; // cache invalidation after block deletion
            // Files are deleted only after Commit, so an exception before Commit leaves every
            // screenshot on disk. A missing file is skipped, and any delete error is ignored.
            if (keepFiles) return;
            foreach (var path in orphanPaths)
            {
                try { if (File.Exists(path)) File.Delete(path); } catch { }
            }
        }

        /// <summary>Remove blocks from their chains and from the index, keeping the block
        /// rows; snapshot their chain positions and pending reminders for undo, and retire
        /// those reminders. Returns the batch (empty if nothing was safe to delete).</summary>
        public TrashBatch SoftDelete(IReadOnlyCollection<long> ids)
        {
            var batch = new TrashBatch();
            var safeList = WithoutMachinery(ids, nameof(SoftDelete));
            if (safeList.Count == 0) return batch;
            var safeSet = new HashSet<long>(safeList);
            // Pending reminders on the surviving blocks are copied into the batch before
            // CancelRemindersFor retires them. This runs once per distinct block, outside the
            // transaction that follows.
            batch.Reminders = GetPendingReminders().Where(r => safeSet.Contains(r.BlockId)).ToList();
            foreach (var blockId in batch.Reminders.Select(r => r.BlockId).Distinct())
                CancelRemindersFor(blockId);
            using var tx = BeginTx();
            foreach (var id in safeList)
            {
                // Every chain position of the block is recorded, as an empty list if it is in no
                // chain, before its chain_blocks and FTS rows are deleted. The blocks row itself
                // stays.
                var positions = new List<(long, int)>();
                using (var cmd = _db.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SELECT chain_id,position FROM chain_blocks WHERE block_id=$id";
                    cmd.Parameters.AddWithValue("$id", id);
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) positions.Add((r.GetInt64(0), r.GetInt32(1)));
                }
                batch.Items.Add((id, positions));
                using var cmd2 = _db.CreateCommand();
                cmd2.Transaction = tx;
                cmd2.CommandText = "DELETE FROM blocks_fts WHERE rowid=$id; DELETE FROM chain_blocks WHERE block_id=$id;";
                cmd2.Parameters.AddWithValue("$id", id);
                cmd2.ExecuteNonQuery();
            }
            tx.Commit();
            return batch;
        }
    }
}
