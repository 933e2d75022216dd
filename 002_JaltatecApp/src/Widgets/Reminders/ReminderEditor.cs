/*
 * Holds an editable copy of one reminder's due date, time, recurrence, weekdays and interval in
 * private fields, and rebuilds two regions of the panel from that state. RenderWhen redraws the
 * date and time button labels and whichever picker is open. RenderRecurrence redraws the
 * recurrence chips, the weekday chips and the interval row. Click, key and wheel handlers change a
 * field and then call the matching render method, so the generated controls are thrown away on
 * each render while the fields hold the state. TryBuild checks the title and interval and returns
 * a copy of the draft carrying the edited values.
 */
using System.Globalization;
using Jaltatec.Core.Reminders;
using Jaltatec_App.Icons;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Jaltatec_App.Widgets.Reminders;

/// <summary>
/// One reminder's fields as popover-native pickers, rendered from a popover surface:
/// a Calendar-03 month grid instead of the OS date picker, and a Clock-01 HH:mm column
/// whose steppers, shortcuts, typed digits, arrow keys and wheel all go through one setter.
/// </summary>
internal sealed class ReminderEditor : StackPanel
{
    /// <summary>
    /// Source of the reminder's identity; TryBuild copies it with a with-expression, so any
    /// property this editor does not set carries over unchanged.
    /// </summary>
    private readonly Reminder _draft;
    /// <summary>
    /// Used only to resolve the accent brushes for the selected and today cells in the calendar.
    /// </summary>
    private readonly ElementTheme _theme;

