using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Recall;

public partial class MainWindow
{
    // "Move from list → list": the song leaves this list and goes into another music chain.
    // ↶ MOVED puts it back in its old spot.

    /// <summary>While the keep-together burst is up, songs that land follow it into the
    /// "make a new chain" offer.</summary>
    private void MusicBurstFollow(IEnumerable<long> landed)
    {
        // Landed songs join the "make a new chain" offer only while the burst pill is the overlay;
        // any other overlay leaves them alone.
        if (_musicOverlayKind == "burst") OfferMakeNewList(landed.ToList());
    }

    /// <summary>Songs that left the list leave the burst too; an emptied burst takes its pill
    /// down, otherwise the pill is rebuilt with the new count.</summary>
    private void MusicBurstForget(IEnumerable<long> gone)
    {
        // With no burst running there is nothing to forget, so the overlay is never touched.
        if (_musicBurst.Count == 0) return;
        int before = _musicBurst.Count;
        foreach (long id in gone) _musicBurst.Remove(id);
        // If none of the gone songs were in the burst, or another overlay has replaced the pill,
        // the pill stays as it is.
        if (_musicBurst.Count == before || _musicOverlayKind != "burst") return;
        if (_musicBurst.Count == 0)
        {
            // An emptied burst stops its timer before the pill comes down, so the timer can't act
            // on a burst that no longer exists.
            _musicBurstTimer?.Stop();
            ClearMusicOverlay();
            return;
        }
        // Rebuilt without the slide-in so only the count changes in place; the pill doesn't pop in
        // again.
        SetMusicOverlay("burst", BurstPill, false);
    }

    /// <summary>"Move this song to another music chain": opens the chain-pick card.</summary>
    private void BeginMoveTrack(int idx)
    {
        // Guards a stale index: the track list may have changed since the row was drawn.
        if (_musicBlock == null || idx < 0 || idx >= _musicTracks.Count) return;
        var song = _musicTracks[idx];
        long fromId = _musicBlock.Id;
        // MusicLists leaves out this list, so an empty result means there is nowhere to move to
        // and no card opens.
        if (MusicLists(fromId).Count == 0) { Status.Text = "🎵 No other music chains yet — ＋ NEW CHAIN starts one."; return; }
        string songName = SongParts(song.Title).Track;
        // The song is captured here, so the pick still moves this song even if the track list
        // shifts while the card is open.
        SetMusicOverlay("move", k => ListPickCard(k, "Move \"" + Trunc(songName, 34) + "\" to…",
            fromId, to => MoveTrackToList(song.Id, to), ClearMusicOverlay));
    }

    /// <summary>Move one song from this list to another music chain. The song leaves this
    /// list first; if the target already had it, it is only taken out of this one.
    /// ↶ MOVED puts it back where it was.</summary>
    private void MoveTrackToList(long songId, Block to)
    {
        // The pick card closes first, so it is gone even when an early return below leaves the
        // song where it is.
        ClearMusicOverlay();
        var from = _musicBlock; if (from == null) return;
        // Looked up by id, not by the earlier index, because the list may have changed while the
        // card was up.
        int idx = _musicTracks.FindIndex(t => t.Id == songId);
        if (idx < 0) return;
        var song = _musicTracks[idx];
        // The song leaves this list before the add, and idx is kept so the undo can put it back in
        // the same spot.
        RemoveTrackAt(idx);
        // False when the target already held the song; the move then amounts to taking it out of
        // this list.
        bool added = AddSongToList(to, song);
        string toName = Trunc(ListName(to.Title), 40);
        Log.Write($"[music] ⇄ \"{song.Title}\" moved \"{from.Title}\" → \"{to.Title}\"{(added ? "" : " (already there)")}");
        Status.Text = added ? "🎵 Moved to \"" + toName + "\"."
                            : "🎵 \"" + toName + "\" already had it — taken out of this chain.";
        ShowUndoFor(added ? "Moved to \"" + toName + "\"" : "Taken out of this chain", () =>
        {
            // The undo takes the song out of the target only if this move put it there; a copy the
            // target already had stays.
            if (added) TakeSongFromList(to, song.Id);
            // Re-inserted at its old index; AddSongToList appends if that index is now past the
            // end.
            AddSongToList(from, song, idx);
            Log.Write($"[music] ↶ move undone — \"{song.Title}\" back in \"{from.Title}\"");
        });
    }

