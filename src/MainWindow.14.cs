/*
 * Builds, or rebuilds in place, the music panel's visual tree. It lays out a four-column grid with
 * a layered backdrop, a rotating disc and equalizer ring in the first column, a now-playing lane,
 * an up-next queue card that accepts drops, and a volume column. When an existing root is passed
 * in, every child except _music and the current video holder is removed, so a playing WebView2 is
 * only resized and not reloaded. Many built controls are stored in fields (_musicSeek, _musicVol,
 * _radialBars, _eqBars, _discSpin, _musicList and others) for other methods to drive during
 * playback. The disc storyboard is created here but not begun. Shuffle, repeat and volume are read
 * from the store on every build.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// The music chain FACE: a neon backdrop wash, a spinning disc beside the LIVE EQUALIZER
    /// RING, the now-playing lane with seek and transport, the up-next queue and the volume
    /// column. `into` re-dresses the live root so a resize/zoom lays out into the SAME element.
    /// </summary>
    private Grid BuildMusicFace(Block pl, double h, Grid? into = null)
    {
        // A radial neon aura for the backdrop wash.
        Ellipse Glow(Color color, byte alpha, double width, double height, HorizontalAlignment horizontal, VerticalAlignment vertical, Thickness margin)
        {
            // The fill fades from the given alpha at the centre to full transparency at the rim.
            // The ellipse is not hit-testable, so clicks pass through to the controls beneath.
            var glow = new Ellipse
            {
                Width = width,
                Height = height,
                HorizontalAlignment = horizontal,
                VerticalAlignment = vertical,
                Margin = margin,
                IsHitTestVisible = false,
                Fill = Frozen(new RadialGradientBrush(
                    Color.FromArgb(alpha, color.R, color.G, color.B),
                    Color.FromArgb(0, color.R, color.G, color.B))),
            };
            // Spanning all four columns lets its alignment and margins place it against the whole
            // face instead of only the disc column.
            Grid.SetColumnSpan(glow, 4);
            return glow;
        }

        // k is the scale factor for this height; nearly every pixel size below is multiplied by it
        // so the face grows and shrinks with h.
        var k = MusicK(h);
        var width = MusicTileWidth(h) - 8;
        // fresh decides whether the mouse handlers are attached and whether the existing video
        // holder may be reused.
        var fresh = into is null;
        var root = into;
        if (root is null)
            root = new Grid { ClipToBounds = true };
        // Size is reassigned on every call, so a reused root takes the new height and width.
        root.Height = h;
        root.Width = width;
        // The live VIDEO lives in _mvHost and survives the rebuild.
        var mvHost = !fresh && _mvHost is not null
            && ReferenceEquals(_mvHost.Parent, root) ? _mvHost : null;

        // Children are appended in call order, and a Grid paints later children above earlier
        // ones, so the order of Layer calls is the z-order of the backdrop.
        void Layer(UIElement element) => root.Children.Add(element);

        // Reset: drop the LAST music chrome, keeping the governor and the video holder.
        if (!fresh)
        {
            // Walks backwards so RemoveAt never shifts an index still to be visited. mvHost is
            // non-null only when it is still a child of this root, so only a holder that belongs
            // here survives.
            for (var i = root.Children.Count - 1; i >= 0; i--)
                if (!ReferenceEquals(root.Children[i], _music)
                    && !ReferenceEquals(root.Children[i], mvHost))
                    root.Children.RemoveAt(i);
            // The columns are re-added below with new widths; without this clear, each rebuild
            // would append four more columns.
            root.ColumnDefinitions.Clear();
        }

        if (fresh)
        {
            // downAt and downSeen are captured locals passed by ref to both handlers, so a press
            // and the following release share one state per root.
            var downAt = default(Point);
            var downSeen = false;
            // The press uses the preview event so it is seen even if a child handles it. The
            // release uses the bubbling event, which the seek and volume sliders mark handled, so
            // releases on them never reach MusicFaceMouseUp.
            root.PreviewMouseLeftButtonDown += (_, e) => MusicFaceMouseDown(root, e, ref downAt, ref downSeen);
            root.MouseLeftButtonUp += (_, e) => MusicFaceMouseUp(root, e, ref downAt, ref downSeen);
        }

        // The disc column is 1.32 times the height but never under 216 pixels: h=150 gives 198,
        // raised to 216; h=200 gives 264.
        var artCol = Math.Round(Math.Max(h * 1.32, 216));
        // With spacerW at zero the fourth column is zero wide and laneSpace is everything right of
        // the disc column.
        var spacerW = 0.0;
        var volStrip = Math.Round(28 * k);
        // Stored so code outside this build can use the same strip width.
        _musicVolStrip = volStrip;
        var laneSpace = width - artCol - spacerW;

        var gridCols = root.ColumnDefinitions;
        gridCols.Add(new() { Width = new(artCol) });
        // The now-playing lane takes 53% of the space right of the disc column and the queue takes
        // the rest. For example, width 900 and artCol 264 give laneSpace 636, a lane of about 337
        // and a queue of about 299.
        gridCols.Add(new() { Width = new(laneSpace * 0.53) });   // the now-playing lane
        gridCols.Add(new() { Width = new(1, GridUnitType.Star) }); // the queue lane
        gridCols.Add(new() { Width = new(spacerW) });

        // The backdrop wash, spanning all four columns.
        var wash = new Border
        {
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Color.FromRgb(20, (byte)NudgeWindowMin, 44), 0),
                new GradientStop(Color.FromRgb(34, (byte)LibMaxSuggestions, 62), 0.42),
                new GradientStop(Color.FromRgb(46, 11, 46), 0.75),
                new GradientStop(Color.FromRgb(42, 16, (byte)NudgeWindowMin), 1),
            }, new Point(0, 0), new Point(1, 1)),
        };
        Grid.SetColumnSpan(wash, 4);
        // Added first, so it sits beneath every other layer.
        Layer(wash);
        // Starts fully transparent and not hit-testable; it sits above the wash and below the
        // glows.
        _musicBackdrop = new Border { Opacity = 0, IsHitTestVisible = false };
        RenderOptions.SetBitmapScalingMode(_musicBackdrop, BitmapScalingMode.HighQuality);
        Grid.SetColumnSpan(_musicBackdrop, 4);
        Layer(_musicBackdrop);
        // The three glows anchor to different edges with negative margins so they bleed past the
        // face's borders.
        Layer(Glow(Color.FromRgb(255, 60, 172), 90, h * 1.9, h * RemZoomDefault, HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(-h * 0.35, -h * 0.55, 0, 0)));
        Layer(Glow(Color.FromRgb(43, 210, 255), 48, h * 1.7, h * 1.2, HorizontalAlignment.Center, VerticalAlignment.Bottom, new Thickness(0, 0, 0, -h * ScoutStrong)));
        Layer(Glow(Color.FromRgb(255, 166, 43), 64, h * 1.6, h * 1.4, HorizontalAlignment.Right, VerticalAlignment.Top, new Thickness(0, -h * 0.5, -h * ScoutFloor, 0)));
        // A 90-degree gradient runs top to bottom, so the face darkens toward its lower edge up to
        // alpha 102.
        var vignette = new Border
        {
            IsHitTestVisible = false,
            Background = Frozen(new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(102, 0, 0, 0), 90)),
        };
        Grid.SetColumnSpan(vignette, 4);
        Layer(vignette);

        // bar is the list bar height, 36k but at least 26. barRoom adds 12k of spacing, and the
        // disc stack, the lane and the volume column are pushed down by it to sit under the bar.
        // With k=1, bar is 36 and barRoom is 48.
        var bar = Math.Round(Math.Max(26, 36 * k));
        var barRoom = bar + 8 * k + 4 * k;
        _musicListBarRoom = barRoom;
        // The disc diameter is the smallest of three limits: the column minus the volume strip and
        // 30k, 66% of h, and 80% of the height below the bar. With h=200, k=1, artCol 264 and
        // volStrip 28, that is min(206, 132, 121.6) = 121.6.
        var disc = Math.Min(artCol - volStrip - 30 * k, Math.Min(h * 0.66, (h - barRoom) * 0.8));
        // The centre label is 62% of the disc, about 75.4 for a 121.6 disc.
        _musicArtPx = disc * 0.62;

        // The spinning disc: body, grooves, sheen, label and spindle.
        var discGrid = new Grid
        {
            Width = disc,
            Height = disc,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(0),
        };
        // The disc body has a radial dark fill and a diagonal neon rim.
        discGrid.Children.Add(new Ellipse
        {
            Fill = Frozen(new RadialGradientBrush(Color.FromRgb(42, 36, 56), Color.FromRgb(7, 6, (byte)LibMaxSuggestions))),
            Stroke = Frozen(new LinearGradientBrush(Color.FromRgb(255, 60, 172), Color.FromRgb(255, 201, 74), 45)),
            StrokeThickness = 2,
        });
        // Concentric grooves start at 92% of the diameter and step down by 7% while still above
        // 64%.
        for (var groove = 0.92; groove > 0.64; groove -= 0.07)
            discGrid.Children.Add(new Ellipse
            {
                Width = disc * groove,
                Height = disc * groove,
                Stroke = Frozen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))),
                StrokeThickness = 0.8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
        // A diagonal band of translucent white gives the disc its sheen; it ignores the mouse.
        discGrid.Children.Add(new Ellipse
        {
            IsHitTestVisible = false,
            Fill = Frozen(new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0, 255, 255, 255), ScoutFloor),
                new GradientStop(Color.FromArgb(48, 255, 255, 255), 0.5),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.7),
            }, new Point(0, 0), new Point(1, 1))),
        });
        // The label is kept in a field so it can be reached after the build.
        _musicLabel = new Ellipse
        {
            Width = _musicArtPx,
            Height = _musicArtPx,
            Fill = LabelGrad,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stroke = Frozen(new SolidColorBrush(Color.FromArgb(102, 11, 8, 18))),
            StrokeThickness = 2,
        };
        discGrid.Children.Add(_musicLabel);
        // The spindle is an 8k dot at the centre.
        discGrid.Children.Add(new Ellipse
        {
            Width = 8 * k,
            Height = 8 * k,
            Fill = Frozen(new SolidColorBrush(Color.FromRgb(11, 8, 18))),
            Stroke = Brushes.White,
            StrokeThickness = 1,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Stopping the previous storyboard before replacing it keeps it from running on a disc
        // that was just discarded.
        _discSpin?.Stop();
        _discSpin = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
        // One turn from 0 to FavWidth degrees takes 7 seconds and repeats forever once begun.
        var spin = new DoubleAnimation(0, FavWidth, TimeSpan.FromSeconds(7));
        Storyboard.SetTarget(spin, discGrid);
        // The path resolves through discGrid's RenderTransform, which is built as a
        // RotateTransform above, so the Angle property exists.
        Storyboard.SetTargetProperty(spin, new PropertyPath("RenderTransform.(RotateTransform.Angle)"));
        _discSpin.Children.Add(spin);

        // The LIVE EQUALIZER RING: 36 spokes blended across the neon palette.
        _radialBars.Clear();
        // The ring is the smaller of the height below the bar minus 4 and 1.42 disc diameters.
        // With the numbers above, that is min(148, 172.7) = 148.
        var ringSize = Math.Min(h - barRoom - 4, disc * 1.42);
        // _eqBaseOffset is the gap from the ring's edge to the disc's edge, less 1: 74 − 60.8 − 1
        // = 12.2. _eqMaxLen is that gap less 2 but never below 8, here 10.2.
        _eqBaseOffset = ringSize / 2 - disc / 2 - 1;
        _eqMaxLen = Math.Max(8, _eqBaseOffset - 2);
        var ring = new Grid
        {
            Width = ringSize,
            Height = ringSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        var palette = new[]
        {
            Color.FromRgb(255, 60, 172),
            Color.FromRgb(255, 122, 69),
            Color.FromRgb(255, 201, 74),
            Color.FromRgb(43, 210, 255),
            Color.FromRgb(155, 92, 255),
        };
        // Each spoke blends across the palette. pos maps i onto 0 to 5, with its integer part
        // picking the colour pair and its fraction t picking the mix. For i=10, pos ≈ 1.389, so
        // palette[1] and palette[2] are mixed at 0.389; the final spokes wrap from palette[4] back
        // to palette[0] through the modulo.
        for (var i = 0; i < 36; i++)
        {
            var pos = i / 36.0 * palette.Length;
            var from = palette[(int)pos % palette.Length];
            var to = palette[((int)pos + 1) % palette.Length];
            var t = pos - Math.Floor(pos);
            // Because t is in [0,1), each channel stays between the two endpoint values before
            // truncation to a byte.
            var tint = Color.FromRgb(
                (byte)(from.R + (to.R - from.R) * t),
                (byte)(from.G + (to.G - from.G) * t),
                (byte)(from.B + (to.B - from.B) * t));
            // Each spoke is a full-size square rotated about its centre by i/36 of FavWidth, so
            // the bar at its top points outward at that angle.
            var spoke = new Grid
            {
                Width = ringSize,
                Height = ringSize,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(i * FavWidth / 36.0),
            };
            // The top margin puts the bar's lower end at _eqBaseOffset from the ring edge, just
            // outside the disc. Scaling from the bottom lets a growing Y scale extend it outward.
            // The initial scale of 3/_eqMaxLen shows roughly a 3-pixel stub, and _eqMaxLen is at
            // least 8, so the division cannot be by zero.
            var radial = new Border
            {
                Width = 3.2 * k,
                Height = _eqMaxLen,
                CornerRadius = new CornerRadius(1.6 * k),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, _eqBaseOffset - _eqMaxLen, 0, 0),
                Background = Frozen(new LinearGradientBrush(Color.FromArgb(48, tint.R, tint.G, tint.B), tint, 90)),
                RenderTransformOrigin = new Point(0.5, 1),
                RenderTransform = new ScaleTransform(1, 3 / _eqMaxLen),
                Opacity = 0.45,
            };
            spoke.Children.Add(radial);
            _radialBars.Add(radial);
            ring.Children.Add(spoke);
        }
        // The pink aura is 1.3 disc diameters, so it glows just past the disc edge.
        var aura = new Ellipse
        {
            Width = disc * 1.3,
            Height = disc * 1.3,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Fill = Frozen(new RadialGradientBrush(Color.FromArgb(85, 255, 60, 172), Color.FromArgb(0, 255, 60, 172))),
        };
        // A shared margin centres all three in the area right of the volume strip and below the
        // bar, keeping them concentric.
        foreach (FrameworkElement element in new FrameworkElement[] { aura, ring, discGrid })
            element.Margin = new Thickness(volStrip, barRoom, 0, 0);

        var listBar = BuildListBar(k, bar);

        // Music-video mode: on a resize the video holder is reused and the player sized in
        // place, so its WebView2 never reloads.
        Grid host;
        // In the reuse path, every holder child except the web view is removed, including the
        // previous volume column. The new aura, ring and disc are inserted at indices 0 to 2 so
        // they paint beneath the video.
        if (mvHost is not null)
        {
            host = mvHost;
            for (var i = mvHost.Children.Count - 1; i >= 0; i--)
                if (!ReferenceEquals(mvHost.Children[i], _mvWeb))
                    mvHost.Children.RemoveAt(i);
            mvHost.Children.Insert(0, aura);
            mvHost.Children.Insert(1, ring);
            mvHost.Children.Insert(2, discGrid);
            // When a video is showing, the disc visuals are hidden but keep their layout, and the
            // player is placed within the column right of the volume strip.
            if (_mvActive && _mvWeb is { Visibility: Visibility.Visible } web)
            {
                aura.Visibility = ring.Visibility = discGrid.Visibility = Visibility.Hidden;
                var (playerW, playerH, top) = MvPlace(artCol - volStrip, h);
                web.Width = playerW;
                web.Height = playerH;
                web.Margin = new Thickness(volStrip, top, 0, 0);
                Log.Write($"[mv] resized in place → player {playerW:0}x{playerH:0} (no reload)");
            }
        }
        else
        {
            // In the fresh path, any existing music video is disposed before _mvHost points at the
            // new holder, and video mode is reset to off.
            host = new Grid();
            host.Children.Add(aura);
            host.Children.Add(ring);
            host.Children.Add(discGrid);
            Grid.SetColumn(host, 0);
            DisposeMusicVideo();
            _mvHost = host;
            _mvActive = false;
            root.Children.Add(host);
        }
        // Added after the holder, so the list bar paints above the disc and the video.
        root.Children.Add(listBar);
        // The flag is true only when a visible video's top edge rises more than a pixel into the
        // bar's room.
        var videoAboveBar = _mvActive && _mvWeb is { Visibility: Visibility.Visible } video
            && video.Margin.Top < barRoom - 1;
        SeatListBar(videoAboveBar);

        // The now-playing lane: head, title, seek, time and transport.
        var lane = new Grid { Margin = new Thickness(4 * k, barRoom, LaneArrowGap * k, LaneArrowGap * k) };
        // Rows 0 to 5 are auto-sized except row 2, which takes all spare height for the title
        // block. The other rows hold the header, seek, time and transport.
        for (var row = 0; row < 6; row++)
            lane.RowDefinitions.Add(new RowDefinition { Height = row == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        Grid.SetColumn(lane, 1);

        // With LastChildFill off, the pop-out pill docks right and the title group keeps its
        // natural width on the left.
        var head = new DockPanel { LastChildFill = false };
        _musicPopBtn = HeaderPill("⧉ POP OUT", "Open the player in its own window — it keeps playing when the panel closes", k, PopOutMusic);
        DockPanel.SetDock(_musicPopBtn, Dock.Right);
        head.Children.Add(_musicPopBtn);
        var headLeft = new StackPanel { Orientation = Orientation.Horizontal };
        headLeft.Children.Add(new TextBlock
        {
            Text = "N O W   P L A Y I N G",
            FontSize = FontK(9, k),
            FontWeight = FontWeights.Black,
            Foreground = PlayerGrad,
            VerticalAlignment = VerticalAlignment.Center,
        });
        _musicCountText = new TextBlock
        {
            FontSize = FontK(9.5, k),
            FontWeight = FontWeights.Bold,
            Foreground = Frozen(new SolidColorBrush(Color.FromRgb(255, 217, 236))),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The count pill starts at unit scale about its own centre.
        headLeft.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = Frozen(new SolidColorBrush(Color.FromArgb(51, 255, 60, 172))),
            Padding = new Thickness(7 * k, 1, 7 * k, 2),
            Margin = new Thickness(8 * k, 0, 0, 0),
            Child = _musicCountText,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1),
        });
        head.Children.Add(headLeft);
        Grid.SetRow(head, 0);
        lane.Children.Add(head);

        var nowStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4 * k, 0, 2 * k) };
        var nowRow = new DockPanel { LastChildFill = true };
        var eqRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Height = 16 * k,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 8 * k, 2 * k),
        };
        // Cleared so only this build's five mini bars are collected. Each is anchored at its
        // bottom and starts at a PicZoomStep vertical scale.
        _eqBars.Clear();
        for (var i = 0; i < 5; i++)
        {
            var eq = new Border
            {
                Width = 3 * k,
                Height = 16 * k,
                CornerRadius = new CornerRadius(RemZoomDefault * k),
                Background = PlayerGrad,
                Margin = new Thickness(0, 0, 2 * k, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Opacity = ScoutFloor,
                RenderTransformOrigin = new Point(0.5, 1),
                RenderTransform = new ScaleTransform(1, PicZoomStep),
            };
            _eqBars.Add(eq);
            eqRow.Children.Add(eq);
        }
        DockPanel.SetDock(eqRow, Dock.Left);
        nowRow.Children.Add(eqRow);
        // Placeholder text shown until a track is set.
        _musicNow = new TextBlock
        {
            Text = "Tick songs to fill this chain",
            FontSize = FontK(14.5, k),
            FontWeight = FontWeights.SemiBold,
            Foreground = Frozen(new SolidColorBrush(Color.FromRgb(255, 230, 244))),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nowRow.Children.Add(_musicNow);
        nowStack.Children.Add(nowRow);
        _musicArtist = new TextBlock
        {
            FontSize = FontK(11.5, k),
            Foreground = Frozen(new SolidColorBrush(Color.FromRgb(201, 182, 245))),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2 * k, 0, 0),
        };
        nowStack.Children.Add(_musicArtist);
        Grid.SetRow(nowStack, 2);
        lane.Children.Add(nowStack);

        // The seek position is normalized to the 0 to 1 range.
        _musicSeek = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            IsMoveToPointEnabled = true,
            Style = (Style)FindResource("PlayerSeek"),
            ToolTip = "Seek",
        };
        // Marking the release handled keeps a seek click from bubbling to the face's release
        // handler.
        _musicSeek.MouseLeftButtonUp += (_, e) => e.Handled = true;
        // Thumb drag events come from the slider's template thumb, so they are subscribed as
        // routed events on the slider.
        _musicSeek.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(MusicSeekDragStarted));
        _musicSeek.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(MusicSeekDragCompleted));
        _musicSeek.PreviewMouseLeftButtonUp += MusicSeekPreviewMouseUp;
        Grid.SetRow(_musicSeek, 3);
        lane.Children.Add(_musicSeek);

        var timeRow = new DockPanel { Margin = new Thickness(0, 0, 0, 2 * k), LastChildFill = false };
        _musicTime = new TextBlock
        {
            Text = "0:00 / 0:00",
            FontSize = FontK(LaneArrowGap, k),
            Foreground = Frozen(new SolidColorBrush(Color.FromRgb(216, 201, 242))),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The stop button docks right before the time text is added, so the time sits on the left.
        var stopBtn = PlayerBtn("⏹", LaneArrowGap * k, "Stop — the chain keeps its place", StopMusicChain, 1.9);
        DockPanel.SetDock(stopBtn, Dock.Right);
        timeRow.Children.Add(stopBtn);
        timeRow.Children.Add(_musicTime);
        Grid.SetRow(timeRow, 4);
        lane.Children.Add(timeRow);

        var transport = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // Only the stored value "1" turns shuffle or repeat on; a missing or other value leaves it
        // off.
        _musicShuffle = _store.GetSetting("music:shuffle") == "1";
        _musicRepeat = _store.GetSetting("music:repeat") == "1";
        _musicShuffleBtn = PlayerBtn("🔀", 15 * k, "Shuffle", ToggleMusicShuffle, 1.85);
        transport.Children.Add(_musicShuffleBtn);
        transport.Children.Add(PlayerBtn("⏮", 17 * k, "Previous", PrevTrack, 1.85));
        transport.Children.Add(PlayBigBtn(k));
        transport.Children.Add(PlayerBtn("⏭", 17 * k, "Next", PlayNextTrack, 1.85));
        _musicRepeatBtn = PlayerBtn("🔁", 15 * k, "Repeat the chain", ToggleMusicRepeat, 1.85);
        transport.Children.Add(_musicRepeatBtn);
        // Called after both mode buttons exist, so each can be painted to the loaded state.
        PaintModeBtns();
        Grid.SetRow(transport, 5);
        lane.Children.Add(transport);
        root.Children.Add(lane);

        // The up-next queue card.
        var queueCard = new Border
        {
            CornerRadius = new CornerRadius(HandoffMargin * k),
            Margin = new Thickness(4 * k, LaneArrowGap * k, 6 * k, LaneArrowGap * k),
            Padding = new Thickness(8 * k, 7 * k, 6 * k, 6 * k),
            Background = Frozen(new SolidColorBrush(Color.FromArgb(36, 255, 255, 255))),
            BorderBrush = Frozen(new SolidColorBrush(Color.FromArgb(48, 255, 255, 255))),
            BorderThickness = new Thickness(1),
        };
        Grid.SetColumn(queueCard, 2);
        var queueDock = new DockPanel { LastChildFill = true };
        var queueHead = new DockPanel { Margin = new Thickness(2, 0, 0, 5 * k) };
        // The header and its scale are stored before FitQueueHeadForFloat runs, which relies on
        // them.
        _musicQHead = queueHead;
        _musicQHeadK = k;
        FitQueueHeadForFloat();
        var newBtn = HeaderPill("＋ NEW CHAIN", "Start a new music chain (this one stays as it is)", k, NewMusicList);
        DockPanel.SetDock(newBtn, Dock.Right);
        queueHead.Children.Add(newBtn);
        queueHead.Children.Add(new TextBlock
        {
            Text = "U P   N E X T",
            FontSize = FontK(9, k),
            FontWeight = FontWeights.Black,
            Foreground = Frozen(new SolidColorBrush(Color.FromRgb(233, 217, 255))),
            VerticalAlignment = VerticalAlignment.Center,
        });
        DockPanel.SetDock(queueHead, Dock.Top);
        queueDock.Children.Add(queueHead);
        var queueBody = new Grid();
        _musicList = new StackPanel();
        var queueScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _musicList,
            Background = Brushes.Transparent,
            AllowDrop = true,
        };
        // Drags carrying blockId are left unhandled for other handlers. Track reorders are
        // accepted as Move, and anything else is refused.
        queueScroll.DragOver += (_, ev) =>
        {
            if (ev.Data.GetDataPresent("blockId"))
                return;
            ev.Effects = ev.Data.GetDataPresent("trackReorder") ? DragDropEffects.Move : DragDropEffects.None;
            ev.Handled = true;
        };
        queueScroll.Drop += MusicQueueDropped;
        queueBody.Children.Add(queueScroll);
        // The empty hint shares the queue's cell above the list and is not hit-testable, so drops
        // still reach the scroll viewer.
        _musicEmpty = new TextBlock
        {
            Text = "Tick songs on either rail\n— or drag them here.",
            FontSize = FontK(12, k),
            FontStyle = FontStyles.Italic,
            TextAlignment = TextAlignment.Center,
            Foreground = Frozen(new SolidColorBrush(Color.FromArgb(176, 233, 217, 255))),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        queueBody.Children.Add(_musicEmpty);
        queueDock.Children.Add(queueBody);
        queueCard.Child = queueDock;
        root.Children.Add(queueCard);
        // Runs only after _musicList and _musicEmpty exist, since the rows and the hint are filled
        // into them.
        BuildQueueRows();

        // The volume column, down the disc column's left strip.
        var volCol = new DockPanel
        {
            Width = volStrip,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(5 * k, barRoom + 2 * k, 0, 12 * k),
            LastChildFill = true,
        };
        // Stored so code outside this build can reach the volume column.
        _musicVolCol = volCol;
        // A missing or unparsable setting gives 0.85; a parsed value is clamped, so "1.4" becomes
        // 1.
        var vol = double.TryParse(_store.GetSetting("musicVolume"), out var saved) ? Math.Clamp(saved, 0, 1) : 0.85;
        var volGlyph = new TextBlock
        {
            Text = vol <= 0.001 ? "🔇" : "🔊",
            FontSize = FontK(13, k),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6 * k),
            ToolTip = "Mute / unmute",
        };
        DockPanel.SetDock(volGlyph, Dock.Top);
        volCol.Children.Add(volGlyph);
        var volPct = new TextBlock
        {
            Text = $"{(int)(vol * 100)}",
            FontSize = FontK(9.5, k),
            Foreground = Frozen(new SolidColorBrush(Color.FromRgb(216, 201, 242))),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6 * k, 0, 0),
        };
        DockPanel.SetDock(volPct, Dock.Bottom);
        volCol.Children.Add(volPct);
        _musicVol = new Slider
        {
            Minimum = 0,
            Maximum = 1,
            Value = vol,
            IsMoveToPointEnabled = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            ToolTip = "Volume",
            Style = (Style)FindResource("PlayerVolume"),
        };
        // lastVol is shared by ref between the change handler and the mute toggle, so unmuting can
        // return to the level held before muting.
        var lastVol = vol;
        _musicVol.ValueChanged += (_, e) => MusicVolumeChanged(e.NewValue, volGlyph, volPct, ref lastVol);
        _musicVol.MouseLeftButtonUp += (_, ev) => ev.Handled = true;
        _musicVol.PreviewMouseWheel += MusicVolumeWheel;
        volGlyph.MouseLeftButtonUp += (_, _) => ToggleMusicMute(ref lastVol);
        volCol.Children.Add(_musicVol);
        // The volume column goes into the holder, not the root, so the reuse path clears it along
        // with the other non-video children.
        host.Children.Add(volCol);

        // The block is recorded before the name is painted and the provisional-name check runs.
        _musicBlock = pl;
        PaintMusicName();
        // A provisional title opens straight into the edit box pre-filled with ListName, while the
        // label is hidden but keeps its space.
        if (IsProvisionalListName(pl.Title))
        {
            _musicNameBox.Text = ListName(pl.Title);
            _musicNameText.Visibility = Visibility.Hidden;
            _musicNameBox.Visibility = Visibility.Visible;
        }
        // The overlay is reattached to the rebuilt root only when a builder for it is set.
        if (_musicOverlayBuild != null)
            AttachMusicOverlay(root, false);
        return root;
    }
}
