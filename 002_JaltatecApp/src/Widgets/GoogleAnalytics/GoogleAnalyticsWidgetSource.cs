/*
 * Polls a Google Analytics service on two independent dispatcher timers, one for realtime data and
 * one for period reports, and publishes the results as an immutable entry record that the view
 * reads after each Changed event. Each fetch path uses its own cancellation source as an overlap
 * guard, which also blocks rescheduling while a request is in flight. When a request finishes, its
 * finally block clears that source and re-arms the timer from the last attempt time. Option
 * changes go through Configure, which restores cached snapshots for the chosen property and period
 * before refetching, and demand changes start or stop everything. Credential presence is re-read
 * through the injected delegate rather than stored.
 */
using Jaltatec.Core.GoogleAnalytics;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Dispatching;

namespace Jaltatec_App.Widgets.GoogleAnalytics;

/// <summary>
/// Orchestrates Google Analytics realtime and reporting refresh cycles. Best-effort:
/// does not throw; snapshot is available through <see cref="Entry"/> and
/// notifies UI of changes through <see cref="IWidgetSource.Changed"/>.
/// </summary>
internal sealed class GoogleAnalyticsWidgetSource : IWidgetSource, IDisposable
{
    private readonly IGoogleAnalyticsService _service;
    /// <summary>
    /// Called on fetches, demand changes and credential checks, so added or removed credentials
    /// take effect without rebuilding the source; an empty or whitespace result means no
    /// credentials.
    /// </summary>
    private readonly Func<string> _readServiceAccountJson;
    /// <summary>
    /// Both timers are one-shot. Each tick starts one fetch, and the fetch re-arms its timer when
    /// it ends, so the interval runs from the moment the last attempt completed rather than at a
    /// fixed cadence.
    /// </summary>
    private readonly DispatcherQueueTimer _realtimeTimer;
    private readonly DispatcherQueueTimer _reportTimer;

    /// <summary>
    /// Non-null while a fetch of that kind is in flight; it both cancels that request and acts as
    /// the overlap guard that the Fetch and Schedule methods check.
    /// </summary>
    private CancellationTokenSource? _realtimeCts;
    private CancellationTokenSource? _reportCts;
    /// <summary>
    /// Set only by SetDemand and Dispose; when false, both Schedule methods leave the timers
    /// stopped and both Fetch methods return immediately.
    /// </summary>
    private bool _enabled;

    // Caches keyed by propertyId so switching properties shows the last known data right away
    private readonly Dictionary<string, GaRealtimeSnapshot> _realtimeCache = new(StringComparer.Ordinal);
    /// <summary>
    /// The key pairs property id with period, so switching back to an earlier period for the same
    /// property restores that period's snapshot at once, before any refetch.
    /// </summary>
    private readonly Dictionary<(string, GoogleAnalyticsPeriod), GaReportSnapshot> _reportCache = [];

    public string Id => "googleAnalytics";
    public GoogleAnalyticsOptions Options { get; private set; } = new();
    /// <summary>
    /// Starts with no data and no attempt times, so once demand arrives both timers fire after the
    /// 50 ms minimum delay.
    /// </summary>
    public GoogleAnalyticsEntry Entry { get; private set; } = new(null, null, false, null, null, null, null);

    public event Action? Changed;
    public event Action? SettingsRequested;
    public event Action<GoogleAnalyticsOptions>? OptionsChanged;

    public GoogleAnalyticsWidgetSource(
        IGoogleAnalyticsService service,
        Func<string> readServiceAccountJson,
        DispatcherQueue dispatcher)
    {
        _service = service;
        _readServiceAccountJson = readServiceAccountJson;

        _realtimeTimer = dispatcher.CreateTimer();
        _realtimeTimer.IsRepeating = false;
        // force: false lets a timer-driven fetch skip the network call when the user is idle and
        // data is already shown.
        _realtimeTimer.Tick += (_, _) => _ = FetchRealtimeAsync(force: false);

        _reportTimer = dispatcher.CreateTimer();
        _reportTimer.IsRepeating = false;
        _reportTimer.Tick += (_, _) => _ = FetchReportAsync(force: false);
    }

    public void RequestSettings() => SettingsRequested?.Invoke();

