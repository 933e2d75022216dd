using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jaltatec.Core.Interfaces;

namespace Jaltatec.Core.Licensing;

/// <summary>
/// Trial and licence state of this installation. The trial runs
/// <see cref="LicenseConstants.TrialDurationDays"/> days from the first run; a licence is a token
/// signed by the licence API for one key, one machine and one major version, checked against the
/// embedded public key on every read and revalidated with the API every
/// <see cref="LicenseConstants.RevalidationIntervalDays"/> days. State is kept in
/// <c>license.json</c> (<see cref="PersistedLicenseState"/>).
/// </summary>
public sealed class LicenseService : ILicenseService, IDisposable
{
    public const string StateFileName = "license.json";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; indentation keeps the file
    /// readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions StateOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly ILogger _logger;
    private readonly string _statePath;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly string _apiBaseUrl;
    private readonly Func<DateTimeOffset> _now;
    private readonly string _machineId;
    /// <summary>
    /// _gate guards _state and _lastReported; _operation lets only one activate, deactivate or
    /// revalidate run at a time.
    /// </summary>
    private readonly object _gate = new();
    private readonly SemaphoreSlim _operation = new(1, 1);
    private readonly Timer _trialTimer;
    private PersistedLicenseState _state;
    /// <summary>
    /// The kind last raised, so StatusChanged fires only when the kind differs.
    /// </summary>
    private LicenseStateKind _lastReported;

    public LicenseService(
        ILogger logger,
        string? statePath = null,
        HttpClient? http = null,
        string? apiBaseUrl = null,
        Func<DateTimeOffset>? now = null)
    {
        _logger = logger;
        _statePath = statePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaltatec", StateFileName);
        // Only a client created here is disposed; a passed-in client stays the caller's.
        _ownsHttp = http is null;
        // A timeout surfaces as TaskCanceledException, which SendAsync turns into network_error.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Trimmed so joining with "/" and the path gives exactly one slash.
        _apiBaseUrl = (apiBaseUrl ?? LicenseConstants.ResolveApiBaseUrl()).TrimEnd('/');
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _machineId = ComputeMachineId();
        // State must be loaded before Status is read on the next line.
        _state = LoadState();
        _lastReported = Status.State;
        // Created without a due time; ScheduleTrialEnd arms it.
        _trialTimer = new Timer(_ => ReportIfChanged());
        ScheduleTrialEnd();
    }

    /// <summary>Raised when the state kind changes: activation, deactivation, revocation, trial end.</summary>
    public event Action<LicenseStatus>? StatusChanged;

    /// <summary>Hash of this machine's identity, the value licence tokens are bound to.</summary>
    public string MachineId => _machineId;

    public LicenseStatus Status
    {
        get
        {
            PersistedLicenseState state;
            lock (_gate)
            {
                // Update replaces _state with a new object and never changes a published one, so
                // this reference stays consistent after the lock is left.
                state = _state;
            }

            var trialEnds = state.TrialStartedUtc.AddDays(LicenseConstants.TrialDurationDays);
            // A token verifying for the stored key and this machine wins over the trial; one that
            // stops verifying falls back to trial or free mode.
            var payload = LicenseTokenVerifier.Verify(state.SignedToken, state.LicenseKey, _machineId);
            if (payload is not null)
            {
                return LicenseStatus.ActiveLicense(trialEnds, payload.Key, payload.Email, payload.Tier, state.LastValidatedUtc);
            }

            // A clock set back before the last run does not give trial days back; set back by more
            // than a day it ends the trial, so a first run with the date moved ahead cannot keep the
            // trial open once the date is put right.
            var clock = _now();
            var now = Max(clock, state.LastSeenUtc);
            // Example: last seen day 5 at 10:00 and the clock reads day 5 at 08:00: now is taken
            // as 10:00, the gap is 2 hours, so the trial runs on; a clock 3 days behind gives free
            // mode.
            if (now < trialEnds && state.LastSeenUtc - clock < TimeSpan.FromDays(1))
            {
                // Rounded up: 2.1 days left shows 3 and half a day shows 1, so an active trial
                // never shows 0.
                return LicenseStatus.ActiveTrial(trialEnds, (int)Math.Ceiling((trialEnds - now).TotalDays));
            }

            return LicenseStatus.FreeMode(trialEnds);
        }
    }

