// NetworkStatusPopover.xaml.cs
// Bar popover for the status-bar network widget: connection type and local IP the
// router assigned, plus the same Wi-Fi/ethernet/disconnected glyph as the bar
// item (via NetworkStatusBarItem.GetIcon)

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Jaltatec.Core.Models;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
namespace Jaltatec_App.Widgets.NetworkStatus;



public sealed partial class NetworkStatusPopover : UserControl
{
    /// <summary>
    /// Last state rendered, null until the first Update call.
    /// </summary>
    private NetworkState? _state;

    public NetworkStatusPopover()
    {
        InitializeComponent();
    }

    public void Update(NetworkState state)
    {
        // Skips re-rendering when the incoming state matches the last one under NetworkState's ==
        // operator.
        if (_state == state)
            return;

        _state = state;
        ConnectedGlyph.Visibility = state.IsConnected ? Visibility.Visible : Visibility.Collapsed;
        DisconnectedGlyph.Visibility = state.IsConnected ? Visibility.Collapsed : Visibility.Visible;
        // Set even when disconnected, but ConnectedGlyph is collapsed then, so only
        // DisconnectedGlyph shows.
        ConnectedGlyph.Icon = NetworkStatusBarItem.GetIcon(state);
        StatusText.Text = L.T(state.IsConnected ? "networkStatus.connected" : "network.noConnection");
        // Shown only when connected and the type or the IP is non-blank; a connected state with
        // both blank collapses the panel.
        ConnectionDetails.Visibility = state.IsConnected && (!string.IsNullOrWhiteSpace(state.ConnectionType) || !string.IsNullOrWhiteSpace(state.IpAddress))
            ? Visibility.Visible
            : Visibility.Collapsed;
        ConnectionTypeText.Text = state.ConnectionType;

        // A whitespace-only IP counts as missing, hiding both the divider and the row.
        bool hasIp = !string.IsNullOrWhiteSpace(state.IpAddress);
        IpDivider.Visibility = hasIp ? Visibility.Visible : Visibility.Collapsed;
        IpRow.Visibility = hasIp ? Visibility.Visible : Visibility.Collapsed;
        // Null becomes a dash; whitespace is shown as it is, but its row is already hidden.
        IpAddressText.Text = state.IpAddress ?? "—";
    }
}
