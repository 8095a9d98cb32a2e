/*
 * Adds passing effects, diagnostics, update timing and in-strip video playback to the main window.
 * Ripple and Sparks put short-lived shapes on FxLayer, and each shape removes itself when its fade
 * completes. FindStageTile and SnapshotBrush find a tile under SecondHost and capture how it
 * looks, and ApproxLength measures a cubic curve. The stall probe and the slow-operation hooks
 * write to Log, and DescribeOp uses reflection to name what a dispatcher operation ran. The update
 * heartbeat applies a staged update only when UpdateBusyReason returns null, and PlayInBlockVlc
 * stops other playback before it puts a VLC tile at the front of ViewedStrip.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Recall;

public partial class MainWindow : Window
{
    private void Ripple(Point at, Color color, double tileW)
    {
        // A circle unfolding from the tile — twice, the second a beat later.
        for (int k = 0; k < 2; k++)
        {
            // The diameter is never below 40 px, so a 200-px tile gives 180. Because
            // RenderTransformOrigin is the centre and the translate moves by half the diameter,
            // the ring is centred on the point passed to SetLeft/SetTop.
            double start = Math.Max(40, tileW * 0.9);
            var ring = new Ellipse
            {
                Width = start, Height = start,
                Stroke = new SolidColorBrush(color), StrokeThickness = 3,
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0.5, 0.5), Opacity = 0.9,
                RenderTransform = new TransformGroup { Children =
                    { new ScaleTransform(0.4, 0.4), new TranslateTransform(-start / 2, -start / 2) } }
            };
            Canvas.SetLeft(ring, at.X); Canvas.SetTop(ring, at.Y);
            FxLayer.Children.Add(ring);

            var gap = TimeSpan.FromMilliseconds(k * 180);
            var grow = TimeSpan.FromMilliseconds(680);
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            // Index 0 is the ScaleTransform because it was added to the group first, so changing
            // the group's order breaks this cast.
            var scale = (ScaleTransform)((TransformGroup)ring.RenderTransform).Children[0];
            // The scale goes from 0.4 to 2.3 over 680 ms, so a 180-px ring grows from 72 to 414 px
            // across.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.4, 2.3, grow) { BeginTime = gap, EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(0.4, 2.3, grow) { BeginTime = gap, EasingFunction = ease });
            var fade = new DoubleAnimation(0.9, 0, grow) { BeginTime = gap };
            // Removal is tied to the fade, so each ring leaves FxLayer once it is fully
            // transparent.
            fade.Completed += (_, _) => FxLayer.Children.Remove(ring);
            ring.BeginAnimation(OpacityProperty, fade);
        }
    }

    private void Sparks(Point at, Color color)
    {
        // A burst of sparks: tiny bright pips flying outward in all
        // directions and sinking a little.
        var rnd = new Random();
        for (int i = 0; i < 10; i++)
        {
            // Ten evenly spaced angles, each nudged by up to 0.4 rad, so the burst is not a
            // perfect star.
            double ang = i / 10.0 * Math.PI * 2 + rnd.NextDouble() * 0.4;
            double reach = 34 + rnd.NextDouble() * 30;
            double sz = 3 + rnd.NextDouble() * 3;
            var dot = new Ellipse
            {
                Width = sz, Height = sz, IsHitTestVisible = false,
                Fill = new SolidColorBrush(i % 3 == 0 ? Color.FromRgb(0xFF, 0xD9, 0x8C) : color),
                Effect = new DropShadowEffect { Color = color, BlurRadius = 6,
                                                ShadowDepth = 0, Opacity = 0.9 }
            };
            Canvas.SetLeft(dot, at.X - sz / 2); Canvas.SetTop(dot, at.Y - sz / 2);
            FxLayer.Children.Add(dot);
            // rnd.Next(200) returns 0 to 199, so each pip lives between 520 and 719 ms.
            TimeSpan life = TimeSpan.FromMilliseconds(520 + rnd.Next(200));
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            dot.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(
                at.X - sz / 2, at.X - sz / 2 + Math.Cos(ang) * reach, life) { EasingFunction = ease });
            dot.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(
                at.Y - sz / 2, at.Y - sz / 2 + Math.Sin(ang) * reach + 10, life) { EasingFunction = ease });
            var fade = new DoubleAnimation(1, 0, life)
            { BeginTime = TimeSpan.FromMilliseconds(120) };
            fade.Completed += (_, _) => FxLayer.Children.Remove(dot);
            dot.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    /// <summary>
    /// Depth-first search of SecondHost's visual tree for the first Border whose Tag is a BlockVM
    /// with a matching Source.Id. It returns null when there is none, and it does not look inside a
    /// match.
    /// </summary>
    private FrameworkElement? FindStageTile(long blockId)
    {
        FrameworkElement? hit = null;
        void Walk(DependencyObject d)
        {
            if (hit != null) return;
            if (d is FrameworkElement fe && fe.Tag is BlockVM b && b.Source.Id == blockId
                && fe is Border)
            { hit = fe; return; }
            int n = VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < n && hit == null; i++)
                Walk(VisualTreeHelper.GetChild(d, i));
        }
        Walk(SecondHost);
        return hit;
    }

    private static Brush SnapshotBrush(FrameworkElement tile)
    {
        // A still of the tile, template, thumbnail and all; falls back to a
        // live visual brush when rendering the still fails.
        try
        {
            // Rounds up to whole pixels, with a floor of 1, so a tile that has not been laid out
            // (ActualWidth 0) still gives a valid bitmap.
            int w = Math.Max(1, (int)Math.Ceiling(tile.ActualWidth));
            int h = Math.Max(1, (int)Math.Ceiling(tile.ActualHeight));
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(tile);
            // The bitmap and brush are frozen, so they never change. The fallback VisualBrush is
            // not frozen and keeps following the live tile.
            rtb.Freeze();
            var ib = new ImageBrush(rtb) { Stretch = Stretch.UniformToFill };
            ib.Freeze();
            return ib;
        }
        catch
        {
            var vb = new VisualBrush(tile) { Stretch = Stretch.UniformToFill };
            return vb;
        }
    }

    private static double ApproxLength(Point p0, Point p1, Point p2, Point p3)
    {
        // Sums the chord lengths of a 40-segment polyline, sampled at t = 0, 1/40, … 1, using the
        // cubic Bézier formula. The result is never below 1, so a curve whose four points are all
        // equal returns 1, not 0.
        double len = 0;
        Point prev = p0;
        for (int i = 1; i <= 40; i++)
        {
            double t = i / 40.0, u = 1 - t;
            var p = new Point(
                u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X,
                u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y);
            len += (p - prev).Length; prev = p;
        }
        return Math.Max(1, len);
    }

    // ── the UI-thread busy probe ──────────────────────────────────────────
    private void StartUiStallProbe()
    {
        // Calling this again does nothing once the probe exists.
        if (_uiProbe != null) return;
        _uiProbeSw = Stopwatch.StartNew();
        _uiProbeLast = 0;
        // Send is the highest dispatcher priority. The tick therefore runs as soon as the thread
        // is free rather than waiting behind queued work, so a late tick measures how long the
        // thread was held.
        _uiProbe = new DispatcherTimer(DispatcherPriority.Send);
        _uiProbe.Interval = TimeSpan.FromMilliseconds(100);
        _uiProbe.Tick += (_, _) =>
        {
            long now = _uiProbeSw!.ElapsedMilliseconds;
            long gap = now - _uiProbeLast;
            // _uiProbeLast is 0 only before the first tick, which is skipped. The logged time
            // subtracts the 100 ms interval: a 600 ms gap logs 500 ms.
            if (_uiProbeLast > 0 && gap > 350)
            {
                Log.Write($"[ui] thread busy for {gap - 100}ms (probe tick late)");
                if (gap > 2100)
                    // 2.1s+: also log what was on screen at the stall.
                    try
                    {
                        Log.Write("[ui] scene at the stall — " + SceneSummary());
                    }
                    catch { /* diagnostics never take the app */ }
            }
            _uiProbeLast = now;
        };
        _uiProbe.Start();
    }

    // What was on screen, in a few numbers and words.
    private string SceneSummary()
    {
        // Only the first active chain is described. Each FilteredBlocks.Count() enumerates the
        // sequence again.
        var active = _chains.FirstOrDefault(c => c.IsActive);
        string first = active != null
            ? $"1st \"{active.Name}\" {active.FilteredBlocks.Count()} tiles"
            : "1st —";
        string second = SecondHost.Content is ChainVM b2
            ? $"2nd \"{b2.Name}\" {b2.Blocks.Count} tiles" : "2nd —";
        int lanes = _chains.Count;
        int laneTiles = _chains.Sum(c => c.FilteredBlocks.Count());
        return $"{first} · {second} · lanes {lanes} ({laneTiles} tiles) · "
            + $"history {ViewedStrip.Children.Count} cards · "
            + $"search \"{_transientSearch ?? ""}\" · popup {(HoverOverlay.IsVisible ? "up" : "down")} · "
            + $"slide-cache {(RootGrid.CacheMode != null ? "ON" : "off")} · "
            + $"panel {(_slidOut ? "out" : "away")}";
    }

    // Dispatcher operations that held the UI thread for 250ms or more.
    private void StartSlowOpLog()
    {
        var hooks = Dispatcher.Hooks;
        // Time by DispatcherOperation identity.
        hooks.OperationStarted += (_, e) =>
            _opStarts[e.Operation] = Stopwatch.GetTimestamp();
        hooks.OperationAborted += (_, e) => _opStarts.Remove(e.Operation);
        hooks.OperationCompleted += (_, e) =>
        {
            // Operations with no recorded start are ignored, such as those already running when
            // the hooks were attached.
            if (!_opStarts.Remove(e.Operation, out long t0)) return;
            // The tick difference divided by Frequency gives seconds; ×1000 gives milliseconds.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0
                        / Stopwatch.Frequency;
            if (ms < 250) return;
            Log.Write($"[slow] {ms:0}ms at {e.Operation.Priority} — "
                      + DescribeOp(e.Operation));
        };
    }

    // Names what a dispatcher operation runs: its delegate, the delegate it
    // wraps or carries as argument, an async state machine, or a timer's ticks.
    private static string DescribeOp(DispatcherOperation op)
    {
        // Any exception keeps whatever text was built so far, which is "?" at the least. Each null
        // field handle skips its part through ?.
        string what = "?";
        try
        {
            var method = OpMethodField?.GetValue(op) as Delegate;
            if (method != null)
            {
                string name = DelegateName(method);
                // When the delegate's Target is itself a delegate, the wrapped one is named after
                // an arrow.
                what = name + (method.Target is Delegate inner ? " → " + DelegateName(inner) : "");
            }
            object? args = OpArgsField?.GetValue(op);
            if (args is Delegate argDel)
                what += " ⇒ " + DelegateName(argDel);
            else if (args is object[] arr && arr.OfType<Delegate>().FirstOrDefault() is Delegate firstDel)
                what += " ⇒ " + DelegateName(firstDel);
            // OpMethodField is read a second time here so the state-machine lookup gets the raw
            // delegate, which may be null.
            string? machine = StateMachineName(OpMethodField?.GetValue(op) as Delegate, args);
            if (machine != null)
                what += " ⇒ async " + machine;
            // For a timer, the whole description is replaced by the list of its Tick handlers as
            // Type.Method.
            if (args is DispatcherTimer timer && TimerTickField?.GetValue(timer) is Delegate tick)
                what = "timer → " + string.Join(", ", tick.GetInvocationList()
                    .Select(h => h.Method.DeclaringType?.Name + "." + h.Method.Name));
        }
        catch { /* diagnostics never take the app */ }
        return what;
    }

    private static string DelegateName(Delegate d)
    {
        Type? type = d.Method.DeclaringType;
        // Nested types are shown as Outer+Inner, then .Method.
        return (type == null ? "?"
                : type.DeclaringType != null ? type.DeclaringType.Name + "+" + type.Name
                : type.Name) + "." + d.Method.Name;
    }

    private static string? StateMachineName(Delegate? d2, object? args)
    {
        const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // Checks the delegate's target and then the argument. On each, it looks for an instance
        // field named StateMachine, first on the object itself and then, for a delegate, on its
        // Target. It returns the type name of the first one found.
        foreach (object? o in new object?[] { d2?.Target, args })
        {
            if (o == null) continue;
            object? machine = o.GetType().GetField("StateMachine", any)?.GetValue(o);
            if (machine != null) return machine.GetType().Name;
            if (o is Delegate del)
            {
                object? inner = del.Target?.GetType().GetField("StateMachine", any)?.GetValue(del.Target);
                if (inner != null) return inner.GetType().Name;
            }
        }
        return null;
    }

    // ── updates: a five-minute beat applies a staged copy once nothing is busy
    private void StartUpdateHeartbeat()
    {
        // Dev builds get no heartbeat, and a second call does nothing.
        if (UpdateService.IsDevBuild || _updBeat != null) return;
        _updBeat = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _updBeat.Tick += (_, _) => UpdateHeartbeat();
        _updBeat.Start();
    }

    private void UpdateHeartbeat()
    {
        try
        {
            string? staged = UpdateService.StagedVersion;
            // A staged update takes priority over asking for a new one: while one is staged, no
            // check runs.
            if (staged != null)
            {
                string? busy = UpdateBusyReason();
                if (busy == null)
                {
                    UpdateService.ApplyStagedNow($"idle {Interop.IdleSeconds() / 60.0:0} min, nothing running");
                    return;
                }
                // A reason is logged only when it changes, so repeated beats with the same blocker
                // stay quiet.
                if (busy != _updWaitWhy)
                {
                    _updWaitWhy = busy;
                    Log.Write("[update] " + staged + " staged — waiting: " + busy);
                }
                return;
            }
            // Checks are throttled to one per UpdAskEvery. The returned task is not awaited.
            if (DateTime.UtcNow - _updLastAsk < UpdAskEvery) return;
            _updLastAsk = DateTime.UtcNow;
            UpdateService.CheckAndDownloadAsync(_store);
        }
        catch (Exception ex)
        {
            Log.Write("[update] heartbeat: " + ex.Message);
        }
    }

    // Why an update must wait right now (null = nothing holds it off).
    private string? UpdateBusyReason()
    {
        // The checks run in order and the first match wins, so the order decides which reason is
        // logged.
        if (Interop.IdleSeconds() < UpdIdleSeconds) return "someone is at the PC";
        if (_slidOut) return "the panel is open";
        if (_screenRec != null) return "a screen recording is running";
        if (_llCapturing) return "a capture is in progress";
        if (_musicPlayGlyph?.Text == "⏸") return "music is playing";
        if (_rollPlId != 0) return "a chain is rolling";
        if (_playingVm != null) return "a video is playing";
        if (_siteWatch) return "the site watcher is armed";
        return null;
    }

    // ── In-app VLC — the video plays in a tile at the front of the strip ─
    private bool PlayInBlockVlc(BlockVM vm)
    {
        string path = vm.Source.Target;
        // Returns false without touching any state when the engine is missing or the file is
        // absent.
        if (!VlcEngine.Available || string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
        // Everything else that plays is stopped before the new playback is built.
        _constellation?.DismissFast();
        StopInlineVideo(true);
        StopVlcVideo(true);
        StopMusic(true);
        double resume = ParsePos(_store.GetMeta(vm.Source.Id));
        VlcPlayback play;
        try
        {
            // The engine is given a height of 1.6 times the tile height. If construction throws,
            // the method returns false with the other playback already stopped.
            play = new VlcPlayback(path, TimeSpan.FromSeconds(resume), (int)(ViewedTileHeight() * 1.6));
        }
        catch (Exception ex)
        {
            Log.Write("PlayInBlockVlc: " + ex.Message);
            return false;
        }
        // The VLC state is set only after the playback object was created.
        _vlcPlay = play;
        _vlcVm = vm;
        _vlcZoom = 1;
        double h = ViewedTileHeight();
        BuildVlcBar();
        var stage = new Grid { Height = h, ClipToBounds = false, Background = Brushes.Black };
        stage.Children.Add(play.Visual);
        stage.Children.Add(_vlcBar);
        // The width is 16:9 of the tile height. Tag holds the Block, which the removal loop below
        // compares against.
        _vlcTile = new Border
        {
            Child = stage, Tag = vm.Source, Width = h * 16 / 9,
            Margin = new Thickness(0, 0, LaneArrowGap, 0),
            CornerRadius = new CornerRadius(12), Background = Brushes.Black,
            BorderBrush = Ui.Brush("#E1662B"), BorderThickness = new Thickness(2),
            Padding = new Thickness(2),
            ToolTip = "▶ " + vm.Source.Title + " — wheel to zoom · VLC engine",
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1)
        };
        _vlcTile.MouseEnter += (_, _) => { if (_vlcBar != null) _vlcBar.Visibility = Visibility.Visible; };
        _vlcTile.MouseLeave += (_, _) => { if (_vlcBar != null) _vlcBar.Visibility = Visibility.Collapsed; };
        _vlcTile.PreviewMouseWheel += (_, e) =>
        {
            e.Handled = true;
            // Each wheel notch multiplies the zoom by 1.15 or divides it by 1.15, clamped to 1–4;
            // three notches up from 1 gives about 1.52. While zoomed, the ZIndex is raised to 60
            // so the tile draws over its neighbours.
            _vlcZoom = Math.Clamp(_vlcZoom * (e.Delta > 0 ? 1.15 : 1 / 1.15), 1, 4);
            _vlcTile!.RenderTransform = new ScaleTransform(_vlcZoom, _vlcZoom);
            Panel.SetZIndex(_vlcTile, _vlcZoom > 1.001 ? 60 : 0);
        };
        play.Visual.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleVlc(); };
        play.Ended += () =>
        {
            SavePos(vm.Source.Id, TimeSpan.Zero, true);
            StopVlcVideo(false);
            Status.Text = "✓ Finished.";
        };
        play.Failed += () =>
        {
            Log.Write($"VLC lane failed for block {vm.Source.Id}");
            StopVlcVideo(false);
            if (PlayVideo(vm.Source.Target))
                Status.Text = "▶ Even the engine balked — \"" + vm.Source.Title + "\" opened in the VLC app.";
        };
        // Removes any existing card for the same block so it appears only once. ToList lets the
        // removal run while the strip is being enumerated.
        foreach (var old in ViewedStrip.Children.OfType<FrameworkElement>()
                     .Where(f => f.Tag is Block b && b.Id == vm.Source.Id).ToList())
            ViewedStrip.Children.Remove(old);
        ViewedStrip.Children.Insert(0, _vlcTile);
        ViewedScroll.ScrollToHorizontalOffset(0);
        UpdateViewedArrows();
        play.Play();
        if (_vlcGlyph != null) _vlcGlyph.Text = "⏸";
        _vlcTick ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Unhooking before hooking keeps exactly one VlcTick handler when the timer is reused.
        _vlcTick.Tick -= VlcTick;
        _vlcTick.Tick += VlcTick;
        _vlcTick.Start();
        // A failure to log the view is ignored and does not stop playback.
        try { _store.LogViewed(vm.Source.Id); } catch { }
        Status.Text = resume > 0
            ? $"▶ Resuming \"{vm.Source.Title}\" at {Clock(TimeSpan.FromSeconds(resume))} — VLC engine, right here in the strip."
            : "▶ Playing \"" + vm.Source.Title + "\" in the Working History — VLC engine, wheel zooms.";
        return true;
    }
}