    public async Task<LicenseOperationResult> ActivateAsync(string licenseKey, string appVersion)
    {
        var key = licenseKey?.Trim() ?? string.Empty;
        // Trimmed first so pasted spaces pass; a null key becomes empty and fails. 8 to 128
        // characters of ASCII letters, digits and hyphens, checked before waiting or calling the
        // API.
        if (key.Length is < 8 or > 128 || key.Any(ch => !(char.IsAsciiLetterOrDigit(ch) || ch == '-')))
        {
            return LicenseOperationResult.Failure("invalid_format");
        }

        await _operation.WaitAsync().ConfigureAwait(false);
        try
        {
            var answer = await SendAsync("v1/licenses/activate", new LicenseRequest(key, _machineId, appVersion, LicenseConstants.LicensedMajorVersion)).ConfigureAwait(false);
            if (!answer.Ok)
            {
                return LicenseOperationResult.Failure(answer.Code, answer.Message);
            }

            // Checked before storing, so a token that Status would reject is never saved.
            if (LicenseTokenVerifier.Verify(answer.Token, key, _machineId) is null)
            {
                _logger.Warning("The licence API answered with a token that does not verify for this key and machine.");
                return LicenseOperationResult.Failure("invalid_token");
            }

            Update(state =>
            {
                state.LicenseKey = key;
                state.SignedToken = answer.Token;
                // Revalidation counts its interval from this time.
                state.LastValidatedUtc = _now();
            });
            return LicenseOperationResult.Success("activated");
        }
        finally
        {
            // Released before reporting, so a StatusChanged handler that starts another licence
            // operation does not wait on this one.
            _operation.Release();
            ReportIfChanged();
        }
    }

    /// <summary>
    /// Frees the activation on the server when it can be reached; the local licence is dropped
    /// either way.
    /// </summary>
    public async Task DeactivateAsync()
    {
        await _operation.WaitAsync().ConfigureAwait(false);
        try
        {
            string? key;
            lock (_gate)
            {
                key = _state.LicenseKey;
            }

            // No key means no activation to free on the server.
            if (key is not null)
            {
                var answer = await SendAsync("v1/licenses/deactivate", new LicenseRequest(key, _machineId, null, LicenseConstants.LicensedMajorVersion)).ConfigureAwait(false);
                if (!answer.Ok)
                {
                    // Only logged; the local licence is dropped below either way.
                    _logger.Information($"Licence deactivation was not confirmed by the server ({answer.Code}).");
                }
            }

            // The key is cleared here as well, unlike after a refused revalidation.
            Update(state =>
            {
                state.LicenseKey = null;
                state.SignedToken = null;
                state.LastValidatedUtc = null;
            });
        }
        finally
        {
            _operation.Release();
            ReportIfChanged();
        }
    }

