/*
 * Connects an uptime data source to its bar item and an optional popover. Refresh pushes the
 * current state to each part only when the source returns a different state object than the one
 * that part last received. The popover is created when first requested, and ReleasePopover drops
 * it so the next request builds a new one.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.Uptime;

/// <summary>
/// Presentation side of the uptime widget. Owns only UI reactions. Popover is
/// allocated on first open and released via ReleasePopover().
/// </summary>
internal sealed class UptimeWidgetView : IWidgetModuleView, IPopoverView
{
    private readonly IWidgetSource<UptimeState>   _source;
    private readonly UptimeBarItem                _barItem;
    private          UptimePopover?               _popover;
    private          UptimeState?                 _lastBarState;
    private          UptimeState?                 _lastPopoverState;

    public UptimeWidgetView(IWidgetSource<UptimeState> source)
    {
        _source  = source;
        _barItem = new UptimeBarItem();
    }

    public string                Id          => "uptime";
    public ButtonBase            BarItem     => _barItem.Button;
    public FrameworkElement      BarElement  => _barItem;
    /// <summary>
    /// Created on first access, so Refresh's cast always gets an UptimePopover.
    /// </summary>
    public FrameworkElement      PopoverContent => _popover ??= new UptimePopover();

    public void ReleasePopover()
    {
        _popover          = null;
        // Clearing the last state makes the next Refresh fill a newly created popover even if the
        // state object is unchanged.
        _lastPopoverState = null;
    }

    public double PopoverWidthDip => 280;

    public void Refresh(bool popoverOpen)
    {
        var state = _source.Current;

        // Reference equality means a state that changes in place without a new object will not
        // trigger an update.
        if (!ReferenceEquals(state, _lastBarState))
        {
            _lastBarState = state;
            _barItem.Update(state);
        }

        if (popoverOpen && !ReferenceEquals(state, _lastPopoverState))
        {
            _lastPopoverState = state;
            ((UptimePopover)PopoverContent).Update(state);
        }
    }
}
