using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


namespace Recall;

/// <summary>Promotional films for the web page, made from the real demo chains and rendered
/// offscreen: one word → every photo found (`MakeSearchWordFilm`), one photo found
/// (`MakeFindPhotoFilm`), and a minute of highlights (`MakeSixtySecondsFilm`).
/// The films go to `site\HelpVideos\{search-a-word,...}.mp4`.</summary>
public partial class MainWindow
{
#region episode visuals — background + chapter title (themed for the film)
    /// <summary>Sky→dusk background + big chapter title, like a tiny film titles card.
    /// Returns its tick for the card's time (logo rises, title fades in, subtitle last).</summary>
    static (Grid card, Action<double> tick) FilmTitle(string title, string sub)
    {
        var bg = new LinearGradientBrush(Color.FromRgb(18, 18, 38), Color.FromRgb(72, 26, 34), 30);
        var card = new Grid { Background = bg };
        var logo = new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/zalvemex-256.png")),
            Width = 190, Height = 190, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new ScaleTransform(1, 1),
        };
        var head = new TextBlock
        {
            Text = title, FontFamily = new FontFamily("Bahnschrift"), FontSize = 70, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
            RenderTransform = new TranslateTransform(),
        };
        var line = new TextBlock
        {
            Text = sub, FontFamily = new FontFamily("Bahnschrift"), FontSize = 34, Foreground = Ui.Brush("#F4B183"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 1500,
        };
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(logo);
        stack.Children.Add(new Border { Height = 36 });
        stack.Children.Add(head);
        stack.Children.Add(line);
        card.Children.Add(stack);
        return (card, t =>
        {
            // The logo grows from 0.82 to full size and fades in between 0.1 s and 0.9 s of the
            // card's time.
            var r = Sm(Sg(t, 0.1, 0.9));
            var sc = (ScaleTransform)logo.RenderTransform; sc.ScaleX = sc.ScaleY = Lp(0.82, 1, r); logo.Opacity = r;
            // The title fades in and rises 24 px into place between 0.6 s and 1.4 s, and the
            // subtitle follows from 1.2 s to 2 s.
            head.Opacity = Sm(Sg(t, 0.6, 1.4)); ((TranslateTransform)head.RenderTransform).Y = Lp(24, 0, Sm(Sg(t, 0.6, 1.4)));
            line.Opacity = Sm(Sg(t, 1.2, 2));
        });
    }
    /// <summary>End card: the same gradient background, with the end-card image from the
    /// kit's tools folder over it when there is one.</summary>
    static Grid FilmEnd(FilmKit kit)
    {
        var card = new Grid { Background = new LinearGradientBrush(Color.FromRgb(18, 18, 38), Color.FromRgb(72, 26, 34), 30) };
        var eg = Path.Combine(kit.Tools, "endcard.png");
        // Without the image the card is the bare gradient.
        if (File.Exists(eg)) card.Children.Add(new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(eg)), Stretch = System.Windows.Media.Stretch.UniformToFill });
        return card;
    }
