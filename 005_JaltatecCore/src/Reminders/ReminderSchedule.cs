namespace Jaltatec.Core.Reminders;

// Occurrence math and list helpers, kept pure (explicit `now` everywhere) so it
// is unit-testable. All comparisons run in local time.
public static class ReminderSchedule
{
    public static readonly TimeSpan CompletedRetention = TimeSpan.FromDays(14);

    public const int MaxTitle = 120;
    public const int MaxNote = 500;
    public const int MaxReminders = 500;

    // The next moment the reminder fires strictly after `after`, or null for a
    // one-off reminder. Completion uses now; editing an existing reminder uses
    // its own due time so the current cycle is never skipped.
    public static DateTimeOffset? NextOccurrence(Reminder reminder, DateTimeOffset after)
    {
        var due = reminder.Due;
        switch (reminder.Recurrence)
        {
            case ReminderRecurrence.None:
                return null;
            case ReminderRecurrence.Monthly:
                // Same day-of-month (clamped for short months) at the due time;
                // the time must be recomputed per month (DST offsets).
                var day = reminder.MonthDay ?? due.Day;
                // The n loop starts at 1, so the due month itself is never returned. The day comes
                // from MonthDay or Due, not from a clamped month: Jan 31 goes to Feb 28 or 29, then
                // back to Mar 31. The limit of 1200 months stops the search after 100 years.
                for (var n = 1; n < 1200; n++)
                {
                    // Start from the 1st so that AddMonths never clamps the day itself.
                    var month = new DateTime(due.Year, due.Month, 1).AddMonths(n);
                    var candidate = At(month.Year, month.Month,
                        Math.Min(day, DateTime.DaysInMonth(month.Year, month.Month)), due);
                    if (candidate > after)
                    {
                        return candidate;
                    }
                }

                return null;
        }

        // Day-based cycles: walk due + k*step until past `after`, bounded so a
        // bizarre history (system clock jumped years) can't spin.
        var step = reminder.Recurrence == ReminderRecurrence.EveryNDays
            ? Math.Clamp(reminder.IntervalDays, 1, 365)
            : 1;
        var cursor = due.ToLocalTime().Date;
        // Jump close to after in whole steps, but at least one so Due's own date is never a
        // candidate. Due Mar 1, step 3, after Mar 10: floor(9 / 3) = 3, so the walk starts on Mar
        // 10 and moves to Mar 13 if Mar 10 at the due time is not later than after.
        var skip = Math.Max(1, (int)Math.Floor(
            (after.ToLocalTime().Date - cursor).TotalDays / step));
        var date = cursor.AddDays(skip * step);
        // Weekdays and Weekly use step 1, so 4000 tries cover about 11 years. If nothing matches
        // in that span, the result is null.
        for (var i = 0; i < 4000; i++)
        {
            var candidate = At(date.Year, date.Month, date.Day, due);
            if (candidate > after && Matches(reminder, candidate))
            {
                return candidate;
            }

            date = date.AddDays(step);
        }

        return null;
    }

    // Weekly reminders must have their due date on a selected weekday so the
    // schedule never silently fires on none. Align moves forward to the soonest
    // matching day (this also covers a weekday the user just unchecked).
    public static Reminder Align(Reminder reminder)
    {
        // Only these two have a weekday filter. When no next occurrence exists, the reminder comes
        // back unchanged.
        if (reminder.Recurrence is ReminderRecurrence.Weekdays or ReminderRecurrence.Weekly
            && !Matches(reminder, reminder.Due))
        {
            var aligned = NextOccurrence(reminder, reminder.Due);
            if (aligned is { } moved)
            {
                return reminder with { Due = moved };
            }
        }

        return reminder;
    }

    // Marks a reminder done. Recurring reminders roll forward to their next
    // occurrence (no retention; missed cycles collapse into one occurrence);
    // one-offs stay listed, checked off, until the retention window passes.
    public static Reminder Complete(Reminder reminder, DateTimeOffset now)
    {
        // If completed early, the run moves past the pending Due. If completed late, it skips
        // every missed cycle to the first one after now.
        var anchor = reminder.Due > now ? reminder.Due : now;
        var next = NextOccurrence(reminder, anchor);
        // A one-off keeps its Due and stays Notified so it is not announced again.
        return next is { } moved
            ? reminder with { Due = moved, MonthDay = reminder.MonthDay ?? reminder.Due.Day, SnoozedUntil = null, Notified = false, CompletedAt = null }
            : reminder with { SnoozedUntil = null, Notified = true, CompletedAt = now };
    }

