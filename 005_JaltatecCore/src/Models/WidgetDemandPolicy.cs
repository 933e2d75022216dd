/*
 * Turns a widget's enabled flag, bar visibility and popover state into a demand level, then into a
 * sampling interval.
 */
namespace Jaltatec.Core.Models;

public static class WidgetDemandPolicy
{
    public static WidgetDemand Resolve(bool isEnabled, bool anyBarVisible, bool isPopoverOpen)
    {
        if (!isEnabled)
        {
            return WidgetDemand.Off;
        }

        // An open popover outranks bar visibility, so detail sampling applies even when no bar is
        // visible.
        if (isPopoverOpen)
        {
            return WidgetDemand.Detail;
        }

        return anyBarVisible ? WidgetDemand.Bar : WidgetDemand.Off;
    }

    /// <summary>
    /// Off, or any other value, returns null, meaning no sampling.
    /// </summary>
    public static TimeSpan? SamplingInterval(WidgetDemand demand) => demand switch
    {
        WidgetDemand.Bar => TimeSpan.FromSeconds(2),
        WidgetDemand.Detail => TimeSpan.FromSeconds(1),
        _ => null,
    };
}
