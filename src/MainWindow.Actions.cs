/*
 * Builds the rounded chip buttons, runs the sent-mail filter popup and the Sent drawer, composes
 * email through the Outlook COM object or a mailto link, and handles the whole reminder lifecycle
 * for blocks. Reminders are written to _store by SetReminders_Click. CheckReminders polls for due
 * rows, marks each one done before it fires, raises a popup or a waiting entry, and schedules the
 * next repeat. ApplyReminderData is the shared refresh: it rebuilds the soonest-due map, repaints
 * every visible BlockVM and mirrors pending reminders onto a system chain. Snooze, GotItReminder,
 * RetireReminder and ReminderDone are the callbacks the reminder popup receives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Recall
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds a pill-shaped button showing a 9-pixel dot, made round by a corner radius of half
        /// its width, followed by bold 12-point text. The caller supplies the dot color, the label
        /// and the tooltip. No Click handler is attached here, so callers wire it themselves.
        /// </summary>
        private static Button ChipShell(string accentHex, string text, string tip)
        {
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            sp.Children.Add(new System.Windows.Controls.Border
            {
                Width = 9, Height = 9, CornerRadius = new CornerRadius(4.5),
                Background = Ui.Brush(accentHex), Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            sp.Children.Add(new TextBlock
            {
                Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#2C3A4E"), VerticalAlignment = VerticalAlignment.Center,
            });
            var b = new Button { Content = sp, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tip };
            b.Margin = new Thickness(0, 0, 7, 7);
            b.Padding = new Thickness(12, 6, 13, 6);
            b.Background = Ui.Brush("#EFF3F9");
            b.BorderBrush = Ui.Brush("#D3DCE8");
            b.BorderThickness = new Thickness(1.2);
            // The template is parsed from XAML on every call, so each chip gets its own
            // ControlTemplate. The Border named pb takes Background, BorderBrush, BorderThickness
            // and Padding from the button through TemplateBinding. The IsMouseOver trigger
            // overrides the fill and edge colors directly on pb, so the hover colors win over
            // whatever the button sets.
            b.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate TargetType='Button' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                "<Border x:Name='pb' CornerRadius='15' Background='{TemplateBinding Background}' " +
                "BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' " +
                "Padding='{TemplateBinding Padding}' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
                "<ContentPresenter VerticalAlignment='Center'/></Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='pb' Property='Background' Value='#E1EBF8'/>" +
                "<Setter TargetName='pb' Property='BorderBrush' Value='#9DBCE4'/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>");
            return b;
        }

        // Sent popup — type to filter the chip list live.
        private void SentFilter_TextChanged(object sender, TextChangedEventArgs e) => BuildSentPeople(SentFilter.Text.Trim());

        /// <summary>
        /// Escape closes the popup before any other key is tested. Every key other than Enter
        /// returns at once, so ordinary typing is left to TextChanged.
        /// </summary>
        private void SentFilter_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape) { SentPopup.IsOpen = false; return; }
            if (e.Key != System.Windows.Input.Key.Enter) return;
            // Enter opens the match when exactly one person fits the filter.
            string f = SentFilter.Text.Trim();
            // A blank filter matches nobody because of the f.Length check, so Enter on an empty
            // box opens nothing. Matching is a case-insensitive substring test on the address. A
            // filter that fits two addresses gives two matches, and Enter then does nothing.
            var matches = SentPeopleList().Where(p => f.Length > 0 && p.Address.Contains(f, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1) { SentPopup.IsOpen = false; OpenSentTo(matches[0].Address); }
        }

        // Sent drawer — everything in the email archive, newest first, each chain a
        // continuous blend of its own line color.
        private void ShowAllSent()
        {
            // ConfirmLeaveDraft can cancel the whole action while a draft is in progress; its out
            // value is discarded here.
            if (!ConfirmLeaveDraft(0, out _)) return;
            try
            {
                // Dedup by block identity: a block can sit in several archive chains, and an
                // all-chain render must show it once, stamped with its FIRST (oldest) home.
                var archives = _store.GetChainsOfKind(ChainKind.Mail);
                // home maps each block id to the archive chain that first listed it. TryAdd
                // returns false on every later sighting, so all holds each block once, in the
                // order the store returned the chains.
                var home = new Dictionary<long, Chain>();
                var all = new List<Block>();
                foreach (var ch in archives)
                    foreach (var b in _store.GetBlocks(ch.Id))
                        if (home.TryAdd(b.Id, ch)) all.Add(b);
                // With no archived blocks, the drawer is not opened; only the instruction strip
                // changes.
                if (all.Count == 0)
                {
                    ShowUpperInstructions("✉ Nothing sent yet — ", "tick blocks and press EMAIL.");
                    return;
                }
                // Newest first, one block per email — but each email keeps its home
                // chain's id and color, so the blend stays proportional to each chain.
                var ordered = all.GroupBy(b => home[b.Id].Id)
                    .OrderByDescending(g => g.Max(b => b.CreatedUtc))
                    .SelectMany(g => g.OrderByDescending(b => b.CreatedUtc)).ToList();
                // ordered groups the blocks by home chain, puts groups with the newest block
                // first, and sorts newest first inside each group. For example, chain A with
                // emails at 09:00 and 11:00 and chain B at 10:00 gives A11, A09, B10. The person
                // count is archives.Count, the number of mail chains the store returned.
                var vm = ChainVM.CategoryChain($"✉ Sent — {all.Count} email{(all.Count == 1 ? "" : "s")} to " +
                                               $"{archives.Count} {(archives.Count == 1 ? "person" : "people")}", "#B04A62", ordered);
                // Single-click opens the email, and the connecting line to the
                // next thread opens it too.
                foreach (var vmb in vm.Blocks)
                {
                    // Each card is stamped with its home chain's id, display title and accent. The
                    // card then reflects where the email lives rather than the category chain it
                    // is drawn in.
                    var hc = home[vmb.Source.Id];
                    vmb.HomeChainId = hc.Id;
                    vmb.HomeChainTitle = ChainDisplayName(hc.Title);
                    vmb.ChainAccent = ChainAccentFor(hc.Id);
                    vmb.SingleClickOpens = true;
                    vmb.LineOpensSecond = true;
                }
                // Runs only after every card carries its home chain id and accent.
                MarkChainRuns(vm);
                vm.IsSectionOpen = true;
                vm.SetBanner($"✉   {all.Count} EMAIL{(all.Count == 1 ? "" : "S")} SENT   ·   " +
                             $"{archives.Count} {(archives.Count == 1 ? "PERSON" : "PEOPLE")}");
                // Mixed cards: the bench filters offer nothing to Second.
                if (_secondPlaylistId > 0)
                {
                    // When a playlist was showing in Second, the bench filters are released and
                    // any audio-only rail filter is cleared. The topic bar is rebuilt only if that
                    // filter had been set.
                    ReleaseBenchFilters();
                    if (_railAudioOnly != null) { _railAudioOnly = null; BuildTopicBar(); }
                    _secondPlaylistId = 0;
                }
                // Both ids end at zero, so Second holds no chain or playlist of its own while the
                // drawer is shown.
                _secondChainId = 0;
                _secondPlaylistId = 0;
                RevealSecondStage(vm);
                ShowUpperInstructions("✉ Everything you've sent — ", "newest first, one colored line per person.");
            }
            catch (Exception ex) { Log.Write("sent drawer: " + ex.Message); }
        }

        // Outlook first (when present): a draft opens with the selection as plain text
        // AND the blocks' stored files attached. Fallback: mailto: with the same body
        // (no attachments possible there).
        private bool TrySystemMailCompose(string subject, string body, System.Collections.Generic.IReadOnlyList<string> attachments, string presetTo = null)
        {
            try
            {
                // GetTypeFromProgID returns null when the ProgID is not registered. That skips
                // straight to the mailto path without throwing.
                var t = Type.GetTypeFromProgID("Outlook.Application");
                if (t != null)
                {
                    // The late-bound dynamic calls go through COM. Any exception here is logged
                    // and falls through to the mailto attempt.
                    dynamic o = Activator.CreateInstance(t);
                    dynamic mail = o.CreateItem(0);            // olMailItem
                    if (presetTo != null) mail.To = presetTo;
                    mail.Subject = subject;
                    mail.Body = body;
                    // Paths that no longer exist are skipped quietly, so the draft still opens
                    // with the files that remain.
                    foreach (var f in attachments)
                        if (File.Exists(f)) mail.Attachments.Add(f);
                    // Display(false) shows the draft without blocking and sends nothing; the user
                    // sends it from the mail app.
                    mail.Display(false);
                    return true;
                }
            }
            catch (Exception ex) { Log.Write("Outlook COM compose failed: " + ex.Message); }
            try
            {
                // Every part is percent-encoded with EscapeDataString, so spaces, ampersands and
                // newlines in the subject or body cannot break the query. A null presetTo becomes
                // an empty recipient. When files were requested, the body gets a note counting
                // them, because the link cannot carry them.
                var link = "mailto:" + Uri.EscapeDataString(presetTo ?? "") + "?subject=" + Uri.EscapeDataString(subject)
                         + "&body=" + Uri.EscapeDataString(body +
                           (attachments.Count > 0 ? $"\n\n[{attachments.Count} attachment(s) not included — your default mail app can't accept them from outside. Switch ⚙ Settings → Email to \"Gmail (built-in send)\" to send files.]" : ""));
                // UseShellExecute hands the link to whatever app handles mailto. Returning true
                // means the launch succeeded, not that mail was sent.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true });
                if (attachments.Count > 0)
                    Status.Text = "⚠ Draft opened without the files — mailto can't carry attachments (see ⚙ Settings → Email).";
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("mailto compose failed: " + ex.Message);
                // Only when both paths fail does the user see a dialog and the caller get false.
                MessageBox.Show(this, "No working mail app found — switch ⚙ Settings → Email to \"Gmail (built-in send)\".", "Email", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Formats the selection as plain text with CRLF line ends. It writes a count header, then
        /// a bullet per block with its display name and app name. Links get their target on the
        /// next line. Up to 220 characters of OCR text follow; 300 characters, for example, become
        /// the first 220 plus an ellipsis.
        /// </summary>
        private static string BuildBlocksEmailBody(System.Collections.Generic.IReadOnlyList<BlockVM> sel)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("From ZalveMex — ").Append(sel.Count).Append(sel.Count == 1 ? " block:" : " blocks:").Append("\r\n\r\n");
            foreach (var vm in sel)
            {
                var b = vm.Source;
                sb.Append("• ").Append(vm.DisplayName).Append("   (").Append(b.AppName).Append(")\r\n");
                if (vm.IsLink && !string.IsNullOrWhiteSpace(b.Target)) sb.Append("  ").Append(b.Target).Append("\r\n");
                var ocr = (b.OcrText ?? "").Trim();
                // The two fixed placeholder strings count as no text, so such clips show only
                // their name line.
                if (ocr.Length > 0 && ocr != "pasted image" && ocr != "screen clip")
                    sb.Append("  ").Append(ocr.Length > 220 ? ocr[..220] + "…" : ocr).Append("\r\n");
                sb.Append("\r\n");
            }
            sb.Append("— sent from ZalveMex\r\n");
            return sb.ToString();
        }

        // Set (or remove) reminders on the ticked blocks.
        private void SetReminders_Click(object sender, RoutedEventArgs e)
        {
            // The selection spans every loaded chain, not just the active one.
            var sel = _chains.SelectMany(c => c.Blocks).Where(b => b.IsSelected).ToList();
            if (sel.Count == 0)
            { System.Windows.MessageBox.Show(this, "Nothing Selected — tick the blocks you want to remind on first.", "Nothing Selected",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
            // Only a single selected block prefills the dialog, with its first pending reminder;
            // with several blocks existing stays null.
            var existing = sel.Count == 1 ? _store.GetPendingReminders().FirstOrDefault(r => r.BlockId == sel[0].Source.Id) : null;
            var dlg = new ReminderDialog(sel.Count, existing) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // Removal goes block by block through CancelReminderFor, and each call can offer its
            // own undo.
            if (dlg.RemoveRequested)
            {
                foreach (var vm in sel) CancelReminderFor(vm);
                foreach (var vm in sel) vm.IsSelected = false;
                return;
            }

            int n = 0;
            // DueList is used when the dialog produced due times there; otherwise the single
            // DueUtc is used, so dues is never empty.
            var dues = dlg.DueList.Count > 0 ? dlg.DueList : new System.Collections.Generic.List<DateTime> { dlg.DueUtc };
            foreach (var vm in sel)
            {
                // Pending reminders on the block are cancelled first, so setting replaces rather
                // than adds. n counts rows written: 3 blocks with 2 dues each gives 6.
                _store.CancelRemindersFor(vm.Source.Id);
                foreach (var due in dues)
                {
                    // The chain-load argument is 0, so CheckReminders fires these without loading
                    // any chain.
                    _store.AddReminder(vm.Source.Id, due, dlg.Mode, vm.Source.Title, dlg.Repeat, dlg.EveryMinutes, 0, times: dlg.Times);
                    n++;
                }
            }
            foreach (var vm in sel) vm.IsSelected = false;
            RefreshReminderCount();
            ApplyReminderData();
            Status.Text = $"Set {n} reminder{(n == 1 ? "" : "s")} across {sel.Count} block{(sel.Count == 1 ? "" : "s")}"
                        + (dlg.Repeat == ReminderRepeat.Weekly ? " — every week." : ".");
        }

        private void CancelReminderFor(BlockVM vm)
        {
            // The pending ids are captured before cancelling because the undo reopens exactly
            // those rows. No undo is offered when there were none.
            var ids = _store.PendingReminderIds(vm.Source.Id);
            _store.CancelRemindersFor(vm.Source.Id);
            vm.SetReminderDue(null);
            RefreshReminderCount();
            Status.Text = "Cancelled the reminder on \"" + vm.DisplayName + "\".";
            if (ids.Count > 0)
                ShowUndoFor("⏰ Reminder cancelled", () => { _store.ReopenReminders(ids); RefreshReminderCount(); ApplyReminderData(); Status.Text = "⏰ Reminder back on \"" + vm.DisplayName + "\"."; });
        }

        // The soonest pending due per block.
        private System.Collections.Generic.Dictionary<long, DateTime> SoonestReminders()
        {
            var soonest = new System.Collections.Generic.Dictionary<long, DateTime>();
            // Keeps the first row seen for each block; with rows in due-ascending order, that row
            // is the soonest. A store error leaves the map empty instead of failing the caller.
            try { foreach (var r in _store.GetPendingReminders()) if (!soonest.ContainsKey(r.BlockId)) soonest[r.BlockId] = r.DueUtc; }
            catch { }
            return soonest;
        }

        private void PaintReminderDues(System.Collections.Generic.IEnumerable<BlockVM> vms,
            System.Collections.Generic.Dictionary<long, DateTime> soonest = null)
        {
            // A caller-supplied map lets one store read serve a paint pass over several sources.
            soonest ??= SoonestReminders();
            foreach (var vm in vms)
            {
                bool has = soonest.TryGetValue(vm.Source.Id, out var due);
                // A card is touched only when it has a pending reminder or currently shows one. A
                // card whose reminder is gone is cleared to null, and cards with neither are left
                // alone.
                if (has || vm.HasReminderDue) vm.SetReminderDue(has ? due : (DateTime?)null);
                // The Contains check keeps a card that appears in several sources from being
                // listed twice.
                if (has && !_reminderLive.Contains(vm)) _reminderLive.Add(vm);
            }
        }

        private void ApplyReminderData()
        {
            var soonest = new System.Collections.Generic.Dictionary<long, DateTime>();
            try { foreach (var r in _store.GetPendingReminders()) if (!soonest.ContainsKey(r.BlockId)) soonest[r.BlockId] = r.DueUtc; }
            catch { }
            // Emptied before repainting, so _reminderLive ends up holding only cards that still
            // have a pending reminder.
            _reminderLive.Clear();
            // Cards in the Second host and the rail are painted too, not only the chain columns.
            var hostItems = SecondHost.Content is ChainVM hostVm ? hostVm.Blocks : System.Linq.Enumerable.Empty<BlockVM>();
            PaintReminderDues(_chains.SelectMany(c => c.Blocks).Concat(hostItems).Concat(AllRailItems), soonest);

            // Pending reminders mirror onto a system "Reminders" chain; reload when it changed.
            if (!_syncingReminders)
            {
                // The flag is set before the store call, so any ApplyReminderData reached during
                // Reload skips this sync step. finally resets the flag even when the sync throws.
                _syncingReminders = true;
                try
                {
                    // Reload runs only when SyncRemindersChain reports true.
                    if (_store.SyncRemindersChain()) Reload();
                }
                catch (Exception ex) { Log.Write("reminders chain: " + ex.Message); }
                finally { _syncingReminders = false; }
            }
        }

        // Pending reminders coming up in the next 10 minutes get a toast,
        // once per reminder per session.
        private void NudgeUpcoming()
        {
            var now = DateTime.UtcNow;
            foreach (var r in _store.GetPendingReminders())
            {
                // Minutes until due: a reminder due at 14:07 when now is 14:00 gives 7, which
                // falls inside the window.
                double mins = (r.DueUtc - now).TotalMinutes;
                if (mins <= 0) continue;   // overdue handled by CheckReminders
                if (mins > 10) break;      // list is due-ascending
                if (!_nudged.Add(r.Id)) continue;   // already nudged this session
                var blk = _store.GetBlock(r.BlockId);
                // The toast's callback opens the block only when the value it passes back is
                // non-null.
                new NudgeToast(blk, r, b => { if (b != null) BlockOpener.Open(b); }).Show();
            }
        }

        private void CheckReminders()
        {
            // Every tick first refreshes the unseen marker and toasts near-due reminders, even
            // when nothing is due. A store error while reading due rows ends the tick quietly.
            UpdateOrbUnseen(); NudgeUpcoming();
            System.Collections.Generic.List<Reminder> due;
            try { due = _store.GetDueReminders(); } catch { return; }
            if (due.Count == 0) return;
            // Each reminder is consumed independently: one bad row must never block
            // the rest. Consume FIRST, so a failure later never re-fires it.
            foreach (var r in due)
            {
                try { _store.MarkReminderDone(r.Id); }
                catch (Exception ex) { Log.Write("reminder tick: " + ex.Message); continue; }
                // Removing the id from _nudged lets a later toast for this id show again.
                _nudged.Remove(r.Id);
                var blk = _store.GetBlock(r.BlockId);
                // A reminder whose block no longer exists is consumed without any alert.
                if (blk == null) continue;
                Log.Write($"REMINDER fired ({r.Mode}, {r.Repeat}): {blk.Title}");
                if (r.LoadChainId > 0)
                {   // Load the chain the reminder was set on as active, then slide the dock open.
                    var reminderChain = _store.GetChain(r.LoadChainId);
                    if (reminderChain != null) try
                    {
                        Activate(new ChainHist(reminderChain.Id));
                        if (!_slidOut) { var (rcx, rcy) = Interop.CursorPos(); SlideOut(Interop.MonitorBoundsAt(rcx, rcy, true)); }
                        Log.Write($"REMINDER → loaded \"{reminderChain.Title}\" as ACTIVE and slid ZalveMex open");
                    }
                    catch (Exception ex) { Log.Write("reminder load chain: " + ex.Message); }
                }
                // Aggressive mode starts the alarm and opens a popup whose four callbacks map to
                // Snooze, ReminderDone, GotItReminder and RetireReminder. Any other mode chirps
                // and adds the block to the waiting list.
                if (r.Mode == ReminderMode.Aggressive)
                { AlarmSound.StartAlarm(); new ReminderPopup(blk, r, (b, m) => Snooze(b, m), b => ReminderDone(b), b => GotItReminder(b), b => RetireReminder(b)).Show(); }
                else
                { AlarmSound.Chirp(); AddWaiting(blk); }
                // Schedule the next occurrence of a repeating series.
                var next = ReminderMath.Next(r);
                // A null next ends the series. Times counts the occurrences left: 1 means this was
                // the last, 0 stays 0 as unlimited, and any other value drops by one, so 3 fires
                // now and schedules the next with 2. The copy keeps the mode, message, interval
                // and chain to load.
                if (next != null && r.Times != 1)
                    _store.AddReminder(r.BlockId, next.Value, r.Mode, r.Message, r.Repeat,
                                       r.EveryMinutes, r.LoadChainId,
                                       times: r.Times == 0 ? 0 : r.Times - 1);
            }
            // The refresh runs once after the whole batch, not once per reminder.
            ApplyReminderData();
            RefreshReminderCount();
        }

        private void Snooze(Block b, int minutes)
        {
            // A snooze always becomes an Aggressive reminder, due the given minutes from now and
            // carrying the block title, whatever mode the fired one had. Other arguments are left
            // to AddReminder's defaults.
            _store.AddReminder(b.Id, DateTime.UtcNow.AddMinutes(minutes), ReminderMode.Aggressive, b.Title);
            ApplyReminderData();
            RefreshReminderCount();
        }

        // "Got it": the pending occurrences are replaced by a single return
        // visit in 3 days, keeping the reminder's mode and message.
        private void GotItReminder(Block b)
        {
            // The first pending row is read before cancelling so its mode, message and repeat can
            // be copied. With none pending, the new visit falls back to Aggressive, the block
            // title and Once.
            var r = _store.GetPendingReminders().FirstOrDefault(x => x.BlockId == b.Id);
            int discarded = _store.CancelRemindersFor(b.Id);
            _store.AddReminder(b.Id, DateTime.UtcNow.AddDays(3), r?.Mode ?? ReminderMode.Aggressive,
                               r?.Message ?? b.Title, r?.Repeat ?? ReminderRepeat.Once);
            ApplyReminderData();
            RefreshReminderCount();
            Log.Write($"Reminder GOT IT: block {b.Id} \"{b.Title}\" — {discarded} pending replaced by one visit in 3 days");
            Status.Text = "🧠 Got it — \"" + Trunc(b.Title, 40) + "\" returns in 3 days.";
        }

        private void RetireReminder(Block b)
        {
            // CancelRemindersFor returns how many pending rows it removed; here that count is used
            // only in the log line.
            int discarded = _store.CancelRemindersFor(b.Id);
            Log.Write($"Reminder RETIRED: block {b.Id} \"{b.Title}\" — {discarded} pending occurrence(s) removed");
            Status.Text = "🗑 Retired — \"" + Trunc(b.Title, 40) + "\" won't come around again.";
            ApplyReminderData();
            RefreshReminderCount();
        }

        // Done: slide open, activate the block's primary chain, then flash it
        // red for a few seconds.
        private void ReminderDone(Block block)
        {
            try
            {
                var cid = _store.PrimaryChainForBlock(block.Id);
                // A block with no primary chain (id 0 or less) does nothing, not even the slide.
                if (cid <= 0) return;
                SlideOut();
                Activate(new ChainHist(cid));
                // The lookup in _chains is deferred 700 ms after Activate; if the chain is still
                // absent then, no flash happens. Each timer stops itself on its first tick, so
                // both fire once.
                var blink = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                blink.Tick += (_, _) =>
                {
                    blink.Stop();
                    var vm = _chains.FirstOrDefault(c => c.ChainId == cid);
                    if (vm == null) return;
                    vm.FlashRed = true;
                    var off = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
                    off.Tick += (_, _) => { off.Stop(); vm.FlashRed = false; };
                    off.Start();
                };
                blink.Start();
            }
            catch (Exception ex) { Log.Write("ReminderDone: " + ex.Message); }
        }

        // First weekday at or after this UTC instant (skip weekends).
        private static DateTime NextWeekday(DateTime utc)
        {
            var d = utc;
            for (int i = 0; i < 7; i++)
            {
                // The weekday is judged in local time while the value stays UTC. In a zone one
                // hour ahead, Saturday 23:00 UTC reads as Sunday, so one day is added. Sunday
                // 23:00 UTC reads as Monday, and that value is returned.
                var dow = d.ToLocalTime().DayOfWeek;
                if (dow != DayOfWeek.Saturday && dow != DayOfWeek.Sunday) return d;
                d = d.AddDays(1);
            }
            // Seven one-day steps reach a weekday within two added days, so this return only
            // closes off the loop.
            return utc;
        }
    }
}
