/*
 * Produces a 48-second 1920×1080 help film. It builds five scenes out of the app's real widgets on
 * an off-screen Grid stage, poses them frame by frame through a FilmRig, renders each frame to a
 * bitmap and streams the raw BGRA pixels into an ffmpeg process that encodes H.264. The setup runs
 * in a fixed order: demo files and PDF thumbnails, then the scenes, then a layout pass so lanes
 * can be centred and the picker's first folder opened, then a settle delay before frame zero.
 * Cursor keyframes find their targets through closures when they are evaluated, so clicks follow
 * widgets whose layout shifts during the film. The video is written to a .part file and moved into
 * place, then copied with a poster JPEG into the help folder when that is a different folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Ellipse = System.Windows.Shapes.Ellipse;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Recall;

public partial class MainWindow
{
    /// <summary>
    /// Returns a summary with the output path, its size in MB, the frame count and the elapsed
    /// seconds. It throws InvalidOperationException if ffmpeg fails to start or exits with a
    /// non-zero code. It must run on the dispatcher thread because it creates, lays out and renders
    /// WPF elements directly.
    /// </summary>
    private async Task<string> MakeIndexFilm()
    {
        // ------------------------------------------ the film itself
        //
        // Real widgets on a hidden stage, rendered frame by frame and piped
        // to ffmpeg while a drawn cursor walks through them.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // At 30 fps, the 48-second length set below gives 48 × 30 = 1440 frames.
        const int fps = 30;
        // The stage size also fixes the pixel buffer: 1920 × 4 bytes per BGRA row is a 7680-byte
        // stride, and 7680 × 1080 is 8,294,400 bytes per frame.
        const int W = 1920, H = 1080;

        // The source videos live in the repo; when this is an installed
        // run there is no repo next to the folder, so the help folder
        // is the fallback.
        var repoVideos = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "HelpVideos"));
        // The tools folder supplies the end card and cursor images. Each one is checked with
        // File.Exists before use, so the film still renders without it.
        var tools = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "..", "tools"));
        if (!Directory.Exists(repoVideos)) repoVideos = HelpDir;
        // Ensures the output folder exists whichever folder was chosen; it does nothing if the
        // folder is already there.
        Directory.CreateDirectory(repoVideos);
        // The poster JPEG is derived from this path later by swapping the extension, so both files
        // land side by side.
        var outMp4 = Path.Combine(repoVideos, FilmFile);

        // The demo folder the film browses is real on disk, so the picker
        // lists genuine names. Both the tick beat and the walk need the same
        // file-to-card mapping.
        var demo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".totalrecall-open", "helpfilm", "demo");
        // Returns a key-to-path map; the lookups below (recipe, budget, receipt and so on) depend
        // on those keys being present.
        var files = MakeFilmDemo(demo);

        // Thumbnails for the PDFs, rendered from the real first page
        // so the lane can show exactly what the film's PDFs look like.
        var thumbs = new Dictionary<string, string>();
        var thumbDir = Path.Combine(_store.DataDir, "helpfilm", "thumbs");
        // Only PDFs get thumbnails, and a key is stored only when GenerateAsync returns a non-null
        // path; a failed render just leaves that key out.
        foreach (var (key, path) in files.Where(f => f.Value.EndsWith(".pdf")))
            if (await ThumbGen.GenerateAsync(path, thumbDir, 640) is { } t) thumbs[key] = t;

        // ClipToBounds keeps scenes that slide or scale during the film inside the 1920×1080
        // frame.
        var stage = new Grid { Width = W, Height = H, Background = Ui.Brush("#F1EFE8"), ClipToBounds = true };
        // What the film rig (MovieClock's FilmRig) poses on every frame.
        System.Windows.Controls.ItemsControl laneC1, laneC2, laneD;
        System.Windows.Controls.TextBlock typed, placeholder, capText;
        Border caption;
        System.Windows.Media.Imaging.BitmapImage? cursorUp, cursorDown;
        System.Windows.Controls.Image cursor;
        Ellipse ripple;
        (double, string, bool)[] ticks;
        (double, double, string)[] captions;
        List<CursorKey> keys;
        // Both are value types, so the rig receives copies of these starting values, not shared
        // variables.
        int tickDone; bool applied;
        System.Text.StringBuilder errTail;

        // ---- scene A: title card ----
        // The mark up top, the name, then the line that earns the whole film.
        var dark = new LinearGradientBrush(Color.FromRgb(18, 18, 38), Color.FromRgb(72, 26, 34), 30);
        var sceneA = new Grid { Background = dark };
        // The centred render origin lets the rig scale the logo about its middle, not its top-left
        // corner.
        var logoA = new System.Windows.Controls.Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/Assets/zalvemex-256.png")), Width = 200, Height = 200,
            RenderTransformOrigin = new Point(.5, .5), RenderTransform = new ScaleTransform(1, 1),
        };
        // The TranslateTransform gives the rig a handle to slide the title without disturbing the
        // StackPanel layout.
        var titleA = new System.Windows.Controls.TextBlock { Text = "Your computer's photographic memory",
            FontFamily = new FontFamily("Bahnschrift"), FontSize = 72, FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            RenderTransform = new TranslateTransform() };
        var subA = new System.Windows.Controls.TextBlock { Text = "Choose what ZalveMex remembers — then find anything with one word.",
            FontFamily = new FontFamily("Bahnschrift"), FontSize = 36, Foreground = Ui.Brush("#F4B183"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 0) };
        var introCol = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        introCol.Children.Add(logoA);
        introCol.Children.Add(new Border { Height = 40 });
        introCol.Children.Add(titleA); introCol.Children.Add(subA);
        sceneA.Children.Add(introCol);

        // ---- scene B: the real FolderPicker, driven by real clicks ----
        // The picker is scaled so its text reads at 1080p.
        var worldB = new System.Windows.Controls.Canvas { Width = W, Height = H, Background = Ui.Brush("#F1EFE8") };
        worldB.Children.Add(FilmHeaderBar());
        var crumb = FilmChip("⚙ Settings   ›   🗂 Manage folders", "#FFFFFF", "#2C2C2A");
        Canvas.SetLeft(crumb, 512); Canvas.SetTop(crumb, 92);
        worldB.Children.Add(crumb);

        var roots = new (string Path, string Title)[]
        {
            (Path.Combine(demo, "Documents"), "📁 Documents"),
            (Path.Combine(demo, "Pictures"), "📁 Pictures"),
            (Path.Combine(demo, "Music"), "📁 Music"),
            (Path.Combine(demo, "Videos"), "📁 Videos"),
            (Path.Combine(demo, "Downloads"), "📁 Downloads"),
            (Path.Combine(demo, "My Passport"), "💽 D:   · My Passport (USB drive)"),
        };
        // The picker is built on the demo roots, so the rows it shows are real folders created on
        // disk above.
        var picker = new FolderPickWindow(_store, roots);
        var pickerUi = (FrameworkElement)picker.Content!;
        // Detaching the content first is required before it can be added to the canvas, because an
        // element can have only one parent.
        picker.Content = null;                               // a Window can't hold it inside another window
        pickerUi.Width = 640; pickerUi.Height = 560;         // its natural size, before the scale
        // A LayoutTransform takes part in layout, so the 640×560 panel occupies 896×784 on the
        // canvas. The separate RenderTransform set below then offsets it without re-layout.
        pickerUi.LayoutTransform = new ScaleTransform(1.4, 1.4);
        Canvas.SetLeft(pickerUi, 512); Canvas.SetTop(pickerUi, 140);
        var pickerFx = new TranslateTransform();
        pickerUi.RenderTransform = pickerFx;
        worldB.Children.Add(pickerUi);
        // Resolves the picker's row element for a path on each call, so positions read from it are
        // current.
        FrameworkElement Row(string path) => picker.FilmItem(path);
        var apply = picker.FilmApply;

        // The "how many items does this scan save?" toast.
        var toast = new Border
        {
            Width = 760,
            CornerRadius = new CornerRadius(16), Background = Ui.Brush("#0E1A2E"),
            Padding = new Thickness(26, 18, 26, 20), Opacity = 0,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = .35 },
        };
        var toastText = new System.Windows.Controls.TextBlock { FontFamily = new FontFamily("Segoe UI"), FontSize = 22,
            FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White };
        // A progress bar under the text: a track that fills with the count.
        var barTrack = new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = Ui.Brush("#22FFFFFF"),
            Margin = new Thickness(0, HandoffMargin, 0, 0) };
        // The fill starts at zero width inside the track; the rig widens it as the toast's count
        // grows.
        var barFill = new Border { Height = 8, CornerRadius = new CornerRadius(4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Width = 0, Background = new LinearGradientBrush(Color.FromRgb(45, 108, 223), Color.FromRgb(225, 102, 43), 0) };
        barTrack.Child = barFill;
        var toastCol = new StackPanel(); toastCol.Children.Add(toastText); toastCol.Children.Add(barTrack);
        toast.Child = toastCol;
        Canvas.SetLeft(toast, 580); Canvas.SetTop(toast, 820);
        worldB.Children.Add(toast);
        // Each world canvas gets its own FilmCam, which is handed to the rig and, for scene D, to
        // FilmTileAt.
        var camB = new FilmCam(worldB);
        var sceneB = new Grid { ClipToBounds = true }; sceneB.Children.Add(worldB);

        // ---- scene C: what gets remembered, as real cards ----
        var worldC = new System.Windows.Controls.Canvas { Width = W, Height = H, Background = Ui.Brush("#F1EFE8") };
        worldC.Children.Add(FilmHeaderBar());
        var kindsHead = new System.Windows.Controls.TextBlock { Text = "Every file in a ticked folder — found by its name, and by the words inside it",
            FontFamily = new FontFamily("Bahnschrift"), FontSize = 34, Foreground = Ui.Brush("#2C2C2A"), Width = 1920, TextAlignment = System.Windows.TextAlignment.Center };
        Canvas.SetLeft(kindsHead, 0); Canvas.SetTop(kindsHead, 140);
        worldC.Children.Add(kindsHead);
        var thumbByPath = thumbs.ToDictionary(kv =>
            files.First(f => f.Value.EndsWith(".pdf") && NameOf(f.Value) is var n && kv.Value.Contains(n)).Value,
            kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        // Ages are random: Next(1, 12) excludes 12, so each card is dated 1 to 11 months back from
        // now.
        BlockVM Blk(string path, string kind) => new(new Block
        {
            AppName = kind, Proc = "$skimmedfiles", Target = path, WindowTitle = path, OcrText = "",
            CreatedUtc = DateTime.UtcNow.AddMonths(-(_rng.Next(1, 12)))
        });
        // Two lanes of five cards each, mixing kinds, so scene C shows every file type the caption
        // names.
        var r1 = new List<BlockVM>
        {
            Blk(files["recipe"], "PDF"), Blk(files["lasagnaPic"], "Image"), Blk(files["budget"], "Spreadsheet"),
            Blk(files["song"], "Music"), Blk(files["speech"], "Document"),
        };
        var r2 = new List<BlockVM>
        {
            Blk(files["lakePic"], "Image"), Blk(files["manual"], "PDF"), Blk(files["video"], "Video"),
            Blk(files["tax"], "PDF"), Blk(files["soccerPic"], "Image"),
        };
        // Both lanes use scale 1.6 at tops 230 and 590; their left edges are set after layout,
        // once DesiredSize is known.
        laneC1 = FilmLane(r1, 1.6); Canvas.SetTop(laneC1, 230);
        laneC2 = FilmLane(r2, 1.6); Canvas.SetTop(laneC2, 590);
        worldC.Children.Add(laneC1); worldC.Children.Add(laneC2);
        var camC = new FilmCam(worldC);
        var sceneC = new Grid { ClipToBounds = true }; sceneC.Children.Add(worldC);

        // ---- scene D: search, a run's cards, and the locate ----
        // ONE remembered run on the strip, exactly like the real app, where
        // every file in a named run shows under that one chain.
        var worldD = new System.Windows.Controls.Canvas { Width = W, Height = H, Background = Ui.Brush("#F1EFE8") };
        worldD.Children.Add(FilmHeaderBar());
        // The typed text and the placeholder share one Grid cell; typed is added later and so
        // draws on top.
        typed = new System.Windows.Controls.TextBlock { Text = "",
            FontFamily = new FontFamily("Segoe UI"), FontSize = 30, Foreground = Ui.Brush("#1C2230"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center };
        placeholder = new System.Windows.Controls.TextBlock { Text = "Find anything you have ever seen…",
            FontFamily = new FontFamily("Segoe UI"), FontSize = 30, FontStyle = FontStyles.Italic,
            Foreground = Ui.Brush("#8A8F9B"), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var searchBtn = new Border { CornerRadius = new CornerRadius(12), Background = Ui.Brush("#E1662B"),
            Padding = new Thickness(18, 8, 20, 9), Margin = new Thickness(0, 0, 18, 0),
            Child = new System.Windows.Controls.TextBlock { Text = "🔍  SEARCH", FontFamily = new FontFamily("Segoe UI"),
                FontSize = 22, FontWeight = FontWeights.Black, Foreground = System.Windows.Media.Brushes.White } };
        var capsuleDock = new DockPanel();
        DockPanel.SetDock(searchBtn, System.Windows.Controls.Dock.Left);
        capsuleDock.Children.Add(searchBtn);
        capsuleDock.Children.Add(new System.Windows.Controls.Grid { Children = { placeholder, typed } });
        // The capsule starts invisible; the rig fades it in when scene D begins.
        var capsule = new Border { Width = 1100, CornerRadius = new CornerRadius(20), Background = System.Windows.Media.Brushes.White,
            BorderBrush = Ui.Brush("#D6DAE2"), BorderThickness = new Thickness(2),
            Padding = new Thickness(12, LaneArrowGap, 18, LaneArrowGap), Opacity = 0,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = .18 },
            Child = capsuleDock };
        Canvas.SetLeft(capsule, 410); Canvas.SetTop(capsule, 190);
        worldD.Children.Add(capsule);

        // The run, built by the app's own ChainVM so the cards look and
        // behave exactly as they do there.
        var runner = new List<BlockVM>
        {
            FilmRunCard(files["recipe"], "named \"lasagna\""),
            new(new Block { Id = -951001, Title = "Lasagna night.jpg", AppName = "Image", Proc = DiskFileProc,
                Target = files["lasagnaPic"], WindowTitle = files["lasagnaPic"], OcrText = "",
                CreatedUtc = DateTime.UtcNow.AddMonths(-5) })
                { HomeChainTitle = DiskRunCaption, HomeChainId = -1, ChainAccent = DiskRunBrush },
            FilmRunCard(files["receipt"], "\"lasagna noodles\" inside"),
        };
        // A search chain for "lasagna" starts with no blocks; the run's cards are appended and
        // MarkChainRuns is applied before the lane binds to FilteredBlocks.
        var evidence = ChainVM.SearchChain("lasagna", new List<Block>());
        evidence.Blocks.AddRange(runner);
        MarkChainRuns(evidence);
        laneD = FilmLane(evidence.FilteredBlocks, 2);
        Canvas.SetTop(laneD, 330);
        worldD.Children.Add(laneD);
        var camD = new FilmCam(worldD);
        var sceneD = new Grid { ClipToBounds = true }; sceneD.Children.Add(worldD);

        // ---- scene E: end card ----
        var sceneE = new Grid { Background = dark };
        var endPng = Path.Combine(tools, "endcard.png");
        // Without the PNG the end card shows only the dark gradient.
        if (File.Exists(endPng))
            sceneE.Children.Add(new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(endPng)), Stretch = Stretch.UniformToFill,
            });

        // All scenes share one Grid cell at zero opacity; the rig decides which ones are visible
        // on each frame.
        foreach (var sc in new System.Windows.UIElement[] { sceneA, sceneB, sceneC, sceneD, sceneE })
        {
            sc.Opacity = 0; stage.Children.Add(sc);
        }
        // Wrapping at 1500 px keeps the longest caption lines inside the frame.
        capText = new System.Windows.Controls.TextBlock { FontFamily = new FontFamily("Bahnschrift"), FontSize = 44,
            Foreground = System.Windows.Media.Brushes.White, TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 1500 };
        // The caption sits above every scene, bottom-centred 70 px up from the frame's lower edge.
        caption = new Border { CornerRadius = new CornerRadius(20), Background = Ui.Brush("#D90E1320"),
            Padding = new Thickness(40, 16, 40, 20), Opacity = 0,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 70), Child = capText };
        stage.Children.Add(caption);

        // The drawn cursor. The press swaps in the pressed variant so the
        // click visibly lands where the cursor points; the tap ring stays
        // as the impact beat.
        var cursorLayer = new System.Windows.Controls.Canvas { IsHitTestVisible = false };
        var cursorUpPath = Path.Combine(tools, "cursor.png");
        var cursorDownPath = Path.Combine(tools, "cursor-pressed.png");
        cursorUp = File.Exists(cursorUpPath) ? new System.Windows.Media.Imaging.BitmapImage(new Uri(cursorUpPath)) : null;
        // If the pressed image is missing, the up image is reused. If both are missing both are
        // null, and the cursor renders with no source.
        cursorDown = File.Exists(cursorDownPath) ? new System.Windows.Media.Imaging.BitmapImage(new Uri(cursorDownPath)) : cursorUp;
        cursor = new System.Windows.Controls.Image { Width = 72, Height = 72, Source = cursorUp, Opacity = 0 };
        ripple = new Ellipse { Width = LaneArrowGap, Height = LaneArrowGap, Stroke = Ui.Brush("#E1662B"), StrokeThickness = 5, Opacity = 0 };
        cursorLayer.Children.Add(ripple);
        cursorLayer.Children.Add(cursor);
        stage.Children.Add(cursorLayer);

        // The stage is never hosted in a window, so Measure and Arrange must be called by hand
        // before any DesiredSize or TranslatePoint is meaningful.
        stage.Measure(new Size(W, H)); stage.Arrange(new Rect(0, 0, W, H)); stage.UpdateLayout();

        // Centre every lane.
        foreach (var lane in new System.Windows.Controls.ItemsControl?[] { laneC1, laneC2, laneD })
            Canvas.SetLeft(lane!, (W - lane!.DesiredSize.Width) / 2);
        stage.UpdateLayout();
        // Open Documents now, before the icons are warmed.
        picker.FilmItem(roots[0].Path).IsExpanded = true;
        stage.UpdateLayout();
        // Reading AppIcon and Thumb forces them to load now rather than during the first rendered
        // frames.
        foreach (var b in r1.Concat(r2).Concat(runner)) { _ = b.AppIcon; _ = b.Thumb; }   // warm the icons

        // A 1.8 s pause before the first frame.
        await Task.Delay(1800);   // let the render pipeline settle before the first frame

        // ---------------------------------- cast & direction
        ticks = new[]
        {
            (7.3, roots[0].Path, false), (8.6, roots[1].Path, false), (9.8, roots[2].Path, false),
            (11.0, roots[3].Path, false), (12.5, roots[5].Path, true),   // the drive last
        };
        // Each caption holds a start second, an end second and its text; the windows do not
        // overlap, with short gaps for fading.
        captions = new[]
        {
            (4.4, 8.0, "Choose what ZalveMex remembers"),
            (8.2, 15.0, "Tick a folder — or a whole drive. Everything inside it is remembered."),
            (15.6, 19.4, "Press APPLY. ZalveMex reads them quietly, in the background — once."),
            (20.0, 24.8, "PDFs, photos, music, videos, documents — every kind of file becomes searchable."),
            (25.0, 29.0, "And it all stays on your PC — private, never uploaded."),
            (29.4, 32.6, "Months later, you want Grandma's lasagna recipe…"),
            (33.2, 37.8, "One word — the recipe, the photo, even the grocery receipt."),
            (38.2, 44.0, "Your computer's photographic memory."),
        };
        // Live handles, resolved per frame — the picker's layout moves as
        // it fills, so clicks target the row's CURRENT position.
        Point At(string path) => Row(path).TranslatePoint(new Point(140, 30), worldB);
        // Keys are in ascending time order. Each press is preceded by a move to the same target,
        // 0.2–0.3 s earlier, so the cursor arrives before it clicks.
        keys = new List<CursorKey>
        {
            new(5.2, () => new Point(1560, 940)),             // start: away from everything
            new(7.1, () => At(roots[0].Path)),                // the four folder ticks
            new(7.3, () => At(roots[0].Path), Press: true),
            new(8.4, () => At(roots[1].Path)),
            new(8.6, () => At(roots[1].Path), Press: true),
            new(9.6, () => At(roots[2].Path)),
            new(9.8, () => At(roots[2].Path), Press: true),
            new(10.8, () => At(roots[3].Path)),
            new(11.0, () => At(roots[3].Path), Press: true),
            new(12.3, () => At(roots[5].Path)),               // the drive, as the caption says
            new(12.5, () => At(roots[5].Path), Press: true),
            new(14.6, () => At(roots[5].Path)),
            new(17.0, () => apply.TranslatePoint(new Point(60, 28), worldB), false),
            new(17.3, () => apply.TranslatePoint(new Point(60, 28), worldB), true),
            new(18.8, () => new Point(1700, 980)),
            new(29.7, () => new Point(1560, UpdIdleSeconds)), // away from search
            new(30.5, () => searchBtn.TranslatePoint(new Point(50, 24), worldD), false),
            new(30.7, () => searchBtn.TranslatePoint(new Point(50, 24), worldD), true),
            new(32.8, () => new Point(1640, 960)),            // cards showing: away again
            new(36.2, FilmTileAt(laneD, 0, camD, worldD), false),  // the NAMED lasagna card
            new(41.4, FilmTileAt(laneD, 0, camD, worldD), false),
        };
        tickDone = 0; applied = false;
        // Encoding into a .part file means an incomplete film never replaces the finished one.
        var tmp = outMp4 + ".part.mp4";
        // Raw BGRA frames arrive on stdin at 30 fps. yuv420p keeps the output playable by common
        // players, and +faststart places the index at the file's front for streaming.
        var psi = new System.Diagnostics.ProcessStartInfo(VideoKit.FfmpegPath,
            $"-y -f rawvideo -pix_fmt bgra -s {FilmW}x{FilmH} -r {fps} -i - -c:v libx264 -preset medium -crf 18 -pix_fmt yuv420p -movflags +faststart \"{tmp}\"")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true };
        // Process.Start can return null; that is turned into an exception so the film aborts
        // immediately.
        using var ff = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg didn't start");
        errTail = new();
        // stderr is drained asynchronously into errTail so ffmpeg cannot block on a full pipe; the
        // text becomes the error message on failure.
        ff.ErrorDataReceived += (_, a) => { if (a.Data != null) errTail.AppendLine(a.Data); };
        ff.BeginErrorReadLine();

        // Each frame is posed by the rig, which holds every prop the film built above.
        var rig = new FilmRig
        {
            sceneA = sceneA, sceneB = sceneB, sceneC = sceneC, sceneD = sceneD, sceneE = sceneE,
            logoA = logoA, titleA = titleA, subA = subA, pickerUi = pickerUi, pickerFx = pickerFx, crumb = crumb,
            picker = picker, worldB = worldB, camB = camB, ticks = ticks, tickDone = tickDone, applied = applied,
            toast = toast, toastText = toastText, barFill = barFill, camC = camC, kindsHead = kindsHead,
            laneC1 = laneC1, laneC2 = laneC2, capsule = capsule, typed = typed, placeholder = placeholder,
            laneD = laneD, worldD = worldD, camD = camD, captions = captions, caption = caption, capText = capText,
            cursor = cursor, cursorUp = cursorUp, cursorDown = cursorDown, ripple = ripple, keys = keys, errTail = errTail,
        };
        void Scene(double t) => rig.Frame(t);
        // Pbgra32 matches ffmpeg's bgra input, so pixels go across without conversion.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(FilmW, FilmH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var buf = new byte[W * H * 4];
        int total = (int)(48.0 * fps);
        // 34.2 s × 30 fps falls on frame 1026, the one saved as the poster.
        double posterAt = 34.2;          // the lasagna card, the film's best single moment
        var poster = Path.ChangeExtension(outMp4, ".jpg");
        for (int f = 0; f < total; f++)
        {
            // Frame index becomes film time: frame 90 is t = 3.0 s.
            double t = f / (double)fps;
            Scene(t);
            // Layout must run after the rig poses the frame and before rendering, or positions and
            // sizes from the previous frame would be captured.
            stage.UpdateLayout();
            // Clear is needed because Render draws onto whatever the bitmap already holds.
            rtb.Clear(); rtb.Render(stage);
            rtb.CopyPixels(buf, W * 4, 0);
            // Awaiting each write means a slow encoder holds back the render loop instead of
            // frames piling up in memory.
            await ff.StandardInput.BaseStream.WriteAsync(buf);
            if (f == (int)(posterAt * fps))
            {
                var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 88 };
                // The poster is the frame scaled by half, 960×540, saved as a JPEG at quality 88.
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(new System.Windows.Media.Imaging.TransformedBitmap(rtb, new ScaleTransform(.5, .5))));
                using var s = File.Create(poster); enc.Save(s);
            }
            // Yielding every 6 frames, five times per film second, lets the dispatcher process
            // other work during the long render.
            if (f % 6 == 0) await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            // A progress line every 150 frames, that is every 5 s of film.
            if (f % 150 == 0) Log.Write($"[film] frame {f}/{total} · {sw.Elapsed.TotalSeconds:0} s");
        }
        // Closing stdin signals end of input, so ffmpeg finishes the file and exits.
        ff.StandardInput.Close();
        await ff.WaitForExitAsync();
        // A zero exit code alone is not enough; the temp file must also exist.
        if (ff.ExitCode != 0 || !File.Exists(tmp))
            throw new InvalidOperationException($"ffmpeg exit {ff.ExitCode}: {errTail}");
        File.Move(tmp, outMp4, overwrite: true);
        try
        {
            // The copy runs only when the output folder differs from the help folder. Any failure
            // here is logged, and the film already written is still returned.
            if (!string.Equals(Path.GetFullPath(repoVideos), Path.GetFullPath(HelpDir), StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(HelpDir);
                File.Copy(outMp4, Path.Combine(HelpDir, FilmFile), overwrite: true);
                if (File.Exists(poster)) File.Copy(poster, Path.Combine(HelpDir, Path.GetFileName(poster)), overwrite: true);
            }
        }
        catch (Exception ex) { Log.Write("[film] copy beside the build: " + ex.Message); }
        // Bytes / 1024 / 1024.0 gives MB with one decimal: 3,670,016 bytes reads as 3.5 MB.
        return $"{outMp4} ({new FileInfo(outMp4).Length / 1024 / 1024.0:0.0} MB, {total} frames in {sw.Elapsed.TotalSeconds:0} s)";
    }
}
