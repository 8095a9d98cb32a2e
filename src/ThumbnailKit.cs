using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

/// <summary>
/// Video thumbnails (1280×720 PNG): a headline in heavy type over a bold ground, with a face —
/// the photo, or the cut-out from <see cref="FaceKit.Cutout"/> — on one side. Six variants (0–5)
/// turn the palette and the side; <see cref="Score"/> rates how much a picture pops, to choose
/// between them.
/// </summary>
public static class ThumbnailKit
{
    const int W = 1280, H = 720;

    static readonly (string Bg1, string Bg2, string Ink, string Accent)[] Palettes =
    {
        ("#101826", "#24406E", "#FFFFFF", "#FFD13B"), ("#3A0C0C", "#B3261E", "#FFFFFF", "#FFE08A"),
        ("#0B2A1F", "#138A5B", "#FFFFFF", "#E6FF5C"), ("#1B1030", "#6B2FD6", "#FFFFFF", "#5CE1FF"),
        ("#FFF4D6", "#FFC83D", "#111111", "#B3261E"), ("#0E0E0E", "#3A3A3A", "#FFFFFF", "#FF5A36"),
    };

    public static byte[] Compose(string title, byte[]? face, int variant) => Render(title, face, null, variant);

    public static byte[] ComposeWithFace(string title, byte[]? face, byte[] cutout, int variant) => Render(title, face, cutout, variant);

    static byte[] Render(string title, byte[]? face, byte[]? cutout, int variant)
    {
        var p = Palettes[((variant % Palettes.Length) + Palettes.Length) % Palettes.Length];
        bool faceLeft = variant % 2 == 1;
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(new LinearGradientBrush(C(p.Bg1), C(p.Bg2), 25), null, new Rect(0, 0, W, H));
            var pic = Image(cutout) ?? Image(face);
            double textX = 60, textW = W - 120;
            if (pic is not null)
            {
                double ph = H * (cutout is null ? 0.86 : 1.0), pw = ph * pic.PixelWidth / Math.Max(1, pic.PixelHeight);
                pw = Math.Min(pw, W * 0.48);
                double px = faceLeft ? 20 : W - pw - 20, py = H - ph;
                if (cutout is null) { py = (H - ph) / 2; dc.DrawRectangle(Ui.Brush(p.Accent), null, new Rect(px - 8, py - 8, pw + 16, ph + 16)); }
                dc.DrawImage(pic, new Rect(px, py, pw, ph));
                textW = W - pw - 140;
                if (faceLeft) textX = pw + 80;
            }
            var words = (title ?? "").Trim().ToUpperInvariant();
            double size = 118;
            FormattedText ft;
            do
            {
                ft = new FormattedText(words, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Impact, Arial Black, Segoe UI"), FontStyles.Normal, FontWeights.Black, FontStretches.Normal),
                    size, Ui.Brush(p.Ink), 1.0) { MaxTextWidth = Math.Max(50, textW), TextAlignment = TextAlignment.Left };
                size -= 6;
            } while (ft.Height > H - 140 && size > 40);
            double ty = (H - ft.Height) / 2;
            var outline = ft.BuildGeometry(new Point(textX, ty));
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0)), 10) { LineJoin = PenLineJoin.Round }, outline);
            dc.DrawGeometry(Ui.Brush(p.Ink), null, outline);
            dc.DrawRectangle(Ui.Brush(p.Accent), null, new Rect(textX, ty + ft.Height + 18, Math.Min(textW, 260), 14));
        }
        var rtb = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        return Png(rtb);
    }

    /// <summary>0–1: how strongly the picture's light and dark parts stand apart (the spread of
    /// luminance over a 64×36 reduction, scaled so a half-black, half-white picture gives 1).</summary>
    public static double Score(byte[] png)
    {
        var src = BitmapDecoder.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        var small = new FormatConvertedBitmap(new TransformedBitmap(src, new ScaleTransform(64.0 / src.PixelWidth, 36.0 / src.PixelHeight)), PixelFormats.Bgra32, null, 0);
        int w = small.PixelWidth, h = small.PixelHeight;
        var px = new byte[w * h * 4];
        small.CopyPixels(px, w * 4, 0);
        var lum = new double[w * h];
        for (int i = 0; i < lum.Length; i++) lum[i] = (0.114 * px[i * 4] + 0.587 * px[i * 4 + 1] + 0.299 * px[i * 4 + 2]) / 255.0;
        double mean = lum.Average();
        double sd = Math.Sqrt(lum.Sum(l => (l - mean) * (l - mean)) / lum.Length);
        return Math.Min(1, sd / 0.5);
    }

    static BitmapSource? Image(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0) return null;
        try { var f = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0]; f.Freeze(); return f; }
        catch { return null; }
    }

    static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    static byte[] Png(BitmapSource bmp)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
