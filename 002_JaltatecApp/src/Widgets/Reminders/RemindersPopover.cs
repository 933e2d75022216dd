/*
 * Builds the reminders popover from a RemindersWidgetSource: a header with the active count, a
 * quick-add box, reminders grouped as overdue, today and upcoming, and a completed section that
 * can be shown or hidden. Each render clears and refills one StackPanel. Update compares a text
 * signature of the reminders and the current minute with the one taken at the last list render,
 * and rebuilds only when they differ. Setting _editing makes Rebuild draw an editor in place of
 * the list until save, delete, cancel or back clears it. Row buttons call the source directly
 * without calling Rebuild, so the list changes only on a later Update or Rebuild.
 */
using Jaltatec.Core.Reminders;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Globalization;
using Windows.System;

namespace Jaltatec_App.Widgets.Reminders;

/// <summary>The Reminders popover — upcoming list, inline add, and editor.
/// The editor replaces the list view in place.</summary>
internal sealed class RemindersPopover : UserControl
{
    private readonly RemindersWidgetSource _source;
    /// <summary>
    /// The popover's only content. Every Rebuild empties it and refills it, so no element survives
    /// between renders.
    /// </summary>
    private readonly StackPanel _root = new StackPanel
    {
        Spacing = 10,
        Padding = new Thickness(2, 4, 2, 0),
    };
    /// <summary>
    /// Non-null means editor mode. The draft may be a new reminder that does not exist in the
    /// source yet.
    /// </summary>
    private Reminder? _editing;
    /// <summary>
    /// Signature of the last list render. Editor renders leave it unchanged.
    /// </summary>
    private string _signature = string.Empty;
    /// <summary>
    /// Lives outside the rebuilt tree, so the completed section stays open or closed across
    /// rebuilds.
    /// </summary>
    private bool _showCompleted;

    public RemindersPopover(RemindersWidgetSource source)
    {
        _source = source;
        Content = _root;

        // Re-render so a theme switch restyles the popover without reopening it.
        ActualThemeChanged += (_, _) => Rebuild();
        Rebuild();
    }

    public void Update()
    {
        // Don't yank the editor out from under a half-filled form.
        if (_editing is not null)
        {
            // While editing, no signature is compared at all. CloseEditor rebuilds on exit, so no
            // missed change stays on screen.
            return;
        }

        DateTimeOffset now = _source.Now;

        // Per item, the signature holds the id, the fire time in round-trip form, the completion
        // flag, the title and the current group, followed by the time to the minute. Because the
        // minute is part of it, the signature changes at least once a minute, so relative times
        // and group moves (for example, Today to Overdue) are refreshed.
        string signature = string.Join('|',
            _source.Reminders.Select(item => $"{item.Id}{item.FireAt:O}{item.IsCompleted}{item.Title}{ReminderSchedule.GroupOf(item, now)}"))
            + now.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);

