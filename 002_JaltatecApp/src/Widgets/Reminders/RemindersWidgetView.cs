/*
 * Each Refresh reads the source's reminders and clock to build the bar text, tooltip and brush
 * key, then pushes them to the native bar item only when their combined signature differs from the
 * last one drawn. ApplyOptions passes the settings on to the source and clears that cached
 * signature when the display mode changes, so the next Refresh repaints. The popover is created on
 * first access and dropped by ReleasePopover.
 */
using Jaltatec.Core.Models;
using Jaltatec.Core.Reminders;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Xaml;

namespace Jaltatec_App.Widgets.Reminders;

// The alarm bar item: the next reminder with its countdown, or the overdue
// count, beside an alarm clock that turns into a ringing bell once anything
// is overdue. Clicking opens the popover list.
internal sealed class RemindersWidgetView : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    private readonly RemindersWidgetSource _source;
    private readonly NativeBarItem _barItem;
    private RemindersPopover? _popover;
    /// <summary>
    /// Starts as "next"; UpdateBar treats "icon" and "count" specially, and any other value falls
    /// through to the next-pending text.
    /// </summary>
    private string _display;
    private string? _lastBar;

    public RemindersWidgetView(RemindersWidgetSource source)
    {
        _source = source;
        _barItem = new NativeBarItem("AlarmClockIcon");
        _display = "next";
    }

    public string Id => "reminders";
    public Microsoft.UI.Xaml.Controls.Primitives.ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    public FrameworkElement PopoverContent => _popover ??= new RemindersPopover(_source);
    public double PopoverWidthDip => 360;
    public void ReleasePopover() => _popover = null;

    public void ApplyMetrics(double height, Thickness padding, double innerGap) =>
        _barItem.ApplyMetrics(height, padding, innerGap);

    public void ApplyOptions(WidgetSettings widgets)
    {
        _source.Configure(widgets);
        var display = widgets.GetOption("reminders", "display");
        if (display != _display)
        {
            _display = display;
            // Clearing the cached signature makes the next UpdateBar push to the bar item instead
            // of returning early.
            _lastBar = null;
        }
    }

    public void Refresh(bool popoverOpen)
    {
        UpdateBar();

        // The cast holds because PopoverContent only ever creates a RemindersPopover.
        if (popoverOpen) ((RemindersPopover)PopoverContent).Update();
    }

    private void UpdateBar()
    {
        var now = _source.Now;
        var overdue = _source.Reminders.Count(item => item.IsOverdue(now));
        var next = ReminderSchedule.NextPending(_source.Reminders, now);
        string? text = _display switch
        {
            "icon" => null,
            "count" => overdue > 0 ? overdue.ToString(System.Globalization.CultureInfo.CurrentCulture) : null,
            _ => next is not null
                ? $"{Shorten(next.Title)} · {Countdown(next.FireAt - now)}"
                : overdue > 0
                    ? overdue.ToString(System.Globalization.CultureInfo.CurrentCulture)
                    : null,
        };
        var tooltip = next is null
            ? overdue > 0
                ? Localization.L.F("reminders.overdueCount", overdue)
                : Localization.L.T("reminders.noneUpcoming")
            : Localization.L.F("reminders.nextTooltip", next.Title, RemindersWidgetSource.FormatWhen(next.FireAt));
        string? textKey = overdue > 0 ? "JaltatecMeterCriticalBrush" : null;
        // Text, tooltip and brush key together decide whether the bar item needs an update; the
        // icon follows from the brush key, since both depend only on whether the overdue count is
        // above zero.
        var signature = $"{text}|{tooltip}|{textKey}";
        if (signature == _lastBar) return;
        _lastBar = signature;

        _barItem.Update(
            overdue > 0 ? "BellRingIcon" : "AlarmClockIcon",
            text,
            tooltip,
            tooltip,
            textKey,
            null);
    }

    /// <summary>
    /// Examples: 30.5 minutes rounds up to "31m"; 90 minutes gives "1h 30m"; exactly 2 hours gives
    /// "2h"; 53 hours gives "2d"; anything under a minute, including negative spans, gives the
    /// localized "now" text.
    /// </summary>
    internal static string Countdown(TimeSpan span)
    {
        if (span.TotalMinutes < 1) return Localization.L.T("reminders.now");
        if (span.TotalHours < 1) return $"{(int)Math.Ceiling(span.TotalMinutes)}m";
        if (span.TotalDays < 1)
        {
            return span.Minutes > 0
                ? $"{(int)span.TotalHours}h {span.Minutes}m"
                : $"{(int)span.TotalHours}h";
        }
        return $"{(int)span.TotalDays}d";
    }

    /// <summary>
    /// Titles over 18 characters keep 17, drop trailing spaces and add an ellipsis, so the result
    /// never exceeds 18 characters.
    /// </summary>
    private static string Shorten(string title) =>
        title.Length > 18 ? title[..17].TrimEnd() + "…" : title;
}
