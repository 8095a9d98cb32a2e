using System.Text;
using Recall;
using Xunit;

namespace Recall.Tests;

public class PhotoTests
{
    /// <summary>A JPEG head whose APP1 holds little-endian EXIF: IFD0 (Make, Orientation, Exif
    /// pointer) and an Exif IFD (DateTimeOriginal, optional OffsetTimeOriginal).</summary>
    static byte[] Jpeg(string? make, string taken, string? offset)
    {
        var t = new List<byte>();
        void U16(int v) { t.Add((byte)v); t.Add((byte)(v >> 8)); }
        void U32(int v) { U16(v & 0xFFFF); U16(v >> 16); }
        var tags0 = new List<(int tag, int type, string? s, int n)>();
        if (make != null) tags0.Add((0x010F, 2, make + "\0", 0));
        tags0.Add((0x0112, 3, null, 6));
        tags0.Add((0x8769, 4, null, 0));   // pointer, filled below
        var exif = new List<(int tag, string s)> { (0x9003, taken + "\0") };
        if (offset != null) exif.Add((0x9011, offset + "\0"));

        t.AddRange("II"u8.ToArray()); U16(42); U32(8);
        int ifd0Size = 2 + tags0.Count * 12 + 4, exifAt = 8 + ifd0Size, exifSize = 2 + exif.Count * 12 + 4;
        int data = exifAt + exifSize;
        var blob = new List<byte>();
        int Put(string s) { int at = data + blob.Count; blob.AddRange(Encoding.ASCII.GetBytes(s)); return at; }
        U16(tags0.Count);
        foreach (var (tag, type, s, n) in tags0)
        {
            U16(tag); U16(type);
            if (type == 2) { U32(s!.Length); U32(Put(s)); }
            else if (type == 3) { U32(1); U16(n); U16(0); }
            else { U32(1); U32(exifAt); }
        }
        U32(0);
        U16(exif.Count);
        foreach (var (tag, s) in exif) { U16(tag); U16(2); U32(s.Length); U32(Put(s)); }
        U32(0);
        t.AddRange(blob);

        var app1 = "Exif\0\0"u8.ToArray().Concat(t).ToArray();
        int len = app1.Length + 2;
        return new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, (byte)(len >> 8), (byte)len }.Concat(app1).Concat(new byte[] { 0xFF, 0xDA, 0, 2 }).ToArray();
    }

    static string Write(string name, byte[] bytes)
    {
        // Not under a temp or cache folder (where app clutter lives, so the judge would refuse it),
        // wherever the tests themselves were built: a folder in the home directory.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "recall-test-photos", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var p = Path.Combine(dir, name);
        File.WriteAllBytes(p, bytes);
        return p;
    }

    [Fact]
    public void TakenTimeUsesThePhotosOwnOffset()
    {
        var p = Write("x.jpg", Jpeg("Canon", "2021:06:05 14:30:00", "+02:00"));
        Assert.True(PhotoDate.Supports(p));
        var utc = PhotoDate.TakenUtc(p);
        Assert.Equal(new DateTime(2021, 6, 5, 12, 30, 0, DateTimeKind.Utc), utc);
        Assert.Equal(DateTimeKind.Utc, utc!.Value.Kind);
    }

    [Fact]
    public void ExifReaderFindsTagsAndRefusesNonImages()
    {
        var tags = Exif.Parse(Jpeg("Canon", "2021:06:05 14:30:00", null))!;
        Assert.Equal("Canon", tags[Exif.Make]);
        Assert.Equal("6", tags[Exif.Orientation]);
        Assert.Null(Exif.Parse(Encoding.ASCII.GetBytes("not a picture")));
        Assert.Null(PhotoDate.TakenUtc(Write("n.jpg", Encoding.ASCII.GetBytes("nope"))));
        Assert.False(PhotoDate.Supports("a.png"));
    }

    [Fact]
    public void CameraPhotosArePersonalAndClutterIsNot()
    {
        Assert.True(PhotoJudge.IsPersonal(Write("holiday.jpg", Jpeg("Canon", "2021:06:05 14:30:00", null))));
        Assert.True(PhotoJudge.IsPersonal(Write("IMG_2041.jpg", "x"u8.ToArray())));         // a camera's file name
        Assert.False(PhotoJudge.IsPersonal(Write("chart.jpg", "x"u8.ToArray())));           // no camera, no camera name
        Assert.False(PhotoJudge.IsPersonal(Write("Screenshot 2024-01-02.jpg", Jpeg("Canon", "2021:06:05 14:30:00", null))));
        Assert.True(PhotoJudge.Excluded(@"C:\Users\me\AppData\Local\Temp\pic.jpg"));
        Assert.False(PhotoJudge.Excluded("Beach at sunset"));
    }
}
