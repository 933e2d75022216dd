/*
 * Connects a CPU state source to the status-bar item and to a popover that is created the first
 * time it is accessed. Refresh renders the source's current state into the bar, and into the
 * popover only while the popover is open. It skips either target when that target already holds
 * the same state object. ReleasePopover drops the popover and its last state, so the next popover
 * created is fully rendered.
 */
using Jaltatec_App.Widgets.Common;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.Cpu;

internal sealed class CpuWidgetView : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    private readonly IWidgetSource<CpuState> _source;
    private readonly CpuBarItem _barItem;
    private CpuPopover? _popover;
    private CpuState? _lastBarState;
    private CpuState? _lastPopoverState;

    public CpuWidgetView(IWidgetSource<CpuState> source)
    {
        _source = source;
        _barItem = new CpuBarItem();
    }

    public string Id => "cpu";
    public ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    public FrameworkElement PopoverContent => _popover ??= new CpuPopover();

    public void ReleasePopover()
    {
        _popover = null;
        _lastPopoverState = null;
    }

    public double PopoverWidthDip => 320;

    /// <summary>Apply the widget's display option from the shared widget settings.</summary>
    public void ApplyOptions(WidgetSettings widgets)
    {
        _barItem.SetDisplay(widgets.GetOption("cpu", "display"));
    }

    /// <summary>Render the latest state — the popover body only when it is actually open.</summary>
    public void Refresh(bool popoverOpen)
    {
        var cpu = _source.Current;
        // Compared by reference, so a new state object is rendered even if its values match the
        // previous one.
        if (!ReferenceEquals(cpu, _lastBarState))
        {
            _lastBarState = cpu;
            _barItem.Update(cpu);
        }

        if (popoverOpen && !ReferenceEquals(cpu, _lastPopoverState))
        {
            _lastPopoverState = cpu;
            ((CpuPopover)PopoverContent).Update(cpu);
        }
    }
}
