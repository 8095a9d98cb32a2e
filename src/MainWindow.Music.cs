/*
 * Builds the classic vinyl-style player face for a playlist block, plus the small glyph buttons it
 * uses. BuildMusicFaceClassic lays out a three-column grid: a record with a ring of radial
 * equalizer bars, an info column (title, five-bar equalizer, now-playing text, transport, seek
 * slider, track list) and a vertical volume slider. Many of these controls are stored in shared
 * fields such as _discSpin, _radialBars, _eqBars, _musicSeek, _musicTime, _musicList, _musicVol
 * and _mvHost, so other playback code can drive them. Clicks are layered: child controls mark
 * their mouse-up Handled, so the root's click-to-toggle handler skips them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Recall;

public partial class MainWindow
{
    // ── Vinyl music player ───────────────────────────────────────────────────

    private Grid BuildMusicFaceClassic(Block pl, double h)
    {
        var root = new Grid { Height = h };
        // Clicking anywhere on the player toggles playback. A press+release counts
        // as a click only if it didn't move (so the seek slider and its children keep
        // their own clicks: they handle and mark Handled first).
        Point downAt = default; bool downSeen = false;
        // The Preview (tunnelling) event reaches the root before any child can handle it, so the
        // press position is always recorded.
        root.PreviewMouseLeftButtonDown += (_, e) => { downAt = e.GetPosition(root); downSeen = true; };
        root.MouseLeftButtonUp += (_, e) =>
        {
            // The downSeen check ignores a release whose press did not start on this face, and the
            // flag is reset so one press yields at most one toggle.
            if (e.Handled || !downSeen) return;
            downSeen = false;
            var up = e.GetPosition(root);
            // Movement is measured as |dx| + |dy|: moving 4 px right and 2 px down sums to 6 and
            // still toggles, while 4 and 3 sums to 7 and does not.
            if (Math.Abs(up.X - downAt.X) + Math.Abs(up.Y - downAt.Y) <= 6) ToggleMusic();
        };
        // The record column is 1.6 times the face height, so h = 100 gives a 160 px column. The
        // star column takes what remains after the fixed 38 px volume column.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(h * 1.6) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Column 3: volume control, sized and tucked inside the dock.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        root.Background = new LinearGradientBrush(Color.FromRgb(0x12, 0x1A, 0x28),
            Color.FromRgb(0x0A, 0x0D, 0x13), 60);

        // ── Record ──
        double disc = h * 0.62;
        // The record is 0.62 of the face height (62 px when h = 100). It rotates about its own
        // centre through the RotateTransform that the spin animation targets.
        var d = new Grid { Width = disc, Height = disc,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(0) };
        d.Children.Add(new Ellipse { Fill = new RadialGradientBrush(Color.FromRgb(0x24, 0x28, 0x33),
            Color.FromRgb(0x08, 0x0A, 0x0E)), Stroke = Ui.Brush("#2B3B54"), StrokeThickness = 1.5 });
        // Groove rings are drawn at 0.82, 0.70, 0.58 and 0.46 of the disc size. The loop stops
        // once r drops to 0.34, which is below 0.42, so four rings are drawn.
        for (double r = 0.82; r > 0.42; r -= 0.12)
            d.Children.Add(new Ellipse { Width = disc * r, Height = disc * r,
                Stroke = Ui.Brush("#1B2230"), StrokeThickness = 1,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // A gradient centre label at 0.34 of the disc, topped by a 6 px spindle hole.
        d.Children.Add(new Ellipse { Width = disc * 0.34, Height = disc * 0.34, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Fill = new LinearGradientBrush(Color.FromRgb(0x2D, 0x6C, 0xDF), Color.FromRgb(0xE1, 0x66, 0x2B), 45) });
        d.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = Ui.Brush("#0B0E14"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // One full turn every 6 seconds, repeated forever. The storyboard is only built here and
        // is not begun.
        _discSpin = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
        var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(6));
        Storyboard.SetTarget(spin, d);
        // The path reaches into the disc's RenderTransform to animate RotateTransform.Angle, so
        // the transform must stay a RotateTransform.
        Storyboard.SetTargetProperty(spin, new PropertyPath("RenderTransform.(RotateTransform.Angle)"));
        _discSpin.Children.Add(spin);
        // ── Radial equalizer: a ring of bars assembled AROUND the record,
        //    extending radially off the disc's edge. ──
        _radialBars.Clear();
        // Worked example with disc = 62: spanR = 84.32 and _eqBaseOffset = 42.16 − 31 − 4 = 7.16.
        // _eqMaxLen = max(10, 4.16) = 10, so the floor of 10 applies to small faces.
        double spanR = disc * 1.36;                       // wider than the disc so bars poke past the rim
        _eqBaseOffset = spanR / 2 - disc / 2 - 4;          // center-to-center drawing offset
        _eqMaxLen = Math.Max(10, _eqBaseOffset - 3);       // longest a bar may grow
        // Hit testing is off, so clicks on the bar ring fall through to the root's toggle handler.
        var dock = new Grid { Width = spanR, Height = spanR,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false };
        const int dockBars = 22;
        // Each bar sits top-centred in its own full-size overlay rotated by i·360/22 (about 16.4°
        // apart), which turns a vertical offset into a radial position. Bars alternate orange and
        // blue and start as 3×3 dots at 0.35 opacity.
        for (int i = 0; i < dockBars; i++)
        {
            var o = new Grid { Width = spanR, Height = spanR, RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(i * 360.0 / dockBars) };
            var b = new Border { Width = 3, Height = 3, CornerRadius = new CornerRadius(1.5),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                // Anchored just outside the disc's edge; grows outward.
                Margin = new Thickness(0, _eqBaseOffset - 3, 0, 0),
                Background = Ui.Brush(i % 2 == 0 ? "#E1662B" : "#2D6CDF"),
                Opacity = 0.35 };
            o.Children.Add(b); _radialBars.Add(b);
            dock.Children.Add(o);
        }
        // The disc is added after the ring, so it draws over the inner ends of the bars.
        var cover = new Grid();
        cover.Children.Add(dock);
        cover.Children.Add(d);
        Grid.SetColumn(cover, 0);
        // A fresh player face starts on the spinning record — drop any video
        // left over from a previous face instance before adding the new host.
        DisposeMusicVideo();
        // The new cover becomes the video host, and the face is marked as showing the record
        // rather than a video.
        _mvHost = cover; _mvActive = false;
        root.Children.Add(cover);

        // ── Info column ──
        var info = new DockPanel { Margin = new Thickness(4, 10, 12, 10), LastChildFill = true };
        Grid.SetColumn(info, 1);

        // Title (top)
        var titleText = new TextBlock { Text = pl.Title, FontSize = 13.5, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush("#E8EDF4"), TextTrimming = TextTrimming.CharacterEllipsis };
        // Title and equalizer dock to the top and the transport to the bottom before the scroll
        // list is added. With LastChildFill, the list takes the remaining height.
        DockPanel.SetDock(titleText, Dock.Top);
        info.Children.Add(titleText);

        // Equalizer under the title, next to the now-playing text
        var eq = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0), Height = 22 };
        // Five bars, bottom-aligned so height changes grow upward, start at ScoutFloor opacity.
        // They are appended to the shared _eqBars list.
        for (int i = 0; i < 5; i++)
        {
            var bar = new Border { Width = 3, Height = 6, CornerRadius = new CornerRadius(1.5),
                Background = Ui.Brush("#E1662B"), Margin = new Thickness(0, 0, 2, 0), VerticalAlignment = VerticalAlignment.Bottom,
                Opacity = ScoutFloor };
            _eqBars.Add(bar); eq.Children.Add(bar);
        }
        _musicNow = new TextBlock { FontSize = 11.5, Foreground = Ui.Brush("#8FB7E8"), Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        eq.Children.Add(_musicNow);
        DockPanel.SetDock(eq, Dock.Top);
        info.Children.Add(eq);

        // Transport + now-playing counter (bottom of the info column)
        var ctrls = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        ctrls.Children.Add(Glyph("⏮", "Previous track", (_, _) => PrevTrack()));
        var playG = Glyph("▶", "Play / pause", (_, _) => ToggleMusic());
        // This cast relies on Glyph returning a Border whose Child is the TextBlock, which keeps
        // the play glyph reachable for later updates.
        _musicPlayGlyph = (TextBlock)((Border)playG).Child;
        ctrls.Children.Add(playG);
        ctrls.Children.Add(Glyph("⏭", "Next track", (_, _) => NextTrack(false)));
        // The thumb's Value is read as seconds when a drag completes.
        _musicSeek = new Slider { Width = 120, Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        // Tapping the slider must not play/pause the music.
        _musicSeek.MouseLeftButtonUp += (_, e) => e.Handled = true;
        // _musicSeekDrag is true only while the thumb is being dragged.
        _musicSeek.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent, new System.Windows.Controls.Primitives.DragStartedEventHandler((_, _) => _musicSeekDrag = true));
        _musicSeek.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, _) =>
        {
            // The flag is cleared before seeking. The position is applied only if a player exists,
            // converting the slider value in seconds to a TimeSpan.
            _musicSeekDrag = false;
            if (_music is not null && _musicSeek is not null)
                _music.Position = TimeSpan.FromSeconds(_musicSeek.Value);
        }));
        ctrls.Children.Add(_musicSeek);
        _musicTime = new TextBlock { Text = "0:00 / 0:00", FontSize = 10.5, Foreground = Ui.Brush("#C9D6EA"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        ctrls.Children.Add(_musicTime);
        // The stop glyph gets a 14 px left gap. It calls StopMusic with handedOff: true and
        // reports that the chain keeps its place.
        ctrls.Children.Add(Glyph("✕", "Stop — the chain stays on the strip", (_, _) => { StopMusic(handedOff: true); Status.Text = "⏹ Stopped — the chain keeps its place and its spot in the song."; }, 14));
        DockPanel.SetDock(ctrls, Dock.Bottom);
        info.Children.Add(ctrls);

        // The queue rows are filled into this panel by BuildQueueRows below.
        _musicList = new StackPanel();
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 7, 0, 0), Content = _musicList, Background = Brushes.Transparent,
            AllowDrop = true };
        // Track reorder drags are claimed here; block drags are left to bubble.
        scroll.DragOver += (_, ev) =>
        {
            // Block drags return without Handled, so they bubble to outer drop targets.
            if (ev.Data.GetDataPresent("blockId")) return;
            // Only track-reorder data shows a Move cursor. Any other non-block drag is refused
            // here and marked handled.
            ev.Effects = ev.Data.GetDataPresent("trackReorder") ? DragDropEffects.Move : DragDropEffects.None;
            ev.Handled = true;
        };
        scroll.Drop += (_, ev) =>
        {
            if (ev.Data.GetDataPresent("blockId")) return;
            ev.Handled = true;
            // The payload must be a boxed long. For any other payload the drop is consumed without
            // a reorder, and a valid one calls ReorderTrack with the dragged id and 0.
            if (ev.Data.GetData("trackReorder") is not long fromId) return;
            ReorderTrack(fromId, 0);
        };
        info.Children.Add(scroll);
        BuildQueueRows();

        // ── Volume column: a vertical slider inside the dock ──
        var volDock = new DockPanel { Margin = new Thickness(0, 12, 8, 12), LastChildFill = true };
        Grid.SetColumn(volDock, 2);
        // A saved value is clamped into 0..1 (so "1.7" becomes 1). A missing or unparseable
        // setting falls back to 0.85.
        double vol0 = double.TryParse(_store.GetSetting("musicVolume"), out var savedVol) ? Math.Clamp(savedVol, 0, 1) : 0.85;
        var volGlyph = new TextBlock { Text = vol0 <= 0.001 ? "🔇" : "🔊", FontSize = 13, Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6), ToolTip = "Mute / unmute" };
        DockPanel.SetDock(volGlyph, Dock.Top);
        volDock.Children.Add(volGlyph);
        // The percentage is truncated, not rounded: 0.857 shows as 85.
        var volPct = new TextBlock { Text = $"{(int)(vol0 * 100)}", FontSize = 9.5, Foreground = Ui.Brush("#8FA0B8"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(volPct, Dock.Bottom);
        volDock.Children.Add(volPct);
        _musicVol = new Slider { Orientation = Orientation.Vertical, Minimum = 0, Maximum = 1, Value = vol0,
            IsMoveToPointEnabled = true, HorizontalAlignment = HorizontalAlignment.Center, ToolTip = "Volume" };
        // Every volume change, whether from dragging, the wheel or the mute icon, passes through
        // here. It updates the player, the label, the icon and the saved setting.
        _musicVol.ValueChanged += (_, ev) =>
        {
            if (_music is not null) _music.Volume = ev.NewValue;
            volPct.Text = $"{(int)(ev.NewValue * 100)}";
            // Icon thresholds: 0.001 or less shows muted, below 0.45 shows low, otherwise high.
            // For example, 0.3 shows 🔉.
            volGlyph.Text = ev.NewValue <= 0.001 ? "🔇" : ev.NewValue < 0.45 ? "🔉" : "🔊";
            // The value is saved with at most two decimals. Store failures are swallowed so a
            // write error never interrupts the slider.
            try { _store.SetSetting("musicVolume", ev.NewValue.ToString("0.##")); } catch { }
        };
        // A click on the volume slider never toggles playback.
        _musicVol.MouseLeftButtonUp += (_, ev) => ev.Handled = true;
        // Scroll over the slider to nudge the volume without dragging it.
        _musicVol.PreviewMouseWheel += (_, ev) => { ev.Handled = true; _musicVol.Value = Math.Clamp(_musicVol.Value + (ev.Delta > 0 ? 0.05 : -0.05), 0, 1); };
        // Click mute/unmute on the icon.
        double lastVol = vol0;
        // Muting remembers the current level first. Unmuting restores it, or 0.85 if the
        // remembered level is 0.01 or below.
        volGlyph.MouseLeftButtonUp += (_, ev) => { ev.Handled = true;
            if (_musicVol!.Value > 0.001) { lastVol = _musicVol.Value; _musicVol.Value = 0; }
            else _musicVol.Value = lastVol > 0.01 ? lastVol : 0.85; };
        volDock.Children.Add(_musicVol);
        root.Children.Add(volDock);

        // The info column is added after the volume column. Columns place them, and child order
        // only sets drawing order.
        root.Children.Add(info);

        // Pop-out button in the player's own top-right.
        var shellText = new TextBlock { Text = "⧉", FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush("#F5B285"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -1, 6, 0) };
        var shellLabel = new TextBlock { Text = "POP OUT", FontSize = 10.5, FontWeight = FontWeights.Bold,
            Foreground = Ui.Brush("#F5B285"), VerticalAlignment = VerticalAlignment.Center };
        var sw = new StackPanel { Orientation = Orientation.Horizontal };
        sw.Children.Add(shellText);
        sw.Children.Add(shellLabel);
        // The pop-out pill is semi-transparent so the face shows through behind it.
        var pop = new Border
        {
            Child = sw,
            CornerRadius = new CornerRadius(13), Padding = new Thickness(10, 5, 12, 5),
            Margin = new Thickness(0, 8, 10, 0), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Ui.Brush("#CC1A1F29"), BorderBrush = Ui.Brush("#5A3A22"), BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Open this player in its own window — it keeps playing when the panel closes"
        };
        _musicPopBtn = pop;
        // Hover highlight: warm fill and border, white text.
        pop.MouseEnter += (_, _) => { pop.Background = Ui.Brush("#7A3E18"); pop.BorderBrush = Ui.Brush("#E1662B"); shellLabel.Foreground = shellText.Foreground = Brushes.White; };
        // Leaving restores exactly the resting colours set above.
        pop.MouseLeave += (_, _) => { pop.Background = Ui.Brush("#CC1A1F29"); pop.BorderBrush = Ui.Brush("#5A3A22"); shellLabel.Foreground = shellText.Foreground = Ui.Brush("#F5B285"); };
        // `e.Handled` keeps the press and release to the button itself.
        _musicPopBtn.PreviewMouseLeftButtonDown += (_, ev) => ev.Handled = true;
        // Marking the release Handled makes the root's toggle handler return early, so popping out
        // never also plays or pauses.
        _musicPopBtn.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; PopOutMusic(); };
        // Spanning all three columns pins the button to the whole face's top-right. Being added
        // last, it draws above the other columns.
        Grid.SetColumnSpan(_musicPopBtn, 3);
        root.Children.Add(_musicPopBtn);

        return root;
    }

    /// <summary>
    /// Builds a hoverable text button with a tooltip, an optional left gap and a 4 px right gap.
    /// The callers above rely on the returned Border's Child being the TextBlock.
    /// </summary>
    private Border Glyph(string t, string tip, MouseButtonEventHandler onClick, double leftGap = 0)
    {
        var f = new Border { CornerRadius = new CornerRadius(6), Background = Brushes.Transparent,
            Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(leftGap, 0, 4, 0),
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tip, VerticalAlignment = VerticalAlignment.Center };
        f.Child = new TextBlock { Text = t, FontSize = 14, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        f.MouseEnter += (_, _) => f.Background = Ui.Brush("#24344E");
        f.MouseLeave += (_, _) => f.Background = Brushes.Transparent;
        // The release is marked Handled before onClick runs, so the player's root click-to-toggle
        // ignores glyph presses.
        f.MouseLeftButtonUp += (s, e) => { e.Handled = true; onClick(s, e); };
        return f;
    }
}
