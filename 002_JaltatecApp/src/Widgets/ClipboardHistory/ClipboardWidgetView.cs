/*
 * Shows clipboard history as a bar item and a lazily built popover, both reading the shared
 * source's State. ApplyOptions passes settings to the source and chooses whether the bar shows an
 * entry count. Refresh redraws the bar only when its visible content changed, and updates the
 * popover while it is open.
 */
using System;
using System.Globalization;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Jaltatec_App.Localization;
using Jaltatec.Core.Models;

namespace Jaltatec_App.Widgets.ClipboardHistory;

/// <summary>
/// The clipboard widget's view — native bar item (list icon, count when the
/// widget is set to display it) opening the history popover.
/// </summary>
internal sealed class ClipboardWidgetView : IWidgetModuleView, IPopoverView, IConfigurableWidgetView, IClosablePopoverView
{
    private readonly ClipboardWidgetSource _source;
    private readonly NativeBarItem _barItem;
    private ClipboardPopover? _popover;
    /// <summary>
    /// Key of the last bar rendering; null forces the next Refresh to redraw.
    /// </summary>
    private string? _lastBar;
    private bool _showCount;

    public ClipboardWidgetView(ClipboardWidgetSource source)
    {
        _source = source;
        _barItem = new NativeBarItem("ClipboardListIcon");
    }

    public event Action? CloseRequested;

    public string Id => "clipboard";
    public ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    /// <summary>
    /// Built on first access and cached until ReleasePopover clears it.
    /// </summary>
    public FrameworkElement? PopoverContent => _popover ??= CreatePopover();
    public double PopoverWidthDip => 380;

    private ClipboardPopover CreatePopover()
    {
        var p = new ClipboardPopover(_source);
        // Forwards the popover's close request through this view's own event.
        p.CloseRequested += () => CloseRequested?.Invoke();
        return p;
    }

    public void ReleasePopover() => _popover = null;

    public void ApplyMetrics(double height, Microsoft.UI.Xaml.Thickness padding, double innerGap)
        => _barItem.ApplyMetrics(height, padding, innerGap);

    public void ApplyOptions(WidgetSettings widgets)
    {
        _source.Configure(widgets);
        // Any other display value, or a missing one, hides the count.
        var showCount = widgets.GetOption("clipboard", "display") == "count";
        if (showCount != _showCount)
        {
            _showCount = showCount;
            // Forces a redraw even if the paused state and tooltip are unchanged.
            _lastBar = null;
        }
    }

    public void Refresh(bool popoverOpen)
    {
        var paused = _source.State.Paused;
        var tooltip = paused
            ? L.T("clipboard.pausedTooltip")
            : L.F("clipboard.tooltip", _source.State.Entries.Count);
        var text = _showCount
            ? _source.State.Entries.Count.ToString(CultureInfo.CurrentCulture)
            : null;

        // For example, not paused with 3 entries and the count shown gives "False|tooltip|3"; with
        // the count hidden, the last part is empty.
        var key = $"{paused}|{tooltip}|{text}";
        if (key != _lastBar)
        {
            _lastBar = key;
            _barItem.Update(icon: paused ? "PauseIcon" : "ClipboardListIcon",
                text: text, tooltip: tooltip, accessibleName: tooltip,
                iconBrushKey: paused ? "JaltatecToneWarmBrush" : null);
        }

        // Reading PopoverContent rebuilds a released popover before Update runs.
        if (popoverOpen) ((ClipboardPopover)PopoverContent!).Update();
    }
}
