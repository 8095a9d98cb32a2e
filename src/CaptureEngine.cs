using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace Recall;

/// <summary>
/// Files a screen photograph as a block: the picture is cropped, sealed into the vault's
/// shots folder (ShotCrypto) and the block is written to the chain. The window the picture
/// came from, when known, names the block and keeps its program and handle.
/// </summary>
public sealed class CaptureEngine(Store store)
{
    /// <summary>The part <paramref name="sel"/> of an already-taken shot. Null when the part lies outside it.</summary>
    public Block? CaptureRegion(Bitmap full, Rectangle sel, long chainId, ForegroundInfo? source)
    {
        sel.Intersect(new Rectangle(0, 0, full.Width, full.Height));
        if (sel.Width < 1 || sel.Height < 1) return null;
        using var part = full.Clone(sel, PixelFormat.Format32bppArgb);
        return File(part, chainId, source);
    }

    /// <summary>Photographs the window <paramref name="fg"/> from the screen, or only its
    /// <paramref name="pageRect"/> (screen pixels) when that is known.</summary>
    public Block? CaptureForeground(long chainId, ForegroundInfo fg, Rectangle? pageRect)
    {
        var r = pageRect is { Width: > 0, Height: > 0 } p ? p : fg.Bounds;
        if (r.Width < 1 || r.Height < 1) return null;
        try
        {
            using var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            return File(bmp, chainId, fg);
        }
        catch (Exception ex) { Log.Write("CaptureForeground: " + ex.Message); return null; }
    }

    private Block File(Bitmap shot, long chainId, ForegroundInfo? src)
    {
        using var ms = new MemoryStream();
        shot.Save(ms, ImageFormat.Png);
        Directory.CreateDirectory(store.ShotsDir);
        var path = Path.Combine(store.ShotsDir, $"{Guid.NewGuid():N}.png");
        ShotCrypto.EncryptToFile(ms.ToArray(), path);
        string title = src?.WindowTitle is { Length: > 0 } t ? t : "Screenshot";
        return store.AddBlock(new Block
        {
            Title = title,
            AppName = src?.ProcessName ?? "Screenshot",
            Proc = src?.ProcessName ?? "",
            ExePath = src?.ExePath,
            WindowTitle = src?.WindowTitle ?? "",
            Target = null,
            ScreenshotPath = path,
            Hwnd = src?.Hwnd ?? 0,
            CreatedUtc = DateTime.UtcNow,
        }, chainId);
    }
}
