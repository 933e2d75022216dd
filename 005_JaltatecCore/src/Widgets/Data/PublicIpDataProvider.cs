using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Core.Widgets.Data;

public sealed record PublicIpPayload(string Ip);

/// <summary>
/// <c>network.publicIp</c>: the public address of the current network, looked up again every
/// 30 minutes and after a network change. Only the address is shared; its place needs
/// <c>location.approximate</c>.
/// </summary>
public sealed class PublicIpDataProvider : IDataProvider
{
    public const string Capability = "network.publicIp";
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);

    private readonly IpGeolocationClient _client;
    private readonly SystemNetworkChangeMonitor? _networkChangeMonitor;

    public PublicIpDataProvider(IpGeolocationClient client, SystemNetworkChangeMonitor? networkChangeMonitor = null)
    {
        _client = client;
        _networkChangeMonitor = networkChangeMonitor;
    }

    public bool Supports(string capability) => capability == Capability;

    public ValueTask<IWidgetDataSubscription> SubscribeAsync(
        WidgetDataQuery query,
        WidgetPermission permission,
        CancellationToken cancellationToken)
    {
        DataParameters.RequireSchema(query, Capability);
        return ValueTask.FromResult<IWidgetDataSubscription>(new PolledDataSubscription(
            SampleAsync, Interval, "network.offline", _networkChangeMonitor, _client.Invalidate));
    }

    private async Task<WidgetSnapshot> SampleAsync(CancellationToken cancellationToken)
    {
        try
        {
            var result = await _client.LookupAsync(cancellationToken).ConfigureAwait(false);
            return WidgetSnapshot.Ready(new PublicIpPayload(result.Ip), DateTimeOffset.UtcNow);
        }
        catch (HttpRequestException)
        {
            return WidgetSnapshot.Unavailable("network.offline");
        }
        catch (InvalidDataException)
        {
            return WidgetSnapshot.Unavailable("network.publicIp-unavailable");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return WidgetSnapshot.Unavailable("network.offline");
        }
    }
}
