using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Recall;

/// <summary>
/// TRUE SYSTEM-CURSOR SWAP under the real mouse pointer.
///
/// The badge is rendered together with an arrow outline into a 64px icon and installed through
/// SetSystemCursor, so it shows in every process on the desktop, not only in this app's windows.
///
/// SetSystemCursor REPLACES SHARED system cursors, so the stock pointer must come back:
/// (1) Restore() on every exit path — AppDomain.ProcessExit and AppDomain.UnhandledException;
/// (2) healing a stale swap at startup, keyed on the persisted flag, so a crash between Swap and
/// Restore cannot strand the cursor.
/// </summary>
public static class SystemCursorSwap
{
    private const uint OCR_NORMAL = 0x7F00; // 32512 — Arrow
    private const uint OCR_IBEAM = 0x7F01; // 32513 — Text
    private const uint OCR_HAND = 0x7F89; // 32649 — Hand
    private const uint OCR_APPSTARTING = 0x7F8A; // 32650 — Wait/spinner
    private const uint SPI_SETCURSORS = 0x0057;

    [DllImport("user32.dll")]
    private static extern bool SetSystemCursor(IntPtr hcur, uint id);

    [DllImport("user32.dll")]
    private static extern IntPtr CopyIcon(IntPtr h);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr h);

    [DllImport("user32.dll")]
    private static extern bool SystemParametersInfo(uint action, uint param, IntPtr pv, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr CreateIconFromResourceEx(
        byte[] bits, uint len, bool icon, uint ver, int cx, int cy, uint flags);

    private static bool _swapped;
    private static bool _hooked;
    private static Store? _store; // used only to persist/heal the swap flag — reads + a tiny setting write

    /// <summary>True while the stock arrow has actually been replaced.</summary>
    public static bool IsSwapped => _swapped;

    public static void Swap(UIElement badge, Store store)
    {
        try
        {
            // The store is set first so that Restore, run from the exit hooks, can clear the flag.
            _store = store;
            HookExits();
            var icon = BuildCursor(badge);
            // A failed build leaves _swapped false and writes no flag. Restore and the startup
            // heal then stay no-ops.
            if (icon == IntPtr.Zero) return;

            // SetSystemCursor destroys the handle it is given, so each slot gets its own copy.
            uint[] slots = { OCR_NORMAL, OCR_HAND, OCR_IBEAM, OCR_APPSTARTING };
            foreach (var s in slots) SetSystemCursor(CopyIcon(icon), s);
            // The original handle is no longer needed once each slot holds its own copy.
            DestroyIcon(icon);

            _swapped = true;
            try { _store?.SetSetting("ui:cursorSwapped", "1"); } catch { /* flag is best-effort */ }
            Log.Write("[cursor] system pointer swapped for the badge");
        }
        catch (Exception ex) { Log.Write("[cursor] swap: " + ex.Message); }
    }

    /// <summary>Restore the stock pointer. Safe to call any number of times, and cheap when a swap
    /// was never applied — so every exit path can call it unconditionally.</summary>
    public static void Restore()
    {
        if (!_swapped) return;
        try
        {
            // This reloads all system cursors from the user's scheme, which also puts back the
            // hand, I-beam and wait slots set in Swap.
            SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, 0);
            _swapped = false;
            try { _store?.SetSetting("ui:cursorSwapped", "0"); } catch { /* best-effort */ }
            Log.Write("[cursor] system pointer restored");
        }
        catch (Exception ex) { Log.Write("[cursor] restore: " + ex.Message); }
    }

    /// <summary>Run once at startup: if a previous run died with the pointer swapped, put it back.
    /// Runs BEFORE we would swap again, so even chronic crashing leaves the cursor healed.</summary>
    public static void RestoreIfLeftSwapped(Store store)
    {
        try
        {
            // This uses its own key, separate from SystemCursorSkin's flag, so each helper heals
            // only what it installed.
            if (store.GetSetting("ui:cursorSwapped") != "1") return;
            SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, 0);
            store.SetSetting("ui:cursorSwapped", "0");
            Log.Write("[cursor] healed a pointer left swapped by a previous run");
        }
        catch { /* nothing useful to do */ }
    }

    /// <summary>Restore on EVERY way this process can end. ProcessExit covers a normal exit;
    /// UnhandledException covers a crash.</summary>
    private static void HookExits()
    {
        // Handlers are added once per process, so repeated swaps do not stack them.
        if (_hooked) return;
        _hooked = true;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Restore();
        // UnhandledException is raised before the process dies of an unhandled exception, so
        // Restore still runs. A hard kill raises neither event.
        AppDomain.CurrentDomain.UnhandledException += (_, _) => Restore();
    }

    /// <summary>Render the badge beside an arrow outline on a 64px transparent surface and turn
    /// the PNG-encoded result into a cursor handle.</summary>
    private static IntPtr BuildCursor(UIElement badge)
    {
        var root = new Canvas { Width = 64, Height = 64, Background = Brushes.Transparent };

        // The arrow silhouette (tip at path-local 1,1), filled white with a black outline.
        var arrow = new Path
        {
            Data = Geometry.Parse("M 1,1 L 1,22 L 6,17 L 9.5,25 L 13,23.5 L 9.5,15.5 L 16.5,15.5 Z"),
            Fill = Brushes.White,
            Stroke = Brushes.Black,
            StrokeThickness = 1.3,
            StrokeLineJoin = PenLineJoin.Round,
        };
        root.Children.Add(arrow);

        // BADGE PLACEMENT: the hot spot is the arrow tip near (1,1); the badge sits at (18,26),
        // below and to the right of the tip.
        Canvas.SetLeft(badge, 18);
        Canvas.SetTop(badge, 26);
        // A UIElement can have only one visual parent. A badge already in another tree makes
        // Children.Add throw, which Swap catches and logs.
        root.Children.Add(badge);

        // Layout + sync render into a 32-bpp premultiplied BGRA surface.
        root.Measure(new Size(64, 64));
        // The canvas is never in a window, so layout is forced here. Without it the badge has no
        // size and RenderTargetBitmap draws nothing of it.
        root.Arrange(new Rect(0, 0, 64, 64));
        root.UpdateLayout();

        // At 96 DPI one unit is one pixel, so the 64-unit canvas fills the 64 x 64 bitmap exactly.
        var rtb = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(root);

        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var ms = new System.IO.MemoryStream();
        // A 4-byte header, then the PNG itself.
        ms.Write(new byte[] { 1, 0, 1, 0 }, 0, 4);
        enc.Save(ms);
        var png = ms.ToArray();
        // false asks for a cursor rather than an icon. 0x00030000 is the resource format version
        // the call expects, and 64 x 64 is the size requested.
        var c = CreateIconFromResourceEx(png, (uint)png.Length, false, 0x00030000, 64, 64, 0);
        if (c == IntPtr.Zero) Log.Write("[cursor] CreateIconFromResourceEx failed");
        return c;
    }
}
