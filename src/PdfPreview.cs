using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Recall;

/// <summary>
/// PDF pages drawn to pictures by the renderer Windows ships (Windows.Data.Pdf). Null or 0 when
/// the file can't be opened (missing, password-protected, broken).
/// </summary>
public static class PdfPreview
{
    static async Task<PdfDocument> OpenAsync(string path) =>
        await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)));

    static async Task<byte[]> RenderPngAsync(PdfDocument doc, int index, uint width)
    {
        using var page = doc.GetPage((uint)index);
        using var ras = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(ras, new PdfPageRenderOptions { DestinationWidth = width, BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId });
        ras.Seek(0);
        using var ms = new MemoryStream();
        await ras.AsStreamForRead().CopyToAsync(ms);
        return ms.ToArray();
    }

    /// <summary>Page 1 at <paramref name="width"/> pixels, frozen so any thread may show it.</summary>
    public static async Task<BitmapSource?> RenderFirstPageAsync(string path, uint width = 1000u)
    {
        try
        {
            var doc = await OpenAsync(path);
            if (doc.PageCount == 0) return null;
            var png = await RenderPngAsync(doc, 0, width);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = new MemoryStream(png);
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex) { Log.Write($"[pdf] render {Path.GetFileName(path)}: {ex.Message}"); return null; }
    }

    /// <summary>Renders the given 0-based pages (those past the end are skipped) as PNG bytes at
    /// <paramref name="width"/>, handing each to <paramref name="onPage"/> in turn. Returns the
    /// document's page count, 0 when it couldn't be opened.</summary>
    public static async Task<int> RenderPagesAsync(string path, IEnumerable<int> pages, int width, Func<int, byte[], Task> onPage)
    {
        PdfDocument doc;
        try { doc = await OpenAsync(path); }
        catch (Exception ex) { Log.Write($"[pdf] open {Path.GetFileName(path)}: {ex.Message}"); return 0; }
        foreach (var i in pages)
        {
            if (i < 0 || i >= doc.PageCount) continue;
            byte[] png;
            try { png = await RenderPngAsync(doc, i, (uint)width); }
            catch (Exception ex) { Log.Write($"[pdf] page {i + 1}: {ex.Message}"); continue; }
            await onPage(i, png);
        }
        return (int)doc.PageCount;
    }
}

/// <summary>Bitmap sizes as the PDF views count them.</summary>
public static class PdfBmp
{
    /// <summary>The real pixel width of a picture (0 for none).</summary>
    public static int WidthOf(ImageSource? img) => img switch
    {
        BitmapSource b => b.PixelWidth,
        null => 0,
        _ => (int)img.Width,
    };
}

/// <summary>
/// A PDF's page 1 kept on disk as a PNG in the data folder's page cache (one file per PDF and
/// width), so an opened card paints at once at the size asked for.
/// </summary>
public static class DocPages
{
    public static string CacheDir => Path.Combine(Log.Dir, "pages");

    /// <summary>The cache file for a PDF at a width — named by the PDF's path, size and time, so an
    /// edited PDF gets a new picture.</summary>
    public static string PathFor(string pdf, int width)
    {
        var fi = new FileInfo(pdf);
        var key = $"{fi.FullName.ToLowerInvariant()}|{(fi.Exists ? fi.Length : 0)}|{(fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0)}";
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..16];
        return Path.Combine(CacheDir, $"{hash}_{width}.png");
    }

    /// <summary>Renders page 1 at <paramref name="width"/> into the cache unless it's there already;
    /// returns the file, or null when the PDF couldn't be drawn.</summary>
    public static async Task<string?> PersistThumbnailAsync(string pdf, int width)
    {
        var dest = PathFor(pdf, width);
        if (File.Exists(dest)) return dest;
        var bmp = await PdfPreview.RenderFirstPageAsync(pdf, (uint)width);
        if (bmp is null) return null;
        Directory.CreateDirectory(CacheDir);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        var tmp = dest + ".tmp";
        using (var fs = File.Create(tmp)) enc.Save(fs);
        File.Move(tmp, dest, true);
        return dest;
    }
}
