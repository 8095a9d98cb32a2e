/*
 * Plays a strip block's video inside a tile at the front of the strip and handles everything
 * around it: the hover control bar, wheel zoom, seeking, full screen, pop-out and the resting
 * poster tile left behind. PlayInBlock builds the MediaElement, its tile and its bar into shared
 * fields (_vid, _vidTile, _vidBar, _vidPlayGlyph, _vidSeek, _vidTime) and starts a 250 ms timer.
 * VideoTick and the click handlers read those fields, and StopInlineVideo saves the position,
 * swaps in a rest tile and nulls them all. Because a stop can come from any handler, each one
 * checks _playingVm and _vid first, and the play glyph's text serves as the play/pause state. A
 * block drag starts once the mouse moves mostly vertically.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Microsoft.Win32;

namespace Recall;

public partial class MainWindow
{
    // ---------- the Strip's movies — played in a tile, pop-able ----------

    // A video block plays in a tile at the front of the strip. Formats the media element can't decode go to
    // VLC when it's there. Returns false when there is no file to play, so the caller handles it another way.
    private bool PlayInBlock(BlockVM vm)
    {
        string path = vm.Source.Target;
        // No path or a missing file returns false before any current playback is stopped, so the
        // strip is left untouched.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // These container extensions go straight to PlayInBlockVlc when VlcEngine is available.
        // Otherwise they fall through to the media element, and HoverVideo_Failed takes over if it
        // can't decode them. Lowercasing lets .MKV match too.
        if (VlcEngine.Available && (ext is ".mkv" or ".avi" or ".flv" or ".ogm" or ".webm" or ".m2ts" or ".ts"))
            return PlayInBlockVlc(vm);
        // Only one player runs at a time. Every other kind of playback is stopped first, and the
        // inline video saves its position (true) before its fields are reused.
        _constellation?.DismissFast();
        StopInlineVideo(true);
        StopVlcVideo(true);
        StopMusic(true);
        // _playingVm is set before Play so HoverVideo_Opened can look up this block's resume
        // point.
        _playingVm = vm;
        _vidZoom = 1;
        double height = ViewedTileHeight();
        // With Manual load and unload behaviour, playback starts and stops only through explicit
        // calls such as Play below and Stop in StopInlineVideo.
        _vid = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual,
            Stretch = Stretch.Uniform, ScrubbingEnabled = true, Source = new Uri(path) };
        _vid.MediaOpened += HoverVideo_Opened;
        _vid.MediaEnded += HoverVideo_Ended;
        _vid.MediaFailed += HoverVideo_Failed;
        _vid.MouseLeftButtonUp += HoverVideo_Click;
        // BuildVideoBar fills _vidBar and the glyph, seek and time fields, so it must run before
        // _vidBar is added to the grid.
        BuildVideoBar();
        var inner = new Grid { Height = height, ClipToBounds = false, Background = Brushes.Black };
        inner.Children.Add(_vid);
        inner.Children.Add(_vidBar);
        // The width is 16:9 of the strip's tile height, so height 180 gives width 320. Tag holds
        // the Block so the duplicate sweep below can match it by Id.
        _vidTile = new Border
        {
            Child = inner, Tag = vm.Source, Width = height * 16.0 / 9.0, Margin = new Thickness(0, 0, LaneArrowGap, 0),
            CornerRadius = new CornerRadius(12), Background = Brushes.Black, BorderBrush = Ui.Brush("#E1662B"),
            BorderThickness = new Thickness(2), Padding = new Thickness(2),
            ToolTip = "▶ " + vm.Source.Title + " — wheel to zoom, ⛶ for full screen",
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        // The centre origin (0.5, 0.5) set above makes the wheel's scale transforms grow the tile
        // around its middle.
        _vidTile.RenderTransform = new ScaleTransform(1, 1);
        // Hover controls show while the mouse is over the tile.
        _vidTile.MouseEnter += (_, _) => { if (_vidBar != null) _vidBar.Visibility = Visibility.Visible; };
        _vidTile.MouseLeave += (_, _) => { if (_vidBar != null) _vidBar.Visibility = Visibility.Collapsed; };
        // Wheel zooms the tile from its center (1×–4×); a zoomed tile rises above its neighbours.
        _vidTile.PreviewMouseWheel += (_, e) =>
        {
            // Marking the wheel handled keeps it from also scrolling the strip.
            e.Handled = true;
            // Each notch multiplies or divides by 1.15, clamped to 1–4. From 1, two notches up
            // give about 1.32; at 4, more notches stay at 4.
            _vidZoom = Math.Clamp(_vidZoom * (e.Delta > 0 ? 1.15 : 1 / 1.15), 1, 4);
            _vidTile.RenderTransform = new ScaleTransform(_vidZoom, _vidZoom);
            // The 1.001 tolerance treats a zoom that has come back to about 1 as unzoomed, which
            // drops the tile back to layer 0.
            Panel.SetZIndex(_vidTile, _vidZoom > 1.001 ? 60 : 0);
        };
        // Any existing strip entry for the same block, such as its resting tile, is removed so the
        // block appears once. ToList snapshots the matches before the collection changes.
        foreach (var old in ViewedStrip.Children.OfType<FrameworkElement>()
                     .Where(f => f.Tag is Block b && b.Id == vm.Source.Id).ToList())
            ViewedStrip.Children.Remove(old);
        ViewedStrip.Children.Insert(0, _vidTile);
        // The playing tile always goes first, and the strip scrolls back to the start so it is in
        // view.
        ViewedScroll.ScrollToHorizontalOffset(0);
        UpdateViewedArrows();
        _vid.Play();
        if (_vidPlayGlyph != null) _vidPlayGlyph.Text = "⏸";
        // The timer is created once and reused. Removing the handler before adding it keeps
        // VideoTick from being attached twice across plays.
        _videoTick ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _videoTick.Tick -= VideoTick;
        _videoTick.Tick += VideoTick;
        _videoTick.Start();
        // Logging the view is best-effort: a store failure must not stop playback that has already
        // begun.
        try { _store.LogViewed(vm.Source.Id); } catch { }
        Status.Text = "▶ Playing \"" + vm.Source.Title + "\" in the Working History — wheel zooms, ⛶ fills the screen.";
        return true;
    }

    // A movie's RESTING TILE in the strip: 16:9 poster with its title and where you left off — same
    // framed-black-tile shape as every video in the strip, clearly reopenable by one click.
    private FrameworkElement MakeVideoRestTile(Block b, double height)
    {
        // The saved position in the block's metadata decides the caption; zero or less shows the
        // plain "click to play" line.
        double resumeSec = ParsePos(_store.GetMeta(b.Id));
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, 0) };
        // The icon scales with tile height but never goes below 26; height 180 gives 39.6.
        stack.Children.Add(new TextBlock { Text = "🎬", FontSize = Math.Max(26, height * 0.22),
            HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
        {
            Text = CleanVideoName(b.Title), FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush("#E8EDF4"), TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, MaxHeight = 54, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 8, 0, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = resumeSec > 0 ? "▶ resumes at " + Clock(TimeSpan.FromSeconds(resumeSec)) : "▶ click to play",
            FontSize = 11, Foreground = Ui.Brush("#F5B285"), HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        });
        var inner = new Grid { Height = height };
        inner.Children.Add(stack);

        // The tile uses the same 16:9 width rule as the playing tile. Tag = b lets PlayInBlock's
        // duplicate sweep find and remove it when the block plays here again.
        var tile = new Border
        {
            Width = height * 16.0 / 9.0, Margin = new Thickness(0, 0, 10, 0),
            CornerRadius = new CornerRadius(12), Background = Ui.Brush("#14161C"),
            BorderBrush = Ui.Brush("#2A2F3A"), BorderThickness = new Thickness(1.2),
            Padding = new Thickness(2), Cursor = Cursors.Hand,
            ToolTip = b.Title + " — click to play it here again", Child = inner, Tag = b
        };
        // The ✕ — removes the tile from the strip (the block stays in its chain).
        var xBtn = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = Ui.Brush("#CC1A1F29"), BorderBrush = Ui.Brush("#55FFFFFF"),
            BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 6, 0),
            Cursor = Cursors.Hand, Visibility = Visibility.Collapsed,
            ToolTip = "Remove from Working History — the block stays in its chain",
            Child = new TextBlock { Text = "✕", FontSize = 12, FontWeight = FontWeights.Bold,
                Foreground = Ui.Brush("#E8EDF4"), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -1, 0, 0) }
        };
        xBtn.MouseLeftButtonUp += (_, ev) =>
        {
            // Marking the click handled keeps it from bubbling to the tile, whose own click opens
            // the movie.
            ev.Handled = true;
            ViewedStrip.Children.Remove(tile);
            // Removing the block from the stored history is best-effort; the tile has already left
            // the strip either way.
            try { _store.RemoveViewed(b.Id); } catch { }
            // Pinned too → unpin in the same breath: ✕'d is gone, not "gone until the pin wave returns".
            try
            {
                // ToggleTrailPin flips the pin, so it is called only after TrailPinned confirms
                // the block is pinned. Any error in this step is logged and the dismissal still
                // stands.
                if (TrailPinned(b.Id))
                {
                    ToggleTrailPin(b);
                    Log.Write($"[trail] ✕ on a PINNED tile — unpinned block {b.Id} so it stays gone");
                    Status.Text = "📌 Unpinned and dismissed \"" + Squeeze(b.Title, 40) + "\" — it won't come back.";
                }
            }
            catch (Exception ex) { Log.Write("trail ✕ unpin: " + ex.Message); }
            UpdateViewedArrows();
        };
        inner.Children.Add(xBtn);
        // Hover: the tile gets the warm accent and the ✕ shows.
        tile.MouseEnter += (_, _) => { tile.BorderBrush = (Brush)FindResource("Info");
            tile.BorderThickness = new Thickness(2); xBtn.Visibility = Visibility.Visible; };
        // Leaving restores the exact resting brush and the 1.2 thickness set when the tile was
        // built.
        tile.MouseLeave += (_, _) => { tile.BorderBrush = Ui.Brush("#2A2F3A");
            tile.BorderThickness = new Thickness(1.2); xBtn.Visibility = Visibility.Collapsed; };
        // Click opens the movie again.
        tile.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; OpenMovieExternally(new BlockVM(b)); };
        return tile;
    }

    private void BuildVideoBar()
    {
        // The glyph starts as pause because PlayInBlock calls Play right after building the bar.
        // Its text is the play state read by TogglePlay, VideoTick, VideoFull_Click and
        // PopOutVideo.
        _vidPlayGlyph = new TextBlock { Text = "⏸", FontSize = 14, Foreground = Brushes.White,
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
            ToolTip = "Play / pause" };
        _vidPlayGlyph.MouseLeftButtonUp += VideoPlayPause_Click;
        // The range stays 0–1 until VideoTick learns the duration. IsMoveToPointEnabled makes a
        // click on the track jump the thumb there.
        _vidSeek = new Slider { Width = 150, Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true,
            VerticalAlignment = VerticalAlignment.Center };
        // Thumb drag events are routed up from the slider's thumb, so AddHandler on the slider
        // catches them. They bracket a drag so VideoTick stops moving the thumb while it is held.
        _vidSeek.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(VideoSeek_DragStarted));
        _vidSeek.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(VideoSeek_DragCompleted));
        _vidTime = new TextBlock { Text = "0:00 / 0:00", FontSize = 10.5, Foreground = Ui.Brush("#C9D6EA"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 0, 0) };
        var full = new TextBlock { Text = "⛶", FontSize = 15, Foreground = Brushes.White, Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
            ToolTip = "Full screen  (Esc or double-click to come back)" };
        full.MouseLeftButtonUp += VideoFull_Click;
        var popOut = new Border
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(10, 0, 0, 0), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            Background = Ui.Brush("#1E2B40"), BorderBrush = Ui.Brush("#4A6A9C"), BorderThickness = new Thickness(1),
            ToolTip = "Float the movie in its own window — it keeps playing even when ZalveMex hides",
            Child = new TextBlock { Text = "⧉ POP OUT", FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#BCD2F2") }
        };
        popOut.MouseEnter += (_, _) => popOut.Background = Ui.Brush("#2A3E5C");
        popOut.MouseLeave += (_, _) => popOut.Background = Ui.Brush("#1E2B40");
        popOut.MouseLeftButtonUp += (_, e) => { e.Handled = true; PopOutVideo(); };
        var close = new TextBlock { Text = "✕", FontSize = 13, Foreground = Ui.Brush("#F2B8B0"), Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
            ToolTip = "Stop and take it off the strip" };
        close.MouseLeftButtonUp += VideoClose_Click;
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(_vidPlayGlyph);
        bar.Children.Add(_vidSeek);
        bar.Children.Add(_vidTime);
        bar.Children.Add(full);
        bar.Children.Add(popOut);
        bar.Children.Add(close);
        // The bar starts collapsed and shows only through the tile's MouseEnter handler. Bottom
        // alignment overlays it on the video inside the shared grid.
        _vidBar = new Border { Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Bottom,
            Background = Ui.Brush("#CC0B111C"), CornerRadius = new CornerRadius(9), Margin = new Thickness(7),
            Padding = new Thickness(10, 6, 10, 6) };
        _vidBar.Child = bar;
    }

    private void VideoTick(object? sender, EventArgs e)
    {
        // Only playback that isn't paused refreshes the heartbeat, going by the glyph.
        if (_playingVm != null && _vidPlayGlyph?.Text == "⏸")
            App.MediaHeartbeat = DateTime.UtcNow; // alive and playing — the shutdown-log heartbeat
        // Until the media has opened, NaturalDuration has no time span, so the bar is left as it
        // is.
        if (_playingVm == null || _vid == null || !_vid.NaturalDuration.HasTimeSpan) return;
        var dur = _vid.NaturalDuration.TimeSpan;
        // While the thumb is held, its value belongs to the user, so only the time text updates.
        if (!_seekDragging && _vidSeek != null)
        {
            // Slider values are seconds, so a 1:30 clip gives 0–90. The floor of 1 keeps the range
            // valid for a zero-length clip.
            _vidSeek.Maximum = Math.Max(1, dur.TotalSeconds);
            _vidSeek.Value = _vid.Position.TotalSeconds;
        }
        if (_vidTime != null) _vidTime.Text = Clock(_vid.Position) + " / " + Clock(dur);
    }

    private void StopInlineVideo(bool save)
    {
        // The timer stops first so no tick reads fields that are being torn down.
        _videoTick?.Stop();
        var vm = _playingVm;
        // The position is saved only when asked. HoverVideo_Ended stores zero itself before
        // calling with false.
        if (vm != null && save && _vid != null) SavePos(vm.Source.Id, _vid.Position, false);
        _playingVm = null;
        // Errors from stopping are swallowed so teardown always finishes, including when called
        // from the failure handler.
        try { _vid?.Stop(); _vid?.Close(); } catch { }
        if (_vid != null) _vid.Source = null;
        // Back to a resting tile in the strip — same position, dimmed non-playing state, clickable again.
        if (_vidTile != null)
        {
            // The index is read before removal so the rest tile lands in the same slot. Clamp
            // keeps Insert in range, and an index of -1 becomes 0.
            int at = ViewedStrip.Children.IndexOf(_vidTile);
            ViewedStrip.Children.Remove(_vidTile);
            // vm is null when nothing was playing, and then the tile is just removed.
            if (vm != null)
            {
                var rest = MakeVideoRestTile(vm.Source, ViewedTileHeight());
                ViewedStrip.Children.Insert(Math.Clamp(at, 0, ViewedStrip.Children.Count), rest);
            }
            UpdateViewedArrows();
        }
        // Every shared field is cleared so each handler's null checks see that no inline video is
        // active.
        _vid = null; _vidTile = null; _vidBar = null; _vidPlayGlyph = null; _vidTime = null; _vidSeek = null;
        _vidZoom = 1;
    }

    // The tile video's resume point applying once metadata is ready.
    private void HoverVideo_Opened(object? sender, RoutedEventArgs e)
    {
        if (_playingVm == null || _vid == null) return;
        // The resume point is skipped when it falls in the last 10 seconds. For a 600 s video, a
        // saved 595 s starts from the beginning, while a saved 300 s jumps there.
        double resume = ParsePos(_store.GetMeta(_playingVm.Source.Id));
        if (resume > 0 && _vid.NaturalDuration.HasTimeSpan
            && resume < _vid.NaturalDuration.TimeSpan.TotalSeconds - 10)
        {
            _vid.Position = TimeSpan.FromSeconds(resume);
            Status.Text = $"▶ Resuming \"{_playingVm.Source.Title}\" at {Clock(TimeSpan.FromSeconds(resume))}.";
        }
        // An immediate tick fills in the seek range and time text instead of waiting up to 250 ms.
        VideoTick(null, EventArgs.Empty);
    }

    // MediaEnded and MediaFailed: whatever the media element gave up on goes to VLC when VLC is there.
    private void HoverVideo_Ended(object? sender, RoutedEventArgs e)
    {
        // A finished video stores position zero, flagged true, before the tile is torn down
        // without another save.
        if (_playingVm != null) SavePos(_playingVm.Source.Id, TimeSpan.Zero, true);
        StopInlineVideo(false);
        Status.Text = "✓ Finished.";
    }

    private void HoverVideo_Failed(object? sender, ExceptionRoutedEventArgs e)
    {
        // The block is captured before StopInlineVideo nulls _playingVm.
        var vm = _playingVm;
        Log.Write($"Inline video failed for block {vm?.Source.Id}: {e.ErrorException?.Message}");
        StopInlineVideo(false);
        if (vm == null) { Status.Text = "⚠ Couldn't play this video."; return; }
        // The fallback order runs like this. First comes PlayInBlockVlc, if VlcEngine is available
        // and accepts the file. If VlcEngine is missing, OfferVlcEngine follows. Otherwise
        // PlayVideo hands the path to an outside player.
        if (VlcEngine.Available && PlayInBlockVlc(vm)) return;
        if (!VlcEngine.Available) { OfferVlcEngine(vm); return; }
        // VLC itself declined: last resort is handing it over.
        if (PlayVideo(vm.Source.Target))
            Status.Text = "▶ \"" + vm.Source.Title + "\" needs a codec Windows lacks — opened in VLC instead.";
        else Status.Text = "⚠ Couldn't play this video here or in VLC.";
    }

    private void HoverVideo_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Closing full screen by double-click leaves a second click that lands on the tile. Clicks
        // within 450 ms of the close are ignored so the play state isn't flipped.
        if ((DateTime.UtcNow - _fullscreenClosedAt).TotalMilliseconds < 450) return; // the double-click's second half
        TogglePlay();
    }

    private void VideoPlayPause_Click(object sender, MouseButtonEventArgs e) { e.Handled = true; TogglePlay(); }

    private void TogglePlay()
    {
        if (_playingVm == null || _vid == null || _vidPlayGlyph == null) return;
        if (_vidPlayGlyph.Text == "⏸") { _vid.Pause(); _vidPlayGlyph.Text = "▶"; }
        else { _vid.Play(); _vidPlayGlyph.Text = "⏸"; }
    }

    // The seek bar: commit on release only; the click position snaps there too.
    private void VideoSeek_DragStarted(object sender, DragStartedEventArgs e) => _seekDragging = true;
    private void VideoSeek_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _seekDragging = false;
        // Seeking happens only here, on release, so the video isn't repositioned on every thumb
        // move.
        if (_playingVm != null && _vid != null && _vidSeek != null)
            _vid.Position = TimeSpan.FromSeconds(_vidSeek.Value);
    }

    // Full screen: playback hands over at the same position with its pause state — double-click or Esc
    // comes back to the tile at the reached position (paused again if it was paused).
    private void VideoFull_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var vm = _playingVm;
        if (vm == null || _vid == null || string.IsNullOrEmpty(vm.Source.Target)) return;
        // The play state and position are taken before pausing, so the full-screen window starts
        // where the tile was and in the same state.
        bool wasPlaying = _vidPlayGlyph?.Text == "⏸";
        var pos = _vid.Position;
        _vid.Pause(); // the player window plays the file itself; resuming after close is instant
        // The window is sized to the monitor holding this window's handle. Owner ties it to this
        // window, and ShowDialog blocks here until it closes.
        var fs = new FullscreenVideo(vm.Source.Target, pos, wasPlaying, Interop.MonitorBoundsFor(new System.Windows.Interop.WindowInteropHelper(this).Handle)) { Owner = this };
        fs.ShowDialog();
        _fullscreenClosedAt = DateTime.UtcNow;
        // The tile may have been stopped while the dialog ran, so _playingVm and then _vid are
        // checked again.
        if (_playingVm == null) return; // closed meanwhile
        // A video that ended in full screen is finished the same way as in HoverVideo_Ended.
        if (fs.Ended) { SavePos(vm.Source.Id, TimeSpan.Zero, true); StopInlineVideo(false); Status.Text = "✓ Finished."; return; }
        if (_vid == null) return;
        // Playback picks up at the window's exit position and restores the earlier play state.
        _vid.Position = fs.ExitPosition;
        if (wasPlaying) { _vid.Play(); if (_vidPlayGlyph != null) _vidPlayGlyph.Text = "⏸"; }
        else if (_vidPlayGlyph != null) _vidPlayGlyph.Text = "▶";
    }

    private void VideoClose_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Saving with true keeps the current position, so the rest tile shows where it will
        // resume.
        StopInlineVideo(true);
        Status.Text = "⏹ Stopped — it'll resume where you left off.";
    }

    // POP OUT: the tile stops and a floating window takes over from the same second. Closing it saves the
    // position and refreshes the strip; a pop-in request plays it in the tile again.
    private void PopOutVideo()
    {
        var vm = _playingVm;
        if (vm == null || _vid == null || string.IsNullOrEmpty(vm.Source.Target)) return;
        var pos = _vid.Position;
        bool wasPlaying = _vidPlayGlyph?.Text == "⏸";
        // The tile is stopped and its position saved before the floating window opens, so the two
        // never play at once.
        StopInlineVideo(true);
        var fv = new FloatingVideo(vm.Source.Target, pos, wasPlaying, vm.Source.Title);
        // The handler uses the captured vm because _playingVm may belong to another video by then.
        // It saves the exit position (zero if the video ended), rebuilds the strip, and replays in
        // a tile if a pop-in was asked for.
        fv.Closed += (_, _) =>
        {
            SavePos(vm.Source.Id, fv.Ended ? TimeSpan.Zero : fv.ExitPosition, fv.Ended);
            RefreshViewedTrail();
            if (fv.PopInRequested) PlayInBlock(vm);
        };
        fv.Show();
        Status.Text = "⧉ \"" + vm.Source.Title + "\" is floating free — it keeps playing even when ZalveMex hides.";
    }

    // ---------- blocks: drag start ----------

    private void Block_DragMove(object sender, MouseEventArgs e)
    {
        // Hover tracking runs on every move. A drag also needs the left button held and a block
        // armed in _dragVm.
        Block_Move(sender, e);
        if (e.LeftButton != MouseButtonState.Pressed || _dragVm == null) return;
        var p = e.GetPosition(null);
        double dx = Math.Abs(p.X - _dragStart.X), dy = Math.Abs(p.Y - _dragStart.Y);
        // A drag starts only when vertical travel is at least 8 and exceeds horizontal travel. Ten
        // down and 3 across starts it; 10 down and 12 across does not.
        if (dy < 8 || dy <= dx) return; // vertical-dominant motion only — hover jiggle stays a hover
        // _dragVm is cleared first so moves during the drag can't start a second one.
        var vm = _dragVm; _dragVm = null;
        BeginBlockDrag((DependencyObject)sender, vm);
    }

    private void BeginBlockDrag(DependencyObject source, BlockVM vm)
    {
        // Blocks flagged IsYouTubeHit drag with source chain 0 and the single-argument
        // DragDataFor.
        if (vm.IsYouTubeHit)
        {
            _hover.Stop(); HideHover();
            // DoDragDrop blocks until a drop or a cancel, and finally clears the indicator and
            // glows either way.
            try { _dragSourceChainId = 0; DragDrop.DoDragDrop(source, DragDataFor(vm), DragDropEffects.Copy); }
            catch { /* drag cancelled */ }
            finally { RemoveDropIndicator(); ClearDropGlows(); }
            return;
        }
        // The source chain is the first loaded chain containing this block, or 0 when none does.
        _dragSourceChainId = _chains.FirstOrDefault(c => c.Blocks.Contains(vm))?.ChainId ?? 0;
        // A held expansion lane drags as itself.
        _dragLaidLane = vm.ExpandedFrom != 0 ? LaneHolding(vm) : null;
        // An expanded block that isn't in the source chain drags without a source chain.
        if (vm.ExpandedFrom != 0 && _dragSourceChainId > 0 && !_store.IsInChain(_dragSourceChainId, vm.Source.Id))
            _dragSourceChainId = 0;
        // The hover is stopped and hidden so no hover popup stays up through the drag.
        _hover.Stop(); HideHover();
        // vm.IsSelected is passed to DragDataFor, so the drag data follows whether the block is
        // selected.
        try { DragDrop.DoDragDrop(source, DragDataFor(vm, vm.IsSelected), DragDropEffects.Copy); }
        catch { /* drag cancelled */ }
        finally { RemoveDropIndicator(); ClearDropGlows(); }
    }
}
