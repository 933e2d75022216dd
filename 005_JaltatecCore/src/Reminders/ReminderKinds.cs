namespace Jaltatec.Core.Reminders;

/// <summary>
/// How a reminder repeats. Stored by name; the declaration order is the editor's chip order.
/// </summary>
public enum ReminderRecurrence
{
    None,
    Daily,
    Weekdays,
    Weekly,
    Monthly,
    EveryNDays,
}

/// <summary>The list section a reminder is shown in.</summary>
public enum ReminderGroup
{
    Overdue,
    Today,
    Upcoming,
    Completed,
}
