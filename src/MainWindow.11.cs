/*
 * Builds the Librarian page, where each chain suggestion becomes a row holding an animated card
 * and a matching rail. While building, each card registers its parts in dictionaries keyed by the
 * suggestion key (card, name box, count label, create button, row), so later code can update or
 * retire one suggestion without rebuilding the page. Accepting a suggestion picks a target chain:
 * a similar existing chain, a new chain with the typed name, or a new chain with a de-duplicated
 * title. It then copies the blocks in, saves the remaining suggestions, records history and offers
 * undo. Finally it retires that row and shows a single "born" strip with follow-up actions.
 */
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using QRCoder;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WinForms = System.Windows.Forms;

namespace Recall;

public partial class MainWindow : Window
{
    // ── Librarian page ─────────────────────────────────────────────

    private Border MakeSuggestionCard(ChainSuggestion s, int delayMs)
    {
        // The accent comes from the palette index abs(hash of key) mod palette length, so with a
        // hash of -7 and five colours it is index 2. BuildSuggestionRow repeats the same formula,
        // so a card and its rail share one colour.
        var accent = (System.Windows.Media.Color)System.Windows.Media.ColorConverter
            .ConvertFromString(LibPalette[System.Math.Abs(s.Key.GetHashCode()) % LibPalette.Length])!;
        // Frozen brushes are read-only, which lets WPF share them without tracking changes.
        var accentBrush = new SolidColorBrush(accent); accentBrush.Freeze();
        // Alpha 22 out of 255 gives a faint tint of the accent for the count badge background.
        var accentLight = new SolidColorBrush(System.Windows.Media.Color.FromArgb(22, accent.R, accent.G, accent.B));
        accentLight.Freeze();

        // The card starts 16 px lower and fully transparent; the animations at the end of this
        // method bring it to its place and full opacity.
        var slideT = new TranslateTransform(0, 16);
        var card = new Border
        {
            Width = 405,
            CornerRadius = new CornerRadius(14),
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = Ui.Brush("#E3E0D6"), BorderThickness = new Thickness(1.2),
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(0),
            Opacity = 0, RenderTransform = slideT,
            ClipToBounds = true,
            SnapsToDevicePixels = true,
        };

        var doc = new DockPanel();
        // The -1.2 margin matches the card's 1.2 border thickness, so the coloured bar covers the
        // left, top and bottom border lines instead of sitting inside them.
        var bar = new Border { Width = LaneArrowGap, Background = accentBrush, Margin = new Thickness(-1.2, -1.2, 0, -1.2) };
        DockPanel.SetDock(bar, Dock.Left);
        doc.Children.Add(bar);

        var inner = new StackPanel { Margin = new Thickness(HandoffMargin, 12, HandoffMargin, 12) };

        // ── header row: name (in place editable) + count badge at right of name
        //
        // TextBox, not TextBlock: the chain's name can be corrected BEFORE it's
        // created — and it's what then gets used when you create. Blurred it
        // shows as a plain label.
        var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        // The badge text counts every block id, not just the samples shown below.
        var countText = new TextBlock
        {
            Text = $"{s.BlockIds.Count} blocks", FontSize = 10.5, FontWeight = FontWeights.Bold,
            Foreground = accentBrush,
        };
        var badgeBorder = new Border
        {
            CornerRadius = new CornerRadius(9), Background = accentLight,
            Padding = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Child = countText,
        };
        // MaxLength caps the typed name at 60 characters; the text is read only when CREATE is
        // clicked.
        var nameBox = new TextBox
        {
            Text = s.Name,
            FontSize = 16, FontWeight = FontWeights.Black, Foreground = Ui.Brush("#2C2C2A"),
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Ui.Brush("#E3E0D6"),
            Padding = new Thickness(0, 0, 0, 2),
            ToolTip = "The chain's name — edit it before you create it",
            CaretBrush = accentBrush,
            MaxLength = 60,
        };
        // Stored per suggestion key, so a second card built for the same key replaces the first
        // entry; AcceptSuggestion removes this entry when the card is retired.
        _libCards[s.Key] = (card, accentBrush, nameBox);
        // The badge is docked right before the name box is added, so the name box, as the last
        // child, fills the remaining width.
        DockPanel.SetDock(badgeBorder, Dock.Right);
        headerRow.Children.Add(badgeBorder);
        headerRow.Children.Add(nameBox);
        inner.Children.Add(headerRow);
        // Kept per key so the count label can be repainted later without rebuilding the card.
        _countLabels[s.Key] = countText;

        inner.Children.Add(new TextBlock
        {
            Text = s.Why, FontSize = 12, Foreground = Ui.Brush("#5A5A55"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 8),
        });

        // ── sample rows: actual block names as wrapped pills
        var samples = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Each sample becomes a pill, shortened through Squash with a limit of 34.
        foreach (var sample in s.Samples)
        {
            samples.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(7), Background = Ui.Brush("#F1EFE8"),
                BorderBrush = Ui.Brush("#E3E0D6"), BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(0, 0, 5, 5),
                Child = new TextBlock { Text = Squash(sample, 34), FontSize = 10.5, Foreground = Ui.Brush("#5A5A55") },
            });
        }
        // When there are more blocks than samples, a trailing label shows the remainder, so 12
        // blocks with 4 samples shows "+8 more".
        if (s.BlockIds.Count > s.Samples.Count)
            samples.Children.Add(new TextBlock
            {
                Text = $"+{s.BlockIds.Count - s.Samples.Count} more", FontSize = 10.5,
                Foreground = Ui.Brush("#8A8A84"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 5),
            });
        inner.Children.Add(samples);

        // ── source-app line (if any)
        if (s.Apps.Length > 0)
            inner.Children.Add(new TextBlock
            {
                Text = "from " + s.Apps, FontSize = 10.5, Foreground = Ui.Brush("#8A8A84"),
                Margin = new Thickness(0, 0, 0, 10),
            });

        // A WrapPanel lets the two buttons drop to a second line if the card is too narrow.
        var actions = new WrapPanel();

        // ── buttons: left CREATE (primary), right DELETE
        var createBtn = PillButton("✔  CREATE CHAIN", accentBrush, System.Windows.Media.Brushes.White);
        var deleteBtn = PillButton("🗑  Delete", Ui.Brush("#EFEDE4"), Ui.Brush("#8F2F2A"));
        // The tooltip promises the blocks stay untouched; DismissSuggestion handles the removal.
        deleteBtn.ToolTip = "Remove this suggestion and never suggest it again — your blocks are untouched";

        // Registered per key so other code can reach this suggestion's create button.
        _createButtons[s.Key] = createBtn;

        // The name is read and trimmed at click time, so edits made in the box count; an empty
        // result is rejected inside AcceptSuggestion.
        createBtn.Click += (_, _) => AcceptSuggestion(s, nameBox.Text.Trim(), card, accent);
        deleteBtn.Click += (_, _) => DismissSuggestion(s, card);

        actions.Children.Add(createBtn);
        actions.Children.Add(deleteBtn);
        inner.Children.Add(actions);
        doc.Children.Add(inner);
        card.Child = doc;

        // ── each card fades and slides in after its delay
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The caller's delay staggers the cards; the fade lasts 260 ms and the eased slide 420 ms,
        // both starting after the delay.
        var delay = TimeSpan.FromMilliseconds(delayMs);
        card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1,
            new Duration(TimeSpan.FromMilliseconds(260))) { BeginTime = delay });
        slideT.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(16, 0,
            new Duration(TimeSpan.FromMilliseconds(420))) { BeginTime = delay, EasingFunction = ease });

        return card;
    }

    /// <summary>
    /// Builds a rounded pill Button; replacing the template drops the default button chrome, and
    /// Focusable false keeps a click from moving keyboard focus onto the button.
    /// </summary>
    private static Button PillButton(string text, System.Windows.Media.Brush bg, System.Windows.Media.Brush fg)
    {
        // A real Button with a rounded Border template whose background and
        // padding follow the button's own.
        var btn = new Button
        {
            Content = text, Cursor = System.Windows.Input.Cursors.Hand,
            Background = bg, Foreground = fg,
            BorderThickness = new Thickness(0), Padding = new Thickness(13, 6, 13, 6),
            FontSize = 11, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 8, 0),
            Focusable = false,
        };

        // The template is a single Border whose background binds to the button's Background, so
        // later changes to btn.Background recolour the pill.
        var factory = new FrameworkElementFactory(typeof(Border));
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        factory.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        // Padding on the Border, not the content presenter — the pill's hug.
        factory.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
        { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });

        // The presenter is centred inside the Border, which already carries the button's padding.
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.AppendChild(presenter);

        // The button's own BorderThickness of 0 has no effect here because the template binds no
        // border.
        var template = new ControlTemplate(typeof(Button)) { VisualTree = factory };
        btn.Template = template;

        return btn;
    }

    // ── Accept: create the chain, copy the blocks in, reveal them ──
    private void AcceptSuggestion(ChainSuggestion s, string name, Border card, System.Windows.Media.Color accent)
    {
            // A blank name stops the accept before any dialog or store change, leaving the card in
            // place.
            if (string.IsNullOrWhiteSpace(name)) { Status.Text = "📚 Give the chain a name first."; return; }

        PulseCreate(null);

        // A chain that already resembles this one is offered as the target instead of a new one.
        var intoExisting = false;
        // FindTwinChain gives either nothing or a similar chain together with a description of how
        // much it overlaps, and that description goes straight into the dialog text.
        if (FindTwinChain(s, name) is (var twin, var overlap))
        {
            // There are three outcomes: Cancel aborts, Primary switches to the existing chain's
            // title, and the alternate creates a new chain.
            var ay = ConfirmDialog.AskWithAlternate(this, "A chain like this already exists",
                $"“{twin.Title}” {overlap}. Add these {s.BlockIds.Count} blocks to it instead of creating “{name}”?",
                "ADD TO “" + Squash(twin.Title, 26) + "”", "CREATE NEW ANYWAY", "📚", false);
            // Returning here leaves the suggestion and its card unchanged.
            if (ay == ConfirmDialog.Choice.Cancel) return;
            if (ay == ConfirmDialog.Choice.Primary) { name = twin.Title; intoExisting = true; }
            else if (_store.FindChainByTitle(name) != null)          // an explicit "new" — keep it genuinely new
                name = UniqueChainTitle(name);
        }
        else if (_store.FindChainByTitle(name) != null)
        {
            // Even without a similar chain, an exact title clash is resolved to a unique title so
            // CreateChain makes a distinct chain.
            name = UniqueChainTitle(name);
        }

            try
            {
                // For an existing chain, the id is looked up by title, with GetOrCreate as a
                // fallback; otherwise a new Topic chain is always created.
                var chainId = intoExisting
                    ? (_store.FindChainByTitle(name) ?? _store.GetOrCreateChainByTitle(name))
                    : _store.CreateChain(name, ChainKind.Topic).Id;

                // added and newlyIn count only blocks that were actually inserted, so the status
                // text, log and undo all describe the same set.
                var added = 0;
                var newlyIn = new List<long>();
                foreach (var bid in s.BlockIds)
                {
                    try
                    {
                        // Blocks already in the chain are skipped rather than added twice, which
                        // matters most when merging into an existing chain.
                        if (_store.IsInChain(chainId, bid)) { continue; }
                        // If adding one block fails, the error is logged and the loop moves on to
                        // the rest; no failure is shown to the user.
                        _store.AddExistingToChain(chainId, bid); added++; newlyIn.Add(bid);   // blocks are global — copy, don't move
                    }
                    catch (Exception ex) { Log.Write("librarian add: " + ex.Message); }
                }

                RecordLibAccept(chainId, name, intoExisting, newlyIn);

                // The suggestion leaves the in-memory list, and the whole remaining list is saved
                // under LibCacheKey so it stays gone after a reload.
                _libSuggestions.Remove(s);
                _store.SetSetting(LibCacheKey, JsonSerializer.Serialize(_libSuggestions));
                RecordChainOpen(chainId); TouchChain(chainId);
                // Errors in the history steps are logged but do not undo or abort the accept.
                try { SaveHistory(); RefreshViewedTrail(); } catch (Exception ex) { Log.Write("librarian history: " + ex.Message); }
                Log.Write("[librarian] accepted \"" + name + "\" → " + (intoExisting ? "EXISTING" : "new") + $" chain {chainId}, {added} blocks copied in: [" + string.Join(",", newlyIn) + "]");

                Status.Text = intoExisting ? $"📚 {added} block{(added == 1 ? "" : "s")} added to your chain \"{name}\" (each stays where it was too)."
                                           : $"📚 \"{name}\" is born — {added} block{(added == 1 ? "" : "s")} copied in (each stays where it was too).";
                // The undo closure captures the chain id, name, mode and exact list of newly added
                // block ids.
                ShowUndoFor(intoExisting ? $"{added} added to “{Squash(name, 22)}”" : "“" + Squash(name, 22) + "” made", () => UndoLibAccept(chainId, name, intoExisting, newlyIn));

                // Retire only THIS card and its row instead of rebuilding every
                // card, then refresh the bars and show the "born" strip.
                _libCards.Remove(s.Key);
                // Only this card's row is retired; the callback repaints the bars, repaints the
                // whole page when no suggestions remain, and then shows the born strip.
                RetireSuggestionRow(s, card, () =>
                {
                    BuildTopicBar();
                PaintChainPickCount();
                    PaintSuggestBar();
                    if (_libSuggestions.Count == 0) PaintLibrarianPage();
                    ShowBornStrip(chainId, name, added, accent);
                });
            }
            catch (Exception e) { Log.Write("[librarian] accept: " + e); Status.Text = "📚 Couldn't create that chain — see the log."; }
    }

    // Every block VM the rails are showing, across all lanes.
    private IEnumerable<BlockVM> AllRailItems =>
        _railItems.Values.SelectMany(x => x);

    // The suggestion a rail row belongs to, if any.
    private ChainSuggestion? SugOf(BlockVM vm)
    {
        // _vmKey maps a rail item to its suggestion key; if that suggestion was already accepted
        // or removed, the linear search returns null.
        if (!_vmKey.TryGetValue(vm, out var k)) return null;
        return _libSuggestions.FirstOrDefault(x => x.Key == k);
    }

    // The rail border that contains the given tile, if any.
    private Border? LibRailHosting(FrameworkElement? tile)
    {
        // IsAncestorOf walks the visual tree, so the first rail border that contains the tile
        // wins, and a null tile gives null.
        if (tile != null)
            return _railBorders.Values.FirstOrDefault(r => r.IsAncestorOf(tile));
        return null;
    }

    // ── "It's born" strip: shown atop the page after a chain is created
    private void ShowBornStrip(long chainId, string name, int added, System.Windows.Media.Color accent)
    {
        // Clearing any previous strip first keeps at most one born strip on the page.
        RemoveBornStrip();
        var accentBrush = new SolidColorBrush(accent); accentBrush.Freeze();

        var row = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new TextBlock
        {
            Text = $"✔  “{Squash(name, 40)}” is born — {added} block{(added == 1 ? "" : "s")}.   Where to?",
            FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#2C2C2A"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0),
        });

        // This local helper builds a pill with a tooltip and click action and appends it to the
        // same row.
        void AddAction(string text, System.Windows.Media.Brush bg, System.Windows.Media.Brush fg, string tip, Action onClick)
        {
            var btn = PillButton(text, bg, fg);
            btn.ToolTip = tip;
            btn.Click += (_, _) => onClick();
            row.Children.Add(btn);
        }

        // Both load actions receive the chain id and name of the chain just created.
        AddAction("⬆  Load into 1st", accentBrush, System.Windows.Media.Brushes.White, "Open it in the main card (primary rail)", () => BornLoadIntoPrimary(chainId, name));
        AddAction("⬇  Load into 2nd", Ui.Brush("#EFEDE4"), Ui.Brush("#2C2C2A"), "Open it on the stage below (secondary rail)", () => BornLoadIntoSecondary(chainId, name));
        AddAction("↩  Back to ZalveMex", Ui.Brush("#EFEDE4"), Ui.Brush("#5A5A55"), "Close this page and go back to the main screen", BornBackToMain);
        // The dismiss action only removes the strip and stays on this page.
        AddAction("✕", Ui.Brush("#EFEDE4"), Ui.Brush("#8A8A84"), "Dismiss — stay on this page", RemoveBornStrip);

        var strip = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(22, accent.R, accent.G, accent.B)),
            BorderBrush = accentBrush, BorderThickness = new Thickness(1.6),
            Padding = new Thickness(16, 10, 16, 10),
            Margin = new Thickness(0, 0, 12, 12),
            Opacity = 0, HorizontalAlignment = HorizontalAlignment.Left,
            Child = row,
            RenderTransform = new TranslateTransform(0, -8),
        };
        // Inserting at index 0 puts the strip above every suggestion row.
        LibrarianHost.Children.Insert(0, strip);
        _libBorn = strip;

        // The strip fades in over 220 ms while sliding down 8 px into place over 300 ms.
        strip.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1,
            new Duration(TimeSpan.FromMilliseconds(220))));
        ((TranslateTransform)strip.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-8, 0,
            new Duration(TimeSpan.FromMilliseconds(300))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void RemoveBornStrip()
    {
        // The pattern match covers both a missing strip and a strip that is no longer in any
        // panel, and the field is cleared either way.
        if (_libBorn?.Parent is Panel parent) parent.Children.Remove(_libBorn);
        _libBorn = null;
    }

    // One page row: the suggestion card docked left, its matching rail filling the rest.
    private Border BuildSuggestionRow(ChainSuggestion s, int delayMs)
    {
        // This is the same palette formula as the card, so the rail gets the card's accent colour.
        var accentBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter
            .ConvertFromString(LibPalette[System.Math.Abs(s.Key.GetHashCode()) % LibPalette.Length])!);
        accentBrush.Freeze();

        var card = MakeSuggestionCard(s, delayMs);
        // This replaces the card's own margin, dropping its bottom gap because the row supplies
        // vertical spacing.
        card.Margin = new Thickness(0, 0, 12, 0);
        // Top alignment stops the card from stretching to the rail's height.
        card.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(card, Dock.Left);

        // The rail gets the same delay, so it appears together with its card.
        var rail = BuildRailShell(s, s.Name, accentBrush, delayMs);

        // The card docks left and the rail, as the last child, fills the remaining width.
        var dock = new DockPanel { LastChildFill = true };
        dock.Children.Add(card);
        dock.Children.Add(rail);

        var row = new Border { Child = dock, Margin = new Thickness(0, 0, 0, HandoffMargin) };
        // The row is stored per key so it can be found later by its suggestion key.
        _rowByKey[s.Key] = row;
        return row;
    }
}
