/*
 * Shows Bluetooth status as a bar item and an optional popover, both drawn from the state held by
 * the injected source. Refresh compares the current state object by reference with the last one
 * drawn, so it redraws only when the source hands out a new object. Changing the display option or
 * releasing the popover clears the matching cached state, which forces a full redraw on the next
 * Refresh.
 */
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Jaltatec_App.Widgets.Bluetooth;

internal sealed class BluetoothWidgetView : IWidgetModuleView, IPopoverView, IConfigurableWidgetView
{
    private readonly IWidgetSource<BluetoothState> _source;
    private readonly NativeBarItem _barItem;
    private BluetoothPopover? _popover;
    /// <summary>
    /// Reference to the last state drawn on the bar. Null means the bar must be redrawn.
    /// </summary>
    private BluetoothState? _lastBarState;
    private BluetoothState? _lastPopoverState;
    /// <summary>
    /// Holds the "display" option. "icon" and "count" have their own branches, and any other value
    /// falls to the default branch that shows battery or count.
    /// </summary>
    private string _display = "both";

    public BluetoothWidgetView(IWidgetSource<BluetoothState> source)
    {
        _source = source;
        _barItem = new NativeBarItem("BluetoothIcon");
    }

    public string Id => "bluetooth";
    public ButtonBase? BarItem => _barItem.Button;
    public FrameworkElement BarElement => _barItem;
    public FrameworkElement PopoverContent => _popover ??= new BluetoothPopover();
    public double PopoverWidthDip => 330;

    public void ReleasePopover()
    {
        // Clearing the cached popover state along with the control means a popover created later
        // gets filled on its first open Refresh.
        _popover = null;
        _lastPopoverState = null;
    }

    public void ApplyMetrics(double height, Thickness padding, double innerGap)
        => _barItem.ApplyMetrics(height, padding, innerGap);

    public void ApplyOptions(WidgetSettings widgets)
    {
        var display = widgets.GetOption(Id, "display");
        if (_display == display) return;
        _display = display;
        // The state has not changed, so a reference check alone would skip the redraw. Nulling it
        // makes the next Refresh apply the new display mode.
        _lastBarState = null;
    }

    public void Refresh(bool popoverOpen)
    {
        var state = _source.Current;
        if (!ReferenceEquals(state, _lastBarState))
        {
            _lastBarState = state;
            UpdateBar(state);
        }
        // The popover is updated only while it is open. A closed popover keeps its old cached
        // state, so it catches up on the next open Refresh.
        if (popoverOpen && !ReferenceEquals(state, _lastPopoverState))
        {
            _lastPopoverState = state;
            ((BluetoothPopover)PopoverContent).Update(state);
        }
    }

    private void UpdateBar(BluetoothState state)
    {
        var icon = !state.IsAvailable || !state.IsEnabled
            ? "BluetoothOffIcon"
            : state.ConnectedCount > 0
                ? "BluetoothConnectedIcon"
                : "BluetoothIcon";
        // Picks the connected device with the lowest battery. Devices with no reading sort as
        // int.MaxValue and land last. For example, with readings of 80 and none, 80 is picked.
        var primary = state.Devices
            .Where(static device => device.IsConnected)
            .OrderBy(static device => device.BatteryPercent ?? int.MaxValue)
            .FirstOrDefault();
        var text = _display switch
        {
            "icon" => null,
            "count" => state.IsEnabled && state.ConnectedCount > 0
                ? state.ConnectedCount.ToString()
                : null,
            _ => state.IsEnabled
                ? primary?.BatteryPercent is int batteryText
                    ? $"{batteryText}%"
                    : state.ConnectedCount > 0
                        ? state.ConnectedCount.ToString()
                        : null
                : null
        };
        var tooltip = state.IsAvailable
            ? state.IsEnabled
                ? state.ConnectedCount == 0
                    ? L.T("bluetooth.title") + ": " + L.T("bluetooth.noDevices")
                    : primary?.BatteryPercent is int battery
                        ? $"{L.T("bluetooth.title")}: {L.F("bluetooth.connectedCount", state.ConnectedCount)} · {primary.Name} ({battery}%)"
                        : L.T("bluetooth.title") + ": " + L.F("bluetooth.connectedCount", state.ConnectedCount)
                : L.T("bluetooth.title") + ": " + L.T("bluetooth.disabled")
            : L.T("bluetooth.unavailable");
        // A null battery compares false, so the warm tone needs a known reading of 20 or lower.
        // This check does not look at IsEnabled.
        var tone = primary?.BatteryPercent <= 20 ? "JaltatecToneWarmBrush" :
            state.IsEnabled && state.ConnectedCount > 0 ? "JaltatecToneCoolBrush" :
            null;
        _barItem.Update(icon, text, tooltip, tooltip, tone, null);
    }
}