#endregion
#region episode: search a word — every photo it's in, and how you'd find one (REAL chains)

    /// <summary>The search episode's world: header bar, the search capsule (hidden at first) with
    /// its hint and typed text, the lane of hits below it, and a camera on the whole.</summary>
    FilmSearch FilmSearchWorld(string word, IList<BlockVM> hits, double laneScale)
    {
        var f = new FilmSearch { Word = word };
        f.World = new Canvas { Width = 1920, Height = 1080, Background = Ui.Brush("#F1EFE8") };
        f.World.Children.Add(FilmHeaderBar());
        f.Typed = new TextBlock { FontFamily = new("Segoe UI"), FontSize = 30, Foreground = Ui.Brush("#1C2230"), VerticalAlignment = VerticalAlignment.Center };
        f.Hint = new TextBlock { Text = "Find anything you have ever seen…", FontFamily = new("Segoe UI"), FontSize = 30, FontStyle = FontStyles.Italic, Foreground = Ui.Brush("#8A8F9B"), VerticalAlignment = VerticalAlignment.Center };
        var goBadge = new Border { CornerRadius = new CornerRadius(12), Background = Ui.Brush("#E1662B"), Padding = new Thickness(18, 8, 20, 9), Margin = new Thickness(0, 0, 18, 0) };
        goBadge.Child = new TextBlock { Text = "🔍  SEARCH", FontFamily = new("Segoe UI"), FontSize = 22, FontWeight = FontWeights.Black, Foreground = Brushes.White };
        // Hint and typed text share one grid cell, so the typed text is drawn over the hint.
        var field = new Grid(); field.Children.Add(f.Hint); field.Children.Add(f.Typed);
        var bar = new DockPanel(); DockPanel.SetDock(goBadge, Dock.Left); bar.Children.Add(goBadge); bar.Children.Add(field);
        f.Capsule = new Border
        {
            Width = 1100, CornerRadius = new CornerRadius(20), Background = Brushes.White, BorderBrush = Ui.Brush("#D6DAE2"), BorderThickness = new(2),
            Padding = new Thickness(12, 10, 18, 10), Child = bar, Opacity = 0,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.18 },
        };
        Canvas.SetLeft(f.Capsule, 410); Canvas.SetTop(f.Capsule, 170);
        f.World.Children.Add(f.Capsule);
        // The chain starts empty and is filled with the given hits. MarkChainRuns then sets the
        // first/last labels on the lane's tiles.
        var chain = ChainVM.SearchChain(word, []); chain.Blocks.AddRange(hits); MarkChainRuns(chain);
        f.Lane = FilmLane(chain.FilteredBlocks, laneScale);
        Canvas.SetTop(f.Lane, 300);
        f.World.Children.Add(f.Lane);
        f.Cam = new(f.World);
        return f;
    }

    /// <summary>A stack of real chains for the overview films: each chain's name and block count
    /// as a header in its accent colour, above its own lane of tiles, one row per chain.</summary>
    (Canvas world, FilmCam cam, List<(Border head, ItemsControl lane)>) FilmChainWorld(
        IList<(string name, string accent, IList<BlockVM> tiles)> chains, double laneScale,
        double top, double rowGap)
    {
        var world = new Canvas { Width = 1920, Height = 1080, Background = Ui.Brush("#F1EFE8") };
        world.Children.Add(FilmHeaderBar());
        var made = new List<(Border, ItemsControl)>();
        // Each chain row sits rowGap lower than the last, and its lane starts 70 px below its
        // header.
        double t = top;
        foreach (var (name, accent, tiles) in chains)
        {
            var head = new Border
            {
                CornerRadius = new CornerRadius(16), Background = Brushes.White,
                BorderBrush = Ui.Brush(accent), BorderThickness = new Thickness(3),
                Padding = new Thickness(22, 8, 24, 10), Opacity = 0,
                Child = new TextBlock
                {
                    Text = $"{name}   ·   {tiles.Count} blocks", FontFamily = new("Segoe UI"),
                    FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Ui.Brush(accent),
                },
            };
            Canvas.SetLeft(head, 70); Canvas.SetTop(head, t);
            var chain = ChainVM.SearchChain(name, []); chain.Blocks.AddRange(tiles);
            MarkChainRuns(chain);   // keep first/last labels on every lane
            var lane = FilmLane(chain.FilteredBlocks, laneScale);
            Canvas.SetLeft(lane, 70); Canvas.SetTop(lane, t + 70);
            world.Children.Add(head); world.Children.Add(lane);
            made.Add((head, lane));
            t += rowGap;
        }
        return (world, new(world), made);
    }

    /// <summary>The scene around a world canvas, clipped to its bounds.</summary>
    static Grid FilmScene(Canvas world) => new() { ClipToBounds = true, Children = { world } };

    /// <summary>The just-opened picture, big: a dark caption bar with its name above the
    /// picture itself.</summary>
    static Grid FilmOpened(string pic, string name)
    {
        var g = new Grid { Background = Ui.Brush("#0B0C10") };
        g.Children.Add(new Image { Source = FilmBitmap(pic, FilmW), Stretch = System.Windows.Media.Stretch.Uniform, Margin = new(0, 64, 0, 0) });
        var bar = new Border
        {
            Height = 64, VerticalAlignment = VerticalAlignment.Top, Background = Ui.Brush("#1A1C22"),
            Padding = new(26, 0, 26, 0),
            Child = new TextBlock { Text = "🖼  " + name, FontFamily = new("Segoe UI"), FontSize = 24, Foreground = Ui.Brush("#E6E8EE"), VerticalAlignment = VerticalAlignment.Center },
        };
        g.Children.Add(bar); return g;
    }

