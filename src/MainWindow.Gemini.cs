/*
 * Builds and runs the pop-over card for asking an AI about the ticked blocks, in two modes: Gemini
 * with the user's own stored key, or a free AI that needs no key and sends words only.
 * ShowGeminiCard builds every control in one pass, wires their events to local functions that
 * close over the card's state, adds the card to RootGrid behind a dim scrim, and animates it in.
 * Asking goes through GeminiGoAsync, which copies the card's controls and choices into window
 * fields, awaits AskGemini, then reads the answer and PDF path back from fields for the copy
 * buttons. The scrim is kept in _geminiCard, and CloseGeminiCard runs before a new card is built,
 * including when "Ask another" rebuilds the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Recall;

public partial class MainWindow
{
    // ── The Gemini card (ask a question, get an answer, no copy/paste) ─────
    //
    // Pops over the board's middle like every other card (dim scrim + white
    // card): the blocks at the top, a one-time box for YOUR OWN free Gemini
    // key, a question box, clickable example chips, "Ask", and the answer
    // with a Copy button. On ✦ Free it asks a free AI and needs no key.
    private void ShowGeminiCard(List<Block> blocks, bool free = false)
    {
        // Runs before anything is built, so a card already on screen is taken down before this one
        // takes its place in _geminiCard.
        CloseGeminiCard(true);

        var dark = Ui.Brush("#1B2235");
        var soft = Ui.Brush("#6E7A92");
        var blue = Ui.Brush("#4F6BED");

        // Sizes are read from RootGrid as it is laid out now, so the card is fitted to the window
        // at opening; its Width is fixed after that.
        var winW = RootGrid.ActualWidth;
        var winH = RootGrid.ActualHeight;
        // The width follows the window but stays within 520–760: a product of 400 gives 520, and
        // one of 900 gives 760.
        var cardW = Math.Clamp(winW * ScoutStrong, 520, 760);
        // Free mode skips counting pictures and PDFs because only words go to the free AI, so the
        // subtitle and the log report none.
        var (imgBlocks, pdfBlocks) = free ? (0, 0) : GeminiMediaCount(blocks);

        // Google's blue/violet/rose on the Gemini card; violet, fuchsia and
        // orange on the free one.
        var gStart = free ? Color.FromRgb(0x6D, 0x28, 0xD9) : Color.FromRgb(0x42, 0x85, 0xF4);
        var gMid = free ? Color.FromRgb(0xC0, 0x26, 0xD3) : Color.FromRgb(0x9B, 0x72, 0xCB);
        var gEnd = free ? Color.FromRgb(0xF9, 0x73, 0x16) : Color.FromRgb(0xD9, 0x65, 0x70);
        // who and logTag are handed to AskGemini and used in log lines, so both modes share one
        // path.
        string who = free ? "FREE AI" : "GEMINI";
        string logTag = free ? "[free-ai]" : "[gemini]";

        // ── Header: the sparkle badge + whose word on which blocks, × ─────────
        var badge = new Border
        {
            Width = 46,
            Height = 46,
            CornerRadius = new CornerRadius(HandoffMargin),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(gStart, 0),
                new GradientStop(gMid, ScoutStrong),
                new GradientStop(gEnd, 1)
            }, 45),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(0x6B, 0x7B, 0xF0),
                BlurRadius = 16,
                ShadowDepth = 0,
                Opacity = 0.5
            },
            Child = new TextBlock
            {
                Text = "✦",
                FontSize = 24,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -2, 0, 0)
            }
        };

        // Subtitle example: three blocks with two pictures and one PDF read "about 3 ticked blocks
        // — 2 pictures and 1 PDF too". In free mode there are no counts and the no-key note is
        // appended instead.
        string sub = blocks.Count == 1 ? "about 1 ticked block" : $"about {blocks.Count} ticked blocks";
        var attach = new List<string>();
        if (imgBlocks > 0) attach.Add(imgBlocks == 1 ? "1 picture" : $"{imgBlocks} pictures");
        if (pdfBlocks > 0) attach.Add(pdfBlocks == 1 ? "1 PDF" : $"{pdfBlocks} PDFs");
        if (attach.Count > 0) sub += " — " + string.Join(" and ", attach) + " too";
        if (free) sub += " — no account, no key";
        var title = new StackPanel { Margin = new Thickness(HandoffMargin, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock
        {
            Text = free ? "Ask a free AI" : "Ask Gemini",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = dark,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI")
        });
        title.Children.Add(new TextBlock
        {
            Text = sub,
            FontSize = 13,
            Foreground = soft,
            Margin = new Thickness(1, 1, 0, 0)
        });

        // LearnRoundButton draws the cross as a path; its stroke and fills are then restyled to
        // grey with a red hover. The two hover handlers must restore exactly these starting
        // colors.
        var close = LearnRoundButton(
            "M0,0 L11,11 M11,0 L0,11",
            "Close (Esc)",
            "#E5484D");
        ((Path)close.Child!).Stroke = Ui.Brush("#6E7A92");
        close.Background = Ui.Brush("#F1F3F8");
        close.BorderBrush = Ui.Brush("#DDE2EC");
        close.MouseEnter += (_, _) => { close.Background = Ui.Brush("#E5484D"); close.BorderBrush = Ui.Brush("#E5484D"); ((Path)close.Child!).Stroke = Brushes.White; };
        close.MouseLeave += (_, _) => { close.Background = Ui.Brush("#F1F3F8"); close.BorderBrush = Ui.Brush("#DDE2EC"); ((Path)close.Child!).Stroke = Ui.Brush("#6E7A92"); };
        // Handled stops the click from bubbling up to the scrim, whose own handler would call
        // CloseGeminiCard a second time.
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; CloseGeminiCard(); };

        // The badge and close button are docked left and right and added before the title, so the
        // title, as the last child, fills the space between them.
        var headerRow = new DockPanel { Margin = new Thickness(22, 20, 18, LaneArrowGap) };
        DockPanel.SetDock(badge, Dock.Left);
        DockPanel.SetDock(close, Dock.Right);
        headerRow.Children.Add(badge);
        headerRow.Children.Add(close);
        headerRow.Children.Add(title);

        // The blocks, as small chips so she can see what she's asking about
        var chips = new WrapPanel { Margin = new Thickness(22, 0, 22, 6) };
        // At most six chips are drawn; with nine blocks the row shows six chips and a "+3 more"
        // label. A blank title falls back to the app name.
        foreach (var b in blocks.Take(6))
            chips.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(LaneArrowGap, 3, 11, 4),
                Margin = new Thickness(0, 0, 6, 6),
                Background = Ui.Brush("#EEF2FB"),
                BorderBrush = Ui.Brush("#D5DEF2"),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = Trunc(string.IsNullOrWhiteSpace(b.Title) ? b.AppName : b.Title, 34),
                    FontSize = 12,
                    Foreground = Ui.Brush("#3C4A66")
                }
            });
        if (blocks.Count > 6)
            chips.Children.Add(new TextBlock
            {
                Text = $"+{blocks.Count - 6} more",
                FontSize = 12,
                Foreground = soft,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 6)
            });

        // ── The key box — shown once, until there's a key on file ──────────
        var keyBox = new TextBox
        {
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Code, Consolas"),
            FontSize = 13.5,
            Padding = new Thickness(8, 6, 8, 6),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = dark,
            CaretBrush = blue
        };
        var keyField = RoundField(keyBox, LaneArrowGap, null);

        var openPage = new TextBlock
        {
            Text = "Get a free key from Google AI Studio ↗",
            FontSize = 13.5,
            Foreground = blue,
            Cursor = Cursors.Hand,
            TextDecorations = TextDecorations.Underline,
            ToolTip = GeminiKeyPage
        };
        // Opens GeminiKeyPage through the shell so the default handler, normally the browser,
        // takes it. A failure is only logged and the card stays open.
        openPage.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GeminiKeyPage) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("[gemini] open key page: " + ex.Message); }
        };

        // Local builder for the grey pill buttons. Each call makes a new Border with its own hover
        // handlers.
        Border Plain(string text, string tip)
        {
            var b = new Border
            {
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(16, 8, 17, 9),
                Cursor = Cursors.Hand,
                Margin = new Thickness(8, 0, 0, 0),
                Background = Ui.Brush("#F1F3F8"),
                BorderBrush = Ui.Brush("#DDE2EC"),
                BorderThickness = new Thickness(1),
                ToolTip = tip,
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 13.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.Brush("#3C4A66")
                }
            };
            b.MouseEnter += (_, _) => b.Background = Ui.Brush("#E4E8F1");
            b.MouseLeave += (_, _) => b.Background = Ui.Brush("#F1F3F8");
            return b;
        }
        // The same pill, smaller. The cast is sound because Plain always sets a TextBlock child.
        Border Small(string text, string tip)
        {
            var b = Plain(text, tip);
            b.Padding = new Thickness(11, 4, 12, 5);
            b.Margin = new Thickness(6, 0, 0, 0);
            ((TextBlock)b.Child!).FontSize = 12.5;
            return b;
        }

        // Clears the stored key. Its click handler is wired further down, after changeKey and
        // keyBox exist.
        var forget = new TextBlock
        {
            Text = "Forget my key",
            FontSize = 12,
            Foreground = Ui.Brush("#B04A4A"),
            Cursor = Cursors.Hand,
            TextDecorations = TextDecorations.Underline,
            Margin = new Thickness(0, 8, 0, 0)
        };

        // Holds the two-step instructions, the key field, the vault note and the Forget link. Only
        // its visibility changes between states, never its contents.
        var keyPanel = new Border
        {
            CornerRadius = new CornerRadius(HandoffMargin),
            Padding = new Thickness(16, 12, 16, HandoffMargin),
            Margin = new Thickness(22, 4, 22, 8),
            Background = Ui.Brush("#F2F6FE"),
            BorderBrush = Ui.Brush("#D5E1F8"),
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Gemini needs your own free key — just once",
                        FontSize = 14.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = dark
                    },
                    new TextBlock
                    {
                        Margin = new Thickness(0, 8, 0, 0),
                        FontSize = 13.5,
                        Foreground = Ui.Brush("#3C4A66"),
                        Inlines =
                        {
                            new Run("1  ") { FontWeight = FontWeights.Bold, Foreground = blue },
                            new InlineUIContainer(openPage) { BaselineAlignment = BaselineAlignment.Center },
                            new Run("   (a Google account, about 2 minutes, no card)")
                            {
                                Foreground = soft,
                                FontSize = 12.5
                            }
                        }
                    },
                    new TextBlock
                    {
                        Margin = new Thickness(0, 8, 0, 5),
                        FontSize = 13.5,
                        Foreground = Ui.Brush("#3C4A66"),
                        Inlines =
                        {
                            new Run("2  ") { FontWeight = FontWeights.Bold, Foreground = blue },
                            new Run("Paste it here:")
                        }
                    },
                    keyField,
                    new TextBlock
                    {
                        Text = "🔒 Kept only on this PC, inside your encrypted vault.",
                        FontSize = 12,
                        Foreground = soft,
                        Margin = new Thickness(0, 6, 0, 0)
                    },
                    forget
                }
            }
        };

        // The key panel shows only when Gemini mode has no key on file; free mode never needs one.
        // Forget and Change key appear only in Gemini mode when a key exists.
        var haveKey = free || GeminiClient.KeyFrom(_store) != null;
        keyPanel.Visibility = haveKey ? Visibility.Collapsed : Visibility.Visible;
        forget.Visibility = haveKey && !free ? Visibility.Visible : Visibility.Collapsed;

        // ── The question box + clickable examples ─────────────────────────
        var ask = new TextBox
        {
            FontSize = 16,
            Padding = new Thickness(12, 9, 12, 9),
            AcceptsReturn = false,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 46,
            MaxHeight = DwellSeconds,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = dark,
            CaretBrush = blue
        };
        // The placeholder sits over the TextBox in the same Grid cell. IsHitTestVisible false lets
        // clicks pass through to the box, and the TextChanged handler hides it as soon as there is
        // any text.
        var askPh = new TextBlock
        {
            Text = "Ask anything about these blocks…",
            FontSize = 16,
            Foreground = Ui.Brush("#A5AEC0"),
            IsHitTestVisible = false,
            Margin = new Thickness(16, 11, 0, 0)
        };
        ask.TextChanged += (_, _) => askPh.Visibility = ask.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var askField = RoundField(new Grid { Children = { ask, askPh } }, HandoffMargin, ask);
        askField.Margin = new Thickness(22, 4, 22, 8);

        var chipRow = new WrapPanel { Margin = new Thickness(22, 0, 22, 4) };
        // Each example pairs a short chip label with its full prompt. A click replaces whatever is
        // in the question box, moves the caret to the end and focuses the box, but does not send.
        foreach (var q in new (string label, string prompt)[]
                 {
                     ("Summarize", "Summarize these in a few lines."),
                     ("Key facts", "List the key facts — names, numbers, places."),
                     ("Dates & amounts", "Pull out every date and every money amount, with what each one is for."),
                     ("What should I do next?", "What needs doing next, based on these? A short to-do list."),
                     ("Explain simply", "Explain what these are about in plain, simple words."),
                     ("Draft an email", "Draft a short, friendly email about this.")
                 })
        {
            var prompt = q.prompt;
            var chip = new Border
            {
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(11, 4, 12, 5),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
                Background = Ui.Brush("#F5F3FF"),
                BorderBrush = Ui.Brush("#DDD3FB"),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = q.label,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.Brush("#5B3FE0")
                }
            };
            chip.MouseEnter += (_, _) => { chip.Background = Ui.Brush("#E9E3FF"); chip.BorderBrush = Ui.Brush("#9B72CB"); };
            chip.MouseLeave += (_, _) => { chip.Background = Ui.Brush("#F5F3FF"); chip.BorderBrush = Ui.Brush("#DDD3FB"); };
            chip.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                ask.Text = prompt;
                ask.CaretIndex = ask.Text.Length;
                ask.Focus();
            };
            chipRow.Children.Add(chip);
        }

        // ── The answer (hidden until there is one) ────────────────────────
        var answerText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Foreground = dark,
            LineHeight = 23,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
        };
        // The answer scrolls within 42% of the window height, never less than 160: an 800-high
        // window gives 336, a 300-high one gives 160.
        var answerScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(160, winH * 0.42),
            Content = answerText,
            Padding = new Thickness(0, 0, 6, 0)
        };

        var answerHead = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeights.Black,
            Foreground = Ui.Brush("#7B61D9"),
            Margin = new Thickness(0, 0, 0, 6),
            TextWrapping = TextWrapping.Wrap
        };

        // Copy and PDF, next to the answer's heading; hidden until there's an answer.
        var copyBtn = Small("📋  Copy", "Copy the answer's words");
        // Copy, Copy PDF and Ask another start collapsed and are handed to AskGemini along with
        // the other controls.
        var pdfBtn = Small("📄  Copy PDF", "The answer as a PDF on the clipboard — paste it into an email or a folder. "
            + "Its block opens the PDF too.");
        var againBtn = Plain("Ask another", "Ask something else about the same blocks");
        copyBtn.Visibility = pdfBtn.Visibility = againBtn.Visibility = Visibility.Collapsed;

        var answerHeadRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, -4, 0, 4)
        };
        // answerHeadRow is docked right and added first, so the heading text fills the remaining
        // width and wraps beside the buttons.
        var answerHeadDock = new DockPanel();
        DockPanel.SetDock(answerHeadRow, Dock.Right);
        answerHeadDock.Children.Add(answerHeadRow);
        answerHeadDock.Children.Add(answerHead);
        answerHeadRow.Children.Add(pdfBtn);
        answerHeadRow.Children.Add(copyBtn);

        var answerStack = new StackPanel();
        answerStack.Children.Add(answerHeadDock);
        answerStack.Children.Add(answerScroll);

        var answerBox = new Border
        {
            CornerRadius = new CornerRadius(HandoffMargin),
            Padding = new Thickness(16, 12, 12, HandoffMargin),
            Margin = new Thickness(22, 4, 22, 8),
            Background = Ui.Brush("#FAF8FF"),
            BorderBrush = Ui.Brush("#E3DCFA"),
            BorderThickness = new Thickness(1),
            Child = answerStack,
            Visibility = Visibility.Collapsed
        };

        // The error line sits between the examples and the answer. It starts collapsed and is
        // handed to AskGemini as _errText.
        var errText = new TextBlock
        {
            FontSize = 13,
            Foreground = Ui.Brush("#C0392B"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(22, 0, 22, 6),
            Visibility = Visibility.Collapsed
        };

        // ── The footer bar: what will be sent, change key, and the Ask button ───
        var sendNote = free
            ? "☁ Only " + (blocks.Count == 1 ? "its" : "their") + " words go — to a free AI, no account."
            : "☁ " + (blocks.Count == 1 ? "This block goes" : $"These {blocks.Count} blocks go") + " to Google Gemini when you press Ask.";
        // wordsGo is used only in the free-mode tooltip; in Gemini mode the note has no tooltip.
        var wordsGo = blocks.Count == 1 ? "This block's words go" : $"These {blocks.Count} blocks' words go";
        var changeKey = new TextBlock
        {
            Text = "Change key",
            FontSize = 12,
            Foreground = blue,
            Cursor = Cursors.Hand,
            TextDecorations = TextDecorations.Underline,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(LaneArrowGap, 0, 0, 0),
            Visibility = haveKey && !free ? Visibility.Visible : Visibility.Collapsed
        };
        // Only reopens the key panel and focuses the box; the stored key is not touched here.
        changeKey.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            keyPanel.Visibility = Visibility.Visible;
            keyBox.Focus();
        };

        var askBtnText = new TextBlock
        {
            Text = "✦  Ask",
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White
        };
        var askBtn = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(22, 9, 24, LaneArrowGap),
            Cursor = Cursors.Hand,
            Margin = new Thickness(LaneArrowGap, 0, 0, 0),
            // The first two colors of the card's gradient
            Background = new LinearGradientBrush(gStart, gMid, 0),
            Child = askBtnText,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(0x6B, 0x7B, 0xF0),
                BlurRadius = HandoffMargin,
                ShadowDepth = 2,
                Opacity = 0.45
            }
        };
        // On hover the button dims more when the question is empty (0.55 against 0.9), a hint that
        // there is nothing to send. Leaving restores full opacity.
        askBtn.MouseEnter += (_, _) => { askBtn.Opacity = ask!.Text.Trim().Length > 0 ? 0.9 : 0.55; ((DropShadowEffect)askBtn.Effect!).BlurRadius = 20; ((DropShadowEffect)askBtn.Effect).Opacity = 0.6; };
        askBtn.MouseLeave += (_, _) => { askBtn.Opacity = 1; ((DropShadowEffect)askBtn.Effect!).BlurRadius = 12; ((DropShadowEffect)askBtn.Effect).Opacity = 0.45; };

        // actions is docked right and added before menu, so the send note and Change key take the
        // rest of the row.
        var footer = new DockPanel { Margin = new Thickness(22, 6, 22, 20) };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        actions.Children.Add(againBtn);
        actions.Children.Add(askBtn);
        DockPanel.SetDock(actions, Dock.Right);
        var note = new TextBlock
        {
            Text = sendNote,
            ToolTip = free
                ? wordsGo + " to a free AI on the Kilo Gateway when you press Ask — no account, no key. "
                    + "Pictures and files stay on this PC."
                : null,
            FontSize = 12,
            Foreground = soft,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        footer.Children.Add(actions);
        // Groups the send note with Change key so both sit together to the left of the buttons.
        var menu = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        menu.Children.Add(note);
        menu.Children.Add(changeKey);
        footer.Children.Add(menu);

        // ── Assemble the card ────────────────────────────────────────────
        // A 5px band in the card's colors runs across the top.
        var band = new Border
        {
            Height = 5,
            CornerRadius = new CornerRadius(22, 22, 0, 0),
            Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(gStart, 0),
                new GradientStop(gMid, 0.55),
                new GradientStop(gEnd, 1)
            }, 0)
        };
        // From top to bottom the card holds the header, block chips, key panel, question,
        // examples, error, answer and footer. Collapsed parts take no space.
        var stack = new StackPanel();
        stack.Children.Add(headerRow);
        stack.Children.Add(chips);
        stack.Children.Add(keyPanel);
        stack.Children.Add(askField);
        stack.Children.Add(chipRow);
        stack.Children.Add(errText);
        stack.Children.Add(answerBox);
        stack.Children.Add(footer);

        var bandDock = new DockPanel();
        DockPanel.SetDock(band, Dock.Top);
        bandDock.Children.Add(band);
        bandDock.Children.Add(stack);

        // The card starts at 96% and is animated to full size below, scaling around its center.
        var scale = new ScaleTransform(0.96, 0.96);
        // The outer border carries the shadow and has ClipToBounds off so the shadow is not cut.
        // The inner border does the clipping.
        var card = new Border
        {
            Width = cardW,
            CornerRadius = new CornerRadius(22),
            Background = Brushes.White,
            ClipToBounds = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(0x1C, 0x12, 0x40),
                BlurRadius = 40,
                ShadowDepth = LaneArrowGap,
                Opacity = 0.4
            },
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = scale
        };
        var inner = new Border
        {
            CornerRadius = new CornerRadius(22),
            ClipToBounds = true,
            Child = bandDock
        };
        card.Child = inner;

        // The scrim covers RootGrid with a translucent dark wash and starts invisible for the
        // fade-in.
        var scrim = new Grid
        {
            Background = Ui.Brush("#8C141A28"),
            Opacity = 0
        };
        scrim.Children.Add(card);
        // A click on the dim area closes the card. The card marks its own clicks handled, so
        // clicks inside it never reach this handler.
        scrim.MouseLeftButtonUp += (_, e) => { e.Handled = true; CloseGeminiCard(); };
        card.MouseLeftButtonUp += (_, e) => e.Handled = true;
        // A z-index of 5000 puts the scrim above RootGrid children with lower z-indexes.
        Panel.SetZIndex(scrim, 5000);
        _geminiCard = scrim;
        RootGrid.Children.Add(scrim);

        // State shared by the local functions and handlers below. Each card gets fresh copies
        // because each card is a new call. busy blocks a second ask while one is awaiting;
        // lastAnswer and lastPdf feed the copy buttons.
        bool busy = false;
        string lastAnswer = "";
        string? lastPdf = null;
        // Ask about the blocks through 71's AskGemini: the card's controls and choices are handed
        // to it, and its answer and PDF come back for the copy and PDF buttons.
        async Task GeminiGoAsync(List<Block> about, bool freeAi)
        {
            // The Ask button and Enter in either box all come here, so busy stops overlapping
            // requests. Everything runs on the UI thread, so a plain bool is enough for this
            // check.
            if (busy) return;
            busy = true;
            // The finally block resets busy even when AskGemini throws, so the card can ask again.
            try
            {
                (_blocks, _free, _who, _logTag) = (about, freeAi, who, logTag);
                (_ask, _keyBox, _keyPanel, _askBtn, _askBtnText) = (ask, keyBox, keyPanel, askBtn, askBtnText);
                (_answerBox, _answerHead, _answerText, _errText) = (answerBox, answerHead, answerText, errText);
                (_changeKey, _copyBtn, _pdfBtn, _againBtn) = (changeKey, copyBtn, pdfBtn, againBtn);
                // All the fields must be set before this await because AskGemini reads the card's
                // controls and choices from them. Afterwards the answer and PDF path are read back
                // from _lastAnswer and _lastPdf.
                await AskGemini();
                (lastAnswer, lastPdf) = (_lastAnswer, _lastPdf);
            }
            finally { busy = false; }
        }

        // Copy the answer: its words, or (asPdf) its PDF as a file on the clipboard; the button
        // says it worked.
        static bool SetClipboardFile(string path)
        {
            // Puts the PDF on the clipboard as a file drop, as copying a file in Explorer would.
            // Any exception, such as another program holding the clipboard, becomes false.
            try { Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { path }); return true; }
            catch { return false; }
        }

        // Copies either the answer text or the PDF, shows "✓ Copied" or the busy message on that
        // same button, and puts the original label back two seconds later.
        void ToggleCopyLock(string text, bool asPdf = false)
        {
            var btn = asPdf ? pdfBtn : copyBtn;
            var label = (TextBlock)btn.Child;
            string was = asPdf ? "📄  Copy PDF" : "📋  Copy";
            // The PDF path needs lastPdf to be set and the file to still be on disk; the text path
            // needs a non-empty answer. If any of these fails, the busy message is shown as well.
            bool ok = asPdf
                ? lastPdf != null && System.IO.File.Exists(lastPdf) && SetClipboardFile(lastPdf)
                : text.Length > 0 && TrySetClipboard(text);
            label.Text = ok ? "✓  Copied" : "Clipboard busy — try again";
            // Each copy starts its own timer, which stops itself on its first tick after restoring
            // the label.
            var back = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            back.Tick += (_, _) => { back.Stop(); label.Text = was; };
            back.Start();
            Log.Write($"{logTag} answer copied{(asPdf ? " as PDF" : "")}: {ok}");
        }


        // ── Wire up ───────────────────────────────────────────────────────
        forget!.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // Writing an empty string clears the stored key. If saving fails it is logged, and the
            // card still switches back to key entry.
            try { _store.SetSetting("geminiApiKey", ""); }
            catch (Exception ex) { Log.Write("[gemini] forget: " + ex.Message); }
            Log.Write("[gemini] key forgotten");
            // haveKey is reset so it matches what the card now shows: the key panel open and
            // empty, with Forget and Change key hidden.
            haveKey = false;
            keyPanel.Visibility = Visibility.Visible;
            forget.Visibility = Visibility.Collapsed;
            changeKey!.Visibility = Visibility.Collapsed;
            keyBox!.Text = "";
            keyBox.Focus();
        };
        // Each ask uses the blocks and mode this card was opened with. The task is discarded
        // because results come back through the card's controls.
        askBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; _ = GeminiGoAsync(blocks, free); };
        ask.KeyDown += (_, e) =>
        {
            // Plain Enter sends; with either Shift key held, the key press is left alone.
            if (e.Key == Key.Enter && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                e.Handled = true;
                _ = GeminiGoAsync(blocks, free);
            }
        };
        keyBox.KeyDown += (_, e) =>
        {
            // Enter in the key box sends right away, so the pasted key and the question go
            // together.
            if (e.Key == Key.Enter) { e.Handled = true; _ = GeminiGoAsync(blocks, free); }
        };
        copyBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleCopyLock(lastAnswer); };
        pdfBtn.MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleCopyLock(lastAnswer, asPdf: true); };
        againBtn.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // The next question opens right where this one opened
            CloseGeminiCard(true);
            // Rebuilding gives an empty question with the same blocks and mode, and the key panel
            // is shown or hidden again from what the store now holds.
            ShowGeminiCard(blocks, free);
        };

        // ── Animate in ────────────────────────────────────────────────────
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The fade and the scale start together. The scale runs a little longer with an ease-out,
        // so the card settles after the scrim is fully in.
        scrim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
        // Focus waits until Loaded priority because the new controls are not yet laid out. The key
        // box gets focus when a key is still needed.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (haveKey) { ask.Focus(); Keyboard.Focus(ask); }
            else { keyBox.Focus(); Keyboard.Focus(keyBox); }
        }), System.Windows.Threading.DispatcherPriority.Loaded);

        // One log line is written for each card opened. In free mode it leaves out the media
        // counts and the key state.
        Log.Write(free
            ? $"{logTag} card open — {blocks.Count} block(s), words only, no key"
            : $"{logTag} card open — {blocks.Count} block(s), {imgBlocks} picture(s), {pdfBlocks} PDF(s), key {(haveKey ? "on file" : "needed")}");
    }
}
