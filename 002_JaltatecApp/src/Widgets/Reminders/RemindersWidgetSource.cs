using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Core.Notifications;
using Jaltatec.Core.Reminders;
using Microsoft.UI.Dispatching;
using Windows.Foundation;

namespace Jaltatec_App.Widgets.Reminders;

/// <summary>
/// The single copy of the reminder list. Owns the wall-clock timer, the one
/// notification per reminder, and the persistence, so every view of the
/// reminders shares the same state.
/// </summary>
internal sealed class RemindersWidgetSource : IWidgetSource, IDisposable
{
    // Stable actions posted on reminder notifications; see
    // HandleNotificationAction for the routing of notification activations.
    public const string ActionComplete = "complete";
    public const string ActionSnooze = "snooze";

    private readonly JsonReminderStore _store;
    private readonly NotificationService _notifications;
    /// <summary>
    /// Injectable so the schedule can be driven without the wall clock; defaults to local now.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private readonly DispatcherQueueTimer _timer;
    private List<Reminder> _reminders;
    private bool _bypassDoNotDisturb;
    private bool _enabled;
    private WidgetSettings? _widgets;

    public RemindersWidgetSource(
        JsonReminderStore store,
        NotificationService notifications,
        DispatcherQueue dispatcher,
        Func<DateTimeOffset>? clock = null)
    {
        _store = store;
        _notifications = notifications;
        _clock = clock ?? (() => DateTimeOffset.Now);
        _reminders = store.Load().ToList();
        _timer = dispatcher.CreateTimer();
        // A due reminder can fire up to this long after its FireAt.
        _timer.Interval = TimeSpan.FromSeconds(15);
        _timer.Tick += (_, _) => Tick();
    }

    public string Id => "reminders";
    public IReadOnlyList<Reminder> Reminders => _reminders;
    public DateTimeOffset Now => _clock();
    public event Action? Changed;

