/*
 * Collects a reminder for one or more blocks in two pages: a cadence is picked on the first, then
 * the second shows only that cadence's pickers. Each picker keeps its value in a private field,
 * and a matching Sync method copies that field into its text and then calls UpdateSummary, so the
 * summary line always reflects the fields. Cadence_Click sets Repeat, DressPage2 chooses the
 * sections, and Turn animates between the pages. SetBtn_Click turns the fields into local due
 * times, converts them to UTC into DueList and closes with DialogResult true; Quick_Click and
 * Remove_Click also close with true, while the close, Escape and back-to-note paths close with
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Recall;

/// <summary>
/// Set a reminder in two steps: pick a cadence, then its day, time and end.
/// The card describes the reminder aloud before it commits.
/// </summary>
public partial class ReminderDialog : Window
{
    /// <summary>
    /// The reminder being edited, or null for a new one; after construction it is read only by the
    /// "keep" quick tap, which returns its due time unchanged.
    /// </summary>
    private readonly Reminder? _existing;
    /// <summary>
    /// Minute of the main time picker, which steps in fives; the constructor rounds the existing
    /// minute down so the steps land on the marks.
    /// </summary>
    private int _min;
    private int _hmin;
    /// <summary>
    /// Set by Turn as soon as a page turn starts, not when the animation ends; SetBtn_Click and the
    /// Escape and Enter keys read it to know which page is showing.
    /// </summary>
    private bool _onPage2;
    /// <summary>
    /// The first entry of DueList; for Weekly that is the first ticked day in Monday-to-Sunday
    /// order, which is not always the earliest time.
    /// </summary>
    public DateTime DueUtc { get; private set; }
    /// <summary>
    /// Remove_Click still closes with DialogResult true, so the caller has to check this before it
    /// reads DueUtc.
    /// </summary>
    public bool RemoveRequested { get; private set; }
    /// <summary>True when the user chose to step back to the note instead.</summary>
    public bool BackRequested { get; private set; }
    /// <summary>Set by the opener when the card's own rectangle is wanted as the clip's screen.</summary>
    public bool ClipCard { get; set; }
    /// <summary>
    /// The back-to-note button stays hidden unless the opener calls this before showing the dialog.
    /// </summary>
    public void AllowBackToNote() => BackToNoteBtn.Visibility = Visibility.Visible;
    /// <summary>
    /// Read live from the radio buttons; any state other than a checked Aggressive counts as
    /// Subtle.
    /// </summary>
    public ReminderMode Mode => ModeAggressive.IsChecked == true ? ReminderMode.Aggressive : ReminderMode.Subtle;
    public ReminderRepeat Repeat { get; private set; } = ReminderRepeat.Once;
    /// <summary>How many times in all when ENDS is set to a count. 0 = forever.</summary>
    public int Times => Repeat != ReminderRepeat.Once && EndsCount?.IsChecked == true
        ? Math.Max(2, _times) : 0;
    /// <summary>The cadence's gap in minutes — used to turn "5 times" into a real date.</summary>
    public int EveryMinutes => Repeat switch
    {
        ReminderRepeat.Minutes => _every,
        ReminderRepeat.Hourly => _everyHours * 60,
        _ => 0,
    };
    /// <summary>True when the "also load the &amp; chain" row was offered and is ticked.</summary>
    public bool LoadChainWanted =>
        LoadChainRow.Visibility == Visibility.Visible && LoadChainBox.IsChecked == true;

    /// <summary>
    /// Offer "also load the &amp; chain as step 1" under the given chain name.
    /// </summary>
    public void OfferLoadChain(string chainName, bool defaultOn = true)
    {
        if (string.IsNullOrWhiteSpace(chainName)) return;
        LoadChainName.Text = chainName.Trim();
        LoadChainBox.IsChecked = defaultOn;
        LoadChainRow.Visibility = Visibility.Visible;
    }
    /// <summary>Every due time picked, in order, so the caller can book them all.</summary>
    public List<DateTime> DueList { get; } = new();
    /// <summary>
    /// Defaults are 8 PM, every 15 minutes, every hour, and the 1st of the month.
    /// </summary>
    private int _hour = 20, _every = 15, _everyHours = 1, _mday = 1;
    /// <summary>
    /// Date part only; when the time is added later it counts from midnight of this day.
    /// </summary>
    private DateTime _date = DateTime.Today;
    private int _times = 3;

    /// <summary>
    /// blockCount only changes the header wording; existing, when given, pre-fills every picker
    /// from the saved reminder.
    /// </summary>
    public ReminderDialog(int blockCount, Reminder? existing = null)
    {
        InitializeComponent();
        _existing = existing;
        HeaderText.Text = blockCount == 1 ? "Remind me about this block" : $"Remind me about {blockCount} blocks";
        if (existing is not null)
        {
            (existing.Mode == ReminderMode.Aggressive ? ModeAggressive : ModeSubtle).IsChecked = true;
            var at = existing.DueUtc.ToLocalTime();
            // A reminder saved for 7:43 gives _min 40 for the five-step picker and _hmin 43, which
            // keeps the exact minute.
            _hour = at.Hour; _min = at.Minute - at.Minute % 5; _hmin = at.Minute;
            // Capped at 28 to match the month-day picker, so a saved day of 30 shows as the 28th.
            _mday = Math.Min(28, at.Day);
            // Hourly gaps are stored in minutes, so 150 becomes 2 hours and 30 is raised to 1;
            // other cadences keep their minute gap.
            if (existing.Repeat == ReminderRepeat.Hourly) _everyHours = Math.Max(1, existing.EveryMinutes / 60);
            else if (existing.EveryMinutes > 0) _every = existing.EveryMinutes;
            // A saved date already in the past is dropped and the date picker stays on today.
            if (at.Date >= DateTime.Today) _date = at.Date;
            // A saved count below 2 is raised to 2, the smallest count the picker allows.
            if (existing.Times > 0) { _times = Math.Max(2, existing.Times); EndsCount.IsChecked = true; }
            CurrentLine.Text = $"⏰ Currently set: {at:ddd MMM d, h:mm tt} · {(existing.Mode == ReminderMode.Aggressive ? "alarm" : "chirp")} · {ReminderMath.Words(existing)}" + "  —  saving replaces it";
            CurrentBox.Visibility = Visibility.Visible;
            KeepBtn.Visibility = Visibility.Visible;   // keeping the current reminder is one tap
        }
        // Fills every picker's text once from the seeded fields, because each Sync method only
        // runs when its value changes.
        SyncTime(); SyncEvery(); SyncHMin(); SyncMDay(); SyncHours(); SyncDate(); SyncTimes();
    }

    private void Cadence_Click(object s, RoutedEventArgs e)
    {
        // A missing or unparseable Tag falls back to Once instead of throwing.
        string tag = (s as Button)?.Tag as string ?? "Once";
        Repeat = Enum.TryParse<ReminderRepeat>(tag, out var r) ? r : ReminderRepeat.Once;
        // Page 2 is dressed before the turn starts, so it already shows the right sections when it
        // fades in.
        DressPage2();
        Turn(forward: true);
    }

    private void Back_Click(object s, RoutedEventArgs e) => Turn(forward: false);

    private void BackToNote_Click(object s, RoutedEventArgs e)
    {
        // The dialog result stays false, so this flag is the only way the caller can tell this
        // apart from a plain close.
        BackRequested = true;
        DialogResult = false;
        Close();
    }

    /// <summary>Page 2 wears the cadence just picked — and only its parts.</summary>
    private void DressPage2()
    {
        (CadenceTitle.Text, CadenceSub.Text) = Repeat switch
        {
            ReminderRepeat.Minutes => ("BY THE MINUTE", "keeps knocking every few minutes until you mark it done"),
            ReminderRepeat.Hourly => ("HOURLY", "every few hours, starting at the time you pick"),
            ReminderRepeat.Daily => ("DAILY", "same time, every day"),
            ReminderRepeat.Weekday => ("WEEKDAYS", "Monday to Friday, same time"),
            ReminderRepeat.Weekly => ("WEEKLY", "the days you tick, every week"),
            ReminderRepeat.Monthly => ("MONTHLY", "one day each month"),
            _ => ("ONE TIME", "a day and a time — or just quickly"),
        };
        EverySection.Visibility = Repeat == ReminderRepeat.Minutes ? Visibility.Visible : Visibility.Collapsed;
        MinuteSection.Visibility = Visibility.Collapsed;   // the old 5-min minutes picker — superseded
        HoursSection.Visibility = Repeat == ReminderRepeat.Hourly ? Visibility.Visible : Visibility.Collapsed;
        MonthDaySection.Visibility = Repeat == ReminderRepeat.Monthly ? Visibility.Visible : Visibility.Collapsed;
        DateSection.Visibility = Repeat == ReminderRepeat.Once ? Visibility.Visible : Visibility.Collapsed;
        DaysSection.Visibility = Repeat == ReminderRepeat.Weekly ? Visibility.Visible : Visibility.Collapsed;
        DaysLabel.Text = "WHICH DAYS, EVERY WEEK?";
        EndsSection.Visibility = Repeat != ReminderRepeat.Once ? Visibility.Visible : Visibility.Collapsed;
        // The by-the-minute cadence counts its first knock from the moment of saving, so it has no
        // clock time to pick.
        TimeSection.Visibility = Repeat == ReminderRepeat.Minutes ? Visibility.Collapsed : Visibility.Visible;
        QuickSection.Visibility = Repeat == ReminderRepeat.Once ? Visibility.Visible : Visibility.Collapsed;
        // The summary wording depends on Repeat, so it is rebuilt whenever the cadence changes.
        UpdateSummary();
    }

    /// <summary>Slide and fade between the two pages.</summary>
    private void Turn(bool forward)
    {
        var from = forward ? Page1 : Page2;
        var to = forward ? Page2 : Page1;
        var fromSlide = forward ? Page1Slide : Page2Slide;
        var toSlide = forward ? Page2Slide : Page1Slide;
        // Going forward the outgoing page slides left (negative X) and the incoming one comes in
        // from the right; going back mirrors both.
        double dir = forward ? -1 : 1;
        _onPage2 = forward;
        var easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
        var gone = new DoubleAnimation(0, dir * 60, TimeSpan.FromMilliseconds(160)) { EasingFunction = easeOut };
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140));
        // The fade ends at 140 ms, before the 160 ms slide, and the swap happens here. Passing
        // null to BeginAnimation removes the held animated value so the reset Opacity of 1 and X
        // of 0 take effect; without that, the hidden page would keep opacity 0 for its next turn.
        fade.Completed += (_, _) =>
        {
            from.Visibility = Visibility.Collapsed;
            from.BeginAnimation(OpacityProperty, null); from.Opacity = 1;
            fromSlide.BeginAnimation(TranslateTransform.XProperty, null); fromSlide.X = 0;
            // Going forward, dir is -1, so the incoming page starts at X = 60 and its opacity and
            // position animate to 1 and 0.
            to.Opacity = 0; toSlide.X = -dir * 60;
            to.Visibility = Visibility.Visible;
            to.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = easeOut });
            toSlide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-dir * 60, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = easeOut });
        };
        fromSlide.BeginAnimation(TranslateTransform.XProperty, gone);
        from.BeginAnimation(OpacityProperty, fade);
    }

    private void SyncTime()
    {
        // Converts 24-hour to 12-hour: 0 shows as 12 AM, 12 as 12 PM and 13 as 1 PM.
        int h12 = _hour % 12 == 0 ? 12 : _hour % 12;
        HourText.Text = h12.ToString();
        MinText.Text = _min.ToString("00");
        AmPmText.Text = _hour < 12 ? "AM" : "PM";
        UpdateSummary();
    }

    private void HourUp_Click(object s, RoutedEventArgs e) { _hour = (_hour + 1) % 24; SyncTime(); }
    /// <summary>
    /// Adding 23 modulo 24 steps back one hour without a negative remainder, so 0 wraps to 23.
    /// </summary>
    private void HourDown_Click(object s, RoutedEventArgs e) { _hour = (_hour + 23) % 24; SyncTime(); }
    private void MinUp_Click(object s, RoutedEventArgs e) { _min = (_min + 5) % 60; SyncTime(); }
    /// <summary>
    /// Adding 55 modulo 60 steps back five minutes, so 0 wraps to 55.
    /// </summary>
    private void MinDown_Click(object s, RoutedEventArgs e) { _min = (_min + 55) % 60; SyncTime(); }
    private void Hour_Wheel(object s, MouseWheelEventArgs e) { _hour = (_hour + (e.Delta > 0 ? 1 : 23)) % 24; SyncTime(); e.Handled = true; }
    private void Min_Wheel(object s, MouseWheelEventArgs e) { _min = (_min + (e.Delta > 0 ? 5 : 55)) % 60; SyncTime(); e.Handled = true; }
    /// <summary>
    /// Moves the hour by 12, which flips AM and PM while keeping the shown hour digit.
    /// </summary>
    private void AmPm_Click(object s, MouseButtonEventArgs e) { _hour = (_hour + 12) % 24; SyncTime(); }

    private void TimeChip_Click(object s, RoutedEventArgs e)
    {
        // The Tag is read as a 24-hour "hour:minute" pair, and a missing Tag means 9:00; int.Parse
        // throws if a part is not a number.
        var p = ((s as Button)?.Tag as string ?? "9:0").Split(':');
        _hour = int.Parse(p[0]); _min = int.Parse(p[1]);
        SyncTime();
    }

    // "EVERY N MINUTES" — 1 to 59, starting at 15.
    private void SyncEvery()
    {
        EveryText.Text = _every.ToString();
        EveryUnit.Text = _every == 1 ? "MINUTE" : "MINUTES";
        UpdateSummary();
    }
    private void EveryUp_Click(object s, RoutedEventArgs e) { _every = Math.Min(59, _every + 1); SyncEvery(); }
    private void EveryDown_Click(object s, RoutedEventArgs e) { _every = Math.Max(1, _every - 1); SyncEvery(); }
    /// <summary>
    /// One wheel notch moves the gap by one, held between 1 and 59.
    /// </summary>
    private void Every_Wheel(object s, MouseWheelEventArgs e) { _every = Math.Clamp(_every + (e.Delta > 0 ? 1 : -1), 1, 59); SyncEvery(); e.Handled = true; }
    private void EveryChip_Click(object s, RoutedEventArgs e)
    { if (int.TryParse((s as Button)?.Tag as string, out int v)) { _every = Math.Clamp(v, 1, 59); SyncEvery(); } }

    // MINUTES PAST THE HOUR — 0 to 55, 5-minute steps, same as the time text elsewhere.
    private void SyncHMin()
    {
        HMinText.Text = _hmin.ToString("00");
        UpdateSummary();
    }
    private void HMinUp_Click(object s, RoutedEventArgs e) { _hmin = (_hmin + 5) % 60; SyncHMin(); }
    private void HMinDown_Click(object s, RoutedEventArgs e) { _hmin = (_hmin + 55) % 60; SyncHMin(); }
    private void HMin_Wheel(object s, MouseWheelEventArgs e) { _hmin = (_hmin + (e.Delta > 0 ? 5 : 55)) % 60; SyncHMin(); e.Handled = true; }
    private void HMinChip_Click(object s, RoutedEventArgs e)
    { if (int.TryParse((s as Button)?.Tag as string, out int v)) { _hmin = v; SyncHMin(); } }

    // THE DAY OF THE MONTH — 1 through 28, so every month has it.
    private static string Ordinal(int d) => (d % 100) is >= 11 and <= 13 ? $"{d}TH"
        : (d % 10) switch { 1 => $"{d}ST", 2 => $"{d}ND", 3 => $"{d}RD", _ => $"{d}TH" };
    private void SyncMDay()
    {
        MDayText.Text = Ordinal(_mday);
        UpdateSummary();
    }
    /// <summary>
    /// Cycles through 1 to 28: 28 wraps to 1.
    /// </summary>
    private void MDayUp_Click(object s, RoutedEventArgs e) { _mday = (_mday % 28) + 1; SyncMDay(); }
    /// <summary>
    /// Steps back through 1 to 28: 1 gives (27 % 28) + 1 = 28, and 5 gives (31 % 28) + 1 = 4.
    /// </summary>
    private void MDayDown_Click(object s, RoutedEventArgs e) { _mday = (_mday + 26) % 28 + 1; SyncMDay(); }
    private void MDay_Wheel(object s, MouseWheelEventArgs e) { _mday = e.Delta > 0 ? (_mday % 28) + 1 : (_mday + 26) % 28 + 1; SyncMDay(); e.Handled = true; }

    private List<DayOfWeek> CheckedDays()
    {
        // Built in Monday-to-Sunday order; this order decides the summary wording and the order of
        // the Weekly entries in DueList.
        var d = new List<DayOfWeek>();
        if (DayMon.IsChecked == true) d.Add(DayOfWeek.Monday);
        if (DayTue.IsChecked == true) d.Add(DayOfWeek.Tuesday);
        if (DayWed.IsChecked == true) d.Add(DayOfWeek.Wednesday);
        if (DayThu.IsChecked == true) d.Add(DayOfWeek.Thursday);
        if (DayFri.IsChecked == true) d.Add(DayOfWeek.Friday);
        if (DaySat.IsChecked == true) d.Add(DayOfWeek.Saturday);
        if (DaySun.IsChecked == true) d.Add(DayOfWeek.Sunday);
        return d;
    }

    private void Any_Changed(object s, RoutedEventArgs e) => UpdateSummary();

    private void SyncDate()
    {
        // Guards against a call during InitializeComponent, before this named element has been
        // assigned.
        if (DateText is null) return;
        DateText.Text = _date == DateTime.Today ? "Today"
            : _date == DateTime.Today.AddDays(1) ? "Tomorrow"
            : _date.ToString("ddd, MMM d");
        UpdateSummary();
    }
    /// <summary>
    /// Backward steps stop at today, while forward steps have no limit.
    /// </summary>
    private void DatePrev_Click(object s, RoutedEventArgs e) { if (_date > DateTime.Today) { _date = _date.AddDays(-1); SyncDate(); } }
    private void DateNext_Click(object s, RoutedEventArgs e) { _date = _date.AddDays(1); SyncDate(); }
    private void DateChip_Click(object s, RoutedEventArgs e)
    { if (int.TryParse((s as Button)?.Tag as string, out int v)) { _date = DateTime.Today.AddDays(Math.Max(0, v)); SyncDate(); } }
    private void PickDate_Click(object s, RoutedEventArgs e)
    { Cal.DisplayDateStart = DateTime.Today; Cal.SelectedDate = _date; Cal.DisplayDate = _date; CalPopup.IsOpen = true; }
    private void Cal_SelectedDatesChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    { if (Cal.SelectedDate is { } d && d.Date >= DateTime.Today) { _date = d.Date; SyncDate(); } CalPopup.IsOpen = false; }

    // HOW MANY — 2 through 99.
    private void SyncTimes()
    {
        if (TimesText is not null) TimesText.Text = _times.ToString();
        UpdateSummary();
    }
    private void TimesUp_Click(object s, RoutedEventArgs e) { _times = Math.Min(99, _times + 1); SyncTimes(); }
    private void TimesDown_Click(object s, RoutedEventArgs e) { _times = Math.Max(2, _times - 1); SyncTimes(); }
    private void Times_Wheel(object s, MouseWheelEventArgs e) { _times = Math.Clamp(_times + (e.Delta > 0 ? 1 : -1), 2, 99); SyncTimes(); e.Handled = true; }
    private void Ends_Changed(object s, RoutedEventArgs e)
    {
        if (CountSection is not null)
            CountSection.Visibility = EndsCount?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Returns early if it is called before these named elements exist.
        if (SummaryText is null || SetBtnText is null) return;
        var days = CheckedDays();
        string time = $"{(_hour % 12 == 0 ? 12 : _hour % 12)}:{_min:00} {(_hour < 12 ? "AM" : "PM")}";
        // Shortens each day to three letters and joins them, so Monday and Wednesday read "Mon &
        // Wed".
        string daysWord = string.Join(" & ", days.Select(d => d.ToString()[..3]));
        string whichDay = _date == DateTime.Today ? "today"
            : _date == DateTime.Today.AddDays(1) ? "tomorrow"
            : _date.ToString("ddd MMM d");
        string ends = EndsCount?.IsChecked == true ? $" · stops after {_times} times" : " · forever";
        SetBtnText.Text = "⏰  SET REMINDER";
        SummaryText.Text = Repeat switch
        {
            ReminderRepeat.Minutes => $"every {_every} min{ends}",
            ReminderRepeat.Hourly => $"every {(_everyHours == 1 ? "hour" : _everyHours + " hours")} from {time}{ends}",
            ReminderRepeat.Daily => $"every day at {time}{ends}",
            ReminderRepeat.Weekday => $"Monday to Friday at {time}{ends}",
            ReminderRepeat.Weekly => days.Count == 0 ? "tick at least one day" : $"{daysWord} · {time} · every week{ends}",
            ReminderRepeat.Monthly => $"the {Ordinal(_mday).ToLowerInvariant()} of every month at {time}{ends}",
            _ => $"{whichDay} at {time} · once",
        };
        // Weekly books one reminder per ticked day, so the button shows the count.
        if (Repeat == ReminderRepeat.Weekly && days.Count > 1) SetBtnText.Text = $"⏰  SET {days.Count} REMINDERS";
    }

    /// <summary>Today or tomorrow at the picked hour and minute — the next one still in the future.</summary>
    private DateTime NextAtTime(int dayOffset)
    {
        var now = DateTime.Now;
        // If today's slot has already passed it moves to the next day: asked at 9 PM for 8 PM, it
        // gives 8 PM tomorrow.
        var at = DateTime.Today.AddDays(dayOffset).AddHours(_hour).AddMinutes(_min);
        if (at <= now) at = at.AddDays(1);
        return at;
    }
    /// <summary>Every <see cref="_everyHours"/> hours from the picked start — next one still in the future.</summary>
    private DateTime NextHourly()
    {
        var now = DateTime.Now;
        var at = DateTime.Today.AddHours(_hour).AddMinutes(_min);
        int safety = 0;
        while (at <= now && safety++ < 1000) at = at.AddHours(Math.Max(1, _everyHours));
        return at;
    }

    // "EVERY N HOURS" — 1 to 23, with 1 as the default tap (mirrors the minutes picker above).
    private void SyncHours() { HoursText.Text = _everyHours.ToString(); UpdateSummary(); }
    private void HoursUp_Click(object s, RoutedEventArgs e) { _everyHours = Math.Min(23, _everyHours + 1); SyncHours(); }
    private void HoursDown_Click(object s, RoutedEventArgs e) { _everyHours = Math.Max(1, _everyHours - 1); SyncHours(); }
    private void Hours_Wheel(object s, MouseWheelEventArgs e) { _everyHours = Math.Clamp(_everyHours + (e.Delta > 0 ? 1 : -1), 1, 23); SyncHours(); e.Handled = true; }
    private void HoursChip_Click(object s, RoutedEventArgs e)
    { if (int.TryParse((s as Button)?.Tag as string, out int v)) { _everyHours = v; SyncHours(); } }
    /// <summary>The picked day-of-month at the picked hour and minute — this month, or next if already passed.</summary>
    private DateTime NextMonthly()
    {
        var now = DateTime.Now;
        // _mday never exceeds 28, so this date exists in every month; on the 15th with day 10
        // already past, it rolls to the 10th of next month.
        var at = new DateTime(now.Year, now.Month, _mday, _hour, _min, 0);
        if (at <= now) at = at.AddMonths(1);
        return at;
    }

    private void SetBtn_Click(object s, RoutedEventArgs e)
    {
        // Does nothing on the cadence page, where no details have been picked yet.
        if (!_onPage2) return;
        var days = CheckedDays();
        var now = DateTime.Now;
        DueList.Clear();
        switch (Repeat)
        {
            // The first knock is one gap from now, taken straight from UTC.
            case ReminderRepeat.Minutes: DueList.Add(DateTime.UtcNow.AddMinutes(_every)); break;
            case ReminderRepeat.Hourly: DueList.Add(NextHourly().ToUniversalTime()); break;
            case ReminderRepeat.Daily: DueList.Add(NextAtTime(0).ToUniversalTime()); break;
            case ReminderRepeat.Weekday:
                var weekday = NextAtTime(0);
                // The next daily slot from NextAtTime is handed to ReminderMath.NextWeekday, and
                // that result is what gets booked.
                weekday = ReminderMath.NextWeekday(weekday);
                DueList.Add(weekday.ToUniversalTime());
                break;
            case ReminderRepeat.Monthly: DueList.Add(NextMonthly().ToUniversalTime()); break;
            case ReminderRepeat.Weekly:
                // With no day ticked the dialog stays open, and the summary is refreshed to show
                // its prompt.
                if (days.Count == 0) { UpdateSummary(); return; }
                foreach (var d in days)
                {
                    var at = DateTime.Today.AddHours(_hour).AddMinutes(_min);
                    // Days from today to the ticked day, wrapping forward: on a Wednesday (3),
                    // Monday (1) gives (1 - 3 + 7) % 7 = 5, and a ticked Wednesday gives 0.
                    int off = ((int)d - (int)now.DayOfWeek + 7) % 7;   // forward only — today still counts
                    at = at.AddDays(off);
                    if (at <= now) at = at.AddDays(7);                 // ...unless that hour already passed today
                    DueList.Add(at.ToUniversalTime());
                }
                break;
            default:
                // _date is today or later, so only a time earlier today can be in the past, and
                // that case moves to tomorrow.
                var once = _date.AddHours(_hour).AddMinutes(_min);
                if (once <= now) once = once.AddDays(1);               // that time today already happened — tomorrow
                DueList.Add(once.ToUniversalTime());
                break;
        }
        // Every branch that reaches this line has added at least one entry, so index 0 exists.
        DueUtc = DueList[0];
        DialogResult = true;
        Close();
    }

    private void Quick_Click(object s, RoutedEventArgs e)
    {
        string? tag = (s as Button)?.Tag as string;
        Repeat = ReminderRepeat.Once;
        // "keep" returns the existing due time, "t9" means 9 AM tomorrow local time, and a number
        // is minutes from now. Anything else, including "keep" with no existing reminder, falls
        // back to 5 minutes.
        DueUtc = tag switch
        {
            "keep" when _existing is not null => _existing.DueUtc,
            "t9" => DateTime.Now.Date.AddDays(1).AddHours(9).ToUniversalTime(),
            _ when int.TryParse(tag, out int min) => DateTime.UtcNow.AddMinutes(min),
            _ => DateTime.UtcNow.AddMinutes(5),
        };
        DueList.Clear();
        // A quick tap always gives a single one-time entry, so the caller can read DueList the
        // same way it does after SetBtn_Click.
        DueList.Add(DueUtc);
        DialogResult = true;
        Close();
    }

    private void Remove_Click(object s, RoutedEventArgs e)
    {
        RemoveRequested = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// DragMove throws when the left mouse button is not down, and that exception is swallowed
    /// here.
    /// </summary>
    private void Header_Drag(object s, MouseButtonEventArgs e) { try { DragMove(); } catch { } }
    private void CloseX_Click(object s, MouseButtonEventArgs e)
    {
        DialogResult = false;
        Close();
    }
    /// <summary>Escape steps back or closes; Enter sets the reminder from the second page.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // On the detail page Escape goes back one page and leaves the dialog open; only on the
            // first page does it close.
            if (_onPage2) Turn(forward: false);
            else { DialogResult = false; Close(); }
        }
        else if (e.Key == Key.Enter && _onPage2) SetBtn_Click(this, new RoutedEventArgs());
        // The base handler still runs after Escape or Enter has been handled here.
        base.OnKeyDown(e);
    }
}
