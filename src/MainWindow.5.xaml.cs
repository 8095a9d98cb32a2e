using System.Net.Http;
using System.Text.Json;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Resources;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;


namespace Recall;

/// <summary>The Memory Day calendar: a month grid where every day that has any
/// memory shows its block count. Picking a day opens it in the 1st, or in
/// Working History when the calendar was opened from the Trail pill. Every
/// result lands in the working log.</summary>
public partial class MainWindow
{
    private void OpenDayCalendar(FrameworkElement anchor)
    {
        var sw = Stopwatch.StartNew();
        _calChains = DayChains();
        long active = ActiveChainId();
        // Preselect the day whose chain is on screen (an opened day) — else no
        // day, and the grid opens on today's month.
        _calDay = _calForTrail
            ? _trailDay
            : _calChains.Where(kv => kv.Value == active).Select(kv => (DateTime?)kv.Key)
                        .FirstOrDefault();
        var d = _calDay ?? DateTime.Today;
        _calMonth = new DateTime(d.Year, d.Month, 1);

        _calHost ??= BuildCalCard();
        if (_calEyebrowNote != null)   // where picking a day will land
            _calEyebrowNote.Text = _calForTrail ? "shows in Working History" : "opens in the 1st";
        CalPaint(0);

        // The calendar is a POPUP, StaysOpen, so every click inside it lands
        // normally; a window click-away hook closes it.
        _calPopup ??= new Popup
        {
            AllowsTransparency = true, StaysOpen = true,
            Placement = PlacementMode.Relative, PlacementTarget = RootGrid,
            PopupAnimation = PopupAnimation.None
        };
        // The same popup and card are reused on every open; only the child and the offsets change.
        _calPopup.Child = _calHost;
        // The picker keeps its natural size and floats just below-left of its
        // entry point — it opens next to what you clicked.
        var at = anchor.IsVisible
            ? anchor.TranslatePoint(new Point(0, anchor.ActualHeight), RootGrid)
            : new Point(60, 120);
        // The offsets shift the card by its 22-pixel inset and a small gap, so the visible ring
        // sits just below the anchor.
        _calPopup.HorizontalOffset = at.X - 22 - 6;
        _calPopup.VerticalOffset = at.Y + 8 - 22;
        if (_calForTrail && anchor.IsVisible)
        {
            // From the Trail 📅 pill: open OUTWARD-TO-THE-LEFT with its right edge
            // on the pill's right edge, growing UP ABOVE it. MEASURE the popup
            // first — its real desired size is only known once laid out. Both
            // offsets clamp to 0 so it never runs past the window's edge.
            _calHost.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var tp = anchor.TranslatePoint(new Point(anchor.ActualWidth, 0), RootGrid);
            // Clamping at 0 keeps the card from moving past the left or top of RootGrid.
            _calPopup.HorizontalOffset = Math.Max(0, tp.X - _calHost.DesiredSize.Width + 22 + 6);
            _calPopup.VerticalOffset = Math.Max(0, tp.Y - _calHost.DesiredSize.Height - 8 + 22);
        }
        _calPopup.IsOpen = true;
        // The window-level handlers are attached once. Opening the calendar again must not stack
        // duplicate key and click handlers.
        if (!_calHooked)
        {
            _calHooked = true;
            PreviewKeyDown += CalPreviewKey;
            // Click-away: a click anywhere in the window closes it, except on the
            // buttons that open it (the popup itself is its own window).
            PreviewMouseDown += (_, ev) =>
            {
                if (_calPopup?.IsOpen != true) return;
                // Clicks on the buttons that open the calendar are ignored here, so the button's
                // own click handling is not undone by this close.
                bool inCal = ev.OriginalSource is Visual v
                             && (PrimaryCalendarBtn.IsAncestorOf(v)
                                 || (_trailCalPill?.IsAncestorOf(v) ?? false));
                if (!inCal) CloseDayCalendar();
            };
            // Switching to another app closes it too.
            Deactivated += (_, _) => CloseDayCalendar();
        }
        // The ring puffs out from the top-left — scale up + lift into place —
        // instead of a cold fade.
        if (_calRing is { } ring)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var grow = new TransformGroup();
            var s = new ScaleTransform(0.96, 0.96);
            var t = new TranslateTransform(0, -10);
            grow.Children.Add(s); grow.Children.Add(t);
            // The origin sits near the top-left, so the grow comes out from that corner rather
            // than the centre.
            ring.RenderTransformOrigin = new Point(0.15, 0);
            ring.RenderTransform = grow;
            ring.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease });
            s.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(230)) { EasingFunction = ease });
            s.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(230)) { EasingFunction = ease });
            t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-10, 0, TimeSpan.FromMilliseconds(230)) { EasingFunction = ease });
        }
        Log.Write($"[calendar] open on {_calMonth:MMMM yyyy} ({_calChains.Count} day chains"
                  + (_calDay is { } dd ? $", the 1st shows {dd:yyyy-MM-dd}" : "") + $") in {sw.ElapsedMilliseconds}ms");
    }

    private void CloseDayCalendar()
    {
        if (_calPopup is { IsOpen: true }) _calPopup.IsOpen = false;
    }

    /// <summary>In-panel keyboard: ←/→ step to the previous/next remembered day,
    /// ↑/↓ (or PgUp/PgDn) hop a month, Home hops to today, Enter/Esc closes.</summary>
    private void CalPreviewKey(object sender, KeyEventArgs e)
    {
        if (_calPopup?.IsOpen != true) return;
        switch (e.Key)
        {
            case Key.Left:  CalStep(-1); break;
            case Key.Right: CalStep(+1); break;
            case Key.Up: case Key.PageUp:
                CalShowMonth(_calMonth.AddMonths(-1), -1); break;
            case Key.Down: case Key.PageDown:
                CalShowMonth(_calMonth.AddMonths(+1), +1); break;
            case Key.Home: CalJumpToday(); break;
            case Key.Escape: case Key.Enter:
                CloseDayCalendar(); break;
            default: return;
        }
        // Only the handled keys are marked handled; any other key returns early and reaches the
        // window as usual.
        e.Handled = true;
    }

    /// <summary>← / → : the previous/next DAY THAT HAS MEMORY — skipping empty
    /// days (a 14-day gap is one keypress, not fourteen). Starts from the picked
    /// day, else from today.</summary>
    private void CalStep(int dir)
    {
        // With no picked day, stepping back starts from tomorrow, so a remembered today is still
        // found by the strict "< from" test; stepping forward starts from today and skips it.
        var from = _calDay ?? DateTime.Today.AddDays(dir < 0 ? 1 : 0);
        DateTime next = dir < 0
            ? _calChains.Keys.Where(d => d < from).OrderByDescending(d => d).FirstOrDefault()
            : _calChains.Keys.Where(d => d > from).OrderBy(d => d).FirstOrDefault();
        // default(DateTime) means neither search found a day, so the footer reports the edge
        // instead of picking.
        if (next != default) CalPick(next);
        else CalFoot(dir < 0 ? "That's your first remembered day" : "That's your newest day");
    }

    /// <summary>Pick today.</summary>
    private void CalJumpToday() => CalPick(DateTime.Today);

    /// <summary>Pick a day. On the plain calendar: load that day's chain in the
    /// 1st. In TRAIL DAY mode (Ledger header pill): show that day in Working
    /// History. Either way the grid repaints IN PLACE (the puck eases there when
    /// the month stays) and the popup stays open.</summary>
    private void CalPick(DateTime day)
    {
        day = day.Date;
        if (_calForTrail)                    // day mode — view that day's Ledger
        {
            // Day mode ONLY shows what's REMEMBERED (and today).
            if (day != DateTime.Today && !_calChains.ContainsKey(day))
            {
                CalFoot($"{day:ddd, MMM d} · nothing remembered");
                return;
            }
            var prevD = _calDay;             // the day you were ON
            _calDay = day;                   // mark it / slide the puck
            var bt = new DateTime(day.Year, day.Month, 1);
            // A pick in another month turns the page with a slide that follows the direction of
            // time.
            if (bt != _calMonth) CalShowMonth(bt, bt < _calMonth ? -1 : 1);
            else { CalPaintCells(); CalMovePuck(prevD is { } ob && ob.Year == day.Year && ob.Month == day.Month); }
            // The panel repaints at once; Working History loads behind it after
            // the panel has painted. Gen-guarded so mashed picks can't reveal a
            // stale day.
            CalFootLoaded();
            // Each pick bumps the generation. A queued load whose generation has been overtaken
            // drops out, so only the last of several quick picks reaches Working History.
            int tgen = ++_calLoadGen;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (tgen != _calLoadGen) return;
                ShowTrailDay(day);
                Log.Write($"[calendar] {day:yyyy-MM-dd} → Working History ({(_trailDayOpened ? "opened" : "everything")})");
            }));
            return;
        }
        // Today resolves to today's chain, creating it on the spot; any other
        // memory-less day just says so — we never CREATE a chain for a day the
        // user has no memory of.
        long id = _calChains.TryGetValue(day, out long hit) ? hit : 0;
        // Only today may create a chain. The new id is cached into _calChains so later paints and
        // steps treat today as remembered.
        if (id <= 0 && day == DateTime.Today)
        {
            id = _store.GetOrCreateTodayChain().Id;
            _calChains[day] = id;
        }
        if (id <= 0)
        {
            CalFoot($"{day:ddd, MMM d} · nothing remembered");
            return;
        }
        // No browsing days mid-capture — the calendar just reminds here.
        if (_autoCapture)
        {
            CalFoot("⏸ Pause recording to browse your days");
            return;
        }
        // While the 1st is pinned to another chain, a pick would fight the pin.
        if (_pinnedChainId > 0 && _pinnedChainId != id)
        {
            CalFoot("📌 The 1st is pinned to a chain — unpin it to browse your days");
            return;
        }
        var prevDay = _calDay;
        _calDay = day;   // the picked day is highlighted
        // Months are kept as their 1st day, so comparing month starts decides whether to turn the
        // page or only repaint.
        var bm = new DateTime(day.Year, day.Month, 1);   // compare at MONTH granularity (1st = month start)
        if (bm != _calMonth)
        {
            // Crossing into another month: repaint the grid but keep the popup
            // open, with the new month's day already lit.
            CalShowMonth(bm, bm < _calMonth ? -1 : 1);
        }
        else
        {
            CalPaintCells();
            // The puck eases only when the earlier pick was in the same month; otherwise it is
            // placed without motion.
            CalMovePuck(prevDay is { } prev && prev.Year == day.Year && prev.Month == day.Month);
        }
        // The popup stays up through the jump too.
        CalFootLoaded();
        // The panel repaints to the new day the instant you pick (above), and the
        // day MOUNTS in the 1st after it has painted. The footer is the delivery
        // check. Gen-guarded so mashing Enter jumps once, to the LAST pick.
        int gen = ++_calLoadGen;
        // Background priority lets the repainted grid render before the heavier chain load runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // Checked inside the callback, not at queue time, because newer picks may arrive while
            // this one waits.
            if (gen != _calLoadGen) return;   // a newer jump already superseded this one
            var sw = Stopwatch.StartNew();
            ShowTopicChain(id, _store.GetChain(id)?.Title ?? Store.DayTitle(day));
            _dayCursor = day;
            // Real verification: did the 1st actually land on the picked day?
            // A no-op or a vanished chain is caught in the log AND the UI.
            bool landed = ActiveChainId() == id;
            Log.Write($"[calendar] {day:yyyy-MM-dd} → 1st{(landed ? "" : " — did NOT land")} in {sw.ElapsedMilliseconds}ms");
            if (!landed) CalFoot("That day couldn't open in the 1st just now");
        }));
    }

    /// <summary>Navigate the grid to another month (arrows / keyboard), painting
    /// in place with a short slide in the step's direction.</summary>
    private void CalShowMonth(DateTime month, int dir)
    {
        _calMonth = new DateTime(month.Year, month.Month, 1);
        CalPaint(dir);
    }

    /// <summary>Repaint the month header + the grid for _calMonth: block counts
    /// for the shown days, the month's subtitle, the arrows, the cells and the
    /// puck.</summary>
    private void CalPaint(int dir)
    {
        if (_calGrid is null) return;         // nothing to paint into
        var sw = Stopwatch.StartNew();
        _calMonthText!.Text = _calMonth.ToString("MMMM");   // the big month label
        _calYearText!.Text = _calMonth.ToString("yyyy");
        var end = _calMonth.AddMonths(1);
        // The grid always shows 6 weeks, 42 cells, starting on the Sunday on or before the 1st.
        // Counts are fetched for that whole span so neighbouring-month cells have numbers too.
        var first = CalGridStart();               // leading days back to Sunday
        var last = first.AddDays(42);
        // Count exactly the chains the grid will light up.
        var chainIds = _calChains.Where(kv => kv.Key >= first && kv.Key < last)
                                 .Select(kv => kv.Value).ToList();
        // When counting fails, an empty map still lets the grid paint, with every count read as 0.
        try { _calCounts = _store.CountBlocksIn(chainIds); }
        catch (Exception ex) { _calCounts = new Dictionary<long, int>(); Log.Write("[calendar] counts: " + ex.Message); }
        var inMonth = _calChains.Where(kv => kv.Key >= _calMonth && kv.Key < end)
                                .Select(kv => kv.Value).ToList();
        int daysHere = inMonth.Count;
        int blocksHere = inMonth.Sum(i => _calCounts.TryGetValue(i, out var n) ? n : 0);
        _calSub!.Text = daysHere == 0
            ? $"Nothing remembered in {_calMonth:MMMM} — ‹ › to step"
            : $"{daysHere} day{(daysHere == 1 ? "" : "s")} remembered · {blocksHere:N0} block{(blocksHere == 1 ? "" : "s")}";
        // The arrows enable only when a remembered day, or the current month, lies past that edge,
        // so browsing never leaves the range that has something to show.
        bool earlier = _calChains.Keys.Any(d => d < _calMonth);
        // The next arrow also stays live up to the current month, so you can reach today even when
        // no later day is remembered.
        bool later = _calChains.Keys.Any(d => d >= end)
                     || end <= new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        CalArrow(_calPrev!, earlier);   // dimmed at the edges — every lit day is reachable
        CalArrow(_calNext!, later);
        CalPaintCells();
        CalMovePuck(false);   // no ease — a month turn re-seats the puck on its new cell
        CalFootLoaded();      // idle state: blurb / loaded day / empty note

        // Every month step slides the grid in the step's direction (page-swipe
        // travel) with a quick eased fade behind it.
        if (dir != 0)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var g = new TranslateTransform(28 * dir, 0);
            _calGrid!.RenderTransform = g;
            g.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(28 * dir, 0, TimeSpan.FromMilliseconds(210)) { EasingFunction = ease });
            _calGrid.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.15, 1, TimeSpan.FromMilliseconds(210)) { EasingFunction = ease });
        }
        // Paints with no month step are logged only when they are slow, which keeps the log quiet.
        if (dir != 0 || sw.ElapsedMilliseconds > 30)
            Log.Write($"[calendar] {_calMonth:MMMM yyyy}: {daysHere} days, {blocksHere} blocks, painted in {sw.ElapsedMilliseconds}ms");
    }

    /// <summary>Month-edge arrows dim when there is nothing past that edge —
    /// the calendar is bounded by your own memory; dimmed = disabled.</summary>
    private static void CalArrow(System.Windows.Controls.Button b, bool on) { b.IsEnabled = on; b.Opacity = on ? 1 : 0.28; }

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so a month starting on Wednesday (3) backs up 3 days.
    /// </summary>
    private DateTime CalGridStart() => _calMonth.AddDays(-(int)_calMonth.DayOfWeek); // Sunday-start cal

    /// <summary>(Re)build the 42-cell day grid for _calMonth — leading/trailing days
    /// from the neighbouring months included, so a month reads as a page. Only
    /// the puck survives the clear.</summary>
    private void CalPaintCells()
    {
        var g = _calGrid;
        // Removing from the end keeps the indices of the cells still to be checked valid. The puck
        // is skipped so it can ease between repaints.
        for (int i = g.Children.Count - 1; i >= 0; i--)
            if (!ReferenceEquals(g.Children[i], _calPuck)) g.Children.RemoveAt(i);

        var end = _calMonth.AddMonths(1);
        // The floor of 1 keeps the heat division from hitting zero when the month has no counts,
        // or only zero counts.
        int max = Math.Max(1, _calChains.Where(kv => kv.Key >= _calMonth && kv.Key < end)
            .Select(kv => _calCounts.TryGetValue(kv.Value, out var n) ? n : 0).DefaultIfEmpty(0).Max());
        var start = CalGridStart();
        for (int i = 0; i < 42; i++)
        {
            var dd = start.AddDays(i);
            bool outside = dd < _calMonth || dd >= end;
            var cell = CalCell(dd, max, outside);
            // The cells sit on a 51-pixel pitch: 46-pixel faces with a 5-pixel gutter, 7 columns
            // by 6 rows.
            Canvas.SetLeft(cell, i % 7 * 51);
            Canvas.SetTop(cell, i / 7 * 51);
            g.Children.Add(cell);
        }
    }

    /// <summary>One day cell — a square with a touch of radius. Remembered days
    /// in the month get a cool fill tinted by how busy they were plus a faint
    /// outline, today wears a copper outline, and hovering dips the cell and
    /// brightens its outline. Clicking a remembered day (or today) picks it.</summary>
    private FrameworkElement CalCell(DateTime d, int max, bool outside = false)
    {
        bool has = _calChains.TryGetValue(d, out var chainId);
        int n = has && _calCounts.TryGetValue(chainId, out var c) ? c : 0;
        bool isToday = d == DateTime.Today;
        // Outside days never count as picked, so a picked day that also appears as a
        // neighbouring-month cell is lit only on its in-month cell.
        bool isOn = _calDay == d && !outside;  // the puck marks the day; outside days never "wear" it
        bool future = d > DateTime.Today;
        // A day's weight vs the busiest day of the month (sqrt so one huge day
        // can't flatten the quiet ones); it ramps the fill toward the busy colour.
        double heat = has ? Math.Sqrt((double)n / max) : 0;
        // Linear blend from the cool channel toward the busy one. Example: Ramp(38, 94) at heat
        // 0.5 is 38 + 56 * 0.5 = 66.
        byte Ramp(byte cool, byte busy) => (byte)(cool + (busy - cool) * heat);

        var num = new TextBlock
        {
            Text = d.Day.ToString(), FontSize = outside ? 13 : 15,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            FontWeight = has && !outside ? FontWeights.Bold : FontWeights.Normal,
            // Neighbouring-month days stay recessed until the page turns to
            // them; a remembered one reads "a day to step to".
            Foreground = Ui.Brush(isOn ? "#FFFFFF" : outside ? (has ? "#6D7BA3" : "#2C3447")
                : has ? "#EEF3FF" : isToday ? "#F7A070" : future ? "#3A4459" : "#56627C")
        };
        var stack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        stack.Children.Add(num);
        if (outside && has)      // the distant-day dot: quiet violet
            stack.Children.Add(new Ellipse
            { Width = 4, Height = 4, Fill = Ui.Brush("#8B6CF0"),
              Margin = new Thickness(0, 2, 0, 0),
              HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        else if (has)            // the cool day count — quiet heatmap
            stack.Children.Add(new TextBlock
            {
                Text = n >= 1000 ? $"{n / 1000.0:0.#}k" : n.ToString(),
                FontSize = 9.5, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0),
                Foreground = Ui.Brush(isOn ? "#E9E2FF" : "#9FB0D0")
            });

        // Resting fill: cool grey for remembered days, ramped by their heat;
        // everything else stays clear.
        Brush fill = Brushes.Transparent;
        if (has && !isOn && !outside)
            fill = CalFrozen(new LinearGradientBrush(
                Color.FromRgb(Ramp(38, 94), Ramp(46, 72), Ramp(69, 214)),
                Color.FromRgb(Ramp(31, 72), Ramp(39, 54), Ramp(59, 176)), 90));
        var face = new Border
        {
            Width = 46, Height = 46, CornerRadius = new CornerRadius(12),
            Child = stack, Background = fill,
            BorderBrush = Ui.Brush(isToday ? "#F0763A" : has && !isOn && !outside ? "#33FFFFFF" : "#00FFFFFF"),
            BorderThickness = new Thickness(isToday ? 1.6 : has && !isOn && !outside ? 1 : 0),
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(1, 1)
        };

        string label = !has ? (isToday ? "Today · nothing yet — click to open it" : $"{d:ddd, MMM d} · nothing remembered")
            : $"{d:ddd, MMM d} · {n:N0} block{(n == 1 ? "" : "s")}{(isOn ? (_calForTrail ? " · in Working History" : " · on the 1st") : (_calForTrail ? " — click to see it" : " — click to load"))}";

        // The cells cannot take focus, so arrow keys stay with the window-level preview handler
        // instead of moving focus between cells.
        var cell = new System.Windows.Controls.Button { Template = CalBare(), Content = face, Focusable = false,
            Width = 46, Height = 46, Cursor = (has || isToday) ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow };
        AutomationProperties.SetName(cell, $"{d:yyyy-MM-dd}");
        // Visual hover dip.
        cell.MouseEnter += (_, _) =>
        {
            var ts = (ScaleTransform)face.RenderTransform;
            var dip = new CubicEase { EasingMode = EasingMode.EaseOut };
            // The scale is set to the start value before animating, so each hover replays the full
            // dip from 0.95.
            ts.ScaleX = ts.ScaleY = 0.95;
            ts.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.95, 1.03, TimeSpan.FromMilliseconds(85)) { EasingFunction = dip });
            ts.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.95, 1.03, TimeSpan.FromMilliseconds(85)) { EasingFunction = dip });
            face.BorderBrush = Ui.Brush(has || isToday ? "#66FFFFFF" : "#33FFFFFF");
        };
        cell.MouseLeave += (_, _) => { if (!ReferenceEquals(_hoverPanel, cell)) HideTooltip(); };
        // Only remembered days and today get a click handler, which matches the hand cursor.
        if (has || isToday)
            cell.Click += (_, _) => CalPick(d);
        return cell;
    }
}
