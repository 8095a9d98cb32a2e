/*
 * Builds the help panel that slides up above the folded trail pill. The panel holds two
 * reorderable shelves: tours (built-in tours plus learn blocks, ending with a "write your own"
 * card) and help videos (ending with an add tile). ShowHelpCenter flips _helpOpen and runs the
 * fade-and-slide open or the fade-out close. Opening calls BuildHelpCenter, which styles the
 * shell, swaps in a fresh body from HelpCenterBody and restores the old scroll offset;
 * RefreshHelpCenter repeats that rebuild only while the panel is open. Each tile gets a
 * type-prefixed Uid and is laid out through InSavedOrder under its shelf's order key before
 * MakeShelfArrangeable is applied.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace Recall;

public partial class MainWindow : Window
{
    // ---- Help Center ----------------------------------------------------
    // The shelf of learn lanes: live tours + learn blocks, dropping from the pill at the rail's bottom.

    private void ShowHelpCenter(bool on)
    {
        // The pill label is set before the early return, so it is refreshed even when the open
        // state does not change. If TrailFold has no template, or the part is not found, the label
        // is left alone.
        if (TrailFold.Template?.FindName("TrailFoldLabel", TrailFold) is TextBlock trailLabel)
            trailLabel.Text = on ? HelpOpenPillLabel : "HELP CENTER";
        // Repeated calls with the same state stop here, so a running open or close animation is
        // not restarted.
        if (on == _helpOpen) return;
        _helpOpen = on;

        if (on)
        {
            SweepTourLeftovers();
            // A failed build is only logged, and the panel still opens with whatever Child it
            // already holds, which is null after a completed close.
            try { BuildHelpCenter(); }
            catch (Exception ex) { Log.Write("[help] build: " + ex.Message); }

            // The bottom margin keeps the panel clear of the folded trail plus an 8 px gap; a fold
            // height of 40 gives a bottom margin of 48.
            var fold = TrailFoldedHeight();
            HelpCenterPanel.Margin = new Thickness(0, 4, 0, fold + 8);
            HelpCenterPanel.VerticalAlignment = VerticalAlignment.Stretch;
            // Mount the panel invisible + shifted down, then slide it up with a cubic ease.
            var lift = new TranslateTransform(0, 28);
            HelpCenterPanel.RenderTransform = lift;
            // Clearing the opacity animation first releases any fade-out still running, so the
            // local Opacity of 0 below actually takes effect instead of being overridden by the
            // animated value.
            HelpCenterPanel.BeginAnimation(UIElement.OpacityProperty, null);
            HelpCenterPanel.Opacity = 0;
            HelpCenterPanel.Visibility = Visibility.Visible;
            // Both animations wait 140 ms. The fade then lasts 360 ms, while the 28 px rise lasts
            // 480 ms, so the panel is fully opaque before it settles.
            var delay = TimeSpan.FromMilliseconds(140);
            HelpCenterPanel.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(360)) { BeginTime = delay });
            lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(28, 0, TimeSpan.FromMilliseconds(480)) { BeginTime = delay, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            Log.Write("[help] Help Center opened");
        }
        else
        {
            // The fade starts from the current opacity, so closing partway through the fade-in
            // does not jump to full opacity first.
            var hide = new DoubleAnimation(HelpCenterPanel.Opacity, 0, TimeSpan.FromMilliseconds(170));
            hide.Completed += (_, _) =>
            {
                if (_helpOpen) return;                 // reopened while fading
                HelpCenterPanel.Visibility = Visibility.Collapsed;
                HelpCenterPanel.Child = null;          // drop the tour cards + their live animations
            };
            HelpCenterPanel.BeginAnimation(UIElement.OpacityProperty, hide);
        }
    }

    /// <summary>Rebuild the panel if it is open.</summary>
    private void RefreshHelpCenter()
    {
        // Rebuild errors are logged rather than thrown, so callers can refresh without guarding
        // against them.
        if (!_helpOpen) return;
        try { BuildHelpCenter(); }
        catch (Exception ex) { Log.Write("[help] refresh: " + ex.Message); }
    }

    private void BuildHelpCenter()
    {
        // Shell — indigo→plum glass.
        HelpCenterPanel.Background = new LinearGradientBrush(
            Color.FromRgb(13, 19, 36), Color.FromRgb(26, 16, 49), 35);
        HelpCenterPanel.BorderBrush = Ui.Brush("#2E3C5E");
        HelpCenterPanel.BorderThickness = new Thickness(1.2);
        HelpCenterPanel.ClipToBounds = true;

        // The old body is searched for its scroller before it is replaced, because its offset is
        // lost once the Child is swapped.
        var scroller = TourFind<ScrollViewer>(HelpCenterPanel.Child);
        var keep = scroller?.VerticalOffset ?? 0;              // rebuilds never yank you to the top
        var body = HelpCenterBody();
        HelpCenterPanel.Child = body;
        // The offset is reapplied at Loaded priority so the new body has been loaded and laid out
        // first; an offset of 0 needs no restore.
        if (keep > 0)
            Dispatcher.BeginInvoke(() => TourFind<ScrollViewer>(body)?.ScrollToVerticalOffset(keep),
                DispatcherPriority.Loaded);
    }

    private FrameworkElement HelpCenterBody()
    {
        // The header is docked to the top, and the scroller, added last, fills the rest because
        // DockPanel fills with its last child by default.
        var root = new DockPanel();

        // Header — a badge + the tagline
        var header = new DockPanel { Margin = new Thickness(18, 13, 18, 4) };
        DockPanel.SetDock(header, Dock.Top);
        var badge = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new LinearGradientBrush(Color.FromRgb(0xF7, 0xC5, 0x48), Color.FromRgb(0xE1, 0x66, 0x2B), 45),
            Effect = new DropShadowEffect { Color = Color.FromRgb(0xE1, 0x66, 0x2B), BlurRadius = 14, ShadowDepth = 0, Opacity = 0.55 },
            Child = new TextBlock
            {
                Text = "📖", FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 17,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var heading = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        heading.Children.Add(new TextBlock
        {
            Text = "HELP CENTER", FontSize = 16, FontWeight = FontWeights.Black, Foreground = Brushes.White,
        });
        heading.Children.Add(new TextBlock
        {
            Text = "Learn ZalveMex — watch it done for real, right here in your own ZalveMex.",
            FontSize = 12, Foreground = Ui.Brush("#9FB3CC"), Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        header.Children.Add(badge);
        header.Children.Add(heading);
        root.Children.Add(header);

        // The right and bottom margins reuse the LaneArrowGap and HandoffMargin constants rather
        // than fixed numbers.
        var stack = new StackPanel { Margin = new Thickness(16, 4, LaneArrowGap, HandoffMargin) };
        stack.Children.Add(ArrangeableShelfLabel("▶  SHOW ME", "live tours — the mouse does it for real in your ZalveMex · drag a tile to move it", TourOrderKey));

        var tourWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        var shelfTiles = new List<FrameworkElement>();
        // Built-in tours come first and learn blocks follow. This is only the default sequence
        // before the saved order is applied.
        foreach (var t in Tours())
        {
            var card = TourCard(t);
            card.Uid = "tour:" + t.Key;
            shelfTiles.Add(card);
        }
        foreach (var b in LearnBlocks())
        {
            // Each learn block is turned into a TourDef from its title, OCR text and id. The block
            // itself is also passed, so TourCard adds the edit and remove buttons.
            var card = TourCard(LearnTourDef(b.Title, b.OcrText, b.Id), b);
            card.Uid = "learn:" + b.Id;                 // drag identity
            shelfTiles.Add(card);
        }
        // Only the tour and learn tiles go through the saved order; the write card is appended
        // afterwards, so it stays last whatever order was saved.
        foreach (var card in InSavedOrder(shelfTiles, TourOrderKey))
            tourWrap.Children.Add(card);
        tourWrap.Children.Add(WriteTourCard());         // the "make your own" card ends the shelf
        // Called after every tile, including the write card, is already in the wrap panel.
        MakeShelfArrangeable(tourWrap, TourOrderKey); // drag a tile to reorder the shelf
        stack.Children.Add(tourWrap);

        // The help videos, on their own arrangeable shelf, ending with the add tile.
        stack.Children.Add(ArrangeableShelfLabel("🎬  WATCH", "short films — play them right here · drag a tile to move it", VideoOrderKey));
        var videoWrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        var videoTiles = new List<FrameworkElement>();
        // Videos follow the same pattern as the tours, with "video:" Uids and their own order key;
        // the add tile is appended after the ordered tiles.
        foreach (var b in HelpVideos())
        {
            var card = HelpVideoCard(b);
            card.Uid = "video:" + b.Id;
            videoTiles.Add(card);
        }
        foreach (var card in InSavedOrder(videoTiles, VideoOrderKey))
            videoWrap.Children.Add(card);
        videoWrap.Children.Add(AddHelpVideoCard());
        MakeShelfArrangeable(videoWrap, VideoOrderKey);
        stack.Children.Add(videoWrap);

        // Horizontal scrolling is disabled, so the wrap panels get the panel's width and wrap
        // their tiles into rows instead of growing sideways.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = stack, Focusable = false,
        };
        root.Children.Add(scroll);
        return root;
    }

    /// <summary>A caption above a row of tiles.</summary>
    private static FrameworkElement HelpShelfLabel(string name, string what) => new TextBlock
    {
        Margin = new Thickness(4, LaneArrowGap, 0, 8), TextTrimming = TextTrimming.CharacterEllipsis,
        Inlines =
        {
            new System.Windows.Documents.Run(name)
            {
                // The name and the caption are two runs in one TextBlock, with the caption
                // prefixed by three spaces. The whole line trims with an ellipsis when it is too
                // narrow.
                FontSize = 11.5, FontWeight = FontWeights.Black, Foreground = Ui.Brush("#F7C548"),
            },
            new System.Windows.Documents.Run("   " + what) { FontSize = 11.5, Foreground = Ui.Brush("#8391AE") },
        },
    };

    /// <summary>The "make your own" tile — always the last card on the shelf; opens the learn editor.</summary>
    private FrameworkElement WriteTourCard()
    {
        // The card below uses the same 214×150 size and margin as TourCard, so it lines up with
        // the other tiles in the wrap panel.
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new Border
        {
            Width = RailLineChipH, Height = RailLineChipH, CornerRadius = new CornerRadius(21),
            Background = Ui.Brush("#26F7C548"), BorderBrush = Ui.Brush("#80F7C548"), BorderThickness = new Thickness(1.2),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = "\uE70F", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 18,
                Foreground = Ui.Brush("#F7C548"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Write a tour", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#F1E3BF"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 9, 0, 0),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "plain words in, a live tour out", FontSize = 11.5, Foreground = Ui.Brush("#8391AE"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0),
        });
        var card = new Border
        {
            Width = 214, Height = 150, Margin = new Thickness(0, 0, 12, 12),
            CornerRadius = new CornerRadius(15), Background = Ui.Brush("#0AFFFFFF"),
            BorderBrush = Ui.Brush("#40F7C548"), BorderThickness = new Thickness(1.4), Cursor = Cursors.Hand,
            Child = stack, ToolTip = "Write your own tour in plain words — it becomes a learn block on this shelf",
        };
        // The hover look is swapped by setting brushes directly; there is no animation on this
        // card.
        card.MouseEnter += (_, _) =>
        {
            card.Background = Ui.Brush("#1AF7C548");
            card.BorderBrush = Ui.Brush("#B3F7C548");
        };
        card.MouseLeave += (_, _) =>
        {
            card.Background = Ui.Brush("#0AFFFFFF");
            card.BorderBrush = Ui.Brush("#40F7C548");
        };
        // Handling the press stops the bubbling mouse-down from reaching the shelf's ancestors, as
        // on the tour cards.
        card.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
        // The editor opens on button-up and receives null, unlike the edit button on a learn card,
        // which passes an existing block.
        card.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenLearnEditor(null); };
        return card;
    }

    /// <summary>
    /// The colours come from the def's C1 and C2 brush strings. C1 feeds the glow and the gradient
    /// start; C2 feeds the gradient end and the play-pill text.
    /// </summary>
    private FrameworkElement TourCard(TourDef t, Block? learn = null)
    {
        var c1 = Ui.Brush(t.C1).Color; var c2 = Ui.Brush(t.C2).Color;

        // A little round icon button for a learn block's own edit/delete
        Border Mini(string glyph, string tip, string hot, Action click)
        {
            var kb = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14), Margin = new Thickness(5, 0, 0, 0), Cursor = Cursors.Hand,
                Background = Ui.Brush("#66000000"), BorderBrush = Ui.Brush("#80FFFFFF"), BorderThickness = new Thickness(1.2), ToolTip = tip,
                Child = new TextBlock
                {
                    Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 12,
                    Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            kb.MouseEnter += (_, _) => kb.Background = Ui.Brush(hot);
            kb.MouseLeave += (_, _) => kb.Background = Ui.Brush("#66000000");
            kb.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
            return kb;
        }
        var badge = new Border
        {
            Width = 38, Height = 38, CornerRadius = new CornerRadius(19),
            Background = Ui.Brush("#2EFFFFFF"), BorderBrush = Ui.Brush("#4DFFFFFF"), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = t.Glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 18,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // A tour counts as seen only when its setting is exactly "1"; a missing or any other value
        // leaves the tag collapsed.
        var seen = _store.GetSetting("help:toured:" + t.Key) == "1";
        var seenTag = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 1, 7, 2),
            Background = Ui.Brush("#33000000"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Visibility = seen ? Visibility.Visible : Visibility.Collapsed,
            Child = new TextBlock { Text = "✓ seen", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#E8FFFFFF") },
        };
        var title = new TextBlock
        {
            Text = t.Title, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 9, 0, 0), MaxHeight = 40,
        };
        var blurb = new TextBlock
        {
            Text = t.Blurb, FontSize = 11.5, Foreground = Ui.Brush("#E6F0F4FF"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = t.Title.Length > 22 ? 16 : 32,
        };
        var playPill = new Border
        {
            CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 3, 11, 4), Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Child = new TextBlock { Text = "▶  SHOW ME", FontSize = 10.5, FontWeight = FontWeights.Black, Foreground = new SolidColorBrush(c2) },
        };
        var info = new TextBlock
        {
            Text = $"{t.Steps} steps · about {t.Seconds} s",
            FontSize = 10.5, Foreground = Ui.Brush("#CCFFFFFF"),
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 3),
        };
        var inner = new StackPanel();
        inner.Children.Add(badge);
        inner.Children.Add(title);
        inner.Children.Add(blurb);
        // All four children share the Grid's single cell and are placed by their alignments: the
        // text stack at the top, the tag top-right, the info bottom-left and the pill
        // bottom-right.
        var body = new Grid();
        body.Children.Add(inner);
        body.Children.Add(seenTag);
        body.Children.Add(info);
        body.Children.Add(playPill); // added last, drawn on top

        // Hover-actions overlay, pinned top-right (over the tag): edit + remove for a learn block's script
        StackPanel? acts = null;
        if (learn != null)
        {
            // Learn cards always show the tag, relabelled whether or not the tour was seen.
            seenTag.Visibility = Visibility.Visible;
            ((TextBlock)seenTag.Child).Text = "✏ yours"; // hover swaps it for the actions

            acts = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Opacity = 0,
            };
            // Edit reloads the block from the store by Id, falling back to the captured copy when
            // the store returns null, so changes made since the shelf was built are picked up.
            acts.Children.Add(Mini("\uE70F", "Edit this tour's script", "#2D6CDF", () => OpenLearnEditor(_store.GetBlock(learn.Id) ?? learn)));
            acts.Children.Add(Mini("\uE711", "Take it off the shelf (↶ undo puts it back; your script is kept)", "#E5484D", () => RemoveLearnBlock(learn)));
            body.Children.Add(acts);
        }

        // The card: rides up on hover, with a glowing shadow + tooltip
        var lift = new TranslateTransform();
        var glow = new DropShadowEffect { Color = c1, BlurRadius = 10, ShadowDepth = 2, Opacity = 0.35 };
        var card = new Border
        {
            Width = 214, Height = 150, Margin = new Thickness(0, 0, 12, 12), CornerRadius = new CornerRadius(15),
            Padding = new Thickness(HandoffMargin, 12, 12, 11),
            Background = new LinearGradientBrush(c1, c2, 40), BorderBrush = Ui.Brush("#40FFFFFF"), BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand, Child = body, RenderTransform = lift, Effect = glow,
            ToolTip = t.Title + " — " + t.Blurb + ". The tour clicks and types for real, then puts everything back. Esc stops it.",
        };
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        card.MouseEnter += (_, _) =>
        {
            // Each animation gives only a target value and starts from the current one, so leaving
            // mid-hover reverses smoothly from wherever the card is.
            lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-4, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease });
            glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(24, TimeSpan.FromMilliseconds(200)));
            glow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(0.75, TimeSpan.FromMilliseconds(200)));
            card.BorderBrush = Ui.Brush("#B3FFFFFF");
            if (acts != null)
            {
                acts.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)));
                // The tag is hidden instantly while the actions fade in over 140 ms, because both
                // sit in the same top-right spot.
                seenTag.Opacity = 0;
            }
        };
        card.MouseLeave += (_, _) =>
        {
            lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease });
            glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(10, TimeSpan.FromMilliseconds(200)));
            glow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(0.35, TimeSpan.FromMilliseconds(200)));
            card.BorderBrush = Ui.Brush("#40FFFFFF");
            if (acts != null)
            {
                acts.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(140)));
                // The tag reappears at once while the actions fade out.
                seenTag.Opacity = 1;
            }
        };
        card.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true; // don't fire the panel's drag / window buttons
        // The tour starts on release; the press was already handled above, so only this handler
        // acts on the click.
        card.MouseLeftButtonUp += (_, e) => { e.Handled = true; StartTour(t); };
        return card;
    }
}
