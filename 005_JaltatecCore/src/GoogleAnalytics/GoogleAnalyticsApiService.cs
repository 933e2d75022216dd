/*
 * Fetches GA4 realtime and period reports and turns their rows into snapshot records. Each public
 * call first normalizes the property id. It then gets an OAuth access token by signing an RS256
 * JWT from the service account credentials and exchanging it at the credentials' token URI. Next
 * it posts a JSON request to the Data API with that token as a Bearer header and folds the
 * returned rows into GaRealtimeSnapshot or GaReportSnapshot. Tokens are cached per client email in
 * a concurrent dictionary shared by every call. Invalid input, token and HTTP errors, timeouts,
 * network errors and report parse errors come back as GaResult failure codes, while cancellation
 * requested through the caller's token is rethrown.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jaltatec.Core.GoogleAnalytics;

/// <summary>Calls Google Analytics Data API v1 with a service account JWT bearer token.</summary>
public sealed class GoogleAnalyticsApiService : IGoogleAnalyticsService
{
    /// <summary>
    /// Scope claim placed in the signed JWT, so the token issued for it grants only read-only
    /// Analytics access.
    /// </summary>
    private const string AnalyticsReadonlyScope = "https://www.googleapis.com/auth/analytics.readonly";
    /// <summary>
    /// The normalized id and a ":method" suffix are appended to this prefix, so the id must be bare
    /// digits; NormalizePropertyId strips any "properties/" prefix first.
    /// </summary>
    private const string DataApiBase = "https://analyticsdata.googleapis.com/v1beta/properties/";

    /// <summary>
    /// One injected client serves both the token exchange and the Data API calls; this class never
    /// disposes it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Keyed by service account client email with ordinal comparison and shared by all calls; two
    /// concurrent misses can each fetch a token, and whichever writes last stays cached.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedToken> _tokenCache = new(StringComparer.Ordinal);

    public GoogleAnalyticsApiService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Runs the realtime report as a probe, so success means credentials parsed, the token exchange
    /// worked, the API accepted the property and the response parsed; a failure passes its code and
    /// message through, with "error" and "Connection failed." used when either is null.
    /// </summary>
    public async Task<GaResult<bool>> TestConnectionAsync(
        string serviceAccountJson,
        string propertyId,
        CancellationToken ct = default)
    {
        var result = await FetchRealtimeAsync(serviceAccountJson, propertyId, ct).ConfigureAwait(false);
        return result.IsSuccess
            ? GaResult<bool>.Ok(true)
            : GaResult<bool>.Fail(result.ErrorCode ?? "error", result.ErrorMessage ?? "Connection failed.");
    }

    /// <summary>
    /// Sums active users over the last 30 and the last 5 minutes, and splits the 30 minute figure
    /// by device category, from a single runRealtimeReport call.
    /// </summary>
    public async Task<GaResult<GaRealtimeSnapshot>> FetchRealtimeAsync(
        string serviceAccountJson,
        string propertyId,
        CancellationToken ct = default)
    {
        // Null, whitespace or digit-free input such as "properties/" normalizes to empty and fails
        // here, before any token request.
        var normalizedId = GoogleAnalyticsPropertyConfig.NormalizePropertyId(propertyId);
        if (string.IsNullOrEmpty(normalizedId))
            return GaResult<GaRealtimeSnapshot>.Fail("property.invalid", "Property ID is required.");

        var tokenResult = await GetAccessTokenAsync(serviceAccountJson, ct).ConfigureAwait(false);
        if (!tokenResult.IsSuccess)
            return GaResult<GaRealtimeSnapshot>.Fail(tokenResult.ErrorCode, tokenResult.ErrorMessage);

        // Two named minute ranges are requested; the row loop below expects each row's second
        // dimension to carry the range name "30m" or "5m".
        const string body = """
        {
          "dimensions": [{ "name": "deviceCategory" }],
          "metrics": [{ "name": "activeUsers" }],
          "minuteRanges": [
            { "name": "30m", "startMinutesAgo": 29, "endMinutesAgo": 0 },
            { "name": "5m", "startMinutesAgo": 4, "endMinutesAgo": 0 }
          ]
        }
        """;

        var url = DataApiBase + normalizedId + ":runRealtimeReport";
        var response = await PostJsonAsync(url, tokenResult.Value, body, ct).ConfigureAwait(false);
        if (!response.IsSuccess)
            return GaResult<GaRealtimeSnapshot>.Fail(response.ErrorCode, response.ErrorMessage);

        try
        {
            using var doc = JsonDocument.Parse(response.Value);
            int users30m = 0, users5m = 0, desktop = 0, mobile = 0, tablet = 0;

            if (doc.RootElement.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in rows.EnumerateArray())
                {
                    // A missing dimension yields an empty string, so a row without a range name is
                    // counted as a 30 minute row.
                    var device = GetDimensionValue(row, 0);
                    var range = GetDimensionValue(row, 1);
                    // The metric is parsed as long and cast to int.
                    var users = (int)GetMetricLong(row, 0);

                    // 5 minute rows only feed users5m. For example, rows (desktop,30m,10),
                    // (mobile,30m,4) and (desktop,5m,3) give users30m 14, desktop 10, mobile 4 and
                    // users5m 3.
                    if (string.Equals(range, "5m", StringComparison.OrdinalIgnoreCase))
                    {
                        users5m += users;
                        continue;
                    }

                    users30m += users;
                    // A category other than these three still counts toward users30m but toward no
                    // bucket, so desktop + mobile + tablet can be less than users30m.
                    if (string.Equals(device, "desktop", StringComparison.OrdinalIgnoreCase))
                        desktop += users;
                    else if (string.Equals(device, "mobile", StringComparison.OrdinalIgnoreCase))
                        mobile += users;
                    else if (string.Equals(device, "tablet", StringComparison.OrdinalIgnoreCase))
                        tablet += users;
                }
            }

            // The snapshot time is when parsing finished, in UTC, not a time reported by the API.
            var snapshot = new GaRealtimeSnapshot(
                normalizedId,
                users30m,
                users5m,
                desktop,
                mobile,
                tablet,
                DateTimeOffset.UtcNow);

            return GaResult<GaRealtimeSnapshot>.Ok(snapshot);
        }
        catch (Exception ex)
        {
            // Malformed JSON or a value of an unexpected kind throws while parsing and ends up
            // here as parse.error, with the exception message appended.
            return GaResult<GaRealtimeSnapshot>.Fail("parse.error", "Failed to parse GA4 realtime response: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends a single batchRunReports call. It holds period totals against the previous period, a
    /// trend series, the top five pages and, for multi-day periods, today's active users, then
    /// reads the reports back by position.
    /// </summary>
    public async Task<GaResult<GaReportSnapshot>> FetchReportAsync(
        string serviceAccountJson,
        string propertyId,
        GoogleAnalyticsPeriod period,
        CancellationToken ct = default)
    {
        var normalizedId = GoogleAnalyticsPropertyConfig.NormalizePropertyId(propertyId);
        if (string.IsNullOrEmpty(normalizedId))
            return GaResult<GaReportSnapshot>.Fail("property.invalid", "Property ID is required.");

        var tokenResult = await GetAccessTokenAsync(serviceAccountJson, ct).ConfigureAwait(false);
        if (!tokenResult.IsSuccess)
            return GaResult<GaReportSnapshot>.Fail(tokenResult.ErrorCode, tokenResult.ErrorMessage);

        // Today compares against yesterday with an hourly trend. Last30Days compares
        // 29daysAgo..today with 59daysAgo..30daysAgo. Any other value, Last7Days included,
        // compares 6daysAgo..today (7 days) with 13daysAgo..7daysAgo (7 days), using a daily
        // trend.
        var (currentStart, currentEnd, prevStart, prevEnd, trendDim) = period switch
        {
            GoogleAnalyticsPeriod.Today => ("today", "today", "yesterday", "yesterday", "hour"),
            GoogleAnalyticsPeriod.Last30Days => ("29daysAgo", "today", "59daysAgo", "30daysAgo", "date"),
            _ => ("6daysAgo", "today", "13daysAgo", "7daysAgo", "date")
        };

        // The order of these requests is a contract with the parser: index 0 holds the totals and
        // comparison, 1 the trend sorted by its dimension, 2 the top pages sorted by views
        // descending and limited to 5, and 3 today's users.
        var requests = new List<object>
        {
            new
            {
                // The ranges are named "current" and "previous"; the parser expects dimension 0 of
                // each row in the first report to hold one of these names.
                dateRanges = new object[]
                {
                    new { startDate = currentStart, endDate = currentEnd, name = "current" },
                    new { startDate = prevStart, endDate = prevEnd, name = "previous" }
                },
                metrics = new object[]
                {
                    new { name = "activeUsers" },
                    new { name = "sessions" },
                    new { name = "screenPageViews" }
                }
            },
            new
            {
                dateRanges = new object[] { new { startDate = currentStart, endDate = currentEnd } },
                dimensions = new object[] { new { name = trendDim } },
                metrics = new object[] { new { name = "activeUsers" } },
                orderBys = new object[] { new { dimension = new { dimensionName = trendDim } } }
            },
            new
            {
                dateRanges = new object[] { new { startDate = currentStart, endDate = currentEnd } },
                dimensions = new object[] { new { name = "pagePath" } },
                metrics = new object[] { new { name = "screenPageViews" } },
                orderBys = new object[] { new { metric = new { metricName = "screenPageViews" }, desc = true } },
                limit = "5"
            }
        };

        // For multi-day periods the figure shown as realtime comes from today's range; for Today
        // the current total already covers today, so this fourth request is skipped.
        if (period != GoogleAnalyticsPeriod.Today)
        {
            requests.Add(new
            {
                dateRanges = new object[] { new { startDate = "today", endDate = "today" } },
                metrics = new object[] { new { name = "activeUsers" } }
            });
        }

        // The anonymous objects serialize with their property names exactly as declared, which is
        // why they are written in the API's camelCase field names.
        var payload = JsonSerializer.Serialize(new { requests });
        var url = DataApiBase + normalizedId + ":batchRunReports";
        var response = await PostJsonAsync(url, tokenResult.Value, payload, ct).ConfigureAwait(false);
        if (!response.IsSuccess)
            return GaResult<GaReportSnapshot>.Fail(response.ErrorCode, response.ErrorMessage);

        try
        {
            using var doc = JsonDocument.Parse(response.Value);
            if (!doc.RootElement.TryGetProperty("reports", out var reports) || reports.ValueKind != JsonValueKind.Array)
                return GaResult<GaReportSnapshot>.Fail("parse.error", "Missing reports array in GA4 response.");

            var reportList = reports.EnumerateArray().ToList();
            // Fewer than three reports means the positional reads below would fail; the fourth
            // report is optional and is checked separately.
            if (reportList.Count < 3)
                return GaResult<GaReportSnapshot>.Fail("parse.error", "Incomplete GA4 batch report response.");

            long totalUsers = 0, totalSessions = 0, totalViews = 0;
            long prevUsers = 0, prevSessions = 0, prevViews = 0;

            JsonElement firstReport = reportList[0];
            if (firstReport.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in rows.EnumerateArray())
                {
                    // Any range name other than "previous", including an empty one, is treated as
                    // current. Values are assigned, not summed, so if a range repeats, its last
                    // row wins.
                    var rangeName = GetDimensionValue(row, 0);
                    var u = GetMetricLong(row, 0);
                    var s = GetMetricLong(row, 1);
                    var v = GetMetricLong(row, 2);

                    if (string.Equals(rangeName, "previous", StringComparison.OrdinalIgnoreCase))
                    {
                        prevUsers = u;
                        prevSessions = s;
                        prevViews = v;
                    }
                    else
                    {
                        totalUsers = u;
                        totalSessions = s;
                        totalViews = v;
                    }
                }
            }

            var trend = new List<GaDailyPoint>();
            JsonElement trendReport = reportList[1];
            if (trendReport.TryGetProperty("rows", out var trendRows) && trendRows.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in trendRows.EnumerateArray())
                {
                    var raw = GetDimensionValue(row, 0);
                    // Trend dimension values are hours for Today and yyyyMMdd dates otherwise;
                    // FormatTrendLabel turns them into display labels.
                    var label = FormatTrendLabel(raw, period == GoogleAnalyticsPeriod.Today);
                    trend.Add(new GaDailyPoint(label, GetMetricLong(row, 0)));
                }
            }

            var topPages = new List<GaTopPage>();
            JsonElement topReport = reportList[2];
            if (topReport.TryGetProperty("rows", out var topRows) && topRows.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in topRows.EnumerateArray())
                {
                    var path = GetDimensionValue(row, 0);
                    // An empty path would give a blank label, so it is shown as the root "/".
                    if (string.IsNullOrWhiteSpace(path))
                        path = "/";
                    topPages.Add(new GaTopPage(path, GetMetricLong(row, 0)));
                }
            }

            // For Today this keeps the current-period user total. For other periods with a fourth
            // report it resets to 0 and sums that report's rows, staying 0 when the report has no
            // rows.
            var activeUsersRealtime = totalUsers;
            if (period != GoogleAnalyticsPeriod.Today && reportList.Count >= 4)
            {
                activeUsersRealtime = 0;
                JsonElement rtReport = reportList[3];
                if (rtReport.TryGetProperty("rows", out var rtRows) && rtRows.ValueKind == JsonValueKind.Array)
                {
                    foreach (var row in rtRows.EnumerateArray())
                        activeUsersRealtime += GetMetricLong(row, 0);
                }
            }

            // Each delta is a percentage change against the previous period, or null; see
            // ComputeDelta.
            var snapshot = new GaReportSnapshot(
                normalizedId,
                period,
                totalUsers,
                ComputeDelta(totalUsers, prevUsers),
                totalSessions,
                ComputeDelta(totalSessions, prevSessions),
                totalViews,
                ComputeDelta(totalViews, prevViews),
                activeUsersRealtime,
                trend,
                topPages,
                DateTimeOffset.UtcNow);

            return GaResult<GaReportSnapshot>.Ok(snapshot);
        }
        catch (Exception ex)
        {
            return GaResult<GaReportSnapshot>.Fail("parse.error", "Failed to parse GA4 report response: " + ex.Message);
        }
    }

    /// <summary>
    /// Parses the credentials, returns a cached token that is still valid, and otherwise signs a
    /// JWT, exchanges it for an access token and caches the new token.
    /// </summary>
    private async Task<GaResult<string>> GetAccessTokenAsync(string serviceAccountJson, CancellationToken ct)
    {
        if (!ServiceAccountCredentials.TryParse(serviceAccountJson, out var creds, out var parseError) || creds == null)
            return GaResult<string>.Fail("auth.invalid_json", parseError ?? "Invalid service account JSON.");

        var now = DateTimeOffset.UtcNow;
        // Reuse needs more than two minutes of life left. For a token expiring at 10:03, a check
        // at 10:00 reuses it, but a check at 10:01:30 needs expiry past 10:03:30, so a new token
        // is fetched.
        if (_tokenCache.TryGetValue(creds.ClientEmail, out var cached) && cached.ExpiresAt > now.AddMinutes(2))
            return GaResult<string>.Ok(cached.AccessToken);

        string assertion;
        try
        {
            // An unreadable private key makes the import or signing step throw, which is reported
            // as auth.sign_failed instead of propagating.
            assertion = CreateSignedJwt(creds, now);
        }
        catch (Exception ex)
        {
            return GaResult<string>.Fail("auth.sign_failed", "Could not sign JWT: " + ex.Message);
        }

        try
        {
            // Form-encoded body for the JWT bearer grant, with the signed JWT as the assertion.
            using var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", "urn:ietf:params:oauth:grant-type:jwt-bearer"),
                new KeyValuePair<string, string>("assertion", assertion),
            });

            // Posted to the TokenUri taken from the credentials, which is also the JWT audience,
            // so both must match.
            using var response = await _http.PostAsync(creds.TokenUri, content, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // Only the status code is reported; the response body is read but left out of the
            // message.
            if (!response.IsSuccessStatusCode)
                return GaResult<string>.Fail(
                    "auth.http." + (int)response.StatusCode,
                    "Google OAuth token exchange failed (" + (int)response.StatusCode + ").");

            using var doc = JsonDocument.Parse(body);
            var accessToken = doc.RootElement.TryGetProperty("access_token", out var at)
                ? at.GetString()
                : null;
            // If expires_in is absent or not an int32, one hour is assumed.
            var expiresIn = doc.RootElement.TryGetProperty("expires_in", out var ei) && ei.TryGetInt32(out var sec)
                ? sec
                : 3600;

            if (string.IsNullOrWhiteSpace(accessToken))
                return GaResult<string>.Fail("auth.missing_token", "Google OAuth response did not include an access_token.");

            // Expiry is counted from now, taken before the round trip, so the cached expiry falls
            // slightly before the server's and a later reuse stays conservative.
            _tokenCache[creds.ClientEmail] = new CachedToken(accessToken, now.AddSeconds(expiresIn));
            return GaResult<string>.Ok(accessToken);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter only catches cancellation the caller did not request, such as an
            // HttpClient timeout; a cancellation the caller requested is rethrown.
            return GaResult<string>.Fail("http.timeout", "Timed out contacting Google OAuth.");
        }
        catch (HttpRequestException ex)
        {
            return GaResult<string>.Fail("http.network", "Network error contacting Google OAuth: " + ex.Message);
        }
    }

    /// <summary>
    /// Posts a JSON body with a Bearer token and returns the raw response body on a 2xx status. Any
    /// other status maps to an http.&lt;code&gt; failure, and the failure body is not read into the
    /// result.
    /// </summary>
    private async Task<GaResult<string>> PostJsonAsync(
        string url,
        string accessToken,
        string jsonBody,
        CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(jsonBody, Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // The body is returned unparsed; each fetch method parses its own report shape.
            if (response.IsSuccessStatusCode)
                return GaResult<string>.Ok(body);

            // 401, 403, 404 and 429 get specific messages telling the user what to check; every
            // other status gets a generic "http.<code>" failure.
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized =>
                    GaResult<string>.Fail("http.401", "Unauthorized. Check your Service Account credentials."),
                HttpStatusCode.Forbidden =>
                    GaResult<string>.Fail("http.403", "Access denied. Add the Service Account email as Viewer in GA4 Property Access Management and enable the Google Analytics Data API."),
                HttpStatusCode.NotFound =>
                    GaResult<string>.Fail("http.404", "GA4 Property not found. Check your numeric Property ID."),
                HttpStatusCode.TooManyRequests =>
                    GaResult<string>.Fail("http.429", "Google Analytics API quota exceeded. Try again later."),
                _ => GaResult<string>.Fail("http." + (int)response.StatusCode, "Google Analytics API returned HTTP " + (int)response.StatusCode + "."),
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // As in the token call, only cancellation the caller did not request is treated as a
            // timeout.
            return GaResult<string>.Fail("http.timeout", "Request to Google Analytics timed out.");
        }
        catch (HttpRequestException ex)
        {
            return GaResult<string>.Fail("http.network", "Network error contacting Google Analytics: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a compact JWT: base64url header, then base64url claims, then a base64url RS256
    /// signature over "header.claims". The claims are issuer = client email, the read-only scope,
    /// audience = token URI, and iat/exp in Unix seconds.
    /// </summary>
    internal static string CreateSignedJwt(ServiceAccountCredentials creds, DateTimeOffset now)
    {
        const string headerJson = "{\"alg\":\"RS256\",\"typ\":\"JWT\"}";
        var iat = now.ToUnixTimeSeconds();
        // The assertion asks for a one-hour lifetime: if iat is N, exp is N + 3600.
        var exp = now.AddHours(1).ToUnixTimeSeconds();

        var claims = JsonSerializer.Serialize(new
        {
            iss = creds.ClientEmail,
            scope = AnalyticsReadonlyScope,
            aud = creds.TokenUri,
            iat,
            exp,
        });

        var headerPart = Base64UrlEncode(Encoding.UTF8.GetBytes(headerJson));
        var claimsPart = Base64UrlEncode(Encoding.UTF8.GetBytes(claims));
        var signingInput = headerPart + "." + claimsPart;

        using var rsa = RSA.Create();
        // PrivateKey must hold PEM text; ImportFromPem throws on anything else, and
        // GetAccessTokenAsync turns that into auth.sign_failed.
        rsa.ImportFromPem(creds.PrivateKey.AsSpan());
        var signature = rsa.SignData(
            Encoding.UTF8.GetBytes(signingInput),
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        return signingInput + "." + Base64UrlEncode(signature);
    }

    /// <summary>
    /// JWT parts use URL-safe base64 without padding; for example "ab+/==" becomes "ab-_".
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Returns an empty string if dimensionValues is missing or not an array, if index is past its
    /// end, or if the value is absent or null, so callers never see null.
    /// </summary>
    private static string GetDimensionValue(JsonElement row, int index)
    {
        if (row.TryGetProperty("dimensionValues", out var dims)
            && dims.ValueKind == JsonValueKind.Array
            && index < dims.GetArrayLength())
        {
            return dims[index].TryGetProperty("value", out var v) ? v.GetString() ?? string.Empty : string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Metric values arrive as JSON strings and are parsed with the invariant culture. A missing,
    /// out-of-range or non-integer value such as "12.5" yields 0.
    /// </summary>
    private static long GetMetricLong(JsonElement row, int index)
    {
        if (row.TryGetProperty("metricValues", out var mets)
            && mets.ValueKind == JsonValueKind.Array
            && index < mets.GetArrayLength())
        {
            if (mets[index].TryGetProperty("value", out var v)
                && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                return n;
        }
        return 0;
    }

    /// <summary>
    /// Percentage change rounded to one decimal: 120 against 100 gives 20.0, and 99 against 300
    /// gives -67.0. With no previous value, any current value above 0 reports 100, and 0 against 0
    /// reports null.
    /// </summary>
    private static double? ComputeDelta(long current, long previous)
    {
        if (previous <= 0)
            return current > 0 ? 100 : null;
        return Math.Round((current - previous) * 100.0 / previous, 1);
    }

    /// <summary>
    /// Hourly values of one or two characters are padded and suffixed, so "7" becomes "07h" and
    /// "14" becomes "14h"; longer values pass through. Daily yyyyMMdd values become "dd/MM", and
    /// anything that does not parse is returned unchanged.
    /// </summary>
    private static string FormatTrendLabel(string raw, bool isHourly)
    {
        if (isHourly)
        {
            if (raw.Length > 2)
                return raw;
            return raw.PadLeft(2, '0') + "h";
        }
        if (raw.Length == 8 && DateTime.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return dt.ToString("dd/MM", CultureInfo.InvariantCulture);
        return raw;
    }

    /// <summary>
    /// ExpiresAt is an absolute instant, compared against the current UTC time when deciding reuse.
    /// </summary>
    private sealed record CachedToken(string AccessToken, DateTimeOffset ExpiresAt);
}
