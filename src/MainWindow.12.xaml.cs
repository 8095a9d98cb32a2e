using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>A round lavender field, exactly like the ask box: the rounding lives on the frame,
    /// and it glows while the field has the keyboard.</summary>
    static Border RoundField(UIElement content, double radius, TextBox? focusOf = null)
    {
        var frame = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = Brushes.White,
            BorderBrush = Ui.Brush("#C9D6F2"), BorderThickness = new Thickness(1.5),
            Padding = new Thickness(2),
            Child = content
        };
        var tb = focusOf ?? content as TextBox;
        if (tb is not null)
        {
            tb.GotKeyboardFocus += (_, _) => { frame.BorderBrush = Ui.Brush("#6B7BF0"); frame.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(0x6B, 0x7B, 0xF0), BlurRadius = 10, ShadowDepth = 0, Opacity = .35 }; };
            tb.LostKeyboardFocus += (_, _) => { frame.BorderBrush = Ui.Brush("#C9D6F2"); frame.Effect = null; };
        }
        return frame;
    }
    // --- the Gemini card: the whole card, framed tight and shot. ---

    /// <summary>Draws the Gemini card reading these blocks, brings it on stage, shoots its full area
    /// and lifts it away again.</summary>
    string GeminiShot()
    {
        // Only roughly the last 40 block ids are scanned, and machinery blocks are dropped before
        // the newest two are kept.
        var blocks = _store.BlocksAfter(Math.Max(0L, _store.MaxBlockId() - 40L)).Where(b => !Block.IsMachinery(b.Proc))
            .TakeLast(2).ToList();
        if (blocks.Count == 0) return "no blocks";
        ShowGeminiCard(blocks, false);
        try
        {
            var card = _geminiCard!;
            // Clearing the running animation first is needed, or the animated value would override
            // the plain Opacity set.
            card.BeginAnimation(OpacityProperty, null); card.Opacity = 1;
            // let it lay itself out and paint its words
            var pause = DateTime.Now.AddMilliseconds(500);
            // The Background-priority invoke drains pending layout and render work, letting the
            // card paint inside this synchronous wait of about half a second.
            while (DateTime.Now < pause)
            {
                Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                System.Threading.Thread.Sleep(30);
            }
            card.UpdateLayout();
            // The bitmap is sized to the whole root grid, not the card, so the card is shot at its
            // on-stage position.
            int w = (int)Math.Ceiling(RootGrid.ActualWidth), h = (int)Math.Ceiling(RootGrid.ActualHeight);
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(card);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            var pngPath = System.IO.Path.Combine(_store.DataDir, "geminishot.png");
            using (var f = File.Create(pngPath)) enc.Save(f);
            return $"{pngPath} ({w}×{h})";
        }
        finally { CloseGeminiCard(instant: true); }
    }

    // --- the Gemini handoff: the card → AI's kitchen ---

    /// <summary>The chain's blocks turned into Gemini "parts": the words in order, then every
    /// picture/PDF the app already has on disk (originals, decrypted screenshots — never a fetch).
    /// ~14 MB of media total.</summary>
    static List<GeminiClient.Part> GeminiParts(List<Block> blocks, string question)
    {
        var parts = new List<GeminiClient.Part>();
        var text = new StringBuilder();
        text.AppendLine($"QUESTION: {question}");
        text.AppendLine();
        text.AppendLine($"THE BLOCKS ({blocks.Count}):");
        parts.Add(new GeminiClient.Part(text.ToString(), null, null));
        long mediaBytes = 0; int images = 0, pdfs = 0;
        for (int i = 0; i < blocks.Count; i++)
        {
            var b = blocks[i];
            var line = new StringBuilder();
            line.AppendLine($"[Block {i + 1}] {b.Title}");
            line.AppendLine($"Kind: {(string.IsNullOrWhiteSpace(b.AppName) ? "item" : b.AppName)} · {b.CreatedUtc.ToLocalTime():MMM d, yyyy h:mm tt}");
            if (!string.IsNullOrWhiteSpace(b.Target) && b.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                line.AppendLine("Link: " + b.Target);
            var ocr = (b.OcrText ?? "").Trim();
            // Each block's text is capped at HandoffBlockChars, with an ellipsis marking the cut.
            if (ocr.Length > HandoffBlockChars) ocr = ocr[..HandoffBlockChars] + " …";
            if (ocr.Length > 0) line.AppendLine("Text:\n" + ocr);
            parts.Add(new GeminiClient.Part(line.ToString(), null, null));
            // the media itself — the file it was grabbed from, or Recall's own copy of it
            string? local = b.Origin is not null && System.IO.File.Exists(b.Origin) ? b.Origin : b.Target;
            try
            {
                // A PDF is attached only while fewer than 3 are in, it is at most 8 MB and the
                // running total stays within 14 MB. A PDF that misses these limits falls through
                // to the picture path below.
                if (local is not null && local.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(local) && pdfs < 3)
                {
                    long sz = new FileInfo(local).Length;
                    if (sz <= 8_000_000 && mediaBytes + sz <= 14_000_000)
                    {
                        parts.Add(new GeminiClient.Part(null, File.ReadAllBytes(local), "application/pdf"));
                        mediaBytes += sz; pdfs++;
                        // Once a PDF is attached, the block gets no picture as well.
                        continue;
                    }
                }
                // After 8 pictures, later blocks still send their text part but no media.
                if (images >= 8) continue;
                byte[]? imgBytes = null;
                if (local is not null && IsPictureFile(local) && File.Exists(local) && new FileInfo(local).Length <= 25_000_000)
                    imgBytes = File.ReadAllBytes(local);
                else if (!string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath))
                    imgBytes = ShotCrypto.DecryptFile(b.ScreenshotPath);
                if (imgBytes is null) continue;
                var jpg = ShrinkToJpeg(imgBytes, 1400);
                // The 14 MB budget is checked against the shrunken JPEG, not the raw file, so a 20
                // MB photo may still fit once it is cut to 1400 px wide.
                if (jpg is null || mediaBytes + jpg.Length > 14_000_000) continue;
                parts.Add(new GeminiClient.Part(null, jpg, "image/jpeg"));
                mediaBytes += jpg.Length; images++;
            }
            catch (Exception ex) { Log.Write($"[gemini] block {b.Id} media: {ex.Message}"); }
        }
        return parts;
    }

    /// <summary>Bytes of a picture → a JPEG no wider than <paramref name="max"/>, for the AI's eyes.</summary>
    static byte[]? ShrinkToJpeg(byte[] raw, int max)
    {
        try
        {
            using var ms = new MemoryStream(raw);
            // The width is probed first so that only wider images are downscaled; DecodePixelWidth
            // on its own would also upscale smaller ones.
            int pw = BitmapFrame.Create(ms, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).PixelWidth;
            // The probe read the stream, so it is rewound before the real decode.
            ms.Position = 0;
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = ms;
            // OnLoad decodes fully before the MemoryStream is disposed at method exit.
            img.CacheOption = BitmapCacheOption.OnLoad;
            if (pw > max) img.DecodePixelWidth = max;
            img.EndInit();
            img.Freeze();
            var enc = new JpegBitmapEncoder { QualityLevel = 85 };
            enc.Frames.Add(BitmapFrame.Create(img));
            using var outMs = new MemoryStream();
            enc.Save(outMs);
            return outMs.ToArray();
        }
        catch { return null; }
    }
    string? MakeAnswerPdf(string question, string answer, List<Block> about, string by)
    {
        try
        {
            var body = new StringBuilder();
            // Trailing ? and . are trimmed and one ? is restored only if the question ended with
            // one; "Why??" becomes "Why?".
            body.AppendLine(Trunc(question.Trim().TrimEnd('?', '.') + (question.Trim().EndsWith('?') ? "?" : ""), 90));
            body.AppendLine($"Answered by {by}, about {(about.Count == 1 ? "1 block" : $"{about.Count} blocks")} from ZalveMex, at {DateTime.Now:h:mm tt}.");
            body.AppendLine();
            body.AppendLine(answer.Trim());
            body.AppendLine();
            body.AppendLine("ABOUT THESE BLOCKS");
            foreach (var b in about.Take(24)) body.AppendLine("- " + Trunc(string.IsNullOrWhiteSpace(b.Title) ? b.AppName : b.Title, 90));
            if (about.Count > 24) body.AppendLine($"- …and {about.Count - 24} more");
            // Each PDF gets its own fresh folder, so equal questions never collide on the file
            // name.
            var dir = System.IO.Path.Combine(_store.FilesDir, Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            // Invalid file-name characters become spaces, and trailing dots and ellipses are
            // trimmed from the name.
            var fileBase = new string(Trunc("AI answer - " + question.Trim(), 70)
                .Select(ch => System.IO.Path.GetInvalidFileNameChars().Contains(ch) ? ' ' : ch).ToArray()).Trim().TrimEnd('.', '…');
            var path = System.IO.Path.Combine(dir, fileBase + ".pdf");
            TextPdf.Create(body.ToString(), path);
            Log.Write($"[ai-pdf] {path} ({new System.IO.FileInfo(path).Length / 1024} KB)");
            return path;
        }
        catch (Exception ex) { Log.Write("[ai-pdf] " + ex.Message); return null; }
    }
    /// <summary>Commits a finished AI answer to the active chain as a Note (✦), with the
    /// question as its title and the model's words as its searchable text. Returns the block id.</summary>
    long SaveGeminiAnswer(string question, string answer, List<Block> about, out string where, string? freeModel = null, string? pdf = null)
    {
        where = "";
        try
        {
            long chainId = ActiveDropChainId();
            // Without an active chain nothing is saved and 0 is returned, with where left empty.
            if (chainId <= 0) return 0;
            where = ChainDisplayName(_store.GetChain(chainId)?.Title);
            var refs = string.Join(" · ", about.Take(6).Select(b => Trunc(string.IsNullOrWhiteSpace(b.Title) ? b.AppName : b.Title, 40)));
            var saved = freeModel is not null
                ? $"✦ A free AI's answer (☁ the blocks' words sent to {freeModel} via Kilo, no account, {DateTime.Now:MMM d, yyyy h:mm tt})\nQ: {question}\n\n{answer}\n\nAbout: {refs}"
                : $"✦ Gemini's answer (☁ sent to Google Gemini, {DateTime.Now:MMM d, yyyy h:mm tt})\nQ: {question}\n\n{answer}\n\nAbout: {refs}";
            var blk = _store.AddBlock(new Block
            {
                Title = (freeModel is not null ? "✦ Free AI: " : "✦ Gemini: ") + Trunc(question, 70),
                AppName = "Note", Proc = "",
                WindowTitle = freeModel is not null ? "Free AI answer" : "Gemini answer",
                Target = pdf,
                OcrText = saved,
                CreatedUtc = DateTime.UtcNow
            }, chainId);
            if (blk.Id <= 0) return 0;
            // An answer saved to the second chain refreshes only that chain; any other chain
            // reloads the main view.
            if (chainId == _secondChainId) { RefreshSecondChain(); RevealNewestOnStage(blk.Id, 0); }
            else Reload(false);
            return blk.Id;
        }
        catch (Exception ex) { Log.Write("[gemini] save answer: " + ex.Message); return 0; }
    }
    /// <summary>Renders the light markdown a model usually answers in onto a TextBlock — **bold**,
    /// `code spans`, "#" headings and "- " bullets — as spans, one line break per source line.
    /// Stream-safe: if the open run's marker arrives later, the next snapshot re-renders the run
    /// with its full span, since everything rebuilds from the whole string each time.</summary>
    static void RenderMarkdownLite(TextBlock tb, string md)
    {
        tb.Inlines.Clear();
        var lines = md.Replace("\r", "").Split('\n');
        for (int li = 0; li < lines.Length; li++)
        {
            var line = lines[li];
            bool heading = false;
            var tline = line.TrimStart();
            // A heading is written in bold and its # marks are dropped.
            if (tline.StartsWith("#")) { heading = true; line = tline.TrimStart('#').Trim(); }
            else if (tline.StartsWith("- ") || tline.StartsWith("* ")) line = new string(' ', Math.Min(6, line.Length - tline.Length)) + "•  " + tline[2..];
            int i = 0;
            while (i < line.Length)
            {
                // The nearer of ** and ` wins, so markers are never nested.
                int a = line.IndexOf("**", i, StringComparison.Ordinal), c = line.IndexOf('`', i);
                int next = new[] { a, c }.Where(x => x >= 0).DefaultIfEmpty(-1).Min();
                if (next < 0) { tb.Inlines.Add(new Run(line[i..]) { FontWeight = heading ? FontWeights.Bold : FontWeights.Normal }); break; }
                if (next > i) tb.Inlines.Add(new Run(line[i..next]) { FontWeight = heading ? FontWeights.Bold : FontWeights.Normal });
                if (next == a)
                {
                    int b = line.IndexOf("**", a + 2, StringComparison.Ordinal);
                    // An unclosed marker is shown as literal text to the end of the line; once its
                    // closing marker streams in, a later render bolds the run.
                    if (b < 0) { tb.Inlines.Add(new Run(line[a..])); break; }
                    tb.Inlines.Add(new Run(line[(a + 2)..b]) { FontWeight = FontWeights.Bold });
                    i = b + 2;
                }
                else
                {
                    int d = line.IndexOf('`', c + 1);
                    if (d < 0) { tb.Inlines.Add(new Run(line[c..])); break; }
                    tb.Inlines.Add(new Run(line[(c + 1)..d]) { FontFamily = new FontFamily("Cascadia Code, Consolas"), Background = Ui.Brush("#EEF0F6") });
                    i = d + 1;
                }
            }
            // No break follows the last line, so a trailing newline adds just one break.
            if (li < lines.Length - 1) tb.Inlines.Add(new LineBreak());
        }
    }

    /// <summary>Grab-this files that are pictures: the image types plus .heic.</summary>
    static bool IsGrabPicture(string path) =>
        IsImagePath(path) || path.EndsWith(".heic", StringComparison.OrdinalIgnoreCase);
    /// <summary>Files whose content the thumbnailer can draw a preview of.</summary>
    static bool GrabWantsContent(string path)
    {
        try { return ThumbGen.CanRenderContent(System.IO.Path.GetExtension(path)); }
        catch { return false; }
    }

    /// <summary>A grab-this block's face: pictures and previewable files are drawn from the file
    /// itself; when that yields nothing, or the file is of another kind, the type icon is used.</summary>
    async Task<string?> GrabFaceAsync(string filePath)
    {
        string? drawn = null;
        if (IsGrabPicture(filePath) || GrabWantsContent(filePath))
        {
            drawn = await DrawFileAsync(filePath, _store.ShotsDir);
            // A failed drawing falls back to the type icon.
            if (drawn is null) return await ThumbGen.IconAsync(filePath, _store.ShotsDir);
        }
        return drawn ?? await ThumbGen.IconAsync(filePath, _store.ShotsDir);
    }

    /// <summary>Whether these PNG bytes are a 256×256 image — the size of the generic type icon.</summary>
    static bool IsTypeIconFace(byte[]? png) =>
        png is not null && png.Length > 24 && png[0] == 0x89 && png[1] == 0x50 && png[2] == 0x4E && png[3] == 0x47
        && System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)) == 256
        && System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)) == 256;

    /// <summary>dev:grabfaces — give every grabbed picture or previewable file that still wears the
    /// generic type icon its own face, drawn from the file if it is still on disk. The old 🏳
    /// "[seen:…]" caption line is dropped and an old 👁 digest reset, so the block is re-captioned
    /// from the drawing instead of the icon. Files gone from disk are counted and left alone.
    /// Runs once (unless forced), in the background.</summary>
    async Task RepairGrabFacesAsync(bool force = false)
    {
        if (!force && _store.GetSetting(GrabFacesDoneKey) == "1") return;
        try
        {
            // Everything grabbed that has a thumb face and a file behind it.
            var cands = _store.GrabbedFileBlocksWithThumbFace(HandoffBlockChars)
                .Where(b => b.Target is not null && b.ScreenshotPath is not null
                            && (IsGrabPicture(b.Target) || GrabWantsContent(b.Target)))
                .ToList();
            var digests = _store.GetDigests(cands.Select(b => b.Id));
            int iconFaced = 0, fixedN = 0, offline = 0;
            foreach (var b in cands)
            {
                // wait while a face-render is running
                while (App.MediaBusy) await Task.Delay(500);
                var shot = b.ScreenshotPath!; var target = b.Target!;
                // Read the current face: only a block still wearing the TYPE ICON is in play —
                // a grabbed picture already showing itself is left untouched.
                if (await Task.Run(() => IsTypeIconFace(ShotCrypto.DecryptFile(shot)))) { iconFaced++; }
                else continue;
                if (!File.Exists(target)) { offline++; continue; }
                var path = await Task.Run(() => DrawFileAsync(target, _store.ShotsDir));
                if (path is null) continue;                       // nothing could be drawn — keep the icon
                // The block is re-read after the slow draw; if its face path moved on while
                // drawing, the newer face is kept and the drawn file is left unused.
                var fresh = _store.GetBlocksByIds(new List<long> { b.Id }).FirstOrDefault();
                if (fresh is null || fresh.ScreenshotPath != shot) continue; // the face changed meanwhile — it wins
                var ocr = fresh.OcrText ?? "";
                var m = Regex.Match(ocr, @"\[seen:[^\]]*\]"); // the 🏳 placeholder line
                digests.TryGetValue(b.Id, out var oldDigest);
                Log.Write($"[grabfaces] block {b.Id} \"{b.Title}\" face {shot} → {path}" +
                          (m.Success ? " · OLD caption (for recovery): " + m.Value : "") +
                          (oldDigest is not null ? " · OLD digest: " + oldDigest : ""));
                _store.UpdateScreenshotPath(b.Id, path);
                // The caption placeholder is stripped together with its leading whitespace so that
                // no blank line remains where it stood.
                if (m.Success) _store.UpdateOcr(b.Id, Regex.Replace(ocr, @"\s*\[seen:[^\]]*\]", "").Trim());
                // Only a digest starting with 👁 is cleared; an empty digest lets the block be
                // captioned again from the new face.
                if (oldDigest is not null && oldDigest.StartsWith("👁"))
                    _store.SetDigest(b.Id, "");                   // re-captionable
                fixedN++;
                await Task.Delay(120);
            }
            Log.Write($"[grabfaces] {cands.Count} picture block(s) with a thumb face · {iconFaced} wore the type icon · {fixedN} now show their picture" +
                      (offline > 0 ? $" · {offline} file(s) not on disk now" : ""));
            // The done flag is set even when some files were offline, so without force this pass
            // never runs again for them.
            _store.SetSetting(GrabFacesDoneKey, "1");
            // if the user's roll is open right now, show the new faces without making them slide
            if (fixedN > 0 && _slidOut) Reload(false);
            if (force) Status.Text = $"🖼 {fixedN} picture(s) now show themselves ({iconFaced} wore the icon" +
                                     (offline > 0 ? $", {offline} not on disk" : "") + ").";
        }
        catch (Exception ex) { Log.Write("[grabfaces] " + ex.Message); }
    }

    bool TryDevGrabFaces(string question)
    {
        if (!question.Trim().Equals("dev:grabfaces", StringComparison.OrdinalIgnoreCase)) return false;
        _suppressRecall = true; RecallBox.Clear(); _suppressRecall = false;
        Status.Text = "🖼 Giving grabbed pictures their own faces…";
        _ = RepairGrabFacesAsync(force: true);
        return true;
    }

    // --- the arranging: press a card, drag it, and lay it where it belongs ---
    /// <summary>The path's cards in the order the user left them; anything new keeps the
    /// panel's own order, appended after the last one they placed.</summary>
    List<FrameworkElement> InSavedOrder(List<FrameworkElement> cards, string setting)
    {
        var saved = (_store.GetSetting(setting) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (saved.Count == 0) return cards;
        return cards
            .Select((c, i) => (c, i))
            .OrderBy(x => saved.FindIndex(k => string.Equals(k, x.c.Uid, StringComparison.Ordinal)) is var p && p >= 0 ? p : saved.Count + x.i)
            .ThenBy(x => x.i)
            .Select(x => x.c)
            .ToList();
    }
    /// <summary>Whether the user has arranged this path before.</summary>
    bool HasSavedOrder(string setting) => !string.IsNullOrWhiteSpace(_store.GetSetting(setting));

    void MakeShelfArrangeable(System.Windows.Controls.WrapPanel shelf, string setting)
    {
        _shelfDrags[setting] = new ShelfDrag { Shelf = shelf, Setting = setting };
        var st = _shelfDrags[setting];
        shelf.PreviewMouseLeftButtonDown += (_, e) => { st.Pressed = ShelfCardUnder(shelf, e.OriginalSource as DependencyObject); st.PressAt = e.GetPosition(shelf); };
        shelf.PreviewMouseMove += (_, e) =>
        {
            // With the button released and no drag in progress, a stale press is forgotten.
            if (e.LeftButton != MouseButtonState.Pressed) { if (st.Card is null) st.Pressed = null; return; }
            var pt = e.GetPosition(shelf);
            if (st.Card is null)
            {
                // A press must move 7 px before the card lifts, so a plain click still reaches the
                // card.
                if (st.Pressed is null || (pt - st.PressAt).Length < 7) return;  // too short a move to pick the card up
                ArrangeBegin(st, st.Pressed, st.PressAt);
            }
            ArrangeMove(st, pt);
        };
        shelf.PreviewMouseLeftButtonUp += (_, e) => { st.Pressed = null; if (st.Card is null) return; e.Handled = true; ArrangeDrop(st); };
        // Losing capture mid-drag still drops the card, so it is never left floating.
        shelf.LostMouseCapture += (_, _) => { if (st.Card is not null) ArrangeDrop(st); };
    }
    /// <summary>The direct child of the shelf this press came from (the click target may be the
    /// card's own content several levels down), or null when that child carries no Uid.</summary>
    static FrameworkElement? ShelfCardUnder(System.Windows.Controls.WrapPanel shelf, DependencyObject? d)
    {
        while (d is not null && d != shelf)
        {
            // Content elements such as Runs are not Visuals, so their parent is found through the
            // logical tree.
            var parent = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            // Only a direct child with a Uid can be arranged, because the saved order is keyed by
            // Uid.
            if (parent == shelf) return d as FrameworkElement is { Uid.Length: > 0 } fe ? fe : null;
            d = parent;
        }
        return null;
    }

    void ArrangeBegin(ShelfDrag s, FrameworkElement card, Point pressAt)
    {
        s.Card = card;
        s.From = s.Shelf.Children.IndexOf(card);
        // The grab offset keeps the card's point under the cursor steady while it follows.
        s.Grab = pressAt - VisualTreeHelper.GetOffset(card);
        s.Own = card.RenderTransform;
        s.Follow = new TranslateTransform();
        // The card's own transform is kept in the group ahead of the follow translation, and s.Own
        // holds it.
        card.RenderTransform = new TransformGroup { Children = { s.Own ?? Transform.Identity, s.Follow } };
        Panel.SetZIndex(card, 100);
        card.BeginAnimation(OpacityProperty, new DoubleAnimation(0.88, TimeSpan.FromMilliseconds(120)));
        // Capture is taken only while the button is still down, or it could never be released by a
        // button-up.
        if (Mouse.LeftButton == MouseButtonState.Pressed) s.Shelf.CaptureMouse();
        HideHover();
    }
}
