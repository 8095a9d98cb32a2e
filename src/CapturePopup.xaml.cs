using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Recall;

/// <summary>
/// The small card that appears at the bottom-right after a clip: a thumbnail of
/// what was captured, the title, and two buttons — open it again, or close.
/// It closes itself after a while.
/// </summary>
public partial class CapturePopup : Window
{
    /// <summary>
    /// Read again by the Open button after construction, so the choice made below is re-checked at
    /// click time rather than cached.
    /// </summary>
    private readonly Block _block;
    /// <summary>
    /// Guards against a second Close, since both the timer and the buttons end in SafeClose.
    /// </summary>
    private bool _closing;

    public CapturePopup(Block block)
    {
        InitializeComponent();
        _block = block;

        TitleText.Text = block.Title;

        // What the Open button will do depends on what's left of the source:
        //   the file or link itself     → open it
        //   still running               → bring it to the front
        //   closed but we know the exe  → relaunch it
        if (CanOpenFile(block))
        {
            // Files and http links share this branch; for a link the label still reads "Open in"
            // plus the app name.
            OpenBtn.Content = "Open in " + block.AppName;
            OpenInfo.Text   = "Opens the file: " + _block.Target;
        }
        else if (FindRunningWindow() != IntPtr.Zero)
        {
            OpenBtn.Content = "Go to " + block.AppName;
            OpenInfo.Text   = block.AppName + " is open — brings its window to the front";
        }
        else if (!string.IsNullOrWhiteSpace(block.ExePath) && File.Exists(block.ExePath))
        {
            OpenBtn.Content = "Launch " + block.AppName;
            OpenInfo.Text   = block.AppName + " is closed — relaunches it";
        }
        else
        {
            // Nothing to launch — grey the button out.
            OpenBtn.Content = "No program linked";
            OpenBtn.IsEnabled = false;
            OpenBtn.Opacity = 0.5;
            OpenInfo.Text   = block.AppName + ": couldn't locate the program to reopen";
        }

        // Decode the thumbnail at display size so a 4K screenshot isn't held in memory at full scale.
        if (!string.IsNullOrEmpty(block.ScreenshotPath) && File.Exists(block.ScreenshotPath))
        {
            // A missing, locked or undecodable image leaves the Image empty instead of failing the
            // popup.
            try
            {
                var b = new BitmapImage();
                b.BeginInit();
                // OnLoad reads the file fully during EndInit, so the screenshot file is not held
                // open after this.
                b.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is set, so the height follows the aspect ratio; 320 is close to
                // the 300-wide panel.
                b.DecodePixelWidth = 320;
                b.UriSource = new Uri(block.ScreenshotPath);
                b.EndInit();
                // Frozen so the bitmap is read-only and can be shared across threads.
                b.Freeze();
                Shot.Source = b;
            }
            catch { /* no thumbnail */ }
        }

        var life = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        // The timer is stopped first so a slow close can't fire it again; SafeClose ignores
        // repeats anyway.
        life.Tick += (_, _) => { life.Stop(); SafeClose(); };
        // Place and raise on Loaded — after the size-to-content pass — so the real size is known.
        Loaded += (_, _) =>
        {
            PlaceBottomRight();
            Interop.ForceForeground(new WindowInteropHelper(this).Handle);
            Activate();                          // put it on top once, right away
            // The twelve seconds start counting only once the window is shown, not from
            // construction.
            life.Start();
            Log.Write($"popup Loaded — size {ActualWidth}x{ActualHeight}, pos {Left},{Top}, target='{_block.Target}'");
        };
        // Re-place once rendered, then render our own element tree off-screen to a PNG as a self-check.
        ContentRendered += (_, _) =>
        {
            PlaceBottomRight();
            Log.Write($"popup Rendered — size {ActualWidth}x{ActualHeight}, pos {Left},{Top}");
            // Writes over the same file each time, so only the latest popup's render is kept.
            DumpRender();
        };
    }

