/*
 * Keeps a revocation list in memory, seeded from a disk cache and refreshed over HTTP, so
 * installers and workers can check widgets without waiting on the network. LoadCached is meant to
 * run before Start, since it writes the list without taking the refresh gate. Each timer tick goes
 * through RefreshSafeAsync into RefreshAsync, which runs one request at a time. That request sends
 * a conditional GET with the last ETag, reads a size-capped body, parses it, persists the raw JSON
 * and swaps the list with a volatile write. Changed is raised only when the entries differ.
 * Dispose stops the timer and cancels any request in flight through the shared cancellation
 * source.
 */
using System.Net.Http.Headers;
using System.Text;
using Jaltatec.Core.Interfaces;

namespace Jaltatec.Widgets.Runtime;

/// <summary>
/// Polls and caches the widget revocation list. Runtime permission checks fail open on network/cache errors.
/// </summary>
public sealed class WidgetRevocationService : IDisposable
{
    /// <summary>Default revocation endpoint.</summary>
    public const string DefaultEndpoint = "https://revocations.example/v1/revoked.json";
    /// <summary>Default refresh cadence.</summary>
    public static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromMinutes(30);
    /// <summary>Persistent cache file name.</summary>
    public const string CacheFileName = "revoked-widgets.json";
    /// <summary>Default cache location under the local application data folder.</summary>
    public static string DefaultCacheFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaltatec", CacheFileName);

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    private readonly System.Net.Http.HttpClient _httpClient; private readonly bool _ownsHttpClient;
    private readonly Uri _endpoint; private readonly string _cacheFilePath; private readonly TimeSpan _refreshInterval;
    private readonly ILogger? _logger;
    /// <summary>
    /// Lets one refresh run at a time, so _etag, the cache file and _current have a single writer
    /// even when a timer tick overlaps a slow request or a manual call.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Guards _started, _disposed and _timer so Start cannot create a timer after Dispose has run.
    /// </summary>
    private readonly object _timerGate = new();
    private CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// _etag holds the ETag of the last accepted payload; it feeds If-None-Match on the next
    /// request.
    /// </summary>
    private System.Threading.Timer? _timer; private string? _etag;
    private WidgetRevocationList _current = WidgetRevocationList.Empty;
    private bool _started, _disposed;

    public WidgetRevocationService(string? cacheFilePath = null, Uri? endpoint = null, TimeSpan? refreshInterval = null,
        System.Net.Http.HttpClient? httpClient = null, ILogger? logger = null)
    {
        _cacheFilePath = cacheFilePath ?? DefaultCacheFilePath;
        _endpoint = endpoint ?? new(DefaultEndpoint);
        // A null, zero or negative interval makes the lifted comparison false, so for example
        // TimeSpan.Zero becomes 30 minutes.
        _refreshInterval = refreshInterval > TimeSpan.Zero ? refreshInterval.Value : DefaultRefreshInterval;
        // Only a client created here is disposed by Dispose.
        _ownsHttpClient = httpClient is null;
        _httpClient = httpClient ?? new() { Timeout = RequestTimeout };
        _logger = logger;
    }

    /// <summary>Last known-good revocation list. Volatile reads keep installers/workers cheap and UI-thread safe.</summary>
    public WidgetRevocationList Current => System.Threading.Volatile.Read(in _current);
    /// <summary>Raised after network data replaces the active list; may run on the worker thread.</summary>
    public event Action? Changed;

    /// <summary>Convenience selector-based check against <see cref="Current"/>.</summary>
    public WidgetRevocationEntry? FindMatch(Abstractions.WidgetManifest manifest) => Current.FindMatch(manifest);
    /// <summary>Convenience metadata-based check against <see cref="Current"/>.</summary>
    public WidgetRevocationEntry? FindMatch(string id, string version, string? generationHash = null,
        string? archiveSha256 = null) => Current.FindMatch(id, version, generationHash, archiveSha256);

    /// <summary>
    /// Loads the cached payload synchronously. It takes no lock, so call it before refreshes start.
    /// </summary>
    public void LoadCached()
    {
        try
        {
            if (!System.IO.File.Exists(_cacheFilePath)) return;
            var file = new System.IO.FileInfo(_cacheFilePath);
            // The size is checked before reading; an empty or oversized file is skipped and
            // _current stays as it was (Empty on first load).
            if (file.Length <= 0 || file.Length > WidgetRevocationList.MaxPayloadBytes) return;
            var list = WidgetRevocationList.TryParse(System.IO.File.ReadAllText(_cacheFilePath, Encoding.UTF8));
            // An unparsable cache leaves the current list untouched and does not raise Changed.
            if (list is not null) System.Threading.Volatile.Write(ref _current, list);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are swallowed; any other exception reaches the caller.
            _logger?.Warning($"Could not read cached widget revocation list: {ex.Message}");
        }
    }

    /// <summary>Starts a best-effort background timer; calling more than once is ignored.</summary>
    public void Start(TimeSpan? initialDelay = null)
    {
        lock (_timerGate)
        {
            System.ObjectDisposedException.ThrowIf(_disposed, this);
            if (_started) return;
            _started = true;
            var first = initialDelay ?? TimeSpan.Zero;
            // Both the first tick (immediate by default) and the period are set here; ticks can
            // overlap, and _refreshGate serializes them.
            _timer = new(async _ => await RefreshSafeAsync().ConfigureAwait(false), null, first, _refreshInterval);
        }
    }

