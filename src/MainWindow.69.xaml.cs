/*
 * Audits the stored covers of music blocks in the background and, in fix mode, repairs them, and
 * also animates a tile's handoff onto the second stage. The audit groups blocks by song file,
 * keeps or restores each file's embedded cover, and otherwise asks the web or removes the cover,
 * logging each decision under [musicart]. A shared running flag allows only one audit at a time
 * and is cleared in a finally block. StageHandoff carries one handoff's state: RevealEmptyStage
 * sets up and shows the stage, and DrawHandoffArrow grows an accent-coloured arrow from the source
 * tile down to the stage frame.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Recall
{
    public partial class MainWindow : Window
    {
        /// <summary>dev:musicart's audit: AuditMusicArtAsync checks the covers music blocks wear and
        /// writes the snapshot "dev:musicart restore" reads; one runs at a time, in the background.</summary>
        private string MusicArtAuditStart(bool fix)
        {
            // The flag is set here and cleared only in the audit's finally block, so a second call
            // during a run returns at once without starting work.
            if (_artAuditRunning) return "already running";
            _artAuditRunning = true;
            // The task is discarded, so the audit's own catch and finally are the only place its
            // errors and its summary show up.
            _ = Task.Run(() => AuditMusicArtAsync(fix));
            return fix ? "fix started — see [musicart] lines" : "dry run started — see [musicart] lines";
        }

        private async Task AuditMusicArtAsync(bool fix)
        {
            // These counters feed the summary line in the finally block, so a run that stops early
            // still reports what it got through.
            int alreadyOwn = 0, toOwn = 0, fromWeb = 0, refound = 0, takenOff = 0, unplugged = 0, noArtist = 0;
            var clock = Stopwatch.StartNew();
            try
            {
                try
                {
                    // Only blocks with a non-empty stored cover path take part; blocks without one
                    // are never touched.
                    var rows = BgStore.Use(s => s.SongRows()).Where(r => !string.IsNullOrEmpty(r.Item4)).ToList();
                    string shots = BgStore.Use(s => s.ShotsDir);
                    // Blocks are grouped by file path ignoring case, so blocks that differ only in
                    // path case share one check and one download.
                    var files = rows.GroupBy(r => r.Item3, StringComparer.OrdinalIgnoreCase).ToList();
                    Log.Write($"[musicart] {(fix ? "FIX" : "DRY")}: {files.Count} song file(s) wear a stored cover ({rows.Count} block(s))");
                    if (fix)
                    {
                        // Fix mode writes a timestamped snapshot of every id and cover path before
                        // anything changes, giving the restore command the prior state.
                        string snapshot = Path.Combine(BgStore.Use(s => s.DataDir), $"musicart-snapshot-{DateTime.Now:yyyyMMdd-HHmmss}.json");
                        File.WriteAllText(snapshot, JsonSerializer.Serialize(rows.Select(r => new { id = r.Item1, shot = r.Item4 })));
                        Log.Write($"[musicart] snapshot of {rows.Count} cover path(s) → {snapshot}");
                    }

                    foreach (var group in files)
                    {
                        string file = group.Key;
                        var ids = group.Select(r => r.Item1).ToList();
                        // Files on a missing drive are counted and skipped, so their blocks keep
                        // whatever cover they wear.
                        if (!SafeExists(file))
                        {
                            unplugged++;
                            continue;
                        }

                        byte[] cover = EmbeddedCover(file);
                        if (cover != null)
                        {
                            // A block counts as wrong when its stored cover can't be decrypted or
                            // its bytes differ from the file's embedded cover. A group where every
                            // block already matches is left alone.
                            var wrong = group.Where(r =>
                            {
                                byte[] stored = ShotCrypto.DecryptFile(r.Item4);
                                return stored == null || !stored.AsSpan().SequenceEqual(cover);
                            }).ToList();
                            if (wrong.Count == 0)
                            {
                                alreadyOwn++;
                                continue;
                            }
                            toOwn++;
                            Log.Write($"[musicart] {(fix ? "→ file's own cover" : "would wear its file's own cover")}: \"{Trunc(group.First().Item2, 40)}\" — block(s) {string.Join(",", wrong.Select(r => r.Item1))} (old: {string.Join(", ", wrong.Select(r => Path.GetFileName(r.Item4)))})");
                            if (fix)
                                WearCover(wrong.Select(r => r.Item1).ToList(), cover, "file", shots);
                            continue;
                        }

                        fromWeb++;
                        // Prefers a block whose Item5 starts with the music note as the source of
                        // song details. If none matches, FirstOrDefault yields the default tuple,
                        // whose Item1 is 0, and the first block of the group is used instead.
                        var lead = group.FirstOrDefault(r => r.Item5.StartsWith("🎵"));
                        if (lead.Item1 == 0)
                            lead = group.First();
                        var (title, artist, album) = PhoneSongParts(lead.Item2, file, lead.Item5);
                        if (artist.Length == 0)
                            noArtist++;

                        if (!fix)
                        {
                            // The counter is raised before this test, so only the first 60
                            // web-sourced groups are logged. The rest still count in the summary.
                            if (fromWeb <= 60)
                                Log.Write($"[musicart] would re-check: \"{title}\" by \"{artist}\" on \"{album}\" — block(s) {string.Join(",", ids)} wear {Path.GetFileName(group.First().Item4)}");
                            continue;
                        }

                        byte[] found = null;
                        if (artist.Length > 0)
                        {
                            int rests = 0;
                            // Every attempt waits 2.5 s first. A transient failure rests rests
                            // minutes and tries again, so after five failed attempts the rests
                            // total 1+2+3+4 = 10 minutes and ++rests reaches 5, which ends the
                            // loop.
                            while (true)
                            {
                                await Task.Delay(2500);
                                found = await PosterFetch.FetchMusicAsync(artist, album, title);
                                if (found != null || !PosterFetch.LastWasTransient || ++rests > 4)
                                    break;
                                Log.Write($"[musicart] the web said wait ({(PosterFetch.LastWasOffline ? "offline" : "throttled")}) — resting {rests} min");
                                await Task.Delay(TimeSpan.FromMinutes(rests));
                            }
                            // A failure that is still transient stops the whole audit rather than
                            // taking covers off, so blocks not yet reached keep their covers.
                            if (found == null && PosterFetch.LastWasTransient)
                            {
                                Log.Write("[musicart] the web still isn't answering — stopping; nothing more was changed. Run it again later.");
                                break;
                            }
                        }

                        if (found != null)
                        {
                            WearCover(ids, found, "web", shots);
                            refound++;
                            Log.Write($"[musicart] ✓ \"{title}\" by \"{artist}\" — a real cover (old: {string.Join(", ", group.Select(r => Path.GetFileName(r.Item4)))})");
                        }
                        else
                        {
                            // With no cover found, or no artist to search by, every block in the
                            // group loses its cover path and gets poster state 3 in a single store
                            // call.
                            BgStore.Use(s =>
                            {
                                foreach (long id in ids)
                                {
                                    s.UpdateScreenshotPath(id, "");
                                    s.SetPosterState(id, 3);
                                }
                            });
                            takenOff++;
                            Log.Write($"[musicart] ✕ \"{title}\" by \"{(artist.Length > 0 ? artist : "?")}\" — no cover is surely its; the one it wore is off (old: {string.Join(", ", group.Select(r => Path.GetFileName(r.Item4)))})");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("[musicart] " + ex.Message);
                }
            }
            finally
            {
                // This runs even after the early stop or an exception, so a later start is never
                // locked out.
                _artAuditRunning = false;
                Log.Write($"[musicart] {(fix ? "FIX" : "DRY")} done in {clock.Elapsed.TotalSeconds:0}s — {alreadyOwn} already their file's own · {toOwn} {(fix ? "now wear" : "would wear")} their file's own · {fromWeb} came from the web ({noArtist} with no artist known){(fix ? $": {refound} re-found strictly, {takenOff} taken off" : "")} · {unplugged} on a drive that isn't plugged in (left alone)");
                if (fix)
                    Dispatcher.BeginInvoke(new Action(ReloadAfterArtFix));
            }
        }

        private sealed partial class StageHandoff
        {
            /// <summary>
            /// The fields describe one handoff: the block and chain being moved, the stage view
            /// models, whether the stage was already open, the source tile and its accent colour,
            /// and a generation number.
            /// </summary>
            public BlockVM vm;
            public MainWindow owner;
            public long chainId;
            public ChainVM emptyVm;
            public bool wasOpen;
            public FrameworkElement srcTile;
            public Color accentColor;
            public string chainName;
            public int gen;
            public ChainVM realVm;

            internal bool IsSourceBlock(BlockVM b)
            {
                // Matches blocks by their source's Id rather than by view-model instance.
                return b.Source.Id == vm.Source.Id;
            }

            internal void HideChipForStage()
            {
                owner.HideLegendChip(false, true);
            }

            internal void RevealEmptyStage()
            {
                owner.DiscardUnnamedPlaylist();
                // Points the second stage at this chain with no playlist and focuses the
                // handed-off block's source. The cleared-by-user flag is reset.
                owner._secondChainId = chainId;
                owner._secondPlaylistId = 0;
                owner._secondFocusId = vm.Source.Id;
                owner._stageUserCleared = false;
                owner.StageEmptyPanel.Visibility = Visibility.Collapsed;
                try
                {
                    // Remembering the last stage chain is best effort: a failed write is swallowed
                    // so the stage still appears.
                    owner._store.SetSetting("stage:last", chainId.ToString());
                }
                catch
                {
                }
                owner.LabelStageClear();
                // Removing the opacity animation first lets the local value of 1 take effect,
                // since a running or held animation would override it.
                owner.SecondHost.BeginAnimation(UIElement.OpacityProperty, null);
                owner.SecondHost.Opacity = 1;
                owner.RevealSecondStage(emptyVm);
                // The height lock only grows, taking the frame's current height when the stage was
                // already open, so reusing the stage doesn't shrink it. The minimum height is
                // never below 210.
                owner._stageHeightLock = Math.Max(owner._stageHeightLock, wasOpen ? owner.SecondFrame.ActualHeight : 0);
                if (wasOpen)
                    owner.SecondFrame.MinHeight = Math.Max(210, owner._stageHeightLock);
                // Queued at Loaded priority, so the chip is shown on the stage after layout of the
                // newly revealed stage.
                owner.Dispatcher.BeginInvoke(new Action(ShowChipOnStage), DispatcherPriority.Loaded);
            }

            internal void ShowChipOnStage()
            {
                owner.HideLegendChip(true, false);
            }

            internal void DrawHandoffArrow()
            {
                // Clears any running MaxHeight animation so the fixed values below hold.
                owner.SecondFrame.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                owner.SecondFrame.MaxHeight = FavWidth;
                owner.SecondFrame.MinHeight = Math.Max(210, owner._stageHeightLock);
                // A hidden source tile gets no arrow, but the frame sizes above are still applied.
                if (!srcTile.IsVisible)
                    return;

                // The start point is the tile's bottom centre plus 2 px, in FxLayer coordinates so
                // it shares a space with the frame top. For example, a tile ending at y 100 above
                // a frame top at 300 gives from.Y 102 and length 194. The length is never below
                // 24.
                Point from = srcTile.TranslatePoint(new Point(srcTile.ActualWidth / 2, srcTile.ActualHeight + 2), owner.FxLayer);
                double frameTop = owner.SecondFrame.TranslatePoint(new Point(0, 0), owner.FxLayer).Y;
                double length = Math.Max(24, frameTop - from.Y - 4);

                // The overlay ignores hit testing, so clicks pass through the arrow to the
                // controls below.
                var canvas = new Canvas { IsHitTestVisible = false };
                var stem = new System.Windows.Shapes.Rectangle
                {
                    Width = 6,
                    Height = 0,
                    RadiusX = 3,
                    RadiusY = 3,
                    Fill = new LinearGradientBrush(Color.FromArgb(64, accentColor.R, accentColor.G, accentColor.B), accentColor, 90),
                    Effect = new DropShadowEffect { Color = accentColor, BlurRadius = HandoffMargin, ShadowDepth = 0, Opacity = 0.9 }
                };
                Canvas.SetLeft(stem, from.X - 3);
                Canvas.SetTop(stem, from.Y);

                var head = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M 0,0 L 28,0 L 14,18 Z"),
                    Fill = new SolidColorBrush(accentColor),
                    Effect = new DropShadowEffect { Color = accentColor, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.9 }
                };
                Canvas.SetLeft(head, from.X - HandoffMargin);
                Canvas.SetTop(head, from.Y - 8);

                canvas.Children.Add(stem);
                canvas.Children.Add(head);
                owner.FxLayer.Children.Add(canvas);
                // Kept on the window and handed to WatchArrowSource with the tile, so the arrow
                // can be reached after this method returns.
                owner._showArrow = canvas;
                owner.WatchArrowSource(srcTile);

                var duration = TimeSpan.FromMilliseconds(700);
                var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
                // Stem and head share one 700 ms ease-in-out. The stem grows from 0 to length
                // while the head slides from 8 px above the start to LaneArrowGap above its end,
                // so the tip travels with the growing stem.
                stem.BeginAnimation(FrameworkElement.HeightProperty, new DoubleAnimation(0, length, duration) { EasingFunction = ease });
                head.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(from.Y - 8, from.Y + length - LaneArrowGap, duration) { EasingFunction = ease });
            }
        }
    }
}
