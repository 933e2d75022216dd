/*
 * Connects a media state source to a bar item and an on-demand popover, forwarding commands from
 * both as one CommandRequested event. Refresh updates the bar only when the state reference
 * changes, but hands the state to an open popover on every call and leaves repeat detection to the
 * popover.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;

namespace Jaltatec_App.Widgets.Media;

internal sealed class MediaWidgetView : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    private readonly IWidgetSource<MediaState> _source;
    private readonly MediaBarItem _barItem = new();
    private MediaPopover _popover;
    private MediaState _lastState;

    public MediaWidgetView(IWidgetSource<MediaState> source)
    {
        _source = source;
        // The lambda reads CommandRequested when a command arrives, so handlers attached after
        // construction still receive bar commands.
        _barItem.CommandRequested += command => CommandRequested?.Invoke(command);
    }

    public event Action<MediaCommand> CommandRequested;

    public string Id => "media";
    public ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    public FrameworkElement PopoverContent => _popover ??= CreatePopover();
    public double PopoverWidthDip => 300;

    /// <summary>
    /// The next PopoverContent access builds a new popover with its own forwarding subscription.
    /// </summary>
    public void ReleasePopover() => _popover = null;

    private MediaPopover CreatePopover()
    {
        var popover = new MediaPopover();
        popover.CommandRequested += command => CommandRequested?.Invoke(command);
        return popover;
    }

    /// <summary>
    /// The media bar item takes no inner gap, so innerGap is not passed on.
    /// </summary>
    public void ApplyMetrics(double height, Thickness padding, double innerGap) => _barItem.ApplyMetrics(height, padding);
    public void ApplyOptions(WidgetSettings widgets) => _barItem.SetDisplay(widgets.GetOption("media", "display"));

    public void Refresh(bool popoverOpen)
    {
        var state = _source.Current;
        if (!ReferenceEquals(state, _lastState))
        {
            _lastState = state;
            _barItem.Update(state);
        }
        if (popoverOpen) ((MediaPopover)PopoverContent).Update(state);
    }
}
