using Recall;
using Xunit;

namespace Recall.Tests;

public class ReminderTests
{
    [Fact]
    public void WeekdayReminderSkipsTheWeekend()
    {
        // Friday 09:00 → the next weekday occurrence is Monday 09:00.
        var rem = new Reminder { Repeat = ReminderRepeat.Weekday, DueUtc = new DateTime(2026, 12, 11, 9, 0, 0, DateTimeKind.Utc) };
        Assert.Equal(new DateTime(2026, 12, 14, 9, 0, 0, DateTimeKind.Utc), ReminderMath.Next(rem, rem.DueUtc));
    }

    [Fact]
    public void OldDailyReminderCatchesUpPastNow()
    {
        var rem = new Reminder { Repeat = ReminderRepeat.Daily, DueUtc = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc) };
        var after = new DateTime(2026, 3, 5, 12, 0, 0, DateTimeKind.Utc);
        Assert.Equal(new DateTime(2026, 3, 6, 8, 0, 0, DateTimeKind.Utc), ReminderMath.Next(rem, after));
    }

    [Fact]
    public void OneOffHasNoNext() =>
        Assert.Null(ReminderMath.Next(new Reminder { Repeat = ReminderRepeat.Once, DueUtc = DateTime.UtcNow }));

    // The other series: a month, whole hours from EveryMinutes (at least one), minutes (at least one),
    // each said in words on the reminder card.
    [Fact]
    public void EachRepeatStepsByItsOwnUnitAndSaysSo()
    {
        var jan31 = new DateTime(2026, 1, 31, 9, 0, 0, DateTimeKind.Utc);
        Reminder R(ReminderRepeat r, int every = 0) => new() { Repeat = r, EveryMinutes = every, DueUtc = jan31 };
        Assert.Equal(new DateTime(2026, 2, 28, 9, 0, 0, DateTimeKind.Utc), ReminderMath.Step(R(ReminderRepeat.Monthly), jan31));
        Assert.Equal(jan31.AddHours(3), ReminderMath.Step(R(ReminderRepeat.Hourly, 180), jan31));
        Assert.Equal(jan31.AddHours(1), ReminderMath.Step(R(ReminderRepeat.Hourly, 30), jan31));
        Assert.Equal(jan31.AddMinutes(1), ReminderMath.Step(R(ReminderRepeat.Minutes, 0), jan31));
        Assert.Equal(new[] { "every month", "every 3 hours", "every hour", "every 15 minutes", "once" },
            new[] { R(ReminderRepeat.Monthly), R(ReminderRepeat.Hourly, 180), R(ReminderRepeat.Hourly, 90),
                    R(ReminderRepeat.Minutes, 15), R(ReminderRepeat.Once) }.Select(ReminderMath.Words));
    }
}