    /// <summary>Applies configuration changed via settings. Refreshes if active property or period changed.</summary>
    public void Configure(GoogleAnalyticsOptions options)
    {
        // Null becomes the defaults, and normalizing before the equality check makes a repeat of
        // the current settings a no-op: no event, no reschedule.
        var normalized = (options ?? new GoogleAnalyticsOptions()).Normalize();
        if (Options.ValueEquals(normalized)) return;

        // A change is judged by the resolved active property, and two null ids, meaning no usable
        // property before or after, count as unchanged.
        var oldPropId = Options.GetActiveProperty()?.PropertyId;
        var newPropId = normalized.GetActiveProperty()?.PropertyId;
        bool propertyChanged = !string.Equals(oldPropId, newPropId, StringComparison.Ordinal);
        bool periodChanged = Options.SelectedPeriod != normalized.SelectedPeriod;

        Options = normalized;

        // This cancels in-flight fetches, whose results belong to the old property or period.
        if (propertyChanged || periodChanged)
        {
            // Restore cached snapshots for the new property and period, if any
            ApplyCachedOrReset();
        }

        Changed?.Invoke();
        // If a cancelled fetch has not yet unwound, these calls and the forced fetches below
        // return early. That fetch's finally then re-arms the timer, and because
        // ApplyCachedOrReset cleared the attempt times, the timer fires after 50 ms.
        ScheduleRealtime();
        ScheduleReport();

        if (_enabled && (propertyChanged || periodChanged))
        {
            // Realtime data depends only on the property, so a change of period alone refetches
            // just the report.
            if (propertyChanged) _ = FetchRealtimeAsync(force: true);
            _ = FetchReportAsync(force: true);
        }
    }

    /// <summary>Switches the selected property and loads from cache or live.</summary>
    public void SelectProperty(string propertyId)
    {
        var normalized = GoogleAnalyticsPropertyConfig.NormalizePropertyId(propertyId);
        // Ignores empty ids and a reselection of the current property, so neither raises any
        // event.
        if (string.IsNullOrEmpty(normalized) || string.Equals(Options.SelectedPropertyId, normalized, StringComparison.Ordinal)) return;
        // Rebuilds the options with every field carried over except the selection, re-normalizing
        // the property list.
        var next = new GoogleAnalyticsOptions
        {
            Properties = [.. Options.Properties.Select(p => p.Normalize())],
            SelectedPropertyId = normalized,
            SelectedPeriod = Options.SelectedPeriod,
            BarMode = Options.BarMode,
            RealtimeRefreshSeconds = Options.RealtimeRefreshSeconds,
            ReportRefreshMinutes = Options.ReportRefreshMinutes,
        }.Normalize();
        Configure(next);                                       // Configure handles property-change invalidation
        // Raised after Configure, so listeners persist options that are already applied.
        OptionsChanged?.Invoke(next);                           // let the view / app persist the change
    }

    /// <summary>Switches the reporting period and reloads the report cache.</summary>
    public void SelectPeriod(GoogleAnalyticsPeriod period)
    {
        if (Options.SelectedPeriod == period) return;
        var next = new GoogleAnalyticsOptions
        {
            Properties = [.. Options.Properties.Select(p => p.Normalize())],
            SelectedPropertyId = Options.SelectedPropertyId,
            SelectedPeriod = period,
            BarMode = Options.BarMode,
            RealtimeRefreshSeconds = Options.RealtimeRefreshSeconds,
            ReportRefreshMinutes = Options.ReportRefreshMinutes,
        }.Normalize();
        Configure(next);                                       // Configure handles period-change reload
        OptionsChanged?.Invoke(next);                           // let the view / app persist the change
    }

    /// <summary>Resets data and HasCredentials state after the user adds or removes the Service Account.</summary>
    public void NotifyCredentialsChanged()
    {
        // Drops all in-flight work and cached data and publishes a blank entry, so nothing fetched
        // earlier stays on screen.
        _realtimeCts?.Cancel();
        _reportCts?.Cancel();
        _realtimeCache.Clear();
        _reportCache.Clear();

        var hasCredentials = !string.IsNullOrWhiteSpace(_readServiceAccountJson());
        Entry = new GoogleAnalyticsEntry(null, null, hasCredentials, null, null, null, null);
        Changed?.Invoke();

        // Forced fetches that find a cancelled request still unwinding return early; that
        // request's finally reschedules instead.
        if (_enabled) _ = RefreshAsync();
    }

    public void SetDemand(WidgetDemand demand)
    {
        // Any demand other than None counts as active, and calls that do not change activity are
        // ignored.
        bool active = demand != WidgetDemand.None;
        if (_enabled == active) return;
        _enabled = active;

        // Deactivating keeps Entry and the caches, so reactivation shows the last data
        // immediately.
        if (!active)
        {
            _realtimeCts?.Cancel();
            _reportCts?.Cancel();
            _realtimeTimer.Stop();
            _reportTimer.Stop();
            return;
        }

        var hasCredentials = !string.IsNullOrWhiteSpace(_readServiceAccountJson());
        // On activation only the credential flag is refreshed; scheduling then works from the
        // stored attempt times, so an overdue source fires after 50 ms.
        Entry = Entry with { HasCredentials = hasCredentials };
        Changed?.Invoke();
        ScheduleRealtime();
        ScheduleReport();
    }