    /// <summary>Add one stored song track to a music chain's order (+ into that chain itself,
    /// refreshed if it is shown). `at` puts it where its old list kept it, so an undo loses no
    /// spot. No refresh of THIS list's view; never writes the player's "last" list.</summary>
    private bool AddSongToList(Block pl, Block song, int at = -1)
    {
        var ids = PlaylistTrackIds(pl.Id);
        // Adding a song a list already holds is a no-op reporting false, so a list never holds the
        // same id twice.
        if (ids.Contains(song.Id)) return false;
        // at equal to Count appends at the end; a negative or too-large at also appends rather
        // than throwing.
        if (at >= 0 && at <= ids.Count) ids.Insert(at, song.Id); else ids.Add(song.Id);
        WritePlaylistOrder(pl, ids);
        // A list with no chain (id 0 or below) only has its order written.
        long cid = ChainOfList(pl);
        // The chain gets the song only if it isn't already there, so repeated adds and undos don't
        // duplicate it.
        if (cid > 0 && !_store.IsInChain(cid, song.Id))
        {
            _store.AddExistingToChain(cid, song.Id);
            RefreshChainIfShown(cid);
        }
        return true;
    }

    /// <summary>Take a song out of one music chain's order (a move's from-side, or its undo).</summary>
    private void TakeSongFromList(Block pl, long songId)
    {
        var ids = PlaylistTrackIds(pl.Id);
        // A song not in the order leaves the order and the chain untouched.
        if (!ids.Remove(songId)) return;
        WritePlaylistOrder(pl, ids);
        long cid = ChainOfList(pl);
        if (cid > 0) { _store.RemoveBlocksFromChain(cid, new[] { songId }); RefreshChainIfShown(cid); }
    }

    /// <summary>🎼 Your music chains as a whole: the 1st rail shows them in the Music Chains
    /// namespace (each expands to its own list); `toStage` puts the same lists on the 2nd rail
    /// instead.</summary>
    private void ShowAllMusicLists(bool toStage = false)
    {
        try
        {
            // Lists taken off once come back before counting, so the count and the rail both
            // include them.
            RestoreListsTakenOffOnce();
            long musicLists = _store.GetOrCreateChainByTitle(MusicListsChain);
            if (musicLists <= 0) return;
            // Counted before loading so the log and status report the same number; the rail text
            // counts again each time it is drawn.
            int n = MusicLists(0).Count;
            // Only the 1st rail gets the describing header; the 2nd rail reuses whatever it
            // already has.
            if (!toStage)
                _railDesc = new RailDesc("", musicLists,
                    () => { int m = MusicLists(0).Count; return $"🎼 Your music chains — {m} chain{(m == 1 ? "" : "s")} · click one to expand it: its tracks follow right after it"; },
                    Glyph: "🎼");
            LoadIntoRail(musicLists, MusicListsChain, toStage);
            Log.Write($"[music] 🎼 all {n} list(s) → the {(toStage ? "2nd" : "1st")} rail");
            Status.Text = n == 0
                ? "🎼 No music chains yet — tick a song on either rail to start one."
                : toStage
                    ? $"🎼 Your {n} music chain{(n == 1 ? " is" : "s are")} on the 2nd rail — click one to put it on the player, then ▶ or tick songs to add."
                    : $"🎼 Your {n} music chain{(n == 1 ? " is" : "s are")} on the 1st rail — click one to expand it: its tracks follow right after it ». Drag a music chain onto the 2nd to add its songs.";
        }
        catch (Exception ex) { Log.Write("[music] all lists: " + ex.Message); }
    }

    /// <summary>All your existing MUSIC chains, newest first. Playlists of any other kind are
    /// never music chains; `except` leaves out the list the caller is standing on.</summary>
    private List<Block> MusicLists(long except)
    {
        try
        {
            // The holder chain is created on first use, so listing music chains never fails just
            // because none exist yet.
            long musicLists = _store.GetOrCreateChainByTitle(MusicListsChain);
            // Only playlists whose kind is "music" count; GroupBy drops a list that appears twice
            // in the holder chain.
            return _store.GetBlocks(musicLists).Where(b => b.Proc == PlaylistProc && b.Id != except
                                                        && PlaylistKind(b.Id) == "music")
                .GroupBy(b => b.Id).Select(g => g.First())
                .OrderByDescending(b => b.Id).ToList();
        }
        catch (Exception ex) { Log.Write("[music] lists: " + ex.Message); return new(); }
    }

    // ───── The overlay: one card or pill at a time over the player's face ─────

