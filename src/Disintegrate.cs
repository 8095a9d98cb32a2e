using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Recall
{
    /// <summary>
    /// "Disintegrate" effect: each tile is sliced into a small grid of rectangular shards and
    /// every shard flies outward, spins, shrinks, falls and fades, so the card appears to
    /// <i>explode</i> (burst outward) rather than dissolve or roll off.
    /// </summary>
    public static class Disintegrate
    {
        // Default shard grid per tile.
        private const int Cols = 7, Rows = 5;

        /// <summary>
        /// Shatter and fly off the given tiles (same list as <c>TilesScatter.RunAsync</c>).
        /// Shards are added to <paramref name="fx"/> (the Canvas overlay) and removed when the
        /// last one has faded out. Repeated cascade waves can overlap safely.
        /// </summary>
        public static async Task RunAsync(Canvas fx, IReadOnlyList<FrameworkElement> tiles)
        {
            var shards = new List<UIElement>();
            var total = 0;

            // Fewer, larger shards when many tiles go at once — keeps the animated shard total low
            // enough that a big dense chain doesn't lag. 35 shards per tile for a few tiles, 12 for many.
            var shardCols = tiles.Count <= 8 ? 7 : (tiles.Count <= 20 ? 5 : 4);
            var shardRows = tiles.Count <= 8 ? 5 : (tiles.Count <= 20 ? 4 : 3);

            foreach (var tile in tiles)
            {
                var w = tile.ActualWidth;
                var h = tile.ActualHeight;
                // Tiles under 4 px are skipped and keep their opacity, since they add no shards.
                if (w < 4 || h < 4) continue;               // hidden / collapsed

                // Render this tile to a bitmap at its current size.
                var rtb = new RenderTargetBitmap((int)Math.Round(w), (int)Math.Round(h), 96, 96, PixelFormats.Pbgra32);
                // Captured before the tile is hidden just below; rendering after Opacity = 0 would
                // give a blank bitmap.
                rtb.Render(tile);
                rtb.Freeze();

                // Placement is taken in fx coordinates, so the overlay canvas and the tile must
                // share a visual tree.
                var origin = tile.TransformToVisual(fx).Transform(new Point(0, 0));
                tile.Opacity = 0;                            // the original "becomes" the shards

                // Integer division can leave a remainder; with w = 300 and 7 columns each shard is
                // 42 px, and the last column is clipped below to 300 − 252 = 48 → 42, so 6 px on
                // the right are never drawn.
                var shardW = Math.Max(1, (int)Math.Round(w) / shardCols);
                var shardH = Math.Max(1, (int)Math.Round(h) / shardRows);

                // Burst centre = tile centre, in fx space. Computed once per tile so all of the
                // tile's shards share the same centre.
                var tcx = origin.X + Math.Round(w) / 2;
                var tcy = origin.Y + Math.Round(h) / 2;

                // Half the tile's diagonal: shards farther out start later (cascade from the centre).
                var pw = (int)Math.Round(w);
                var ph = (int)Math.Round(h);
                // For a 300 × 200 tile this is about 180, the centre-to-corner distance, so a
                // corner shard gets the full 150 ms delay.
                var localMax = Math.Max(1.0, Math.Sqrt(pw * pw + ph * ph) / 2);

                for (var r = 0; r < shardRows; r++)
                {
                    for (var c = 0; c < shardCols; c++)
                    {
                        var sx = c * shardW;
                        var sy = r * shardH;
                        // Clip the last row/col to the tile's edge.
                        var sw = Math.Min(shardW, (int)Math.Round(w) - sx);
                        var sh = Math.Min(shardH, (int)Math.Round(h) - sy);
                        // Guards against a zero or negative crop when rounding puts a shard start
                        // past the tile edge; CroppedBitmap needs a rectangle inside the source.
                        if (sw <= 0 || sh <= 0) continue;

                        var crop = new CroppedBitmap(rtb, new Int32Rect(sx, sy, sw, sh));
                        crop.Freeze();
                        var img = new Image
                        {
                            Source = crop,
                            Width = sw,
                            Height = sh,
                            RenderTransformOrigin = new Point(0.5, 0.5),
                        };

                        // The shard renders exactly where the (hidden) tile was.
                        var sxAbs = origin.X + sx;
                        var syAbs = origin.Y + sy;
                        Canvas.SetLeft(img, sxAbs);
                        Canvas.SetTop(img, syAbs);

                        var trans = new TranslateTransform();
                        var rot   = new RotateTransform();
                        var scale = new ScaleTransform(1, 1);
                        img.RenderTransform = new TransformGroup
                        {
                            Children = { scale, rot, trans },    // scale and spin around the shard centre, then move
                        };
                        fx.Children.Add(img);
                        shards.Add(img);

                        // Centre of this shard (in fx coords) — its distance from the tile
                        // centre is its distance from the origin point of the explosion.
                        var bcx = sxAbs + sw / 2.0;
                        var bcy = syAbs + sh / 2.0;
                        var dx = bcx - tcx;
                        var dy = bcy - tcy;
                        // At least 1 so the direction divide below cannot be by zero for a shard
                        // sitting on the centre.
                        var dist = Math.Max(1.0, Math.Sqrt(dx * dx + dy * dy));

                        // Burst direction = outward from centre + a little random spread, so
                        // they spread in a growing ring (like a stone rippling on still water)
                        // instead of along the old diagonals through the corners.
                        var m = 110 + Rng.NextDouble() * 210;
                        // Horizontal push is 110–320 px outward plus up to ±35 px of jitter.
                        var vx = (dx / dist) * m + (Rng.NextDouble() - 0.5) * 70;
                        // Up-rise of 55–150 px is independent of direction, so every shard lifts
                        // before falling.
                        var vy = -55 - Rng.NextDouble() * 95;    // always upward
                        var drop = 210 + Rng.NextDouble() * 260; // then gravity takes over

                        var dur = 900 + Rng.Next(500);           // ms per shard
                        var delay = (int)(Math.Min(1.0, dist / localMax) * 150); // ms: centre first, corners last
                        // total tracks the latest end time over all shards of all tiles, which
                        // sets how long cleanup waits.
                        total = Math.Max(total, delay + dur);

                        var beginPair = TimeSpan.FromMilliseconds(delay);

                        // Quick rise for the first part of the shard's life, then a long accelerating fall.
                        const double liftDone = 0.32;

                        Animate(trans, TranslateTransform.XProperty, vx, dur, new CubicEase { EasingMode = EasingMode.EaseOut }, delay);
                        var yAnim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(dur), BeginTime = beginPair };
                        // The rise reaches vy at 32% of the shard's duration, then the second
                        // keyframe eases from there to the drop.
                        yAnim.KeyFrames.Add(new EasingDoubleKeyFrame(vy,  KeyTime.FromPercent(liftDone), new CubicEase { EasingMode = EasingMode.EaseOut })); // quick rise
                        yAnim.KeyFrames.Add(new EasingDoubleKeyFrame(drop, KeyTime.FromPercent(1),        new CubicEase { EasingMode = EasingMode.EaseIn  })); // long accelerating fall
                        trans.BeginAnimation(TranslateTransform.YProperty, yAnim);
                        Animate(rot,   RotateTransform.AngleProperty,  (Rng.NextDouble() - 0.5) * 460, dur, new CubicEase { EasingMode = EasingMode.EaseOut }, delay);
                        Animate(scale, ScaleTransform.ScaleXProperty,  0.28, dur, new CubicEase { EasingMode = EasingMode.EaseIn  }, delay);
                        Animate(scale, ScaleTransform.ScaleYProperty,  0.28, dur, new CubicEase { EasingMode = EasingMode.EaseIn  }, delay);      // shrink down as it goes
                        // Fade over the second half of the shard's fly-off, so it is gone while still travelling down.
                        img.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(dur * 0.55)) { BeginTime = TimeSpan.FromMilliseconds(delay + dur * 0.45) });
                    }
                }
            }

            if (shards.Count == 0) return;
            // The extra 60 ms is slack so the final fade frame is shown before removal.
            await Task.Delay(total + 60);   // let the longest shard finish and fade

            // Only this call's own shards are removed, which lets overlapping runs on the same
            // canvas clean up independently.
            foreach (var s in shards)              // then clean up every shard we added
                fx.Children.Remove(s);
        }

        /// <summary>Plain (non-looping) animation of one transform property to a target value.</summary>
        private static void Animate(Animatable target, DependencyProperty prop, double to, int ms, IEasingFunction ease, int beginMs = 0)
        {
            var a = new DoubleAnimation(to, new Duration(TimeSpan.FromMilliseconds(ms))) { EasingFunction = ease };
            // BeginTime delays the start; until then the property keeps its current value, so a
            // delayed shard sits still in place.
            a.BeginTime = TimeSpan.FromMilliseconds(beginMs);
            target.BeginAnimation(prop, a);
        }

        private static readonly Random Rng = new();
    }
}
