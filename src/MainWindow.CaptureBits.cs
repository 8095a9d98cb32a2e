using System;
using System.Windows;
using System.Windows.Controls;

namespace Recall;

// The capture doors of MainWindow.Capture.cs: the global hotkey and the shell's --capture poke.
public partial class MainWindow
{
    /// <summary>The hotkey's capture: the window you are in (or <paramref name="fg"/>) becomes a
    /// block on <paramref name="chainId"/>, with the capture sound and a lane reload when asked.</summary>
    private Block? DoCapture(ForegroundInfo? fg, long chainId, bool sound, bool reload)
    {
        try
        {
            fg ??= Interop.GetForeground();
            // Our own window is never the thing captured: the last outside window stands in.
            if (fg == null || Interop.GetWindowPid(fg.Hwnd) == _ourPid) fg = _lastExternal;
            if (fg == null) { Status.Text = "Nothing to capture — click the window you want, then press the hotkey."; return null; }
            var block = _capture.CaptureForeground(chainId, fg, null);
            if (block == null) { Status.Text = "Couldn't capture that window."; return null; }
            if (sound) CaptureSound.Play();
            if (reload) Reload(false);
            Status.Text = $"✓ Captured \"{Trunc(block.Title, 50)}\" to \"{_store.GetChain(chainId)?.Title ?? "chain"}\"";
            IndexOcrInBackground(block);
            ResolveTargetInBackground(block);
            Log.Write($"[capture] hotkey → block {block.Id} \"{Trunc(block.Title, 40)}\" in chain {chainId}");
            return block;
        }
        catch (Exception ex) { Log.Write("DoCapture: " + ex.Message); return null; }
    }

    /// <summary>The shell's capture door (a second copy started with --capture, or the tab's
    /// CAPTURE button): arms this copy's capture chooser instead of running another one.</summary>
    internal void ArmCaptureFromShell()
    {
        Log.Write("[capture] armed from the shell");
        CaptureFromTab();
    }
}

public partial class MainWindow
{
    private System.Windows.Threading.DispatcherTimer? _coverWatch;

    /// <summary>While the panel is out, another app covering it for over a second hands over to
    /// the pull tab (ShowTabForCoveredPanel); the panel clear again takes the tab back
    /// (PanelUncovered). Started once at startup.</summary>
    internal void StartCoverWatch()
    {
        if (_coverWatch != null) return;
        _coverWatch = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(500) };
        _coverWatch.Tick += (_, _) =>
        {
            try
            {
                if (_pulling || !IsVisible) return;
                if (_slidOut && PanelBuried())
                {
                    if (_coveredSince == DateTime.MinValue) { _coveredSince = DateTime.UtcNow; return; }
                    if (!_panelCovered && (DateTime.UtcNow - _coveredSince).TotalMilliseconds >= 1000) ShowTabForCoveredPanel();
                }
                else
                {
                    _coveredSince = DateTime.MinValue;
                    if (_panelCovered && !PanelBuried()) PanelUncovered();
                }
            }
            catch (Exception ex) { Log.Write("cover watch: " + ex.Message); }
        };
        _coverWatch.Start();
    }

    private System.Windows.Threading.DispatcherTimer? _digestTimer;

    /// <summary>The Digester (captions, Deep Look, receipt totals, posters) runs every two
    /// minutes in the background; each pass stands aside while you ask, media plays, or your
    /// hands are on the keyboard. Started once at startup.</summary>
    internal void StartDigester()
    {
        if (_digestTimer != null) return;
        _digestTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _digestTimer.Tick += async (_, _) => await DigestAuditAsync();
        _digestTimer.Start();
    }
}

public partial class MainWindow
{
    /// <summary>The reminder box's "📸 Capture a box" row (MainWindow.Capture.2.cs does the
    /// capture): a button, the hint under it and the captured picture. The reminder's text window
    /// (AskReminderText) adds it under its note box.</summary>
    private FrameworkElement ReminderCaptureRow(Window win, TextBox box, FrameworkElement cancelBtn, out ReminderCapture cap)
    {
        var hint = new TextBlock
        {
            Text = "Capture a box of the screen — its picture and its words go into the note.",
            FontSize = 12, Foreground = Ui.Brush("#8FA3BF"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
        };
        var preview = new Image { MaxHeight = 140, Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        var frame = new Border { Child = preview, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0), BorderBrush = Ui.Brush("#2B3A52"), BorderThickness = new Thickness(1) };
        var rc = cap = new ReminderCapture { owner = this, win = win, box = box, hint = hint, cancelBtn = cancelBtn, shotFrame = frame, shotPreview = preview };
        var btn = new Button { Content = "📸 Capture a box", Padding = new Thickness(12, 4, 12, 5), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        btn.Click += async (_, _) => { btn.IsEnabled = false; try { await rc.CaptureBoxAsync(); } finally { btn.IsEnabled = true; } };
        return new StackPanel { Children = { btn, hint, frame } };
    }
}
