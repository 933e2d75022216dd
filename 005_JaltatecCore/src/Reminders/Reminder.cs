using System.Text.Json.Serialization;

namespace Jaltatec.Core.Reminders;

// Timed notes the user asks the bar to remind them of: "call the dentist
// Monday", "eyedrops every other day", "standup daily at 9:30". A reminder is
// a record; the machinery that fires it lives in ReminderService.
public sealed partial record Reminder
{
    /// <summary>
    /// A file entry without an id gets a new Guid on every load, because the initializer runs
    /// before the JSON values are set.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public string Title { get; init; } = string.Empty;

    public string? Note { get; init; }

    // Local wall-clock moment the reminder fires. For recurring reminders it is
    // the baseline the cycle is measured from (and the time of day it fires at).
    public DateTimeOffset Due { get; init; }

    /// <summary>
    /// Saved by name, so a name not in the enum makes the whole file fail with JsonException. Load
    /// then treats that as an empty list.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ReminderRecurrence Recurrence { get; init; } = ReminderRecurrence.None;

    // DayOfWeek values for Weekly recurrence; should include the Due date's
    // weekday (Align enforces that so the due entry always works).
    public List<DayOfWeek> Days { get; init; } = new();

    // Cycle length in days for EveryNDays (2 => "every other day"); clamped to
    // [1, 365].
    public int IntervalDays { get; init; } = 2;

    // Day of month a Monthly reminder keeps after completion has moved Due to a
    // short month's last day; null means Due's own day.
    public int? MonthDay { get; init; }

    // When > Due the reminder is snoozed: it fires at this moment instead.
    public DateTimeOffset? SnoozedUntil { get; init; }

    // The current occurrence has already been announced (so the sweep and a
    // later startup tick don't double-notify). Reset by snooze and by
    // completion.
    public bool Notified { get; init; }

    // Completed one-off reminders stay listed (struck out) until this moment,
    // then the sweep removes them. Null for active reminders and for completed
    // recurring ones, which roll forward instead.
    public DateTimeOffset? CompletedAt { get; init; }

    /// <summary>
    /// This has no default; it stays default(DateTimeOffset) unless the creator sets it, and
    /// PastRecord does not set it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    // A silent reminder shows in the bar and notification center (unless the
    // notification itself is silent) but never pops a toast and never plays a
    // sound—e.g. times imported from the personal calendar.
    public bool Silent { get; init; }

    // True when the reminder mirrors a calendar event. Calendar mirrors are
    // owned by the calendar sync: Work Imports removes them when the event
    // leaves the ±7-day window or the import is switched off, where a
    // hand-made reminder would merely be kept as history.
    public bool FromCalendar { get; init; }

    // The moment the reminder should fire: a pending snooze wins over the
    // scheduled occurrence.
    [JsonIgnore]
    public DateTimeOffset FireAt => SnoozedUntil ?? Due;

    /// <summary>
    /// Completed reminders are never overdue. A snoozed one is judged by its snooze time, not by
    /// Due.
    /// </summary>
    public bool IsOverdue(DateTimeOffset now) => !IsCompleted && FireAt <= now;
}
