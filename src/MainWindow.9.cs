/*
 * Helpers for the LEARN tutorial editor, followed by the startup of the librarian. The LEARN part
 * renders a tour card into an encrypted PNG thumbnail. It also takes a card off the Help Center
 * chain, with an undo that puts the card back in its old position, and builds the small styled
 * controls used for step rows, chips, pills and round buttons. Two diagnostic helpers write parsed
 * scripts to the log and render the editor to a PNG. The librarian part shows cached suggestions
 * at once, minus any that were dismissed, and starts a one-shot timer before the first scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MouseButton = System.Windows.Input.MouseButton;

namespace Recall;

public partial class MainWindow
{
    // ------------------------------------------------------------------ LEARN — WRITE A TUTORIAL

    /// A small thumbnail of the card as it sits on screen, encrypted exactly like a shot.
    private string LearnCardShot(TourDef def)
    {
        try
        {
            var border = TourCard(def, null);
            // The margin is zeroed so the card sits at the bitmap's origin rather than being
            // offset inside the 214×150 box.
            border.Margin = new Thickness(0);
            // Measure, Arrange and UpdateLayout force a complete layout pass at 214×150, so the
            // card has a real size before it is rendered.
            border.Measure(new System.Windows.Size(214, 150));
            border.Arrange(new Rect(0, 0, 214, 150));
            border.UpdateLayout();
            // 192 DPI is twice the 96 baseline, so 214×150 units become 428×300 pixels, a
            // double-resolution thumbnail.
            var rtb = new RenderTargetBitmap(428, 300, 192, 192, PixelFormats.Pbgra32);
            rtb.Render(border);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using var ms = new MemoryStream();
            enc.Save(ms);
            Directory.CreateDirectory(_store.ShotsDir);
            // The "N" Guid format gives 32 hex digits with no dashes, so each thumbnail gets its
            // own file name.
            var path = Path.Combine(_store.ShotsDir, $"thumb_{Guid.NewGuid():N}.png");
            // The PNG bytes exist in plain form only in memory; what reaches the shots directory
            // has gone through ShotCrypto.
            ShotCrypto.EncryptToFile(ms.ToArray(), path);
            return path;
        }
        catch (Exception ex)
        {
            // Any failure in layout, encoding or writing is logged and turned into null, so
            // callers must cope with a missing thumbnail.
            Log.Write($"[learn] card shot: {ex.Message}");
            return null;
        }
    }

    /// Strikes one card from SHOW ME.
    private void RemoveLearnBlock(Block b)
    {
        var chain = HelpChainId();
        // A chain id of zero or below means there is no Help Center chain, so nothing is removed
        // and no undo is offered.
        if (chain <= 0) return;
        // The order is read before removal so the undo can rebuild the card's old slot.
        var order = _store.GetChainOrder(chain);
        _store.RemoveBlocksFromChain(chain, [b.Id]);
        Log.Write($"[learn] \"{b.Title}\" (block {b.Id}) off the SHOW ME shelf");
        RefreshHelpCenter();
        ShowUndoFor($"“{Squeeze(b.Title, 32)}” left the Help Center", () =>
        {
            // The chain may be deleted between removal and undo; in that case the undo only
            // reports it on the status line.
            if (_store.GetChain(chain) == null)
            {
                Status.Text = "📖 The Help Center's chain is gone — nothing to put it back into.";
                return;
            }
            _store.AddExistingToChain(chain, b.Id);
            // AddExistingToChain appends at the end — hand it back its old slot too
            var after = _store.GetChainOrder(chain);
            // Old ids still present are kept in their old order, then any ids added since are
            // appended. For example, old [4,7,9] with 7 removed and re-added gives after [4,9,7],
            // and restored becomes [4,7,9].
            var restored = order.Where(after.Contains).Concat(after.Where(x => !order.Contains(x))).ToList();
            // When the counts differ, for instance because an id appears twice in one list, the
            // appended order is left as it is.
            if (restored.Count == after.Count) _store.SetChainOrder(chain, restored);
            RefreshHelpCenter();
        });
    }

    /// One step, written down the way it'll be read — verb-read-say, colour-coded.
    private static Border LearnReadRow(LearnStep s)
    {
        // A non-null Problem marks a step that failed to parse. Warn is the milder case; together
        // they choose the red, amber or green palette below.
        bool bad = s.Problem != null;
        var sp = new StackPanel();
        var head = new TextBlock { TextWrapping = TextWrapping.Wrap };
        head.Inlines.Add(new Run($"{s.Line}  ") { FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#7D8BA6") });
        // Failed steps show their raw text, cut to 60 characters, behind a ✗ mark; other steps
        // show their Reads text.
        head.Inlines.Add(new Run(bad ? $"✗  {Trunc(s.Raw, 60)}" : s.Reads)
        {
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Brush(bad ? "#FFB4B4" : s.Warn ? "#FFE3A3" : "#D6F5E0")
        });
        sp.Children.Add(head);
        // Under the head line goes either the problem text or, when Words is non-empty, the spoken
        // words quoted and cut to 90 characters.
        if (bad)
            sp.Children.Add(new TextBlock
            {
                Text = s.Problem, FontSize = 12.5, Foreground = Ui.Brush("#FF8A8A"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 3, 0, 0)
            });
        else if (s.Words.Length > 0)
            sp.Children.Add(new TextBlock
            {
                Text = $"“{Trunc(s.Words, 90)}”", FontSize = 12.5, FontStyle = FontStyles.Italic,
                Foreground = Ui.Brush("#93A3BF"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(20, 3, 0, 0)
            });
        return new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 7, 10, 8),
            Margin = new Thickness(0, 0, 4, 6),
            Background = Ui.Brush(bad ? "#3A161C" : s.Warn ? "#33290F" : "#12301F"),
            BorderBrush = Ui.Brush(bad ? "#80E5484D" : s.Warn ? "#66F2B544" : "#5543B02A"),
            BorderThickness = new Thickness(1),
            Child = sp
        };
    }

    /// A little fill-in chip: a click runs its action. The border lights up on hover,
    /// so it reads as a button rather than a label.
    private static Border LearnChip(string label, string bg, string fg, Action click)
    {
        var chip = new Border
        {
            CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 3, 10, 4),
            Margin = new Thickness(0, 0, 6, 6), Cursor = System.Windows.Input.Cursors.Hand,
            Background = Ui.Brush(bg),
            BorderBrush = Ui.Brush("#33FFFFFF"), BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(fg) },
            ToolTip = "Add this to your script"
        };
        chip.MouseEnter += (_, _) => chip.BorderBrush = Ui.Brush("#B3F7C548");
        chip.MouseLeave += (_, _) => chip.BorderBrush = Ui.Brush("#33FFFFFF");
        // Marking the press handled keeps it from reaching the chip's content and stops the
        // bubbling mouse-down from reaching parents. The action runs on button release instead.
        chip.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
        chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return chip;
    }

    /// The play pill — lifts a couple of pixels on hover.
    private static Border LearnPill(string text, string bg, string fg, string tip)
    {
        // Each pill gets its own transform, which only the hover handlers below animate on Y.
        var lift = new TranslateTransform();
        var pill = new Border
        {
            CornerRadius = new CornerRadius(20), Padding = new Thickness(20, 9, 22, 10),
            Margin = new Thickness(10, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand,
            Background = Ui.Brush(bg),
            BorderBrush = Ui.Brush("#40FFFFFF"), BorderThickness = new Thickness(1),
            RenderTransform = lift,
            ToolTip = tip,
            Child = new TextBlock { Text = text, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = Ui.Brush(fg) },
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 10, ShadowDepth = 2, Opacity = 0.35 }
        };
        pill.MouseEnter += (_, _) =>
        {
            pill.BorderBrush = Ui.Brush("#CCFFFFFF");
            // Only a target value is given, so the animation starts from the current offset; a
            // quick enter and leave reverses smoothly from wherever the lift stands.
            lift.BeginAnimation(TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(-2, TimeSpan.FromMilliseconds(140)));
        };
        pill.MouseLeave += (_, _) =>
        {
            pill.BorderBrush = Ui.Brush("#40FFFFFF");
            lift.BeginAnimation(TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(140)));
        };
        // The press is swallowed just as on the chips; no click handler is attached here.
        pill.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
        return pill;
    }

    /// A circular button with a stroked glyph; its face takes the hot colour on hover.
    private static Border LearnRoundButton(string glyph, string tip, string hot)
    {
        var face = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
            Background = Ui.Brush("#1FFFFFFF"),
            BorderBrush = Ui.Brush("#4DFFFFFF"), BorderThickness = new Thickness(1.2),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center, ToolTip = tip,
            Child = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(glyph),
                Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        face.MouseEnter += (_, _) => face.Background = Ui.Brush(hot);
        face.MouseLeave += (_, _) => face.Background = Ui.Brush("#1FFFFFFF");
        face.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
        return face;
    }

    private void LearnParseToLog(string script)
    {
        // " | " is turned into a line break, so a whole script can be passed on one line. Each
        // step logs ✗ with its problem, or ⚠ or ✓ with its Reads text, and then the raw line.
        foreach (var s in ParseLearn(script.Replace(" | ", "\n")))
            Log.Write($"[dev] learn {s.Line}: {(s.Problem != null ? "✗ " + s.Problem : (s.Warn ? "⚠ " : "✓ ") + s.Reads)}  ←  {s.Raw}");
    }

    /// Opens the LEARN editor on a sample script, renders it to learnshot.png and returns
    /// the path and size.
    private string LearnShot()
    {
        // The sample draft includes a line that is wrong on purpose, so the rendered editor shows
        // an error row next to good and warned steps.
        _learnDraft = (
            "Find a photo fast",
            "# One step per line, in plain words. Lines starting with # are notes for you.\n" +
            "say Welcome to ZalveMex! — Let me show you how to find anything.\n" +
            "point at the search field — This is where every search starts.\n" +
            "type \"beach\" into search — Just type. No Enter needed.\n" +
            "point at the first tile — Rest on any tile to see it big.\n" +
            "click clear — And it's clear again.\n" +
            "click bananas — this one is wrong on purpose\n" +
            "click capture",
            0);
        OpenLearnEditor(null);
        try
        {
            var ed = _learnEditor;
            // Clearing the opacity animation and pinning the opacity to 1 keeps the capture from
            // catching the editor mid-fade.
            ed.BeginAnimation(OpacityProperty, null);
            ed.Opacity = 1;
            // let the pending dispatcher work land before the render
            var settle = DateTime.Now.AddMilliseconds(700);
            while (DateTime.Now < settle)
            {
                // An Invoke at Background priority returns only after higher-priority queued work,
                // such as layout and render, has run. Repeating it for about 700 ms lets the
                // editor settle.
                Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                Thread.Sleep(30);
            }
            ed.UpdateLayout();

            // At 96 DPI one unit is one pixel; the window size is rounded up so nothing is
            // clipped.
            var w = (int)Math.Ceiling(RootGrid.ActualWidth);
            var h = (int)Math.Ceiling(RootGrid.ActualHeight);
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(ed);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            // Unlike card thumbnails, this file is written unencrypted and is overwritten on every
            // call.
            var path = Path.Combine(_store.DataDir, "learnshot.png");
            using (var fs = File.Create(path)) enc.Save(fs);
            return $"{path} ({w}×{h})";
        }
        finally
        {
            // The editor is closed in finally, so a failed render does not leave it open.
            CloseLearnEditor(false, true);
        }
    }

    // ------------------------------------------------------------------ LIBRARIAN

    void ScheduleLibrarian()
    {
        LoadLibrarianCache();
        PaintSuggestBar();
        // 5 × 30 seconds makes the first librarian scan wait 150 seconds after scheduling.
        _libStartTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5 * 30) };
        _libStartTimer.Tick += async (_, _) =>
        {
            // Stopping at the first tick makes the timer one-shot.
            _libStartTimer.Stop();
            // The setting holds UTC ticks. If it is missing or cannot be parsed, MinValue makes
            // the elapsed time huge, so that round is never skipped.
            var last = long.TryParse(_store.GetSetting(LibLastKey), out var l) ? new DateTime(l, DateTimeKind.Utc) : DateTime.MinValue;
            // suggestions still waiting and the last scan is recent — skip this round
            if (_libSuggestions.Count > 0 && (DateTime.UtcNow - last).TotalHours < 20) return;
            await RunLibrarianAsync(false);
        };
        _libStartTimer.Start();
    }

    // show the cached suggestions straight away, minus the dismissed ones
    void LoadLibrarianCache()
    {
        try
        {
            var json = _store.GetSetting(LibCacheKey);
            if (string.IsNullOrEmpty(json)) return;
            // A null result from deserializing is treated as an empty list. Any exception is
            // logged and leaves the current suggestions untouched.
            var all = JsonSerializer.Deserialize<List<ChainSuggestion>>(json) ?? [];
            var no = DismissedKeys();
            _libSuggestions = all.Where(s => !no.Contains(s.Key)).ToList();
        }
        catch (Exception ex) { Log.Write("librarian cache: " + ex.Message); }
    }

    HashSet<string> DismissedKeys() =>
        (_store.GetSetting(LibNoKey) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
}
