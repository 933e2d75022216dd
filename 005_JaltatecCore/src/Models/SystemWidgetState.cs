/*
 * Immutable snapshots of battery, network, volume and media status. As records, two samples with
 * equal fields compare equal.
 */
namespace Jaltatec.Core.Models;

public sealed record SystemWidgetState(
    BatteryState Battery,
    NetworkState Network,
    VolumeState Volume);

public sealed record BatteryState(bool IsAvailable, int Percentage, bool IsCharging);

public sealed record NetworkState(bool IsConnected, string ConnectionType, string? IpAddress = null);

public sealed record VolumeState(bool IsMuted, int Percentage, string DeviceName);

public sealed record MediaState(bool HasSession, string Title, string Artist, bool IsPlaying, bool CanControl)
{
    /// <summary>
    /// A shared instance for when there is no media session, using empty strings rather than null
    /// text.
    /// </summary>
    public static MediaState Empty { get; } = new(false, string.Empty, string.Empty, false, false);
}
