/*
 * Keeps one weather entry per location and refreshes them on a one-shot dispatcher timer.
 * Configure and SetDemand change the settings or the enabled state, then call Schedule, which sets
 * the timer for whichever location is due soonest. When the timer ticks, FetchAsync collects the
 * due locations and fetches them all at once under one cancellation source. It then writes the
 * entries, raises Changed and calls Schedule again from its finally block. While a batch is
 * running, _request is set: Schedule does nothing and FetchAsync returns at once, so only one
 * batch runs at a time.
 */
using Jaltatec_App.Localization;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Core.Weather;
using Jaltatec.Windows.Widgets;
using Microsoft.UI.Dispatching;
using System.Net.NetworkInformation;
using Windows.Devices.Geolocation;

namespace Jaltatec_App.Widgets.Weather;

/// <summary>
/// Per-location weather state: the last good snapshot, the last error, and
/// when a fetch was last attempted.
/// </summary>
internal sealed record WeatherEntry(
    WeatherSnapshot? Snapshot,
    string? Error,
    DateTimeOffset? AttemptedAt);

internal sealed class WeatherWidgetSource : IWidgetSource, IDisposable
{
    /// <summary>
    /// Keyed by location Id with ordinal comparison. A location with no key has never been
    /// attempted, so Schedule and FetchAsync treat it as due now.
    /// </summary>
    private readonly Dictionary<string, WeatherEntry> _entries = new(StringComparer.Ordinal);
    private readonly IWeatherService _service;
    private readonly Func<WeatherLocation, WeatherUnits, CancellationToken, Task<WeatherSnapshot>> _refreshForecast;
    private readonly Func<CancellationToken, Task<WeatherLocation?>> _locate;
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Non-null only while a batch runs; it serves as the busy flag for Schedule and FetchAsync.
    /// </summary>
    private CancellationTokenSource? _request;
    private bool _enabled;

    public string Id => "weather";

    public WeatherOptions Options { get; private set; } = new();

    public WeatherWidgetSource(
        IWeatherService service,
        Func<WeatherLocation, WeatherUnits, CancellationToken, Task<WeatherSnapshot>> refreshForecast,
        Func<CancellationToken, Task<WeatherLocation?>> locate,
        DispatcherQueue dispatcher)
    {
        _service = service;
        _refreshForecast = refreshForecast;
        _locate = locate;
        _timer = dispatcher.CreateTimer();
        _timer.IsRepeating = false;
        // The timer does not repeat, so each tick must be followed by Schedule or the one-minute
        // retry, or no further fetch happens.
        _timer.Tick += (_, _) => _ = FetchAsync();
    }

    public event Action? Changed;

    public event Action? SettingsRequested;

    public void RequestSettings() => SettingsRequested?.Invoke();

    public WeatherEntry? GetEntry(string id) =>
        id is null ? null : _entries.GetValueOrDefault(id);

    public void Configure(WeatherOptions options)
    {
        options ??= new WeatherOptions();
        var unitsChanged = Options.Units != options.Units;
        // When every compared field matches, nothing changes, and neither Changed nor Schedule
        // runs. SequenceEqual compares in order, so a reordered list still counts as a change.
        if (Options.Units == options.Units
            && Options.RefreshMinutes == options.RefreshMinutes
            && Options.BarDisplay == options.BarDisplay
            && Options.PrimaryLocationId == options.PrimaryLocationId
            && Options.ShowFeelsLike == options.ShowFeelsLike
            && Options.ShowHumidity == options.ShowHumidity
            && Options.ShowWind == options.ShowWind
            && Options.Locations.SequenceEqual(options.Locations))
        {
            return;
        }

        // A changed unit or set of locations makes an in-flight forecast stale,
        // so it is abandoned and refetched under the new settings. A mere
        // reordering of the locations does not cancel it.
        var topologyChanged = !Options.Locations.ToHashSet().SetEquals(options.Locations);
        if (unitsChanged || topologyChanged)
        {
            _request?.Cancel();
        }

        // Cached snapshots survive reorderings, but not a removed location --
        // and not a units change, since snapshots are not stored per unit and
        // a stale set would otherwise render in the other unit until the
        // refetch completed.
        foreach (var old in Options.Locations)
        {
            // With locations [A,B] replaced by [B,C] in the same units, only A's entry is dropped.
            // After a units change, the entries for both A and B are dropped.
            if (unitsChanged || !options.Locations.Contains(old))
            {
                _entries.Remove(old.Id);
            }
        }

        // Options is set before Schedule so the next due time uses the new RefreshMinutes.
        Options = options;
        Changed?.Invoke();
        Schedule();
    }

    public void SetDemand(WidgetDemand demand)
    {
        // Any demand other than None enables fetching.
        var enabled = demand != WidgetDemand.None;
        if (_enabled == enabled)
        {
            return;
        }

        _enabled = enabled;
        if (!enabled)
        {
            // Cancelling makes FetchAsync drop its results; its finally block then clears
            // _request, and Schedule leaves the timer stopped.
            _request?.Cancel();
        }
        Schedule();
    }

