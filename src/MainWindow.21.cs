using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>
    /// The title's history trail: a calm frosted rail of the app's screens, newest first, with
    /// the screen you're on marked. <paramref name="rows"/> arrive already in order; rows that
    /// can't be opened are shown as plain hints.
    /// </summary>
    private void ShowTitleMenu(FrameworkElement anchor, string heading,
        string accentHex, List<TitleRow> rows)
    {
        // Any menu already open is closed first, so only one history rail is ever tracked.
        try
        {
            if (_titleMenu != null)
            {
                _titleMenu.IsOpen = false;
                _titleMenu = null;
            }
        }
        catch
        {
        }

        // The count covers only rows that can be opened; headers and hints are left out.
        Log.Write($"[history] {heading.Replace(" ", "")} — {rows.Count(r => r.Go != null)} line(s)");

        var box = new StackPanel { MinWidth = 260, MaxWidth = 420 };
        box.Children.Add(new TextBlock
        {
            Text = heading,
            FontSize = 10.5,
            FontWeight = FontWeights.Black,
            Margin = new Thickness(4, 0, 4, 6),
            Foreground = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString("#9CC5FF"),
                (Color)ColorConverter.ConvertFromString("#FF9A5C"), 0),
        });
        box.Children.Add(new Border
        {
            Height = 1.5,
            CornerRadius = new CornerRadius(1),
            Margin = new Thickness(4, 0, 4, 6),
            Background = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString("#2D6CDF"),
                (Color)ColorConverter.ConvertFromString("#E1662B"), 0),
        });

        var popup = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            VerticalOffset = 6,
            HorizontalOffset = -12,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.None,
        };

        // The whole rail wears the accent it was opened with, so the eye knows where you
        // clicked without reading it.
        var railBar = Ui.Brush(accentHex);

        // Each row rises into place a breath apart from the one above, so the rail
        // reads as a timeline filling itself in rather than appearing all at once.
        int revealAt = 0;

        foreach (var r in rows)
        {
            if (r.Header)
            {
                box.Children.Add(new TextBlock
                {
                    Text = r.Label,
                    FontSize = 9.5,
                    FontWeight = FontWeights.Black,
                    Foreground = Ui.Brush("#9FB2CF"),
                    Margin = new Thickness(6, LaneArrowGap, 6, 3),
                });
                continue;
            }
            // A row without an action is shown as a plain hint, even when it isn't flagged as one.
            if (r.Hint || r.Go == null)
            {
                box.Children.Add(new TextBlock
                {
                    Text = r.Label,
                    FontSize = 12.0,
                    FontStyle = FontStyles.Italic,
                    Foreground = Ui.Brush("#93A3BE"),
                    Margin = new Thickness(8, 2, 6, 4),
                    TextWrapping = TextWrapping.Wrap,
                });
                continue;
            }

            var content = new DockPanel();

            // A small “take it off my list” mark on removable rows — dimmed until hover so
            // the calm rail doesn't shout. Clicking it doesn't fire the row.
            Border xMark = null;
            if (r.Remove != null)
            {
                xMark = new Border
                {
                    Width = 20, Height = 20,
                    CornerRadius = new CornerRadius(LaneArrowGap),
                    Margin = new Thickness(LaneArrowGap, 0, 0, 0),
                    Opacity = 0.35,
                    Background = Ui.Brush("#22FFFFFF"),
                    Cursor = Cursors.Hand,
                    ToolTip = "Take it off your favourites",
                    Child = new TextBlock
                    {
                        Text = "✕", FontSize = LaneArrowGap, FontWeight = FontWeights.Bold,
                        Foreground = Brushes.White,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                // This copy is what the hover handlers hold on to.
                var xb = xMark;
                xb.MouseEnter += (_, _) => xb.Background = Ui.Brush("#C0453F");
                xb.MouseLeave += (_, _) => xb.Background = Ui.Brush("#22FFFFFF");
                DockPanel.SetDock(xb, Dock.Right);
                content.Children.Add(xb);
            }
            // Docked right after the removal mark, so it sits to the mark's left. The label, added
            // last, fills the space left over.
            if (r.Sub.Length > 0)
            {
                var ktxt = new TextBlock
                {
                    Text = r.Sub,
                    FontSize = LaneArrowGap,
                    Foreground = Ui.Brush("#8FA2BE"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0),
                };
                DockPanel.SetDock(ktxt, Dock.Right);
                content.Children.Add(ktxt);
            }
            content.Children.Add(new TextBlock
            {
                Text = r.Label,
                FontSize = r.Strong ? 13.5 : 13.0,
                FontWeight = r.Strong ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            });

            var bar = new Border
            {
                Width = 3,
                CornerRadius = new CornerRadius(2),
                Background = railBar,
                Opacity = r.Strong ? 1 : 0.45,
                Margin = new Thickness(0, 0, 9, 0),
            };
            // The bar takes DockPanel's default left dock, and the content, as the last child,
            // fills the rest.
            var inner = new DockPanel { Children = { bar, content } };
            var rest = Ui.Brush(r.Strong ? "#26FFFFFF" : "#14FFFFFF");
            var row = new Border
            {
                Background = rest,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, r.Strong ? 8 : 6, LaneArrowGap, r.Strong ? 8 : 6),
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = Cursors.Hand,
                Child = inner,
                Opacity = 0,
                RenderTransform = new TranslateTransform(0, 8),
            };
            row.MouseEnter += (_, _) =>
            {
                row.Background = Ui.Brush("#2EFFFFFF");
                bar.Opacity = 1;
                if (xMark != null) xMark.Opacity = 1;
            };
            row.MouseLeave += (_, _) =>
            {
                row.Background = rest;
                bar.Opacity = r.Strong ? 1 : 0.45;
                if (xMark != null) xMark.Opacity = 0.35;
            };
            if (xMark != null)
            {
                var gone = row;
                var remove = r.Remove;
                xMark.MouseLeftButtonUp += (_, ev) =>
                {
                    // The row's handler checks Handled, so the removal click never also opens the
                    // row.
                    ev.Handled = true;   // don't let it land on the ROW under it
                    try { remove(); } catch (Exception ex) { Log.Write("title menu remove: " + ex.Message); }
                    // The row is only collapsed; the rest of the rail stays as it is and is not
                    // rebuilt.
                    gone.Visibility = Visibility.Collapsed;   // it's already off your list
                };
            }
            var act = r.Go;

            // Click the ROW, not the text: on the row the click lands anywhere along it.
            row.MouseLeftButtonUp += (_, ev) =>
            {
                if (ev.Handled)
                    return;
                ev.Handled = true;
                // The popup closes before the action runs, so the action can open another one.
                popup.IsOpen = false;
                try
                {
                    act();
                }
                catch (Exception ex2)
                {
                    Log.Write("title history: " + ex2.Message);
                }
            };
            box.Children.Add(row);

            // Only clickable rows count toward the stagger. The first row starts at 40 ms, the
            // second at 62 ms and the fifth at 128 ms.
            var delay = TimeSpan.FromMilliseconds(40 + revealAt++ * 22);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            row.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
                { BeginTime = delay, EasingFunction = ease });
            ((TranslateTransform)row.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(220))
                { BeginTime = delay, EasingFunction = ease });
        }

        // The card itself: a dark, slightly violet glass with a soft drop shadow, so the
        // rail reads as lifted off the stage rather than painted on it.
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1.4),
            Padding = new Thickness(LaneArrowGap, LaneArrowGap, LaneArrowGap, LaneArrowGap),
            Margin = new Thickness(LaneArrowGap, 4, LaneArrowGap, HandoffMargin),
            Background = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new((Color)ColorConverter.ConvertFromString("#1E2A48"), 0),
                    new((Color)ColorConverter.ConvertFromString("#2A2454"), 0.7),
                    new((Color)ColorConverter.ConvertFromString("#3A2A5E"), 1),
                },
                new Point(0, 0), new Point(1, 1)),
            BorderBrush = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString("#9CC5FF"),
                (Color)ColorConverter.ConvertFromString("#FF9A5C"), 0),
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 22,
                ShadowDepth = 4,
                Opacity = 0.5,
            },
            Child = new ScrollViewer
            {
                Content = box,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 600,
            },
        };
        popup.Child = card;
        popup.Closed += (_, _) =>
        {
            // A newer menu may already have replaced this one. Only the popup still being tracked
            // clears the field.
            if (ReferenceEquals(_titleMenu, popup))
                _titleMenu = null;
        };
        _titleMenu = popup;
        // The field is set before opening, so a later call can close this popup.
        popup.IsOpen = true;
    }

    #region the Tour

    // A guided run-through that drives the live app while a bar up top steers it.
    //
    // It works where you already are: the tour borrows what it needs and puts it back.
    // A chain it makes is "🧪 My first chain (tour)" and is taken away again at the end;
    // anything captured into it meanwhile is moved to one of your own chains first.
    // Your search, your history, what the stage showed, the trail filters and the
    // settings a step changed all come back. If ZalveMex closes mid-tour its changes
    // are undone on the way out, and a tour chain left behind is swept away later.

    private List<TourDef> Tours() => _tours ?? (_tours = new()
    {
        new("search",   "Search for anything",        "one word finds every photo, file, page and email with it", "\uE721", "#2D6CDF", "#5B3FE0", 6, 35, TourSearch),
        new("chain",    "Open a chain",               "every chain you've made, one click away",                  "\uE71B", "#7A3FD8", "#B23A8A", 6, 35, TourOpenChain),
        new("fav",      "Smart Chains",               "built for you: yesterday's work, sent, reminders, music",  "\uE734", "#F2A13A", "#E1662B", 6, 35, TourFavorites),
        new("make",     "Make a chain, fill it",      "a new chain on the 2nd rail, tiles dragged in",            "\uE710", "#0EA5A4", "#2D6CDF", 5, 45, TourMakeChain),
        new("blockmenu","Tick a tile: the Block Menu","remind, keywords, send, delete — on what you tick",        "\uE73A", "#8B5CF6", "#4F46E5", 7, 40, TourBlockMenu),
        new("history",  "Your Working History",       "everything you opened, newest first — and its filters",    "\uE81C", "#2B3F6B", "#151C33", 6, 35, TourHistory),
        new("capture",  "Capture anything",           "keep a program, a box, a page, a video — in one click",    "\uE722", "#C2410C", "#9F1239", 6, 35, TourCaptureAsync),
        new("music",    "Your music chains",          "expand a chain, collapse it, make a new one from two",     "\uE8D6", "#43B02A", "#0E8A6A", 10, 70, TourMusic),
        new("ask",      "Ask your memory",            "type a whole question — it answers from your own things",  "\uE8F2", "#0891B2", "#6D28D9", 4, 25, TourAsk),
    });

    /// <summary>
    /// Take the tour's chain away again. Blocks captured into it during the tour (and not
    /// just linked there by the tour) move to the chain you had, or to Captures; no block
    /// is ever deleted.
    /// </summary>
    private void RemoveTourChain(long chainId, IReadOnlyCollection<long> tourLinks, long homeBefore)
    {
        // The chain may already be gone, for example after an exit undo or an earlier sweep. In
        // that case there is nothing to do.
        if (_store.GetChain(chainId) == null)
            return;

        // Only blocks that belong to no other chain are rescued, and blocks the tour itself linked
        // are left out. Blocks that live elsewhere too lose nothing when this chain goes.
        var captured = _store.BlocksOwnedOnlyBy(chainId).Where(id => !tourLinks.Contains(id)).ToList();
        if (captured.Count > 0)
        {
            // Falls back to Captures when no earlier chain was given (0) or that chain has since
            // been deleted, so rescued blocks always land somewhere.
            var home = homeBefore > 0 && _store.GetChain(homeBefore) != null
                ? homeBefore
                : _store.GetOrCreateCapturesChain().Id;
            foreach (var id in captured)
                _store.AddExistingToChain(home, id);
            var homeChain = _store.GetChain(home);
            Status.Text = $"📥 {captured.Count} thing{(captured.Count == 1 ? "" : "s")} captured during the tour went into “{ChainDisplayName(homeChain?.Title)}”.";
            Log.Write($"[tour] {captured.Count} block(s) captured into the tour's chain re-homed to chain {home}");
        }

        // Every link is unhooked before the chain is deleted. Only the links and the chain go; the
        // blocks themselves stay in the store.
        var links = _store.GetChainOrder(chainId);
        if (links.Count > 0)
            _store.RemoveBlocksFromChain(chainId, links);
        _store.DeleteChain(chainId);
        try
        {
            PaintChainPickCount();
        }
        catch
        {
        }
        Log.Write($"[tour] removed its chain {chainId} ({links.Count} link(s), {captured.Count} re-homed); no block deleted");
    }

    /// <summary>A tour chain that outlived its tour (the app closed mid-run) is removed.</summary>
    private void SweepTourLeftovers()
    {
        try
        {
            // Loops rather than removing once, so several leftover tour chains with the same title
            // all go. It runs only while no tour is active, so it can't take the chain of a tour
            // that is running right now. The stage is closed first when it shows that chain, so
            // nothing stays on a chain about to be deleted.
            while (_store.ChainIdByExactTitle(TourChainTitle) is long id && id > 0 && _tour == null)
            {
                if (_secondChainId == id)
                    CloseSecondChain(true);
                RemoveTourChain(id, Array.Empty<long>(), 0);
            }
        }
        catch (Exception ex)
        {
            Log.Write("[tour] sweep: " + ex.Message);
        }
    }

    /// <summary>The app is closing while a tour runs: undo what it changed before it goes.</summary>
    private void AbortTourForExit()
    {
        var ctx = _tour;
        if (ctx == null)
            return;
        try
        {
            ctx.Cts.Cancel();
        }
        catch
        {
        }
        // On exit only the undos, the saved settings and the history are put back. The on-screen
        // state is left alone because the window is closing.
        ctx.RunUndos();
        if (ctx.Snap is TourSnap snap)
        {
            foreach (var kv in snap.Settings)
            {
                try
                {
                    // A setting that had no value is written back as an empty string.
                    _store.SetSetting(kv.Key, kv.Value ?? "");
                }
                catch
                {
                }
            }
            _history.Clear();
            _history.AddRange(snap.History);
        }
        Log.Write("[tour] " + ctx.Def.Key + ": ZalveMex closed mid-tour — its changes undone");
    }

    private TourSnap TakeTourSnap()
    {
        var snap = new TourSnap
        {
            Box = RecallBox.Text,
            Transient = _transientSearch,
            Weak = _weakExpandedFor,
            Related = _related,
            PrimaryOpen = _primaryOpen,
            History = _history.ToList(),
            Desc = _railDesc,
            Nav = _navTrail.ToList(),
            NavPos = _navPos,
            Second = _secondChainId,
            SecondPl = _secondPlaylistId,
            StageVeiled = _stageVeiled,
            UserCleared = _stageUserCleared,
            ClearedFrom = _clearedFromId,
            StageTrail = _stageTrail.ToList(),
            StagePos = _stagePos,
            HelpOpen = _helpOpen,
            TrailOff = new HashSet<string>(_trailOff),
        };
        // These keys are copied as they are now and written back on restore. A key that was
        // missing comes back as an empty string.
        foreach (var key in new[] { "searchHistory", "stage:last", "trail:off" })
            snap.Settings[key] = _store.GetSetting(key);
        return snap;
    }

    private void RestoreTourSnap(TourSnap s)
    {
        // Advances the generation counter, so work started under the old value can tell it is
        // stale.
        _pickFlightGen++;
        try
        {
            HideHover();
        }
        catch
        {
        }
        if (_favPopup != null && _favPopup.IsOpen)
            _favPopup.IsOpen = false;
        if (_galleryOpen)
            CloseGallery(true);
        if (ChainPickBox.Text.Length > 0)
            ChainPickBox.Text = "";
        _favNudgeTimer?.Stop();

        // the stage: the 2nd chain you had, the rail you had cleared, or nothing
        if (_secondChainId != s.Second || _secondPlaylistId != s.SecondPl)
        {
            // The flag is raised while the stage is reopened and reset in finally, even if opening
            // throws.
            _stageNavigating = true;
            try
            {
                if (s.Second > 0 && _store.GetChain(s.Second) != null)
                {
                    OpenSecondChain(s.Second, 0, false);
                }
                else if (s.Second == 0 && s.SecondPl == 0)
                {
                    if (s.UserCleared)
                    {
                        var from = _store.GetChain(s.ClearedFrom);
                        ShowClearedRail(s.ClearedFrom, from != null ? ChainDisplayName(from.Title) : "");
                    }
                    else
                    {
                        CloseSecondChain(true);
                    }
                }
            }
            finally
            {
                _stageNavigating = false;
            }
        }
        // The veil is put back only when a second chain was open. A veil over an empty stage is
        // never restored.
        if (s.StageVeiled && !_stageVeiled && s.Second > 0)
            VeilStage();
        _stageUserCleared = s.UserCleared;
        _stageTrail.Clear();
        _stageTrail.AddRange(s.StageTrail);
        _stagePos = s.StagePos;
        UpdateStageNav();

        // The chips are redrawn and the trail refreshed only when the filter set actually changed.
        if (!s.TrailOff.SetEquals(_trailOff))
        {
            _trailOff = new HashSet<string>(s.TrailOff);
            foreach (var chip in TrailKinds.Children.OfType<Border>())
            {
                if (chip.Tag is string kind)
                    DressTrailKindChip(chip, !_trailOff.Contains(kind));
            }
            RefreshViewedTrail();
        }

        foreach (var kv in s.Settings)
        {
            try
            {
                _store.SetSetting(kv.Key, kv.Value ?? "");
            }
            catch
            {
            }
        }

        // Stops a pending search and suppresses the one the text change would start, so restoring
        // the box does not run a search over the restored state.
        _debounce.Stop();
        _suppressRecall = true;
        RecallBox.Text = s.Box;
        // Puts the caret at the end, where typing would have left it.
        RecallBox.CaretIndex = RecallBox.Text.Length;
        _suppressRecall = false;
        _transientSearch = s.Transient;
        _weakExpandedFor = s.Weak;
        _related = s.Related;
        _primaryOpen = s.PrimaryOpen;
        _railDesc = s.Desc;
        _history.Clear();
        _history.AddRange(s.History);
        _navTrail.Clear();
        _navTrail.AddRange(s.Nav);
        _navPos = s.NavPos;
        UpdateNavButtons();
        // Reload runs last, after every field has been restored, so it draws the restored state.
        Reload(false);
    }

    /// <summary>Any click outside the tour's bar stops the tour (and goes no further).</summary>
    private void WireTours()
    {
        if (_toursWired)
            return;
        _toursWired = true;
        // PreviewMouseDown tunnels from the window down. The tour sees the click before any
        // control does, and marking it handled keeps that control from acting on it.
        PreviewMouseDown += (_, e) =>
        {
            if (_tour == null)
                return;
            // Clicks inside the tour's own bar pass through, so its buttons keep working.
            if (_tourBar != null && IsWithin(e.OriginalSource as DependencyObject, _tourBar))
                return;
            e.Handled = true;
            StopTour("a click");
        };
        PreviewKeyDown += (_, e) => { if (TourKey(e.Key)) e.Handled = true; };
    }

    /// <summary>
    /// Keys while a tour runs: Esc stops it, Enter / Space / → skip to the next step, and
    /// every other key is swallowed so it can't reach the app underneath.
    /// </summary>
    private bool TourKey(Key k)
    {
        var ctx = _tour;
        if (ctx == null)
            return false;
        // System keys, such as Alt combinations, are handed back to the window and never
        // swallowed.
        if (k == Key.System)
            return false;
        if (k == Key.Escape)
        {
            StopTour("Esc");
            return true;
        }
        // The skip keys also fall through to return true, so they never reach the app underneath.
        if (k is Key.Enter or Key.Space or Key.Right)
            ctx.Skip();
        return true;
    }

    private void StopTour(string why)
    {
        var ctx = _tour;
        // Only the first stop counts. A second Esc or click after cancelling keeps the first
        // reason and doesn't cancel twice.
        if (ctx == null || ctx.Cts.IsCancellationRequested)
            return;
        ctx.StopReason = why;
        ctx.Cts.Cancel();
    }


    #endregion
}
