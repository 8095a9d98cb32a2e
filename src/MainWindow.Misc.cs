using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Recall;

/// <summary>Kinds the block "microthrill" column marks for the digest; music rows carry <see cref="ThrillMusic"/>.</summary>
internal static class DigestHarvester
{
    public const int ThrillMusic = 1;
}

// Mail offers, send-to for one block, group drops, deletes and the stage title.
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

    /// <summary>The SEND TO card for what a capture just made (every block newer than the id taken
    /// before it): they are ticked and the card opens at the search box.</summary>
    private void AskSendTo(long afterId)
    {
        var fresh = _chains.SelectMany(c => c.Blocks).Concat(SecondHost.Content is ChainVM s ? s.Blocks : Enumerable.Empty<BlockVM>())
            .Where(b => b.Source.Id > afterId).ToList();
        if (fresh.Count == 0)
        {
            Reload(false);
            fresh = _chains.SelectMany(c => c.Blocks).Where(b => b.Source.Id > afterId).ToList();
        }
        if (fresh.Count == 0) { Status.Text = "That block isn't on a rail to send."; return; }
        foreach (var vm in fresh) vm.IsSelected = true;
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

    /// <summary>Captures routed to ⏰ Reminders: they move there, and one without a reminder gets the reminder dialog.</summary>
    private void SendReminderHome(IReadOnlyList<long> ids, long reminderChainId)
    {
        MoveBlocksTo(ids, reminderChainId);
        var pending = _store.GetPendingReminders().Select(r => r.BlockId).ToHashSet();
        var first = ids.FirstOrDefault(id => !pending.Contains(id));
        if (first > 0 && _store.GetBlock(first) is { } b) OpenReminderDialogFor(new BlockVM(b));
    }

    /// <summary>Smart Chains docks beside the title chip: its slot is centred on the chip's height.</summary>
    private static void SeatTitleChip(Panel titlePanel, FrameworkElement chip)
    {
        var dock = titlePanel.Children.OfType<Border>().FirstOrDefault(x => x.Tag as string == "SmartSlot");
        if (dock == null || dock.ActualHeight <= 0) return;
        double chipTop = chip.TranslatePoint(new Point(0, 0), titlePanel).Y;
        dock.VerticalAlignment = VerticalAlignment.Top;
        dock.Margin = new Thickness(dock.Margin.Left, Math.Max(0, chipTop + (chip.ActualHeight - dock.ActualHeight) / 2), dock.Margin.Right, 0);
    }

    /// <summary>The stage title's lead: no inset while the stage head sits in the 2nd frame,
    /// else the inset the capture column asks for.</summary>
    private void SlotStageTitleLead(bool plusActive)
    {
        if (plusActive) StageHeadHome.Margin = new Thickness(0);
        else RefreshStageTitleLead();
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

/// <summary>A picture as a JPEG, the form photos are filed in.</summary>
internal static class NewPhotoCapture
{
    public static byte[] JpegOf(System.Windows.Media.Imaging.BitmapSource bmp, int quality = 88)
    {
        var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = quality };
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var ms = new System.IO.MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}

/// <summary>A frame of a grabbed page (a picture sent as base64) filed as a photo block in a
/// chain; the same picture already in that chain is not filed twice.</summary>
internal static class WebGrab
{
    public sealed record Result(bool New, long BlockId);

    /// <param name="x">Left of the frame on the page, 0–1 (with y, w, h); t is the moment of a video frame in seconds.</param>
    public static async Task<Result?> GrabFrameAsync(string url, string dataB64, string mime, double x, double y, double t,
        double w, double h, string? title, long chainId)
    {
        try
        {
            var bytes = Convert.FromBase64String(dataB64);
            return await Task.Run(() => BgStore.Use(s =>
            {
                string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
                var have = s.GetBlocks(chainId).FirstOrDefault(b => b.OcrText != null && b.OcrText.Contains("frame:" + hash));
                if (have != null) return new Result(false, have.Id);
                string ext = mime.Contains("png") ? ".png" : ".jpg";
                string shot = System.IO.Path.Combine(s.ShotsDir, Guid.NewGuid().ToString("N") + ext);
                ShotCrypto.EncryptToFile(bytes, shot);
                var b = s.AddBlock(new Block
                {
                    Title = title ?? "📷 " + (Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "Photo"),
                    AppName = "Image", Proc = "", WindowTitle = url, Target = url, ScreenshotPath = shot,
                    OcrText = $"photo from {url} frame:{hash}", Hwnd = IntPtr.Zero, CreatedUtc = DateTime.UtcNow,
                }, chainId);
                return new Result(true, b.Id);
            }));
        }
        catch (Exception ex) { Log.Write("[grab] frame: " + ex.Message); return null; }
    }
}

public partial class MainWindow
{
    /// <summary>A photo just filed: it gets its title, its words are read, and the chain shows it.</summary>
    private void AfterPhotoDropped(long blockId, long chainId, string title)
    {
        _store.UpdateTitle(blockId, title);
        if (_store.GetBlock(blockId) is { } b) IndexOcrInBackground(b);
        Reload(false);
        if (chainId > 0) OpenSecondChain(chainId, blockId, false);
    }
}
