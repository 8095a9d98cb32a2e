using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Recall;

public partial class MainWindow
{
    // The alert panel is the one deliberate hand-off back to a chain AI: it names
    // the outside AIs you've connected, and "Engage External AI…" opens a small
    // composer — instructions plus (optionally) the blocks you ticked — and hands
    // a ready-made brief to the one you pick.

    // The panel that drops down under the shield. It's built in code (like every
    // panel here) — a header, the "sent off this PC" state, the outside-AI hand-off,
    // a short news feed of what recently left the PC (so it's CLEAR that ZalveMex is
    // giving chain AIs access to your data), and what's been captured into your
    // chains.
    Border BuildAlertCard(IReadOnlyList<OutsideLedger.Entry>? entries = null,
                          List<AgentBatch>? batches = null,
                          bool? hotOverride = null)
    {
        var ink = Ui.Brush("#1B2235");
        var muted = Ui.Brush("#6E7A92");
        // The header counts as "hot" while the Engage overlay is open, even if the ledger says
        // nothing is going out, because whatever is sent from that overlay leaves the PC. An
        // explicit hotOverride wins over both.
        var hot = hotOverride ?? OutsideLedger.Hot || _engageCard != null;

        // Callers may pass a snapshot of entries and batches; otherwise they are read fresh here.
        // Batches are reversed before Take(6) so the six newest come first, assuming
        // LoadAgentBatches returns oldest first.
        entries ??= OutsideLedger.Recent(LibMaxSuggestions);
        batches ??= LoadAgentBatches().AsEnumerable().Reverse().Take(6).ToList();
        var body = new StackPanel();

        // Header — "is anything leaving this PC?"
        var out0 = entries.FirstOrDefault(e => e.Out);
        body.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(LaneArrowGap),
            Padding      = new Thickness(9, 3, LaneArrowGap, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background   = hot ? Ui.Brush("#FDE7E8") : Ui.Brush("#EEF1F5"),
            Child        = new TextBlock
            {
                Text = hot ? "●  SENDING OFF THIS PC" : "●  NOTHING IS LEAVING",
                FontSize = 11, FontWeight = FontWeights.Black,
                Foreground = hot ? new System.Windows.Media.SolidColorBrush(AlertRed) : Ui.Brush("#5D6B82"),
            },
        });
        body.Children.Add(new TextBlock
        {
            Margin = new Thickness(1, 7, 0, 0), FontSize = 13, Foreground = ink, TextWrapping = TextWrapping.Wrap,
            Text = hot && out0 != null
                ? out0.Who + " " + out0.What + ". Once it has left, it is not private any more."
                : hot ? "The Engage panel is open — what you send from it leaves this PC."
                : out0 == null ? "Everything has stayed on this PC."
                : $"Last thing that left: {out0.Who}, {Ago(out0.Utc.ToLocalTime())}.",
        });

