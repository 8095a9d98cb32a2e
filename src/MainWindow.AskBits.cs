using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

// Ask these results / Ask Claude / the free-AI search answer / the AI-reads consent card:
// the pieces MainWindow.AskClaude.cs, ResultCards.cs, xaml.cs and Engage.cs call.
public partial class MainWindow
{
    /// <summary>A cited block under the answer: its title; click opens it, hover lights its tile.</summary>
    private Border MakeCiteChip(Block b)
    {
        var chip = new Border
        {
            Tag = b.Id, CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 9, 3), Margin = new Thickness(0, 0, 6, 4),
            Background = Ui.Brush("#EEF3FC"), BorderBrush = Ui.Brush("#B9CCE8"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
            ToolTip = b.Title,
            Child = new TextBlock { Text = "▸ " + Trunc(b.Title, 34), FontSize = 11.5, Foreground = Ui.Brush("#2D6CDF") }
        };
        chip.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (BlockOpener.Open(b)) RecordOpened(b); };
        return chip;
    }

    /// <summary>Lights the cite chip of the hovered block (0 = none lit).</summary>
    private void HighlightCiteChip(long blockId)
    {
        foreach (var chip in AskCites.Children.OfType<Border>())
        {
            if (chip.Tag is not long id) continue;
            bool on = id == blockId && blockId != 0;
            chip.Background = Ui.Brush(on ? "#FFF4D6" : "#EEF3FC");
            chip.BorderBrush = Ui.Brush(on ? "#F5A524" : "#B9CCE8");
        }
    }

    /// <summary>The answer card says the ask failed, in words, and stays out of the way.</summary>
    private void ShowAskFailure(string text)
    {
        AskThinking.Visibility = Visibility.Collapsed;
        AskAnswer.Text = "⚠ " + text;
        AskAnswer.Visibility = Visibility.Visible;
        AskPanel.Visibility = Visibility.Visible;
        Status.Text = "⚠ " + text;
    }

    /// <summary>Keeps an answer on the Working History (today's chain) as a block of its own,
    /// found again by its words.</summary>
    private void SaveAnswerToTrail(string question, string answer, string note)
    {
        try
        {
            var day = _store.GetOrCreateTodayChain();
            var b = _store.AddBlock(new Block
            {
                Title = "💬 " + Trunc(question.Trim(), 80), AppName = "Answer", Proc = "",
                WindowTitle = note, OcrText = question + "\n\n" + answer + "\n\n" + note, CreatedUtc = DateTime.UtcNow
            }, day.Id);
            Log.Write($"[answer] kept on the Working History: block {b.Id} in chain {day.Id}");
            Reload(false);
        }
        catch (Exception ex) { Log.Write("[answer] keep: " + ex.Message); }
    }

    /// <summary>The search box settled: the free AI answers what was typed (only those words leave).</summary>
    private async void KiloDelay_Tick(object? sender, EventArgs e)
    {
        _kiloDelay?.Stop();
        string q = RecallBox.Text.Trim();
        if (!KiloOn || q.Length < 3 || q == _kiloShownFor) return;
        _kiloCts?.Cancel();
        var cts = _kiloCts = new CancellationTokenSource();
        ShowKiloThinking(q);
        var sw = Stopwatch.StartNew();
        var (answer, model, why) = await KiloGateway.AskAsync(q, cts.Token);
        if (cts.IsCancellationRequested || RecallBox.Text.Trim() != q) return;
        if (answer == null)
        {
            AskThinking.Text = "The free AI didn't answer just now — free models get busy. Your own results are below.";
            Log.Write($"[kilo] \"{q}\" — no answer in {sw.ElapsedMilliseconds} ms: {why}");
            return;
        }
        ShowKiloAnswer(q, answer, model, sw.Elapsed.TotalSeconds);
        Log.Write($"[kilo] \"{q}\" → {model} in {sw.ElapsedMilliseconds} ms");
    }

    /// <summary>The alert flyout's "AI READS" section: the stance (ask / on / off) and the kept chains.</summary>
    private FrameworkElement BuildAiReadsSection()
    {
        var box = new StackPanel { Margin = new Thickness(0, HandoffMargin, 0, 0) };
        box.Children.Add(new TextBlock { Text = "AI READS OF YOUR VAULT", FontSize = 11, FontWeight = FontWeights.Black, Foreground = Ui.Brush("#8A93A8"), Margin = new Thickness(0, 0, 0, 6) });
        var row = new WrapPanel();
        string mode = AiMode;
        foreach (var (m, label, tip) in new[]
        {
            ("ask", "Ask me", "ZalveMex asks you before any AI reads your vault"),
            ("on", "Allow", "AIs read without asking (kept chains still stay out)"),
            ("off", "Off", "Every AI asking to read is told no"),
        })
        {
            var pill = PillButton(label, tip, m == mode ? "#1B2235" : "#F1F3F8", m == mode ? "#1B2235" : "#DDE2EC", m == mode ? "#FFFFFF" : "#3C4A66");
            pill.Margin = new Thickness(0, 0, 6, 4);
            pill.MouseLeftButtonUp += (_, e) => { e.Handled = true; SetAiMode(m); CloseAlertFlyout(); };
            row.Children.Add(pill);
        }
        box.Children.Add(row);
        int kept = AiPrivateChains().Count;
        box.Children.Add(new TextBlock
        {
            Text = kept == 0 ? "No chain is kept from AIs." : $"🔒 {kept} chain{(kept == 1 ? " is" : "s are")} kept from AIs.",
            FontSize = 12, Foreground = Ui.Brush("#6E7A92"), Margin = new Thickness(1, 2, 0, 0)
        });
        return box;
    }

    /// <summary>The consent card: an AI wants to read something. The answer goes back through
    /// <paramref name="answer"/>: once, hour, never, no — or timeout after 60 s. With
    /// <paramref name="shotFile"/> the card is only drawn to that PNG (dev:ai cardshot).</summary>
    private void ShowAiAskCard(string label, string what, string route, string body, TaskCompletionSource<string> answer, string? shotFile)
    {
        var card = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        card.Children.Add(new TextBlock { Text = "🔐  AN AI WANTS TO READ YOUR VAULT", FontSize = 11.5, FontWeight = FontWeights.Black, Foreground = Ui.Brush("#B4532F") });
        card.Children.Add(new TextBlock { Text = $"{label} wants to {what}.", FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("#1B2235"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) });
        card.Children.Add(new TextBlock { Text = $"{route}  {Trunc(body, 120)}", FontSize = 11.5, FontFamily = new FontFamily("Consolas"), Foreground = Ui.Brush("#6E7A92"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        var buttons = new WrapPanel();
        card.Children.Add(buttons);
        var frame = new Border
        {
            Child = card, Width = 520, CornerRadius = new CornerRadius(18), Background = Brushes.White,
            BorderBrush = Ui.Brush("#F2C3A4"), BorderThickness = new Thickness(1.5),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = 0.35 }
        };
        if (shotFile != null)
        {
            foreach (var t in new[] { "Allow once", "Allow for an hour", "No" })
                buttons.Children.Add(PillButton(t, "", "#F1F3F8", "#DDE2EC", "#3C4A66"));
            var size = new Size(560, 400);
            var host = new Grid { Width = size.Width, Background = Ui.Brush("#DCE6F7"), Children = { frame } };
            host.Measure(size); host.Arrange(new Rect(host.DesiredSize)); host.UpdateLayout();
            var rtb = new RenderTargetBitmap((int)Math.Ceiling(host.ActualWidth), (int)Math.Ceiling(host.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            rtb.Render(host);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            var path = Path.Combine(_store.DataDir, shotFile);
            using (var fs = File.Create(path)) enc.Save(fs);
            Log.Write("[ai-consent] card → " + path);
            answer.TrySetResult("no");
            return;
        }
        var scrim = new Grid { Background = Ui.Brush("#8C141A28"), Children = { frame } };
        Panel.SetZIndex(scrim, 6000);
        var timeout = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        void Done(string reply)
        {
            timeout.Stop();
            RootGrid.Children.Remove(scrim);
            answer.TrySetResult(reply);
        }
        foreach (var (t, tip, reply, bg, rim, fg) in new[]
        {
            ("Allow once", "Let it read this one time", "once", "#1B2235", "#1B2235", "#FFFFFF"),
            ("Allow for an hour", $"Let {label} read without asking for an hour", "hour", "#F1F3F8", "#DDE2EC", "#3C4A66"),
            ("No", "Refuse this read", "no", "#FFF4F4", "#F6C9CB", "#B0101A"),
        })
        {
            var b = PillButton(t, tip, bg, rim, fg);
            b.Margin = new Thickness(0, 0, 8, 0);
            b.MouseLeftButtonUp += (_, e) => { e.Handled = true; Done(reply); };
            buttons.Children.Add(b);
        }
        frame.MouseLeftButtonUp += (_, e) => e.Handled = true;
        timeout.Tick += (_, _) => Done("timeout");
        RootGrid.Children.Add(scrim);
        timeout.Start();
        Activate();
    }
}
