using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Controls;
using Drawing = System.Drawing;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Brush = System.Windows.Media.Brush;

namespace Recall;

// Region picker over a FROZEN screenshot — handles drag, event capture, and a low-level keyboard
// hook that listens from the instant the picker appears so a fast Esc still closes it.
public partial class RegionCaptureWindow : Window
{
    private const int WH_KEYBOARD_LL = 13;
    private const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;

    private readonly int _pixelW, _pixelH;
    private readonly Drawing.Rectangle _cover;
    private Point _start;
    private bool _dragging;
    private bool _closing;
    private IntPtr _kbHook = IntPtr.Zero;
    /// <summary>
    /// Held in a field so the GC cannot collect the delegate while the native hook still calls it.
    /// </summary>
    private LowLevelKeyboardProc _kbProc;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy,
        uint flags);

    // Low-level keyboard hook for Esc.
    [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int id, LowLevelKeyboardProc fn,
        IntPtr mod, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr h);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll")] private static extern IntPtr GetModuleHandle(string name);
    private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr wParam, IntPtr lParam);

    public Drawing.Rectangle SelectedPixelRect { get; private set; } = Drawing.Rectangle.Empty;

    public RegionCaptureWindow(Drawing.Bitmap frozen, Drawing.Rectangle cover)
    {
        InitializeComponent();
        _pixelW = frozen.Width; _pixelH = frozen.Height;
        _cover = cover;
        var src = ToBitmapSource(frozen);
        Dim.Source = src;
        Bright.Source = src;
        // An empty clip hides the bright copy until a drag starts.
        Bright.Clip = new RectangleGeometry(new Rect());   // no bright area yet
    }

    // Size + position via the Hwnd before anything can paint, rendering in software, and show the
    // surface at its final size/position in one step.
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource hs &&
            hs.CompositionTarget is { } ct)
        {
            ct.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            // _cover is in physical pixels; SetWindowPos takes them directly, keeps the z-order
            // and does not activate the window.
            SetWindowPos(hs.Handle, IntPtr.Zero, _cover.Left, _cover.Top, _cover.Width, _cover.Height,
                SWP_NOZORDER | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }
    }

    private static BitmapSource ToBitmapSource(Drawing.Bitmap bmp)
    {
        using var ms = new MemoryStream();
        bmp.Save(ms, Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        // OnLoad decodes the image fully now, so the stream can be disposed when this returns.
        return BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _start = e.GetPosition(this);
        _dragging = true;
        // Capture keeps mouse-up arriving even if the button is released outside the window.
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_dragging) return;
        // A Rect built from two points normalizes them, so dragging up or left still gives a
        // positive size.
        var rect = new Rect(_start, e.GetPosition(this));
        Canvas.SetLeft(Sel, rect.X); Canvas.SetTop(Sel, rect.Y);
        Sel.Width = rect.Width; Sel.Height = rect.Height;
        Sel.Visibility = Visibility.Visible;
        Bright.Clip = new RectangleGeometry(rect);          // bright pane only inside the selection
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();
        var rect = new Rect(_start, e.GetPosition(this));
        // Maps DIPs to frozen pixels: a 2560 px bitmap over a 1280 DIP wide window gives sx = 2,
        // so X 100 becomes 200.
        double sx = _pixelW / ActualWidth, sy = _pixelH / ActualHeight;
        SelectedPixelRect = new Drawing.Rectangle(
            (int)Math.Round(rect.X * sx), (int)Math.Round(rect.Y * sy),
            (int)Math.Round(rect.Width * sx), (int)Math.Round(rect.Height * sy));
        // A drag of 4 DIPs or less on either axis returns false.
        DialogResult = rect.Width > 4 && rect.Height > 4;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Cancel();
    }

    // Force the picker foreground the instant the surface is up, THEN grab raw keyboard input so
    // Esc always reaches it.
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        try
        {
            Interop.ForceForeground(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            Activate();
            Focus();
            System.Windows.Input.Keyboard.Focus(this);
        }
        catch { }
        // LL hook = escape guarantee: catches Esc even when another window owns keyboard focus
        // (WPF key routing then never reaches this window and the `OnKeyDown` override would not
        // see the Esc).
        _kbProc = ProcessKeys;
        // Thread 0 makes the hook system-wide; its callback runs on this UI thread.
        _kbHook = SetWindowsHookEx(WH_KEYBOARD_LL, _kbProc, GetModuleHandle(null), 0);
    }

    protected override void OnClosed(EventArgs e)
    {
        Unhook();
        base.OnClosed(e);
    }

    private void Unhook()
    {
        if (_kbHook != IntPtr.Zero) { UnhookWindowsHookEx(_kbHook); _kbHook = IntPtr.Zero; }
    }

    // Every Esc exit path — WPF OnKeyDown OR LL hook — funnels through here. Single-shot guarded;
    // `DialogResult = false` must NOT throw when `ShowDialog` already began tearing down.
    private void Cancel()
    {
        // One Esc can arrive through both the hook and OnKeyDown; the second call returns here.
        if (_closing) return;
        _closing = true;
        Unhook();
        if (_dragging) { _dragging = false; ReleaseMouseCapture(); }
        SelectedPixelRect = Drawing.Rectangle.Empty;
        try { DialogResult = false; } catch { }
        Close();
    }

    private IntPtr ProcessKeys(int code, IntPtr w, IntPtr l)
    {
        const int VK_ESCAPE = 0x1B;
        const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
        // Negative codes must go straight to CallNextHookEx. The first field at lParam is the
        // virtual-key code; WM_SYSKEYDOWN covers Esc pressed with Alt held.
        if (code >= 0 && ((int)w == WM_KEYDOWN || (int)w == WM_SYSKEYDOWN)
            && Marshal.ReadInt32(l) == VK_ESCAPE)
        {
            // The close is queued on the dispatcher rather than run inside the hook; returning 1
            // keeps this Esc from reaching other windows.
            Dispatcher.BeginInvoke(new Action(Cancel));
            return (IntPtr)1;
        }
        return CallNextHookEx(_kbHook, code, w, l);
    }
}