#endregion
#region film rendering — each scene as a silent .mp4, rendered exactly at 30fps

    /// <summary>Render a film to mp4 — async, so the UI stays alive for the whole render.
    /// For each
    /// 30fps frame the episode's <c>apply</c> sets its own elements at exact t, then
    /// the whole scene is rendered offscreen. The await yields every 6 frames so the dispatcher
    /// breathes; the rgba stream goes to ffmpeg's stdin.</summary>
    async Task<string> FilmRender(FilmKit kit, string file, double secs, double posterAt, Action<double> apply)
    {
        var sw = Stopwatch.StartNew();
        // straight into the repo's own site pages — rendering is the last step —
        // falling back to HelpDir when there's no repo
        var repoVideos = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "HelpVideos"));
        if (!Directory.Exists(repoVideos)) repoVideos = HelpDir;
        Directory.CreateDirectory(repoVideos);
        var outMp4 = Path.Combine(repoVideos, file);
        // ffmpeg writes to a side file and only a clean exit moves it over the real name, so a
        // failed render never replaces the previous video.
        var tmp = outMp4 + ".part.mp4";
        // + a poster: the frame at posterAt, saved half-size as a jpg beside the video
        var poster = Path.ChangeExtension(outMp4, ".jpg");
        var psi = new ProcessStartInfo(VideoKit.FfmpegPath,
            $"-y -f rawvideo -pix_fmt bgra -s {FilmW}x{FilmH} -r {30} -i - " +
            $"-c:v libx264 -preset medium -crf 18 -pix_fmt yuv420p -movflags +faststart \"{tmp}\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true };
        using var ff = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg didn't start");
        var errTail = new System.Text.StringBuilder();
        // Keeps only the tail of ffmpeg's stderr for the error message: past 4000 chars the oldest
        // 2000 are dropped. The lock is there because these events arrive off the UI thread.
        ff.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (errTail) { errTail.AppendLine(e.Data); if (errTail.Length > 4000) errTail.Remove(0, 2000); } };
        ff.BeginErrorReadLine();
        var rtb = new RenderTargetBitmap(FilmW, FilmH, 96, 96, PixelFormats.Pbgra32);
        // Pbgra32 is 4 bytes per pixel, so one frame is FilmW*4*FilmH bytes with a stride of
        // FilmW*4. This must match the bgra format and size handed to ffmpeg.
        var buf = new byte[FilmW * 4 * FilmH];
        // One frame per 1/30 s, truncated: secs 12 gives 360 frames, t running 0 to 11.966.
        int total = (int)(secs * 30);
        for (int f = 0; f < total; f++)
        {
            double t = f / 30.0;
            // The order is set by hand: the episode sets its elements first, then the kit's own
            // per-frame state, then layout. Only after that does the render see a consistent
            // frame.
            apply(t);
            kit.Frame(t);
            kit.Stage.UpdateLayout();
            rtb.Clear();                 // Render() draws OVER what the bitmap already holds —
            rtb.Render(kit.Stage);       // without the Clear the frames would pile up on each other
            rtb.CopyPixels(buf, FilmW * 4, 0);
            await ff.StandardInput.BaseStream.WriteAsync(buf);
            // The poster is written on the first frame whose index equals posterAt*30 truncated;
            // posterAt 6.0 gives frame 180. If posterAt is at or past secs, no poster is written
            // on this run.
            if (f == (int)(posterAt * 30))
            {
                var je = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 88 };   // the shown poster is half-size
                je.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(
                    new System.Windows.Media.Imaging.TransformedBitmap(rtb, new ScaleTransform(0.5, 0.5))));
                using var fs = File.Create(poster); je.Save(fs);
            }
            // Yielding at Background priority lets input and rendering run between frames; every
            // 6th frame is 5 yields per second of film.
            if (f % 6 == 0) await Dispatcher.Yield(DispatcherPriority.Background);     // keep the UI alive for the whole render
            if (f % 150 == 0) Log.Write($"[film] {file} frame {f}/{total} · {sw.Elapsed.TotalSeconds:0} s");
        }
        // Closing stdin is ffmpeg's end-of-input signal. Without it WaitForExitAsync would never
        // return.
        ff.StandardInput.Close();
        await ff.WaitForExitAsync();
        // A zero exit alone is not trusted: the part file must also exist before it is moved.
        if (ff.ExitCode != 0 || !File.Exists(tmp)) throw new InvalidOperationException($"ffmpeg exit {ff.ExitCode}: {errTail}");
        File.Move(tmp, outMp4, overwrite: true);
        // straight into the PUBLISHED folder too — rendering is what puts it on the page
        try
        {
            // The copy is skipped when the render already went into HelpDir, so a file is never
            // copied onto itself. Paths are compared case-insensitively, as on Windows.
            if (!string.Equals(Path.GetFullPath(repoVideos), Path.GetFullPath(HelpDir), StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(HelpDir);
                File.Copy(outMp4, Path.Combine(HelpDir, file), overwrite: true);
                if (File.Exists(poster)) File.Copy(poster, Path.Combine(HelpDir, Path.GetFileName(poster)), overwrite: true);
            }
        }
        catch (Exception ex) { Log.Write("[film] copy beside the build: " + ex.Message); }
        // The size is reported in MB: bytes / 1024 / 1024.0, so 3,145,728 bytes shows as 3.0 MB.
        return $"{outMp4} ({new FileInfo(outMp4).Length / 1024 / 1024.0:0.0} MB, {total} frames in {sw.Elapsed.TotalSeconds:0} s)";
    }
    /// <summary>The scene's one settle pass: layout at film size, lanes centred, and a beat for
    /// tile layout + icon/thumb loading — every episode's opening.</summary>
    static async Task FilmSettle(FilmKit kit, IEnumerable<ItemsControl> centred, IEnumerable<BlockVM> tiles)
    {
        kit.Stage.Measure(new(FilmW, FilmH));
        kit.Stage.Arrange(new(0, 0, FilmW, FilmH));
        kit.Stage.UpdateLayout();
        // centre every lane horizontally on the film, at least 40 px from the left edge
        foreach (var lane in centred)
            Canvas.SetLeft(lane, Math.Max(40, (FilmW - lane.DesiredSize.Width) / 2));
        kit.Stage.UpdateLayout();
        foreach (var v in tiles) { _ = v.AppIcon; _ = v.Thumb; }    // touch each tile's icon and thumbnail so they start loading
        // Fixed wait, not a completion signal: slower loads may still be in flight when filming
        // starts.
        await Task.Delay(2200);     // let the visual tree arrange + the app icons and the real thumbnails load
        kit.Stage.UpdateLayout();
    }    /// <summary>Prefer a .jpg tile whose title names a catch, so the film lingers on the fish;
    /// else the third tile (or the last, if there are fewer).</summary>
    static int FilmPickFish(IList<BlockVM> tiles)
    {
        for (int i = 0; i < tiles.Count; i++)
        {
            var n = (tiles[i].Source.Title ?? "").ToLowerInvariant();
            // The titles are lowercased above, so these matches ignore case. A "fish" title that
            // also says "rod" is passed over.
            if (n.EndsWith(".jpg") && (n.Contains("bass") || n.Contains("trout") || n.Contains("catch") || (n.Contains("fish") && !n.Contains("rod")))) return i;
        }
        // With one or two tiles this picks the last. An empty list gives -1.
        return Math.Min(2, tiles.Count - 1);
    }    /// <summary>Dev-mode films from the real demo library (DemoChains beside the build):
    /// <c>which</c> picks "search", "photo", "60" or "demo" for all three; each is rendered
    /// with its poster, silent and 30fps.</summary>
    async void DevMakeDemoFilms(string which)
    {
        // Guards against a second render starting while the first is awaiting. The flag is cleared
        // in finally, so even a failed render frees it.
        if (_filming) { Log.Write("[film] already rendering"); return; }
        _filming = true;
        try
        {
            // Stops only when every demo chain is empty. Any one chain with pictures lets the
            // films run.
            if (DemoChains.All(c => DemoPictures(c.Folder).Count == 0))
            { Log.Write("[film] no demo pictures beside the build (DemoChains\\) — nothing to film"); return; }
            // With "demo" all three run in order, one after another, never at once.
            if (which is "search" or "demo") Log.Write("[film] → " + await MakeSearchWordFilm());
            if (which is "photo" or "demo") Log.Write("[film] → " + await MakeFindPhotoFilm());
            if (which is "60" or "demo") Log.Write("[film] → " + await MakeSixtySecondsFilm());
        }
        catch (Exception ex) { Log.Write("[film] failed: " + ex); }
        finally { _filming = false; }
    }
