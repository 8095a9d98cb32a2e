using System;

namespace Recall;

/// <summary>A reminder on a block: when it is due, how it repeats, and what it says.</summary>
public class Reminder
{
    public long Id { get; set; }
    public long BlockId { get; set; }
    public DateTime DueUtc { get; set; }
    public ReminderMode Mode { get; set; }
    public ReminderRepeat Repeat { get; set; }
    public bool Done { get; set; }
    public int EveryMinutes { get; set; }
    public int Times { get; set; }
    public long LoadChainId { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>Recurrence arithmetic for reminders.</summary>
public static class ReminderMath
{
    /// <summary>The next occurrence past the due time and past <paramref name="afterUtc"/> (default: now);
    /// null when the reminder doesn't repeat.</summary>
    public static DateTime? Next(Reminder rem, DateTime? afterUtc = null)
    {
        var next = Step(rem, rem.DueUtc);
        var after = afterUtc ?? DateTime.UtcNow;
        int guard = 0;
        // An old daily reminder catches up one step at a time; the guard caps the loop at 100,000
        // steps, which may still leave the result in the past.
        while (next is DateTime n && n <= after && guard++ < 100000)   // bounded walk forward
            next = Step(rem, n);
        return next;
    }

    /// <summary>One repeat step from <paramref name="from"/>, or null for a one-off.</summary>
    public static DateTime? Step(Reminder rem, DateTime from) => rem.Repeat switch
    {
        ReminderRepeat.Daily => from.AddDays(1),
        ReminderRepeat.Weekly => from.AddDays(7),
        ReminderRepeat.Monthly => from.AddMonths(1),
        ReminderRepeat.Weekday => NextWeekday(from.AddDays(1)),
        ReminderRepeat.Hourly => from.AddHours(rem.EveryMinutes >= 60 ? rem.EveryMinutes / 60d : 1),
        ReminderRepeat.Minutes => from.AddMinutes(Math.Max(1, rem.EveryMinutes)),
        _ => null
    };

    /// <summary>The same day if it is Monday..Friday, else the following Monday.</summary>
    public static DateTime NextWeekday(DateTime d)
    {
        // Walks forward at most two days: Saturday goes to Monday, Sunday to Monday.
        while (d.DayOfWeek == DayOfWeek.Sunday || d.DayOfWeek == DayOfWeek.Saturday)
            d = d.AddDays(1);
        return d;
    }

    /// <summary>The repeat rule in plain words: "every weekday", "every 3 hours", "once".</summary>
    public static string Words(Reminder rem) => rem.Repeat switch
    {
        ReminderRepeat.Daily => "every day",
        ReminderRepeat.Weekly => "every week",
        ReminderRepeat.Weekday => "every weekday",
        ReminderRepeat.Monthly => "every month",
        ReminderRepeat.Hourly => rem.EveryMinutes >= 120 ? $"every {rem.EveryMinutes / 60} hours" : "every hour",
        ReminderRepeat.Minutes => rem.EveryMinutes == 1 ? "every minute" : $"every {rem.EveryMinutes} minutes",
        _ => "once"
    };
}
