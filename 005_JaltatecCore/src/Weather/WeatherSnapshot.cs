/*
 * Groups one fetched forecast into an immutable record: location, units, fetch time, current
 * conditions and hourly and daily lists. It also defines the weather service's exception type.
 */
using System;
using System.Collections.Generic;

namespace Jaltatec.Core.Weather;

public sealed record WeatherSnapshot(
    WeatherLocation Location,
    WeatherUnits Units,
    DateTimeOffset FetchedAt,
    CurrentWeather Current,
    IReadOnlyList<HourlyForecast> Hourly,
    IReadOnlyList<DailyForecast> Daily);

public sealed class WeatherServiceException : Exception
{
    public WeatherServiceException(string message) : base(message)
    {
    }

    /// <summary>
    /// Wraps a lower-level failure, keeping it as InnerException.
    /// </summary>
    public WeatherServiceException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
