using Jaltatec.Core.Weather;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Core.Widgets.Data;

/// <summary>
/// <c>weather</c>: the forecast for the approximate location, every 15 minutes, in
/// <c>params.units</c> ("metric", the default, or "imperial"). The forecast comes from the same
/// Open-Meteo service the native weather widget uses.
/// </summary>
public sealed class WeatherDataProvider : IDataProvider
{
    public const string Capability = "weather";
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private readonly ApproximateLocationDataProvider _location;
    private readonly IWeatherService _weather;

    public WeatherDataProvider(ApproximateLocationDataProvider location, IWeatherService? weather = null)
    {
        _location = location;
        _weather = weather ?? new OpenMeteoWeatherService(new HttpClient());
    }

    public bool Supports(string capability) => capability == Capability;

    public ValueTask<IWidgetDataSubscription> SubscribeAsync(
        WidgetDataQuery query,
        WidgetPermission permission,
        CancellationToken cancellationToken)
    {
        DataParameters.RequireSchema(query, Capability);
        var units = DataParameters.String(query, "units") switch
        {
            null or "metric" => WeatherUnits.Metric,
            "imperial" => WeatherUnits.Imperial,
            _ => throw new ArgumentException("params.units must be \"metric\" or \"imperial\".", nameof(query)),
        };
        return ValueTask.FromResult<IWidgetDataSubscription>(
            new PolledDataSubscription(token => SampleAsync(units, token), Interval, "weather.unavailable"));
    }

    private async Task<WidgetSnapshot> SampleAsync(WeatherUnits units, CancellationToken cancellationToken)
    {
        var resolution = await _location.ResolveAsync(cancellationToken).ConfigureAwait(false);
        if (resolution.Location is not { } place)
        {
            return WidgetSnapshot.Unavailable(resolution.ErrorCode ?? "location.unavailable");
        }
        var name = place.City ?? place.Region ?? place.Country ?? string.Empty;
        WeatherSnapshot forecast;
        try
        {
            forecast = await _weather.GetForecastAsync(
                new WeatherLocation(string.Empty, name, place.Region ?? string.Empty, place.Country ?? string.Empty,
                    place.Latitude, place.Longitude, "auto", IsCurrentLocation: true),
                units, cancellationToken).ConfigureAwait(false);
        }
        catch (WeatherServiceException)
        {
            return WidgetSnapshot.Unavailable("weather.unavailable");
        }
        var current = forecast.Current;
        var (text, icon) = WeatherCodes.Describe(current.WeatherCode, current.IsDay);
        var today = forecast.Daily.Count > 0 ? forecast.Daily[0] : null;
        var imperial = units == WeatherUnits.Imperial;
        return WidgetSnapshot.Ready(new WeatherPayload(
            imperial ? "imperial" : "metric",
            imperial ? "°F" : "°C",
            imperial ? "mph" : "km/h",
            place.Latitude,
            place.Longitude,
            name,
            current.Temperature,
            current.ApparentTemperature,
            current.WeatherCode,
            text,
            icon,
            current.IsDay,
            current.Humidity,
            current.WindSpeed,
            today?.Min,
            today?.Max,
            forecast.Daily.Select(day =>
            {
                var (dayText, dayIcon) = WeatherCodes.Describe(day.WeatherCode, true);
                return new WeatherDailyForecast(day.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    day.Min, day.Max, day.WeatherCode, dayText, dayIcon, day.PrecipitationProbability);
            }).ToArray()), forecast.FetchedAt);
    }
}
