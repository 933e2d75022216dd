using System;
using System.Collections.Generic;
using System.Linq;
using Jaltatec.Core.Weather;

namespace Jaltatec.Core.Models;

/// <summary>
/// Immutable weather settings whose Normalize step turns any user-supplied or deserialized values
/// into a consistent, bounded configuration.
/// </summary>
public sealed record WeatherOptions
{
    public const int MaxLocations = 5;

    public IReadOnlyList<WeatherLocation> Locations { get; init; } = Array.Empty<WeatherLocation>();
    public string? PrimaryLocationId { get; init; }
    public WeatherUnits Units { get; init; }
    public int RefreshMinutes { get; init; } = 30;
    public WeatherBarDisplay BarDisplay { get; init; } = WeatherBarDisplay.Condition;
    public bool ShowFeelsLike { get; init; } = true;
    public bool ShowHumidity { get; init; } = true;
    public bool ShowWind { get; init; } = true;
    public string? CurrentLocationName { get; init; }

    public WeatherOptions Normalize()
    {
        // Drops null entries, entries with blank Id or Name, and entries with out-of-range
        // coordinates, then keeps the first entry per Id ignoring case. The second DistinctBy maps
        // every current-location entry to the same key, so only the first of them survives. After
        // that, only the first five are kept.
        var locations = (Locations ?? Array.Empty<WeatherLocation>())
            .Where(location => location is not null
                && !string.IsNullOrWhiteSpace(location.Id)
                && !string.IsNullOrWhiteSpace(location.Name)
                && location.Latitude is >= -90 and <= 90
                && location.Longitude is >= -180 and <= 180)
            .DistinctBy(location => location.Id, StringComparer.OrdinalIgnoreCase)
            .DistinctBy(location => location.IsCurrentLocation ? "" : location.Id, StringComparer.OrdinalIgnoreCase)
            .Take(MaxLocations)
            .ToArray();

        // The primary Id must match a kept location. Otherwise it falls back to the first
        // location's Id, or null when the list is empty.
        return this with
        {
            Locations = locations,
            PrimaryLocationId = locations.FirstOrDefault(location => string.Equals(location.Id, PrimaryLocationId, StringComparison.OrdinalIgnoreCase))?.Id
                ?? locations.FirstOrDefault()?.Id,
            Units = Enum.IsDefined(Units) ? Units : WeatherUnits.Metric,
            RefreshMinutes = RefreshMinutes is 15 or 30 or 60 ? RefreshMinutes : 30,
            BarDisplay = Enum.IsDefined(BarDisplay) ? BarDisplay : WeatherBarDisplay.Condition,
            CurrentLocationName = string.IsNullOrWhiteSpace(CurrentLocationName)
                ? null
                : CurrentLocationName.Trim()[..Math.Min(CurrentLocationName.Trim().Length, 60)]
        };
    }

    public WeatherOptions Add(WeatherLocation location)
        => Locations.Count >= MaxLocations ? this : (this with { Locations = [.. Locations, location] }).Normalize();

    public WeatherOptions Remove(string id)
        => (this with { Locations = Locations.Where(location => location.Id != id).ToArray() }).Normalize();

    public WeatherOptions Move(string id, int offset)
    {
        var items = Locations.ToList();
        var index = items.FindIndex(location => location.Id == id);
        // For A,B,C, moving C by -2 gives target 0, so the result is C,A,B.
        var target = index + offset;
        // An unknown Id or a target outside the list leaves the options unchanged.
        if (index < 0 || target < 0 || target >= items.Count)
        {
            return this;
        }

        var item = items[index];
        items.RemoveAt(index);
        items.Insert(target, item);
        return this with { Locations = items.ToArray() };
    }
}
