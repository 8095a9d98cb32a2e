/*
 * Builds the capture launcher, a hover popup of tiles grouped by capture kind plus a gutter column
 * of clickable chips, and runs whichever capture the user picks. Both surfaces feed QuickCapture,
 * which hides the tab and notes the store's highest block id. It then dispatches through
 * RunCaptureKind and, for kinds that add blocks, hands every newer block to the routing card at a
 * chosen screen spot. The gutter is rebuilt whole whenever its stop state flips, which swaps the
 * video chip for a stop chip. The popup's hover flags, _captureMenuOverBtn and
 * _captureMenuOverCard, are shared with the close animation, which checks them again before it
 * actually hides the popup.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace Recall;

public partial class MainWindow
{
    // ── Capture launcher (hover popup + gutter column) ─────────────────────────

    private void CloseCaptureMenu()
    {
        // Returns early when the popup is already closed, so a repeated call starts no second
        // fade.
        if (!CaptureMenu.IsOpen) return;
        var ease = new System.Windows.Media.Animation.CubicEase
        { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(130))
        { EasingFunction = ease };
        // The popup is only closed once the 130 ms fade has finished, and only if neither hover
        // flag has been set again in the meantime; re-entering the button or card during the fade
        // keeps it open.
        fade.Completed += (_, _) =>
        {
            if (!_captureMenuOverBtn && !_captureMenuOverCard)
            {
                CaptureMenu.IsOpen = false;
                // Passing null removes the held width animation first; without that, the animated
                // value would keep overriding the local Width of 0.
                CaptureMenuRule.BeginAnimation(FrameworkElement.WidthProperty, null);
                CaptureMenuRule.Width = 0;
                PulseBullseye(false);
            }
        };
        // The arrow turns back to angle 0 over 200 ms while the card fades and slides 8 units down
        // over 130 ms, all with the same ease-in curve.
        CaptureArrowSpin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(200))
            { EasingFunction = ease });
        CaptureMenuCard.BeginAnimation(UIElement.OpacityProperty, fade);
        CaptureMenuSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation(8, TimeSpan.FromMilliseconds(130))
            { EasingFunction = ease });
    }

    /// The title of the CHAIN the next drop lands in. Routes through `ActiveDropChainId`,
    /// the same resolver the drop itself uses, so the announced chain and the chain
    /// actually dropped on can never disagree.
    private string? ActiveChainTitleOrNull()
    {
        // A failed store lookup is reported as null, exactly like a missing chain, so callers need
        // only one null check.
        try { return _store.GetChain(ActiveDropChainId())?.Title; }
        catch { return null; }
    }

    // ── Capture menu ──────────────────────────────────────────────────────────

    /// Fills the bullseye menu: one accented header and a tile grid per capture group,
    /// then the "All options" pill that opens the full capture card.
    private void BuildCaptureMenuRows()
    {
        // Read once so every tile in this build shows the same badge colour.
        var pro = Pro.IsActive(_store);
        var groupIndex = 0;
        foreach (var (title, sub, rows) in CaptureGroups)
        {
            // Accents are chosen by group position and clamped to the last entry; with three
            // accents, for example, the fourth and fifth groups both reuse the third. The
            // post-increment moves to the next group after the lookup.
            var accent = CaptureAccents[Math.Min(groupIndex++, CaptureAccents.Length - 1)];
            var head = new DockPanel { Margin = new Thickness(2, 6, 2, 3) };
            head.Children.Add(new System.Windows.Controls.Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                Background = Ui.Brush(accent),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString(accent),
                    BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9
                }
            });
            head.Children.Add(new TextBlock
            {
                Text = title, FontSize = 11.5, FontWeight = FontWeights.Black,
                Foreground = Ui.Brush("#F6FAFF")
            });
            // The subtitle is added only when non-empty, with three leading spaces as the gap
            // after the title.
            if (sub.Length > 0)
                head.Children.Add(new TextBlock
                {
                    Text = "   " + sub, FontSize = 10.5, Foreground = Ui.Brush("#93A3BE"),
                    VerticalAlignment = VerticalAlignment.Center
                });
            CaptureMenuList.Children.Add(head);

            // Columns are capped at three: a group of two rows lays out as 2 columns, a group of
            // five as 3 columns over 2 lines.
            var grid = new System.Windows.Controls.Primitives.UniformGrid
            { Columns = Math.Min(3, rows.Length), Margin = new Thickness(0, 0, 0, 2) };
            foreach (var row in rows)
            {
                var tile = CaptureMenuTile(row, pro, accent);
                // Each tile is also collected in _captureTiles; tiles start invisible and offset,
                // so the opening animation needs this list to reach them.
                _captureTiles.Add(tile);
                grid.Children.Add(tile);
            }
            CaptureMenuList.Children.Add(grid);
        }

        var allOptions = new System.Windows.Controls.Button
        {
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(2, 8, 2, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            ToolTip = "The full capture card — pick the destination chain, type a note, set a reminder"
        };
        // FindResource throws when the style key is not in scope, unlike TryFindResource.
        allOptions.Style = (Style)FindResource("AccordionPill");
        allOptions.Content = new TextBlock
        {
            Text = "All options  ▸", FontSize = 12, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White
        };
        // Closes the popup directly, skipping the fade, before opening the full capture card.
        allOptions.Click += (_, _) =>
        {
            CaptureMenu.IsOpen = false;
            CaptureFromTab();
        };
        CaptureMenuList.Children.Add(allOptions);
    }

    /// One menu tile: accent bar · glyph · title/subtitle, with a PRO badge on Pro rows.
    /// Starts hidden and offset so the menu can animate it in; hover lifts it in its accent.
    private System.Windows.FrameworkElement CaptureMenuTile(CaptureRow r, bool pro, string accent)
    {
        var glyph = new TextBlock
        {
            Text = r.Glyph, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 17,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
            Foreground = Ui.Brush("#DCE7FF")
        };
        var title = new TextBlock
        {
            Text = r.Title, FontSize = 12.5, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White
        };
        var sub = new TextBlock
        {
            Text = r.Sub, FontSize = 10.5, Foreground = Ui.Brush("#AAB8D0"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { title, sub } };
        var inner = new DockPanel { Children = { glyph, text } };
        // The badge colour depends on whether Pro is active. Inserting it at index 0 with
        // Dock.Right keeps the text panel as the last child, so the text fills the space that is
        // left.
        if (r.Pro)
        {
            var badge = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(7),
                Background = Ui.Brush(pro ? "#0E9F6E" : "#7C3AED"),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Child = new TextBlock
                {
                    Text = "PRO", FontSize = 9, FontWeight = FontWeights.Black,
                    Foreground = Brushes.White
                }
            };
            DockPanel.SetDock(badge, Dock.Right);
            inner.Children.Insert(0, badge);
        }
        var bar = new System.Windows.Controls.Border
        {
            Width = 3, CornerRadius = new CornerRadius(2), Background = Ui.Brush(accent),
            Opacity = 0.55, Margin = new Thickness(0, 0, 9, 0)
        };
        // Inserted after the badge so it ends up first and docks to the far left; the final order
        // is bar, badge, glyph, text.
        inner.Children.Insert(0, bar);

        var accentColor = (Color)ColorConverter.ConvertFromString(accent);
        var scale = new System.Windows.Media.ScaleTransform(1, 1);
        // The tile starts at opacity 0 and 14 units low, ready to be animated in. Scale and slide
        // share a centred origin, so the hover growth expands from the middle.
        var slide = new System.Windows.Media.TranslateTransform(0, 14);
        var tile = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 7, 10, 7),
            Margin = new Thickness(2),
            Background = Ui.Brush("#14FFFFFF"),
            BorderBrush = Ui.Brush("#2A3A66"),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = inner,
            Tag = r,
            Opacity = 0,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new System.Windows.Media.TransformGroup { Children = { scale, slide } }
        };
        var pop = new System.Windows.Media.Animation.QuadraticEase
        { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        tile.MouseEnter += (_, _) =>
        {
            // The hover fill is the accent colour at alpha 48 out of 255, a faint wash rather than
            // a solid block.
            tile.Background = new System.Windows.Media.SolidColorBrush(
                Color.FromArgb(48, accentColor.R, accentColor.G, accentColor.B));
            tile.BorderBrush = Ui.Brush(accent);
            bar.Opacity = 1;
            tile.Effect = new System.Windows.Media.Effects.DropShadowEffect
            { Color = accentColor, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.55 };
            // Each BeginAnimation replaces the one already running on the property, so a quick
            // enter and leave hands off smoothly. Enter grows to 1.035 over 120 ms; leave returns
            // to 1 over 140 ms.
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1.035, TimeSpan.FromMilliseconds(120))
                { EasingFunction = pop });
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1.035, TimeSpan.FromMilliseconds(120))
                { EasingFunction = pop });
        };
        tile.MouseLeave += (_, _) =>
        {
            tile.Background = Ui.Brush("#14FFFFFF");
            tile.BorderBrush = Ui.Brush("#2A3A66");
            bar.Opacity = 0.55;
            tile.Effect = null;
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(140))
                { EasingFunction = pop });
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(140))
                { EasingFunction = pop });
        };
        tile.MouseLeftButtonUp += async (_, e) =>
        {
            // Handled stops the click from bubbling further. Clearing both hover flags lets any
            // pending close fade finish without being held open.
            e.Handled = true;
            CaptureMenu.IsOpen = false;
            _captureMenuOverBtn = _captureMenuOverCard = false;
            // Rows flagged FullPopup open the full capture card instead of capturing directly.
            if (r.FullPopup)
            {
                CaptureFromTab();
                return;
            }
            await QuickCapture(r.Kind);
        };
        return tile;
    }

    /// Swaps the gutter's video row for a Stop row while a recording runs.
    private void SetGutterStop(bool on)
    {
        // Skips the rebuild when the state is unchanged, since a rebuild recreates every chip.
        if (_gutterStop == on) return;
        _gutterStop = on;
        BuildCaptureGutter();
    }

    private void BuildCaptureGutter()
    {
        // Each rebuild starts from an empty column; chips and their handlers are never updated in
        // place.
        CaptureGutterRows.Children.Clear();
        var showCapture = CaptureColumnShown;
        CaptureHeadRow.Visibility = showCapture ? Visibility.Visible : Visibility.Collapsed;
        PlaceCaptureColumn(showCapture);
        RefreshStageTitleLead();
        // The header visibility, the column placement and the stage title lead are all updated
        // before this early return, so hiding the column still leaves them consistent.
        if (!showCapture) return;
        // Yields one entry per CaptureRows.All row plus a Pointer entry appended last. While a
        // recording runs, the video row is replaced by a Stop entry whose kind is null, and that
        // null is what marks a chip as the stop chip below.
        var feat = CaptureRows.All.Select(r =>
            r.Kind == "video" && _gutterStop
                ? ("Stop", "stop", (CaptureKind?)null, "Stop the running capture")
                : (r.Label, r.Kind, CaptureRows.ToKind(r.Kind), r.Tip))
          .Append(("Pointer", "pointer", (CaptureKind?)CaptureKind.Pointer,
            "ZalveMex Capture — the badge rides your pointer; right-click anywhere for the ring"));
        var gold = (Color)ColorConverter.ConvertFromString("#F2B544");
        foreach (var (label, kind, capKind, tip) in feat)
        {
            // Stop chips use their own resting and hover colour pair and white ink; every other
            // chip uses the shared pair and gold ink.
            var stop = capKind is null;
            var restC = (Color)ColorConverter.ConvertFromString(stop ? "#C83A3A" : "#263550");
            var hotC = (Color)ColorConverter.ConvertFromString(stop ? "#E25252" : "#34486C");
            // Each chip gets its own unfrozen background and border brushes, so its hover
            // animations change only that chip's colours.
            var bg = new System.Windows.Media.SolidColorBrush(restC);
            var edge = new System.Windows.Media.SolidColorBrush(Colors.Transparent);
            var inner = new DockPanel { LastChildFill = true };
            var icon = CaptureIcon(kind, stop ? Colors.White : gold);
            DockPanel.SetDock(icon, Dock.Left);
            inner.Children.Add(icon);
            inner.Children.Add(new TextBlock
            {
                Text = label, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Ui.Brush(stop ? "#FFFFFF" : "#E9EEF6"),
                VerticalAlignment = VerticalAlignment.Center,
                LineHeight = 13, LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            });
            var chip = new System.Windows.Controls.Border
            {
                Cursor = System.Windows.Input.Cursors.Hand,
                CornerRadius = new CornerRadius(7),
                Background = bg, BorderBrush = edge, BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 2, 5, 2), Margin = new Thickness(7, 1, 7, 0),
                ToolTip = tip,
                Child = inner
            };
            var c = chip;
            var ck = capKind;
            c.MouseEnter += (_, _) =>
            {
                // Hover warms the background and reveals the border over 140 ms; leaving eases
                // both back over a slower 220 ms.
                bg.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty,
                    new System.Windows.Media.Animation.ColorAnimation(hotC, TimeSpan.FromMilliseconds(140)));
                edge.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty,
                    new System.Windows.Media.Animation.ColorAnimation(stop ? Colors.White : gold,
                        TimeSpan.FromMilliseconds(140)));
            };
            c.MouseLeave += (_, _) =>
            {
                bg.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty,
                    new System.Windows.Media.Animation.ColorAnimation(restC, TimeSpan.FromMilliseconds(220)));
                edge.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty,
                    new System.Windows.Media.Animation.ColorAnimation(Colors.Transparent,
                        TimeSpan.FromMilliseconds(220)));
            };
            c.MouseLeftButtonDown += (_, e) => e.Handled = true;          // no drag hit
            // A chip with a capture kind runs the same QuickCapture as the menu and logs any
            // exception instead of letting it escape the async handler. The null-kind chip stops
            // the capture instead.
            c.MouseLeftButtonUp += async (_, e) =>
            {
                e.Handled = true;
                if (ck is { } k)
                {
                    Log.Write($"[gutter] {label} → {k}");
                    try { await QuickCapture(k); }   // same drop as the bullseye menu
                    catch (Exception ex) { Log.Write("gutter capture: " + ex.Message); }
                }
                else
                {
                    Log.Write("[gutter] ■ STOP → ending the running capture");
                    StopOngoingCapture();            // the video capture's RUNNING stop button
                }
            };
            CaptureGutterRows.Children.Add(chip);
        }
    }

    /// The gutter's row icons: one stroked path glyph per capture kind, drawn
    /// round-capped in the row's ink colour; the stop square is filled.
    private static System.Windows.FrameworkElement CaptureIcon(string kind, Color color)
    {
        // Each kind maps to one path string in a 14 by 14 box; any unrecognised kind falls back to
        // the default glyph.
        var d = kind switch
        {
            "program" => "M1,2.5 H13 V12 H1 Z M1,5 H13 M3,3.75 H3.6 M4.8,3.75 H5.4",
            "screen" => "M1,1.5 H13 V10 H1 Z M5,12.5 H9 M7,10 V12.5",            // lucide monitor (full screen)
            "box" => "M3.5,0.5 V10.5 H13.5 M0.5,3.5 H10.5 V13.5",                // lucide corner-brackets (region snip)
            "file" => "M2.5,0.5 H8.5 L11.5,3.5 V13.5 H2.5 Z M8.5,0.5 V3.5 H11.5",// lucide file
            "element" => "M7,0.5 A6.5,6.5 0 1 1 6.99,0.5 Z M0.5,7 H13.5 M7,0.5 C3.8,4 3.8,10 7,13.5 M7,0.5 C10.2,4 10.2,10 7,13.5",
            "video" => "M0.5,3.5 H9.5 V10.5 H0.5 Z M9.5,6 L13.5,3.8 V10.2 L9.5,8", // lucide video
            "youtube" => "M2,2.5 H12 A1.5,1.5 0 0 1 13.5,4 V10 A1.5,1.5 0 0 1 12,11.5 H2 A1.5,1.5 0 0 1 0.5,10 V4 A1.5,1.5 0 0 1 2,2.5 Z M5.6,5 L9.2,7 L5.6,9 Z",
            "reminder" => "M7,3.2 A5,5 0 1 1 6.99,3.2 Z M7,5.6 V8.2 L8.9,9.3 M1.4,3.2 L3.4,1.2 M12.6,3.2 L10.6,1.2",
            "pointer" => "M3,1 L3,12 L5.8,9.4 L7.8,13.3 L9.6,12.4 L7.6,8.6 L11.2,8.4 Z",
            "stop" => "M3,3 H11 V11 H3 Z",                                        // plain square → STOP
            _ => "M7,0.5 A6.5,6.5 0 1 1 6.99,0.5 Z",
        };
        var brush = new System.Windows.Media.SolidColorBrush(color);
        // Freezing makes the brush read-only, so the same instance can serve as both Stroke and
        // Fill.
        brush.Freeze();
        // The 14 by 14 path is scaled by 0.93 in layout, so it takes a little under 13 units of
        // space before its 6-unit right margin.
        return new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse(d),
            Stroke = brush,
            StrokeThickness = 1.4,
            Width = 14, Height = 14,
            LayoutTransform = new System.Windows.Media.ScaleTransform(0.93, 0.93),
            Fill = kind == "stop" ? brush : null,
            StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
            StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = false,
        };
    }

    /// Runs one capture with the tab hidden, then — for the kinds that drop blocks into
    /// a chain — routes everything newer than the pre-capture high-water mark.
    private async Task QuickCapture(CaptureKind kind)
    {
        // The tab is hidden during the capture and shown again afterwards, even when the capture
        // throws, because that exception is caught and logged.
        _tab?.Hide();
        PrewarmRouteCard();
        // High-water mark: blocks with an id above this value are treated as what this capture
        // produced.
        var beforeMaxId = _store.MaxBlockId();
        // Cleared so a clip position left over from an earlier capture is not passed to the
        // router; the capture itself may set it again.
        _lastClipScreenPx = null;
        // A missing or non-numeric setting gives 3 seconds, and parsed values are floored at 1:
        // "0" becomes 1 and "5" stays 5. Only the Interval kind uses this value.
        var secs = int.TryParse(_store.GetSetting("orbIntervalSecs"), out var parsed) ? Math.Max(1, parsed) : 3;
        try { await RunCaptureKind(kind, null, secs); }
        catch (Exception ex) { Log.Write("quick capture: " + ex.Message); }
        _tab?.Show();

        // Only these kinds go on to routing. The rest, such as Interval, Video or Idea, return
        // once RunCaptureKind finishes.
        var routes = kind is CaptureKind.Box or CaptureKind.FullScreen or CaptureKind.Point
            or CaptureKind.SongPick or CaptureKind.Email or CaptureKind.Url or CaptureKind.Voice
            or CaptureKind.YouTube or CaptureKind.Reminder or CaptureKind.Program;
        if (!routes) return;

        if (kind == CaptureKind.Reminder)
        {
            // A reminder with no saved note id means it was cancelled, so nothing is routed.
            // Otherwise the mark is set one below the saved note, so routing starts at that note;
            // a saved id of 120 gives a mark of 119.
            if (_reminderSavedNoteId <= 0)
            {
                Log.Write("[route] reminder cancelled — no chain card");
                return;
            }
            beforeMaxId = _reminderSavedNoteId - 1;
        }
        Rect spot;
        try
        {
            // When the window is hidden, or for YouTube captures, the card is placed near the
            // cursor. Otherwise it is anchored 8 units below the capture head button in a 560 by
            // 260 area.
            if (!IsVisible || kind == CaptureKind.YouTube)
            {
                spot = RouteSpotNearCursor();
            }
            else
            {
                var at = CaptureHeadBtn.PointToScreen(new Point(0, CaptureHeadBtn.ActualHeight));
                spot = new Rect(at.X, at.Y + 8, 560, 260);
            }
        }
        catch
        {
            // PointToScreen throws when the button is not connected to a presentation source, so
            // any failure falls back to the cursor spot.
            spot = RouteSpotNearCursor();
        }
        // Not awaited, so QuickCapture returns while routing continues on its own.
        RouteCapturedBlocksAsync(beforeMaxId, false, spot, _lastClipScreenPx, null);
    }

    /// <summary>
    /// Maps each capture kind to its action. dlg is used only by Idea and Music, and secs only by
    /// Interval. Several cases, such as Interval, Video, the watchers, SiteWatch, Pointer and
    /// Music, start their work without awaiting it, and kinds with no case do nothing.
    /// </summary>
    private async Task RunCaptureKind(CaptureKind kind, CaptureChoice? dlg, int secs)
    {
        switch (kind)
        {
            case CaptureKind.Box:
                await RegionSnip();
                break;
            case CaptureKind.FullScreen:
                await FullScreenCapture();
                break;
            case CaptureKind.Program:
                await PointGrab("program");
                break;
            case CaptureKind.Point:
                await PointGrab("file");
                break;
            case CaptureKind.Email:
            {
                // Neither answer, for example a dismissed prompt, leaves the email case without
                // grabbing anything.
                var part = await AskGrabKindAsync("Grab which part of the email?", new[]
                {
                    ("email", "✉", "The email itself", "click the opened email window",
                        Color.FromRgb(14, 148, 181)),
                    ("address", "📇", "An email address", "click right on the address text",
                        Color.FromRgb(91, 63, 224)),
                });
                if (part == "email")
                    await PointGrab("program");
                else if (part == "address")
                    await GrabEmailAddressAsync();
                break;
            }
            case CaptureKind.Element:
                await PageGrab();
                break;
            case CaptureKind.Interval:
                StartIntervalShots(secs);
                break;
            case CaptureKind.Video:
                StartScreenRecording();
                break;
            case CaptureKind.Idea:
            {
                // With no dialog the note is saved with empty text. Reminders are added only when
                // the note was saved (id above 0) and the dialog asked for one.
                var noteId = SaveIdeaNote(dlg?.IdeaText ?? "", "💡");
                if (noteId > 0 && dlg is { HasReminder: true })
                {
                    var title = _store.GetBlock(noteId)?.Title ?? "💡 Idea";
                    // The target chain is resolved once and shared by every due time; 0 is passed
                    // when loading a chain was not requested.
                    var loadChain = dlg.ReminderLoadChain ? ActiveDropChainId() : 0L;
                    // Each due time adds its own reminder, and all of them share the same mode,
                    // repeat and times settings.
                    foreach (var due in dlg.ReminderDues)
                        _store.AddReminder(noteId, due, dlg.ReminderMode, title, dlg.ReminderRepeat,
                            dlg.ReminderEvery, loadChain, dlg.ReminderTimes);
                    // The count and reminder data are refreshed once, after all the reminders have
                    // been added.
                    RefreshReminderCount();
                    ApplyReminderData();
                }
                break;
            }
            case CaptureKind.Music:
                AddYouTubeSongAsync(dlg?.MusicUrl ?? "");
                break;
            case CaptureKind.SongPick:
                await SongPickYouTubeAsync();
                break;
            case CaptureKind.ClipWatch:
                ArmYouTubeClipWatcher(false);
                break;
            case CaptureKind.Mp3Watch:
                ArmYouTubeClipWatcher(true);
                break;
            case CaptureKind.YouTube:
                await CaptureYouTubeAsync();
                break;
            case CaptureKind.SiteWatch:
                StartSiteWatch();
                break;
            case CaptureKind.Pointer:
                StartZalveMexCapture();
                break;
            case CaptureKind.Url:
                await GetTheUrl();
                break;
            case CaptureKind.Voice:
                await CaptureVoiceNote();
                break;
            case CaptureKind.Reminder:
                await CaptureReminderAsync();
                break;
        }
    }
}
