/*
 * Looks up places by name and fetches current, hourly and daily weather for a place from the
 * public Open-Meteo JSON endpoints, turning the responses into WeatherLocation and WeatherSnapshot
 * records. Both public methods build a query URL and send it through FetchJsonAsync, which applies
 * a timeout and wraps status, timeout, network and JSON failures in WeatherServiceException. They
 * then hand the parsed document to static parse helpers. Forecasts are stored in a concurrent
 * dictionary keyed by location identity and unit system, and an entry younger than the cache
 * duration is returned without a request. Parsing is lenient, so most absent or non-numeric values
 * become zeros or nulls, while the current block with its time and temperature, and each search
 * result's coordinates, are required. Timestamps without their own offset are pinned to the offset
 * reported in the forecast response.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace Jaltatec.Core.Weather;

/// <summary>
/// Weather service backed by the free Open-Meteo geocoding and forecast endpoints.
/// Handles both search and forecast requests; forecasts are kept in a short-lived memory cache.
/// </summary>
public sealed class OpenMeteoWeatherService : IWeatherService
{
    private const string GeocodingBaseUrl = "https://geocoding-api.open-meteo.com/v1/search";
    private const string ForecastBaseUrl = "https://api.open-meteo.com/v1/forecast";
    /// <summary>
    /// Sent as the count query parameter; ParseLocations applies no cap of its own, so the list
    /// length is whatever the endpoint returns.
    /// </summary>
    private const int GeocodingResultLimit = 8;
    /// <summary>
    /// Caps the hourly list, which starts at the current observation time, so 24 entries cover
    /// roughly the next day.
    /// </summary>
    private const int HourlyForecastLimit = 24;
    /// <summary>
    /// Caps how many daily entries are parsed; the URL asks for seven days with its own literal, so
    /// changing this constant does not change the request.
    /// </summary>
    private const int DailyForecastLimit = 7;
    /// <summary>
    /// Expired entries are not removed; they are ignored by the age check and overwritten by the
    /// next successful fetch for the same key.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Covers the whole exchange, because the same linked token is passed to the request, the body
    /// read and the JSON parse.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _httpClient;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Shared by all concurrent callers; two simultaneous misses for one key both fetch, and
    /// whichever stores last wins.
    /// </summary>
    private readonly ConcurrentDictionary<CacheKey, CacheEntry> _cache = new();

    /// <summary>
    /// Creates an Open-Meteo backed weather service using the given HTTP client.
    /// </summary>
    /// <param name="httpClient">The shared <see cref="HttpClient"/> instance.</param>
    /// <param name="timeProvider">Time provider used for cache expiry checks.</param>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="httpClient"/> is <c>null</c>.
    /// </exception>
    public OpenMeteoWeatherService(HttpClient httpClient, TimeProvider? timeProvider = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Falls back to the system clock, so passing a TimeProvider is what lets tests move time
        // past the cache expiry.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<WeatherLocation>> SearchLocationsAsync(
        string query,
        string? language,
        CancellationToken ct)
    {
        // Blank or whitespace queries return an empty list without any HTTP request.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<WeatherLocation>();
        }

        var trimmedQuery = query.Trim();
        // A null or blank language falls back to "pt"; otherwise the trimmed value is sent.
        var effectiveLanguage = string.IsNullOrWhiteSpace(language) ? "pt" : language.Trim();

        // Both user values are percent-escaped, so spaces or accented letters in the name cannot
        // break the query string.
        string url = $"{GeocodingBaseUrl}" +
                     $"?name={Uri.EscapeDataString(trimmedQuery)}" +
                     $"&count={GeocodingResultLimit}" +
                     $"&language={Uri.EscapeDataString(effectiveLanguage)}" +
                     "&format=json";

        using JsonDocument document = await FetchJsonAsync(
            url,
            "Failed to search weather locations.",
            ct).ConfigureAwait(false);

        // The document is disposed when this method returns; the result is already built from
        // copied strings and doubles, so it outlives the document.
        return ParseLocations(document.RootElement);
    }

    /// <inheritdoc />
    public async Task<WeatherSnapshot> GetForecastAsync(
        WeatherLocation location,
        WeatherUnits units,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(location);

        // Used only for the freshness check; the stored timestamp is read again after the request,
        // so cache age counts from when the data arrived.
        DateTimeOffset now = _timeProvider.GetUtcNow();
        CacheKey cacheKey = CreateCacheKey(location, units);

        // The comparison is strict: with a ten-minute duration, data fetched at 12:00 is served at
        // 12:09:59 but refetched at exactly 12:10:00.
        if (_cache.TryGetValue(cacheKey, out CacheEntry? cachedEntry) &&
            now - cachedEntry.FetchedAt < CacheDuration)
        {
            return cachedEntry.Snapshot;
        }

        // Invariant culture keeps a dot separator in every UI culture, and the format writes at
        // most six decimals with no trailing zeros, so -23.5 becomes "-23.5".
        string latitude = location.Latitude.ToString("0.######", CultureInfo.InvariantCulture);
        string longitude = location.Longitude.ToString("0.######", CultureInfo.InvariantCulture);

        // timezone=auto makes the response carry the timezone and utc_offset_seconds fields that
        // ParseForecast uses to anchor local timestamps.
        string url = $"{ForecastBaseUrl}" +
                     $"?latitude={latitude}&longitude={longitude}" +
                     $"&current=temperature_2m,relative_humidity_2m,apparent_temperature,is_day,precipitation,weather_code,wind_speed_10m,wind_direction_10m" +
                     $"&hourly=temperature_2m,precipitation_probability,precipitation,weather_code,is_day" +
                     $"&daily=weather_code,temperature_2m_max,temperature_2m_min,sunrise,sunset,uv_index_max,precipitation_probability_max,precipitation_sum" +
                     $"&timezone=auto&forecast_days=7";

        // Only Imperial adds unit parameters; every other value leaves the endpoint's default
        // units in place.
        if (units == WeatherUnits.Imperial)
        {
            url += "&temperature_unit=fahrenheit&wind_speed_unit=mph&precipitation_unit=inch";
        }

        using JsonDocument document = await FetchJsonAsync(
            url,
            "Failed to fetch weather forecast.",
            ct).ConfigureAwait(false);

        // Taken after the response is parsed into a document, so it is later than now by the
        // request's duration; the same value goes into both the snapshot and the cache entry.
        DateTimeOffset fetchedAt = _timeProvider.GetUtcNow();
        WeatherSnapshot snapshot = ParseForecast(document.RootElement, location, units, fetchedAt);
        // Replaces any stale entry for the key; a failed fetch throws before this point and leaves
        // the old entry untouched.
        _cache[cacheKey] = new CacheEntry(snapshot, fetchedAt);
        return snapshot;
    }

    /// <summary>
    /// Performs a GET request with a per-request timeout linked to the caller's
    /// own <paramref name="ct"/>.
    /// Handles common error scenarios and maps them to graceful <see cref="WeatherServiceException"/>s.
    /// </summary>
    private async Task<JsonDocument> FetchJsonAsync(
        string url,
        string errorContext,
        CancellationToken ct)
    {
        // The linked source cancels when either the caller's token fires or the timeout elapses;
        // disposing it also stops its timer.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(RequestTimeout);

        try
        {
            using HttpResponseMessage response = await _httpClient
                .GetAsync(url, timeoutCts.Token)
                .ConfigureAwait(false);

            // Non-success statuses become a WeatherServiceException whose message carries the
            // numeric code and reason phrase, for example "HTTP 429 (Too Many Requests)".
            if (!response.IsSuccessStatusCode)
            {
                throw new WeatherServiceException(
                    $"{errorContext} HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).");
            }

            await using Stream stream = await response.Content
                .ReadAsStreamAsync(timeoutCts.Token)
                .ConfigureAwait(false);

            // The returned JsonDocument belongs to the caller, which must dispose it; both public
            // methods do so with using.
            return await JsonDocument.ParseAsync(stream, cancellationToken: timeoutCts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Our internal timeout fired — surface a friendly message
            throw new WeatherServiceException($"{errorContext} Request timed out.", ex);
        }
        catch (HttpRequestException ex)
        {
            // Connection-level failures from HttpClient are wrapped. Cancellation by the caller's
            // own token is not caught by the filter above and propagates unchanged.
            throw new WeatherServiceException($"{errorContext} Network error.", ex);
        }
        catch (JsonException ex)
        {
            // Malformed or truncated bodies are reported as invalid JSON, with the parser error
            // kept as the inner exception.
            throw new WeatherServiceException($"{errorContext} Invalid JSON response.", ex);
        }
    }

    private static IReadOnlyList<WeatherLocation> ParseLocations(JsonElement root)
    {
        // A response without a results array, or with a non-array value there, yields an empty
        // list rather than an error.
        if (!root.TryGetProperty("results", out JsonElement resultsElement)
            || resultsElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<WeatherLocation>();
        }

        var locations = new List<WeatherLocation>();
        foreach (JsonElement element in resultsElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                // Non-object entries are skipped so one odd item does not drop the others.
                continue;
            }

            string? name = GetOptionalString(element, "name");
            if (string.IsNullOrWhiteSpace(name))
            {
                // Entries without a usable name are skipped, because a nameless place cannot be
                // shown in a list.
                continue;
            }

            // Unlike name, coordinates are required; one result missing them throws and fails the
            // whole search.
            double latitude = GetRequiredDouble(element, "latitude");
            double longitude = GetRequiredDouble(element, "longitude");

            // Any non-null id is kept as its text form, so the number 3448439 becomes "3448439"; a
            // missing or null id falls back to the rounded coordinates, such as
            // "-23.5475,-46.6361".
            string id = element.TryGetProperty("id", out JsonElement idElement)
                        && idElement.ValueKind != JsonValueKind.Null
                ? idElement.ToString()
                : FormatCoordinateId(latitude, longitude);

            // Search results are never flagged as the device's current location.
            locations.Add(new WeatherLocation(
                Id: id,
                Name: name,
                Region: GetOptionalString(element, "admin1"),
                Country: GetOptionalString(element, "country"),
                Latitude: latitude,
                Longitude: longitude,
                TimeZone: GetOptionalString(element, "timezone"),
                IsCurrentLocation: false));
        }

        return locations;
    }

    private static WeatherSnapshot ParseForecast(
        JsonElement root,
        WeatherLocation location,
        WeatherUnits units,
        DateTimeOffset fetchedAt)
    {
        // Example: -10800 seconds gives an offset of -03:00; a missing value gives zero, so
        // offsetless timestamps are then read as UTC.
        TimeSpan utcOffset = TimeSpan.FromSeconds(GetOptionalInt(root, "utc_offset_seconds") ?? 0);
        string? timezone = GetOptionalString(root, "timezone");
        // A time zone already on the location wins; the response's value only fills a blank one,
        // and the copy made by with is what gets cached and returned.
        WeatherLocation effectiveLocation = string.IsNullOrWhiteSpace(location.TimeZone) && !string.IsNullOrWhiteSpace(timezone)
            ? location with { TimeZone = timezone }
            : location;

        if (!root.TryGetProperty("current", out JsonElement currentElement)
            || currentElement.ValueKind != JsonValueKind.Object)
        {
            // Current conditions are the one block a forecast cannot be built without, so its
            // absence fails the whole call.
            throw new WeatherServiceException("Forecast response is missing 'current' data.");
        }

        var current = ParseCurrent(currentElement, utcOffset);
        // The current observation time is passed so the hourly list can start from now instead of
        // from midnight.
        var hourly = ParseHourly(root, current.Time, utcOffset);
        var daily = ParseDaily(root, utcOffset);

        return new WeatherSnapshot(
            Location: effectiveLocation,
            Units: units,
            FetchedAt: fetchedAt,
            Current: current,
            Hourly: hourly,
            Daily: daily);
    }

    private static CurrentWeather ParseCurrent(JsonElement current, TimeSpan utcOffset)
    {
        // Time and temperature are required; each other field falls back to a default so a partial
        // response still renders.
        DateTimeOffset time = ParseLocalTimestamp(GetRequiredString(current, "time"), utcOffset);
        double temperature = GetRequiredDouble(current, "temperature_2m");
        // Missing apparent temperature falls back to the actual temperature rather than zero.
        double apparentTemperature = GetOptionalDouble(current, "apparent_temperature") ?? temperature;
        int humidity = GetOptionalInt(current, "relative_humidity_2m") ?? 0;
        double windSpeed = GetOptionalDouble(current, "wind_speed_10m") ?? 0;
        int windDirection = GetOptionalInt(current, "wind_direction_10m") ?? 0;
        double precipitation = GetOptionalDouble(current, "precipitation") ?? 0;
        int weatherCode = GetOptionalInt(current, "weather_code") ?? 0;
        // Missing is_day is treated as daytime; any non-zero value also counts as day.
        bool isDay = (GetOptionalInt(current, "is_day") ?? 1) != 0;

        return new CurrentWeather(
            Time: time,
            Temperature: temperature,
            ApparentTemperature: apparentTemperature,
            Humidity: humidity,
            WindSpeed: windSpeed,
            WindDirection: windDirection,
            Precipitation: precipitation,
            WeatherCode: weatherCode,
            IsDay: isDay);
    }

    private static IReadOnlyList<HourlyForecast> ParseHourly(JsonElement root, DateTimeOffset currentTime, TimeSpan utcOffset)
    {
        if (!root.TryGetProperty("hourly", out JsonElement hourlyElement)
            || hourlyElement.ValueKind != JsonValueKind.Object)
        {
            return Array.Empty<HourlyForecast>();
        }

        if (!hourlyElement.TryGetProperty("time", out JsonElement timeArray)
            || timeArray.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<HourlyForecast>();
        }

        // Each series is checked once up front; arrays shorter than the time array give defaults
        // per index through the GetArray helpers.
        bool hasTemperature = hourlyElement.TryGetProperty("temperature_2m", out JsonElement temperatureElement)
                              && temperatureElement.ValueKind == JsonValueKind.Array;
        bool hasProbability = hourlyElement.TryGetProperty("precipitation_probability", out JsonElement probabilityElement)
                              && probabilityElement.ValueKind == JsonValueKind.Array;
        bool hasCode = hourlyElement.TryGetProperty("weather_code", out JsonElement codeElement)
                       && codeElement.ValueKind == JsonValueKind.Array;
        bool hasIsDay = hourlyElement.TryGetProperty("is_day", out JsonElement isDayElement)
                        && isDayElement.ValueKind == JsonValueKind.Array;
        bool hasPrecipitation = hourlyElement.TryGetProperty("precipitation", out JsonElement precipitationElement)
                                && precipitationElement.ValueKind == JsonValueKind.Array;

        int count = timeArray.GetArrayLength();
        var allHours = new List<HourlyForecast>(count);
        for (int i = 0; i < count; i++)
        {
            // A null time entry is skipped, so its values at that index are dropped along with it.
            string? timeValue = timeArray[i].GetString();
            if (string.IsNullOrWhiteSpace(timeValue))
            {
                continue;
            }

            DateTimeOffset time = ParseLocalTimestamp(timeValue, utcOffset);
            double temperature = hasTemperature ? GetArrayDouble(temperatureElement, i) ?? 0 : 0;
            int probability = hasProbability ? GetArrayInt(probabilityElement, i) ?? 0 : 0;
            int weatherCode = hasCode ? GetArrayInt(codeElement, i) ?? 0 : 0;
            // Daytime is the default when the series is absent or the value at this index is
            // missing.
            bool isDay = !hasIsDay || (GetArrayInt(isDayElement, i) ?? 1) != 0;
            double precipitation = hasPrecipitation ? GetArrayDouble(precipitationElement, i) ?? 0 : 0;

            allHours.Add(new HourlyForecast(
                Time: time,
                Temperature: temperature,
                PrecipitationProbability: probability,
                WeatherCode: weatherCode,
                IsDay: isDay,
                Precipitation: precipitation));
        }

        // Example: with current time 14:15 and hourly entries on the hour, 14:00 is excluded and
        // the list runs from 15:00 for up to 24 entries.
        var filtered = allHours
            .Where(item => item.Time >= currentTime)
            .Take(HourlyForecastLimit)
            .ToList();

        if (filtered.Count > 0)
        {
            return filtered;
        }

        // If every hour lies before the current time, the first 24 hours are returned, so the list
        // is not empty while any hour parsed.
        return allHours.Take(HourlyForecastLimit).ToList();
    }

    private static IReadOnlyList<DailyForecast> ParseDaily(JsonElement root, TimeSpan utcOffset)
    {
        if (!root.TryGetProperty("daily", out JsonElement dailyElement)
            || dailyElement.ValueKind != JsonValueKind.Object)
        {
            return Array.Empty<DailyForecast>();
        }

        if (!dailyElement.TryGetProperty("time", out JsonElement timeArray)
            || timeArray.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<DailyForecast>();
        }

        bool hasMin = dailyElement.TryGetProperty("temperature_2m_min", out JsonElement minElement)
                      && minElement.ValueKind == JsonValueKind.Array;
        bool hasMax = dailyElement.TryGetProperty("temperature_2m_max", out JsonElement maxElement)
                      && maxElement.ValueKind == JsonValueKind.Array;
        bool hasProbability = dailyElement.TryGetProperty("precipitation_probability_max", out JsonElement probabilityElement)
                              && probabilityElement.ValueKind == JsonValueKind.Array;
        bool hasCode = dailyElement.TryGetProperty("weather_code", out JsonElement codeElement)
                       && codeElement.ValueKind == JsonValueKind.Array;
        bool hasSunrise = dailyElement.TryGetProperty("sunrise", out JsonElement sunriseElement)
                          && sunriseElement.ValueKind == JsonValueKind.Array;
        bool hasSunset = dailyElement.TryGetProperty("sunset", out JsonElement sunsetElement)
                         && sunsetElement.ValueKind == JsonValueKind.Array;
        bool hasUvIndex = dailyElement.TryGetProperty("uv_index_max", out JsonElement uvIndexElement)
                          && uvIndexElement.ValueKind == JsonValueKind.Array;
        bool hasPrecipSum = dailyElement.TryGetProperty("precipitation_sum", out JsonElement precipSumElement)
                            && precipSumElement.ValueKind == JsonValueKind.Array;

        // Only the first seven time entries are examined; a skipped date reduces the count and is
        // not replaced by a later day.
        int count = Math.Min(timeArray.GetArrayLength(), DailyForecastLimit);
        var days = new List<DailyForecast>(count);
        for (int i = 0; i < count; i++)
        {
            string? dateValue = timeArray[i].GetString();
            if (string.IsNullOrWhiteSpace(dateValue))
            {
                continue;
            }

            // Dates must be exactly year-month-day; any other shape skips the day instead of
            // failing the forecast.
            if (!DateOnly.TryParseExact(dateValue, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date))
            {
                continue;
            }

            double min = hasMin ? GetArrayDouble(minElement, i) ?? 0 : 0;
            double max = hasMax ? GetArrayDouble(maxElement, i) ?? 0 : 0;
            int probability = hasProbability ? GetArrayInt(probabilityElement, i) ?? 0 : 0;
            int weatherCode = hasCode ? GetArrayInt(codeElement, i) ?? 0 : 0;

            // Stays null when the series is absent, too short, non-string or blank; otherwise it
            // is read with the same offset rules as the other timestamps.
            DateTimeOffset? sunrise = null;
            if (hasSunrise && i < sunriseElement.GetArrayLength())
            {
                if (sunriseElement[i].ValueKind == JsonValueKind.String)
                {
                    string? sunriseStr = sunriseElement[i].GetString();
                    if (!string.IsNullOrWhiteSpace(sunriseStr))
                    {
                        sunrise = ParseLocalTimestamp(sunriseStr, utcOffset);
                    }
                }
            }

            DateTimeOffset? sunset = null;
            if (hasSunset && i < sunsetElement.GetArrayLength())
            {
                if (sunsetElement[i].ValueKind == JsonValueKind.String)
                {
                    string? sunsetStr = sunsetElement[i].GetString();
                    if (!string.IsNullOrWhiteSpace(sunsetStr))
                    {
                        sunset = ParseLocalTimestamp(sunsetStr, utcOffset);
                    }
                }
            }

            // These two stay null rather than zero, so an absent value is distinct from a real
            // zero.
            double? uvIndex = hasUvIndex ? GetArrayDouble(uvIndexElement, i) : null;
            double? precipSum = hasPrecipSum ? GetArrayDouble(precipSumElement, i) : null;

            days.Add(new DailyForecast(
                Date: date,
                Min: min,
                Max: max,
                PrecipitationProbability: probability,
                WeatherCode: weatherCode,
                Sunrise: sunrise,
                Sunset: sunset,
                UvIndexMax: uvIndex,
                PrecipitationSum: precipSum));
        }

        return days;
    }

    /// <summary>
    /// Example: "06:12" local time in a value with no zone, with a -03:00 offset, becomes
    /// 06:12-03:00; a value ending in Z keeps UTC.
    /// </summary>
    private static DateTimeOffset ParseLocalTimestamp(string value, TimeSpan utcOffset)
    {
        // Timestamps with a UTC designator or an explicit offset are taken as they are;
        // all others are treated as local to the forecast location.
        if (DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out DateTimeOffset parsed))
        {
            // AssumeUniversal would read offsetless text as UTC, so this first parse is accepted
            // only when the text itself names a zone.
            if (value.EndsWith('Z') || value.EndsWith('z') || HasExplicitOffset(value))
            {
                return parsed;
            }
        }

        // Marking the kind Unspecified lets the DateTimeOffset constructor accept any offset
        // instead of checking it against the machine's local or UTC offset.
        if (DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime localDateTime))
        {
            return new DateTimeOffset(
                DateTime.SpecifyKind(localDateTime, DateTimeKind.Unspecified),
                utcOffset);
        }

        // Text neither parse accepts fails the whole forecast, because timestamps drive filtering
        // and display.
        throw new WeatherServiceException(
            $"Invalid timestamp format in Open-Meteo response: '{value}'.");
    }

    private static bool HasExplicitOffset(string value)
    {
        // Check if the value contains a +/- offset separator (e.g. "+02:00" or "-05:30")
        int tIndex = value.IndexOf('T');
        // A value without a time part has no offset to find, so it returns false.
        if (tIndex < 0)
        {
            return false;
        }

        // Only the text after T is searched, so the hyphens in the date part never count as an
        // offset sign.
        ReadOnlySpan<char> timePart = value.AsSpan(tIndex + 1);
        return timePart.Contains('+') || timePart.Contains('-');
    }

    private static CacheKey CreateCacheKey(WeatherLocation location, WeatherUnits units)
    {
        // The trimmed id wins, so two locations with the same id share one entry even if their
        // coordinates differ; without an id, coordinates rounded to four decimals form the key.
        string locationKey = !string.IsNullOrWhiteSpace(location.Id)
            ? location.Id.Trim()
            : FormatCoordinateId(location.Latitude, location.Longitude);

        return new CacheKey(locationKey, units);
    }

    private static string FormatCoordinateId(double latitude, double longitude)
    {
        // F4 with invariant culture gives a fixed dot-separated form, so -23.54752 becomes
        // "-23.5475" and nearby points round to the same key.
        return latitude.ToString("F4", CultureInfo.InvariantCulture)
               + ","
               + longitude.ToString("F4", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Missing, non-string or blank values all throw, naming the field in the message.
    /// </summary>
    private static string GetRequiredString(JsonElement obj, string propertyName)
    {
        if (obj.TryGetProperty(propertyName, out JsonElement property) &&
            property.ValueKind == JsonValueKind.String)
        {
            string? value = property.GetString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        throw new WeatherServiceException(
            $"Missing required string field '{propertyName}'.");
    }

    /// <summary>
    /// Returns null for non-string values, including numbers, so an id-like number under a string
    /// field is ignored.
    /// </summary>
    private static string? GetOptionalString(JsonElement obj, string propertyName)
    {
        if (obj.TryGetProperty(propertyName, out JsonElement property) &&
            property.ValueKind == JsonValueKind.String)
        {
            return property.GetString();
        }

        return null;
    }

    /// <summary>
    /// Only JSON numbers are accepted; a numeric value written as a string throws just like a
    /// missing one.
    /// </summary>
    private static double GetRequiredDouble(JsonElement obj, string propertyName)
    {
        if (obj.TryGetProperty(propertyName, out JsonElement property) &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetDouble(out double value))
        {
            return value;
        }

        throw new WeatherServiceException(
            $"Missing required numeric field '{propertyName}'.");
    }

    /// <summary>
    /// Same rules as the required form, but returns null instead of throwing.
    /// </summary>
    private static double? GetOptionalDouble(JsonElement obj, string propertyName)
    {
        if (obj.TryGetProperty(propertyName, out JsonElement property) &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetDouble(out double value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Integral numbers are read directly; fractional ones are rounded with Math.Round's default
    /// to-even rule, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    private static int? GetOptionalInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out JsonElement property) ||
            property.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        if (property.TryGetInt32(out int intValue))
        {
            return intValue;
        }

        if (property.TryGetDouble(out double doubleValue))
        {
            return (int)Math.Round(doubleValue);
        }

        return null;
    }

    private static double? GetArrayDouble(JsonElement array, int index)
    {
        // An index past the end yields null, which is how shorter series fall back to defaults in
        // the parse loops.
        if (index >= array.GetArrayLength())
        {
            return null;
        }

        JsonElement element = array[index];
        // Nulls and non-numeric entries inside a series are treated like missing values.
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out double value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Follows the same rounding as GetOptionalInt, but reads from a series position instead of a
    /// named property.
    /// </summary>
    private static int? GetArrayInt(JsonElement array, int index)
    {
        if (index >= array.GetArrayLength())
        {
            return null;
        }

        JsonElement element = array[index];
        if (element.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        if (element.TryGetInt32(out int intValue))
        {
            return intValue;
        }

        if (element.TryGetDouble(out double doubleValue))
        {
            return (int)Math.Round(doubleValue);
        }

        return null;
    }

    /// <summary>
    /// Record struct value equality makes keys with the same location text and units match in the
    /// dictionary.
    /// </summary>
    private readonly record struct CacheKey(string LocationKey, WeatherUnits Units);

    /// <summary>
    /// Pairs a snapshot with the time it arrived; the freshness check reads this stored time.
    /// </summary>
    private sealed record CacheEntry(WeatherSnapshot Snapshot, DateTimeOffset FetchedAt);
}
