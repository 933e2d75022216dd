/*
 * Asks Windows for location permission, then reads one position through the WinRT Geolocator and
 * turns it into a WindowsLocationReading. A permission refusal, whether reported as a status, an
 * UnauthorizedAccessException or an access-denied COM error, yields Denied with every other field
 * null. Any other non-allowed status or unexpected failure yields Unavailable, and only the
 * unexpected failures are logged, at debug level. Only a cancellation requested through the
 * caller's token escapes as an exception.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Widgets.Data;

namespace Jaltatec.Windows.Weather;

/// <summary>
/// Reads the device position through the WinRT Geolocator.
///
/// No placeholder or IP fallback: only real platform readings.
/// </summary>
public sealed class WindowsLocationProvider : IWindowsLocationProvider {
  private readonly ILogger _logger;
  /// <summary>
  /// A COM error carrying this HResult is reported as Denied rather than falling through to the
  /// generic Unavailable path.
  /// </summary>
  private const int HResultAccessDenied = unchecked((int)0x80070005);
  private static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(15);
  private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

  public WindowsLocationProvider(ILogger logger) {
    _logger = logger;
  }

  public async Task<WindowsLocationReading> TryGetLocationAsync(CancellationToken cancellationToken) {
    try {
      var access = await global::Windows.Devices.Geolocation.Geolocator.RequestAccessAsync().AsTask(cancellationToken)
          .ConfigureAwait(false);

      if (access == global::Windows.Devices.Geolocation.GeolocationAccessStatus.Denied) {
        return new WindowsLocationReading(
            WindowsLocationAccessStatus.Denied,
            null, null, null,
            null, null, null, null);
      }

      // Any status other than Allowed or Denied returns Unavailable without asking for a position.
      if (access != global::Windows.Devices.Geolocation.GeolocationAccessStatus.Allowed) {
        return new WindowsLocationReading(
            WindowsLocationAccessStatus.Unavailable,
            null, null, null,
            null, null, null, null);
      }

      var locator = new global::Windows.Devices.Geolocation.Geolocator {
        DesiredAccuracy = global::Windows.Devices.Geolocation.PositionAccuracy.Default
      };

      // A cached fix up to 15 minutes old is accepted, and the request is bounded to 10 seconds;
      // any failure here ends in one of the catches below.
      var position = await locator
          .GetGeopositionAsync(MaximumAge, RequestTimeout)
          .AsTask(cancellationToken)
          .ConfigureAwait(false);

      var coordinate = position.Coordinate;
      var point = coordinate.Point.Position;
      // CivicAddress can be null, hence the null-conditional reads passed to Normalize.
      var address = position.CivicAddress;

      return new WindowsLocationReading(
          WindowsLocationAccessStatus.Available,
          point.Latitude,
          point.Longitude,
          coordinate.Accuracy,
          Normalize(address?.City),
          Normalize(address?.State),
          Normalize(address?.Country),
          null);
    } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
      // An OperationCanceledException not caused by this token falls to the general catch and
      // becomes Unavailable.
      throw;
    } catch (UnauthorizedAccessException) {
      return new WindowsLocationReading(
          WindowsLocationAccessStatus.Denied,
          null, null, null,
          null, null, null, null);
    } catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == HResultAccessDenied) {
      return new WindowsLocationReading(
          WindowsLocationAccessStatus.Denied,
          null, null, null,
          null, null, null, null);
    } catch (Exception ex) {
      _logger.Debug("Windows Geolocator unavailable: " + ex.Message);
      return new WindowsLocationReading(
          WindowsLocationAccessStatus.Unavailable,
          null, null, null,
          null, null, null, null);
    }
  }

  /// <summary>
  /// Trims the text and maps null, empty or whitespace-only values to null, e.g. " abc " becomes
  /// "abc" and "   " becomes null.
  /// </summary>
  private static string? Normalize(string? value) {
    var trimmed = value?.Trim();
    return string.IsNullOrEmpty(trimmed) ? null : trimmed;
  }
}
