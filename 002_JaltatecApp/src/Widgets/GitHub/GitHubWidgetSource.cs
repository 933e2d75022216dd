/*
 * Fetches GitHub data for the widget on a one-shot dispatcher timer and publishes each result as a
 * new GitHubEntry, raising Changed. Demand from SetDemand turns fetching on and off. Configure and
 * token changes can cancel the request in flight and clear the entry. Schedule finds the next due
 * time from the entry's AttemptedAt plus RefreshMinutes. FetchAsync uses _request as an in-flight
 * marker so that only one request runs at a time, and its finally block re-arms the timer after
 * each fetch it starts.
 */
using Jaltatec.Core.GitHub;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.Widgets;
using Microsoft.UI.Dispatching;

namespace Jaltatec_App.Widgets.GitHub;

internal sealed class GitHubWidgetSource : IWidgetSource, IDisposable
{
    private readonly IGitHubService _service;
    private readonly Func<string?> _readToken;
    private readonly DispatcherQueueTimer _timer;
    private CancellationTokenSource? _request;
    private bool _enabled;

    public GitHubOptions Options { get; private set; } = new();
    public GitHubEntry Entry { get; private set; } = new(null, null, null, null);

    public string Id => "github";
    public event Action? Changed;
    public event Action? SettingsRequested;
    public void RequestSettings() => SettingsRequested?.Invoke();

