using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SysMath = System.Math;

namespace Recall;

/// <summary>
/// The ZalveMex right-click cue: the branded "Right Click" phrase and a small pointer badge.
/// The art itself paints on a carrier window (<see cref="NativeLayeredWindow"/>); this WPF window
/// holds the visual tree that is rendered into it and is never shown itself.
/// </summary>
public sealed class ZalveMexBadge : Window
{
    /// <summary>The carrier's offset from the cursor, in device pixels.</summary>
    public const int OffsetX = 10;
    public const int OffsetY = 17;

    private NativeLayeredWindow _carrier;
    /// While set, the badge stops following the cursor.
    private volatile bool _frozen;

    private readonly DispatcherTimer _follow = new(DispatcherPriority.Input)
    { Interval = TimeSpan.FromMilliseconds(120) };
    private int _lastX = int.MinValue, _lastY = int.MinValue;

    private readonly Run _lead;
    private readonly Run _rest;
    private readonly Canvas _art;
    private readonly Border _say;
    private readonly DispatcherTimer _hideText = new(DispatcherPriority.Input)
    { Interval = TimeSpan.FromSeconds(4) };
    private bool _textShown = true;

    /// <param name="wordsOnly">No pointer: just the "Right Click" phrase.</param>
    public ZalveMexBadge(bool wordsOnly = false)
    {
        Run lead = new("Right Click") { Foreground = new SolidColorBrush(Color.FromRgb(0xE1, 0x66, 0x2B)) };
        Run rest = new("") { Foreground = new SolidColorBrush(Color.FromRgb(0xCF, 0xE0, 0xF5)) };

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        SizeToContent = SizeToContent.Manual;
        Height = 46;
        Width = 46;

        Canvas art = new() { Width = 46, Height = 46 };

        // The pointer's tail: a white stroke under a blue one.
        foreach ((Brush stroke, double width) in new[] { (Brushes.White, 6d), (new SolidColorBrush(Color.FromRgb(0x2D, 0x6C, 0xDF)), 3.2) })
            art.Children.Add(new Line
            {
                X1 = 0, Y1 = 0, X2 = TailRun, Y2 = TailRun,
                Stroke = stroke, StrokeThickness = width,
                StrokeStartLineCap = PenLineCap.Flat, StrokeEndLineCap = PenLineCap.Flat,
            });

        Border ring = new()
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(1.6),
            Background = new SolidColorBrush(Color.FromRgb(0x2D, 0x6C, 0xDF)),
            Child = new TextBlock
            {
                Text = "LL", FontSize = 9.5, FontWeight = FontWeights.Black,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Canvas.SetLeft(ring, 2);
        Canvas.SetTop(ring, 2);
        // Words only: drop the tail as well and leave the ring out.
        if (wordsOnly)
            art.Children.Clear();
        else
            art.Children.Add(ring);

        Border say = new()
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(8, 3, 8, 4),
            Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x12, 0x1A, 0x28)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2D, 0x6C, 0xDF)),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                FontSize = 10, FontWeight = FontWeights.Bold,
                Inlines = { lead, rest },
            },
        };
        Canvas.SetLeft(say, 29);
        Canvas.SetTop(say, 4);
        art.Children.Add(say);

        Content = art;
        _lead = lead;
        _rest = rest;
        _art = art;
        _say = say;

        // Hiding the text shrinks the canvas back to 46 px and repaints, so the carrier loses the
        // bubble but keeps the pointer.
        _hideText.Tick += (_, _) => { _hideText.Stop(); _textShown = false; SizeBadge(); };
        try
        {
            // The carrier starts at the cursor plus the offset, matching where the follow tick
            // later places it.
            var (sx, sy) = Interop.CursorPos();
            _carrier = new NativeLayeredWindow(sx + OffsetX, sy + OffsetY, 46, 46);
        }
        catch (Exception ex) { Log.Write("[badge] carrier failed — " + ex.Message); }

        SizeBadge();

        _hideText.Start();
        _follow.Start();
        _follow.Tick += (_, _) =>
        {
            if (_frozen) return;
            // Leave the carrier alone right after the right-click claim has carried it.
            if (System.Environment.TickCount64 - RightClickClaim.LastCarriedAt < 400) return;
            var (x, y) = Interop.CursorPos();
            // Unchanged cursor positions skip the native move; starting the last position at
            // int.MinValue makes the first tick always move.
            if (x == _lastX && y == _lastY) return;
            _lastX = x;
            _lastY = y;
            // Moves the carrier by its handle; with a failed carrier the handle is 0.
            Interop.MoveWindowPx(Handle, x + OffsetX, y + OffsetY);
        };
        Closed += (_, _) =>
        {
            _follow.Stop();
            _hideText.Stop();
            _carrier?.Dispose();
            _carrier = null;
        };
    }

    /// <summary>Carrier window handle, 0 if the carrier failed. Reachable from any thread.</summary>
    public nint Handle => _carrier?.Handle ?? 0;

    private void Paint()
    {
        if (_carrier == null) return;
        try
        {
            double scale = DpiScale;
            // Layout is forced by hand because the window is never shown, so nothing else measures
            // or arranges the canvas before rendering.
            double width = _art.Width, height = _art.Height;
            _art.Measure(new Size(width, height));
            _art.Arrange(new Rect(0, 0, width, height));
            _art.UpdateLayout();

            // Bitmap size is the layout size times the DPI scale, rounded up and at least 1: at
            // 144 DPI a 46 px canvas becomes a 69 by 69 bitmap rendered at 144 DPI.
            int w = SysMath.Max(1, (int)SysMath.Ceiling(width * scale));
            int h = SysMath.Max(1, (int)SysMath.Ceiling(height * scale));
            RenderTargetBitmap rtb = new(w, h, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            rtb.Render(_art);
            _carrier.Push(rtb);
        }
        catch (Exception ex) { Log.Write("[badge] paint: " + ex.Message); }
    }

    private static double DpiScale
    {
        get
        {
            // Reads the DPI of the screen device context; any failure falls back to 96 DPI.
            try { using var g = System.Drawing.Graphics.FromHwnd(nint.Zero); return g.DpiX / 96.0; }
            catch { return 1.0; }
        }
    }

    const double TailRun = 13;

    /// Swap the phrase without moving the badge. Dispatched onto the thread that created the window.
    public void Says(string lead, string rest)
    {
        // Calls from other threads are queued and return at once; the change happens later on the
        // badge's thread.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => Says(lead, rest)); return; }
        try
        {
            _lead.Text = lead;
            _rest.Text = rest;
            _textShown = true;
            SizeBadge();
            // A new phrase gets its own four seconds.
            _hideText.Stop();
            _hideText.Start();
        }
        catch { }
    }

    /// <summary>
    /// Size the canvas to what is shown: the text bubble while it is up, the bare 46 px otherwise,
    /// then repaint the carrier.
    /// </summary>
    private void SizeBadge()
    {
        try
        {
            if (_textShown)
            {
                _say.Visibility = Visibility.Visible;
                _say.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Width covers the bubble's left edge plus its natural width and a 12 px margin: a
                // 60 px bubble gives 29 + 60 + 12 = 101.
                double w = Canvas.GetLeft(_say) + _say.DesiredSize.Width + 12;
                _art.Width = w;
                Width = w;
            }
            else
            {
                // Hidden rather than Collapsed, so the bubble keeps its layout slot while not
                // painting.
                _say.Visibility = Visibility.Hidden;
                _art.Width = 46;
                Width = 46;
            }
            Paint();
        }
        catch { }
    }

    /// <summary>Stops or resumes following the cursor.</summary>
    public void Freeze(bool on) { _frozen = on; RightClickClaim.PauseFollow(on); }

    /// Show and hide the carrier; the WPF window itself is never shown.
    public void Show()
    {
        if (Dispatcher.CheckAccess()) { _carrier?.Show(); return; }
        // Invoke blocks the caller until the carrier has been shown on the badge's thread.
        Dispatcher.Invoke(() => _carrier?.Show());
    }
    public void Hide()
    {
        if (Dispatcher.CheckAccess()) { _carrier?.Hide(); return; }
        Dispatcher.Invoke(() => _carrier?.Hide());
    }

    /// <summary>Close from any thread; the work always runs on the owning UI thread.</summary>
    public void Close()
    {
        if (Dispatcher.CheckAccess()) CloseHere();
        else Dispatcher.Invoke(CloseHere);
    }

    private void CloseHere()
    {
        // base.Close raises Closed, whose handler already stops the timers and disposes the
        // carrier; the repeat here covers a base.Close that threw, and the null checks make the
        // second pass harmless.
        try { base.Close(); } catch { }
        _follow.Stop();
        _hideText.Stop();
        _carrier?.Dispose();
        _carrier = null;
        // Shutdown is queued rather than called inline so this close finishes first; it stops the
        // badge's own dispatcher loop, which on the dedicated thread lets that thread end. The
        // check keeps a second close from calling it twice.
        Dispatcher.BeginInvoke(() =>
        {
            if (!Dispatcher.HasShutdownStarted) Dispatcher.InvokeShutdown();
        });
    }

    /// <summary>
    /// Creates the badge on its own STA thread with its own dispatcher. The
    /// <paramref name="installHooks"/> callback runs on that thread, since a window's messages are
    /// serviced by the thread that made it. Falls back to the calling thread if the dedicated one
    /// does not come up within three seconds.
    /// </summary>
    public static ZalveMexBadge Spawn(bool wordsOnly, Action<nint> installHooks)
    {
        ZalveMexBadge badge = null;
        Exception failure = null;
        System.Threading.ManualResetEventSlim ready = new(false);
        System.Threading.Thread thread = new(() =>
        {
            try
            {
                var owned = new ZalveMexBadge(wordsOnly);
                owned.Show();
                nint hwnd = owned.Handle;
                // Hook failures are not fatal.
                try { installHooks(hwnd); } catch (Exception ex) { Log.Write("badge hooks: " + ex.Message); }
                // The badge is published only after the hooks are installed, so the waiting caller
                // never sees a half-set-up badge.
                badge = owned;
                ready.Set();
                // Runs the message loop for this thread's dispatcher until CloseHere shuts it
                // down.
                System.Windows.Threading.Dispatcher.Run();
            }
            catch (Exception ex) { failure = ex; ready.Set(); }
        })
        {
            // Background so the thread does not keep the process alive; highest priority keeps the
            // cue tracking the cursor under load.
            IsBackground = true, Name = "ZalveMexBadge",
            Priority = System.Threading.ThreadPriority.Highest,
        };
        // WPF windows require a single-threaded apartment thread.
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
        // Both conditions are needed: the thread also sets ready when construction throws, leaving
        // badge null. On a timeout the dedicated thread may still finish later and leave a second
        // badge running on its own dispatcher.
        if (ready.Wait(3000) && badge != null)
        {
            Log.Write("[badge] riding its own thread");
            return badge;
        }
        Log.Write("[badge] own thread failed (" + (failure?.Message ?? "timeout") + ") — falling back to the UI thread");
        {
            // Fallback badge lives on the calling thread and relies on that thread's dispatcher
            // for its timers and Says calls.
            var owned = new ZalveMexBadge(wordsOnly);
            owned.Show();
            try { installHooks(owned.Handle); } catch (Exception ex) { Log.Write("badge hooks: " + ex.Message); }
            return owned;
        }
    }
}
