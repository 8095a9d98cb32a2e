/*
 * Builds an in-window modal card over RootGrid where the user writes instructions, names the
 * result, reviews the blocks going out and ticks which outside AIs receive them. ShowEngageCard
 * creates one EngageCardState that holds every control and flag the card's handlers need. It also
 * creates one small object per quick-prompt pill and per AI tile, each pointing back to that
 * shared state. The method builds the whole tree first, then adds the scrim to RootGrid, refreshes
 * the going list and send state, animates the card in and focuses the instructions box once layout
 * has run. When previewSent is true it also fills in a sample request and sends it at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Recall
{
    /* ════════════════ 15. ENGAGE external AIs ════════════════ */
    public partial class MainWindow
    {
        /// <summary>
        /// Takes the blocks to hand off, which may be empty, and the preview flag. It keeps all
        /// per-card state on c rather than in window fields, so the wired handlers read and change
        /// only that object.
        /// </summary>
        private void ShowEngageCard(List<Block> blocks, bool previewSent = false)
        {
            var c = new EngageCardState();
            c.owner = this;
            c.previewSent = previewSent;
            // Runs before any new control exists, so nothing it closes can belong to this card;
            // the new scrim is only added to RootGrid near the end.
            CloseEngageCard(true);
            CloseAlertFlyout();
            c.ink = Ui.Brush("#1B2235");
            c.soft = Ui.Brush("#6E7A92");
            c.redB = new SolidColorBrush(AlertRed);
            // Sizes are read once at open time, so the card does not follow later window resizes.
            // If RootGrid has not been laid out yet, both values are 0 and the clamps below fall
            // back to their minimums.
            double rootWidth = RootGrid.ActualWidth;
            double rootHeight = RootGrid.ActualHeight;
            // Seventy percent of the root width, kept within 620..840. For example, root 1000
            // gives 700, root 800 gives 560 and clamps to 620, and root 1400 gives 980 and clamps
            // to 840.
            double cardWidth = Math.Clamp(rootWidth * 0.7, 620, 840);
            // Drops blocks whose Id is 0 or less, then keeps the first block of each Id in input
            // order. Input Ids 3, 0, 3, 7 give 3, 7. An empty result switches the placeholder and
            // quick prompts to their no-selection wording.
            c.going = new List<Block>(blocks
                .Where(b => b.Id > 0)
                .GroupBy(b => b.Id)
                .Select(g => g.First()));

            // Local helper for the small bold section headings, so every heading shares one size,
            // weight and colour.
            TextBlock SectionLabel(string text, Thickness margin)
            {
                return new TextBlock
                {
                    Text = text,
                    FontSize = 11,
                    FontWeight = FontWeights.Black,
                    Foreground = Ui.Brush("#8A93A8"),
                    Margin = margin
                };
            }

            // These three stops are shared by the badge gradient, the top stripe and the send
            // button, which keeps them matched.
            Color warm = Color.FromRgb(255, 90, 95);
            Color red = Color.FromRgb(229, 27, 35);
            Color deep = Color.FromRgb(142, 14, 20);

            // Header: badge, title + subtitle, close button
            var badge = new Border
            {
                Width = 46,
                Height = 46,
                CornerRadius = new CornerRadius(23),
                VerticalAlignment = VerticalAlignment.Center
            };
            var badgeStops = new GradientStopCollection();
            badgeStops.Add(new GradientStop(warm, 0));
            badgeStops.Add(new GradientStop(red, 0.55));
            badgeStops.Add(new GradientStop(deep, 1));
            // The angle is 45 degrees, so the colour runs diagonally across the round badge.
            badge.Background = new LinearGradientBrush(badgeStops, 45);
            badge.Effect = new DropShadowEffect { Color = AlertRed, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.5 };
            badge.Child = GlobeIcon(24, Brushes.White);

            // Created with no text and stored on c, so the state's methods can fill it in later.
            c.subtitle = new TextBlock
            {
                FontSize = 13,
                Foreground = c.soft,
                Margin = new Thickness(1, 1, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            var titleStack = new StackPanel
            {
                Margin = new Thickness(14, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            titleStack.Children.Add(new TextBlock
            {
                Text = "Engage External AI",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = c.ink,
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI")
            });
            titleStack.Children.Add(c.subtitle);

            // The cast on the next line relies on LearnRoundButton returning a Border whose Child
            // is a Path.
            c.close = LearnRoundButton("M0,0 L11,11 M11,0 L0,11", "Close", "#E5484D");
            ((Path)c.close.Child).Stroke = Ui.Brush("#6E7A92");
            c.close.Background = Ui.Brush("#F1F3F8");
            c.close.BorderBrush = Ui.Brush("#DDE2EC");
            // Hover and click are all routed to methods on the shared state, so closing uses the
            // same c that holds the scrim.
            c.close.MouseEnter += c.OnCloseEnter;
            c.close.MouseLeave += c.OnCloseLeave;
            c.close.MouseLeftButtonUp += c.OnCloseClick;

            // Both edges are docked before titleStack is added. As the last child it fills the
            // width left between the badge and the close button.
            var header = new DockPanel { Margin = new Thickness(22, 18, 18, 10) };
            DockPanel.SetDock(badge, Dock.Left);
            DockPanel.SetDock(c.close, Dock.Right);
            header.Children.Add(badge);
            header.Children.Add(c.close);
            header.Children.Add(titleStack);

            // Warning strip
            c.warnText = new TextBlock
            {
                FontSize = 13,
                Foreground = Ui.Brush("#7A1016"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Round marker drawn left of the warning text. The warning text itself is only stored
            // on c and starts out empty.
            var warnDot = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Margin = new Thickness(0, 0, 11, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = c.redB
            };
            warnDot.Child = new TextBlock
            {
                Text = "!",
                FontSize = 15,
                FontWeight = FontWeights.Black,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0)
            };
            var warnRow = new DockPanel();
            DockPanel.SetDock(warnDot, Dock.Left);
            warnRow.Children.Add(warnDot);
            warnRow.Children.Add(c.warnText);
            var warnBox = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 9, 14, 10),
                Margin = new Thickness(22, 0, 22, 10),
                Background = Ui.Brush("#FFF1F1"),
                BorderBrush = Ui.Brush("#F6B8BB"),
                BorderThickness = new Thickness(1.2)
            };
            warnBox.Child = warnRow;

            // Instructions box
            var askBox = new TextBox();
            askBox.FontSize = 15;
            askBox.Padding = new Thickness(12, 9, 12, 9);
            // Enter inserts a newline here. Any other key handling comes from the PreviewKeyDown
            // handler attached at the end of the method.
            askBox.AcceptsReturn = true;
            askBox.TextWrapping = TextWrapping.Wrap;
            // The box grows with its text from 78 to 150 pixels, then scrolls.
            askBox.MinHeight = 78;
            askBox.MaxHeight = 150;
            askBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            askBox.BorderThickness = new Thickness(0);
            askBox.Background = Brushes.Transparent;
            askBox.Foreground = c.ink;
            askBox.CaretBrush = c.redB;
            c.ask = askBox;
            // The wording depends on whether any blocks survived the filter. Because it does not
            // take hit tests, clicks pass through to the TextBox under it in the same Grid.
            c.askPh = new TextBlock
            {
                Text = c.going.Count > 0
                    ? "What should they build from these? e.g. “Sort these into a chain with a short note on each”"
                    : "What should they build? e.g. “Make a chain of everything about my 2026 taxes”",
                FontSize = 15,
                Foreground = Ui.Brush("#A5AEC0"),
                IsHitTestVisible = false,
                Margin = new Thickness(16, 11, 12, 0),
                TextWrapping = TextWrapping.Wrap
            };
            // The ask box gets two TextChanged handlers: this one and the one attached after the
            // name box is set up.
            c.ask.TextChanged += c.OnAskTextChanged;
            // The placeholder is added after the TextBox, so it is drawn on top of it. The TextBox
            // is also passed to RoundField on its own.
            Border askField = RoundField(new Grid { Children = { c.ask, c.askPh } }, 14, c.ask);
            askField.Margin = new Thickness(22, 0, 22, 6);

            // Quick prompts
            c.quick = new WrapPanel { Margin = new Thickness(22, 0, 22, 2) };
            (string Label, string Text)[] quickPrompts = c.going.Count > 0
                ? new[]
                {
                    ("Sort these", "Sort these blocks into a clear chain, with a short note on what each one is."),
                    ("Find more like these", "Find more like these — in my vault and on the web — and build a chain of the best."),
                    ("Make a to-do chain", "Turn these into a chain of next steps, one note per step.")
                }
                : new[]
                {
                    ("Gather everything about…", "Make a chain of everything I have about "),
                    ("Reading list on…", "Make a reading list of the best web pages about "),
                    ("Plan…", "Plan ")
                };
            // Each pill gets its own EngageQuickPrompt holding the card and the full prompt text,
            // so its click handler knows which text to use. The label is used only for the pill's
            // caption. The no-selection prompts end with an open phrase and a trailing space,
            // ready for the user to continue typing.
            for (int qi = 0; qi < quickPrompts.Length; qi++)
            {
                var prompt = new EngageQuickPrompt();
                prompt.card = c;
                string label = quickPrompts[qi].Label;
                prompt.text = quickPrompts[qi].Text;
                Border pill = PillButton(label, "Start the instructions with this", "#FFF4F4", "#F6C9CB", "#B0101A");
                pill.Margin = new Thickness(0, 0, 6, 6);
                pill.MouseLeftButtonUp += prompt.OnClick;
                prompt.card.quick.Children.Add(pill);
            }

            // "Build into" name row
            var nameTextBox = new TextBox();
            nameTextBox.FontSize = 14;
            nameTextBox.Padding = new Thickness(10, 5, 10, 6);
            nameTextBox.BorderThickness = new Thickness(0);
            nameTextBox.Background = Brushes.Transparent;
            nameTextBox.Foreground = c.ink;
            nameTextBox.CaretBrush = c.redB;
            c.nameBox = nameTextBox;
            // The name field is fixed at 300 pixels wide so the hint beside it stays on the same
            // row.
            Border nameField = RoundField(c.nameBox, 11, c.nameBox);
            nameField.Width = 300;
            // Both flags are reset before either name handler is attached and before SuggestName
            // runs, so that first call starts from a known state.
            c.nameTouched = false;
            c.settingName = false;
            c.nameBox.TextChanged += c.OnNameTextChanged;
            c.ask.TextChanged += c.OnAskTextChangedForName;
            // Called after both name-related TextChanged handlers are attached, so any text it
            // writes raises those handlers as well.
            c.SuggestName();
            var nameHint = new TextBlock
            {
                Text = "each AI builds its own:  “name · Claude”",
                FontSize = 12,
                Foreground = c.soft,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            var nameRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(22, 4, 22, 8)
            };
            nameRow.Children.Add(new TextBlock
            {
                Text = "Build into",
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = c.ink,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });
            nameRow.Children.Add(nameField);
            nameRow.Children.Add(nameHint);

            // Blocks going out
            c.goingHead = SectionLabel("", new Thickness(22, 6, 22, 6));
            // The list of outgoing blocks scrolls once it passes 150 pixels. The heading sits
            // above the scroller so it stays in view.
            c.goingList = new StackPanel();
            var goingScroll = new ScrollViewer();
            goingScroll.Content = c.goingList;
            goingScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            goingScroll.MaxHeight = 150;
            goingScroll.Margin = new Thickness(22, 0, 22, 4);
            goingScroll.Padding = new Thickness(0, 0, 4, 0);
            // Heading and list are wrapped in one panel stored on c, so the state can treat them
            // as a single section.
            c.goingBox = new StackPanel();
            c.goingBox.Children.Add(c.goingHead);
            c.goingBox.Children.Add(goingScroll);

            // AI tiles
            c.picks = new HashSet<string>((_store.GetSetting("engage:picks") ?? "claude")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // The tiles flow left to right and wrap onto new rows, three per row at the computed
            // width.
            c.tiles = new WrapPanel { Margin = new Thickness(22, 0, 14, 2) };
            // Three tiles per row. For a card 840 wide, (840 - 44 - 24) / 3 = 257.33, floored to
            // 257. For 620 it gives 184.
            double tileWidth = Math.Floor((cardWidth - 44 - 24) / 3);
            c.aiHead = SectionLabel("SEND TO", new Thickness(22, 10, 22, 6));
            c.aiNote = new TextBlock
            {
                Text = "Claude builds its chain in ZalveMex by itself (through ZalveMex's connector in your Claude app); Gemini does too on your own free key. The others open with your message on the clipboard — paste, send, then copy their answer back with 📋 Bring reply in.",
                FontSize = 12,
                Foreground = c.soft,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(22, 2, 22, 4)
            };
            // Starts empty. It shares the footer with the buttons and fills the space to their
            // left.
            c.footNote = new TextBlock
            {
                FontSize = 12.5,
                Foreground = c.redB,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            // One tile is built per entry in OutsideAis, in list order.
            foreach (OutsideAi ai in OutsideAis)
            {
                var t = new EngageAiTile();
                t.card = c;
                t.ai = ai;
                // The tile's main colour is parsed from the AI's C1 string. ColorConverter throws
                // if the string is not a colour it recognises.
                t.c1 = (Color)ColorConverter.ConvertFromString(t.ai.C1);
                var check = new Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1.6),
                    VerticalAlignment = VerticalAlignment.Center
                };
                check.Child = new TextBlock
                {
                    Text = "✓",
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -1, 0, 0)
                };
                // Kept on the tile object so Paint can restyle the tick mark when the selection
                // changes.
                t.check = check;
                var textStack = new StackPanel
                {
                    Margin = new Thickness(10, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                textStack.Children.Add(new TextBlock
                {
                    Text = t.ai.Name,
                    FontSize = 14.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = t.card.ink
                });
                textStack.Children.Add(new TextBlock
                {
                    Text = HowShort(t.ai),
                    FontSize = 11.5,
                    Foreground = t.card.soft,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                // DockPanel layout with the logo on the left, the tick on the right and the name
                // and summary filling the middle.
                Border logo = AiBadge(t.ai, 34);
                var tileRow = new DockPanel();
                DockPanel.SetDock(logo, Dock.Left);
                DockPanel.SetDock(t.check, Dock.Right);
                tileRow.Children.Add(logo);
                tileRow.Children.Add(t.check);
                tileRow.Children.Add(textStack);
                var tile = new Border
                {
                    Width = tileWidth,
                    Height = 60,
                    CornerRadius = new CornerRadius(14),
                    BorderThickness = new Thickness(1.6),
                    Padding = new Thickness(10, 0, 10, 0),
                    Margin = new Thickness(0, 0, 8, 8),
                    Cursor = Cursors.Hand
                };
                tile.Child = tileRow;
                // The tooltip gives the fuller HowLine description, while the tile itself shows
                // only the short HowShort text.
                tile.ToolTip = $"{t.ai.Name} by {t.ai.Maker} — {HowLine(t.ai)}";
                t.tile = tile;
                // Hover starts false and every field is set before the first Paint, so the tile's
                // first look reflects only the current picks.
                t.hover = false;
                t.tile.MouseEnter += t.OnEnter;
                t.tile.MouseLeave += t.OnLeave;
                t.tile.MouseLeftButtonUp += t.OnClick;
                t.Paint();
                t.card.tiles.Children.Add(t.tile);
            }

            // Collapsed, so it takes no space until the state makes it visible.
            c.handoffs = new StackPanel
            {
                Margin = new Thickness(22, 0, 22, 4),
                Visibility = Visibility.Collapsed
            };
            // Collapsed until there is an error to show.
            c.errText = new TextBlock
            {
                FontSize = 13,
                Foreground = c.redB,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(22, 0, 22, 6),
                Visibility = Visibility.Collapsed
            };

            // Footer: cancel + send
            c.sendText = new TextBlock
            {
                Text = "Send  ▸",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            };
            // The angle is 0, so this gradient runs left to right, using two of the three shared
            // colours.
            var sendButton = new Border
            {
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(24, 9, 24, 10),
                Cursor = Cursors.Hand,
                Margin = new Thickness(10, 0, 0, 0),
                Background = new LinearGradientBrush(warm, deep, 0)
            };
            sendButton.Child = c.sendText;
            sendButton.Effect = new DropShadowEffect { Color = AlertRed, BlurRadius = 14, ShadowDepth = 2, Opacity = 0.45 };
            sendButton.ToolTip = "Send your instructions to the AIs you ticked — it leaves this PC";
            c.sendBtn = sendButton;
            c.sendBtn.MouseEnter += c.OnSendEnter;
            c.sendBtn.MouseLeave += c.OnSendLeave;
            // Cancel is a pill that shares the card's close path through OnCancelClick.
            c.cancel = PillButton("Cancel", "Close — nothing is sent", "#F1F3F8", "#DDE2EC", "#3C4A66");
            c.cancel.Padding = new Thickness(16, 8, 17, 9);
            c.cancel.MouseLeftButtonUp += c.OnCancelClick;
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            buttons.Children.Add(c.cancel);
            buttons.Children.Add(c.sendBtn);
            // Buttons are docked right before the foot note is added, so the note fills the rest
            // of the footer.
            var footer = new DockPanel { Margin = new Thickness(22, 8, 22, 20) };
            DockPanel.SetDock(buttons, Dock.Right);
            footer.Children.Add(buttons);
            footer.Children.Add(c.footNote);

            // Card body
            var body = new StackPanel();
            // The order of this list is the top-to-bottom order of the sections on screen.
            body.Children.Add(header);
            body.Children.Add(warnBox);
            body.Children.Add(SectionLabel("WHAT SHOULD THEY BUILD?", new Thickness(22, 2, 22, 6)));
            body.Children.Add(askField);
            body.Children.Add(c.quick);
            body.Children.Add(nameRow);
            body.Children.Add(c.goingBox);
            body.Children.Add(c.aiHead);
            body.Children.Add(c.tiles);
            body.Children.Add(c.aiNote);
            body.Children.Add(c.handoffs);
            body.Children.Add(c.errText);
            body.Children.Add(footer);
            var bodyScroll = new ScrollViewer();
            bodyScroll.Content = body;
            bodyScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Keeps the body 60 pixels shorter than the root, but never below 420. Root 700 gives
            // 640, while root 300, or an unlaid-out root of 0, gives 420.
            bodyScroll.MaxHeight = Math.Max(420, rootHeight - 60);

            // A 5-pixel band whose top corners match the card's radius of 22.
            var topStripe = new Border
            {
                Height = 5,
                CornerRadius = new CornerRadius(22, 22, 0, 0)
            };
            var stripeStops = new GradientStopCollection();
            stripeStops.Add(new GradientStop(warm, 0));
            stripeStops.Add(new GradientStop(red, 0.55));
            stripeStops.Add(new GradientStop(deep, 1));
            topStripe.Background = new LinearGradientBrush(stripeStops, 0);
            var cardDock = new DockPanel();
            DockPanel.SetDock(topStripe, Dock.Top);
            cardDock.Children.Add(topStripe);
            cardDock.Children.Add(bodyScroll);

            // The card starts at 96% scale around its centre and is animated up to full size
            // below.
            var scale = new ScaleTransform(0.96, 0.96);
            var card = new Border
            {
                Width = cardWidth,
                CornerRadius = new CornerRadius(22),
                Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            card.Effect = new DropShadowEffect { Color = Color.FromRgb(64, 8, 12), BlurRadius = 40, ShadowDepth = 10, Opacity = 0.4 };
            card.RenderTransformOrigin = new Point(0.5, 0.5);
            card.RenderTransform = scale;
            // The inner Border holds the stripe and scrolling body with the same corner radius as
            // the outer card, which carries the shadow.
            var clip = new Border
            {
                CornerRadius = new CornerRadius(22),
                ClipToBounds = true
            };
            clip.Child = cardDock;
            card.Child = clip;

            // A full-grid backdrop that holds the centred card. It starts invisible so it can fade
            // in.
            c.scrim = new Grid
            {
                Background = Ui.Brush("#8C1A0E12"),
                Opacity = 0
            };
            c.scrim.Children.Add(card);
            // Set before the click handlers are attached, so any handler sees a fresh card marked
            // as not yet sent.
            c.sent = false;
            c.scrim.MouseLeftButtonUp += c.OnScrimClick;
            // The card sits inside the scrim, so a click on the card would bubble up to the
            // scrim's handler. Marking it handled here keeps clicks inside the card from reaching
            // OnScrimClick.
            card.MouseLeftButtonUp += (_, e) => { e.Handled = true; };
            // A high ZIndex places the scrim above RootGrid children with lower values.
            Panel.SetZIndex(c.scrim, 5000);
            // The scrim is recorded as the window's current engage card.
            _engageCard = c.scrim;
            RootGrid.Children.Add(c.scrim);
            // Both refreshes run only after the scrim is in the visual tree and every control on c
            // exists.
            c.RefreshGoing();
            c.RefreshSendState();
            RefreshAlert();

            var ease = new CubicEase();
            ease.EasingMode = EasingMode.EaseOut;
            // Each animation sets only a target, so it runs from the current value: opacity from 0
            // and scale from 0.96 up to 1.
            c.scrim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            // Queued at Loaded priority, so focus is given after the new elements have been laid
            // out and loaded, not while they are still being added.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(c.FocusAsk));
            // The send handler is attached only after every control and refresh is in place.
            c.sendBtn.MouseLeftButtonUp += c.OnSendClick;
            // PreviewKeyDown tunnels, so the state sees key presses before the TextBox handles
            // them itself.
            c.ask.PreviewKeyDown += c.OnAskKeyDown;

            // Preview mode writes a sample request, which raises both ask TextChanged handlers,
            // then replaces the picks with three fixed ids and calls Send directly, with no click.
            if (c.previewSent)
            {
                c.ask.Text = "Make a chain of everything about my 2026 taxes — receipts, statements, forms";
                c.picks.Clear();
                c.picks.Add("claude");
                c.picks.Add("chatgpt");
                c.picks.Add("gemini");
                c.Send();
            }
        }

        private sealed partial class EngageCardState
        {
            /// <summary>
            /// Back-reference used by the state's methods to reach window members.
            /// </summary>
            public MainWindow owner;
            public bool previewSent;
            public Brush ink;
            public Brush soft;
            public SolidColorBrush redB;
            /// <summary>
            /// The Id-filtered, de-duplicated blocks, in their original order.
            /// </summary>
            public List<Block> going;
            public TextBlock subtitle;
            public Border close;
            public TextBlock warnText;
            public TextBox ask;
            public TextBlock askPh;
            public WrapPanel quick;
            public TextBox nameBox;
            /// <summary>
            /// Both flags belong to the name box and its name suggestion. ShowEngageCard resets
            /// them to false before wiring handlers.
            /// </summary>
            public bool nameTouched;
            public bool settingName;
            public TextBlock goingHead;
            public StackPanel goingList;
            public StackPanel goingBox;
            /// <summary>
            /// Holds ids of the ticked AIs. It is seeded from the comma-separated engage:picks
            /// setting, with empty entries removed and whitespace trimmed. A missing setting gives
            /// a single default id, and repeated ids collapse in the set.
            /// </summary>
            public HashSet<string> picks;
            public WrapPanel tiles;
            public TextBlock aiHead;
            public TextBlock aiNote;
            public TextBlock footNote;
            public StackPanel handoffs;
            public TextBlock errText;
            public TextBlock sendText;
            public Border sendBtn;
            public Border cancel;
            /// <summary>
            /// The root overlay added to RootGrid and stored in _engageCard. Removing it removes
            /// the whole card.
            /// </summary>
            public Grid scrim;
            /// <summary>
            /// Starts false for each new card.
            /// </summary>
            public bool sent;
        }

        private sealed partial class EngageQuickPrompt
        {
            /// <summary>
            /// Shared state of the card this pill belongs to, and the text that pill supplies.
            /// </summary>
            public EngageCardState card;
            public string text;
        }

        private sealed partial class EngageAiTile
        {
            /// <summary>
            /// One per AI tile. It links the tile's visuals and hover flag to the shared card state
            /// and to its OutsideAi entry.
            /// </summary>
            public EngageCardState card;
            public OutsideAi ai;
            /// <summary>
            /// Parsed from the AI's C1 string when the tile is built.
            /// </summary>
            public Color c1;
            public Border check;
            public Border tile;
            public bool hover;
        }
    }
}
