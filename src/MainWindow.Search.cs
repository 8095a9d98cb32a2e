using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Recall;

public partial class MainWindow
{
    /// <summary>One rail row per chain viewed this session — click to jump there.</summary>
    private void BuildTopicBar()
    {
        SaveHistory();
        // The chains you've viewed, most recent first.
        var seen = new System.Collections.Generic.HashSet<long>();
        var viewed = new System.Collections.Generic.List<Chain>();
        foreach (var h in _history)
            if (h is ChainHist ch && seen.Add(ch.Id))
            {
                var c = _store.GetChain(ch.Id);
                if (c != null && c.Kind != ChainKind.Mail && c.Kind != ChainKind.GmailThread)
                    viewed.Add(c);
            }
        // A full search (CHAIN → MATCHES / UNORDERED) is now the primary — put those chains at the
        // top of the rail, followed by the chains you've viewed this session.
        if (_searchRailIds.Count > 0)
        {
            var searched = new System.Collections.Generic.List<Chain>();
            foreach (var id in _searchRailIds)
            {
                // A chain already loaded for the viewed list is reused rather than read again. Ids
                // that no longer resolve, and mail chains, are dropped.
                var c = viewed.FirstOrDefault(x => x.Id == id) ?? _store.GetChain(id);
                if (c != null && c.Kind != ChainKind.Mail && c.Kind != ChainKind.GmailThread && searched.All(f => f.Id != c.Id)) searched.Add(c);
            }
            // Search hits come first in search order, followed by viewed chains that were not
            // hits, so no chain appears twice.
            viewed = searched.Concat(viewed.Where(v => searched.All(f => f.Id != v.Id))).ToList(); // search hits first, deduped
        }
        // Currently-displayed chain first: stays put when you click it in the chain bar.
        var activeId = ActiveChainId();
        PaintDayStrip(activeId);
        // One pass over the customer settings instead of a DB query per chain in the render loop.
        var emails = _store.CustomerEmails();
        // All other chains below, alphabetical (but skipping any shown above or as an email chain).
        var listed = new System.Collections.Generic.HashSet<long>(viewed.Select(c => c.Id));
        // Chains already shown above are left out of the alphabetical list, so every chain gets
        // only one row in the rail.
        var all = _store.GetTopicChains().Where(c => c.Kind != ChainKind.Mail && c.Kind != ChainKind.GmailThread && !listed.Contains(c.Id)).OrderBy(c => AlphaKey(c.Title), System.StringComparer.OrdinalIgnoreCase).ToList();
        // Audio rail: narrow to chains that actually hold audio.
        var audioChains = _railAudioOnly;
        if (audioChains != null)
        {
            // The audio filter keeps the viewed or searched audio chains first and lifts every
            // audio chain from the alphabetical list up beside them. Chains with negative ids from
            // the viewed list are added back at the end whether or not they hold audio.
            viewed = viewed.Where(c => audioChains.Contains(c.Id)).Concat(all.Where(c => audioChains.Contains(c.Id))).Concat(viewed.Where(c => c.Id < 0)).ToList();
            // The alphabetical list is narrowed to audio chains as well, so its "N more" header
            // counts only those.
            all = all.Where(c => audioChains.Contains(c.Id)).ToList();
        }

        // The rail holds still while it's on screen — a name arriving or a chain hopping about is
        // the nav moving under your cursor. Repaint it only when its shape actually changes.
        var sig = new System.Text.StringBuilder();
        // The mode, the active id, every id and title in both lists and every customer email all
        // go into the signature. A change to any one of them forces a full rebuild.
        sig.Append(_railAudioOnly == null ? "all" : "audio").Append('|');
        sig.Append(activeId).Append('|');
        foreach (var c in viewed) sig.Append(c.Id).Append(':').Append(c.Title).Append(';');
        sig.Append('|');
        foreach (var c in all) sig.Append(c.Id).Append(':').Append(c.Title).Append(';');
        sig.Append('|');
        // Emails are sorted by key so that dictionary enumeration order can't make two identical
        // states produce different signatures.
        foreach (var kv in emails.OrderBy(k => k.Key)) sig.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
        var newSig = sig.ToString();
        // An unchanged signature means no repaint at all, only the flash, so rows under the cursor
        // never get rebuilt. Anything that changes how a row looks must be folded into the
        // signature above, or the rail keeps showing stale rows.
        if (newSig == _railSig) { FlashRailChains(); return; }
        _railSig = newSig;

        TopicBar.Children.Clear();
        _railBase.Clear();
        if (viewed.Count == 0 && all.Count == 0)
        {
            TopicBar.Children.Add(new TextBlock { Text = "No chains viewed yet — open one and it'll show up here.",
                FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Text3"), Margin = new Thickness(2, 4, 2, 0) });
            return;
        }
        foreach (var c in viewed) TopicBar.Children.Add(BuildRailRow(c, activeId, emails));
        if (all.Count > 0)
        {
            TopicBar.Children.Add(new TextBlock
            {
                Text = $"—  all chains  ·  {all.Count} more, A–Z  —",
                FontSize = 10.5, Foreground = (Brush)FindResource("Text3"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 8)
            });
            foreach (var c in all) TopicBar.Children.Add(BuildRailRow(c, activeId, emails));
        }
        FlashRailChains();
    }

    /// <summary>Ignore leading punctuation or emoji so A–Z matches what you'd expect to see.</summary>
    private static string AlphaKey(string title)
    {
        // Leading characters that are not letters or digits are skipped when sorting, so "★ Plans"
        // sorts as "Plans". A title made only of such characters sorts by the full title instead
        // of by an empty key.
        var t = new string(title.SkipWhile(c => !char.IsLetterOrDigit(c)).ToArray());
        return t.Length > 0 ? t : title;
    }

    /// <summary>One chain row: chain-colored accent strip on the left, an "@Email" chip on the right for a
    /// chain with a customer email, chain name in between. Click → show it · right-click → rename /
    /// set email / delete.</summary>
    /// <param name="emails">One-pass ChainId→address lookup (see <see cref="Store.CustomerEmails"/>);
    /// supplied by <see cref="BuildTopicBar"/>'s bulk read, with a single-id setting read as the
    /// fallback for any caller that doesn't have the dictionary at hand.</param>
    private Button BuildRailRow(Chain c, long activeId, System.Collections.Generic.Dictionary<long, string>? emails = null)
    {
        bool active = c.Id == activeId;
        // the left-hand accent strip = chain color
        var strip = new Border
        {
            Width = 5, CornerRadius = new CornerRadius(2.5), Background = ChainAccentFor(c.Id),
            Margin = new Thickness(0, 1, 8, 1)
        };
        DockPanel.SetDock(strip, Dock.Left);
        var content = new DockPanel();
        content.Children.Add(strip);
        // The chain's customer email, if one is set.
        string curEmail = emails != null ? (emails.TryGetValue(c.Id, out var m) ? m : null) : _store.GetSetting($"customerEmail:{c.Id}");
        if (!string.IsNullOrWhiteSpace(curEmail))
        {
            // "✉ Email" chip — click to open this chain's Sent-To page (hover shows the address)
            var chip = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1, 7, 2), Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Background = Ui.Brush("#DDEBF7"),
                BorderBrush = Ui.Brush("#A9C9E8"), BorderThickness = new Thickness(1),
                ToolTip = "✉ " + curEmail + " — emails from this chain go here",
                Child = new TextBlock { FontSize = 10, Margin = new Thickness(0, -1, 0, 0), Foreground = Ui.Brush("#185FA5"),
                    Inlines = { new Run("@") { FontWeight = FontWeights.Bold }, new Run("Email") { FontWeight = FontWeights.SemiBold } } }
            };
            DockPanel.SetDock(chip, Dock.Right);
            chip.PreviewMouseLeftButtonDown += (_, _) =>
            {
                // PreviewMouseLeftButtonDown on the chip fires before the row button's Click,
                // which only fires on mouse-up. The row reads this timestamp to tell that the
                // click began on the chip.
                _emailChipClickAt = DateTime.Now;          // the row's Click (fired on MouseUp) checks this
                var addr = curEmail;
                // OpenSentTo is queued at Background priority, so the row's own Click handling
                // runs to completion before the page opens.
                Dispatcher.BeginInvoke(new Action(() => OpenSentTo(addr)), System.Windows.Threading.DispatcherPriority.Background);
            };
            content.Children.Add(chip);
        }
        content.Children.Add(new TextBlock
        {
            Text = ChainDisplayName(c.Title), TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        var btn = new Button
        {
            Content = content, Tag = c.Id, Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(11, 7, 11, 7), FontSize = 12.5,
            FontWeight = active ? FontWeights.Bold : FontWeights.Normal,
            Background = Ui.Brush(active ? "#D6C7F0" : "#EEE9F6"), Foreground = Ui.Brush("#5E3FA0"),
            BorderBrush = Ui.Brush(active ? "#9B7FD0" : "#C9B8E8"), BorderThickness = new Thickness(active ? 2 : 1),
            ToolTip = "Open · drag a block here to add it · right-click to delete",
            AllowDrop = true
        };
        // The row's resting background is recorded here so the drag highlight can be put back
        // afterwards. The map is cleared on every rebuild.
        _railBase[btn] = btn.Background;
        // Drag a block onto a chain button → copy it in (the block keeps its home chain too).
        btn.DragOver += (_, e) =>
        {
            // Only data carrying a "blockId" is accepted, and only as a copy. Handled stops the
            // button's default drag handling from overriding the effect.
            e.Effects = e.Data.GetDataPresent("blockId") ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            if (e.Effects == DragDropEffects.Copy) HighlightRailRow(btn);
        };
        btn.DragLeave += (_, _) => HighlightRailRow(null);
        btn.Drop += (_, e) =>
        {
            HighlightRailRow(null);
            if (e.Data.GetData("blockId") is long blockId)
            {
                // A copy: add it to this chain and leave its home chain exactly as it was.
                _store.AddExistingToChain(c.Id, blockId);
                RefreshChainIfShown(c.Id);
                Status.Text = $"⛓ Copied into \"{c.Title}\" — it stays in its home chain too.";
                Log.Write($"Rail drop: block {blockId} → chain {c.Id} \"{c.Title}\"");
            }
        };
        btn.Click += (_, _) =>
        {
            // If the chain has a customer email set, clicking the chip just before has also taken us
            // to that contact's directions page — so let the chain show first, then anchor over it
            // instead of replacing it.
            bool gotFromChip = !string.IsNullOrWhiteSpace(curEmail) && (DateTime.Now - _emailChipClickAt).TotalMilliseconds < 800;
            ShowTopicChain(c.Id, c.Title);
            if (gotFromChip && !string.IsNullOrWhiteSpace(curEmail))
                Dispatcher.BeginInvoke(new Action(() => ShowEmailDirections(curEmail)), System.Windows.Threading.DispatcherPriority.Loaded);
        };
        // Drag the whole chain row onto another list row → move it into that list.
        Point chainDragStart = default;
        bool chainDragging = false;
        btn.PreviewMouseLeftButtonDown += (_, ev) => { chainDragStart = ev.GetPosition(this); chainDragging = false; };
        btn.PreviewMouseMove += (_, ev) =>
        {
            if (ev.LeftButton != System.Windows.Input.MouseButtonState.Pressed || chainDragging) return;
            var pos = ev.GetPosition(this);
            // The pointer must move 6 px or more on either axis before a drag starts, so an
            // ordinary click still reaches Click. chainDragging makes sure only one DoDragDrop
            // starts per press; the next press resets it.
            if (Math.Abs(pos.X - chainDragStart.X) < 6 && Math.Abs(pos.Y - chainDragStart.Y) < 6) return;
            chainDragging = true;
            DragDrop.DoDragDrop(btn, new DataObject("chainId", c.Id), DragDropEffects.Copy);
        };

        var menu = new ContextMenu();
        var rename = new MenuItem { Header = "Rename…" };
        rename.Click += (_, _) =>
        {
            var custEmail = _store.GetSetting($"customerEmail:{c.Id}");
            var dlg = new ChainEditDialog(c.Title, false, string.IsNullOrWhiteSpace(custEmail) ? null : custEmail, "Chain settings", false) { Owner = this };
            dlg.Closed += (_, _) =>
            {
                PopupClosed();
                if (!dlg.Accepted) return;
                // The chain is renamed directly only when the name changed and RenameListFrom did
                // not take the rename over for the owning list. Portal titles are updated only on
                // that direct path.
                if (dlg.NewName != c.Title && !RenameListFrom(ListOwningChain(c.Id), dlg.NewName))
                {
                    _store.RenameChain(c.Id, dlg.NewName);
                    _store.UpdatePortalTitles(c.Id, dlg.NewName);               // linked rails follow the rename
                }
                _store.SetSetting($"customerAsked:{c.Id}", "1");
                _store.SetSetting($"customer:{c.Id}", dlg.IsCustomer ? "1" : "0");
                // A null email from the dialog is saved as an empty string, which clears the chip
                // on the next rebuild. A contact is upserted only when an address was given.
                _store.SetSetting($"customerEmail:{c.Id}", dlg.CustomerEmail ?? "");
                if (dlg.CustomerEmail != null) _store.UpsertContact(dlg.CustomerEmail, dlg.NewName, "customer", false);
                BuildTopicBar();
            };
            PopupOpening();
            dlg.Show(); dlg.Activate();
        };
        var emailItem = new MenuItem { Header = string.IsNullOrWhiteSpace(curEmail) ? "✉ Set email address…" : $"✉ Email: {curEmail}  (change…)" };
        emailItem.Click += (_, _) =>
        {
            var dlg = new NameDialog($"✉ Email for \"{c.Title}\" — emails from this chain go here (blank removes it)", curEmail ?? "") { Owner = this };
            if (dlg.ShowDialog() != true) return;
            var newEmail = dlg.Value.Trim();
            // A blank entry is allowed and removes the address. A non-blank entry only has to
            // contain '@' to be saved.
            if (newEmail.Length > 0 && !newEmail.Contains('@'))
            {
                Status.Text = "✉ That doesn't look like an email address — not saved.";
                return;
            }
            _store.SetSetting($"customerEmail:{c.Id}", newEmail);
            if (newEmail.Length > 0) _store.UpsertContact(newEmail, c.Title, "chain", false);   // remember it for the ✉ To picker
            Status.Text = newEmail.Length > 0 ? $"✉ Emails from \"{c.Title}\" now go to {newEmail}." : $"✉ Email address removed from \"{c.Title}\".";
            BuildTopicBar();                  // repaint the rail with/without the chip
        };
        var del = new MenuItem { Header = "Delete (keeps the blocks)" };
        del.Click += (_, _) =>
        {
            if (ConfirmDialog.Ask(this, $"Delete \"{c.Title}\"?", "The chain is removed, but the blocks inside it are kept in your memory.",
                                  "Delete chain", "🗑", destructive: true))
            {
                Log.Write($"[chain] deleted from the chain bar: \"{c.Title}\" (chain {c.Id}), members " +
                          $"[{string.Join(",", _store.GetChainOrder(c.Id))}] — blocks kept");
                // Portals pointing at this chain are deleted before the chain itself. The member
                // list is written to the log first, while the chain still exists to be read.
                _store.DeletePortalsTo(c.Id);
                _store.DeleteChain(c.Id);
                BuildTopicBar();
                Reload(false);
            }
        };
        menu.Items.Add(rename); menu.Items.Add(emailItem); menu.Items.Add(del);
        btn.ContextMenu = menu;
        return btn;
    }

    // ========= Topic → chain =========
    /// <summary>Clicking a chain on the Chains rail makes it the active view (back nav), clearing the
    /// recall box without running a search.</summary>
    private void ShowTopicChain(long chainId, string title)
    {
        // The flag keeps the recall box's text-changed handling from starting a search while the
        // box is cleared.
        _suppressRecall = true;
        RecallBox.Clear();
        _suppressRecall = false;
        // If a different chain is pinned, the "now active" status is not written, so whatever
        // status the pin left stays visible.
        bool hadPin = _pinnedChainId > 0 && _pinnedChainId != chainId;
        Activate(new ChainHist(chainId));                 // see the chain
        if (!hadPin) Status.Text = $"\"{title}\" is now active.";
    }

    // ========= Disk files matching the recall query =========

    private bool DriveAllTypes => _store.GetSetting("driveHitsAllTypes") == "1";

    private void DriveAllTypes_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The setting is flipped and the drive card is rebuilt at once for the current transient
        // query.
        _store.SetSetting("driveHitsAllTypes", DriveAllTypes ? "0" : "1");
        ShowDriveHits(_transientSearch);
    }

    private void DriveHitsToggle_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _driveHitsExpanded = !_driveHitsExpanded;
        DriveHitsRows.Visibility = _driveHitsExpanded ? Visibility.Visible : Visibility.Collapsed;
        DriveHitsArrow.Text = _driveHitsExpanded ? "▼" : "▶";
    }

