using System;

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
