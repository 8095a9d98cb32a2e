using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;

namespace Recall;

/// <summary>
/// Owns the AES-256 screenshot key and the code that touches it. The rest of the app asks here for screenshot
/// bytes and bitmaps, so encrypted files are read and written in one place.
/// </summary>
public static class ShotCrypto
{
    /// <summary>The key, set once by <see cref="Init"/>; null when none could be read.</summary>
    private static byte[]? _key;
    /// <summary>Set once the background plaintext sweep has been scheduled in this process.</summary>
    private static int _sweepScheduled;

    public static void Init(string base64Key)
    {
        try
        {
            var raw = Convert.FromBase64String(base64Key);
            // Any other length is hashed down to 32 bytes, so a non-32-byte stored value still
            // yields a usable AES-256 key; a bad base64 string leaves no key at all.
            _key = raw.Length == 32 ? raw : SHA256.HashData(raw);  // settings stores 32 raw bytes; tolerate ≠32 defensively
        }
        catch { _key = null; }
    }

    /// <summary>
    /// Writes <c>[16-byte IV][CBC ciphertext]</c> to <paramref name="path"/>. With no key the bytes go down
    /// as-is — a store that can't be encrypted must not stop being a store.
    /// </summary>
    public static void EncryptToFile(byte[] plain, string path)
    {
        // With no key the file is written in plaintext, which DecryptFile and the sweep both still
        // recognise by its image magic.
        if (_key is null) { File.WriteAllBytes(path, plain); return; }
        using var k = Aes.Create();
        k.Key = _key;
        // A fresh random IV per file is stored as the first 16 bytes, so the same image never
        // encrypts to the same output.
        k.GenerateIV();
        using var fs = File.Create(path);
        fs.Write(k.IV, 0, k.IV.Length);
        using var cs = new CryptoStream(fs, k.CreateEncryptor(), CryptoStreamMode.Write);
        cs.Write(plain, 0, plain.Length);
    }

    /// <summary>
    /// The single place an encrypted store file becomes bytes. A file that starts with an image container's
    /// magic (PNG/JPEG/GIF/RIFF/BMP) is returned as-is, even with no key, so plaintext files still read.
    /// </summary>
    public static byte[]? DecryptFile(string path)
    {
        try
        {
            var raw = File.ReadAllBytes(path);
            // Plaintext is checked before the key, so files written without a key, or not yet
            // swept, read back even when no key is loaded.
            if (IsPlainImage(raw)) return raw;
            // 16 bytes or fewer is only an IV with no ciphertext, so it is treated as unreadable.
            if (_key is null || raw.Length <= 16) return null;
            using var k = Aes.Create();
            k.Key = _key;
            k.IV = raw[..16];
            using var ms = new MemoryStream(raw, 16, raw.Length - 16);
            using var cs = new CryptoStream(ms, k.CreateDecryptor(), CryptoStreamMode.Read);
            using var o = new MemoryStream();
            cs.CopyTo(o);
            return o.ToArray();
        }
        catch (Exception ex) { Log.Write($"DecryptFile threw: {ex.Message} ({Path.GetFileName(path)})"); return null; }
    }

    // A turned shot's tell is an EXIF orientation: either a JPEG (APP1) or an eXIf chunk in a PNG. Most shots
    // match neither, so this byte scan keeps the orientation probe off the common path.
    private static bool MayBeTurned(byte[] b) =>
        (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8) ||                                     // JPEG — orientation lives in APP1
        (b.Length > 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' &&
         b.AsSpan().IndexOf("eXIf"u8) >= 0);                                                   // PNG — eXIf chunk

    private static int TurnOf(byte[] bytes)
    {
        // Images the byte scan rules out report 0 degrees without building a frame.
        if (!MayBeTurned(bytes)) return 0;
        try { using var ms = new MemoryStream(bytes); return PhotoUpright.Degrees(BitmapFrame.Create(ms, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None)); }
        catch { return 0; }
    }

    /// <summary>Whether decodes turn images upright by their EXIF orientation, for every caller.</summary>
    public static bool UprightByDefault = true;

    // Decodes render upright by default: a turned photo's rotation lives in an EXIF orientation tag, and the
    // pixels are turned after decode.
    public static BitmapSource? LoadBitmap(string path, int decodeWidth)
    {
        var bytes = DecryptFile(path);
        if (bytes is null) { Log.Write("LoadBitmap: DecryptFile null, key=" + (_key is null ? "NULL" : _key.Length + "B") + ", file=" + Path.GetFileName(path)); return null; }
        try
        {
            // Only an image flagged by the byte scan pays for the header-only orientation probe.
            int turn = UprightByDefault ? TurnOf(bytes) : 0;
            using var ms = new MemoryStream(bytes);
            var b = new BitmapImage();
            b.BeginInit();
            b.StreamSource = ms;
            b.CacheOption = BitmapCacheOption.OnLoad;
            // Only the width is set, so WPF scales the height to keep the aspect; a value of 0 or
            // less means full size.
            if (decodeWidth > 0) b.DecodePixelWidth = decodeWidth;   // aspect preserved
            b.EndInit();
            b.Freeze();
            return turn != 0 ? PhotoUpright.Turn(b, turn) : b;
        }
        catch (Exception ex) { Log.Write($"LoadBitmap decode failed: {ex.Message} (decrypted {bytes.Length}B)"); return null; }
    }

