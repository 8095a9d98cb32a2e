using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : Window
{
    // ---------------- Pill-click hover preview ----------------

    private void ResetHoverZoom() { _hoverZoom = 1.0; ImageBox.LayoutTransform = Transform.Identity; HoverImg.MaxWidth = 920; HoverImg.MaxHeight = 580; }  // wide only — NEVER shrink the body
    // Bug 2.9.22-23: let a PDF page fill the panel: width follows the lane,
    // height is the lane minus the footer's own space.
    private void LetPdfFillThePanel()
    {
        try
        {
            // A lane narrower than 400 px is treated as not yet laid out, so the defaults stay.
            if (HoverOverlay.Parent is not FrameworkElement lane || lane.ActualWidth < 400) return;   // pre-layout: keep defaults
            // The width cap is 92% of the lane; for example, a 1500 px lane gives 1380 px.
            HoverImg.MaxWidth = lane.ActualWidth * 0.92;                        // WIDE only
            // The height cap is never below 580. A 900 px lane gives 780; a 600 px lane gives 580.
            HoverImg.MaxHeight = Math.Max(580, lane.ActualHeight - 120);        // grows with lane; vertical stays un-nerfed
        }
        catch { }
    }

    private void Window_PreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        if (HoverOverlay.Visibility != Visibility.Visible) return;
        _zoomInstrShown = true;
        if (ZoomHintPill.Visibility == Visibility.Visible) { _zoomPillTimer?.Stop(); ZoomHintPill.BeginAnimation(UIElement.OpacityProperty, null); ZoomHintPill.Opacity = 0; ZoomHintPill.Visibility = Visibility.Collapsed; }
        _zoomHintDelay?.Stop();
        // Each wheel notch multiplies the zoom by 1.15 or divides by it, clamped to 1–4. For
        // example, 1.0 → 1.15 → 1.3225, and scrolling down at 1.0 stays at 1.0.
        _hoverZoom = Math.Clamp(_hoverZoom * (e.Delta > 0 ? 1.15 : 1 / 1.15), 1.0, 4.0);
        // Values within 0.001 of 1 count as unzoomed. Repeated ×1.15 and ÷1.15 rarely lands
        // exactly on 1, so this still restores the identity transform.
        ImageBox.LayoutTransform = _hoverZoom <= 1.001 ? Transform.Identity
            : new ScaleTransform(_hoverZoom, _hoverZoom);
        e.Handled = true;
        // Back at 1x, ShowOverlay places the panel again. When zoomed, placement waits for Loaded
        // priority so that ActualHeight and TranslatePoint reflect the new scale.
        if (_hoverZoom <= 1.001) ShowOverlay();
        else Dispatcher.BeginInvoke(() => { try
        {
            // Zoomed panel: cap its height to the lane; if it still runs past the lane's
            // edges, centre it instead of leaving it anchored off-screen.
            if (HoverOverlay.Parent is not FrameworkElement lane || HoverOverlay.VerticalAlignment == VerticalAlignment.Center) return;   // already centred — nothing to move
            // Lanes of 100 px or less get no height cap; otherwise the panel stays 44 px shorter
            // than the lane.
            HoverOverlay.MaxHeight = lane.ActualHeight > 100 ? lane.ActualHeight - 44 : double.PositiveInfinity;
            var top = HoverOverlay.TranslatePoint(new Point(0, 0), lane).Y;
            // The panel counts as overflowing within 10 px of either lane edge. Once centred, the
            // early return above stops later notches from re-checking.
            if (top + HoverOverlay.ActualHeight > lane.ActualHeight - 10 || top < 10)
            {
                HoverOverlay.VerticalAlignment = VerticalAlignment.Center;
                HoverOverlay.Margin = new Thickness(0);
            }
        } catch { } }, DispatcherPriority.Loaded);
        if (_hoverZoom > 1.001)
        {
            // Hi-res load triggers only for IMG-preview step types (PNG/JPG/BMP).
            // PDF tiles keep their page-thumb hi-res, folders/files keep their
            // shell icon. Bug 2.8.22-1.
            string? p = _currentPreviewPath;
            // The hi-res load runs once per shown path. ShowHover resets _zoomedPath for each new
            // shot, and the PDF, video and image previews clear _currentPreviewPath, so they never
            // reach this load.
            if (p != null && _zoomedPath != p)
            {
                // The token is the hovered VM. A result is applied only if that VM is still
                // hovered and the same path is still on screen.
                _zoomedPath = p; var token = _hoverVm;
                Task.Run(() =>
                {
                    // The result goes into the preview cache under the same path key as the
                    // width-capped load.
                    var full = ShotCrypto.LoadBitmap(p, 0);
                    if (full == null) return;
                    // Highlights are rebuilt because the box positions scale from HoverImg's drawn
                    // width.
                    Dispatcher.BeginInvoke(() => { if (ReferenceEquals(_hoverVm, token) && _currentPreviewPath == p) { HoverImg.Source = full; PreviewPut(p, full); if (token is not null) RefreshHighlights(token); } });
                });
            }
        }
    }

    // Target on a drive that isn't plugged in: a friendly hint naming the drive
    // (and its remembered volume label, if any). Null when nothing to say.
    private string? OfflineDriveNote(string path)
    {
        try
        {
            // UNC paths return null; only drive-letter roots are checked.
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith("\\\\")) return null;
            var root = Path.GetPathRoot(path);
            // The root must have the form "X:", which rules out relative and rooted-without-drive
            // paths.
            if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':') return null;
            // A ready drive means nothing to say, so the method returns null.
            if (new DriveInfo(root).IsReady) return null;
            char letter = char.ToUpperInvariant(root[0]);
            // The label setting is keyed by "vol:" plus the upper-cased letter.
            var label = _store.GetSetting("vol:" + letter);
            return string.IsNullOrWhiteSpace(label)
                ? $"it's on drive {letter}: — plug that drive in and this will open."
                : $"it's on “{label}” ({letter}:) — plug that drive in and this will open.";
        }
        catch { return null; }
    }

    private static string PrettyFolder(string path)   // footer folder bar display
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // Paths of up to 64 chars are shown whole. Longer ones with more than 3 segments become
        // first\…\parent\last; for example, a long C:\…\Proj\Shots path keeps C:, Proj and Shots.
        if (path.Length <= 64) return path;
        var parts = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 3) return path;
        return $"{parts[0]}\\…\\{parts[^2]}\\{parts[^1]}";
    }

    private void ShowHover()
    {
        // Both timers stop so that a pending hide can't close the preview being shown now.
        _hover.Stop(); _hideHover.Stop();
        // During a recording tour only allow the overlay once the stage is revealing
        // real examples; suppress stray dwell previews on empty states.
        if (_tour != null && !_tourHoverAllowed) return;
        // Never show the preview/overlay while a chip drag is in flight: it suppresses
        // hit-testing of all overlay elements, so _hoverVm freezes and the drop reads
        // it as null→unbroken. Bug 2.8.22-134.
        if (_picking && _pickIsArmed) return;
        var vm = _hoverVm;
        if (vm is null || _suppressHover) return;                          // drag/flight in progress
        if (_previewPinned) return;                                        // double-clicked tile — stays put
        if (vm.IsChainHit) return;                                          // owner tile hover-preview disabled — bug 2.8.22-98
        string? chainTitle = null; Brush? chainAccent = null;
        // This walks up from the hovered tile to the nearest chain row with a positive id. Failing
        // that, it falls back to the VM's home chain title, then to the store's primary chain.
        for (DependencyObject? d = _hoverTile; d is not null; d = VisualTreeHelper.GetParent(d))
            if (d is FrameworkElement fe && fe.DataContext is ChainVM cv && cv.ChainId > 0) { chainTitle = cv.Title; chainAccent = ChainAccentFor(cv.ChainId); break; }
        chainTitle ??= vm.HomeChainTitle;                                    // Phase A rail card: no row wrapper — the VM knows its home chain
        if (chainTitle == null) { long cid = _store.PrimaryChainForBlock(vm.Source.Id); if (cid > 0) chainTitle = _store.GetChain(cid)?.Title; }
        bool hasChain = !string.IsNullOrWhiteSpace(chainTitle);            // label/bars show when there's a real chain :: TOLERATE BLANK
        HoverChainText.Text = hasChain ? chainTitle! : "";
        HoverChainDot.Visibility = hasChain ? Visibility.Visible : Visibility.Collapsed;
        if (hasChain) HoverChainDot.Fill = chainAccent ?? vm.ChainAccent ?? (Brush)FindResource("Info");   // dot = the study's own pillar color — bug 2.8.22-84
        var title = (vm.Source.Title ?? "").Trim();
        HoverTitleText.Text = title;
        HoverChainBar.Visibility = (hasChain || title.Length > 0) ? Visibility.Visible : Visibility.Collapsed;   // whole overlay top bar visible only with a chain or title — bug 2.8.22-100
        string folder = "";                                                  // where the shot lives along PATH — never disk serial (demo-safe)
        try
        {
            var target = vm.Source.Target;
            // Targets inside the app's own data folder get no folder bar.
            if (!string.IsNullOrWhiteSpace(target) && !target.StartsWith(_store.DataDir, StringComparison.OrdinalIgnoreCase))
                folder = Path.GetDirectoryName(target) ?? "";
        }
        catch { }
        HoverFolderText.Text = PrettyFolder(folder);
        HoverFolderText.ToolTip = folder.Length > 0 ? folder : null;
        HoverFolderBar.Visibility = folder.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A hover inside a result set whose VM carries no match reason is logged for diagnosis.
        if (string.IsNullOrWhiteSpace(vm.MatchWhy) && (_transientSearch != null || _related is not null))
            Log.Write($"[why] hover block {vm.Source.Id} in a result set — NO reason on this VM");
        HighlightRailForBlock(vm);                                             // in-rail shot-row highlight follows the hovered word (mandatory) — bug 2.8.22-81
        // The order of these checks decides the preview: note, PDF, video, own image, info card,
        // then screenshot. Each branch returns.
        if (string.IsNullOrEmpty(vm.Source.ScreenshotPath) && string.IsNullOrWhiteSpace(vm.Source.Target) && !string.IsNullOrWhiteSpace(vm.Source.OcrText) && !vm.IsPortal)
        { ShowNoteCard(vm); return; }                                        // quick note / MTP save: big readable card — bug 2.8.22-60
        if (vm.IsPdf && !vm.HasContentThumb) { ShowPdfPreview(vm); return; } // live page render — text/save PDFs have no thumb. Bug 2.8.22-47
        if (vm.IsVideo && VideoKit.Available && (string.IsNullOrEmpty(vm.Source.ScreenshotPath) || !File.Exists(vm.Source.ScreenshotPath)))
        { ShowVideoPoster(vm); return; }                                      // jump→moment poster frame; real thumb wins if one exists
        // The voice sample plays and then falls through to the normal preview.
        _voiceWanted = vm.IsVoice;
        if (vm.IsVoice) PlayVoiceSample(vm);                                  // hover a voice result: speak its own sample
        // Own-image preview (Pictures / saved image) → show the real file at
        // readable size; no OCR thumb exists for it. Bug 2.8.22-42.
        if ((string.IsNullOrEmpty(vm.Source.ScreenshotPath) || !File.Exists(vm.Source.ScreenshotPath)) && !vm.HasContentThumb && IsImagePath(vm.Source.Target))
        { ShowImageFilePreview(vm); return; }
        // THUMBS-11 v18 Phase 1 Approach B: captured hyperlinks (IsLink) display their
        // browser-tab JPG (HasContentThumb) — skip the info card for those. Same for
        // IsFile rows whose thumb rendered. Bug 2.8.22-10.
        var linkHasShot = vm.IsLink && !string.IsNullOrEmpty(vm.Source.ScreenshotPath) && File.Exists(vm.Source.ScreenshotPath);
        if ((vm.IsFile || vm.IsLink) && !linkHasShot && !vm.HasContentThumb) { ShowInfoCard(vm); return; }   // no thumb → card; a real thumb/live page wins
        MaybeRefreshEditedFileThumb(vm);
        var path = vm.Source.ScreenshotPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) { ShowWhySolo(vm); return; }   // no shot on disk → just the why-chip
        // TILE-22: bug 2.9.22-27 — the floating "matched: words or the [shot: type]" strip alongside
        // the find overlay is deleted for good (words GLOW on the preview; the sticky file footer shows
        // the type; the clicked ⓘ chip exists once). The MatchStrip element stays in the XAML, hidden.
        FileInfoPanel.Visibility = Visibility.Collapsed;
        MatchStrip.Visibility = Visibility.Collapsed;
        HoverImg.Visibility = Visibility.Visible;
        HoverCaption.Visibility = Visibility.Visible;
        ResetHoverZoom();
        _currentPreviewPath = path;          // tracks what's on screen for hover-hi-res logic
        // Clearing this lets the next zoom on this shot start a fresh hi-res load.
        _zoomedPath = null;
        var pageTitle = vm.Source.WindowTitle;
        // Titles starting with "http" are treated as URLs and left out; the caption then shows the
        // zoom hint.
        bool hasTitle = !string.IsNullOrWhiteSpace(pageTitle) && !pageTitle.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        HoverCaption.Text = hasTitle ? pageTitle + "   ·   " + vm.AppAndTime : vm.AppAndTime + "   ·   scroll to zoom";
        // Instant on re-hover: the preview cache already holds this shot
        if (PreviewGet(path) is { } cachedHit)
        {
            HoverImg.Source = cachedHit;
            ShowOverlay();
            RefreshHighlights(vm);
            return;
        }
        // TILE-24 v23: bug 2.9.22-29 — pill hover-preview uses the WIDTH-cap full-res LOAD, so a thin
        // bar shot keeps its aspect instead of being squashed square. Read-only disk loads.
        var token = vm;
        Task.Run(() =>
        {
            var bmp = ShotCrypto.LoadBitmapMax(path, PreviewWidth);
            if (bmp == null) return;
            Dispatcher.BeginInvoke(() =>
            {
                PreviewPut(path, bmp);
                // The cache is filled even when the hover moved on, so a later re-hover is
                // instant.
                if (!ReferenceEquals(_hoverVm, token)) return;
                HoverImg.Source = bmp;
                ShowOverlay();
                RefreshHighlights(token);
            });
        });
    }

    // Live search words (2+ chars) for hover highlights; grammar and ask-scaffold
    // words are dropped unless nothing else is left.
    private static string[] SearchTerms(string query)
    {
        // Terms are lower-cased, split, and terms under 2 chars are dropped; for example, "a" in
        // "ok a" goes.
        var all = query.ToLowerInvariant().Split(TermSplitChars, StringSplitOptions.RemoveEmptyEntries)
                       .Where(t => t.Length >= 2).ToArray();
        var meaningful = all.Where(t => !GrammarWords.Contains(t) && !AskScaffoldWords.Contains(t)).ToArray();
        // If every term was filtered out, all are kept so that highlighting still has something to
        // find.
        return meaningful.Length == 0 ? all : meaningful;
    }
    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        // Frozen brushes can be built on or shared from worker threads.
        b.Freeze();                      // shareable across threads
        return b;
    }

    private void ShowMatchStrip(BlockVM vm)
    {
        // TILE-22 v25: bug 2.9.22-27 — the find preview must NEVER show a floating side panel; the
        // matched words GLOW on the shot and the clicked ⓘ chip owns the file fact. Box AND panel hidden.
        MatchStrip.Visibility = Visibility.Collapsed;
    }

    // Snippet + match highlighting, writing into the supplied target TextBlock.
    // Returns true when at least one matched span existed.
    private bool FillMatchSnippet(TextBlock target, BlockVM vm)
    {
        target.Inlines.Clear();
        if (string.IsNullOrWhiteSpace(_transientSearch)) return false;               // nothing active → empty rail
        var terms = SearchTerms(_transientSearch);
        if (terms.Length == 0) return false;
        var ocr = vm.Source.OcrText ?? "";
        int first = -1; string hitWord = "";
        foreach (var t in terms)
        {
            int i = ocr.IndexOf(t, StringComparison.OrdinalIgnoreCase);
            if (i >= 0 && (first < 0 || i < first)) { first = i; hitWord = t; }
        }
        if (first < 0) return false;
        // The window is 110 chars before the first hit and 130 after it, then widened to
        // whitespace so words aren't cut. For example, a 3-char hit at 500 starts as 390..633.
        int start = Math.Max(0, first - 110), end = Math.Min(ocr.Length, first + hitWord.Length + 130);
        while (start > 0 && !char.IsWhiteSpace(ocr[start])) start--;
        while (end < ocr.Length && !char.IsWhiteSpace(ocr[end])) end++;
        // Whitespace runs, including newlines, collapse to single spaces.
        var slice = Regex.Replace(ocr[start..end], @"\s+", " ").Trim();
        if (slice.Length == 0) return false;
        target.Inlines.Clear();
        target.Inlines.Add(new Run("🔎  ") { FontWeight = FontWeights.Bold });
        // A leading ellipsis appears only when the slice starts after the text's beginning.
        if (start > 0) target.Inlines.Add(new Run("… "));
        int pos = 0;
        // Each pass takes the earliest hit at or after pos; on a tie, the term listed first wins
        // because the comparison is strict.
        while (pos < slice.Length)
        {
            int hit = -1, hitLen = 0;
            foreach (var t in terms)
            {
                int i = slice.IndexOf(t, pos, StringComparison.OrdinalIgnoreCase);
                if (i >= 0 && (hit < 0 || i < hit)) { hit = i; hitLen = t.Length; }
            }
            if (hit < 0) { target.Inlines.Add(new Run(slice[pos..])); break; }
            if (hit > pos) target.Inlines.Add(new Run(slice[pos..hit]));
            target.Inlines.Add(new Run(slice.Substring(hit, hitLen)) { Background = MatchRunBg, FontWeight = FontWeights.Bold });
            pos = hit + hitLen;
        }
        // A trailing ellipsis appears only when text was cut at the end.
        if (end < ocr.Length) target.Inlines.Add(new Run(" …"));
        return true;
    }

    // Gold overlay boxes where the search words sit on the hover screenshot.
    private void RefreshHighlights(BlockVM vm)
    {
        HighlightLayer.Children.Clear();
        if (string.IsNullOrWhiteSpace(_transientSearch)) return;
        if (HoverImg.Source is not BitmapSource src || src.PixelWidth <= 0) return;
        string? json = _store.GetOcrBoxes(vm.Source.Id);
        if (string.IsNullOrEmpty(json)) return;
        OcrBoxes? boxes;
        try { boxes = System.Text.Json.JsonSerializer.Deserialize<OcrBoxes>(json); } catch { return; }
        if (boxes == null || boxes.Iw <= 0 || boxes.Words.Count == 0) return;
        var terms = SearchTerms(_transientSearch);
        if (terms.Length == 0) return;
        // Deferred until layout so the image's drawn width is known.
        Dispatcher.BeginInvoke(() =>
        {
            double drawW = HoverImg.ActualWidth;
            if (drawW <= 0) return;
            // OCR boxes are in pixels of an image Iw wide, scaled to the drawn width; for example,
            // Iw 1920 drawn at 960 gives 0.5.
            double scale = drawW / boxes.Iw;
            foreach (var w in boxes.Words)
            {
                var lw = w.T.ToLowerInvariant();
                // This is a substring match, so "cats" lights up for the term "cat".
                if (!terms.Any(t => lw.Contains(t))) continue;
                var r = new System.Windows.Shapes.Rectangle
                {
                    Width = w.W * scale + 4,
                    Height = w.H * scale + 3,
                    Fill = HighlightFill,
                    Stroke = HighlightStroke,
                    StrokeThickness = 1,
                    RadiusX = 2, RadiusY = 2
                };
                // The box is padded 2 px on each side horizontally, 1 px above and 2 px below.
                Canvas.SetLeft(r, w.X * scale - 2);
                Canvas.SetTop(r, w.Y * scale - 1);
                HighlightLayer.Children.Add(r);
            }
        }, DispatcherPriority.Loaded);
    }

    private void PlayVoiceSample(BlockVM vm)
    {
        var voice = vm.VoiceId;
        if (voice.Length == 0 || !KokoroTts.Available) return;
        // The wav is cached in temp per voice id; an existing file is spoken directly with no
        // synthesis.
        var wav = Path.Combine(Path.GetTempPath(), "recall_voice_" + voice + ".wav");
        if (File.Exists(wav))
        {
            try
            {
                var fi = new FileInfo(wav);
                var ownerPid = 0;
                var p = Environment.GetEnvironmentVariable("RECALL_OWNER_PID");
                // The owner PID comes from the environment; it stays 0 when missing or not an
                // integer.
                if (!string.IsNullOrWhiteSpace(p) && int.TryParse(p.Trim(), out var x)) ownerPid = x;
                // The length passed is at least 1, even for an empty file.
                CompanionVoice.RequestSpeakFile(wav, voice, fi.FullName, Math.Max(1L, fi.Length), fi.LastWriteTimeUtc.Ticks, ownerPid);
            }
            catch (Exception ex) { Log.Write("voice sample: " + ex.Message); }
            return;
        }
        var token = vm;
        Task.Run(() =>
        {
            if (!KokoroTts.Synthesize(KokoroTts.SampleText, wav, voice) || !File.Exists(wav)) return;
            Dispatcher.BeginInvoke(() =>
            {
                // After synthesis this re-enters only if the same VM is hovered and _voiceWanted
                // is set; the file now exists, so the first branch speaks it.
                if (ReferenceEquals(_hoverVm, token) && _voiceWanted)
                    PlayVoiceSample(token); // re-enter to actually speak now that it exists
            });
        });
    }

    private void ShowVideoPoster(BlockVM vm)
    {
        // A video has no thumb — this hover shows its poster frame instead. 2.8.22-70.
        FileInfoPanel.Visibility = Visibility.Collapsed;
        HoverImg.Visibility = Visibility.Visible;
        HoverCaption.Visibility = Visibility.Visible;
        HighlightLayer.Children.Clear();
        ShowMatchStrip(vm);
        ResetHoverZoom();
        _currentPreviewPath = null;
        HoverCaption.Text = "video   ·   double-click to play";
        var path = vm.Source.Target;
        // The "poster:" prefix keeps this cache entry apart from a bare-path entry for the same
        // file.
        var key = "poster:" + path;
        if (PreviewGet(key) is { } cached) { HoverImg.Source = cached; ShowOverlay(); return; }
        var token = vm;
        Task.Run(() =>
        {
            var poster = VideoKit.PosterFrame(path);
            if (poster is null || !File.Exists(poster)) return;
            try
            {
                var bmp = new BitmapImage();
                // OnLoad reads the file fully at EndInit so it isn't held open. Freeze lets the
                // bitmap cross to the UI thread.
                bmp.BeginInit(); bmp.UriSource = new Uri(poster); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.EndInit(); bmp.Freeze();
                Dispatcher.BeginInvoke(() => { PreviewPut(key, bmp); if (ReferenceEquals(_hoverVm, token)) { HoverImg.Source = bmp; ShowOverlay(); } });
            }
            catch (Exception ex) { Log.Write("video poster decode: " + ex.Message); }
        });
    }

    private void ShowPdfPreview(BlockVM vm)
    {
        // TILE-13 (over 2.8.22-47): the hover shows the PDF's first page rendered full-width.
        FileInfoPanel.Visibility = Visibility.Collapsed;
        HoverImg.Visibility = Visibility.Visible;
        HoverCaption.Visibility = Visibility.Visible;
        HighlightLayer.Children.Clear();
        ShowMatchStrip(vm);
        ResetHoverZoom();
        LetPdfFillThePanel();                          // Bug 2.9.22-23: must precede the cache check below (its early return must not skip the fill)
        _currentPreviewPath = null;
        HoverCaption.Text = "PDF   ·   scroll to zoom";
        var path = vm.Source.Target;
        // Instant on re-hover AND already prefetched off-screen. Bug 2.8.22-48.
        if (PreviewGet(path) is { } cachedHit) { HoverImg.Source = cachedHit; ShowOverlay(); return; }
        var token = vm;
        _ = Task.Run(async () =>
        {
            // The first page is rendered at 1800 px.
            var bmp = await PdfPreview.RenderFirstPageAsync(path, 1800u);   // full 1800px page render
            if (bmp == null) return;
            await Dispatcher.BeginInvoke(() =>
            {
                PreviewPut(path, bmp);
                if (ReferenceEquals(_hoverVm, token))
                {
                    HoverImg.Source = bmp;
                    ShowOverlay();
                }
            });
        });
    }

    private static bool IsImagePath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try { return PreviewImageExts.Contains(Path.GetExtension(path)); }
        catch { return false; }
    }
    // Own-image block: hover preview shows the real file decoded to fit (no retyping).
    // A file that can't be decoded falls back to the info card.
    private void ShowImageFilePreview(BlockVM vm)
    {
        FileInfoPanel.Visibility = Visibility.Collapsed;
        HoverImg.Visibility = Visibility.Visible;
        HoverCaption.Visibility = Visibility.Visible;
        HighlightLayer.Children.Clear();
        ShowMatchStrip(vm);
        ResetHoverZoom();
        _currentPreviewPath = null;
        HoverCaption.Text = "image   ·   scroll to zoom";
        var path = vm.Source.Target;
        if (PreviewGet("img:" + path) is { } cached) { HoverImg.Source = cached; ShowOverlay(); return; }   // render-cache hit :: TILE-11
        var token = vm;
        Task.Run(() =>
        {
            try
            {
                var bmp = new BitmapImage();
                // Decoding at 1000 px width keeps large photos cheap; OnLoad and Freeze apply as
                // for the poster.
                bmp.BeginInit(); bmp.UriSource = new Uri(path); bmp.DecodePixelWidth = 1000; bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.EndInit(); bmp.Freeze();
                Dispatcher.BeginInvoke(() => { PreviewPut("img:" + path, bmp); if (ReferenceEquals(_hoverVm, token)) { HoverImg.Source = bmp; ShowOverlay(); } });
            }
            catch (Exception ex)
            {
                Log.Write("image preview: " + ex.Message);
                // A decode failure falls back to the info card, but only if the same VM is still
                // hovered.
                Dispatcher.BeginInvoke(() => { if (ReferenceEquals(_hoverVm, token)) ShowInfoCard(vm); });
            }
        });
    }

    // Text note saved from a phone: regex can't find on-screen text that doesn't
    // exist, so its preview is the saved words themselves in readable type —
    // no thumb, no blank no-preview line. Bug 2.8.22-60.
    private void ShowNoteCard(BlockVM vm)
    {
        ResetHoverZoom();
        HighlightLayer.Children.Clear();
        MatchStrip.Visibility = Visibility.Collapsed;
        HoverImg.Visibility = Visibility.Collapsed;
        // The source is cleared so an earlier shot can't linger behind the card.
        HoverImg.Source = null;
        HoverCaption.Visibility = Visibility.Collapsed;
        FileInfoPanel.Visibility = Visibility.Visible;
        FileInfoDetails.Children.Clear();
        FileInfoDetailsBox.Visibility = Visibility.Collapsed;
        FileInfoHeader.Text = "NOTE";
        FileInfoName.FontSize = 15.5;                 // quick note / SAVED title = readable size like a file (Bug 2.9.22-72)
        FileInfoName.Text = vm.Source.Title;
        FileInfoIcon.Visibility = Visibility.Collapsed;
        FileInfoGlyph.Visibility = Visibility.Visible;
        FileInfoType.Text = $"Saved {vm.Source.CreatedLocal:MMMM d, yyyy · h:mm tt}";
        FileInfoLocLabel.Text = "SAYS";
        FileInfoLoc.Text = "";
        var body = vm.Source.OcrText;
        // A body that repeats the title at its start has that copy removed.
        if (body.StartsWith(vm.Source.Title, StringComparison.Ordinal))
            body = body[vm.Source.Title.Length..].TrimStart();
        FileInfoSnippet.Visibility = string.IsNullOrWhiteSpace(body) ? Visibility.Collapsed : Visibility.Visible;
        // Bodies longer than 1200 chars are cut and marked with " …".
        FileInfoSnippetText.Text = body.Length > 1200 ? body[..1200] + " …" : body;
        ShowOverlay();
    }
}
