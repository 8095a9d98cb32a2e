using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pushes a card's search row down so it clears the chip (and a filled smart slot) above it.
    /// A row that isn't laid out yet is handled once it loads.
    /// </summary>
    private static void ClearHeaderRow(Panel parent, Border card, FrameworkElement chip)
    {
        var fav = parent.Children.OfType<FrameworkElement>().FirstOrDefault(c => c.Tag as string == "FavTab");
        // While the favourites tab is showing, the row is left exactly as it is.
        if (fav != null && fav.Visibility == Visibility.Visible) return;
        if (FindTagged(card, "SearchSlot")?.Parent is not DockPanel row) return;
        if (!row.IsLoaded)
        {
            // The set holds at most one Loaded handler per row. Repeated calls before the row
            // loads would otherwise stack handlers that all run later.
            if (!_rowsAwaitingLoad.Add(row)) return; // already waiting for this row
            RoutedEventHandler? once = null;
            once = (_, _) =>
            {
                // The handler unhooks itself and leaves the set before rerunning, so a second
                // Loaded never repeats the work. The recursive call then finds the row loaded.
                row.Loaded -= once;
                _rowsAwaitingLoad.Remove(row);
                ClearHeaderRow(parent, card, chip);
            };
            row.Loaded += once;
            return;
        }

        double bottom = chip.Margin.Top + chip.ActualHeight;
        var smart = parent.Children.OfType<Border>().FirstOrDefault(b => b.Tag as string == "SmartSlot");
        if (smart != null && smart.Child != null && smart.ActualHeight > 0)
            bottom = Math.Max(bottom, smart.Margin.Top + smart.ActualHeight);
        double top = row.Margin.Top;
        // This is where the row would sit with a top margin of zero. Without subtracting it, the
        // row's current margin would be counted twice.
        double natural = row.TransformToVisual(parent).Transform(new Point(0, 0)).Y - top;
        // The row keeps a 4px gap below whatever is lowest and is rounded up to whole pixels. It
        // never goes negative, so the row is never pulled above its natural spot.
        double want = Math.Max(0, Math.Ceiling(bottom + 4 - natural));
        // Same tolerance as the badge: moving the row causes a relayout, so it is only moved when
        // the change is at least half a pixel.
        if (Math.Abs(want - top) >= 0.5)
            row.Margin = new Thickness(row.Margin.Left, want, row.Margin.Right, row.Margin.Bottom);
    }

    /// <summary>Centers the rail badge on the card's rounded top-right corner.</summary>
    private static void PlaceRailBadge(Panel parent, Border card)
    {
        var badge = parent.Children.OfType<Border>().FirstOrDefault(b => b.Tag as string == "RailBadge");
        if (badge == null || badge.ActualHeight <= 0) return;
        double half = card.BorderThickness.Top / 2;
        // The badge centre sits on the corner arc at 45°, where the arc lies r·(1 − √0.5) in from
        // both edges, with r measured to the middle of the border stroke. With a corner radius of
        // 12 and a border of 2, half is 1, the inset is 11 × 0.293 ≈ 3.22, and the centre is 4.22
        // in from the right and the top.
        double inset = Math.Max(0, card.CornerRadius.TopRight - half) * (1 - Math.Sqrt(0.5));
        double fromRight = half + inset;
        double centerY = card.Margin.Top + half + inset;
        double top = Math.Max(0, Math.Round(centerY - badge.ActualHeight / 2, MidpointRounding.AwayFromZero));
        // This value can go negative, and that lets the badge hang past the card edge. A 16-wide
        // badge with the 4.22 centre gives round(4.22 − 8) = −4.
        double right = Math.Round(fromRight - badge.ActualWidth / 2, MidpointRounding.AwayFromZero);
        // Setting a margin triggers a new layout pass and another SizeChanged. The half-pixel
        // tolerance keeps the handler from rewriting the same margin again and again.
        if (Math.Abs(badge.Margin.Top - top) >= 0.5 || Math.Abs(badge.Margin.Right - right) >= 0.5)
            badge.Margin = new Thickness(badge.Margin.Left, top, right, badge.Margin.Bottom);
    }

    private void RailBadge_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is FrameworkElement badge && badge.Parent is Panel parent
            && parent.Children.OfType<Border>().FirstOrDefault(x => x.Tag as string == "CardBorder") is { } card)
            PlaceRailBadge(parent, card);
    }

    private void ChainTitle_Click(object sender, MouseButtonEventArgs e)
    {
        // The flag swallows exactly one click and then resets.
        if (_titleClickSuppressed) { _titleClickSuppressed = false; e.Handled = true; return; }
        if ((sender as FrameworkElement)?.DataContext is not ChainVM vm) return;

        // A SEARCH column: its title is its search, so save it when clicked — no edit box,
        // no name to type.
        if (vm.ChainId <= 0 && vm.IsSearch && vm.Blocks.Count > 0)
        {
            e.Handled = true;
            MakeChainFromSearch_Click(sender, e);
            return;
        }
        // The unnamed chain opens straight into naming — the box right where the title goes.
        if (vm.AsksName)
        {
            e.Handled = true;
            if (!vm.NameEditing) OpenUnsavedNameBox(vm);
            return;
        }
        if (!vm.TitleRenames || vm.ChainId <= 0) return; // built-ins keep their names
        e.Handled = true; // don't let it also drag the window (TitleBar listens for that)
        bool isCustomer = _store.GetSetting($"customer:{vm.ChainId}") == "1";
        string email = _store.GetSetting($"customerEmail:{vm.ChainId}");
        var dlg = new ChainEditDialog(vm.Name, isCustomer, string.IsNullOrWhiteSpace(email) ? null : email, "Chain settings", false)
        {
            Owner = this
        };
        dlg.Closed += (_, _) =>
        {
            PopupClosed();
            if (!dlg.Accepted) return;
            // When the chain belongs to a list, renaming the list is tried first. The chain and
            // its portal titles are renamed directly only when that returns false.
            if (dlg.NewName != vm.Name && !RenameListFrom(ListOwningChain(vm.ChainId), dlg.NewName))
            {
                _store.RenameChain(vm.ChainId, dlg.NewName);
                _store.UpdatePortalTitles(vm.ChainId, dlg.NewName);
            }

            // Marking the chain as asked stops MaybeAskCustomer from prompting later for a chain
            // the user has already set up here.
            _store.SetSetting($"customerAsked:{vm.ChainId}", "1");
            _store.SetSetting($"customer:{vm.ChainId}", dlg.IsCustomer ? "1" : "0");
            // Unticking "customer" also blanks the stored email, so ActiveCustomerEmail returns
            // null for this chain.
            _store.SetSetting($"customerEmail:{vm.ChainId}", dlg.IsCustomer ? dlg.CustomerEmail ?? "" : "");
            if (dlg.IsCustomer && dlg.CustomerEmail is { } ae)
                _store.UpsertContact(ae, dlg.NewName, "customer");

            BuildTopicBar();
            Reload();
            Status.Text = dlg.IsCustomer
                ? $"Saved — 👤 \"{dlg.NewName}\" is a customer{(dlg.CustomerEmail != null ? " (" + dlg.CustomerEmail + ")" : "")}."
                : $"Saved \"{dlg.NewName}\".";
        };
        PopupOpening();
        dlg.Show();
        dlg.Activate();
    }

    // ---- Click a title and drag it onto another chain to nest it (a little link goes there) ----

    private void ChainDrag_Down(object sender, MouseButtonEventArgs e)
    {
        _chainDragStart = e.GetPosition(null);
        _chainDragId = (sender as FrameworkElement)?.Tag is ChainVM vm ? vm.ChainId : 0;
    }

    private void ChainDrag_Move(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _chainDragId <= 0) return;
        var p = e.GetPosition(null);
        // The pointer must travel 8px on either axis before a press counts as a drag, so a plain
        // click on the title still reaches the click handlers.
        if (Math.Abs(p.X - _chainDragStart.X) < 8 && Math.Abs(p.Y - _chainDragStart.Y) < 8) return; // wait for a real drag
        // The id is cleared before DoDragDrop, which blocks until the drop ends. Mouse moves
        // during the drag therefore can't start a second drag.
        long id = _chainDragId; _chainDragId = 0;
        try
        {
            DragDrop.DoDragDrop((DependencyObject)sender, new DataObject("portalChainId", id), DragDropEffects.Copy);
        }
        catch { }
        finally { RemoveDropIndicator(); }
    }

    private void Nest_Click(object sender, MouseButtonEventArgs e)
    {
        // This click takes the id stored on mouse-down and clears it, so a later click without a
        // fresh press does nothing.
        long childId = _chainDragId; _chainDragId = 0; // set by ChainDrag_Down
        if (childId <= 0) return;
        if ((sender as FrameworkElement)?.DataContext is not ChainVM parent) return;

        // Anything can be a portal home now — interests AND dailies — so the pick-list
        // offers every chain, topics first.
        var targets = new List<(long Id, string Title)>();
        foreach (var t in _store.GetTopicChains())
            if (t.Id != childId && RoutableChain(t.Title)) targets.Add((t.Id, "🔗 " + t.Title));
        foreach (var d in _store.GetDailyChains(7))
            if (d.Id != childId) targets.Add((d.Id, "📅 " + d.Title));
        if (targets.Count == 0) { Status.Text = "No other chains to nest into yet — make one first."; return; }

        var pick = new ChainPicker(parent.Name, targets) { Owner = this };
        if (pick.ShowDialog() == true && pick.SelectedId > 0)
        {
            _store.AddPortalBlock(pick.SelectedId, childId, parent.Name);
            RefreshChainIfShown(pick.SelectedId); // the target shows the new portal right away
            Reload();
            Status.Text = $"Nested \"{parent.Name}\" as a portal. Open that chain to see it.";
        }
    }

    /// <summary>
    /// The ✨ SUMMARIZE button in a chain's header: summarize just that chain's ticked
    /// blocks into ranked KEY POINTS.
    /// </summary>
    private void Summarize_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ChainVM vm) return;
        var selected = vm.Blocks.Where(b => b.IsSelected).ToList();
        if (selected.Count == 0)
        {
            Status.Text = "Tick the blocks you want summarized first (or use SELECT ALL).";
            return;
        }

        // Blocks with blank text are left out of the summary, and the count reported at the end is
        // of these texts, not of ticked blocks.
        var texts = selected.Select(b => b.Source.OcrText)
                            .Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        if (texts.Count == 0)
        {
            Status.Text = "The selected blocks have no captured text to summarize.";
            return;
        }

        Status.Text = "✨ Summarizing…";
        var result = Summarizer.Summarize(texts);
        // The source view still lists every ticked block with its title, including those that had
        // no text.
        string source = string.Join("\n\n— — —\n\n",
            selected.Select(b => ("[" + b.Source.Title + "]\n" + b.Source.OcrText).Trim()));
        new SummaryWindow(vm.Name, result, source) { Owner = this }.ShowDialog();
        Status.Text = $"Summarized {texts.Count} selected blocks · {result.Points.Count} key points.";
    }

    private void NewChain_Click(object sender, RoutedEventArgs e)
    {
        // A new chain is born from the same dialog that edits the others.
        var dlg = new ChainEditDialog("", false, null, "New chain", false) { Owner = this };
        dlg.Closed += (_, _) =>
        {
            PopupClosed();
            if (!dlg.Accepted || dlg.NewName.Length == 0) return;
            var ch = _store.CreateChain(dlg.NewName, ChainKind.Topic);
            // The id is dropped from ClearedChains so the new chain is not hidden.
            ChainVM.ClearedChains.Remove(ch.Id); // a fresh chain has nothing to clear; show it even if its old label was cleared
            if (dlg.CustomerEmail is { } email)
            {
                // Written out like the other chains do, from the box:
                _store.SetSetting($"customerAsked:{ch.Id}", "1");
                _store.SetSetting($"customer:{ch.Id}", "1");
                _store.SetSetting($"customerEmail:{ch.Id}", email);
                _store.UpsertContact(email, ch.Title, "customer");
            }

            BuildTopicBar();
            // Open it right away as an empty column — that view IS where blocks get added
            // (drag them in).
            OpenSecondChain(ch.Id);
            Status.Text = $"Created empty chain \"{ch.Title}\" on the second stage — drag blocks into it.";
        };
        PopupOpening();
        dlg.Show();
        dlg.Activate();
    }

    private void MaybeAskCustomer(long chainId, string title)
    {
        if (_store.GetSetting($"customerAsked:{chainId}") == "1") return;
        if (!CustomerPrompt.LooksLikeCustomerName(title)) return;
        // The flag is written before the prompt opens. Dismissing it, or closing the app, still
        // means the user is never asked again for this chain.
        _store.SetSetting($"customerAsked:{chainId}", "1");
        var dlg = new CustomerPrompt(title);
        // An owner window must be showing. While this window is hidden, the prompt centres itself
        // on screen and stays on top so it isn't lost.
        if (IsVisible) dlg.Owner = this;
        else { dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen; dlg.Topmost = true; }
        dlg.Closed += (_, _) =>
        {
            PopupClosed();
            if (!dlg.Accepted) return;
            _store.SetSetting($"customer:{chainId}", "1");
            _store.SetSetting($"customerEmail:{chainId}", dlg.Email ?? "");
            if (dlg.Email is { } em) _store.UpsertContact(em, title, "customer");
            Log.Write($"[chain] ✉ chain {chainId} \"{title}\" associated with {dlg.Email}");
            Status.Text = $"✉ “{title}” is associated with {dlg.Email} — emails you send from it go there.";
            BuildTopicBar();
        };
        PopupOpening();
        dlg.Show();
        dlg.Activate();
    }

    private void ShowUpperInstructions(string lead, string accent, bool sticky = false)
    {
        try
        {
            _instrSticky = sticky;
            Status.Text = (lead + accent).Trim();

            if (InstructionsBanner.Visibility != Visibility.Collapsed)
            {
                // Passing null removes any running fade. Otherwise a fade's Completed handler, or
                // its held opacity, could override the state set here.
                InstructionsBanner.BeginAnimation(UIElement.OpacityProperty, null); // a fade-out mid-flight can't win
                InstructionsBanner.Visibility = Visibility.Collapsed;
                // The message goes to the status line; the boast row comes back.
                BoastRow.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex) { Log.Write("Instructions banner: " + ex.Message); }
    }

    private void HideUpperInstructions()
    {
        // Only sticky banners are faded out here; a non-sticky call returns at once.
        if (!_instrSticky) return;
        _instrSticky = false;
        if (InstructionsBanner.Visibility == Visibility.Collapsed) return;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(InstructionsBanner.Opacity, 0, TimeSpan.FromMilliseconds(200));
        fade.Completed += (_, _) =>
        {
            // The flag is checked again when the fade ends. A sticky banner shown meanwhile must
            // not be collapsed by the old fade.
            if (_instrSticky) return; // a new sticky banner arrived during the fade
            InstructionsBanner.Visibility = Visibility.Collapsed;
            BoastRow.Visibility = Visibility.Visible;
        };
        InstructionsBanner.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// The boast shows only when its real room can hold it: centered in the bar, it must
    /// clear the tagline and chip on the left and the right-side buttons (measured live).
    /// Grow the window and the boast returns; narrow it and it steps back.
    /// </summary>
    private void BoastFit_SizeChanged(object sender, SizeChangedEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(FitBoast), DispatcherPriority.Loaded);

    private void FitBoast()
    {
        try
        {
            if (BoastRow.Parent is not FrameworkElement bar || bar.ActualWidth <= 0 || BoastRow.ActualWidth <= 0)
                return;
            double Left(FrameworkElement el) => el.TransformToAncestor(bar).Transform(new Point(0, 0)).X;
            // The left edge to clear: the tagline, and the chip if shown.
            double first = Left(TaglineText) + TaglineText.ActualWidth;
            if (CallSignChip.Visibility == Visibility.Visible) first = Math.Max(first, Left(CallSignChip) + CallSignChip.ActualWidth);
            // The right edge: the leftmost of the visible right-side buttons.
            double right = new FrameworkElement[] { DayBriefBtn, FeatureBtn, TopRightControls }
                .Where(el => el.Visibility == Visibility.Visible && el.ActualWidth > 0)
                .Select(Left)
                .DefaultIfEmpty(bar.ActualWidth)
                .Min();
            double mid = (bar.ActualWidth - BoastRow.ActualWidth) / 2;
            // The boast needs a 16px gap on each side. With a bar of 1000 and a boast of 300, mid
            // is 350, so the left edge must end by 334 and the right edge must start at 666 or
            // later.
            bool fits = mid >= first + 16 && mid + BoastRow.ActualWidth <= right - 16;
            double want = fits ? 1 : 0;
            // The Tag holds the last target opacity, and a missing value counts as 1 (shown). An
            // animation only starts when the target actually flips.
            if (Math.Abs((BoastRow.Tag as double? ?? 1) - want) < 0.01) return;
            BoastRow.Tag = want;
            BoastRow.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(want, TimeSpan.FromMilliseconds(200)));
            Log.Write($"[bar] boast {(fits ? "shows" : "steps back")} — room {first:0}…{right:0}, it needs {mid:0}…{mid + BoastRow.ActualWidth:0}");
        }
        catch (Exception ex) { Log.Write("[bar] boast fit: " + ex.Message); }
    }

    // ---- Featuring / day brief ----
    private void FeatureAsk_Click(object sender, MouseButtonEventArgs e)
    {
        var dlg = new FeatureAsk { Owner = this };
        PopupOpening();
        dlg.Closed += (_, _) => { PopupClosed(); if (dlg.Sent) ShowUpperInstructions("💡 Got it — ", "your request is on the team's desk. Thank you!"); };
        dlg.Show();
    }

    /// <summary>Email mode: the banner names the customer the selected blocks go to.</summary>
    private void ShowEmailDirections(string addr) =>
        ShowUpperInstructions("Select your blocks to Email ", addr);

    private string? ActiveCustomerEmail()
    {
        string email = _store.GetSetting($"customerEmail:{ActiveDropChainId()}");
        return string.IsNullOrWhiteSpace(email) ? null : email;
    }

    /// <summary>Lights one rail row as the drop target; the rest keep their base color.</summary>
    private void HighlightRailRow(Button target)
    {
        foreach (var (b, basebg) in _railBase)
            b.Background = ReferenceEquals(b, target) ? RailDropBrush : basebg;
    }

    /// <summary>
    /// Lights the rail row of the chain a block belongs to: the chain under the hovered tile,
    /// or failing that the block's home chain.
    /// </summary>
    private void HighlightRailForBlock(BlockVM? vm)
    {
        try
        {
            // The home comes from the chain the hovered tile sits in, or failing that
            // the block's own home chain.
            long home = 0;
            if (vm != null)
            {
                // The tile's own visual ancestors are searched first, so a block shown inside
                // another chain lights that chain rather than its home.
                for (DependencyObject? walk = _hoverTile; walk != null; walk = VisualTreeHelper.GetParent(walk))
                    if (walk is FrameworkElement fe && fe.DataContext is ChainVM cv && cv.ChainId > 0)
                    { home = cv.ChainId; break; }
                if (home == 0) home = vm.HomeChainId;
                if (home == 0) try { home = _store.PrimaryChainForBlock(vm.Source.Id); } catch { }
            }

            foreach (var (b, basebg) in _railBase)
            {
                // The home's highlight wears the chain's own accent color — or red while a
                // search is showing.
                if (home > 0 && b.Tag is long id && id == home)
                {
                    // The red tint applies while either rail search ids or a transient search are
                    // present.
                    Brush tint = _searchRailIds.Count > 0 || !string.IsNullOrWhiteSpace(_transientSearch)
                        ? new SolidColorBrush(Color.FromRgb(229, 72, 77))
                        : ChainAccentFor(home);
                    b.Background = tint;
                    // Perceived brightness uses the 0.299/0.587/0.114 weights. The search red
                    // (229,72,77) scores about 68.5 + 42.3 + 8.8 ≈ 120, which is below 150, so it
                    // gets the light ink.
                    double lum = 0.299 * ((SolidColorBrush)tint).Color.R + 0.587 * ((SolidColorBrush)tint).Color.G
                               + 0.114 * ((SolidColorBrush)tint).Color.B;
                    b.Foreground = lum > 150 ? RailInkDark : RailInkLight;
                    b.FontWeight = FontWeights.Bold;
                    continue;
                }
                // Otherwise everything quiets; the current chain stays bold.
                b.Background = basebg;
                b.Foreground = RailInkBase;
                b.FontWeight = b.Tag is long cur && cur == ActiveChainId() ? FontWeights.Bold : FontWeights.Normal;
            }
            // The pointer follows the highlight only while it isn't pinned.
            if (!_pointerSticky && home > 0) PointAtChain(home, false, false);
        }
        catch (Exception ex) { Log.Write("rail haze: " + ex.Message); }
    }

    /// <summary>One glanceable verdict line under the search box.</summary>
    private static string SearchVerdict(int blocks, int chains) =>
        blocks != 0 ? Spaced($"{blocks} BLOCK{(blocks == 1 ? "" : "S")} FOUND" +
                             (chains > 0 ? $" IN {chains} CHAIN{(chains == 1 ? "" : "S")}" : ""))
                    : Spaced("NOTHING IN YOUR CHAINS");
}
