using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

/// <summary>Stands photos upright by their EXIF orientation: how far to turn, and the turn itself.</summary>
public static class PhotoUpright
{
    /// <summary>Clockwise degrees (0, 90, 180, 270) an EXIF orientation value asks for; mirrored
    /// variants turn like their unmirrored twins.</summary>
    public static int FromOrientation(int o) => o switch { 3 or 4 => 180, 5 or 6 => 90, 7 or 8 => 270, _ => 0 };

    /// <summary>Degrees to turn the photo at this path; 0 when it has no orientation or can't be read.</summary>
    public static int Degrees(string path) => Math.Max(0, DegreesOrUnknown(path));

    /// <summary>Degrees to turn, or -1 when the file can't be read at all.</summary>
    public static int DegreesOrUnknown(string path)
    {
        try
        {
            if (!File.Exists(path)) return -1;
            var tags = Exif.Read(path);
            if (tags == null)
            {
                // No EXIF the byte reader knows (PNG eXIf, HEIC…): ask the decoder.
                using var fs = File.OpenRead(path);
                return Degrees(BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None));
            }
            return int.TryParse(tags.GetValueOrDefault(Exif.Orientation), out var o) ? FromOrientation(o) : 0;
        }
        catch { return -1; }
    }

    /// <summary>Degrees to turn a decoded frame, from its metadata.</summary>
    public static int Degrees(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata meta && meta.GetQuery("System.Photo.Orientation") is { } v)
                return FromOrientation(Convert.ToInt32(v));
        }
        catch { }
        return 0;
    }

    /// <summary>The picture turned clockwise by deg degrees (frozen); the same picture for 0.</summary>
    public static BitmapSource Turn(BitmapSource img, int deg)
    {
        if (img == null || deg % 360 == 0) return img!;
        var t = new TransformedBitmap(img, new RotateTransform(deg));
        t.Freeze();
        return t;
    }

    /// <summary>Image bytes decoded, turned upright, shrunk to at most maxSide on the long edge and
    /// written as JPEG; null when the bytes don't decode.</summary>
    public static byte[]? UprightBytes(byte[] bytes, int maxSide)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            var frame = BitmapFrame.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            int deg = Degrees(frame);
            BitmapSource src = frame;
            double scale = Math.Min(1.0, maxSide / (double)Math.Max(1, Math.Max(src.PixelWidth, src.PixelHeight)));
            if (scale < 1.0) src = new TransformedBitmap(src, new ScaleTransform(scale, scale));
            src = Turn(src, deg);
            var enc = new JpegBitmapEncoder { QualityLevel = 88 };
            enc.Frames.Add(BitmapFrame.Create(src));
            using var outp = new MemoryStream();
            enc.Save(outp);
            return outp.ToArray();
        }
        catch { return null; }
    }
}
