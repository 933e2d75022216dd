using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Jaltatec.Core.Licensing;

namespace Jaltatec.Widgets.Runtime;

/// <summary>One marketplace entry, as the install confirmation shows it.</summary>
public sealed record MarketplaceListing(
    string Id,
    string Name,
    string Version,
    string Author,
    string? Summary,
    string Runtime,
    string? Trust,
    Uri DownloadUrl,
    string Sha256);

/// <summary>
/// Codes: <c>not_found</c>, <c>hash_mismatch</c>, <c>unavailable</c> (no answer) and
/// <c>invalid</c> (an answer that cannot be used).
/// </summary>
public sealed class MarketplaceInstallException(string code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public string Code { get; } = code;
}

/// <summary>
/// Looks a widget up in the marketplace of the Jaltatec API and downloads its package, checking the
/// SHA-256 the listing names before anything is installed.
/// </summary>
public sealed class MarketplaceClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Uri _baseAddress;

    /// <param name="baseAddress">
    /// The API root; by default the one the licence client uses, which <c>JALTATEC_API_URL</c>
    /// overrides.
    /// </param>
    public MarketplaceClient(HttpClient httpClient, Uri? baseAddress = null)
    {
        _http = httpClient;
        _baseAddress = baseAddress ?? new Uri(LicenseConstants.ResolveApiBaseUrl());
    }

    public async Task<MarketplaceListing> FindAsync(string widgetId, CancellationToken cancellationToken = default)
    {
        var address = new Uri(_baseAddress.AbsoluteUri.TrimEnd('/') + "/v1/marketplace/widgets/" + Uri.EscapeDataString(widgetId));
        HttpResponseMessage response;
        try
        {
            response = await _http.GetAsync(address, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException
            or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new MarketplaceInstallException("unavailable", "O marketplace não respondeu.", exception);
        }
        // Disposed on every path below, including the throws.
        using (response)
        {
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new MarketplaceInstallException("not_found", $"O widget {widgetId} não está no marketplace.");
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new MarketplaceInstallException("unavailable", $"O marketplace respondeu {(int)response.StatusCode}.");
            }
            Listing? listing;
            try
            {
                listing = JsonSerializer.Deserialize<Listing>(
                    await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), Json);
            }
            catch (JsonException exception)
            {
                throw new MarketplaceInstallException("invalid", "O marketplace respondeu com dados inválidos.", exception);
            }
            // Rejects any of these:
            if (listing is not { Name: { Length: > 0 } name, Version: { Length: > 0 } version, Runtime: "declarative" or "script" }
                || !string.Equals(listing.Id, widgetId, StringComparison.Ordinal)
                || !Uri.TryCreate(listing.DownloadUrl, UriKind.Absolute, out var download)
                || download.Scheme is not ("https" or "http")
                || listing.Sha256 is not { Length: 64 } sha256 || !sha256.All(Uri.IsHexDigit))
            {
                throw new MarketplaceInstallException("invalid", "O marketplace respondeu com dados incompletos.");
            }
            // The hash is lowercased for comparison with the computed digest. A missing author
            // becomes empty.
            return new MarketplaceListing(widgetId, name, version, listing.Author ?? string.Empty, listing.Summary,
                listing.Runtime, listing.Trust, download, sha256.ToLowerInvariant());
        }
    }

    /// <summary>
    /// Downloads the package to a temporary .zip and returns its path; the caller deletes it. The
    /// file is kept only when its SHA-256 matches the listing.
    /// </summary>
    public async Task<string> DownloadAsync(MarketplaceListing listing, CancellationToken cancellationToken = default)
    {
        // A random name plus CreateNew below means an existing file is never overwritten.
        var path = Path.Combine(Path.GetTempPath(), "jaltatec-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // Reads headers only, so the body is streamed and the size cap applies while reading.
            using var response = await _http.GetAsync(listing.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new MarketplaceInstallException("not_found", "O pacote não está mais disponível.");
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new MarketplaceInstallException("unavailable", $"O download respondeu {(int)response.StatusCode}.");
            }
            // Without a Content-Length the comparison is false, and only the counted limit below
            // applies.
            if (response.Content.Headers.ContentLength > WidgetPackageImporter.MaxArchiveBytes)
            {
                throw new MarketplaceInstallException("invalid", "O pacote excede o tamanho máximo.");
            }
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // Checked before the chunk is written, so the file never grows past
                    // MaxArchiveBytes.
                    if (total > WidgetPackageImporter.MaxArchiveBytes)
                    {
                        throw new MarketplaceInstallException("invalid", "O pacote excede o tamanho máximo.");
                    }
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }
            }
            // The output stream is closed by now, so the whole package is on disk before the
            // verdict.
            if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), listing.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new MarketplaceInstallException("hash_mismatch", "O pacote baixado não confere com o marketplace.");
            }
            return path;
        }
        catch (Exception exception)
        {
            // The partial or mismatched file is removed on every failure. File.Delete does not
            // fail for a file that was never created.
            TryDelete(path);
            // Caller cancellation and this class's own failures pass through. Network and disk
            // errors and timeouts become unavailable. Anything else is rethrown as is.
            if (exception is MarketplaceInstallException || exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            if (exception is HttpRequestException or IOException or OperationCanceledException)
            {
                throw new MarketplaceInstallException("unavailable", "Não foi possível baixar o pacote.", exception);
            }
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed class Listing
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Version { get; set; }
        public string? Author { get; set; }
        public string? Summary { get; set; }
        public string? Runtime { get; set; }
        public string? Trust { get; set; }
        public string? DownloadUrl { get; set; }
        public string? Sha256 { get; set; }
    }
}
