/*
 * Connects a WeatherWidgetSource to the bar button and the popover. Refresh shows the primary
 * location's entry on the bar item, and redraws it only when the entry or the options differ from
 * the last ones drawn. The popover is built when first needed and built again after
 * ReleasePopover.
 */
using Jaltatec.Core.Models;
using Jaltatec.Core.Weather;
using Microsoft.UI.Xaml;

namespace Jaltatec_App.Widgets.Weather;

/// <summary>
/// Weather module view. The bar item shows the primary location's snapshot;
/// the popover is built on first use and released on request.
/// </summary>
internal sealed class WeatherWidgetView : IWidgetModuleView, IPopoverView
{
    private WeatherWidgetSource _source;
    private readonly WeatherBarItem _barItem;
    private WeatherPopover? _popover;
    private WeatherEntry? _lastEntry;
    private WeatherOptions? _lastOptions;

    public WeatherWidgetView(WeatherWidgetSource source)
    {
        _source = source;
        _barItem = new WeatherBarItem();
    }

    public string Id => "weather";

    public Microsoft.UI.Xaml.Controls.Primitives.ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;

    /// <summary>
    /// After ReleasePopover sets this to null, the next access builds a new popover from the same
    /// source.
    /// </summary>
    public FrameworkElement PopoverContent => _popover ??= new WeatherPopover(_source);

    public double PopoverWidthDip => 370;

    public void ReleasePopover() => _popover = null;

    public void ApplyMetrics(double height, Thickness padding, double innerGap) =>
        _barItem.ApplyMetrics(height, padding, innerGap);

    public void Refresh(bool popoverOpen)
    {
        var options = _source.Options;
        var entry = _source.GetEntry(options.PrimaryLocationId);
        // WeatherEntry is a record, so this compares values. The entry is null when the primary id
        // is null or has no entry, and the bar item then receives a null snapshot.
        if (entry != _lastEntry || options != _lastOptions)
        {
            _barItem.Update(entry?.Snapshot, options.BarDisplay);
            _lastEntry = entry;
            _lastOptions = options;
        }
        // Reading PopoverContent here builds the popover if it had been released.
        if (popoverOpen)
        {
            ((WeatherPopover)PopoverContent).Update();
        }
    }
}
