/*
 * Builds, places and animates a prompt card that asks whether a chain should join the favourites,
 * then carries out the answer. ShowFavNudge puts the card on AskLayer and keeps it in _favNudge.
 * "No" stores a favnudge:no setting and removes the card. "Yes" removes the card through
 * RemoveFavNudge and hands off to GlideToShelf. GlideToShelf flies a ghost of the sidebar row
 * across FxLayer, and a timer timed to the flight adds the id to _favs, saves, rebuilds the shelf
 * and records favnudge:done. ApplyRailDesc separately decides whether the _railDesc banner belongs
 * on the active timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow
{
    // ----------------------------------------------------------------------
    // ★ FAVOURITES — the nudge.
    //
    // A rail the user keeps opening gets asked about once: "add it to your
    // ★ Favourites?" On yes, a ghost of the rail's own sidebar row glides onto
    // the favourites shelf and the new shelf pill pops in. On no, the ask stays
    // quiet for that rail for 30 days.
    // ----------------------------------------------------------------------

    void ShowFavNudge(Chain ch)
    {
        var accent = ChainAccentFor(ch.Id);
        // Only a solid accent brush gives a usable colour; any other brush kind falls back to a
        // fixed colour, which later tints the heading and the ghost.
        Color accentColor = accent is SolidColorBrush sb ? sb.Color : Color.FromRgb(0xE1, 0x66, 0x2B);
        string name = ChainDisplayName(ch.Title);
        // The rail's own sidebar row, if it's in the list (browse filter may hide it)
        // — that's where the glide starts.
        Button? row = _railBase.Keys.FirstOrDefault(b => b.Tag is long t && t == ch.Id);

        // Added first to a DockPanel with default docking, so the star sits at the left and the
        // text column fills the rest.
        var star = new Border
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(28),
            Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top,
            Background = new LinearGradientBrush(Color.FromRgb(0xFF, 0xD9, 0x8C), Color.FromRgb(0xE0, 0x9A, 0x18), 90),
            Child = new TextBlock { Text = "★", FontSize = 28, Foreground = Brushes.White,
                                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(0, -2, 0, 0) },
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(0xFF, 0xD9, 0x8C), BlurRadius = 16, ShadowDepth = 0, Opacity = .7 },
        };

        var title = new TextBlock { Text = "★  ADD TO YOUR FAVOURITES?", FontSize = 11,
                                    FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#FFD98C"),
                                    Margin = new Thickness(0, 0, 0, 4) };
        // The name goes in a Run so it can take the accent colour, and with no wrapping, MaxWidth
        // plus the ellipsis keeps a long name to one trimmed line.
        var heading = new TextBlock { FontSize = 22, Foreground = Brushes.White, MaxWidth = 420,
                                      TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 6) };
        heading.Inlines.Add(new Run(name) { FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(accentColor) });

        // The count drives the plural: 1 gives "1 time", 3 gives "3 times".
        int opens = RecentOpens(ch.Id);
        var body = new TextBlock
        {
            Text = $"You've opened the chain \"{name}\" {opens} time{(opens == 1 ? "" : "s")} in the last {NudgeWindowDays} days. "
                 + "Add it to your ★ Favourites so it's one click away at the top of every rail's ▾ menu?",
            FontSize = 13.5, Foreground = Ui.Brush("#DDE6F2"), Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 420, LineHeight = 20.0,
        };

        // The chain's photos (up to three from its last 30 blocks), fetched off
        // the UI thread. Pure garnish: if the lookup or a decode fails, the row
        // just collapses.
        var pics = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        // The background task reads only this copied id, not the Chain object.
        long picChain = ch.Id;
        _ = Task.Run(() =>
        {
            var shown = new List<BitmapSource>();
            try
            {
                var order = BgStore.Use(s => s.GetChainOrder(picChain));
                // Takes the last 30 entries of the chain order, last entry first; the blocks loop
                // then follows whatever order GetBlocksByIds returns.
                var recent = order.AsEnumerable().Reverse().Take(30).ToList();
                foreach (var b in BgStore.Use(s => s.GetBlocksByIds(recent)))
                {
                    // Stops at three images. Blocks with no face path, or whose load returns null,
                    // are skipped and don't count toward the three.
                    if (shown.Count >= 3) break;
                    var path = FacePathOf(b);
                    if (path is null) continue;
                    var src = ShotCrypto.LoadBitmapMax(path, 240);
                    if (src is not null) shown.Add(src);
                }
            }
            catch { }
            // Building and adding Border elements must happen on the window's dispatcher thread,
            // so the worker only gathers bitmaps and hands the list over.
            Dispatcher.BeginInvoke(() =>
            {
                foreach (var bs in shown)
                    pics.Children.Add(new Border
                    {
                        Width = 132, Height = 86, CornerRadius = new CornerRadius(8),
                        Margin = new Thickness(0, 0, 8, 0),
                        BorderBrush = Ui.Brush("#33415A"), BorderThickness = new Thickness(1),
                        Background = new ImageBrush(bs) { Stretch = Stretch.UniformToFill },
                        ClipToBounds = true,
                    });
                // With no images the panel collapses, so its bottom margin leaves no empty gap
                // above the buttons.
                if (shown.Count == 0) pics.Visibility = Visibility.Collapsed;
            });
        });

        var yes = new Button
        {
            Content = "★  YES, ADD IT",
            Cursor = Cursors.Hand, Padding = new Thickness(18, 8, 18, 9),
            BorderThickness = new Thickness(0), Foreground = Ui.Brush("#3A2A08"),
            FontWeight = FontWeights.ExtraBold, FontSize = 13.5,
            Background = new LinearGradientBrush(Color.FromRgb(0xFF, 0xD9, 0x8C), Color.FromRgb(0xE0, 0x9A, 0x18), 0),
            RenderTransformOrigin = new Point(.5, .5),
            Template = PillTemplate(9),
        };
        var yesScale = new ScaleTransform(1, 1);
        yes.RenderTransform = yesScale;
        // Pulses the Yes button from 1.0 to 1.06 and back, a full cycle every 1520 ms, until the
        // card is removed. One animation object drives both axes, so X and Y stay in step.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(1.0, 1.06, TimeSpan.FromMilliseconds(760))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
        };
        yesScale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        yesScale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);

        var no = new Button
        {
            Content = "No thanks",
            Cursor = Cursors.Hand, Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(14, 8, 14, 9),
            BorderThickness = new Thickness(1), FontSize = 13,
            Background = Brushes.Transparent, Foreground = Ui.Brush("#9FB3CC"), BorderBrush = Ui.Brush("#33415A"),
            Template = PillTemplate(9),
        };

        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Children = { yes, no } };
        var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { title, heading, body, pics, btnRow } };
        var dock = new DockPanel();
        dock.Children.Add(star);
        dock.Children.Add(inner);

        // Starts invisible and at 0.6 scale, and scales out from its right-middle point, the edge
        // that faces the row when placed beside it.
        var card = new Border
        {
            Child = dock, CornerRadius = new CornerRadius(16), Padding = new Thickness(20, 18, 22, 18),
            BorderBrush = Ui.Brush("#E0B860"), BorderThickness = new Thickness(1.6),
            Background = new LinearGradientBrush(Color.FromRgb(0x1F, 0x2B, 0x40), Color.FromRgb(0x11, 0x18, 0x27), 90),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(0xE0, 0x9A, 0x18), BlurRadius = 26, ShadowDepth = 0, Opacity = .35 },
            RenderTransformOrigin = new Point(1, .5),
            Opacity = 0,
        };
        var scoutScale = new ScaleTransform(0.6, 0.6);
        card.RenderTransform = scoutScale;
        // Placed on the AskLayer canvas just left of the rail's row, or under the
        // shelf when the row isn't showing — then kept inside the window.
        card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Measuring with infinite space gives the card's natural size before it is in the visual
        // tree, which the placement below needs.
        double cardW = card.DesiredSize.Width, cardH = card.DesiredSize.Height;
        Point cardPos;
        if (row is not null && row.IsVisible)
        {
            var rowMid = row.TranslatePoint(new Point(0, row.ActualHeight / 2), AskLayer);
            // Example: with the row's left-middle at (900, 300) and a 500×200 card, the card goes
            // to (400 − HandoffMargin, 200), so its vertical centre lines up with the row.
            cardPos = new Point(rowMid.X - cardW - HandoffMargin, rowMid.Y - cardH / 2);
        }
        else
        {
            var anchor = FavShelf.TranslatePoint(new Point(FavShelf.ActualWidth / 2, FavShelf.ActualHeight), AskLayer);
            // With no visible row, the card is centred horizontally under the shelf, LaneArrowGap
            // below its bottom edge.
            cardPos = new Point(anchor.X - cardW / 2, anchor.Y + LaneArrowGap);
        }
        // Keeps an 8 px margin inside the window. Math.Max stops the upper bound from dropping
        // below 8, because Math.Clamp throws when min exceeds max. Example: window 400 wide, card
        // 500 wide gives Max(8, −108) = 8, so X is pinned at 8.
        cardPos.X = Math.Clamp(cardPos.X, 8, Math.Max(8, ActualWidth - cardW - 8));
        cardPos.Y = Math.Clamp(cardPos.Y, 8, Math.Max(8, ActualHeight - cardH - 8));
        Canvas.SetLeft(card, cardPos.X);
        Canvas.SetTop(card, cardPos.Y);
        AskLayer.Children.Add(card);
        // Holds the live card so RemoveFavNudge can find it and fade it out.
        _favNudge = card;

        // The BackEase overshoots slightly past full size as the card grows from 0.6 to 1 over 380
        // ms, while opacity reaches 1 sooner, at 260 ms.
        var pop = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.5 };
        scoutScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(380)) { EasingFunction = pop });
        scoutScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0.6, 1, TimeSpan.FromMilliseconds(380)) { EasingFunction = pop });
        card.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));

        Log.Write($"[favnudge] asked about chain {ch.Id} \"{name}\" ({RecentOpens(ch.Id)} opens in {NudgeWindowDays}d)");

        yes.Click += (_, _) =>
        {
            // The card fades away first; the glide then starts from the row the card was anchored
            // to.
            RemoveFavNudge();
            GlideToShelf(ch, row, accentColor);
        };
        no.Click += (_, _) =>
        {
            // Stores the UTC time 30 days ahead in round-trip ("o") format under a per-chain key.
            _store.SetSetting($"favnudge:no:{ch.Id}", DateTime.UtcNow.AddDays(30).ToString("o"));
            RemoveFavNudge();
            Log.Write($"[favnudge] declined for chain {ch.Id} — quiet for 30 days");
        };
    }

    void RemoveFavNudge()
    {
        // Clearing the field before fading makes a second call, such as a double click, return at
        // once. The fade starts from the current opacity, so a card still fading in doesn't jump
        // to full before it fades. The card leaves AskLayer only when the fade completes.
        var n = _favNudge;
        if (n is null) return;
        _favNudge = null;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(n.Opacity, 0, TimeSpan.FromMilliseconds(200));
        fade.Completed += (_, _) => AskLayer.Children.Remove(n);
        n.BeginAnimation(OpacityProperty, fade);
    }

    // "Yes, make it a favourite" with pizazz: a ghost of the clicked rail's own
    // row lifts off the sidebar, swoops along a cubic arc to the end of the
    // shelf while shrinking, and fades there with a burst of sparks. When the
    // glide lands the favourite is saved and the new shelf pill pops in.
    void GlideToShelf(Chain ch, FrameworkElement? row, Color accentColor)
    {
        // An existing favourite gets no glide and no save.
        if (_favs.Contains(ch.Id)) return;
        // With the strip hidden there's no target to fly to, so the favourite is saved and the
        // shelf rebuilt right away.
        if (!FavStrip.IsVisible)
        {
            // no visible shelf to glide to: just set it
            _favs.Add(ch.Id);
            SaveFavourites();
            BuildFavShelf();
            Status.Text = $"☆ \"{ChainDisplayName(ch.Title)}\" is a favourite now — it's in the ▾ menu by the rail titles.";
            Log.Write($"[favnudge] chain {ch.Id} made a favourite (shelf hidden: no glide)");
            return;
        }
        // The landing point, in FxLayer coordinates, is 46 px past the strip's right end at its
        // vertical middle.
        Point shelfEnd = FavStrip.TranslatePoint(
            new Point(FavStrip.ActualWidth + 46, FavStrip.ActualHeight / 2), FxLayer);
        Point start = row is not null && row.IsVisible
            ? row.TranslatePoint(new Point(row.ActualWidth / 2, row.ActualHeight / 2), FxLayer)
            : new Point(shelfEnd.X + 400, shelfEnd.Y + 300); // not in the list (browse-filtered): rise from below-right

        // The ghost is at most 220 wide and as tall as the row. Without a row it is a 160×30 block
        // filled with the accent colour.
        double gw = row is not null ? Math.Min(220, row.ActualWidth) : 160;
        double gh = row is not null ? row.ActualHeight : 30;
        var ghost = new Border
        {
            Width = gw, Height = gh, CornerRadius = new CornerRadius(9),
            Background = row is not null ? SnapshotBrush(row) : new SolidColorBrush(accentColor),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xB0, 0xE0, 0x9A, 0x18)), BorderThickness = new Thickness(3),
            RenderTransformOrigin = new Point(.5, .5), IsHitTestVisible = false,
        };
        var gScale = new ScaleTransform(1, 1);
        // Shifting by half the ghost's size makes the animated Canvas.Left/Top mark the ghost's
        // centre, so the path points give where its middle travels. The scale acts around the
        // centre through RenderTransformOrigin.
        ghost.RenderTransform = new TransformGroup
        {
            Children = { gScale, new TranslateTransform(-gw / 2, -gh / 2) },
        };
        FxLayer.Children.Add(ghost);

        const double flyMs = 1100;
        // Control points for the arc. Example: start (800, 500) and shelfEnd (300, 100) give above
        // = (800 − 500·0.25, 380) = (675, 380) and dip = (360, 10). The ghost rises first, then
        // comes down onto the end of the shelf from above and to the right.
        Point above = new Point(start.X - Math.Abs(start.X - shelfEnd.X) * 0.25, start.Y - 120);
        Point dip = new Point(shelfEnd.X + 60, shelfEnd.Y - 90);
        var figure = new PathFigure { StartPoint = start, IsClosed = false };
        figure.Segments.Add(new BezierSegment(above, dip, shelfEnd, true));
        var geo = new PathGeometry();
        geo.Figures.Add(figure);
        // Freezing lets the one geometry be shared by both path animations.
        geo.Freeze();
        TimeSpan dur = TimeSpan.FromMilliseconds(flyMs);
        // X and Y are animated separately from the same geometry with identical timing, so
        // together they trace one point along the curve. Acceleration and deceleration ratios must
        // sum to at most 1; here they sum to 0.9.
        ghost.BeginAnimation(Canvas.LeftProperty, new System.Windows.Media.Animation.DoubleAnimationUsingPath
        {
            PathGeometry = geo, Source = System.Windows.Media.Animation.PathAnimationSource.X,
            Duration = dur, AccelerationRatio = 0.4, DecelerationRatio = 0.5,
        });
        ghost.BeginAnimation(Canvas.TopProperty, new System.Windows.Media.Animation.DoubleAnimationUsingPath
        {
            PathGeometry = geo, Source = System.Windows.Media.Animation.PathAnimationSource.Y,
            Duration = dur, AccelerationRatio = 0.4, DecelerationRatio = 0.5,
        });
        var shrink = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        gScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, 0.55, dur) { EasingFunction = shrink });
        gScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, 0.55, dur) { EasingFunction = shrink });
        // Fading begins only when the flight ends at 1100 ms and lasts 220 ms, after which the
        // ghost is taken off FxLayer.
        var vanish = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220)) { BeginTime = dur };
        vanish.Completed += (_, _) => FxLayer.Children.Remove(ghost);
        ghost.BeginAnimation(OpacityProperty, vanish);

        // This timer fires when the flight's duration has passed, so saving and the pill pop
        // coincide with landing. It is stopped on its first tick, so it runs once.
        var land = new DispatcherTimer { Interval = dur };
        land.Tick += (_, _) =>
        {
            land.Stop();
            // Checked again because the id could have been added by another path during the 1100
            // ms flight.
            if (!_favs.Contains(ch.Id))
            {
                _favs.Add(ch.Id);
                SaveFavourites();
                BuildFavShelf();
            }
            _store.SetSetting($"favnudge:done:{ch.Id}", DateTime.UtcNow.ToString("o"));
            Sparks(shelfEnd, Color.FromRgb(0xFF, 0xD9, 0x8C));
            // The strip's last child is treated as the newly arrived pill and grows from half
            // size, with a stronger overshoot than the card's.
            if (FavStrip.Children.Count > 0 && FavStrip.Children[^1] is FrameworkElement arrived)
            {
                arrived.RenderTransformOrigin = new Point(.5, .5);
                var pop = new ScaleTransform(0.5, 0.5);
                arrived.RenderTransform = pop;
                var back = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = 0.7 };
                pop.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0.5, 1, TimeSpan.FromMilliseconds(460)) { EasingFunction = back });
                pop.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0.5, 1, TimeSpan.FromMilliseconds(460)) { EasingFunction = back });
            }
            Status.Text = $"★ \"{ChainDisplayName(ch.Title)}\" is on your favourites shelf — one click from anywhere now.";
            Log.Write($"[favnudge] chain {ch.Id} glided onto the shelf");
        };
        land.Start();
    }

    // Applies the rail description's banner to the MAIN timeline — and only
    // while the main card shows that rail (unveiled), or that related search.
    void ApplyRailDesc(ChainVM? active)
    {
        var rd = _railDesc;
        if (active is null || rd is null) return;
        // A positive ChainId marks a rail description. It applies only to a non-search timeline
        // for that same chain while the primary card isn't veiled. Otherwise it is a search
        // description and applies only when the active item is a search and the current _related
        // pair's first item equals rd.Key; a null _related never matches.
        bool ours = rd.ChainId > 0
            ? !active.IsSearch && active.ChainId == rd.ChainId && !PrimaryVeiled
            : active.IsSearch && _related is { } sr && sr.Item1 == rd.Key;
        if (!ours) return;
        try
        {
            // Decorate runs before the banner is set. An exception from either, or from rd.Text(),
            // is logged and goes no further.
            rd.Decorate?.Invoke(active);
            active.SetBanner(rd.Text(), rd.Glyph);
        }
        catch (Exception ex) { Log.Write("[favorites] describe: " + ex.Message); }
    }
}