    /// <summary>
    /// Due is left alone, so the recurrence baseline survives the snooze. Clearing CompletedAt
    /// reopens a completed one-off.
    /// </summary>
    public static Reminder Snooze(Reminder reminder, DateTimeOffset now, TimeSpan duration) =>
        reminder with { SnoozedUntil = now + duration, Notified = false, CompletedAt = null };

    /// <summary>
    /// The checks run in order: completed, then due or past FireAt, then the same local date as
    /// now.
    /// </summary>
    public static ReminderGroup GroupOf(Reminder reminder, DateTimeOffset now)
    {
        if (reminder.IsCompleted)
        {
            return ReminderGroup.Completed;
        }

        if (reminder.FireAt <= now)
        {
            return ReminderGroup.Overdue;
        }

        return reminder.FireAt.LocalDateTime.Date == now.LocalDateTime.Date
            ? ReminderGroup.Today
            : ReminderGroup.Upcoming;
    }

    /// <summary>
    /// Completed entries appear only when FromCalendar is set, and they are placed by Due because
    /// their snooze has been cleared.
    /// </summary>
    public static IEnumerable<Reminder> OnDate(IEnumerable<Reminder> reminders, DateTime date) =>
        reminders
            .Where(item => (!item.IsCompleted || item.FromCalendar) &&
                           (item.IsCompleted ? item.Due : item.FireAt).LocalDateTime.Date == date.Date)
            .OrderBy(item => item.IsCompleted ? item.Due : item.FireAt);

    // A reminder that is already past when created: listed on its day with a
    // strike-out, ordinary retention afterwards, and never announced—history,
    // not an alert.
    public static Reminder PastRecord(string title, DateTimeOffset due) => new()
    {
        Title = title,
        Due = due,
        Silent = true,
        FromCalendar = true,
        Notified = true,
        CompletedAt = due,
    };

    // The soonest reminder about to fire (the card's Next line). FireAt, not
    // Due: a pending snooze is the moment that is actually owed.
    public static Reminder? NextPending(IEnumerable<Reminder> reminders, DateTimeOffset now) =>
        reminders
            .Where(item => !item.IsCompleted && item.FireAt > now)
            .OrderBy(item => item.FireAt)
            .FirstOrDefault();

    // Tidies a reminder being added or edited: trims text, aligns weekly
    // reminders, clamps numbers.
    public static Reminder Normalize(Reminder reminder)
    {
        // A blank title becomes empty, and the store drops empty titles on load.
        var title = Clean(reminder.Title, MaxTitle) ?? string.Empty;
        // An undefined recurrence becomes None. Days are de-duplicated and sorted. IntervalDays is
        // clamped even when unused.
        var normalized = reminder with
        {
            Title = title,
            Note = Clean(reminder.Note, MaxNote),
            Recurrence = Enum.IsDefined(reminder.Recurrence)
                ? reminder.Recurrence
                : ReminderRecurrence.None,
            Days = (reminder.Days ?? new List<DayOfWeek>())
                .Where(Enum.IsDefined<DayOfWeek>)
                .Distinct()
                .Order()
                .ToList(),
            IntervalDays = Math.Clamp(reminder.IntervalDays, 1, 365),
        };
        // Align runs last so it sees the cleaned Recurrence and Days.
        return Align(normalized);
    }

    private static bool Matches(Reminder reminder, DateTimeOffset candidate) =>
        reminder.Recurrence switch
        {
            ReminderRecurrence.Weekdays => candidate.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
            // An empty selection defaults to the Due date's own weekday.
            ReminderRecurrence.Weekly => reminder.Days.Count == 0
                ? candidate.DayOfWeek == reminder.Due.DayOfWeek
                : reminder.Days.Contains(candidate.DayOfWeek),
            _ => true,
        };

    // Same wall-clock time on the given date, with its own UTC offset.
    private static DateTimeOffset At(int year, int month, int day, DateTimeOffset template)
    {
        var local = template.ToLocalTime();
        var target = new DateTime(year, month, day, local.Hour, local.Minute,
            local.Second, DateTimeKind.Unspecified);
        // The offset is looked up for the target date, not copied from the template, so 9:30 stays
        // 9:30 across a DST change. Seconds are kept and fractions are dropped.
        return new DateTimeOffset(target, TimeZoneInfo.Local.GetUtcOffset(target));
    }

    private static string? Clean(string? value, int max)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        return trimmed.Length > max ? trimmed[..max] : trimmed;
    }
}
