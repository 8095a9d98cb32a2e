using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

public partial class MainWindow
{
    /// <summary>Drag payload for a block: a YouTube hit carries its URL, title and channel;
    /// any other block carries its id, and a group drag also carries every selected block id.</summary>
    private DataObject DragDataFor(BlockVM vm, bool group = false, long[]? groupIds = null)
    {
        if (vm.IsYouTubeHit)
        {
            var yd = new DataObject("ytUrl", vm.Source.Target ?? "");
            yd.SetData("ytTitle", vm.Source.Title.TrimStart('▶', ' '));
            // The channel name travels along unless the window title is only the generic badge
            yd.SetData("ytChannel",
                vm.Source.WindowTitle == "YouTube"
                    ? "" : (vm.Source.WindowTitle ?? ""));
            return yd;
        }
        var data = new DataObject("blockId", vm.Source.Id);
        // a group drag carries every selected block, not only the one under the mouse
        if (group)
        {
            // Explicit groupIds win; otherwise only real (positive id) selected blocks are
            // gathered, excluding search-only chain and YouTube tiles, which have no stored block
            // to move.
            long[] later = groupIds ?? _chains.SelectMany(c => c.FilteredBlocks)
                .Where(b => b.IsSelected && b.Source.Id > 0 && !b.IsChainHit && !b.IsYouTubeHit)
                .Select(b => b.Source.Id).Distinct().ToArray();
            // Only set for two or more ids, so a receiver treats a missing "blockIds" as a
            // single-block drop.
            if (later.Length > 1) data.SetData("blockIds", later);
        }
        return data;
    }

    /// <summary>End any momentum glide.</summary>
    private void StopFling() { _fling?.Stop(); _fling = null; }

    /// <summary>Lane released in mid-swing → it keeps gliding along the drag's own motion,
    /// decaying away. Framerate-independent: time is measured, positions integrate v·dt,
    /// and the decay is applied per elapsed second.</summary>
    private void StartFling(ScrollViewer lane, double velocity)
    {
        if (Math.Abs(velocity) < DwellSeconds) return;
        double v = velocity;
        DateTime last = DateTime.Now;
        // Any previous glide is stopped first so only one timer ever drives a lane.
        StopFling();
        _fling = new System.Windows.Threading.DispatcherTimer(
                                  System.Windows.Threading.DispatcherPriority.Render)
                             { Interval = TimeSpan.FromMilliseconds(15) };
        _fling.Tick += (_, _) =>
        {
            var now = DateTime.Now;
            // Elapsed time is capped at 50 ms so a stalled dispatcher does not jump the lane by a
            // whole second's travel on the next tick.
            double dt = Math.Min(0.05, (now - last).TotalSeconds); last = now;
            // Offset moves against the velocity: a rightward drag (positive v) scrolls content
            // left, matching the pan which also subtracts dx.
            lane.ScrollToHorizontalOffset(lane.HorizontalOffset - v * dt);
            // Decay per elapsed second: after t seconds v has been multiplied by RemZoomStep^t
            // regardless of how many ticks ran, e.g. two 15 ms ticks equal one 30 ms tick.
            v *= Math.Pow(RemZoomStep, dt);
            bool atEdge = lane.HorizontalOffset <= 0.5 || lane.HorizontalOffset >= lane.ScrollableWidth - 0.5;
            // The glide ends below 30 px/s, at either scroll end (with half a pixel of slack for
            // rounding), or once the lane is unloaded so the timer never drives a detached viewer.
            if (Math.Abs(v) < 30 || atEdge || !lane.IsLoaded) StopFling();
        };
        _fling.Start();
    }

    // --- Lane grab -----------------------------------------------------------
    // A pan's travel is tracked so release can fling momentum. Whether the grab is an
    // empty-area pan or a block drag is decided by the first horizontal travel.

