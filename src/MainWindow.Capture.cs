/*
 * Drives the panel's pull-out entrance, its slide-away exit, the pull tab's reactions to covering
 * and captures, and the screen captures started from the window. A pull runs PullBeginOn, then
 * PullUpdate for each drag step, then PullEnd. PullBeginOn parks the panel off-screen and cloaked
 * over a desktop snapshot. PullEnd either opens it or eases it back. Every animation callback
 * captures _slideGen and quits if a newer slide has bumped it, so a stale completion never hides
 * or reveals a panel that a later slide owns. _slidOut, _pulling and _tabSuppressed are shared
 * flags that decide whether the tab may show, and _lastClipPx == -1 marks the window as unclipped.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// Set when another app buries the panel; PanelUncovered acts only while this is true.
    /// </summary>
    private bool _panelCovered;
    private void ShowTabForCoveredPanel()
    {
        try
        {
            // Nothing happens mid-pull, while a capture has the tab suppressed, or unless
            // PanelBuried reports the panel as covered.
            if (_pulling || _tabSuppressed || !PanelBuried()) return;
            var fg = Interop.GetForeground();
            Log.Write($"[pulltab] panel covered ({CoverFraction():P0} under other windows; '{fg?.ProcessName}' in front) → the tab follows the approach rules");
            _panelCovered = true;
            // A buried panel counts as not slid out, so the tab rules treat it like a hidden
            // panel.
            _slidOut = false;
            TuckTabOverPanel("another app covers the panel");
        }
        catch (Exception ex) { Log.Write("covered tab: " + ex.Message); }
    }

    /// <summary>
    /// True for the first ms milliseconds after _slideOutAt. For example, with ms = 500, a check
    /// 300 ms after the slide-out is still in grace.
    /// </summary>
    private bool PanelLandingGrace(int ms) => (DateTime.UtcNow - _slideOutAt).TotalMilliseconds < ms;

    /// <summary>
    /// True for 800 ms after PullEnd stamps _slipBackAt when a short pull slips back.
    /// </summary>
    private bool SlippingBack => (DateTime.UtcNow - _slipBackAt).TotalMilliseconds < 800;

    /// <summary>After a landing, check a few times whether another app ended up
    /// in front of the panel, and raise the panel again if so.</summary>
    private void GuardLanding(int gen, IntPtr h)
    {
        // Three one-shot timers at 250, 700 and 1400 ms, each stopping itself on its first tick.
        foreach (int delay in new[] { 250, 700, 1400 })
        {
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delay) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                try
                {
                    // A timer does nothing once a newer slide has started, the panel has gone, or
                    // no other app covers h.
                    if (gen != _slideGen || !_slidOut || !IsVisible || !Interop.CoveredByOtherApp(h)) return;
                    Log.Write($"[pulltab] panel landed under '{Interop.GetForeground()?.ProcessName}' ({delay} ms) → raising it again");
                    Interop.ForceForeground(h);
                    Activate();
                }
                catch (Exception ex) { Log.Write("landing guard: " + ex.Message); }
            };
            t.Start();
        }
    }

    private void PanelBackAfterCapture()
    {
        Show();
        Activate();
        // Deferred to Loaded priority so the re-shown window is laid out before its away state is
        // checked.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsVisible && !Interop.WindowIsAway(_edgeHwnd))
            {
                _slidOut = true;
                if (!_tabOverPanel) HidePullTab();
                ShowTabOverPanel("the panel is back after a capture");
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void PanelUncovered()
    {
        // A second call, or a call when the panel was never covered, returns here without touching
        // the tab.
        if (!_panelCovered) return;
        _panelCovered = false;
        // Clears the cover start time so the next covering starts a fresh count.
        _coveredSince = DateTime.MinValue;
        if (IsVisible && !Interop.WindowIsAway(_edgeHwnd))
        {
            _slidOut = true;
            HidePullTab();
            ShowTabOverPanel("the panel is in front again");
        }
        Log.Write("[pulltab] panel in front again — tab back in");
    }

    private async void OnPullTabCapture(string kind)
    {
        try
        {
            // The "mode" and "stop" kinds never reach the suppression below, so the tab stays as
            // it is for them.
            if (kind == "mode")
            {
                // the mic button: arm the shell's own capture rather than
                // running a second copy of it
                Log.Write("[pulltab] CAPTURE → arming ZalveMex Capture");
                ArmCaptureFromShell();
                return;
            }
            if (kind == "stop") { Log.Write("[pulltab] ■ STOP → ending the running capture"); StopOngoingCapture(); return; }
            var ck = CaptureRows.ToKind(kind);
            if (ck == null) return;  // an unknown kind
            var k = ck.Value;
            Log.Write($"[pulltab] {kind} → {k}");
            // While this is set, EnsurePullTabUp and ShowTabForCoveredPanel leave the tab alone,
            // so it cannot reappear in the shot.
            _tabSuppressed = true;
            HidePullTab();
            // The finally block restores the tab even when QuickCapture throws. Over a visible
            // panel it is tucked over the panel; otherwise it shows only if the panel is not slid
            // out.
            try { await QuickCapture(k); }
            finally
            {
                _tabSuppressed = false;
                if (IsVisible && !Interop.WindowIsAway(_edgeHwnd)) ShowTabOverPanel("after a capture from the tab");
                else if (!_slidOut) ShowPullTab();
            }
        }
        catch (Exception ex) { Log.Write("OnPullTabCapture: " + ex.Message); _tabSuppressed = false; }
    }
    /// <summary>
    /// Self-healing check that puts the pull tab back when the window is away but the tab has been
    /// lost.
    /// </summary>
    private void EnsurePullTabUp()
    {
        try
        {
            if (_pulling) return;
            // While the window is visible the tab is left alone; the healing applies only to an
            // away window.
            if (!Interop.WindowIsAway(_edgeHwnd)) return;   // visible is visible — don't clip it
            // The tab over the panel goes whenever the window is away.
            if (_tabOverPanel) { Log.Write("[pulltab] the window is away → the tab over the panel goes"); HidePullTab(); }
            if (_slidOut) { Log.Write("[tab-heal] window is away but _slidOut was stale TRUE — clearing it"); _slidOut = false; }
            // Nothing is restored when _waiting is empty or a capture holds the tab suppressed.
            if (_waiting.Count == 0 || _tabSuppressed) return;
            // Heal only if the handle is actually DOWN.
            var pt = _pullTab;
            // A tab that is shown, nearly opaque and not minimised counts as up; at most its
            // topmost flag is re-asserted.
            if (pt != null && pt.IsVisible && pt.Opacity > 0.9 && pt.WindowState == WindowState.Normal)
            {
                if (!pt.Topmost) pt.Topmost = true;
                return;
            }
            Log.Write($"[tab-heal] handle was down — re-asserting (exists={_pullTab != null}, " +
                      $"tabVisible={_pullTab?.IsVisible}, op={_pullTab?.Opacity:0.00}, tabWs={_pullTab?.WindowState}, " +
                      $"iconic={Interop.IsIconicPub(_edgeHwnd)})");
            ShowPullTab();
        }
        catch (Exception ex) { Log.Write("EnsurePullTabUp: " + ex.Message); }
    }

    /// <summary>Point at the tab: a "PULL" beacon by default, or the given label,
    /// aimed at the orb when it is a reminder.</summary>
    public void ShowTabBeacon(string? label = null, bool reminder = false, int extraHoldMs = 0)
    {
        try
        {
            // No beacon while the panel is out or being pulled, since the pull already answers it.
            if (_slidOut || _pulling) return;
            if (_pullTab == null || !_pullTab.IsVisible) ShowPullTab();
            // ShowPullTab may fail to bring the tab up; the beacon is then skipped.
            if (_pullTab == null || !_pullTab.IsVisible) return;
            // Only one beacon exists at a time, so the previous one is closed first.
            CloseTabBeacon();
            _pullTab.Wake();
            // aim mid-face for the default tab, mid-orb for a reminder
            double y = _pullTab.Top + ((reminder ? _pullTab.OrbCenterFromTop : _pullTab.FaceCenterFromTop));
            _beacon = label == null
                ? new TabBeacon(_pullTab.HomeLeftDip, y, "←  P U L L", false, 0)
                : new TabBeacon(_pullTab.HomeLeftDip, y, label, reminder, extraHoldMs);
            // When the tab was placed in device pixels, the beacon is placed in pixels too. The
            // DIP offset from the tab top is scaled by MonScale, so an offset of 40 at scale 1.5
            // gives 60 px.
            if (_pullTab.PxPlaced)
                _beacon.PlacePx(_pullTab.HomeLeftPx,
                    _pullTab.HomeTopPx + (int)Math.Round((reminder ? _pullTab.OrbCenterFromTop : _pullTab.FaceCenterFromTop)
                        * _pullTab.MonScale), _pullTab.MonScale);
            // Clears the field only if the closing beacon is still the current one, so a
            // late-closing old beacon cannot null a newer one.
            _beacon.Closed += (s, _) => { if (ReferenceEquals(_beacon, s)) _beacon = null; };
            _beacon.Show();
            Log.Write($"[beacon] {label ?? "launch"} at ({_pullTab.HomeLeftDip:0},{y:0})");
        }
        catch (Exception ex) { Log.Write("beacon: " + ex.Message); }
    }
    private void CloseTabBeacon()
    {
        // Close errors are swallowed; the field is cleared either way.
        try { _beacon?.Close(); } catch { }
        _beacon = null;
    }

    // ---- COVER-THE-MONITOR PULL (clip + composited backdrop) ----
    private void PullBegin() => PullBeginOn(null);

    /// <summary>Pull the panel out against a CHOSEN monitor rect — or null for
    /// the tab's monitor, else the last panel monitor, else the summon work area.</summary>
    private void PullBeginOn(System.Drawing.Rectangle? at)
    {
        var sw = Stopwatch.StartNew();
        MarkSlideAsked();
        // Ends any meter still running from an interrupted slide before this pull starts its own.
        EndSlideMeter("cut short"); // a fresh pull gets a fresh meter
        _pulling = true;
        CloseTabBeacon(); // the beacon points at the tab — the pull is answering it
        // Bumping the generation voids every pending completion, timer and frame handler from
        // earlier slides.
        _slideGen++;
        // The work area falls back in turn: the given rect, then the tab's monitor, then the last
        // panel monitor, then the summon work area.
        _pullWa = at ?? _tabWa ?? _lastPanelWa ?? SummonWorkAreaPx();
        RaiseCurtainUnderTab(_pullWa, "the press");
        _curtainHover = false;
        // Reload whenever the store moved under us while the panel was away.
        if (_chains.Count == 0 || _store.BlockCount() != _lastRenderedBlockCount) Reload(false);
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Clean slate for the motion: no leftover animation may fight it.
        SlideTransform.BeginAnimation(TranslateTransform.XProperty, null);
        BeginAnimation(OpacityProperty, null);
        // Parks the content far off-screen and fully transparent, so nothing shows until
        // PullUpdate moves it.
        SlideTransform.X = -100000;
        Opacity = 0;
        // Cache the panel as a bitmap while it sits off-screen, so animated
        // frames composite a bitmap instead of re-running layout.
        try { RootGrid.CacheMode = new BitmapCache { EnableClearType = false, SnapsToDevicePixels = false, RenderAtScale = 1.0 }; }
        catch { }
        ClipShut();
        if (ClipEntrance) StartSlideClip();
        // The window is cloaked before Show, and UncloakWhenDrawn lifts the cloak only after a few
        // frames have been drawn.
        CloakForEntrance();        // no first paint may reach the screen before the motion does
        DesktopBehind(_pullWa);    // the panel comes in over the desktop
        Show();
        Log.Write("[slide] pull staged — clip " + Interop.ClipNow(new System.Windows.Interop.WindowInteropHelper(this).Handle));
        if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
        // Bounds are set after Show, so the window is sized to the pull work area in device
        // pixels.
        Interop.SetWindowBoundsPx(hwnd, _pullWa);
        // lock SlideTransform to exactly the pull width and reserve the tab's room against it
        Dispatcher.Invoke(() =>
        {
            ReserveTabRoomFor(_pullWa);
            _pullW = ActualWidth;
            SlideTransform.X = -_pullW;
        }, System.Windows.Threading.DispatcherPriority.Loaded);
        UncloakWhenDrawn(_slideGen);
        Log.Write($"[pull] staged in {sw.ElapsedMilliseconds}ms");
    }

    private void PullUpdate(double frac)
    {
        // Until PullBeginOn has measured the width, updates are ignored.
        if (_pullW <= 0) return;
        // The curtain under the drag starts once 24 px have been pulled. On a 1920 px wide area
        // that is a frac of 0.0125.
        if (frac * _pullWa.Width >= 24) CurtainUnderDrag();
        // The offset is linear in frac. With _pullW = 800 and frac = 0.25 the content sits at
        // -600, so its right 200 DIPs show.
        SlideTransform.X = -_pullW * (1 - frac);
        // The frac term alone reaches 1 near frac 0.28, so the panel is opaque well before it is
        // fully out.
        Opacity = Math.Min(1, RemZoomStep + (frac * 3.6)); // fade in across the pull
    }

    private void PullEnd(double frac)
    {
        _pulling = false;
        // A release at or beyond PicZoomStep opens the panel; anything shorter slips back.
        if (frac >= PicZoomStep) { Log.Write($"[pull] committed at {frac:P0} — opening");
            SlideOut(_pullWa, true); return; }
        // Fell short — ease back out (reverse the entrance).
        Log.Write($"[pull] released at {frac:P0} — slipping back");
        LowerCurtain(true);
        _slipBackAt = DateTime.UtcNow;
        // A fresh generation, so a later pull or slide cancels this slip-back's completion.
        var gen = ++_slideGen;
        // Falls back to ActualWidth if the pull never measured a width.
        double w = _pullW > 0 ? _pullW : ActualWidth;
        var slip = new DoubleAnimation(SlideTransform.X, -w, TimeSpan.FromMilliseconds(220))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        slip.Completed += (_, _) =>
        {
            if (gen != _slideGen) return;
            // Drops the bitmap cache so an idle hidden window does not keep it.
            RootGrid.CacheMode = null; // un-cache, otherwise idle retains a bitmap
            Hide();
            ClipOpen();
            PanelBgBack();
            Uncloak();
            BeginAnimation(OpacityProperty, null); Opacity = 1;
        };
        SlideTransform.BeginAnimation(TranslateTransform.XProperty, slip);
        // The fade runs 200 ms against the 220 ms slide, so the panel is transparent just before
        // it reaches its off-screen end.
        BeginAnimation(OpacityProperty, new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(200)));
        _pullTab?.SlideBackHome(220);
    }


    private void Collapse_Click(object sender, MouseButtonEventArgs e) => SlideAway();
    /// <summary>
    /// Passes UpdIdleSeconds as the duration, which SlideAway then scales by RemZoomDefault.
    /// </summary>
    private void HideMe_Click(object sender, RoutedEventArgs e) => SlideAway(UpdIdleSeconds);

    private void Hide_Click(object sender, RoutedEventArgs e) => SlideAway();

    /// <summary>The panel always comes in over the DESKTOP. A snapshot of the
    /// area under it is held for the pull as the window's background.</summary>
    private void DesktopBehind(System.Drawing.Rectangle wa)
    {
        try
        {
            // Keeps the panel's own background only the first time, so PanelBgBack can restore it
            // after the snapshot.
            _panelBg ??= Background;
            var (shotArea, shot) = _shotBeforeCurtain ?? default;
            // The snapshot was taken before the curtain rose — use it only if it
            // covers what we show and the curtain is still live there.
            if (shot != null && (shotArea != wa || !CurtainLive(wa))) shot = null;
            // Cleared on every call, so a pre-curtain shot serves at most one entrance.
            _shotBeforeCurtain = null;
            shot ??= Interop.ScreenSnapshot(wa);
            if (shot != null)
            {
                var brush = new ImageBrush(shot) { Stretch = Stretch.Fill };
                // Nearest-neighbour scaling keeps a one-to-one copy of the desktop pixels, unless
                // SlideOld is set.
                if (!SlideOld) RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor); // 1:1 copy
                Background = brush;
            }
        }
        catch (Exception ex) { Log.Write("desktop behind: " + ex.Message); }
    }
    private void PanelBgBack()
    {
        // Restores the saved background only when the snapshot brush has replaced it.
        if (_panelBg != null && !ReferenceEquals(Background, _panelBg)) Background = _panelBg;
    }

    /// <summary>Cloak the window for its entrance, with a safety net that
    /// uncloaks it after five seconds whatever happens.</summary>
    private void CloakForEntrance()
    {
        // EnsureHandle creates the native window if needed, so the cloak is in place before the
        // first Show.
        Interop.Cloak(new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle(), true);
        // Replaces any earlier safety timer, so only the newest entrance's timer runs.
        _uncloakNet?.Stop();
        _uncloakNet = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _uncloakNet.Tick += (_, _) =>
        {
            _uncloakNet?.Stop();
            Uncloak();
        };
        _uncloakNet.Start();
    }
    private void Uncloak()
    {
        // Stopping the safety timer here keeps it from firing after a normal reveal.
        _uncloakNet?.Stop();
        Interop.Cloak(new System.Windows.Interop.WindowInteropHelper(this).Handle, false);
    }

    /// <summary>Once the dispatcher is idle, wait a few rendered frames, then
    /// uncloak (if asked) and run the follow-up.</summary>
    private void UncloakWhenDrawn(int gen, Action? then = null, bool uncloak = true, int needFrames = 4)
    {
        var t0 = Stopwatch.StartNew();
        // ContextIdle waits until the dispatcher has finished its pending work before the frames
        // are counted.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (gen != _slideGen) return;
            long idleAt = t0.ElapsedMilliseconds;
            int frames = 0;
            EventHandler? tick = null;
            tick = (_, _) =>
            {
                // With the default needFrames = 4, the first three Rendering events are skipped
                // and the fourth acts.
                if (++frames < needFrames) return;
                // The handler unsubscribes itself through the captured variable, so it fires once
                // per call.
                CompositionTarget.Rendering -= tick;
                // The generation is checked again, since a new slide may start during the wait.
                if (gen != _slideGen) return;
                if (uncloak) Uncloak();
                Log.Write($"[slide] {(uncloak ? "revealed" : "drawn")} after {t0.ElapsedMilliseconds}ms (idle at {idleAt}ms, then {frames} frames)");
                then?.Invoke();
            };
            CompositionTarget.Rendering += tick;
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// The clipped entrance is used only when the setting reads exactly "1".
    /// </summary>
    private bool ClipEntrance => _store.GetSetting("ui:clipIn") == "1";

    private void ClipShut()
    {
        if (_selfHwnd == IntPtr.Zero) return;
        // Without the clipped entrance the window is left fully open.
        if (!ClipEntrance) { ClipOpen(); return; }
        Interop.ClipWindowWidth(_selfHwnd, 0);
        _lastClipPx = 0;
    }
    private void ClipOpen()
    {
        if (_slideClipOn)
        {
            CompositionTarget.Rendering -= SlideClipTick;
            _slideClipOn = false;
        }
        // -1 means no clip is set, so the native call is made only to remove a clip that exists.
        if (_selfHwnd != IntPtr.Zero && _lastClipPx != -1) Interop.ClipWindowWidth(_selfHwnd, null);
        _lastClipPx = -1;
    }
    private void StartSlideClip()
    {
        // Guards against subscribing the frame handler twice.
        if (_slideClipOn) return;
        _slideClipOn = true;
        CompositionTarget.Rendering += SlideClipTick;
    }

    /// <summary>Each frame, clip the window to the part of the panel that has slid on screen.</summary>
    private void SlideClipTick(object? sender, EventArgs e)
    {
        try
        {
            if (_selfHwnd == IntPtr.Zero || !IsVisible) { ClipOpen(); return; }
            double x = SlideTransform.X;
            // A settled panel that is not being pulled needs no clip, so the clip is removed and
            // the handler detaches itself.
            if (x >= -0.5 && !_pulling) { ClipOpen(); return; }
            double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // The visible width in device pixels, rounded up. With width 800, X = -600 and scale
            // 1.5, that gives 300 px; an X past -width clamps to 0.
            int px = (int)Math.Ceiling(Math.Max(0, ActualWidth + x) * scale);
            // The clip is changed only when its pixel width changes, which avoids a native call on
            // every frame.
            if (px != _lastClipPx)
            {
                Interop.ClipWindowWidth(_selfHwnd, px);
                _lastClipPx = px;
            }
        }
        catch (Exception ex)
        {
            Log.Write("slide clip: " + ex.Message);
            ClipOpen();
        }
    }

    /// <summary>Close everything transient on the panel and slide it away.</summary>
    public void SlideAway(double ms = 300)
    {
        // Does nothing unless the panel is out, so repeated calls are harmless.
        if (!_slidOut) return;
        TuckTabOverPanel("the panel is going away");
        MarkSlideAsked();
        EndSlideMeter("cut short");
        StopTour("the panel hid");
        CloseHelpPlayer(true);
        CloseLearnEditor(true, true);
        EndPicking(false, false);
        CloseGeminiCard(true);
        CloseMixAsk(true);
        HideMoveHint(false);
        // The requested duration is scaled before any timing below uses it.
        ms *= RemZoomDefault;
        // This generation is captured by the completion and frame handlers below; a newer slide
        // makes them stop.
        int gen = ++_slideGen;
        LowerCurtain(true);
        CloseDayCalendar();
        if (_previewPinned)
        {
            Unpin();
            HideHover();
        }
        if (_namingPlaylistId > 0)
        {
            DiscardUnnamedPlaylist();
            CloseSecondChain(true);
        }
        HideChainPointer();
        RetireShowArrow("the panel hid");
        try
        {
            // Logs up to four calling method names, skipping this one; a failure here is ignored.
            var trace = new StackTrace(1, false);
            string callers = string.Join(" ← ", trace.GetFrames().Take(4).Select(f => f.GetMethod()?.Name ?? "?"));
            Log.Write($"SlideAway ← {callers} (fg='{Interop.GetForeground()?.WindowTitle}')");
        }
        catch { }
        // The flags are cleared before the motion starts, so tab logic already sees the panel as
        // going.
        _slidOut = false;
        _paused = false;
        // Falls back to 1200 DIPs when the panel has no measured width yet.
        double ww = ActualWidth > 0 ? ActualWidth : 1200;
        var anim = new DoubleAnimation(SlideTransform.X, -ww, TimeSpan.FromMilliseconds(ms))
        { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        anim.Completed += (_, _) =>
        {
            // The cache is dropped even for a stale generation, before the check below.
            RootGrid.CacheMode = null;
            if (gen != _slideGen) return;
            EndSlideMeter("gone");
            Hide();
            ClipOpen();
            PanelBgBack();
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
            OpenSection(null);
        };
        bool glideAway = GlideWanted;
        // The bitmap cache is used for the plain slide only when SlideOld is set or no slide shot
        // is wanted; a glide never uses it.
        if (!glideAway && (SlideOld || !SlideShotWanted))
        {
            try { RootGrid.CacheMode = new BitmapCache { EnableClearType = false, SnapsToDevicePixels = false, RenderAtScale = 1.0 }; }
            catch { }
        }
        // start on the second rendered frame
        int frames = 0;
        EventHandler? go = null;
        go = (_, _) =>
        {
            // Acts on the second Rendering event, then unsubscribes itself.
            if (++frames < 2) return;
            CompositionTarget.Rendering -= go;
            if (gen != _slideGen)
            {
                RootGrid.CacheMode = null;
                return;
            }
            if (glideAway)
            {
                // A printed copy is tried only when the panel sits at rest (|X| < 0.5); otherwise,
                // or if printing yields nothing, the panel is rendered.
                var g = Math.Abs(SlideTransform.X) < 0.5 ? PrintPanelForGlide(false) : null;
                g ??= RenderPanelForGlide();
                if (g != null)
                {
                    BeginSlideMeter(ms > 600 ? "away (HIDE ME) glide" : "away glide", g.W, ms, g);
                    double x = SlideTransform.X;
                    // The glide starts from the share still on screen. With ww = 1000 and X = -250
                    // that is 0.75 of g.W. The curve -(cos(πt)-1)/2 gives 0, 0.5 and 1 at t = 0,
                    // 0.5 and 1.
                    StartGlide(g, gen, CutEdgeOr(g.W * Math.Clamp((ww + x) / ww, 0, 1)), 0, ms,
                        t => -(Math.Cos(Math.PI * t) - 1) / 2,
                        () => Interop.Cloak(_selfHwnd, true),
                        release =>
                        {
                            EndSlideMeter("gone");
                            SlideTransform.X = -ww;
                            Hide();
                            ClipOpen();
                            PanelBgBack();
                            Interop.Cloak(_selfHwnd, false);
                            BeginAnimation(OpacityProperty, null);
                            Opacity = 1;
                            release();
                            OpenSection(null);
                        });
                    // A successful glide skips the animated slide below; if no glide image is
                    // made, the code falls through to it.
                    return;
                }
            }
            StartSlideClip();
            BeginSlideMeter(ms > 600 ? "away (HIDE ME)" : "away", SlideTransform.X, ms, null);
            bool old = SlideOld;
            // Without SlideOld, the slide gets a set frame rate, a replaced easing and a hold on
            // hit testing for its duration.
            if (!old)
            {
                Timeline.SetDesiredFrameRate(anim, SlideFps);
                anim.EasingFunction = SlideEase(anim.EasingFunction, anim.From ?? SlideTransform.X, -ww);
                HoldHitsForSlide(ms, true);
            }
            SlideTransform.BeginAnimation(TranslateTransform.XProperty, anim);
            var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(Math.Max(DwellSeconds, ms - 20)))
            { EasingFunction = new SineEase { EasingMode = EasingMode.EaseIn } };
            if (!old) Timeline.SetDesiredFrameRate(fade, SlideFps);
            BeginAnimation(OpacityProperty, fade);
        };
        CompositionTarget.Rendering += go;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle exists from here on, so the message hook and hotkey registration can
        // only be set up now.
        _selfHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        System.Windows.Interop.HwndSource.FromHwnd(_selfHwnd)?.AddHook(WndProc);
        LoadHotkeyFromSettings();
        ApplyHotkey();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only the registered hotkey id is handled; other messages pass through unmarked.
        if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
        {
            // A popup appears only when DoCapture returns a shot.
            if (DoCapture(null, ActiveDropChainId(), true, true) is { } shot) new CapturePopup(shot).Show();
            handled = true;
        }
        return IntPtr.Zero;
    }

    private async void Capture_Click(object sender, RoutedEventArgs e)
    {
        await ShowCaptureChoice(false, false);
    }

    /// <summary>Let the user drag a box over a frozen shot of all screens, then
    /// save it to the active chain and copy it to the clipboard.</summary>
    private async Task RegionSnip()
    {
        // The panel is stepped aside and kept out of shots before the screen is grabbed. The 180
        // ms delay gives it time to leave.
        var step = StepAsideForCapture("BOX");
        var outOfShot = PanelOutOfShots("BOX");
        await Task.Delay(180);
        System.Drawing.Bitmap? full = null;
        try
        {
            var screen = Interop.VirtualBounds();
            full = Interop.CaptureBounds(screen);
            // Disposed right after the grab, so the panel is back before the picker dialog; the
            // finally also covers a throw before this point.
            outOfShot.Dispose();
            var picker = new RegionCaptureWindow(full, screen);
            if (picker.ShowDialog() == true)
            {
                var sel = picker.SelectedPixelRect;
                // Selections of 4 px or less in either direction are ignored as stray clicks.
                if (sel.Width > 4 && sel.Height > 4)
                {
                    long chainId = ActiveDropChainId();
                    ForegroundInfo? source = null;
                    // The centre of the selection on the virtual screen. With Left = -1920, X =
                    // 100 and Width = 200, cx is -1720.
                    int cx = screen.Left + sel.X + sel.Width / 2;
                    int cy = screen.Top + sel.Y + sel.Height / 2;
                    _lastClipScreenPx = Interop.MonitorBoundsAt(cx, cy, false);
                    IntPtr under = Interop.RootWindowFromPoint(cx, cy);
                    // When the centre lands on one of this app's windows, the topmost other app
                    // window there is used instead. A source is recorded only for another process.
                    if (under != IntPtr.Zero && Interop.GetWindowPid(under) == _ourPid)
                        under = Interop.TopOtherAppWindowAt(cx, cy);
                    if (under != IntPtr.Zero && Interop.GetWindowPid(under) != _ourPid)
                        source = Interop.Describe(under);
                    var block = _capture.CaptureRegion(full, sel, chainId, source);
                    if (block != null)
                    {
                        // The clipboard copy, sound, reload and background indexing happen only
                        // when the capture produced a block.
                        CopyShotToClipboard(full, sel);
                        CaptureSound.Play();
                        Reload(false);
                        Status.Text = $"✓ Clipped to \"{_store.GetChain(chainId)?.Title ?? "chain"}\"  ·  {_store.BlockCount():N0} blocks";
                        IndexOcrInBackground(block);
                        ResolveTargetInBackground(block);
                    }
                }
            }
        }
        catch (Exception ex) { Log.Write("RegionSnip threw: " + ex.Message); }
        finally
        {
            outOfShot.Dispose();
            full?.Dispose();
            // Runs on every path, so the step aside is always undone and the full bitmap released.
            AfterCaptureStep(step, "BOX");
        }
    }

    private static void CopyShotToClipboard(System.Drawing.Bitmap full, System.Drawing.Rectangle region)
    {
        try
        {
            // Clamps the region to the bitmap, so a selection reaching past the edge is cropped
            // rather than failing.
            region.Intersect(new System.Drawing.Rectangle(0, 0, full.Width, full.Height));
            if (region.Width < 1 || region.Height < 1) return;
            using var crop = full.Clone(region, full.PixelFormat);
            using var png = new MemoryStream();
            crop.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            png.Position = 0;
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole image at EndInit, so the reused stream can be rewound
            // below; Freeze makes the image immutable.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = png;
            img.EndInit();
            img.Freeze();
            var data = new System.Windows.DataObject();
            data.SetImage(img);
            png.Position = 0;
            // Also offers the raw PNG bytes as their own format, from a separate copy of the
            // stream.
            data.SetData("PNG", new MemoryStream(png.ToArray()), true);
            // With copy set to true, the data stays on the clipboard after the app exits.
            System.Windows.Clipboard.SetDataObject(data, true);
            bool readBack = false;
            // The read-back check only feeds the log line; failures are ignored.
            try { readBack = System.Windows.Clipboard.ContainsImage(); } catch { }
            Log.Write($"[clipboard] copied {region.Width}x{region.Height} — read-back ContainsImage={readBack}");
        }
        catch (Exception ex) { Log.Write("clipboard copy: " + ex.Message); }
    }
}
