/*
 * Cuts the main subject out of an encoded image and provides helpers that composite that cutout
 * with depth effects. Cutout decodes the bytes and shrinks a copy to a 320×320 tensor. It runs one
 * segmentation model through a shared ONNX Runtime session that is created on first use. It turns
 * the model's output into an alpha mask, scales it back to source size, softens it, writes it into
 * each pixel's alpha byte, then crops and saves the result as PNG. RimLight and DropShadow both
 * draw a blurred, single-colour silhouette of a cutout, offset by the margin that Silhouette
 * returns. All pixel work goes through byte arrays in memory order B,G,R,A.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Recall;

public static class FaceKit
{
    // Salient-object segmentation (U^2-Net family) through ONNX Runtime - one model
    // decides the subject from the pixels.
    static readonly string ModelDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TotalRecall", "models", "rembg");
    static string ModelPath => Path.Combine(ModelDir, "u2net.onnx");
    /// <summary>
    /// Set on the first call to Session and reused for every later inference.
    /// </summary>
    static InferenceSession? _session;
    const int NetSize = 320;

    /// <summary>
    /// Cutout checks this first and returns null when the model file is absent, the same result it
    /// gives on any failure.
    /// </summary>
    public static bool Available => File.Exists(ModelPath);

    /// <summary>
    /// Thread counts of 0 let ONNX Runtime pick its own defaults.
    /// </summary>
    static InferenceSession Session() =>
        _session ??= new InferenceSession(ModelPath, new SessionOptions { IntraOpNumThreads = 0, InterOpNumThreads = 0 });

    // PNG with real alpha = subject at natural size + soft matte; caller composes on any background.
    public static byte[]? Cutout(byte[] imageBytes)
    {
        if (!Available) return null;
        // Any exception, from decoding through inference to PNG encoding, is logged and turned
        // into a null result.
        try
        {
            using var src = new MemoryStream(imageBytes);
            using var img = Image.FromStream(src);

            // Redrawing into a 32-bit ARGB bitmap gives the image an alpha channel that can
            // receive the mask later.
            using var input = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(input)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(img, 0, 0, img.Width, img.Height); }
            int w = input.Width, h = input.Height;

            using var sq = new Bitmap(NetSize, NetSize, PixelFormat.Format32bppArgb);
            // The image is stretched, not letterboxed, to the square network input; the aspect
            // ratio comes back when the mask is scaled to w×h.
            using (var g = Graphics.FromImage(sq)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(input, 0, 0, NetSize, NetSize); }
            var px = GetPixels(sq, out _);
            var t = new DenseTensor<float>(new[] { 1, 3, NetSize, NetSize });
            for (int y = 0; y < NetSize; y++)
                for (int x = 0; x < NetSize; x++)
                {
                    // In a 32-bit bitmap each row is width×4 bytes with no padding, so this flat
                    // index matches the copied buffer.
                    int i = (y * NetSize + x) * 4;
                    // Byte +2 is red and goes to channel 0. Each channel is scaled to 0..1 and
                    // then standardised with the usual ImageNet mean and deviation; a red byte of
                    // 255 gives (1 − 0.485) / 0.229 ≈ 2.25.
                    t[0, 0, y, x] = (px[i + 2] / 255f - 0.485f) / 0.229f;
                    t[0, 1, y, x] = (px[i + 1] / 255f - 0.456f) / 0.224f;
                    t[0, 2, y, x] = (px[i] / 255f - 0.406f) / 0.225f;
                }
            string inName = Session().InputMetadata.Keys.First();
            using var outputs = Session().Run(new[] { NamedOnnxValue.CreateFromTensor(inName, t) });
            // Only the first output is used, and its first 320×320 values are read as the mask.
            var raw = outputs.First().AsEnumerable<float>().ToArray();

            float mn = float.MaxValue, mx = float.MinValue;
            foreach (var v in raw) { if (v < mn) mn = v; if (v > mx) mx = v; }
            // The min–max stretch maps each image's output to 0..255, and the 1e-6 floor stops a
            // division by zero on a flat output. With min 0.1 and max 0.9, a value of 0.5 gives
            // 0.4 / 0.8 × 255 = 127.5, stored as 127.
            float range = Math.Max(mx - mn, 1e-6f);
            var mask320 = new byte[NetSize * NetSize];
            for (int i = 0; i < mask320.Length; i++) mask320[i] = (byte)Math.Clamp((raw[i] - mn) / range * 255f, 0f, 255f);

            byte[] mask = ScaleMask(mask320, NetSize, NetSize, w, h);
            // One pass with radius 2, a 5-pixel window, softens the stair-steps left by upscaling.
            BoxBlur(mask, w, h, 2, 1);

            var pixels = GetPixels(input, out _);
            // Only the alpha byte is replaced, so colour stays at full resolution from the input.
            for (int i = 0, n = w * h; i < n; i++) pixels[i * 4 + 3] = mask[i];
            SetPixels(input, pixels);

            using var trimmed = TrimToAlpha(input, mask, w, h);
            using var ms = new MemoryStream();
            trimmed.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
        catch (Exception ex) { Log.Write($"FaceKit.Cutout failed: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Packs the single-byte mask into an opaque grey bitmap so GDI+ can do the bicubic resize,
    /// then reads the blue byte of each result pixel back as the mask value.
    /// </summary>
    static byte[] ScaleMask(byte[] mask, int mw, int mh, int w, int h)
    {
        using var small = new Bitmap(mw, mh, PixelFormat.Format32bppArgb);
        var bPx = new byte[mw * mh * 4];
        for (int i = 0; i < mw * mh; i++) { bPx[i * 4] = mask[i]; bPx[i * 4 + 1] = mask[i]; bPx[i * 4 + 2] = mask[i]; bPx[i * 4 + 3] = 255; }
        SetPixels(small, bPx);
        using var big = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(big)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(small, 0, 0, w, h); }
        var bigPx = GetPixels(big, out _);
        var outMask = new byte[w * h];
        for (int i = 0; i < w * h; i++) outMask[i] = bigPx[i * 4];
        return outMask;
    }

    // Trim transparent border off the cutout so corners/edges map to the subject, not empty space.
    static Bitmap TrimToAlpha(Bitmap src, byte[] alpha, int w, int h)
    {
        // Only alpha above 10 counts toward the bounding box, so faint matte noise does not widen
        // the crop.
        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (alpha[y * w + x] > 10)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
        // When no pixel passes the threshold, an uncropped copy is returned; in both cases the
        // caller owns the new bitmap.
        if (maxX < 0) return (Bitmap)src.Clone();
        // The padding keeps the soft matte edge inside the crop. It is at least 8 px, or a
        // sixtieth of the width, e.g. 20 px for a 1200-px image, and is clamped to the image
        // bounds.
        int pad = Math.Max(8, w / 60);
        minX = Math.Max(0, minX - pad); minY = Math.Max(0, minY - pad);
        maxX = Math.Min(w - 1, maxX + pad); maxY = Math.Min(h - 1, maxY + pad);
        var rect = new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
        return src.Clone(rect, PixelFormat.Format32bppArgb);
    }

    // ---- compositing ----

    // "Behind the glass" rim light on the subject. Draws its own backing fill (slightly transparent).
    public static void RimLight(Graphics g, Bitmap cutout, Rectangle dst, Color color, int thickness)
    {
        using var rim = Silhouette(cutout, dst.Size, color, blur: Math.Max(2, thickness), alphaGain: 3f, alphaCap: 235, out int m);
        // Drawing at minus the margin centres the enlarged silhouette on dst. With alpha capped at
        // 235, two passes bring solid areas to about 1 − (20/255)² ≈ 99% coverage.
        g.DrawImage(rim, dst.X - m, dst.Y - m);
        g.DrawImage(rim, dst.X - m, dst.Y - m); // second pass makes the halo read
    }

    // Soft drop shadow under the subject - the single biggest depth cue.
    public static void DropShadow(Graphics g, Bitmap cutout, Rectangle dst, int offsetX = 14, int offsetY = 18, int blur = 16, int opacity = 130)
    {
        // Gain and cap both come from opacity, so an opaque subject pixel reaches exactly opacity:
        // 255 × 130/255 = 130 with the defaults.
        using var sh = Silhouette(cutout, dst.Size, Color.Black, blur, opacity / 255f, opacity, out int m);
        g.DrawImage(sh, dst.X - m + offsetX, dst.Y - m + offsetY);
    }

    // +20% saturation so worn colour stops reading as faded.
    public static Bitmap SaturationPop(Bitmap cutout, float saturation = 1.2f)
    {
        // With s = 1.2, i = −0.2, and the three weights sum to 1, so a grey (v,v,v) maps to 1.06v
        // − 0.03 in every channel and stays grey while colours move away from grey. The 1.06
        // factor brightens every row, the last row subtracts 0.03, and alpha passes through
        // unchanged.
        float s = saturation;
        float i = 1f - s;
        float r = i * 0.3086f, g = i * 0.6094f, b = i * 0.0820f;
        var cm = new ColorMatrix(new[]
        {
            new[] { (r + s) * 1.06f, r * 1.06f, r * 1.06f, 0, 0 },
            new[] { g * 1.06f, (g + s) * 1.06f, g * 1.06f, 0, 0 },
            new[] { b * 1.06f, b * 1.06f, (b + s) * 1.06f, 0, 0 },
            new float[] { 0, 0, 0, 1f, 0 },
            new[] { -0.029999971f, -0.029999971f, -0.029999971f, 0, 1f }
        });
        var output = new Bitmap(cutout.Width, cutout.Height, PixelFormat.Format32bppArgb);
        using (var gfx = Graphics.FromImage(output))
        using (var attr = new ImageAttributes())
        {
            attr.SetColorMatrix(cm);
            gfx.DrawImage(cutout, new Rectangle(0, 0, cutout.Width, cutout.Height), 0, 0, cutout.Width, cutout.Height, GraphicsUnit.Pixel, attr);
        }
        return output;
    }

    // Builds a colour+alpha silhouette that's `margin` bigger than `size`, alpha blurred
    // and gained. Returns the offset the caller uses to position it around the subject.
    static Bitmap Silhouette(Bitmap cutout, Size size, Color color, int blur, float alphaGain, int alphaCap, out int margin)
    {
        // The margin leaves room for the blur to spread: two box passes of radius blur reach
        // 2×blur pixels, plus slack. For example, blur 16 gives 52 px on each side.
        margin = blur * 3 + 4;
        int cw = size.Width + margin * 2, ch = size.Height + margin * 2;
        var output = new Bitmap(cw, ch, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(output))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.DrawImage(cutout, new Rectangle(margin, margin, size.Width, size.Height));
        }
        var px = GetPixels(output, out _);
        int total = cw * ch;
        var alpha = new byte[total];
        for (int i = 0; i < total; i++) alpha[i] = px[i * 4 + 3];
        // Only the alpha plane is blurred; colour is then overwritten with the requested colour,
        // written in B,G,R byte order.
        BoxBlurPlane(alpha, cw, ch, blur, passes: 2);
        for (int i = 0; i < total; i++)
        {
            px[i * 4] = color.B; px[i * 4 + 1] = color.G; px[i * 4 + 2] = color.R;
            // Gain is applied before the cap; RimLight's 3× turns a blurred alpha of 100 into 300,
            // which is capped to 235.
            px[i * 4 + 3] = (byte)Math.Min(alphaCap, (int)(alpha[i] * alphaGain));
        }
        SetPixels(output, px);
        return output;
    }

    // ---- pixel helpers ----

    static byte[] GetPixels(Bitmap bmp, out int stride)
    {
        // LockBits converts to 32-bit ARGB when needed, and the copy covers |stride| × height
        // bytes, which for this format is width × height × 4.
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        stride = data.Stride;
        var px = new byte[Math.Abs(data.Stride) * bmp.Height];
        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, px, 0, px.Length);
        bmp.UnlockBits(data);
        return px;
    }

    /// <summary>
    /// px must hold width × height × 4 bytes in B,G,R,A order, and the whole buffer is copied over
    /// the bitmap.
    /// </summary>
    static void SetPixels(Bitmap bmp, byte[] px)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        System.Runtime.InteropServices.Marshal.Copy(px, 0, data.Scan0, px.Length);
        bmp.UnlockBits(data);
    }

    // Separable box blur on a single byte plane (separable = two 1-D passes = same result, far cheaper).
    static void BoxBlur(byte[] plane, int w, int h, int radius, int passes) => BoxBlurPlane(plane, w, h, radius, passes);

    /// <summary>
    /// A sliding-window mean that blurs each row into tmp, then each column of tmp back into a,
    /// replacing the input in place. Edges repeat the border pixel: at radius 2 and x = 0 it sums
    /// a[0] three times plus a[1] and a[2], then divides by 5 with truncation.
    /// </summary>
    static void BoxBlurPlane(byte[] a, int w, int h, int radius, int passes)
    {
        // A zero or negative radius leaves the plane untouched.
        if (radius <= 0) return;
        var tmp = new byte[w * h];
        int diam = radius * 2 + 1;
        for (int p = 0; p < passes; p++)
        {
            for (int y = 0; y < h; y++)
            {
                int row = y * w, sum = 0;
                for (int x = -radius; x <= radius; x++) sum += a[row + Math.Clamp(x, 0, w - 1)];
                for (int x = 0; x < w; x++)
                {
                    tmp[row + x] = (byte)(sum / diam);
                    // The window slides by adding the pixel entering on the right and dropping the
                    // one leaving on the left, both clamped to the row.
                    sum += a[row + Math.Min(x + radius + 1, w - 1)] - a[row + Math.Max(x - radius, 0)];
                }
            }
            for (int x = 0; x < w; x++)
            {
                int sum = 0;
                for (int y = -radius; y <= radius; y++) sum += tmp[Math.Clamp(y, 0, h - 1) * w + x];
                for (int y = 0; y < h; y++)
                {
                    a[y * w + x] = (byte)(sum / diam);
                    sum += tmp[Math.Min(y + radius + 1, h - 1) * w + x] - tmp[Math.Max(y - radius, 0) * w + x];
                }
            }
        }
    }
}
