using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace Recall;

public partial class MainWindow
{
    // ── WAITING ─────────────────────────────────────────────────────
    // The third box on the rail: things recall noticed but didn't block. Click it for the same card
    // the others get — the ⏰ bell's reasoning (why it rang), the remind menu (ring again at…), and
    // the exits (complete / dismiss / delete forever). The WINDOW STAYS the big flip clock the whole
    // time the card is open — the two travel as one.

    // ⏰ The 15 min / 1 hour / 3 hours / evening / tomorrow / next week menu on the big clock — the SAME menu each reminder
    // card's bell raises, on the card's own "Remind me again" list.
    void OpenBigClockMenu(long id, Button anchor, Action repaint)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            Background = Ui.Brush("#1A2433"), Foreground = Ui.Brush("#E8EDF4"), BorderBrush = Ui.Brush("#F5A524"),
            BorderThickness = new Thickness(1.2), Padding = new Thickness(4) };
        var now = DateTime.Now;
        void Item(string head, Func<DateTime> due)     // a preset: remind the SAME way
        {
            var m = new MenuItem { Header = head };
            m.Click += (_, _) => RescheduleWaiting(id, due());
            menu.Items.Add(m);
        }
        // Each preset computes its time when clicked, not when the menu is built. A menu left open
        // for a while still counts from the moment of the click.
        Item("In 15 minutes", () => DateTime.Now.AddMinutes(15));
        Item("In 1 hour", () => DateTime.Now.AddHours(1));
        Item("In 3 hours", () => DateTime.Now.AddHours(3));
        // The label is chosen once, when the menu opens, but the time is worked out on click. If 7
        // PM today has already passed, it moves to 7 PM tomorrow, so a menu left open past 7 still
        // rings in the future.
        Item(now.Hour < 19 ? "This evening · 7:00 PM" : "Tomorrow evening · 7:00 PM", () => { var d = DateTime.Today.AddHours(19); return d > DateTime.Now ? d : d.AddDays(1); });
        Item("Tomorrow morning · 9:00 AM", () => DateTime.Today.AddDays(1).AddHours(9));
        Item("Next week · same time", () => DateTime.Now.AddDays(7));
        menu.Items.Add(new Separator());
        var pick = new MenuItem { Header = "Pick a time…", FontSize = 13.5 * RemZoom, FontWeight = FontWeights.SemiBold, Padding = new Thickness(6, 4, 6, 4) };
        pick.Click += (_, _) =>
        {
            // The picker opens just below this window's bottom edge, 6 units down. If no time is
            // picked, nothing is rescheduled.
            var d = DateTimePickHost.Ask(base.Top + base.Height + 6);     // just under the big clock — not the middle of the screen
            if (d.HasValue) RescheduleWaiting(id, d.Value);
        };
        menu.Items.Add(pick);
        menu.IsOpen = true;
    }

    // ── the waiting LIST (no longer a tab beside the rail — the card lives only in the dock) ──
    /// <summary>Ring this waiting block again at <paramref name="localDue"/>: re-arm its reminder (or add one),
    /// let go, and put the stack away. No dialog — the ONE flipped remind menu picked the time.</summary>
    void RescheduleWaiting(long id, DateTime localDue)
    {
        try
        {
            var b = _store.GetBlock(id);
            // The store keeps due times in UTC; the menu hands over local time.
            var due = localDue.ToUniversalTime();
            // Only the earliest pending reminder for this block matters. Its repeat, mode, message
            // and chain are carried into the new time.
            var rem = _store.GetPendingReminders().Where(r => r.BlockId == id).OrderBy(r => r.DueUtc).FirstOrDefault();
            // A repeating reminder is snoozed rather than replaced, so its pattern survives. A
            // one-time reminder, or no reminder at all, is cancelled and replaced by a single new
            // one.
            if (rem is not null && rem.Repeat != ReminderRepeat.Once) _store.SnoozeReminder(rem.Id, due);   // a repeating one keeps its pattern: this ring moves, the next is the next one
            else
            {
                _store.CancelRemindersFor(id);
                // If there is no reminder to copy from, the new one is Subtle, with the block's
                // title as its message. If the block is gone too, the message is empty.
                _store.AddReminder(id, due, rem?.Mode ?? ReminderMode.Subtle, rem?.Message ?? b?.Title ?? "", ReminderRepeat.Once, 0, rem?.LoadChainId ?? 0, 0);
            }
            Log.Write($"[waiting] ⏰ \"{Trunc(b?.Title ?? id.ToString(), 40)}\" → {localDue:ddd yyyy-MM-dd HH:mm} (big clock)");
            LeaveWaitingKeepBig(id);
        }
        catch (Exception ex) { Log.Write("[waiting] reschedule: " + ex.Message); }
    }
    /// <summary>Take a finished/dropped block off the waiting drawer and let its big clock have its own life again.</summary>
    void LeaveWaitingKeepBig(long id)
    {
        // The big clock is deliberately NOT closed: it stops being the one on the drawer and becomes the
        // persistent flipping clock again, so completing one of them doesn't kill the others.
        _waiting.RemoveAll(w => w.Id == id);
        // Saving, the tab count and the pulse all follow the shortened list. An empty list stops
        // the five-minute beacon.
        SaveWaiting(); WireWaitingTab(); KeepPulsing();
        RefreshReminderCount();                   // the rail's ⏰ count follows the waiting list down
        ApplyReminderData();                      // …and the OPEN Reminders panel drops the row with it — the same truth as the bell state
        if (_waitRows is not null)
        {
            // The card closes when the last row leaves; otherwise it is refilled without that row.
            if (_waiting.Count == 0) _waitCard?.Close(); else FillWaitingCard();
        }
    }

    /// <summary>Stop this waiting block's ringing FOREVER: every pending reminder retired (including a repeating
    /// one's next-in-time row, so nothing resurfaces at all) and it leaves waiting. Soft close: the row turns into
    /// "deleted" + an ↶ Undo for a few seconds before leaving — the block itself lives in your memory, untouched.</summary>
    void ConfirmWaitingDelete(long id, WrapPanel buttons)
    {
        Button Big(Button x) { x.FontSize = 14; x.Padding = new Thickness(16, 7, 16, 7); x.Margin = new Thickness(0, 0, 8, 0); return x; }
        // The current buttons are kept so "Keep it" can put back exactly the same controls, with
        // their handlers.
        var saved = buttons.Children.Cast<UIElement>().ToList();
        buttons.Children.Clear();
        buttons.Children.Add(new TextBlock { Text = "Delete this reminder forever — every future time too?", FontSize = 14.5, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#FFB4AC"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 14, 0) });
        buttons.Children.Add(Big(WaitBtn("🗑 Yes, delete it", "#D9483B", "#FFFFFF", () => DeleteWaitingForever(id, buttons))));
        buttons.Children.Add(Big(WaitBtn("Keep it", "#1E2A3D", "#C9D6EA", () => { buttons.Children.Clear(); foreach (var c in saved) buttons.Children.Add(c); })));
    }

    void DeleteWaitingForever(long id, WrapPanel buttons)
    {
        try
        {
            var b = _store.GetBlock(id);
            // The pending rows are captured before retiring. Undo needs their ids and due times to
            // restore them.
            var rems = _store.GetPendingReminders().Where(r => r.BlockId == id).ToList();   // before anything retires them
            // If the block is not on the list, the default tuple's Since is DateTime.MinValue.
            // Undo then swaps it for the current time, via the year check.
            var fired = _waiting.FirstOrDefault(w => w.Id == id).Since;                     // when it came off the clock — the Undo puts back the exact clock
            // With no block found, only its reminders are retired by id.
            if (b is not null) RetireReminder(b);     // delete, not dismiss: the once/never follow-up lane work doesn't come either
            else _store.CancelRemindersFor(id);
            Log.Write($"[waiting] 🗑 deleted for good — \"{Trunc(b?.Title ?? id.ToString(), 40)}\" ({rems.Count} pending)");

            _waiting.RemoveAll(w => w.Id == id);
            SaveWaiting(); WireWaitingTab(); KeepPulsing();
            RefreshReminderCount(); ApplyReminderData();
            if (_waitRows is not null)
            {
                if (_waiting.Count == 0) _waitCard?.Close(); else FillWaitingCard();
            }

            // The soft close: in the dock it's one RECT of the stack keeping its place (the other windows
            // never move — the fixed pose); on the desk it's the little window shaking awake as before.
            var win = _waitBig;
            var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            // The window captured at delete time is closed after six seconds unless Undo stops the
            // timer first.
            closeTimer.Tick += (_, _) => { closeTimer.Stop(); SlamClose(win); };
            buttons.Children.Clear();
            buttons.Children.Add(new TextBlock { Text = "🗑  Deleted — it won't come around again. The block itself is still in your memory.",
                FontSize = 14.5, Foreground = Ui.Brush("#C9D6EA"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 14, 0) });
            var undo = WaitBtn("↶ Undo", "#F5A524", "#1A1206", () =>
            {
                closeTimer.Stop();
                // Each captured reminder is restored with the due time it had before deletion.
                foreach (var r in rems) _store.SnoozeReminder(r.Id, r.DueUtc);   // ringing forever came off; the schedule it carried is still there
                // Undo puts the row back only if it is missing, so pressing it twice cannot add a
                // duplicate. It goes at the top, like a fresh arrival.
                if (!_waiting.Any(w => w.Id == id)) _waiting.Insert(0, (id, fired.Year < 2000 ? DateTime.UtcNow : fired));
                SaveWaiting(); WireWaitingTab(); KeepPulsing(); RefreshReminderCount(); ApplyReminderData();
                if (_waitCard is null) ShowWaitingCard();
                else { FillWaitingCard(); if (win is not null && win.IsVisible) ClockCard.WakeUp(win); }
            });
            undo.FontSize = 14; undo.Padding = new Thickness(16, 7, 16, 7);
            buttons.Children.Add(undo);
            closeTimer.Start();
        }
        catch (Exception ex) { Log.Write("[waiting] delete: " + ex.Message); }
    }

    /// <summary>Fill/refresh the big clock's window with the block's screenshot (click it for the whole picture — a 1× window
    /// at the screen's own crispness — it opens bigger first and adds [−][%][+], which shrinks it back for a glance
    /// before the next click; Ctrl+wheel resizes too; drag the picture to move around; click an open modal elsewhere to put it away).</summary>
    void LoadWaitingBigBody(Block b, TextBlock loading, Grid stage, int widthPx, double monScale)
    {
        var shot = !string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath) ? b.ScreenshotPath : null;
        var target = b.Target;
        var thumbOnly = shot is not null && Path.GetFileName(shot).StartsWith("thumb_", StringComparison.OrdinalIgnoreCase);
        // A PDF page is used when there is no screenshot or the screenshot is only a "thumb_"
        // file, and the target is an existing .pdf.
        var pdf = (shot is null || thumbOnly) && !string.IsNullOrEmpty(target) && target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(target);
        // An image target is shown directly only when there is no screenshot and no PDF. The order
        // of preference is screenshot, then PDF page, then the linked image.
        var image = shot is null && !pdf && IsImagePath(target) && File.Exists(target);
        var want = _waitBigId;
        _waitBigPicZoomTo = null;               // not a picture yet this fill
        // With nothing to show, the method leaves before building the stage. No scroller or zoom
        // shelf is added for that block.
        if (shot is null && !pdf && !image) { loading.Text = "No saved picture, but the link's still here — click it to open in a window you can flip through."; return; }

        var img = new Image { Stretch = Stretch.Uniform, Opacity = 0,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = img, Focusable = false, Background = Brushes.Transparent };
        var pct = WaitBtn($"{PicZoom * 100:0}%", "#00121A28", "#C9D6EA", () => { });     // caption-sized — same weight as its +/- and the lane arrows so they don't jump when the modal appears
        pct.ToolTip = "Picture zoom — click for 100%";
        pct.Margin = new Thickness(0);            // dead-centre between − and + — the −/%/+ stay one unit
        pct.Padding = new Thickness(4, 3, 4, 3);
        pct.MinWidth = 46;
        pct.FontWeight = FontWeights.SemiBold;
        bool isPage = false, busy = false, maxed = false, soft = false;   // soft = saved thumbnail shown: quality arrives in the background
        int have = 0;                               // the pixel width the shown bitmap was rendered at — never swap to ≤ this (no downgrade)
        string? file = shot ?? (pdf ? null : target);
        Border? pills = null;                       // the − % + shelf, built below

        void ApplyWidth()
        {
            if (scroller.ActualWidth < 160) return;
            var czoom = Math.Max(1, PicZoom);
            double laneH = Math.Max(240, _waitCard?.ActualHeight > 1 ? _waitCard!.ActualHeight
                : _waitScroll is not null && _waitScroll.ActualHeight > 1 ? _waitScroll.ActualHeight / RemZoom - 40 : scroller.ActualHeight);
            if (isPage)
            {
                img.Width = scroller.ActualWidth;
                // 1.2941 is 297/210, the height-to-width ratio of an A4 page. The height is still
                // capped at the lane's height.
                img.Height = Math.Min(laneH, scroller.ActualWidth * 1.2941);   // A4 portrait aspect (297/210)
                img.Opacity = 1; loading.Text = "";
                pct.Content = $"{Math.Min(czoom, maxed ? 2 : 1) * 100:0}%";
                ShowPills();
                return;
            }
            // Fit is the scroller's width in device pixels, never more than the source's width and
            // never below 1. Example: a 700-unit scroller at 1.5 scale gives 1050 px; with a 1920
            // px source, fit is 1050.
            var fit = Math.Max(1, Math.Min(widthPx, (int)Math.Round(scroller.ActualWidth * monScale)));
            if (soft && fit <= have) return;      // still inside what's already on screen — the spinner can't appear (no flash on the fit-pass)
            bool bigger = czoom > 1;
            bool heavy = widthPx > 1400;          // a very sharp source (the scan settings take big captures): keep the big stepper out of 16:9's way
            int wide = bigger ? (int)Math.Min(widthPx, fit * czoom) : fit;
            double headH = _waitBig is not null ? _waitBig.ActualHeight - scroller.ActualHeight
                : _waitCard is not null ? _waitCard.ActualHeight - scroller.ActualHeight : 20;
            double rowH = Math.Max(160, Math.Min(laneH - Math.Min(100, wide / (16.0 / 9))
                - (bigger ? (heavy ? 66 : 56) : 24), scroller.ActualHeight - Math.Min(100, wide / (16.0 / 9))));
            // A tall header limits the row. The row is at most (headH − 102) ÷ 0.95, which keeps a
            // margin above and below the strip.
            if (headH > 40) rowH = Math.Min(rowH, (headH - 102) / 0.95);    // real breathing room above AND below the strip
            scroller.MaxHeight = rowH + 2;                       // the stage is ONLY the picture: the − % + shelf takes its own space below
            ShowPills();
            int tw;
            if (!bigger)                                 // FIT (the default): render at the capture's own size — crisper than DPI-shrinking, and inside the window by construction (no shelf, no steppers jostling the picture)
            {
                double H = rowH, WL = scroller.ActualWidth;      // a single source of truth for the fit — the window is exactly this geometry
                // Fit width is capped so its 16:9 height stays within the row: tw = fit × min(1, H
                // ÷ (fit × 9/16)). Example: fit 1600 gives a natural height of 900; with H 600, tw
                // = 1600 × 600/900 ≈ 1067, and the height comes out at 600.
                tw = Math.Max(1, (int)Math.Round(fit * Math.Min(1.0, H / Math.Max(1, fit / (16.0 / 9)))));    // letterbox BEFORE upscaling past the source: tall frames (PDF thumbs) fill the height, wide crops never stretch
                double imgW = Math.Min(tw, WL);
                img.Width = imgW; img.Height = imgW * (9.0 / 16);     // = tw * 9/16 ≤ H by construction
                file ??= PageImageFor(target!, tw, thumb: false);
            }
            else
            {
                // Zoomed renders are at least 800 px and at least the fit width. Example: fit 900
                // at 125% gives max(900, max(800, 1125)) = 1125.
                tw = Math.Max(fit, Math.Max(800, (int)Math.Round(fit * czoom)));
                img.Width = Math.Min(tw, scroller.ActualWidth);           // the picture rides at layout size = its zoom — always inside the fitted window
                img.Height = Math.Min(tw / (16.0 / 9), rowH - 2);
                file = pdf && shot is null ? PageImageFor(target!, tw, thumb: false) : ShotImageFor(b, tw, thumb: false);   // bigger pixels exist: laptop PDFs are 1536px WIDE — the thumb at zoom ≤ 225% would blur them
            }
            // Renders only go up. Once a bitmap of width have is shown, asking for the same size
            // or smaller returns here, so a shrink or re-fit never swaps in a softer picture.
            if (tw <= have) return;              // never downgrade
            string showing = img.Source is BitmapImage cur && cur.UriSource is not null ? cur.UriSource.LocalPath : shot ?? "";
            // The file names are compared. The rendered file's name carries both the capture and
            // the width, so the same name means the same pixels and there is nothing to reload.
            if (string.Equals(Path.GetFileName(file), Path.GetFileName(showing), StringComparison.OrdinalIgnoreCase)) return;   // same capture AND size (PageImageFor caches by source): nothing to reload
            // busy lets only one background render run at a time. have is raised before the render
            // starts, so a second pass during the render sees the new width and stops at the check
            // above.
            if (busy) return; busy = true; have = tw;
            // The zoom is read when the render starts. If it differs when the render finishes,
            // Show runs ApplyWidth again so a +/− click made meanwhile is not lost.
            var czAtStart = PicZoom;             // a + / − click that lands while this renders in the background re-renders too
            Task.Run(() =>
            {
                try
                {
                    var bmp = Ui.ImageFromFile(file, tw);
                    bmp.Freeze();                        // render off-thread — frozen, ready
                    void Show()
                    {
                        img.Source = bmp; busy = false; loading.Text = ""; img.Opacity = 1; soft = false;
                        if (pdf && shot is null) { maxed = PicZoom > 1; pct.Content = $"{Math.Min(PicZoom, 1) * 100:0}%"; }
                        ShowPills();
                        // The re-fit runs only while the same block's clock is still open. want
                        // holds the id taken at fill time, so a render that finishes late cannot
                        // resize another block's picture.
                        if (Math.Abs(PicZoom - czAtStart) > 0.001 && _waitBig?.Tag as long? == want) ApplyWidth();
                    }
                    _ = Dispatcher.BeginInvoke(Show);
                    // PDFs: bump PAGE RENDER to a crisper step and swap in — the modal label ("⛶ 100%") never changed before, and in dark mode the render WAS the source
                    if (pdf && shot is null)
                    {
                        // The second PDF step is capped by ZoomStep(widthPx) and never smaller
                        // than tw. It is only rendered when it is strictly larger than what was
                        // just shown.
                        int tw2 = Math.Min(ZoomStep(widthPx), (int)Math.Max(tw, widthPx * czoom));
                        if (tw2 > tw)
                        {
                            var bmp2 = Ui.ImageFromFile(PageImageFor(target!, tw2, thumb: false), tw2);
                            bmp2.Freeze();
                            _ = Dispatcher.BeginInvoke(() =>
                            {
                                // A different block may have opened while this page rendered. Its
                                // picture must not be overwritten.
                                if (_waitBig?.Tag as long? != want) return;
                                img.Source = bmp2; soft = false; have = Math.Max(have, tw2);
                                // Once the page bitmap reaches PageMaxPx on either side, there is
                                // nothing sharper to step to. maxed is then set, and ShowPills
                                // hides the − % + shelf.
                                maxed = Math.Max(bmp2.PixelWidth, bmp2.PixelHeight) >= PageMaxPx;
                                pct.Content = $"{Math.Min(czoom, 1) * 100:0}%"; ShowPills();
                                if (czoom != czAtStart) ApplyWidth();
                                img.Opacity = 1;
                            });
                        }
                    }
                }
                catch (Exception ex) { _ = Dispatcher.BeginInvoke(() => { busy = false; loading.Text = $"Couldn't show the screenshot: {ex.Message}"; }); }
            });
        }

        void ShowPills()
        {
            // isPage is decided by the shown file's path containing "page_". ApplyWidth uses it to
            // take the fixed A4-shaped layout instead of the 16:9 fit.
            isPage = img.Source is BitmapImage bi && bi.UriSource is not null
                && bi.UriSource.LocalPath.IndexOf("page_", StringComparison.OrdinalIgnoreCase) >= 0;
            pills!.Visibility = maxed ? Visibility.Collapsed : Visibility.Visible;
        }
        // Zoom moves in quarter steps and is snapped to the nearest 0.25. It stays within 0.5–1.5,
        // so the minus button at 50% and the plus button at 150% do nothing more.
        var minus = WaitBtn("−", "#1E2A3D", "#C9D6EA", () => { SetPicZoom(Math.Max(0.5, Math.Round((PicZoom - 0.25) * 4) / 4)); ApplyWidth(); });
        minus.ToolTip = "Smaller picture";
        var plus = WaitBtn("+", "#1E2A3D", "#C9D6EA", () => { SetPicZoom(Math.Min(1.5, Math.Round((PicZoom + 0.25) * 4) / 4)); ApplyWidth(); });
        plus.ToolTip = "Bigger picture (or Ctrl + mouse wheel) — drag the picture to move around";
        foreach (var arrowZoom in new[] { minus, plus })
        {
            arrowZoom.FontSize = 14;
            arrowZoom.Padding = new Thickness(10, 1, 10, 3);    // title-proportioned type + the SAME 10px breathing room across from the lane
            arrowZoom.Margin = new Thickness(0);
        }
        // %: the same +/- window (shared half-width) luminous around it + matched position
        pct.MouseEnter += (_, _) => pct.Foreground = Ui.Brush("#FFD27A");
        pct.MouseLeave += (_, _) => pct.Foreground = Ui.Brush("#C9D6EA");
        pct.Click += (_, _) => { SetPicZoom(1); ApplyWidth(); };
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(minus); row.Children.Add(pct); row.Children.Add(plus);
        pills = new Border { CornerRadius = new CornerRadius(11), Padding = new Thickness(5, 4, 5, 4), Margin = new Thickness(0, 6, 24, 0),
            Background = Ui.Brush("#E6121A28"), BorderBrush = Ui.Brush("#2B3A52"), BorderThickness = new Thickness(1),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top, Child = row,
            Visibility = Visibility.Collapsed, LayoutTransform = _waitBigScale };
        stage.Children.Add(scroller); stage.Children.Add(pills);

        // Drag to move around when zoomed past the window
        Point? grab = null; double ox = 0, oy = 0;
        // Dragging starts only when the picture overflows the scroller by more than a pixel. At
        // fit size a click falls through and does not capture the mouse.
        img.MouseLeftButtonDown += (_, e) => { if (!(scroller.ScrollableWidth > 1 || scroller.ScrollableHeight > 1)) return; grab = e.GetPosition(scroller); ox = scroller.HorizontalOffset; oy = scroller.VerticalOffset; img.CaptureMouse(); };
        // The offset moves against the pointer, so the picture follows the hand: dragging 30 units
        // right scrolls 30 units left.
        img.MouseMove += (_, e) => { if (grab is not { } g) return; var q = e.GetPosition(scroller); scroller.ScrollToHorizontalOffset(ox - (q.X - g.X)); scroller.ScrollToVerticalOffset(oy - (q.Y - g.Y)); };
        img.MouseLeftButtonUp += (_, _) => { grab = null; img.ReleaseMouseCapture(); };
        // If capture is lost some other way (another window, a focus change), the drag ends so the
        // next mouse move doesn't jump the scroll.
        img.LostMouseCapture += (_, _) => grab = null;
        scroller.SizeChanged += (_, _) => ApplyWidth();     // a manual resize reflows; ApplyWidth no-ops unless the width actually changed

        // The first render for a bare PDF scales with the current zoom (at least 1×) and is
        // clamped to 800–3000 px. A screenshot starts at its own width, kept between 800 and
        // TabStripDwellMs.
        var first = pdf && shot is null ? (int)Math.Clamp(widthPx * Math.Max(1, PicZoom), 800, 3000)
            : Math.Max(800, Math.Min(TabStripDwellMs, widthPx));
        _ = Task.Run(async () =>
        {
            try
            {
                if (pdf) await DocPages.PersistThumbnailAsync(target!, TabStripDwellMs);   // the saved thumbnail's exact width — opening the waiting card paints at full size instead of upscaling the ~65px library thumb
                var bmp = Ui.ImageFromFile(file ?? PageImageFor(target!, first, thumb: false), first);
                bmp.Freeze();
                _ = Dispatcher.BeginInvoke(() =>
                {
                    // The block may have changed while the first load ran. The result is dropped
                    // if so.
                    if (_waitBig?.Tag as long? != want) return;        // a different block's clock is open now
                    // have is taken from the bitmap's real pixel width, not the width asked for.
                    // That way the no-downgrade check compares against what is actually on screen.
                    img.Source = bmp; busy = false; have = PdfBmp.WidthOf(bmp); loading.Text = ""; img.Opacity = 1;
                    isPage = pdf && shot is null;
                    pills!.Visibility = Visibility.Visible;
                    ApplyWidth();
                    // the thumb step is a fit shrink — let the pixels catch up so tall views (main-sys at 100%) stay sharp
                    if (pdf && shot is null && widthPx > 1800)
                    {
                        int czNow = Math.Min(ZoomStep(widthPx), (int)Math.Max(first, widthPx * Math.Max(1, PicZoom)));
                        if (czNow > first)
                            _ = Task.Run(() => { try { var b2 = Ui.ImageFromFile(PageImageFor(target!, czNow, thumb: false), czNow); b2.Freeze();
                                _ = Dispatcher.BeginInvoke(() => { if (_waitBig?.Tag as long? != want) return; img.Source = b2; soft = false; have = Math.Max(have, czNow); ApplyWidth(); }); } catch { } });
                    }
                    void Step(int czoom)
                    {
                        double czAtStart = PicZoom;
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                int tw = Math.Min(ZoomStep(widthPx), (int)Math.Max(widthPx, widthPx * czoom));
                                if (tw <= have) return;
                                var big = Ui.ImageFromFile(ShotImageFor(b, tw, thumb: false), tw); big.Freeze();
                                _ = Dispatcher.BeginInvoke(() =>
                                {
                                    if (_waitBig?.Tag as long? != want) return;
                                    img.Source = big; soft = false; have = Math.Max(have, tw);
                                    pct.Content = $"{czoom * 100:0}%";
                                    ShowPills();
                                    if (Math.Abs(PicZoom - czAtStart) > 0.001) ApplyWidth();   // the size on screen changed while this rendered
                                });
                            }
                            catch { }
                        });
                    }
                    // At 100% the saved thumbnail ends the story: the file being the window's OWN size is the LARGEST thing the program reads.
                    if (shot is null || !thumbOnly) { if (scroller.ActualWidth > 160 && scroller.ActualWidth * monScale < widthPx / 2.0) Step(2); return; }
                    Step(2);
                });
            }
            catch (Exception ex) { _ = Dispatcher.BeginInvoke(() => { loading.Text = $"Couldn't open the screenshot: {ex.Message}"; }); }
        });
    }

    void PulseWaiting()
    {
        // No beacon when the list is empty, the rail is slid out, or the card is already open.
        if (_waiting.Count == 0 || _slidOut || _waitCard is not null) return;
        ShowTabBeacon($"⏰  {_waiting.Count} waiting", true, 0);
    }
    /// <summary>Start/stop the every-5-minutes beacon as the waiting list grows and empties.</summary>
    void KeepPulsing()
    {
        // An empty list stops the timer but keeps it, so it can be restarted later without wiring
        // a second Tick handler.
        if (_waiting.Count == 0) { _waitPulse?.Stop(); return; }
        if (_waitPulse is null)
        {
            _waitPulse = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            _waitPulse.Tick += (_, _) => PulseWaiting();
        }
        // The timer is started only when idle, so re-calling this does not reset the five-minute
        // count.
        if (!_waitPulse.IsEnabled) _waitPulse.Start();
    }

    void LoadWaiting()
    {
        // The list is read from settings once per run. Later calls reuse the list in memory, which
        // saves keep current.
        if (_waitingLoaded) return;
        _waitingLoaded = true;
        try
        {
            // The stored form is "id:ticks" pairs joined by commas, with ticks as UTC. Malformed
            // parts and blocks that no longer exist are skipped.
            foreach (var part in (_store.GetSetting("rem:waiting") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split(':');
                if (kv.Length == 2 && long.TryParse(kv[0], out var bid) && long.TryParse(kv[1], out var ticks) && _store.GetBlock(bid) is not null)
                    _waiting.Add((bid, new DateTime(ticks, DateTimeKind.Utc)));
            }
        }
        catch (Exception ex) { Log.Write("[waiting] load: " + ex.Message); }
    }

    void SaveWaiting()
    {
        // Ids in _devWait that are no longer waiting are dropped first. The rest are then left out
        // of what gets stored.
        _devWait.RemoveWhere(d => _waiting.All(w => w.Id != d));   // only ever real rows sit out the API
        try { _store.SetSetting("rem:waiting", string.Join(",", _waiting.Where(w => !_devWait.Contains(w.Id)).Select(w => $"{w.Id}:{w.Since.Ticks}"))); }
        catch (Exception ex) { Log.Write("[waiting] save: " + ex.Message); }
    }

    /// <summary>Put a block on the shared waiting list (notice tonight / remind me / details) — no popup now: the ⏰ bell's window IS the timeout frame (shake/idle flips it into the big clock), and clicking that clock opens the list.</summary>
    void AddWaiting(Block b)
    {
        LoadWaiting();
        // The block is no longer in _devWait, so it is saved with the list from now on.
        _devWait.Remove(b.Id);                    // a block waits as a REAL row from here on — its keys behave
        // A duplicate is removed and re-added at the top with the current time, so each block
        // appears once.
        _waiting.RemoveAll(w => w.Id == b.Id);        // refresh its timestamp if it was already there
        _waiting.Insert(0, (b.Id, DateTime.UtcNow));
        SaveWaiting();
        Log.Write($"[waiting] ⏰ \"{Trunc(b.Title, 40)}\" waiting — {_waiting.Count} in all");
        RefreshWaiting();
        PulseWaiting();                           // first arrival gets the full beacon now
    }

    void RefreshWaiting()
    {
        LoadWaiting();
        WireWaitingTab();
        KeepPulsing();
        // A non-empty list brings the pull tab out of hiding, unless the rail is slid out.
        if (_waiting.Count > 0 && !_slidOut) { _tabTucked = false; ShowPullTab(null, true); }
        if (_waitCard is not null) FillWaitingCard();
    }

    /// <summary>The box where the tab: bell wired ONCE → <see cref="ShowWaitingCard"/> (the list
    /// appears + the rail steps aside as a unit); its count = waiting blocks, or an unclaimed 🔔 risen to the top.</summary>
    void WireWaitingTab()
    {
        if (_pullTab is null) return;
        // The click handler is attached once. Repeated calls only update the count.
        if (!_waitWired) { _pullTab.WaitingClicked += ShowWaitingCard; _waitWired = true; }
        // With nothing waiting, the tab shows _devOrb instead of zero.
        _pullTab.SetWaiting(_waiting.Count > 0 ? _waiting.Count : _devOrb);
    }

    /// <summary>The writing size of the waiting card, read once from the settings (100–250%).</summary>
    double RemZoom
    {
        get
        {
            // A negative _remZoom means not read yet. An unreadable setting falls back to the
            // default; a stored value is clamped to 1 through RemZoomMax.
            if (_remZoom < 0)
                _remZoom = double.TryParse(_store.GetSetting("rem:zoom"), NumberStyles.Float, CultureInfo.InvariantCulture, out var z) ? Math.Clamp(z, 1, RemZoomMax) : RemZoomDefault;
            return _remZoom;
        }
    }

    /// <summary>Set the writing size in steps, store it, update every % label and re-fit the card and the big clock.</summary>
    void SetRemZoom(double z)
    {
        // The value is snapped to the nearest RemZoomStep, rounded to two places against floating
        // error, then clamped. Example: with a 0.1 step, 1.37 becomes 1.4.
        z = Math.Clamp(Math.Round(Math.Round(z / RemZoomStep) * RemZoomStep, 2), 1, RemZoomMax);
        // A click that doesn't change the size stops here, so nothing is re-saved or re-fitted.
        if (Math.Abs(z - RemZoom) < 0.001) return;
        _remZoom = z;
        _remScale.ScaleX = _remScale.ScaleY = z;
        try { _store.SetSetting("rem:zoom", z.ToString(CultureInfo.InvariantCulture)); } catch { }
        foreach (var l in _remZoomLabels) l.Content = $"{z * 100:0}%";
        FitWaitingCard();
        // The on-screen check waits until layout at the new scale has run; measuring earlier would
        // give the old size.
        Dispatcher.BeginInvoke(() => { KeepWaitingCardOnScreen(); _waitBigPlace?.Invoke(); }, DispatcherPriority.Loaded);
        Log.Write($"[waiting] writing size {z * 100:0}%");
    }

    // ── the waiting card ────────────────────────────────────────────
    // The DOCKED PAGE: width exactly the stack's width, the whole stack resting against the rail.
    // The rail's own "Waiting" line opens it, its chevron closes it — same both ways, travelling
    // as one (rail doesn't move; the page's right edge glides flush against it).
    // The card's own size: a readable REASONING column on the left (scrolling inside, at about a 76%
    // screen height) and a FLIP CLOCK — screenshot over answer over the block's words — on the right,
    // matched top and bottom. A glance list, not a task manager: open one to act on it.
    /// <summary>The A− / A+ pair: writing size 100–250%, STORED (see <see cref="SetRemZoom"/>). The % between is the SAME luminous
    /// pill as the flip clock's: centred, caption-sized — same weight as its +/- so they don't jump; click it for the usual size.</summary>
    FrameworkElement RemZoomPills(out Button label)   // the flip clock's three: − / % / + as ONE running stepper, right above the reasoning
    {
        var more = WaitBtn("A−", "#1E2A3D", "#C9D6EA", () => SetRemZoom(RemZoom - RemZoomStep));
        more.ToolTip = "Smaller writing";
        more.Margin = new Thickness(0);
        var bigger = WaitBtn("A+", "#1E2A3D", "#C9D6EA", () => SetRemZoom(RemZoom + RemZoomStep));
        bigger.ToolTip = "Bigger writing (or Ctrl + mouse wheel)";
        bigger.Margin = new Thickness(0);
        var pct = WaitBtn($"{RemZoom * 100:0}%", "#00121A28", "#8FA3BF", () => SetRemZoom(RemZoomDefault));
        pct.ToolTip = "Writing size — click for the usual 150%";
        pct.Margin = new Thickness(0);            // same low-intercept type AND same % pill as the big clock
        pct.Padding = new Thickness(4, 4, 4, 4);
        pct.MinWidth = RailLineChipH;
        pct.FontWeight = FontWeights.SemiBold;
        pct.MouseEnter += (_, _) => pct.Foreground = Ui.Brush("#FFD27A");
        pct.MouseLeave += (_, _) => pct.Foreground = Ui.Brush("#8FA3BF");
        _remZoomLabels.Add(pct);
        label = pct;
        return new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { more, pct, bigger } };
    }

    /// <summary>The card window's height to its screen, and the reasoning area's to the rest — ~13 lines
    /// at a comfortable reading size, then it scrolls. Called on open and on screen change.</summary>
    void FitWaitingCard((int X, int Y)? near = null)
    {
        if (_waitScroll is null) return;     // the stack — the card — is gone, or the card's being built itself (never called without a window)
        try
        {
            var h = _waitCard is not null ? new System.Windows.Interop.WindowInteropHelper(_waitCard).Handle : IntPtr.Zero;
            var r = h == IntPtr.Zero ? System.Drawing.Rectangle.Empty : Interop.GetWindowRectPx(h);
            // Once the card has a window, the monitor is found from its top-left corner plus 16
            // px. Before that, the given point or the cursor is used.
            var (cx, cy) = r.IsEmpty ? (near ?? Interop.CursorPos()) : (r.Left + 16, r.Top + 16);
            var b = Interop.MonitorBoundsAt(cx, cy, true);
            double sc = Interop.MonitorScaleAt(cx, cy);
            // The monitor's height is turned into device-independent units, then 24 for the top
            // strip, 31 for the grip and 16 of air are taken off.
            double avail = b.Height / sc - 24 - 31 - 16;   // top strip + resize-grip + air
            // The reasoning area's height is divided by the writing size and kept within 140–420.
            // A larger zoom shows fewer lines before it scrolls.
            _waitScroll.MaxHeight = Math.Max(140, Math.Min(420, avail / RemZoom - 40));   // ~13 lines on a display this tall — a COMPROMISE, not a target: drag the resize grip and the card stretches, the reasoning road keeps its own room (RouteChild fills the window)
        }
        catch { }                  // partially-built card: MaxHeight stays as it was
    }

    /// <summary>On a smaller monitor (or after a zoom), shift the whole card + flip clock up/left if
    /// a window edge has run off the visible part of its UNCLIPPED display — the clock's top bar or corners would otherwise be the off-screen parts.
    /// The stack never GROWS past the screen — the flip clock shrinks to its margin first
    /// (Auto, fits at 33.3%) and the card ends up whole. On a screen where the clock can't fit whole at
    /// 33.3%, the clock's top ends up where the screen's top is — the top bar is the part of every page people
    /// actually read the time off (the content skews from the top). RIGHT and BOTTOM overhangs don't move the window:
    /// both pages are STACKS — each window's ✕ rides its OWN top corner (see <see cref="AnchorToTopCorner"/>) and the
    /// moved page stays adjacent to the fixed one — so a move there would only open the very gap the stack
    /// keeps shut (a screen that WIDE-and-FLAT can't be helped: 97%+ zoom, or the smaller writing size, brings the card whole).</summary>
    void KeepWaitingCardOnScreen()
    {
        if (_waitCard is null) return;
        try
        {
            var h = new System.Windows.Interop.WindowInteropHelper(_waitCard).Handle;
            if (h == IntPtr.Zero) return;   // near a display mode switch the HANDLE outlives its frame for a moment: a fill can still reach here — one tick waited (GetWindowRectPx has sliced through it since day one)
            var r = Interop.GetWindowRectPx(h);
            if (r.IsEmpty) return;
            var b = Interop.MonitorBoundsAt(r.Left + 16, r.Top + 16, true);
            double sc = Interop.MonitorScaleAt(r.Left + 16, r.Top + 16);
            // The card moves up only by as much as it overhangs the bottom, and never above the
            // screen's top edge.
            if (r.Bottom > b.Bottom && r.Top > b.Top)      // off the bottom, with sky above to spare
                _waitCard.Top -= Math.Min(r.Bottom - b.Bottom, r.Top - b.Top) / sc;
            // Left is handled the same way: it shifts only by the overhang, and never past the
            // screen's left edge. Pixels are divided by the scale because Top and Left are in
            // device-independent units.
            if (r.Right > b.Right && r.Left > b.Left)
                _waitCard.Left -= Math.Min(r.Right - b.Right, r.Left - b.Left) / sc;
        }
        catch { }
    }
}