    public GitHubWidgetSource(IGitHubService service, Func<string?> readToken, DispatcherQueue dispatcher)
    {
        _service = service;
        _readToken = readToken;
        _timer = dispatcher.CreateTimer();
        // The timer is not repeating, so every tick needs a later Schedule or an explicit Start to
        // fire again.
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) => _ = FetchAsync(force: false);
    }

    public void Configure(GitHubOptions options)
    {
        var normalized = (options ?? new()).Normalize();
        // Compares against the normalized options, so two inputs that normalize to the same value
        // cause no work.
        if (Options.ValueEquals(normalized)) return;
        // Only these fields change what is fetched. A change to any other field keeps the current
        // entry and only reschedules.
        var changedQuery = Options.Scope != normalized.Scope
            || Options.PersonalFilter != normalized.PersonalFilter
            || Options.ContentFilter != normalized.ContentFilter
            || Options.MaxItemsPerTab != normalized.MaxItemsPerTab
            || Options.IncludeDrafts != normalized.IncludeDrafts
            || Options.OnlyInvolvedInRepositories != normalized.OnlyInvolvedInRepositories
            || !Options.Repositories.SequenceEqual(normalized.Repositories, StringComparer.OrdinalIgnoreCase);
        Options = normalized;
        if (changedQuery)
        {
            _request?.Cancel();
            // A cleared entry has no AttemptedAt, so the following Schedule fires almost at once.
            // While the cancelled request is still running, Schedule does nothing until that
            // request's finally block runs.
            Entry = new(null, null, null, null);
        }
        Changed?.Invoke();
        Schedule();
    }

    public void NotifyTokenChanged()
    {
        _request?.Cancel();
        Entry = new(null, null, null, null);
        Changed?.Invoke();
        // If a cancelled request has not finished yet, FetchAsync returns at once. That request's
        // finally block then schedules a fetch against the cleared entry, which fires after 1 ms.
        if (_enabled) _ = FetchAsync(force: true);
    }

    public void SetDemand(WidgetDemand demand)
    {
        // Any demand other than None enables fetching.
        var enabled = demand != WidgetDemand.None;
        if (_enabled == enabled) return;
        _enabled = enabled;
        if (!enabled) _request?.Cancel();
        Schedule();
    }

    /// <summary>
    /// Forcing skips the interval check and the idle suspension, but not the enabled check, the
    /// in-flight check or the token and repository checks.
    /// </summary>
    public Task RefreshAsync() => FetchAsync(force: true);

    private void Schedule()
    {
        _timer.Stop();
        if (!_enabled || _request is not null) return;
        var now = DateTimeOffset.UtcNow;
        var interval = TimeSpan.FromMinutes(Options.RefreshMinutes);
        var due = Entry.AttemptedAt.HasValue ? Entry.AttemptedAt.Value + interval : now;
        // Example: an attempt at 10:00 with RefreshMinutes 5 gives 2 minutes at 10:03, and 1 ms at
        // 10:07. With no attempt yet, it also gives 1 ms.
        _timer.Interval = due > now ? due - now : TimeSpan.FromMilliseconds(1);
        _timer.Start();
    }

    private async Task FetchAsync(bool force)
    {
        if (!_enabled || _request is not null) return;
        // Copied once, so a Configure call during the await does not mix two option sets into one
        // request.
        var options = Options;
        var now = DateTimeOffset.UtcNow;
        var interval = TimeSpan.FromMinutes(options.RefreshMinutes);
        if (!force && Entry.AttemptedAt is { } attempted && now - attempted < interval)
        {
            Schedule();
            return;
        }

        var token = _readToken();
        if (options.Scope == GitHubScope.Personal && string.IsNullOrWhiteSpace(token))
        {
            // Each precondition error stamps now as AttemptedAt and drops any previous snapshot.
            Entry = new(null, "auth.required", Localization.L.T("github.errorAuthRequired"), now);
            Changed?.Invoke();
            return;
        }
        if (options.Scope == GitHubScope.SelectedRepositories && options.Repositories.Count == 0)
        {
            Entry = new(null, "repos.empty", Localization.L.T("github.errorReposEmpty"), now);
            Changed?.Invoke();
            return;
        }
        if (options.Scope == GitHubScope.SelectedRepositories && options.OnlyInvolvedInRepositories && string.IsNullOrWhiteSpace(token))
        {
            Entry = new(null, "auth.required", Localization.L.T("github.errorAuthRequired"), now);
            Changed?.Invoke();
            return;
        }
        var offline = !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        // A non-forced fetch is skipped once the idle reading is at least 300 seconds, but only if
        // there is already data to show.
        var suspended = !force && IdleWidget.ReadState().Seconds >= 300 && Entry.Snapshot is not null;
        if (offline || suspended)
        {
            if (offline)
            {
                // Offline keeps the old snapshot and AttemptedAt and only changes the error. In
                // both skipped cases the check runs again in one minute.
                Entry = new(Entry.Snapshot, "offline", Localization.L.T("github.errorOffline"), Entry.AttemptedAt);
                Changed?.Invoke();
            }
            _timer.Stop();
            _timer.Interval = TimeSpan.FromMinutes(1);
            _timer.Start();
            return;
        }

        // Stopping the timer first keeps a stale tick from starting a second fetch while this one
        // runs.
        _timer.Stop();
        using var request = new CancellationTokenSource();
        try
        {
            _request = request;
            // Sets the loading flag while keeping the previous snapshot and error visible.
            Entry = Entry with { IsLoading = true };
            Changed?.Invoke();
            var snapshot = await _service.FetchAsync(options, token, request.Token);
            // Checked after the await, so a result that arrives after cancellation is dropped even
            // if the service ignored the token.
            if (request.IsCancellationRequested) return;
            var failed = snapshot.FailedRepositories;
            var partialError = failed is { Count: > 0 }
                ? Localization.L.F("github.errorReposInaccessible", string.Join(", ", failed))
                : null;
            // Repositories that could not be reached do not discard the snapshot. Their names are
            // joined into the error text, for example "a/b, c/d".
            Entry = new(snapshot, partialError is null ? null : "repo.invalid", partialError, now);
            Changed?.Invoke();
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch (GitHubServiceException ex) when (!request.IsCancellationRequested)
        {
            // Service errors keep the last good snapshot and map the error code to text.
            Entry = new(Entry.Snapshot, ex.ErrorCode, FormatError(ex), now);
            Changed?.Invoke();
        }
        catch (Exception)
        {
            if (!request.IsCancellationRequested)
            {
                Entry = new(Entry.Snapshot, "http.error", Localization.L.T("github.errorRefreshFailed"), now);
                Changed?.Invoke();
            }
        }
        finally
        {
            // Clears the in-flight marker only if it still refers to this request, then re-arms
            // the timer from the new AttemptedAt.
            if (ReferenceEquals(_request, request)) _request = null;
            Schedule();
        }
    }

    internal static string FormatError(GitHubServiceException ex) => ex.ErrorCode switch
    {
        "auth.required" => Localization.L.T("github.errorAuthRequired"),
        "auth.invalid" => Localization.L.T("github.errorAuthInvalid"),
        "rate.limit" => Localization.L.T("github.errorRateLimit"),
        "repos.empty" => Localization.L.T("github.errorReposEmpty"),
        "repo.invalid" when !string.IsNullOrWhiteSpace(ex.Message) && ex.Message.Contains('/') => Localization.L.F("github.errorReposInaccessible", ex.Message),
        "repo.invalid" => Localization.L.T("github.errorRepoInvalid"),
        "http.network" or "offline" => Localization.L.T("github.errorOffline"),
        "http.timeout" => Localization.L.T("github.errorTimeout"),
        _ => Localization.L.T("github.errorRefreshFailed"),
    };

    /// <summary>
    /// Disabling through SetDemand cancels a running request and stops the timer, but only when the
    /// source was enabled.
    /// </summary>
    public void Dispose() => SetDemand(WidgetDemand.None);
}