    private void DumpRender()
    {
        try
        {
            // Before layout the size is zero, and a RenderTargetBitmap of zero width or height
            // throws.
            if (Content is not FrameworkElement fe || fe.ActualWidth < 1 || fe.ActualHeight < 1) return;
            // Rounded up so a fractional size like 300.4 still fits in a 301-pixel bitmap.
            int w = (int)Math.Ceiling(fe.ActualWidth), h = (int)Math.Ceiling(fe.ActualHeight);
            var rtb = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(fe);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            var path = Path.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TotalRecall"), "popup_render.png");
            using var fsOut = File.Create(path);
            enc.Save(fsOut);
            Log.Write($"popup self-render saved");
        }
        catch (Exception ex) { Log.Write("render dump failed: " + ex.Message); }
    }

    /// <summary>
    /// Anything starting with "http", including "https", counts as openable even though no file
    /// exists.
    /// </summary>
    private static bool CanOpenFile(Block b) =>
        !string.IsNullOrWhiteSpace(b.Target) && (File.Exists(b.Target) || b.Target.StartsWith("http"));

    private nint FindRunningWindow()
    {
        // The saved handle wins while it is still alive; title, then process, are used only as
        // fallbacks.
        if (Interop.IsAlive(_block.Hwnd)) return _block.Hwnd;
        nint w = Interop.FindWindowByTitle(_block.WindowTitle);
        if (w == IntPtr.Zero) w = Interop.FindWindowByProcess(_block.Proc);
        return w;
    }

    /// <summary>
    /// Puts the card in the bottom-right corner of the work area, 24px from the edges.
    /// </summary>
    private void PlaceBottomRight()
    {
        Rect wa = SystemParameters.WorkArea;
        // Fallbacks stand in before layout: 324 is the 300 panel width plus its 12 margin on both
        // sides.
        double w = ActualWidth  > 1 ? ActualWidth  : 324;
        double h = ActualHeight > 1 ? ActualHeight : 300;
        // For example, a 1920x1040 work area and a 324x300 card give Left 1572 and Top 716.
        Left = wa.Right  - w - 24;
        Top  = wa.Bottom - h - 24;
    }

    private void OpenTarget()
    {
        try
        {
            if (CanOpenFile(_block))
            {
                Log.Write("OPEN file: " + _block.Target);
                Process.Start(new ProcessStartInfo(_block.Target) { UseShellExecute = true });
                return;
            }

            // Prefer the exact window captured at the time (hwnd), then title, then any window of that process.
            nint liveHwnd  = Interop.IsAlive(_block.Hwnd) ? _block.Hwnd : IntPtr.Zero;
            nint byTitle   = Interop.FindWindowByTitle(_block.WindowTitle);
            nint byProcess = Interop.FindWindowByProcess(_block.Proc);
            // Same order as FindRunningWindow, but all three lookups run so each result can be
            // logged.
            nint picked    = liveHwnd != IntPtr.Zero ? liveHwnd : (byTitle != IntPtr.Zero ? byTitle : byProcess);
            Log.Write($"FindWindow: saved={liveHwnd}('{Interop.GetTitle(liveHwnd)}') byTitle={byTitle}('{Interop.GetTitle(byTitle)}') byProc={byProcess}('{Interop.GetTitle(byProcess)}') → using {picked}('{Interop.GetTitle(picked)}')");

            if (picked != IntPtr.Zero)
            {
                bool ok = Interop.BringToFront(picked);
                Log.Write($"GO TO '{Interop.GetTitle(picked)}' → BringToFront returned {ok}");
            }
            else if (!string.IsNullOrWhiteSpace(_block.ExePath) && File.Exists(_block.ExePath))
            {
                Log.Write("LAUNCH exe: " + _block.ExePath);
                Process.Start(new ProcessStartInfo(_block.ExePath) { UseShellExecute = true });
            }
            else Log.Write("OPEN: no program located");
        }
        catch (Exception ex) { Log.Write("OPEN FAILED: " + ex); }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        Log.Write("Open button clicked");
        // Hidden first so the popup is out of the way, and can't take focus back, while the target
        // is brought forward.
        Hide();
        OpenTarget();
        // Closed even if OpenTarget failed, since it catches and logs its own errors.
        SafeClose();
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        Log.Write("Close clicked");
        SafeClose();
    }

    private void SafeClose()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }
}
