/*
 * Shows the current track's screenshot as cover art on the music tile, with a tiny 28-pixel copy
 * of it as a faded backdrop. It also briefly flashes the tile, picks shuffle indices and starts
 * the periodic filer timer. PaintTrackArt decodes both images on a pool thread and hands them to
 * ShowArt through the dispatcher. The shared _artGen counter lets only the latest request reach
 * ShowArt.
 */
#pragma warning disable CS8600, CS8602
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using Microsoft.Win32;

namespace Recall
{
    public partial class MainWindow : Window
    {
        // Loads the track's screenshot as cover art off the UI thread; a newer
        // request supersedes an older one still loading.
        private void PaintTrackArt(Block t)
        {
            if (_musicLabel == null)
            {
                return;
            }
            // Each call takes a fresh generation. If requests 5 and 6 overlap and 5 finishes last,
            // its callback sees _artGen == 6 and is dropped.
            int gen = ++_artGen;
            string shot = t?.ScreenshotPath;
            // The missing-file path has already bumped _artGen, so a slower earlier load cannot
            // overwrite the cleared art.
            if (string.IsNullOrEmpty(shot) || !File.Exists(shot))
            {
                ShowArt(null, null);
                return;
            }
            // Decodes at 1.6 times the display size but never below 96 px. For example, 40 px
            // gives 64, so 96 is used, and 80 px gives 128.
            int big = (int)Math.Max(96d, _musicArtPx * 1.6);
            Task.Run(() =>
            {
                BitmapSource art = null;
                BitmapSource wash = null;
                // Any decode failure leaves the bitmaps null, and ShowArt then falls back to the
                // gradient and an empty backdrop.
                try
                {
                    art = ShotCrypto.LoadBitmapMax(shot, big, default(bool?));
                    wash = ShotCrypto.LoadBitmapMax(shot, 28, default(bool?));
                    // The bitmaps are created on a pool thread, and only frozen WPF objects can be
                    // used from the UI thread.
                    if (art != null && art.CanFreeze && !art.IsFrozen)
                    {
                        art.Freeze();
                    }
                    if (wash != null && wash.CanFreeze && !wash.IsFrozen)
                    {
                        wash.Freeze();
                    }
                }
                catch
                {
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (gen == _artGen)
                    {
                        ShowArt(art, wash);
                    }
                }));
            });
        }

        private void ShowArt(BitmapSource art, BitmapSource wash)
        {
            if (_musicLabel != null)
            {
                Brush fill;
                // No art restores the LabelGrad gradient instead of leaving the previous track's
                // image.
                if (art == null)
                {
                    fill = LabelGrad;
                }
                else
                {
                    var artBrush = new ImageBrush(art) { Stretch = Stretch.UniformToFill };
                    fill = Frozen(artBrush);
                }
                _musicLabel.Fill = fill;
            }
            if (_musicBackdrop != null)
            {
                Brush background;
                if (wash == null)
                {
                    background = null;
                }
                else
                {
                    var washBrush = new ImageBrush(wash) { Stretch = Stretch.UniformToFill };
                    background = Frozen(washBrush);
                }
                _musicBackdrop.Background = background;
                // Fades the backdrop to 0.42 opacity when a wash exists, or to fully transparent
                // when it does not.
                var fade = new DoubleAnimation(wash != null ? 0.42 : 0d, TimeSpan.FromMilliseconds(420))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                _musicBackdrop.BeginAnimation(UIElement.OpacityProperty, fade);
            }
        }

        // A press flashes the tile border and gives the track counter a small hop.
        private void PulseMusicTile()
        {
            try
            {
                if (_musicTile != null)
                {
                    // Stores the current border so the timer can restore it after 420 ms.
                    Brush was = _musicTile.BorderBrush;
                    _musicTile.BorderBrush = Frozen(new SolidColorBrush(Color.FromRgb(255, 201, 74)));
                    var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(420) };
                    t.Tick += (_, _) =>
                    {
                        t.Stop();
                        if (_musicTile != null)
                        {
                            _musicTile.BorderBrush = was;
                        }
                    };
                    t.Start();
                }
                // The hop runs only when the counter text sits directly in a Border whose
                // RenderTransform is a ScaleTransform. It scales from 1.25 back to 1.
                if (_musicCountText?.Parent is Border countBorder
                    && countBorder.RenderTransform is ScaleTransform scale)
                {
                    var hop = new DoubleAnimation(1.25, 1d, TimeSpan.FromMilliseconds(320))
                    {
                        EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
                    };
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, hop);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, hop);
                }
            }
            catch
            {
            }
        }

        private int ShuffleNext()
        {
            // With zero or one track there is nothing to shuffle to, so index 0 is returned.
            if (_musicTracks.Count <= 1)
            {
                return 0;
            }
            int next;
            // Redraws until the index differs from the playing one. With at least two tracks this
            // ends and never repeats the same track twice in a row.
            do
            {
                next = _shuffleRng.Next(_musicTracks.Count);
            } while (next == _musicIdx);
            return next;
        }

        private void ScheduleMusicFiler()
        {
            // Setting the environment variable to "1" shortens the first run delay from 60 to 15
            // seconds.
            _musicFilerTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(Environment.GetEnvironmentVariable("ZALVEMEX_MUSICFILER_DRY") == "1" ? 15 : 60)
            };
            _musicFilerTimer.Tick += (_, _) =>
            {
                // After the first tick every later run comes 30 minutes apart.
                _musicFilerTimer.Interval = TimeSpan.FromMinutes(30);
                RunMusicFiler();
            };
            _musicFilerTimer.Start();
        }
    }
}
