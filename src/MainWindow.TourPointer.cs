using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MediaBrushes = System.Windows.Media.Brushes;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DCanvas = System.Windows.Controls.Canvas;

namespace Recall;

/// <summary>Picking things to learn straight off the screen. While picking, a Ctrl+click on something
/// a tour can name offers the lines a tour can run — Point at, Click, Tick, Drag, Type — and the chosen
/// one is added to the lesson draft.</summary>
public partial class MainWindow
{
    /// <summary>A press while picking: a plain click closes the fan and goes through; a Ctrl+click names
    /// what is under the pointer and opens the fan.</summary>
    void PickDown(object sender, MouseButtonEventArgs e)
    {
        if (!_picking) return;
        // Reset on every press so the popup's button-up handler only swallows the release of a
        // press picking took.
        _pickPressTaken = false;
        var src = e.OriginalSource as DependencyObject;
        // Presses on the pick bar or the open fan are left to their own handlers, not treated as
        // picks.
        if ((_pickBar is not null && IsWithin(src, _pickBar)) || (_pickFan is not null && IsWithin(src, _pickFan))) return;
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            ClosePickFan();     // a plain click goes through; any open fan closes
            _pickHot = null; LightPick(null, null);
            // Deferred to Loaded priority so the map is rebuilt after the click's own effects have
            // laid out.
            Dispatcher.BeginInvoke(new Action(() => { RebuildPickMap(); HookFavPopupForPicking(); }), DispatcherPriority.Loaded);  // the click may have opened the fav popup
            return;
        }
        // Handled so the Ctrl+click never reaches the control underneath.
        _pickPressTaken = true; e.Handled = true;
        // With a fan open, a Ctrl+click anywhere else only closes it and picks nothing.
        if (_pickFan is not null) { ClosePickFan(); return; }     // second click away = no thanks
        var hit = PickCandidate(src);
        if (hit is null)
        {
            if (_pickBarLast is not null) { _pickBarLast.Text = "Nothing a tour can name there — try a tile, a button or a chip."; _pickBarLast.Foreground = Ui.Brush("#FFB4B4"); }
            return;
        }
        ShowPickFan(hit, e.GetPosition(RootGrid));
    }

    void ShowPickFan(PickHit hit, Point at)
    {
        ClosePickFan();
        var t = hit.Target;
        var choices = new List<(string Line, string Title, string Glyph, string Hex, string Bg, bool Then)>();
        switch (hit.Kind)
        {
            case "chain":
                choices.Add(("open chain " + hit.Phrase, "Open this chain", "📂", "#E1662B", "#FDEBDD", true));
                break;
            case "block":
                choices.Add(("point at " + hit.Phrase, "Point at", "👀", "#2D6CDF", "#E2ECFC", false));
                if (!hit.Song)
                {
                    choices.Add(("click " + hit.Phrase, "Click (shows it big)", "👆", "#E1662B", "#FDEBDD", false));
                    if (hit.El.Tag is BlockVM) choices.Add(("tick " + hit.Phrase, "Tick", "☑", "#7A3FD8", "#EFE6FD", false));
                    if (hit.El.Tag is BlockVM b && !b.OnSecondStage && SecondChainOpen)
                        choices.Add(("drag " + hit.Phrase + " to the 2nd rail", "Drag to the 2nd rail", "✋", "#0E9C9A", "#DDF5F4", false));
                }
                break;
            case "label":
                choices.Add(("point at " + hit.Phrase, "Point at", "👀", "#2D6CDF", "#E2ECFC", false));
                if (t.Do is not null) choices.Add(("click " + hit.Phrase, "Click", "👆", "#E1662B", "#FDEBDD", true));
                break;
            default:
                choices.Add(("point at " + hit.Phrase, "Point at", "👀", "#2D6CDF", "#E2ECFC", false));
                // Targets with LookOnly set are never offered a click; the new-chain click is
                // added without being performed.
                if (t.Do is not null && t.LookOnly is null) choices.Add(("click " + hit.Phrase, "Click", "👆", "#E1662B", "#FDEBDD", t.Key != "newchain"));
                if (t.Box is not null) choices.Add(("type \"word\" into " + hit.Phrase, "Type into it", "⌨", "#7A3FD8", "#EFE6FD", false));
                break;
        }
        // With a single choice there is nothing to ask, so the line is added straight away and no
        // fan is shown.
        if (choices.Count == 1)
        {
            AddPickLine(choices[0].Line, choices[0].Then ? t : null, hit);     // one thing to do — say it
            return;
        }
        // A single flat fan of pills: hover flips a pill's colours, and the card pops open 0.85→1 on a back-eased scale.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var c in choices)
        {
            var pill = new Border
            {
                CornerRadius = new CornerRadius(14), Padding = new Thickness(11, 6, 13, 7), Margin = new Thickness(0, 0, 7, 0),
                Cursor = Cursors.Hand, Background = Ui.Brush(c.Bg), BorderBrush = Ui.Brush(c.Hex), BorderThickness = new Thickness(1.5),
                Child = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = Ui.Brush(c.Hex),
                    Inlines = { new System.Windows.Documents.Run(c.Glyph + "  ") { FontFamily = new FontFamily("Segoe UI Emoji") }, new System.Windows.Documents.Run(c.Title) } }
            };
            // Copies the loop value for the handlers below.
            var choice = c;
            pill.MouseEnter += (_, _) => { pill.Background = Ui.Brush(choice.Hex); ((TextBlock)pill.Child).Foreground = MediaBrushes.White; };
            pill.MouseLeave += (_, _) => { pill.Background = Ui.Brush(choice.Bg); ((TextBlock)pill.Child).Foreground = Ui.Brush(choice.Hex); };
            // Swallows the press so the window's PickDown never sees a press on a pill.
            pill.PreviewMouseLeftButtonDown += (_, e) => e.Handled = true;
            pill.MouseLeftButtonUp += (_, e) => { e.Handled = true; AddPickLine(choice.Line, choice.Then ? t : null, hit); };
            row.Children.Add(pill);
        }
        var head = new TextBlock { Text = hit.Label, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#1B2235"), MaxWidth = 520, TextTrimming = TextTrimming.CharacterEllipsis };
        var col = new StackPanel(); col.Children.Add(head); col.Children.Add(row);
        var xform = new ScaleTransform(0.85, 0.85);     // the back-eased pop
        var fan = new Border
        {
            CornerRadius = new CornerRadius(18), Padding = new Thickness(14, 10, 8, 12),
            Background = MediaBrushes.White, BorderBrush = PickGold, BorderThickness = new Thickness(2),
            Child = col, RenderTransform = xform, RenderTransformOrigin = new Point(0, 0),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Color.FromRgb(28, 18, 64), BlurRadius = 24, ShadowDepth = 6, Opacity = 0.4 }
        };
        // Measured before it is in the tree, so DesiredSize is known for placement; unbounded size
        // lets the pill row take its natural width.
        fan.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = fan.DesiredSize.Width, h = fan.DesiredSize.Height;
        double rootW = RootGrid.ActualWidth, rootH = RootGrid.ActualHeight;
        // The fan goes right of and below the pointer when it fits with an 8 px margin, else flips
        // to the left or above. Example: pointer x 900, fan 300 wide, root 1000 wide: 910+300 >
        // 992, so x0 = 900−10−300 = 590.
        double x0 = at.X + 10 + w <= rootW - 8 ? at.X + 10 : at.X - 10 - w, y0 = at.Y + 12 + h <= rootH - 8 ? at.Y + 12 : at.Y - 12 - h;
        // Clamps into the root with 8 px margins; the Math.Max keeps the upper bound at least 8
        // when the fan is wider or taller than the root, so Clamp never gets min above max.
        x0 = Math.Clamp(x0, 8, Math.Max(8, rootW - w - 8)); y0 = Math.Clamp(y0, 8, Math.Max(8, rootH - h - 8));
        // The scale grows from the corner nearest the pointer: a fan flipped left or up scales
        // from its right or bottom edge.
        xform.CenterX = x0 < at.X ? w : 0; xform.CenterY = y0 < at.Y ? h : 0;    // splays AWAY from the cursor
        Canvas.SetLeft(fan, x0); Canvas.SetTop(fan, y0);
        _pickFan = fan;
        _pickLayer?.Children.Add(fan);
        // BackEase with amplitude 0.5 overshoots past 1 slightly before settling; the Clone gives
        // the Y axis its own timeline.
        var t2 = new DoubleAnimation(0.85, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 } };
        xform.BeginAnimation(ScaleTransform.ScaleXProperty, t2); xform.BeginAnimation(ScaleTransform.ScaleYProperty, t2.Clone());
        LightPick(hit, hit.Label + "   ·   pick what the tour does");
    }

    void ClosePickFan()
    {
        if (_pickFan is null) return;
        _pickLayer?.Children.Remove(_pickFan);
        _pickFan = null;
    }

    /// <summary>One choice picked: add the line to the draft, show how it reads, and flash the ring green.
    /// When the choice carries a target it is also performed — a chain opens, anything else is clicked.</summary>
    void AddPickLine(string line, LearnTarget? perform, PickHit hit)
    {
        ClosePickFan();
        // With no draft yet, starts from an empty title and body and source chain id 0.
        (string Title, string Body, long SourceChainId) d = _learnDraft ?? ("", "", 0L);
        // Trailing blank lines and spaces are dropped so each pick is joined with exactly one
        // newline and an empty body takes the line alone.
        var body = d.Body.TrimEnd('\n', '\r', ' ');
        _learnDraft = (d.Title, body.Length == 0 ? line : body + "\n" + line, d.SourceChainId);
        _pickAdded++;
        // Parsing the single line gives its reading or its problem for the bar; a line that parses
        // to no steps shows as added with its raw text.
        var step = ParseLearn(line).FirstOrDefault();
        if (_pickBarCount is not null) _pickBarCount.Text = $"{_pickAdded} added";
        if (_pickBarLast is not null)
        {
            _pickBarLast.Text = (step?.Problem is null ? "✓ " + (step?.Reads ?? line) : "✗ " + line + " — " + step!.Problem);
            _pickBarLast.Foreground = Ui.Brush(step?.Problem is null ? "#7BE0A0" : "#FFB4B4");
        }
        Log.Write("[learn] 🎯 picked: " + line);
        if (_pickRing is not null)      // the gold ring flashes green
        {
            _pickRing.Stroke = Ui.Brush("#43B02A");
            // The ring returns to gold after 420 ms; the timer stops itself on its first tick, and
            // the check covers a ring removed meanwhile.
            var back = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(420) };
            back.Tick += (_, _) => { back.Stop(); if (_pickRing is not null) _pickRing.Stroke = PickGold; };
            back.Start();
        }
        _pickHot = null; LightPick(hit, (step?.Problem is null ? "✓ added — " : "✗ ") + (step?.Reads ?? line));
        // Lines are always added; only choices carrying a target with an action are also
        // performed.
        if (perform is null || perform.Do is null) return;
        try
        {
            // Keys of the form "chain:<id>" open that chain directly, closing the gallery first; a
            // key whose id does not parse or names no stored chain falls back to the target's own
            // action.
            if (perform.Key.StartsWith("chain:") && long.TryParse(perform.Key[6..], out var cid) && _store.GetChain(cid) is { } ch)
            { if (_galleryOpen) CloseGallery(false); ShowTopicChain(cid, ch.Title); }
            else perform.Do(null);
        }
        catch (Exception e) { Log.Write("[learn] 🎯 click: " + e.Message); }
        Dispatcher.BeginInvoke(new Action(() => { RebuildPickMap(); HookFavPopupForPicking(); }), DispatcherPriority.Loaded);  // the click may have opened the popup
    }

    /// <summary>Self-check of the fan: opens it on the first rail tile (or the main load door), lets it
    /// settle for half a second, and saves the main window as pickshot.png in the data folder. Returns the
    /// file, its size and what the probe named; picking and the draft are put back as they were.</summary>
    string PickShot()
    {
        // Picking and the draft are saved so the finally block can put them back when this call
        // started picking.
        var savedDraft = _learnDraft;
        bool wasPicking = _picking;
        if (!wasPicking) StartPicking();
        try
        {
            RootGrid.UpdateLayout();
            var probe = RailTiles(ActiveHost, null, 8).FirstOrDefault() ?? PrimaryLoadDoor();
            var hit = PickCandidate(probe);
            if (hit is not null)
                ShowPickFan(hit, probe.TranslatePoint(new Point(probe.ActualWidth * 0.5, probe.ActualHeight * 0.4), RootGrid));
            // Pumps the dispatcher for half a second so the fan's 260 ms pop animation finishes
            // before the capture; this blocks the caller meanwhile.
            var until = DateTime.Now.AddMilliseconds(500);
            while (DateTime.Now < until)
            {
                Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                Thread.Sleep(30);
            }
            RootGrid.UpdateLayout();
            int w = (int)Math.Ceiling(RootGrid.ActualWidth), h = (int)Math.Ceiling(RootGrid.ActualHeight);
            // Rendered at 96 dpi, so pixel size equals the root's size in device-independent
            // units, rounded up.
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(RootGrid);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            var path = System.IO.Path.Combine(_store.DataDir, "pickshot.png");
            using (var fs = File.Create(path)) png.Save(fs);
            return $"{path} ({w}×{h}) — probe {(hit is null ? "named nothing" : hit.Label)}";
        }
        finally
        {
            ClosePickFan();
            // Restores only when this call began picking; a session already running keeps any
            // lines the probe may have added.
            if (!wasPicking) { EndPicking(false, true); _learnDraft = savedDraft; }
        }
    }

    /// <summary>The favourites popup lives outside the window's tree, so its rows get their own Ctrl+click
    /// handling while picking — hooked once per popup content.</summary>
    void HookFavPopupForPicking()
    {
        // Runs only for an open popup, and the set lets each popup content be hooked once, so
        // repeated calls add no duplicate handlers.
        if (_favPopup is not { IsOpen: true } || _favPopup.Child is not FrameworkElement menu || !_pickPopupsHooked.Add(menu)) return;
        menu.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (!_picking || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            string[] keys = { "yesterdayswork", "yesterday", "sent", "reminders", "musiclists" };
            foreach (var key in keys)
            {
                if (FavRowEl(key) is Border row && IsWithin(e.OriginalSource as DependencyObject, row))
                {
                    e.Handled = true;
                    _pickPressTaken = true;
                    // First throws if a key here has no learn target.
                    var target = LearnTargets().First(x => x.Key == key);
                    AddPickLine("click " + target.Aliases[0], target, new PickHit(row, target, target.Aliases[0], target.Name, "control", false));
                    return;
                }
            }
        };
        // Eats the release that follows a taken press, so the row does not also act on its click.
        menu.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (_picking && _pickPressTaken) { _pickPressTaken = false; e.Handled = true; }
        };
    }

    /// <summary>A target named by its visible label; risky labels may be pointed at but never clicked.</summary>
    LearnTarget LabelTarget(string label)
    {
        // A risky label gets no action, so it can be pointed at but never clicked.
        bool risky = RiskyLabel.IsMatch(label);
        return new LearnTarget
        {
            Key = "label:" + label, Name = "“" + Trunc(label, 32) + "”", Blurb = "", Real = true,
            Find = () => FindByLabel(label),
            Do = risky ? null : _ => { if (FindByLabel(label) is { } el) RealClick(el); },
            LookOnly = risky ? "a tour never deletes, sends or clears anything" : null
        };
    }

    /// <summary>The first visible element whose text (or tooltip label) reads the label, lifted to its
    /// clickable ancestor; the learning overlays themselves are skipped.</summary>
    FrameworkElement? FindByLabel(string label)
    {
        var want = label.Trim();
        FrameworkElement? found = null;
        void Walk(DependencyObject d)
        {
            if (found is not null) return;
            // The learning overlays are skipped so a label shown in the bar or editor is never
            // matched in place of the real control.
            if (d == _pickLayer || d == _pickBar || d == _tourBar || d == _learnEditor) return;
            // A hidden element prunes its whole subtree.
            if (d is FrameworkElement fe && !fe.IsVisible) return;
            // Matching ignores case and surrounding spaces; the first hit in tree order wins.
            if (d is TextBlock tb && string.Equals(tb.Text?.Trim(), want, StringComparison.OrdinalIgnoreCase))
            { found = ClickableAncestor(tb) ?? tb; return; }
            if (d is FrameworkElement el && el.ToolTip is string tip && string.Equals(LabelFromTip(tip), want, StringComparison.OrdinalIgnoreCase))
            { found = ClickableAncestor(el) ?? el; return; }
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n && found is null; i++)
                Walk(VisualTreeHelper.GetChild(d, i));
        }
        Walk(RootGrid);
        return found;
    }

    /// <summary>A button, or a hand-cursor element, at most ten steps up — never past the root grid.</summary>
    FrameworkElement? ClickableAncestor(DependencyObject start)
    {
        int hops = 0;
        // At most ten hops upward, stopping at the root grid, so a text deep inside a large panel
        // yields null rather than some far container.
        for (var d = start; d is not null && hops < 10; d = VisualTreeHelper.GetParent(d), hops++)
        {
            if (d == RootGrid) break;
            if (d is ButtonBase button) return button;
            if (d is FrameworkElement fe && fe.Cursor == Cursors.Hand) return fe;
        }
        return null;
    }

    /// <summary>The first visible short text with a letter in it, else the label of its tooltip.</summary>
    static string? LabelOf(FrameworkElement el)
    {
        string? text = null;
        void Walk(DependencyObject d)
        {
            if (text is not null) return;
            if (d is TextBlock tb && tb.IsVisible)
            {
                var s = tb.Text?.Trim() ?? "";
                // Only texts of 2 to 40 characters with a letter count, so counts, glyphs and long
                // prose are passed over.
                if (s.Length >= 2 && s.Length <= 40 && s.Any(char.IsLetter)) { text = s; return; }
            }
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n && text is null; i++)
                Walk(VisualTreeHelper.GetChild(d, i));
        }
        Walk(el);
        return text ?? (el.ToolTip is string tip ? LabelFromTip(tip) : null);
    }

    /// <summary>The head of a tooltip, up to the first dash, bracket, line break or full stop.</summary>
    static string? LabelFromTip(string tip)
    {
        // Only the text before the first separator is kept; a head shorter than 2 or longer than
        // 40 characters gives null.
        var head = tip.Split(new[] { " — ", " - ", " (", "\n", ". " }, StringSplitOptions.None)[0].Trim();
        return head.Length < 2 || head.Length > 40 ? null : head;
    }

    /// <summary>Clicks an element the way the user would: toggles or invokes a button through its
    /// automation peer, else raises a left press and release on it.</summary>
    static void RealClick(FrameworkElement el)
    {
        try
        {
            if (el is ButtonBase button)
            {
                var peer = UIElementAutomationPeer.CreatePeerForElement(button);
                // Toggle is tried before Invoke so toggle buttons flip their state the way a real
                // click would.
                if (peer?.GetPattern(PatternInterface.Toggle) is IToggleProvider toggle) { toggle.Toggle(); return; }
                if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider invoke) { invoke.Invoke(); return; }
                // Without either pattern the Click event is raised directly.
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
                return;
            }
            int now = Environment.TickCount;
            // A plain press and release 60 ms apart on the element itself, for tiles that react to
            // mouse events rather than Click.
            el.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, now, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonDownEvent, Source = el });
            el.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, now + 60, MouseButton.Left) { RoutedEvent = UIElement.MouseLeftButtonUpEvent, Source = el });
        }
        catch (Exception e) { Log.Write("[learn] real click: " + e.Message); }
    }

    FrameworkElement? FavTabEl()
    {
        // Falls back to a visible element tagged "FavTab" only when the button is missing or
        // hidden.
        if (SmartChainsBtn is null || !SmartChainsBtn.IsVisible)
            return TourFind<FrameworkElement>(ActiveHost, f => f.Tag as string == "FavTab" && f.IsVisible);
        return SmartChainsBtn;
    }

    /// <summary>The i-th row of the open favourites menu, else the tab that opens it.</summary>
    FrameworkElement? FavRowEl(int i)
    {
        // Rows are the Border children of the popup's StackPanel; an index past the end gives the
        // tab.
        if (_favPopup is { IsOpen: true } && (_favPopup.Child as Border)?.Child is StackPanel rows
            && rows.Children.OfType<Border>().ElementAtOrDefault(i) is { } row)
            return row;
        return FavTabEl();
    }

    /// <summary>The favourites row with the given key, else the tab that opens the menu.</summary>
    FrameworkElement? FavRowEl(string key)
    {
        if (_favPopup is { IsOpen: true } && (_favPopup.Child as Border)?.Child is StackPanel rows
            && rows.Children.OfType<Border>().FirstOrDefault(b => b.Tag as string == "fav:" + key) is { } row)
            return row;
        return FavTabEl();
    }

    void CloseFavMenu()
    {
        if (_favPopup is { IsOpen: true }) _favPopup.IsOpen = false;
    }

    FrameworkElement? TickedTile() => RailTiles(ActiveHost, b => b.IsSelected, 8).FirstOrDefault();

    FrameworkElement? InTickedTile(Func<FrameworkElement, bool> ok)
    {
        var tile = TickedTile();
        return tile is null ? null : TourFind<FrameworkElement>(tile, ok);
    }
}
