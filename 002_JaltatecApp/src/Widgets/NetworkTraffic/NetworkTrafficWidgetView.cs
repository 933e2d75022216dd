using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.NetworkTraffic;

/// <summary>
/// The <c>networkTraffic</c> widget: reads its source and owns the
/// bar item + popover that show it. The host renders
/// <see cref="BarItem"/>/<see cref="BarElement"/> in the bar and hands
/// <see cref="PopoverContent"/> to its popover.
///
/// <para>
/// The bar and the popover keep independent last-value tracking off the
/// shared, memoized source state, so each only re-renders when the state
/// instance changes.
/// </para>
/// </summary>
internal sealed class NetworkTrafficWidgetView : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    private readonly IWidgetSource<NetworkTrafficState> _source;
    private readonly NetworkTrafficBarItem _barItem;
    private NetworkTrafficPopover _popover;
    private NetworkTrafficState _lastBarState;
    private NetworkTrafficState _lastPopoverState;
    private bool _bits;

    public NetworkTrafficWidgetView(IWidgetSource<NetworkTrafficState> source)
    {
        this._source = source;
        _barItem = new NetworkTrafficBarItem();
    }

    public string Id => "networkTraffic";

    public ButtonBase BarItem => _barItem.Button;

    public FrameworkElement BarElement => _barItem;

    /// <summary>
    /// Built lazily with the current unit; after ReleasePopover the next access builds a fresh one.
    /// </summary>
    public FrameworkElement PopoverContent => _popover ??= new NetworkTrafficPopover { UseBits = _bits };

    public void ReleasePopover()
    {
        _popover = null;
        // Cleared so a rebuilt popover is filled on the next open refresh even if the source state
        // is unchanged.
        _lastPopoverState = null;
    }

    public double PopoverWidthDip => 300;

    public void ApplyOptions(WidgetSettings widgets)
    {
        // Any unit other than exactly "bits", including a missing one, means bytes.
        bool bits = widgets.GetOption(Id, "unit") == "bits";
        _barItem.SetOptions(widgets.GetOption(Id, "display"), bits);
        if (_bits != bits)
        {
            _bits = bits;
            if (_popover != null) _popover.UseBits = bits;
            // re-render the memoized state under the new unit
            _lastPopoverState = null;
        }
    }

    public void Refresh(bool popoverOpen)
    {
        NetworkTrafficState state = _source.Current;
        // The reference check relies on the source returning the same instance while nothing
        // changed.
        if (!ReferenceEquals(state, _lastBarState))
        {
            _lastBarState = state;
            _barItem.Update(state.Rates);
        }
        // A closed popover is not updated; the lagging last state makes the first open refresh
        // catch up.
        if (popoverOpen && !ReferenceEquals(state, _lastPopoverState))
        {
            _lastPopoverState = state;
            ((NetworkTrafficPopover)PopoverContent).Update(state);
        }
    }
}
