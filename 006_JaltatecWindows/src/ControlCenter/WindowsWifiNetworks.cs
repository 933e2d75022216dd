using System.Runtime.InteropServices;
using System.Text;

namespace Jaltatec.Windows.ControlCenter;

/// <summary>
/// Lists the Wi-Fi networks the adapters can see and connects to one, through the native WLAN
/// API. A saved profile connects by its name and an open network by its SSID; anything else
/// needs Windows Settings to ask for credentials.
/// </summary>
public static class WindowsWifiNetworks
{
    /// <summary>One visible network, with the saved profile that matches it, if any.</summary>
    public sealed record Network(string Name, string? Profile, bool IsOpen, bool IsConnected, bool CanConnect)
    {
        /// <summary>
        /// The adapter that saw the network; ConnectAsync sends its request through this adapter.
        /// </summary>
        internal Guid InterfaceId { get; init; }

        /// <summary>
        /// The raw SSID bytes, at most 32. Name is only their UTF-8 decoding, so matching after a
        /// connect compares these bytes instead.
        /// </summary>
        internal byte[] Ssid { get; init; } = [];

        /// <summary>
        /// Used only to order the list, strongest first.
        /// </summary>
        internal int SignalQuality { get; init; }
    }

    private const uint ClientVersion = 2;
    private const uint ErrorSuccess = 0;
    /// <summary>WLAN_AVAILABLE_NETWORK_CONNECTED.</summary>
    private const uint FlagConnected = 0x1;
    /// <summary>dot11_BSS_type_infrastructure.</summary>
    private const int BssTypeInfrastructure = 1;
    /// <summary>wlan_connection_mode_profile.</summary>
    private const int ConnectionModeProfile = 0;
    /// <summary>wlan_connection_mode_discovery_unsecure: joins an open network by SSID.</summary>
    private const int ConnectionModeDiscoveryUnsecure = 3;
    /// <summary>
    /// Checked every ConnectPoll, so 15 s / 0.5 s gives at most 30 checks before giving up.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ConnectPoll = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Must match the native entry layout exactly: Interfaces steps through the list by this
    /// struct's marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InterfaceInfo
    {
        public Guid InterfaceGuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Description;
        public int State;
    }

    /// <summary>
    /// Length counts the bytes used in Ssid. The array is always marshalled as 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Dot11Ssid
    {
        public uint Length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Ssid;
    }

