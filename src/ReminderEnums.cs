/*
 * Reminder enums whose aliases share value zero with Once or Subtle.
 */
namespace Recall {
    public enum ReminderRepeat {
        Once,
        Daily,
        Weekly,
        Weekday,
        Monthly,
        Hourly,
        Minutes,
        None = Once
    }

    public enum ReminderMode {
        Subtle,
        Aggressive,
        Normal = Subtle
    }
}
