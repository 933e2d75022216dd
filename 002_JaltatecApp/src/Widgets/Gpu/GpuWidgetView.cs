/*
 * Connects a GPU state source to a bar item and to a lazily created popover, and redraws each only
 * when the source returns a different state object. Refresh is the polling entry point: it checks
 * the bar on every call and touches the popover only while it is open. ApplyOptions reads the
 * display option and clears the cached bar state when that option changes, so the next Refresh
 * redraws the label. ReleasePopover likewise clears the popover cache, so a new popover is filled
 * on the next Refresh with the popover open.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.Widgets;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using GpuModel = Jaltatec.Core.Models.GpuState;

namespace Jaltatec_App.Widgets.Gpu;

internal sealed class GpuWidgetView : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    private readonly IWidgetSource<GpuModel> _source;
    private readonly NativeBarItem _barItem;

    private GpuPopover? _popover;
    private GpuModel? _lastBarState;
    private GpuModel? _lastPopoverState;

    // Cached widget settings, refreshed by ApplyOptions
    private string _display;

    public GpuWidgetView(IWidgetSource<GpuModel> source)
    {
        _source = source;
        _barItem = new NativeBarItem("GpuIcon");
        _display = "percent";
    }

    public string Id => "gpu";
    public ButtonBase? BarItem => _barItem.Button;
    public FrameworkElement? BarElement => _barItem;
    /// <summary>
    /// The popover is created on first access and kept until ReleasePopover drops it.
    /// </summary>
    public FrameworkElement? PopoverContent => _popover ??= new GpuPopover();
    public double PopoverWidthDip => 320;

    public void ReleasePopover()
    {
        _popover = null;
        _lastPopoverState = null;
    }

    public void ApplyMetrics(double height, Thickness padding, double innerGap)
        => _barItem.ApplyMetrics(height, padding, innerGap);

    public void ApplyOptions(WidgetSettings widgets)
    {
        var nextDisplay = widgets.GetOption(Id, "display");
        if (_display != nextDisplay)
        {
            _display = nextDisplay;
            _lastBarState = null;
        }
    }

    public void Refresh(bool popoverOpen)
    {
        var current = _source.Current;

        // Change detection is by reference: a source that returns the same instance skips the
        // redraw even if that instance's fields changed.
        if (!ReferenceEquals(current, _lastBarState))
        {
            _lastBarState = current;
            UpdateBar(current);
        }

        // Reading PopoverContent creates the popover if needed; the cast holds because that getter
        // only ever produces a GpuPopover.
        if (popoverOpen && !ReferenceEquals(current, _lastPopoverState))
        {
            _lastPopoverState = current;
            ((GpuPopover)PopoverContent!).Update(current);
        }
    }

    private void UpdateBar(GpuModel state)
    {
        if (!state.IsAvailable)
        {
            _barItem.Update("GpuIcon", "—", L.T("gpu.title"));
            return;
        }

        var usageText = state.UsagePercent is int p ? $"{Math.Clamp(p, 0, 100)}%" : "—";
        // VRAM text prefers the byte size, then the percent, then a dash.
        var vramText = state.DedicatedMemoryUsedBytes is { } used
            ? ByteFormatter.Format(used)
            : (state.DedicatedMemoryUsedPercent is int vp ? $"{vp}%" : "—");

        // Any display value other than "vram" or "both", including the default "percent", shows
        // the usage text alone.
        var label = _display switch
        {
            "vram" => vramText,
            "both" => $"{usageText} · {vramText}",
            _ => usageText,
        };

        var name = string.IsNullOrWhiteSpace(state.AdapterName) ? L.T("gpu.title") : state.AdapterName;
        var tooltip = state.DedicatedMemoryUsedBytes is { } u && state.DedicatedMemoryTotalBytes is { } t && t > 0
            ? $"{name} · {usageText} · {L.F("gpu.vramUsedOfTotal", ByteFormatter.Format(u), ByteFormatter.Format(t))}"
            : $"{name} · {usageText}";
        // The warm tone applies from 85 upward, e.g. 85 is warm and 84 passes null; this value is
        // not clamped, unlike the label.
        var tone = state.UsagePercent is int q && q >= 85 ? "JaltatecToneWarmBrush" : null;
        _barItem.Update("GpuIcon", label, tooltip, tooltip, tone);
    }
}