    /// <summary>Remember which overlay is up and how to build it; drawn now if the face is shown,
    /// otherwise when it next is.</summary>
    private void SetMusicOverlay(string kind, Func<double, FrameworkElement> build, bool animate = true)
    {
        _musicOverlayKind = kind;
        _musicOverlayBuild = build;
        // With no face shown, the kind and builder are only stored; AttachMusicOverlay draws them
        // when the face comes back.
        if (_musicFace != null) AttachMusicOverlay(_musicFace, animate);
    }

    /// <summary>Put the current overlay on the face (replacing the one there), optionally
    /// fading and sliding it in.</summary>
    private void AttachMusicOverlay(Grid face, bool animate = false)
    {
        // The old overlay is removed before the new one is built, so the face never carries two.
        if (_musicOverlay?.Parent is System.Windows.Controls.Panel old) old.Children.Remove(_musicOverlay);
        _musicOverlay = null;
        // A cleared builder still leaves the old overlay removed above.
        if (_musicOverlayBuild == null) return;
        // The builder gets the scale from the face height, so a rebuilt card matches the current
        // zoom.
        var card = _musicOverlayBuild(MusicK(face.Height));
        System.Windows.Controls.Panel.SetZIndex(card, 20);
        card.MouseLeftButtonUp += (_, e) => e.Handled = true;   // a tap on the card never reaches the face
        face.Children.Add(card);
        _musicOverlay = card;
        if (!animate) return;
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        var slide = new TranslateTransform(0, LaneArrowGap);
        card.RenderTransform = slide;
        // Starts invisible and LaneArrowGap lower, then fades in over 220 ms and rises to 0 over
        // 280 ms.
        card.Opacity = 0;
        card.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, System.TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
        slide.BeginAnimation(TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, System.TimeSpan.FromMilliseconds(280)) { EasingFunction = ease });
    }

    /// <summary>Forget the overlay and fade the drawn one out; it takes no clicks while it goes.</summary>
    private void ClearMusicOverlay()
    {
        // The state is cleared at once so a new SetMusicOverlay can start while the old card is
        // still fading.
        _musicOverlayKind = null;
        _musicOverlayBuild = null;
        var el = _musicOverlay;
        _musicOverlay = null;
        // An overlay that was never attached to a panel has nothing to fade.
        if (el?.Parent is not System.Windows.Controls.Panel host) return;
        // The fading card takes no clicks, so a tap during the 160 ms can't hit a button that is
        // already closing.
        el.IsHitTestVisible = false;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, System.TimeSpan.FromMilliseconds(160));
        // The card leaves its panel only when the fade ends; the captured host stays valid even if
        // the face is rebuilt.
        fade.Completed += (_, _) => host.Children.Remove(el);
        el.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>The player closed: an open question drops its ticked songs (ticks off), and the
    /// burst and overlay are forgotten.</summary>
    private void MusicOverlayOnStop()
    {
        if (_musicAsk != null)
        {
            int n = _musicAsk.Count;
            // Ticks come off quietly so closing the player adds none of the asked-about songs.
            foreach (long id in _musicAsk) UntickQuietly(id);
            _musicAsk = null;
            Log.Write($"[music] the question closed with the player — {n} ticked song(s) not added (ticks off)");
            Status.Text = $"🎵 The player closed before you chose — {n} ticked song{(n == 1 ? " wasn't" : "s weren't")} added; tick again whenever you like.";
        }
        _musicBurst.Clear();
        _musicBurstTimer?.Stop();
        _musicOverlayKind = null;
        _musicOverlayBuild = null;
        // The drawn overlay is only forgotten, not faded, since the face it sat on is going away.
        _musicOverlay = null;
    }

    // ───── The handoff: add / new chain / pick a chain ─────
    // Pills ride the raised face between the two queues, the TOP of the art strip row (never a
    // track box). They WRAP in a panel so the third pill never spills past the player's edge.

    /// <summary>The THREE buttons under the hand-off — "add these", "start new", "other chain…".
    /// "Add to" offers the current music chain, if there is one.</summary>
    private System.Windows.FrameworkElement AskCard(double k)
    {
        var last = CurrentMusicList();
        int n = _musicAsk?.Count ?? 0;
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Header row: question (space-claiming) + a little ✕ pinned right, so an extra-long
        // question can't push the pills out.
        var head = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, LaneArrowGap * k) };
        // The close pill is docked right and added before the question, so the question fills only
        // the space left and wraps there.
        var close = HeaderPill("✕  Not now", "Leave these songs out — their ticks come off", k, CancelMusicAsk);
        close.VerticalAlignment = VerticalAlignment.Top;     // high on the face above the primary pill
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        var q = new TextBlock { FontSize = FontK(15, k), FontWeight = FontWeights.Bold,
                                Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        q.Inlines.Add(new Run(n == 1 ? "1 song ticked" : $"{n} songs ticked") { Foreground = PlayerGrad });
        q.Inlines.Add(new Run(n == 1 ? " — where does it go?" : " — where do they go?"));
        head.Children.Add(q);
        stack.Children.Add(head);
        if (last != null)
            stack.Children.Add(AskPill("▶   Add to \"" + Trunc(ListName(last.Title), 30) + "\"", k, true,
                             $"Add {(n == 1 ? "it" : "them")} to \"{ListName(last.Title)}\" — the chain you used last",
                             () => MusicAskAnswer(last, false)));
        var row = new WrapPanel { Margin = new Thickness(0, 4 * k, 0, 0) };
        row.Children.Add(AskPill("＋   Start a new chain", k, false, "A new chain with these songs — name it on the player",
                         () => MusicAskAnswer(null, true)));
        // With no current list, 0 is passed, so the Other chain list excludes nothing for it.
        long lastId = last?.Id ?? 0;
        if (MusicLists(lastId).Count > 0)
            row.Children.Add(AskPill("☰   Other chain…", k, false, "Choose another of your music chains", () =>
                SetMusicOverlay("pick", kk => ListPickCard(kk, "Add to which chain?", lastId,
                    to => MusicAskAnswer(to, false), () => SetMusicOverlay("ask", AskCard)))));
        stack.Children.Add(row);
        return MusicCard(k, stack);
    }

    /// <summary>A chain-pick card: BACK + heading row, then the lists wrapped. Each list is its
    /// own button.</summary>
    private System.Windows.FrameworkElement ListPickCard(double k, string heading, long except,
                                                         Action<Block> pick, Action back)
    {
        var stack = new DockPanel { LastChildFill = true };
        var head = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 8 * k) };
        var backPill = HeaderPill("‹  BACK", "Back", k, back);
        backPill.Margin = new Thickness(0, 0, LaneArrowGap * k, 0);
        DockPanel.SetDock(backPill, Dock.Left);
        head.Children.Add(backPill);
        head.Children.Add(new TextBlock { Text = heading, FontSize = FontK(13.5, k), FontWeight = FontWeights.Bold,
                                          Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                                          TextTrimming = TextTrimming.CharacterEllipsis });
        DockPanel.SetDock(head, Dock.Top);
        stack.Children.Add(head);
        var wrap = new WrapPanel();
        // The pick card shows at most LibMaxSuggestions × 5 lists; the rest are not offered.
        foreach (var l in MusicLists(except).Take(LibMaxSuggestions * 5))
        {
            int size = PlaylistTrackIds(l.Id).Count;
            // A per-loop copy so each button picks its own list.
            var target = l;
            wrap.Children.Add(AskPill($"🎵  {Trunc(ListName(l.Title), 26)}  ·  {size}", k, false,
                                      $"\"{ListName(l.Title)}\" — {size} song{(size == 1 ? "" : "s")}",
                                      () => pick(target)));
        }
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                        Content = wrap, Background = Brushes.Transparent };
        stack.Children.Add(scroll);
        return MusicCard(k, stack);
    }

    /// <summary>The UNDO button that rides under a keep-together burst for as long as the burst
    /// lasts.</summary>
    private System.Windows.FrameworkElement BurstPill(double k)
    {
        int n = _musicBurst.Count;
        var pill = AskPill(n == 1 ? "↶   Make it a new chain instead"
                                  : $"↶   Make these {n} a new chain instead", k, false,
                           "Changed your mind? These songs leave this chain and start a new one",
                           MakeBurstANewList, Frozen(new SolidColorBrush(Color.FromArgb(238, 34, 12, 62))));
        pill.BorderBrush = PlayerGrad; pill.BorderThickness = new Thickness(1.6);
        pill.HorizontalAlignment = HorizontalAlignment.Center; pill.VerticalAlignment = VerticalAlignment.Bottom;
        pill.Margin = new Thickness(0, 0, 0, 16 * k);    // sits above the dock chrome, clear of the tuck tab
        // Column 2 puts the pill under the queue side of the face, unlike cards that span columns
        // 1 and 2.
        Grid.SetColumn(pill, 2);
        return pill;
    }

    private static System.Windows.Controls.Border MusicCard(double k, System.Windows.UIElement content)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(16 * k),
            Margin = new Thickness(4 * k, LaneArrowGap * k, 8 * k, LaneArrowGap * k),
            Padding = new Thickness(18 * k, 12 * k, 12 * k, LaneArrowGap * k),
            Background = Frozen(new LinearGradientBrush(Color.FromArgb(245, 34, 12, 62),
                                                        Color.FromArgb(245, 48, 11, 44), 35)),
            BorderBrush = PlayerGrad, BorderThickness = new Thickness(1.6),
            Child = content
        };
        // Columns 1 and 2 keep the card off the first column of the face.
        Grid.SetColumn(card, 1); Grid.SetColumnSpan(card, 2);   // rides the face between the queues, over the art strip
        return card;
    }

    /// <summary>A hand-off pill: a rounded key with a hand cursor and its tooltip; a click runs
    /// `go`.</summary>
    private static System.Windows.Controls.Border AskPill(string text, double k, bool primary,
                                                          string tip, Action go,
                                                          Brush restBg = null)
    {
        // p starts as null so the handlers below can read the finished border's Background when
        // they run.
        Border p = null; bool primaryL = primary; Brush hot, rest = restBg ?? (primary ? PlayerGrad
                           : Frozen(new SolidColorBrush(Color.FromArgb(38, 255, 255, 255))));
        hot = Frozen(new SolidColorBrush(Color.FromArgb(85, 255, 60, 172)));
        var st = new System.Windows.Media.ScaleTransform(1, 1);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        p = new Border
        {
            CornerRadius = new CornerRadius(20 * k),
            Padding = primaryL ? new Thickness(18 * k, 8 * k, 20 * k, 9 * k)
                               : new Thickness(13 * k, 5 * k, 14 * k, 6 * k),
            Margin = new Thickness(0, 0, 8 * k, 6 * k), Background = rest,
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tip,
            BorderBrush = Frozen(new SolidColorBrush(Color.FromArgb(primaryL ? (byte)153 : (byte)85, 255, 255, 255))),
            BorderThickness = new Thickness(1),
            // Buttons stay their natural width: a DockPanel footer stretches centre children,
            // growing EVERY candidate into one wrap column.
            HorizontalAlignment = HorizontalAlignment.Left,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5), RenderTransform = st,
            Child = new TextBlock { Text = text, FontSize = FontK(primaryL ? 14.5 : 12, k),
                                    FontWeight = primaryL ? FontWeights.Bold : FontWeights.SemiBold,
                                    Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis }
        };
        p.MouseEnter += (_, _) =>
        { ease.EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut;
          // A pill whose background is _neutralPx doesn't grow on hover, matching its refusal to
          // click below.
          if (p.Background != _neutralPx) st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
              new System.Windows.Media.Animation.DoubleAnimation(1.05, System.TimeSpan.FromMilliseconds(80)) { EasingFunction = ease });
          if (p.Background != _neutralPx) st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
              new System.Windows.Media.Animation.DoubleAnimation(1.05, System.TimeSpan.FromMilliseconds(80)) { EasingFunction = ease }); };
        p.MouseLeave += (_, _) =>
        {
            { ease.EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut;
          st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
              new System.Windows.Media.Animation.DoubleAnimation(1, System.TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
          st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
              new System.Windows.Media.Animation.DoubleAnimation(1, System.TimeSpan.FromMilliseconds(180)) { EasingFunction = ease }); } };
        // The press is swallowed so the face underneath never starts its own press on a pill.
        p.PreviewMouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
        };
        p.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // Running scale animations are cleared before the scale is set back to 1; otherwise
            // the animation would keep overriding the reset.
            st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
            st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
            st.ScaleX = 1; st.ScaleY = 1;
            // A _neutralPx pill resets its scale but never runs go.
            if (p.Background == _neutralPx) return;     // can't read as unpressed
            go();
        };
        return p;
    }

    /// <summary>Keep the queue head's right edge clear of the floating player: while it is up,
    /// the head reserves room on its right.</summary>
    private void FitQueueHeadForFloat()
    {
        if (_musicQHead == null) return;
        // While the floating player is up the head reserves 66 on its right; the bottom margin
        // scales with _musicQHeadK.
        _musicQHead.Margin = new Thickness(2, 0, _musicFloat != null ? 66 : 0, 5 * _musicQHeadK);
    }

    /// <summary>
    /// Brushes that can be frozen are, so shared static brushes are read-only and cheaper to
    /// render; unfreezable ones are returned as they are.
    /// </summary>
    private static System.Windows.Media.Brush Frozen(System.Windows.Media.Brush b)
    { if (b.CanFreeze) b.Freeze(); return b; }

    /// <summary>Font size that still grows on a zoomed face but never goes below 8.5pt.</summary>
    private static double FontK(double size, double k) => Math.Max(8.5, size * k);
}