    /// <param name="query">The recall query that just ran (null = nothing matched: hide the card).
    /// Shows the query's full-text hits among the PC/Drive files the background scan has indexed —
    /// things that aren't in any chain yet. Click a row to open it.</param>
    private void ShowDriveHits(string? query)
    {
        try
        {
            DriveHitsRows.Children.Clear();
            // A blank or null query hides the card. The rows were already cleared above, so no old
            // hits remain.
            if (string.IsNullOrWhiteSpace(query)) { DriveHitsCard.Visibility = Visibility.Collapsed; return; }
            bool all = DriveAllTypes;
            // When only meaningful kinds are wanted, 120 hits are fetched instead of 40 because
            // the kind filter throws some away afterwards. Both paths are cut to 20 rows.
            var files = _store.ScanSearchFts(query, limit: all ? 40 : 120).Select(h => h.File)
                .Where(f => all || MeaningfulKinds.Contains(f.Kind)).Take(20).ToList();
            DriveAllTypesText.Text = all ? "MEANINGFUL TYPES ONLY" : "SHOW ALL TYPES";
            if (files.Count == 0) { DriveHitsCard.Visibility = Visibility.Collapsed; return; }

            // Exactly 20 rows means the cap was hit, so a "+" is shown. For example, 20 files are
            // titled "20+ FILES", while 1 file is titled "1 FILE".
            DriveHitsTitle.Text = $"📁  ON YOUR DISK — {files.Count}{(files.Count == 20 ? "+" : "")} FILE{(files.Count == 1 ? "" : "S")} FOUND, NOT IN YOUR CHAINS  ·  “{Squeeze(query, 30)}”";
            foreach (var f in files) DriveHitsRows.Children.Add(DriveRow(f));
            DriveHitsRows.Visibility = _driveHitsExpanded ? Visibility.Visible : Visibility.Collapsed;
            DriveHitsArrow.Text = _driveHitsExpanded ? "▼" : "▶";
            DriveHitsCard.Visibility = Visibility.Visible;
            Log.Write($"[search] \"{query}\" — {files.Count} drive file(s) shown (allTypes={all})");
        }
        catch (Exception e) { Log.Write("ShowDriveHits: " + e.Message); DriveHitsCard.Visibility = Visibility.Collapsed; }
    }

