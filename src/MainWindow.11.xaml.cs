/*
 * Builds the material handed to AI questions about saved blocks: a bounded plain-text rendering
 * for copying, and a count of attachable photos and PDFs. It also tears down the answer card,
 * cancelling any pending request before fading the card out and removing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Recall;

public partial class MainWindow
{
    /// <summary>Free plan: the blocks as one copy-able text blob for pasting
    /// into any AI. Each block's text is capped so the blob stays bounded.</summary>
    static string FreeAiText(List<Block> blocks, string question)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"QUESTION: {question}")
          .AppendLine().AppendLine($"THE BLOCKS ({blocks.Count}):");
        // New blocks stop being added once the text reaches 24000 characters; a block already
        // begun can push the total somewhat past that.
        for (int i = 0; i < blocks.Count && sb.Length < 24000; i++)
        {
            var b = blocks[i];
            sb.AppendLine().AppendLine($"[Block {i + 1}] {b.Title}");
            sb.AppendLine($"Kind: {(string.IsNullOrWhiteSpace(b.AppName) ? "item" : b.AppName)} · {b.CreatedUtc.ToLocalTime():MMM d, yyyy h:mm tt}");
            if (!string.IsNullOrWhiteSpace(b.Target) && b.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                sb.AppendLine("Link: " + b.Target);
            var ocr = (b.OcrText ?? "").Trim();
            // Each block's text gets at most 6000 characters, or whatever remains of the 24000
            // budget; at length 20000 the cap is 4000.
            var cap = Math.Min(6000, Math.Max(0, 24000 - sb.Length));
            if (ocr.Length > cap) ocr = ocr[..cap] + " …";
            if (ocr.Length > 0) sb.AppendLine("Text:\n" + ocr);
        }
        return sb.ToString();
    }

    void CloseGeminiCard(bool instant = false)
    {
        // Cancelling first stops a pending request from filling a card that is going away.
        _geminiCts?.Cancel();
        _geminiCts = null;
        var c = _geminiCard;
        if (c == null) return;
        // Clearing the field before the fade lets a new card be set while the old one is still
        // fading.
        _geminiCard = null;
        if (instant) { RootGrid.Children.Remove(c); return; }
        var a = new DoubleAnimation(c.Opacity, 0, TimeSpan.FromMilliseconds(160));
        a.Completed += (_, _) => RootGrid.Children.Remove(c);
        c.BeginAnimation(OpacityProperty, a);
    }

    static bool IsPictureFile(string p)
        => Path.GetExtension(p).ToLowerInvariant() is ".jpg" or ".png" or ".bmp"
                                                    or ".gif" or ".jpeg" or ".webp" or ".heic";

    // How much visual evidence the Pro question gets: at most 8 photos and 3 PDFs.
    static (int Photos, int Pdfs) GeminiMediaCount(List<Block> blocks)
    {
        int photos = 0, pdfs = 0;
        foreach (var b in blocks)
        {
            // Origin is used when it names an existing file; otherwise Target is checked.
            string? p = !string.IsNullOrEmpty(b.Origin) && File.Exists(b.Origin) ? b.Origin : b.Target;
            if (p != null && p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(p)) pdfs++;
            else if ((p != null && IsPictureFile(p) && File.Exists(p))
                  || (!string.IsNullOrEmpty(b.ScreenshotPath) && File.Exists(b.ScreenshotPath))) photos++;
        }
        // Counts are clamped, so 10 pictures and 5 PDFs give (8, 3).
        return (Math.Min(photos, 8), Math.Min(pdfs, 3));
    }
}
