using System.Collections.Generic;

namespace Jaltatec.Core.Widgets.Data;

/// <summary>
/// Weather data shown by a weather widget.
/// - Units: "metric" or "imperial"
/// - TodayMin / TodayMax: the current day's low / high, in the same units as Temperature
/// - ConditionCode: raw weather code so the widget can pick better icons if it wants
/// </summary>
public sealed record WeatherPayload(
	string Units,                     // "metric" | "imperial"
	string TemperatureUnit,
	string WindSpeedUnit,
	double Latitude,
	double Longitude,
	string LocationName,

	double Temperature,
	double ApparentTemperature,
	int    ConditionCode,
	string ConditionText,
	string IconKey,
	bool   IsDay,
	int    Humidity,
	double WindSpeed,

	double? TodayMin,
	double? TodayMax,

	IReadOnlyList<WeatherDailyForecast> Daily);
