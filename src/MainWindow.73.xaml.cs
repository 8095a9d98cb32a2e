/*
 * Three capture commands of the main window, each stepping away from this app before photographing
 * a screen or asking another window for something. FullScreenCapture picks a monitor, shoots it
 * without the panel, and files it in the active drop chain. GetTheUrl brings the browser forward,
 * photographs its page area, and reads its address. It then runs OCR and shows a keyword dialog;
 * cancelling that dialog deletes the new block. PageGrab asks the capture server's browser
 * extension to open its element picker, falling back to launching a browser, a refresh hint, a
 * hotkey, a bookmark prompt or an extension install offer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace Recall;

public partial class MainWindow : Window
{
    private async Task FullScreenCapture()
    {
        // Free the screen, then take a clean shot of one monitor.
        var step = StepAsideForCapture("FULL");
        // Pauses 150 ms after stepping aside. The outer finally calls AfterCaptureStep on every
        // exit, including cancel and exceptions.
        await Task.Delay(150);
        // Declared outside the try so the finally can dispose it, but only if a shot was actually
        // taken.
        System.Drawing.Bitmap? shot = null;
        try
        {
            // With more than one monitor, ASK which one to take. A single-monitor
            // setup goes straight through.
            System.Drawing.Rectangle target;
            CursorTag? tag = null;
            // The virtual screen spans all monitors, so any width or height difference from the
            // primary means more than one. For example, two 1920-wide screens side by side give
            // 3840 against 1920.
            if ((int)SystemParameters.VirtualScreenWidth != (int)SystemParameters.PrimaryScreenWidth
                || (int)SystemParameters.VirtualScreenHeight != (int)SystemParameters.PrimaryScreenHeight)
            {
                tag = new CursorTag("Click the Monitor ", "you want Captured", "right-click cancels");
                tag.Show();
                try
                {
                    // A right-click cancel comes back as x == int.MinValue.
                    var (x, y) = await GlobalMouseHook.NextClickAsync(OverHideCorner);
                    // Returning here still runs both finally blocks: the tag closes and the
                    // step-aside is undone.
                    if (x == int.MinValue) { Status.Text = "Full screen capture cancelled."; return; }
                    target = Interop.MonitorBoundsAt(x, y);
                }
                finally { tag.Close(); }
                // Gives the closed tag a moment to leave the screen before the shot.
                await Task.Delay(80);
                tag = null;
            }
            else
            {
                // With one monitor, uses the monitor holding the last external window, or a zero
                // handle when none has been recorded.
                target = Interop.MonitorBoundsFor(_lastExternal?.Hwnd ?? IntPtr.Zero);
            }
            shot = await ShotWithoutPanelAsync(target, "FULL");

            // Keeps the captured screen rectangle for later use.
            _lastClipScreenPx = target;
            var chain = ActiveDropChainId();
            // The crop is the whole bitmap, so the entire monitor becomes the block. A null block
            // means nothing was filed, and the clipboard, sound and status steps are skipped.
            var block = _capture.CaptureRegion(shot, new System.Drawing.Rectangle(0, 0, shot.Width, shot.Height), chain, _lastExternal);
            if (block != null)
            {
                CopyShotToClipboard(shot, new System.Drawing.Rectangle(0, 0, shot.Width, shot.Height));
                CaptureSound.Play();
                Reload();
                // N0 groups thousands, so 12345 blocks shows as 12,345.
                Status.Text = $"✓ Full screen → \"{_store.GetChain(chain)?.Title ?? "chain"}\"  ·  {_store.BlockCount():N0} blocks";
                // OCR and target resolution start only after the list and status have been
                // updated.
                IndexOcrInBackground(block);
                ResolveTargetInBackground(block);
            }
        }
        catch (Exception ex) { Log.Write("FullScreenCapture threw: " + ex.Message); }
        finally { shot?.Dispose(); AfterCaptureStep(step, "FULL"); }
    }

    // ══════════════════════════════════════════════════════════════════════════
    // GET THE URL — bring the browser forward, photograph the page, read its
    // address, and let the user file it with keywords.
    // ══════════════════════════════════════════════════════════════════════════
    private async Task GetTheUrl()
    {
        // Passes the last external window's handle as a hint, or zero when none has been recorded.
        var browser = Interop.FindBrowserWindow(_lastExternal?.Hwnd ?? IntPtr.Zero);
        if (browser == IntPtr.Zero)
        {
            Status.Text = "🔗 No browser window found — open the page first, then press Get the URL.";
            ShowUpperInstructions("Open the website first, ", "then press Get the URL", false);
            return;
        }
        Interop.ForceForeground(browser);
        await Task.Delay(350);                  // nothing of ours on screen to be photographed
        var cur = Interop.GetForeground();
        // A null foreground window, or one owned by this process, means the browser didn't come
        // forward, so nothing is photographed.
        if (cur == null || Interop.GetWindowPid(cur.Hwnd) == _ourPid)
        {
            Status.Text = "🔗 Couldn't bring the browser forward — click it once and try again.";
            return;
        }

        // Crop the browser's own chrome out of the photograph when the page rect is known.
        var chain = ActiveDropChainId();
        // The page-rect lookup runs off the UI thread. A null result keeps the whole window in the
        // photograph.
        var pageRect = await Task.Run(() => PageRectFor(cur, Interop.GetRect(cur.Hwnd)));
        Log.Write(pageRect is { } r
            ? $"Get the URL: page rect {r.Width}x{r.Height} at {r.X},{r.Y} — chrome cropped out"
            : "Get the URL: no page rect from UIA — keeping the whole window");
        var block = _capture.CaptureForeground(chain, cur, pageRect);
        if (block == null) { Status.Text = "🔗 Couldn't photograph the page."; return; }

        // Stays null when UrlOf finds nothing or throws; the block is then kept as a picture with
        // no link.
        string? url = null;
        try { url = await Task.Run(() => UrlOf(cur)); }
        catch (Exception ex) { Log.Write("Get the URL: " + ex.Message); }

        if (url != null)
        {
            // Updates both the stored row and the in-memory block, so later steps see the link.
            _store.UpdateTarget(block.Id, url);
            block.Target = url;
            // The URL joins the searchable text so it finds the page by name too.
            _store.UpdateOcr(block.Id, (block.OcrText + " " + url).Trim());
            // An absolute address shows only its host; anything that doesn't parse is shown whole.
            var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;
            Status.Text = $"🔗 Saved {host} — clicking this block opens the website.";
            ShowUpperInstructions("Saved with its link — ", "click the block to open the site", false);
            Log.Write($"Get the URL → block {block.Id}: {url}");
        }
        else
        {
            Status.Text = "🔗 Page saved as a picture — the address bar wouldn't read, so there's no link.";
            Log.Write($"Get the URL → block {block.Id}: NO url (proc={cur.ProcessName})");
        }

        // Keywords, offered while the photograph is still fresh, prefilled from
        // the title, the URL and the page's OCR.
        string ocr = "";
        // Word positions kept for SetOcrBoxes after the dialog.
        OcrBoxes? ocrBoxes = null;
        try
        {
            var p = block.ScreenshotPath;
            // With no screenshot file, ocr stays empty and suggestions come from the title and URL
            // only.
            if (p != null && File.Exists(p))
            {
                // With positions — see where the keyword result is saved.
                (ocr, ocrBoxes) = await OcrService.ReadWithBoxesAsync(p, OcrService.BrowserCrop(block.Proc ?? block.AppName));
            }
        }
        catch (Exception ex) { Log.Write("Get the URL OCR: " + ex.Message); }

        // The URL may be null here when the address bar didn't read.
        string? keywords = KeywordSuggest.From(block.Title, url, ocr);
        Log.Write($"Get the URL keywords suggested: \"{keywords}\"");
        KeywordDialog dlg = KeywordDialog.ForPage(block.Title, url, block.ScreenshotPath,
                                                  keywords, ChainPicks(chain), chain);
        // Modal; result is true only when the user confirms.
        var result = dlg.ShowDialog();
        Log.Write("Get the URL dialog: result=" + (result?.ToString() ?? "null"));
        // Clicking ✕ (or Esc) deletes the block rather than leaving a half-filed copy.
        if (result != true)
        {
            // Reload follows so the deleted block leaves the list.
            _store.DeleteBlocks(new[] { block.Id });
            Status.Text = "🔗 Cancelled — nothing was saved.";
            Log.Write($"Get the URL: CANCELLED → block {block.Id} deleted");
            Reload();
            return;
        }
        // The dialog's keywords replace the suggestion; the Length check below treats them as
        // non-null.
        keywords = dlg.Keywords;
        // The chain is read after the dialog closes, in case the user switched it.
        RehomeIfMoved(block.Id, chain, dlg.SelectedChainId);

        // Merges the block's earlier text, which already includes the URL when one was read, with
        // the fresh OCR and the keywords.
        var combined = Store.ComposeOcr(block.OcrText + "\n" + ocr, keywords);
        _store.UpdateOcr(block.Id, combined);
        block.OcrText = combined;
        // Boxes are stored only when OCR found at least one word.
        if (ocrBoxes is { Words.Count: > 0 })
            _store.SetOcrBoxes(block.Id, JsonSerializer.Serialize(ocrBoxes));
        if (keywords.Length > 0)
        {
            try
            {
                // Embeds title plus keywords only when the service is available. A failure is
                // logged and the save still completes.
                if (_embed.Available)
                {
                    var vec = _embed.Embed(block.Title + "  " + keywords);
                    if (vec != null) _store.SetEmbedding(block.Id, vec);
                }
            }
            catch (Exception ex) { Log.Write("keyword embed: " + ex.Message); }
            Status.Text = $"🏷 Saved — \"{keywords}\" now finds this page.";
            Log.Write($"Get the URL keywords kept: \"{keywords}\"");
        }

        // Runs unawaited on the thread pool, so its exceptions are caught and logged here.
        _ = Task.Run(() =>
        {
            try { EmbedInBackground(block.Id, block.Title + " " + block.AppName + " " + block.WindowTitle + "\n" + block.OcrText); }
            catch (Exception ex) { Log.Write("URL embed: " + ex.Message); }
        });
        Reload();
        CaptureSound.Play();
    }

    // ══════════════════════════════════════════════════════════════════════════
    // PAGE — open the browser extension's element picker on the current page,
    // starting Chrome when no browser is open.
    // ══════════════════════════════════════════════════════════════════════════
    private async Task PageGrab()
    {
        var browser = Interop.FindBrowserWindow(_lastExternal?.Hwnd ?? IntPtr.Zero);
        if (browser == IntPtr.Zero)
        {
            // No browser: arms the server to show the picker on the next extension line within 90
            // s. If lines are already connected, it also pushes now. A null server makes the
            // comparison false.
            _captureServer?.PushPickerOnNextLine(TimeSpan.FromSeconds(90));
            if (_captureServer?.ExtensionLines > 0) _captureServer.PushPicker();
            try
            {
                // Started through the shell so the browser executable is found by name.
                Process.Start(new ProcessStartInfo("chrome.exe") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Write("[page] couldn't start Chrome: " + ex.Message);
                Status.Text = "⛏ No browser open, and Chrome wouldn't start — open it, then press PAGE.";
                return;
            }
            Log.Write("[page] no browser window — started Chrome, PAGE waits for the extension's line");
            Status.Text = "⛏ Opening Chrome — PAGE is armed: go to any page and the picker is there.";
            return;
        }

        // A minimized browser gets 650 ms to restore instead of the shorter waits.
        bool minimized = Interop.IsIconicPub(browser);
        // Fast path when the extension already has connected lines: raise the browser, retry once
        // if it isn't foreground, then push the picker.
        if (_captureServer?.ExtensionLines > 0)
        {
            Interop.ForceForeground(browser);
            await Task.Delay(minimized ? 650 : ListOpenCap);
            if (Interop.GetForeground()?.Hwnd != browser)
            {
                Interop.ForceForeground(browser);
                await Task.Delay(250);
            }
            // Success records ext:seen so later presses pick the refresh hint over the install
            // offer.
            if (_captureServer.PushPicker())
            {
                _store.SetSetting("ext:seen", "1");
                Status.Text = "⛏ Element picker is up — click anything on the page to grab it.";
                return;
            }
        }

        // Slow path: leaves a picker request open for the extension to collect.
        _captureServer?.RequestPicker();
        // Step away to the taskbar first so bringing the browser back counts as a switch.
        if (Interop.GetForeground()?.Hwnd == browser)
        {
            // Focusing the taskbar first makes the next raise of the browser a real switch.
            var tray = FindWindowW("Shell_TrayWnd", null);
            if (tray != IntPtr.Zero)
            {
                Interop.ForceForeground(tray);
                await Task.Delay(120);
            }
        }
        Interop.ForceForeground(browser);
        await Task.Delay(minimized ? 650 : 350);
        var fg = Interop.GetForeground();
        Log.Write($"[page] browser {browser} \"{Interop.Describe(browser)?.WindowTitle}\" minimized={minimized} → foreground now " +
                  $"{(fg != null && fg.Hwnd == browser ? "the browser ✓" : "'" + fg?.WindowTitle + "'")}; asking the extension");
        if (fg == null || fg.Hwnd != browser)
        {
            Interop.ForceForeground(browser);
            await Task.Delay(ListOpenCap);
        }

        bool alive = _captureServer?.ExtensionAlive ?? false;
        bool taken = false;
        // Polls every 250 ms, up to NudgeWindowMin times. It stops early once the picker is taken
        // and records whether the extension was seen alive at any poll.
        for (int i = 0; i < NudgeWindowMin && !taken; i++)
        {
            await Task.Delay(250);
            // With a null server, null == false is false, so the picker is never counted as taken.
            taken = _captureServer?.PickerPending == false;
            alive |= _captureServer?.ExtensionAlive ?? false;
        }
        if (alive || taken) _store.SetSetting("ext:seen", "1");
        if (taken)
        {
            Status.Text = "⛏ Element picker is up — click anything on the page to grab it.";
            Log.Write("[page] picker taken by the extension");
            return;
        }
        // The extension answered but the visible tab didn't take the request, so the user is asked
        // to switch tabs.
        if (alive)
        {
            Status.Text = "⛏ This tab can't be grabbed (a Chrome page?) — switch to the web page you want; the picker starts there.";
            Log.Write("[page] extension alive but the visible tab didn't ask — request left open 30 s");
            return;
        }
        if (_captureServer?.ExtensionEverSeen ?? false) _store.SetSetting("ext:seen", "1");
        // The extension was seen on an earlier run, so a refresh of this tab is suggested rather
        // than an install.
        if (_store.GetSetting("ext:seen") == "1")
        {
            Status.Text = "⛏ Press F5 on that page — it was open before the extension updated. The picker starts by itself.";
            Log.Write("[page] extension installed but this tab is silent — asked for a refresh (request open 30 s)");
            return;
        }
        // Sent before the bookmark or install fallbacks below.
        Interop.SendPickerHotkey();
        // A stored grabBookmarklet setting of "1" means the bookmark route is used instead of
        // offering the extension.
        if (_store.GetSetting("grabBookmarklet") == "1")
        {
            Status.Text = "⛏ Click the “⛏ ZalveMex Grab” bookmark on the page, then click the part you want.";
            return;
        }
        Log.Write("[page] no extension polling — offering the extension install");
        OfferExtensionInstall();
    }
}