    private void Lane_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A click on a lane's scrollbar belongs to the scrollbar
        for (DependencyObject? o = e.OriginalSource as DependencyObject; o != null; o = SafeParent(o))
            if (o is System.Windows.Controls.Primitives.ScrollBar) return;
        StopFling();
        _panLane = sender as ScrollViewer; _panning = false; _panBlockVm = null;
        // The tile's own mouse-down is expected to arm _dragVm again afterwards; clearing here
        // stops an earlier block being carried into this grab.
        _dragVm = null;                  // mouse-down clears any stale drag capture
        _panStart = e.GetPosition(null);
        _panStartOffset = _panLane?.HorizontalOffset ?? 0;
        _panVelocity = 0; _panLastX = _panStart.X; _panLastT = DateTime.Now;
    }

    private void Lane_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves only count on the lane that received the mouse-down.
        if (_panLane is not { } lane || sender != lane) return;
        // Button released outside our handlers (e.g. over another window) drops the grab without a
        // fling.
        if (e.LeftButton != MouseButtonState.Pressed) { _panLane = null; _panning = false; _panBlockVm = null; return; }
        var p = e.GetPosition(null);
        double dx = p.X - _panStart.X, dy = p.Y - _panStart.Y;
        if (!_panning)
        {
            // A grab only becomes a pan after LaneArrowGap of horizontal travel that also
            // outweighs vertical travel by 1.2×; mostly vertical motion leaves it undecided.
            if (Math.Abs(dx) < LaneArrowGap || Math.Abs(dx) < Math.Abs(dy) * 1.2) return;
            // Pulling a block off the second stage starts a block drag right away
            if (_dragVm is { } grabbed && _secondPlaylistId > 0 && !grabbed.IsYouTubeHit
                && lane.IsDescendantOf(SecondHost))
            {
                _panLane = null; _dragVm = null;
                Log.Write($"[bench] picked up \"{Trunc(grabbed.Source.Title, 40)}\" to move it along the list");
                BeginBlockDrag(lane, grabbed);
                e.Handled = true;
                return;
            }
            _panning = true;
            // The grabbed block moves from _dragVm to _panBlockVm so a later vertical exit can
            // hand it to a block drag, and the click path no longer sees it as armed.
            _panBlockVm = _dragVm; _dragVm = null; _hover.Stop(); HideHover();
            // Capture keeps moves arriving after the pointer leaves the lane; it is released on
            // mouse-up or on handoff.
            lane.Cursor = Cursors.ScrollWE; lane.CaptureMouse();
        }
        var panBlock = _panBlockVm;
        if (panBlock != null)
        {
            var inLane = e.GetPosition(lane);
            // Leaving the lane vertically (above by 14 px or below by HandoffMargin) while panning
            // from a block turns the pan into a block drag.
            if (inLane.Y < -14 || inLane.Y > lane.ActualHeight + HandoffMargin)
            {
                _panLane = null; _panning = false; _panBlockVm = null;
                // Capture is dropped before the drag begins; a failed release is ignored so the
                // handoff still proceeds.
                lane.Cursor = null; try { lane.ReleaseMouseCapture(); } catch { }
                StopFling();
                Log.Write($"[handoff] pan → block drag: \"{Trunc(panBlock.Source.Title, 40)}\"");
                BeginBlockDrag(lane, panBlock);
                e.Handled = true;
                return;
            }
        }
        // Position is set from the start offset minus total travel, not accumulated, so rounding
        // never drifts the pan.
        lane.ScrollToHorizontalOffset(_panStartOffset - dx);
        // Speed over the last movement slice (px/s)
        double sliceMs = (DateTime.Now - _panLastT).TotalSeconds;
        if (sliceMs > 0.001)
        {
            double sample = (p.X - _panLastX) / sliceMs;
            // Exponential smoothing: each new slice gets weight 0.75 and the running velocity
            // keeps weight PicZoomStep, so a single jerky slice cannot dominate the release speed.
            _panVelocity = 0.75 * sample + PicZoomStep * _panVelocity;
            _panLastX = p.X; _panLastT = DateTime.Now;
        }
        e.Handled = true;
    }

    private void Lane_MouseUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var lane = _panLane;
            bool wasPanning = _panning;
            double velocity = _panVelocity;
            var panBlock = _panBlockVm;
            // Pan state is cleared before any early return so a later move without a fresh
            // mouse-down is ignored.
            _panLane = null; _panning = false; _panBlockVm = null;
            if (lane == null) return;
            if (wasPanning)
            {
                lane.Cursor = null;
                lane.ReleaseMouseCapture();
                e.Handled = true;
                // only a release that is still moving glides on
                if ((DateTime.Now - _panLastT).TotalMilliseconds < DwellSeconds)
                    StartFling(lane, velocity);
                // Uses the pre-clear snapshot of velocity and panBlock since the fields were reset
                // above.
                NoteGrabPan(lane, panBlock, velocity, _panLastT);
            }
        }
        catch (Exception ex) { Log.Write("Lane_MouseUp: " + ex.Message); }
    }

    private void Block_Click(object sender, MouseButtonEventArgs e)
    {
        if (_dragVm == null) return;                       // press began on a checkbox / keyboard path
        for (var o = e.OriginalSource as DependencyObject; o != null; o = SafeParent(o))
        {
            if (o is CheckBox) { _dragVm = null; return; }         // the checkbox owns that click
            if (o is FrameworkElement f && f.Tag as string == "PinChip")
            {
                // the pin pill on a tile belongs to that widget (same guard as the checkbox)
                _dragVm = null; e.Handled = true; return;
            }
            if (o is FrameworkElement fc && fc.Tag as string == "ReminderClock")
            {
                // the ⏰ badge is its own affordance — click cancels the alert, never opens the tile
                _dragVm = null; e.Handled = true;
                if ((sender as FrameworkElement)?.Tag is BlockVM cv) CancelReminderFor(cv);
                return;
            }
        }
        var p = e.GetPosition(null);
        // Travel of 8 px or more on either axis counts as a drag, and drags never open anything
        // below.
        bool dragged = Math.Abs(p.X - _dragStart.X) >= 8 || Math.Abs(p.Y - _dragStart.Y) >= 8;
        var vm = (sender as FrameworkElement)?.Tag as BlockVM;
        // Cleared unconditionally so one press yields at most one open.
        _dragVm = null;                                    // mouse-down arms it
        // YouTube finds under search: a click hands the video straight to the in-app player
        if (!dragged && vm != null && vm.IsYouTubeHit && !OnSubControl(e.OriginalSource as DependencyObject)) { e.Handled = true; HideHover(); OpenYouTubeHit(vm); return; }
        if (!dragged && vm != null && vm.IsChainHit)
        {
            e.Handled = true; HideHover();
            // The "+N more" tile opens the rest of the chain hits
            if (vm.IsChainMore) { OpenChainMoreTile(); return; }
            if (vm.IsFileListTile)
            {
                // The file list tile is only clickable during a search, so the transient search
                // text is relied on being set here.
                var fask = FileListIntent.Parse(_transientSearch!);
                if (fask is not null) MakeFileListChain(fask, _transientSearch!);
                return;
            }
            long chainId = vm.ChainHitId;
            // ToggleChainOpen returning false means it did not handle the tile, so the chain goes
            // to the second stage instead.
            if (chainId > 0 && !ToggleChainOpen(vm))
            {
                // Chain hits open on the second stage
                OpenSecondChain(chainId, 0, true);
                Log.Write($"[search] chain tile clicked → \"{vm.Source.Title}\" opened on the second stage");
            }
            return;
        }
        // the weak matches tile lays out the weak matches
        if (!dragged && vm != null && vm.Source.Id == MainWindow.WeakGateId) { e.Handled = true; OpenBlockTile(vm, sender as FrameworkElement); return; }
        if (!dragged && vm != null)
        {
            // Tiles of the active chain, the second stage and the peek open on a single click
            if (InActiveChain(vm) || vm.OnSecondStage || vm.SingleClickOpens || vm.OnPeek)
            {
                // clicks on this tile's own controls belong to those controls
                if (OnSubControl(e.OriginalSource as DependencyObject)) return;
                e.Handled = true;
                // A peek tile that stays put only dismisses the preview.
                if (vm.OnPeek && PeekTileStaysPut(vm)) { HideHover(); return; }
                OpenBlockTile(vm, sender as FrameworkElement);
            }
        }
    }

    private bool InActiveChain(BlockVM vm) =>
        _chains.FirstOrDefault(c => c.Blocks.Contains(vm))?.IsActive ?? false;

    /// <summary>Opens a block the way its kind asks for: learned and tour blocks run, songs
    /// play, YouTube tracks stream in-app, drive files open from the drive, portals open
    /// their chain, playlists open or roll, and everything else opens its file or link.</summary>
    private void OpenBlockTile(BlockVM vm, FrameworkElement? tile)
    {
        try
        {
            // The open is attributed to the search query only when this block was among the found
            // hits.
            bool found = !string.IsNullOrWhiteSpace(_foundQuery) && _foundHitIds.Contains(vm.Source.Id);
            _store.LogOpen(vm.Source.Id, found ? NormQuery(_foundQuery!) : null, true);
        }
        catch (Exception ex) { Log.Write("open memory: " + ex.Message); }
        if (vm.Source.Proc == LearnProc)
        {
            HideHover();
            RunLearnBlock(vm.Source);
            return;
        }
        if (vm.Source.Proc == TourProc)
        {
            HideHover();
            RunTourBlock(vm.Source);
            return;
        }
        if (ListItRides(vm) > 0)
        {
            PlaySongInList(vm);
            HideHover();
            return;
        }
        if (vm.OnSecondStage && PlaySongOnSecond(vm)) { HideHover(); return; }
        if (!vm.OnSecondStage && PlaySongOnListChain(vm)) { HideHover(); return; }
        if (IsYouTubeTrack(vm.Source))
        {
            string? streamId = YouTubeIdOf(vm.Source);
            if (streamId != null)
            {
                string title = vm.Source.Title.TrimStart('▶', ' ');
                Log.Write($"[stream] block {vm.Source.Id} → in-app player");
                PlayInStream(vm.Source, title, new List<(string, string)> { (streamId, title) });
                return;
            }
        }
        if (vm.Source.Id == WeakGateId)
        {
            _weakExpandedFor = _transientSearch;
            Reload(false);
            Status.Text = "🚪 Weak matches laid out — each only mentions one of your words in passing.";
            return;
        }
        if (vm.Source.Proc == DiskFileProc)
        {
            string? driveNote = OfflineDriveNote(vm.Source.Target);
            if (driveNote != null)
            {
                ShowUpperInstructions("🔌 That drive isn't connected — ", driveNote, false);
                Status.Text = driveNote;
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(vm.Source.Target) { UseShellExecute = true });
                Status.Text = $"📂 Opened \"{vm.Source.Title}\" from your drive.";
            }
            catch (Exception ex) { Status.Text = "Couldn't open it: " + ex.Message; }
            return;
        }
        if (vm.IsProducer) { HideHover(); new ProducerConfig(_store, vm.Source.Id) { Owner = this }.Show(); return; }
        if (vm.IsAssembler) { HideHover(); new AssembleConfig(_store) { Owner = this }.Show(); return; }
        if (vm.IsLive)
        {
            HideHover();
            OpenLiveConfig(vm.Source.Id);
            return;
        }
        if (vm.IsPortal)
        {
            if (vm.OnSecondStage && ToggleChainOpen(vm)) { HideHover(); return; }
            if (vm.PortalChainId > 0)
            {
                HideHover();
                var active = _chains.FirstOrDefault(c => c.IsActive);
                if (active != null && active.Blocks.Contains(vm))
                {
                    // a portal inside the active chain folds its chain open in place
                    if (active.SubChainVis == Visibility.Visible) { active.CloseSubChain(); return; }
                    var chain = _store.GetChain(vm.PortalChainId);
                    if (chain != null)
                    {
                        var blocks = _store.GetBlocks(vm.PortalChainId);
                        // Reversed before opening the sub-chain, so the sub-chain gets the stored
                        // blocks in the opposite order.
                        blocks.Reverse();
                        active.OpenSubChain(chain.Title, blocks, active.Blocks.IndexOf(vm));
                        return;
                    }
                }
                else Activate(new ChainHist(vm.PortalChainId));
            }
            return;
        }
        if (vm.Source.Proc == PlaylistProc)
        {
            HideHover();
            // A music playlist that ToggleListOpen handles only folds its list; other playlists go
            // on to the bench or roll.
            if (PlaylistKind(vm.Source.Id) == "music" && ToggleListOpen(vm)) { JumpToOwningChain(vm); return; }
            if (_secondPlaylistId != vm.Source.Id)
            {
                OpenPlaylistBench(vm.Source);
                JumpToOwningChain(vm);
                return;
            }
            // A second click on the playlist already on the bench rolls it, or resumes it if it is
            // music.
            if (PlaylistKind(vm.Source.Id) != "music") RollPlaylist(vm.Source);
            else ResumePlaylist(vm.Source);
            JumpToOwningChain(vm);
            return;
        }
        LearnClickThrough(vm);
        if (OfflineDriveIntercept(vm)) return;
        // A repeated open of the same video within a moment only points at its chain
        if (vm.IsVideo)
        {
            var nowT = DateTime.UtcNow;
            // Two opens of the same video within 1.2 s: the second only points at its chain, so a
            // double-click does not launch the player twice.
            if (vm.Source.Id == _lastVideoOpenId && (nowT - _lastVideoOpenAt).TotalMilliseconds < 1200)
            { JumpToOwningChain(vm); return; }
            _lastVideoOpenId = vm.Source.Id; _lastVideoOpenAt = nowT;
            HideHover();
            // It plays in a tile at the front of the strip; with no file to play there, the
            // outside player says why.
            if (!PlayInBlock(vm)) OpenMovieExternally(vm);
            JumpToOwningChain(vm);
            return;
        }
        // A block with a stored screenshot and nothing of its own to reopen shows the screenshot
        bool hasShot = !string.IsNullOrEmpty(vm.Source.ScreenshotPath) && File.Exists(vm.Source.ScreenshotPath);
        bool clipPreview = hasShot
            && (vm.Source.AppName == "Screen clip" || vm.Source.AppName == "Image")
            && (string.IsNullOrEmpty(vm.Source.Proc) || vm.Source.Proc == "phone");
        // The screenshot preview is shown as though hovered, and counted as opened.
        if (hasShot && !clipPreview && !BlockOpener.HasReopenTarget(vm.Source)) { _hoverVm = vm; _hoverTile = tile; ShowHover(); RecordOpened(vm.Source); JumpToOwningChain(vm); return; }
        string? note = OfflineDriveNote(vm.Source.Target);
        if (note != null)
        {
            HideHover();
            ShowUpperInstructions("🔌 That drive isn't connected — ", note, false);
            Status.Text = note;
            JumpToOwningChain(vm);
            return;
        }
        // A web grab opens here, in its own viewer (the route card says so).
        if (vm.Source.AppName == "Web grab" && File.Exists(vm.Source.Target ?? "") && OpenWebGrab(vm.Source))
        { HideHover(); Status.Text = $"Opened \"{vm.Source.Title}\"."; JumpToOwningChain(vm); return; }
        if (BlockOpener.Open(vm.Source))
        {
            HideHover();
            SlideAwayAfterOpen(vm);
            Status.Text = BlockOpener.LastNote is { } n
                ? $"Opened \"{vm.Source.Title}\" — ⚠ {n}."
                : $"Opened \"{vm.Source.Title}\".";
        }
        else Status.Text = "Nothing to open for this block.";
        JumpToOwningChain(vm);
    }

    /// <summary>After an open during a search, point at the chain the block lives in.</summary>
    private void JumpToOwningChain(BlockVM vm)
    {
        // Only meaningful while a search or related view is showing, where the block's own chain
        // may be off screen.
        if (_transientSearch == null && !_related.HasValue) return;
        // A stored home chain is preferred; the store lookup is the fallback, and no positive id
        // means nothing to point at.
        long id = vm.HomeChainId > 0 ? vm.HomeChainId : _store.PrimaryChainForBlock(vm.Source.Id);
        if (id <= 0) return;
        ShowUpperInstructions("You can load entire chain this block belong to ", "from the right", false);
        PointAtChain(id, false, true);
    }

    /// <summary>Arms the dwell timer that shows the preview — a mouse sweep across the
    /// timeline never fires it.</summary>
    private void Block_Hover(object sender, MouseEventArgs e)
    {
        _hideHover.Stop();
        _hoverTile = sender as FrameworkElement;
        _hoverVm = _hoverTile?.Tag as BlockVM;
        _hover.Stop();
        if (_hoverVm != null) _hover.Start();
        HighlightCiteChip(_hoverVm?.Source.Id ?? 0);
    }

    /// <summary>Fills the text with the reason lines, highlighting every search term.</summary>
    private void FillWhyInlines(TextBlock target, string why)
    {
        target.Inlines.Clear();
        string[] terms = SearchTerms(_transientSearch ?? _traceQuestion ?? "");
        foreach (string line in why.Split('\n'))
        {
            // Line breaks go only between lines, never before the first.
            if (target.Inlines.Count > 0) target.Inlines.Add(new LineBreak());
            string rest = line;
            while (rest.Length > 0)
            {
                // Among all terms the earliest match in the remaining text wins; on a tie the
                // first term listed keeps it.
                int at = -1, len = 0;
                foreach (string term in terms)
                {
                    int i = rest.IndexOf(term, StringComparison.OrdinalIgnoreCase);
                    if (i >= 0 && (at < 0 || i < at)) { at = i; len = term.Length; }
                }
                if (at < 0) { target.Inlines.Add(new Run(rest)); break; }
                if (at > 0) target.Inlines.Add(new Run(rest.Substring(0, at)));
                var hit = new Run(rest.Substring(at, len))
                {
                    Foreground = (Brush)Ui.Brush("#F5821F"),
                    FontWeight = FontWeights.Bold
                };
                target.Inlines.Add(hit);
                // Scanning resumes after the highlighted part, so overlapping terms are never
                // highlighted twice.
                rest = rest.Substring(at + len);
            }
        }
    }

    /// <summary>Shows why a block matched the current search and a snippet of the match.</summary>
    private void ShowWhyBand(BlockVM? vm)
    {
        WhyBand.Visibility = Visibility.Collapsed;
        MatchStrip.Visibility = Visibility.Collapsed;
        try
        {
            if (vm == null) { WhyBox.Visibility = Visibility.Collapsed; return; }
            bool searching = !string.IsNullOrWhiteSpace(_transientSearch);
            string? why = vm.MatchWhy;
            if (string.IsNullOrWhiteSpace(why) && searching)
            {
                string[] terms = SearchTerms(_transientSearch!);
                // With no stored reason, one is worked out on the fly from the search terms.
                if (terms.Length != 0) why = ExplainMatch(vm.Source, terms, 0f, false);
            }
            bool hasWhy = !string.IsNullOrWhiteSpace(why);
            if (hasWhy) FillWhyInlines(WhyBoxReason, why!);
            else WhyBoxReason.Inlines.Clear();
            WhyBoxReason.Visibility = hasWhy ? Visibility.Visible : Visibility.Collapsed;
            bool hasSnippet = searching && FillMatchSnippet(WhyBoxSnippet, vm);
            WhyBoxSnippet.Visibility = hasSnippet ? Visibility.Visible : Visibility.Collapsed;
            WhyBox.Visibility = hasWhy || hasSnippet ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Log.Write("ShowWhyBox: " + ex.Message);
            WhyBox.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Shows the match reason as a card under the hovered tile, kept inside the layer.</summary>
    private void ShowWhySolo(BlockVM vm)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(vm.MatchWhy) || _hoverTile == null) return;
            FillWhyInlines(WhyCardText, vm.MatchWhy);
            WhyCard.Visibility = Visibility.Visible;
            WhyCard.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Point below = _hoverTile.TranslatePoint(new Point(0, _hoverTile.ActualHeight), WhyLayer);
            // The upper bound is floored at 6 so a card wider than the layer still sits at the
            // left margin rather than making Clamp throw on min > max.
            double left = Math.Clamp(below.X, 6, Math.Max(6, WhyLayer.ActualWidth - WhyCard.DesiredSize.Width - 6));
            double top = Math.Clamp(below.Y + 4, 6, Math.Max(6, WhyLayer.ActualHeight - WhyCard.DesiredSize.Height - 6));
            Canvas.SetLeft(WhyCard, left);
            Canvas.SetTop(WhyCard, top);
        }
        catch (Exception ex) { Log.Write("ShowWhySolo: " + ex.Message); }
    }

    private void Check_Enter(object sender, MouseEventArgs e)
    {
        _suppressHover = true;
        _hover.Stop();
        // A pinned preview stays visible; only the pending hover is cancelled.
        if (_previewPinned) return;
        HoverOverlay.Visibility = Visibility.Collapsed;
        SetTrailBlur(false);
        HighlightLayer.Children.Clear();
    }

    private void Check_Leave(object sender, MouseEventArgs e)
    {
        _suppressHover = false;
        if (_hoverVm != null) _hover.Start();
    }

    /// <summary>Over a tile's own controls (or the menu strip of a selected tile) the preview
    /// stands down, the same as over its checkbox.</summary>
    private void Block_Move(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement tile || tile.Tag is not BlockVM vm) return;
        bool inMenu = OnSubControl(e.OriginalSource as DependencyObject)
            || vm.IsSelected && e.GetPosition(tile).Y > tile.ActualHeight - 34;
        // Only transitions call Enter/Leave, so the dwell timer is not restarted on every move.
        if (inMenu == _inBlockMenu) return;
        _inBlockMenu = inMenu;
        if (inMenu) Check_Enter(sender, e);
        else Check_Leave(sender, e);
    }

    private void Block_Unhover(object sender, MouseEventArgs e)
    {
        // Leaving the tile from its menu strip must lift the suppression Check_Enter set, or
        // hovering stays off.
        if (_inBlockMenu) { _inBlockMenu = false; _suppressHover = false; }
        _hover.Stop();
        _hideHover.Stop();
        // Hiding is delayed so moving onto the preview or a neighbour tile can cancel it.
        _hideHover.Start();
        HighlightCiteChip(0);
    }

    private static long FileStamp(string path)
    {
        // 0 on failure, so a missing file's stamp mismatches a cached real stamp and the entry is
        // dropped.
        try { return File.GetLastWriteTimeUtc(path).Ticks; }
        catch { return 0; }
    }

    /// <summary>Cached preview for a path, dropped when the file changed since it was cached.</summary>
    private BitmapSource? PreviewGet(string path)
    {
        if (!_previewCache.TryGetValue(path, out var entry)) return null;
        if (entry.Item2 != FileStamp(path))
        {
            _previewCache.Remove(path);
            _previewOrder.Remove(path);
            return null;
        }
        // Move to the back of the order list: index 0 is always the least recently used.
        _previewOrder.Remove(path);
        _previewOrder.Add(path);
        return entry.Item1;
    }

    /// <summary>Caches a preview, keeping only the 30 most recently used.</summary>
    private void PreviewPut(string path, BitmapSource bmp)
    {
        _previewCache[path] = (bmp, FileStamp(path));
        _previewOrder.Remove(path);
        _previewOrder.Add(path);
        // Eviction from the front keeps at most 30 entries; the order list and dictionary always
        // hold the same paths.
        while (_previewOrder.Count > 30)
        {
            string oldest = _previewOrder[0];
            _previewOrder.RemoveAt(0);
            _previewCache.Remove(oldest);
        }
    }

    /// <summary>A file edited after its preview page was rendered gets a fresh page in the background.</summary>
    private void MaybeRefreshEditedFileThumb(BlockVM vm)
    {
        try
        {
            string? target = vm.Source.Target;
            string? stale = vm.Source.ScreenshotPath;
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(stale)) return;
            if (!File.Exists(target) || !File.Exists(stale)) return;
            if (!ThumbGen.CanRenderContent(Path.GetExtension(target))) return;
            // Re-render only when the file is newer than its page.
            if (File.GetLastWriteTimeUtc(target) <= File.GetLastWriteTimeUtc(stale)) return;
            // HashSet.Add fails for a block already re-rendering, so one block never has two
            // renders running.
            if (!_rethumbing.Add(vm.Source.Id)) return;
            long id = vm.Source.Id;
            Log.Write($"[thumb] block {id} file edited since its popup page — re-rendering");
            Task.Run(async () =>
            {
                string? fresh = null;
                BitmapSource? bmp = null;
                try
                {
                    fresh = await ThumbGen.GenerateAsync(target, _store.ShotsDir, 640);
                    if (fresh != null) bmp = ShotCrypto.LoadBitmapMax(fresh, PreviewWidth);
                }
                catch (Exception ex) { Log.Write("[thumb] re-render after edit failed: " + ex.Message); }
                await Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Removed on the UI thread even on failure so a later hover can retry.
                    _rethumbing.Remove(id);
                    if (fresh == null) return;
                    _store.UpdateScreenshotPath(id, fresh);
                    vm.Source.ScreenshotPath = fresh;
                    // The old page is deleted only after the store and block point at the new one.
                    try { File.Delete(stale); } catch { }
                    if (bmp != null)
                    {
                        PreviewPut(fresh, bmp);
                        // The visible preview is swapped only if the same block is still hovered;
                        // zoom state is reset for the new image.
                        if (_hoverVm == vm)
                        {
                            HoverImg.Source = bmp;
                            _currentPreviewPath = fresh;
                            _zoomedPath = null;
                        }
                    }
                    RequestFeedReload();
                    Log.Write($"[thumb] block {id} popup page refreshed after edit");
                }));
            });
        }
        catch { }
    }

    /// <summary>Loads the first chain's preview pictures into the cache in the background;
    /// a newer prefetch cancels an older one.</summary>
    private void PrefetchActivePopups()
    {
        var chain = _chains.FirstOrDefault();
        if (chain == null) return;
        var paths = chain.Blocks.Select(b => b.Source.ScreenshotPath)
            .Where(p => !string.IsNullOrEmpty(p) && !_previewCache.ContainsKey(p!))
            .Take(LibMaxSuggestions).ToList();
        if (paths.Count == 0) return;
        // Each prefetch takes a new generation; an older loop sees the mismatch and stops at its
        // next path.
        int gen = ++_prefetchGen;
        Task.Run(async () =>
        {
            foreach (string? p in paths)
            {
                if (gen != _prefetchGen) return;
                if (!File.Exists(p)) continue;
                var bmp = ShotCrypto.LoadBitmapMax(p!, PreviewWidth);
                if (bmp != null)
                {
                    await Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Rechecked on the UI thread since a hover may have cached the path
                        // meanwhile.
                        if (!_previewCache.ContainsKey(p!)) PreviewPut(p!, bmp);
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                // A short pause between loads keeps the background decoding from crowding the UI.
                await Task.Delay(20);
            }
        });
    }
}