        // ENGAGE EXTERNAL AI — the one deliberate hand-off. Tap anywhere on it.
        var engage = new Border
        {
            CornerRadius = new CornerRadius(HandoffMargin),
            Padding      = new Thickness(HandoffMargin, LaneArrowGap, HandoffMargin, 11),
            Margin       = new Thickness(0, 12, 0, 4),
            Cursor       = Cursors.Hand,
            Background   = new System.Windows.Media.LinearGradientBrush(
                               System.Windows.Media.Color.FromRgb(0xF0, 0x3A, 0x3F),
                               System.Windows.Media.Color.FromRgb(0xB0, 0x10, 0x1A), 0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = AlertRed, BlurRadius = 12, ShadowDepth = 1, Opacity = 0.4,
            },
        };
        var engageRow = new DockPanel();
        var globe = GlobeIcon(20, System.Windows.Media.Brushes.White);
        globe.Margin = new Thickness(0, 0, LaneArrowGap, 0);
        DockPanel.SetDock(globe, Dock.Left);
        engageRow.Children.Add(globe);
        var engageText = new StackPanel();
        engageText.Children.Add(new TextBlock
        {
            Text = "Engage External AI…", FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = System.Windows.Media.Brushes.White,
        });
        // The count is read when the card is built; the tap handler below reads the ticks again,
        // so the brief uses the ticks as they are at tap time.
        var ticked = TickedBlocksAllRails().Count;
        engageText.Children.Add(new TextBlock
        {
            Text = ticked <= 0 ? "Tell Claude, ChatGPT, Gemini… what chain to build"
                                : $"Tell Claude, ChatGPT, Gemini… what to build — with your {ticked} ticked block{(ticked == 1 ? "" : "s")}",
            FontSize = 12, Foreground = Ui.Brush("#FFE1E1"), TextWrapping = TextWrapping.Wrap,
        });
        engageRow.Children.Add(engageText);
        engage.Child = engageRow;
        engage.MouseEnter += (_, _) => engage.Opacity = 0.92;
        engage.MouseLeave += (_, _) => engage.Opacity = 1;
        engage.MouseLeftButtonUp += (_, e) =>
        {
            // Mark the click handled before closing the flyout, so it does not also reach the
            // element under the card.
            e.Handled = true;
            CloseAlertFlyout();
            // The ticks ARE the prompt's scope: blocks come from every open chain too,
            // so an AI chain's blocks can be ticked into this one (no more blind builds).
            var blocks = TickedBlocksAllRails()
                .Select(v => v.Source).Where(b => b.Id > 0).ToList();
            ShowEngageCard(blocks, false);
        };
        body.Children.Add(engage);

        TextBlock Head(string t) => new()
        {
            Text = t, FontSize = 11, FontWeight = FontWeights.Black, Foreground = Ui.Brush("#8A93A8"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        body.Children.Add(BuildAiReadsSection());

        // What left this PC — a short, live feed (with "Clear list" beside the header)
        var leaveHead = new DockPanel { Margin = new Thickness(0, HandoffMargin, 0, 6) };
        // "Clear list" appears only when there is something to clear. Clearing empties only the
        // ledger; the batches, with their Undo, stay.
        if (entries.Count > 0)
        {
            var clear = Link("Clear list", "Empty this list (what outside AIs built keeps its ↩ Undo below)", "#B04A4A");
            clear.MouseLeftButtonUp += (_, e) => { e.Handled = true; OutsideLedger.Clear(); };
            DockPanel.SetDock(clear, Dock.Right);
            leaveHead.Children.Add(clear);
        }
        leaveHead.Children.Add(Head("WHAT LEFT THIS PC"));
        body.Children.Add(leaveHead);

        // Only entries marked Out appear here, capped at eight rows, even though the header line
        // above may say something is sending.
        var leaving = entries.Where(e => e.Out).Take(8).ToList();
        if (leaving.Count == 0)
            body.Children.Add(new TextBlock { Text = "Nothing yet — everything has stayed on this PC.", FontSize = 12.5, Foreground = muted, Margin = new Thickness(1, 0, 0, 2) });
        foreach (var e in leaving)
        {
            var text = new TextBlock { FontSize = 12.5, Foreground = ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 1) };
            text.Inlines.Add(new Run(e.Who) { FontWeight = FontWeights.Bold });
            // The repeat count is shown only for entries counted more than once, e.g. " ×3".
            text.Inlines.Add(new Run(" " + e.What + (e.Count > 1 ? $"  ×{e.Count}" : "")));
            var when = new TextBlock { Text = Ago(e.Utc.ToLocalTime()), FontSize = 11, Foreground = muted, Margin = new Thickness(0, 1, 0, 0) };
            var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = new System.Windows.Media.SolidColorBrush(AlertRed), Margin = new Thickness(1, 5, 9, 0), VerticalAlignment = VerticalAlignment.Top };
            var textStack = new StackPanel();
            textStack.Children.Add(text);
            textStack.Children.Add(when);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            row.Children.Add(textStack);
            body.Children.Add(row);
        }