    /// <summary>
    /// Asks the API again when the last validation is older than the revalidation interval. A
    /// revoked or unknown key, or a token that no longer verifies, drops the licence; any other
    /// answer keeps it until the next attempt.
    /// </summary>
    public async Task RevalidateIfDueAsync(string appVersion)
    {
        await _operation.WaitAsync().ConfigureAwait(false);
        try
        {
            PersistedLicenseState state;
            lock (_gate)
            {
                state = _state;
            }

            if (state.LicenseKey is null || state.SignedToken is null)
            {
                return;
            }

            // A missing validation time counts as due.
            if (state.LastValidatedUtc is { } last
                && _now() - last < TimeSpan.FromDays(LicenseConstants.RevalidationIntervalDays))
            {
                return;
            }

            var answer = await SendAsync("v1/licenses/validate", new LicenseRequest(state.LicenseKey, _machineId, appVersion, LicenseConstants.LicensedMajorVersion)).ConfigureAwait(false);
            if (answer.Ok && LicenseTokenVerifier.Verify(answer.Token, state.LicenseKey, _machineId) is not null)
            {
                Update(next =>
                {
                    next.SignedToken = answer.Token;
                    next.LastValidatedUtc = _now();
                });
            }
            else if (answer.Ok || answer.Code is "not_found" or "revoked")
            {
                _logger.Warning($"Licence revalidation refused ({answer.Code}); the licence is removed.");
                Update(next =>
                {
                    next.SignedToken = null;
                    next.LastValidatedUtc = null;
                });
            }
            else
            {
                // Network, server and other errors keep the licence; the next call tries again.
                _logger.Information($"Licence revalidation postponed ({answer.Code}).");
            }
        }
        catch (Exception exception)
        {
            // Errors are logged, not thrown, so a background caller need not handle them.
            _logger.Error("Licence revalidation failed.", exception);
        }
        finally
        {
            _operation.Release();
            ReportIfChanged();
        }
    }

    public void Dispose()
    {
        _trialTimer.Dispose();
        if (_ownsHttp)
        {
            _http.Dispose();
        }
    }

    private async Task<ApiAnswer> SendAsync(string path, LicenseRequest request)
    {
        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException and TaskCanceledException become network_error; other
            // exceptions reach the caller.
            response = await _http.PostAsJsonAsync($"{_apiBaseUrl}/{path}", request).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return new ApiAnswer(false, "network_error", exception.Message, null);
        }

