/*
 * Runs the tour editor's picking mode. While picking is on, window-wide preview handlers take the
 * mouse and keys. Holding Ctrl arms a pick: each mouse move walks up from the element under the
 * cursor to a candidate (a named control, a block card, a chain row or a captioned clickable), and
 * a ring and name chip are animated over it. A floating bar (a draggable version or a fixed
 * classic one) shows the draft, the armed state and a count, and its Done pill ends picking. The
 * handlers share state through fields such as _picking, _pickIsArmed, _pickHot, _pickFan,
 * _pickDockAt and the lazily refreshed _pickMap, and WirePicking must have run for any of it to
 * react.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Brushes = System.Windows.Media.Brushes;
using Panel = System.Windows.Controls.Panel;
using Orientation = System.Windows.Controls.Orientation;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Cursors = System.Windows.Input.Cursors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Size = System.Windows.Size;
using Point = System.Windows.Point;


namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// Attaches the picking handlers to the window once, guarded by _pickWired, so repeated calls
    /// don't stack duplicate handlers. Every handler checks _picking itself, so they stay attached
    /// but do nothing outside picking mode.
    /// </summary>
    private void WirePicking()
    {
        if (_pickWired) return;
        _pickWired = true;
        // Tunnel over EVERYTHING so the toolbar's buttons, the tour's own rows and ZalveMex's
        // controls don't get the click when we're in picking mode.
        PreviewMouseMove += PickMove;
        PreviewMouseLeftButtonDown += PickDown;
        PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (!_picking) return;

            // Releases that land inside the bar or the open fan are left unhandled, so their own
            // buttons, such as the Done pill, still receive the click.
            if ((_pickBar is { } ob && IsWithin(e.OriginalSource as DependencyObject, ob)) ||
                (_pickFan is { } ofa && IsWithin(e.OriginalSource as DependencyObject, ofa)))
                return;             // chrome click (e.g. Done) — its own handler runs
            // When _pickPressTaken is set, the matching release is marked handled and the flag is
            // cleared. That release then never reaches the control beneath, and the next press
            // starts fresh.
            if (_pickPressTaken)
            {
                _pickPressTaken = false;
                e.Handled = true;
            }
            return;
        };
        PreviewKeyDown += (_, e) =>
        {
            // SetPickArmed ignores repeats when the state hasn't changed, but
            // HookFavPopupForPicking runs on every Ctrl key-down event, including keyboard
            // auto-repeats.
            if (_picking && (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl))
            {
                SetPickArmed(true);
                HookFavPopupForPicking();
            }
        };
        KeyDown += (_, e) =>
        {
            // Esc is checked on the bubbling KeyDown and only when nothing has handled it yet. An
            // open popup or control that consumes Esc therefore closes first, and only an
            // unclaimed Esc ends picking and reopens the script.
            if (_picking && e.Key == Key.Escape && !e.Handled) { EndPicking(reopen: true); e.Handled = true; }
        };
        PreviewKeyUp += (_, e) => { if (_picking && (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)) SetPickArmed(false); };
        // Once the window loses activation, the Ctrl key-up goes elsewhere, so the pick is
        // disarmed here to stop the bar from staying armed.
        Deactivated += (_, _) => { if (_picking) SetPickArmed(false); };
    }
    private void BuildPickBar()
    {
        // Builds the draggable bar: a drag handle, a pulsing dot, a title naming the draft, the
        // _pickArmed status line, the _pickBarLast hint, a count badge and the Done pill, docked
        // at top center of RootGrid.
        var handle = new TextBlock { Text = "⠿", FontSize = 20, Foreground = Ui.Brush("#8C9BC0"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -2, LaneArrowGap, 0), Cursor = Cursors.SizeAll, ToolTip = "Drag to move this out of the way" };
        _pickDot = new Ellipse { Width = LaneArrowGap, Height = LaneArrowGap, Fill = PickGold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, LaneArrowGap, 0) };
        _pickDot.BeginAnimation(OpacityProperty, new DoubleAnimation(1.0, ScoutFloor, TimeSpan.FromMilliseconds(900)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        // Quotes the draft name from Item1, cut to 26 characters. An empty or absent draft falls
        // back to a generic label, and the whole title is upper-cased on the next lines.
        string named = _learnDraft is { Item1.Length: > 0 } ad ? "“" + Trunc(ad.Item1, 26) + "”" : "YOUR TOUR";
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = "✏  WRITING " + named.ToUpperInvariant() + "  ·  ZALVEMEX IS YOURS", FontSize = 10.5, FontWeight = FontWeights.Black, Foreground = PickGold });
        _pickArmed = new TextBlock { Text = PickIdleWords, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 2, 0, 0) };
        stack.Children.Add(_pickArmed);
        _pickBarLast = new TextBlock { FontSize = 12, Foreground = Ui.Brush("#9FB3CC"), Margin = new Thickness(0, 2, 0, 0), Text = "Esc with nothing open, or ✓ Back to script, returns to your script.", TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 460 };
        stack.Children.Add(_pickBarLast);
        _pickBarCount = new TextBlock { Text = "0 added", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#1B2235") };
        var badge = new Border { CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 3, 10, 4), Background = PickGold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(HandoffMargin, 0, 8, 0), Child = _pickBarCount };
        var done = LearnPill("✓  Back to script", "#FFFFFF", "#1B2235", "Back to your script with the steps you picked");
        done.VerticalAlignment = VerticalAlignment.Center;
        done.MouseLeftButtonUp += (_, e) => { e.Handled = true; EndPicking(reopen: true); };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(handle);
        row.Children.Add(_pickDot);
        row.Children.Add(stack);
        row.Children.Add(badge);
        row.Children.Add(done);
        // The transform starts at the saved _pickDockAt offset, so a rebuilt bar reappears
        // wherever it was last dragged.
        var move = new TranslateTransform(_pickDockAt.X, _pickDockAt.Y);
        _pickBar = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0), CornerRadius = new CornerRadius(20),
            Padding = new Thickness(HandoffMargin, 7, 8, 8),
            Background = new LinearGradientBrush(Color.FromArgb(0xF4, 0x1B, 0x23, 0x3A), Color.FromArgb(0xF4, 0x2A, 0x18, 0x50), 0),
            BorderBrush = Ui.Brush("#B3F7C548"), BorderThickness = new Thickness(1.6),
            Child = row, RenderTransform = move,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 20, ShadowDepth = 4, Opacity = 0.5 },
        };

        // The bar drags out of the way; a press on Done runs its own handler.
        System.Windows.Point? from = default; System.Windows.Vector at0 = default;
        // A press on the Done pill returns unhandled so its own MouseLeftButtonUp still fires. Any
        // other press records the start point and starting offset, then captures the mouse so the
        // drag keeps tracking outside the bar.
        _pickBar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject dd && IsWithin(dd, done)) return;

            from = e.GetPosition(RootGrid); at0 = _pickDockAt;
            _pickBar!.CaptureMouse();

            e.Handled = true;
        };
        _pickBar.MouseMove += (_, e) =>
        {
            // Moves the bar only while a drag is in progress (from is set) and the left button is
            // still held.
            if (from is not { } f || e.LeftButton != MouseButtonState.Pressed) return;

            var d = e.GetPosition(RootGrid) - f;
            // The bar is centered horizontally, so X may shift by plus or minus half the spare
            // width. For example, a 1200-wide grid and a 600-wide bar give a range of -300..300. Y
            // runs from 0 down to the grid height minus the bar height minus 12. Math.Max(0, …)
            // keeps each range valid when the bar is larger than the grid, since Math.Clamp throws
            // when min exceeds max.
            double maxX = Math.Max(0, (RootGrid.ActualWidth - _pickBar!.ActualWidth) / 2);
            _pickDockAt = new System.Windows.Vector(
                Math.Clamp(at0.X + d.X, -maxX, maxX),
                Math.Clamp(at0.Y + d.Y, 0, Math.Max(0, RootGrid.ActualHeight - _pickBar.ActualHeight - 12)));
            move.X = _pickDockAt.X;
            move.Y = _pickDockAt.Y;
        };
        _pickBar.MouseLeftButtonUp += (_, e) =>
        {
            // Only a release that ends a drag clears from, releases the capture and is handled;
            // other releases pass through.
            if (from is not { }) return;

            from = default;
            _pickBar!.ReleaseMouseCapture();
            e.Handled = true;
        };

        // A ZIndex of 4999 raises the bar above RootGrid siblings with a lower ZIndex.
        Panel.SetZIndex(_pickBar, 4999);
        RootGrid.Children.Add(_pickBar);
        // A re-dock can land with ActualWidth still 0 — refit from the settled size.
        var dock = _pickBar;
        // Deferred to Loaded priority so layout has sized the bar; the saved offset is then
        // re-clamped against the real size. It is skipped if _pickBar has since been replaced or
        // cleared, or if the width is still 0.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ReferenceEquals(_pickBar, dock) || dock!.ActualWidth <= 0) return;
            double maxX = Math.Max(0, (RootGrid.ActualWidth - dock.ActualWidth) / 2);
            _pickDockAt = new System.Windows.Vector(
                Math.Clamp(_pickDockAt.X, -maxX, maxX),
                Math.Clamp(_pickDockAt.Y, 0, Math.Max(0, RootGrid.ActualHeight - dock.ActualHeight - 12)));
            move.X = _pickDockAt.X;
            move.Y = _pickDockAt.Y;
        }), DispatcherPriority.Loaded);
        _pickBar.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
    }
    /// <summary>Raised/lowered on the REALIZED key state: the bar's sentence and glow always
    /// describe what the next click will really do.</summary>
    private void SetPickArmed(bool armed)
    {
        // Does nothing outside picking or when the state is unchanged, so frequent calls from
        // PickMove and key repeats cost nothing.
        if (!_picking || armed == _pickIsArmed) return;
        _pickIsArmed = armed;
        if (_pickArmed != null)
        {
            _pickArmed.Text = armed ? PickArmedWords : PickIdleWords;
            _pickArmed.Foreground = armed ? PickGold : Brushes.White;
        }
        if (_pickBar != null) _pickBar.BorderBrush = armed ? PickGold : Ui.Brush("#B3F7C548");
        if (armed)
        {
            HideHover();                // the shared cue-band gives way to the pick ring
            if (_pickFan == null
                && Mouse.DirectlyOver is DependencyObject under)
            {
                // Light whatever the parked mouse already rests on.
                var h = PickCandidate(under);
                // Setting _pickHot to the lit element lets PickMove's same-element check skip
                // re-lighting it on the next move.
                _pickHot = h?.El;
                LightPick(h);
            }
        }
        else if (_pickFan == null)
        {
            // Disarming clears the hot element and fades the ring and chip, but only when no fan
            // is open; an open fan keeps its own highlight.
            _pickHot = null;
            LightPick(null);
        }
    }

    /// <summary>The original tour editing bar, for Classic direction. Wide capsule, warm
    /// gradient, your draft named in caps, how many steps added, the last one, Esc to finish.</summary>
    private void BuildPickBarClassic()
    {
        // The classic bar gets no drag handlers and no RenderTransform, so it stays at top center.
        // It doesn't create a new _pickDot or _pickArmed line, so SetPickArmed affects it through
        // the border colour.
        var dot = new Ellipse { Width = LaneArrowGap, Height = LaneArrowGap, Fill = PickGold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, LaneArrowGap, 0) };
        dot.BeginAnimation(OpacityProperty, new DoubleAnimation(1.0, ScoutFloor, TimeSpan.FromMilliseconds(700)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });

        string named = _learnDraft is { Item1.Length: > 0 } d ? "“" + Trunc(d.Item1, 28) + "”" : "your tour";
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = "🎯  PICKING FOR " + named.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.Black, Foreground = PickGold });
        stack.Children.Add(new TextBlock { Text = "Hover anything in ZalveMex — click it to add a line.", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 2, 0, 0) });
        _pickBarLast = new TextBlock { FontSize = 12.5, Foreground = Ui.Brush("#7BE0A0"), Margin = new Thickness(0, 3, 0, 0), Text = "Ctrl+click clicks normally · Esc or ✓ Done goes back to your script.", TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 520 };
        stack.Children.Add(_pickBarLast);

        _pickBarCount = new TextBlock { Text = "0 added", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#1B2235") };
        var badge = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(11, 4, 11, 5), Background = PickGold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0), Child = _pickBarCount };
        var done = LearnPill("✓  Done", "#FFFFFF", "#1B2235", "Back to your script (Esc)");
        done.VerticalAlignment = VerticalAlignment.Center;
        done.MouseLeftButtonUp += (_, e) => { e.Handled = true; EndPicking(reopen: true); };

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(dot);
        row.Children.Add(stack);
        row.Children.Add(badge);
        row.Children.Add(done);
        _pickBar = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0), CornerRadius = new CornerRadius(22),
            Padding = new Thickness(18, 9, 9, LaneArrowGap),
            Background = new LinearGradientBrush(Color.FromArgb(0xF4, 0x1B, 0x23, 0x3A), Color.FromArgb(0xF4, 0x2A, 0x18, 0x50), 0),
            BorderBrush = Ui.Brush("#B3F7C548"), BorderThickness = new Thickness(1.6),
            Child = row,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 20, ShadowDepth = 4, Opacity = 0.5 },
        };
        Panel.SetZIndex(_pickBar, 4999);
        RootGrid.Children.Add(_pickBar);
        _pickBar.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
    }

    /// <summary>The named controls in ZalveMex, so hovering one pops its NAME.
    /// Only TAG-LESS elements (the big nav buttons) — a card's click lands on a deep child, and the
    /// walk finds the card itself.</summary>
    private void RebuildPickMap()
    {
        // Only targets with Tile == -99 and a Key other than "blockmenu" are mapped. A Find that
        // throws or returns null skips that target, and when two targets resolve to the same
        // element the first one is kept.
        _pickMap.Clear();
        foreach (var t in LearnTargets())
        {
            if (t.Tile != -99 || t.Key == "blockmenu") continue;
            FrameworkElement? fe = null;
            try { fe = t.Find(); } catch { }
            if (fe != null && !_pickMap.ContainsKey(fe)) _pickMap[fe] = t;
        }
        // The timestamp lets PickCandidate decide when the map has gone stale.
        _pickMapAt = DateTime.Now;
    }
    /// <summary>Walk up — visual tree where there is one, logical otherwise (the tour's own rows
    /// are card-built TextBlocks with no template children).</summary>
    private static DependencyObject? UpOne(DependencyObject d)
        => d is Visual or System.Windows.Media.Media3D.Visual3D ? (System.Windows.Media.VisualTreeHelper.GetParent(d) ?? System.Windows.LogicalTreeHelper.GetParent(d)) : System.Windows.LogicalTreeHelper.GetParent(d);
    /// <summary>What the click UNDER the cursor would capture, and the chip naming it —
    /// on the way up: control-by-name, block card or chain; else its visible caption.</summary>
    private PickHit? PickCandidate(DependencyObject? src)
    {
        // Rebuilds the map once it is older than 800 ms, so recreated controls are found without a
        // rebuild on every mouse move.
        if ((DateTime.Now - _pickMapAt).TotalMilliseconds > 800) RebuildPickMap();
        // Walks from the source toward the root, and the first element that matches wins. Reaching
        // the pick layer or the bar aborts with null. On each element the checks run in this
        // order: named control, BlockVM card, plain Block inside ViewedStrip, chain row.
        for (var cur = src; cur != null; cur = UpOne(cur))
        {
            if (_pickLayer != null && cur == (DependencyObject)_pickLayer) return null; // our own ring
            if (_pickBar != null && cur == (DependencyObject)_pickBar) return null;     // our own bar
            if (cur is not FrameworkElement fe) continue;
            if (_pickMap.TryGetValue(fe, out var t))
            {
                return new(fe, t, t.Aliases.FirstOrDefault() ?? t.Name, t.Name, "control", false);
            }
            // BlockVM cards count only for real blocks (Id > 0) that are neither YouTube nor chain
            // hits and whose Proc is not LearnProc or TourProc; song is the inverse of
            // TourSafeTile.
            if (fe.Tag is BlockVM bvm && bvm.Source.Id > 0 && !bvm.IsYouTubeHit && !bvm.IsChainHit
                && bvm.Source.Proc != LearnProc && bvm.Source.Proc != TourProc)
                return BlockHit(fe, bvm.Source, song: !TourSafeTile(bvm));
            // A raw Block tag counts only inside ViewedStrip. It is a song when its Proc is
            // PlaylistProc or IsPlayableSong says so.
            if (fe.Tag is Block blk && blk.Id > 0 && ViewedStrip.IsAncestorOf(fe))
                return BlockHit(fe, blk, blk.Proc == PlaylistProc || IsPlayableSong(blk));
            if (fe.Tag is PickRow { Chain.Id: > 0 } pr)
            {
                string cp = ChainDisplayName(pr.Chain.Title);
                // Chain rows have no target in the map, so one is built here with the key "chain:"
                // plus the chain id.
                var chp = new LearnTarget { Key = "chain:" + pr.Chain.Id, Name = "the “" + cp + "” chain" };
                return new(fe, chp, cp, "📂 the “" + Trunc(cp, 30) + "” chain", "chain", false);
            }
        }
        // A visible caption on a small element (a caret button, a chevron).
        if (src != null && ClickableAncestor(src) is { } lab && !IsWithin(lab, HelpCenterPanel)
            && (_pickBar == null || !IsWithin(lab, _pickBar)))
        {
            var text = LabelOf(lab);
            if (text != null)
                return new(lab, LabelTarget(text), "\"" + text.Replace("\"", "'") + "\"",
                    "🔘 “" + Trunc(text, 32) + "”", "label", false);
        }
        return null;
    }
    /// <summary>A BLOCK pick: the concrete line on block #id.</summary>
    private PickHit BlockHit(FrameworkElement fe, Block b, bool song)
    {
        var whole = BlockTargetFor(b);
        // Uses the block's Title, falling back to AppName when the title is blank. The result is
        // cut to 32 characters, and straight and curly double quotes become single quotes, so the
        // curly quotes wrapped around it stay balanced.
        string t = Trunc(string.IsNullOrWhiteSpace(b.Title) ? b.AppName : b.Title, 32)
            .Replace("\"", "'").Replace("“", "'").Replace("”", "'");
        return new(fe, whole, "block #" + b.Id + " “" + t + "”",
            "📌 " + whole.Name + "  ·  block #" + b.Id, "block", song);
    }

    private void PickMove(object sender, MouseEventArgs e)
    {
        // Mouse moves are ignored outside picking and while a fan is open.
        if (!_picking || _pickFan != null) return;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Re-syncs the armed state with the real Ctrl modifier on each move, which catches a Ctrl
        // press or release that happened while the window lacked focus.
        if (ctrl != _pickIsArmed) SetPickArmed(ctrl);
        if (!ctrl) return;
        // Throttles hit-testing to at most once every 35 ms.
        if ((DateTime.Now - _pickMoveAt).TotalMilliseconds < 35) return;
        _pickMoveAt = DateTime.Now;
        var hit = PickCandidate(e.OriginalSource as DependencyObject);
        // The same element as last time, including null twice in a row, leaves the ring alone
        // instead of restarting its animations.
        if (hit?.El == _pickHot) return;
        _pickHot = hit?.El;
        LightPick(hit);
    }

    /// <summary>Glide the ring over the hit and float the chip naming it just above (or below).</summary>
    private void LightPick(PickHit? hit, string? tagOverride = null)
    {
        // Does nothing until the ring, chip and chip text exist.
        if (_pickRing == null || _pickTag == null || _pickTagText == null) return;
        var fade = TimeSpan.FromMilliseconds(120);
        if (hit == null)
        {
            _pickRing.BeginAnimation(OpacityProperty, new DoubleAnimation(0, fade));
            _pickTag.BeginAnimation(OpacityProperty, new DoubleAnimation(0, fade));
            return;
        }
        Rect box;
        try
        {
            // TranslatePoint throws when the element shares no visual ancestor with RootGrid, for
            // example after it was removed; the ring then stays where it is.
            var at = hit.El.TranslatePoint(new Point(0, 0), RootGrid);
            box = new Rect(at, new Size(hit.El.ActualWidth, hit.El.ActualHeight));
        }
        catch { return; }
        // Pads the box by 4 px on each side. For example, a 100×30 element at (50,80) becomes a
        // 108×38 box at (46,76).
        box.Inflate(4, 4);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // If the ring is effectively hidden (opacity under 0.05), it jumps there in 1 ms instead
        // of sliding from a stale position; otherwise it glides over 140 ms.
        var glide = TimeSpan.FromMilliseconds(_pickRing.Opacity < 0.05 ? 1 : 140);
        _pickRing.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(box.X, glide) { EasingFunction = ease });
        _pickRing.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(box.Y, glide) { EasingFunction = ease });
        // Width and height are floored at 8 px so the ring stays visible around tiny or zero-sized
        // elements.
        _pickRing.BeginAnimation(WidthProperty, new DoubleAnimation(Math.Max(8, box.Width), glide) { EasingFunction = ease });
        _pickRing.BeginAnimation(HeightProperty, new DoubleAnimation(Math.Max(8, box.Height), glide) { EasingFunction = ease });
        _pickRing.BeginAnimation(OpacityProperty, new DoubleAnimation(1, fade));

        // A tagOverride replaces the whole chip text, including the "click to add" suffix.
        _pickTagText.Text = tagOverride ?? hit.Label + "   ·   click to add";
        // Measures the chip with unlimited space to get its natural size for the new text before
        // placing it.
        _pickTag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double tagW = _pickTag.DesiredSize.Width, tagH = _pickTag.DesiredSize.Height;
        // Keeps the chip 8 px inside the grid's sides. For example, a 1000-wide grid and a
        // 200-wide chip allow a left edge from 8 to 792.
        double left = Math.Clamp(box.X, 8, Math.Max(8, RootGrid.ActualWidth - tagW - 8));
        // Places the chip above the box when at least 4 px of room is left at the top: box.Y 50
        // with a 24-high chip gives 20. At box.Y 20 the result would be -10, so the chip goes 6 px
        // below the box instead, capped 4 px above the grid's bottom.
        double top = box.Y - tagH - 6 >= 4 ? box.Y - tagH - 6 : Math.Min(box.Bottom + 6, RootGrid.ActualHeight - tagH - 4);
        Canvas.SetLeft(_pickTag, left);
        Canvas.SetTop(_pickTag, top);
        _pickTag.BeginAnimation(OpacityProperty, new DoubleAnimation(1, fade));
    }
}
