/*
 * Adapts an IWidgetSource<MemoryState> to a bar item and a lazily created popover. Refresh reads
 * the source's current state and pushes it to the bar, and to the popover only while it is open.
 * Each target is updated only when the state object differs by reference from the last one it
 * received. ApplyOptions switches the bar text mode and clears the cached bar state so the next
 * Refresh redraws.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;

namespace Jaltatec_App.Widgets.Memory;

internal sealed class MemoryWidgetView : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    private readonly IWidgetSource<MemoryState> _source;
    private readonly MemoryBarItem _barItem = new();
    private MemoryPopover? _popover;
    private MemoryState? _lastBarState;
    private MemoryState? _lastPopoverState;

    public MemoryWidgetView(IWidgetSource<MemoryState> source) => _source = source;

    public string Id => "memory";
    public Microsoft.UI.Xaml.Controls.Primitives.ButtonBase BarItem => _barItem.Button;
    public Microsoft.UI.Xaml.FrameworkElement BarElement => _barItem;
    /// <summary>
    /// ReleasePopover drops both the instance and its cached state, so a later open builds a new
    /// popover and fills it on the next Refresh.
    /// </summary>
    public Microsoft.UI.Xaml.FrameworkElement PopoverContent => _popover ??= new MemoryPopover();
    public void ReleasePopover() { _popover = null; _lastPopoverState = null; }
    public double PopoverWidthDip => 320d;

    private string _display = "percent";

    /// <summary>
    /// "used" and "free" format byte counts. Any other mode shows the percentage clamped to 0–100,
    /// so 105 shows "100%".
    /// </summary>
    private string BarText(MemoryState state)
    {
        if (!state.IsAvailable) return "--";

        return _display switch
        {
            "used" => Jaltatec.Core.Models.ByteFormatter.Format(state.UsedBytes),
            "free" => Jaltatec.Core.Models.ByteFormatter.Format(state.AvailableBytes),
            _ => $"{System.Math.Clamp(state.UsedPercent, 0, 100)}%"
        };
    }

    public void ApplyOptions(WidgetSettings widgets)
    {
        var display = widgets.GetOption("memory", "display");
        if (_display != display)
        {
            _display = display;
            _lastBarState = null;
        }
    }

    public void Refresh(bool popoverOpen)
    {
        var state = _source.Current;

        // The check compares references, so a new object with equal values still triggers an
        // update.
        if (!ReferenceEquals(state, _lastBarState))
        {
            _lastBarState = state;
            _barItem.Update(BarText(state), state);
        }

        // The cast holds because PopoverContent only ever creates a MemoryPopover.
        if (popoverOpen && !ReferenceEquals(state, _lastPopoverState))
        {
            _lastPopoverState = state;
            ((MemoryPopover)PopoverContent).Update(state);
        }
    }
}