    /// <summary>
    /// Fetches the raw JSON payload and atomically replaces cache/current only after successful parse.
    /// Returns true when a newer valid list was applied. Network and I/O errors are non-fatal.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Returns early before touching _disposeCts, which Dispose disposes.
        if (_disposed) return false;
        // Either the caller's token or Dispose cancels the gate wait, the send and the body read.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCts.Token);
        var ct = linked.Token;
        // The wait sits outside the try, so the finally releases the gate only after it was
        // actually acquired.
        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again because Dispose may have run while this call was waiting for the gate.
            if (_disposed) return false;
            using var request = new HttpRequestMessage(HttpMethod.Get, _endpoint);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrEmpty(_etag) && EntityTagHeaderValue.TryParse(_etag, out var ifNoneMatch))
                request.Headers.IfNoneMatch.Add(ifNoneMatch);

            // ResponseHeadersRead stops HttpClient from buffering the body; ReadBoundedUtf8Async
            // enforces the size cap instead.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            // A 304 means the server's list matches the stored ETag, so the current list is kept
            // and false is returned.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified) return false;
            if (!response.IsSuccessStatusCode)
            {
                _logger?.Warning($"Widget revocation list fetch returned HTTP {(int)response.StatusCode}.");
                return false;
            }

            var json = await ReadBoundedUtf8Async(response.Content, WidgetRevocationList.MaxPayloadBytes, ct)
                .ConfigureAwait(false);
            if (json is null)
            {
                _logger?.Warning("Widget revocation list exceeded maximum payload size and was ignored.");
                return false;
            }
            var parsed = WidgetRevocationList.TryParse(json);
            if (parsed is null)
            {
                _logger?.Warning("Widget revocation list payload was invalid and was ignored.");
                return false;
            }

            // The ETag is stored only after a valid parse, so a rejected payload is fetched again
            // in full next time; it becomes null when the server sends none.
            _etag = response.Headers.ETag?.ToString();
            // The cache is written even when the entries are unchanged, so a newer updatedAt is
            // still persisted; a write failure is only logged.
            TryWriteCache(json);
            // Equality ignores UpdatedAt, so a payload that differs only in its timestamp or in
            // trimmed whitespace returns false and raises no event.
            if (System.Threading.Volatile.Read(in _current).Equals(parsed)) return false;
            System.Threading.Volatile.Write(ref _current, parsed);
            // Handlers run on the refreshing thread while the gate is held, so the next refresh
            // waits for them.
            Changed?.Invoke();
            return true;
        }
        catch (OperationCanceledException) when (_disposed || cancellationToken.IsCancellationRequested)
        {
            // Cancellation caused by Dispose or by the caller ends quietly; an HttpClient timeout
            // matches neither condition and is logged at the next catch as a
            // TaskCanceledException.
            return false;
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or System.IO.IOException)
        {
            _logger?.Warning($"Could not refresh widget revocation list: {ex.Message}");
            return false;
        }
        finally { _refreshGate.Release(); }
    }

    /// <summary>Stops the timer and disposes the owned HTTP client (an injected client is left alive).</summary>
    public void Dispose()
    {
        lock (_timerGate)
        {
            if (_disposed) return;
            // Setting the flag under the lock makes a concurrent Start throw instead of creating a
            // new timer.
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
        // Aborts any request that is in flight.
        try { _disposeCts.Cancel(); } catch (ObjectDisposedException) { }
        _disposeCts.Dispose();
        if (_ownsHttpClient) _httpClient.Dispose();
        _refreshGate.Dispose();
    }

    private async Task RefreshSafeAsync()
    {
        // The timer callback is an async void lambda, so any exception that escaped here would be
        // raised on the thread pool; every exception is logged instead.
        try { await RefreshAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger?.Warning($"Background widget revocation check failed: {ex.Message}"); }
    }

    private void TryWriteCache(string json)
    {
        // Atomic replace: write a unique sibling then move over the target. Crash/power loss leaves either
        // the old cache or the new one.
        try
        {
            var dir = Path.GetDirectoryName(_cacheFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // A random suffix gives each write its own temp file; File.Move with overwrite then
            // replaces the target in one step.
            var tmp = $"{_cacheFilePath}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            File.Move(tmp, _cacheFilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _logger?.Warning($"Could not persist cached widget revocation list: {ex.Message}");
        }
    }

    private static async Task<string?> ReadBoundedUtf8Async(System.Net.Http.HttpContent content, int maxBytes,
        CancellationToken token)
    {
        // A declared Content-Length over the cap is rejected before any byte is read.
        if (content.Headers.ContentLength is { } length && length > maxBytes) return null;
        await using var stream = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var buffer = new byte[4096]; int read;
        while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            // The cap is checked before each write; with 262144 allowed, 258048 bytes plus a
            // 4096-byte chunk pass, and any further byte returns null.
            if (memory.Length + read > maxBytes) return null;
            memory.Write(buffer, 0, read);
        }
        // GetBuffer avoids a copy; the length bounds the decode to written bytes. Invalid UTF-8
        // becomes U+FFFD and usually fails parsing later.
        return Encoding.UTF8.GetString(memory.GetBuffer(), 0, (int)memory.Length);
    }
}
