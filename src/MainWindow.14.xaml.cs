/*
 * Builds the Help Center shelf of how-to video cards, plus an add tile, and handles adding and
 * removing videos. Each card loads its still off the UI thread and reads its watched flag from the
 * store's settings. Clicking a card plays the video, and clicking its × calls RemoveHelpVideo.
 * Adding goes through a file picker into the chain that HelpChainId returns, then makes a
 * thumbnail in the background and refreshes the shelf. Removal saves the chain's order first so
 * that the undo action can put the block back where it was.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Velopack;
using System.Linq;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // ===== Help Center — Recall's how-to videos, surfaced in the app (#16) =====
        /// <summary>One how-to video card on the Help Center shelf: a frosted tile with its saved
        /// still filling it, a time stamp, a sunny play badge that scales up on hover, and
        /// the title set UNDER the tile (where a tut block's usage count would read). Clicking it plays
        /// the clip right here; the ✓ marks the ones you've watched (the block's usage count, #10). On
        /// hover a small × takes the video off this shelf (the file is kept, so ↶ undo puts it back).</summary>
        private FrameworkElement HelpVideoCard(Block b)
        {
            // A null result means no shipped clip matches the block, which hides the duration
            // stamp and makes the subtitle fall back to the target's file name.
            HelpClip shipped = ShippedClipFor(b);
            // Frosted tile matching the app's glass language, the video still filling it.
            var art = new Image { Stretch = Stretch.UniformToFill, Width = 236, Height = 133 };
            var tile = new Border
            {
                Width = 236, Height = 133, CornerRadius = new CornerRadius(12),
                Background = Ui.Brush("#1E2840"), ClipToBounds = true,
                Child = art
            };
            // The poster is the video's own path with a .jpg extension, for example "intro.mp4"
            // gives "intro.jpg". When HelpVideoPath returns null there is no poster, so only the
            // block's screenshot can fill the tile.
            string shotPath = b.ScreenshotPath, shipPoster = HelpVideoPath(b) is string v ? Path.ChangeExtension(v, ".jpg") : null;
            // Disk reads and decoding run on a worker thread, and the screenshot wins over the
            // poster. The continuation is tied to the context captured here, so this method must
            // be called on the UI thread for `art.Source` to be set safely. If neither file
            // exists, the tile keeps its plain background.
            Task.Run(() =>
            {
                var loaded = shotPath != null && File.Exists(shotPath) ? ShotCrypto.LoadBitmap(shotPath, 480) : null;
                return loaded ?? (shipPoster != null && File.Exists(shipPoster) ? ShotCrypto.LoadBitmap(shipPoster, 480) : null);
            }).ContinueWith(task => { if (task.Result != null) art.Source = task.Result; },
                System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            // At angle 90 the gradient runs top to bottom, from clear to dark, so the bottom edge
            // is darkened behind the duration and watched labels.
            var veil = new Border
            {
                CornerRadius = new CornerRadius(12), IsHitTestVisible = false,
                Background = new LinearGradientBrush(
                    System.Windows.Media.Color.FromArgb(0, 0, 0, 0), System.Windows.Media.Color.FromArgb(140, 0, 0, 0), 90)
            };
            // The play badge — a warm sun disc with a crisp play triangle, scaling up on hover.
            var playScale = new ScaleTransform(1, 1);
            // The badge is not hit-testable, so presses fall through to the card. The scale
            // transform is centred by RenderTransformOrigin so the hover grow stays in place.
            var badge = new Grid
            {
                Width = 52, Height = 52, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = playScale, IsHitTestVisible = false
            };
            badge.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Fill = Ui.Brush("#F2FFFFFF"),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                    { Color = Colors.Black, BlurRadius = 16, ShadowDepth = 2, Opacity = 0.5 }
            });
            // The triangle is nudged 4 px right so it looks centred in the disc.
            badge.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M0,0 L16,10 L0,20 Z"),
                Fill = Ui.Brush("#E1662B"), Margin = new Thickness(4, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
            // Shown only for shipped clips, whose `Secs` value gives the length as formatted by
            // Clock.
            var dur = new Border
            {
                CornerRadius = new CornerRadius(7), Padding = new Thickness(7, 1, 7, 2),
                Background = Ui.Brush("#CC0B0F1A"), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 8, 8),
                Visibility = shipped != null ? Visibility.Visible : Visibility.Collapsed,
                IsHitTestVisible = false,
                Child = new TextBlock
                    { Text = shipped != null ? Clock(TimeSpan.FromSeconds(shipped.Secs)) : "", FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White }
            };
            // ✓ watched — the block's usage count earning its keep (#10).
            bool watched = _store.GetSetting("help:watched:" + b.Id) == "1";
            // Visible only when the setting for this block's id is exactly "1". Any other value,
            // including a missing one, leaves it collapsed.
            var seen = new Border
            {
                CornerRadius = new CornerRadius(7), Padding = new Thickness(7, 1, 7, 2),
                Background = Ui.Brush("#CC0E9F6E"), HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8, 0, 0, 8),
                Visibility = watched ? Visibility.Visible : Visibility.Collapsed,
                IsHitTestVisible = false,
                Child = new TextBlock { Text = "✓ watched", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White }
            };

            // × — remove the video from the shelf (it drops off the chain; the file stays on disk, so
            // ↶ undo puts it back). On hover the × turns red and grows a little.
            var xScale = new ScaleTransform(1, 1);
            // The × starts at opacity 0 and is faded in by the card's hover handlers. Its own
            // handlers swap its colour and scale to 1.1.
            var x = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = Ui.Brush("#E6151A28"), BorderBrush = Ui.Brush("#80FFFFFF"),
                BorderThickness = new Thickness(1.2), Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 7, 7, 0), Opacity = 0, RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = xScale,
                ToolTip = "Take this video off the Help Center (↶ undo puts it back; the file is kept)",
                Child = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse("M0,0 L8,8 M8,0 L0,8"),
                    Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 1.8,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            x.MouseEnter += (_, _) => { x.Background = Ui.Brush("#E5484D"); xScale.ScaleX = xScale.ScaleY = 1.1; };
            x.MouseLeave += (_, _) => { x.Background = Ui.Brush("#E6151A28"); xScale.ScaleX = xScale.ScaleY = 1.0; };
            // Marking the press handled keeps it from reaching ancestor handlers. The card's
            // preview handler has already let it through because the mouse is over the ×.
            x.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
            // Marking the release handled stops it bubbling to the card's MouseLeftButtonUp, so
            // removing a video does not also play it.
            x.MouseLeftButtonUp += (_, e) => { e.Handled = true; RemoveHelpVideo(b); };

            // In a Grid, later children draw on top, so the order runs still, veil, badge, the two
            // labels, and finally the × above everything.
            var tileStack = new Grid { Width = 236, Height = 133 };
            tileStack.Children.Add(tile);
            tileStack.Children.Add(veil);
            tileStack.Children.Add(badge);
            tileStack.Children.Add(dur);
            tileStack.Children.Add(seen);
            tileStack.Children.Add(x);
            // The title lives UNDER the tile (where a tut block's usage count would read), not on it.
            var title = new TextBlock
            {
                Text = b.Title, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(2, 7, 2, 0), MaxWidth = 236
            };
            // Shipped clips show their blurb. Otherwise the target's file name is shown, and a
            // null target becomes "" so GetFileName returns "" instead of null.
            var sub = new TextBlock
            {
                Text = shipped?.Blurb ?? System.IO.Path.GetFileName(b.Target ?? ""), FontSize = 11,
                Foreground = Ui.Brush("#8FA2C2"), TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(2, 1, 2, 0), MaxWidth = 236
            };
            var tileBlock = new StackPanel();
            tileBlock.Children.Add(tileStack);
            tileBlock.Children.Add(title);
            tileBlock.Children.Add(sub);

            // One frosted grab panel: a small lift and a golden glow on hover.
            var lift = new TranslateTransform();
            // The right margin uses HandoffMargin, the same value as the add tile, so both kinds
            // of card space out alike.
            var card = new Border
            {
                Margin = new Thickness(0, 0, HandoffMargin, 12), Padding = new Thickness(5),
                CornerRadius = new CornerRadius(15),
                Background = Ui.Brush("#14FFFFFF"), BorderBrush = Ui.Brush("#22FFFFFF"), BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand, RenderTransform = lift, Child = tileBlock,
                ToolTip = $"Play “{b.Title}” right here"
            };
            // One ease instance is shared by every hover animation on this card.
            var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            card.MouseEnter += (_, _) =>
            {
                card.Background = Ui.Brush("#24FFFFFF"); card.BorderBrush = Ui.Brush("#66F7C548");
                // Each animation sets only a target value, so it starts from wherever the
                // transform is now. A quick enter and leave therefore reverses smoothly from
                // mid-flight.
                lift.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(-3, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
                playScale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1.12, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
                playScale.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1.12, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
                x.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(140)));
            };
            card.MouseLeave += (_, _) =>
            {
                card.Background = Ui.Brush("#14FFFFFF"); card.BorderBrush = Ui.Brush("#22FFFFFF");
                lift.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
                playScale.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
                playScale.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
                x.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(140)));
            };
            // Clicking anywhere outside the × plays; the × gets its own click, not the play.
            card.PreviewMouseLeftButtonDown += (_, e) => { if (!x.IsMouseOver) e.Handled = true; };
            // Runs only when the × has not already marked the release handled.
            card.MouseLeftButtonUp += (_, e) => { e.Handled = true; PlayHelpVideo(b); };
            return card;
        }

        /// <summary>The shelf's add tile — an invitingly empty square whose + and the whole
        /// panel open the file picker, twinned with the tut centre's add tile (#17).</summary>
        private FrameworkElement AddHelpVideoCard()
        {
            // The + — a gold circle with a crisp plus.
            var plus = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = Ui.Brush("#26F7C548"), BorderBrush = Ui.Brush("#80F7C548"), BorderThickness = new Thickness(1.2),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse("M7,0 V14 M0,7 H14"),
                    Stroke = Ui.Brush("#F7C548"), StrokeThickness = 2.2, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                },
            };
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(plus);
            content.Children.Add(new TextBlock
            {
                Text = "Add a video", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Brush("#F1E3BF"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0)
            });
            content.Children.Add(new TextBlock
            {
                Text = "your own how-to, for this shelf", FontSize = 11,
                Foreground = Ui.Brush("#8391AE"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0)
            });
            // The width of 248 equals a video card's footprint: a 236 tile, plus 5 px padding on
            // each side, plus a 1 px border on each side.
            var card = new Border
            {
                Width = 248, Height = 186, Margin = new Thickness(0, 0, HandoffMargin, 12),
                CornerRadius = new CornerRadius(15),
                Background = Ui.Brush("#0AFFFFFF"), BorderBrush = Ui.Brush("#40F7C548"), BorderThickness = new Thickness(1.4),
                Cursor = System.Windows.Input.Cursors.Hand, Child = content,
                ToolTip = "Pick a video file to add to the Help Center"
            };
            card.MouseEnter += (_, _) => { card.Background = Ui.Brush("#1AF7C548"); card.BorderBrush = Ui.Brush("#B3F7C548"); };
            card.MouseLeave += (_, _) => { card.Background = Ui.Brush("#0AFFFFFF"); card.BorderBrush = Ui.Brush("#40F7C548"); };
            // This uses the same press-and-release pattern as the video card: the press is
            // consumed, and the picker opens on release.
            card.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
            card.MouseLeftButtonUp += (_, e) => { e.Handled = true; AddHelpVideo(); };
            return card;
        }

        /// <summary>Picks a video and keeps the file LIVE as a how-to block on the Help Center shelf;
        /// its still is pulled from the video itself in the background, so the tile may show its
        /// placeholder for a moment.</summary>
        private void AddHelpVideo()
        {
            var pick = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Add a video to the Help Center",
                Filter = "Videos|*.mp4;*.m4v;*.mov;*.wmv;*.avi;*.mkv;*.webm|All files|*.*"
            };
            // ShowDialog returns a nullable bool, so both a cancel and a null result stop here.
            if (pick.ShowDialog(this) != true) return;
            long chainId = HelpChainId();
            // A non-positive id means no chain is available, and nothing is written to the store.
            if (chainId <= 0) { Status.Text = "📖 The Help Center's chain couldn't be made — the video wasn't added."; return; }
            string title = System.IO.Path.GetFileNameWithoutExtension(pick.FileName);
            // The file stays where it is, and the block points at it through Target. The title is
            // the file name without its extension, for example "Setup Guide.mp4" gives "Setup
            // Guide".
            var b = _store.AddBlock(new Block
            {
                Title = title, AppName = "Video", Proc = "", Target = pick.FileName,
                WindowTitle = title, OcrText = $"{title} — a how-to video in the Help Center",
                CreatedUtc = DateTime.UtcNow
            }, chainId);
            // A non-positive id from AddBlock means the store refused the block. The message gives
            // the refusal reason as the never-again or quiet list.
            if (b.Id <= 0) { Status.Text = "📖 “" + title + "” can't be kept — it's on your never-again or quiet list."; return; }
            Log.Write($"[help] added \"{title}\" (block {b.Id}) to the Help Center");
            string video = pick.FileName;
            // The thumbnail is made without being awaited, so the shelf refresh and status message
            // below run right away with a placeholder tile.
            _ = Task.Run(async () =>
            {
                // The video, the store's shots folder and 640 are passed to ThumbGen. A null
                // result leaves the block without a screenshot.
                string thumb = await ThumbGen.GenerateAsync(video, _store.ShotsDir, 640);
                if (thumb != null) await Dispatcher.InvokeAsync(() =>
                {
                    // The block and the store are updated on the UI thread. A failed store write
                    // is only logged, and the shelf is still refreshed so any new still can show.
                    try { b.ScreenshotPath = thumb; _store.UpdateScreenshotPath(b.Id, thumb); }
                    catch (Exception ex) { Log.Write("[help] thumb: " + ex.Message); }
                    RefreshHelpCenter();
                });
            });
            // This first refresh shows the new card at once. The background task refreshes again
            // once a thumbnail exists.
            RefreshHelpCenter();
            Status.Text = $"📖 “{title}” is on the Help Center shelf.";
        }

        /// <summary>Takes one video OFF the Help Center shelf — out of its chain only (the file stays,
        /// so ↶ undo puts it back in its old place).</summary>
        private void RemoveHelpVideo(Block b)
        {
            long chainId = HelpChainId();
            // Without a chain there is nothing to take the block out of, so the click does
            // nothing.
            if (chainId <= 0) return;
            // The order is captured before removal so the undo can rebuild the block's old
            // position.
            var order = _store.GetChainOrder(chainId);
            // Only the chain link is dropped, and the block and its file stay in the store.
            _store.RemoveBlocksFromChain(chainId, new[] { b.Id });
            Log.Write($"[help] \"{b.Title}\" (block {b.Id}) off the Help Center shelf");
            RefreshHelpCenter();
            // The title is cut to 32 characters by Squeeze for the undo message. The closure keeps
            // `order`, `chainId` and `b` alive until undo runs.
            ShowUndoFor("“" + Squeeze(b.Title, 32) + "” left the Help Center", () =>
            {
                // The chain may have been deleted between the removal and the undo, and then there
                // is nothing to re-add into.
                if (_store.GetChain(chainId) == null) { Status.Text = "📖 The Help Center's chain is gone — nothing to put it back into."; return; }
                _store.AddExistingToChain(chainId, b.Id);
                var now = _store.GetChainOrder(chainId);
                // Saved ids still present keep their old order, and ids added since are appended
                // after them. For example, if the saved order is [5,7,9] and now is [5,9,11,7],
                // the result is [5,7,9,11].
                var restored = order.Where(now.Contains).Concat(now.Where(x => !order.Contains(x))).ToList();
                // The order is applied only when the rebuilt list matches the current one item for
                // item. A repeated id would make the counts differ and leave the order as
                // AddExistingToChain placed it.
                if (restored.Count == now.Count) _store.SetChainOrder(chainId, restored);
                RefreshHelpCenter(); Log.Write($"[help] \"{b.Title}\" back on the Help Center shelf");
            });
        }
    }
}
