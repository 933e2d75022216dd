using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Licensing;
using Jaltatec.Core.Models;

namespace Jaltatec.Core.Telemetry;

/// <summary>
/// Opt-in usage statistics and error reports. Nothing is recorded or sent unless
/// <c>consent</c> answers true at that moment and neither the caller nor the environment
/// (<see cref="DisabledVariable"/>) turned telemetry off. Events are queued in memory and sent in
/// batches by <see cref="FlushAsync"/> to <c>{API}/v1/telemetry</c>, together with the product
/// state of <see cref="TelemetrySnapshot"/>; only an anonymous install id is kept on disk.
/// </summary>
public sealed class TelemetryService : ITelemetryService
{
    /// <summary>Set to 1, true or yes to turn telemetry off whatever the settings say.</summary>
    public const string DisabledVariable = "JALTATEC_TELEMETRY_DISABLED";

    /// <summary>Overrides the address events are posted to.</summary>
    public const string EndpointVariable = "JALTATEC_TELEMETRY_URL";

    public const string StateFileName = "telemetry.json";

    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromHours(24);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ILogger _logger;
    private readonly Func<bool> _consent;
    private readonly Func<TelemetrySnapshot> _snapshot;
    private readonly HttpClient _http;
    private readonly string _endpoint;
    private readonly string _statePath;
    private readonly Func<DateTimeOffset> _now;
    private readonly bool _forcedOff;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _flush = new(1, 1);
    private readonly List<TelemetryEvent> _queue = new();
    private readonly Dictionary<string, int> _widgetOpens = new(StringComparer.OrdinalIgnoreCase);
    private readonly TelemetryState _state;

    public TelemetryService(
        ILogger logger,
        Func<bool> consent,
        Func<TelemetrySnapshot> snapshot,
        HttpClient? http,
        string? endpoint,
        string? stateDirectory,
        Func<DateTimeOffset>? now,
        bool forcedOff)
    {
        _logger = logger;
        _consent = consent;
        _snapshot = snapshot;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _endpoint = endpoint ?? ResolveEndpoint();
        _statePath = Path.Combine(
            stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaltatec"),
            StateFileName);
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _forcedOff = forcedOff;
        var loaded = LoadState();
        IsNewInstall = loaded is null;
        _state = loaded ?? new TelemetryState { InstallId = Guid.NewGuid().ToString("N") };
        if (IsNewInstall)
        {
            SaveState();
        }
    }

    /// <summary>True when this run found no telemetry state, i.e. the first run of this install.</summary>
    public bool IsNewInstall { get; }

