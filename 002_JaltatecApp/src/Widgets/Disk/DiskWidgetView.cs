/*
 * Shows drive usage as a bar item and a popover created when first needed, both fed from the
 * source's current DiskState. Refresh compares states by reference, so each view is redrawn only
 * when the source publishes a new state object, and the popover only while it is open.
 * ReleasePopover drops the popover and its last state, so the next Refresh that finds it open
 * builds a new one and fills it.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.Disk;

/// <summary>Drive usage with a compact mount list.</summary>
internal sealed class DiskWidgetView(IWidgetSource<DiskState> source) : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    public string Id => "disk";
    public ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    public FrameworkElement PopoverContent => _popover ??= new DiskPopover();
    public void ReleasePopover() { _popover = null; _lastPopoverState = null; }
    public double PopoverWidthDip => 300;

    public void ApplyOptions(WidgetSettings widgets)
    {
        // showLetter is enabled only when its value is exactly "yes".
        _barItem.SetOptions(widgets.GetOption("disk", "display"), widgets.GetOption("disk", "source"), widgets.GetOption("disk", "drive"), widgets.GetOption("disk", "showLetter") == "yes");
    }

    public void Refresh(bool popoverOpen)
    {
        var state = source.Current;
        if (!ReferenceEquals(state, _lastBarState))
        {
            _lastBarState = state;
            _barItem.Update(state);
        }

        if (popoverOpen && !ReferenceEquals(state, _lastPopoverState))
        {
            _lastPopoverState = state;
            ((DiskPopover)PopoverContent).Update(state);
        }
    }

    private readonly DiskBarItem _barItem = new();
    private DiskPopover? _popover;
    private DiskState? _lastBarState;
    private DiskState? _lastPopoverState;
}
