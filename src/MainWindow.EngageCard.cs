using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Recall;

// The Engage card's handlers that the card (MainWindow.Engage.2.cs) wires and its decompiled half
// (MainWindow.70.xaml.cs: BringIn, Send, the tiles, the hand-off rows) calls.
public partial class MainWindow
{
    /// <summary>A round badge in the AI's two colours with its mark.</summary>
    private static Border AiBadge(OutsideAi ai, double size) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
        Background = new LinearGradientBrush(((SolidColorBrush)Ui.Brush(ai.C1)).Color, ((SolidColorBrush)Ui.Brush(ai.C2)).Color, 45),
        Child = new TextBlock
        {
            Text = ai.Mark, FontSize = size * 0.48, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        }
    };

    private sealed partial class EngageCardState
    {
        internal void OnCloseEnter(object sender, MouseEventArgs e)
        {
            close.Background = Ui.Brush("#FDECEC"); close.BorderBrush = Ui.Brush("#E5484D");
            ((Path)close.Child).Stroke = Ui.Brush("#E5484D");
        }

        internal void OnCloseLeave(object sender, MouseEventArgs e)
        {
            close.Background = Ui.Brush("#F1F3F8"); close.BorderBrush = Ui.Brush("#DDE2EC");
            ((Path)close.Child).Stroke = Ui.Brush("#6E7A92");
        }

        internal void OnCloseClick(object sender, MouseButtonEventArgs e) { e.Handled = true; owner.CloseEngageCard(); }
        internal void OnCancelClick(object sender, MouseButtonEventArgs e) { e.Handled = true; owner.CloseEngageCard(); }
        internal void OnScrimClick(object sender, MouseButtonEventArgs e) { e.Handled = true; owner.CloseEngageCard(); }
        internal void OnSendEnter(object sender, MouseEventArgs e) => sendBtn.Opacity = sendBtn.Opacity * 0.88;
        internal void OnSendLeave(object sender, MouseEventArgs e) => RefreshSendState();

        internal void OnAskTextChanged(object sender, TextChangedEventArgs e)
        {
            askPh.Visibility = ask.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            errText.Visibility = Visibility.Collapsed;
            RefreshSendState();
        }

        // A name typed by hand stops the suggestion following the instructions; emptying the box
        // hands it back to the suggestion.
        internal void OnNameTextChanged(object sender, TextChangedEventArgs e)
        {
            if (settingName) return;
            nameTouched = nameBox.Text.Trim().Length > 0;
        }

        internal void OnAskTextChangedForName(object sender, TextChangedEventArgs e) => SuggestName();

        internal void SuggestName()
        {
            if (nameTouched) return;
            settingName = true;
            try { nameBox.Text = ask.Text.Trim().Length > 0 ? ChainNameFrom(ask.Text.Trim()) : ""; }
            finally { settingName = false; }
        }

        internal void FocusAsk() { ask.Focus(); Keyboard.Focus(ask); }

        internal void ShowError(string text) { errText.Text = text; errText.Visibility = Visibility.Visible; }

        /// <summary>The rows of blocks going out, each with its ✕ to leave it behind.</summary>
        internal void RefreshGoing()
        {
            goingList.Children.Clear();
            foreach (var b in going)
            {
                var row = new GoingRow { blk = b, card = this };
                var x = new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 8, 0),
                    Background = Ui.Brush("#F1F3F8"), ToolTip = "Leave this block out",
                    Child = new TextBlock { Text = "✕", FontSize = 10, Foreground = soft, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                };
                x.MouseLeftButtonUp += row.RemoveClicked;
                var dp = new DockPanel();
                DockPanel.SetDock(x, Dock.Left);
                dp.Children.Add(x);
                dp.Children.Add(new TextBlock
                {
                    Text = Trunc(string.IsNullOrWhiteSpace(b.Title) ? b.AppName ?? "" : b.Title, 80), FontSize = 13, Foreground = ink,
                    TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
                });
                row.rb = new Border { Child = dp, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 3), CornerRadius = new CornerRadius(8), Background = Ui.Brush("#F7F8FC") };
                goingList.Children.Add(row.rb);
            }
            RefreshSendState();
        }

        /// <summary>Headings, warning and the Send button follow what is going and who is ticked.</summary>
        internal void RefreshSendState()
        {
            int n = going.Count;
            goingHead.Text = $"GOING WITH IT — {n} BLOCK{(n == 1 ? "" : "S")}";
            goingBox.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            subtitle.Text = n > 0 ? $"Hand {n} block{(n == 1 ? "" : "s")} to an outside AI — it builds a chain from them." : "Ask an outside AI to build a chain for you.";
            warnText.Text = n > 0
                ? $"Your instructions and {n} block{(n == 1 ? "" : "s")} (their text, never the pixels) leave this PC for the AIs you tick."
                : "Your instructions leave this PC for the AIs you tick.";
            if (!sent) footNote.Text = picks.Count == 0 ? "Tick at least one AI." : $"Sends to {picks.Count} AI{(picks.Count == 1 ? "" : "s")}.";
            bool ready = sent || (picks.Count > 0 && (ask.Text.Trim().Length > 0 || previewSent));
            sendBtn.Opacity = ready ? 1 : 0.55;
        }

        /// <summary>One AI's hand-off row: Gemini on a key asks here; the others open with the
        /// prompt on the clipboard (the first one at once) and take the reply back with 📋.</summary>
        internal Border HandoffRow(OutsideAi ai, string chain, string prompt, bool openNow)
        {
            var h = new Handoff { prompt = prompt, ai = ai, chain = chain, card = this };
            h.status = new TextBlock { FontSize = 12.5, Foreground = soft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            h.acts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
            text.Children.Add(new TextBlock { Text = $"{ai.Name} → “{chain}”", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = ink });
            text.Children.Add(h.status);
            text.Children.Add(h.acts);
            if (owner.BuildsHere(ai) && !ai.Connector)
            {
                h.status.Text = $"✦ Asking {ai.Name}…";
                _ = h.AskGeminiAsync();
            }
            else
            {
                h.open = PillButton("Open " + ai.Name, "Put the message on the clipboard and open " + ai.Name, "#FFF4F4", "#F6C9CB", "#B0101A");
                h.open.MouseLeftButtonUp += h.OpenClicked;
                h.acts.Children.Add(h.open);
                if (!ai.Connector)
                {
                    var bring = PillButton("📋 Bring reply in", "Copy " + ai.Name + "'s whole answer, then click here", "#F1F3F8", "#DDE2EC", "#3C4A66");
                    bring.Margin = new Thickness(6, 0, 0, 0);
                    bring.MouseLeftButtonUp += h.BringReplyClicked;
                    h.acts.Children.Add(bring);
                }
                h.status.Text = "Press Open — your message goes on the clipboard.";
                if (openNow) h.Open();
            }
            var dp = new DockPanel();
            var badge = AiBadge(ai, 28);
            badge.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(badge, Dock.Left);
            dp.Children.Add(badge);
            dp.Children.Add(text);
            return new Border { Child = dp, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 6), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), BorderBrush = Ui.Brush("#E1E5EE") };
        }
    }
}
