using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Jaltatec.Core.Updates;

/// <summary>The updates manifest: the single JSON file the release workflow writes.</summary>
public sealed record UpdateManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("notes")] string? Notes = null);

public sealed record AvailableUpdate(Version Version, Uri DownloadUrl, string? Notes);

/// <summary>
/// Reads the static updates site and decides whether a newer build exists. Pure logic over
/// an HTTP client — no timers, no UI, no shelling out to a package manager.
///
/// Every shape is deliberate: a manifest fetch failure throws (so callers can retry),
/// a bad manifest version or a non-HTTPS download URL yields no update.
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>Manifest on the updates CDN.</summary>
    public const string DefaultManifestUrl = "https://download.jaltatec.example/latest.json";

    /// <summary>Changelog page base; <see cref="GetChangelogUrl"/> appends a <c>#v{version}</c> anchor.</summary>
    public const string ChangelogBaseUrl = "https://jaltatec.example/changelog/";

    private readonly HttpClient _http;
    private readonly string _manifestUrl;

    public UpdateChecker(HttpClient http, string? manifestUrl = null)
    {
        _http = http;
        var fromEnv = Environment.GetEnvironmentVariable("JALTATEC_UPDATE_URL");
        // An explicit manifestUrl wins over JALTATEC_UPDATE_URL. A blank or whitespace variable
        // falls back to DefaultManifestUrl, and a non-blank one is trimmed.
        _manifestUrl = manifestUrl ?? (string.IsNullOrWhiteSpace(fromEnv) ? DefaultManifestUrl : fromEnv.Trim());
    }

    /// <summary>
    /// Public changelog page for a version, with the in-page anchor for it. Pure helper
    /// (no network, no platform access) so it is directly unit-testable.
    /// </summary>
    public static string GetChangelogUrl(string version)
    {
        // " v1.4.0-beta+abc" becomes "1.4.0", giving ChangelogBaseUrl + "#v1.4.0". Input like "v"
        // or "-x" leaves nothing, so the bare page is returned.
        var normalized = version.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        return string.IsNullOrEmpty(normalized) ? ChangelogBaseUrl : ChangelogBaseUrl + "#v" + normalized;
    }

    /// <summary>
    /// True when <paramref name="currentVersion"/> is strictly newer than
    /// <paramref name="previousVersion"/>. Pure logic, trivially unit-testable.
    /// </summary>
    public static bool IsUpgrade(string previousVersion, string currentVersion) =>
        TryParseVersion(previousVersion, out var previous)
        && TryParseVersion(currentVersion, out var current)
        && Normalize(current) > Normalize(previous);

    /// <summary>
    /// Fetches the manifest and returns the update, or null when this build is current or
    /// the manifest is unusable. A network/transport failure throws, so callers can retry.
    /// </summary>
    public async Task<AvailableUpdate?> CheckAsync(Version current, CancellationToken cancellationToken = default)
    {
        // GetFromJsonAsync throws on a non-success status or malformed JSON. A JSON null body
        // yields a null manifest, which Evaluate turns into no update.
        var manifest = await _http.GetFromJsonAsync<UpdateManifest>(_manifestUrl, cancellationToken);
        return Evaluate(manifest, current);
    }

    /// <summary>Pure version/URL logic — no transport, no timers.</summary>
    public static AvailableUpdate? Evaluate(UpdateManifest? manifest, Version current)
    {
        if (manifest is null || !TryParseVersion(manifest.Version, out var remote))
        {
            return null;
        }

        // Only absolute https URLs are accepted; http or relative URLs mean no update.
        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var downloadUrl)
            || downloadUrl.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // Strictly newer only: an equal version returns null, and 1.2 compares equal to 1.2.0.0.
        return Normalize(remote) > Normalize(current) ? new AvailableUpdate(remote, downloadUrl, manifest.Notes) : null;
    }

    /// <summary>
    /// Parses a "1.2.3" string. Pre-release (-x.y) and metadata (+x.y) suffixes are
    /// stripped. Returns false for anything unparseable.
    /// </summary>
    public static bool TryParseVersion(string? text, out Version version)
    {
        // On failure the out value is 0.0, never null.
        version = new Version(0, 0);
        // "V2.0.1-rc.1" becomes "2.0.1". Version.TryParse needs two to four numeric parts, so "2"
        // alone fails.
        var core = text?.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        if (string.IsNullOrEmpty(core) || !Version.TryParse(core, out var parsed))
        {
            return false;
        }

        version = parsed;
        return true;
    }

    // Treat 1.2.3 and 1.2.3.0 as the same for comparison.
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
