/*
 * Records hold a Windows location reading whose fields may be missing, a resolved payload with
 * source and kilometre accuracy, and a resolution that pairs that payload or an error code with
 * its sample time.
 */
namespace Jaltatec.Core.Widgets.Data;

public sealed record WindowsLocationReading(
    WindowsLocationAccessStatus AccessStatus,
    double? Latitude = null,
    double? Longitude = null,
    double? AccuracyMeters = null,
    string? City = null,
    string? Region = null,
    string? Country = null,
    string? CountryCode = null);

public sealed record ApproximateLocationPayload(
    double Latitude,
    double Longitude,
    string? City,
    string? Region,
    string? Country,
    string? CountryCode,
    string Source,
    double AccuracyKm,
    string WindowsLocationStatus);

public sealed record ApproximateLocationResolution(
    ApproximateLocationPayload? Location,
    string? ErrorCode,
    DateTimeOffset SampledAtUtc)
{
    /// <summary>
    /// Success depends only on Location, so a result holding both a payload and an ErrorCode still
    /// counts as a success.
    /// </summary>
    public bool IsSuccess => Location is not null;

    /// <summary>
    /// Builds a failed result with no payload.
    /// </summary>
    public static ApproximateLocationResolution Error(
        string code,
        DateTimeOffset now) => new(null, code, now);
}
