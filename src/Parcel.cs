using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;

namespace Recall;

/// <summary>
/// Parcels — both ends of zalvemex://p/.
///
/// One or more blocks, zipped, sealed with AES-256-GCM and handed to relay.zalvemex.app. The key
/// rides in the receiver's URL fragment; the relay only ever sees keys derived from it.
///
/// The manifest names the blocks and the zip carries their files and pictures, so the receiver
/// can keep them, not just read them once.
/// </summary>
public static class Parcel
{
    /// <summary>The relay: <c>ZALVEMEX_RELAY</c> when set (as for call signs), else the live one.</summary>
    public static string RelayBase =>
        Environment.GetEnvironmentVariable("ZALVEMEX_RELAY") is { Length: > 0 } r ? r.TrimEnd('/') : "https://relay.zalvemex.app";
    public const int    PartBytes = 8 * 1024 * 1024;

    /// <summary>One file over this is left behind with its name only.</summary>
    public const long FileCap = 200L * 1024 * 1024;

    /// <summary>
    /// Camel-case names on both ends; the receiver reads the manifest and blocks.json with this
    /// same policy, so changing it breaks older parcels.
    /// </summary>
    static readonly JsonSerializerOptions J = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// One shared client for every call. The ten-minute timeout covers a whole 8 MB part on a slow
    /// link, not only the connect.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Group 1 is the parcel id and group 2 the base64url secret. 40 to 48 characters spans 32
    /// bytes unpadded (43). Either the https form or the app scheme matches, with '.' or '/'
    /// between.
    /// </summary>
    static readonly Regex LinkRx = new(
        @"(?:relay\.zalvemex\.app/p#|zalvemex://p/)([a-z0-9]{20,40})[./]([A-Za-z0-9_-]{40,48})",
        RegexOptions.Compiled);

    // ─── The link ───

    public sealed record Link(string Id, byte[] Secret)
    {
        /// <summary>
        /// The secret goes after '#', so browsers keep it out of the request sent to the relay.
        /// </summary>
        public string Url      => $"{RelayBase}/p#{Id}.{B64Url(Secret)}";
        public string? UploadToken { get; init; }
    }