        if (signature != _signature)
        {
            Rebuild();
        }
    }

    private void Rebuild()
    {
        _root.Children.Clear();

        if (_editing is { } editing)
        {
            BuildEditor(editing);
            return;
        }

        DateTimeOffset now = _source.Now;
        // Must be built exactly as in Update. Otherwise every Update would see a mismatch and
        // rebuild.
        _signature = string.Join('|',
            _source.Reminders.Select(item => $"{item.Id}{item.FireAt:O}{item.IsCompleted}{item.Title}{ReminderSchedule.GroupOf(item, now)}"))
            + now.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);

        List<Reminder> active = _source.Reminders.Where(item => !item.IsCompleted).ToList();
        // Counts only incomplete reminders. With 3 active and 5 completed, the header reports 3.
        string count = active.Count == 0 ? L.T("reminders.noneUpcoming") : L.F("reminders.activeCount", active.Count);
        _root.Children.Add(PopoverKit.Header(ActualTheme, "AlarmClockIcon", L.T("reminders.title"), count, null, null,
            PopoverKit.IconButton("Add01Icon", L.T("reminders.new"), () => Edit(NewReminder()))));

        _root.Children.Add(BuildQuickAdd());

        // Tests all reminders, not the active ones. If every reminder is completed, the list still
        // renders with only the completed toggle.
        if (_source.Reminders.Count == 0)
        {
            _root.Children.Add(PopoverKit.Empty(ActualTheme, "AlarmClockIcon", L.T("reminders.empty"), L.T("reminders.emptyHint")));
            return;
        }

        var list = new StackPanel { Spacing = 2 };
        // Groups appear in this fixed order. AddGroup skips any group with no items, so no empty
        // headers are drawn.
        AddGroup(list, ReminderGroup.Overdue, L.T("reminders.groupOverdue"), now);
        AddGroup(list, ReminderGroup.Today, L.T("reminders.groupToday"), now);
        AddGroup(list, ReminderGroup.Upcoming, L.T("reminders.groupUpcoming"), now);

        // Newest completion first. A null CompletedAt sorts last under descending order.
        List<Reminder> completed = _source.Reminders.Where(static item => item.IsCompleted).OrderByDescending(static item => item.CompletedAt).ToList();
        if (completed.Count > 0)
        {
            /// Completed items are revealed on demand rather than listed by
            /// default: a day's worth of finished items would push the active
            /// ones — the only ones worth acting on — off the visible area.
            var toggle = new Button
            {
                Style = PopoverKit.Style("JaltatecPopoverActionButtonStyle"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = (_showCompleted ? L.T("reminders.hideCompleted") : L.T("reminders.showCompleted")) + $" ({completed.Count})",
                Margin = new Thickness(0, 6, 0, 0),
            };
            // Flips the flag and rebuilds at once, because the toggle changes only local view
            // state.
            toggle.Click += (_, _) =>
            {
                _showCompleted = !_showCompleted;
                Rebuild();
            };
            list.Children.Add(toggle);

            if (_showCompleted)
            {
                foreach (Reminder item in completed)
                {
                    list.Children.Add(BuildRow(item, ReminderGroup.Completed, now));
                }

                // Calls the source without rebuilding. The cleared rows disappear on the next
                // Update.
                var clear = PopoverKit.ActionButton(L.T("reminders.clearCompleted"), _source.ClearCompleted, false);
                clear.Margin = new Thickness(0, 4, 0, 0);
                list.Children.Add(clear);
            }
        }

        // Caps the list at 420 pixels and scrolls vertically only, so long titles cannot widen the
        // popover.
        _root.Children.Add(new ScrollViewer
        {
            MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = list,
        });
    }

    /// <summary>One line: type a title and press Enter to open the editor with
    /// it, due at the next whole hour.</summary>
    private FrameworkElement BuildQuickAdd()
    {
        // Limited to the schedule's maximum title length, so quick add cannot produce a title the
        // editor would refuse for length.
        var box = new TextBox
        {
            PlaceholderText = L.T("reminders.quickAdd"),
            MaxLength = ReminderSchedule.MaxTitle,
        };
        box.KeyDown += (_, args) =>
        {
            // Other keys, and Enter on blank or whitespace-only text, pass through untouched.
            if (args.Key != VirtualKey.Enter || string.IsNullOrWhiteSpace(box.Text))
            {
                return;
            }

            // Marks Enter handled so it goes no further. The box is not cleared because the editor
            // replaces the whole view.
            args.Handled = true;
            Reminder reminder = NewReminder(box.Text.Trim());
            Edit(reminder);
        };

        return box;
    }

    private void AddGroup(StackPanel list, ReminderGroup group, string label, DateTimeOffset now)
    {
        // Earliest FireAt first within the group.
        List<Reminder> items = _source.Reminders.Where(item => ReminderSchedule.GroupOf(item, now) == group).OrderBy(item => item.FireAt).ToList();
        if (items.Count == 0)
        {
            return;
        }

        var header = PopoverKit.Section(label);
        /// Overdue is the one group worth colouring — it's the only one asking
        /// for action rather than just listing what's pending.
        if (group == ReminderGroup.Overdue)
        {
            header.Foreground = NativeBarItem.ResolveBrush(ActualTheme, "JaltatecMeterCriticalBrush");
        }

        list.Children.Add(header);
        foreach (Reminder item in items)
        {
            list.Children.Add(BuildRow(item, group, now));
        }
    }

    private FrameworkElement BuildRow(Reminder reminder, ReminderGroup group, DateTimeOffset now)
    {
        var grid = new Grid
        {
            ColumnSpacing = 10,
        };
        // The three columns are the done button, the text that takes the remaining width, and the
        // trailing actions.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        bool completed = group == ReminderGroup.Completed;
        var done = PopoverKit.IconButton(
            completed ? "CheckmarkCircle02Icon" : "CircleIcon",
            completed ? L.T("reminders.reopen") : L.T("reminders.complete"),
            () =>
            {
                // Both branches only call the source. The row itself is not redrawn here.
                if (completed)
                {
                    _source.Reopen(reminder.Id);
                }
                else
                {
                    _source.Complete(reminder.Id);
                }
            },
            quiet: true,
            iconSize: 15);
        if (group == ReminderGroup.Overdue)
        {
            done.Foreground = NativeBarItem.ResolveBrush(ActualTheme, "JaltatecMeterCriticalBrush");
        }
        grid.Children.Add(done);

        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var title = NativeBarItem.Text(reminder.Title, null, 12.5, FontWeights.SemiBold);
        if (completed)
        {
            title.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
            title.Opacity = 0.6;
        }

        text.Children.Add(title);
        // Completed rows show when they were finished, falling back to Due if CompletedAt is null.
        // Active rows show FireAt.
        string when = RemindersWidgetSource.FormatWhen(completed ? reminder.CompletedAt ?? reminder.Due : reminder.FireAt);
        // A snooze note appears only on active rows.
        if (reminder.SnoozedUntil is not null && !completed)
        {
            when = L.F("reminders.snoozedUntil", when);
        }

        // Recurrence is appended after a separator. A weekly reminder on days 1 and 3 reads like
        // "… · Mon, Wed" in an English culture.
        if (reminder.Recurrence != ReminderRecurrence.None)
        {
            when += " · " + RecurrenceLabel(reminder);
        }

        var detail = NativeBarItem.Text(when, "JaltatecPopoverLabel");
        if (group == ReminderGroup.Overdue)
        {
            detail.Foreground = NativeBarItem.ResolveBrush(ActualTheme, "JaltatecMeterCriticalBrush");
        }
        text.Children.Add(detail);

        if (!string.IsNullOrEmpty(reminder.Note))
        {
            var note = NativeBarItem.Text(reminder.Note, "JaltatecPopoverLabel");
            note.Opacity = 0.8;
            text.Children.Add(note);
        }

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };

        if (group == ReminderGroup.Overdue)
        {
            // Snoozing is offered only on overdue rows, and always for 10 minutes.
            actions.Children.Add(PopoverKit.IconButton("Clock01Icon", L.T("reminders.snooze10"), () => _source.Snooze(reminder.Id, TimeSpan.FromMinutes(10)), quiet: true, iconSize: 12));
        }

        actions.Children.Add(PopoverKit.IconButton("Delete02Icon", L.T("reminders.delete"), () => _source.Delete(reminder.Id), quiet: true, iconSize: 12));

        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        // Completed rows get no click action, so they cannot be opened in the editor. Other rows
        // open the editor with the reminder as the draft.
        return PopoverKit.Row(grid, completed ? null : () => Edit(reminder));
    }

    /// <summary>
    /// A weekly reminder with no days gets the generic weekly label. Listed days use the current
    /// culture's abbreviated names. None, or any other value, maps to the "none" text.
    /// </summary>
    internal static string RecurrenceLabel(Reminder reminder) => reminder.Recurrence switch
    {
        ReminderRecurrence.Daily => L.T("reminders.repeatDaily"),
        ReminderRecurrence.Weekdays => L.T("reminders.repeatWeekdays"),
        ReminderRecurrence.Weekly => reminder.Days.Count == 0 ? L.T("reminders.repeatWeekly") : string.Join(", ", reminder.Days.Select(static day => CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(day))),
        ReminderRecurrence.Monthly => L.T("reminders.repeatMonthly"),
        ReminderRecurrence.EveryNDays => L.F("reminders.repeatEveryDays", reminder.IntervalDays),
        _ => L.T("reminders.repeatNone"),
    };

    private Reminder NewReminder(string? title = null)
    {
        DateTimeOffset local = _source.Now.ToLocalTime();

        /// Next whole hour rather than the current moment, so a brand-new
        /// reminder is never due immediately.
        var due = new DateTimeOffset(local.Year, local.Month, local.Day, local.Hour, 0, 0, local.Offset).AddHours(1);

        // At 14:37 local, the due time is 15:00. At 23:20 it becomes 00:00 the next day, because
        // AddHours carries the date. The fresh Guid matches nothing in the source, so BuildEditor
        // treats the reminder as new.
        return new Reminder
        {
            Id = Guid.NewGuid(),
            Title = title ?? string.Empty,
            Due = due,
        };
    }

    /// <summary>
    /// Entering editor mode needs a rebuild, because _editing alone changes nothing on screen.
    /// </summary>
    private void Edit(Reminder reminder)
    {
        _editing = reminder;
        Rebuild();
    }

    /// <summary>
    /// Clearing the draft and rebuilding renders the list and also refreshes _signature.
    /// </summary>
    private void CloseEditor()
    {
        _editing = null;
        Rebuild();
    }

    private void BuildEditor(Reminder draft)
    {
        // Decides the header text, and whether the left button cancels (new draft) or deletes
        // (stored reminder).
        bool exists = _source.Reminders.Any(item => item.Id == draft.Id);

        _root.Children.Add(PopoverKit.Header(ActualTheme, "AlarmClockIcon",
            exists ? L.T("reminders.edit") : L.T("reminders.new"),
            null,
            CloseEditor,
            L.T("reminders.back")));

        // The form holds its own input state. Values are read back only when Save calls TryBuild.
        var form = new ReminderEditor(draft, ActualTheme);
        _root.Children.Add(form);

        /// An inline message rather than a dialog: the editor is already
        /// replacing the list in place, and a modal error would break that.
        var error = NativeBarItem.Text(string.Empty, "JaltatecPopoverLabel");
        error.Foreground = NativeBarItem.ResolveBrush(ActualTheme, "JaltatecMeterCriticalBrush");
        // Stays hidden until a save attempt fails.
        error.Visibility = Visibility.Collapsed;
        _root.Children.Add(error);

        var actions = new Grid { ColumnSpacing = 8 };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Cancel only discards the draft. Delete removes the stored reminder from the source and
        // then closes the editor.
        var doneButton = !exists
            ? PopoverKit.ActionButton(L.T("reminders.cancel"), CloseEditor, false)
            : PopoverKit.ActionButton(L.T("reminders.delete"), () =>
            {
                _source.Delete(draft.Id);
                CloseEditor();
            }, false);
        actions.Children.Add(doneButton);

        var save = PopoverKit.ActionButton(L.T("reminders.save"), () =>
        {
            // A null result means the input is invalid. The editor stays open and shows the
            // message, and each failed attempt overwrites the previous message.
            Reminder? reminder = form.TryBuild(out string? validationError);
            if (reminder is null)
            {
                error.Text = validationError!;
                error.Visibility = Visibility.Visible;
                return;
            }

            // Save runs before CloseEditor, so the list rebuilt on close already reflects the
            // saved reminder.
            _source.Save(reminder);
            CloseEditor();
        }, true);
        Grid.SetColumn(save, 1);
        actions.Children.Add(save);

        _root.Children.Add(actions);
        // Focus is requested only after the form has been added to the tree.
        form.FocusTitle();
    }
}
