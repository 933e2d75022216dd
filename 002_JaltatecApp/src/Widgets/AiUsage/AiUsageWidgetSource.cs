/*
 * Keeps AI usage data current for a widget. A one-shot dispatcher timer, demand changes and
 * configuration changes all lead into FetchAsync, which calls the usage service and replaces
 * Entry. Only one request runs at a time, tracked by _request. Schedule re-arms the timer from the
 * last attempt time plus RefreshMinutes. Every state change raises Changed so views can re-read
 * Entry and Options.
 */
using Jaltatec.Core.AiUsage;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Dispatching;

namespace Jaltatec_App.Widgets.AiUsage;

internal sealed class AiUsageWidgetSource : IWidgetSource, IDisposable
{
    private readonly IAiUsageService _service;
    private readonly DispatcherQueueTimer _timer;
    private CancellationTokenSource? _request;
    private bool _enabled;
    /// <summary>
    /// Starts as "codex", the same provider as the initial Entry.
    /// </summary>
    private string _selectedProviderId = "codex";

    public AiUsageWidgetSource(IAiUsageService service, DispatcherQueue dispatcher)
    {
        _service = service;
        _timer = dispatcher.CreateTimer();
        // The timer is non-repeating, so each tick runs one FetchAsync, and a fetch that proceeds
        // re-arms the timer through Schedule.
        _timer.IsRepeating = false;
        _timer.Tick += (_, _) => _ = FetchAsync(force: false);
    }

    public string Id => "aiUsage";

    public AiUsageOptions Options { get; private set; } = new();

    public AiUsageEntry Entry { get; private set; } = new(
        AiUsageSnapshot.Empty,
        "codex",
        null);

    public event Action? Changed;

    public event Action? SettingsRequested;

    public event Action<string>? ProviderPinned;

    public void RequestSettings()
    {
        SettingsRequested?.Invoke();
    }

    public void Configure(AiUsageOptions options)
    {
        // Null input becomes the default options. Comparing after Normalize means equivalent input
        // causes no work.
        AiUsageOptions resolved = (options ?? new AiUsageOptions()).Normalize();
        if (Options.ValueEquals(resolved))
        {
            return;
        }

        // True when the enabled providers differ (ignoring case, by position) or any account
        // differs in count or position. Only these changes force an immediate fetch. Other
        // changes, such as the interval, just reschedule.
        bool providerChanged = !Options.EnabledProviders.SequenceEqual(
                resolved.EnabledProviders,
                StringComparer.OrdinalIgnoreCase) ||
            Options.Accounts.Count != resolved.Accounts.Count ||
            !Options.Accounts.Zip(resolved.Accounts)
                .All(static pair => pair.First.ValueEquals(pair.Second));
        Options = resolved;
        // An enabled BarProvider becomes the selection. Otherwise the current selection is kept if
        // it is still enabled, else the first enabled provider is used.
        if (Options.EnabledProviders.Contains(Options.BarProvider, StringComparer.OrdinalIgnoreCase))
        {
            _selectedProviderId = Options.BarProvider;
        }
        else if (!Options.EnabledProviders.Contains(
            _selectedProviderId,
            StringComparer.OrdinalIgnoreCase))
        {
            _selectedProviderId = Options.EnabledProviders[0];
        }

        Entry = Entry with { SelectedProviderId = _selectedProviderId };
        Changed?.Invoke();
        if (providerChanged && _enabled)
        {
            _ = FetchAsync(force: true);
        }
        else
        {
            Schedule();
        }
    }

