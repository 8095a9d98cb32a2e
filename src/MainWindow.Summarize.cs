using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow
{
    private void ShowSentOnFirst()
    {
        // WHAT: the ✉ Sent audit list on the 1st — every email you sent (covers blocks). WHY:
        // a plain grouped list of back-and-forths, newest first; each email opens its chain.
        var mail = _store.GetChainsOfKind(ChainKind.Mail).ToList();
        var home = new Dictionary<long, Chain>();
        var blocks = new List<Block>();
        foreach (var c in mail)
            foreach (var b in _store.GetBlocks(c.Id))
                if (home.TryAdd(b.Id, c)) blocks.Add(b); // covers blocks can be listed in several chains — once each
        if (blocks.Count == 0)
        {
            ShowUpperInstructions("✉ Nothing sent yet — ", "tick blocks and press EMAIL.", false);
            return;
        }
        // Groups are ordered by each person's newest email, and the emails within a group run
        // newest first. The result is one unbroken run per person.
        var ordered = blocks.GroupBy(b => home[b.Id].Id)
            .OrderByDescending(g => g.Max(b => b.CreatedUtc)).SelectMany(g => g.OrderByDescending(b => b.CreatedUtc)).ToList();
        int people = ordered.Select(b => home[b.Id].Id).Distinct().Count();
        _railDesc = new RailDesc("✉ Emails you sent", 0L, () =>
            $"✉ Emails you sent — {blocks.Count} email{(blocks.Count == 1 ? "" : "s")} to {people} {(people == 1 ? "person" : "people")}, newest first", "✉",
            v =>
            {
                // Each email opens its back-and-forth chain; the chain's own accent guides the arrow & stripes.
                foreach (var e in v.Blocks)
                    if (home.TryGetValue(e.Source.Id, out var cc))
                    {
                        e.HomeChainId = cc.Id;
                        e.HomeChainTitle = ChainDisplayName(cc.Title);
                        e.ChainAccent = ChainAccentFor(cc.Id);
                        e.SingleClickOpens = true;
                        // The send time is converted to local time for display; stored times are
                        // UTC.
                        e.MatchWhy = $"Sent to {ChainDisplayName(cc.Title)} · {e.Source.CreatedUtc.ToLocalTime():ddd MMM d, h:mm tt}";
                    }
                MarkChainRuns(v);
            });
        ShowResult(ordered, "✉ Emails you sent",
            $"✉ Every email you've sent — {blocks.Count} to {people} {(people == 1 ? "person" : "people")}, one coloured line per person.");
        Log.Write($"[favorites] sent → the 1st: {blocks.Count} email(s), {people} people");
    }

    private void FavTab_Loaded(object sender, RoutedEventArgs e)
    {
        // WHAT: shows the favorites tab and grows the page header to bracket it. WHY: the tab
        // used to float over the header's own space without moving it — the tab now pushes the header taller by its overlap.
        if (sender is not FrameworkElement el || el.Parent is not Panel host) return;
        bool show = false; // the old tab is parked; it stays in the file, one flag away from coming back
        el.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return; // a parked tab: no size hook and no header growth
        // Unhooking before hooking keeps a repeated Loaded from attaching the handler twice.
        host.SizeChanged -= OnFavHostSized; host.SizeChanged += OnFavHostSized;
        var headerRow = HeaderRow(host); // the tab rides ON the row + the row grows
        if (headerRow != null) { headerRow.SizeChanged -= OnFavHostSized; headerRow.SizeChanged += OnFavHostSized; }
        // After layout settles: place the tab relative to the legend chip
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Runs at Loaded priority so the chip's ActualHeight is measured. PlaceFavTab returns
            // early while the chip still has zero height.
            if (host.Children.OfType<FrameworkElement>().FirstOrDefault(c => (c.Tag as string) == "LegendChip") is { } chip) PlaceFavTab(host, chip);
        }), DispatcherPriority.Loaded);
    }
    private void OnFavHostSized(object sender, SizeChangedEventArgs e)
    {
        // WHAT: re-site the tab beside the chip and push the header below it. WHY: relayout could land it back in its own space with the clash returning
        if (sender is not Panel host || !host.Children.OfType<FrameworkElement>().Any(c => (c.Tag as string) == "FavTab")) // if this fire came from the row or card, climb to the page host
            host = (sender as FrameworkElement) is { } fe ? FindAncestorWithFavTab(fe) : null;
        if ((host?.Children.OfType<FrameworkElement>().FirstOrDefault(c => (c.Tag as string) == "LegendChip")) is { } chip)
            PlaceFavTab(host, chip);
    }
    private static Panel FindAncestorWithFavTab(DependencyObject d)
    {
        for (var p = VisualTreeHelper.GetParent(d); p != null; p = VisualTreeHelper.GetParent(p))
            if (p is Panel pn && pn.Children.OfType<FrameworkElement>().Any(c => (c.Tag as string) == "FavTab")) return pn;
        return null;
    }
    private static DockPanel HeaderRow(Panel parent) // the row holding the search slot inside the card — its height is the header's height
    {
        if (parent.Children.OfType<Border>().FirstOrDefault(b => (b.Tag as string) == "CardBorder") is not { } card) return null;
        return FindTagged(card, "SearchSlot")?.Parent as DockPanel;
    }
    /// <summary>
    /// Depth-first; the first element carrying the tag wins.
    /// </summary>
    private static FrameworkElement FindTagged(DependencyObject root, string tag) // the markup's own labels, read back out of the visual tree
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe && (fe.Tag as string) == tag) return fe;
            if (FindTagged(child, tag) is { } inner) return inner;
        }
        return null;
    }
    private static void PlaceFavTab(Panel parent, FrameworkElement chip) // the tab inside the header, reading top-down chip → tab → header
    {
        if (parent.Children.OfType<FrameworkElement>().FirstOrDefault(c => (c.Tag as string) == "FavTab") is not { } fav) return;
        if (chip.ActualHeight <= 0 || fav.Visibility != Visibility.Visible) return;
        // The tab tucks 3 px up under the chip's bottom edge. For example, a chip with top margin
        // 10 and height 24 puts the tab at 31. Rounding keeps its edges on whole pixels.
        double top = Math.Round(chip.Margin.Top + chip.ActualHeight - 3);
        // Margins are only rewritten when they move by at least 0.5 px. Each write can raise
        // SizeChanged, which calls back into this method, so the threshold keeps that cycle from
        // running endlessly.
        if (Math.Abs(fav.Margin.Top - top) >= 0.5)
            fav.Margin = new Thickness(fav.Margin.Left, top, fav.Margin.Right, fav.Margin.Bottom);
        // The header yields to the tab — from the row's side, and only as far as this tab actually reaches.
        var headerRow = HeaderRow(parent);
        if (headerRow == null || fav.ActualWidth <= 0) return;
        try
        {
            double restBase = headerRow.Margin.Top;
            // The tab's horizontal lane is its centred span, widened by LaneArrowGap on the left
            // and by HandoffMargin + 6 on the right.
            double favL = (parent.ActualWidth - fav.ActualWidth) / 2 - LaneArrowGap;
            double favR = favL + fav.ActualWidth + HandoffMargin + 6;
            double favB = top + fav.ActualHeight;
            var toParent = headerRow.TransformToVisual(parent);
            // This is the row's Y in the parent with its current top margin removed, so later
            // arithmetic works from the unpushed position.
            double descent = toParent.Transform(new Point(0, 0)).Y - restBase;
            // The tab pushes the header only when it's IN the header's space — measured on the controls' own bounds, zero-size skipped.
            bool overlapsRow = false;
            foreach (var bo in headerRow.Children)
            {
                if (bo is not FrameworkElement b || b.Visibility != Visibility.Visible || b.ActualWidth <= 0 || b.ActualHeight <= 0) continue;
                // The span the control actually fills, not ActualWidth — a stretched control would otherwise project past its content.
                double spanW = Math.Min(b.ActualWidth, Math.Max(0, b.DesiredSize.Width - b.Margin.Left - b.Margin.Right));
                // Empty TextBlocks stand 0-wide and would read as an overlap
                if (spanW <= 0.5) continue;
                var tb = b.TransformToVisual(parent).TransformBounds(new Rect(0, 0, spanW, b.ActualHeight));
                // The bottom is measured against restBase so the row's existing push doesn't
                // count. Without that, a header already moved down would still look clear and drop
                // back into the clash.
                if (tb.Right <= favL || tb.Left >= favR || tb.Bottom - restBase <= top) continue;
                overlapsRow = true;
                break;
            }
            double want = overlapsRow
                ? Math.Max(0, Math.Ceiling(favB + 6 - descent))
                : 0; // back down to rest the moment the tab is done
            // Because this compares against the current margin, an unchanged push writes nothing
            // and no further SizeChanged is raised.
            if (Math.Abs(want - restBase) >= 0.5)
                headerRow.Margin = new Thickness(headerRow.Margin.Left, want, headerRow.Margin.Right, headerRow.Margin.Bottom);
        }
        catch { /* keep the current offset rather than bounce the layout */ }
    }
    private void FavTab_Press(object sender, MouseButtonEventArgs e) => e.Handled = true; // MouseDown reaches the window drag handler
    private void FavTab_Click(object sender, MouseButtonEventArgs e)
    {
        // WHAT: the "★ Favorites" door — opens the lists' own menu.
        e.Handled = true;
        if (sender is FrameworkElement tab) ToggleFavorites(tab);
    }
    private void SmartChains_Click(object sender, MouseButtonEventArgs e)
    {
        // WHAT: the Smart Chains door on the bottom header — click toggles the menu; hover is an alternate way to open it
        e.Handled = true;
        // A click right after a hover-opened menu closed it: clear the hover state and reopen.
        if ((DateTime.UtcNow - _favHoverOpenedAt).TotalSeconds < 6 && (DateTime.UtcNow - _favClosedAt).TotalMilliseconds < 300)
        {
            _favHoverOpenedAt = DateTime.MinValue; _favClosedAt = DateTime.MinValue;
            ToggleFavorites(SmartChainsBtn); return;
        }
        ToggleFavorites(SmartChainsBtn);
    }
    private void SmartChains_MouseEnter(object sender, MouseEventArgs e)
    {
        if (_favPopup is { IsOpen: true }) return; // clicked-open menu: the hover is an arrival, not an invitation to slam it away
        _smartHoverTimer?.Stop();
        _smartHoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        _smartHoverTimer.Tick += (_, _) =>
        {
            _smartHoverTimer?.Stop();
            // Only if the pointer actually rested on it — a glide through decides false
            if (!SmartChainsBtn.IsMouseOver || _favPopup is { IsOpen: true }) return;
            ToggleFavorites(SmartChainsBtn);
            if (_favPopup is not { IsOpen: true } p) return;
            // This stamp also arms WatchSmartLeave. Once it goes back to MinValue, the watcher
            // stops on its next tick.
            _favHoverOpenedAt = DateTime.UtcNow; // what lets a second click mean "close it"
            Log.Write("[favorites] opened by hover");
            // Tooltips would cover the menu while it's open, so silence them until it closes.
            ToolTipService.SetIsEnabled(SmartChainsBtn, false);
            p.Closed += (_, _) => ToolTipService.SetIsEnabled(SmartChainsBtn, true);
            WatchSmartLeave(p);
        };
        _smartHoverTimer.Start();
    }
    private void SmartChains_MouseLeave(object sender, MouseEventArgs e) => _smartHoverTimer?.Stop();
    private void WatchSmartLeave(Popup popup) // with HOVER open the fold is ours to run — StaysOpen can only close on clicks
    {
        _smartLeaveTimer?.Stop();
        _smartAwaySince = DateTime.MinValue;
        _smartLeaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _smartLeaveTimer.Tick += (_, _) =>
        {
            // Guard the identity, not just IsOpen: a newer popup must not be folded by an older watcher
            if (popup is not { IsOpen: true } || !ReferenceEquals(_favPopup, popup) || _favHoverOpenedAt == DateTime.MinValue)
            { _smartLeaveTimer?.Stop(); return; }
            var (cx, cy) = Interop.CursorPos(); // screen px — the hit test's own coordinate space
            // The button counts as near within 6 px; the menu counts within NudgeWindowMin. Both
            // are checked in screen pixels, like the cursor.
            if (IsNear(SmartChainsBtn, cx, cy, 6) || IsNear(popup.Child as FrameworkElement, cx, cy, NudgeWindowMin))
            {
                // Using the menu isn't leaving it: any moment the pointer is present clears the clock.
                _smartAwaySince = DateTime.MinValue; return;
            }
            // The first away tick only starts the clock. With 100 ms ticks and a 500 ms grace, the
            // fold lands about 500 to 600 ms after the pointer leaves.
            if (_smartAwaySince == DateTime.MinValue) { _smartAwaySince = DateTime.UtcNow; return; }
            if ((DateTime.UtcNow - _smartAwaySince).TotalMilliseconds < 500) return;
            _smartLeaveTimer?.Stop(); _favHoverOpenedAt = DateTime.MinValue; popup.IsOpen = false;
            Log.Write("[favorites] hover menu folded (pointer left)");
        };
        _smartLeaveTimer.Start();
    }
    private void ShineSmartChains()
    {
        // WHAT: fires the Smart Chains sheen — a pale wash slides across the chip, once.
        try
        {
            if (!SmartChainsBtn.IsVisible) return; // an invisible element's shine is pointless motion
            if (SmartChainsSheen.Background is not LinearGradientBrush src) return; // built in markup
            // Brushes from markup can be frozen, and a frozen brush can't take a live transform. A
            // clone is swapped in before animating.
            if (src.IsFrozen) SmartChainsSheen.Background = src = src.Clone();
            // A frozen transform can't be animated — replace it with a live one parked left.
            if (src.RelativeTransform is not TranslateTransform tt || tt.IsFrozen)
                src.RelativeTransform = tt = new TranslateTransform(-1.2, 0);
            tt.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-1.2, 1.2, TimeSpan.FromMilliseconds(900)) // across; one pass — nothing loops on a toolbar
                {
                    BeginTime = TimeSpan.FromMilliseconds(350), // the popup's own opening lands first
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                });
        }
        catch (Exception ex) { Log.Write("[smart chains] shine: " + ex.Message); }
    }
    private void ToggleFavorites(FrameworkElement tab)
    {
        // Click again to close; a click outside it closes it anyway (a Popup's calling card)
        if (_favPopup is { IsOpen: true }) { _favPopup.IsOpen = false; return; }
        // StaysOpen=false re-opens a popup the same press just closed — don't
        if ((DateTime.UtcNow - _favClosedAt).TotalMilliseconds < 300) return;
        // Smart placement applies only to the Smart Chains button, and only when its slot is not
        // hosted in the border tagged "SmartSlot"; every other case centres the card under the
        // tab.
        bool smart = ReferenceEquals(tab, SmartChainsBtn) && !(SmartChainsSlot.Parent is Border { Tag: "SmartSlot" });
        Popup popup = null;
        // The close callback captures the variable, not its value, so it reaches the popup
        // assigned on the next line even though the card is built first.
        var card = FavoritesCard(() => { if (popup != null) popup.IsOpen = false; });
        _favPopup = popup = new Popup
        {
            Child = card, PlacementTarget = tab, Placement = PlacementMode.Bottom,
            StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
            HorizontalOffset = smart
                ? tab.ActualWidth - 360 - HandoffMargin // the shelf ends at the chip's right edge
                : (tab.ActualWidth - 388) / 2, // centered under the tab
            VerticalOffset = smart ? 4 : 2
        };
        popup.Closed += (_, _) => _favClosedAt = DateTime.UtcNow;
        // A small upward settle as the card opens.
        card.RenderTransform = new TranslateTransform(0, -6);
        popup.Opened += (_, _) => card.RenderTransform.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(-6, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        // Escape reaches this handler only while focus is inside the popup.
        popup.KeyDown += (_, ev) => { if (ev.Key == Key.Escape) popup.IsOpen = false; }; // Escape closes it
        popup.IsOpen = true;
        if (smart) ShineSmartChains();
        Log.Write("[favorites] menu opened");
    }
    private Border FavoritesCard(Action close) // the popup body — the lists, each with a live readout of what it holds
    {
        var list = new StackPanel();
        list.Children.Add(new TextBlock { Text = "✦  SMART CHAINS — BUILT FOR YOU", FontSize = 10.5, FontWeight = FontWeights.Black, Foreground = Ui.Brush("#7D8BA6"),
            Margin = new Thickness(12, 4, 0, 6) });
        var (sentLine, laterLine, listsLine) = FavoriteLines(); // what each list holds — as this build computes it
        list.AddLine("yesterdayswork", FavRow("\uE81C", "#0E9F6E", "#2F6FE4", "Yesterday's Work", "the files, sites and programs you really spent time in", WorkLine(), () => ShowYesterdaysWork(false)));
        list.AddLine("sent", FavRow("\uE715", "#2D6CDF", "#5B3FE0", "Sent", "every email you sent, newest first", sentLine, ShowSentOnFirst));
        list.AddLine("reminders", FavRow("\uE823", "#FFB43C", "#F2683A", "Reminders", "what's coming, soonest first", laterLine, () => ShowReminders_Click(this, new RoutedEventArgs())));
        list.AddLine("musiclists", FavRow("\uE8D6", "#43B02A", "#0E9F6E", "Music Chains", "all your music chains, on the 1st", listsLine, () => ShowAllMusicLists()));
        list.AddLine("howto", FavRow("\uE714", "#7C3AED", "#DB2777", "How-to videos",
            "short clips of ZalveMex at work", HowToLine(), () => OpenHowToVideos()));
        // Cream card, blue-grey hairline edge, soft navy shadow
        var border = new Border
        {
            Width = FavWidth, Background = Brushes.White, CornerRadius = new CornerRadius(HandoffMargin),
            BorderBrush = Ui.Brush("#93ACDB"), BorderThickness = new Thickness(1.2), Padding = new Thickness(6, 8, 6, 8),
            Margin = new Thickness(HandoffMargin, 2, HandoffMargin, 18),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(0x1E, 0x2A, 0x48), BlurRadius = 22, ShadowDepth = 5, Opacity = 0.28 }, // the chip's own navy shadow, softened
            Child = list
        };
        return border;
    }
    private string FavShot() // renders the favorites card to a PNG in the data folder
    {
        var card = FavoritesCard(() => { }); // close requested mid-capture → no-op
        // Transparent host so the card's rounded corners keep the backdrop behind them
        var host = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ShowInTaskbar = false, ShowActivated = false, SizeToContent = SizeToContent.WidthAndHeight, Left = -20000, Top = -20000, Content = card };
        host.Show();
        try
        {
            card.UpdateLayout(); // the shadow's margin needs the measured card
            // +28/+20: room for the card's margin and shadow
            int pw = (int)Math.Ceiling(card.ActualWidth + 28), ph = (int)Math.Ceiling(card.ActualHeight + 20);
            var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
            var dvl = new DrawingVisual(); using (var dc = dvl.RenderOpen()) dc.DrawRectangle(Ui.Brush("#DCE6F7"), null, new Rect(0, 0, pw, ph)); // backdrop layer under the card
            // The backdrop renders first so the card, drawn over it, shows the backdrop through
            // its rounded corners.
            rtb.Render(dvl); rtb.Render(card);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(rtb));
            string path = Path.Combine(_store.DataDir, "favshot.png");
            using (var s = File.Create(path)) encoder.Save(s);
            return $"{path} ({pw}×{ph})";
        }
        finally { host.Close(); }
    }
    private (string sent, string reminders, string lists) FavoriteLines() // what each favorites list holds: Sent = every email you sent; Reminders = pending; Music Chains = its chains
    {
        string sent = "", later = "", lists = "";
        // Each readout has its own try, so one failing store call leaves the other lines filled.
        try { int n = _store.GetChainsOfKind(ChainKind.Mail).Sum(c => _store.GetBlocks(c.Id).Count); sent = n > 0 ? $"{n} email{(n == 1 ? "" : "s")}" : "none yet"; } catch { }
        // The count is distinct blocks, so a block with several pending reminders counts once.
        // Because the list is sorted by due time, pend[0] is the soonest one.
        try { var pend = _store.GetPendingReminders().OrderBy(r => r.DueUtc).ToList(); int howMany = pend.Select(r => r.BlockId).Distinct().Count(); later = howMany > 0 ? $"{howMany} · next {pend[0].DueUtc.ToLocalTime():ddd h:mm tt}" : "none set"; } catch { }
        try { int n = MusicLists(0).Count; lists = $"{n} chain{(n == 1 ? "" : "s")}"; } catch { }
        return (sent, later, lists);
    }

    /// <summary>Whether the screen pixel (x, y) is on the element or within <paramref name="px"/> of it.</summary>
    private static bool IsNear(FrameworkElement? el, int x, int y, int px)
    {
        if (el is null || !el.IsVisible || PresentationSource.FromVisual(el) is null) return false;
        var tl = el.PointToScreen(new Point(0, 0));
        var br = el.PointToScreen(new Point(el.ActualWidth, el.ActualHeight));
        return x >= Math.Min(tl.X, br.X) - px && x <= Math.Max(tl.X, br.X) + px
            && y >= Math.Min(tl.Y, br.Y) - px && y <= Math.Max(tl.Y, br.Y) + px;
    }
}
