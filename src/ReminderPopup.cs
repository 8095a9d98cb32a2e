/*
 * Shows one captured block as a reminder window that slides in from the right edge of the work
 * area, pulls itself to the front and stays until a button closes it. The constructor fills the
 * text, the seven-day ribbon and the countdown from the optional Reminder, and stores the
 * callbacks that the buttons later call with the same block. When a reminder is given, a
 * one-second timer keeps the countdown and progress bar current until the window closes. The alarm
 * sound is stopped only when the last open popup closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Recall;

/// The reminder pop‑up: slides in over the desktop, forces itself to the front,
/// then stays until you act on it.
public partial class ReminderPopup : Window
{
    /// <summary>
    /// Every button callback receives this block, and Open_Click hands it to BlockOpener.
    /// </summary>
    private readonly Block              _block;
    /// <summary>
    /// Null means an immediate, one-off reminder: no countdown, no ribbon, and the clock timer is
    /// never started.
    /// </summary>
    private readonly Reminder?          _rem;
    /// <summary>
    /// Called with the block and a snooze length in minutes; always at least 1 when a chip is
    /// clicked.
    /// </summary>
    private readonly Action<Block, int>? _snooze;
    private readonly Action<Block>?      _done;
    private readonly Action<Block>?      _gotIt;
    private readonly Action<Block>?      _retire;
    private readonly DateTime?          _nextUtc;   // the next visit, if there is one
    /// <summary>
    /// Drives UpdateClock once a second; started only in the reminder branch and stopped when the
    /// window closes.
    /// </summary>
    private readonly DispatcherTimer    _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// True for the three seconds after the first Retire click; a second click in that window
    /// commits.
    /// </summary>
    private bool _retireArmed;

    public ReminderPopup(Block block, Reminder? rem = null, Action<Block, int>? snooze = null,
                         Action<Block>? done = null, Action<Block>? gotIt = null,
                         Action<Block>? retire = null)
    {
        InitializeComponent();
        _block = block; _rem = rem;
        _snooze = snooze;
        _done = done;
        _gotIt = gotIt; _retire = retire;

        TitleText.Text = block.Title;
        SubText.Text = $"{block.AppName}  ·  captured {block.CreatedLocal:MMM d, h:mm tt}";

        if (rem is not null)
        {
            CadenceBig.Text = rem.Repeat switch
            {
                ReminderRepeat.Daily   => "COMES AROUND EVERY DAY",
                ReminderRepeat.Weekly  => "COMES AROUND EVERY " + rem.DueUtc.ToLocalTime().DayOfWeek.ToString().ToUpperInvariant(),
                ReminderRepeat.Weekday  => "COMES AROUND EVERY WEEKDAY",
                ReminderRepeat.Monthly  => "COMES AROUND THE " + Ordinal(rem.DueUtc.ToLocalTime().Day) + " OF EACH MONTH",
                ReminderRepeat.Hourly   => rem.EveryMinutes >= 120
                    ? $"COMES AROUND EVERY {rem.EveryMinutes / 60} HOURS"
                    : "COMES AROUND EVERY HOUR",
                ReminderRepeat.Minutes  => $"COMES AROUND EVERY {rem.EveryMinutes} MINUTES",
                _ => "ONE VISIT ONLY",
            };
            // Must run before BuildWeekRibbon and UpdateClock, which both read _nextUtc.
            _nextUtc = NextOccurrence(rem);
            BuildWeekRibbon(rem);
            var due = rem.DueUtc.ToLocalTime();
            ScheduleText.Text = rem.Repeat != ReminderRepeat.None
                ? $"knocks at {due:h:mm tt} · next visit {_nextUtc?.ToLocalTime():dddd, MMM d}"
                : $"was set for {due:MMM d, h:mm tt} — after this visit it rests";
            // With no next visit there is nothing to count down to, so the clock row is hidden;
            // UpdateClock then returns at once.
            if (_nextUtc is null) { NextLabel.Text = "THIS IS THE LAST VISIT"; ClockRow.Visibility = Visibility.Collapsed; }
            UpdateClock();
            // The tick lambda captures this window, so the timer must be stopped on close, which
            // the Closed handler does.
            _tick.Tick += (_, _) => UpdateClock();
            _tick.Start();
        }
        else
        {
            CadenceBig.Text = "A REMINDER, RIGHT NOW";
            ClockRow.Visibility  = Visibility.Collapsed;
            NextLabel.Visibility = Visibility.Collapsed;
        }

        // A button whose callback was not supplied is hidden, so its click handler is never
        // reached.
        if (_gotIt is null) GotItBtn.Visibility = Visibility.Collapsed;
        if (_retire is null) RetireBtn.Visibility = Visibility.Collapsed;

        var face = MainWindow.FacePathOf(block);
        if (face is not null) Shot.Source = ShotCrypto.LoadBitmap(face, decodeWidth: 1400);
        // A PDF reads far better zoomed in, anchored at the top (its header).
        if (string.Equals(block.AppName, "PDF", StringComparison.OrdinalIgnoreCase))
        {
            Shot.RenderTransformOrigin = new System.Windows.Point(0.5, 0.0);
            ShotZoom.ScaleX = ShotZoom.ScaleY = 1.5;
        }

        Loaded += (_, _) => FlyIn();
        Closed += (_, _) =>
        {
            _tick.Stop();
            // Closed runs while this window may still be listed, so it is excluded by reference;
            // the alarm stops only if no other ReminderPopup is open.
            if (!Application.Current.Windows.OfType<ReminderPopup>().Any(w => !ReferenceEquals(w, this)))
                AlarmSound.StopAlarm();
        };
    }

    static DateTime? NextOccurrence(Reminder rem) => ReminderMath.Next(rem);

    /// <summary>
    /// The 11–13 check comes first so 11, 12 and 13 get TH; otherwise the last digit decides: 1
    /// gives 1ST, 22 gives 22ND, 23 gives 23RD, 24 gives 24TH.
    /// </summary>
    static string Ordinal(int d) => (d % 100) switch
    {
        11 or 12 or 13 => $"{d}TH",
        _ => d % 10 == 1 ? $"{d}ST" : d % 10 == 2 ? $"{d}ND" : d % 10 == 3 ? $"{d}RD" : $"{d}TH",
    };

    /// Seven day‑cells with the visiting days lit and the NEXT one highlighted —
    /// the cadence you opted into, at a glance, before you even act.
    void BuildWeekRibbon(Reminder rem)
    {
        WeekRibbon.Children.Clear();
        bool visitAware = rem.Repeat is ReminderRepeat.None or ReminderRepeat.Monthly;
        if (visitAware)       // a single date — show that date, not the week
        {
            // Falls back to the due date when there is no next visit, such as a one-off reminder
            // that has already fired.
            var pin = (_nextUtc ?? rem.DueUtc).ToLocalTime();
            WeekRibbon.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(9), Padding = new Thickness(13, 6, 13, 7),
                Background = Ui.Brush("#2A2113"), BorderBrush = Ui.Brush("#FFB347"), BorderThickness = new Thickness(1.6),
                Child = new TextBlock { Text = pin.ToString("MMM d").ToUpperInvariant(), FontSize = 15,
                                        FontWeight = FontWeights.Bold, Foreground = Ui.Brush("#FFE9C7") },
            });
            return;
        }
        var nextDay = _nextUtc?.ToLocalTime();
        var today = DateTime.Now.DayOfWeek;
        string[] letters = { "S", "M", "T", "W", "T", "F", "S" };
        // Cell i is cast straight to DayOfWeek, so the row runs Sunday (0) to Saturday (6),
        // matching the letters array.
        for (int i = 0; i < 7; i++)
        {
            var dow = (DayOfWeek)i;
            bool visits = rem.Repeat switch
            {
                ReminderRepeat.Daily => true,
                ReminderRepeat.Hourly or ReminderRepeat.Minutes => true,
                ReminderRepeat.Weekday => dow is not (DayOfWeek.Sunday or DayOfWeek.Saturday),
                ReminderRepeat.Weekly => dow == rem.DueUtc.ToLocalTime().DayOfWeek,
                _ => false,
            };
            // The 7-day limit keeps a matching weekday more than a week away from being marked as
            // the next visit.
            bool isNext = nextDay is not null && dow == nextDay.Value.DayOfWeek
                          && (nextDay.Value - DateTime.Now).TotalDays < 7;
            var cell = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                Margin = new Thickness(0, 0, 7, 0),
                Background = visits ? Ui.Brush("#7A4A16") : Ui.Brush("#131B2A"),
                BorderBrush = isNext ? Ui.Brush("#FFD54F") : visits ? Ui.Brush("#E1662B") : Ui.Brush("#22304A"),
                BorderThickness = new Thickness(isNext ? 2.4 : 1.2),
                ToolTip = isNext ? "the next visit" : visits ? "a visiting day" : null,
                Child = new TextBlock
                {
                    Text = letters[i], FontSize = 12.5,
                    FontWeight = dow == today ? FontWeights.ExtraBold : FontWeights.SemiBold,
                    Foreground = visits ? Ui.Brush("#FFE9C7") : Ui.Brush("#3A4A63"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            WeekRibbon.Children.Add(cell);
        }
    }

    void UpdateClock()
    {
        if (_nextUtc is not DateTime next) return;
        // Negative time left is clamped, so an overdue visit shows all zeros rather than negative
        // digits.
        var left = next - DateTime.UtcNow;
        if (left < TimeSpan.Zero) left = TimeSpan.Zero;
        // Days are truncated and the other cells show the remainder: 1 day 3 h 5 min 9 s left
        // reads 1, 03, 05, 09.
        CellDays.Text  = ((int)left.TotalDays).ToString();
        CellHours.Text = left.Hours.ToString("00");
        CellMins.Text  = left.Minutes.ToString("00");
        CellSecs.Text  = left.Seconds.ToString("00");
        // How much of THIS interval has already run — the gold bar fills toward the knock.
        if (_rem is not null && ProgressTrack.ActualWidth > 0)
        {
            // Fraction run from the due time to the next visit: due 09:00, next visit 09:00 the
            // next day, now 15:00 gives 6/24, so the bar fills a quarter of the track.
            double interval = (next - _rem.DueUtc).TotalSeconds;
            double elapsed  = (DateTime.UtcNow - _rem.DueUtc).TotalSeconds;
            // A non-positive interval is skipped so the ratio never divides by zero.
            if (interval > 0)
                IntervalFill.Width = Math.Clamp(elapsed / interval, 0, 1) * ProgressTrack.ActualWidth;
        }
    }

    void FlyIn()
    {
        var wa = SystemParameters.WorkArea;
        // FitToScreen ends with UpdateLayout, so ActualHeight below already reflects any shrunken
        // well when the window is centred vertically.
        FitToScreen(wa);
        Top = wa.Top + (wa.Height - ActualHeight) / 2;

        // Slide in from the right. Bring‑to‑front is ONE forced shot.
        double finalLeft = wa.Left + (wa.Width - Width) / 2;
        // Starts 20 px past the right edge, off screen, before the window is forced to the front,
        // so it does not flash at its final spot.
        Left = wa.Right + 20;
        Interop.ForceForeground(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        Activate();
        // The animation holds Left at finalLeft once it ends, sliding in over 380 ms and slowing
        // toward the end.
        BeginAnimation(LeftProperty, new System.Windows.Media.Animation.DoubleAnimation
        {
            From = wa.Right + 20,
            To = finalLeft, Duration = TimeSpan.FromMilliseconds(380),
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
        });
    }

    /// Keep the pop‑up INSIDE the visible work area. Width is capped, and the
    /// screenshot well is the flexible part that gives way.
    void FitToScreen(System.Windows.Rect wa)
    {
        double maxW = wa.Width * 0.92;
        // Caps width at 92% of the work area but never below 452: a 1366-wide area gives a cap of
        // about 1257, while a 400-wide area still gives 452.
        if (Width > maxW) Width = Math.Max(452, maxW);

        // 190 is reserved for everything around the well: a 1040-high work area leaves 956.8 − 190
        // = 766.8 for the well, which is never made smaller than 190.
        double wellBudget = wa.Height * 0.92 - 190;       // chrome + header + card chrome
        if (ShotWell.Height > wellBudget) ShotWell.Height = Math.Max(190, wellBudget);
        // Forces a layout pass so ActualHeight is current for FlyIn's centring.
        UpdateLayout();
        Log.Write($"Reminder popup: window {Width:0} × well {ShotWell.Height:0}");
    }

    /// <summary>
    /// Open and Done both close the window after their action, which in turn stops the clock and
    /// possibly the alarm.
    /// </summary>
    private void Open_Click(object sender, RoutedEventArgs e) { BlockOpener.Open(_block); Close(); }
    private void Done_Click(object sender, RoutedEventArgs e) { _done?.Invoke(_block); Close(); }

    private void Snooze_Click(object sender, RoutedEventArgs e)
    {
        // Chips are built once, on the first click; later clicks only reopen the popup with the
        // same chips.
        if (SnoozeChips.Children.Count == 0)
        {
            // Positive values are minutes; a negative value is minus a local clock hour, so -20
            // means 8 PM and -9 means 9 AM.
            var options = new (string, int)[]
            {
                ("5 min", 5), ("10 min", 10), ("30 min", 30), ("1 hour", 60), ("3 hours", 180),
                // <0 → a clock hour — tonight, or tomorrow morning.
                ("Tonight 8 PM", -20), ("Tomorrow 9 AM", -9),
            };
            foreach (var (label, min) in options)
            {
                // Each chip keeps its minutes in Tag, which the click handler unboxes as an int.
                var chip = new Button
                {
                    Content = label, Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(11, 5, 11, 5),
                    FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = Ui.Brush("#8FB7E8"), Tag = min,
                    Background = Ui.Brush("#1B2536"), BorderBrush = Ui.Brush("#33507A"), BorderThickness = new Thickness(1),
                    Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                        "<ControlTemplate TargetType=\"Button\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
                        "<Border x:Name=\"bd\" CornerRadius=\"9\" Background=\"{TemplateBinding Background}\" " +
                        "BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"1\" Padding=\"{TemplateBinding Padding}\">" +
                        "<ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border>" +
                        "<ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\">" +
                        "<Setter TargetName=\"bd\" Property=\"Background\" Value=\"#2D4568\"/>" +
                        "<Setter TargetName=\"bd\" Property=\"BorderBrush\" Value=\"#5A9BE8\"/>" +
                        "</Trigger></ControlTemplate.Triggers></ControlTemplate>"),
                };
                chip.Click += (_, _) =>
                {
                    int m = (int)chip.Tag;
                    if (m < 0)
                    {
                        int hour = -m;
                        var now = DateTime.Now;
                        var target = now.Date.AddHours(hour);
                        // An hour already passed today rolls to tomorrow: at 21:30, "Tonight 8 PM"
                        // targets 20:00 the next day, 1350 minutes away.
                        if (target <= now) target = target.AddDays(1);
                        // Rounded, then floored at 1 so the snooze callback never gets zero
                        // minutes.
                        m = Math.Max(1, (int)Math.Round((target - now).TotalMinutes));
                    }
                    // The popup is shut before the window closes and the callback is called with
                    // the resolved minutes.
                    SnoozePick.IsOpen = false;
                    _snooze?.Invoke(_block, m);
                    Close();
                };
                SnoozeChips.Children.Add(chip);
            }
        }
        SnoozePick.IsOpen = true;
    }

    /// "Got it" — acknowledged; what that means is up to the caller.
    private void GotIt_Click(object sender, RoutedEventArgs e) { _gotIt?.Invoke(_block); Close(); }

    /// Two clicks, on purpose: the first arms it (for three seconds), the second commits.
    private void Retire_Click(object sender, RoutedEventArgs e)
    {
        if (!_retireArmed)
        {
            _retireArmed = true;
            RetireLabel.Text = "SURE?";
            RetireSub.Text = "click again to retire it";
            // A fresh timer is made on each arming click and stops itself after one tick,
            // resetting the label and the armed flag.
            var revert = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            revert.Tick += (_, _) => { revert.Stop(); _retireArmed = false; RetireLabel.Text = "🗑 RETIRE"; RetireSub.Text = "never remind me again"; };
            revert.Start();
            return;
        }
        // Reached only on a second click within the three seconds; the callback runs before the
        // window closes.
        _retire?.Invoke(_block);
        Close();
    }
}
