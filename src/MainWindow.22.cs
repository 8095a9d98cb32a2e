using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FontWeights = System.Windows.FontWeights;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Recall;

public partial class MainWindow : Window
{
    /// <summary>Checks the covers music blocks wear against the file's own art, then the web. A dry
    /// run only reports; with <paramref name="fix"/> a snapshot is written first and covers change.</summary>
    private string MusicArtAudit(bool fix)
    {
        // Only one audit runs at a time; the flag is cleared in the finally block, so a failed run
        // never leaves it set.
        if (_artAuditRunning) return "already running";
        _artAuditRunning = true;
        // The work (69: AuditMusicArtAsync, which clears the flag when done) runs in the background
        // and the method returns at once; results arrive as [musicart] log lines.
        _ = Task.Run(() => AuditMusicArtAsync(fix));
        return fix ? "fix started — see [musicart] lines" : "dry run started — see [musicart] lines";
    }

    /// <summary>Puts snapshotted song covers back on blocks that have lost theirs.</summary>
    private string MusicArtRestore(string snapPath)
    {
        try
        {
            var dir = _store.DataDir;
            // With no path given, the latest snapshot is taken; names sort by their text, so the
            // newest one comes last only if the name after the prefix sorts in time order.
            if (snapPath.Length == 0)
                snapPath = Directory.GetFiles(dir, "musicart-snapshot-*.json")
                    .OrderByDescending(f => f).FirstOrDefault() ?? "";
            if (snapPath.Length == 0 || !File.Exists(snapPath)) return "no snapshot found";
            using var doc = JsonDocument.Parse(File.ReadAllText(snapPath));
            int put = 0, gone = 0;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                long id = el.GetProperty("id").GetInt64();
                string? shot = el.GetProperty("shot").GetString();
                // Entries whose saved cover file no longer exists are skipped and counted neither
                // as put back nor as left.
                if (string.IsNullOrEmpty(shot) || !File.Exists(shot)) continue;
                var cur = _store.GetBlock(id);
                // don't resurrect a block the user closed in between, or re-fill one
                // the sweep has since replaced — restore covers GONE artwork only
                if (cur == null || !string.IsNullOrEmpty(cur.ScreenshotPath)) { gone++; continue; }
                // The block is given state 1 along with its cover path.
                _store.UpdateScreenshotPath(id, shot);
                _store.SetPosterState(id, 1);
                put++;
            }
            Log.Write($"[musicart] restore from {Path.GetFileName(snapPath)}: {put} cover(s) put back, {gone} left as they are now");
            return $"{put} put back";
        }
        catch (Exception ex) { Log.Write("[musicart] restore: " + ex.Message); return ex.Message; }
    }

    /// <summary>Looks a song's cover up on the web from its title, path and OCR text.</summary>
    private static Task<byte[]?> FetchSongCover(Block b, string path)
    {
        var (album, artist, track) = PhoneSongParts(b.Title, path, b.OcrText ?? "");
        return PosterFetch.FetchMusicAsync(artist, track, album);
    }

    /// <summary>The picture embedded in a media file, pulled out with ffmpeg; null when there
    /// is none, when ffmpeg is missing or when it takes too long.</summary>
    private static byte[]? EmbeddedCover(string path)
    {
        if (!VideoKit.Available) return null;
        // A unique temp file name keeps concurrent extractions from overwriting each other; the
        // finally block deletes it on every path.
        var tmp = Path.Combine(Path.GetTempPath(), $"ll_cover_{Guid.NewGuid():N}.jpg");
        try
        {
            var psi = new ProcessStartInfo(VideoKit.FfmpegPath)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
            };
            // Only the first video stream is taken, which holds the embedded picture, as one
            // frame, scaled to at most 600 wide with an even height kept in proportion.
            foreach (var arg in new[] { "-v", "quiet", "-y", "-i", path, "-an", "-map", "0:v:0", "-frames:v", "1", "-vf", "scale='min(600,iw)':-2", tmp })
                psi.ArgumentList.Add(arg);
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            // Stderr is redirected, so it is read to the end before waiting; otherwise a full pipe
            // could block ffmpeg and the wait would time out.
            proc.StandardError.ReadToEnd();
            // After 15 seconds ffmpeg and its child processes are killed and no cover is returned.
            if (!proc.WaitForExit(15000))
            {
                try { proc.Kill(true); } catch { }
                return null;
            }
            if (proc.ExitCode != 0 || !File.Exists(tmp)) return null;
            var bytes = File.ReadAllBytes(tmp);
            // Output of 1000 bytes or less is treated as no picture.
            return bytes.Length > 1000 ? bytes : null;
        }
        catch { return null; }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>Builds the Working History's own day row once: the switch between everything
    /// and only what was opened, and the calendar pill with its ✕ back to now.</summary>
    void BuildTrailCalendar()
    {
        // Built once; a second call returns at once, and nothing is built if the chip row is not
        // inside a Grid.
        if (_trailCalRow != null) return;
        if (TrailKinds.Parent is not Grid trailGrid) return;
        // The primary calendar button is hidden because the trail gets its own pill.
        PrimaryCalendarBtn.Visibility = Visibility.Collapsed;

        _trailCalText = new TextBlock
        {
            Text = "CALENDAR", FontSize = 11, FontWeight = FontWeights.Black,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
        };
        var icon = new Image
        {
            Width = 15, Height = 15, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        try { icon.Source = (ImageSource)FindResource("CalendarIcon"); } catch { }
        _trailCalClear = new Border
        {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Margin = new Thickness(8, 0, 0, 0),
            Cursor = Cursors.Hand, Background = Ui.Brush("#26FFFFFF"),
            Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Back to now — your usual Working History",
            Child = new TextBlock
            {
                Text = "✕", FontSize = 10, FontWeight = FontWeights.Black, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        _trailCalClear.MouseEnter += delegate { _trailCalClear.Background = Ui.Brush("#E1662B"); };
        _trailCalClear.MouseLeave += delegate { _trailCalClear.Background = Ui.Brush("#26FFFFFF"); };
        // Marking the click handled keeps it from also reaching the pill around the ✕ and
        // reopening the calendar.
        _trailCalClear.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowTrailDay(null); };
        _trailCalPill = new Border
        {
            Height = 30, CornerRadius = new CornerRadius(15), Padding = new Thickness(12, 0, 6, 0),
            Margin = new Thickness(8, 0, 0, 0),
            Background = Ui.Brush("#1AFFFFFF"), BorderBrush = Ui.Brush("#33FFFFFF"), BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand, ToolTip = "Calendar — pick a day and the Working History shows just that day",
            Child = new StackPanel
            {   // the day and its ✕ live in the one pill
                Orientation = Orientation.Horizontal,
                Children = { icon, _trailCalText, _trailCalClear },
            },
        };
        _trailCalPill.MouseEnter += delegate { DressTrailCalPill(true); };
        _trailCalPill.MouseLeave += delegate { DressTrailCalPill(false); };
        _trailCalPill.MouseLeftButtonUp += (_, e) => { e.Handled = true; TrailCalendar_Click(); };
        _trailSwAll = SwitchLabel("Everything");
        _trailSwOpened = SwitchLabel("Opened");
        _trailDayThumb = new Border
        {
            Width = TrailSwSeg, Height = 24, CornerRadius = new CornerRadius(12), HorizontalAlignment = HorizontalAlignment.Left,
            Background = new LinearGradientBrush(
                Color.FromRgb(0x2D, 0x6C, 0xDF),
                Color.FromRgb(0x5B, 0x3F, 0xE0), 0),
            RenderTransform = new TranslateTransform(0, 0), IsHitTestVisible = false,
        };
        var swGrid = new Grid { Width = 148 };
        swGrid.ColumnDefinitions.Add(new ColumnDefinition());
        swGrid.ColumnDefinitions.Add(new ColumnDefinition());
        var swAllHit = SwitchHit(_trailSwAll, "Everything from that day — the chains you filled, the files, sites and programs you spent real time in, and what was captured", false);
        var swOpenHit = SwitchHit(_trailSwOpened, "Only what you opened that day (ZalveMex keeps your last 120 openings)", true);
        Grid.SetColumn(swOpenHit, 1);
        swGrid.Children.Add(_trailDayThumb);
        // The thumb spans both columns and slides by TrailSwSeg, so its left edge reaches the
        // Opened cell.
        Grid.SetColumnSpan(_trailDayThumb, 2);
        swGrid.Children.Add(swAllHit);
        swGrid.Children.Add(swOpenHit);
        _trailDaySwitch = new Border
        {
            Height = 30, CornerRadius = new CornerRadius(15), Padding = new Thickness(2),
            Background = Ui.Brush("#14FFFFFF"), BorderBrush = Ui.Brush("#33FFFFFF"), BorderThickness = new Thickness(1),
            Child = swGrid, Visibility = Visibility.Collapsed,
        };
        _trailCalRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 9, 150, 0),
            Children = { _trailDaySwitch, _trailCalPill },
        };
        // The high z-index keeps the floating row above the trail contents it overlaps.
        Panel.SetZIndex(_trailCalRow, 60);
        // the calendar band is a floating pill, not a full-width belt above the chips
        trailGrid.Children.Add(_trailCalRow);
        // The bar is refitted whenever the fold, the grid or the calendar row changes size, since
        // any of them moves where the chips and the calendar meet.
        TrailFold.SizeChanged += delegate { SetupTrailBarCathedral(); QueueFitTrailBar(); };
        if (TrailFold.ActualWidth > 0) SetupTrailBarCathedral();
        trailGrid.SizeChanged += delegate { QueueFitTrailBar(); };
        _trailCalRow.SizeChanged += delegate { QueueFitTrailBar(); };
        DressTrailDaySwitch(false);
        QueueFitTrailBar();
    }

    /// <summary>Fits the trail bar once per layout pass, however many size changes arrive.</summary>
    void QueueFitTrailBar()
    {
        if (_fitQueued) return;
        _fitQueued = true;
        // Posting at Loaded priority runs the fit after layout has settled, so ActualWidth and the
        // measured sizes are current; the flag is cleared before fitting so a size change made by
        // the fit can queue one more pass.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => { _fitQueued = false; FitTrailBar(); });
    }

    void FitTrailBar()
    {
        try
        {
            if (_trailCalRow == null || TrailKinds.Parent is not Grid bar || bar.ActualWidth <= 0) return;
            // Both chip widths are measured only once, by briefly putting the chips into each mode
            // and then back into the current one; a zero width means not yet measured and triggers
            // the pass again.
            if (_chipsFullW <= 0 || _chipsCompactW <= 0)
            {   // measure the chip row both with names and glyphs-only, once
                SetChipsCompact(false);
                TrailKinds.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                _chipsFullW = TrailKinds.DesiredSize.Width;
                SetChipsCompact(true);
                TrailKinds.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                _chipsCompactW = TrailKinds.DesiredSize.Width;
                SetChipsCompact(_chipsCompact);
            }
            _trailCalRow.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var total = bar.ActualWidth;
            var calLeft = total - _trailCalRow.Margin.Right - _trailCalRow.DesiredSize.Width;
            var chipLeft = TrailKinds.Margin.Left;
            // Compact mode is chosen from the full-width chip size, so the chips stay compact
            // until their full names would fit again; switching on the current width would flip
            // back and forth.
            var bandWide = chipLeft + _chipsFullW + LaneArrowGap > calLeft;
            if (bandWide != _chipsCompact) { _chipsCompact = bandWide; SetChipsCompact(bandWide); }
            // the title shows only when both the chips and the calendar leave the centre free
            var chipRight = chipLeft + (_chipsCompact ? _chipsCompactW : _chipsFullW) + LaneArrowGap;
            bool centered = chipRight <= total / 2 - 175 && total / 2 + 175 + LaneArrowGap <= calLeft;
            double want = centered ? 1 : 0;
            // An animation still holding Opacity keeps reporting its own value, so a running one
            // is restarted even when the opacity already looks right, or an old fade could land on
            // the wrong value.
            if (Math.Abs(TrailInnerTitle.Opacity - want) > 0.01 || TrailInnerTitle.HasAnimatedProperties)
                TrailInnerTitle.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(want, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            TrailInnerTitle.IsHitTestVisible = centered;
        }
        catch (Exception ex) { Log.Write("[trailday] fit: " + ex.Message); }
    }

    void SetChipsCompact(bool compact)
    {   // compact chips show just the glyph; the name moves into the tooltip
        foreach (var border in TrailKinds.Children.OfType<Border>())
            if (border.Tag is string key && border.Child is StackPanel sp
                && sp.Children.Count >= 2 && sp.Children[1] is TextBlock tb)
            {
                var kd = TrailKindDefs.FirstOrDefault(d => d.Item1 == key);
                if (kd.Item1 == null) continue;
                tb.Text = compact ? kd.Item2 : kd.Item2 + " " + kd.Item3;
                border.Padding = compact ? new Thickness(6, 2, 7, 2) : new Thickness(7, 2, 8, 2);
                border.ToolTip = (compact ? kd.Item3 + " — " : "") + kd.Item4 + " — click to hide or show them";
            }
    }

    static TextBlock SwitchLabel(string text) => new()
    {
        Text = text, FontSize = 10.5, FontWeight = FontWeights.Bold,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };

    Border SwitchHit(TextBlock label, string tip, bool opened)
    {
        var seg = new Border
        {   // transparent fill so the whole cell takes the click
            Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = tip,
            Child = label, Height = 24,
        };
        seg.MouseEnter += delegate { if (_trailDayOpened != opened) label.Foreground = Brushes.White; };
        // Leaving a segment repaints both labels to undo the hover white without moving the thumb.
        seg.MouseLeave += delegate { DressTrailDaySwitch(false); };
        seg.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // Clicking the segment already chosen does nothing, so no reload or scroll reset
            // happens.
            if (_trailDayOpened == opened) return;
            _trailDayOpened = opened;
            DressTrailDaySwitch(true);
            ViewedScroll.ScrollToHorizontalOffset(0);
            RefreshViewedTrail();
            SayTrailDay();
        };
        return seg;
    }

    /// <summary>The calendar pill's dress — blue while an old day is on, calm white on the
    /// live day; a little brighter on hover.</summary>
    void DressTrailCalPill(bool hover)
    {
        if (_trailCalPill == null) return;
        bool day = _trailDay != null;
        _trailCalPill.Background = Ui.Brush(day
            ? (hover ? "#4A2D6CDF" : "#332D6CDF")
            : (hover ? "#2EFFFFFF" : "#1AFFFFFF"));
        _trailCalPill.BorderBrush = Ui.Brush(day ? "#8C9CC5FF" : "#33FFFFFF");
    }

    /// <summary>Paint the two segments, and slide the thumb onto the current one when
    /// <paramref name="animate"/> (clicks only — a plain repaint just sets it).</summary>
    void DressTrailDaySwitch(bool animate)
    {
        if (_trailDayThumb == null || _trailSwAll == null || _trailSwOpened == null) return;
        // The thumb sits at 0 for Everything and one segment width to the right for Opened.
        double to = _trailDayOpened ? TrailSwSeg : 0;
        var tr = (TranslateTransform)_trailDayThumb.RenderTransform;
        if (animate)
            tr.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(to, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        else { tr.BeginAnimation(TranslateTransform.XProperty, null); tr.X = to; }
        // the current segment reads white, the other one muted
        _trailSwAll.Foreground    = Ui.Brush(_trailDayOpened ? "#AEB8CC" : "#FFFFFF");
        _trailSwOpened.Foreground = Ui.Brush(_trailDayOpened ? "#FFFFFF" : "#AEB8CC");
    }

    /// <summary>The calendar pill toggles its own popup: clicking it while the popup is open
    /// for the Working History just closes it.</summary>
    void TrailCalendar_Click()
    {
        if (_calPopup?.IsOpen == true)
        {
            bool wasTrail = _calForTrail;
            CloseDayCalendar();
            // A popup open for something else is closed and then reopened for the trail, rather
            // than just closed.
            if (wasTrail) return;
        }
        _calForTrail = true;
        OpenDayCalendar(_trailCalPill);
    }

    /// <summary>Scope the Working History to one date, or back to now with null.</summary>
    void ShowTrailDay(DateTime? day)
    {
        // the same day again changes nothing
        if ((_trailDay?.Date == day?.Date)) return;
        // Only the date part is kept, so any time of day picks the same day.
        _trailDay = day?.Date;
        if (_trailCalText != null)
            _trailCalText.Text = _trailDay is { } d
                ? (d == DateTime.Today ? "TODAY"
                   : d == DateTime.Today.AddDays(-1) ? "YESTERDAY"
                   : d.ToString(d.Year == DateTime.Today.Year ? "ddd, MMM d" : "MMM d, yyyy").ToUpperInvariant())
                : "CALENDAR";
        if (_trailCalClear != null)
            _trailCalClear.Visibility = _trailDay == null ? Visibility.Collapsed : Visibility.Visible;
        if (_trailCalPill != null)
            _trailCalPill.ToolTip = _trailDay is { } d2
                ? $"Showing {d2:dddd, MMMM d} — click for another day · ✕ goes back to now"
                : "Calendar — pick a day and the Working History shows just that day";
        DressTrailCalPill(_trailCalPill?.IsMouseOver == true);
        // Every change of date, including back to now, resets the switch to Everything.
        _trailDayOpened = false;   // a fresh date starts on Everything
        // back to now clears the calendar's own pick
        if (_trailDay == null && _calForTrail)
        {
            _calDay = null;
            if (_calPopup?.IsOpen == true) { CalPaintCells(); CalMovePuck(animate: false); CalFootLoaded(); }
        }
        // A folded trail is opened when a day is picked, unless the peek is holding it.
        if (_trailFolded && _trailDay != null && !PeekHoldsTrail) SetTrailFolded(false, false, false);
        SayTrailDay();
        QueueFitTrailBar();
        // A day whose chains are not cached yet is loaded first; the load itself repaints, so this
        // call returns without refreshing twice.
        if (_trailDay is DateTime day2
            && (_trailDayChains is not { } cached || cached.Item1 != day2))
        {   // the day's chains are looked up off the UI thread; the load repaints when done
            _ = LoadTrailDayAsync(day2);
            return;
        }
        ViewedScroll.ScrollToHorizontalOffset(0);
        RefreshViewedTrail();
    }

    /// <summary>The chains filled on the scoped day — the day's own daily chain plus the
    /// ones filled in it — fetched off the UI thread and cached per date.</summary>
    async Task LoadTrailDayAsync(DateTime day)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The day is taken as local midnight and converted to UTC, so the range follows the
            // local day even across a clock change.
            var fromUtc = day.ToUniversalTime();
            var toUtc = day.AddDays(1).ToUniversalTime();
            var (dailyId, chains) = await OffUi(st =>
            {
                long daily = st.GetDailyChainForDate(day)?.Id ?? 0;
                var ids = new List<long>();
                // A daily chain id of 0 means none; Distinct keeps the daily chain from appearing
                // twice if it was also filled that day, and at most 16 filled chains are asked
                // for.
                if (daily > 0) ids.Add(daily);
                ids.AddRange(st.ChainsFilledBetween(fromUtc, toUtc, 16));
                var list = new List<Chain>();
                foreach (var id in ids.Distinct())
                    if (st.GetChain(id) is { } chain) list.Add(chain);
                return (daily, list);
            });
            // A result for a day that is no longer shown is dropped so it cannot overwrite the
            // newer pick.
            if (_trailDay != day) return;   // another day was picked meanwhile
            _trailDayChains = (day, dailyId, chains);
            Log.Write($"[trailday] {day:yyyy-MM-dd} chains looked up off the UI thread in {sw.ElapsedMilliseconds}ms ({chains.Count})");
        }
        catch (Exception ex)
        {
            Log.Write("[trailday] chains: " + ex.Message);
            if (_trailDay != day) return;
            // On failure an empty list is cached for the day, so the trail still repaints and the
            // same day is not looked up again at once.
            _trailDayChains = (day, 0, new List<Chain>());
        }
        ViewedScroll.ScrollToHorizontalOffset(0);
        RefreshViewedTrail();
    }

    /// <summary>Says in the status line which day the Working History shows, and how.</summary>
    void SayTrailDay()
    {
        if (_trailDay is not DateTime d)
        {
            Status.Text = "📅 Working History is back to now.";
            return;
        }
        var when = d == DateTime.Today ? "today"
            : d == DateTime.Today.AddDays(-1) ? "yesterday"
            : d.ToString("dddd, MMMM d");
        Status.Text = _trailDayOpened
            ? "📅 Working History: only what you opened " + when + " — ✕ on the date goes back to now."
            : "📅 Working History: everything from " + when + " — the chains you filled, the work you spent time on, what was captured. ✕ goes back to now.";
    }
}