        // Built by outside AIs — one row per batch (each with its own Undo)
        if (batches.Count > 0)
        {
            var builtHead = Head("BUILT BY OUTSIDE AI");
            builtHead.Margin = new Thickness(0, LaneArrowGap, 0, 6);
            body.Children.Add(builtHead);
            foreach (var b in batches)
            {
                // A batch that removed blocks is described by its removals only; otherwise the
                // number shown is new blocks plus blocks that already existed and were added to
                // the chain.
                var what = b.Removed.Count > 0 ? $"took {b.Removed.Count} out of" : $"added {b.Created.Count + b.Existing.Count} to";
                var line = new TextBlock { FontSize = 12.5, Foreground = b.Undone ? muted : ink, TextWrapping = TextWrapping.Wrap };
                line.Inlines.Add(new Run(b.Who) { FontWeight = FontWeights.Bold });
                line.Inlines.Add(new Run($" {what} “{ChainDisplayName(b.Chain)}”"));

                var when = new TextBlock { Text = Ago(b.Utc.ToLocalTime()), FontSize = 11, Foreground = muted, Margin = new Thickness(0, 1, 0, 0) };
                var textStack = new StackPanel();
                textStack.Children.Add(line);
                textStack.Children.Add(when);

                // Two little links that stop the text wrapping out of the panel:
                // "Show" flips the built chain onto ACTIVE; "↩ Undo" puts the
                // batch back the way it was.
                var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Top };
                if (b.Undone)
                {
                    actions.Children.Add(new TextBlock
                    {
                        Text = "undone", FontSize = 11.5, FontStyle = FontStyles.Italic, Foreground = muted,
                        Margin = new Thickness(LaneArrowGap, 1, 0, 0),
                    });
                }
                else
                {
                    var show = Link("Show", "Put this chain on ACTIVE", "#4F6BED");
                    // Copy the ids into locals so each row's handlers keep their own batch rather
                    // than a shared loop variable.
                    var chainId = b.ChainId;
                    show.MouseLeftButtonUp += (_, e) => { e.Handled = true; CloseAlertFlyout(); ActivateChainById(chainId); };
                    var undo = PillButton("↩ Undo", b.Removed.Count > 0 ? "Put the blocks it took out back in"
                        : "Take back everything it added — what it made is set aside (↶ for 20 s); your own blocks only leave this chain",
                        "#FFF1E8", "#F2C3A4", "#B4532F");
                    undo.Margin = new Thickness(LaneArrowGap, -2, 0, 0);
                    var id = b.Id;
                    undo.MouseLeftButtonUp += (_, e) => { e.Handled = true; UndoAgentBatch(id); };
                    actions.Children.Add(show);
                    actions.Children.Add(undo);
                }
                // Actions dock to the right before the text is added, so the text fills the rest
                // and wraps instead of pushing the links out of the 400-wide card.
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                DockPanel.SetDock(actions, Dock.Right);
                row.Children.Add(actions);
                row.Children.Add(textStack);
                body.Children.Add(row);
            }
        }

        // ===== the card itself — native window-ghost look (edge glow + drop shadow), a red band for connected-off =====
        var scroll = new ScrollViewer
        {
            Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 560, Padding = new Thickness(0, 0, 4, 0),
        };
        var band = new Border
        {
            Height = 4, CornerRadius = new CornerRadius(16, 16, 0, 0),
            Background = hot
                ? new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x6B, 0x6B),
                                                               System.Windows.Media.Color.FromRgb(0xB0, 0x10, 0x1A), 0)
                : new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(0xB8, 0xC0, 0xCE),
                                                               System.Windows.Media.Color.FromRgb(0x8A, 0x93, 0xA8), 0),
        };
        var card = new DockPanel();
        DockPanel.SetDock(band, Dock.Top);
        card.Children.Add(band);
        // The band docks to the top and the padded scroll area fills the rest. The inner border
        // clips so the band's square corners follow the card's rounded ones.
        card.Children.Add(new Border { Padding = new Thickness(16, 13, HandoffMargin, 12), Child = scroll });

        return new Border
        {
            Width = 400, CornerRadius = new CornerRadius(16), Background = System.Windows.Media.Brushes.White, Margin = new Thickness(12, 4, 12, 16),
            BorderBrush = Ui.Brush("#E3E6EE"), BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0x1C, 0x12, 0x40),
                BlurRadius = 26, ShadowDepth = 6, Opacity = 0.32,
            },
            Child = new Border { CornerRadius = new CornerRadius(16), ClipToBounds = true, Child = card },
        };
    }

    // A rounded "button" pill — the newer, consistent look for the hero actions.
    static Border PillButton(string text, string tip, string bg, string rim, string fg)
    {
        var pill = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(LaneArrowGap, 3, 11, 4), Cursor = Cursors.Hand,
            ToolTip = tip, Background = Ui.Brush(bg), BorderBrush = Ui.Brush(rim), BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(fg) },
        };
        // On hover the rim takes the text colour, and goes back to the rim colour on leave.
        pill.MouseEnter += (_, _) => pill.BorderBrush = Ui.Brush(fg);
        pill.MouseLeave += (_, _) => pill.BorderBrush = Ui.Brush(rim);
        return pill;
    }

    // A little white globe-with-meridians — "out to the web" for "Engage External AI…".
    static System.Windows.Shapes.Path GlobeIcon(double size, System.Windows.Media.Brush stroke)
    {
        return new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse(
                "M12,2 A10,10 0 1 1 11.99,2 Z " +           // the circle
                "M2.5,12 H21.5 " +                          // the equator
                "M12,2 C6.5,6.5 6.5,17.5 12,22 " +           // a prime meridian
                "M12,2 C17.5,6.5 17.5,17.5 12,22 " +
                "M4.5,6.8 H19.5 " +                         // two lines of latitude
                "M4.5,17.2 H19.5"),
            Stroke = stroke, StrokeThickness = 1.7, Stretch = System.Windows.Media.Stretch.Uniform,
            Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
        };
    }

    // Closes the engage overlay — removed at once, or faded out and then removed.
    void CloseEngageCard(bool instant = false)
    {
        // Clear the field before removing, so RefreshAlert and any close that comes in again see
        // the overlay as gone while the fade is still running.
        var card = _engageCard;
        _engageCard = null;
        if (card != null)
        {
            if (instant)
            {
                RootGrid.Children.Remove(card);
            }
            else
            {
                var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
                // Removal waits until the fade ends; the captured local keeps the element even
                // though the field is already null.
                fade.Completed += (_, _) => RootGrid.Children.Remove(card);
                card.BeginAnimation(UIElement.OpacityProperty, fade);
            }
        }
        // Runs on every close, even when no overlay was open, so the alert state is recomputed
        // from the now-null field.
        RefreshAlert();
    }

    // A short chain name from an instruction sentence — just for the title the agent
    // reports ("Built by X"); the real chain name comes back from recall_create_chain.
    static string ChainNameFrom(string instructions)
    {
        var t = System.Text.RegularExpressions.Regex.Replace(instructions ?? "", @"\s+", " ").Trim();
        // Strips a leading request phrase in order, each part optional, case-insensitive. For
        // example "Please build me a new reading list about Rust async" becomes "Rust async". The
        // pattern is anchored at the start, so the same words later in the sentence stay.
        t = System.Text.RegularExpressions.Regex.Replace(t,
            @"^(please\s+)?((make|build|create|start|gather|collect|find|put together)\s+)?(me\s+)?(a\s+|an\s+|the\s+)?((new\s+)?(chain|list|reading list|collection)\s+)?((of|about|on|for|with)\s+)?(everything\s+(i\s+have\s+)?(about|on)\s+)?",
            "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Keep only the first clause: everything from the first sentence punctuation, opening
        // bracket, newline, or a dash with spaces around it is dropped. A bare hyphen inside a
        // word like "follow-up" is kept because the dash form needs a space on each side.
        t = System.Text.RegularExpressions.Regex.Replace(t, @"(\s[—–-]\s|[.!?;:,—–(\n]).*$", "").Trim();
        var words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6);
        t = string.Join(" ", words);
        // After keeping at most six words, the name is also cut to 40 characters, and TrimEnd
        // removes a space left at the cut.
        if (t.Length > 40) t = t.Substring(0, 40).TrimEnd();
        // If the request phrase ate the whole instruction (or it was empty or null), fall back to
        // a dated title so the chain name is never empty.
        if (t.Length == 0) return $"Built by AI · {DateTime.Now:MMM d}";
        // Only the first character is upper-cased; the rest keeps the user's casing.
        return char.ToUpperInvariant(t[0]) + t.Substring(1);
    }

    // The ticked blocks rendered as text for the engage prompt (never the pixels), with the ZalveMex id on each
    // so the connector path can cite them. Capped by total size; how many made it in goes to `put`.
    static string EngageBlocksText(IReadOnlyList<Block> blocks, out int put)
    {
        var sb = new System.Text.StringBuilder();
        put = 0;
        for (int i = 0; i < blocks.Count; i++)
        {
            var b = blocks[i];
            var piece = new System.Text.StringBuilder();
            piece.AppendLine($"[Block {i + 1} · ZalveMex id {b.Id}] {b.Title}");
            piece.AppendLine($"Kind: {(string.IsNullOrWhiteSpace(b.AppName) ? "item" : b.AppName)} · {b.CreatedUtc.ToLocalTime():MMM d, yyyy}");
            if (!string.IsNullOrWhiteSpace(b.Target) && b.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                piece.AppendLine("Link: " + b.Target);
            var text = (b.OcrText ?? "").Trim();
            if (text.Length > 6000) text = text.Substring(0, 6000) + " …";
            if (text.Length > 0) piece.AppendLine("Text:\n" + text);
            piece.AppendLine();

            // Stop only once at least one block is in: the first block always goes in whole, even
            // if it alone passes 40,000 characters, so a non-empty tick list never yields an empty
            // brief. Each block's text is already cut to 6,000 characters, so one block stays in
            // the low thousands plus its header lines.
            if (put > 0 && sb.Length + piece.Length > 40_000) break;
            sb.Append(piece);
            put++;
        }
        // put is below blocks.Count only after the size break, so this note appears exactly when
        // blocks were dropped; e.g. 10 ticked with 7 fitting gives "(+3 more block(s) left out
        // …)".
        if (put < blocks.Count)
            sb.AppendLine($"(+{blocks.Count - put} more block(s) left out — too long to send in one go.)");
        return sb.ToString();
    }

    // The prompt itself. If the AI chain has the ZalveMex connector, it's asked to BUILD the chain through
    // the connector's tools (recall_create_chain → recall_add_to_chain) and report what it added, carrying the
    // block ids we know; everyone else is asked for the ## / [[id:…]] format the clipboard path understands.
    static string EngagePrompt(OutsideAi ai, string instructions, string chain, IReadOnlyList<Block> blocks)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("I'm using ZalveMex, my own personal memory app on my PC. It keeps what I capture as blocks, grouped into chains.");
        sb.AppendLine();
        sb.AppendLine("MY INSTRUCTIONS:");
        sb.AppendLine(instructions.Trim());
        sb.AppendLine();

        // Connector AIs get the tool steps and also the reply format as a fallback, because the
        // tools may not be reachable where the prompt is pasted. Other AIs get only the format.
        if (ai.Connector)
        {
            sb.AppendLine($"Build the result as a ZalveMex chain named \"{chain}\", using the ZalveMex tools connected to you:");
            sb.AppendLine($"1. recall_create_chain with chain \"{chain}\".");
            sb.AppendLine("2. recall_add_to_chain to fill it — blockIds for blocks I already have (find them with recall_search first), files for paths on my PC, urls for web pages, notes for anything you write. Several calls are fine.");
            sb.AppendLine("Add only what fits my instructions. When you're done, tell me in a line or two what you added.");
            sb.AppendLine("(If the ZalveMex tools aren't connected here, answer instead in this format and I'll bring it in myself:)");
            sb.AppendLine(ReplyFormat);
        }
        else
        {
            sb.AppendLine(ReplyFormat);
        }

        if (blocks.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"MY BLOCKS ({blocks.Count}):");
            // The block count in the heading is the full ticked count; the block text itself may
            // hold fewer and ends with a note saying how many were left out.
            sb.Append(EngageBlocksText(blocks, out var _));
        }
        return sb.ToString();
    }

}
