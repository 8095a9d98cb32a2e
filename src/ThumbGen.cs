using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;

namespace Recall;

/// <summary>
/// Generates the file's own thumbnail: PDF first page, Office previews
/// (embedded thumbnail or one rendered from the file's content), CSV grids,
/// text pages, zip listings, or the shell's file-type thumbnail for
/// everything else.
/// </summary>
public static class ThumbGen
{
    /// <summary>True when a real content thumbnail can be made for this type.</summary>
    public static bool CanRenderContent(string ext)
    {
        // Image and video types have no renderer of their own here. They fall through to the shell
        // thumbnail in GenerateAsync.
        return ext.ToLowerInvariant() is ".pdf" or ".png" or ".csv" or ".tsv" or ".zip"
            or ".htm" or ".jpg" or ".bmp" or ".gif"
            or ".mp4" or ".mov" or ".mkv" or ".avi" or ".wmv" or ".docx" or ".dotx" or ".xltx"
            or ".pptx" or ".potx" or ".xlsx" or ".html" or ".jpeg" or ".webp" or ".webm"
            or ".heic" || TextPageExts.Contains(ext);
    }

    // Plain-text files previewed as a rendered text page.
    private static readonly HashSet<string> TextPageExts
        = new(StringComparer.OrdinalIgnoreCase)
          {
              // prose and markup
              ".txt", ".md", ".log", ".json", ".xml", ".yaml", ".yml", ".ini", ".cfg", ".conf",
              ".cs", ".js", ".ts", ".py", ".ps1", ".bat", ".cmd", ".sql", ".css", ".xaml",
              // saved e-mail
              ".eml"
          };

    /// <summary>
    /// Head of a text file, bounded in characters. A preview never reads a whole
    /// file, only the first few KB.
    /// </summary>
    private static string ReadHead(string path, int max = 6000)
    {
        try
        {
            using StreamReader read = new(path);
            // One Read call returns at most max characters and may return fewer. Only the head of
            // the file is ever loaded.
            char[] buf = new char[max];
            int n = read.Read(buf, 0, max);
            return new string(buf, 0, Math.Max(0, n));
        }
        catch
        {
            // An unreadable file gives an empty preview text instead of failing the whole
            // thumbnail.
            return "";
        }
    }

    public static async Task<string?> GenerateAsync(string filePath, string shotsDir, int size = 640)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return null;
            byte[]? bytes = null;
            string ext = Path.GetExtension(filePath).ToLowerInvariant();

            if (ext == ".pdf")
                bytes = await RenderPdfAsync(filePath, (uint)Math.Max(size, 1000));

            // Each step runs only while bytes is still null. The order puts the file's own
            // embedded image before the fabricated grid or page.
            if (bytes is null && ext is ".docx" or ".dotx" or ".xlsx" or ".xltx" or ".pptx" or ".potx")
                bytes = OfficeThumb.Embedded(filePath); // 1) exact Office thumbnail
            if (bytes is null && ext is ".xlsx" or ".xltx")
                bytes = OfficeThumb.XlsxGrid(filePath); // 2) fabricated cell grid
            if (bytes is null && ext is ".docx" or ".dotx")
                bytes = OfficeThumb.DocxPage(filePath); // 3) fabricated word-processor page
            if (bytes is null && ext == ".csv")
                bytes = OfficeThumb.CsvGrid(filePath, ',');
            if (bytes is null && ext == ".tsv")
                bytes = OfficeThumb.CsvGrid(filePath, '\t');
            if (bytes is null && TextPageExts.Contains(ext))
                bytes = OfficeThumb.TextPage(Path.GetFileName(filePath), ReadHead(filePath));

            // HTML: render a legible text view with the tags stripped.
            if (bytes is null && ext is ".html" or ".htm")
                bytes = OfficeThumb.TextPage(Path.GetFileName(filePath),
                    Regex.Replace(Regex.Replace(ReadHead(filePath, 16000), "<[^>]+>", " "), @"\s+", " "));

