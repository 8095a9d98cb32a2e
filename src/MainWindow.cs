using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow
{
    // -------------------------------------------------- inbox + call signs (item #9, phase 3)

    /// Called once the shelves are up. The first-run card waits a beat; after that the inbox is
    /// checked on a timer that is cheap until a parcel is actually in it.
    void StartCallSign()
    {
        // Peer send rides the same relay and crypto as the call sign, so its kill switch turns the
        // relay features off together — the won't-ship release loses nothing it can use.
        if (!PeerSendEnabled) { ShareAcceptRow.Visibility = Visibility.Collapsed; PillPeers.Visibility = Visibility.Collapsed; }
        if (!CallSignEnabled) { CallSignChip.Visibility = Visibility.Collapsed; return; }
        // dev only: the callsign:relay setting aims a test relay (dev:callsign relay off undoes it)
        var dev = _store.GetSetting("callsign:relay");
        // An empty or missing setting clears the override, so only a non-empty value aims the test
        // relay.
        CallSign.Override = dev is { Length: > 0 } ? dev : null;
        if (CallSign.Override != null) Log.Write($"[callsign] TEST RELAY in use: {CallSign.Override} (dev:callsign relay off to undo)");
        // Lost is handled on the dispatcher because the chip and status line have to be changed on
        // the UI thread.
        CallSign.Lost += () => Dispatcher.BeginInvoke(() =>
        {
            PaintCallSign();
            Status.Text = "📇 Your call sign was claimed on another PC (or removed) — parcels sent to it go there now. Claim it again here to receive on this PC.";
        });
        PaintCallSign();
        _ = CheckReadyAsync(); // is this relay set up for call signs, before anyone tries to claim

        var once = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        once.Tick += async (_, _) =>
        {
            // Stopped first, so this one-shot timer can't tick again while the awaited readiness
            // check is still running.
            once.Stop();
            try
            {
                // The card is offered only once: a confirmed call sign or an earlier offer both
                // skip it.
                if (CallSign.IsConfirmed(_store) || _store.GetSetting("callsign:asked") == "1") return;
                if (!await CheckReadyAsync())
                {
                    // the relay is still on a beta that can't hold call signs — stay quiet about
                    // it; the inbox simply waits until this relay's new code is online
                    Log.Write("[callsign] the relay isn't taking call signs yet — the invite waits");
                    return;
                }
                // The asked flag is written only after the relay proves ready, so a relay that
                // isn't ready yet doesn't use up the single offer.
                _store.SetSetting("callsign:asked", "1");
                Log.Write("[callsign] first-run card offered");
                OpenCallSignCard();
            }
            catch (Exception ex) { Log.Write("[callsign] first-run: " + ex.Message); }
        };
        once.Start();

        int uiTick = 0;
        _inboxTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _inboxTimer.Tick += (_, _) =>
        {
            _ = CheckInboxAsync();
            // With 60-second ticks, 30 ticks make the roughly 30-minute readiness recheck; it
            // stops once the relay reports ready.
            if (!_callSignReady && ++uiTick % 30 == 0) _ = CheckReadyAsync(); // ~every 30 min until the relay goes live
        };
        _inboxTimer.Start();
        // The first inbox check runs when the dispatcher goes idle, instead of waiting the timer's
        // first full minute.
        Dispatcher.BeginInvoke(new Action(() => _ = CheckInboxAsync()), DispatcherPriority.ApplicationIdle);
    }

    /// The relay's ready answer, cached; the chip appears the moment it flips to ready.
    async Task<bool> CheckReadyAsync()
    {
        try
        {
            var r = await CallSign.ReadyAsync();
            // The chip is repainted only when the answer flips, so the repeated checks cost no UI
            // work.
            if (r != _callSignReady) { _callSignReady = r; PaintCallSign(); }
            return r;
        }
        catch { return false; }
    }

    void PaintCallSign()
    {
        try
        {
            var email = CallSign.Email(_store);
            var confirmed = CallSign.IsConfirmed(_store);
            // the chip stays hidden until the relay is ready for it — otherwise a first click at a
            // relay that can't hold call signs would just hang forever with nothing to press
            CallSignChip.Visibility = CallSignEnabled && (confirmed || _callSignReady) ? Visibility.Visible : Visibility.Collapsed;
            CallSignText.Text = confirmed ? $"{email}  ✓" : "✚ Claim yours";
            CallSignChip.ToolTip = confirmed
                ? $"Your call sign — other ZalveMex users send straight to {email}. Click to change your name or remove it."
                : "Claim your call sign — your email, confirmed with a code — so other ZalveMex users can send straight to you";
        }
        catch (Exception ex) { Log.Write("[callsign] paint: " + ex.Message); }
    }

    void CallSignChip_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; OpenCallSignCard(); }

    void OpenCallSignCard()
    {
        var card = new CallSignWindow(_store, ShareCallName,
            () => { PaintCallSign(); _ = CheckInboxAsync(); },
            name => { if (name.Length > 0) ShareCallName = name; });
        // Without a visible owner the card is centred on the screen, since it has no window to sit
        // over.
        if (IsVisible) card.Owner = this; else card.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        PopupOpening();
        // PopupClosed is tied to Closed so every PopupOpening is matched, whichever way the card
        // is shut.
        card.Closed += (_, _) => PopupClosed();
        card.Show();
    }

    /// The paper-mail check: list the closet's parcels, skip any that is still holding, open the
    /// first one, and behave by what happens there.
    async Task CheckInboxAsync()
    {
        // One inbox pass at a time, and never while a parcel is open or queued; otherwise two
        // parcel prompts could stack on top of each other.
        if (!CallSignEnabled || _inboxBusy || _parcelBusy || _parcelQueue.Count > 0) return;
        if (!CallSign.IsConfirmed(_store)) return;
        _inboxBusy = true;
        try
        {
            var notes = await CallSign.InboxAsync(_store);
            var now = DateTime.UtcNow;
            // Parcels held for a retry are skipped until their hold time passes, so one that keeps
            // failing can't block the ones behind it.
            var item = notes.FirstOrDefault(n => !_inboxHold.TryGetValue(n.Id, out var until) || until <= now);
            if (item == null) return;
            // The busy flags are read again after the await, because a parcel may have arrived
            // while the inbox listing was in flight.
            if (_parcelBusy || _parcelQueue.Count > 0) return; // a parcel came to the door meanwhile
            Log.Write($"[callsign] inbox: a parcel from {item.FromEmail} ({notes.Count} waiting)");

            var body = CallSign.OpenNote(_store, item);
            var link = body != null ? Parcel.TryParse(body) : null;
            if (link == null)
            {
                // sealed to a key this PC no longer has — a call sign that moved to a computer
                // before Moving House. Say so, and clear it so it stops showing up every minute.
                Status.Text = $"📨 A parcel from {item.FromEmail} couldn't be opened on this PC — it was sent while your call sign lived on another PC. Ask them to send it again.";
                // A parcel that can't be opened is marked done, so it never reaches the hold map
                // and isn't offered again.
                await CallSign.DoneAsync(_store, item.Id);
                return;
            }
            var label = item.FromEmail + " ✓ call sign" + (item.FromName.Length > 0 ? " · “" + item.FromName + "”" : "");
            // Retry is the default, so if the callback never reports an outcome the parcel is held
            // and offered again instead of being dropped.
            var outcome = ParcelOutcome.Retry;
            await OpenParcelAsync(link, false, label, true, o => outcome = o);
            switch (outcome)
            {
                case ParcelOutcome.Received:
                case ParcelOutcome.Declined: // their choice — receipt either way
                case ParcelOutcome.Unopenable:
                    _inboxHold.Remove(item.Id);
                    await CallSign.DoneAsync(_store, item.Id);
                    break;
                case ParcelOutcome.Retry: // network trouble / still being sent — offer again later
                    // For example, a retry at 10:00 UTC isn't offered again before 10:30; the hold
                    // lives only in memory, so a restart offers it at once.
                    _inboxHold[item.Id] = DateTime.UtcNow.AddMinutes(30);
                    Log.Write($"[callsign] inbox: {item.Id} kept — offered again in 30 minutes");
                    break;
            }
        }
        catch (Exception ex) { Log.Write("[callsign] inbox: " + ex.Message); }
        finally { _inboxBusy = false; }
    }
    #region HOST capture (item #23): the panel stays out of the shot —

    /// A capture by the host: the panel STAYS VISIBLE and is kept out of the picture by the
    /// capture guard instead of being hidden. The step records the slide generation so the
    /// panel is only brought back when nothing else put it away meanwhile.
    sealed record CapStep(CapKind Kind, int Gen);

    CapStep StepAsideForCapture(string what)
    {
        // A panel that isn't showing has nothing to keep out of the shot, so the step is NotUp and
        // AfterCaptureStep leaves it alone.
        if (!IsVisible) return new CapStep(CapKind.NotUp, _slideGen);
        Log.Write($"[capture] {what} — the panel stays out (it lands in the 2nd; HIDE leaves the capture alone)");
        // The slide generation is stored now so AfterCaptureStep can tell whether anything slid
        // the edge while the capture ran.
        return new CapStep(CapKind.Kept, _slideGen);
    }

    /// Bring the panel back after a capture: only when it wasn't put away by something else
    /// meanwhile (any NEW work slid the edge again → the generations differ → it stays away).
    void AfterCaptureStep(CapStep step, string what)
    {
        // Hid is the one kind that was actually put away for the shot, so it is brought back
        // without checking the generation.
        if (step.Kind == CapKind.Hid) { PanelBackAfterCapture(); return; }
        if (step.Kind != CapKind.Kept) return;
        // Any of these means the panel was put away after the step was taken; activating it now
        // would pull it back over that.
        if (step.Gen != _slideGen || !IsVisible || WindowState == WindowState.Minimized || Interop.WindowIsAway(_edgeHwnd))
        { Log.Write($"[capture] {what} done — the panel was put away meanwhile; it stays away"); return; }
        try { Activate(); } catch { } // foreground is back where the host left it — no flash
    }

    /// Excludes this process's visible top windows from screen capture for one shot; the returned
    /// guard undoes the exclusions when disposed. Nothing is excluded while a recording runs.
    MainWindow.ShotGuard PanelOutOfShots(string what)
    {
        // An active recording means every screen frame belongs to the video — excluding the
        // panel now would make it vanish from the shipped video, so it stays in the picture.
        var excluded = new List<nint>(); // window-isolation exclusions, undone right after this shot
        // While a recording runs the guard holds an empty list, so ShotGuard.Any is false and
        // ShotWithoutPanelAsync skips its settle delay.
        if (_screenRec != null)
        {
            if (IsVisible) Log.Write($"[capture] {what}: a recording is running — the panel stays in the picture (it would vanish from the video)");
            return new ShotGuard(excluded);
        }
        if (!IsVisible) return new ShotGuard(excluded);
        // Prefer EXCLUDING the windows at the capture-API level (Win10 2004+): the shot
        // comes out clean WITHOUT visibly moving anything — no flash, no staging for the human.
        int hide = 0;
        foreach (var w in Interop.OurVisibleTopWindows())
        {
            // A window whose affinity is already something other than none is left as it is; it
            // isn't added to the list, so the guard never resets it.
            if (!Interop.CaptureAffinityNone(w)) continue; // already out of captures
            // Only windows that were actually excluded go in the list, so disposing the guard
            // undoes exactly those and no others.
            if (Interop.ExcludeFromCapture(w)) excluded.Add(w); else hide++;
        }
        if (excluded.Count > 0) Log.Write($"[capture] {what}: the panel is left out of the picture ({excluded.Count} window(s) excluded for the shot)");
        // windows Windows refused to exclude stay in the frame
        if (hide > 0) Log.Write($"[capture] {what}: Windows would not leave {hide} ZalveMex window(s) out of the picture — they are in this shot");
        return new ShotGuard(excluded);
    }

    // THE shot: host-driven screenshots route through here. Excluded windows need more than the
    // synchronous capture: the DWM only stops sending them once its timed flush runs, so one
    // settle (never while recording — nothing is excluded then) makes the shot clean.
    async Task<System.Drawing.Bitmap> ShotWithoutPanelAsync(System.Drawing.Rectangle r, string what)
    {
        using var guard = PanelOutOfShots(what);
        // The wait happens inside the guard's using scope, so the exclusions are still in force
        // when CaptureBounds runs and are undone only after it returns.
        if (guard.Any) await Task.Delay(60); // > the DWM's ~2 frames — the excluded windows are truly out
        return Interop.CaptureBounds(r);
    }

    /// True while the point is over a window of this process — the host's drag/lasso/title-grab
    /// guard.
    bool OverOurWindows(int x, int y)
    {
        try
        {
            var root = Interop.RootWindowFromPoint(x, y);
            return root != nint.Zero && Interop.GetWindowPid(root) == _ourPid;
        }
        catch { return false; }
    }
    #endregion

    /// #23: "dev:panelshot" leaves the panel up in the capture — the lossy, overlapped picture;
    /// a copyable phrase for the apps that cannot keep the panel out.
    bool TryDevCaptureKeepsPanel(string question)
    {
        if (!question.Trim().Equals("dev:panelshot", StringComparison.OrdinalIgnoreCase)) return false;
        _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
        DevPanelShotAsync();
        return true;
    }

    // --------------- Bench pill: fly a rail chain Block to the 2nd playlist (item #11 slice 4)
    /// Click a rail tile (or its ＋) → the Block joins the 2nd's playlist — SAME Block, no copy —
    /// and a snapshot of the tile flies as a comet along a soft arc in FxLayer to land beside the
    /// playlist's last track.
    void FlyToBench(FrameworkElement srcTile, BlockVM vm)
    {
        var pl = _store.GetBlock(_secondPlaylistId);
        var src = _store.GetBlock(vm.Source.Id);
        if (pl == null || src == null) return;
        // The same Block is never added twice; the existing tile is scrolled into view and rippled
        // instead.
        if (PlaylistTrackIds(pl.Id).Contains(src.Id))
        {
            BenchSay("🎛 Already on this chain — ", Trunc(src.Title, 40));
            if (FindStageTile(src.Id) is FrameworkElement at)
            { // bring it to light instead of a second copy
                at.BringIntoView();
                Brush ab2 = ChainAccentFor(_secondPlaylistId);
                var accent2 = (ab2 as SolidColorBrush)?.Color ?? Color.FromRgb(0x5b, 0x3f, 0xe0);
                Ripple(at.TranslatePoint(new Point(at.ActualWidth / 2, at.ActualHeight / 2), FxLayer), accent2, at.ActualWidth);
            }
            return;
        }
        // swapFirst is passed through to AddBlockToTypedPlaylist; if the add is refused, no
        // animation or reload happens.
        if (!AddBlockToTypedPlaylist(pl, src, true)) return;
        Log.Write($"[bench] click → fly-in: block {src.Id} \"{Trunc(src.Title, 40)}\" → playlist {pl.Id} \"{Trunc(pl.Title, 40)}\"");
        // The stage may be scrolled away or minimised — nothing to fly to: the Bench still did the work.
        if (srcTile == null || !srcTile.IsVisible || !SecondHost.IsVisible)
        {
            Reload(false);
            Status.Text = $"🎛 Added \"{Trunc(src.Title, 40)}\" to \"{Trunc(pl.Title, 40)}\".";
            return;
        }
        Brush accentBrush = ChainAccentFor(_secondPlaylistId);
        var accent = (accentBrush as SolidColorBrush)?.Color ?? Color.FromRgb(0x5b, 0x3f, 0xe0);
        var start = srcTile.TranslatePoint(new Point(srcTile.ActualWidth / 2, srcTile.ActualHeight / 2), FxLayer);
        // Final tile: the block's new NEIGHBOUR — the last track the Bench didn't just add, so
        // the comet lands beside the new entry. Falls back to a spot on the 2nd when the bench had none yet.
        Point end;
        double landW = 96;
        // The Block just added is excluded, so it can't be its own landing spot; 0 means the
        // playlist had no other track.
        var neighbour = PlaylistTrackIds(pl.Id).Where(id => id != src.Id).LastOrDefault();
        if (neighbour != 0 && FindStageTile(neighbour) is FrameworkElement nTile && nTile.IsVisible)
        {   // the neighbour's tile can sit scrolled away, so lift it into view first
            nTile.BringIntoView();
            // The layout is refreshed after BringIntoView so TranslatePoint reads the tile's
            // scrolled position, not the stale one.
            UpdateLayout();
            // the Bench tile shows at 1.5× its layout width, so aim just right of the scaled tile
            var near = nTile.TranslatePoint(new Point(nTile.ActualWidth * 1.5 + 8, nTile.ActualHeight / 2), FxLayer);
            end = near; landW = nTile.ActualWidth;
        }
        else end = SecondHost.TranslatePoint(new Point(SecondHost.ActualWidth / 2, Math.Min(SecondHost.ActualHeight * 0.55, 120d)), FxLayer);

        // The arc bows out by at least 80 px, so a short, near-vertical flight still curves
        // visibly.
        double sag = Math.Max(80, Math.Abs(end.X - start.X) * ScoutFloor);
        // The curve bows outward toward the side the tile started on, away from the layer's
        // centre.
        double side = start.X < FxLayer.ActualWidth / 2 ? 1 : -1;
        var p1 = new Point(start.X + side * sag, start.Y + (end.Y - start.Y) * 0.2);
        var p2 = new Point(end.X + side * sag * 0.4, end.Y - (end.Y - start.Y) * 0.35);
        var fig = new PathFigure { StartPoint = start, IsClosed = false };
        fig.Segments.Add(new BezierSegment(p1, p2, end, true));
        var geo = new PathGeometry(); geo.Figures.Add(fig); geo.Freeze();
        double len = ApproxLength(start, p1, p2, end);

        var comet = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var dur = TimeSpan.FromMilliseconds(1050);

        // trail: the fading dash behind the comet — a soft version of the arc
        var trail = new Path
        {
            Data = geo, StrokeThickness = 3,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stroke = new LinearGradientBrush(Color.FromArgb(0x30, accent.R, accent.G, accent.B), accent, 90),
            StrokeDashArray = new DoubleCollection { len, len }, StrokeDashOffset = len,
            IsHitTestVisible = false,
        };
        FxLayer.Children.Add(trail);
        trail.BeginAnimation(Shape.StrokeDashOffsetProperty, new DoubleAnimation(len, 0, dur) { EasingFunction = comet });

        // comet: a snapshot of the source tile riding the curve, slight shrink → vanish on arrival
        double cs = Math.Min(84d, srcTile.ActualWidth * ScoutStrong);
        var body = new Border
        {
            Width = cs, Height = cs, CornerRadius = new CornerRadius(cs * 0.2),
            Background = SnapshotBrush(srcTile),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xB0, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(4), IsHitTestVisible = false,
        };
        var bs = new ScaleTransform(1, 1);
        // The negative half-size shift centres the comet on the path point instead of hanging it
        // from its top-left corner.
        body.RenderTransform = new TransformGroup { Children = { bs, new TranslateTransform(-cs / 2, -cs / 2) } };
        FxLayer.Children.Add(body);
        body.BeginAnimation(Canvas.LeftProperty, new DoubleAnimationUsingPath { PathGeometry = geo, Source = PathAnimationSource.X, Duration = dur, AccelerationRatio = 0.4, DecelerationRatio = 0.5 });
        body.BeginAnimation(Canvas.TopProperty, new DoubleAnimationUsingPath { PathGeometry = geo, Source = PathAnimationSource.Y, Duration = dur, AccelerationRatio = 0.4, DecelerationRatio = 0.5 });
        bs.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.8, dur) { EasingFunction = comet });
        bs.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 0.8, dur) { EasingFunction = comet });
        // The fade starts only when the flight ends, and its Completed handler removes the comet
        // from FxLayer.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300)) { BeginTime = dur };
        fade.Completed += (_, _) => FxLayer.Children.Remove(body);
        body.BeginAnimation(UIElement.OpacityProperty, fade);
        var trailFade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(480)) { BeginTime = dur + TimeSpan.FromMilliseconds(100) };
        trailFade.Completed += (_, _) => FxLayer.Children.Remove(trail);
        trail.BeginAnimation(UIElement.OpacityProperty, trailFade);
        BenchSay("🎛 Landing — ", Trunc(src.Title, 40) + " joins " + Trunc(pl.Title, 40));

        // The ripple, sparks and reload wait for the landing, so the new tile doesn't show up
        // before the comet arrives.
        var timer = new DispatcherTimer { Interval = dur };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Ripple(end, accent, landW);
            Sparks(end, accent);
            Reload(false);
            Status.Text = $"🎛 Added \"{Trunc(src.Title, 40)}\" to \"{Trunc(pl.Title, 40)}\".";
        };
        timer.Start();
    }
    #region Marquee move/copy (item #20a)

    void MoveTicked_Click(object sender, RoutedEventArgs e) { e.Handled = true; MoveTickedCore(copy: false); }

    /// Move — or copy — the ticked blocks (Story Chain + Playlist + Library ticks together) into
    /// ONE destination picked on a single route card, built on the Library's tick model so
    /// its checkmarks move like any other kind instead of needing the per-tile chip menu.
    void MoveTickedCore(bool copy)
    {
        try
        {
            // every tick, in whatever panel it sits: (block, source chain — 0 = Library) per
            // Block; a Block ticked in two rows moves (or copies) once.
            var moves = new List<(long BlockId, long FromChain)>();
            foreach (var c in _chains)
                foreach (var b in c.Blocks.Where(b => b.IsSelected && b.Source.Id > 0))
                    moves.Add((b.Source.Id, c.ChainId));
            var secondHost = SecondHost.Content as ChainVM;
            if (secondHost != null)
                foreach (var b in secondHost.Blocks.Where(b => b.IsSelected && b.Source.Id > 0))
                    moves.Add((b.Source.Id, _secondChainId));
            foreach (var b in LibTicked())
                moves.Add((b.Source.Id, 0));
            // dedupe by block — the first-seen home keeps it
            moves = moves.GroupBy(m => m.BlockId).Select(g => g.First()).ToList();
            if (moves.Count == 0) { Status.Text = "⇢ Tick the blocks you want to move first."; return; }

            var froms = moves.Select(m => m.FromChain).Where(f => f > 0).Distinct().ToList();
            // For example, ticks from chains 5 and 7 give -1, so the picker always opens; the
            // Library's 0 never counts as a source.
            long fromChain = froms.Count == 1 ? froms[0] : -1; // no single source chain → -1: picker, never the touchless shortcut
            var ids = moves.Select(m => m.BlockId).ToList();
            // The card is prewarmed before Prepare and ShowAt, so its native enumeration is
            // already done when it is shown.
            PrewarmRouteCard(); // the picker enumerates native APIs — make it a show, not a stall
            long primary = fromChain > 0 ? fromChain : 0;
            var primaryTitle = fromChain <= 0 ? "" : _store.GetChain(fromChain)?.Title ?? "";
            // The last destination takes over from the source chain as the default, but only if it
            // still exists and is routable.
            if (long.TryParse(_store.GetSetting("route:lastSent"), out var lastId) && lastId > 0 && _store.GetChain(lastId) is Chain lc && RoutableChain(lc.Title))
            { primary = lastId; primaryTitle = lc.Title; }
            // a topic opened on the 2nd after the last send is the likelier destination
            if (_secondChainId > 0 && _secondChainId != fromChain && _store.GetChain(_secondChainId) is Chain topic
                && topic.Kind == ChainKind.Topic && RoutableChain(topic.Title) && topic.CreatedUtc > LastSentAtUtc())
            { primary = topic.Id; primaryTitle = topic.Title; }
            _routeCard.Prepare(primary, primaryTitle, (id, title) =>
            {
                // The destination and time are saved before moving, so the next card defaults to
                // this chain.
                _store.SetSetting("route:lastSent", id.ToString()); _store.SetSetting("route:lastSentAt", DateTime.UtcNow.Ticks.ToString());
                int dest = 0;
                foreach (var (blockId, fromChainId) in moves)
                {
                    // Copies and Library ticks are never removed from where they were; a move onto
                    // its own chain removes nothing.
                    if (!copy && fromChainId > 0 && fromChainId != id)
                        _store.RemoveBlocksFromChain(fromChainId, new[] { blockId });
                    // The check keeps the destination from getting a duplicate; dest counts only
                    // the Blocks that were actually new there.
                    if (!_store.IsInChain(id, blockId)) { _store.AddExistingToChain(id, blockId); dest++; }
                }
                Log.Write($"[{(copy ? "copy" : "move")}] {moves.Count} ticked block(s) → chain {id} \"{title}\" (from {string.Join(",", froms)}): [{string.Join(",", ids)}]");
                PutFirst(id, ids);
                // clear every tick this gesture consumed, wherever it came from
                foreach (var c in _chains) foreach (var b in c.Blocks) b.IsSelected = false;
                if (SecondHost.Content is ChainVM sc) foreach (var b in sc.Blocks) b.IsSelected = false;
                foreach (var b in AllRailItems) b.IsSelected = false;
                Reload(false);
                OpenSecondChain(id);
                Status.Text = copy
                    ? $"⧉ Copied {moves.Count} block{(moves.Count == 1 ? "" : "s")} to \"{ChainDisplayName(title)}\" — they stay where they were too."
                    : $"⇢ Moved {moves.Count} block{(moves.Count == 1 ? "" : "s")} to \"{ChainDisplayName(title)}\".";
                LandedBeacon(ChainDisplayName(title));
            }, name =>
            {
                var id = _store.GetOrCreateChainByTitle(name);
                // The customer question is posted at Background priority, so the new chain's id
                // goes back to the card first.
                Dispatcher.BeginInvoke(new Action(() => MaybeAskCustomer(id, name)), DispatcherPriority.Background);
                return id;
            }, () => Status.Text = copy ? "⧉ Copy cancelled — nothing copied." : "⇢ Move cancelled — nothing moved.",
               () => Status.Text = copy ? "⧉ They're already there — nothing copied." : "⇢ They're already there — nothing moved.",
               fromChain, moveMode: true, copyMode: copy);
            // ids is never empty here, because the empty case already returned with the tick
            // prompt.
            var cardFirst = _store.GetBlock(ids[0]);
            _routeCard.Describe(new RoutePick.CaptureSummary(
                copy ? "⧉" : "⇢", copy ? "MOVE COPY" : "MOVE",
                $"{moves.Count} ticked block{(moves.Count == 1 ? "" : "s")} to {(copy ? "copy" : "move")}",
                cardFirst != null ? Trunc(cardFirst.Title, 40) + (moves.Count > 1 ? $"  (+{moves.Count - 1} more)" : "") : "", null, ""));
            _routeCard.ShowAt(RouteSpotNearCursor(), CursorScreenPx());
            Log.Write($"[{(copy ? "copy" : "move")}] card up for {moves.Count} ticked block(s)");
        }
        catch (Exception ex) { Log.Write("MoveTicked: " + ex.Message); }
    }
    #endregion
}
