using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Recall;

/// <summary>
/// The move file (.trvault): the whole vault — a consistent copy of vault.db, its key, and the
/// shots and files folders — zipped and sealed with a passphrase (PBKDF2-SHA256 → AES-256-GCM in
/// 1 MB chunks, each chunk authenticated, the last one marked so a cut-off file is refused).
/// Opening one only stages it in the data folder; the next start swaps it in through
/// <see cref="ApplyPendingRestore"/>, before the vault is opened.
/// </summary>
public static class VaultBackup
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("TRVAULT1");
    private const int Iterations = 200_000, Chunk = 1 << 20;
    private const string StageDir = "move-pending", ReadyMark = "READY", RestoredFlag = "restored-from-move-file.flag";

    /// <summary>True when the file starts with the move-file header.</summary>
    public static bool LooksLikeBackup(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var head = new byte[Magic.Length];
            return fs.Read(head, 0, head.Length) == head.Length && head.AsSpan().SequenceEqual(Magic);
        }
        catch { return false; }
    }

    /// <summary>Writes the move file. Returns how many shot/file payloads could not be read (they are
    /// left out and logged). <paramref name="progress"/> gets (files done, files total).</summary>
    public static int Export(Store store, string passphrase, string destPath, Action<int, int>? progress = null)
    {
        if (string.IsNullOrEmpty(passphrase)) throw new ArgumentException("A passphrase is needed.", nameof(passphrase));
        var work = Path.Combine(store.DataDir, "move-out-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        int unreadable = 0;
        try
        {
            var snap = Path.Combine(work, "vault.db");
            store.Checkpoint();
            store.BackupTo(snap);
            var payloads = new List<(string Root, string Prefix, string File)>();
            foreach (var (root, prefix) in new[] { (store.ShotsDir, "shots/"), (store.FilesDir, "files/") })
                if (Directory.Exists(root))
                    payloads.AddRange(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Select(f => (root, prefix, f)));
            int total = payloads.Count + 1, done = 0;
            var zipPath = Path.Combine(work, "move.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("key.txt").Open())) w.Write(store.Key);
                zip.CreateEntryFromFile(snap, "vault.db", CompressionLevel.Fastest);
                progress?.Invoke(++done, total);
                foreach (var (root, prefix, file) in payloads)
                {
                    try
                    {
                        var rel = prefix + Path.GetRelativePath(root, file).Replace('\\', '/');
                        zip.CreateEntryFromFile(file, rel, CompressionLevel.Fastest);
                    }
                    catch (Exception ex) { unreadable++; Log.Write($"[move] left out (unreadable): {file} — {ex.Message}"); }
                    progress?.Invoke(++done, total);
                }
            }
            var tmp = destPath + ".part";
            using (var src = File.OpenRead(zipPath))
            using (var dst = File.Create(tmp))
                Seal(src, dst, passphrase);
            File.Move(tmp, destPath, overwrite: true);
            return unreadable;
        }
        finally { try { Directory.Delete(work, true); } catch { } }
    }

    /// <summary>Opens a move file into the staging folder of <paramref name="dataDir"/>; the next start
    /// swaps it in. A wrong passphrase or a damaged file throws <see cref="InvalidDataException"/> and
    /// changes nothing.</summary>
    public static void Restore(string dataDir, string file, string passphrase, Action<int, int>? progress = null)
    {
        if (!LooksLikeBackup(file)) throw new InvalidDataException("That is not a ZalveMex move file.");
        var stage = Path.Combine(dataDir, StageDir);
        var incoming = Path.Combine(dataDir, "move-in-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using (var src = File.OpenRead(file))
            using (var dst = File.Create(incoming))
                Open(src, dst, passphrase);
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            Directory.CreateDirectory(stage);
            using (var zip = ZipFile.OpenRead(incoming))
            {
                if (zip.GetEntry("vault.db") is null || zip.GetEntry("key.txt") is null)
                    throw new InvalidDataException("The move file holds no vault.");
                int total = zip.Entries.Count, done = 0;
                var root = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
                foreach (var e in zip.Entries)
                {
                    if (e.FullName.EndsWith('/')) { progress?.Invoke(++done, total); continue; }
                    var dest = Path.GetFullPath(Path.Combine(stage, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!dest.StartsWith(root, StringComparison.Ordinal)) throw new InvalidDataException("The move file names a path outside its folder.");
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    e.ExtractToFile(dest, overwrite: true);
                    progress?.Invoke(++done, total);
                }
            }
            File.WriteAllText(Path.Combine(stage, ReadyMark), DateTime.UtcNow.ToString("o"));
        }
        catch
        {
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
            throw;
        }
        finally { try { File.Delete(incoming); } catch { } }
    }

    /// <summary>Called by Store's constructor before the vault is opened: swaps a staged move file in.
    /// The vault that was here is kept as vault.db.before-move; shots and files are added (never
    /// overwritten); the carried key becomes this PC's vault key; and the flag for the path re-point
    /// (MainWindow's RebaseAfterRestoreIfNeeded) is written.</summary>
    public static void ApplyPendingRestore(string dataDir)
    {
        var stage = Path.Combine(dataDir, StageDir);
        if (!File.Exists(Path.Combine(stage, ReadyMark))) return;
        try
        {
            var db = Path.Combine(dataDir, "vault.db");
            var key = File.ReadAllText(Path.Combine(stage, "key.txt")).Trim();
            SqliteClear();
            if (File.Exists(db)) File.Copy(db, db + ".before-move", overwrite: true);
            foreach (var f in new[] { db, db + "-wal", db + "-shm" }) if (File.Exists(f)) File.Delete(f);
            File.Move(Path.Combine(stage, "vault.db"), db);
            AdoptKey(dataDir, db, key);
            foreach (var sub in new[] { "shots", "files" })
            {
                var from = Path.Combine(stage, sub);
                if (!Directory.Exists(from)) continue;
                foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
                {
                    var to = Path.Combine(dataDir, sub, Path.GetRelativePath(from, f));
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    if (!File.Exists(to)) File.Move(f, to);
                }
            }
            File.WriteAllText(Path.Combine(dataDir, RestoredFlag), DateTime.UtcNow.ToString("o"));
            Directory.Delete(stage, true);
            Log.Write("[move] move file swapped in (the vault that was here is vault.db.before-move)");
        }
        catch (Exception ex) { Log.Write("[move] applying the move file failed: " + ex.Message); }
    }

    private static void SqliteClear() { try { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); } catch { } }

    /// <summary>The moved vault is keyed with the other PC's key. It is sealed here as this PC's key;
    /// where sealing is not available (no DPAPI), the database is re-keyed to the key this PC
    /// derives instead.</summary>
    private static void AdoptKey(string dataDir, string db, string key)
    {
        // The key of the vault kept as vault.db.before-move is kept beside it.
        var keyFile = Path.Combine(dataDir, "vault.key");
        if (File.Exists(keyFile)) File.Copy(keyFile, keyFile + ".before-move", overwrite: true);
        try { VaultKey.StoreKey(dataDir, key); return; }
        catch (Exception ex) { Log.Write("[move] sealing the moved key failed (" + ex.Message + ") — re-keying the vault"); }
        var local = VaultKey.GetOrCreate(dataDir);
        if (local == key) return;
        var cs = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = db, Password = key, Pooling = false };
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection(cs.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=DELETE; SELECT quote($k);";
        cmd.Parameters.AddWithValue("$k", local);
        var quoted = (string)cmd.ExecuteScalar()!;
        cmd.Parameters.Clear();
        cmd.CommandText = "PRAGMA rekey=" + quoted;
        cmd.ExecuteNonQuery();
    }

    // ---- the sealed stream ----

    private static byte[] DeriveKey(string passphrase, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, Iterations, HashAlgorithmName.SHA256, 32);

    private static byte[] Nonce(long i) { var n = new byte[12]; BitConverter.TryWriteBytes(n.AsSpan(4), i); return n; }
    private static byte[] Aad(long i, bool last) { var a = new byte[9]; BitConverter.TryWriteBytes(a, i); a[8] = (byte)(last ? 1 : 0); return a; }

    private static void Seal(Stream src, Stream dst, string passphrase)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        dst.Write(Magic);
        dst.Write(salt);
        using var gcm = new AesGcm(DeriveKey(passphrase, salt), 16);
        var buf = new byte[Chunk];
        var next = new byte[Chunk];
        int n = ReadFull(src, buf);
        long i = 0;
        while (true)
        {
            int m = n == Chunk ? ReadFull(src, next) : 0;
            bool last = m == 0;
            var ct = new byte[n];
            var tag = new byte[16];
            gcm.Encrypt(Nonce(i), buf.AsSpan(0, n), ct, tag, Aad(i, last));
            dst.WriteByte((byte)(last ? 1 : 0));
            dst.Write(BitConverter.GetBytes(n));
            dst.Write(ct);
            dst.Write(tag);
            if (last) break;
            (buf, next) = (next, buf);
            n = m;
            i++;
        }
    }

    private static void Open(Stream src, Stream dst, string passphrase)
    {
        var head = new byte[Magic.Length + 16];
        if (ReadFull(src, head) != head.Length) throw new InvalidDataException("The move file is cut short.");
        using var gcm = new AesGcm(DeriveKey(passphrase, head[Magic.Length..]), 16);
        var hdr = new byte[5];
        for (long i = 0; ; i++)
        {
            if (ReadFull(src, hdr) != 5) throw new InvalidDataException("The move file is cut short.");
            bool last = hdr[0] == 1;
            int n = BitConverter.ToInt32(hdr, 1);
            if (n < 0 || n > Chunk) throw new InvalidDataException("The move file is damaged.");
            var ct = new byte[n];
            var tag = new byte[16];
            if (ReadFull(src, ct) != n || ReadFull(src, tag) != 16) throw new InvalidDataException("The move file is cut short.");
            var pt = new byte[n];
            try { gcm.Decrypt(Nonce(i), ct, tag, pt, Aad(i, last)); }
            catch (CryptographicException) { throw new InvalidDataException("The passphrase is wrong, or the move file is damaged."); }
            dst.Write(pt);
            if (last) return;
        }
    }

    private static int ReadFull(Stream s, byte[] buf)
    {
        int got = 0, r;
        while (got < buf.Length && (r = s.Read(buf, got, buf.Length - got)) > 0) got += r;
        return got;
    }
}
