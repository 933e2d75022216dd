namespace Jaltatec.Core.Widgets.Data;

/// <summary>Whether Windows location services gave a position.</summary>
public enum WindowsLocationAccessStatus
{
    Available,
    Denied,
    Unavailable,
}

/// <summary>One day of <see cref="WeatherPayload.Daily"/>, in the payload's units.</summary>
public sealed record WeatherDailyForecast(
    string Date,
    double Min,
    double Max,
    int ConditionCode,
    string ConditionText,
    string IconKey,
    int PrecipitationProbability);