    private Border DriveRow(Store.ScanFile f)
    {
        var row = new DockPanel { LastChildFill = true };
        var size = new TextBlock
        {
            Text = f.Size >= 1 << 30 ? $"{f.Size / 1073741824.0:0.0} GB" : f.Size >= 1 << 20 ? $"{f.Size / 1048576.0:0.0} MB" : $"{Math.Max(1, f.Size / 1024):N0} KB",
            FontSize = 11, Foreground = Ui.Brush("#7E8CA0"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 2, 0)
        };
        DockPanel.SetDock(size, Dock.Right);
        row.Children.Add(size);
        row.Children.Add(new TextBlock { Text = ScanIndex.KindEmoji(f.Kind), FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0) });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = f.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#EAF0F7"), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = Path.GetDirectoryName(f.Path) ?? "", FontSize = 10.5, Foreground = Ui.Brush("#6E7E92"), TextTrimming = TextTrimming.CharacterEllipsis });
        row.Children.Add(text);

        var card = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(11, 6, 11, 6), Margin = new Thickness(0, 0, 0, 4), Background = Ui.Brush("#1B2536"), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = f.Path + "  —  click to open" };
        card.Child = row;
        card.MouseEnter += (_, _) => card.Background = Ui.Brush("#26344C");
        card.MouseLeave += (_, _) => card.Background = Ui.Brush("#1B2536");
        card.MouseLeftButtonUp += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(f.Path) { UseShellExecute = true }); Status.Text = $"📂 Opened \"{f.Name}\" from your drive."; Log.Write("[search] drive file opened: " + f.Path); }
            catch (Exception e) { Status.Text = $"⚠ Couldn't open \"{f.Name}\" — {e.Message}"; }
        };
        return card;
    }

    /// <summary>One click, one chain: "⏰ Reminders" becomes a short-lived search chain on the
    /// primary, read-only rail — every block that still has a pending reminder, soonest first. Click a
    /// block to open it; "✕ CLEAR" puts it away, like any other results chain.</summary>
    private void ShowReminders_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var pending = _store.GetPendingReminders().OrderBy(r => r.DueUtc).ToList();   // soonest first
            // Distinct keeps each block's first occurrence. Because the list is sorted by due
            // time, each block is placed by its soonest reminder.
            var blockIds = pending.Select(r => r.BlockId).Distinct().ToList();
            // Several reminders on one block show it once, and a reminder whose block was already
            // deleted is skipped rather than crashing the whole list.
            var byId = _store.GetBlocksByIds(blockIds).Where(b => b != null).ToDictionary(b => b!.Id, b => b!);
            var blocks = blockIds.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            // With no blocks left, an empty result is still shown, so the rail gets a "none set"
            // chain rather than staying on the old view.
            if (blocks.Count == 0)
            {
                _railDesc = new RailDesc("⏰ Reminders — none set", 0, () => "⏰ Your reminders — none set yet · hover a block and tap its clock to add one", "⏰");
                ShowResult(new List<Block>(), "⏰ Reminders — none set", "⏰ No reminders set. Hover a block and tap its clock to add one.");
                return;
            }
            var next = pending[0].DueUtc.ToLocalTime();
            // The count is copied into a local so the description lambda shows this value whenever
            // it runs later.
            int setN = blocks.Count;
            _railDesc = new RailDesc($"⏰ Reminders — {blocks.Count} set", 0, () => $"⏰ Your reminders — {setN} set, soonest first · next {next:ddd MMM d, h:mm tt}", "⏰");
            ShowResult(blocks, $"⏰ Reminders — {blocks.Count} set", $"⏰ {blocks.Count} reminder{(blocks.Count == 1 ? "" : "s")} on the primary, soonest first · next {next:ddd h:mm tt} — click a block to open it, ✕ CLEAR to put it away.");
            Log.Write($"[reminders] shown as a search chain — {blocks.Count} block(s)");
        }
        catch (Exception x) { Log.Write("ShowReminders: " + x.Message); }
    }
}
