/*
 * Shows the current time, a month calendar and optional world-clock rows, all built in code, and,
 * when a reminders source is given, lets the user pick a day to list, add and delete its events.
 * SetOpen is the entry point. Opening jumps to the current month (or redraws it if the week-number
 * option changed), rebuilds the time-zone rows and starts the refresh; closing stops the timer and
 * clears the selected day. RenderCalendar rebuilds the whole calendar from _month, _selectedDay
 * and _options after navigation, day clicks, event saves and deletes, theme changes and day
 * rollovers. UpdateTime refreshes the time texts and re-arms one timer, either every second or at
 * the next minute boundary.
 */
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using Jaltatec_App.Widgets.Reminders;
using Jaltatec.Core.Localization;
using Jaltatec.Core.Models;
using Jaltatec.Core.Reminders;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Windows.System;

namespace Jaltatec_App.Widgets.Clock;

/// <summary>
/// Saat + takvim + dünya saatleri paneli.
/// </summary>
internal sealed partial class ClockPopover : UserControl
{
    /// <summary>
    /// Every read of the current time in this class goes through this function. Today's date is
    /// taken from its Date, while the day panel uses its LocalDateTime.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// The timer is created on this control's dispatcher queue, so Tick runs on the UI thread.
    /// SetOpen stops it on every call, and only UpdateTime starts it again.
    /// </summary>
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Each resolved zone is paired with the TextBlock that shows its time, so UpdateTime can
    /// rewrite the text without rebuilding the rows. SetOpen clears and refills this list on every
    /// open.
    /// </summary>
    private readonly List<(TimeZoneInfo Zone, TextBlock Text)> _zoneRows = [];
    /// <summary>
    /// When this is null, day cells are plain visuals with no click handler, and no day panel is
    /// ever added.
    /// </summary>
    private readonly RemindersWidgetSource? _reminders;

    // Takvimin son çizildiği gün; gün değişince takvim yeniden çizilir ki
    // bugün vurgusu bayat kalmasın.
    private DateTime _renderedToday;

    // Gösterilen ay ve (varsa) seçili gün; seçili günün olay paneli takvimin altında açılır.
    private DateTimeOffset _month;
    /// <summary>
    /// Holds the date only (the time of day is dropped) and is compared against day.Date in the
    /// cell code.
    /// </summary>
    private DateTime? _selectedDay;

    /// <summary>
    /// Default options apply until the first SetOpen hands in real ones.
    /// </summary>
    private ClockOptions _options = new();
    private bool _open;

    public ClockPopover(Func<DateTimeOffset> now, RemindersWidgetSource? reminders = null)
    {
        _now = now;
        _reminders = reminders;
        InitializeComponent();
        // Brushes are resolved once at render time through ResolveBrush, so a theme switch needs a
        // full calendar rebuild.
        ActualThemeChanged += (_, _) => RenderCalendar();

        // The timer is only created here. It first starts from the UpdateTime call at the end of
        // an opening SetOpen.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Tick += (_, _) => UpdateTime();
    }

    public void SetOpen(bool open, ClockOptions options)
    {
        // Nothing changes when the open state is the same and either the popover stays closed or
        // the options are equal. An open popover that receives different options falls through and
        // is rebuilt.
        if (_open == open && (!open || _options == options)) return;
        var wasOpen = _open;
        _open = open;
        // Stopping here means a closed popover never ticks. An open one is restarted by UpdateTime
        // with an interval that suits the new options.
        _timer.Stop();
        if (!open)
        {
            // Kapanışta seçili gün sıfırlanır; bir sonraki açılış bugünden başlar.
            _selectedDay = null;
            return;
        }

        var weekChanged = _options.ShowWeekNumber != options.ShowWeekNumber;
        _options = options;
        // A fresh open always snaps to the current month. If it was already open, the browsed
        // month is kept unless the week-number flag flipped, because that flag changes the first
        // weekday and the column layout.
        if (!wasOpen || weekChanged) ShowMonth(_now());

        Zones.Children.Clear();
        _zoneRows.Clear();
        foreach (var id in options.TimeZoneIds)
        {
            if (!TimeZoneInfo.TryFindSystemTimeZoneById(id, out var info)) continue; // bilinmeyen kimlik atlanır
            // A divider goes in only once a row already exists, so dividers sit between rows and
            // never above the first one.
            if (_zoneRows.Count > 0)
                Zones.Children.Add(new Border { Style = (Style)Resources["ZoneDividerStyle"] });
            var row = new Grid { ColumnSpacing = 12, MinHeight = 36 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock
            {
                Text = ZoneLabel(info),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["JaltatecPopoverLabel"]
            });
            var time = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["JaltatecPopoverValue"]
            };
            Grid.SetColumn(time, 1);
            row.Children.Add(time);
            Zones.Children.Add(row);
            _zoneRows.Add((info, time));
        }