        using (response)
        {
            ApiResponse? body = null;
            try
            {
                // Read on error statuses too, since the API's own error code and message come in
                // the body.
                body = await response.Content.ReadFromJsonAsync<ApiResponse>().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException)
            {
                // A body that is not the API's JSON is handled below by status.
            }

            if (response.IsSuccessStatusCode)
            {
                // A success status without a non-empty token is treated as invalid_response.
                return body?.Token is { Length: > 0 } token
                    ? new ApiAnswer(true, "ok", null, token)
                    : new ApiAnswer(false, "invalid_response", "The licence API answered without a token.", null);
            }

            // The API's error code wins; otherwise the status maps. Example: 410 with no body
            // gives "revoked", 503 gives "server_error", 400 gives "invalid_response".
            var code = body?.Error is { Length: > 0 } error
                ? error
                : response.StatusCode switch
                {
                    HttpStatusCode.NotFound => "not_found",
                    HttpStatusCode.Gone => "revoked",
                    HttpStatusCode.Conflict => "activation_limit_reached",
                    >= HttpStatusCode.InternalServerError => "server_error",
                    _ => "invalid_response"
                };
            return new ApiAnswer(false, code, body?.Message, null);
        }
    }

    private void Update(Action<PersistedLicenseState> change)
    {
        lock (_gate)
        {
            // The change is made on a copy and then published, and saved inside the lock so file
            // writes follow the order of state changes.
            var next = Copy(_state);
            change(next);
            _state = next;
            SaveState(next);
        }
    }

    private void ReportIfChanged()
    {
        // Status takes the lock itself, so it is read before entering; the compare and set under
        // the lock make concurrent reports raise one change.
        var status = Status;
        bool changed;
        lock (_gate)
        {
            changed = status.State != _lastReported;
            _lastReported = status.State;
        }

        // Rescheduled on every report, so activation stops the timer and deactivation rearms it
        // while the trial still runs.
        ScheduleTrialEnd();
        if (changed)
        {
            StatusChanged?.Invoke(status);
        }
    }

    /// <summary>Arms a timer for the end of a running trial, so the change is reported without a restart.</summary>
    private void ScheduleTrialEnd()
    {
        var status = Status;
        if (status.State != LicenseStateKind.TrialActive)
        {
            _trialTimer.Change(Timeout.Infinite, Timeout.Infinite);
            return;
        }

        // One second past the end so Status reads as ended when the timer fires; an end already
        // past fires at once. Example: trial ends in 2 days, the timer fires after 2 days and 1
        // second.
        var due = status.TrialEndsUtc - _now() + TimeSpan.FromSeconds(1);
        // Timer periods are limited to about 49 days; the trial is far shorter.
        _trialTimer.Change(due < TimeSpan.Zero ? TimeSpan.Zero : due, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Reads the state, starting the trial on the first run. The last-seen time only moves
    /// forward.
    /// </summary>
    private PersistedLicenseState LoadState()
    {
        PersistedLicenseState? state = null;
        try
        {
            if (File.Exists(_statePath))
            {
                state = JsonSerializer.Deserialize<PersistedLicenseState>(File.ReadAllText(_statePath), StateOptions);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.Warning($"Could not read the licence state: {exception.Message}");
        }

        var now = _now();
        // A missing or unreadable file, or one without a trial start, starts the trial now; any
        // licence fields that were read are kept.
        if (state is null || state.TrialStartedUtc == default)
        {
            state = new PersistedLicenseState
            {
                TrialStartedUtc = now,
                LicenseKey = state?.LicenseKey,
                SignedToken = state?.SignedToken,
                LastValidatedUtc = state?.LastValidatedUtc
            };
        }

        // Never moves back, so a clock set back is measured against the later time in Status.
        state.LastSeenUtc = Max(now, state.LastSeenUtc);
        // Saved at once so the trial start is on disk from the first run.
        SaveState(state);
        return state;
    }

    private void SaveState(PersistedLicenseState state)
    {
        try
        {
            var directory = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Written to a temporary file and moved over, so a failed write leaves the previous
            // file rather than a partial one.
            var temporary = _statePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(state, StateOptions));
            File.Move(temporary, _statePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only logged; the in-memory state stays in use until the process ends.
            _logger.Warning($"Could not save the licence state: {exception.Message}");
        }
    }

    /// <summary>
    /// Must copy every property; one left out here is reset on each Update.
    /// </summary>
    private static PersistedLicenseState Copy(PersistedLicenseState state) => new()
    {
        SchemaVersion = state.SchemaVersion,
        TrialStartedUtc = state.TrialStartedUtc,
        LastSeenUtc = state.LastSeenUtc,
        LicenseKey = state.LicenseKey,
        SignedToken = state.SignedToken,
        LastValidatedUtc = state.LastValidatedUtc
    };

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    /// <summary>
    /// SHA-256 of the machine's own identity: the Windows MachineGuid, else /etc/machine-id, else
    /// the machine name.
    /// </summary>
    private static string ComputeMachineId()
    {
        string? identity = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Returns null when the key or value is absent, which falls through to the machine
                // name.
                identity = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            }
            else if (File.Exists("/etc/machine-id"))
            {
                identity = File.ReadAllText("/etc/machine-id").Trim();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            identity = null;
        }

        if (string.IsNullOrWhiteSpace(identity))
        {
            identity = Environment.MachineName;
        }

        // Changing the prefix, the encoding or the source of the identity changes the id, and no
        // stored token verifies for the new id. The result is 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("jaltatec-machine:" + identity)));
    }

    /// <summary>
    /// JSON names are fixed to the API's; AppVersion is null on deactivation.
    /// </summary>
    private sealed record LicenseRequest(
        [property: JsonPropertyName("licenseKey")] string LicenseKey,
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("appVersion")] string? AppVersion,
        [property: JsonPropertyName("majorVersion")] int MajorVersion);

    private sealed record ApiResponse(
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("message")] string? Message);

    /// <summary>
    /// Code is "ok" on success, otherwise the API's error or the code mapped from the status.
    /// </summary>
    private sealed record ApiAnswer(bool Ok, string Code, string? Message, string? Token);
}
