using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Recall;

/// <summary>When a photo was taken, from its EXIF block (JPEG APP1 or a TIFF file's own header).</summary>
public static class PhotoDate
{
    static readonly HashSet<string> Exts = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".jfif", ".jpe", ".tif", ".tiff", ".dng" };

    public static bool Supports(string path) => Exts.Contains(Path.GetExtension(path ?? ""));

    /// <summary>The taken time in UTC (DateTimeOriginal, else DateTimeDigitized, else the file's
    /// DateTime), using the photo's own offset when it carries one and this machine's zone
    /// otherwise; null when the file has no such date.</summary>
    public static DateTime? TakenUtc(string path)
    {
        var tags = Exif.Read(path);
        if (tags == null) return null;
        var raw = tags.GetValueOrDefault(Exif.DateTimeOriginal) ?? tags.GetValueOrDefault(Exif.DateTimeDigitized) ?? tags.GetValueOrDefault(Exif.DateTime);
        if (raw == null || !DateTime.TryParseExact(raw.Trim('\0', ' '), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            return null;
        var off = tags.GetValueOrDefault(Exif.OffsetTimeOriginal);
        if (off != null && Regex.Match(off, @"^([+-])(\d{2}):(\d{2})") is { Success: true } m)
        {
            var span = new TimeSpan(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), 0);
            return DateTime.SpecifyKind(m.Groups[1].Value == "-" ? local + span : local - span, DateTimeKind.Utc);
        }
        return DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
    }
}

/// <summary>A small EXIF reader: the IFD0 and Exif-IFD tags the photo helpers use, as strings.</summary>
public static class Exif
{
    public const int Make = 0x010F, Model = 0x0110, Orientation = 0x0112, DateTime = 0x0132,
                     DateTimeOriginal = 0x9003, DateTimeDigitized = 0x9004, OffsetTimeOriginal = 0x9011;
    const int ExifPointer = 0x8769;

    /// <summary>The tags of a JPEG or TIFF file, or null when it has no readable EXIF.</summary>
    public static Dictionary<int, string>? Read(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var head = new byte[Math.Min(fs.Length, 256 * 1024)];
            fs.ReadExactly(head);
            return Parse(head);
        }
        catch { return null; }
    }

    public static Dictionary<int, string>? Parse(byte[] b)
    {
        if (b.Length > 4 && (b[0] == 'I' && b[1] == 'I' || b[0] == 'M' && b[1] == 'M')) return Tiff(b, 0);
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        int p = 2;
        while (p + 4 <= b.Length && b[p] == 0xFF)
        {
            int marker = b[p + 1], len = (b[p + 2] << 8) | b[p + 3];
            if (marker == 0xDA || marker == 0xD9) break;   // image data starts: no EXIF before it
            if (marker == 0xE1 && p + 10 <= b.Length && Encoding.ASCII.GetString(b, p + 4, 4) == "Exif")
                return Tiff(b, p + 10);
            p += 2 + len;
        }
        return null;
    }

    static Dictionary<int, string>? Tiff(byte[] b, int t)
    {
        bool le = b[t] == 'I';
        int U16(int o) => le ? b[o] | b[o + 1] << 8 : b[o] << 8 | b[o + 1];
        int U32(int o) => le ? b[o] | b[o + 1] << 8 | b[o + 2] << 16 | b[o + 3] << 24 : b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3];
        if (U16(t + 2) != 42) return null;
        var tags = new Dictionary<int, string>();
        void Ifd(int at, bool follow)
        {
            if (at <= 0 || t + at + 2 > b.Length) return;
            int n = U16(t + at);
            for (int i = 0; i < n; i++)
            {
                int e = t + at + 2 + i * 12;
                if (e + 12 > b.Length) return;
                int tag = U16(e), type = U16(e + 2), count = U32(e + 4);
                if (tag == ExifPointer && follow) { Ifd(U32(e + 8), false); continue; }
                if (type == 2)   // ASCII: inline when 4 bytes or less, else at the offset
                {
                    int off = count <= 4 ? e + 8 : t + U32(e + 8);
                    if (off >= 0 && off + count <= b.Length) tags[tag] = Encoding.ASCII.GetString(b, off, count).TrimEnd('\0');
                }
                else if (type == 3) tags[tag] = U16(e + 8).ToString(CultureInfo.InvariantCulture);
                else if (type == 4) tags[tag] = U32(e + 8).ToString(CultureInfo.InvariantCulture);
            }
        }
        Ifd(U32(t + 4), true);
        return tags;
    }
}