        // The section is hidden when no id resolved, which includes an empty id list.
        ZoneSection.Visibility = _zoneRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateTime();
    }

    /// <summary>Saat dilimi başlığı ("(GMT+03:00) Istanbul") yerine temiz şehir adı.</summary>
    internal static string ZoneLabel(TimeZoneInfo zone)
    {
        // Example: "(GMT+03:00) Istanbul" has ") " at index 10, so the slice starts at 12 and
        // gives "Istanbul". A name without ") " is returned unchanged.
        var name = zone.DisplayName;
        var close = name.IndexOf(") ", StringComparison.Ordinal);
        return close < 0 ? name : name[(close + 2)..];
    }

    private void ShowMonth(DateTimeOffset date)
    {
        // The day and time are dropped, so _month is always the 1st of a month at local midnight
        // with the local offset. This is why AddMonths from the arrow buttons keeps landing on a
        // valid 1st.
        _month = new DateTimeOffset(new DateTime(date.Year, date.Month, 1, 0, 0, 0, DateTimeKind.Local));
        RenderCalendar();
    }

    /// <summary>Ay başlığı, gün adları, (isteğe bağlı) hafta numarası sütunu ve altı haftalık gün ızgarası; seçili gün varsa altında o günün paneli.</summary>
    private void RenderCalendar()
    {
        var culture = Strings.Culture;
        var theme = ActualTheme;
        // Both this value and the cell dates are midnight DateTimes, so the day == now check below
        // is a pure date comparison.
        var now = _now().Date;
        var shown = _month.Date;
        // UpdateTime compares the clock against this value to spot a day change and redraw the
        // today highlight.
        _renderedToday = now;
        CalendarHost.Children.Clear();

        // Başlık: ay adı, "bugün" düğmesi (bugünün ayındayken gizli), önceki/sonraki ay.
        var header = new Grid { ColumnSpacing = 2 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var month = new TextBlock
        {
            Text = culture.TextInfo.ToTitleCase(shown.ToString("MMMM yyyy", culture)),
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        };
        // Ay değişince ekran okuyucuya anons düşsün diye canlı bölge işareti.
        AutomationProperties.SetLiveSetting(month, AutomationLiveSetting.Polite);
        header.Children.Add(month);
        var atToday = shown.Year == now.Year && shown.Month == now.Month;
        // The Today button navigates back to the current month but leaves any selected day as it
        // is.
        var today = PopoverKit.ActionButton(L.T("clock.today"), () => ShowMonth(_now()));
        today.HorizontalAlignment = HorizontalAlignment.Right;
        today.Padding = new Thickness(10, 2, 10, 3);
        today.Visibility = atToday ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumn(today, 1);
        header.Children.Add(today);
        var previous = PopoverKit.IconButton("ArrowLeft01Icon", L.T("clock.previousMonth"),
            () => ShowMonth(_month.AddMonths(-1)));
        Grid.SetColumn(previous, 2);
        header.Children.Add(previous);
        var next = PopoverKit.IconButton("ArrowRight01Icon", L.T("clock.nextMonth"),
            () => ShowMonth(_month.AddMonths(1)));
        Grid.SetColumn(next, 3);
        header.Children.Add(next);
        CalendarHost.Children.Add(header);

        // Hafta numarası kendi sütununda; ISO haftası Pazartesi başladığı için
        // hafta numarası açıkken takvim de Pazartesi'den başlar.
        var showWeek = _options.ShowWeekNumber;
        // Without the week column, the culture's own first weekday is used.
        var firstDay = showWeek ? DayOfWeek.Monday : culture.DateTimeFormat.FirstDayOfWeek;
        var grid = new Grid { RowSpacing = 2, ColumnSpacing = 2 };
        if (showWeek)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        for (var i = 0; i < 7; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // This is the column shift for day cells: 1 when the 28-pixel week-number column occupies
        // column 0.
        var first = showWeek ? 1 : 0;
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
        if (showWeek)
            Place(grid, Caption(L.T("clock.weekShort"), theme, "JaltatecTextTertiaryBrush"), 0, 0);
        for (var i = 0; i < 7; i++)
        {
            // Example: with Monday (1) first and i = 6, (1 + 6) % 7 = 0 gives Sunday as the last
            // column.
            var dow = (DayOfWeek)(((int)firstDay + i) % 7);
            var weekend = dow == DayOfWeek.Sunday || dow == DayOfWeek.Saturday;
            Place(grid,
                Caption(culture.DateTimeFormat.GetShortestDayName(dow).ToUpper(culture), theme,
                    weekend ? "JaltatecTextTertiaryBrush" : "JaltatecTextSecondaryBrush"),
                0, i + first);
        }

        // Example: a month whose 1st is a Wednesday (3), with Monday (1) first, gives offset 2, so
        // the grid starts two days before the 1st. Six rows (42 cells) always suffice, since the
        // maximum offset of 6 plus 31 days is 37.
        var offset = ((int)shown.DayOfWeek - (int)firstDay + 7) % 7;
        var start = shown.AddDays(-offset);
        for (var week = 0; week < 6; week++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
            var weekStart = start.AddDays(week * 7);
            // The week number comes from the row's first day. With the column shown that day is a
            // Monday, so the whole row falls in that ISO week.
            if (showWeek)
                Place(grid, Caption(ISOWeek.GetWeekOfYear(weekStart).ToString(culture), theme,
                    "JaltatecTextTertiaryBrush"), week + 1, 0);
            for (var d = 0; d < 7; d++)
            {
                var day = weekStart.AddDays(d);
                // Days from the neighbouring months still get cells; DayVisual dims them and they
                // stay clickable.
                Place(grid, DayCell(day, day == now, day.Month == shown.Month, theme, culture), week + 1, d + first);
            }
        }
        CalendarHost.Children.Add(grid);

        // Seçili günün paneli takvimin hemen altında.
        if (_reminders != null && _selectedDay is { } chosen)
            CalendarHost.Children.Add(BuildDayPanel(chosen, theme, culture));
    }

    private FrameworkElement DayCell(DateTime day, bool isToday, bool inMonth, ElementTheme theme,
        CultureInfo culture)
    {
        var visual = DayVisual(day, isToday, inMonth, theme, culture);
        // Without reminders there is no selection, no event dot and no click handling.
        if (_reminders == null) return visual;
        // Seçili gün (bugün değilse) vurgu çerçevesi alır.
        if (_selectedDay is { } chosen && chosen == day.Date && !isToday)
        {
            visual.BorderBrush = NativeBarItem.ResolveBrush(theme, "JaltatecAccentBrush");
            visual.BorderThickness = new Thickness(1.5);
        }

        // Each render queries the schedule once per cell, which is 42 lookups per rebuild.
        var hasEvents = ReminderSchedule.OnDate(_reminders.Reminders, day).Any();
        var content = new Grid();
        content.Children.Add(visual);
        // Today's circle is filled with the accent brush, so its dot uses the accent foreground
        // brush to stay visible.
        if (hasEvents)
            content.Children.Add(new Border
            {
                Width = 4, Height = 4, CornerRadius = new CornerRadius(2),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 1),
                Background = NativeBarItem.ResolveBrush(theme,
                    isToday ? "JaltatecAccentForegroundBrush" : "JaltatecAccentBrush")
            });

        // Hücreye tıklamak günü seçer; seçili güne yeniden tıklamak seçimi kaldırır.
        var cell = new Button
        {
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent), HorizontalAlignment = HorizontalAlignment.Center,
            Content = content
        };
        // Ekran okuyucu tarih başlığından "olay var" bilgisini de duysun.
        AutomationProperties.SetName(cell, hasEvents
            ? L.F("clock.dayWithEvents", day.ToString("D", culture))
            : day.ToString("D", culture));
        ToolTipService.SetToolTip(cell, L.T("clock.addEventHint"));
        cell.Click += (_, _) =>
        {
            // Clicking the selected day again clears the selection; clicking any other day selects
            // it. Both paths redraw the calendar, so the day panel appears or disappears.
            _selectedDay = _selectedDay is { } selected && selected == day.Date ? null : day.Date;
            // Başka ayın hücresi seçiliyse takvim o aya kayar.
            if (day.Month != _month.Month || day.Year != _month.Year)
                ShowMonth(new DateTimeOffset(day));
            else RenderCalendar();
        };
        return cell;
    }

    /// <summary>Seçili günün paneli: o günün olayları (silinebilir) ve yeni olay girişi.</summary>
    private FrameworkElement BuildDayPanel(DateTime day, ElementTheme theme, CultureInfo culture)
    {
        var panel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(new Border { Style = (Style)Resources["ZoneDividerStyle"], Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(PopoverKit.Section(
            culture.TextInfo.ToTitleCase(day.ToString("dddd, d MMMM", culture))));
        // A day counts as past only if it is before today's local date, so today itself is never
        // past.
        var isPast = day.Date < _now().LocalDateTime.Date;
        if (isPast)
            panel.Children.Add(new TextBlock
            {
                Text = L.T("clock.pastDay"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Foreground = NativeBarItem.ResolveBrush(theme, "JaltatecTextTertiaryBrush")
            });

        // The null-forgiving operator holds because RenderCalendar only calls this method when
        // _reminders is set.
        var events = ReminderSchedule.OnDate(_reminders!.Reminders, day).ToList();
        if (events.Count == 0)
            panel.Children.Add(new TextBlock
            {
                Text = L.T("clock.noEvents"),
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["JaltatecPopoverLabel"]
            });
        foreach (var reminder in events)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var time = NativeBarItem.Text(reminder.FireAt.ToLocalTime().ToString("t", culture), size: 12,
                weight: FontWeights.SemiBold);
            time.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(time);
            var title = NativeBarItem.Text(reminder.Title, size: 12.5);
            title.VerticalAlignment = VerticalAlignment.Center;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(title, 1);
            row.Children.Add(title);
            // Bildirimsiz (sessiz) olaylar tıklanmadan ayırt edilebilsin diye ayrı
            // simge ve ekran okuyucu etiketi.
            var mode = new HugeIcon
            {
                Icon = reminder.Silent ? "NotificationOff01Icon" : "Notification01Icon",
                FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Foreground = NativeBarItem.ResolveBrush(theme, "JaltatecTextTertiaryBrush")
            };
            AutomationProperties.SetName(mode, reminder.Silent ? L.T("clock.eventSilent") : L.T("clock.eventNotify"));
            Grid.SetColumn(mode, 2);
            row.Children.Add(mode);
            // The id is copied into a local so each delete lambda captures its own reminder.
            var id = reminder.Id;
            var delete = PopoverKit.IconButton("Delete02Icon", L.T("clock.deleteEvent"),
                () =>
                {
                    // After deleting, the calendar is redrawn so the row and the day's event dot
                    // reflect the change.
                    _reminders.Delete(id);
                    RenderCalendar();
                }, true, 12);
            Grid.SetColumn(delete, 3);
            row.Children.Add(delete);
            panel.Children.Add(row);
        }

        var titleBox = new TextBox { PlaceholderText = L.T("clock.eventTitle"), MaxLength = 120 };
        panel.Children.Add(titleBox);
        var add = new Grid { ColumnSpacing = 8 };
        add.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        add.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        add.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Saat seçici: 15 dakikalık 96 dilim; bugün için bir sonraki dilim seçili gelir.
        var times = new ComboBox { MinWidth = 96 };
        AutomationProperties.SetName(times, L.T("clock.eventTime"));
        var current = _now().LocalDateTime;
        // Example: at 14:37 the minute count is 877, 877 / 15 = 58, and adding 1 gives slot 59
        // (14:45). At 23:50 the sum would be 96, so it is capped at 95 (23:45). Slot 36 is 36 × 15
        // = 540 minutes after midnight.
        var defaultIndex = day.Date == current.Date
            ? Math.Min(95, (current.Hour * 60 + current.Minute) / 15 + 1)
            : 36; // başka günlerde 09:00
        for (var slot = 0; slot < 96; slot++)
            times.Items.Add(day.Date.AddMinutes(slot * 15).ToString("t", culture));
        times.SelectedIndex = defaultIndex;
        add.Children.Add(times);
        // Checked means "notify", and Save stores Silent as the negation of this box. For past
        // days the box is hidden and unchecked, and the past-day save path never reads it.
        var isSilent = new CheckBox
        {
            Content = L.T("clock.eventNotify"), IsChecked = !isPast, VerticalAlignment = VerticalAlignment.Center,
            Visibility = isPast ? Visibility.Collapsed : Visibility.Visible
        };
        Grid.SetColumn(isSilent, 1);
        add.Children.Add(isSilent);
        // The button's own action is empty. Saving is attached through the Click handler below,
        // which runs the same Save that the Enter key uses.
        var save = PopoverKit.ActionButton(L.T("clock.addEvent"), () => { }, accent: true);
        Grid.SetColumn(save, 2);
        add.Children.Add(save);
        panel.Children.Add(add);
        save.Click += (_, _) => Save();
        titleBox.KeyDown += (_, args) =>
        {
            if (args.Key != VirtualKey.Enter) return;
            // Marking the key as handled keeps Enter from being processed further once Save runs.
            args.Handled = true;
            Save();
        };
        return panel;

        void Save()
        {
            var title = titleBox.Text.Trim();
            if (title.Length == 0) { titleBox.Focus(FocusState.Programmatic); return; }
            // A SelectedIndex of -1 (no selection) is clamped to 0, which gives midnight of the
            // chosen day.
            var at = day.Date.AddMinutes(Math.Max(0, times.SelectedIndex) * 15);
            // The offset is taken for that exact date and time, not the current one, so a
            // daylight-saving change between today and the chosen day is respected.
            var when = new DateTimeOffset(at, TimeZoneInfo.Local.GetUtcOffset(at));
            _reminders.Save(isPast
                ? ReminderSchedule.PastRecord(title, when)
                : new Reminder { Title = title, Due = when, Silent = !isSilent.IsChecked.GetValueOrDefault(), FromCalendar = true });
            // The redraw throws this panel away and builds a new one, so the title box comes back
            // empty and the list and dot include the new event.
            RenderCalendar();
        }
    }

    /// <summary>
    /// Text colour rules are checked in this order: today uses the accent foreground, days outside
    /// the month use tertiary, weekends use secondary, and everything else uses primary.
    /// </summary>
    private static Border DayVisual(DateTime day, bool isToday, bool inMonth, ElementTheme theme, CultureInfo culture)
    {
        var date = new TextBlock
        {
            Text = day.Day.ToString(culture), FontSize = 12.5,
            FontWeight = isToday ? FontWeights.SemiBold : FontWeights.Normal,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Foreground = NativeBarItem.ResolveBrush(theme,
                isToday ? "JaltatecAccentForegroundBrush"
                : !inMonth ? "JaltatecTextTertiaryBrush"
                : day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday ? "JaltatecTextSecondaryBrush"
                : "JaltatecTextPrimaryBrush")
        };
        // Rakamlar eşit genişlikte (tabular) hizalanır ki ızgara düzgün dursun.
        Typography.SetNumeralAlignment(date, FontNumeralAlignment.Tabular);
        // A 30 × 30 border with corner radius 15 draws a circle. Days outside the month drop to
        // 0.55 opacity unless they are today, which stays fully opaque even in a neighbouring
        // month's cell.
        var border = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = isToday ? NativeBarItem.ResolveBrush(theme, "JaltatecAccentBrush") : null,
            Opacity = inMonth || isToday ? 1 : 0.55, Child = date
        };
        // Ekran okuyucu için tam tarih.
        AutomationProperties.SetName(border, day.ToString("D", culture));
        return border;
    }

    private static TextBlock Caption(string text, ElementTheme theme, string brush) => new()
    {
        Text = text, FontSize = 10.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = NativeBarItem.ResolveBrush(theme, brush)
    };

    /// <summary>
    /// This sets the grid row and column on the element before adding it to the grid's children.
    /// </summary>
    private static void Place(Grid grid, FrameworkElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private void UpdateTime()
    {
        // A tick can still arrive around a close, so nothing is written unless the popover is
        // open.
        if (!_open) return;
        var now = _now();
        var culture = Strings.Culture;
        TimeText.Text = ClockFormatting.Time(now.DateTime, _options, culture);
        var date = now.ToString("D", culture);
        // The date text is assigned only when it differs, which avoids redundant updates on every
        // tick.
        if (DateText.Text != date) DateText.Text = date;
        // The zzz format produces a signed hours:minutes offset, for example "UTC+03:00".
        OffsetText.Text = $"UTC{now:zzz}";

        // Gün değiştiyse takvimi de yenile, bugün vurgusu doğru güne kaysın.
        if (now.Date != _renderedToday && _renderedToday != default)
            RenderCalendar();

        foreach (var row in _zoneRows)
            row.Text.Text = ClockFormatting.Time(TimeZoneInfo.ConvertTime(now, row.Zone).DateTime, _options, culture);

        // Saniye modunda her saniye tekrarlanır; yoksa bir sonraki dakika başına tek seferlik kurulur.
        _timer.IsRepeating = _options.ShowSeconds;
        if (!_timer.IsRunning || !_timer.IsRepeating)
        {
            // The minute-mode interval is measured from this tick's time, so each firing lines up
            // with the start of a minute instead of drifting by fixed 60-second steps.
            _timer.Interval = _options.ShowSeconds ? TimeSpan.FromSeconds(1) : ClockFormatting.UntilNextMinute(now.DateTime);
            _timer.Start();
        }
    }
}
