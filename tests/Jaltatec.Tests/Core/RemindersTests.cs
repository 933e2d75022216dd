using Jaltatec.Core.Reminders;
using Xunit;

namespace Jaltatec.Tests.Core;

[Collection(CoreCollection.Name)]
public sealed class RemindersTests
{
    private static DateTimeOffset Local(int year, int month, int day, int hour = 9, int minute = 30)
    {
        var local = new DateTime(year, month, day, hour, minute, 0);
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
    }

    [Fact]
    public void CompletingRollsRecurringRemindersForwardAndChecksOffOneOffs()
    {
        var now = Local(2026, 3, 10, 12);
        var daily = new Reminder { Title = "Eyedrops", Due = Local(2026, 3, 8), Recurrence = ReminderRecurrence.Daily };
        var rolled = ReminderSchedule.Complete(daily, now);
        Assert.Equal(Local(2026, 3, 11), rolled.Due);
        Assert.False(rolled.IsCompleted);
        Assert.Equal(ReminderGroup.Upcoming, ReminderSchedule.GroupOf(rolled, now));

        var oneOff = new Reminder { Title = "Dentist", Due = Local(2026, 3, 9) };
        Assert.Equal(ReminderGroup.Overdue, ReminderSchedule.GroupOf(oneOff, now));
        var done = ReminderSchedule.Complete(oneOff, now);
        Assert.True(done.IsCompleted);
        Assert.Equal(ReminderGroup.Completed, ReminderSchedule.GroupOf(done, now));
        Assert.False(done.IsOverdue(now));
        Assert.Same(rolled, ReminderSchedule.NextPending([done, rolled], now));

        // A snooze reopens the one-off at the snooze time, keeping Due as the baseline.
        var snoozed = ReminderSchedule.Snooze(done, now, TimeSpan.FromMinutes(10));
        Assert.Equal((now.AddMinutes(10), oneOff.Due, false), (snoozed.FireAt, snoozed.Due, snoozed.IsCompleted));
        Assert.Equal(ReminderGroup.Today, ReminderSchedule.GroupOf(snoozed, now));

        // A monthly reminder on the 31st goes to February's last day, then back to the 31st.
        var rent = new Reminder { Title = "Rent", Due = Local(2026, 1, 31), Recurrence = ReminderRecurrence.Monthly };
        var february = ReminderSchedule.Complete(rent, Local(2026, 1, 31, 12));
        Assert.Equal(Local(2026, 2, 28), february.Due);
        Assert.Equal(Local(2026, 3, 31), ReminderSchedule.Complete(february, Local(2026, 2, 28, 12)).Due);
    }

    [Theory]
    [InlineData(ReminderRecurrence.Weekdays, 2026, 3, 13, 2026, 3, 16)] // Friday -> Monday
    [InlineData(ReminderRecurrence.Monthly, 2026, 1, 31, 2026, 2, 28)]
    [InlineData(ReminderRecurrence.EveryNDays, 2026, 3, 1, 2026, 3, 13)]
    public void NextOccurrenceFollowsTheRecurrence(ReminderRecurrence recurrence, int y, int m, int d, int ny, int nm, int nd)
    {
        var reminder = new Reminder { Title = "x", Due = Local(y, m, d), Recurrence = recurrence, IntervalDays = 3 };
        var after = recurrence == ReminderRecurrence.EveryNDays ? Local(2026, 3, 10, 12) : reminder.Due;
        Assert.Equal(Local(ny, nm, nd), ReminderSchedule.NextOccurrence(reminder, after));
    }

    [Fact]
    public void WeeklyRemindersAreAlignedToASelectedDayAndTheStoreKeepsRecurrenceByName()
    {
        // 2026-03-10 is a Tuesday; Thursday is the only selected day.
        var weekly = ReminderSchedule.Normalize(new Reminder
        {
            Title = "  Standup  ", Due = Local(2026, 3, 10), Recurrence = ReminderRecurrence.Weekly,
            Days = [DayOfWeek.Thursday, DayOfWeek.Thursday], IntervalDays = 999,
        });
        Assert.Equal(("Standup", Local(2026, 3, 12), 365), (weekly.Title, weekly.Due, weekly.IntervalDays));

        using var folder = new TempFolder();
        var store = new JsonReminderStore(Path.Combine(folder.Path, JsonReminderStore.FileName));
        store.Save([weekly, new Reminder { Title = " " }]);
        Assert.Contains("\"Weekly\"", File.ReadAllText(Path.Combine(folder.Path, JsonReminderStore.FileName)));
        Assert.Equal(weekly.Id, Assert.Single(store.Load()).Id);

        // An unknown recurrence name fails the whole file, which then loads as empty.
        folder.File(JsonReminderStore.FileName, "[{\"title\":\"a\",\"recurrence\":\"Yearly\"}]");
        Assert.Empty(store.Load());
    }
}