    public async Task RefreshAsync()
    {
        // Both fetches run concurrently on the dispatcher, and each still returns at once if the
        // source is disabled or already fetching.
        await Task.WhenAll(FetchRealtimeAsync(force: true), FetchReportAsync(force: true));
    }

    private void ApplyCachedOrReset()
    {
        _realtimeCts?.Cancel();
        _reportCts?.Cancel();

        var hasCredentials = !string.IsNullOrWhiteSpace(_readServiceAccountJson());
        var activeProp = Options.GetActiveProperty();
        GaRealtimeSnapshot? cachedRt = null;
        GaReportSnapshot? cachedRp = null;
        if (activeProp is not null)
        {
            _realtimeCache.TryGetValue(activeProp.PropertyId, out cachedRt);
            _reportCache.TryGetValue((activeProp.PropertyId, Options.SelectedPeriod), out cachedRp);
        }

        // Errors and attempt times are cleared, so the schedulers treat the new selection as never
        // attempted.
        Entry = new GoogleAnalyticsEntry(cachedRt, cachedRp, hasCredentials, null, null, null, null);
    }

    private void ScheduleRealtime()
    {
        _realtimeTimer.Stop();
        // While a fetch is running, its finally calls back here when it finishes.
        if (!_enabled || _realtimeCts is not null) return;

        var now = DateTimeOffset.UtcNow;
        var interval = TimeSpan.FromSeconds(Options.RealtimeRefreshSeconds);
        // Example: with a 30 s setting, a last attempt at t and now at t+12 s, the interval is 18
        // s. A source that was never attempted or is overdue waits the 50 ms minimum.
        var nextAttempt = Entry.RealtimeAttemptedAt is { } last ? last + interval : now;
        _realtimeTimer.Interval = nextAttempt > now ? nextAttempt - now : TimeSpan.FromMilliseconds(50);
        _realtimeTimer.Start();
    }

    private void ScheduleReport()
    {
        _reportTimer.Stop();
        if (!_enabled || _reportCts is not null) return;

        var now = DateTimeOffset.UtcNow;
        // Same calculation in minutes: with a 15-minute setting and a last attempt 20 minutes ago,
        // the delay is 50 ms.
        var interval = TimeSpan.FromMinutes(Options.ReportRefreshMinutes);
        var nextAttempt = Entry.ReportAttemptedAt is { } last ? last + interval : now;
        _reportTimer.Interval = nextAttempt > now ? nextAttempt - now : TimeSpan.FromMilliseconds(50);
        _reportTimer.Start();
    }

    private async Task FetchRealtimeAsync(bool force)
    {
        // This guard also turns a forced refresh into a no-op while a fetch of the same kind is
        // running.
        if (!_enabled || _realtimeCts is not null) return;

        var serviceAccountJson = _readServiceAccountJson();
        var activeProp = Options.GetActiveProperty();
        var now = DateTimeOffset.UtcNow;

        // Missing credentials take precedence over a missing property when the error code is
        // chosen. Stamping the attempt time makes the timer wait a full interval before checking
        // again.
        if (string.IsNullOrWhiteSpace(serviceAccountJson) || activeProp is null)
        {
            Entry = Entry with
            {
                HasCredentials = !string.IsNullOrWhiteSpace(serviceAccountJson),
                ErrorCode = string.IsNullOrWhiteSpace(serviceAccountJson) ? "auth.required" : "property.required",
                ErrorMessage = string.IsNullOrWhiteSpace(serviceAccountJson)
                    ? Localization.L.T("ga.errorAuthRequired")
                    : Localization.L.T("ga.errorPropertyRequired"),
                RealtimeAttemptedAt = now,
            };
            Changed?.Invoke();
            return;
        }

        // The idle skip applies only to timer-driven fetches, only after 300 idle seconds and only
        // while a snapshot is shown, whereas an offline network skips even forced fetches; neither
        // case raises Changed.
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ||
            (!force && Jaltatec.Windows.Widgets.IdleWidget.ReadState().Seconds >= 300 && Entry.Realtime is not null))
        {
            // Offline or idle: keep the last snapshot on screen. Still mark the attempt so the timer
            // re-arms at the normal interval and we don't re-evaluate every 50ms in a busy loop.
            Entry = Entry with { RealtimeAttemptedAt = now };
            ScheduleRealtime();
            return;
        }

        // Registering the source before the await blocks overlapping ticks and lets Configure,
        // NotifyCredentialsChanged, SetDemand and Dispose cancel this request.
        var cts = new CancellationTokenSource();
        _realtimeCts = cts;
        Entry = Entry with { HasCredentials = true, IsLoading = true };
        Changed?.Invoke();

