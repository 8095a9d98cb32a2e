using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Recall
{
    public partial class MainWindow : Window
    {
        void LogMemLine()
        {
            try
            {
                using var proc = Process.GetCurrentProcess();
                var gc = GC.GetGCMemoryInfo();
                Log.Write($"[mem] ws {proc.WorkingSet64 / 1048576:N0} MB · private {proc.PrivateMemorySize64 / 1048576:N0} MB · " +
                    $"heap {gc.HeapSizeBytes / 1048576:N0} MB (fragmented {gc.FragmentedBytes / 1048576:N0}) · gen2 #{GC.CollectionCount(2)} · " +
                    $"thumbs {BlockVM.CachedThumbs} · icons {BlockVM.CachedIcons} · previews {_previewCache.Count} · pictures {_picCount:N0} · " +
                    $"panel {(IsVisible ? "out" : "hidden")} · librarian card {(_libFeed != null ? "open" : "closed")}");
            }
            catch (Exception ex) { Log.Write("[mem] " + ex.Message); }
        }

        // ── The move gesture ──────────────────────────────────────────────
        // The 2nd's rail scrolls sideways, and the natural gesture is to GRAB a block and drag it sideways — which
        // scrolls instead. Twice within a minute is taken as a real signal, and that's when we say it, once: pull down
        // to lift, slide across, let go.

        int MoveHintMoves => int.TryParse(_store.GetSetting(MoveHintKey), out var n) ? n : 0;

        // The trigger: two sideways drags within a minute, on a block in a lane of the SECOND. A fast drag right after
        // the last move is not counted.
        void NoteGrabPan(ScrollViewer lane, BlockVM grabbed, double velocity, DateTime lastMove)
        {
            try
            {
                if (grabbed == null || !lane.IsDescendantOf(SecondHost)) return;
                if ((DateTime.Now - lastMove).TotalMilliseconds < DwellSeconds && Math.Abs(velocity) >= DwellSeconds) return;
                var now = DateTime.Now;
                // The samples form a sliding window: a grab counts only if the one before it came
                // within MoveHintWindow. For example, with a one-minute window, grabs at 0s and
                // 50s trigger the card, while grabs at 0s and 70s leave only the second one.
                _grabPans.RemoveAll(t => now - t > MoveHintWindow);       // drop samples older than the window
                _grabPans.Add(now);
                if (_grabPans.Count < 2) return;
                _grabPans.Clear();
                // The pair of samples is cleared before this check, so each card needs two fresh
                // grabs even when the card is then held back by the learned count or the rest
                // period.
                int moves = MoveHintMoves; if (moves >= 3) return;       // "3" reads as learned
                // The card is held back while one is already open and for MoveHintRest after the
                // last showing, so repeated grabs in a row can't keep reopening it.
                if (now - _moveHintAt < MoveHintRest || (_moveHint is { IsOpen: true })) return;
                Log.Write($"[movehint] 2 sideways grabs of a block on the 2nd within {MoveHintWindow.TotalSeconds:0}s " +
                    $"(last \"{Trunc(grabbed.Source.Title, 40)}\") → how to move a block ({moves} of 3 moves learned)");
                ShowMoveHint(lane, System.Windows.Input.Mouse.GetPosition(lane));
            }
            catch (Exception ex) { Log.Write("[movehint] " + ex.Message); }
        }

        // Reaches here only when a STAGE drag really changed the order, so "move" counts a move, not an attempt.
        void NoteStageMoveDone()
        {
            try
            {
                // The count is stored as a setting string, and text that won't parse reads as 0
                // through MoveHintMoves. The count stops at 3, so once it is learned, further
                // moves write nothing.
                var moves = MoveHintMoves; if (moves >= 3) return;
                _store.SetSetting(MoveHintKey, (moves + 1).ToString());
                if (moves + 1 == 3) Log.Write("[movehint] 3 blocks moved along the 2nd — learned; the card won't show again");
                // A real move also closes any open card with a fade.
                HideMoveHint();
            }
            catch (Exception ex) { Log.Write("[movehint] " + ex.Message); }
        }

        void ShowMoveHint(FrameworkElement lane, Point at)
        {
            // Any earlier card is dropped without a fade, so two popups are never open together,
            // and the old timer is stopped before a new one is made.
            HideMoveHint(fade: false);
            _moveHintAt = DateTime.Now;
            // The card sits ABOVE the drag point and opens to its RIGHT; when it would run past the lane's right edge,
            // it opens to the left instead.
            var card = BuildMoveHintCard();                                         // one card: lane animation + English
            // The card has to be measured before the popup opens, since DesiredSize is still zero
            // until Measure runs and the placement math below needs it.
            card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));   // measure naturally
            Size desired = card.DesiredSize;
            // The offsets are relative to the lane because of PlacementMode.Relative. A 14px gap
            // to the side and 6px above keep the card clear of the pointer.
            double popupLeft = at.X + 14, popupTop = at.Y - desired.Height - 6;         // ABOVE the drag point, opening rightward
            // When the card would pass the lane's right edge, it flips to the left of the point,
            // and Math.Max keeps it from starting left of the lane. For example, at X=300 with a
            // 400-wide card in a 500-wide lane, 314+400 passes 500, so it opens at max(0,
            // 300-400-14)=0.
            if (popupLeft + desired.Width > lane.ActualWidth) popupLeft = Math.Max(0, at.X - desired.Width - 14);
            var pop = new Popup
            {
                Child = card, AllowsTransparency = true, StaysOpen = true, Focusable = false,
                PlacementTarget = lane, Placement = PlacementMode.Relative,
                HorizontalOffset = popupLeft, VerticalOffset = popupTop,
                PopupAnimation = PopupAnimation.None
            };
            _moveHint = pop;
            pop.IsOpen = true;
            DoubleAnimation fadeA = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            card.BeginAnimation(UIElement.OpacityProperty, fadeA);
            // The pattern only matches because BuildMoveHintCard always returns a root whose
            // RenderTransform is a TranslateTransform.
            if (card.RenderTransform is TranslateTransform tf)   // settle from 8px below — enough lift to read as "arrived"
                tf.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            WireMoveHintDismiss();
            _moveHintTimer?.Stop();
            // A new timer is made for each showing, and the previous one was stopped above, so a
            // stale tick can't hide a newer card. The card closes by itself after 8 seconds.
            _moveHintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            _moveHintTimer.Tick += (_, _) => HideMoveHint();
            _moveHintTimer.Start();
        }

        void HideMoveHint(bool fade = true)
        {
            _moveHintTimer?.Stop();
            // The field is cleared before any fading starts, so every handler that tests _moveHint
            // != null treats the card as gone at once, and a second Hide call during the fade
            // returns early instead of starting another fade.
            var pop = _moveHint; if (pop == null) return; _moveHint = null;
            _moveHintDemo = null;    // the popup may still be fading; a re-summon builds a new one
            if (fade && pop.Child is FrameworkElement child && pop.IsOpen)
            {
                var fadeOut = new DoubleAnimation(child.Opacity, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
                // The popup is closed and emptied only once the fade ends, because closing it
                // first would cut the animation off mid-way. A card shown during the fade is a
                // different Popup, so this closure never touches it.
                fadeOut.Completed += (_, _) => { pop.IsOpen = false; pop.Child = null; };
                child.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
            else { pop.IsOpen = false; pop.Child = null; }
        }

        void WireMoveHintDismiss()
        {
            // Wired EXACTLY ONCE for the window's life — the popup is created fresh for every showing, so per-show +=
            // would pile up handlers. _moveHintWired is ONLY a wired-once guard — never read as "visible"; the handlers
            // read _moveHint != null for that.
            if (_moveHintWired) return;
            _moveHintWired = true;

            // A CLICK (Up ≈ Down) anywhere dismisses the card; a drag frees it too, and so does hiding the window.
            AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) => { _moveHintPress = e.GetPosition(this); return; }), true);
            // The handlers are added with handledEventsToo set to true, so they still fire when a
            // child control has already handled the press or release.
            AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) =>
            {
                if (_moveHint == null) return;
                Point p = e.GetPosition(this);
                // A press and release within 6px of each other on both axes count as a click.
                // Anything larger is treated as a drag and leaves the card open.
                if (Math.Abs(p.X - _moveHintPress.X) < 6 && Math.Abs(p.Y - _moveHintPress.Y) < 6)
                    HideMoveHint();            // a click only dismisses — it does not count as a learned move
            }), true);
            // DragEnter catches the FIRST drag-frame; DragOver covers the rest of a drag that started BEFORE the popup
            // existed, so continuing that drag dismisses it as well.
            AddHandler(UIElement.PreviewDragEnterEvent, new DragEventHandler((_, _) => { if (_moveHint != null) HideMoveHint(fade: true); }), true);
            AddHandler(UIElement.PreviewDragOverEvent, new DragEventHandler((_, _) => { if (_moveHint != null) HideMoveHint(fade: true); }), true);
            // A hidden window can't run the fade visibly, so the popup closes at once instead of
            // lingering over other windows.
            IsVisibleChanged += (s, e) => { if (!IsVisible) HideMoveHint(fade: false); };
        }

        // Opaque card floating above the drag: a small looping demo on the left (hairline rail, dashed ghost slots, one
        // accent block that lifts, travels and drops), three numbered steps, and an explicit ✕ to close.
        FrameworkElement BuildMoveHintCard()
        {
            Brush text = (Brush)FindResource("Text"), text2 = (Brush)FindResource("Text2"), hairline = Ui.Brush("#39435A"), accent = Ui.Brush("#E1662B");

            var demo = new Canvas { Width = 104, Height = 46, Margin = new Thickness(0, 2, 12, 0), VerticalAlignment = VerticalAlignment.Top };
            demo.Children.Add(new Rectangle { Width = 104, Height = 2, RadiusX = 1, RadiusY = 1, Fill = hairline, Opacity = 0.18 });   // rail
            // The rail sits at Y=22, partway down the 46px canvas, with the ghost slots at Y=4
            // above it.
            Canvas.SetTop(demo.Children[0], 22);
            foreach (double sx in new double[] { 0, 28, 56, 84 })    // 4 dashed ghosts — the path the block visits
            {
                var g = new Rectangle { Width = 20, Height = 14, RadiusX = 4, RadiusY = 4, Stroke = hairline, StrokeThickness = 1, Opacity = 0.28, StrokeDashArray = new DoubleCollection { 2, 2 } };
                Canvas.SetLeft(g, sx); Canvas.SetTop(g, 4); demo.Children.Add(g);
            }
            var block = new TranslateTransform();
            var blockRect = new Border { Width = 20, Height = 14, CornerRadius = new CornerRadius(4), Background = accent, RenderTransform = block };
            Canvas.SetLeft(blockRect, 0); Canvas.SetTop(blockRect, 4); demo.Children.Add(blockRect);
            // Y: pull down at start, travel while lowered, come back at the end, rest
            var lift = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(2600), RepeatBehavior = RepeatBehavior.Forever };
            var slide = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(2600), RepeatBehavior = RepeatBehavior.Forever };
            var qEase = new CubicEase { EasingMode = EasingMode.EaseInOut };
            lift.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300))));
            // The 24px drop is downward, because positive Y in a TranslateTransform goes down the
            // screen. This matches the "pull down to lift" step.
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(24, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(700)), qEase));
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(24, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1500))));
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1850)), qEase));
            // This final key frame keeps the block at rest until 2600 ms, matching the slide's
            // duration, so both loops repeat in step.
            lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2600))));
            // X: hold at start during lift, then travel — modest 56-px ride
            slide.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            slide.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(700))));
            // X moves only between 700 and 1500 ms, while Y is held at 24. The block travels only
            // while it is lowered, which is the order the steps teach: down, across, let go. A
            // slide of 56 places it over the third ghost slot.
            slide.KeyFrames.Add(new EasingDoubleKeyFrame(56, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1500)), qEase));
            slide.KeyFrames.Add(new EasingDoubleKeyFrame(56, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2600))));
            block.BeginAnimation(TranslateTransform.YProperty, lift);
            block.BeginAnimation(TranslateTransform.XProperty, slide);
            _moveHintDemo = block;

            var labelText = new StackPanel { Width = 272 };
            labelText.Children.Add(new TextBlock { Text = "Moving a block?", FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = hairline });
            labelText.Children.Add(new TextBlock { Text = "Dragging sideways scrolls the rail. To move one:", FontSize = 11.5, Foreground = text2, Margin = new Thickness(0, 2, 0, 3), TextWrapping = TextWrapping.Wrap });
            labelText.Children.Add(MoveHintStep("1", "Pull the block down a little — it lifts off."));
            labelText.Children.Add(MoveHintStep("2", "Slide it to its new spot."));
            labelText.Children.Add(MoveHintStep("3", "Let go."));

            // Explicit ✕ — the universal close.
            var dismiss = new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, -2, -4, 0), ToolTip = "Close",
                Child = new TextBlock { Text = "✕", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = text2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            dismiss.MouseEnter += (_, _) => dismiss.Background = (Brush)FindResource("PlateHi");
            dismiss.MouseLeave += (_, _) => dismiss.Background = Brushes.Transparent;
            // Marking the event handled keeps the release from reaching any element under the
            // card; the window-level click handler still sees it, since it listens to handled
            // events too.
            dismiss.MouseLeftButtonUp += (_, e) => { HideMoveHint(); e.Handled = true; };   // explicit close — fade

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(demo); row.Children.Add(labelText); row.Children.Add(dismiss);

            // 1.4px hairline border; padding leaves room for the ✕ anchored to the top corner.
            var card = new Border
            {
                CornerRadius = new CornerRadius(12), Background = (Brush)FindResource("Surface"),
                BorderBrush = hairline, BorderThickness = new Thickness(1.4),
                Padding = new Thickness(14, 11, 12, 12), Child = row
            };
            // A white backing plate with a drop shadow under the card, so it reads as sitting above the lane.
            return new Grid
            {
                Margin = new Thickness(12, 8, 12, 16), Opacity = 0, RenderTransform = new TranslateTransform(),
                Children =
                {
                    new Border { CornerRadius = new CornerRadius(12), Background = Brushes.White,
                        Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = 0.28, Color = Colors.Black } },
                    card
                }
            };
        }

        // Dev hook — type "dev:movehint" in the Zero-Question box and press Recall to show the card (with its animation)
        // pinned above the lane, bypassing the natural trigger + learned check; "dev:movehint reset" zeroes the learned count.
        // Always intercepted, never sent to the Librarian.
        bool TryDevMoveHint(string question)
        {
            string q = question.Trim();
            if (!q.StartsWith("dev:movehint", StringComparison.OrdinalIgnoreCase)) return false;
            // Recall is suppressed only while the box is being cleared, so clearing the command
            // text doesn't set off a recall of its own.
            _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
            // This matches any command that ends in " reset", and the check runs before the
            // slide-out, so a reset only writes the count and shows nothing.
            if (q.EndsWith(" reset", StringComparison.OrdinalIgnoreCase))
            { _store.SetSetting(MoveHintKey, "0"); Log.Write("[movehint] dev: moves learned reset to 0"); return true; }
            if (!_slidOut) SlideOut();
            AfterLanding(SecondHost, "movehint", () =>
            {
                var lane = FindLaneScroll(SecondHost); if (lane == null) return "no lane on the 2nd";
                // The card is pinned at most 160px in, or a third of the lane width when that is
                // smaller, and halfway down, so it stays on a narrow lane.
                ShowMoveHint(lane, new Point(Math.Min(160, lane.ActualWidth / 3), lane.ActualHeight / 2));
                return $"shown on the 2nd's lane ({MoveHintMoves} of 3 moves learned)";
            });
            return true;
        }

        // 🎵 Play music — gathers every TICKED song/video anywhere on the trail into one new playlist block, or adds them
        // to a playlist already on the trail when the user picks one. A new playlist is also placed in "🎼 Music Chains"
        // as a clone that resolves to the same Block.Id.
        void PlayMusic_Click(object sender, RoutedEventArgs e)
        {
            // FIRST — SNAPSHOT the songs as standalone Block objects: BlockVM instances are rebuilt on every reload, so
            // never hold a BlockVM across one.
            List<Block> picks = _chains.SelectMany(c => c.FilteredBlocks).Where(b => b.IsSelected
                && ((b.IsAudio && !string.IsNullOrEmpty(b.Source.Target) && File.Exists(b.Source.Target)) || IsYouTubeTrack(b.Source)))
                .Select(b => b.Source).ToList();
            if (picks.Count == 0) { Status.Text = "🎵 Tick some songs first — song blocks whose file is still on disk."; return; }
            // ASK — which playlist on the trail the songs go to is the user's call, made in a small card, not a guess.
            var candidates = PlaylistsOnTrail();
            if (candidates.Count > 0)
            {
                var pick = PlaylistPick.Ask(this, candidates, picks.Count);
                if (pick.Cancelled) return;
                if (!pick.NewList && pick.Chosen != null) { AddToPlaylist(pick.Chosen, picks); return; }
                // fresh music chain: fall through to the normal gather — it lands in 🎼 Music Chains at the top
            }
            // The chain holding a ticked song is preferred, then the active chain, then the drop
            // chain. A ChainId of zero or less is never used as the playlist's home.
            ChainVM music = _chains.FirstOrDefault(c => c.ChainId > 0 && c.FilteredBlocks.Any(b => b.IsSelected && (b.IsAudio || IsYouTubeTrack(b.Source))));
            music ??= _chains.FirstOrDefault(c => c.IsActive);
            long cid = music is { ChainId: > 0 } ? music.ChainId : ActiveDropChainId();
            if (cid <= 0) { Status.Text = "🎵 Open a chain first — the music chain needs somewhere to live."; return; }
            // the chain's name becomes the title
            var name = music?.Name; var title = name is { Length: > 0 } ? name : "Music chain";
            var pl = _store.AddBlock(new Block
            {
                Title = "🎵 " + title, AppName = "Playlist", Proc = PlaylistProc,
                OcrText = string.Join("\n", picks.Select(t => t.Title)), CreatedUtc = DateTime.UtcNow
            }, cid);
            // The track list is kept as comma-joined Block ids in meta, in the order the songs
            // were ticked, so playback doesn't depend on any BlockVM.
            _store.SetMeta(pl.Id, "@tracks=" + string.Join(",", picks.Select(t => t.Id)));
            try
            {
                var gid = _store.GetOrCreateChainByTitle(MusicListsChain);   // view-only chain: a clone, never the songs
                // A clone is skipped when the music list chain is the home chain itself, so the
                // playlist isn't added twice to one chain.
                if (gid > 0 && gid != cid) _store.AddExistingToChain(gid, pl.Id);
            }
            catch (Exception ex) { Log.Write("MusicListsChain: " + ex.Message); }
            // The ticks are cleared before Reload, because Reload rebuilds the BlockVMs. The
            // playlist is then mounted from the snapshot, not from the view.
            ClearTicksQuietly();
            Reload();
            MountMusicPlayer(pl, picks, 0, default);
            Status.Text = $"🎵 \"{pl.Title}\" is playing in the Working History — rename it like any block.";
        }

        // Every playlist sitting on the trail — the live one first, then any other still showing. Only these get offered
        // for a new pick; anything else is a fresh music chain.
        List<Block> PlaylistsOnTrail()
        {
            var list = new List<Block>();
            if (_musicBlock != null) list.Add(_musicBlock);
            foreach (var s in ViewedStrip.Children.OfType<FrameworkElement>())
            {
                // Each playlist is listed once by Id, so the live block, which is added first,
                // isn't offered a second time from the strip.
                if (s.Tag is Block b && b.Proc == PlaylistProc && list.All(x => x.Id != b.Id)) list.Add(b);
            }
            return list;
        }

        // Add the ticked songs to THIS playlist. When the player is already on it, the live queue is extended in place and
        // the current track keeps playing; otherwise the songs are merged and the playlist is resumed.
        void AddToPlaylist(Block pl, List<Block> songs)
        {
            ClearTicksQuietly();
            if (_musicBlock?.Id == pl.Id && _music != null)
            {
                // Songs already in the live queue, matched by Id, are left out. Ticking the same
                // songs twice adds nothing, and playback isn't interrupted.
                var fresh = songs.Where(t => _musicTracks.All(x => x.Id != t.Id)).ToList();
                if (fresh.Count == 0) { Status.Text = "🎵 Those songs are already in the chain."; return; }
                _musicTracks.AddRange(fresh);
                // The stored track list is written before the rows are rebuilt, so the saved queue
                // matches what is on screen.
                PersistTrackList();
                BuildQueueRows();
                Status.Text = $"🎵 Added {fresh.Count} song{(fresh.Count == 1 ? "" : "s")} to \"{pl.Title}\" — {_musicTracks.Count} in the chain now.";
                return;
            }
            int added = MergeSongsIntoPlaylist(pl, songs);
            ResumePlaylist(pl);
            Status.Text = added > 0
                ? $"🎵 Added {added} song{(added == 1 ? "" : "s")} to \"{pl.Title}\" — bumped back up and playing."
                : $"🎵 \"{pl.Title}\" bumped back up — those songs were already in it.";
        }
    }
}
