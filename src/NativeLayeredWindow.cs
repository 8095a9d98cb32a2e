/*
 * Owns a borderless popup window drawn entirely from a WPF bitmap with per-pixel alpha. The
 * constructor creates it layered, click-through, topmost, off the taskbar and never activated;
 * Push then copies a BitmapSource into a top-down 32-bit DIB and hands it to UpdateLayeredWindow,
 * which keeps the image after the DIB is freed. The window shows nothing until a Push has supplied
 * pixels, Show and Hide toggle it without taking focus, and Dispose destroys it and zeroes Handle,
 * after which every call is a no-op.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Media;

namespace Recall;

/// The topmost ZalveMex presence comes from its own layered window. It can be placed
/// away from every WPF window — close-button corners always qualify
/// — so the badge never has to hide behind its window to escape
/// another window's close button. One DIB in memory; the pixels
/// are whatever the shadow's circle says, fading and all.
internal sealed class NativeLayeredWindow : IDisposable
{
    const int WS_POPUP = unchecked((int)0x80000000u);
    const int WS_EX_LAYERED = 0x00080000, WS_EX_TRANSPARENT = 0x20,
              WS_EX_TOPMOST = 0x8, WS_EX_TOOLWINDOW = 0x80,
              WS_EX_NOACTIVATE = 0x08000000;
    const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
    const uint ULW_ALPHA = 0x2;
    const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int x, y; }
    [StructLayout(LayoutKind.Sequential)] struct SIZE { public int cx, cy; }
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
    [StructLayout(LayoutKind.Sequential)]
    struct BLENDFUNCTION
    {
        public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFO
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter,
                   biYPelsPerMeter, biClrUsed, biClrImportant;
        public uint firstColor;
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint CreateWindowExW(int exStyle, string cls, string name,
        int style, int x, int y, int w, int h,
        nint parent, nint menu, nint inst, nint param);
    [DllImport("user32.dll")] static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint h, int cmd);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint h, nint after, int x, int y,
        int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    static extern bool UpdateLayeredWindow(nint hwnd, nint hdcDst,
        nint pptDst, ref SIZE psize, nint hdcSrc, ref POINT pptSrc,
        uint crKey, ref BLENDFUNCTION pblend, uint flags);

    [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")]
    static extern nint CreateDIBSection(nint dc, ref BITMAPINFO bmi,
        uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);

    public nint Handle { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }

    public NativeLayeredWindow(int x, int y, int w, int h)
    {
        // Clamped to at least 1 so the window is never created with a zero size.
        Width = Math.Max(1, w);
        Height = Math.Max(1, h);
        Handle = CreateWindowExW(
            WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOPMOST |
            WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE,
            "Static", "ZalveMex badge", WS_POPUP,
            x, y, Width, Height,
            nint.Zero, nint.Zero, nint.Zero, nint.Zero);
        // Fails loudly with the Win32 error code instead of leaving a dead handle behind.
        if (Handle == nint.Zero)
            throw new InvalidOperationException(
                "carrier window: " + Marshal.GetLastWin32Error());
    }

    public void Show() { if (Handle != 0) ShowWindow(Handle, SW_SHOWNOACTIVATE); }
    public void Hide() { if (Handle != 0) ShowWindow(Handle, SW_HIDE); }

    /// Premultiplied BGRA, as WPF renders it (Pbgra32).
    public void Push(BitmapSource picture)
    {
        if (Handle == nint.Zero) return;
        // UpdateLayeredWindow with AC_SRC_ALPHA expects premultiplied pixels, so any other format
        // is converted first.
        var bgra = picture.Format == PixelFormats.Pbgra32 ? picture
            : new FormatConvertedBitmap(picture, PixelFormats.Pbgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        if (w < 1 || h < 1) return;

        // biSize 40 is the header size; a negative height makes the DIB top-down, matching the row
        // order CopyPixels writes.
        var bmi = new BITMAPINFO
        {
            biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1,
            biBitCount = 32, biCompression = 0
        };
        nint mem = CreateCompatibleDC(nint.Zero);
        // bits points straight at the DIB's pixel memory, so CopyPixels below fills the bitmap
        // with no extra buffer.
        nint dib = CreateDIBSection(mem, ref bmi, 0, out nint bits, 0, 0);
        if (dib == nint.Zero) { DeleteDC(mem); return; }
        try
        {
            // Stride is four bytes per pixel: a 64x64 picture copies 16384 bytes with a 256-byte
            // stride.
            bgra.CopyPixels(Int32Rect.Empty, bits, w * h * 4, w * 4);
            nint old = SelectObject(mem, dib);
            var size = new SIZE { cx = w, cy = h };
            var src = new POINT();
            var blend = new BLENDFUNCTION
            {
                BlendOp = AC_SRC_OVER, BlendFlags = 0,
                SourceConstantAlpha = 255, AlphaFormat = AC_SRC_ALPHA
            };
            // Null destination DC and point keep the window where it is while resizing it to w by
            // h; constant alpha 255 leaves transparency to the per-pixel alpha alone.
            UpdateLayeredWindow(Handle, 0, 0, ref size, mem, ref src,
                0, ref blend, ULW_ALPHA);
            // The previous bitmap is selected back so the DIB is no longer in the DC when it is
            // deleted below.
            SelectObject(mem, old);
            // Width and Height track the size of the last pushed picture, not the constructor's.
            Width = w; Height = h;
        }
        finally
        {
            DeleteObject(dib);
            DeleteDC(mem);
        }
    }

    public void Dispose()
    {
        // Zeroing Handle makes repeat Dispose calls, Show, Hide and Push do nothing.
        if (Handle != nint.Zero)
        {
            try { DestroyWindow(Handle); } catch { }
            Handle = nint.Zero;
        }
    }
}