    /// <summary>
    /// MaxLength caps typed input here; TryBuild trims the text and still rejects a blank title.
    /// </summary>
    private readonly TextBox _title = new() { MaxLength = ReminderSchedule.MaxTitle };
    private readonly TextBox _note = new() { MaxLength = ReminderSchedule.MaxNote, AcceptsReturn = false };
    private readonly Button _dateButton = new() { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
    private readonly Button _timeButton = new() { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Cleared and refilled by RenderWhen; it holds the calendar, the time picker or nothing.
    /// </summary>
    private readonly StackPanel _picker = new() { Spacing = 6 };
    /// <summary>
    /// Three equal columns; recurrence chips go to row index / 3 and column index % 3.
    /// </summary>
    private readonly Grid _recurrenceGrid = UniformGrid(3, 4);
    private readonly Grid _daysGrid = UniformGrid(7, 4);
    private readonly StackPanel _intervalRow = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    /// <summary>
    /// The width allows three digits, but TryBuild only accepts 1 to 365.
    /// </summary>
    private readonly TextBox _interval = new() { Width = 56, MaxLength = 3 };
    /// <summary>
    /// A mutable copy of the draft's days; the set drops duplicates.
    /// </summary>
    private readonly HashSet<DayOfWeek> _days;

    /// <summary>
    /// Local calendar date at midnight; the time of day is kept separately in _hour and _minute.
    /// </summary>
    private DateTime _date;
    /// <summary>
    /// First day of the month the calendar shows; the month arrows move it without changing _date.
    /// </summary>
    private DateTime _month;
    private int _hour;
    private int _minute;
    private ReminderRecurrence _recurrence;
    /// <summary>
    /// Either "date", "time" or null; RenderWhen uses it to decide which picker to build.
    /// </summary>
    private string? _openPicker;

    public ReminderEditor(Reminder draft, ElementTheme theme)
    {
        _draft = draft;
        _theme = theme;
        Spacing = 8;

        // Converted to local time, so the date, hour and minute match the user's clock.
        DateTimeOffset due = draft.Due.ToLocalTime();
        _date = due.Date;
        _month = new DateTime(_date.Year, _date.Month, 1);
        _hour = due.Hour;
        _minute = due.Minute;
        _recurrence = draft.Recurrence;
        _days = new HashSet<DayOfWeek>(draft.Days);

        _title.Text = draft.Title;
        _title.PlaceholderText = Localization.L.T("reminders.titlePlaceholder");
        _note.Text = draft.Note ?? string.Empty;
        _note.PlaceholderText = Localization.L.T("reminders.notePlaceholder");
        // A stored interval of 0 or less is shown as 1.
        _interval.Text = Math.Max(1, draft.IntervalDays)
            .ToString(CultureInfo.InvariantCulture);

        Children.Add(_title);

        Grid when = new() { ColumnSpacing = 6 };
        when.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        when.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        when.Children.Add(_dateButton);
        Grid.SetColumn(_timeButton, 1);
        when.Children.Add(_timeButton);
        // Clicking the button of the open picker closes it; clicking the other button switches to
        // that picker.
        _dateButton.Click += (_, _) => TogglePicker("date");
        _timeButton.Click += (_, _) => TogglePicker("time");
        Children.Add(when);
        Children.Add(_picker);

        Children.Add(PopoverKit.Section(Localization.L.T("reminders.repeat")));
        Children.Add(_recurrenceGrid);
        Children.Add(_daysGrid);
        _intervalRow.Children.Add(NativeBarItem.Text(Localization.L.T("reminders.every"), "JaltatecPopoverLabel"));
        _intervalRow.Children.Add(_interval);
        _intervalRow.Children.Add(NativeBarItem.Text(Localization.L.T("reminders.days"), "JaltatecPopoverLabel"));
        Children.Add(_intervalRow);
        Children.Add(_note);

        // Both regions are rendered once here; after that, handlers re-render them.
        RenderWhen();
        RenderRecurrence();
    }

    /// <summary>Puts the cursor at the title once the popover lays out.</summary>
    public void FocusTitle() =>
        _title.Loaded += (_, _) => _title.Focus(FocusState.Programmatic);

    /// <summary>The reminder in the draft's identity with the editor's values, or null when invalid.</summary>
    public Reminder? TryBuild(out string error)
    {
        // On success the error stays empty.
        error = string.Empty;
        string title = _title.Text.Trim();
        // The title is checked after trimming, so a title of only whitespace is rejected.
        if (title.Length == 0)
        {
            error = Localization.L.T("reminders.errorTitle");
            return null;
        }

        // When the recurrence is not EveryNDays, the typed box is ignored and IntervalDays is
        // written as 2.
        int interval = 2;
        if (_recurrence == ReminderRecurrence.EveryNDays)
        {
            // Text that is not a number, "0" or "400" all fail this check and return null with the
            // interval error.
            if (!int.TryParse(_interval.Text, out interval) || interval < 1 || interval > 365)
            {
                error = Localization.L.T("reminders.errorInterval");
                return null;
            }
        }

        // _date is at midnight, so hour 9 and minute 30 give 09:30 on that day.
        DateTime local = _date.AddHours(_hour).AddMinutes(_minute);
        // The offset is looked up for the target local time, so the daylight-saving offset of that
        // day is used rather than today's.
        DateTimeOffset due = new(local, TimeZoneInfo.Local.GetUtcOffset(local));
        // Days are kept only for Weekly and are sorted by DayOfWeek value, with Sunday first;
        // every other recurrence writes an empty list.
        return _draft with
        {
            Title = title,
            Note = string.IsNullOrWhiteSpace(_note.Text) ? null : _note.Text.Trim(),
            Due = due,
            Recurrence = _recurrence,
            Days = _recurrence == ReminderRecurrence.Weekly ? _days.Order().ToList() : [],
            IntervalDays = interval
        };
    }

    private void TogglePicker(string picker)
    {
        _openPicker = _openPicker == picker ? null : picker;
        // Opening the date picker jumps the browsed month back to the month of the selected date.
        if (_openPicker == "date") _month = new DateTime(_date.Year, _date.Month, 1);
        RenderWhen();
    }

    private void RenderWhen()
    {
        DateTime today = DateTime.Today;
        // Today and tomorrow get a word prefix. Other dates omit the year when it is the current
        // year.
        string dateLabel = _date == today
            ? Localization.L.T("reminders.today") + _date.ToString(" · ddd, MMM d", CultureInfo.CurrentCulture)
            : _date == today.AddDays(1)
                ? Localization.L.T("reminders.tomorrow") + _date.ToString(" · ddd, MMM d", CultureInfo.CurrentCulture)
                : _date.ToString(_date.Year == today.Year ? "ddd, MMM d" : "ddd, MMM d yyyy", CultureInfo.CurrentCulture);
        _dateButton.Content = Labeled("Calendar03Icon", dateLabel);
        _timeButton.Content = Labeled("Clock01Icon", $"{_hour:00}:{_minute:00}");

        // The picker is rebuilt from scratch on every render, so the old controls and their
        // handlers are discarded.
        _picker.Children.Clear();
        if (_openPicker == "date") BuildCalendar();
        else if (_openPicker == "time") BuildTimePicker();
        _picker.Visibility = _openPicker is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static StackPanel Labeled(string icon, string text)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new HugeIcon { Icon = icon, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        return row;
    }

    /// <summary>Month grid plus presets; picking a day keeps the chosen time.</summary>
    private void BuildCalendar()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;

        // Three columns: the previous arrow, the centered caption in the star column, and the next
        // arrow.
        Grid header = new();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(PopoverKit.IconButton("ArrowLeft01Icon", Localization.L.T("reminders.previousMonth"), () =>
        {
            // Month navigation changes only _month and re-renders, so the selected date and the
            // time stay as they are.
            _month = _month.AddMonths(-1);
            RenderWhen();
        }, hugeIcon: true));
        // The month caption is title-cased so it starts with a capital letter whatever casing the
        // culture's month name has.
        TextBlock caption = NativeBarItem.Text(culture.TextInfo.ToTitleCase(_month.ToString("MMMM yyyy", culture)),
            fontSize: 12.5, weight: Microsoft.UI.Text.FontWeights.SemiBold);
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(caption, 1);
        header.Children.Add(caption);
        Button next = PopoverKit.IconButton("ArrowRight01Icon", Localization.L.T("reminders.nextMonth"), () =>
        {
            _month = _month.AddMonths(1);
            RenderWhen();
        }, hugeIcon: true);
        Grid.SetColumn(next, 2);
        header.Children.Add(next);
        _picker.Children.Add(header);

        Grid grid = UniformGrid(7, 2);
        // Columns start at the culture's first day of the week.
        DayOfWeek first = culture.DateTimeFormat.FirstDayOfWeek;
        for (int column = 0; column < 7; column++)
        {
            // Column c shows day (first + c) mod 7. With Monday (1) first, column 6 gives 7 % 7 =
            // 0, which is Sunday.
            TextBlock dow = NativeBarItem.Text(culture.DateTimeFormat.GetShortestDayName((DayOfWeek)(((int)first + column) % 7)),
                "JaltatecPopoverLabel", 11);
            dow.HorizontalAlignment = HorizontalAlignment.Center;
            Place(grid, dow, 0, column);
        }

        // Counts the leading cells from the previous month. If the month starts on Wednesday (3)
        // and the week starts on Monday (1), then (3 - 1 + 7) % 7 = 2, so the grid begins two days
        // earlier.
        int offset = ((int)_month.DayOfWeek - (int)first + 7) % 7;
        DateTime cursor = _month.AddDays(-offset);
        DateTime today = DateTime.Today;
        // A ceiling division. With an offset of 2 and 31 days, (2 + 31 + 6) / 7 = 5 weeks, which
        // is 35 cells. Trailing cells spill into the next month.
        int weeks = (offset + DateTime.DaysInMonth(_month.Year, _month.Month) + 6) / 7;
        for (int cell = 0; cell < weeks * 7; cell++)
        {
            // Declared inside the loop, so each click handler captures its own date.
            DateTime date = cursor.AddDays(cell);
            // Plain equality works because both the cursor and _date are at midnight.
            bool selected = date == _date;
            Button day = new()
            {
                Content = date.Day.ToString(culture),
                Height = 28,
                Padding = new Thickness(0),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(14),
                Background = selected ? NativeBarItem.ResolveBrush(_theme, "JaltatecAccentBrush") : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(date == today && !selected ? 1 : 0),
                BorderBrush = NativeBarItem.ResolveBrush(_theme, "JaltatecAccentBrush"),
                Opacity = date.Month != _month.Month || date < today ? 0.45 : 1
            };
            // Only the selected cell switches to the accent foreground, to contrast with its
            // accent background.
            if (selected) day.Foreground = NativeBarItem.ResolveBrush(_theme, "JaltatecAccentForegroundBrush");
            // Screen readers get the culture's long date pattern instead of just the day number.
            AutomationProperties.SetName(day, date.ToString("D", culture));
            // Choosing a day keeps the time, closes the picker and re-renders recurrence, because
            // an empty weekly day set is seeded from _date's weekday.
            day.Click += (_, _) =>
            {
                _date = date;
                _openPicker = null;
                RenderWhen();
                RenderRecurrence();
            };
            Place(grid, day, 1 + cell / 7, cell % 7);
        }
        _picker.Children.Add(grid);

        Grid shortcuts = UniformGrid(4, 4);
        // The shortcuts use the today value captured when the calendar was built, and they keep
        // the chosen time.
        Place(shortcuts, Shortcut(Localization.L.T("reminders.today"), () => PickDate(today)), 0, 0);
        Place(shortcuts, Shortcut(Localization.L.T("reminders.tomorrow"), () => PickDate(today.AddDays(1))), 0, 1);
        Place(shortcuts, Shortcut(Localization.L.T("reminders.nextWeek"), () => PickDate(today.AddDays(7))), 0, 2);
        // AddMonths clamps, so the 31st moves to the last day of a shorter month.
        Place(shortcuts, Shortcut(Localization.L.T("reminders.nextMonth"), () => PickDate(today.AddMonths(1))), 0, 3);
        _picker.Children.Add(shortcuts);
    }

    /// <summary>
    /// Same effect as clicking a day cell.
    /// </summary>
    private void PickDate(DateTime date)
    {
        _date = date;
        _openPicker = null;
        RenderWhen();
        RenderRecurrence();
    }

    /// <summary>Up arrow over a typed box over a down arrow; every input wraps around the 24h day before committing.</summary>
    private void BuildTimePicker()
    {
        // A 3-by-3 grid: up steppers in row 0, the hour and minute fields with the colon in row 1,
        // and down steppers in row 2.
        Grid columns = new() { ColumnSpacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        for (int row = 0; row < 3; row++) columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Hour steppers move one hour and minute steppers move five minutes. Because SetTime works
        // on total minutes, 23:58 plus 5 becomes 00:03 on the same date.
        Place(columns, Stepper("ArrowUp01Icon", Localization.L.T("reminders.laterHour"), () => SetTime(_hour + 1, _minute)), 0, 0);
        Place(columns, Stepper("ArrowUp01Icon", Localization.L.T("reminders.laterMinutes"), () => SetTime(_hour, _minute + 5)), 0, 2);
        // Each field gets a typed-value setter and a step action; the arrow keys and the wheel
        // step minutes by 5 too.
        Place(columns, Field(_hour, 23, value => SetTime(value, _minute), delta => SetTime(_hour + delta, _minute)), 1, 0);
        TextBlock colon = NativeBarItem.Text(":", fontSize: 26, weight: Microsoft.UI.Text.FontWeights.Light);
        colon.HorizontalAlignment = HorizontalAlignment.Center;
        Place(columns, colon, 1, 1);
        Place(columns, Field(_minute, 59, value => SetTime(_hour, value), delta => SetTime(_hour, _minute + delta * 5)), 1, 2);
        Place(columns, Stepper("ArrowDown01Icon", Localization.L.T("reminders.earlierHour"), () => SetTime(_hour - 1, _minute)), 2, 0);
        Place(columns, Stepper("ArrowDown01Icon", Localization.L.T("reminders.earlierMinutes"), () => SetTime(_hour, _minute - 5)), 2, 2);
        _picker.Children.Add(columns);

        Grid shortcuts = UniformGrid(4, 4);
        Place(shortcuts, Shortcut("09:00", () => SetTime(9, 0, close: true)), 0, 0);
        Place(shortcuts, Shortcut("12:00", () => SetTime(12, 0, close: true)), 0, 1);
        Place(shortcuts, Shortcut("18:00", () => SetTime(18, 0, close: true)), 0, 2);
        Place(shortcuts, Shortcut(Localization.L.T("reminders.inOneHour"), () =>
        {
            // Unlike the other time inputs, this one also changes the date, so at 23:30 it moves
            // the reminder to the next day.
            DateTime now = DateTime.Now.AddHours(1);
            _date = now.Date;
            SetTime(now.Hour, now.Minute, close: true);
        }), 0, 3);
        _picker.Children.Add(shortcuts);
    }

    /// <summary>
    /// value is captured when the box is built; each commit calls SetTime, which re-renders and
    /// rebuilds the box with the new value.
    /// </summary>
    private FrameworkElement Field(int value, int max, Action<int> set, Action<int> step)
    {
        TextBox box = new()
        {
            Text = value.ToString("00", CultureInfo.InvariantCulture),
            MaxLength = 2,
            FontSize = 24,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        box.LostFocus += (_, _) =>
        {
            // Leaving the box commits a number from 0 to max. Anything else puts the text back to
            // the captured value.
            if (int.TryParse(box.Text, out int parsed) && parsed >= 0 && parsed <= max) set(parsed);
            else box.Text = value.ToString("00", CultureInfo.InvariantCulture);
        };
        box.KeyDown += (_, args) =>
        {
            // Marked handled so that Up and Down step the value instead of reaching the text box.
            if (args.Key is VirtualKey.Up or VirtualKey.Down)
            {
                args.Handled = true;
                step(args.Key == VirtualKey.Up ? 1 : -1);
            }
            else if (args.Key == VirtualKey.Enter && int.TryParse(box.Text, out int parsed) && parsed >= 0 && parsed <= max)
            {
                args.Handled = true;
                set(parsed);
            }
        };
        box.PointerWheelChanged += (_, args) =>
        {
            args.Handled = true;
            // Any positive wheel delta steps up by one and any other delta steps down, whatever
            // its size.
            step(args.GetCurrentPoint(box).Properties.MouseWheelDelta > 0 ? 1 : -1);
        };
        return box;
    }

    private static Button Stepper(string icon, string label, Action onClick)
    {
        Button button = PopoverKit.IconButton(icon, label, onClick, hugeIcon: true);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    private void SetTime(int hour, int minute, bool close = false)
    {
        // The double modulo keeps negative totals in range. Hour -1 at minute 0 gives -60 % 1440 =
        // -60, plus 1440 = 1380, which is 23:00.
        int total = ((hour * 60 + minute) % 1440 + 1440) % 1440;
        _hour = total / 60;
        _minute = total % 60;
        // Only the shortcuts pass close; steppers and typing keep the picker open.
        if (close) _openPicker = null;
        // RenderRecurrence is not called here, because it reads only the date and not the time.
        RenderWhen();
    }

    private void RenderRecurrence()
    {
        _recurrenceGrid.Children.Clear();
        // Chips appear in enum order. Any value not listed in the switch is labeled with the
        // no-repeat text.
        ReminderRecurrence[] options = Enum.GetValues<ReminderRecurrence>();
        for (int index = 0; index < options.Length; index++)
        {
            ReminderRecurrence option = options[index];
            string label = option switch
            {
                ReminderRecurrence.Daily => Localization.L.T("reminders.repeatDaily"),
                ReminderRecurrence.Weekdays => Localization.L.T("reminders.repeatWeekdays"),
                ReminderRecurrence.Weekly => Localization.L.T("reminders.repeatWeekly"),
                ReminderRecurrence.Monthly => Localization.L.T("reminders.repeatMonthly"),
                ReminderRecurrence.EveryNDays => Localization.L.T("reminders.repeatCustom"),
                _ => Localization.L.T("reminders.repeatNone")
            };
            // Clicking the chip that is already selected keeps it selected, because the re-render
            // restores IsChecked from _recurrence.
            Place(_recurrenceGrid, Chip(label, option == _recurrence, () =>
            {
                _recurrence = option;
                RenderRecurrence();
            }), index / 3, index % 3);
        }

        _daysGrid.Children.Clear();
        _daysGrid.Visibility = _recurrence == ReminderRecurrence.Weekly ? Visibility.Visible : Visibility.Collapsed;
        if (_recurrence == ReminderRecurrence.Weekly)
        {
            // An empty set is seeded with the selected date's weekday. The set is kept when the
            // recurrence changes away, but TryBuild writes it only for Weekly.
            if (_days.Count == 0) _days.Add(_date.DayOfWeek);
            DayOfWeek first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            for (int column = 0; column < 7; column++)
            {
                DayOfWeek day = (DayOfWeek)(((int)first + column) % 7);
                string label = CultureInfo.CurrentCulture.DateTimeFormat.GetShortestDayName(day);
                Place(_daysGrid, Chip(label, _days.Contains(day), () =>
                {
                    // Remove returns false for a day that was absent, so that day is added.
                    // Removing the last day adds it straight back, so at least one day always
                    // stays selected.
                    if (!_days.Remove(day)) _days.Add(day);
                    else if (_days.Count == 0) _days.Add(day);
                    RenderRecurrence();
                }), 0, column);
            }
        }

        // The typed interval stays in the box while the row is hidden, but TryBuild reads it only
        // for EveryNDays.
        _intervalRow.Visibility = _recurrence == ReminderRecurrence.EveryNDays ? Visibility.Visible : Visibility.Collapsed;
    }

    private static Grid UniformGrid(int columns, double spacing)
    {
        // Star columns split the width evenly; rows are added on demand by Place.
        Grid grid = new() { ColumnSpacing = spacing, RowSpacing = spacing };
        for (int column = 0; column < columns; column++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    /// <summary>Places at (row, column), adding the row definition the first time it is used.</summary>
    private static void Place(Grid grid, FrameworkElement element, int row, int column)
    {
        while (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private static Button Shortcut(string label, Action onClick)
    {
        Button button = new()
        {
            Content = label,
            Padding = new Thickness(4, 3, 4, 4),
            Height = 28,
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(14)
        };
        // Wraps the action so that callers pass a plain Action.
        button.Click += (_, _) => onClick();
        return button;
    }

    private static ToggleButton Chip(string label, bool selected, Action onClick)
    {
        ToggleButton chip = new()
        {
            Content = new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis },
            IsChecked = selected,
            Padding = new Thickness(4, 3, 4, 4),
            Height = 28,
            FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(14)
        };
        // The content is a TextBlock, so the accessible name is set explicitly. A click toggles
        // IsChecked only until the handler's re-render replaces the chip.
        AutomationProperties.SetName(chip, label);
        chip.Click += (_, _) => onClick();
        return chip;
    }
}
