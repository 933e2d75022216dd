using Jaltatec.Core.Weather;
using Xunit;

namespace Jaltatec.Tests.Core;

[Collection(CoreCollection.Name)]
public sealed class WeatherServiceTests
{
    /// <summary>
    /// The current reading is at 12:00 with a +7200 s offset. The first hourly entry is an hour
    /// earlier. The middle daily entry has an unparsable date and null sun times.
    /// </summary>
    private const string Forecast = """
    {
      "utc_offset_seconds": 7200, "timezone": "Europe/Paris",
      "current": { "time": "2026-05-01T12:00", "temperature_2m": 21.5, "apparent_temperature": 20.0,
        "relative_humidity_2m": 40, "wind_speed_10m": 10.2, "wind_direction_10m": 180,
        "precipitation": 0.1, "weather_code": 3, "is_day": 1 },
      "hourly": { "time": ["2026-05-01T11:00", "2026-05-01T12:00", "2026-05-01T13:00"],
        "temperature_2m": [20, 21, 22], "precipitation_probability": [0, 10, 20],
        "weather_code": [1, 2, 3], "is_day": [1, 1, 0], "precipitation": [0, 0, 0.5] },
      "daily": { "time": ["2026-05-01", "bad", "2026-05-03"], "temperature_2m_min": [12, 0, 13],
        "temperature_2m_max": [22, 0, 23], "precipitation_probability_max": [10, 0, 60],
        "weather_code": [3, 0, 61], "sunrise": ["2026-05-01T06:30", null, "2026-05-03T06:29"],
        "sunset": ["2026-05-01T21:00", null, "2026-05-03T21:01"], "uv_index_max": [5.5, 0, 4.0],
        "precipitation_sum": [0.1, 0, 4.2] }
    }
    """;

    /// <summary>
    /// The time zone is left empty here; the snapshot must take it from the response's "timezone".
    /// </summary>
    private static readonly WeatherLocation Orsay = new("orsay-fr", "Orsay", "Île-de-France", "France", 48.7, 2.19, "");

    [Fact]
    public async Task ForecastIsParsedFromTheEndpointAndCachedPerUnits()
    {
        using var server = new LocalServer((_, _) => (200, Forecast));
        var service = new OpenMeteoWeatherService(server.RedirectingClient());

        var snapshot = await service.GetForecastAsync(Orsay, WeatherUnits.Metric, CancellationToken.None);
        await service.GetForecastAsync(Orsay, WeatherUnits.Metric, CancellationToken.None);
        await service.GetForecastAsync(Orsay, WeatherUnits.Imperial, CancellationToken.None);

        Assert.Equal(21.5, snapshot.Current.Temperature);
        Assert.Equal(40, snapshot.Current.Humidity);
        // utc_offset_seconds 7200 becomes a +02:00 offset on the local times.
        Assert.Equal(TimeSpan.FromHours(2), snapshot.Current.Time.Offset);
        Assert.Equal("Europe/Paris", snapshot.Location.TimeZone);
        // Hours before the current reading are dropped; a bad date skips that day only.
        Assert.Equal([21d, 22d], snapshot.Hourly.Select(hour => hour.Temperature));
        // After the 11:00 entry is dropped, index 1 is 13:00, whose is_day is 0.
        Assert.False(snapshot.Hourly[1].IsDay);
        Assert.Equal([new DateOnly(2026, 5, 1), new DateOnly(2026, 5, 3)], snapshot.Daily.Select(day => day.Date));
        // Daily[1] is the third JSON entry, because the "bad" day was skipped.
        Assert.Equal((13d, 23d, 60, 4.2), (snapshot.Daily[1].Min, snapshot.Daily[1].Max, snapshot.Daily[1].PrecipitationProbability, snapshot.Daily[1].PrecipitationSum));

        // The second metric call is served from the cache; imperial is its own request.
        Assert.Equal(2, server.Requests.Count);
        // Coordinates go out exactly as given, with a decimal point.
        Assert.StartsWith("/v1/forecast?latitude=48.7&longitude=2.19", server.Requests[0].Target);
        // Metric is the default, so the metric request carries no unit parameter.
        Assert.DoesNotContain("fahrenheit", server.Requests[0].Target);
        Assert.Contains("temperature_unit=fahrenheit", server.Requests[1].Target);
    }

    [Fact]
    public async Task PlaceSearchReadsResultsAndSkipsNamelessOnes()
    {
        // The second result has an empty name. The third has no id, so its id must come from its
        // coordinates.
        const string results = """
        { "results": [
          { "id": 2988507, "name": "Paris", "admin1": "Île-de-France", "country": "France",
            "latitude": 48.85, "longitude": 2.35, "timezone": "Europe/Paris" },
          { "name": "", "latitude": 1, "longitude": 1 },
          { "name": "Paris", "admin1": "Texas", "country": "United States", "latitude": 33.66, "longitude": -95.55 } ] }
        """;
        using var server = new LocalServer((_, _) => (200, results));
        var service = new OpenMeteoWeatherService(server.RedirectingClient());

        var places = await service.SearchLocationsAsync("  Paris ", null, CancellationToken.None);

        // Without an id, the id is latitude and longitude to four decimals: 33.66, -95.55 gives
        // "33.6600,-95.5500".
        Assert.Equal(["2988507", "33.6600,-95.5500"], places.Select(place => place.Id));
        Assert.Equal(("Île-de-France", "France", "Europe/Paris"), (places[0].Region, places[0].Country, places[0].TimeZone));
        Assert.False(places[0].IsCurrentLocation);
        // The query is trimmed, the count is fixed at 8, and a null language falls back to pt.
        Assert.Equal("/v1/search?name=Paris&count=8&language=pt&format=json", server.Requests.Single().Target);
        // A blank query returns nothing without a request; the next assertion checks the count
        // stayed at one.
        Assert.Empty(await service.SearchLocationsAsync("   ", "en", CancellationToken.None));
        Assert.Single(server.Requests);
    }

    /// <summary>
    /// An HTTP error, a body missing the needed sections and non-JSON must all become
    /// WeatherServiceException.
    /// </summary>
    [Theory]
    [InlineData(503, "{}")]
    [InlineData(200, "{\"hourly\":{}}")]
    [InlineData(200, "not json")]
    public async Task FailedOrIncompleteAnswersRaiseWeatherServiceException(int status, string body)
    {
        using var server = new LocalServer((_, _) => (status, body));
        var service = new OpenMeteoWeatherService(server.RedirectingClient());

        await Assert.ThrowsAsync<WeatherServiceException>(() =>
            service.GetForecastAsync(Orsay, WeatherUnits.Metric, CancellationToken.None));
    }
}
