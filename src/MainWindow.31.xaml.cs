/*
 * Runs two settings features: the never-record list, shown as removable pills, and peer sharing of
 * chains between two running copies of the app. Adding and removing entries saves through Privacy
 * and then rebuilds the pills. On the sending side, ticked blocks or the second-stage chain are
 * offered through ShareWindow. SendChainToAssociateAsync then posts one offer and one request per
 * block. On the receiving side, ApiPeerShare answers the offer after a modal consent window,
 * records the accepted share in _shares, and adds each posted block until the count reaches the
 * sender's total.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Recall;

public partial class MainWindow : Window
{
  // –––––––––––– THE LIBRARY'S NEVER-RECORD PILLS ––––––––––––
  /// <summary>One never-record pill — the entry's name plus a round ✕
  /// well that lights up on hover and takes the entry off the list
  /// when clicked.</summary>
  FrameworkElement NeverChip(string entry)
  {
    // The resting brush is kept so MouseLeave can put the ✕ back to its dim colour after hover
    // turns it white.
    var dim = (Brush)FindResource("Text3");
    var x = new TextBlock { Text = "✕", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = dim,
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    // The transparent background makes the whole 18×18 circle hit-testable, not just the ✕ glyph.
    var xb = new Border { Child = x, CornerRadius = new CornerRadius(9), Width = 18, Height = 18,
                          Margin = new Thickness(7, 0, 0, 0), Background = Brushes.Transparent, Cursor = Cursors.Hand,
                          ToolTip = "Take “" + entry + "” off the list — the work history may picture it again" };
    xb.MouseEnter += (_, _) => { xb.Background = NeverXHover; x.Foreground = Brushes.White; };
    xb.MouseLeave += (_, _) => { xb.Background = Brushes.Transparent; x.Foreground = dim; };
    // Marking the click handled stops it reaching the outer pill; RemoveNeverRecord rebuilds every
    // pill, this one included.
    xb.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; RemoveNeverRecord(entry); };
    var row = new StackPanel { Orientation = Orientation.Horizontal };
    // MaxWidth with ellipsis trimming keeps a long entry from stretching the pill; the full name
    // is still in the pill's tooltip.
    row.Children.Add(new TextBlock { Text = entry, FontSize = 12, Foreground = (Brush)FindResource("Text"),
                                     VerticalAlignment = VerticalAlignment.Center, MaxWidth = 260,
                                     TextTrimming = TextTrimming.CharacterEllipsis });
    row.Children.Add(xb);
    return new Border { Child = row, CornerRadius = new CornerRadius(13), Padding = new Thickness(11, 4, 5, 4),
                        Margin = new Thickness(0, 0, 6, 6), Background = PillOffFill, BorderBrush = PillOffEdge,
                        BorderThickness = new Thickness(1),
                        ToolTip = "The work history never pictures “" + entry + "”" };
  }

  /// <summary>
  /// The Add button and the Enter key in the box both end in AddNeverRecord.
  /// </summary>
  void NeverRecordAdd_Click(object sender, RoutedEventArgs e) => AddNeverRecord();

  void NeverRecordBox_KeyDown(object sender, KeyEventArgs e)
  {
    // Handled so Enter does nothing further in the box once the entry is added.
    if (e.Key == Key.Enter) { e.Handled = true; AddNeverRecord(); }
  }

  /// <summary>What's typed is boiled down to the thing's name before it's
  /// kept; duplicates (any case) are refused.</summary>
  void AddNeverRecord()
  {
    // The length test, the duplicate test and the save all use the cleaned value, not the raw
    // text.
    var name = Privacy.CleanNever(NeverRecordBox.Text);
    // Under two characters after cleaning, empty included, is refused, and the box keeps what was
    // typed so it can be corrected.
    if (name.Length < 2)
    {
      Status.Text = "🚫 Type a program's name (Quicken) or a website (mybank.com), then Add.";
      return;
    }
    // The comparison ignores case, so "MyBank.com" is refused when "mybank.com" is listed; the box
    // is cleared because the entry already exists.
    if (Privacy.NeverList.Contains(name, StringComparer.OrdinalIgnoreCase))
    {
      Status.Text = "🚫 “" + name + "” is already on the list.";
      NeverRecordBox.Clear();
      return;
    }
    // Save first, then refresh, so the pills and the logged count are read from the updated list.
    Privacy.SaveNever(_store, Privacy.NeverList.Append(name));
    NeverRecordBox.Clear();
    RefreshNeverRecord();
    Status.Text = "🚫 “" + name + "” will never be pictured by the work history. Captures you make yourself still work.";
    // One entry logs "1 entry"; three log "3 entries".
    Log.Write($"[watch] never-record list now holds {Privacy.NeverList.Count} entr{(Privacy.NeverList.Count == 1 ? "y" : "ies")}");
  }

  /// <summary>Takes an entry off the list and drops it back into the box,
  /// so a slip is one Add away from undone.</summary>
  void RemoveNeverRecord(string entry)
  {
    // Matching ignores case, so every entry equal to this one apart from case is dropped too.
    Privacy.SaveNever(_store, Privacy.NeverList.Where(x => !x.Equals(entry, StringComparison.OrdinalIgnoreCase)));
    RefreshNeverRecord();
    // The removed entry is put back in the box, so Add restores it.
    NeverRecordBox.Text = entry;
    Status.Text = "🚫 “" + entry + "” is off the list. It's back in the box — press Add if that was a slip.";
    Log.Write($"[watch] never-record list now holds {Privacy.NeverList.Count} entr{(Privacy.NeverList.Count == 1 ? "y" : "ies")}");
  }

  /// <summary>A frozen solid brush for the settings pills.</summary>
  static SolidColorBrush PillBrush(byte r, byte g, byte b)
  {
    // Freezing makes the brush read-only, so one instance can be shared by many pills.
    var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
    brush.Freeze();
    return brush;
  }

  /// <summary>The pills are found ONCE by walking the settings' logical
  /// tree (buttons in a WrapPanel whose Tag is a card key), then
  /// repainted so the open pane's pill wears the ON coat.</summary>
  void PaintSettingsPills(string open)
  {
    try
    {
      // The walk happens only while the cache is null; later calls repaint the same buttons and
      // never look for new ones.
      if (_settingsPills == null)
      {
        // Valid tags are the first item of each SettingsCards entry.
        var keys = SettingsCards().Select(c => c.Item1).ToHashSet();
        void Walk(object node)
        {
          // A button counts only if its Tag is a string naming a card and it sits directly in a
          // WrapPanel; other tagged buttons are ignored.
          if (node is Button b && b.Tag is string k && keys.Contains(k) && b.Parent is WrapPanel)
            _settingsPills!.Add(b);
          if (node is DependencyObject d)
            foreach (var child in LogicalTreeHelper.GetChildren(d)) Walk(child);
        }
        // The list is created before the walk starts because Walk adds straight into it.
        _settingsPills = new List<Button>();
        // The walk recurses through logical children of any DependencyObject; plain children such
        // as strings end that branch.
        Walk(SettingsScroll);
      }
      foreach (var p in _settingsPills)
      {
        // Only the pill whose tag equals the open key goes ON; an unknown key leaves every pill
        // OFF.
        bool on = (string)p.Tag == open;
        p.Background  = on ? PillOnFill : PillOffFill;
        p.BorderBrush = on ? PillOnEdge : PillOffEdge;
      }
    }
    catch (Exception e) { Log.Write("[settings] pills: " + e.Message); }
  }

  /// <summary>
  /// A missing setting reads as an empty string, and the send path treats that as no call name.
  /// </summary>
  string ShareCallName
  {
    get => _store.GetSetting("share:callName") ?? "";
    set => _store.SetSetting("share:callName", value);
  }
  /// <summary>"Let people send me chains" — ON unless someone sets
  /// share:accept=0, and only in builds with peer send switched on.</summary>
  bool ShareAccepting => PeerSendEnabled && _store.GetSetting("share:accept") != "0";

  // ── ASSOCIATES — everyone whose name and address you know, stored as
  //    name|ip lines, plus any peers not already listed by name.
  List<(string name, string ip)> ShareAssociates()
  {
    // Each line is split at its first '|' only, so "Ann|box-7" gives ("Ann", "box-7"); lines with
    // a blank name or blank address are dropped.
    var list = (_store.GetSetting("share:associates") ?? "")
        .Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(l => l.Split('|', 2))
        .Where(p => p.Length == 2 && p[0].Trim().Length > 0 && p[1].Trim().Length > 0)
        .Select(p => (name: p[0].Trim(), ip: p[1].Trim())).ToList();
    // A peer from ParsePeers is added only when no stored associate has the same name ignoring
    // case, so the stored address wins.
    foreach (var (name, ip) in ParsePeers())
        if (!list.Any(a => a.name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            list.Add((name, ip));
    return list;
  }
  /// <summary>
  /// Writes the same name|address line format that ShareAssociates reads back.
  /// </summary>
  void SaveShareAssociates(List<(string name, string ip)> list)
    => _store.SetSetting("share:associates",
        string.Join("\n", list.Select(a => a.name + "|" + a.ip)));

  // ── SENDING — offer → accept → stream.
  void SendTicked_Click(object sender, RoutedEventArgs e)
  {
    // Handled so the click doesn't reach the parent; after that it follows the same send path.
    e.Handled = true;
    ShareSend_Click(sender, e);
  }

  void ShareSend_Click(object sender, RoutedEventArgs e)
  {
    // With the build switch off nothing happens, and ticked blocks keep their ticks.
    if (!PeerSendEnabled) { e.Handled = true; return; }   // build switch — blocks stay open
    // Without Pro the send stops before any chain is built; ApiPeerShare has no such check, so
    // receiving works either way.
    if (!Pro.IsActive(_store))
    {
      Pro.GateHit(_store, "peer-send");
      Status.Text = "💎 Sending chains straight to other ZalveMex users is a Pro feature."
                  + " Add your Pro key under Settings › Pro. Receiving stays free.";
      return;
    }
    try
    {
      // ── ROUTING: ticked blocks (on either stage or in the library)
      //    become a fresh chain to send; otherwise the chain on the
      //    second stage is sent.
      long sid = 0; string sTitle = "";
      // Gathers ticks from every stage chain, the second stage and the library, but only blocks
      // already stored (Id > 0). Grouping by source id keeps one copy of a block ticked in two
      // places.
      var ticked = _chains.SelectMany(c => c.Blocks)
                               .Concat(SecondHost.Content is ChainVM g2 ? g2.Blocks : Enumerable.Empty<BlockVM>())
                               .Concat(LibTicked())
                               .Where(b => b.IsSelected && b.Source.Id > 0)
                               .GroupBy(b => b.Source.Id).Select(g => g.First()).ToList();
      if (ticked.Count > 0)
      {
        var nd = new NameDialog($"Name the chain to send ({ticked.Count} block{(ticked.Count == 1 ? "" : "s")})")
                 { Owner = this };
        // Cancelling the dialog or leaving the name empty aborts with all ticks kept.
        if (nd.ShowDialog() != true || nd.Value.Length == 0) return;
        // The new chain holds the existing blocks by id, not copies. Ticks are then cleared
        // everywhere and the new chain opens on the second stage.
        var fresh = _store.CreateChain(nd.Value, ChainKind.Topic);
        foreach (var tb in ticked) _store.AddExistingToChain(fresh.Id, tb.Source.Id);
        foreach (var c in _chains) foreach (var b in c.Blocks) b.IsSelected = false;
        if (SecondHost.Content is ChainVM g2b) foreach (var b in g2b.Blocks) b.IsSelected = false;
        foreach (var b in AllRailItems) b.IsSelected = false;
        sid = fresh.Id; sTitle = fresh.Title;
        BuildTopicBar(); OpenSecondChain(sid);
      }
      else
      {
        // With nothing ticked, the second-stage chain is sent; an id whose chain no longer exists
        // leaves sid at 0.
        if (_secondChainId > 0) { var g = _store.GetChain(_secondChainId); if (g != null) { sid = g.Id; sTitle = g.Title; } }
        // No ticked blocks and the second stage is EMPTY — nothing to
        // ask to share, so explain it instead of opening an empty send.
        if (sid == 0) { Status.Text = "📤 Load a chain on the second stage, or tick the blocks you want to send."; return; }
      }
      // The card shows the full chain length; the send itself later drops machinery blocks, so the
      // number offered can be lower.
      int count = _store.GetChainOrder(sid).Count;
      var win = new ShareWindow(ChainDisplayName(sTitle), count,
                                ShareCallName.Length > 0 ? ShareCallName : null,
                                TailscaleIp(), ShareAssociates())
      { Owner = this };
      // Copies captured by the Closed handler below.
      long cid = sid; string? title = sTitle;
      win.Closed += (_, _) =>
      {
        // Pairs with the PopupOpening call made before the window is shown.
        PopupClosed();
        // A blank call name from the window never overwrites the saved one; the associate list is
        // saved whatever was picked.
        if (!string.IsNullOrWhiteSpace(win.CallName)) ShareCallName = win.CallName;
        SaveShareAssociates(win.Associates);
        if (win.Picked is { } pk)
        {
          // With no call name even after the window closes, nothing is sent.
          if (ShareCallName.Length == 0) { Status.Text = "📤 Set your call name first (top of the SEND card) so they know who it's from."; return; }
          // Not awaited; SendChainToAssociateAsync catches its own failures and reports them in
          // Status.
          _ = SendChainToAssociateAsync(pk.name, pk.ip, cid, title);
        }
      };
      PopupOpening();
      win.Show(); win.Activate();
    }
    catch (Exception ex) { Log.Write("ShareSend: " + ex.Message); Status.Text = "📤 Couldn't open the send card — see the log."; }
  }

  async Task SendChainToAssociateAsync(string name, string ip, long chainId, string? title)
  {
    try
    {
      // Blocks keep chain order, and any block whose Proc is machinery is left out of both the
      // offer and the stream.
      var ids  = _store.GetChainOrder(chainId);
      var blocks = _store.GetBlocksByIds(ids).OfType<Block>()
                         .Where(b => !Block.IsMachinery(b.Proc)).ToList();
      // The byte estimate counts local files within ShareFileCap plus screenshot files on disk;
      // web targets add nothing.
      long bytes = 0;
      foreach (var b in blocks)
      {
        try { if (!string.IsNullOrEmpty(b.Target) && !b.Target.StartsWith("http") && File.Exists(b.Target)) { long l = new FileInfo(b.Target).Length; if (l <= ShareFileCap) bytes += l; } } catch {}
        try { if (!string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath)) bytes += new FileInfo(b.ScreenshotPath).Length; } catch {}
      }
      Status.Text = $"📤 Asking {name} to accept “{ChainDisplayName(title)}”…";
      // One client serves the offer and every block, with a three-minute timeout on each request.
      using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(3) };
      var offer = JsonSerializer.Serialize(new { from = ShareCallName, chain = title, count = blocks.Count, bytes });
      var resp = await http.PostAsync($"http://{ip}:{CapturePort}/peer/offer",
        new StringContent(offer, System.Text.Encoding.UTF8, "application/json"));
      var raw = await resp.Content.ReadAsStringAsync();
      // A non-success status ends the send before any block goes out.
      if (!resp.IsSuccessStatusCode) { Status.Text = $"📤 {name} answered {(int)resp.StatusCode} — is their ZalveMex running on {ip}?"; return; }
      using var ans = JsonDocument.Parse(raw);
      // "ok": false is a refusal by the receiving program, for example when incoming chains are
      // switched off, and its "error" text is shown.
      if (!ans.RootElement.TryGetProperty("ok", out var aok) || !aok.GetBoolean())
      { var why = ans.RootElement.TryGetProperty("error", out var e2) ? e2.GetString() : "refused";
        Status.Text = $"📤 {name} can't take it right now — {why}."; return; }
      // "ok": true with "accept": false means the person declined in the offer window.
      if (!ans.RootElement.TryGetProperty("accept", out var acc) || !acc.GetBoolean())
      { Status.Text = $"📤 {name} declined “{ChainDisplayName(title)}”."; return; }
      // Every block post carries this id so the receiver can find the chain it created on
      // accepting.
      var share = ans.RootElement.GetProperty("share").GetString() ?? "";
      int sent = 0;
      foreach (var b in blocks)
      {
        // Each block goes in its own request, so at most one file's base64 is built per request.
        string? fileB64 = null, fileName = null, shotB64 = null; bool tooBig = false;
        try
        {
          if (!string.IsNullOrEmpty(b.Target) && !b.Target.StartsWith("http") && File.Exists(b.Target))
          {
            fileName = Path.GetFileName(b.Target);
            // A file over ShareFileCap travels as its name and the tooBig flag, with no contents.
            if (new FileInfo(b.Target).Length <= ShareFileCap)
              fileB64 = Convert.ToBase64String(await File.ReadAllBytesAsync(b.Target));
            else tooBig = true;
          }
        } catch (Exception ex) { Log.Write("share file: " + ex.Message); }
        try
        {
          if (!string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath))
          { var pb = ShotCrypto.DecryptFile(b.ScreenshotPath); if (pb != null) shotB64 = Convert.ToBase64String(pb); }
        } catch (Exception ex) { Log.Write("share shot: " + ex.Message); }
        // "i" is this block's index and "total" the block count; the receiver treats the chain as
        // complete once its count reaches total.
        var body = JsonSerializer.Serialize(new { share, i = sent, total = blocks.Count, from = ShareCallName,
          block = new { title = b.Title, app = b.AppName, proc = b.Proc,
            windowTitle = b.WindowTitle, ocr = b.OcrText,
            url = b.Target != null && b.Target.StartsWith("http") ? b.Target : null,
            fileName, fileB64, tooBig, shotB64, created = b.CreatedUtc.ToString("O") } });
        Status.Text = $"📤 Sending “{ChainDisplayName(title)}” to {name} — block {sent + 1} of {blocks.Count}…";
        var r2 = await http.PostAsync($"http://{ip}:{CapturePort}/peer/chain",
          new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
        // A failed block stops the loop; blocks already posted stay with the receiver.
        if (!r2.IsSuccessStatusCode) { Status.Text = $"📤 Stopped at block {sent + 1}: {name} answered {(int)r2.StatusCode}."; return; }
        sent++;
        fileB64 = null; fileName = null; shotB64 = null;
      }
      Status.Text = $"📤 “{ChainDisplayName(title)}” delivered to {name} — {sent} block{(sent == 1 ? "" : "s")}.";
      Log.Write($"[share] sent chain {chainId} \"{title}\" ({sent} blocks) to {name} @ {ip}");
    }
    catch (Exception ex) { Log.Write("share send: " + ex.Message); Status.Text = $"📤 Couldn't reach {name} at {ip} — is their ZalveMex running and Tailscale up?"; }
  }

  /// <summary>
  /// Handles the "offer" and "chain" routes and always returns a JSON string; failures come back as
  /// "ok": false rather than as exceptions.
  /// </summary>
  string ApiPeerShare(string route, string body, string fromIp)
  {
    // Returns an empty string when the property is missing or not a JSON string.
    static string S(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    try
    {
      using var doc = JsonDocument.Parse(body);
      var root = doc.RootElement;
      if (route == "offer")
      {
        // With incoming switched off, the offer is refused without showing any window.
        if (!ShareAccepting) return "{\"ok\":false,\"error\":\"incoming chains are switched off\"}";
        // A sender with no name is shown by its address; a chain with no title gets "Untitled
        // chain".
        var from  = S(root, "from");   if (from.Length == 0) from = fromIp;
        var title = S(root, "chain");  if (title.Length == 0) title = "Untitled chain";
        // Count and bytes are only shown in the offer window; a non-numeric value throws and comes
        // back as "receiver error".
        int count = root.TryGetProperty("count", out var c) ? c.GetInt32() : 0;
        long bytes = root.TryGetProperty("bytes", out var bb) ? bb.GetInt64() : 0;

        // CONSENT FIRST — the offer window is modal, so the verdict lands
        // before the reply does.
        if (!_slidOut) SlideOut();
        var offerWin = new ShareOfferWindow(from, ChainDisplayName(title), count, bytes, fromIp) { Owner = this };
        try { CaptureSound.Play(); } catch {}
        offerWin.ShowDialog();
        if (!offerWin.Accepted)
        {
          Log.Write("[share] declined \"" + title + "\" from " + from);
          return "{\"ok\":true,\"accept\":false}";
        }

        var stack = title;
        // A title clash adds the sender, e.g. "Notes" from Ann becomes "Notes · from Ann".
        if (_store.FindChainByTitle(stack) != null) stack = title + " · from " + from;
        var ch = _store.CreateChain(stack, ChainKind.Topic);
        // The share record holds the new chain id, the sender, the chain title and a received
        // count starting at 0.
        var shareId = Guid.NewGuid().ToString("N");
        _shares[shareId] = (ch.Id, from, stack, 0);
        Status.Text = $"📨 Accepting “{ChainDisplayName(title)}” from {from} — {count} block{(count == 1 ? "" : "s")} on the way…";
        Log.Write($"[share] accepted \"{title}\" from {from} ({fromIp}) → chain {ch.Id}");
        return JsonSerializer.Serialize(new { ok = true, accept = true, share = shareId });
      }
      if (route == "chain")
      {
        var shareId = S(root, "share");
        // Block posts whose share id wasn't handed out by an accepted offer are refused.
        if (!_shares.TryGetValue(shareId, out var sh)) return "{\"ok\":false,\"error\":\"unknown share\"}";
        var b = root.GetProperty("block");
        string? target = null;
        // A URL becomes the target only when Parcel.SafeWebUrl returns it non-null; otherwise the
        // file fields are tried.
        var url = Parcel.SafeWebUrl(S(b, "url"));
        if (url != null) target = url;
        else
        {
          var fileB64 = S(b, "fileB64");
          var fileName = S(b, "fileName");
          if (fileB64 is { Length: > 0 } && fileName is { Length: > 0 })
          {
            try
            {
              // Each file gets its own random folder, so two blocks with the same file name don't
              // overwrite each other. GetFileName drops any directory part of the sent name.
              var dir = Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
              Directory.CreateDirectory(dir);
              target = Path.Combine(dir, Path.GetFileName(fileName));
              File.WriteAllBytes(target, Convert.FromBase64String(fileB64));
            }
            catch (Exception ex) { Log.Write("share file save: " + ex.Message); }
          }
        }
        string? shotPath = null;
        var shotB64 = S(b, "shotB64");
        if (shotB64 is { Length: > 0 })
        {
          // The screenshot is stored encrypted under a random thumb_ name in the shots folder.
          try { shotPath = Path.Combine(_store.ShotsDir, $"thumb_{Guid.NewGuid():N}.png");
                ShotCrypto.EncryptToFile(Convert.FromBase64String(shotB64), shotPath); }
          catch (Exception ex) { Log.Write("share shot save: " + ex.Message); }
        }
        var tooBig = b.TryGetProperty("tooBig", out var tb2) && tb2.ValueKind == JsonValueKind.True;
        var title = S(b, "title"); if (title.Length == 0) title = "Received block";
        // The sender's round-trip timestamp is converted to UTC; a missing or unreadable one
        // becomes the time of arrival.
        var created = DateTime.TryParse(S(b, "created"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var cd) ? cd.ToUniversalTime() : DateTime.UtcNow;
        // A received block has no local process or window, so Proc is empty and Hwnd zero. OcrText
        // folds in the title, the sent text, any oversize note and the sender so all of them can
        // be searched.
        _store.AddBlock(new Block {
          Title = title, AppName = S(b, "app").Length > 0 ? S(b, "app") : "File", Proc = "", ExePath = null,
          WindowTitle = S(b, "windowTitle"), Target = target, ScreenshotPath = shotPath,
          OcrText = $"{title} {S(b, "ocr")} {(tooBig ? $"(file {S(b, "fileName")} was over 200 MB and stayed with {sh.From})" : "")} from {sh.From}",
          Hwnd = IntPtr.Zero, CreatedUtc = created
        }, sh.Sid);
        // The tuple is a value copy, so the incremented count must be written back into the
        // dictionary.
        sh.Got++; _shares[shareId] = sh;
        int total = root.TryGetProperty("total", out var to) ? to.GetInt32() : 0;
        // With total 3, the third post completes the chain; a missing total reads as 0, so the
        // first block completes it.
        if (sh.Got >= total)
        {
          // Removing the id means any later post carrying it is refused as an unknown share.
          _shares.Remove(shareId);
          BuildTopicBar(); if (!_slidOut) SlideOut();
          OpenSecondChain(sh.Sid);
          Status.Text = $"📨 “{ChainDisplayName(sh.Stack)}” from {sh.From} — {sh.Got} block{(sh.Got == 1 ? "" : "s")} — is on your second stage.";
          Log.Write($"[share] received chain {sh.Sid} \"{sh.Stack}\" ({sh.Got} blocks) from {sh.From}");
        }
        else Status.Text = $"📨 Receiving “{ChainDisplayName(sh.Stack)}” from {sh.From} — {sh.Got} of {total}…";
        return "{\"ok\":true}";
      }
      // Any other route gets a JSON refusal.
      return "{\"ok\":false,\"error\":\"unknown route\"}";
    }
    catch (Exception ex) { Log.Write("share recv: " + ex.Message); return "{\"ok\":false,\"error\":\"receiver error\"}"; }
  }

  void ShareAccept_Changed(object sender, RoutedEventArgs e)
  {
    // Skips the change event that fires while the settings are first being filled in.
    if (_settingsInit) return;   // the initial SetChecked fires this too
    // Stored as "1" or "0"; ShareAccepting treats anything but "0" as on, an unset value included.
    _store.SetSetting("share:accept", ShareAcceptToggle.IsChecked == true ? "1" : "0");
    Log.Write("[share] incoming chains " + (ShareAcceptToggle.IsChecked == true ? "ON" : "OFF"));
  }
}
