/*
 * Shows the AI usage widget as a bar item and a popover, both reading from one
 * AiUsageWidgetSource. Refresh pushes data to the bar only when Entry or Options changed since the
 * last push, and updates the popover only while it is open. The popover is built lazily, and
 * ReleasePopover drops it so the next access builds a fresh one.
 */
using Jaltatec.Core.AiUsage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.AiUsage;

internal sealed class AiUsageWidgetView : IWidgetModuleView, IPopoverView
{
    private readonly AiUsageWidgetSource _source;
    private readonly AiUsageBarItem _barItem;
    private AiUsagePopover? _popover;
    private AiUsageEntry? _lastEntry;
    private AiUsageOptions? _lastOptions;

    public AiUsageWidgetView(AiUsageWidgetSource source)
    {
        _source = source;
        _barItem = new AiUsageBarItem();
    }

    public string Id => "aiUsage";

    public ButtonBase BarItem => _barItem.Button;

    public FrameworkElement BarElement => _barItem;

    public FrameworkElement PopoverContent => _popover ??= new AiUsagePopover(_source);

    public double PopoverWidthDip => 360;

    public void ReleasePopover()
    {
        _popover = null;
    }

    public void ApplyMetrics(double height, Thickness padding, double innerGap)
    {
        _barItem.ApplyMetrics(height, padding, innerGap);
    }

    public void Refresh(bool popoverOpen)
    {
        AiUsageEntry entry = _source.Entry;
        AiUsageOptions options = _source.Options;
        // Entry is a record, so != compares by value. On the first call _lastEntry is null, so the
        // bar updates.
        if (entry != _lastEntry || !options.ValueEquals(_lastOptions))
        {
            _barItem.Update(entry, options, _source.ResolveBarProviderId());
            _lastEntry = entry;
            _lastOptions = options;
        }

        if (popoverOpen)
        {
            ((AiUsagePopover)PopoverContent).Update();
        }
    }
}
