/*
 * Immutable record of one day's forecast; sunrise, sunset, peak UV index and precipitation sum may
 * be null, and the sum defaults to null.
 */
using System;

namespace Jaltatec.Core.Weather;

public sealed record DailyForecast(
    DateOnly Date,
    double Min,
    double Max,
    int PrecipitationProbability,
    int WeatherCode,
    DateTimeOffset? Sunrise,
    DateTimeOffset? Sunset,
    double? UvIndexMax,
    double? PrecipitationSum = null);
