using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall
{
    public partial class MainWindow : Window
    {
        private async void ProManage_Click(object sender, RoutedEventArgs e)
        {
            // Stripe's own subscription page for email, cards and invoices.
            // The button disables while it works instead of stacking a second
            // request on a slow click (doc/PROADMIN.md §12).
            var key = _store.GetSetting("pro:key") ?? "";
            if (!Pro.IsSubscriptionKey(key)) return;

            // The button is disabled so a slow answer can't start a second request. The finally
            // turns it back on for every path, including the success return.
            ProManageBtn.IsEnabled = false;
            ProStatus.Text = "Opening your subscription page…";
            try
            {
                var (url, error) = await Pro.ManageUrlAsync(Pro.LicenceBase(_store), key);
                if (url != null)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                    Log.Write("[pro-sub] Manage → Stripe's subscription page opened in the browser");
                    ProStatus.Text = "Your subscription page is open in the browser. Whatever you change there shows here the next time Settings opens.";
                    return;
                }
                Log.Write("[pro-sub] Manage: " + error);
                // Only the error path turns the status red; the success text keeps the current
                // colour.
                ProStatus.Text = error ?? "Couldn't open your subscription page.";
                ProStatus.Foreground = Ui.Brush("#C0453F");
            }
            finally
            {
                ProManageBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// <c>--dev:prosub &lt;key&gt; [url]</c> — the subscription rule in plain
        /// sight, so the offline grace (doc/PROADMIN.md §4) is checkable without
        /// an afternoon: a run over every state and time, the rule it had to obey,
        /// and — when a key is given — the server's own answer with the rule
        /// applied to it. Read-only; it changes nothing.
        /// </summary>
        private void DevProSub(string args)
        {
            // Arguments are space-separated: the key first, then an optional base URL. Both may be
            // missing, and then the key is empty.
            var parts = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var key = parts.ElementAtOrDefault(0) ?? "";
            // A trailing slash is trimmed so the printed base URL has the same form whether it
            // came from the arguments or the settings.
            var baseUrl = (parts.ElementAtOrDefault(1) ?? Pro.LicenceBase(_store)).TrimEnd('/');

            var now = DateTime.UtcNow;
            // Each line goes to the log and to the status bar.
            void dfw(string line) { Log.Write("[dev] prosub " + line); Status.Text = line; }
            // The checksum is only reported as ok when the key both formats to something and
            // normalises to 15 characters.
            dfw($"key {Pro.Format(key)} · checksum ok={Pro.Format(key).Length > 0 && Pro.Normalize(key).Length == 15} · subscription key={Pro.IsSubscriptionKey(key)}");

            // What the card would say and whether Pro is on, for a full year,
            // every state, and two ages of cached answer.
            var cases = new (string Label, Pro.SubState? State, bool WantPro)[]
            {
                ("active, paid through next month",                        new Pro.SubState("active",   now.AddDays(30), "month", false, now), true),
                ("active, last known paid-through 29 days ago (offline)",  new Pro.SubState("active",   now.AddDays(-29), "month", false, now), true),
                ("active, last known paid-through 31 days ago (offline)",  new Pro.SubState("active",   now.AddDays(-31), "month", false, now), false),
                ("cancelled, runs out next week",                          new Pro.SubState("active",   now.AddDays(7),  "year", true,  now), true),
                ("cancelled, ran out 2 days ago, not seen since (offline)",new Pro.SubState("active",   now.AddDays(-2), "year", true,  now), false),
                ("past due, paid through 3 days ago",                      new Pro.SubState("past_due", now.AddDays(-3), "month", false, now), true),
                ("past due, paid through 8 days ago",                      new Pro.SubState("past_due", now.AddDays(-8), "month", false, now), false),
                ("ended",                                                   new Pro.SubState("ended",    now.AddDays(-1), "month", false, now), false),
                ("unknown to zalvemex.app",                                 new Pro.SubState("unknown",  null,            null,    false, now), false),
                ("pending, activated today offline",                        new Pro.SubState("pending",  now,             null,    false, null), true),
                ("pending, activated 31 days ago, never confirmed",         new Pro.SubState("pending",  now.AddDays(-31),null,    false, null), false),
            };
            // Each case is counted as failed when SubCurrent's answer differs from WantPro. The
            // summary line reports how many matched.
            var failed = 0;
            foreach (var (label, s, wantPro) in cases)
            {
                var pro = Pro.SubCurrent(s, now);
                if (pro != wantPro) failed++;
                dfw($"{(pro == wantPro ? "✓" : "✗")} {label} → Pro {(pro ? "on" : "off")} · \"{Pro.SubLine(s, now)}\"");
            }
            dfw($"rules: {cases.Length - failed}/{cases.Length} as intended");

            // A key that does not format gives only the offline table and never makes a server
            // request.
            if (Pro.Format(key).Length == 0) return;
            // The server request runs off the UI thread. Its result is written back through the
            // Dispatcher, since dfw is a UI call.
            _ = Task.Run(async () =>
            {
                var s = await Pro.AskAsync(baseUrl, key, true);
                // "Now" is read again here rather than reusing the earlier value, because the
                // answer can arrive some time later.
                Dispatcher.BeginInvoke(() =>
                    dfw(s == null
                        ? $"{baseUrl}: no answer"
                        : $"{baseUrl} says {s.State}{(s.Ending ? " (cancelled)" : "")} · paid through {s.PaidThrough:yyyy-MM-dd} · {s.Plan} → Pro {(Pro.SubCurrent(s, DateTime.UtcNow) ? "on" : "off")} · card: \"{Pro.SubLine(s, DateTime.UtcNow)}\""));
            });
        }

        /// <summary>
        /// <c>--dev:procard &lt;active|ending|pastdue|ended|off&gt;</c> — render
        /// the Subscription card as the user would see it in each state, on a
        /// faked answer, so the pending / grace wording can be eyeballed without
        /// waiting out a payment (doc/PROADMIN.md §8). Writes data\procard.png;
        /// changes nothing the user keeps.
        /// </summary>
        private void DevProCard(string state)
        {
            try
            {
                var now = DateTime.UtcNow;
                // _proPreview is set only for the one RefreshProCard call, so the card shows the
                // faked state. Any other state string sets it to null, which gives the card with
                // no preview.
                _proPreview = state switch
                {
                    "active"  => ("LORE-SPREV-EW000-00000", new Pro.SubState("active",   now.AddDays(30), "year",  false, now)),
                    "ending"  => ("LORE-SPREV-EW000-00000", new Pro.SubState("active",   now.AddDays(12), "month", true,  now)),
                    "pastdue" => ("LORE-SPREV-EW000-00000", new Pro.SubState("past_due", now.AddDays(-2), "month", false, now)),
                    "ended"   => ("LORE-SPREV-EW000-00000", new Pro.SubState("ended",    now.AddDays(-1), "month", false, now)),
                    _         => null, // off
                };
                RefreshProCard();
                // Cleared right after the refresh, so no other refresh picks up the fake. The
                // outer finally clears it again for the error path.
                _proPreview = null;

                var parent = SetCardPro.Parent as Panel;
                if (parent == null) { Log.Write("dev:procard: the card has no panel parent"); return; }
                // The index and visibility are saved so the card can go back into the same slot of
                // its panel with the same visibility.
                var index = parent.Children.IndexOf(SetCardPro);
                var vis = SetCardPro.Visibility;

                // Render the real card onto its own borderless, off-screen window.
                var frame = new Border
                {
                    Background = FindResource("Bg") as Brush,
                    Padding = new Thickness(14),
                    Width = 430,
                };
                var host = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Left = -20000, Top = -20000,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    Content = frame,
                };
                try
                {
                    // A WPF element can have only one logical parent, so the card leaves its panel
                    // before going into the off-screen frame.
                    parent.Children.RemoveAt(index);
                    SetCardPro.Visibility = Visibility.Visible;
                    frame.Child = SetCardPro;
                    // The host must be shown, at -20000,-20000 so it is off-screen, so that layout
                    // runs and the card has real sizes before it is rendered.
                    host.Show();
                    const double zoom = 1.5;
                    frame.UpdateLayout();
                    // Renders at 1.5× DPI (144). Example: a 430 × 300 frame becomes a 645 × 450
                    // bitmap.
                    var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        (int)Math.Ceiling(frame.ActualWidth * zoom), (int)Math.Ceiling(frame.ActualHeight * zoom),
                        96 * zoom, 96 * zoom, System.Windows.Media.PixelFormats.Pbgra32);
                    bmp.Render(frame);
                    var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                    var path = System.IO.Path.Combine(_store.DataDir, "procard.png");
                    using (var fs = System.IO.File.Create(path)) enc.Save(fs);
                    Log.Write($"[dev] procard {state} → {path} ({frame.ActualWidth:0}x{frame.ActualHeight:0}) · \"{ProStatus.Text}\"");
                }
                finally
                {
                    // The card is detached from the frame before it goes back, or the Insert below
                    // would fail because the card would still have a parent.
                    frame.Child = null;
                    host.Close();
                    SetCardPro.Visibility = vis;
                    // The index is clamped to Count in case the panel's children changed while the
                    // card was away.
                    if (!parent.Children.Contains(SetCardPro))
                        parent.Children.Insert(Math.Min(index, parent.Children.Count), SetCardPro);
                }
            }
            catch (Exception ex) { Log.Write("dev:procard: " + ex.Message); }
            finally
            {
                // The Account card goes back to what it actually knows — this is
                // only ever asking.
                _proPreview = null;
                RefreshProCard();
            }
        }

        // ---------- ⏰ Reminder quick-buttons ----------

        private void QuickRemind_Click(object sender, RoutedEventArgs e)
        {
            // Must come before any early exit, or the card's handler could still see the click.
            e.Handled = true; // don't let the card’s double-click open-entry handler fire
            if (sender is FrameworkElement fe && fe.Tag is BlockVM vm)
                ShowQuickRemindFan(fe, vm);
        }

        /// <summary>
        /// Fan of preset buttons + custom slot anchored above the clicked
        /// image card. Each pill sets a reminder for that block in one
        /// click, no fuss. Custom slot opens the full ReminderDialog
        /// for the edge-case times the presets don't cover.
        /// </summary>
        private void ShowQuickRemindFan(UIElement anchor, BlockVM vm)
        {
            try
            {
                // Only one fan may be open; an earlier one is closed and dropped first so two
                // popups never stack.
                if (_quickRemindPop != null) { _quickRemindPop.IsOpen = false; _quickRemindPop = null; }
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                Border Pill(string emoji, string label, Func<DateTime>? dueFn, bool custom)
                {
                    var inner = new StackPanel { Orientation = Orientation.Vertical,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                    inner.Children.Add(new TextBlock { Text = emoji, FontSize = 26, FontFamily = Ui.EmojiFont, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                    inner.Children.Add(new TextBlock { Text = label, FontSize = 12, TextAlignment = TextAlignment.Center,
                        Width = 90, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                    var pill = new Border
                    {
                        Width = 110, Height = 96, Margin = new Thickness(3),
                        CornerRadius = new CornerRadius(12),
                        Background = (custom ? Ui.Brush("#F6F1E0") : Ui.Brush("#EEF5FF")),
                        BorderBrush = Ui.Brush("#BFD4EF"), BorderThickness = new Thickness(0.6),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Child = inner,
                    };
                    pill.MouseLeftButtonUp += (_, _) =>
                    {
                        // Closes the fan before acting, so the dialog opened by the custom slot
                        // does not appear under a lingering popup.
                        if (_quickRemindPop != null) _quickRemindPop.IsOpen = false;
                        if (custom)
                        {
                            // Open the full dialog, pre-pointed at the right block.
                            OpenReminderDialogFor(vm);
                        }
                        else
                        {
                            // Presets return local time, and SetQuickReminder converts it to UTC.
                            // The two-hour fallback only applies when a pill has no function,
                            // which none of the non-custom pills here lacks.
                            var due = dueFn?.Invoke() ?? DateTime.Now.AddHours(2);
                            SetQuickReminder(vm, due);
                        }
                    };
                    return pill;
                }
                row.Children.Add(Pill("🌙", "Tonight",      QuickRemindTonight, false));
                row.Children.Add(Pill("☀", "Tomorrow AM",  QuickRemindTomorrowAm, false));
                row.Children.Add(Pill("🏖", "Weekend",       QuickRemindWeekend, false));
                row.Children.Add(Pill("📅", "Next week",     QuickRemindNextWeek, false));
                row.Children.Add(Pill("🕰", "Pick a time…",     null, true));

                // Popup above the clicked button — Placement=Top anchors the
                // popup's bottom edge above the target, so the fan doesn't paint
                // across the screenshot being reminded of. HorizontalOffset
                // compensates for the 5 pills stacking wide.
                var border = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Background = Ui.Brush("#FFFFFF"),
                    BorderBrush = Ui.Brush("#D8E2F0"),
                    BorderThickness = new Thickness(1.4),
                    Padding = new Thickness(6),
                    Child = row,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = System.Windows.Media.Colors.Black, BlurRadius = 18,
                        ShadowDepth = 3, Opacity = 0.22,
                    },
                    RenderTransformOrigin = new System.Windows.Point(0.5, 1.0),
                };
                // Starts squashed to 82% height, grows from the bottom edge (origin 0.5, 1.0)
                // toward 1.0, and BackEase overshoots a little, giving a pop-up look.
                var st = new System.Windows.Media.ScaleTransform(1, 0.82);
                border.RenderTransform = st;
                _quickRemindPop = new Popup
                {
                    Child = border,
                    PlacementTarget = anchor,
                    Placement = PlacementMode.Top,
                    StaysOpen = false,
                    AllowsTransparency = true,
                    HorizontalOffset = -60,
                    VerticalOffset = -4,
                };
                _quickRemindPop.IsOpen = true;
                st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0.82, 1.0, TimeSpan.FromMilliseconds(150))
                    { EasingFunction = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.35 } });
                border.BeginAnimation(UIElement.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
            }
            catch (Exception ex) { Log.Write("QuickRemind fan: " + ex.Message); }
        }

        private void SetQuickReminder(BlockVM vm, DateTime localDue)
        {
            try
            {
                // Setting a quick reminder replaces every reminder on the block, so a second tap
                // moves the time instead of adding another one.
                _store.CancelRemindersFor(vm.Source.Id);
                // The store is given UTC. The preset times are local, so this conversion must
                // happen exactly once, here.
                _store.AddReminder(vm.Source.Id, localDue.ToUniversalTime(),
                    ReminderMode.Subtle, vm.Source.Title, ReminderRepeat.Once, 0, 0L, 0);
                ApplyReminderData();
                RefreshReminderCount();
                Status.Text = $"⏰ Reminder set on \"{vm.DisplayName}\" — {localDue:ddd h:mm tt}.";
                Log.Write($"[quickremind] block {vm.Source.Id} → {localDue:yyyy-MM-dd HH:mm}");
            }
            catch (Exception ex) { Log.Write("QuickRemind set: " + ex.Message); }
        }

        private void OpenReminderDialogFor(BlockVM vm)
        {
            try
            {
                // Find the existing reminder (if any) to pre-fill the dialog.
                var existing = _store.GetPendingReminders()
                    .FirstOrDefault(r => r.BlockId == vm.Source.Id);
                var dlg = new Recall.ReminderDialog(1, existing)
                {
                    Owner = this,
                };
                if (dlg.ShowDialog() != true) return;
                if (dlg.RemoveRequested)
                { CancelReminderFor(vm); return; }

                // Existing reminders are cleared only after the dialog returns true and no remove
                // was asked for, so cancelling the dialog leaves them as they were.
                _store.CancelRemindersFor(vm.Source.Id);
                // A dialog with several times fills DueList; otherwise its single DueUtc is used,
                // so at least one reminder is always added.
                var dues = dlg.DueList.Count > 0 ? dlg.DueList : new List<DateTime> { dlg.DueUtc };
                foreach (var due in dues)
                    _store.AddReminder(vm.Source.Id, due,
                        dlg.Mode, vm.Source.Title, dlg.Repeat, dlg.EveryMinutes, 0L, dlg.Times);
                ApplyReminderData();
                RefreshReminderCount();
                Status.Text = $"⏰ Reminder set on \"{vm.DisplayName}\".";
            }
            catch (Exception ex) { Log.Write("QuickRemind dialog: " + ex.Message); }
        }

        // ---- Quick-reminder preset date arithmetic ----
        private static DateTime QuickRemindTonight()
        {
            var now = DateTime.Now;
            var tonight = now.Date.AddHours(19); // 7 pm local
            // Tonight is 7 pm today unless that is less than a minute away or already past, and
            // then it is two hours from now. Example: at 18:58 the 18:59 cut-off has not come, so
            // 19:00 is used; at 18:59:30 the result is 20:59:30.
            return now < tonight.AddMinutes(-1) ? tonight : now.AddHours(2);
        }
        private static DateTime QuickRemindTomorrowAm()
        {
            // Always 9 am on the next calendar day, even just after midnight, when 9 am today
            // would still be ahead.
            return DateTime.Now.Date.AddDays(1).AddHours(9);
        }
        private static DateTime QuickRemindWeekend()
        {
            // Next Saturday 10 am — or this Saturday if it's earlier today.
            var today = DateTime.Now.Date;
            // Days until the next Saturday, 0..6; the +7 keeps the left side non-negative before
            // the modulo. Example: Wednesday (3) gives (6 - 3 + 7) % 7 = 3, and Saturday itself
            // gives 0.
            var daysUntilSat = ((int)DayOfWeek.Saturday - (int)today.DayOfWeek + 7) % 7;
            var sat = today.AddDays(daysUntilSat).AddHours(10);
            // On a Saturday at or after 10 am the same-day slot has already passed, so the
            // reminder moves a week on. Before 10 am it stays on today.
            return sat > DateTime.Now ? sat : sat.AddDays(7);
        }
        private static DateTime QuickRemindNextWeek()
        {
            var today = DateTime.Now.Date;
            // Days until the next Monday, 0..6. Example: Friday (5) gives (1 - 5 + 7) % 7 = 3.
            var daysUntilMon = ((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7;
            // On a Monday "next week" means the Monday after, never today, so 0 becomes 7.
            if (daysUntilMon == 0) daysUntilMon = 7;
            return today.AddDays(daysUntilMon).AddHours(9);
        }

        // ---------- ⏰ Add reminder (create a note bearing a reminder) ----------

        /// <summary>
        /// The reminder half of capture: type a short message, pick a date, and
        /// save it as an ordinary note that carries the reminder, routed to the
        /// "⏰ Reminders" chain. Cancelling anywhere in the flow (type/send, date
        /// dialog) saves nothing.
        /// </summary>
        private async System.Threading.Tasks.Task CaptureReminderAsync()
        {
            _reminderSavedNoteId = 0;
            _reminderShotPath = null;
            // Yields once so the caller continues before the first modal text box opens.
            await Task.Yield();
            var prefill = "";
            // The date dialog and the text box form a little back-and-forth:
            // Back in the date dialog re-opens the text box with its words.
            while (true)
            {
                // `noTime` is the other exit: save what you've written with no date.
                var (typed, noTime) = AskReminderText(prefill);
                // Empty or whitespace-only text means the user backed out, and nothing is saved.
                if (string.IsNullOrWhiteSpace(typed))
                {
                    Status.Text = "⏰ No reminder made.";
                    return;
                }
                if (noTime)
                {
                    // No date picked: the note is still saved (you've already
                    // typed it) WITHOUT a due time — it just won't ring and no
                    // chip shows.
                    var bare = SaveIdeaNote(typed, "⏰");
                    // A zero or negative id means the note was not saved, so no screenshot is
                    // attached and no id is recorded.
                    if (bare <= 0) return;
                    AttachReminderShot(bare);
                    _reminderSavedNoteId = bare;
                    Status.Text = "⏰ Reminder note saved — no time set, it won't ring. Now pick its chain.";
                    Log.Write($"[reminder-capture] block {bare} \"{_store.GetBlock(bare)?.Title}\" — saved with no time");
                    return;
                }
                // Keeps the typed words, so Back from the date dialog reopens the text box with
                // them filled in.
                prefill = typed;

                // The when: the full reminder panel, picked before the chain.
                var dialog = new Recall.ReminderDialog(1, null) { Topmost = true };
                if (IsVisible) dialog.Owner = this;
                else { dialog.WindowStartupLocation = WindowStartupLocation.Manual; dialog.Loaded += (_, _) => CenterOnCursorMonitor(dialog); }
                dialog.AllowBackToNote();
                try { dialog.HeaderText.Text = "When should I remind you?"; } catch { }
                System.Drawing.Rectangle? timeCard = null;
                // The window rectangle is captured in Closing, while the dialog still has a
                // window, and only when ClipCard is set and Diag is on.
                dialog.Closing += (_, _) => { if (dialog.ClipCard) timeCard = _store.Diag ? Interop.GetWindowRectPx(dialog) : null; };
                var spanClipped = dialog.ShowDialog() == true;
                // Back is checked before the result, so returning to the text box never counts as
                // a cancel.
                if (dialog.BackRequested) continue; // Back to the words
                if (timeCard.HasValue) _lastClipScreenPx = timeCard; // the clip button works this dialog
                if (!spanClipped || dialog.RemoveRequested)
                {
                    Status.Text = "⏰ No reminder made — nothing was saved.";
                    return;
                }
                // The note is saved only after a date has been confirmed, so cancelling the date
                // dialog leaves nothing behind.
                var id = SaveIdeaNote(typed, "⏰");
                if (id <= 0) return;
                AttachReminderShot(id);
                _reminderSavedNoteId = id;
                var title = _store.GetBlock(id)?.Title ?? "⏰ Reminder";
                var dues = dialog.DueList.Count > 0
                    ? dialog.DueList : new List<DateTime> { dialog.DueUtc };
                foreach (var d in dues)
                    _store.AddReminder(id, d,
                        dialog.Mode, title, dialog.Repeat, dialog.EveryMinutes, 0L, dialog.Times);
                try { _routePreferChainId = _store.GetOrCreateChainByTitle("⏰ Reminders"); } catch { }
                RefreshReminderCount();
                ApplyReminderData(); // pick up the chip for recolour
                // dues[0] always exists because the DueUtc fallback is added when DueList is
                // empty.
                var firstLocal = dues[0].ToLocalTime();
                Status.Text = $"⏰ Reminder set — {firstLocal:ddd MMM d, h:mm tt}" +
                              (dues.Count > 1 ? $" (+{dues.Count - 1} more)" : "") +
                              ". Now pick its chain.";
                Log.Write($"[reminder-capture] block {id} \"{title}\" — {dues.Count} due time(s), {dialog.Repeat}, {dialog.Mode}");
                return;
            }
        }

        /// <summary>
        /// Put the pending reminder-note screenshot on the saved note's image, so a
        /// one-off reminder isn't imageless when it rings. No-op when there is no
        /// pending screenshot.
        /// </summary>
        private void AttachReminderShot(long blockId)
        {
            // The pending path is cleared only after an attempt to attach it, so a missing path
            // leaves state unchanged.
            if (string.IsNullOrEmpty(_reminderShotPath)) return;
            try
            {
                _store.UpdateScreenshotPath(blockId, _reminderShotPath);
                Reload(false);
            }
            catch (Exception ex) { Log.Write("reminder shot attach: " + ex.Message); }
            // The path is cleared even when attaching fails, so a later note never picks up this
            // screenshot.
            _reminderShotPath = null;
        }

        /// <summary>
        /// Pin a dialog to the middle of whichever monitor the mouse is on.
        /// Physical-pixel maths (design px scaled by that monitor's DPI).
        /// </summary>
        private static void CenterOnCursorMonitor(System.Windows.Window w)
        {
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                var (cx, cy) = Interop.CursorPos();
                var bounds = Interop.MonitorBoundsAt(cx, cy, true);
                // The window's own rectangle in physical pixels is used, so the centring maths
                // stays in one unit with the monitor bounds.
                var size = Interop.GetWindowRectPx(hwnd); // equals preferred DPs × this monitor's scale
                Interop.MoveWindowPx(hwnd, bounds.Left + (bounds.Width - size.Width) / 2,
                                           bounds.Top + (bounds.Height - size.Height) / 2);
            }
            catch { }
        }
    }
}
