using System.Globalization;
using System.Text.Json;

namespace Jaltatec.Core.Widgets.Data;

/// <summary>Where the network's public address appears to be, as an IP-geolocation service sees it.</summary>
public sealed record IpGeolocationResult(
    string Ip,
    double? Latitude,
    double? Longitude,
    string? City,
    string? Region,
    string? Country,
    string? CountryCode);

/// <summary>
/// Looks up the public IP address and its approximate place in one request to an IP-geolocation
/// service (ipapi.co's JSON format by default), shared by the public-IP and location providers.
/// A result is reused for <see cref="CacheDuration"/> or until <see cref="Invalidate"/> (a network
/// change).
/// </summary>
public sealed class IpGeolocationClient
{
    public static readonly Uri DefaultEndpoint = new("https://ipapi.co/json/");
    public static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private (IpGeolocationResult Result, DateTimeOffset At)? _cached;

    /// <param name="endpoint">The service address; tests point it at a local server.</param>
    public IpGeolocationClient(HttpClient? httpClient = null, Uri? endpoint = null)
    {
        _http = httpClient ?? new HttpClient { Timeout = RequestTimeout };
        _endpoint = endpoint ?? DefaultEndpoint;
    }

    public void Invalidate()
    {
        _cached = null;
    }

    /// <summary>
    /// Throws <see cref="HttpRequestException"/> when the service cannot be reached and
    /// <see cref="InvalidDataException"/> when it answers without an address.
    /// </summary>
    public async Task<IpGeolocationResult> LookupAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_cached is { } cached && DateTimeOffset.UtcNow - cached.At < CacheDuration)
            {
                return cached.Result;
            }
            using var response = await _http.GetAsync(_endpoint, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.True
                || Text(root, "ip") is not { Length: > 0 } ip)
            {
                throw new InvalidDataException("The IP geolocation service answered without an address.");
            }
            var result = new IpGeolocationResult(
                ip,
                Number(root, "latitude"),
                Number(root, "longitude"),
                Text(root, "city"),
                Text(root, "region"),
                Text(root, "country_name") ?? Text(root, "country"),
                Text(root, "country_code"));
            _cached = (result, DateTimeOffset.UtcNow);
            return result;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The IP geolocation service answered with invalid JSON.", exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;

    private static double? Number(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) switch
        {
            true when value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) => number,
            true when value.ValueKind == JsonValueKind.String
                && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null,
        };
}
