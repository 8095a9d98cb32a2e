using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Recall;

/// <summary>Kinds the block "microthrill" column marks for the digest; music rows carry <see cref="ThrillMusic"/>.</summary>
internal static class DigestHarvester
{
    public const int ThrillMusic = 1;
}

// Mail offers, send-to for one block, group drops, deletes and the stage title (issue 7).
public partial class MainWindow
{
    /// <summary>An email that arrived: a parcel link in it opens the parcel; anything else is filed
    /// into the chain its subject names best, with a card to change or undo that.</summary>
    private void OfferIncomingMail(IncomingMail mail)
    {
        var link = Parcel.TryParse(mail.Text) ?? (mail.Html != null ? Parcel.TryParse(mail.Html) : null);
        if (link != null) { _ = OpenParcelFromMailAsync(link, mail, mail.From); return; }
        OfferIncomingMailCore(mail, true);
    }

    /// <param name="file">True: filed at once into the best chain, the card offering Change and Undo;
    /// false: the card asks first.</param>
    private void OfferIncomingMailCore(IncomingMail mail, bool file)
    {
        try
        {
            var chains = NominatedChains(mail.Subject + " " + mail.Text[..Math.Min(400, mail.Text.Length)], null);
            var picks = chains.Take(4).Select(c => new MailOfferToast.Pick(c.Id, ChainDisplayName(c.Title))).ToList();
            var lead = picks.Count > 0 ? picks[0] : new MailOfferToast.Pick(null, "📧 Mail");
            List<long> filed = new();
            long Home(MailOfferToast.Pick p) => p.ChainId ?? _store.GetOrCreateChainByTitle("📧 Mail");
            if (file) filed = IngestEmail(mail, Home(lead));
            string fromName = mail.From.Contains('<') ? mail.From[..mail.From.IndexOf('<')].Trim().Trim('"') : mail.From;
            string fromAddr = mail.From.Contains('<') ? mail.From[(mail.From.IndexOf('<') + 1)..].TrimEnd('>') : mail.From;
            var toast = new MailOfferToast(fromName, fromAddr, mail.Subject, lead, picks.Skip(1).ToList(), file,
                p =>
                {
                    long to = Home(p);
                    if (filed.Count == 0) filed = IngestEmail(mail, to);
                    else { MoveBlocksTo(filed, to); Reload(false); }
                    Status.Text = $"📧 “{mail.Subject}” → {p.Title}.";
                },
                () => { if (filed.Count > 0) { _pendingTrash = _store.SoftDelete(filed); filed.Clear(); Reload(false); Status.Text = "📧 Undone — the email isn't filed."; } },
                () => { });
            toast.Show();
        }
        catch (Exception ex) { Log.Write("[mail] offer: " + ex.Message); }
    }

    /// <summary>The SEND TO card for one block (the newest capture): it is ticked and the card opens at the search box.</summary>
    private void AskSendTo(long blockId)
    {
        var vm = _chains.SelectMany(c => c.Blocks).Concat(SecondHost.Content is ChainVM s ? s.Blocks : Enumerable.Empty<BlockVM>())
            .FirstOrDefault(b => b.Source.Id == blockId);
        if (vm == null)
        {
            Reload(false);
            vm = _chains.SelectMany(c => c.Blocks).FirstOrDefault(b => b.Source.Id == blockId);
        }
        if (vm == null) { Status.Text = "That block isn't on a rail to send."; return; }
        vm.IsSelected = true;
        ShowSendTo(RecallBox);
    }

    /// <summary>Several tiles dragged together onto a chain: each joins it (blocks are shared, not moved).</summary>
    private void DropGroupIntoChain(ChainVM vm, long[] ids, DragEventArgs e)
    {
        if (vm.ChainId <= 0) return;
        var members = vm.Blocks.Select(b => b.Source.Id).ToHashSet();
        int added = 0;
        foreach (var id in ids.Where(i => i > 0 && !members.Contains(i)))
        {
            _store.AddExistingToChain(vm.ChainId, id);
            added++;
        }
        e.Handled = true;
        if (added == 0) { Status.Text = "They're all in this chain already."; return; }
        PutFirst(vm.ChainId, ids.Where(i => i > 0));
        Reload(false);
        Status.Text = $"⛓ {added} block{(added == 1 ? "" : "s")} joined “{ChainDisplayName(vm.Name)}”.";
    }

    /// <summary>Search stops whose results were just deleted drop out of the back/forward trail
    /// when nothing they showed is left.</summary>
    private void PruneViewStops(IReadOnlyCollection<long> ids)
    {
        if (_related is { } r && r.Blocks.All(b => ids.Contains(b.Id)))
        {
            for (int i = _navTrail.Count - 1; i >= 0; i--)
                if (_navTrail[i] is SearchStop s && s.Query == r.Reason && i != _navPos)
                {
                    _navTrail.RemoveAt(i);
                    if (i < _navPos) _navPos--;
                }
            UpdateNavButtons();
        }
    }

    private void DeleteSelected() => DeleteTickedBlocks();

    /// <summary>Captures routed to ⏰ Reminders: they move there, and one without a reminder gets the reminder dialog.</summary>
    private void SendReminderHome(IReadOnlyList<long> ids, long reminderChainId)
    {
        MoveBlocksTo(ids, reminderChainId);
        var pending = _store.GetPendingReminders().Select(r => r.BlockId).ToHashSet();
        var first = ids.FirstOrDefault(id => !pending.Contains(id));
        if (first > 0 && _store.GetBlock(first) is { } b) OpenReminderDialogFor(new BlockVM(b));
    }

    /// <summary>The legend chip sits on the title row's baseline, vertically centred on the title text.</summary>
    private static void SeatTitleChip(Panel titlePanel, FrameworkElement chip)
    {
        double rowH = titlePanel.ActualHeight;
        if (rowH <= 0) return;
        double top = Math.Max(0, (rowH - chip.ActualHeight) / 2);
        chip.Margin = new Thickness(chip.Margin.Left, top - (titlePanel is StackPanel ? 0 : 0), chip.Margin.Right, 0);
        chip.VerticalAlignment = VerticalAlignment.Top;
    }

    /// <summary>The stage title leads with ＋ while a fresh chain waits for its name, else with its name.</summary>
    private void SlotStageTitleLead(bool plusActive)
    {
        if (SecondHost.Content is not ChainVM vm) return;
        StageHeadCluster.Opacity = plusActive ? 1 : 0.92;
        StageHeadCluster.ToolTip = plusActive ? "A new chain — type its name, then Enter" : ChainDisplayName(vm.Name);
    }
}

public partial class MainWindow
{
    /// <summary>A caption's visibility at time <paramref name="t"/>: 0 outside [from, to], rising over
    /// <paramref name="fade"/> seconds after from and falling over the last <paramref name="fade"/> before to.</summary>
    internal static double Window(double t, double from, double to, double fade)
    {
        if (t <= from || t >= to) return 0;
        double f = Math.Max(1e-6, Math.Min(fade, (to - from) / 2));
        return Math.Clamp(Math.Min((t - from) / f, (to - t) / f), 0, 1);
    }
}
