/*
 * Shows the network status widget: a bar button kept by NetworkStatusBarItem and a popover. The
 * popover is built on the first read of PopoverContent, and ReleasePopover drops it so the next
 * read builds a fresh one. Refresh takes the source's current payload and redraws the bar item
 * only when that payload object has changed. It also pushes the payload to the popover whenever
 * the popover is open.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.NetworkStatus;

/// <summary>
/// Глобальный виджет network:
/// подписан на <see cref="IWidgetSource{NetworkState}"/> и перерисовывается
/// только при смене payload. Popover строится лениво; геометрию бар-кнопки делит
/// <see cref="NetworkStatusBarItem"/>.
/// </summary>
internal sealed class NetworkStatusWidgetView : IWidgetModuleView, IPopoverView
{
    private readonly IWidgetSource<NetworkState> _source;
    private readonly NetworkStatusBarItem _barItem;
    private NetworkStatusPopover? _popover;
    private NetworkState? _lastState;

    public NetworkStatusWidgetView(IWidgetSource<NetworkState> source)
    {
        _source = source;
        _barItem = new NetworkStatusBarItem();
    }

    public string Id => "network";
    public ButtonBase BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    public FrameworkElement PopoverContent => _popover ??= new NetworkStatusPopover();
    public double PopoverWidthDip => 300d;

    /// <summary>Отпускает popover.</summary>
    public void ReleasePopover() => _popover = null;

    public void ApplyMetrics(double height, Thickness padding, double innerGap)
        => _barItem.ApplyMetrics(height, padding, innerGap);

    /// <summary>Ленивый refresh по смене ссылки на payload.</summary>
    public void Refresh(bool popoverOpen)
    {
        NetworkState current = _source.Current;
        // The check compares references: a new payload object redraws the bar even if its content
        // is equal, while the same object skips the redraw.
        if (!ReferenceEquals(current, _lastState))
        {
            _lastState = current;
            _barItem.Update(current);
        }

        // Runs on every call while the popover is open, changed or not, so a popover rebuilt after
        // ReleasePopover still receives the current state.
        if (popoverOpen)
        {
            ((NetworkStatusPopover)PopoverContent).Update(current);
        }
    }
}