        try
        {
            // ConfigureAwait(true) resumes on the dispatcher thread, where Entry, the caches and
            // the timers are touched.
            var result = await _service.FetchRealtimeAsync(serviceAccountJson, activeProp.PropertyId, cts.Token).ConfigureAwait(true);
            // A cancelled request's result is discarded even if it arrived, because Entry may now
            // describe another property.
            if (cts.IsCancellationRequested) return;
            if (result.IsSuccess && result.Value is { } snapshot)
            {
                // Cached under the property captured before the await, not whatever is selected
                // now.
                _realtimeCache[activeProp.PropertyId] = snapshot;
                Entry = Entry with
                {
                    Realtime = snapshot,
                    ErrorCode = null,
                    ErrorMessage = null,
                    RealtimeAttemptedAt = DateTimeOffset.UtcNow,
                    IsLoading = _reportCts is not null,
                };
            }
            else
            {
                // On failure the previous snapshot stays visible. The error fields are shared with
                // the report path, so a later success in either path clears an error set by the
                // other.
                Entry = Entry with
                {
                    ErrorCode = result.ErrorCode,
                    ErrorMessage = result.ErrorMessage,
                    RealtimeAttemptedAt = DateTimeOffset.UtcNow,
                    IsLoading = _reportCts is not null,
                };
            }
            Changed?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // cancelled
        }
        finally
        {
            // Clear the guard only if it still holds this request's source, then reschedule from
            // the attempt time just recorded.
            if (ReferenceEquals(_realtimeCts, cts))
                _realtimeCts = null;
            cts.Dispose();
            ScheduleRealtime();
        }
    }

    private async Task FetchReportAsync(bool force)
    {
        if (!_enabled || _reportCts is not null) return;

        var serviceAccountJson = _readServiceAccountJson();
        var activeProp = Options.GetActiveProperty();
        // The period is captured before the await, so the result is cached under the period it was
        // fetched for.
        var period = Options.SelectedPeriod;
        var now = DateTimeOffset.UtcNow;

        if (string.IsNullOrWhiteSpace(serviceAccountJson) || activeProp is null)
        {
            // Unlike the realtime path, this sets no error; only the credential flag and the
            // attempt time change.
            Entry = Entry with
            {
                HasCredentials = !string.IsNullOrWhiteSpace(serviceAccountJson),
                ReportAttemptedAt = now,
            };
            Changed?.Invoke();
            return;
        }

        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ||
            (!force && Jaltatec.Windows.Widgets.IdleWidget.ReadState().Seconds >= 300 && Entry.Report is not null))
        {
            Entry = Entry with { ReportAttemptedAt = now };
            ScheduleReport();
            return;
        }

        var cts = new CancellationTokenSource();
        _reportCts = cts;
        Entry = Entry with { HasCredentials = true, IsLoading = true };
        Changed?.Invoke();

        try
        {
            // Resumes on the dispatcher thread for the same reason as the realtime fetch.
            var result = await _service.FetchReportAsync(serviceAccountJson, activeProp.PropertyId, period, cts.Token).ConfigureAwait(true);
            if (cts.IsCancellationRequested) return;
            if (result.IsSuccess && result.Value is { } snapshot)
            {
                // Keyed by the property and period captured before the await.
                _reportCache[(activeProp.PropertyId, period)] = snapshot;
                Entry = Entry with
                {
                    Report = snapshot,
                    ErrorCode = null,
                    ErrorMessage = null,
                    ReportAttemptedAt = DateTimeOffset.UtcNow,
                    IsLoading = _realtimeCts is not null,
                };
            }
            else
            {
                // IsLoading stays true while a realtime fetch is still in flight.
                Entry = Entry with
                {
                    ErrorCode = result.ErrorCode,
                    ErrorMessage = result.ErrorMessage,
                    ReportAttemptedAt = DateTimeOffset.UtcNow,
                    IsLoading = _realtimeCts is not null,
                };
            }
            Changed?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // cancelled
        }
        finally
        {
            // Same guard release and reschedule as the realtime path.
            if (ReferenceEquals(_reportCts, cts))
                _reportCts = null;
            cts.Dispose();
            ScheduleReport();
        }
    }

    public void Dispose()
    {
        _realtimeTimer.Stop();
        _reportTimer.Stop();
        // Disabling before cancelling means any fetch that unwinds afterwards finds the source
        // disabled, and its Schedule call leaves the timer stopped.
        _enabled = false;
        _realtimeCts?.Cancel();
        _reportCts?.Cancel();
        _realtimeCts?.Dispose();
        _reportCts?.Dispose();
    }
}
