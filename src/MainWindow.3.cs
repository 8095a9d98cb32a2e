/*
 * Drives the window's day-based calendar views and seeds example content for new users. A dev
 * command renders the month card to a PNG, or opens, closes or picks a day on it. The day strip
 * and its picker grid step between daily chains, using the date-to-chain map that DayChains builds
 * into _dayChains; OpenDay then activates the chosen day's chain. On a fresh vault,
 * SeedDemoChainsOnce imports pictures from a folder beside the executable, plus PDFs generated
 * from text, into three example chains; the "demo:seeded" and "demo:labeled" settings keep this
 * and the later relabel to a single run. The Film helpers load bitmaps, measure element centres
 * and build demo tiles that are never persisted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;

namespace Recall;

public partial class MainWindow
{
    // ---------- dev:cal — calendar test doors ----------

    /// <summary>Drive the calendar for screenshots: dev:calshot [yyyy-MM-dd] renders the month
    /// card (the active chain's day by default) to %LOCALAPPDATA%\TotalRecall\calshot.png;
    /// dev:cal open|close toggles the panel; dev:cal yyyy-MM-dd picks a day.</summary>
    private string CalendarDoor(string q)
    {
        // The first token is the verb and the second is the argument; any later tokens reach only
        // TrailDayDoor, which receives the whole token array.
        var toks = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string verb = toks[0].ToLowerInvariant();
        string arg = toks.Length > 1 ? toks[1] : "";
        // For "dev:cal", TrailDayDoor is asked first, and a non-null reply ends the command; a
        // null reply falls through to the open, close and date handling below.
        if (verb == "dev:cal" && TrailDayDoor(verb, toks) is string mocked) return mocked;
        if (verb == "dev:calshot")
        {
            // The card is about to be detached from the popup and rendered standalone, so the
            // command refuses to run while the popup is showing it.
            if (_calPopup?.IsOpen == true) return "calshot: the calendar is open — close it first";
            _calChains = DayChains();
            long active = ActiveChainId();
            // The puck day is the argument's date when it parses; otherwise it is the first day
            // whose chain is the active one. The nullable cast makes FirstOrDefault yield null
            // rather than DateTime.MinValue when the active chain is not daily.
            _calDay = DateTime.TryParse(arg, out var pick) ? pick.Date
                      : _calChains.Where(kv => kv.Value == active).Select(kv => (DateTime?)kv.Key).FirstOrDefault();
            // With no puck day the card shows today's month; a puck of 2025-03-17 gives _calMonth
            // 2025-03-01.
            var month = (_calDay ?? DateTime.Today);
            _calMonth = new DateTime(month.Year, month.Month, 1);
            // The card is built once and then reused by every later shot and pick.
            if (_calHost == null) _calHost = BuildCalCard();
            if (_calPopup != null) _calPopup.Child = null;       // capture the card, not a window
            CalPaint(0);
            // Passing null removes any running opacity animation, so the Opacity and transform set
            // next show the ring at rest instead of mid-animation.
            _calRing.BeginAnimation(OpacityProperty, null);
            _calRing.Opacity = 1;
            _calRing.RenderTransform = Transform.Identity;
            // The card is not laid out by a live window here, so it is measured unconstrained,
            // arranged at its desired size and updated; this gives ActualWidth and ActualHeight
            // real values for the bitmap.
            _calHost!.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _calHost.Arrange(new Rect(_calHost.DesiredSize));
            _calHost.UpdateLayout();
            // an element-rendered shot takes the rem zoom so the calendar carries the same scale as the GUI.
            double calZoom = RemZoomDefault;
            // Pixel size is the layout size times the zoom, rounded up, and the DPI is 96 times
            // the zoom, so one layout unit covers zoom pixels. A 300×280 card at zoom 1.25 gives a
            // 375×350 bitmap at 120 DPI.
            var rtb = new RenderTargetBitmap(
                (int)Math.Ceiling(_calHost.ActualWidth  * calZoom),
                (int)Math.Ceiling(_calHost.ActualHeight * calZoom),
                96 * calZoom, 96 * calZoom, PixelFormats.Pbgra32);
            // The flat rectangle is rendered first so the card composites over a solid colour; the
            // order of the two Render calls matters.
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen()) dc.DrawRectangle(Ui.Brush("#E8ECF6"), null,
                new Rect(0, 0, _calHost.ActualWidth, _calHost.ActualHeight));
            rtb.Render(dv);                                      // backdrop — card corners stay clean
            rtb.Render(_calHost);
            // Nothing here creates the TotalRecall folder, so File.Create needs it to exist
            // already.
            string outP = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "TotalRecall", "calshot.png");
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = File.Create(outP)) enc.Save(fs);
            // The reply reports the file, the month shown, the puck day or "none", and the card's
            // size in layout units.
            return $"calshot → {outP} ({_calMonth:MMMM yyyy}, puck {_calDay?.ToString("yyyy-MM-dd") ?? "none"}, {_calHost.ActualWidth:0}×{_calHost.ActualHeight:0})";
        }
        // Opening raises a Click on the primary calendar button so the normal handler does the
        // work; the reply then says whether the popup actually ended up open.
        if (arg == "open") { if (!_slidOut) return "cal: the panel is away — slide it out first";
            PrimaryCalendarBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, PrimaryCalendarBtn));
            return "cal: opened " + (_calPopup?.IsOpen == true); }
        if (arg == "close") { CloseDayCalendar(); return "cal: closed"; }
        // Any other argument that parses as a date (current culture) picks that day, with the card
        // built and the chain map refreshed first.
        if (DateTime.TryParse(arg, out var d))
        {
            if (_calHost == null) _calHost = BuildCalCard();
            _calChains = DayChains();
            // picked without the popup open: the card is marked as the trail's.
            if (_calPopup?.IsOpen != true) _calForTrail = true;
            CalPick(d);
            return $"cal: picked {d:yyyy-MM-dd}";
        }
        // Unrecognised arguments get the usage line.
        return "cal: dev:calshot [yyyy-MM-dd] · dev:cal open|close|yyyy-MM-dd";
    }

    // ---------- day strip: yesterday / tomorrow / pick ----------

    /// <summary>Daily chains that still carry their native autobuild label ("Month d yyyy"), so the
    /// strip works from the day itself; renamed daily chains are found through the day the store
    /// still records for them.</summary>
    private Dictionary<DateTime, long> DayChains()
    {
        // The map runs from calendar date, with no time part, to the id of that day's daily chain.
        var map = new Dictionary<DateTime, long>();
        try
        {
            foreach (var c in _store.GetChainsOfKind(ChainKind.Daily))
            {
                // Titles are parsed exactly, so "March 7 2025" maps 2025-03-07. The first chain to
                // claim a day keeps it. A title that fails to parse, or parses to an
                // already-claimed day, falls to the store's recorded day, and that branch
                // overwrites any earlier entry.
                if (DateTime.TryParseExact(c.Title.Trim(), "MMMM d yyyy",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var d)
                    && !map.ContainsKey(d.Date))
                    map[d.Date] = c.Id;
                else if (_store.DayOfRenamedChain(c.Id) is DateTime rd)
                    map[rd.Date] = c.Id;
            }
        }
        catch (Exception ex) { Log.Write("DayChains: " + ex.Message); }
        // Any store failure is logged, and the map built so far, possibly empty, is returned
        // instead of throwing.
        return map;
    }

    /// <summary>
    /// Comparisons use DateTime.Today, which has no time part, so d must be a bare date to match
    /// "Today" or "Yesterday". Other days in the current year read like "Tue, Mar 4", tomorrow
    /// included; other years read like "Mar 4, 2024". Both use the current culture.
    /// </summary>
    private static string DayLabel(DateTime d)
    {
        DateTime today = DateTime.Today;
        if (d == today) return "Today";
        if (d == today.AddDays(-1)) return "Yesterday";
        if (d.Year != today.Year) return d.ToString("MMM d, yyyy");
        return d.ToString("ddd, MMM d");
    }

    /// <summary>The strip for the active chain: visible when it has a date, which becomes the
    /// cursor; yesterday/tomorrow arrows span daily chains; the middle button opens the picker.</summary>
    private void PaintDayStrip(long activeId)
    {
        try
        {
            // The map is re-read on each paint, so OpenDay and the arrow handlers see the latest
            // days.
            _dayChains = DayChains();
            // With no match, FirstOrDefault returns a default pair whose Value is 0, so a chain id
            // of 0 counts as "not on a daily chain".
            var mine = _dayChains.FirstOrDefault(kv => kv.Value == activeId);
            bool onDaily = mine.Value != 0;
            // Off a daily chain the cursor keeps its previous day, so the label and arrows still
            // work from there.
            if (onDaily) _dayCursor = mine.Key;

            // The label lives inside the button's template, so it is looked up there by name; if
            // it is missing, the text is left as it was.
            var label = DayPick.Template.FindName("DayPickText", DayPick) as TextBlock;
            if (label != null) label.Text = DayLabel(_dayCursor);
            DayPick.Background = Ui.Brush(onDaily ? "#D6C7F0" : "Transparent");
            DayPick.Foreground = Ui.Brush("#5E3FA0");
            DayStrip.BorderBrush = Ui.Brush(onDaily ? "#B9A4E6" : "#DDD4F0");

            // Each arrow is enabled only when some mapped day lies strictly before or after the
            // cursor; disabled arrows are dimmed to 35% opacity.
            DayPrev.IsEnabled = _dayChains.Keys.Any(d => d < _dayCursor);
            DayNext.IsEnabled = _dayChains.Keys.Any(d => d > _dayCursor);
            DayPrev.Opacity = DayPrev.IsEnabled ? 1 : 0.35;
            DayNext.Opacity = DayNext.IsEnabled ? 1 : 0.35;
        }
        catch (Exception ex) { Log.Write("PaintDayStrip: " + ex.Message); }
    }

    private void OpenDay(DateTime d)
    {
        // Stripping the time is needed because the map keys are bare dates.
        d = d.Date;
        // The map is built only if none was ever loaded; otherwise the one from the last paint or
        // grid build is reused.
        _dayChains ??= DayChains();
        // An unmapped today has its chain fetched or created by the store. Any other unmapped day
        // yields 0, which shows "Nothing was captured" and leaves the cursor and popup as they
        // were.
        long id = _dayChains.TryGetValue(d, out var cid) ? cid
                  : (d == DateTime.Today ? _store.GetOrCreateTodayChain().Id : 0);
        if (id <= 0)
        {
            ShowUpperInstructions("📅 Nothing was captured on ", DayLabel(d), false);
            return;
        }
        _dayCursor = d;
        DayPopup.IsOpen = false;
        Activate(new ChainHist(id));
        ShowUpperInstructions("📅 ", DayLabel(d) + " — " + Store.DayTitle(d), false);
    }

    private void DayPrev_Click(object sender, RoutedEventArgs e)
    {
        _dayChains ??= DayChains();
        // The nearest earlier day is the largest key below the cursor. When there is none,
        // FirstOrDefault returns default(DateTime), and the check treats that as "no day".
        var prev = _dayChains.Keys.Where(d => d < _dayCursor).OrderByDescending(d => d).FirstOrDefault();
        if (prev != default)
            OpenDay(prev);
    }

    private void DayNext_Click(object sender, RoutedEventArgs e)
    {
        _dayChains ??= DayChains();
        // This mirrors DayPrev_Click: it takes the smallest key above the cursor, with
        // default(DateTime) meaning there is none.
        var next = _dayChains.Keys.Where(d => d > _dayCursor).OrderBy(d => d).FirstOrDefault();
        if (next != default)
            OpenDay(next);
    }

    private void DayPick_Click(object sender, RoutedEventArgs e)
    {
        // A second click on the middle button closes the picker.
        if (DayPopup.IsOpen) { DayPopup.IsOpen = false; return; }
        // The picker always opens on the cursor's month, whatever month it showed last time.
        _dayMonth = new DateTime(_dayCursor.Year, _dayCursor.Month, 1);
        BuildDayGrid();
        DayPopup.IsOpen = true;
    }

    /// <summary>
    /// The month arrows move only the displayed month; the cursor and the active chain are
    /// untouched.
    /// </summary>
    private void DayMonthPrev_Click(object sender, RoutedEventArgs e) { _dayMonth = _dayMonth.AddMonths(-1); BuildDayGrid(); }
    private void DayMonthNext_Click(object sender, RoutedEventArgs e) { _dayMonth = _dayMonth.AddMonths(1); BuildDayGrid(); }

    private void BuildDayGrid()
    {
        // The grid re-reads the map so its marks match the store at the moment it is drawn.
        _dayChains = DayChains();
        DayMonthTitle.Text = _dayMonth.ToString("MMMM yyyy");
        DayGrid.Children.Clear();
        long activeId = ActiveChainId();

        // The 1st's weekday gives the count of blank 30-px spacers; a month starting on a
        // Wednesday gets three before day 1.
        int firstWeekday = (int)_dayMonth.DayOfWeek;               // Sunday = 0
        for (int i = 0; i < firstWeekday; i++)
            DayGrid.Children.Add(new Border { Height = 30 });

        int days = DateTime.DaysInMonth(_dayMonth.Year, _dayMonth.Month);
        int withChains = 0;
        for (int d = 1; d <= days; d++)
        {
            var date = new DateTime(_dayMonth.Year, _dayMonth.Month, d);
            // cid is meaningful only when has is true; isActive checks has before comparing it.
            bool has = _dayChains.TryGetValue(date, out long cid);
            bool isToday = date == DateTime.Today;
            bool isActive = has && cid == activeId;
            if (has) withChains++;

            var numText = new TextBlock
            {
                Text = d.ToString(), FontSize = 11.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontWeight = has ? FontWeights.Bold : FontWeights.Normal,
                Foreground = Ui.Brush(isActive ? "#FFFFFF" : has ? "#5E3FA0" : "#B8B4C4"),
            };
            var stack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            stack.Children.Add(numText);
            // The dot is Hidden rather than Collapsed, so cells with and without chains keep the
            // same height.
            stack.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 4, Height = 4, Margin = new Thickness(0, 1, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Fill = Ui.Brush(isActive ? "#FFFFFF" : "#E1662B"),
                Visibility = has ? Visibility.Visible : Visibility.Hidden,
            });
            // Today gets an orange border even with nothing captured. Only days with a chain, or
            // today, get the hand cursor and a tooltip.
            var cell = new Border
            {
                Height = 30, Margin = new Thickness(1.5), CornerRadius = new CornerRadius(7), Child = stack,
                Background = Ui.Brush(isActive ? "#7E57C2" : has ? "#F1ECFA" : "Transparent"),
                BorderBrush = Ui.Brush(isToday ? "#E1662B" : "Transparent"),
                BorderThickness = new Thickness(isToday ? 1.4 : 0),
                Cursor = (has || isToday) ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                ToolTip = has ? "Open " + Store.DayTitle(date) : (isToday ? "Today — nothing captured yet; opens today's chain" : null),
            };
            // Only these cells react to the mouse. Clicking an empty today goes through OpenDay,
            // which creates today's chain.
            if (has || isToday)
            {
                var when = date;
                // The hover colour skips the active cell so its filled background stays; leaving
                // restores the same background the cell was built with.
                cell.MouseEnter += (o, _) => { if (!isActive) ((Border)o).Background = Ui.Brush("#E3DAF5"); };
                cell.MouseLeave += (o, _) => { if (!isActive) ((Border)o).Background = Ui.Brush(has ? "#F1ECFA" : "Transparent"); };
                // Marking the event handled stops the click from bubbling past the cell.
                cell.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; OpenDay(when); };
            }
            DayGrid.Children.Add(cell);
        }

        // The count pluralises by hand: 1 gives "1 day with chains", 3 gives "3 days with chains".
        DayGridNote.Text = withChains > 0
            ? $"{withChains} day{(withChains == 1 ? "" : "s")} with chains · click one to open it"
            : "no days with chains this month — step with ◂ ▸";
    }

    // ---------- onboarding: example chains ----------

    private static DemoChain[] DemoChains => _demoChains ??= MakeDemoChains();

    /// <summary>
    /// Each example holds a folder key, a title, a word list appended to every block's OcrText for
    /// search, and (file name, text) pairs for its PDFs. Some texts are taken from FilmPdfText by
    /// key. The DemoChains property builds the array once.
    /// </summary>
    private static DemoChain[] MakeDemoChains() => new[]
    {
        new DemoChain("cabin-build", "🔨 Cabin build (example)",
            "example cabin build building construction lumber wood framing deck roof tools saw woods",
            new[]
            {
                ("Lumber order.pdf",
@"Lumber Order
Pine Ridge Building Supply · pick-up Saturday 8 AM

- 2x6 x 8 ft studs, 64: $512.00
- 3/4 in plywood subfloor, 22 sheets: $990.00
- 2x10 x 12 ft joists, 18: $468.00
- Framing nails, 50 lb box: $89.00
- Hurricane ties, 40: $56.00

Total: $2,115.00

Note: deliver the plywood first — the deck goes down before the walls."),
            }),
        new DemoChain("fishing-trip", "🎣 Fishing trip (example)",
            "example fishing fish trip lake bass trout boat canoe dock rod lure tackle campfire catch trophy",
            new[]
            {
                ("Fishing licence.pdf",
@"Fishing Licence
Season 2026 · recreational angling

Valid: April 1 – December 31
Zone: Lakes & rivers, region 4
Daily limit: 5 trout, 4 bass

Keep this with you while fishing."),
            }),
        new DemoChain("lasagna-night", "🍝 Lasagna night (example)",
            "example lasagna dinner recipe cooking food pasta kitchen family supper",
            new[]
            {
                ("Grandma's lasagna.pdf", FilmPdfText["recipe"]),
                ("Grocery receipt - Oct 12.pdf", FilmPdfText["receipt"]),
            }),
    };

    /// <summary>The demo-chain picture folder shipped beside the exe (DemoChains, one subfolder per chain).</summary>
    private static string DemoDir => Path.Combine(AppContext.BaseDirectory, "DemoChains");

    /// <summary>
    /// Only .jpg and .png files count. They are sorted by file name, ignoring case, so numeric
    /// prefixes set the order. A missing folder gives an empty list.
    /// </summary>
    private static List<string> DemoPictures(string folder)
    {
        string dir = Path.Combine(DemoDir, folder);
        if (!Directory.Exists(dir)) return new List<string>();
        return Directory.EnumerateFiles(dir)
            .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                     || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>▸ "01-mower.jpg" → "Mower.jpg" (the photographer's order isn't interesting).</summary>
    private static string DemoNiceName(string file)
    {
        // Only a dash-separated prefix made entirely of digits is dropped. "2_big-fish.PNG" has
        // the prefix "2_big", which is kept, and becomes "2 big fish.png"; the extension is always
        // lowercased.
        string stem = Path.GetFileNameWithoutExtension(file);
        int dash = stem.IndexOf('-');
        if (dash > 0 && stem.Substring(0, dash).All(char.IsDigit)) stem = stem.Substring(dash + 1);
        stem = stem.Replace('-', ' ').Replace('_', ' ').Trim();
        if (stem.Length > 0) stem = char.ToUpperInvariant(stem[0]) + stem.Substring(1);
        return stem + Path.GetExtension(file).ToLowerInvariant();
    }

    private static List<string> DemoPdfs(DemoChain c)
    {
        var paths = new List<string>();
        // The PDFs are written under the user profile in one folder per example, named by its
        // Folder key.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                  ".totalrecall-open", "demo", c.Folder);
        try
        {
            Directory.CreateDirectory(dir);
            foreach (var (name, text) in c.Pdfs)
            {
                string full = Path.GetFullPath(Path.Combine(dir, name));
                // An existing file is reused as is and never regenerated, even if its text in
                // MakeDemoChains has changed.
                if (!File.Exists(full)) TextPdf.Create(text, full);
                paths.Add(full);
            }
        }
        catch (Exception ex) { Log.Write("[demo] pdf: " + ex.Message); }
        return paths;
    }

    /// <summary>First run on a FRESH vault: three example chains, each a few pictures plus a PDF or
    /// two, copied into the library with thumbnails made in the background. A vault that already
    /// has blocks is never touched and is marked "skipped"; a seeded vault only gets relabeled.</summary>
    private void SeedDemoChainsOnce()
    {
        try
        {
            // Any non-empty stamp means the question was settled on an earlier run, so only the
            // relabel path remains.
            string? seeded = _store.GetSetting("demo:seeded");
            if (seeded is { Length: > 0 }) { RelabelDemoChainsOnce(seeded); return; }
            int total = _store.CountAllBlocks();
            // Seeding needs a vault created during this process, or one with no blocks at all.
            // Otherwise a stamp starting with "skipped" is written, which RelabelDemoChainsOnce
            // reads as not date-stamped.
            if (!Store.VaultBornThisProcess && total > 0)
            { _store.SetSetting("demo:seeded", "skipped — vault already had " + total + " blocks"); return; }
            // No stamp is written here, so a later run with the folder present will still seed.
            if (!Directory.Exists(DemoDir)) { Log.Write("[demo] no DemoChains folder beside the build — nothing seeded"); return; }

            int seeded2 = 0;
            var built = new List<string>();
            foreach (var c in DemoChains)
            {
                var pics = DemoPictures(c.Folder);
                var docs = DemoPdfs(c);
                var files = pics.Concat(docs).ToList();
                // An example with neither pictures nor PDFs gets no chain at all.
                if (files.Count == 0) continue;
                long chainId = _store.GetOrCreateChainByExactTitle(c.Title, ChainKind.Topic);
                foreach (string p in files)
                {
                    try
                    {
                        string dest = _store.ImportFileCopy(p);
                        string nice = DemoNiceName(p);
                        Block img = BuildImportedBlock(nice, dest, p);
                        // The name, chain title and word list go into OcrText so that searches for
                        // those terms find the example blocks.
                        img.OcrText = $"{Path.GetFileNameWithoutExtension(nice)} — {c.Title} — {c.Words}";
                        // Creation times cycle over 1 to 9 days ago by running count: block 0 gets
                        // 1 day, block 8 gets 9, and block 9 wraps back to 1.
                        img.CreatedUtc = DateTime.UtcNow.AddDays(-(seeded2 % 9) - 1);
                        _store.AddBlock(img, chainId);
                        ThumbnailInBackground(img, dest);
                        seeded2++;
                    }
                    catch (Exception ex) { Log.Write("[demo] import: " + ex.Message); }
                }
                built.Add($"{c.Title} ({chainId})");
            }
            // Both stamps are written even when nothing was imported, so seeding is never retried
            // on this vault.
            _store.SetSetting("demo:seeded", DateTime.UtcNow.ToString("o"));
            _store.SetSetting("demo:labeled", DateTime.UtcNow.ToString("o"));   // fresh examples carry the marker from the start
            Log.Write($"[demo] demo chains seeded on a new vault — {seeded2} block(s): {string.Join(", ", built)}");

            // Only when blocks were added do the list reload and the status line announce the
            // examples.
            if (seeded2 > 0)
            {
                Reload(false);
                Status.Text = "🧺 Three EXAMPLE chains are here to play with — Cabin build, Fishing trip, Lasagna night. "
                            + "✕ on a chain deletes it when you're done.";
            }
        }
        catch (Exception ex) { Log.Write("[demo] seeding: " + ex.Message); }
    }

    /// <summary>Vaults seeded before the example marker: rename the stock example chains in place,
    /// once, so they carry "(example)". Only vaults whose seed stamp is a date qualify; chains the
    /// user has already renamed are left alone.</summary>
    private void RelabelDemoChainsOnce(string seeded)
    {
        bool vaultIsNew = seeded.Length > 0 && char.IsDigit(seeded[0]); // our stamps are dates; legacy values say "skipped"
        // A vault already carrying "demo:labeled" has been relabeled, or was seeded with the
        // marker, and is left alone.
        if (!vaultIsNew || _store.GetSetting("demo:labeled") is { Length: > 0 }) return;
        int n = 0;
        foreach (var c in DemoChains)
        {
            // The stock title without the marker is what an unlabeled vault would still carry.
            string bare = c.Title.Replace(" (example)", "");
            // If no chain has the bare title, for example because the user renamed or deleted it,
            // the example is skipped.
            if (_store.FindChainByTitle(bare) is not long id) continue;
            var chain = _store.GetChain(id);
            if (chain == null || chain.Title != bare) continue;     // already renamed or marked — leave it alone
            _store.RenameChain(id, c.Title);
            n++;
        }
        // The marker is written even when nothing was renamed, so this runs at most once per
        // vault.
        _store.SetSetting("demo:labeled", DateTime.UtcNow.ToString("o"));
        Log.Write($"[demo] {n} example chain(s) relabeled \"(example)\"");
        // The chain list is reloaded only if a title actually changed.
        if (n > 0) Reload(false);
    }

    /// <summary>A BitmapImage decoded to a width, loaded at once and frozen.</summary>
    private static BitmapImage FilmBitmap(string path, int decodeWidth)
    {
        var bmp = new BitmapImage();
        // Only the width is set, so WPF scales the height to keep the aspect ratio. OnLoad reads
        // the whole file at EndInit, so the file is not left open.
        bmp.BeginInit();
        bmp.UriSource = new Uri(path);
        bmp.DecodePixelWidth = decodeWidth;
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        // Freezing makes the bitmap immutable, which lets it be used from threads other than the
        // one that made it.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>An element's centre in the world's coordinates; (960, 540) when it can't be measured.</summary>
    private static Point FilmMid(FrameworkElement el, FrameworkElement world)
    {
        try
        {
            // The element's bounds are mapped into world's coordinate space. TransformToAncestor
            // throws when el is not inside world, and the catch returns the fixed point.
            var r = el.TransformToAncestor(world).TransformBounds(new Rect(0, 0, el.ActualWidth, el.ActualHeight));
            return new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        }
        catch { return new Point(960, 540); }
    }

    /// <summary>The screen point of the tile CURRENTLY at a lane index, measured when asked;
    /// (960, 540) when the lane has no live container for it.</summary>
    private static Func<Point> FilmTileAt(ItemsControl lane, int i, FilmCam cam, FrameworkElement world)
    {
        // The lookup runs each time the returned function is called, not when it is created, so it
        // follows whichever container currently sits at index i.
        return () =>
        {
            // ContainerFromIndex returns null when no container exists for that index, which leads
            // to the fixed fallback point.
            if (lane.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement fe)
                return new Point(960, 540);
            return cam.ToScreen(FilmMid(fe, world));
        };
    }

    /// <summary>A lone demo tile: a synthetic, never-persisted block with its chain's title and accent.</summary>
    private static BlockVM FilmDemoTile(string file, string? thumb, string chainTitle, Brush accent, long fakeChain)
    {
        // The id is -980000 minus the file's hash modulo 15000, so it falls between -994999 and
        // -980000; two files can land on the same id.
        var vm = new BlockVM(new Block
        {
            Id = -980000 - Math.Abs(file.GetHashCode()) % 15000,       // never persisted
            Title = DemoNiceName(file),
            AppName = file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? "PDF" : "Image",
            Proc = "", Target = file, WindowTitle = file, OcrText = "",
            CreatedUtc = DateTime.UtcNow.AddDays(-12),
            ScreenshotPath = thumb,                                     // null = no thumbnail
        });
        // The fake chain id and accent tie the tile to its example chain for display only.
        vm.HomeChainTitle = chainTitle;
        vm.HomeChainId = fakeChain;
        vm.ChainAccent = accent;
        return vm;
    }

    /// <summary>The demo tiles of every example chain, pictures then PDFs, keyed by the chain's folder.</summary>
    private async Task<Dictionary<string, List<BlockVM>>> FilmDemoTiles()
    {
        // one accent per chain, for pictures and PDFs alike
        string[] accents = { "#C9792B", "#2D7FB8", "#C2453B" };
        // FilmDemoTiles indexes accents by chain position, so accents needs at least as many
        // entries as DemoChains.
        var all = new Dictionary<string, List<BlockVM>>();
        string thumbDir = Path.Combine(_store.DataDir, "helpfilm", "thumbs");
        for (int i = 0; i < DemoChains.Length; i++)
        {
            var c = DemoChains[i];
            var list = new List<BlockVM>();
            // Pictures get no thumbnail path. Every tile of chain i carries the fake chain id -100
            // - i: -100, -101 and -102.
            foreach (string f in DemoPictures(c.Folder))
                list.Add(FilmDemoTile(f, null, c.Title, Ui.Brush(accents[i]), -100 - i));
            // DemoPdfs writes any missing PDF first. Each PDF thumbnail is then awaited in turn,
            // with 640 passed to ThumbGen, so they are generated one after another.
            foreach (string p in DemoPdfs(c))
                list.Add(FilmDemoTile(p, await ThumbGen.GenerateAsync(p, thumbDir, 640),
                                      c.Title, Ui.Brush(accents[i]), -100 - i));
            // Tiles are keyed by the chain's Folder, and within each list the pictures come before
            // the PDFs.
            all[c.Folder] = list;
        }
        return all;
    }
}