#endregion

#region frames

    async Task<string> MakeSearchWordFilm()
    {
        var t = await FilmDemoTiles();
        // the fishing trip's photos stand in as the hits for "fish"
        var hits = t["fishing-trip"].Where(v => v.Source.AppName == "Image").Take(6).ToList();
        var kit = new FilmKit();
        var s = FilmSearchWorld("fish", hits, 1.9);
        var scene = kit.Add(FilmScene(s.World));
        await FilmSettle(kit, [s.Lane], hits);
        kit.Caps.Add((0.5, 5.4, "Type one word…"));
        kit.Caps.Add((5.6, 11.4, "…and every photo of it lines up — whatever the file is called."));
        // Each key is a time in seconds with a cursor position. Positions are given as lambdas, so
        // the capsule's screen point is read at play time, after layout and camera moves.
        kit.Keys.Add(new(0.4, () => new(1560, 900)));
        kit.Keys.Add(new(0.95, () => s.Cam.ToScreen(FilmMid(s.Capsule, s.World)) + new Vector(-140, 0)));
        // The same spot again shortly after, with the extra flag set on this key.
        kit.Keys.Add(new(1.1, () => s.Cam.ToScreen(FilmMid(s.Capsule, s.World)) + new Vector(-140, 0), true));
        kit.Keys.Add(new(3.4, () => new(1640, 960)));                               // slides off
        kit.CursorAlpha = t => t > 0.3 && t < 11.5 ? scene.Opacity : 0;
        return await FilmRender(kit, "search-a-word.mp4", 12, 6.0, t =>
        {
            // Fades in over 0 to 0.4 s and out over 11.5 to 12 s. The cursor alpha above follows
            // this opacity.
            scene.Opacity = Sm(Sg(t, 0, 0.4)) * (1 - Sm(Sg(t, 11.5, 12.0)));
            s.Frame(t, 1.3, 2.3);
            s.Cam.Look(new Point(960, 520), Lp(1.0, 1.05, Sm(Sg(t, 2, 12))));
        });
    }
#endregion
}
