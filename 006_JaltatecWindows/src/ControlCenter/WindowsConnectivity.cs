using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.WiFi;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;

namespace Jaltatec.Windows.ControlCenter;

public static class WindowsConnectivity
{
    /// <summary>Scans for nearby Wi-Fi networks. Returns true if a scan was initiated on at
    /// least one adapter; false if no Wi-Fi adapter exists or access is denied.</summary>
    public static async Task<bool> ScanWifiAsync(CancellationToken cancellationToken)
    {
        // Access is requested first; any status other than Allowed returns false before an adapter
        // is enumerated.
        if (await WiFiAdapter.RequestAccessAsync() != WiFiAccessStatus.Allowed)
            return false;
        var adapters = await WiFiAdapter.FindAllAdaptersAsync();
        foreach (var adapter in adapters)
        {
            // Cancellation is checked only between adapters; a scan that has already started is
            // awaited to completion.
            cancellationToken.ThrowIfCancellationRequested();
            await adapter.ScanAsync();
        }
        // Zero adapters gives false; otherwise true once every adapter's scan has finished.
        return adapters.Count > 0;
    }

    /// <summary>Gets the tethering manager for the active internet connection, or null
    /// when there is no internet connection or hotspot tethering isn't available
    /// (e.g. radio off, unsupported driver).</summary>
    public static NetworkOperatorTetheringManager? GetHotspot()
    {
        var connectionProfile = NetworkInformation.GetInternetConnectionProfile();
        // With no internet profile, or any capability other than Enabled, null is returned, so a
        // manager is only created for a tethering-capable profile.
        if (connectionProfile is null ||
            NetworkOperatorTetheringManager.GetTetheringCapabilityFromConnectionProfile(connectionProfile) !=
            TetheringCapability.Enabled)
            return null;

        return NetworkOperatorTetheringManager.CreateFromConnectionProfile(connectionProfile);
    }
}
