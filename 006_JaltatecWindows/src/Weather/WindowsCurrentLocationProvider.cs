using System.Globalization;
using Jaltatec.Core.Weather;

namespace Jaltatec.Windows.Weather;

/// <summary>
/// Resolves the device position through the WinRT Geolocator for the weather widget's "current
/// location" entry. Returns null when location access is off or no fix arrives in time; there is
/// no IP fallback here.
/// </summary>
public sealed class WindowsCurrentLocationProvider
{
    /// <summary>Id of the saved current-location entry; forecasts stay keyed by it.</summary>
    private const string CurrentLocationId = "current";
    private static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    public async Task<WeatherLocation?> GetCurrentLocationAsync(CancellationToken cancellationToken)
    {
        try
        {
            var access = await global::Windows.Devices.Geolocation.Geolocator.RequestAccessAsync()
                .AsTask(cancellationToken)
                .ConfigureAwait(false);
            if (access != global::Windows.Devices.Geolocation.GeolocationAccessStatus.Allowed)
            {
                return null;
            }

            var locator = new global::Windows.Devices.Geolocation.Geolocator
            {
                DesiredAccuracy = global::Windows.Devices.Geolocation.PositionAccuracy.Default
            };
            var position = await locator
                .GetGeopositionAsync(MaximumAge, RequestTimeout)
                .AsTask(cancellationToken)
                .ConfigureAwait(false);
            var point = position.Coordinate.Point.Position;
            var address = position.CivicAddress;
            var city = Normalize(address?.City);
            var region = Normalize(address?.State) ?? string.Empty;
            var country = Normalize(address?.Country) ?? string.Empty;
            // Windows rarely fills the civic address; the coordinates then name the place.
            var name = city ?? string.Create(CultureInfo.CurrentCulture, $"{point.Latitude:0.00}, {point.Longitude:0.00}");
            // The forecast service fills an empty time zone from its own answer.
            var timeZone = TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var iana)
                ? iana
                : string.Empty;
            return new WeatherLocation(
                CurrentLocationId,
                name,
                region,
                country,
                point.Latitude,
                point.Longitude,
                timeZone,
                IsCurrentLocation: true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // Denied access, a disabled location service or a timeout all read as "unavailable".
            return null;
        }
    }

    private static string? Normalize(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
