/*
 * Handles the play-chain side of the main window: it names and creates a chain from the bench's
 * name box, copies blocks into typed chains, and marks chains for the phone push. A chain is a
 * block with the playlist proc. Its track ids live in an "@tracks=" meta line, and an "@plkind="
 * line fixes which blocks it accepts. An add runs CopyIntoPlaylist and then FinalizePlaylistAdds,
 * which rewrites that line and syncs the mounted player. Rolling opens items in turn on a timer
 * kept in shared fields until StopRoll clears them. The file also cuts holes in embedded video
 * windows so block popups show over them, and polls the subscription state off the UI thread,
 * applying the answer back on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow
{
  // ── the bench's name box: focus, keys, leaving it ──
  private void FocusBenchNameBox()
  {
    // Only acts while the bench is naming or renaming a chain, the only times the name box is
    // shown.
    if (SecondHost.Content is not ChainVM cv || (!cv.IsNaming && !cv.NameEditing)) return;
    // Deferred at Input priority so the templated box has a chance to be realized before it is
    // looked up.
    Dispatcher.BeginInvoke(new Action(() =>
    {
      var box = FindByTag<TextBox>(SecondHost, "PlNameBox");
      if (box != null)
      {
        box.Focus();
        // Sets both logical and keyboard focus so typing goes straight into the box.
        Keyboard.Focus(box);
      }
    }), DispatcherPriority.Input);
  }

  // ENTER names the chain and creates it; Esc leaves the lid alone.
  private async void BenchNameBox_KeyDown(object sender, KeyEventArgs e)
  {
    if (sender is not TextBox tb) return;
    var cv = tb.DataContext as ChainVM;
    // Renaming an existing chain goes entirely through UnsavedNameBoxKey; the create path below is
    // only for a new chain.
    if (cv != null && cv.NameEditing)
    {
      UnsavedNameBoxKey(tb, cv, e);
      return;
    }
    if (e.Key == Key.Escape)
    {
      e.Handled = true;
      HideUpperInstructions();
      CloseSecondChain(true);
      return;
    }
    if (e.Key != Key.Enter) return;
    e.Handled = true;
    var name = tb.Text.Trim();
    // The name is trimmed first, so "   " counts as empty and the box stays open with a hint.
    if (name.Length == 0)
    { ShowUpperInstructions("🎛 It needs a name — ", "type one, or Esc to cancel", false); return; }
    // While this flag is set, BenchNameBox_LostFocus ignores focus loss, so the bench isn't closed
    // mid-creation; finally clears it even if creation throws.
    _plNameCommitted = true;
    try { await CreateNamedPlaylist(name); }
    finally { _plNameCommitted = false; }
  }

  private void BenchNameBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
  {
    if (_plNameCommitted) return;
    if (sender is TextBox tb && tb.DataContext is ChainVM cv)
    {
      if (cv.NameEditing) { UnsavedNameBoxLeft(tb, cv); return; }
      // An empty naming box closes the bench when focus leaves; one holding text stays open.
      if (cv.IsNaming && string.IsNullOrWhiteSpace(tb.Text)) CloseSecondChain(true);
    }
  }

  // ── play chains: create, sweep, pour, add ──
  private async Task CreateNamedPlaylist(string name)
  {
    // Every new chain is filed under the MusicListsChain chain, created if absent; a non-positive
    // id means the store couldn't supply it.
    var chainId = _store.GetOrCreateChainByTitle(MusicListsChain); // filed on 🎼 Music Chains
    if (chainId <= 0) { Status.Text = "🎛 Couldn't reach 🎼 Music Chains."; return; }
    // The answer is one of the keys "music", "movie" or "any", or null when cancelled; the prompt
    // shows at most 40 characters of the name.
    var kind = await AskGrabKindAsync($"What kind of chain is \"{Trunc(name, 40)}\"?", new (string, string, string, string, Color)[]
    {
      ("music", "🎵", "Music", "songs — audio blocks only", Color.FromRgb(0x2D, 0x6C, 0xDF)),
      ("movie", "🎬", "Movies", "video blocks, watched in a row", Color.FromRgb(0xE1, 0x66, 0x2B)),
      ("any",   "🌀", "Anything", "any block — rolls through, opening each", Color.FromRgb(0x5B, 0x3F, 0xE0)),
    });
    if (kind == null)
    {
      HideUpperInstructions();
      CloseSecondChain(true);
      return;
    }
    // Any other kind falls back to the music emoji and word.
    var emoji = kind switch { "movie" => "🎬", "any" => "🌀", _ => "🎵" };
    var word = kind switch { "movie" => "movie", "any" => "anything", _ => "music" };
    // The text field gets the kind word and name, e.g. "movie playlist Friday", so the chain's
    // text carries both.
    var pl = _store.AddBlock(new Block
    {
      Title = emoji + " " + name,
      AppName = "Playlist",
      Proc = PlaylistProc,
      OcrText = word + " playlist " + name,
      Hwnd = IntPtr.Zero,
      CreatedUtc = DateTime.UtcNow,
    }, chainId);
    // PlaylistKind reads this line back whenever tracks are added, deciding what the chain
    // accepts.
    _store.SetMeta(pl.Id, "@plkind=" + kind);
    Reload(false);
    // Re-read after Reload to get the stored copy, falling back to the block AddBlock returned.
    var fresh = _store.GetBlock(pl.Id) ?? pl;
    OpenPlaylistBench(fresh);
    if (kind == "music")
    {
      // A music chain gets an empty player mounted at once, at index 0 and time zero.
      MountMusicPlayer(fresh, new List<Block>(), 0, TimeSpan.Zero, true);
      PaintBenchTransport();
    }
    Status.Text = $"🎛 Chain \"{name}\" created.";
    Log.Write($"[playlist] created {pl.Id} \"{pl.Title}\" ({kind})");
  }

  // Empty playlists still wearing the placeholder title, left behind by an interrupted naming.
  private void SweepUnnamedPlaylists()
  {
    try
    {
      // Matches placeholder titles such as "🎵 New music playlist" once PlaylistBaseTitle has
      // trimmed them; a placeholder chain that already has tracks is kept.
      var ids = _store.FindBlocksByApp("Playlist")
        .Where(b => b.Proc == PlaylistProc
                    && Regex.IsMatch(PlaylistBaseTitle(b.Title), @"^\S+\s+New (music|movie|anything) playlist$")
                    && PlaylistTrackIds(b.Id).Count == 0)
        .Select(b => b.Id)
        .ToList();
      if (ids.Count == 0) return;
      _store.SoftDelete(ids);
      Log.Write($"[playlist] swept {ids.Count} unnamed empty playlist(s) left behind by an interrupted naming");
      Reload(false);
    }
    catch (Exception ex) { Log.Write("SweepUnnamedPlaylists: " + ex.Message); }
  }

  // One-time: takes the item count off playlist names.
  private void StripPlaylistCounts()
  {
    try
    {
      // The setting makes this a one-time pass per store; it is written even when nothing was
      // stripped.
      if (_store.GetSetting("pl:countsStripped") == "1") return;
      var stripped = 0;
      foreach (var pl in _store.FindBlocksByApp("Playlist").Where(b => b.Proc == PlaylistProc))
      {
        var bare = PlaylistBaseTitle(pl.Title);
        // A title that would strip to nothing is left as it was, so no chain ends up nameless.
        if (bare != pl.Title && bare.Length != 0)
        {
          _store.UpdateTitle(pl.Id, bare);
          stripped++;
        }
      }
      _store.SetSetting("pl:countsStripped", "1");
      if (stripped == 0) return;
      Log.Write($"[playlist] took the item count off {stripped} playlist name(s)");
      Reload(false);
    }
    catch (Exception ex) { Log.Write("StripPlaylistCounts: " + ex.Message); }
  }

  /// <summary>
  /// Drops the chain currently being named; the id is zeroed first so a repeat call does nothing.
  /// </summary>
  private void DiscardUnnamedPlaylist()
  {
    var id = _namingPlaylistId;
    if (id <= 0) return;
    _namingPlaylistId = 0L;
    HideUpperInstructions();
    try
    {
      // If that chain is playing, music stops first; a failure there is swallowed so the delete
      // still happens.
      if (_musicBlock?.Id == id)
      {
        try { StopMusic(false); } catch { }
      }
      _store.SoftDelete(new[] { id });
      Log.Write($"[playlist] unnamed playlist {id} discarded");
      Status.Text = "🎛 Unnamed chain discarded — a chain needs a name to be kept.";
    }
    catch (Exception ex) { Log.Write("discard unnamed playlist: " + ex.Message); }
    // The reload is queued at Background priority, after the work already pending.
    Dispatcher.BeginInvoke(new Action(() => Reload(false)), DispatcherPriority.Background);
  }

  // Every track of the source that the target doesn't hold yet, checked against the target's kind.
  private (int Added, int Refused) PourPlaylistInto(Block target, Block source)
  {
    // Pouring a chain into itself adds and refuses nothing.
    if (target.Id == source.Id) return (0, 0);
    var ids = PlaylistTrackIds(target.Id);
    var kind = PlaylistKind(target.Id);
    var libChain = _store.GetOrCreateChainByTitle(PlaylistLibraryChain);
    // Tracks are compared by lowercased Target, or Title when Target is null, so "C:\Music\A.mp3"
    // and "c:\music\a.mp3" match. The set is seeded with the target's tracks, and duplicates
    // inside the source are skipped too; skipped tracks count as neither added nor refused.
    var seen = new HashSet<string>(ids.Select(_store.GetBlock).Where(b => b != null)
      .Select(b => (b!.Target ?? b.Title).ToLowerInvariant()));
    int added = 0, refused = 0;
    foreach (var track in PlaylistTrackIds(source.Id).Select(_store.GetBlock).Where(b => b != null))
    {
      if (!seen.Add((track!.Target ?? track.Title).ToLowerInvariant())) continue;
      // The shared ids list grows with each copy; announceRefusal is false so a batch shows no
      // message per refused track.
      if (CopyIntoPlaylist(target, track, kind, libChain, ids, false)) added++;
      else refused++;
    }
    // The track line and title are written once for the whole pour, and only if something was
    // added.
    if (added > 0) FinalizePlaylistAdds(target, ids);
    Log.Write($"[playlist] poured \"{source.Title}\" into \"{target.Title}\" — {added} added, {refused} refused");
    return (added, refused);
  }

  /// <summary>
  /// A refused block returns false and leaves the chain's meta untouched.
  /// </summary>
  private bool AddBlockToTypedPlaylist(Block pl, Block src, bool announceRefusal = true)
  {
    var ids = PlaylistTrackIds(pl.Id);
    var libChain = _store.GetOrCreateChainByTitle(PlaylistLibraryChain);
    if (!CopyIntoPlaylist(pl, src, PlaylistKind(pl.Id), libChain, ids, announceRefusal)) return false;
    FinalizePlaylistAdds(pl, ids);
    return true;
  }

  // A music chain takes songs and YouTube tracks, a movie chain takes videos, anything else takes all.
  private bool CopyIntoPlaylist(Block pl, Block src, string kind, long libChain, List<long> ids, bool announceRefusal)
  {
    // Chains never go inside chains.
    if (src.Proc == PlaylistProc) return false;
    // Extensions are matched case-insensitively on Target; a block with no Target is neither audio
    // nor video, so a music chain takes it only through IsYouTubeTrack.
    var isAudio = TargetHasExt(src, ".mp3", ".wav", ".m4a", ".flac", ".ogg");
    var isVideo = TargetHasExt(src, ".mp4", ".mov", ".avi", ".mkv", ".webm", ".wmv");
    var fits = kind switch
    {
      "music" => isAudio || IsYouTubeTrack(src),
      "movie" => isVideo,
      _ => true,
    };
    if (!fits)
    {
      if (announceRefusal)
        ShowUpperInstructions(kind == "music" ? "🎵 That chain takes SONGS — " : "🎬 That chain takes VIDEOS — ",
          "\"" + Trunc(src.Title, 40) + "\" isn't one.", false);
      return false;
    }
    // The chain holds copies, not the source: each copy is filed in the library chain with Hwnd
    // cleared, keeping the source's creation time, and its id is appended for the caller to write.
    var copy = _store.AddBlock(new Block
    {
      Title = src.Title,
      AppName = src.AppName,
      Proc = src.Proc,
      ExePath = src.ExePath,
      WindowTitle = src.WindowTitle,
      Target = src.Target,
      ScreenshotPath = src.ScreenshotPath,
      OcrText = src.OcrText,
      Hwnd = IntPtr.Zero,
      CreatedUtc = src.CreatedUtc,
    }, libChain);
    ids.Add(copy.Id);
    return true;
  }

  private void FinalizePlaylistAdds(Block pl, List<long> ids)
  {
    // Rewrites the track line as comma-joined ids, e.g. "@tracks=12,15,40".
    MetaUpsertLine(pl.Id, "@tracks=", string.Join(",", ids));
    // Any count suffix comes off the title on each add, in the store and in memory.
    var bare = PlaylistBaseTitle(pl.Title);
    if (bare != pl.Title)
    {
      _store.UpdateTitle(pl.Id, bare);
      pl.Title = bare;
    }
    // A chain already offered to the phone has its stamp renewed to now.
    if (PhonePushStamp(pl.Id) > 0) MarkForPhone(pl.Id);
    SyncMountedPlaylist(pl.Id);
  }

  private void AddToList_Click(object sender, RoutedEventArgs e)
  {
    // Gathers ticked blocks across every chain's filtered view, leaving chains themselves out.
    var picked = _chains.SelectMany(c => c.FilteredBlocks)
      .Where(b => b.IsSelected && b.Source.Proc != PlaylistProc)
      .Select(b => b.Source)
      .ToList();
    if (picked.Count == 0) { Status.Text = "🎛 Tick some blocks first, then ADD TO CHAIN."; return; }
    // Offers the existing chains, newest first by id.
    var lists = _store.GetBlocks(_store.GetOrCreateChainByTitle(MusicListsChain))
      .Where(b => b.Proc == PlaylistProc)
      .OrderByDescending(b => b.Id)
      .ToList();
    if (lists.Count == 0)
    { ShowUpperInstructions("🎛 No play chains yet — ", "make one with the PLAY CHAIN button first.", false); return; }
    var pick = PlaylistPick.Ask(this, lists, picked.Count);
    if (pick.Cancelled) return;
    // The picker's new-chain choice isn't handled here; the user is sent to the PLAY CHAIN button.
    if (pick.NewList || pick.Chosen == null)
    { ShowUpperInstructions("🎛 Make the new chain with the ", "PLAY CHAIN button — then ADD TO CHAIN.", false); return; }
    int added = 0, refused = 0;
    foreach (var b in picked)
    {
      if (AddBlockToTypedPlaylist(pick.Chosen, b, false)) added++;
      else refused++;
    }
    // All ticks are cleared after the add, refused blocks included.
    foreach (var vm in _chains.SelectMany(c => c.FilteredBlocks)) vm.IsSelected = false;
    UpdateSelectionBar();
    Reload(false);
    // Strips a trailing count such as " · 12 tracks" from the title for the status line.
    var title = Regex.Replace(pick.Chosen.Title, @"\s*·\s*\d+\s*(item|track)s?$", "");
    Status.Text = refused != 0
      ? $"🎛 Added {added} to \"{Trunc(title, 40)}\" — {refused} refused (wrong type for that chain)."
      : $"🎛 Added {added} block{(added == 1 ? "" : "s")} to \"{Trunc(title, 40)}\".";
  }

  // The tile a drag hovers over wears a gold border; the previous one gets its own back.
  private void PlInvite(FrameworkElement? tile)
  {
    // Hovering the same tile again changes nothing.
    if (ReferenceEquals(_plInviteTile, tile)) return;
    // The previous tile gets back its saved brush; null or a non-Border tile just clears the
    // highlight.
    if (_plInviteTile is Border old) old.BorderBrush = _plInviteWas;
    _plInviteTile = null;
    _plInviteWas = null;
    if (tile is Border b)
    {
      _plInviteTile = b;
      _plInviteWas = b.BorderBrush;
      b.BorderBrush = Ui.Brush("#C0A265");
    }
  }

  // ── the phone push ──
  private static string PhonePushKey(long plId) => $"phonePush:{plId}";

  /// <summary>
  /// The stamp is the UTC ticks of the last mark; a missing, empty or unparseable setting reads as
  /// 0, meaning off.
  /// </summary>
  internal long PhonePushStamp(long plId) =>
    long.TryParse(_store.GetSetting(PhonePushKey(plId)), out var stamp) ? stamp : 0L;

  internal void MarkForPhone(long plId) =>
    _store.SetSetting(PhonePushKey(plId), DateTime.UtcNow.Ticks.ToString());

  private void BenchPhone_Click(object sender, RoutedEventArgs e)
  {
    if (_secondPlaylistId <= 0) return;
    var pl = _store.GetBlock(_secondPlaylistId);
    if (pl == null) return;
    var wasOn = PhonePushStamp(pl.Id) > 0;
    if (wasOn)
    {
      // Turning off writes an empty string, which PhonePushStamp reads back as 0.
      _store.SetSetting(PhonePushKey(pl.Id), "");
      BenchSay("📱 Off the phone — ", "it keeps whatever it already pulled.");
    }
    else
    {
      // Turning on needs Pro; without it the gate hit is recorded and nothing is marked.
      if (!Pro.IsActive(_store))
      {
        Pro.GateHit(_store, "phone-push");
        BenchSay("📱 One-click push to the phone is Pro — ", "free phones can still pull this chain by tapping it in their Music tab.");
        return;
      }
      var foi = PlaylistTrackIds(pl.Id).Select(_store.GetBlock).OfType<Block>().ToList();
      // Only tracks whose Target file exists on disk count as sendable; IsYouTubeTrack items are
      // counted apart and never sent.
      var local = foi.Count(t => !string.IsNullOrEmpty(t.Target) && System.IO.File.Exists(t.Target) && !IsYouTubeTrack(t));
      var yt = foi.Count(IsYouTubeTrack);
      if (local == 0)
      { BenchSay("📱 Nothing here can go to the phone — ", yt > 0 ? $"its {yt} YouTube video{(yt == 1 ? "" : "s")} stay on YouTube; add songs from your drives to send them." : "add some songs first."); return; }
      MarkForPhone(pl.Id);
      BenchSay("📱 Sent " + $"{local} song{(local == 1 ? "" : "s")} to the phone — ",
        "they land the next time ZalveMex opens there" + (yt > 0 ? $" ({yt} YouTube video{(yt == 1 ? "" : "s")} stay on YouTube)." : "."));
    }
    PaintBenchPhone();
    Log.Write($"[phone] list {pl.Id} \"{pl.Title}\" — offered={!wasOn}");
  }

  internal void PaintBenchPhone()
  {
    if (SecondHost.Content is not ChainVM cv || !cv.IsBench) return;
    // The phone button shows on only while the bench's chain has a nonzero stamp.
    cv.BenchPhoneOn = _secondPlaylistId > 0 && PhonePushStamp(_secondPlaylistId) > 0;
  }

  private static bool TargetHasExt(Block b, params string[] exts) =>
    !string.IsNullOrEmpty(b.Target) && exts.Any(x => b.Target.EndsWith(x, StringComparison.OrdinalIgnoreCase));

  // ── rolling a chain: each item opened in turn on a timer; clicking the chain again stops it ──
  private void RollPlaylist(Block pl)
  {
    // Clicking the chain that is rolling stops it; any other roll is stopped before this one
    // starts.
    if (_rollTimer != null && _rollPlId == pl.Id) { StopRoll("⏹ Chain stopped."); return; }
    StopRoll(null);
    _rollItems = PlaylistTrackIds(pl.Id).Select(_store.GetBlock).Where(b => b != null).ToList()!;
    if (_rollItems.Count == 0)
    { ShowUpperInstructions("🌀 This chain is empty — ", "drag blocks onto it first.", false); return; }
    _rollPlId = pl.Id;
    _rollIdx = 0;
    var dwell = 20;
    foreach (var line in (_store.GetMeta(pl.Id) ?? "").Split('\n'))
    {
      // An "@dwell=" meta line sets seconds per item: "@dwell=45" gives 45s, while "@dwell=2" or a
      // bad number keeps the default 20; the last valid line wins.
      if (line.StartsWith("@dwell=") && int.TryParse(line.Substring(7), out var secs) && secs >= 3) dwell = secs;
    }
    _rollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(dwell) };
    _rollTimer.Tick += (_, _) => RollAdvance(1);
    // The first item opens at once; each timer tick then opens the next.
    RollOpenCurrent();
    _rollTimer.Start();
    ShowUpperInstructions("🌀 Rolling — ", $"{_rollItems.Count} item(s), {dwell}s each. Click the chain again to stop.", false);
  }

  private void RollAdvance(int step)
  {
    if (_rollItems.Count == 0) { StopRoll(null); return; }
    // Adding Count before the modulo keeps step -1 non-negative: with 5 items at index 0,
    // (0-1+5)%5 = 4. The index wraps, so the roll loops until stopped.
    _rollIdx = (_rollIdx + step + _rollItems.Count) % _rollItems.Count;
    RollOpenCurrent();
  }

  private void RollOpenCurrent()
  {
    var item = _rollItems[_rollIdx];
    try
    {
      // Items with no Target only update the status; open errors are logged so the timer keeps
      // going.
      if (!string.IsNullOrEmpty(item.Target)) BlockOpener.Open(item);
      Status.Text = $"🌀 {_rollIdx + 1}/{_rollItems.Count}  ·  {Trunc(item.Title, 40)}";
    }
    catch (Exception ex) { Log.Write("roll open: " + ex.Message); }
  }

  private void StopRoll(string? status)
  {
    // A null status stops silently, as when a new roll replaces the old one.
    _rollTimer?.Stop();
    _rollTimer = null;
    _rollItems = new List<Block>();
    _rollPlId = 0L;
    if (status != null) Status.Text = status;
  }

  // ── block popups over the embedded video windows: holes cut in the video window's region ──
  private void WirePopupHoles()
  {
    // The handlers are attached once only.
    if (_holesWired) return;
    _holesWired = true;
    HoverOverlay.IsVisibleChanged += (_, _) => PopupHolesChanged();
    WhyCard.IsVisibleChanged += (_, _) => PopupHolesChanged();
    HoverOverlay.SizeChanged += (_, _) => PopupHolesChanged();
    WhyCard.SizeChanged += (_, _) => PopupHolesChanged();
  }

  private bool AnyBlockPopup => HoverOverlay.IsVisible || WhyCard.IsVisible;

  private void PopupHolesChanged()
  {
    // With a popup up over an embedded web host, holes are cut after layout, then re-cut every 100
    // ms so they follow the popup; removing the handler before adding it keeps a single
    // subscription.
    if (AnyBlockPopup && (_mvWeb != null || _streamWeb != null))
    {
      Dispatcher.BeginInvoke(new Action(CutPopupHoles), DispatcherPriority.Loaded);
      _holeTimer ??= new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
      _holeTimer.Tick -= HoleTimer_Tick;
      _holeTimer.Tick += HoleTimer_Tick;
      _holeTimer.Start();
      return;
    }
    // Otherwise the timer stops and one more pass restores the windows.
    _holeTimer?.Stop();
    CutPopupHoles();
  }

  private void HoleTimer_Tick(object? s, EventArgs e)
  {
    if (!AnyBlockPopup)
    {
      _holeTimer?.Stop();
      CutPopupHoles();
      return;
    }
    CutPopupHoles();
  }

  private void CutPopupHoles()
  {
    // This combine mode subtracts the second region from the first.
    const int RgnDiff = 4; // RGN_DIFF
    try
    {
      foreach (var web in new[] { _mvWeb, _streamWeb })
      {
        if (web == null) continue;
        IntPtr hwnd;
        // A host whose handle can't be read is skipped.
        try { hwnd = ((HwndHost)web).Handle; }
        catch { continue; }
        if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out HoleRect rect)) continue;
        int w = rect.Right - rect.Left;
        int h = rect.Bottom - rect.Top;
        var holes = new List<(int, int, int, int)>();
        if (web.IsVisible && w > 0 && h > 0)
        {
          foreach (var pop in new FrameworkElement[] { HoverOverlay, WhyCard })
          {
            if (!pop.IsVisible || pop.ActualWidth <= 0 || PresentationSource.FromVisual(pop) == null) continue;
            var p0 = pop.PointToScreen(new Point(0, 0));
            var p1 = pop.PointToScreen(new Point(pop.ActualWidth, pop.ActualHeight));
            // Popup corners go to screen coordinates, padded 1px outward and clamped to the
            // window, then made window-relative: with the window at left 100 and the popup at x
            // 300.4–500.6, that is 299–502 on screen, 199–402 in the window.
            int left = Math.Max((int)Math.Floor(Math.Min(p0.X, p1.X)) - 1, rect.Left);
            int top = Math.Max((int)Math.Floor(Math.Min(p0.Y, p1.Y)) - 1, rect.Top);
            int right = Math.Min((int)Math.Ceiling(Math.Max(p0.X, p1.X)) + 1, rect.Right);
            int bottom = Math.Min((int)Math.Ceiling(Math.Max(p0.Y, p1.Y)) + 1, rect.Bottom);
            if (right > left && bottom > top)
              holes.Add((left - rect.Left, top - rect.Top, right - rect.Left, bottom - rect.Top));
          }
        }
        // The signature of size and holes lets unchanged passes be skipped; a window with no
        // record and no holes is skipped too.
        var sig = holes.Count == 0 ? "" : $"{w}x{h}:" + string.Join(";", holes);
        var had = _holes.TryGetValue(hwnd, out var was) && was.Length > 0;
        if (was != null ? was == sig : sig.Length == 0) continue;
        _holes[hwnd] = sig;
        if (holes.Count == 0)
        {
          // A null region makes the whole window visible again.
          SetWindowRgn(hwnd, IntPtr.Zero, true);
          if (had) Log.Write("[popup-hole] popup gone — the video window is whole again");
        }
        else
        {
          if (!had) Log.Write($"[popup-hole] a block popup overlaps the video — cut {holes.Count} hole(s) in its window ({w}x{h})");
          // Starts from the full window and subtracts each hole, deleting each hole region once
          // combined.
          var rgn = CreateRectRgn(0, 0, w, h);
          foreach (var (l, t, r, b) in holes)
          {
            var hole = CreateRectRgn(l, t, r, b);
            CombineRgn(rgn, rgn, hole, RgnDiff);
            DeleteObject(hole);
          }
          // On success the window owns the region; it is deleted here only when the call fails.
          if (SetWindowRgn(hwnd, rgn, true) == 0) DeleteObject(rgn);
        }
      }
      // With no popup up, the records are cleared so the next popup starts fresh.
      if (!AnyBlockPopup) _holes.Clear();
    }
    catch (Exception ex) { Log.Write("[popup-hole] " + ex.Message); }
  }

  // ── the Pro subscription check: at start, then every 6 hours ──
  private void StartProSubCheck()
  {
    try
    {
      // Checks once at start, then on each 6-hour tick.
      CheckProSub(false);
      _proSubTick ??= new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
      _proSubTick.Tick += (_, _) => CheckProSub(false);
      _proSubTick.Start();
    }
    catch (Exception ex) { Log.Write("[pro-sub] start: " + ex.Message); }
  }

  private void CheckProSub(bool force, Action<Pro.SubState?>? done = null)
  {
    try
    {
      var key = _store.GetSetting("pro:key") ?? "";
      // Only subscription keys are checked, one request at a time; done receives null whenever no
      // request is made.
      if (!Pro.IsSubscriptionKey(key) || _proSubBusy) { done?.Invoke(null); return; }
      var sub = Pro.ReadSub(_store);
      // Without force, a check already recorded today (UTC) isn't repeated.
      if (!force && sub.Checked is DateTime checkedAt && checkedAt.Date == DateTime.UtcNow.Date)
      { done?.Invoke(null); return; }
      // Even forced, attempts are at least two minutes apart.
      if (DateTime.UtcNow - _proSubLastTry < TimeSpan.FromMinutes(2)) { done?.Invoke(null); return; }
      _proSubLastTry = DateTime.UtcNow;
      _proSubBusy = true;
      var url = Pro.LicenceBase(_store);
      // The request runs on a pool thread; its answer is applied on the dispatcher because it
      // touches the store and UI.
      Task.Run(async () =>
      {
        var answer = await Pro.AskAsync(url, key, force);
        Dispatcher.BeginInvoke(new Action(() =>
        {
          // Busy is cleared before applying, so a failure below doesn't block later checks.
          _proSubBusy = false;
          try
          {
            var wasOn = Pro.IsLicensed(_store);
            // A null answer means the server wasn't reached; the stored state is kept.
            var recorded = answer != null && Pro.ApplyAnswer(_store, key, answer);
            var isOn = Pro.IsLicensed(_store);
            Log.Write(answer != null
              ? $"[pro-sub] {answer.State}{(answer.Ending ? " (cancelled, runs out)" : "")} · paid through {answer.PaidThrough:yyyy-MM-dd} · {answer.Plan ?? "?"}{(recorded ? "" : " — not recorded (key removed meanwhile, or brand new and not on licensing.example's records yet)")} → Pro {(isOn ? "on" : "off")}"
              : $"[pro-sub] couldn't reach {url} — keeping what we knew (Pro {(isOn ? "on" : "off")})");
            // Only a change in licensed state reloads and tells the user.
            if (wasOn != isOn)
            {
              Reload(false);
              Status.Text = isOn
                ? "✦ Pro is back on — your subscription is current."
                : "Your Pro subscription isn't current, so the Pro extras stepped back. Your memory is untouched.";
            }
            if (SetCardPro.IsVisible) RefreshProCard();
          }
          catch (Exception ex) { Log.Write("[pro-sub] apply: " + ex.Message); }
          done?.Invoke(answer);
        }));
      });
    }
    catch (Exception ex)
    {
      // If anything throws before the request starts, busy is reset so later checks can still run.
      _proSubBusy = false;
      Log.Write("[pro-sub] check: " + ex.Message);
      done?.Invoke(null);
    }
  }
}
