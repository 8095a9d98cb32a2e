/*
 * Collects large named elements from the visual tree, grades how well blocks and chain titles
 * answer a judge query, and builds the animated rows of the "send to" menu. JudgeQuery grades in
 * steps: a title on the Named list wins outright, then full word or phrase matches on names, then
 * on names plus OCR text, then partial hits. BuildSendToRow wires each row to a SendToChoice that
 * holds the row's parts for its mouse and load handlers, and the shared ref index staggers each
 * row's start delay.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;

namespace Recall;

public partial class MainWindow : Window
{
    // Named, visible elements of a useful size, down to ten levels of the visual tree.
    static void CollectNamedPanels(DependencyObject parent, int depth, List<FrameworkElement> found)
    {
        if (depth > 9) return;
        // Recursion goes into every child, even ones not added, so an unnamed or small container
        // never hides named descendants below it.
        for (int count = VisualTreeHelper.GetChildrenCount(parent), i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            // The area floor is 15000 square units: a 150×100 panel qualifies, but a 100×100 one
            // (10000) does not.
            if (child is FrameworkElement fe && !string.IsNullOrEmpty(fe.Name) && fe.IsVisible && fe.ActualWidth * fe.ActualHeight >= 15000) found.Add(fe);
            CollectNamedPanels(child, depth + 1, found);
        }
    }

    // Grades how well a block or a chain title answers a judge query (3 = by name, 0 = not at all).
    sealed class JudgeQuery
    {
        /// <summary>
        /// Holds the keys produced by JudgeNameKey for the titles the query names directly.
        /// </summary>
        public HashSet<string> Named = new();
        /// <summary>
        /// Maps a block id to the titles it appears under; IsNamed checks these titles against
        /// Named.
        /// </summary>
        public Dictionary<long, List<string>> Titles = new();
        public string[] Words = [];
        public string Phrase = "";
        public HashSet<string> Kinds = new();

        /// <summary>
        /// Treats a word as common when it is a grammar word or a kind, in either plural or
        /// singular form: with "song" in Kinds, both "song" and "songs" count.
        /// </summary>
        public bool IsCommonWord(string w)
        {
            if (GrammarWords.Contains(w) || Kinds.Contains(w)) return true;
            if (w.EndsWith('s') && Kinds.Contains(w.Substring(0, w.Length - 1))) return true;
            return Kinds.Contains(w + "s");
        }

        public bool IsNamed(long id) =>
            Named.Count > 0 && Titles.TryGetValue(id, out var list) && list.Any(t => Named.Contains(JudgeNameKey(t)));

        public int Grade(Block b)
        {
            // A block that is named outright scores 3 before any text is checked, even when Words
            // is empty.
            if (IsNamed(b.Id)) return 3;
            string target = b.Target ?? "";
            // YouTube links count as both audio and video, so they get both sets of extra words;
            // "youtu.be/abc" lets a query for "song" or "video" match by name.
            bool youtube = target.Contains("youtube.com/", StringComparison.OrdinalIgnoreCase) || target.Contains("youtu.be/", StringComparison.OrdinalIgnoreCase);
            bool audio = youtube || JudgeAudio.Any(x => target.EndsWith(x, StringComparison.OrdinalIgnoreCase));
            bool video = youtube || JudgeVideo.Any(x => target.EndsWith(x, StringComparison.OrdinalIgnoreCase));
            // Each list starts with a space so it stays separate from the SearchLabel text it is
            // appended to.
            string extra = (audio ? " music song hits track album audio playlist mix" : "") + (video ? " movie film video clip" : "");
            var name = new JudgeText(b.Title + " " + b.WindowTitle + " " + b.SearchLabel + extra);
            // Removes "[found:…]" markers from the OCR text, so "total [found:tax] due" becomes
            // "total   due" and marker contents never match.
            string ocr = Regex.Replace(b.OcrText ?? "", "\\[found:[^\\]]*\\]", " ");
            var text = new JudgeText(b.Title + " " + b.WindowTitle + " " + b.SearchLabel + extra + " " + ocr);
            // With no words, an unnamed block scores 0, even when Phrase is set.
            if (Words.Length == 0) return 0;
            // && binds tighter than ||, so this reads as (phrase set and found) or (every word
            // found); a name-only hit scores 3, and the same test on names plus OCR scores 2
            // below.
            if (Phrase.Length > 0 && name.HasPhrase(Phrase) || Words.All(w => name.Has(w))) return 3;
            if (Phrase.Length > 0 && text.HasPhrase(Phrase) || Words.All(w => text.Has(w))) return 2;
            // A single word found anywhere, OCR included, is enough for 1.
            if (Words.Any(w => text.Has(w))) return 1;
            return 0;
        }

        public int GradeTitle(string title)
        {
            if (Named.Contains(JudgeNameKey(title))) return 3;
            if (Words.Length == 0) return 0;
            var name = new JudgeText(title);
            if (Phrase.Length > 0 && name.HasPhrase(Phrase) || Words.All(w => name.Has(w))) return 3;
            // Unlike Grade, a partial hit counts only for a word that is not common: for Words
            // ["song", "hello"] and a title containing only "song", a kind, the result is 0.
            return Words.Any(w => name.Has(w) && !IsCommonWord(w)) ? 1 : 0;
        }
    }

    // One row of the "send to" menu: coin, title (+ optional badge), subtitle and a chevron.
    // Rows fade in one after another, 45 ms apart.
    Border BuildSendToRow(string glyph, string tint, string rim, string ink, string title, string sub, string badge, Action go, ref int index)
    {
        // The choice object keeps references to the row's parts so its handlers can animate them
        // later.
        var choice = new SendToChoice { owner = this, go = go, title = title };
        var coin = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Margin = new Thickness(0, 0, 11, 0), Background = Ui.Brush(tint), BorderBrush = Ui.Brush(rim), BorderThickness = new Thickness(1) };
        coin.Child = new TextBlock { Text = glyph, FontSize = HandoffMargin, FontWeight = FontWeights.Bold, Foreground = Ui.Brush(ink), FontFamily = new FontFamily("Segoe UI Emoji, Segoe UI Symbol, Segoe UI"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Scaling around the centre keeps the coin in place when the hover animation grows it.
        coin.RenderTransformOrigin = new Point(0.5, 0.5);
        coin.RenderTransform = new ScaleTransform(1, 1);
        choice.coin = coin;
        var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
        titleLine.Children.Add(new TextBlock { Text = choice.title, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#233043") });
        if (badge != null)
        {
            var pill = new Border { CornerRadius = new CornerRadius(5), Padding = new Thickness(5, 0, 5, 1), Margin = new Thickness(7, 2, 0, 0), Background = Ui.Brush("#F2EEFF"), VerticalAlignment = VerticalAlignment.Center };
            pill.Child = new TextBlock { Text = badge, FontSize = 9, FontWeight = FontWeights.Black, Foreground = Ui.Brush("#5B3FE0") };
            titleLine.Children.Add(pill);
        }
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(titleLine);
        texts.Children.Add(new TextBlock { Text = sub, FontSize = 11, Foreground = Ui.Brush("#7E8CA0"), Margin = new Thickness(0, 1, 0, 0) });
        // The chevron gets its own TranslateTransform so OnEnter can nudge it sideways.
        choice.chev = new TextBlock { Text = "›", FontSize = 18, Foreground = Ui.Brush("#C3C8D2"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(LaneArrowGap, -2, 2, 0), RenderTransform = new TranslateTransform(0, 0) };
        // Both docked children are added before the texts, so the texts, added last, fill the
        // space between coin and chevron.
        var dock = new DockPanel();
        DockPanel.SetDock(choice.coin, Dock.Left);
        DockPanel.SetDock(choice.chev, Dock.Right);
        dock.Children.Add(choice.coin);
        dock.Children.Add(choice.chev);
        dock.Children.Add(texts);
        var row = new Border { CornerRadius = new CornerRadius(LaneArrowGap), Padding = new Thickness(8, 7, 8, 7), Margin = new Thickness(0, 1, 0, 1), Background = Brushes.Transparent, Cursor = Cursors.Hand };
        row.Child = dock;
        row.Tag = "DeleteChip";
        // The row starts invisible and 8 units low, ready for its load handler.
        row.Opacity = 0;
        row.RenderTransform = new TranslateTransform(0, 8);
        choice.row = row;
        choice.ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        choice.row.MouseEnter += choice.OnEnter;
        choice.row.MouseLeave += choice.OnLeave;
        // Marking the press handled stops it from bubbling to the row's ancestors; the action runs
        // on release through OnRelease.
        choice.row.MouseLeftButtonDown += (_, e) => e.Handled = true;
        choice.row.MouseLeftButtonUp += choice.OnRelease;
        // Post-increment uses the current index and then advances the caller's counter: rows 0, 1
        // and 2 get delays of 40, 85 and 130 ms.
        choice.delay = 40 + index++ * 45;
        choice.row.Loaded += choice.OnLoaded;
        return choice.row;
    }

    sealed partial class SendToChoice
    {
        public Border row;
        public CubicEase ease;
        public Border coin;
        public TextBlock chev;
        public Action go;
        public string title;
        public int delay;
        public MainWindow owner;

        /// <summary>
        /// Lights the row white, grows the coin to 1.1 and slides the chevron 3 units right, both
        /// over 140 ms with the shared ease, and tints the chevron blue.
        /// </summary>
        public void OnEnter(object sender, MouseEventArgs e)
        {
            row.Background = Ui.Brush("#FFFFFF");
            var grow = new DoubleAnimation(1.1, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease };
            // The cast relies on BuildSendToRow having set a ScaleTransform on the coin.
            var scale = (ScaleTransform)coin.RenderTransform;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            ((TranslateTransform)chev.RenderTransform).BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(3, TimeSpan.FromMilliseconds(140)) { EasingFunction = ease });
            chev.Foreground = Ui.Brush("#185FA5");
        }
    }
}
