using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace Recall;

/// <summary>
/// Real custom pointer: SetSystemCursor replaces the SYSTEM ARROW itself — app surfaces the
/// user aims at and the wider desktop alike. The skin is the stock arrow with a small blue
/// "LL" badge drawn below and to the right of its tip.
///
/// The system pointer outlives the process if nothing puts it back, so Restore() resets the
/// Windows cursor scheme, and a crash-safe startup repair heals the pointer from a session
/// that ended with the skin on (keyed on a persisted flag).
/// </summary>
public static class SystemCursorSkin
{
    private const int OCR_NORMAL = 32512;
    private const uint SPI_SETCURSORS = 0x0057;
    private const int SM_CXCURSOR = 13, SM_CYCURSOR = 14;
    private const int DI_NORMAL = 0x0003;
    private const string Flag = "sysCursorSkin";
    private static Store? _store;
    private static bool _on;

    [DllImport("user32.dll")] private static extern nint LoadCursor(nint hInstance, int lpCursorName);
    [DllImport("user32.dll")] private static extern nint CopyIcon(nint hIcon);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint hIcon);
    [DllImport("user32.dll")] private static extern bool SetSystemCursor(nint hcur, int id);
    [DllImport("user32.dll")] private static extern bool SystemParametersInfo(uint action, uint p, nint v, uint fWinIni);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern bool DrawIconEx(nint hdc, int x, int y, nint hIcon, int w, int h, int step, nint brush, int flags);
    [DllImport("user32.dll")] private static extern nint CreateIconIndirect(ref ICONINFO icon);
    [DllImport("gdi32.dll")] private static extern nint CreateBitmap(int w, int h, uint planes, uint bpp, byte[] bits);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint o);

    /// <summary>Run once at startup: heal the pointer if a previous run died with the skin on.</summary>
    public static void RepairAfterCrash(Store store)
    {
        // The store is kept here for Apply and Restore. If Apply runs before this, the flag is
        // never written and a crashed session cannot be healed.
        _store = store;
        try
        {
            if (store.GetSetting(Flag) != "1") return;
            // This reloads every system cursor from the user's scheme, not only the arrow. fWinIni
            // 0 leaves the saved scheme itself untouched.
            SystemParametersInfo(SPI_SETCURSORS, 0, nint.Zero, 0); // back to the Windows scheme
            store.SetSetting(Flag, "0");
            Log.Write("[cursor] previous run ended with the skin on — system cursors restored");
        }
        catch (Exception ex) { Log.Write("cursor repair: " + ex.Message); }
    }

    public static void Restore()
    {
        if (!_on) return;
        // _on is cleared before the reset, so a failing reset is not retried and a later Apply
        // builds the skin again.
        _on = false;
        try
        {
            SystemParametersInfo(SPI_SETCURSORS, 0, nint.Zero, 0);
            _store?.SetSetting(Flag, "0");
            Log.Write("[cursor] system cursors restored");
        }
        catch (Exception ex) { Log.Write("cursor restore: " + ex.Message); }
    }

    /// <summary>Apply the skin to the system arrow. False when it cannot be created or installed.</summary>
    public static bool Apply()
    {
        if (_on) return true;
        nint cur = nint.Zero;
        try
        {
            var arrow = LoadCursor(nint.Zero, OCR_NORMAL);
            if (arrow == nint.Zero) return false;
            // GetSystemMetrics returns 0 on failure, and the floor keeps the arrow at least 32 px.
            // With 32 the surface is 76 x 76.
            int cw = Math.Max(32, GetSystemMetrics(SM_CXCURSOR));
            int ch = Math.Max(32, GetSystemMetrics(SM_CYCURSOR));
            // Room below and right of the arrow for the badge.
            using var surface = new Bitmap(cw + 44, ch + 44, PixelFormat.Format32bppArgb);

            using (var g = Graphics.FromImage(surface))
            {
                g.Clear(Color.Transparent);
                // While the HDC is held, GDI+ calls on this Graphics fail. So the arrow is drawn
                // and released in its own block before any GDI+ drawing.
                var hdc = g.GetHdc();
                try { DrawIconEx(hdc, 0, 0, arrow, cw, ch, 0, nint.Zero, DI_NORMAL); }
                finally { g.ReleaseHdc(hdc); }
            }

            using (var g = Graphics.FromImage(surface))
            {
                // The 1-bpp mask cuts every pixel at half opacity. Smoothing and antialiased text
                // would only leave hard fringe pixels.
                g.SmoothingMode = SmoothingMode.None;
                var blue = Color.FromArgb(45, 108, 223);
                // With cw 32 the stroke runs from (9.6, 17.6) to (24.6, 32.6). The 11 px badge
                // then spans 13.6 to 35.6 on each axis, inside the 76 px surface.
                float x = cw * 0.3f, y = cw * 0.55f, len = 15f;

                // Connector from the arrow body to the badge: white halo under a blue stroke.
                using (var halo = new Pen(Color.White, 6f)) g.DrawLine(halo, x, y, x + len, y + len);
                using (var stroke = new Pen(blue, 3.4f)) g.DrawLine(stroke, x, y, x + len, y + len);

                float cx = x + len, cy = y + len, r = 11f;
                using (var fill = new SolidBrush(blue)) g.FillEllipse(fill, cx - r, cy - r, r * 2f, r * 2f);
                using (var rim = new Pen(Color.White, 2f)) g.DrawEllipse(rim, cx - r, cy - r, r * 2f, r * 2f);

                using (var font = new Font("Segoe UI", 7.5f, FontStyle.Bold, GraphicsUnit.Point))
                {
                    g.TextRenderingHint = TextRenderingHint.SingleBitPerPixel;
                    g.DrawString("LL", font, Brushes.White, cx - 8.5f, cy - 7f);
                }
            }

            cur = ToCursor(surface);
            if (cur == nint.Zero) return false;
            // The flag and _on are set before installing. The flag covers a crash right after the
            // install, and _on must be true or the Restore below would return early.
            _store?.SetSetting(Flag, "1");
            _on = true;
            // SetSystemCursor takes ownership of the handle it is given, so install a copy.
            if (!SetSystemCursor(CopyIcon(cur), OCR_NORMAL))
            {
                Restore();
                return false;
            }
            Log.Write("[cursor] system arrow skinned");
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("cursor apply: " + ex.Message);
            Restore();
            return false;
        }
        finally
        {
            // Only the local handle is destroyed here; the installed copy belongs to the system.
            if (cur != nint.Zero) DestroyIcon(cur);
        }
    }

    /// <summary>Turn a 32-bpp bitmap into a cursor with its hot spot at (0,0). Pixels under half
    /// opacity are made transparent through the 1-bpp AND mask.</summary>
    private static nint ToCursor(Bitmap bmp)
    {
        nint color = nint.Zero;
        nint mask = nint.Zero;
        try
        {
            int w = bmp.Width, h = bmp.Height;
            // Mask rows are padded to whole 16-bit words. A width of 76 gives (76+15)/16*2 = 10
            // bytes per row.
            int stride = (w + 15) / 16 * 2; // mask rows are WORD-aligned
            var bits = new byte[stride * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (bmp.GetPixel(x, y).A < 128)
                        bits[y * stride + (x >> 3)] |= (byte)(0x80 >> (x & 7));
            mask = CreateBitmap(w, h, 1, 1, bits);
            // Transparent pixels become black in the color bitmap. With their AND bit set, they
            // leave the screen unchanged.
            color = bmp.GetHbitmap(Color.Black);
            var info = new ICONINFO { fIcon = false, xHotspot = 0, yHotspot = 0, hbmMask = mask, hbmColor = color };
            return CreateIconIndirect(ref info);
        }
        catch (Exception ex)
        {
            Log.Write("cursor build: " + ex.Message);
            return nint.Zero;
        }
        finally
        {
            if (color != nint.Zero) DeleteObject(color);
            if (mask != nint.Zero) DeleteObject(mask);
        }
    }

    /// <summary>
    /// Field order and types follow the Win32 ICONINFO that CreateIconIndirect reads. fIcon false
    /// makes a cursor, so the hot spot fields are used.
    /// </summary>
    private struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }
}