    public void Configure(WidgetSettings widgets)
    {
        _bypassDoNotDisturb = widgets.GetOption("reminders", "bypassDnd") == "yes";
        _widgets = widgets;

        // The timer also fires the reminders adopted from the calendar, so it
        // must run while the clock widget showing them is enabled.
        var active = widgets.IsEnabled("reminders")
            || widgets.GetOption("reminders", "notifyWhenInactive") == "yes"
            || (widgets.IsEnabled("clock")
                && _reminders.Any(item => item.FromCalendar && !item.IsCompleted));
        // Persist calls back into Configure, so an unchanged state must neither restart the timer
        // nor tick again.
        if (active == _enabled) return;
        // Set before the first Tick: a Tick that persists re-enters Configure, which then sees no
        // change and stops there.
        _enabled = active;
        if (active)
        {
            // Fire anything already due now rather than up to one interval later.
            Tick();
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    public void SetDemand(WidgetDemand demand)
    {
        // Views read Tick-driven state, so an explicit demand change only
        // needs a redraw, not a poll.
        if (demand != WidgetDemand.None) Changed?.Invoke();
    }

    /// <summary>
    /// Saves a reminder from the popover editor. Editing the schedule clears
    /// the delivery flags so the new time arms cleanly; a snoozed reminder
    /// being edited will simply deliver at its edited time.
    /// </summary>
    public void Save(Reminder reminder)
    {
        var normalized = ReminderSchedule.Normalize(reminder);
        // A title that normalizes to empty is dropped without saving.
        if (normalized.Title.Length == 0) return;
        var index = _reminders.FindIndex(item => item.Id == normalized.Id);
        if (index >= 0)
        {
            var previous = _reminders[index];
            // Only a change to Due or Recurrence counts as a reschedule; edits to other fields
            // keep the delivery state. A reschedule measures the month day from the new Due.
            var rescheduled = previous.Due != normalized.Due || previous.Recurrence != normalized.Recurrence;
            _reminders[index] = rescheduled
                ? normalized with { Notified = false, SnoozedUntil = null, CompletedAt = null, MonthDay = null }
                : normalized;
        }
        else
        {
            // New entries stop at 500; edits to existing ones still go through.
            if (_reminders.Count >= ReminderSchedule.MaxReminders) return;
            // A reminder created already completed is marked delivered so Tick never fires it.
            _reminders.Add(normalized with { CreatedAt = _clock(), Notified = normalized.IsCompleted });
        }
        Persist();
    }

    public void Delete(Guid id)
    {
        if (_reminders.RemoveAll(item => item.Id == id) == 0) return;
        // Uses the same key Notify posts with, so the shown notification goes away with the entry.
        _notifications.Retract(Id, id.ToString());
        Persist();
    }

    public void Complete(Guid id) => Update(id, item => ReminderSchedule.Complete(item, _clock()));

    public void Snooze(Guid id, TimeSpan duration) =>
        Update(id, item => ReminderSchedule.Snooze(item, _clock(), duration));

    public void Reopen(Guid id)
    {
        // Reopening a reminder whose Due has passed keeps it marked delivered, so it shows as
        // overdue without notifying again.
        Update(id, item => item with
        {
            CompletedAt = null,
            Notified = item.Due <= _clock(),
            SnoozedUntil = null,
        });
    }

    public void ClearCompleted()
    {
        if (_reminders.RemoveAll(item => item.IsCompleted) > 0) Persist();
    }

    /// <summary>
    /// Routes a notification button activation back to this widget; called
    /// from the single action entry point when the id is one of its own.
    /// </summary>
    public bool HandleNotificationAction(string key, string action)
    {
        // Returns false for keys that are not a Guid or not in this list, and for unknown actions.
        if (!Guid.TryParse(key, out var id) || _reminders.All(item => item.Id != id)) return false;
        switch (action)
        {
            case ActionComplete:
                Complete(id);
                return true;
            case ActionSnooze:
                // Ten minutes, to match the "reminders.snooze10" button label.
                Snooze(id, TimeSpan.FromMinutes(10));
                return true;
            default:
                return false;
        }
    }

    private void Update(Guid id, Func<Reminder, Reminder> change)
    {
        var index = _reminders.FindIndex(item => item.Id == id);
        if (index < 0) return;
        _reminders[index] = change(_reminders[index]);
        Persist();
    }

    private void Tick()
    {
        var now = _clock();
        var changed = false;
        for (var index = 0; index < _reminders.Count; index++)
        {
            var item = _reminders[index];
            // Silent reminders are still marked delivered, just without posting a notification.
            if (!item.IsCompleted && !item.Notified && item.FireAt <= now)
            {
                if (!item.Silent) Notify(item);
                _reminders[index] = item with { Notified = true };
                changed = true;
            }
        }
        // Completed entries age out after the retention window so the list
        // stays tidy; reminders adopted from the calendar are left alone here.
        var cutoff = now - ReminderSchedule.CompletedRetention;
        changed |= _reminders.RemoveAll(item =>
                item.CompletedAt is { } completedAt && completedAt < cutoff && !item.FromCalendar)
            > 0;
        // Persist already raises Changed; otherwise raise it anyway so countdowns redraw on every
        // tick.
        if (changed)
        {
            Persist();
        }
        else
        {
            Changed?.Invoke();
        }
    }

    private void Notify(Reminder reminder)
    {
        // DurationMs 0 keeps the toast until it is acted on. The default action opens the reminders
        // popover; the buttons come back as widget events to HandleNotificationAction.
        var request = new NotificationRequest(
            SourceId: Id,
            SourceName: Localization.L.T("reminders.title"),
            Key: reminder.Id.ToString(),
            Title: NotificationText.Clean(reminder.Title, NotificationLimits.MaxTitle) ?? reminder.Title,
            Body: NotificationText.Clean(reminder.Note ?? FormatWhen(reminder.FireAt), NotificationLimits.MaxBody),
            Icon: "AlarmClockIcon",
            DurationMs: 0,
            Priority: NotificationPriority.High,
            Sound: false,
            Action: new NotificationAction(NotificationActionKind.OpenWidgetSettings, null, null),
            Actions:
            [
                new NotificationAction(NotificationActionKind.WidgetEvent, Localization.L.T("reminders.complete"), ActionComplete),
                new NotificationAction(NotificationActionKind.WidgetEvent, Localization.L.T("reminders.snooze10"), ActionSnooze),
            ])
        {
            BypassDoNotDisturb = _bypassDoNotDisturb,
        };
        _notifications.Post(request);
    }

    /// <summary>
    /// A failed save leaves the in-memory list as is and views are still told about the change.
    /// </summary>
    private void Persist()
    {
        try
        {
            _store.Save(_reminders);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        Changed?.Invoke();

        // Completing or deleting the last calendar reminder may stop the
        // timer; re-evaluate without waiting for another tick.
        if (_widgets is { } widgets) Configure(widgets);
    }

    internal static string FormatWhen(DateTimeOffset when)
    {
        var local = when.ToLocalTime();
        // Today, tomorrow and yesterday get named labels; other dates show the date, with the year
        // omitted inside the current year.
        var today = DateTime.Now.Date;
        var time = local.ToString("t");
        if (local.Date == today) return Localization.L.F("reminders.todayAt", time);
        if (local.Date == today.AddDays(1)) return Localization.L.F("reminders.tomorrowAt", time);
        if (local.Date == today.AddDays(-1)) return Localization.L.F("reminders.yesterdayAt", time);
        return local.Date.Year == today.Year
            ? $"{local:ddd, MMM d} · {time}"
            : $"{local:d} · {time}";
    }

    public void Dispose()
    {
        _timer.Stop();
    }
}
