/*
 * Records a live take for an animation block. It shows optional countdown and teleprompter
 * overlays, then runs the recorder until the stop overlay fires. It then stops and saves the take
 * on a worker thread, lands it on the block and opens the block's config page. The _liveRec field
 * marks a recording in progress and is cleared on every path after it is set.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DColor = System.Drawing.Color;
using DPoint = System.Drawing.Point;
using DRect = System.Drawing.Rectangle;
using DSize = System.Drawing.Size;
using MdFontStyle = MigraDoc.DocumentObjectModel.Font;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using FlowDirection = System.Windows.FlowDirection;
using IoPath = System.IO.Path;
using Orientation = System.Windows.Controls.Orientation;
using PdfPath = PdfSharp.Drawing.XGraphicsPath;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// 🎤 on an animation block: record a VIDEO (mic + screen), land it on THIS block's own
    /// chain, then hand the slot to the live-record config page. Countdown and teleprompter
    /// overlays come from the settings; a ⏹ STOP overlay ends the take. One recording at a time.
    /// </summary>
    private async Task LiveRecordAsync(LiveRecorder.Settings s, long blockId)
    {
        // A non-null _liveRec means a take is already running, so a second one is refused.
        if (_liveRec != null)
        {
            Status.Text = "🎤 Already recording a live take.";
            return;
        }
        var chain = _store.PrimaryChainForBlock(blockId);
        // A chain id of 0 or less means no chain was found, and nothing is started.
        if (chain <= 0) { Status.Text = "🎤 Couldn't find this slot's chain."; return; }
        TeleprompterOverlay? tele = null;
        StopOverlay? stop = null;
        var rec = new LiveRecorder();
        try
        {
            // The countdown runs before rec.Start, so it is not part of the take.
            if (s.CountdownSec > 0)
                await CountdownOverlay.Run(s.Monitor, s.CountdownSec);
            if (s.Teleprompter && s.TeleText.Trim().Length > 0)
            {
                tele = new TeleprompterOverlay(s.Monitor, s.TeleText, s.TeleSpeed,
                                               s.TeleFont);
                tele.Show();
            }
            // _liveRec is set just before Start so the failure path below can clear it.
            _liveRec = rec;
            rec.Start(s);
            var stopped = new TaskCompletionSource();
            stop = new StopOverlay(s.Monitor, s.MaxSec, null);
            // TrySetResult lets repeated stop requests complete the task once without throwing.
            stop.StopRequested += () => stopped.TrySetResult();
            stop.Show();
            Status.Text = "🎤 Recording — press ⏹ STOP when you're done (the button never appears in the take).";
            await stopped.Task;
        }
        catch (Exception ex)
        {
            Log.Write("Live record failed to start: " + ex.Message);
            Status.Text = "🎤 The recorder couldn't start — is the camera in use? Check the log.";
            // Each cleanup step has its own try, so one failing close does not skip the others.
            // The method returns without opening the config page.
            try { rec.Stop(); } catch { }
            _liveRec = null;
            try { tele?.Close(); } catch { }
            try { stop?.Close(); } catch { }
            return;
        }
        try { tele?.Close(); } catch { }
        try { stop?.Close(); } catch { }
        _liveRec = null;
        // The chain stays busy while saving, and the finally block always releases it.
        SetChainBusy(true, "🎤 Saving your take…", chain);
        try
        {
            string? final = null;
            double secs = 0;
            // Stop runs off the UI thread, and its results are copied out to locals.
            await Task.Run(() =>
            {
                rec.Stop();
                final = rec.Final;
                secs = rec.Seconds;
            });
            // This return still runs the finally block but skips OpenLiveConfig.
            if (final == null) { Status.Text = "🎤 Recording stopped — nothing captured."; return; }
            LandLiveTake(blockId, final, secs);
        }
        catch (Exception ex)
        {
            Log.Write("Live take save failed: " + ex);
            Status.Text = "🎤 Saving the take failed — check the log.";
        }
        finally { SetChainBusy(false); }
        // Reached after a saved take and also after a save that failed and was logged, but not
        // when nothing was captured.
        OpenLiveConfig(blockId);
    }
}
