/*
 * Runs a guided live tour of the main window and renders sample tour captions to an image. Lookup
 * helpers find elements on screen: the search capsule, the first rail's title chip, and tiles that
 * lie fully inside the rail. Picker helpers choose a search word, a chain and tiles that can be
 * opened. Each tour step passes these to a TourCtx in a fixed order (Show, Type, Until, Wait,
 * Click), so a later call relies on an earlier one having landed. Anything a step leaves open is
 * registered with t.OnUndo. ShowTourBar and HideTourBar share the _tourBar field, which holds the
 * single "LIVE TOUR" pill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Recall;

/// <summary>
/// ZalveMex's live tour: drives the real app through its own flows. It restores whatever it changes.
/// </summary>
public partial class MainWindow
{
    /// <summary>Render the tour's caption bubbles to a 2×2 sheet PNG in the data folder.</summary>
    private string BubbleShot()
    {
        // The overlay is owned by this window, and the finally block closes it even if rendering
        // or writing the PNG throws.
        var ov = new TourOverlay { Owner = this };
        ov.Show();
        try
        {
            // Park the overlay off-screen at the capture size before the first render.
            Interop.SetWindowBoundsPx(ov.Hwnd, new System.Drawing.Rectangle(-20000, -20000, 1100, 560));
            // Lays the overlay out at its new bounds so the first caption measures against the
            // 1100×560 capture size.
            ov.UpdateLayout();
            var scenes = new List<RenderTargetBitmap>();
            Rect none = new(120, 70, 300, 46);
            // Four scenes, one per tuple of act, title, body and step number; the closing Done
            // scene uses step 0.
            foreach (var (act, title, body, step) in new[] {
                (TourAct.Click, "⛓ Load a chain", "Every chain you've made is behind this button on the 1st rail's header.", 1),
                (TourAct.Type, "Just type: “beach”", "No Enter needed — ZalveMex searches as you type.", 2),
                (TourAct.Look, "Everything with “beach”", "It all lands on the 1st rail at once — photos by what's in them, files, web pages, emails.", 3),
                (TourAct.Done, "That's it — you've got it!", "Now putting everything back just the way it was…", 0) })
            {
                // Each caption is numbered out of 6 steps. The Done scene gets a null target, so
                // no target is drawn.
                ov.Caption(title, body, step, 6, "Search for anything", act == TourAct.Done ? null : none, act);
                var stop = DateTime.Now.AddMilliseconds(900);   // let the caption and scout fade (timer frames) finish first
                // Blocking Thread.Sleep alone would stall the UI thread, so each 30 ms sleep is
                // paired with an empty Background-priority Invoke that lets queued timer frames
                // run first.
                while (DateTime.Now < stop) { Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background); Thread.Sleep(30); }
                // At 96 DPI one device-independent unit is one pixel, so the bitmap matches the
                // overlay's 1100×560 pixel bounds.
                var scene = new RenderTargetBitmap(1100, 560, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    // Each scene starts with a solid backdrop, then the target box unless the act
                    // is Done.
                    dc.DrawRectangle(Ui.Brush("#DCE6F7"), null, new Rect(0, 0, 1100, 560));
                    if (act != TourAct.Done) dc.DrawRoundedRectangle(Ui.Brush("#3B2D6CDF"), new Pen(Ui.Brush("#2D6CDF"), 2d), none, 10, 10);
                }
                scene.Render(dv);
                // Render calls stack, so the overlay stage is drawn on top of the backdrop and box
                // rendered just before it.
                scene.Render(ov.Stage);
                scenes.Add(scene);
            }
            // The sheet is twice as wide and twice as tall as a scene. Scene si goes to column si
            // % 2 and row si / 2, so scene 3 lands at (1100, 560); with four scenes the 2×2 grid
            // is exactly filled.
            var canvas = new RenderTargetBitmap(2200, 1120, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            var cv = new DrawingVisual();
            using (var dc = cv.RenderOpen())
                for (var si = 0; si < scenes.Count; si++)
                    dc.DrawImage(scenes[si], new Rect(si % 2 * 1100d, si / 2 * 560d, 1100, 560));
            // Renders the whole sheet in one pass once every scene has been drawn into the visual.
            canvas.Render(cv);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(canvas));
            // Uses a fixed file name, so each run overwrites the previous sheet; the caller gets
            // the full path.
            var path = Path.Combine(_store.DataDir, "bubbleshot.png");
            using (var f = File.Create(path)) enc.Save(f);
            return path;
        }
        finally { ov.Close(); }
    }

    /// <summary>
    /// Builds the tour pill: a pulsing dot, "LIVE TOUR" plus the tour title, and a stop button.
    /// HideTourBar runs first, so at most one pill is kept in _tourBar.
    /// </summary>
    void ShowTourBar(TourDef d)
    {
        HideTourBar();
        var dot = new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Fill = Ui.Brush("#FF4D4D"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // The dot's opacity swings between 1 and 0.3 every 700 ms forever. The pill's Tag holds
        // the dot so HideTourBar can end this animation.
        dot.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0.3, TimeSpan.FromMilliseconds(700)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Inlines.Add(new Run("LIVE TOUR  ·  ") { FontSize = 11, FontWeight = FontWeights.Black, Foreground = Ui.Brush("#F7C548") });
        text.Inlines.Add(new Run(d.Title) { FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White });
        var stop = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(13), Padding = new Thickness(12, 5, 12, 6), Margin = new Thickness(14, 0, 0, 0),
            Background = System.Windows.Media.Brushes.White, Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = "■  STOP TOUR", FontSize = 10.5, FontWeight = FontWeights.Black, Foreground = Ui.Brush("#1B2235"), VerticalAlignment = VerticalAlignment.Center },
            ToolTip = "Stop the tour — everything goes back the way it was (Esc)"
        };
        stop.MouseEnter += (_, _) => stop.Background = Ui.Brush("#FFE3C8");
        stop.MouseLeave += (_, _) => stop.Background = System.Windows.Media.Brushes.White;
        // Marking the click handled keeps it from reaching elements under the pill before StopTour
        // runs.
        stop.MouseLeftButtonUp += (_, e) => { e.Handled = true; StopTour("■ STOP"); };
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(dot);
        row.Children.Add(text);
        row.Children.Add(stop);
        var pill = new System.Windows.Controls.Border
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(16, 5, 5, 5),
            Background = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromArgb(242, 27, 35, 58), System.Windows.Media.Color.FromArgb(242, 37, 24, 68), 0),
            BorderBrush = Ui.Brush("#88F7C548"), BorderThickness = new Thickness(1.3),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 18, ShadowDepth = 3, Opacity = 0.45 },
            Child = row, Opacity = 0, Tag = dot
        };
        // Z-index 4999 keeps the pill above RootGrid children that have a lower z-index.
        Panel.SetZIndex(pill, 4999);
        RootGrid.Children.Add(pill);
        _tourBar = pill;
        // The pill is created at Opacity 0 and fades in over 220 ms.
        pill.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
    }

    /// <summary>
    /// Fades the current pill out and removes it from RootGrid once the fade completes; does
    /// nothing when no pill is showing.
    /// </summary>
    void HideTourBar()
    {
        if (_tourBar is not { } bar) return;
        // The field is cleared at once, so a second call or a new ShowTourBar during the 180 ms
        // fade never targets the pill that is leaving.
        _tourBar = null;
        // The fade starts from the pill's current opacity, so a pill still fading in fades out
        // without a jump.
        var fade = new System.Windows.Media.Animation.DoubleAnimation(bar.Opacity, 0, TimeSpan.FromMilliseconds(180));
        // Passing null ends the dot's endless animation before the pill is removed from RootGrid.
        fade.Completed += (_, _) => { (bar.Tag as System.Windows.Shapes.Ellipse)?.BeginAnimation(UIElement.OpacityProperty, null); RootGrid.Children.Remove(bar); };
        bar.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>Depth-first find of the first visible element of this type that passes the predicate.</summary>
    static T? TourFind<T>(DependencyObject? root, Func<T, bool>? ok = null) where T : FrameworkElement
    {
        // A null root yields null. Otherwise the walk is pre-order: a match is returned before its
        // own descendants are searched.
        if (root == null) return null;
        var n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            // In WPF IsVisible is false under any hidden ancestor, so hidden subtrees are still
            // walked but never produce a match.
            if (child is T t && t.IsVisible && (ok == null || ok(t))) return t;
            var deeper = TourFind(child, ok);
            if (deeper != null) return deeper;
        }
        return null;
    }

    /// <summary>The 1st rail's search capsule — the first Border around the RecallBox that is at least 60px wider than it and under 70px tall.</summary>
    FrameworkElement SearchCapsule()
    {
        // Falls back to RecallBox itself when no ancestor qualifies.
        FrameworkElement box = RecallBox;
        for (DependencyObject? n = RecallBox; n != null; n = System.Windows.Media.VisualTreeHelper.GetParent(n))
        {
            // For example, with a 300px-wide RecallBox, a Border at least 360px wide and under
            // 70px tall is taken.
            if (n is System.Windows.Controls.Border b && b.ActualWidth >= RecallBox.ActualWidth + 60 && b.ActualHeight < 70) { box = b; break; }  // capsule = a strip-height pill around the box
            // The Border test runs before this check, so ActiveBox is itself tested, but nothing
            // above it is.
            if (ReferenceEquals(n, ActiveBox)) break;
        }
        return box;
    }

    /// <summary>The 1st rail title chip.</summary>
    FrameworkElement? FirstTitleChip() => TourFind<FrameworkElement>(ActiveHost, f => f.Tag as string == "LegendChip");

    /// <summary>Tiles on the 1st rail. ok = predicate (e.g. image files — the card Preview pops on).</summary>
    List<FrameworkElement> RailTiles(System.Windows.Controls.ContentControl? host, Func<BlockVM, bool>? ok = null, int max = 8)
    {
        // Returns an empty list when the host is hidden or its content is not a ChainVM.
        if (host?.Content is not ChainVM v || !host.IsVisible) return new();
        // Only the first 60 filtered blocks that pass ok are looked for among the realized
        // elements.
        var wanted = v.FilteredBlocks.Where(b => ok == null || ok(b)).Take(60).ToList();
        var seen = new HashSet<BlockVM>();   // each block counts once, even if it's realized twice
        var found = new List<FrameworkElement>();
        void Walk(DependencyObject n)
        {
            var c = System.Windows.Media.VisualTreeHelper.GetChildrenCount(n);
            for (var i = 0; i < c; i++)
            {
                var ch = System.Windows.Media.VisualTreeHelper.GetChild(n, i);
                object? tag = (ch as FrameworkElement)?.Tag;
                // A tile is any element whose Tag is a wanted BlockVM. The walk still goes into
                // the tile's children, and seen drops any nested element tagged with the same
                // block.
                if (tag is BlockVM tb && wanted.Contains(tb) && seen.Add(tb)) found.Add((FrameworkElement)ch);
                Walk(ch);
            }
        }
        Walk(host);
        try
        {
            // The host's on-screen rectangle, from its top-left to its bottom-right corner.
            var box = new Rect(host.PointToScreen(new Point(0, 0)), host.PointToScreen(new Point(host.ActualWidth, host.ActualHeight)));
            // Keeps tiles wider than 30px whose corners, inset 2px, both lie inside the host, so
            // scrolled or clipped tiles are dropped. The rest are sorted left to right and cut to
            // max. PointToScreen throws when a visual has no presentation source, and the catch
            // then returns an empty list.
            return found.Where(t => t.IsVisible && t.ActualWidth > 30).Select(t => new { t, a = t.PointToScreen(new Point(2, 2)), b = t.PointToScreen(new Point(t.ActualWidth - 2, t.ActualHeight - 2)) })
                .Where(x => box.Contains(x.a) && box.Contains(x.b)).OrderBy(x => x.a.X).Select(x => x.t).Take(max).ToList();
        }
        catch { return new(); }
    }

    /// <summary>The chain or search the 1st rail is showing.</summary>
    ChainVM? FirstVm => ActiveHost.Content as ChainVM;

    /// <summary>Tile picker for the tour: an OPEN-SAFE tile (never a chain tile — we don't want to pop a chain window).</summary>
    bool TourSafeTile(BlockVM b) => b.Source.Id > 0 && !b.IsYouTubeHit && !b.IsChainHit && b.Source.Proc != PlaylistProc && !IsPlayableSong(b.Source) && !b.IsAudio;

    /// <summary>A search word that's sure to fill the rail with tiles: a common word with 6 to LibMaxRows hits first, else
    /// the first long word of the fullest routable topic chain's name, else photo.</summary>
    string TourWord()
    {
        // Candidate words are tried in order; the first with between 6 and LibMaxRows hits is
        // used.
        foreach (var w in new[] { "beach", "fish", "car", "house", "receipt", "photo", "invoice", "email", "garden", "dog" })
        {
            // A failed count only skips that word.
            try { var n = _store.CountBlocksMatching(w); if (n >= 6 && n <= LibMaxRows) return w; } catch { }
        }
        try
        {
            // Pick from real topic chains only, the fullest first.
            var counts = _store.CountBlocksPerChain();
            // Among routable topic chains, takes the one with the most blocks; a chain missing
            // from counts counts as 0.
            var c = _store.GetTopicChains().Where(x => RoutableChain(x.Title)).OrderByDescending(x => counts.GetValueOrDefault(x.Id)).FirstOrDefault();
            // Takes the first word of the display name that has 4 or more characters, all letters.
            var title = c == null ? null : ChainDisplayName(c.Title).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x => x.Length >= 4 && x.All(char.IsLetter));
            if (title != null) return title.ToLowerInvariant();
        }
        catch { }
        // Reached when no candidate word fits and no chain name yields a usable word.
        return "photo";
    }
    /// <summary>Get enough open-safe tiles on the 1st rail, filling it with a search first if it's short of them.</summary>
    async Task<List<FrameworkElement>> TourTilesOnFirst(TourCtx t, int need)
    {
        // If the rail already shows enough open-safe tiles, no search is typed.
        var tiles = RailTiles(ActiveHost, TourSafeTile, 8);
        if (tiles.Count >= need) return tiles;
        // Fill it the way a person would: ONE search.
        var word = TourWord();
        // Adds one to the tour's planned-step count for the search step inserted here.
        t.Planned++;
        await t.Type(RecallBox, word, "First, something to work with", "A quick search for “" + word + "” fills the 1st rail.");
        // The result of this wait is not checked. The tiles are re-read either way and may still
        // number fewer than need.
        await t.Until(() => FirstVm is { IsSearch: true } v && v.Blocks.Count(TourSafeTile) >= need, 4500);   // ← the search landed
        await t.Wait(900);
        // After the pause, the tiles are read again so the new results are realized and laid out.
        return RailTiles(ActiveHost, TourSafeTile, 8);
    }

    /// <summary>
    /// Changes a block's selection while _musicTickMuted is raised; finally lowers the flag even if
    /// setting IsSelected throws.
    /// </summary>
    void TourTick(BlockVM b, bool on) { _musicTickMuted = true; try { b.IsSelected = on; } finally { _musicTickMuted = false; } }

    async Task TourSearch(TourCtx t)
    {
        // The word is chosen before the capsule is shown, so the same word is typed and captioned.
        var word = TourWord();   // Looking at your own library: something in it, not "love".
        await t.Show(SearchCapsule(), "Search for anything", "This is the search field, on the 1st rail. Type anything you remember — a word, a name, a place, something you saw.", 0.35);
        await t.Type(RecallBox, word, "Just type: “" + word + "”", "No Enter needed — ZalveMex searches as you type.");
        await t.Until(() => FirstVm is { IsSearch: true, Blocks.Count: > 0 }, 4500);   // ← the search landed
        await t.Wait(1000);
        await t.Show(ActiveHost, "Everything with “" + word + "”", "It all lands on the 1st rail at once — photos by what's in them, files, web pages, emails. Best matches first.", 0.4, 0.6);
        // Takes the leftmost tile that fits fully on screen and can be opened, if there is one.
        var tile = RailTiles(ActiveHost, TourSafeTile, 8).FirstOrDefault();
        if (tile?.Tag is BlockVM tb)
        {
            await t.Show(tile, "Rest on a tile to see it big", "A big preview pops up — nothing opens until you click it.", 0.5, 0.45, 1600);
            // Loads the hover fields with this tile, then lets ShowHover past its gate only for
            // this one call.
            _hoverVm = tb; _hoverTile = tile; _tourHoverAllowed = true; try { ShowHover(); } finally { _tourHoverAllowed = false; }   // the linger gate is bypassed only HERE
            // Registered so the preview is hidden if the tour stops during the wait below.
            t.OnUndo("preview", () => HideHover());
            await t.Wait(3600);
            HideHover();
            await t.Wait(400);
        }
        await t.Show(FirstTitleChip(), "The title says what's showing", "Right now, your search. Whatever the 1st rail holds — a chain, a search, a favourite — its title says so.");
        // The click step invokes the clear handler directly with a fresh RoutedEventArgs.
        await t.Click(ClearBtn, "✕ CLEAR — back to a clear rail", "One click clears the search. Nothing is deleted; your chains keep every block.",
            () => ClearFilter_Click(this, new System.Windows.RoutedEventArgs()), 0.5, 0.5, 900);
    }

    Chain? TourChain()
    {
        // Chain id 0 when the rail holds no ChainVM.
        var current = FirstVm?.ChainId ?? 0;
        HashSet<long> audio;
        // If the audio lookup fails, the set is empty and no chain is excluded as a music chain.
        try { audio = _store.ChainsWithAudio(); } catch { audio = new(); }
        var counts = _store.CountBlocksPerChain();
        // A tour chain is one with a few blocks that isn't the one showing or a music chain.
        bool Good(Chain c) => c.Id != current && counts.GetValueOrDefault(c.Id) >= 3 && !audio.Contains(c.Id) && RoutableChain(c.Title);
        // Chains in the navigation history come first, in _history's order.
        foreach (var h in _history.OfType<ChainHist>()) { var c = _store.GetChain(h.Id); if (c != null && Good(c)) return c; }
        // Otherwise takes the qualifying topic chain with the most blocks, or null when none
        // qualifies.
        return _store.GetTopicChains().Where(Good).OrderByDescending(c => counts.GetValueOrDefault(c.Id)).FirstOrDefault();
    }

    
    async Task TourOpenChain(TourCtx t)
    {
        var chain = TourChain();
        // With no suitable chain, only a caption is shown and the step ends.
        if (chain == null) { await t.Say("No chains to open yet", "Make one with + New Chain — then every chain you make lives behind ⛓ Load a chain."); return; }
        var name = ChainDisplayName(chain.Title);
        t.Keep($"favnudge:opens:{chain.Id}");
        var btn = PrimaryLoadDoor();
        // The caption text depends on whether PrimaryLoadDoor returned the header button.
        await t.Click(btn, "⛓ Load a chain", btn == PrimaryLoadChainBtn
            ? "Every chain you've made is behind this button on the 1st rail's header."
            : "Every chain you've made is behind this button — on an empty rail it sits right in the middle.", LoadDoorAct, 0.5, 0.5, 700);
        await t.Show(ChainPickBox, "All your chains, in one place", "Favourites first, then the ones you used lately, then everything A→Z. Type to narrow it down.", 0.2);
        // Narrow on a word from the chain's own name.
        var kw = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(w => w.Length >= 3 && w.Any(char.IsLetter)) ?? name;
        // Cut to 14 characters.
        if (kw.Length > 14) kw = kw[..14];
        await t.Type(ChainPickBox, kw, $"Typing “{kw}”", "The tickets narrow as you type.");
        FrameworkElement? card = null; PickRow? row = null;
        // The predicate fills card and row through the closure; it gives up after 3000 ms.
        await t.Until(() => FindPickCard(chain.Id, out card) && (row = card?.Tag as PickRow) != null, 3000);   // ← the filtered card is realized
        // If the filtered card appeared, it is clicked. Otherwise the gallery closes and the chain
        // is shown directly, so either path ends with the chain on the first rail.
        if (card is { Tag: PickRow r })
        {
            card.BringIntoView();
            await t.Wait(350);
            await t.Click(card, $"Pick “{name}”", "It opens on the 1st rail — the rail whose button you pressed.", () => OpenPickerChain(r, open: false), 0.5, 0.5, 1700);
        }
        else { CloseGallery(true); ShowTopicChain(chain.Id, chain.Title); await t.Wait(1400); }
        await t.Show(FirstTitleChip(), "There it is: " + name, "Its blocks in your order, its name on the title.");
        await t.Show(NavBackBtn, "◀ takes you back", "Like a browser: every view you open is a step you can go back to.");
    }

    async Task TourFavorites(TourCtx t)
    {
        var tab = FavTabEl();
        // Without the Smart Chains tab, the step only describes where it sits.
        if (tab == null) { await t.Say("✦ Smart Chains", "It sits on the 1st rail's top border, just right of its title — open ZalveMex to see it."); return; }
        await t.Click(tab, "✦ SMART CHAINS", "On the 1st rail's border, beside its title: chains ZalveMex builds for you and keeps up to date.",
            () => ToggleFavMenu(true), 0.5, 0.5, 500);
        t.O.Raise();
        // Registered so the menu is closed if the tour stops while it is open.
        t.OnUndo("smart chains menu", CloseFavMenu);
        // The reminders row is looked up only when the sent row exists.
        var rWork = FavMenuRow("yesterdayswork"); var rSent = FavMenuRow("sent"); var rRem = rSent == null ? null : FavMenuRow("reminders");
        if (rSent == null || rRem == null) { await t.Say("✦ Smart Chains", "Sent · Reminders · Music Chains · How-to videos — one click each."); return; }
        if (rWork != null) await t.Show(rWork, "Yesterday's work", "The files, sites and programs you really spent time in yesterday — judged by activity, not screenshots.", ScoutFloor);
        await t.Show(rSent, "Sent", "Every email you've sent from ZalveMex, newest first.", ScoutFloor);
        await t.Show(rRem, "Reminders", "What's coming up, soonest first.", ScoutFloor);
        // Yesterday's work is chosen only when its row exists and RecentWork returns items.
        bool haveWork = rWork != null && RecentWork().Item2.Count > 0;
        var haveMail = !haveWork && _store.GetChainsOfKind(ChainKind.Mail).Any(c => c.Title.ToLowerInvariant() is "sent" or "reminders");
        // Otherwise Sent is chosen if a mail chain titled "sent" or "reminders" exists, and
        // Reminders if not. The row, caption name and action below all follow the same choice.
        var pick = !haveWork ? (haveMail ? rSent : rRem) : rWork;
        var name = !haveWork ? (haveMail ? "Sent" : "Reminders") : "Yesterday's work";
        Action act = !haveWork ? (haveMail ? ShowSentOnFirst : ShowReminderChain) : () => ApplySmart("yesterdayswork");
        await t.Click(pick, $"Open “{name}”", "One click and it's on the 1st rail.", act, ScoutFloor, 0.5, 1300);
        await t.Show(FirstTitleChip(), "The title says exactly what loaded", "So you always know what you're looking at — and ◀ takes you back.");
    }
}
