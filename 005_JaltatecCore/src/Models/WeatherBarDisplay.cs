namespace Jaltatec.Core.Models;

/// <summary>What the weather bar item shows, in the options panel's order.</summary>
public enum WeatherBarDisplay
{
    Condition,
    TemperatureAndCondition,
    TemperatureAndRange,
}
