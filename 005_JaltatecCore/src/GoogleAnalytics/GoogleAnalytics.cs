/*
 * Turns a Google service-account JSON key into credentials, and defines immutable records that
 * carry Google Analytics realtime and report figures. TryParse checks the JSON shape, the required
 * fields, and that the private key loads as an RSA PEM. It reports the first problem it finds
 * through the error string instead of throwing. The snapshot records only hold values.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltatec.Core.GoogleAnalytics;

public sealed record ServiceAccountCredentials(
    string ClientEmail,
    string PrivateKey,
    string TokenUri,
    string? ProjectId)
{
    public const string DefaultTokenUri = "https://oauth2.googleapis.com/token";

    public static bool TryParse(
        string json,
        out ServiceAccountCredentials? credentials,
        out string? error)
    {
        credentials = null;
        error = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "Service account JSON is empty.";
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = "Invalid JSON format.";
                return false;
            }

            // A missing "type" property is accepted. Only a present value other than
            // "service_account" rejects the key.
            if (root.TryGetProperty("type", out var typeElement)
                && !string.Equals(typeElement.GetString(), "service_account", StringComparison.Ordinal))
            {
                error = "JSON file is not a Google service_account key.";
                return false;
            }

            // If a field holds a non-string JSON value, GetString throws, and the catch below
            // turns that into a false result.
            var clientEmail = root.TryGetProperty("client_email", out var emailElement)
                ? emailElement.GetString()?.Trim()
                : null;
            var privateKey = root.TryGetProperty("private_key", out var keyElement)
                ? keyElement.GetString()
                : null;
            var tokenUri = root.TryGetProperty("token_uri", out var uriElement)
                ? uriElement.GetString()?.Trim()
                : null;
            var projectId = root.TryGetProperty("project_id", out var projectElement)
                ? projectElement.GetString()?.Trim()
                : null;

            // The '@' test is only a rough check that the value looks like an address.
            if (string.IsNullOrWhiteSpace(clientEmail) || !clientEmail.Contains('@'))
            {
                error = "Missing client_email in service account JSON.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(privateKey) || !privateKey.Contains("PRIVATE KEY", StringComparison.Ordinal))
            {
                error = "Missing private_key in service account JSON.";
                return false;
            }

            // Importing into a throwaway RSA instance proves the PEM is loadable now; a malformed
            // key throws here and is reported as invalid. The credentials keep the PEM text, not
            // the RSA object, which is disposed at the end of this block.
            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKey.AsSpan());

            // A blank or absent token_uri falls back to DefaultTokenUri.
            credentials = new ServiceAccountCredentials(
                clientEmail,
                privateKey,
                string.IsNullOrWhiteSpace(tokenUri) ? DefaultTokenUri : tokenUri,
                projectId);
            return true;
        }
        catch (Exception ex)
        {
            // Every exception becomes false plus its message, so callers of TryParse only need to
            // check the return value.
            error = "Invalid service account JSON: " + ex.Message;
            return false;
        }
    }
}

public sealed record GaRealtimeSnapshot(
    string PropertyId,
    int ActiveUsers,
    int ActiveUsers5m,
    int DesktopUsers,
    int MobileUsers,
    int TabletUsers,
    DateTimeOffset SampledAt);

public sealed record GaTopPage(string Path, long Views);

public sealed record GaDailyPoint(string Label, long Users);

/// <summary>
/// The delta fields are nullable, so a snapshot can carry totals without a comparison figure.
/// </summary>
public sealed record GaReportSnapshot(
    string PropertyId,
    GoogleAnalyticsPeriod Period,
    long Users,
    double? UsersDeltaPercent,
    long Sessions,
    double? SessionsDeltaPercent,
    long PageViews,
    double? PageViewsDeltaPercent,
    long TodayUsers,
    IReadOnlyList<GaDailyPoint> Trend,
    IReadOnlyList<GaTopPage> TopPages,
    DateTimeOffset SampledAt);
