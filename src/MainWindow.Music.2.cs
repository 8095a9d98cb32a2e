/*
 * Builds and runs the music chain's queue and playback. _musicTracks holds the ordered songs and
 * _musicIdx marks the current one. The play button's glyph text "⏸" serves as the shared "is
 * playing" flag that several methods read. Every change to the list or index ends by rebuilding
 * the rows through BuildQueueRows, usually via LoadTrack, and by persisting the order or spot.
 * Loading sends a track down one of three paths: a file into the media element, a video id into
 * the video player, or a stop with a reason when the song can't play now. The same play state also
 * drives the spinning disc, the simulated equalizer bars and the floating player window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds every row of _musicList from _musicTracks, so it must run again after any change to
    /// the list or to _musicIdx. A non-null _musicLabel picks the richer look, which adds a
    /// gradient highlight, an artist part, an offline rider and a move button. Otherwise each row
    /// shows plain numbered text.
    /// </summary>
    private void BuildQueueRows()
    {
        if (_musicList == null) return;
        _musicList.Children.Clear();
        bool fun = _musicLabel != null;
        Brush rowHover = fun ? Ui.Brush("#1FFFFFFF") : Ui.Brush("#161C28");
        Brush restBg = Brushes.Transparent;
        Brush nowBg = fun
            ? new LinearGradientBrush(Color.FromArgb(102, 0xFF, 0x3C, 0xAC), Color.FromArgb(64, 0xFF, 0x7A, 0x45), 0)
            : Ui.Brush("#1E2B40");
        // nowBg is one brush shared by whichever row is current and restored by DragLeave, so it
        // is frozen once here instead of being built per row.
        if (nowBg.CanFreeze) nowBg.Freeze();
        for (int i = 0; i < _musicTracks.Count; i++)
        {
            // The for-loop variable is a single variable across iterations, so the row handlers
            // capture this per-row copy; capturing i would give every handler the final count.
            int j = i;
            bool cur = i == _musicIdx;
            var (songName, artist) = SongParts(_musicTracks[i].Title);
            // Stays null in the plain look, so plain rows are never faded and never get the
            // offline tooltip.
            string offDrive = fun ? OfflineDriveName(_musicTracks[i]) : null;
            var label = new TextBlock
            {
                FontSize = 11.5, FontWeight = cur ? FontWeights.Bold : FontWeights.Normal,
                Foreground = Ui.Brush(fun ? cur ? "#FFFFFF" : "#E4D8F7" : cur ? "#F5B285" : "#AFC0D6"),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            };
            if (fun)
            {
                // The current song gets a ▶ marker and every other song its 1-based position, so
                // index 0 shows "1.".
                label.Inlines.Add(new Run(cur ? "▶  " : $"{i + 1}.  ")
                {
                    Foreground = Ui.Brush(cur ? "#FFC94A" : "#9C8BC2"), FontWeight = FontWeights.Bold
                });
                label.Inlines.Add(new Run(songName));
                if (artist.Length > 0)
                    label.Inlines.Add(new Run("  \u00b7  " + artist)
                    { Foreground = Ui.Brush(cur ? "#FFE3F1" : "#9C8BC2"), FontWeight = FontWeights.Normal });
                if (offDrive != null)   // a faded rider: the drive isn't plugged in
                    label.Inlines.Add(new Run($"   🔌 {offDrive} offline")
                    { Foreground = Ui.Brush("#F2B8B0"), FontWeight = FontWeights.SemiBold, FontSize = 10 });
            }
            else
                label.Text = $"{i + 1}.  {CleanSong(_musicTracks[i].Title)}";

            // one tap pulls it out of the list only — the block itself is untouched
            string killRest = fun ? "#9C8BC2" : "#56637A";
            var kill = new TextBlock
            {
                Text = "✕", FontSize = 10.5, FontWeight = FontWeights.Bold,
                Foreground = Ui.Brush(killRest), Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Remove this song from the chain (the block itself is untouched)"
            };
            kill.MouseEnter += (_, _) => kill.Foreground = Ui.Brush("#F2837A");
            kill.MouseLeave += (_, _) => kill.Foreground = Ui.Brush(killRest);
            // Marking the event handled keeps the click from bubbling to the row's own
            // MouseLeftButtonUp, which would load the song that was just removed.
            kill.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; RemoveTrackAt(j); };
            var rowDock = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(kill, Dock.Right);
            rowDock.Children.Add(kill);
            // Stays null in the plain look; the drag-arming check below compares against it either
            // way.
            TextBlock move = null;
            if (fun)
            {
                move = new TextBlock
                {
                    Text = "\u21c4", FontSize = 11.5, FontWeight = FontWeights.Bold,
                    Foreground = Ui.Brush(killRest), Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
                    ToolTip = "Move this song to another of your music chains"
                };
                var mv = move;
                mv.MouseEnter += (_, _) => mv.Foreground = Ui.Brush("#FFC94A");
                mv.MouseLeave += (_, _) => mv.Foreground = Ui.Brush(killRest);
                mv.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; BeginMoveTrack(j); };
                DockPanel.SetDock(mv, Dock.Right);
                rowDock.Children.Add(mv);
            }
            // Added last so LastChildFill gives the title whatever width the right-docked buttons
            // leave.
            rowDock.Children.Add(label);
            var row = new Border
            {
                Background = cur ? nowBg : restBg, CornerRadius = new CornerRadius(fun ? 9 : 6),
                Padding = new Thickness(7, fun ? 4 : 3, 7, fun ? 4 : 3), Margin = new Thickness(0, 0, 0, 2), Cursor = Cursors.Hand,
                Child = rowDock,
                ToolTip = (artist.Length > 0 ? songName + " — " + artist : songName)
                          + (offDrive != null ? $"\nOn {offDrive}, which isn't plugged in — it plays once the drive is connected." : ""),
                Opacity = offDrive != null ? 0.55 : 1
            };
            row.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; LoadTrack(j, true); };
            // Hover paints only rows that aren't current, so the current row keeps its highlight.
            row.MouseEnter += (_, _) => { if (j != _musicIdx) row.Background = rowHover; };
            row.MouseLeave += (_, _) => { if (j != _musicIdx) row.Background = restBg; };

            // Reordering works by block Id rather than index, because the drag payload and the
            // drop target must still match after other rows move.
            long trackId = _musicTracks[i].Id;
            Point dragFrom = default;
            bool armed = false;
            row.AllowDrop = true;   // drop another song here to move it to this spot
            row.PreviewMouseLeftButtonDown += (_, ev) =>
            {
                dragFrom = ev.GetPosition(this);
                // A press that starts on ✕ or ⇄ doesn't arm a drag, so those buttons keep working
                // as clicks.
                armed = ev.OriginalSource != kill && ev.OriginalSource != move;
            };
            row.PreviewMouseMove += (_, ev) =>
            {
                if (!armed || ev.LeftButton != MouseButtonState.Pressed) return;
                Point now = ev.GetPosition(this);
                // The drag starts only after a Manhattan move of 6 pixels: 4 right plus 3 down (7)
                // starts it, while 3 plus 2 (5) does not.
                if (Math.Abs(now.X - dragFrom.X) + Math.Abs(now.Y - dragFrom.Y) < 6) return;
                // Disarmed before DoDragDrop, which runs until the drop ends, so one press starts
                // at most one drag.
                armed = false;
                DragDrop.DoDragDrop(row, new DataObject("trackReorder", trackId), DragDropEffects.Move);
            };
            row.DragOver += (_, ev) =>
            {
                // Block drags are left unhandled so they keep routing to whatever else accepts
                // "blockId".
                if (ev.Data.GetDataPresent("blockId")) return;
                // A song dropped on its own row is refused.
                bool ok = ev.Data.GetDataPresent("trackReorder")
                          && ev.Data.GetData("trackReorder") is long o && o != trackId;
                ev.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
                ev.Handled = true;
                if (ok) row.Background = Ui.Brush("#33C0A265");
            };
            // Restores the look from the live _musicIdx, since the current song may have changed
            // during the drag.
            row.DragLeave += (_, _) => row.Background = j == _musicIdx ? nowBg : restBg;
            row.Drop += (_, ev) =>
            {
                if (ev.Data.GetDataPresent("blockId")) return;
                ev.Handled = true;
                if (ev.Data.GetData("trackReorder") is long mid)
                    ReorderTrack(mid, trackId);
            };
            _musicList.Children.Add(row);
        }
        PaintMusicCount();
    }

    /// <summary>
    /// Moves the block with movedId to the spot of targetId, where a targetId of 0 means the end of
    /// the list. The target index is taken before the removal. With A,B,C,D, moving A onto C gives
    /// B,C,A,D, so a song moved downward lands after its target. Moving D onto B gives A,D,B,C, so
    /// a song moved upward lands before it.
    /// </summary>
    private void ReorderTrack(long movedId, long targetId)
    {
        if (movedId == targetId) return;
        int from = _musicTracks.FindIndex(t => t.Id == movedId);
        if (from < 0) return;
        // Remembers the playing block's Id so _musicIdx can follow that same song to its new
        // position.
        long? playingId = Current()?.Id;
        Block moved = _musicTracks[from];
        int to = targetId == 0 ? _musicTracks.Count : _musicTracks.FindIndex(t => t.Id == targetId);
        _musicTracks.RemoveAt(from);
        // The clamp covers the append case and a missing target, whose FindIndex of -1 puts the
        // song at the front.
        _musicTracks.Insert(Math.Clamp(to, 0, _musicTracks.Count), moved);
        if (playingId is long pid)
            _musicIdx = Math.Max(0, _musicTracks.FindIndex(t => t.Id == pid));
        PersistTrackList();
        SaveMusicSpot();
        BuildQueueRows();
        Status.Text = "🎵 Song order updated.";
    }

    /// <summary>
    /// Takes the song out of this list and, when the list belongs to a chain with a positive id,
    /// out of that chain in the store. It also clears its tick and burst state. It then handles
    /// three cases: an emptied list, removal of the current song, or removal of another song.
    /// </summary>
    private void RemoveTrackAt(int idx)
    {
        if (idx < 0 || idx >= _musicTracks.Count) return;
        Block gone = _musicTracks[idx];
        bool wasCurrent = idx == _musicIdx;
        // The play state is read before anything changes so that the song sliding into place can
        // resume the same way.
        bool wasPlaying = _musicPlayGlyph?.Text == "⏸";
        _musicTracks.RemoveAt(idx);
        long chain = _musicBlock != null ? ChainOfList(_musicBlock) : 0;
        if (chain > 0)
        {
            _store.RemoveBlocksFromChain(chain, new[] { gone.Id });
            RefreshChainIfShown(chain);
        }
        UntickQuietly(gone.Id);
        MusicBurstForget(new[] { gone.Id });
        // When the list empties, the richer look keeps the player on screen but stops and clears
        // it. The plain look hands over to StopMusic instead.
        if (_musicTracks.Count == 0)
        {
            PersistTrackList();
            if (_musicLabel != null)
            {
                try
                {
                    _music?.Stop();
                    if (_music != null) _music.Source = null;
                }
                catch { }
                HideVideoTrack();
                SetMusicPlaying(false);
                _musicIdx = 0;
                BuildQueueRows();
                ShowArt(null, null);
            }
            else
                StopMusic(false);
            Status.Text = $"🎵 \"{CleanSong(gone.Title)}\" removed — the chain is empty now; tick songs on either rail to refill it.";
            return;
        }
        // Removing a song above the current one shifts the current index down: removing index 1
        // while index 3 plays makes it index 2, the same song.
        if (idx < _musicIdx) _musicIdx--;
        if (wasCurrent)
        {
            // The next song slides into the removed slot. Removing the last of 5 songs (index 4)
            // loads index 3. LoadTrack rebuilds the rows itself, which is why only the other
            // branch calls BuildQueueRows.
            LoadTrack(Math.Min(idx, _musicTracks.Count - 1), wasPlaying);
            PersistTrackList();
        }
        else
        {
            PersistTrackList();
            BuildQueueRows();
        }
        Status.Text = $"🎵 \"{CleanSong(gone.Title)}\" removed from the chain.";
    }

    /// <summary>
    /// Strips every note emoji and every ".mp3" (ignoring case), not just a trailing one, then
    /// trims the result; "🎵 Song.MP3" becomes "Song".
    /// </summary>
    private static string CleanSong(string t) =>
        t.Replace("🎵", "").Replace(".mp3", "", StringComparison.OrdinalIgnoreCase).Trim();

    /// <summary>
    /// Returns null for an out-of-range index, which includes any index when the list is empty.
    /// </summary>
    private Block Current() =>
        _musicIdx < 0 || _musicIdx >= _musicTracks.Count ? null : _musicTracks[_musicIdx];

    /// <summary>
    /// Selects a track and either plays it or leaves it paused and loaded. An unplayable track with
    /// play set is skipped through NextPlayableIndex, recursing into the next playable one. If none
    /// is found, or play is false, the unplayable song stays selected and the status explains why.
    /// </summary>
    private void LoadTrack(int idx, bool play)
    {
        if (_music == null || _musicTracks.Count == 0) return;
        // The clamp means PrevTrack's -1 on the first song reloads the first song, and an index
        // past the end loads the last one.
        _musicIdx = Math.Clamp(idx, 0, _musicTracks.Count - 1);
        Block track = Current();
        if (track?.Target == null) return;
        if (!CanPlayNow(track))
        {
            try
            {
                _music.Stop();
                _music.Source = null;
            }
            catch { }
            HideVideoTrack();
            string drive = OfflineDriveName(track);
            string why = drive != null
                ? $"\"{CleanSong(track.Title)}\" is on {drive}, which isn't plugged in."
                : $"\"{CleanSong(track.Title)}\" isn't on disk any more.";
            int next = play ? NextPlayableIndex(_musicIdx, _musicRepeat) : -1;
            if (next >= 0)
            {
                Status.Text = "⏭ Skipped — " + why;
                LoadTrack(next, true);
                return;
            }
            SetMusicPlaying(false);
            PaintNowPlaying(track);
            BuildQueueRows();
            SaveMusicSpot();
            Status.Text = "🔌 " + why + (play ? " Nothing else in the chain can play right now." : " Plug it in to play it.");
            return;
        }
        // A video track stops and clears the media element first so that file audio and video
        // never play together.
        string videoId = YouTubeIdOf(track);
        if (videoId != null)
        {
            try
            {
                _music.Stop();
                _music.Source = null;
            }
            catch { }
            if (play)
            {
                PlayVideoTrack(videoId, true, 0);
                SetMusicPlaying(true);
            }
            else
            {
                HideVideoTrack();
                SetMusicPlaying(false);
            }
        }
        else
        {
            HideVideoTrack();
            _music.Source = new Uri(track.Target);
            if (play)
            {
                _music.Play();
                SetMusicPlaying(true);
            }
            else
            {
                // Pausing after setting Source keeps the file loaded at its start, ready for
                // ToggleMusic.
                _music.Pause();
                SetMusicPlaying(false);
            }
        }
        PaintNowPlaying(track);
        BuildQueueRows();
        SaveMusicSpot();
        // The second-chain view is refreshed only when this list is that second playlist.
        if (_secondPlaylistId > 0 && _musicBlock?.Id == _secondPlaylistId)
            RefreshSecondChain();
        PaintBenchTransport();
    }

    /// <summary>
    /// Checks in order: shuffle, then the end of the list, then a plain step to the next song.
    /// </summary>
    private void NextTrack(bool auto = false, bool autoplay = false, bool userStep = true)
    {
        // Callers name the same thing three ways: the song ended by itself (auto, autoplay), or
        // it is not a user's step.
        auto |= autoplay || !userStep;
        if (_musicTracks.Count == 0) return;
        // Shuffle needs at least two songs; with one song the normal path runs instead.
        if (_musicShuffle && _musicTracks.Count > 1)
        {
            LoadTrack(ShuffleNext(), true);
            return;
        }
        if (_musicIdx + 1 >= _musicTracks.Count)
        {
            if (_musicRepeat)
            {
                LoadTrack(0, true);
                return;
            }
            // A list that ends by itself stops and reports codec failures. With 3 songs and 3
            // failures it shows the warning; with 1 failure it reports "1 track skipped". The
            // counts are read before StopMusic runs.
            if (auto)
            {
                int failed = _musicFailed;
                int total = _musicTracks.Count;
                StopMusic(false);
                Status.Text = failed >= total
                    ? $"⚠ None of these {total} track{(total == 1 ? "" : "s")} could be decoded by Windows — try MP3/M4A."
                    : failed > 0
                        ? $"✓ Chain finished — {failed} track{(failed == 1 ? "" : "s")} skipped (no codec)."
                        : "✓ Chain finished.";
                return;
            }
            // A user pressing next on the last song wraps to the first one even without repeat.
            LoadTrack(0, true);
            return;
        }
        LoadTrack(_musicIdx + 1, true);
    }

    /// <summary>
    /// If more than 3 seconds have played, this restarts the current song, through a JavaScript
    /// seek for video or by resetting Position for files. Otherwise it steps back a song.
    /// </summary>
    private void PrevTrack()
    {
        if (_mvActive && _mvLastTime > 3 && _mvCurrentId != null)
        {
            MvJs("player && player.seekTo(0,true)");
            return;
        }
        if (!_mvActive && _music != null && _music.Position.TotalSeconds > 3)
        {
            _music.Position = TimeSpan.Zero;
            return;
        }
        LoadTrack(_musicIdx - 1, true);
    }

    /// <summary>
    /// Playing state comes from the glyph. A paused video track with no active video player goes
    /// through LoadTrack, because the media element has no source for it.
    /// </summary>
    private void ToggleMusic()
    {
        if (_music == null || _musicPlayGlyph == null) return;
        bool playing = _musicPlayGlyph.Text == "⏸";
        if (!playing && !_mvActive)
        {
            Block track = Current();
            if (track != null && YouTubeIdOf(track) != null)
            {
                LoadTrack(_musicIdx, true);
                return;
            }
        }
        if (_mvActive)
        {
            MusicVideoPlayPause(!playing);
            SetMusicPlaying(!playing);
            return;
        }
        if (playing)
        {
            _music.Pause();
            SetMusicPlaying(false);
            return;
        }
        _music.Play();
        SetMusicPlaying(true);
    }

    /// <summary>
    /// Sets the glyph that other methods read as the play flag, starts or pauses the disc spin, and
    /// drives the equalizer. Bars can be animated either through a ScaleTransform or through
    /// Height, and both are supported.
    /// </summary>
    private void SetMusicPlaying(bool on)
    {
        if (_musicPlayGlyph != null) _musicPlayGlyph.Text = on ? "⏸" : "▶";
        if (on) _discSpin?.Begin();
        else _discSpin?.Pause();
        foreach (Border bar in _eqBars)
        {
            if (bar.RenderTransform is ScaleTransform scale)
            {
                if (!on) scale.ScaleY = 0.25;
            }
            else if (!on)
                bar.Height = 4;
            bar.Opacity = on ? 1 : 0.3;
        }
        if (on)
        {
            // The timer is created once. Removing the handler before adding it keeps exactly one
            // EqTick attached however often playing is switched on.
            _eqTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _eqTimer.Tick -= EqTick;
            _eqTimer.Tick += EqTick;
            _eqTimer.Start();
            return;
        }
        _eqTimer?.Stop();
        foreach (Border bar in _radialBars)
        {
            if (bar.RenderTransform is ScaleTransform scale)
                scale.ScaleY = 3 / Math.Max(1, _eqMaxLen);
            else
            {
                bar.Height = 3;
                // The top margin shrinks as the height grows, keeping each bar's bottom edge on
                // the same baseline.
                bar.Margin = new Thickness(0, _eqBaseOffset - 3, 0, 0);
            }
            bar.Opacity = 0.35;
        }
    }

    /// <summary>
    /// Animates the bars from two sine waves rather than from the audio. level stays within 0 to 1
    /// and target maps it to the range 3 to _eqMaxLen. Each tick moves a bar halfway to its target:
    /// with _eqMaxLen 40 and level 0.5 the target is 21.5, so a bar at 3 grows to 12.25.
    /// </summary>
    private void EqTick(object sender, EventArgs e)
    {
        if (_musicPlayGlyph?.Text != "⏸") return;
        _eqPhase++;
        for (int i = 0; i < _radialBars.Count; i++)
        {
            double level = Math.Abs(Math.Sin(_eqPhase * 0.37 + i * 0.9)) * 0.62
                         + Math.Abs(Math.Sin(_eqPhase * 0.11 + i * 2.3)) * 0.38;
            double target = 3 + level * (_eqMaxLen - 3);
            Border bar = _radialBars[i];
            if (bar.RenderTransform is ScaleTransform scale)
            {
                double len = scale.ScaleY * _eqMaxLen;
                scale.ScaleY = (len + (target - len) * 0.5) / Math.Max(1, _eqMaxLen);
            }
            else
            {
                double len = bar.Height + (target - bar.Height) * 0.5;
                bar.Height = len;
                bar.Margin = new Thickness(0, _eqBaseOffset - len, 0, 0);
            }
            bar.Opacity = 0.4 + 0.6 * level;
        }
        for (int i = 0; i < _eqBars.Count; i++)
        {
            // (phase*7 + i*13) % 5 cycles through 0 to 4, and bar 2 gets 3 more, so h runs from 4
            // up to 20.8. At phase 1 the first bar gets 7 % 5 = 2, giving 8.8.
            double h = 4 + ((_eqPhase * 7 + i * 13) % 5 + (i == 2 ? 3 : 0)) * 2.4;
            if (_eqBars[i].RenderTransform is ScaleTransform scale)
                scale.ScaleY = Math.Clamp(h / 16, 0.2, 1);
            else
                _eqBars[i].Height = h;
        }
    }

    /// <summary>
    /// Updates the seek slider and the time text only once the media reports a duration. The slider
    /// is left alone while the user drags it so the two don't fight, and its maximum stays at least
    /// 1.
    /// </summary>
    private void MusicTick(object sender, EventArgs e)
    {
        if (_music == null) return;
        if (_music.NaturalDuration.HasTimeSpan)
        {
            TimeSpan length = _music.NaturalDuration.TimeSpan;
            if (!_musicSeekDrag && _musicSeek != null)
            {
                _musicSeek.Maximum = Math.Max(1, length.TotalSeconds);
                _musicSeek.Value = _music.Position.TotalSeconds;
            }
            if (_musicTime != null)
                _musicTime.Text = Clock(_music.Position) + " / " + Clock(length);
        }
    }

    /// <summary>
    /// Moves the player face out of its tile into a borderless, draggable window. It does nothing
    /// if a window already floats or any needed piece is missing. Video playback is suspended
    /// before the face is moved and resumed at Loaded priority, after the new layout.
    /// </summary>
    private void PopOutMusic()
    {
        if (_musicFace == null || _musicTile == null || _musicBlock == null || _musicFloat != null) return;
        var mvMove = MvSuspendForMove();
        _musicFace.LayoutTransform = Transform.Identity;
        // The face is detached from the tile before it joins the new Grid, because a WPF element
        // can have only one parent.
        _musicTile.Child = null;
        ViewedStrip.Children.Remove(_musicTile);
        _musicTile = null;
        UpdateViewedArrows();
        if (_musicPopBtn != null) _musicPopBtn.Visibility = Visibility.Collapsed;

        var host = new Grid();
        host.Children.Add(_musicFace);
        Dispatcher.BeginInvoke(new Action(() => MvResumeAfterMove(mvMove)), DispatcherPriority.Loaded);
        var corner = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 10, 0)
        };
        corner.Children.Add(CornerBtn("⇲", "Return the player to the Working History", "#8FB7E8", "#24344E", () => PopInMusic()));
        corner.Children.Add(CornerBtn("✕", "Close the player — the chain keeps its spot", "#F2B8B0", "#7A2B22", () => _musicFloat?.Close()));
        host.Children.Add(corner);
        var frame = new Border
        {
            Background = Ui.Brush("#140A2C"), BorderBrush = Ui.Brush("#FF3CAC"),
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(16), Padding = new Thickness(3),
            Child = host, ClipToBounds = true
        };
        _musicFloat = new Window
        {
            Title = _musicBlock.Title, WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = true, Topmost = false, WindowStartupLocation = WindowStartupLocation.Manual,
            Left = Left + 120, Top = Top + 120, Content = frame
        };

        Point dragFrom = default;
        bool dragArmed = false;
        _musicFloat.PreviewMouseLeftButtonDown += (_, ev) =>
        {
            dragFrom = ev.GetPosition(_musicFloat);
            // A press on a slider doesn't arm the window drag, so seeking still works inside the
            // float.
            dragArmed = !OverSlider(ev.OriginalSource as DependencyObject);
        };
        _musicFloat.PreviewMouseLeftButtonUp += (_, _) => dragArmed = false;
        _musicFloat.MouseMove += (_, ev) =>
        {
            if (!dragArmed || ev.LeftButton != MouseButtonState.Pressed) return;
            Point now = ev.GetPosition(_musicFloat);
            if (Math.Abs(now.X - dragFrom.X) + Math.Abs(now.Y - dragFrom.Y) < 6) return;
            dragArmed = false;
            // DragMove can throw if the button is already up; the exception is swallowed so the
            // window simply stays put.
            try { _musicFloat.DragMove(); } catch { }
        };
        // Clears the field so the window can be popped out again. Closing the window directly
        // stops the music unless _musicPoppingIn is set.
        _musicFloat.Closed += (_, _) =>
        {
            _musicFloat = null;
            if (!_musicPoppingIn && _musicBlock != null) StopMusic(true);
        };
        _musicFloat.Show();
        FitQueueHeadForFloat();
        Status.Text = $"🪟 \"{_musicBlock.Title}\" floats free now — the panel can come and go, the music stays.";
    }
}
