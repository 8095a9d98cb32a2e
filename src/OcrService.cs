using System.IO;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Recall;

/// <summary>
/// Text (and word boxes) out of a picture, through the OCR engine Windows ships
/// (Windows.Media.Ocr, in the user's profile languages). Stored shots are encrypted, so a file is
/// read through <see cref="ShotCrypto.DecryptFile"/>, which passes plain images through.
/// </summary>
public static class OcrService
{
    /// <summary>Pixels cut off the top before reading: a browser's tab strip and address bar
    /// (150) for a browser window, else nothing.</summary>
    public static int BrowserCrop(string? app) =>
        app is { Length: > 0 } && (UrlGrabber.IsBrowser(app)
            || new[] { "chrome", "edge", "firefox", "brave", "opera", "vivaldi" }
                .Any(b => app.Contains(b, StringComparison.OrdinalIgnoreCase))) ? 150 : 0;

    /// <summary>The text of a picture file, or "" when nothing could be read.</summary>
    public static async Task<string> ReadAsync(string path, int cropTop = 0) =>
        (await ReadWithBoxesAsync(path, cropTop)).Item1;

    public static async Task<(string, OcrBoxes)> ReadWithBoxesAsync(string path, int cropTop = 0)
    {
        var bytes = ShotCrypto.DecryptFile(path);
        return bytes is null ? ("", new OcrBoxes()) : await ReadBytesAsync(bytes, cropTop);
    }

    /// <summary>Reads an encoded image (PNG, JPEG…). Box coordinates are in the cropped image's
    /// pixels; Iw/Ih give its size.</summary>
    public static async Task<(string, OcrBoxes)> ReadBytesAsync(byte[] image, int cropTop = 0)
    {
        var boxes = new OcrBoxes();
        try
        {
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine is null) { Log.Write("[ocr] no Windows OCR language installed"); return ("", boxes); }
            using var ms = new MemoryStream(image);
            var decoder = await BitmapDecoder.CreateAsync(ms.AsRandomAccessStream());
            uint w = decoder.PixelWidth, h = decoder.PixelHeight;
            uint top = cropTop > 0 && cropTop < h - 8 ? (uint)cropTop : 0;
            // The engine refuses pictures over its MaxImageDimension; bigger ones are scaled down.
            double scale = Math.Min(1.0, (double)OcrEngine.MaxImageDimension / Math.Max(w, h - top));
            var tf = new BitmapTransform
            {
                ScaledWidth = (uint)Math.Max(1, w * scale), ScaledHeight = (uint)Math.Max(1, h * scale),
                Bounds = new BitmapBounds { X = 0, Y = (uint)(top * scale), Width = (uint)Math.Max(1, w * scale), Height = (uint)Math.Max(1, (h - top) * scale) },
            };
            using var bmp = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                tf, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            var result = await engine.RecognizeAsync(bmp);
            boxes.Iw = (int)w; boxes.Ih = (int)(h - top);
            foreach (var line in result.Lines)
                foreach (var word in line.Words)
                {
                    var r = word.BoundingRect;
                    boxes.Words.Add(new WordBox(word.Text, r.X / scale, r.Y / scale, r.Width / scale, r.Height / scale));
                }
            return (string.Join("\n", result.Lines.Select(l => l.Text)), boxes);
        }
        catch (Exception ex) { Log.Write("[ocr] " + ex.Message); return ("", boxes); }
    }
}
