// NetworkStatusBarItem.xaml.cs
// Bar entry for the status-bar network widget: a HugeIcon showing a Wi-Fi icon
// when connected to Wi-Fi, an ethernet icon when connected over ethernet, or a
// muted disconnected icon

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Jaltatec.Core.Models;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using System;
namespace Jaltatec_App.Widgets.NetworkStatus;



public sealed partial class NetworkStatusBarItem : UserControl
{
    private NetworkState? _last;

    public NetworkStatusBarItem()
    {
        InitializeComponent();
    }

    public Button Button => ItemButton;

    public void ApplyMetrics(double height, Thickness padding, double innerGap)
    {
        ItemButton.Height = height;
        ItemButton.Padding = padding;
    }

    public void Update(NetworkState state)
    {
        // Unchanged state is skipped; _last starts null, so the first real state always renders.
        if (Equals(_last, state))
            return;

        _last = state;

        NetworkIcon.Icon = GetIcon(state);
        // These keys must match the style keys declared in this control's resources.
        NetworkIcon.Style = (Style)Resources[state.IsConnected ? "StatusIconNormalStyle" : "StatusIconMutedStyle"];

        ToolTipService.SetToolTip(ItemButton, state.IsConnected
            ? L.F("network.connectedTooltip", state.ConnectionType)
            : L.T("network.noConnection"));
    }

    /// <summary>
    /// Shared with the popover. Disconnection wins over type; only "Wi-Fi" (any case) gets the
    /// Wi-Fi icon, and every other connected type, blank included, gets the ethernet icon.
    /// </summary>
    internal static string GetIcon(NetworkState network) =>
        !network.IsConnected ? "WifiDisconnected01Icon"
        : string.Equals(network.ConnectionType, "Wi-Fi", StringComparison.OrdinalIgnoreCase) ? "Wifi01Icon"
        : "ComputerEthernetIcon";
}
