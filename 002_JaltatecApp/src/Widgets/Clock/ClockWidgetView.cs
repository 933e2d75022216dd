/*
 * Shows the time in a bar item and, on request, a popover that reads the time through the injected
 * function and may list reminders. The options from the last UpdateClock call decide whether a bar
 * click opens the popover and whether Refresh may open it.
 */
using System;
using Jaltatec_App.Widgets.Reminders;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.Clock;

internal sealed class ClockWidgetView : IWidgetModuleView, IPopoverView, IClockWidgetView
{
    private readonly ClockBarItem _barItem;
    private ClockOptions _options;
    private ClockPopover? _popover;
    /// <summary>
    /// Called on each popover time read, which wraps the result in a DateTimeOffset.
    /// </summary>
    private Func<DateTime> _now;
    private RemindersWidgetSource? _reminders;

    public ClockWidgetView(Func<DateTime> now, RemindersWidgetSource? reminders = null)
    {
        _now = now;
        _reminders = reminders;
        _barItem = new ClockBarItem();
        _options = new ClockOptions();
    }

    public string Id => "clock";

    public ButtonBase BarItem => _barItem.Button;

    public FrameworkElement BarElement => _barItem;

    /// <summary>
    /// Built on first access and reused until ReleasePopover clears it.
    /// </summary>
    public FrameworkElement PopoverContent => _popover ??= new ClockPopover(
        () => new DateTimeOffset(_now()),
        _reminders);

    public double PopoverWidthDip => 350;

    /// <summary>
    /// True only when the current options disable the popover.
    /// </summary>
    public bool TryInvokeBarAction() => !_options.EnablePopover;

    public void ReleasePopover()
    {
        // Closes the popover before dropping it, so the next access builds a fresh one.
        _popover?.SetOpen(false, _options);
        _popover = null;
    }

    public void ApplyMetrics(double height, Thickness padding, double innerGap)
    {
        _barItem.ApplyMetrics(height, padding, innerGap);
    }

    public void Refresh(bool popoverOpen)
    {
        // When popovers are disabled, an open request falls through and closes any existing
        // popover instead.
        if (popoverOpen && _options.EnablePopover)
        {
            ((ClockPopover)PopoverContent).SetOpen(true, _options);
            return;
        }

        _popover?.SetOpen(false, _options);
    }

    public void UpdateClock(DateTime current, AppearanceSettings appearance)
    {
        _options = appearance.GetClockOptions();
        // ClockFormat is passed only when appearance has no ClockOptions; otherwise null.
        _barItem.Update(current, _options, appearance.ClockOptions is null ? appearance.ClockFormat : null);
    }
}