            if (bytes is null && ext == ".zip")
                bytes = OfficeThumb.ZipListing(filePath);

            // The shell is the fallback for every type and for any renderer above that returned
            // null.
            if (bytes is null) bytes = ShellThumbnail(filePath, size);
            if (bytes is null) return null;

            Directory.CreateDirectory(shotsDir);
            // A fresh GUID name means an existing thumbnail is never overwritten. The file holds
            // encrypted bytes despite the .png name.
            string dest = Path.Combine(shotsDir, $"thumb_{Guid.NewGuid():N}.png");
            ShotCrypto.EncryptToFile(bytes, dest);
            return dest;
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as null, the same result as "no thumbnail".
            Log.Write("ThumbGen failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>The file type's jumbo shell icon.</summary>
    public static async Task<string?> IconAsync(string filePath, string shotsDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return null;
            // The icon is extracted on a worker thread, off the caller's thread.
            byte[]? png = await Task.Run(() => FileIcon.JumboPng(filePath));
            if (png is null) return null;
            Directory.CreateDirectory(shotsDir);
            string dest = Path.Combine(shotsDir, $"thumb_{Guid.NewGuid():N}.png");
            ShotCrypto.EncryptToFile(png, dest);
            return dest;
        }
        catch (Exception ex)
        {
            Log.Write("ThumbGen icon failed: " + ex.Message);
            return null;
        }
    }

    private static async Task<byte[]?> RenderPdfAsync(string path, uint width)
    {
        // Same renderer as the in-window preview.
        BitmapSource? bmp = await PdfPreview.RenderFirstPageAsync(path, width);
        if (bmp is null) return null;
        PngBitmapEncoder enc = new();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using MemoryStream ms = new();
        enc.Save(ms);
        return ms.ToArray();
    }

    private static byte[]? ShellThumbnail(string path, int size)
    {
        IShellItemImageFactory? factory = null;
        nint hbmp = IntPtr.Zero;
        try
        {
            Guid iid = typeof(IShellItemImageFactory).GUID;
            // A non-zero HRESULT or a missing interface means the shell has no item for this path.
            if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out factory) != 0 || factory == null)
                return null;
            SIZE sz = new() { cx = size, cy = size };
            // BIGGERSIZEOK: allow the shell to hand back the file type's jumbo
            // (256px) icon when no content thumbnail exists — otherwise it
            // returns a tiny 32/48px one.
            if (factory.GetImage(sz, SIIGBF.THUMBNAILONLY | SIIGBF.BIGGERSIZEOK, out hbmp) != 0
                || hbmp == IntPtr.Zero) return null;

            using Bitmap bmp = Image.FromHbitmap(hbmp);
            using MemoryStream ms = new();
            bmp.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
        catch
        {
            return null;
        }
        finally
        {
            // Image.FromHbitmap makes its own copy, so the GDI handle is still ours and must be
            // deleted on every path, including errors.
            if (hbmp != IntPtr.Zero) DeleteObject(hbmp);
            // The COM reference is released right away instead of waiting for finalization.
            if (factory != null) Marshal.ReleaseComObject(factory);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string pszPath, nint pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of turning failures into exceptions, which lets
        /// the caller check it.
        /// </summary>
        [PreserveSig]
        int GetImage(SIZE size, SIIGBF flags, out nint phbm);
    }

    /// <summary>
    /// The field order and sizes must match the native SIZE layout, because it is passed by value.
    /// </summary>
    private struct SIZE { public int cx, cy; }

    [Flags]
    private enum SIIGBF
    {
        /// <summary>
        /// These values must match the shell's SIIGBF flag bits exactly.
        /// </summary>
        RESIZETOFIT = 0x00,
        BIGGERSIZEOK = 0x01,
        MEMORYONLY = 0x02,
        ICONONLY = 0x04,
        THUMBNAILONLY = 0x08,
        INCACHEONLY = 0x10
    }
}
