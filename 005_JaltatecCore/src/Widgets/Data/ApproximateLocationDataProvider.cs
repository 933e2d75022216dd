using Jaltatec.Core.Interfaces;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Core.Widgets.Data;

/// <summary>
/// <c>location.approximate</c>: Windows location when the user allows it, otherwise the place of
/// the public IP address. Coordinates are rounded to two decimals (about a kilometre) and the
/// answer is reused for 10 minutes or until the network changes. The weather provider resolves its
/// place through <see cref="ResolveAsync"/>.
/// </summary>
public sealed class ApproximateLocationDataProvider : IDataProvider
{
    public const string Capability = "location.approximate";
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);
    /// <summary>An IP address places a network within a city or region at best.</summary>
    private const double IpAccuracyKm = 25;

    private readonly IWindowsLocationProvider _windowsLocation;
    private readonly IpGeolocationClient _ipClient;
    private readonly SystemNetworkChangeMonitor? _networkChangeMonitor;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ApproximateLocationResolution? _cached;

    public ApproximateLocationDataProvider(
        IWindowsLocationProvider windowsLocation,
        IpGeolocationClient ipClient,
        SystemNetworkChangeMonitor? networkChangeMonitor = null)
    {
        _windowsLocation = windowsLocation;
        _ipClient = ipClient;
        _networkChangeMonitor = networkChangeMonitor;
        if (networkChangeMonitor is not null)
        {
            networkChangeMonitor.Changed += Invalidate;
        }
    }

    public bool Supports(string capability) => capability == Capability;

    public ValueTask<IWidgetDataSubscription> SubscribeAsync(
        WidgetDataQuery query,
        WidgetPermission permission,
        CancellationToken cancellationToken)
    {
        DataParameters.RequireSchema(query, Capability);
        return ValueTask.FromResult<IWidgetDataSubscription>(new PolledDataSubscription(
            SampleAsync, Interval, "location.unavailable", _networkChangeMonitor));
    }

    private async Task<WidgetSnapshot> SampleAsync(CancellationToken cancellationToken)
    {
        var resolution = await ResolveAsync(cancellationToken).ConfigureAwait(false);
        return resolution.Location is { } location
            ? WidgetSnapshot.Ready(location, resolution.SampledAtUtc)
            : WidgetSnapshot.Unavailable(resolution.ErrorCode ?? "location.unavailable");
    }

    public void Invalidate()
    {
        _cached = null;
        _ipClient.Invalidate();
    }

    public async Task<ApproximateLocationResolution> ResolveAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = DateTimeOffset.UtcNow;
            if (_cached is { IsSuccess: true } cached && now - cached.SampledAtUtc < CacheDuration)
            {
                return cached;
            }
            var windowsStatus = WindowsLocationAccessStatus.Unavailable;
            try
            {
                var reading = await _windowsLocation.TryGetLocationAsync(cancellationToken).ConfigureAwait(false);
                windowsStatus = reading.AccessStatus;
                if (reading is { AccessStatus: WindowsLocationAccessStatus.Available, Latitude: { } latitude, Longitude: { } longitude })
                {
                    return _cached = new ApproximateLocationResolution(new ApproximateLocationPayload(
                        Math.Round(latitude, 2), Math.Round(longitude, 2),
                        reading.City, reading.Region, reading.Country, reading.CountryCode,
                        "windows", Math.Max(1, (reading.AccuracyMeters ?? 1000) / 1000), Name(windowsStatus)), null, now);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Windows location failing is the same as it being off: the IP lookup follows.
            }
            try
            {
                var ip = await _ipClient.LookupAsync(cancellationToken).ConfigureAwait(false);
                if (ip is { Latitude: { } latitude, Longitude: { } longitude })
                {
                    return _cached = new ApproximateLocationResolution(new ApproximateLocationPayload(
                        Math.Round(latitude, 2), Math.Round(longitude, 2),
                        ip.City, ip.Region, ip.Country, ip.CountryCode,
                        "ip", IpAccuracyKm, Name(windowsStatus)), null, now);
                }
                return ApproximateLocationResolution.Error("location.unavailable", now);
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidDataException
                or OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                return ApproximateLocationResolution.Error(
                    exception is InvalidDataException ? "location.unavailable" : "network.offline", now);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string Name(WindowsLocationAccessStatus status) => status.ToString().ToLowerInvariant();
}
