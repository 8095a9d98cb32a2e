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
}
