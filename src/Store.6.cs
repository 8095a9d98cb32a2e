/*
 * Streams the scanned files that have a stored vector from the scan_files table, decoding each
 * blob into floats, and declares plain holder classes for chain snapshots, batches of trashed
 * blocks, and library and lore rows.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Recall;

public partial class Store
{
    public sealed partial record ScanFile;

    public IEnumerable<(ScanFile File, float[] Vec)> AllScanFiles()
    {
        // Because this method is an iterator, the table check and the query run only once
        // enumeration starts, and the reader stays open until enumeration ends.
        EnsureScanTables();
        using SqliteCommand c = _db.CreateCommand();
        c.CommandText = "SELECT id,path,name,kind,size,mtime,vec FROM scan_files WHERE vec IS NOT NULL";
        using SqliteDataReader r = c.ExecuteReader();
        while (r.Read())
        {
            byte[] bytes = (byte[])r[6];
            // The blob holds raw float bytes, so a 16-byte value becomes four floats.
            float[] v = new float[bytes.Length / sizeof(float)];
            Buffer.BlockCopy(bytes, 0, v, 0, bytes.Length);
            // The mtime column holds a file time, which is turned back into a UTC DateTime.
            yield return (new ScanFile(r.GetInt64(0), r.GetString(1), r.GetString(2),
                                       r.GetString(3), r.GetInt64(4),
                                       DateTime.FromFileTimeUtc(r.GetInt64(5))), v);
        }
    }

    public sealed class ChainSnapshot
    {
        public long Id;
        public List<(string col, object value)> Row = new();
        public List<(long BlockId, int Pos)> Members = new();
    }

    public sealed class TrashBatch
    {
        public List<(long BlockId, List<(long ChainId, int Pos)> Snap)> Items = new();
        /// <summary>
        /// ConvertAll builds a new list of block ids on every read of this property.
        /// </summary>
        public IReadOnlyCollection<long> Ids => Items.ConvertAll(i => i.BlockId);
        public int Count => Items.Count;
        public List<Reminder> Reminders = new();
    }

    public sealed class LibRow
    {
        public long Id;
        public string Digest;
        public string Title = "", App = "", Proc = "", Ocr = "";
        public DateTime CreatedUtc;
        public float[] Vec;
    }

    public sealed class LoreRow
    {
        public long Id;
        public string Target, Digest;
        public string Title = "", App = "", Proc = "", Window = "";
        public DateTime CreatedUtc;
    }
}