    public Task RefreshAsync(string id) => FetchAsync(id);

    private void Schedule()
    {
        _timer.Stop();
        // The timer is stopped first, so a disabled source or a running batch never leaves a tick
        // pending.
        if (!_enabled || _request is not null || Options.Locations.Count == 0)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var interval = TimeSpan.FromMinutes(Options.RefreshMinutes);
        // With RefreshMinutes 15, A last attempted 10 minutes ago is due in 5 minutes, and B with
        // no entry is due now. The minimum is now.
        var due = Options.Locations.Min(location =>
        {
            var last = GetEntry(location.Id)?.AttemptedAt;
            return last is { } at ? at + interval : now;
        });
        // A due time at or before now becomes 1 ms, which fires almost at once.
        _timer.Interval = due > now ? due - now : TimeSpan.FromMilliseconds(1);
        _timer.Start();
    }

    private async Task FetchAsync(string? requestedId = null)
    {
        if (!_enabled || _request is not null)
        {
            return;
        }

        var options = Options;
        var now = DateTimeOffset.UtcNow;
        var interval = TimeSpan.FromMinutes(options.RefreshMinutes);
        // A requested id selects only that location, however recent its last attempt. An id not in
        // Locations leaves the array empty.
        var due = options.Locations
            .Where(location => requestedId is not null
                ? location.Id == requestedId
                : GetEntry(location.Id)?.AttemptedAt is not { } at || now - at >= interval)
            .ToArray();
        if (due.Length == 0)
        {
            Schedule();
            return;
        }

        var isOnline = NetworkInterface.GetIsNetworkAvailable();
        // An automatic run is skipped when IdleWidget reports at least 300 seconds and every due
        // location already has a snapshot. Manual refreshes are never skipped.
        var isStarting = requestedId is null
            && IdleWidget.ReadState().Seconds >= 300
            && due.All(location => GetEntry(location.Id)?.Snapshot is not null);
        if (!isOnline || isStarting)
        {
            if (!isOnline)
            {
                foreach (var location in due)
                {
                    var entry = GetEntry(location.Id);
                    // The snapshot and AttemptedAt are kept unchanged, so these locations stay due
                    // and are tried again once the network is back.
                    _entries[location.Id] = new WeatherEntry(entry?.Snapshot, L.T("weather.errorOffline"), entry?.AttemptedAt);
                }
                Changed?.Invoke();
            }
            // While offline, or idle with snapshots already shown, check again in a minute.
            _timer.Stop();
            // Both skip paths set the timer directly instead of calling Schedule, which would find
            // the locations due and fire after 1 ms.
            _timer.Interval = TimeSpan.FromMinutes(1);
            _timer.Start();
            return;
        }

        _timer.Stop();
        using var request = new CancellationTokenSource();
        // Set before the first await, so a tick or RefreshAsync arriving during the batch returns
        // without doing anything.
        _request = request;
        try
        {
            // Fetches run concurrently. A manual request uses _refreshForecast; timed runs use the
            // service.
            var results = await Task.WhenAll(due.Select(location => FetchLocationAsync(
                location,
                options.Units,
                requestedId is not null,
                request.Token)));
            // A cancelled batch discards every result and does not advance any attempt time.
            if (!request.IsCancellationRequested)
            {
                foreach (var (location, snapshot, error) in results)
                {
                    // A failure keeps the last good snapshot; the attempt time
                    // still advances, so the next try waits a full interval.
                    _entries[location.Id] = new WeatherEntry(
                        snapshot ?? GetEntry(location.Id)?.Snapshot,
                        error,
                        now);
                }
                Changed?.Invoke();
            }
        }
        finally
        {
            // Cleared even if something throws, so the busy flag cannot stay set and block all
            // later fetches.
            _request = null;
            Schedule();
        }
    }

    private async Task<(WeatherLocation Location, WeatherSnapshot? Snapshot, string? Error)>
        FetchLocationAsync(
            WeatherLocation location,
            WeatherUnits units,
            bool manual,
            CancellationToken cancellationToken)
    {
        try
        {
            var target = location;
            if (location.IsCurrentLocation)
            {
                // The current location is looked up again on every fetch, but the entry stays
                // keyed by the placeholder location's Id.
                target = await _locate(cancellationToken);
                if (target is null)
                {
                    return (location, null, L.T("weather.errorLocationUnavailable"));
                }
            }

            var snapshot = manual
                ? await _refreshForecast(target, units, cancellationToken)
                : await _service.GetForecastAsync(target, units, cancellationToken);
            return (location, snapshot, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation returns no error text, since FetchAsync discards these results anyway.
            return (location, null, null);
        }
        catch (Exception)
        {
            return (location, null, L.T("weather.errorRefreshFailed"));
        }
    }

    public void Dispose()
    {
        // Turning demand off cancels any running batch and stops the timer through Schedule.
        SetDemand(WidgetDemand.None);
    }
}