    public static Link? TryParse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var m = LinkRx.Match(text);
        if (!m.Success) return null;
        // Only a 32-byte secret makes a link. Bad base64 throws, and that throw becomes null here
        // too.
        try { var s = FromB64Url(m.Groups[2].Value); return s.Length == 32 ? new Link(m.Groups[1].Value, s) : null; }
        catch { return null; }
    }

    public static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four, so a length of 43 gets one '='. A length of
        // 41 (mod 4 == 1) still throws.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    /// <summary>
    /// The relay is given only SHA-256 of this key. Requests send the key itself as hex, and the
    /// different info string keeps it unrelated to the encryption key.
    /// </summary>
    static byte[] FetchKey(byte[] s) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, s, 32, Array.Empty<byte>(), Encoding.UTF8.GetBytes("zalvemex parcel fetch v1"));

    /// <summary>
    /// Derived from the same secret with its own label, so knowing the fetch key never yields this
    /// one.
    /// </summary>
    static byte[] EncKey(byte[] s) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, s, 32, Array.Empty<byte>(), Encoding.UTF8.GetBytes("zalvemex parcel enc v1"));

    static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    static byte[] Nonce(int n)
    {
        // The part number gives a unique nonce under one key. Part 5 gives 00000000
        // 0000000000000005.
        var b = new byte[12];                                 // [4 pad][8 BE counter]
        BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(4), (ulong)n);
        return b;
    }

    /// <summary>
    /// Each part is ciphertext followed by a 16-byte tag. The part number is bound twice, in the
    /// nonce and in the "lp1:n" associated data, so parts can't be reordered or swapped.
    /// </summary>
    static byte[] Seal(byte[] key, int n, ReadOnlySpan<byte> plain)
    {
        var out_ = new byte[plain.Length + 16];
        using var g = new AesGcm(key, 16);
        g.Encrypt(Nonce(n), plain, out_.AsSpan(0, plain.Length), out_.AsSpan(plain.Length, 16),
                  Encoding.ASCII.GetBytes("lp1:" + n));
        return out_;
    }

    static byte[] Open(byte[] key, int n, byte[] sealed_)
    {
        // Anything shorter than a tag can't be a sealed part.
        if (sealed_.Length < 16) throw new InvalidDataException("part too short");
        var plain = new byte[sealed_.Length - 16];
        using var g = new AesGcm(key, 16);
        g.Decrypt(Nonce(n), sealed_.AsSpan(0, plain.Length), sealed_.AsSpan(plain.Length, 16), plain,
                  Encoding.ASCII.GetBytes("lp1:" + n));             // throws on a tampered or truncated part
        return plain;
    }

    // ─── Pack ───

    /// <summary>Zip the blocks. A block whose file can't be read — a busy file, say — goes out
    /// without it instead of failing the send.</summary>
    public static (string zipPath, int items, int instead, int unreadable) Pack(
        IReadOnlyList<Block> blocks, Action<string>? say = null)
    {
        // The "zalvemex-parcel-" prefix is what SweepTemp matches. A renamed file would never be
        // swept.
        var zipPath = Path.Combine(Path.GetTempPath(), $"zalvemex-parcel-{Guid.NewGuid():N}.zip");
        var items   = new List<Item>();
        int instead = 0, unreadable = 0, k = 0;
        try
        {
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            foreach (var b in blocks)
            {
                say?.Invoke($"Packing {k + 1} of {blocks.Count}…");
                var item = new Item
                {
                    I         = k,
                    Title     = b.Title          ?? "",
                    App       = b.AppName        ?? "",
                    Proc      = b.Proc           ?? "",
                    WindowTitle = b.WindowTitle  ?? "",
                    Ocr       = b.OcrText        ?? "",
                    CreatedUtc = b.CreatedUtc,
                    Url       = SafeWebUrl(b.Target),
                };

                // The captured file itself — stored, not deflated: images and video don't squeeze.
                try
                {
                    // A block with a web URL carries no file; only a local path that exists is
                    // packed.
                    if (!string.IsNullOrEmpty(b.Target) && item.Url is null && File.Exists(b.Target))
                    {
                        item.FileName = Path.GetFileName(b.Target);
                        // Over FileCap the name is still recorded, so the receiver can see what
                        // was left behind.
                        if (new FileInfo(b.Target).Length <= FileCap)
                        {
                            var entry = zip.CreateEntry($"b/{k}/file", CompressionLevel.NoCompression);
                            // Sharing ReadWrite|Delete lets a file still open in its app be read.
                            using (var src = new FileStream(b.Target, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (var dst = entry.Open())
                                src.CopyTo(dst);
                            // Set only after the copy finishes. A throw mid-copy leaves HasFile
                            // false, so Unpack skips the entry.
                            item.HasFile = true;
                        }
                        else { item.TooBig = true; instead++; }
                    }
                }
                catch (IOException ex) when (IsDiskFull(ex)) { throw; }      // no point packing the rest
                catch (Exception ex) { item.Unreadable = true; unreadable++; Log.Write($"[parcel] pack file {b.Id}: {ex.Message}"); }

                // The picture we kept of it, decrypted so the receiver can open it.
                try
                {
                    if (!string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath))
                    {
                        // The picture is stored encrypted on this machine, so it is decrypted
                        // before zipping. A null result just means no shot.
                        var pic = ShotCrypto.DecryptFile(b.ScreenshotPath);
                        if (pic is not null)
                        {
                            using var dst = zip.CreateEntry($"b/{k}/shot", CompressionLevel.NoCompression).Open();
                            dst.Write(pic);
                            item.HasShot = true;
                        }
                    }
                }
                catch (IOException ex) when (IsDiskFull(ex)) { throw; }
                catch (Exception ex) { Log.Write($"[parcel] pack picture {b.Id}: {ex.Message}"); }

                items.Add(item);
                k++;
            }
            // The manifest is written last, so it describes what actually made it in.
            using (var manifest = zip.CreateEntry("blocks.json", CompressionLevel.Optimal).Open())
                JsonSerializer.Serialize(manifest, items, J);
        }
        catch
        {
            // A half-written zip is removed on any failure, disk full included, then the error is
            // passed on.
            try { File.Delete(zipPath); } catch { }
            throw;
        }
        return (zipPath, items.Count, instead, unreadable);
    }

    // ─── Upload / download ───

    /// <summary>ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL from Win32 IO — the temp folder has no room.</summary>
    static bool IsDiskFull(IOException ex)
    {
        // The Win32 error sits in the low 16 bits of the HResult. 0x27 is handle disk full and
        // 0x70 is disk full.
        int code = ex.HResult & 0xFFFF;
        return code is 0x27 or 0x70;
    }

    /// <summary>Only an absolute http(s) link comes back. Anything else (file:, a file:// UNC, or a
    /// URL-handler scheme) gives null.</summary>
    public static string? SafeWebUrl(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (!Uri.TryCreate(s.Trim(), UriKind.Absolute, out var u)) return null;
        return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps ? u.AbsoluteUri : null;
    }

    /// <summary>Free space on the volume the temp folder lives on — the parcel zip stages there, so
    /// this is what decides whether there's room to pack or to unpack it.</summary>
    public static long TempFreeBytes()
    {
        // An unreadable drive reports 0 free, which callers will treat as no room.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetTempPath())!).AvailableFreeSpace; }
        catch { return 0; }
    }

    /// <summary>Drop parcel zips older than two hours — a crash or a reboot leaves the temp file
    /// behind with nothing still using it.</summary>
    public static void SweepTemp()
    {
        try
        {
            // Both sent and received temp zips are matched. Files still in use fail to delete and
            // are skipped.
            foreach (var pat in new[] { "zalvemex-parcel-*.zip", "zalvemex-received-*.zip" })
                foreach (var f in Directory.EnumerateFiles(Path.GetTempPath(), pat))
                    try { if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromHours(2)) File.Delete(f); }
                    catch { }
        }
        catch { }
    }

    public static async Task<Link> UploadAsync(string zipPath, Manifest man,
        Action<double, string>? progress, CancellationToken ct)
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        var enc    = EncKey(secret);
        var fk     = FetchKey(secret);

        long zipLen  = new FileInfo(zipPath).Length;
        // Always at least one part, so an empty zip still sends one sealed empty part. For
        // example, 20 MB becomes 3 parts.
        int zipParts = (int)Math.Max(1, (zipLen + PartBytes - 1) / PartBytes);
        // Part counts are set before serializing, because the receiver's loop relies on ZipParts.
        man.ZipParts = zipParts;
        man.Bytes    = zipLen;
        var manBytes = JsonSerializer.SerializeToUtf8Bytes(man, J);

        // Total covers the manifest, the zip, and one 16-byte tag for each of the zipParts + 1
        // parts.
        long total = manBytes.Length + 16 + zipLen + 16L * zipParts;
        var create = await Http.PostAsync($"{RelayBase}/v1/parcels", JsonContent(new { parts = zipParts + 1, bytes = total, fetchKey = Hex(SHA256.HashData(fk)) }), ct);
        var cj = await ReadJson(create);
        if (!create.IsSuccessStatusCode) throw new InvalidOperationException(Err(cj, "the relay refused the parcel"));
        var id    = cj.GetProperty("id").GetString()!;
        var token = cj.GetProperty("uploadToken").GetString()!;

        try
        {
            // Part 0 is always the manifest. PeekAsync reads only this part.
            await Put(id, token, 0, Seal(enc, 0, manBytes), ct);

            var buf = new byte[PartBytes];
            using (var fs = File.OpenRead(zipPath))
            {
                for (int n = 1; n <= zipParts; n++)
                {
                    int got = 0, k;
                    while (got < buf.Length && (k = await fs.ReadAsync(buf.AsMemory(got), ct)) > 0) got += k;
                    progress?.Invoke((double)n / zipParts, $"Uploading {n} of {zipParts}…");
                    await Put(id, token, n, Seal(enc, n, buf.AsSpan(0, got)), ct);
                }
            }

            // Sealing after every part is stored is what completes the upload.
            var seal = await Http.SendAsync(Req(HttpMethod.Post, $"{RelayBase}/v1/parcels/{id}/seal", up: token), ct);
            if (!seal.IsSuccessStatusCode)
                throw new InvalidOperationException(Err(await ReadJson(seal), "the relay couldn't seal the parcel"));
        }
        catch
        {
            // On any failure the half-uploaded parcel is deleted with the upload token. No
            // cancellation token is passed, so the delete still runs after a cancel.
            try { await Http.SendAsync(Req(HttpMethod.Delete, $"{RelayBase}/v1/parcels/{id}", up: token)); } catch { }
            throw;
        }

        Log.Write($"[parcel] uploaded {id}: {man.Count} block(s), {total / 1048576.0:0.0} MB in {zipParts + 1} part(s)");
        return new Link(id, secret) { UploadToken = token };
    }

    static async Task Put(string id, string token, int n, byte[] body, CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++)
        {
            var req = Req(HttpMethod.Put, $"{RelayBase}/v1/parcels/{id}/{n}", up: token);
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            try
            {
                using var r = await Http.SendAsync(req, ct);
                if (r.IsSuccessStatusCode) return;
                // A 4xx is treated as final and not retried. Anything else is retried up to three
                // attempts.
                if (attempt >= 3 || ((int)r.StatusCode >= 400 && (int)r.StatusCode < 500))
                    throw new InvalidOperationException(Err(await ReadJson(r), $"part {n} was refused"));
            }
            catch (HttpRequestException) when (attempt < 3) { }
            // Backoff grows with each attempt: 1.5 s, then 3 s.
            await Task.Delay(1500 * attempt, ct);
        }
    }

    /// <summary>Fetch and decrypt part 0 — just the manifest — without touching the zip parts.
    /// The receiver uses this to warn about a parcel that's too big for the disk before
    /// downloading it.</summary>
    public static async Task<Manifest> PeekAsync(Link link, CancellationToken ct = default)
    {
        var fk  = Hex(FetchKey(link.Secret));
        var r0  = await Http.SendAsync(Req(HttpMethod.Get, $"{RelayBase}/v1/parcels/{link.Id}/0", fetch: fk), ct);
        if (!r0.IsSuccessStatusCode)
            throw new InvalidOperationException(Err(await ReadJson(r0), "the parcel couldn't be opened"));
        var enc  = EncKey(link.Secret);
        var man0 = await r0.Content.ReadAsByteArrayAsync(ct);
        // Open throws if the part was altered or sealed under another key, so a wrong link never
        // deserializes.
        return JsonSerializer.Deserialize<Manifest>(Open(enc, 0, man0), J)
               ?? throw new InvalidDataException("empty manifest");
    }

    /// <summary>Download, authenticate and reassemble. Returns the path of the reassembled zip.</summary>
    public static async Task<string> DownloadAsync(Link link, Manifest man, Action<double, string>? progress, CancellationToken ct = default)
    {
        var fk  = Hex(FetchKey(link.Secret));
        var enc = EncKey(link.Secret);

        var zipPath = Path.Combine(Path.GetTempPath(), $"zalvemex-received-{Guid.NewGuid():N}.zip");
        try
        {
            using var outFs = File.Create(zipPath);
            // Parts are fetched in order, 1 through ZipParts, so the plaintext joins straight into
            // a zip.
            for (int n = 1; n <= man.ZipParts; n++)
            {
                progress?.Invoke((double)(n - 1) / man.ZipParts, $"Downloading {n} of {man.ZipParts}…");
                byte[]? body = null;
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        using var r = await Http.SendAsync(Req(HttpMethod.Get, $"{RelayBase}/v1/parcels/{link.Id}/{n}", fetch: fk), ct);
                        if (!r.IsSuccessStatusCode) throw new InvalidOperationException(Err(await ReadJson(r), $"part {n} couldn't be fetched"));
                        body = await r.Content.ReadAsByteArrayAsync(ct);
                        break;
                    }
                    catch (HttpRequestException) when (attempt < 3) { await Task.Delay(1500 * attempt, ct); }
                }
                // Each part is authenticated before it is written. A bad part throws and the
                // partial file is deleted.
                await outFs.WriteAsync(Open(enc, n, body!), ct);
            }
        }
        catch
        {
            try { File.Delete(zipPath); } catch { }
            throw;
        }
        progress?.Invoke(1, "Unpacking…");
        return zipPath;
    }

    public static async Task DeleteAsync(Link link)
    {
        try { await Http.SendAsync(Req(HttpMethod.Delete, $"{RelayBase}/v1/parcels/{link.Id}", fetch: Hex(FetchKey(link.Secret)))); }
        catch (Exception ex) { Log.Write("[parcel] delete: " + ex.Message); }
    }

    /// <summary>Take back an upload with its upload token — best-effort; a link without one is
    /// left alone.</summary>
    public static async Task WithdrawAsync(Link link)
    {
        // Only the sender holds a token, so a received link does nothing here.
        if (string.IsNullOrEmpty(link.UploadToken)) return;
        try
        {
            await Http.SendAsync(Req(HttpMethod.Delete, $"{RelayBase}/v1/parcels/{link.Id}", up: link.UploadToken));
            Log.Write("[parcel] withdrew " + link.Id);
        }
        catch (Exception ex) { Log.Write("[parcel] withdraw: " + ex.Message); }
    }

    // ─── Unpack ───

    /// <summary>Read a downloaded parcel. Missing pieces are absent, not thrown: a web link has no
    /// file, a busy file has none either, and the words or preview that came with them should
    /// land all the same rather than the whole parcel failing over one of them.</summary>
    public static IEnumerable<(Item meta, ZipArchiveEntry? file, byte[]? shot)> Unpack(ZipArchive zip)
    {
        List<Item> items;
        // A zip without blocks.json is rejected outright. A null list unpacks as no items.
        using (var s = (zip.GetEntry("blocks.json") ?? throw new InvalidDataException("no blocks.json")).Open())
            items = JsonSerializer.Deserialize<List<Item>>(s, J) ?? new();
        foreach (var it in items)
        {
            // The flags decide which entries are looked up. An entry missing despite its flag
            // gives null.
            var file = it.HasFile ? zip.GetEntry($"b/{it.I}/file") : null;
            var shot = it.HasShot ? ReadEntry(zip, $"b/{it.I}/shot") : null;
            yield return (it, file, shot);
        }
    }

    static byte[]? ReadEntry(ZipArchive zip, string name)
    {
        var e = zip.GetEntry(name);
        if (e is null) return null;
        using var s = e.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    public sealed class Manifest
    {
        public int      V         { get; set; } = 1;
        public string   From      { get; set; } = "";
        public string   FromEmail { get; set; } = "";
        public string   Title     { get; set; } = "";
        public string   Note      { get; set; } = "";
        public DateTime SentUtc   { get; set; } = DateTime.UtcNow;
        public int      Count     { get; set; }
        public long     Bytes     { get; set; }
        public int      ZipParts  { get; set; }
    }

    /// <summary>One block's meta — plain JSON inside the zip, so the package opens with anything.</summary>
    public sealed class Item
    {
        public int      I            { get; set; }
        public string   Title        { get; set; } = "";
        public string   App          { get; set; } = "";
        public string   Proc         { get; set; } = "";
        public string   WindowTitle  { get; set; } = "";
        public string   Ocr          { get; set; } = "";
        public string?  Url          { get; set; }
        public string?  FileName     { get; set; }
        public bool     HasFile      { get; set; }
        public bool     HasShot      { get; set; }
        public bool     TooBig       { get; set; }
        public bool     Unreadable   { get; set; }
        public DateTime CreatedUtc   { get; set; }
    }

    // ─── Whole sends without the send card ───

    /// <summary>One block of a listed upload: did its file or picture read.</summary>
    public sealed record ListedItem(long BlockId, string Title, bool ReadOk);

    /// <summary>A finished listed upload: the link, the blocks carried, how many were left out
    /// to stay under the cap, and the zip that went (plain, before sealing).</summary>
    public sealed record ListedUpload(string Url, List<ListedItem> Items, int Dropped, byte[] Zip);

    /// <summary>
    /// Pack and upload the blocks as listed, with no email and no card. Files above
    /// <see cref="FileCap"/> in all would not fit one parcel, so the newest blocks are kept up to it
    /// (the newest one always) and the rest dropped; the kept ones go in their listed order.
    /// </summary>
    public static async Task<ListedUpload> UploadAsListedAsync(IReadOnlyList<Block?> blocks, string title, Store store, CancellationToken ct)
    {
        var all = blocks.Where(b => b is not null).Cast<Block>().ToList();
        var keep = new HashSet<Block>();
        long total = 0;
        foreach (var b in all.OrderByDescending(b => b.CreatedUtc))
        {
            long size = SizeOf(b.Target) + SizeOf(b.ScreenshotPath);
            if (keep.Count > 0 && total + size > FileCap) continue;
            keep.Add(b); total += size;
        }
        var kept = all.Where(keep.Contains).ToList();
        var (zipPath, count, _, _) = Pack(kept);
        try
        {
            var man = new Manifest { From = CallSign.Email(store), FromEmail = CallSign.Email(store), Title = title, Count = count };
            var link = await UploadAsync(zipPath, man, null, ct);
            var zip = await File.ReadAllBytesAsync(zipPath, ct);
            var items = new List<ListedItem>();
            using (var za = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                foreach (var (it, _, _) in Unpack(za))
                    items.Add(new ListedItem(kept[it.I].Id, it.Title, !it.Unreadable));
            return new ListedUpload(link.Url, items, all.Count - kept.Count, zip);
        }
        finally { try { File.Delete(zipPath); } catch { } }

        static long SizeOf(string? path)
        {
            try { return !string.IsNullOrEmpty(path) && SafeWebUrl(path) is null && File.Exists(path) ? Math.Min(new FileInfo(path).Length, FileCap) : 0; }
            catch { return 0; }
        }
    }

    /// <summary>
    /// The relay round trip with real blocks, writing nothing into the vault: pack, seal and upload
    /// them, peek at the manifest, download and open every part, unpack, then delete the parcel.
    /// Each step goes to the log; true when the blocks came back whole.
    /// </summary>
    public static async Task<bool> SelfTestAsync(IReadOnlyList<Block> picks)
    {
        string? zipPath = null, back = null;
        Link? link = null;
        try
        {
            Log.Write($"[parcel] self-test: {picks.Count} block(s) via {RelayBase}");
            var (path, count, _, unreadable) = Pack(picks);
            zipPath = path;
            link = await UploadAsync(path, new Manifest { Title = "self-test", Count = count }, null, CancellationToken.None);
            Log.Write($"[parcel] self-test: uploaded {link.Id} ({unreadable} unreadable)");
            var man = await PeekAsync(link);
            back = await DownloadAsync(link, man, null);
            using var za = ZipFile.OpenRead(back);
            int n = Unpack(za).Count();
            byte[] got = await File.ReadAllBytesAsync(back), sent = await File.ReadAllBytesAsync(path);
            bool same = man.Count == count && n == count && got.AsSpan().SequenceEqual(sent);
            Log.Write($"[parcel] self-test: {(same ? "OK" : "MISMATCH")} — manifest {man.Count}, unpacked {n} of {count}");
            return same;
        }
        catch (Exception ex) { Log.Write("[parcel] self-test failed: " + ex.Message); return false; }
        finally
        {
            if (link is not null) await DeleteAsync(link);
            foreach (var f in new[] { zipPath, back }) if (f is not null) try { File.Delete(f); } catch { }
        }
    }

    // ─── HTTP plumbing ───

    static HttpRequestMessage Req(HttpMethod m, string url, string? up = null, string? fetch = null)
    {
        var r = new HttpRequestMessage(m, url);
        if (up    is not null) r.Headers.Add("x-upload-token", up);
        if (fetch is not null) r.Headers.Add("x-fetch-key", fetch);
        r.Headers.UserAgent.ParseAdd("ZalveMex-Parcel/1");
        return r;
    }

    static StringContent JsonContent(object o) =>
        new(JsonSerializer.Serialize(o), System.Text.Encoding.UTF8, "application/json");

    static async Task<JsonElement> ReadJson(HttpResponseMessage r)
    {
        try { return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.Clone(); }
        catch { return JsonDocument.Parse("{}").RootElement.Clone(); }
    }

    /// <summary>
    /// The relay's "error" text is shown only when it is a non-empty string; otherwise the fallback
    /// is used.
    /// </summary>
    static string Err(JsonElement j, string fallback) =>
        j.ValueKind == JsonValueKind.Object && j.TryGetProperty("error", out var e) && e.GetString() is { Length: > 0 } s ? s : fallback;
}