    /// <summary>
    /// Decodes at most <paramref name="maxWidth"/> wide (0 = full size), the height following the aspect; an
    /// image already narrower is decoded at its own size. <paramref name="upright"/> overrides
    /// <see cref="UprightByDefault"/> for this call.
    /// </summary>
    public static BitmapSource? LoadBitmapMax(string path, int maxWidth, bool? upright = null)
    {
        var bytes = DecryptFile(path);
        if (bytes is null) return null;
        try
        {
            // Header-only probe for the pixel width and, when asked, the orientation.
            int probedTurn = 0; int px = 0;
            {
                try
                {
                    using var probe = new MemoryStream(bytes);
                    var ff = BitmapFrame.Create(probe, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    px = ff.PixelWidth;
                    if ((upright ?? UprightByDefault) && MayBeTurned(bytes)) probedTurn = PhotoUpright.Degrees(ff);
                }
                catch { /* the full decode below will face the same failure */ }
            }
            using var ms = new MemoryStream(bytes);
            var b = new BitmapImage();
            b.BeginInit();
            b.StreamSource = ms;
            b.CacheOption = BitmapCacheOption.OnLoad;
            // Setting DecodePixelWidth only when the source is wider keeps a narrow image from
            // being upscaled; if the probe failed px stays 0 and the full size is decoded.
            if (maxWidth > 0 && px > maxWidth) b.DecodePixelWidth = maxWidth;   // aspect preserved
            b.EndInit();
            b.Freeze();
            return probedTurn != 0 ? PhotoUpright.Turn(b, probedTurn) : b;
        }
        catch (Exception ex) { Log.Write("LoadBitmapMax failed: " + ex.Message); return null; }
    }

    /// <summary>
    /// Schedules <see cref="MigratePlaintext"/> once per process. It runs on a low-priority background thread a
    /// minute after the call, and at most once a day: a stamp file in <paramref name="dataDir"/> records the last
    /// completed sweep. Safe to call from the UI thread.
    /// </summary>
    public static void MigratePlaintextLater(string shotsDir, string dataDir)
    {
        // Interlocked makes only the first caller schedule, even if several threads race here.
        if (Interlocked.Exchange(ref _sweepScheduled, 1) == 1) return;
        var stamp = Path.Combine(dataDir, "shotsweep.stamp");
        // A sweep completed within the last day makes this launch skip it.
        try { if (File.Exists(stamp) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp)).TotalHours < 24) return; } catch { }
        // The stamp is written only when the sweep completes, so a killed run is retried on the next launch;
        // until then DecryptFile still reads plaintext files.
        new Thread(() =>
        {
            try
            {
                // The delay keeps the sweep's disk reads off the app's startup.
                Thread.Sleep(TimeSpan.FromSeconds(60));
                var sw = System.Diagnostics.Stopwatch.StartNew();
                MigratePlaintext(shotsDir);
                try { File.WriteAllText(stamp, DateTime.UtcNow.ToString("o")); } catch { }
                Log.Write($"[store] background shot sweep done in {sw.ElapsedMilliseconds}ms");
            }
            catch { }
        })
        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "shot-sweep" }.Start();
    }

    /// <summary>
    /// Re-encrypts in place every plaintext image directly under the folder. A file whose first bytes aren't an
    /// image magic (an encrypted one starts with its IV) is skipped.
    /// </summary>
    public static void MigratePlaintext(string shotsDir)
    {
        try
        {
            var hdr = new byte[4];
            foreach (var f in Directory.EnumerateFiles(shotsDir))
            {
                try
                {
                    int n;
                    // Only the 4-byte header is needed to decide.
                    using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
                        n = fs.Read(hdr, 0, 4);
                    // A file shorter than 4 bytes, or whose header is not an image magic, is left
                    // as is; an encrypted file starts with random IV bytes.
                    if (n < 4 || !IsPlainImage(hdr)) continue;       // already encrypted (IV bytes) or not a shot
                    // The whole file is read before EncryptToFile recreates it, since File.Create
                    // truncates the same path.
                    EncryptToFile(File.ReadAllBytes(f), f);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>The container magics a plaintext screenshot can start with: PNG, JPEG, GIF, RIFF and BMP.</summary>
    private static bool IsPlainImage(byte[] b) =>
        b.Length >= 4 && (
            (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') ||   // PNG
            (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) ||               // JPEG
            (b[0] == 'G' && b[1] == 'I' && b[2] == 'F') ||                  // GIF
            (b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F') ||   // RIFF (WebP/AVI/WAV)
            (b[0] == 'B' && b[1] == 'M'));                                  // BMP
}
