using System.IO;
using System.Windows;

namespace Recall;

// Windows that only these doors open: the VLC movie popped out of its tile, and the file finder's
// tray with its "choose another?" card.
public partial class MainWindow
{
    /// <summary>POP OUT for the VLC tile: the tile stops and FloatingVideoVlc takes over from the same
    /// second. Closing it saves the place and refreshes the strip; "Pop in" plays it in a tile again.</summary>
    private void PopOutVlcVideo()
    {
        var vm = _vlcVm;
        var p = _vlcPlay;
        if (vm == null || p == null || string.IsNullOrEmpty(vm.Source.Target)) return;
        var pos = p.Position;
        bool wasPlaying = p.IsPlaying;
        StopVlcVideo(true);
        var fv = new FloatingVideoVlc(vm.Source.Target, pos, wasPlaying, vm.Source.Title);
        fv.Closed += (_, _) =>
        {
            SavePos(vm.Source.Id, fv.Ended ? TimeSpan.Zero : fv.ExitPosition, fv.Ended);
            RefreshViewedTrail();
            if (fv.PopInRequested) PlayInBlockVlc(vm);
        };
        fv.Show();
        Status.Text = "⧉ \"" + vm.Source.Title + "\" is floating free — it keeps playing even when ZalveMex hides.";
    }

    /// <summary>File capture with the finder: each click on a file in Explorer or on the desktop banks it
    /// (with the rest of the window's selection when the click lands on a selected item) in the tray that
    /// rides the pointer, and "choose another?" keeps the finder armed. Standing down files everything
    /// banked into the active chain.</summary>
    private async Task GrabFilesAsync()
    {
        var step = StepAsideForCapture("FILE");
        var banked = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tray = new GrabTray();
        try
        {
            tray.Show();
            while (true)
            {
                var tag = new CursorTag("Click the File ", "you want Captured", "right-click cancels");
                tag.Show();
                int x, y;
                try { (x, y) = await GlobalMouseHook.NextClickAsync(OverHideCorner); }
                finally { tag.Close(); }
                if (x == int.MinValue) break;
                await Task.Delay(80);
                var root = Interop.RootWindowFromPoint(x, y);
                if (root != IntPtr.Zero && Interop.GetWindowPid(root) == _ourPid) root = Interop.TopOtherAppWindowAt(x, y);
                var path = root == IntPtr.Zero ? null : ShellFile.PathAtPoint(root, x, y);
                if (path == null || !(File.Exists(path) || Directory.Exists(path)))
                {
                    Status.Text = "That wasn't a file — click one in Explorer or on the desktop (right-click stops).";
                    continue;
                }
                var picked = ShellFile.SelectedPaths(root) is { } sel && sel.Contains(path, StringComparer.OrdinalIgnoreCase) ? sel : new List<string> { path };
                var fresh = picked.Where(seen.Add).ToList();
                var dupes = picked.Except(fresh, StringComparer.OrdinalIgnoreCase).ToList();
                banked.AddRange(fresh);
                tray.Report(fresh, dupes, banked.Count);
                _lastClipScreenPx = Interop.MonitorBoundsAt(x, y, false);
                var more = new GrabMorePopup(Path.GetFileName(path.TrimEnd('\\')));
                more.Show();
                if (!await more.Answer) break;
            }
        }
        catch (Exception ex) { Log.Write("GrabFiles: " + ex.Message); }
        finally
        {
            tray.CloseSmooth();
            AfterCaptureStep(step, "FILE");
        }
        if (banked.Count == 0) { Status.Text = "File capture cancelled."; return; }
        long chain = ActiveDropChainId();
        foreach (var path in banked)
        {
            var name = Path.GetFileName(path.TrimEnd('\\'));
            var b = _store.AddBlock(BuildImportedBlock(name, path, name), chain);
            if (!Directory.Exists(path)) ThumbnailInBackground(b, path);
            IndexOcrInBackground(b);
        }
        CaptureSound.Play();
        Reload(false);
        Status.Text = $"✓ {banked.Count} file{(banked.Count == 1 ? "" : "s")} → \"{_store.GetChain(chain)?.Title ?? "chain"}\"";
        Log.Write($"[capture] finder filed {banked.Count} file(s) into chain {chain}");
    }
}