    public static bool IsDisabledByEnvironment()
    {
        var value = Environment.GetEnvironmentVariable(DisabledVariable)?.Trim();
        return value is not null
            && (value == "1"
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase));
    }

    public static string LicenseStateName(LicenseStateKind state) => state switch
    {
        LicenseStateKind.TrialActive => "trial",
        LicenseStateKind.Licensed => "licensed",
        _ => "free"
    };

    /// <summary>
    /// The catalog id for a built-in or native widget, "package" for any package widget (their ids
    /// are never sent), "other" for anything else.
    /// </summary>
    public static string NormalizeWidgetId(string id)
    {
        var native = WidgetCatalog.BuiltIns.Concat(WidgetCatalog.NativeModules)
            .FirstOrDefault(descriptor => string.Equals(descriptor.Id, id, StringComparison.OrdinalIgnoreCase));
        if (native is not null)
        {
            return native.Id;
        }

        return WidgetCatalog.IsPackageId(id) ? "package" : "other";
    }

    /// <summary>"builtin", "native", "package" or "other".</summary>
    public static string WidgetKind(string id)
    {
        if (WidgetCatalog.BuiltIns.Any(descriptor => string.Equals(descriptor.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            return "builtin";
        }

        if (WidgetCatalog.NativeModules.Any(descriptor => string.Equals(descriptor.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            return "native";
        }

        return WidgetCatalog.IsPackageId(id) ? "package" : "other";
    }

    public void Track(string eventName, IReadOnlyDictionary<string, object?>? properties = null)
    {
        if (!Allowed())
        {
            return;
        }

        Enqueue(new TelemetryEvent(eventName, _now(), Clean(properties)));
    }

    public void ReportError(ErrorReport report)
    {
        if (!Allowed())
        {
            return;
        }

        Enqueue(new TelemetryEvent("error", _now(), new Dictionary<string, object?>
        {
            ["kind"] = report.Kind,
            ["fingerprint"] = report.Fingerprint,
            ["type"] = report.Type,
            ["message"] = report.Message,
            ["stack"] = report.Stack,
            ["widgetId"] = report.WidgetId,
            ["source"] = report.Source
        }));
    }

    /// <summary>Counts a popover opening; the counts go out with the next heartbeat.</summary>
    public void RecordWidgetOpen(string moduleId)
    {
        if (!Allowed())
        {
            return;
        }

        var id = NormalizeWidgetId(moduleId);
        lock (_gate)
        {
            _widgetOpens[id] = _widgetOpens.GetValueOrDefault(id) + 1;
        }
    }

    /// <summary>Queues a heartbeat when the last one is a day old or there was none.</summary>
    public void TrackHeartbeatIfDue()
    {
        if (!Allowed())
        {
            return;
        }

        var now = _now();
        Dictionary<string, object?> properties;
        lock (_gate)
        {
            if (_state.LastHeartbeatUtc is { } last && now - last < HeartbeatInterval)
            {
                return;
            }

            _state.LastHeartbeatUtc = now;
            properties = new Dictionary<string, object?>
            {
                ["widgetOpens"] = new Dictionary<string, int>(_widgetOpens)
            };
            _widgetOpens.Clear();
        }

        SaveState();
        Enqueue(new TelemetryEvent("heartbeat", now, properties));
    }

    /// <summary>
    /// Sends the queued events. Without consent the queue and counts are dropped, not sent.
    /// </summary>
    public async Task FlushAsync()
    {
        await _flush.WaitAsync().ConfigureAwait(false);
        try
        {
            List<TelemetryEvent> batch;
            lock (_gate)
            {
                if (!Allowed())
                {
                    _queue.Clear();
                    _widgetOpens.Clear();
                    return;
                }

                if (_queue.Count == 0)
                {
                    return;
                }

                batch = _queue.ToList();
                _queue.Clear();
            }

            var snapshot = _snapshot();
            var payload = new TelemetryBatch(
                _state.InstallId,
                _now(),
                snapshot.AppVersion,
                snapshot.Channel,
                snapshot.License,
                snapshot.TrialStartedUtc,
                snapshot.TrialEndsUtc,
                snapshot.WidgetsActive,
                snapshot.Widgets?.Select(NormalizeWidgetId).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? [],
                batch);
            try
            {
                using var response = await _http.PostAsJsonAsync(_endpoint, payload, JsonOptions).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                _logger.Debug($"Telemetry not sent: {exception.Message}");
            }
        }
        finally
        {
            _flush.Release();
        }
    }

    private bool Allowed()
    {
        if (_forcedOff)
        {
            return false;
        }

        try
        {
            return _consent();
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void Enqueue(TelemetryEvent item)
    {
        lock (_gate)
        {
            _queue.Add(item);
        }
    }

    /// <summary>Only plain values are sent: text, numbers, booleans and null.</summary>
    private static Dictionary<string, object?> Clean(IReadOnlyDictionary<string, object?>? properties)
    {
        var cleaned = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (properties is null)
        {
            return cleaned;
        }

        foreach (var (key, value) in properties)
        {
            cleaned[key] = value switch
            {
                null or string or bool or int or long or double or float or decimal => value,
                DateTimeOffset time => time.ToString("O"),
                Enum kind => kind.ToString(),
                _ => value.ToString()
            };
        }

        return cleaned;
    }

    private static string ResolveEndpoint()
    {
        var fromEnv = Environment.GetEnvironmentVariable(EndpointVariable);
        return string.IsNullOrWhiteSpace(fromEnv)
            ? LicenseConstants.ResolveApiBaseUrl() + "/v1/telemetry"
            : fromEnv.Trim();
    }

    private TelemetryState? LoadState()
    {
        try
        {
            return File.Exists(_statePath)
                ? JsonSerializer.Deserialize<TelemetryState>(File.ReadAllText(_statePath), JsonOptions) is { InstallId.Length: > 0 } state
                    ? state
                    : null
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.Debug($"Telemetry state unreadable: {exception.Message}");
            return null;
        }
    }

    private void SaveState()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            string json;
            lock (_gate)
            {
                json = JsonSerializer.Serialize(_state, JsonOptions);
            }

            File.WriteAllText(_statePath, json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Debug($"Telemetry state not saved: {exception.Message}");
        }
    }

    private sealed class TelemetryState
    {
        public string InstallId { get; set; } = string.Empty;
        public DateTimeOffset? LastHeartbeatUtc { get; set; }
    }

    private sealed record TelemetryEvent(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("time")] DateTimeOffset Time,
        [property: JsonPropertyName("properties")] IReadOnlyDictionary<string, object?> Properties);

    private sealed record TelemetryBatch(
        string InstallId,
        DateTimeOffset SentAt,
        string AppVersion,
        string Channel,
        string License,
        DateTimeOffset? TrialStartedUtc,
        DateTimeOffset? TrialEndsUtc,
        int WidgetsActive,
        IReadOnlyList<string> Widgets,
        IReadOnlyList<TelemetryEvent> Events);
}
