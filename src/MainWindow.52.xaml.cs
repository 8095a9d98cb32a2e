using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : Window
{
    public void ActivateChainById(long chainId)
    {
        // Ids that are zero or below, or chains that no longer exist, are ignored rather than
        // opened.
        if (chainId <= 0 || _store.GetChain(chainId) == null) return;
        Activate(new ChainHist(chainId));
    }

    private void RefreshReminderCount()
    {
        int pending = _store.PendingReminderCount();
        // A user setting can hide the badge, but the count and tooltip still update.
        ReminderBadge.Visibility = ReminderBadgeShown && pending > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The count is capped at "99+" so it fits the badge.
        ReminderBadgeText.Text = pending > 99 ? "99+" : pending.ToString();
        RemindersBell.ToolTip = pending > 0 ? $"Reminders — {pending} set" : "Reminders";
    }

    /// <summary>Open the email account settings.</summary>
    public void OpenEmailSettings()
    {
        var dlg = new EmailSettingsWindow(_store) { Owner = this };
        dlg.ShowDialog();
    }

    private void EmailAccount_Click(object sender, RoutedEventArgs e) => OpenEmailSettings();

    private void StartEmailInbox()
    {
        // The inbox is created once and reused, so reopening the settings restarts it rather than
        // making a second one.
        if (_emailInbox == null)
        {
            // The handoff has to touch WPF (the second aside lives in the window),
            // so it runs on the dispatcher.
            _emailInbox = new EmailInbox(_store, mail =>
            {
                // Invoke waits until the offer has been shown, so the completed task is returned
                // only after the UI has handled the mail.
                Dispatcher.Invoke(() => OfferIncomingMail(mail));
                return Task.CompletedTask;
            });
        }

        var cfg = EmailService.LoadImap(_store);
        // The inbox runs only while IMAP is enabled. Disabling it stops a running inbox.
        if (cfg.Enabled) _emailInbox.Start();
        else _emailInbox.Stop();
    }

    public void OpenEmailInboxSettings()
    {
        var dlg = new EmailInboxWindow(_store) { Owner = this };
        // The inbox settings are re-applied only when the dialog was confirmed.
        if (dlg.ShowDialog() == true) StartEmailInbox();
    }

    /// <summary>Import one incoming message as a document block on the given chain, with
    /// its attachments; returns the ids of every block that was added.</summary>
    private List<long> IngestEmail(IncomingMail mail, long chainId)
    {
        // Remember the highest block id before importing, so everything this message adds (the
        // document and any attachment blocks) can be collected afterwards with one query.
        long before = _store.MaxBlockId();
        try
        {
            var doc = !string.IsNullOrWhiteSpace(mail.Html)
                ? HtmlFlow.ToFlowDocument(mail.Html, null)
                : DocFlow.FromPlainText(mail.Text);
            var stem = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
            var docPath = DocFlow.Save(doc, stem);
            var text = DocFlow.PlainText(doc);
            _store.AddBlock(new Block
            {
                Title = mail.Subject,
                AppName = "PDF", Proc = "", ExePath = null,
                WindowTitle = docPath,
                Target = docPath,
                ScreenshotPath = null,
                Origin = GmailDeepLink(mail.MessageId),
                OcrText = $"{mail.Subject} {mail.From} {text}",
                Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
            }, chainId);
            // Attachments go on the same chain as the document block.
            if (mail.Attachments.Count > 0) ImportVirtualFiles(mail.Attachments, chainId);
            Reload(false);
            CaptureSound.Play();
            Status.Text = "📧 Imported \"" + mail.Subject + "\""
                + (mail.Attachments.Count > 0 ? $" + {mail.Attachments.Count} attachment(s)." : ".");
        }
        catch (Exception ex) { Log.Write("IngestEmail failed: " + ex.Message); }

        // This runs even when the import threw partway, so any blocks that were stored before the
        // failure are still returned. If the query itself fails, the result is an empty list
        // rather than an exception.
        try { return _store.BlocksAfter(before).Select(b => b.Id).ToList(); }
        catch { return new List<long>(); }
    }

    private static string? BlockFilePath(Block b)
    {
        try
        {
            // The origin path wins over the target. Web addresses are never treated as files, and
            // only a path that exists right now counts.
            if (!string.IsNullOrWhiteSpace(b.Origin) && !b.Origin!.StartsWith("http")
                && File.Exists(b.Origin)) return b.Origin;
            if (!string.IsNullOrWhiteSpace(b.Target) && !b.Target!.StartsWith("http")
                && File.Exists(b.Target)) return b.Target;
        }
        catch { }
        return null;
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        var mainSel = ((SecondHost.Content as ChainVM)?.Blocks ?? Enumerable.Empty<BlockVM>()).ToList();
        // A block can show up in several chains, in the second aside and on the rail at once.
        // Grouping by the source block id keeps one entry per block, so nothing is attached or
        // listed twice.
        var selected = _chains.SelectMany(c => c.Blocks)
            .Concat(mainSel)
            .Concat(AllRailItems)
            .Where(b => b.IsSelected)
            .GroupBy(b => b.Source.Id).Select(g => g.First()).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Nothing Selected — tick the blocks you want to email first.",
                "Nothing Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!EmailService.IsConfigured(_store))
        {
            MessageBox.Show(this, "Let's set up email first — it sends through your own Gmail account.",
                "Email setup", MessageBoxButton.OK, MessageBoxImage.Information);
            // If the user closes setup without saving, nothing is sent.
            if (new EmailSettingsWindow(_store) { Owner = this }.ShowDialog() != true) return;
        }

        // Stage the selected blocks' screenshots as real files on disk
        // to attach. Any number of pages from any chain, any order.
        var dir = Path.Combine(Path.GetTempPath(), "recall_email_" + Guid.NewGuid().ToString("N"));
        var attach = new List<MailBlock>();
        var filePaths = new List<string>();
        var fileNames = new List<string>();
        // Everything staged for a mail app (pictures and source files), and the names
        // each travels under — the same names the receipt lists.
        var handOffPaths = new List<string>();
        var attachNames = new List<string>();
        // Source files share one size budget per message; what doesn't fit is named below.
        long attachBytes = 0;
        var deferred = new List<(string name, long size)>();
        var tooBig = new List<(string name, long size)>();
        foreach (var vm in selected)
        {
            try
            {
                var block = vm.Source;
                string? pngPath = null;
                // The stored screenshot is encrypted. It is decrypted into a plain PNG in the temp
                // folder, and a failed decrypt (null) just leaves the block without a picture.
                if (!string.IsNullOrEmpty(block.ScreenshotPath) && File.Exists(block.ScreenshotPath))
                {
                    var png = ShotCrypto.DecryptFile(block.ScreenshotPath!);
                    if (png != null)
                    {
                        // The temp folder is created only once there is a picture to write, so a
                        // send with no pictures leaves no folder behind.
                        Directory.CreateDirectory(dir);
                        var stem = SanitizeFileName(vm.DisplayName);
                        var candidate = stem + ".png";
                        var outPath = Path.Combine(dir, candidate);
                        int n = 2;
                        // Blocks with the same display name would overwrite each other's picture.
                        // Suffixes " (2)", " (3)", and so on keep every picture.
                        while (File.Exists(outPath))
                        {
                            candidate = $"{stem} ({n}).png";
                            outPath = Path.Combine(dir, candidate);
                            n++;
                        }
                        File.WriteAllBytes(outPath, png);
                        pngPath = outPath;                                     // what inlines in the body
                        handOffPaths.Add(outPath);                             // ...and what a mail app gets
                        attachNames.Add(candidate);
                    }
                }

                // The block's SOURCE FILE - the pdf, the video, whatever it points at -
                // travels as a document, so nobody gets "bug-report-01.pdf" in the words
                // and nothing to open. HTML bodies and web links have no such file;
                // their text travels and stops at the body, which is the right ceiling.
                string? filePath = BlockFilePath(block);
                // Two blocks pointing at the same source file attach it once. The path comparison
                // ignores case, matching Windows file paths.
                if (filePath != null && !filePaths.Any(p =>
                        string.Equals(p, filePath, StringComparison.OrdinalIgnoreCase)))
                {
                    var ext = Path.GetExtension(filePath);
                    var candidate = SanitizeFileName(vm.DisplayName) + ext;
                    int n = 2;
                    // Attachment names only have to be unique among the source files. Picture
                    // names are made unique separately, by checking the staging folder on disk.
                    while (fileNames.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                    {
                        candidate = $"{SanitizeFileName(vm.DisplayName)} ({n}){ext}";
                        n++;
                    }
                    long size = 0;
                    // If the size can't be read, it stays 0. The file then counts as fitting and
                    // adds nothing to the budget.
                    try { size = new System.IO.FileInfo(filePath).Length; } catch { }
                    // Over the whole limit on its own: no message holds two like it,
                    // and naming it is what lets someone actually get it there.
                    if (size > MailMaxBytes) { tooBig.Add((candidate, size)); }
                    // Fits alone but not in this message: named for a second email
                    // instead of going missing silently.
                    else if (attachBytes + size > MailMaxBytes) { deferred.Add((candidate, size)); }
                    else
                    {
                        attachBytes += size;
                        filePaths.Add(filePath); fileNames.Add(candidate);
                        // This path may already be staged, so it is added to the hand-off list
                        // only once. Each hand-off path has its name at the same index in
                        // attachNames.
                        if (!handOffPaths.Contains(filePath, StringComparer.OrdinalIgnoreCase))
                        {
                            handOffPaths.Add(filePath);
                            attachNames.Add(candidate);
                        }
                        // A block with no screenshot of its own shows its image file instead.
                        if (pngPath == null)
                        {
                            // Only an attached image file becomes the inline picture. A deferred
                            // or too-big image leaves the block without one.
                            var lower = Path.GetExtension(filePath).ToLowerInvariant();
                            if (lower == ".png" || lower == ".jpg" || lower == ".jpeg" || lower == ".gif")
                                pngPath = filePath;
                        }
                    }
                }

                string? link = null;
                // A web target travels as a link in the mail instead of as a file.
                if (block.Target?.StartsWith("http") == true) link = block.Target;
                attach.Add(new MailBlock(vm.DisplayName, vm.AppAndTime, pngPath, link));
            }
            catch (Exception ex) { Log.Write("email attach: " + ex.Message); }
        }

        // What never went is SAID, rather than sent silently missing.
        string? omittedNote = null;
        if (tooBig.Count > 0 || deferred.Count > 0)
        {
            var why = new StringBuilder();
            if (tooBig.Count > 0)
            {
                why.Append(tooBig.Count == 1
                    ? "This file is too big to email:\n\n"
                    : "These files are too big to email:\n\n");
                foreach (var (name, size) in tooBig)
                    why.Append("     • ").Append(name).Append("      ").Append(HumanSize(size)).Append('\n');
                why.Append("\nGmail allows 25 MB a message, and encoding inflates a file by about a third on the way\n")
                    .Append("out — so ZalveMex stops at ").Append(HumanSize(MailMaxBytes))
                    .Append(" of real file to stay inside it.\n");
            }
            if (deferred.Count > 0)
            {
                if (tooBig.Count > 0) why.Append('\n');
                why.Append(deferred.Count == 1
                    ? "This file fits on its own but pushes this message over the limit:\n\n"
                    : "These files fit on their own but push this message over the limit:\n\n");
                foreach (var (name, size) in deferred)
                    why.Append("     • ").Append(name).Append("      ").Append(HumanSize(size)).Append('\n');
                why.Append("\nSend them in a second email and they'll go.\n");
            }
            why.Append("\nEverything else is still attached, and every block — its title, its page, its picture —\n")
                .Append("is in the message either way.");
            MessageBox.Show(this, why.ToString(), "Too big to attach",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Too-big and deferred files are counted together in the note that rides along in the
            // compose window.
            int skipped = tooBig.Count + deferred.Count;
            omittedNote = $"   ·   {skipped} file{(skipped == 1 ? "" : "s")} left out (too big to email)";
            Log.Write($"[email] {skipped} file(s) not attached: "
                + string.Join(", ", tooBig.Concat(deferred).Select(t => t.name + " " + HumanSize(t.size))));
        }

        // The body carries every block so a person at the other end can read what they
        // were sent — not just that something was.
        string body = "\n\n———— blocks below ————\n" + BuildBlocksEmailBody(selected);
        // A single block's own title is the subject; several are counted.
        string subject = selected.Count == 1
            ? selected[0].DisplayName
            : $"{selected.Count} blocks from ZalveMex";

        string? presetAddr = ActiveCustomerEmail();

        // Where mail is sent is a setting. 'System' hands the message to the mail app
        // the computer already has pointed at a server (Mail, Outlook), so no password
        // is held here; the user presses send where they always send.
        if ((_store.GetSetting("emailProvider") ?? "gmail") == "system")
        {
            // A receipt is filed only if the mail app accepted the message. The recipient is
            // unknown here, so the receipt records a "(set in your mail app)" placeholder.
            if (TrySystemMailCompose(subject, body, handOffPaths, presetAddr))
            {
                AddEmailReceiptBlock("(set in your mail app)", subject, selected, attachNames);
                foreach (var vm in selected) vm.IsSelected = false;
                Status.Text = $"Handed {selected.Count} block{(selected.Count == 1 ? "" : "s")} to your mail app.";
            }
            // The system path never reaches the built-in compose window.
            return;
        }

        // Files are staged OUTSIDE the send: the window says "preparing" and "sending"
        // while the send happens, so this page must already be ready to go.
        string? to = presetAddr;
        var win = new EmailComposeWindow(_store, subject,
            "———— blocks ————\n" + BuildBlocksEmailBody(selected),
            attach, filePaths, fileNames,
            to, omittedNote) { Owner = this };
        bool wasSent = win.ShowDialog() == true;

        // The staged pictures are needed until the compose window closes, so the folder is removed
        // only after it, whether or not the mail was sent.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch { }
        if (wasSent)
        {
            // When the window reports no recipient, the receipt is still filed, under "?".
            AddEmailReceiptBlock(win.SentTo ?? "?", win.SentSubject ?? subject, selected, attachNames, win.SentMessageId);
            foreach (var vm in selected) vm.IsSelected = false;
            Status.Text = $"Emailed {selected.Count} block{(selected.Count == 1 ? "" : "s")}.";
        }
    }

    /// <summary>Files a receipt for a sent email — a rendered PDF block on the mail chain
    /// of every recipient — so what was sent can be found again like anything else.</summary>
    private void AddEmailReceiptBlock(string to, string subject, List<BlockVM> sel,
        List<string> attachNames, string? messageId = null)
    {
        try
        {
            var when = DateTime.Now;
            var lines = sel.Select(b =>
            {
                var dn = b.DisplayName;
                // A line is marked attached when its picture's staged name or its raw display name
                // is among the attached names.
                return attachNames.Contains(SanitizeFileName(dn) + ".png") || attachNames.Contains(dn)
                    ? dn + "  (attached)" : dn;
            }).ToList();
            var receiptTarget = EmailService.GmailSentLink(messageId, to, subject);
            var file = EmailReceipt.Save(_store.ShotsDir, to, subject, lines, when);
            var receipt = new Block
            {
                Title = "✉ " + (!string.IsNullOrWhiteSpace(subject) ? subject : $"{sel.Count} block{(sel.Count == 1 ? "" : "s")}"),
                AppName = "EMAIL", Proc = "", ExePath = null,
                WindowTitle = $"To {to} · {when:MMM d, h:mm tt}",
                Target = to.StartsWith("(") ? null : receiptTarget,
                ScreenshotPath = file,     // rendered PDF, opened in this app - not a browser
                OcrText = $"email sent receipt to {to} subject {subject} on "
                          + $"{when:yyyy-MM-dd h:mm tt} emailed {sel.Count} blocks: "
                          + string.Join(", ", lines) + " attachments: " + string.Join(", ", attachNames),
                Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
            };
            var recipients = to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // When splitting on commas and semicolons leaves nothing, the whole trimmed string is
            // used as the single recipient, so the receipt still lands on some chain.
            if (recipients.Count == 0) recipients.Add(to.Trim());

            // One receipt block is stored once, on the first recipient's mail chain. Every other
            // recipient's chain gets a reference to that same block id, not a copy.
            var receiptBlock = _store.AddBlock(receipt, MailChainFor(recipients[0]));
            foreach (var rcpt in recipients.Skip(1))
                _store.AddExistingToChain(MailChainFor(rcpt), receiptBlock.Id);
            Reload();
            foreach (var rcpt in recipients)
                RefreshSecondStageIfShowing(MailChainFor(rcpt), receiptBlock.Id);
        }
        catch (Exception ex) { Log.Write("email receipt block failed: " + ex.Message); }
    }

    /// <summary>Receipts written before the target change had no link — the block sat
    /// there as bare text, even though the name and the subject were both in the text.
    /// Once, on first launch of the new build, each gets a Gmail Sent search; guarded by a setting.</summary>
    private void LinkOldReceipts()
    {
        try
        {
            // The flag is set only after the loop finishes, so a failure partway runs the pass
            // again on the next launch. Receipts that already have a target are skipped, so they
            // are not linked twice.
            if (_store.GetSetting("mailReceiptsLinked") == "1") return;
            int linked = 0;
            foreach (var b in _store.FindBlocksByApp("EMAIL"))
            {
                if (!string.IsNullOrEmpty(b.Target)) continue;
                var head = b.WindowTitle ?? "";
                if (!head.StartsWith("To ", StringComparison.Ordinal)) continue;
                var rest = head.Substring(3).Split('·')[0].Trim();
                if (rest.Length == 0 || rest.StartsWith("(")) continue; // no address to search for
                var ocr = b.OcrText ?? "";
                int si = ocr.IndexOf(" subject ", StringComparison.Ordinal);
                int oi = ocr.IndexOf(" on ", StringComparison.Ordinal);
                string subject = si >= 0 && oi > si ? ocr.Substring(si + 9, oi - si - 9).Trim() : "";
                _store.UpdateTarget(b.Id, EmailService.GmailSentLink(null, rest, subject));
                linked++;
            }
            _store.SetSetting("mailReceiptsLinked", "1");
            if (linked > 0) Log.Write($"[sent] linked {linked} older receipt(s) to their Gmail Sent search");
        }
        catch (Exception ex) { Log.Write("[sent] link: " + ex.Message); }
    }

    /// <summary>
    /// Receipts written before the mail-chain change sat on ordinary chains even though
    /// their "To " line named a recipient. Once, on first launch of the new build, move
    /// each onto that recipient's mail chain. Guarded by a setting — never runs twice.
    /// </summary>
    private void MigrateEmailReceipts()
    {
        try
        {
            // A rerun after a partial failure is harmless, because a receipt already on its mail
            // chain is skipped.
            if (_store.GetSetting("mailChainsMigrated") == "1") return;
            int moved = 0;
            foreach (var b in _store.FindBlocksByApp("EMAIL"))
            {
                // Title is "✉ Order 142"; WindowTitle is "To Jane · 4:18 pm" —
                // the recipient is everything between "To " and the "·".
                var head = b.WindowTitle ?? "";
                if (!head.StartsWith("To ", StringComparison.Ordinal)) continue;
                var who = head.Substring(3).Split('·')[0].Trim();
                if (who.Length == 0 || who.StartsWith("(")) continue;   // no address was recorded
                var onChain = _store.ChainsForBlocks(new[] { b.Id }).Select(c => c.Item1.Id).ToList();
                long cid = MailChainFor(who);
                if (onChain.Contains(cid)) continue;
                // The receipt is added to the mail chain before it is removed from the old chains,
                // so it is never on no chain at all.
                _store.AddExistingToChain(cid, b.Id);
                foreach (var old in onChain) _store.RemoveBlocksFromChain(old, new[] { b.Id });
                moved++;
            }
            _store.SetSetting("mailChainsMigrated", "1");
            if (moved > 0) Log.Write($"[sent] migrated {moved} receipt(s) into hidden mail chains");
        }
        catch (Exception ex) { Log.Write("[sent] migrate: " + ex.Message); }
    }

    private long MailChainFor(string address)
    {
        var title = "✉ " + address.Trim();
        // Mail chains are found by title, "✉ " followed by the trimmed address, and created on
        // first use. The same address always maps to the same chain.
        return _store.FindChainByTitle(title) ?? _store.CreateChain(title, ChainKind.Mail).Id;
    }

    /// <summary>
    /// Marks a chain header with "● sent": whichever mail-kind chain the chain answers to —
    /// a pinned customer address if it has one, otherwise whichever one its
    /// name matches — and how many blocks are in it. Non-mail chains are never candidates.
    /// </summary>
    private static void AnnotateSent(Store store, ChainVM vm, long chainId)
    {
        try
        {
            var mails = store.GetChainsOfKind(ChainKind.Mail);
            if (mails.Count == 0) return;
            // A pinned customer address always takes precedence over matching by name.
            var pinned = store.GetSetting($"customerEmail:{chainId}");
            string? addr;
            if (!string.IsNullOrWhiteSpace(pinned)) addr = pinned;
            else
            {
                // A name needs at least four characters, and exactly one mail address
                // (before the @) may contain it; an ambiguous name links nothing.
                var low = ChainDisplayName(vm.Name).Trim().ToLowerInvariant();
                // Names shorter than four characters would match too many addresses by accident.
                if (low.Length < 4) return;
                var hit = mails.Select(m => ChainDisplayName(m.Title))
                    .Where(a => a.Split('@')[0].ToLowerInvariant().Contains(low)).ToList();
                // No match, or more than one, marks nothing.
                if (hit.Count != 1) return;
                addr = hit[0];
            }
            var match = mails.FirstOrDefault(m =>
                ChainDisplayName(m.Title).Equals(addr.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match == null) return;
            var counts = store.CountBlocksPerChain();
            // A mail chain missing from the counts shows 0.
            vm.SetSent(addr.Trim(), counts.TryGetValue(match.Id, out var n) ? n : 0);
        }
        catch (Exception ex) { Log.Write("[sent] annotate: " + ex.Message); }
    }

    /// <summary>Click the "● sent" mark → that person's mail chain opens in the aside.</summary>
    private void ChainSent_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ChainVM vm
            && vm.SentAddress is { } addr)
            OpenSentTo(addr);
    }

    /// <summary>If that second page is the one open right now, rebuild it from the
    /// store and glow the block that just moved onto it — so the bench reflects an
    /// automatic stage the same instant, with no click. Only that one page, only its
    /// own block: nothing else on the bench, the rail or the blocks list is touched.</summary>
    private void RefreshSecondStageIfShowing(long chainId, long glowBlockId)
    {
        try
        {
            // Nothing is rebuilt unless this exact chain is the page on screen in the aside.
            if (_secondChainId != chainId || SecondHost.Content is not ChainVM) return;  // that page isn't the one on screen
            var fresh = BuildChainVM(chainId, ChainAccentHex(chainId));
            if (fresh == null) return;
            // Only the block that just arrived glows.
            foreach (var b in fresh.Blocks.Where(b => b.Source.Id == glowBlockId))
                b.IsNewGlow = true;
            SecondHost.Content = fresh;
        }
        catch (Exception ex) { Log.Write("second stage refresh: " + ex.Message); }
    }

    /// <summary>
    /// Open the mail chain for an address in the aside, the same way any other chain
    /// opens; if nothing was ever sent there, say so instead.
    /// </summary>
    private void OpenSentTo(string address)
    {
        long chainId;
        if (_store.FindChainByTitle("✉ " + address.Trim()) is { } mailId) chainId = mailId;
        else
        {
            ShowUpperInstructions("✉ Nothing sent to ", address + " yet.");
            return;
        }
        // An open playlist in the aside is torn down first, with its filters and audio-only rail,
        // so the mail chain opens clean.
        if (_secondPlaylistId > 0)
        {
            ReleaseBenchFilters();
            if (_railAudioOnly != null) { _railAudioOnly = null; BuildTopicBar(); }
            _secondPlaylistId = 0;
        }
        // A mail-kind chain opens in the aside like any other chain.
        OpenSecondChain(chainId, focusBlockId: 0);
    }

    /// <summary>The envelope's own list: every name that has ever been emailed,
    /// each a chip carrying its colour and count.</summary>
    private void SentMail_Click(object sender, RoutedEventArgs e)
    {
        // A second click closes it.
        if (SentPopup.IsOpen) { SentPopup.IsOpen = false; return; }

        SentFilter.Text = "";
        BuildSentPeople("");
        SentPopup.IsOpen = true;
        // Focus is deferred to Input priority, so it happens after the popup has opened and can
        // take it.
        Dispatcher.BeginInvoke(new Action(() => SentFilter.Focus()), DispatcherPriority.Input);
    }

    /// <summary>Every mail chain that holds anything, one entry per person,
    /// most recently sent first.</summary>
    private List<SentPerson> SentPeopleList()
    {
        var list = new List<SentPerson>();
        foreach (var mail in _store.GetChainsOfKind(ChainKind.Mail))
        {
            var blocks = _store.GetBlocks(mail.Id);
            // Empty mail chains can remain after blocks are removed, and they are left out of the
            // list.
            if (blocks.Count == 0) continue;                  // never actually sent anything
            list.Add(new SentPerson(mail.Id, ChainDisplayName(mail.Title), blocks.Count,
                blocks.Max(b => b.CreatedUtc)));
        }
        // The person with the most recent receipt comes first.
        return list.OrderByDescending(p => p.LastUtc).ToList();
    }

    /// <summary>Chips for every person the filter matches, plus an "All" chip
    /// while nothing is typed.</summary>
    private void BuildSentPeople(string filter)
    {
        SentPeople.Children.Clear();
        var every = SentPeopleList();
        var people = every.Where(p => filter.Length == 0
                                      || p.Address.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        // The "nothing sent" text depends on the unfiltered list. A filter that matches no one
        // gets its own message below.
        if (every.Count == 0)
        {
            SentPeople.Children.Add(new TextBlock
                { Text = "Nothing sent yet — tick blocks and press EMAIL.", FontSize = 12,
                  Foreground = Ui.Brush("#6B7686") });
            return;
        }

        foreach (var p in people) SentPeople.Children.Add(SentChip(p));

        // Unfiltered, one more chip opens every email sent, newest first, one
        // colored line per person.
        if (filter.Length == 0)
        {
            // "All" counts receipts across every person. A receipt shared by several recipients
            // counts once for each of them.
            int everySent = every.Sum(p => p.Count);
            var all = ChipShell("#5E6B7E", $"All  ·  {everySent}",
                $"every email, newest first, one colored line per person");
            all.Click += (_, _) => { SentPopup.IsOpen = false; ShowAllSent(); };
            SentPeople.Children.Add(all);
        }
        else if (people.Count == 0)
            SentPeople.Children.Add(new TextBlock
                { Text = "No one matching \"" + filter + "\".", FontSize = 12,
                  Foreground = Ui.Brush("#6B7686") });
    }

    /// <summary>One person, exactly as the top bar draws a chain - their
    /// colour, the name; and clicking it opens them in the aside.</summary>
    private Button SentChip(MainWindow.SentPerson p)
    {
        // A chain with a non-solid accent falls back to the neutral grey.
        string color = (ChainAccentFor(p.ChainId) as SolidColorBrush)?.Color.ToString()
                       ?? "#5E6B7E";
        var chip = ChipShell(color,
            $"{p.Address}  ·  {p.Count}  ·  {Ago(p.LastUtc.ToLocalTime())}",
            $"{p.Count} email{(p.Count == 1 ? "" : "s")} to {p.Address} — click for the list");
        chip.Click += (_, _) => { SentPopup.IsOpen = false; OpenSentTo(p.Address); };
        return chip;
    }
}
