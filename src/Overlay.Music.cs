using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Recall;

/// Music blocks played INLINE in Working History: the compact player tile and its
/// corner buttons, bringing a popped-out player window back into the strip, stopping
/// back to a rest tile at the same place, dropping songs onto music tiles, and the
/// on-player question of where newly ticked songs should go.
public partial class MainWindow
{
    // ───── compact tile chrome + drag-drop ────────────────────────────

    /// A small round icon button on the compact player's corner.
    private Border CornerBtn(string glyph, string tip, string fg, string hoverBg, Action onClick)
    {
        var w = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Background = Ui.Brush("#CC1A1F29"),
            BorderBrush = Ui.Brush("#55FFFFFF"), BorderThickness = new Thickness(1),
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = Cursors.Hand, ToolTip = tip
        };
        w.Child = new TextBlock {
            Text = glyph, FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush(fg),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -1, 0, 0)
        };
        w.MouseEnter += (_, _) => { w.Background = Ui.Brush(hoverBg); w.BorderBrush = Brushes.White; };
        w.MouseLeave += (_, _) => { w.Background = Ui.Brush("#CC1A1F29"); w.BorderBrush = Ui.Brush("#55FFFFFF"); };
        w.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; onClick(); };
        // Handling the press here also marks the bubbling MouseLeftButtonDown as handled, so the
        // tile underneath never treats a button press as the start of a click or drag.
        w.PreviewMouseLeftButtonDown += (_, ev) => { ev.Handled = true; };
        return w;
    }

    /// Whether the element (or any of its ancestors) is a slider.
    private static bool OverSlider(DependencyObject? d)
    {
        // Walks visual parents and falls back to the logical parent for elements outside the
        // visual tree, so a thumb or text inside a slider still counts as over the slider.
        for (; d != null; d = VisualTreeHelper.GetParent(d) ?? (d as FrameworkElement)?.Parent)
            if (d is Slider) return true;
        return false;
    }

    // ───── pop-in / stop ─────────────────────────────────────────────

    /// Put a popped-out music window's face back in a Working History tile — a fresh
    /// Border in the tile's own chrome, since the window's Border belonged to its client
    /// area, not a strip cell.
    private void PopInMusic()
    {
        if (_musicFloat == null || _musicFace == null || _musicBlock == null) return;
        // Video is suspended before the face moves between parents and resumed only once the new
        // tile has been laid out.
        var post = MvSuspendForMove();
        // The flag stays set while the window closes, so code reacting to that close can tell this
        // is a pop-in and not the user closing the player.
        _musicPoppingIn = true;
        try
        {
            ((_musicFloat.Content as Border)?.Child as Grid)?.Children.Remove(_musicFace);
            _musicFloat.Content = null;
            _musicFloat.Close();
        }
        finally { _musicPoppingIn = false; }
        _musicFloat = null;
        FitQueueHeadForFloat();
        if (_musicPopBtn != null) _musicPopBtn.Visibility = Visibility.Visible;
        var h = ViewedTileHeight();
        _musicTile = new Border
        {
            Child = _musicFace, Tag = _musicBlock,
            Width = MusicTileWidth(h),
            Margin = new Thickness(0, 0, LaneArrowGap, 0),
            CornerRadius = new CornerRadius(HandoffMargin),
            Background = Ui.Brush("#140A2C"), BorderBrush = Ui.Brush("#FF3CAC"),
            BorderThickness = new Thickness(2), Padding = new Thickness(2),
            ClipToBounds = true,
            ToolTip = $"{_musicBlock.Title} — click a track to jump · drag songs from any chain onto it"
        };
        // The block is captured in a local because _musicBlock is cleared on stop, while the drop
        // lambda must still resolve to the block this tile was made for.
        var docked = _musicBlock;
        WireSongDrop(_musicTile, () => docked, true);
        // Loaded priority runs the resume after the new tile has been inserted and measured.
        Dispatcher.BeginInvoke(() => MvResumeAfterMove(post), DispatcherPriority.Loaded);

        // The tile goes back at the start of Working History, replacing any other tile
        // of the same block.
        foreach (var old in ViewedStrip.Children.OfType<FrameworkElement>()
                 .Where(f => f.Tag is Block b && b.Id == _musicBlock.Id).ToList())
            ViewedStrip.Children.Remove(old);
        ViewedStrip.Children.Insert(0, _musicTile);
        ViewedScroll.ScrollToHorizontalOffset(0);
        UpdateViewedArrows();
        FitLiveTile(h);
    }

    private void StopMusic(bool save = true, bool silent = false, bool handedOff = false)
    {
        if (!silent) Log.Write($"[music] ■ stopped{(handedOff ? " — the chain stays on the strip" : "")}");
        MusicOverlayOnStop();
        MixOnStop();
        // The spot is saved before the player is closed, while its position and track can still be
        // read.
        _musicTick?.Stop(); _eqTimer?.Stop();
        if (save) SaveMusicSpot();
        try { _music?.Stop(); _music?.Close(); } catch { }
        DisposeMusicVideo();
        _mvActive = false; _mvHost = null;
        _discSpin?.Stop();
        if (_musicFloat != null)
        {
            // As in pop-in, the flag marks this close as ours for the window's own close handling.
            _musicPoppingIn = true;
            try { _musicFloat.Close(); } catch { }
            _musicPoppingIn = false;
            _musicFloat = null;
        }
        if (_musicBlock != null)
        {
            // With no live tile the rest tile goes first; IndexOf returns -1 if the tile has left
            // the strip, and the clamp below turns that into 0.
            var idx = _musicTile != null
                ? ViewedStrip.Children.IndexOf(_musicTile) : 0;
            if (_musicTile != null) ViewedStrip.Children.Remove(_musicTile);
            // Back to the rest tile at the SAME place, so the block you were playing from
            // reads as it did.
            var rest = MakePlaylistRestTile(_musicBlock, ViewedTileHeight());
            ViewedStrip.Children.Insert(Math.Clamp(idx, 0, ViewedStrip.Children.Count), rest);
            UpdateViewedArrows();
        }
        _music = null; _musicTile = null; _musicBlock = null; _musicFace = null;
        _musicPlayGlyph = null; _musicTime = null; _musicNow = null;
        _musicSeek = null; _musicVol = null; _musicList = null;
        _musicPopBtn = null; _discSpin = null;
        _eqBars.Clear();
        _musicTracks = new List<Block>(); _musicIdx = 0;
        _musicLabel = null;
        _musicBackdrop = null;
        _musicNameText = null; _musicNameBox = null; _musicCountText = null;
        _musicArtist = null; _musicEmpty = null; _musicShuffleBtn = null; _musicRepeatBtn = null;
        // The generation counter changes so work started for the previous player can see it is out
        // of date.
        _artGen++;
    }

    // ───── drag & drop onto a music tile ───────────────────────────────

    /// The songs a drag carries: the selection if the drag starts on a selected song,
    /// every playable track of a dragged music chain, or the single dragged song.
    /// Only playable tracks pass, and local files only while they are still there.
    private List<Block> DraggedSongs(IDataObject d)
    {
        // No "blockId" payload, or one that is not a long, carries no songs.
        if (!d.GetDataPresent("blockId") || d.GetData("blockId") is not long fromId) return new();
        var sel = _chains.SelectMany(c => c.FilteredBlocks).Where(b => b.IsSelected && IsPlayableSong(b.Source)).Select(b => b.Source).ToList();
        // A drag that starts on a selected song carries the whole selection.
        if (sel.Any(t => t.Id == fromId)) return sel;
        var db = _store.GetBlock(fromId);
        // A dragged music chain carries every track it plays, in its own order.
        if (db?.Proc == PlaylistProc)
            return PlaylistTrackIds(db.Id)
                .Select(_store.GetBlock).OfType<Block>()
                .Where(b => new BlockVM(b).IsAudio && !string.IsNullOrEmpty(b.Target)
                            && File.Exists(b.Target) || IsYouTubeTrack(b)).ToList();
        if (db == null || !IsPlayableSong(db)) return new();
        return new List<Block> { db };
    }

    /// Add songs to a music block's playlist — no duplicates, tracks kept in the meta "@tracks"
    /// line, the title refreshed if auto. Returns how many were actually added (0 = nothing new).
    private int MergeSongsIntoPlaylist(Block pl, List<Block> songs)
    {
        var ids = ReadPlaylist(pl).tracks.Select(t => t.Id).ToList();
        var added = 0;
        foreach (var s in songs)
            if (!ids.Contains(s.Id)) { ids.Add(s.Id); added++; }
        // Nothing new leaves the stored meta untouched, and the title is not refreshed.
        if (added == 0) return 0;
        try
        {
            // Every old "@tracks=" line and every blank line is dropped, and the new list goes
            // first. For example, "x\n@tracks=1,2" plus song 3 becomes "@tracks=1,2,3\nx".
            var lines = (_store.GetMeta(pl.Id) ?? "").Split('\n')
                .Where(l => l.Length > 0 && !l.StartsWith("@tracks=")).ToList();
            lines.Insert(0, "@tracks=" + string.Join(",", ids));
            _store.SetMeta(pl.Id, string.Join("\n", lines));
        }
        catch (Exception ex) { Log.Write("MergeSongsIntoPlaylist: " + ex.Message); }
        // Retitling runs even if the meta write failed and was only logged.
        RetitleIfAuto(pl, ids.Count);
        return added;
    }

    /// Make a tile a drop target for songs. `pl` is a lambda so the target block is resolved
    /// at drop time; a live tile whose block is the one playing hands the songs to the player.
    private void WireSongDrop(Border tile, Func<Block> pl, bool live,
                              Action? quietRefresh = null)
    {
        // The border is read once when the drop is wired; drag-leave and drop restore this brush,
        // not whatever a hover set later.
        var restBorder = tile.BorderBrush;
        tile.AllowDrop = true;
        tile.DragOver += (_, e) =>
        {
            // The highlight only checks that a block is being dragged; whether it is a playable
            // song is decided on drop.
            var ok = e.Data.GetDataPresent("blockId");
            e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            if (ok) tile.BorderBrush = Ui.Brush("#C0A265");
        };
        tile.DragLeave += (_, _) => tile.BorderBrush = restBorder;
        tile.Drop += (_, e) =>
        {
            e.Handled = true;
            tile.BorderBrush = restBorder;
            var songs = DraggedSongs(e.Data);
            if (songs.Count == 0)
            {
                // A missing or non-long id looks up block 0, which falls to the generic message.
                Status.Text = _store.GetBlock(e.Data.GetData("blockId") is long id ? id : 0)?.Proc == PlaylistProc
                    ? "🎵 That chain has no playable tracks to add."
                    : "🎵 Only music blocks can join a music chain — that wasn't one (or its file is gone).";
                return;
            }
            var target = pl();
            // The live player is used only when this tile is live, its block is the one loaded,
            // and a player exists; otherwise the stored playlist is merged directly.
            if (live && _musicBlock?.Id == target.Id && _music != null)
            {
                // Same door as ticking songs: they go into the live player.
                AddSongsToPlayer(songs, "dropped");
                return;
            }
            var added = MergeSongsIntoPlaylist(target, songs);
            quietRefresh?.Invoke();        // the tile updates in place
            // Ticks are cleared after a drop so the dropped songs are not offered again as ticked.
            ClearTicksQuietly();
            Status.Text = added > 0
                ? $"🎵 Added {added} song{(added == 1 ? "" : "s")} to \"{target.Title}\"."
                : $"🎵 Already in \"{target.Title}\" — nothing to add.";
        };
    }

    /// The working-history rest tile for a music block, the SAME size as the chain's
    /// inline tiles so it stands evenly in the strip. It shows what the music chain is
    /// (icon + title) so it reads as the block you were playing from, and click to resume.
    internal FrameworkElement MakePlaylistRestTile(Block pl, double height)
    {
        // resumeIdx is zero-based, so the label shows it plus one; a resume index of 0 with a zero
        // position reads as a fresh start.
        var (tracks, resumeIdx, resume) = ReadPlaylist(pl);
        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(HandoffMargin, 0, HandoffMargin, 0) };
        content.Children.Add(new TextBlock { Text = "🎵", FontSize = Math.Max(26, height * 0.2),
            HorizontalAlignment = HorizontalAlignment.Center });
        content.Children.Add(new TextBlock { Text = pl.Title, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#E8EDF4"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            MaxHeight = 54, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 8, 0, 0) });
        content.Children.Add(new TextBlock {
            Text = tracks.Count == 0 ? "empty — drag songs onto it"
                 : (resumeIdx <= 0 && resume <= TimeSpan.Zero
                        ? $"▶ {tracks.Count} track{(tracks.Count == 1 ? "" : "s")}"
                        : $"▶ resumes at track {resumeIdx + 1} of {tracks.Count}"),
            FontSize = 11, Foreground = Ui.Brush("#F5B285"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) });

        var grid = new Grid { Height = height };
        grid.Children.Add(content);

        var tile = new Border
        {
            Width = height * 16 / 9, Tag = pl, Margin = new Thickness(0, 0, LaneArrowGap, 0),
            CornerRadius = new CornerRadius(12), Background = Ui.Brush("#14161C"),
            BorderBrush = Ui.Brush("#2A2F3A"), BorderThickness = new Thickness(1.2),
            Padding = new Thickness(2), Cursor = Cursors.Hand, Child = grid,
            ToolTip = $"{pl.Title} — click to play it here again",
        };

        // Removing the tile is a visual choice, not a deletion — the music chain simply drops off
        // Working History. Shown on hover, top-right.
        var xBtn = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = Ui.Brush("#CC1A1F29"), BorderBrush = Ui.Brush("#55FFFFFF"), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0), Cursor = Cursors.Hand, Visibility = Visibility.Collapsed,
            ToolTip = "Remove from Working History — the music chain stays as it is",
            Child = new TextBlock { Text = "✕", FontSize = 12, FontWeight = FontWeights.Bold,
                Foreground = Ui.Brush("#E8EDF4"), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -1, 0, 0) },
        };
        xBtn.MouseLeftButtonUp += (_, ev) =>
        {
            ev.Handled = true;
            ViewedStrip.Children.Remove(tile);
            // A failed store removal is ignored; the tile is already gone from view.
            try { _store.RemoveViewed(pl.Id); } catch { }
            UpdateViewedArrows();
        };
        grid.Children.Add(xBtn);

        // Dropping songs here STILL adds to the music chain: merge in and swap a fresh rest tile
        // in so its track count updates.
        WireSongDrop(tile, () => pl, false, quietRefresh: () =>
        {
            var at = ViewedStrip.Children.IndexOf(tile);
            // The tile may have been removed from the strip before the drop finishes, and then
            // there is nothing to swap.
            if (at < 0) return;
            ViewedStrip.Children.RemoveAt(at);
            // The replacement is built fresh so it reads the merged track count from the store.
            ViewedStrip.Children.Insert(at, MakePlaylistRestTile(pl, height));
        });

        tile.MouseEnter += (_, _) => { tile.BorderBrush = (Brush)FindResource("Info"); tile.BorderThickness = new Thickness(2); xBtn.Visibility = Visibility.Visible; };
        tile.MouseLeave += (_, _) => { tile.BorderBrush = Ui.Brush("#2A2F3A"); tile.BorderThickness = new Thickness(1.2); xBtn.Visibility = Visibility.Collapsed; };
        // The event is handled so the strip under the tile does not act on the same click.
        tile.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; ResumePlaylist(pl); };
        return tile;
    }

    /// Scale factor of the music tile for a given strip height.
    private static double MusicK(double h)
        => Math.Clamp(Math.Min(h / 220, (h - 18) / 180), ScoutStrong, 1.7);

    // ───── where do ticked songs go? ──────────────────────────────────

    /// The music list ticked songs would land in, when that is not clear enough to add
    /// them straight away: null when there is no list, or when that list is playing and
    /// was touched recently.
    private Block? MusicTargetUnclear()
    {
        var pl = CurrentMusicList();
        if (pl == null) return null;
        var playing = _music != null && _musicBlock?.Id == pl.Id;
        // While the list is playing and was touched within MusicAskAfter, songs go straight in
        // without asking.
        if (playing && DateTime.Now - _musicTouchedAt <= MusicAskAfter) return null;
        return pl;
    }

    /// Ask on the player where the ticked songs should go.
    private void OpenMusicAsk(Block last, List<long> ids)
    {
        var wasPlaying = _music != null;
        EnsurePlayerShows(last);
        // Records whether the player was mounted only to ask, so a cancel can stop it again.
        _musicAskMounted = !wasPlaying;
        _musicAsk = ids;
        SetMusicOverlay("ask", AskCard, true);
        ViewedScroll.ScrollToHorizontalOffset(0);
        Log.Write($"[music] where do {ids.Count} ticked song(s) go? — asked on the player (last list \"{last.Title}\")");
        Status.Text = "🎵 Where do these go? Choose on the player — \"" + Trunc(ListName(last.Title), 40) + "\", a new chain, or another.";
    }

    /// Ticks changed while the question is open: new ticks join it, unticks leave it, and
    /// unticked songs that were not part of it come out of the player.
    private void MusicAskTicks(List<Block> adds, List<long> outs)
    {
        if (_musicAsk == null) return;
        foreach (var b in adds)
            if (!_musicAsk.Contains(b.Id)) _musicAsk.Add(b.Id);
        var notAsked = new List<long>();
        // An untick not in the question means that song already reached the player, so it is taken
        // back out.
        foreach (var id in outs)
            if (!_musicAsk.Remove(id)) notAsked.Add(id);
        if (notAsked.Count > 0) RemoveSongsFromPlayer(notAsked);
        // An empty question closes itself instead of asking about nothing.
        if (_musicAsk.Count == 0)
        {
            _musicAsk = null;
            ClearMusicOverlay();
            Status.Text = "🎵 Nothing ticked — nothing to add.";
            return;
        }
        // The card is redrawn only if the question is still the overlay on show.
        if (_musicOverlayKind == "ask") SetMusicOverlay("ask", AskCard, false);
    }

    /// The answer to the question: a new list, or the list `to`.
    private void MusicAskAnswer(Block? to, bool newList)
    {
        var ids = _musicAsk;
        if (ids == null) return;
        // The question is cleared before any adding so the ticks the adding causes cannot reopen
        // or change it.
        _musicAsk = null;
        ClearMusicOverlay();
        // Answering counts as touching the list, so further ticks within MusicAskAfter go straight
        // in.
        _musicTouchedAt = DateTime.Now;
        var songs = ids.Select(id => _store.GetBlock(id)).Where(IsPlayableSong).Select(b => b!).ToList();
        if (songs.Count == 0)
        {
            Status.Text = "🎵 Those songs aren't here any more — nothing to add.";
            return;
        }
        if (newList)
        {
            var fresh = StartNewMusicList();
            if (fresh == null)
            {
                Status.Text = "🎵 Couldn't start a new chain — see the log.";
                return;
            }
            MountMusicPlayer(fresh, new List<Block>(), 0, TimeSpan.Zero, false);
            AddSongsToPlayer(songs, "ticked", null, true);
            Log.Write($"[music] answered: a NEW list for {songs.Count} song(s)");
            return;
        }
        if (to == null) return;
        if (_musicBlock?.Id != to.Id || _music == null) OpenListInPlayer(to);
        // The track set is taken before adding, so songs already in the list are not counted as
        // landed.
        var before = PlaylistTrackIds(to.Id).ToHashSet();
        // A true result means the songs were sent somewhere other than `to`, so no new-list offer
        // follows.
        if (AddSongsToPlayer(songs, "ticked", null, true))
        {
            Log.Write("[music] answered: \"" + to.Title + "\" — routed to its mixed twin");
            return;
        }
        var landed = songs.Where(s => !before.Contains(s.Id)).Select(s => s.Id).ToList();
        Log.Write($"[music] answered: {landed.Count} song(s) into \"{to.Title}\"");
        if (landed.Count > 0)
        {
            OfferMakeNewList(landed);
            return;
        }
        Status.Text = $"🎵 {(songs.Count == 1 ? "It's" : "They're")} already in \"{Trunc(ListName(to.Title), 40)}\".";
    }

    /// Drop songs from the open question (they went away some other way).
    private void MusicAskForget(IEnumerable<long> ids)
    {
        if (_musicAsk == null) return;
        var before = _musicAsk.Count;
        foreach (var id in ids) _musicAsk.Remove(id);
        if (_musicAsk.Count == before) return;
        if (_musicAsk.Count == 0)
        {
            _musicAsk = null;
            ClearMusicOverlay();
            return;
        }
        if (_musicOverlayKind == "ask") SetMusicOverlay("ask", AskCard, false);
    }

    /// Dismiss the question: the ticks come off, and a player mounted just for asking
    /// stops again unless it is playing.
    private void CancelMusicAsk()
    {
        var ids = _musicAsk;
        _musicAsk = null;
        ClearMusicOverlay();
        if (ids != null)
            foreach (var id in ids) UntickQuietly(id);
        // The glyph shows ⏸ while playing, so a player mounted for the question stops only if
        // nothing is playing; its spot is saved.
        if (_musicAskMounted && _musicPlayGlyph?.Text != "⏸") StopMusic(true);
        _musicAskMounted = false;
        Log.Write($"[music] question dismissed — {ids?.Count ?? 0} song(s) left out");
        Status.Text = "🎵 Not added — those ticks came off. Tick again whenever you like.";
    }

    // ───── "make these a new list" offer ──────────────────────────────

    /// Offer, for ten seconds, to move the songs that just landed into a new list.
    private void OfferMakeNewList(List<long> landed)
    {
        // Songs landing within the same window join one batch without duplicates.
        foreach (var id in landed)
            if (!_musicBurst.Contains(id)) _musicBurst.Add(id);
        // The pill animates in only when it is not already the overlay.
        SetMusicOverlay("burst", BurstPill, _musicOverlayKind != "burst");
        if (_musicBurstTimer == null)
            _musicBurstTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // Removing before adding keeps exactly one handler, however many batches arrive.
        _musicBurstTimer.Tick -= MusicBurst_Tick;
        _musicBurstTimer.Tick += MusicBurst_Tick;
        // Stop then Start restarts the full ten seconds from the latest landing.
        _musicBurstTimer.Stop();
        _musicBurstTimer.Start();
    }

    private void MusicBurst_Tick(object? s, EventArgs e)
    {
        _musicBurstTimer?.Stop();
        _musicBurst.Clear();
        if (_musicOverlayKind == "burst") ClearMusicOverlay();
    }

    /// Move the songs that just landed out of the current list and into a new one.
    private void MakeBurstANewList()
    {
        // The batch is copied and cleared first, so a late timer tick cannot empty it mid-move.
        var ids = _musicBurst.ToList();
        _musicBurst.Clear();
        _musicBurstTimer?.Stop();
        ClearMusicOverlay();
        var from = CurrentMusicList();
        if (from == null || ids.Count == 0) return;
        var inList = PlaylistTrackIds(from.Id).ToHashSet();
        // Only songs still in the list are moved; ones removed elsewhere meanwhile are skipped.
        ids = ids.Where(inList.Contains).ToList();
        if (ids.Count == 0) return;
        try
        {
            var order = PlaylistTrackIds(from.Id);
            order.RemoveAll(ids.Contains);
            WritePlaylistOrder(from, order);
            var chainId = ChainOfList(from);
            // A chain id of 0 or less means the list has no chain to take the blocks from.
            if (chainId > 0)
            {
                _store.RemoveBlocksFromChain(chainId, ids);
                RefreshChainIfShown(chainId);
            }
            // Songs whose blocks are gone or no longer playable are left out of the new list,
            // though they were already removed from the old one.
            var songs = ids.Select(id => _store.GetBlock(id)).Where(IsPlayableSong).Select(b => b!).ToList();
            var fresh = StartNewMusicList();
            if (fresh == null)
            {
                Status.Text = "🎵 Couldn't start a new chain — see the log.";
                return;
            }
            MountMusicPlayer(fresh, new List<Block>(), 0, TimeSpan.Zero, false);
            AddSongsToPlayer(songs, "moved", null, true);
            Log.Write($"[music] ↶ {ids.Count} song(s) out of \"{from.Title}\" into a new list");
        }
        catch (Exception ex) { Log.Write("[music] make a new list: " + ex.Message); }
    }
}