    /// <summary>
    /// Field order and sizes must mirror the native entry. A wrong size shifts every entry after
    /// the first, because entries are read by stride.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AvailableNetwork
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ProfileName;
        public Dot11Ssid Ssid;
        public int BssType;
        public uint NumberOfBssids;
        [MarshalAs(UnmanagedType.Bool)]
        public bool NetworkConnectable;
        public uint NotConnectableReason;
        public uint NumberOfPhyTypes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public int[] PhyTypes;
        [MarshalAs(UnmanagedType.Bool)]
        public bool MorePhyTypes;
        public uint SignalQuality;
        [MarshalAs(UnmanagedType.Bool)]
        public bool SecurityEnabled;
        public int DefaultAuthAlgorithm;
        public int DefaultCipherAlgorithm;
        public uint Flags;
        public uint Reserved;
    }

    /// <summary>
    /// Profile marshals as a pointer to a wide string. Ssid points at unmanaged memory that must
    /// stay allocated until WlanConnect returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ConnectionParameters
    {
        public int ConnectionMode;
        public string? Profile;
        public nint Ssid;
        public nint DesiredBssidList;
        public int BssType;
        public uint Flags;
    }

    [DllImport("wlanapi.dll")]
    private static extern uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiatedVersion, out nint clientHandle);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanCloseHandle(nint clientHandle, nint reserved);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanEnumInterfaces(nint clientHandle, nint reserved, out nint interfaceList);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanGetAvailableNetworkList(nint clientHandle, in Guid interfaceGuid, uint flags, nint reserved, out nint networkList);

    [DllImport("wlanapi.dll")]
    private static extern uint WlanConnect(nint clientHandle, in Guid interfaceGuid, in ConnectionParameters parameters, nint reserved);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(nint memory);

    /// <summary>
    /// Every visible named network once, the connected one first and then by signal strength. A
    /// network seen with and without a saved profile is listed with the profile.
    /// </summary>
    public static IReadOnlyList<Network> List()
    {
        var client = Open();
        try
        {
            // Keyed by name, so a network seen on several adapters, or once with and once without
            // a profile, is listed once.
            var bySsid = new Dictionary<string, Network>(StringComparer.Ordinal);
            foreach (var interfaceId in Interfaces(client))
            {
                foreach (var network in AvailableNetworks(client, interfaceId))
                {
                    // Keeps the higher rank. On a tie, the first sighting stays.
                    if (!bySsid.TryGetValue(network.Name, out var existing) || Rank(network) > Rank(existing))
                    {
                        bySsid[network.Name] = network;
                    }
                }
            }

            return [.. bySsid.Values
                .OrderByDescending(static network => network.IsConnected)
                .ThenByDescending(static network => network.SignalQuality)
                .ThenBy(static network => network.Name, StringComparer.CurrentCultureIgnoreCase)];
        }
        finally
        {
            // Runs even when enumeration throws, so no client handle is left open.
            WlanCloseHandle(client, 0);
        }
    }

    /// <summary>
    /// Asks the adapter to join <paramref name="network"/> and waits until Windows reports it
    /// connected. Throws when the request is refused or the connection does not come up in time.
    /// </summary>
    public static async Task ConnectAsync(Network network, CancellationToken token)
    {
        var client = Open();
        // Allocated even for a profile connection, which leaves Ssid unset. It is freed in the
        // finally below either way.
        var ssid = Marshal.AllocHGlobal(Marshal.SizeOf<Dot11Ssid>());
        try
        {
            // ByValArray needs exactly 32 elements, so the SSID is copied into a fresh,
            // zero-padded buffer.
            var bytes = new byte[32];
            Array.Copy(network.Ssid, bytes, Math.Min(network.Ssid.Length, bytes.Length));
            // fDeleteOld is false because the block is fresh and holds nothing to free.
            Marshal.StructureToPtr(new Dot11Ssid { Length = (uint)Math.Min(network.Ssid.Length, 32), Ssid = bytes }, ssid, false);
            // Without a saved profile, only an open network can be joined, by its SSID. With one,
            // Windows connects by profile name and ignores Ssid.
            var parameters = string.IsNullOrEmpty(network.Profile)
                ? new ConnectionParameters
                {
                    ConnectionMode = ConnectionModeDiscoveryUnsecure,
                    Ssid = ssid,
                    BssType = BssTypeInfrastructure,
                }
                : new ConnectionParameters
                {
                    ConnectionMode = ConnectionModeProfile,
                    Profile = network.Profile,
                    BssType = BssTypeInfrastructure,
                };
            // Success here means only that the request was accepted; the wait for the connection
            // follows.
            var result = WlanConnect(client, network.InterfaceId, parameters, 0);
            if (result != ErrorSuccess)
            {
                throw new System.ComponentModel.Win32Exception((int)result, $"WlanConnect failed for \"{network.Name}\".");
            }
        }
        finally
        {
            // WlanConnect has returned, so the SSID block and the handle are released before the
            // polling starts.
            Marshal.FreeHGlobal(ssid);
            WlanCloseHandle(client, 0);
        }

        // WlanConnect only starts the association; the list shows when it has completed.
        var deadline = DateTime.UtcNow + ConnectTimeout;
        // The first check comes one poll after the request. A cancelled token makes Task.Delay
        // throw instead of waiting out the deadline.
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(ConnectPoll, token).ConfigureAwait(false);
            // Each check opens a new handle and rescans every adapter. It matches adapter and SSID
            // bytes, not the decoded name.
            if (List().Any(item => item.IsConnected && item.InterfaceId == network.InterfaceId && item.Ssid.AsSpan().SequenceEqual(network.Ssid)))
            {
                return;
            }
        }

        throw new TimeoutException($"\"{network.Name}\" did not connect within {ConnectTimeout.TotalSeconds:0} seconds.");
    }

    /// <summary>Connected beats a saved profile, which beats a bare sighting.</summary>
    private static int Rank(Network network) => (network.IsConnected ? 2 : 0) + (network.Profile is null ? 0 : 1);

    /// <summary>
    /// Throws rather than returning 0, so callers always get a handle they must close.
    /// </summary>
    private static nint Open()
    {
        // The negotiated version is not needed.
        var result = WlanOpenHandle(ClientVersion, 0, out _, out var client);
        if (result != ErrorSuccess)
        {
            // ERROR_SERVICE_NOT_ACTIVE when the WLAN AutoConfig service is off (no Wi-Fi hardware).
            throw new System.ComponentModel.Win32Exception((int)result, "The WLAN service is not available.");
        }

        return client;
    }

    /// <summary>
    /// A failed enumeration yields an empty list, so List returns nothing instead of throwing.
    /// </summary>
    private static List<Guid> Interfaces(nint client)
    {
        var interfaces = new List<Guid>();
        if (WlanEnumInterfaces(client, 0, out var list) != ErrorSuccess)
        {
            return interfaces;
        }

        try
        {
            // WLAN_INTERFACE_INFO_LIST: two DWORD counters, then the entries.
            var count = Marshal.ReadInt32(list);
            // The stride is the managed layout size, which must equal the native entry size.
            var size = Marshal.SizeOf<InterfaceInfo>();
            for (var index = 0; index < count; index++)
            {
                interfaces.Add(Marshal.PtrToStructure<InterfaceInfo>(list + 8 + index * size).InterfaceGuid);
            }
        }
        finally
        {
            WlanFreeMemory(list);
        }

        return interfaces;
    }

    private static IEnumerable<Network> AvailableNetworks(nint client, Guid interfaceId)
    {
        // An adapter whose scan fails contributes nothing; the other adapters are still listed.
        if (WlanGetAvailableNetworkList(client, interfaceId, 0, 0, out var list) != ErrorSuccess)
        {
            return [];
        }

        var networks = new List<Network>();
        try
        {
            // Same header as the interface list: the count, then another DWORD, then the entries
            // from offset 8.
            var count = Marshal.ReadInt32(list);
            var size = Marshal.SizeOf<AvailableNetwork>();
            for (var index = 0; index < count; index++)
            {
                var entry = Marshal.PtrToStructure<AvailableNetwork>(list + 8 + index * size);
                // The clamp keeps a Length above 32 from reading past the array.
                var length = (int)Math.Min(entry.Ssid.Length, 32);
                // Hidden networks broadcast no name, so there is nothing to show or join by.
                if (length == 0)
                {
                    continue;
                }

                // Copies only the used bytes. The remaining bytes up to 32 are padding.
                var ssid = entry.Ssid.Ssid.AsSpan(0, length).ToArray();
                // Bytes that are not valid UTF-8 decode to replacement characters in Name, but
                // Ssid keeps the originals.
                networks.Add(new Network(
                    Encoding.UTF8.GetString(ssid),
                    string.IsNullOrEmpty(entry.ProfileName) ? null : entry.ProfileName,
                    !entry.SecurityEnabled,
                    (entry.Flags & FlagConnected) != 0,
                    entry.NetworkConnectable)
                {
                    InterfaceId = interfaceId,
                    Ssid = ssid,
                    SignalQuality = (int)entry.SignalQuality,
                });
            }
        }
        finally
        {
            // Runs after every entry has been copied into managed records, so nothing still points
            // into the freed list.
            WlanFreeMemory(list);
        }

        return networks;
    }
}
