using System.Globalization;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Weather;
using Jaltatec.Core.Widgets.Data;

namespace Jaltatec.Windows.Weather;

/// <summary>
/// The weather widget's "current location" entry, read through <see cref="WindowsLocationProvider"/>.
/// Returns null when location access is off or no fix arrives in time; there is no IP fallback here.
/// </summary>
public sealed class WindowsCurrentLocationProvider
{
    /// <summary>Id of the saved current-location entry; forecasts stay keyed by it.</summary>
    private const string CurrentLocationId = "current";

    private readonly WindowsLocationProvider _reader = new(new SilentLogger());

    public async Task<WeatherLocation?> GetCurrentLocationAsync(CancellationToken cancellationToken)
    {
        var reading = await _reader.TryGetLocationAsync(cancellationToken).ConfigureAwait(false);
        if (reading is not { AccessStatus: WindowsLocationAccessStatus.Available, Latitude: { } latitude, Longitude: { } longitude })
        {
            return null;
        }

        // Windows rarely fills the civic address; the coordinates then name the place.
        var name = reading.City ?? string.Create(CultureInfo.CurrentCulture, $"{latitude:0.00}, {longitude:0.00}");
        // The forecast service fills an empty time zone from its own answer.
        var timeZone = TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var iana)
            ? iana
            : string.Empty;
        return new WeatherLocation(
            CurrentLocationId,
            name,
            reading.Region ?? string.Empty,
            reading.Country ?? string.Empty,
            latitude,
            longitude,
            timeZone,
            IsCurrentLocation: true);
    }

    /// <summary>An unavailable fix reads as null for the weather entry, which logs nothing.</summary>
    private sealed class SilentLogger : ILogger
    {
        public void Debug(string message) { }

        public void Information(string message) { }

        public void Warning(string message) { }

        public void Error(string message, Exception? exception = null, IReadOnlyDictionary<string, object?>? context = null) { }

        public void Critical(string message, Exception? exception = null, IReadOnlyDictionary<string, object?>? context = null) { }
    }
}
