/*
 * Connects the widget source to its bar button and to a popover that is created lazily. Refresh
 * reads the source's current entry and options and redraws the bar item only when either differs
 * from what it last drew. The popover is updated only while open, and ReleasePopover drops it so
 * that the next access builds a new one.
 */
using Jaltatec_App.Widgets;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.GoogleAnalytics;

/// <summary>
/// UI half of the Google Analytics widget: owns the <see cref="GoogleAnalyticsBarItem"/> and the
/// popover content, refreshing presentation from the source's snapshot.
/// </summary>
internal sealed class GoogleAnalyticsWidgetView : IWidgetModuleView, IPopoverView
{
    private readonly GoogleAnalyticsWidgetSource _source;
    private readonly GoogleAnalyticsBarItem _barItem;
    private GoogleAnalyticsPopover? _popover;

    /// <summary>
    /// Entry is a record, so the comparison in Refresh checks member values, and a new but equal
    /// entry does not trigger a redraw.
    /// </summary>
    private GoogleAnalyticsEntry? _lastEntry;
    private Jaltatec.Core.GoogleAnalytics.GoogleAnalyticsOptions? _lastOptions;

    public GoogleAnalyticsWidgetView(GoogleAnalyticsWidgetSource source)
    {
        _source = source;
        _barItem = new GoogleAnalyticsBarItem();
    }

    public string Id => "googleAnalytics";
    public ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    /// <summary>
    /// Built on first access, sharing the same source.
    /// </summary>
    public FrameworkElement PopoverContent => _popover ??= new GoogleAnalyticsPopover(_source);
    public double PopoverWidthDip => 390;

    public void ReleasePopover() => _popover = null;

    public void ApplyMetrics(double height, Thickness padding, double innerGap)
        => _barItem.ApplyMetrics(height, padding, innerGap);

    public void Refresh(bool popoverOpen)
    {
        var entry = _source.Entry;
        var options = _source.Options;

        // Only update bar item when entry or options change
        if (entry != _lastEntry || !options.ValueEquals(_lastOptions))
        {
            _barItem.Update(entry, options);
            _lastEntry = entry;
            _lastOptions = options;
        }

        // Reading PopoverContent here rebuilds the popover if it was released.
        if (popoverOpen) ((GoogleAnalyticsPopover)PopoverContent).Update();
    }
}