    public void SelectProvider(string providerId)
    {
        if (!Options.EnabledProviders.Contains(providerId, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // Fires on every accepted selection, even a repeat one. It passes the canonical Id when
        // Find knows the provider, otherwise the raw argument.
        ProviderPinned?.Invoke(AiProviderIds.Find(providerId)?.Id ?? providerId);
        if (string.Equals(_selectedProviderId, providerId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _selectedProviderId = providerId;
        Entry = Entry with { SelectedProviderId = _selectedProviderId };
        Changed?.Invoke();
    }

    public string ResolveBarProviderId()
    {
        // The order is: an explicit enabled BarProvider that is not "auto"; then the selection if
        // its snapshot is Ok; then the first enabled provider that is Ok; then the selection
        // regardless.
        if (!string.Equals(Options.BarProvider, "auto", StringComparison.OrdinalIgnoreCase) &&
            Options.EnabledProviders.Contains(Options.BarProvider, StringComparer.OrdinalIgnoreCase))
        {
            return Options.BarProvider;
        }

        if (Entry.Snapshot.Providers.TryGetValue(_selectedProviderId, out AiProviderSnapshot? selected) &&
            selected.Ok)
        {
            return _selectedProviderId;
        }

        foreach (string providerId in Options.EnabledProviders)
        {
            if (Entry.Snapshot.Providers.TryGetValue(providerId, out AiProviderSnapshot? value) &&
                value.Ok)
            {
                return providerId;
            }
        }

        return _selectedProviderId;
    }

    public void SetDemand(WidgetDemand demand)
    {
        bool next = demand != WidgetDemand.None;
        if (_enabled == next)
        {
            return;
        }

        _enabled = next;
        if (!next)
        {
            // FetchAsync's finally block clears _request. Schedule then leaves the timer stopped
            // because _enabled is false.
            _request?.Cancel();
        }

        Schedule();
    }

    public Task RefreshAsync()
    {
        return FetchAsync(force: true);
    }

    private void Schedule()
    {
        _timer.Stop();
        // Stopping first keeps at most one tick pending. No tick is armed during a request,
        // because FetchAsync reschedules when it finishes.
        if (!_enabled || _request is not null)
        {
            return;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        TimeSpan interval = TimeSpan.FromMinutes(Options.RefreshMinutes);
        // With RefreshMinutes 5 and an attempt 3 minutes ago, the interval is 2 minutes. With no
        // attempt yet, the tick comes 5 minutes from now. If the due time has passed, it fires
        // after 1 ms.
        DateTimeOffset due = (Entry.AttemptedAt ?? now) + interval;
        _timer.Interval = due > now ? due - now : TimeSpan.FromMilliseconds(1);
        _timer.Start();
    }

    private async Task FetchAsync(bool force)
    {
        if (!_enabled || _request is not null)
        {
            return;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        TimeSpan interval = TimeSpan.FromMinutes(Options.RefreshMinutes);
        // A tick that comes early only reschedules. A forced refresh skips this check.
        if (!force &&
            Entry.AttemptedAt is { } previous &&
            now - previous < interval)
        {
            Schedule();
            return;
        }

        // When offline, the attempt time is still recorded without calling the service, so the
        // retry waits a full interval and the old snapshot stays.
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
        {
            Entry = Entry with
            {
                AttemptedAt = now,
                IsLoading = false,
            };
            Changed?.Invoke();
            Schedule();
            return;
        }

        var cts = new CancellationTokenSource();
        // Setting _request before the await blocks both concurrent fetches and Schedule.
        _request = cts;
        Entry = Entry with { IsLoading = true };
        Changed?.Invoke();
        try
        {
            List<string> providers = Options.EnabledProviders.ToList();
            var snapshot = await _service.FetchAllAsync(providers, Options.Accounts, cts.Token);
            // This runs only before any attempt has been recorded. If the selection is missing or
            // not Ok, the first enabled provider reporting Ok takes its place, and later fetches
            // keep the selection.
            if (Entry.AttemptedAt is null &&
                (!snapshot.Providers.TryGetValue(_selectedProviderId, out AiProviderSnapshot? selected) ||
                 !selected.Ok))
            {
                string? preferred = providers.FirstOrDefault(id =>
                    snapshot.Providers.TryGetValue(id, out AiProviderSnapshot? value) && value.Ok);
                if (preferred is not null)
                {
                    _selectedProviderId = preferred;
                }
            }

            // IsLoading defaults to false here. The attempt time is taken after the await
            // completes.
            Entry = new AiUsageEntry(
                snapshot,
                _selectedProviderId,
                DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Cancellation through this request's own token keeps the old snapshot and attempt
            // time. Other exceptions are not caught, but the finally block still runs.
            Entry = Entry with { IsLoading = false };
        }
        finally
        {
            // The reference check clears _request only if it still belongs to this request.
            if (ReferenceEquals(_request, cts))
            {
                _request = null;
            }

            cts.Dispose();
            Changed?.Invoke();
            Schedule();
        }
    }

    public void Dispose()
    {
        // Clearing _enabled first means a running fetch's final Schedule won't restart the timer.
        _enabled = false;
        _timer.Stop();
        _request?.Cancel();
        _request?.Dispose();
    }
}
