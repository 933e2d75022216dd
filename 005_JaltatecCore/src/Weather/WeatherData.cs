namespace Jaltatec.Core.Weather;

/// <summary>A place weather is fetched for.</summary>
/// <param name="Id">Stable key (e.g. <c>"orsay-fr"</c>) identifying the location.</param>
/// <param name="TimeZone">IANA time-zone id (e.g. <c>"Europe/Paris"</c>); empty if unknown.</param>
/// <param name="IsCurrentLocation">True for the device's current place.</param>
public sealed record WeatherLocation(
    string Id,
    string Name,
    string Region,
    string Country,
    double Latitude,
    double Longitude,
    string TimeZone,
    bool IsCurrentLocation = false);

/// <summary>Current conditions.</summary>
public sealed record CurrentWeather(
    DateTimeOffset Time,
    double Temperature,
    double ApparentTemperature,
    int Humidity,
    double WindSpeed,
    int WindDirection,
    double Precipitation,
    int WeatherCode,
    bool IsDay);

/// <summary>One hourly forecast slot.</summary>
public sealed record HourlyForecast(DateTimeOffset Time, double Temperature, int PrecipitationProbability, int WeatherCode, bool IsDay, double Precipitation = 0);
