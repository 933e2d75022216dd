namespace Jaltatec.Core.Weather;

/// <summary>Place search and forecasts; failures surface as <see cref="WeatherServiceException"/>.</summary>
public interface IWeatherService
{
    Task<IReadOnlyList<WeatherLocation>> SearchLocationsAsync(string query, string? language, CancellationToken ct);

    Task<WeatherSnapshot> GetForecastAsync(WeatherLocation location, WeatherUnits units, CancellationToken ct);
}

/// <summary>Unit system of a forecast; Metric is the default and the options panel's first entry.</summary>
public enum WeatherUnits
{
    Metric,
    Imperial,
}
