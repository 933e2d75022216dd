/*
 * Keeps a saved watchlist of symbols and fetches a day quote for each one, caching prices,
 * per-symbol errors and per-range detail quotes. A dispatcher timer ticks every 30 seconds while
 * any demand is set, and it starts a fetch only after the configured interval has passed.
 * SetDemand, RequestRefresh and Add can also start a refresh. RefreshAsync fetches up to four
 * quotes at a time, merges the results into the caches, and signals Changed through Raise before
 * and after the fetch. Watchlist edits are saved through the store and also raise Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jaltatec.Core.Finance;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Microsoft.UI.Dispatching;

namespace Jaltatec_App.Widgets.Finance;

/// <summary>
/// Market data for the finance widgets: the watchlist, quote refresh and cache.
/// Network work is async and never happens during bar layout.
/// </summary>
internal sealed class FinanceWidgetSource : IWidgetSource, IDisposable
{
    /// <summary>
    /// Detail quotes younger than this are served from _details by GetDetailAsync; CachedDetail
    /// ignores the age.
    /// </summary>
    private static readonly TimeSpan DetailCacheTime = TimeSpan.FromMinutes(3);

    private readonly IFinanceService _service;
    private readonly JsonFinanceWatchlistStore _store;
    private readonly DispatcherQueue _dispatcher;
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Case-insensitive keys, so "abc" and "ABC" share one entry.
    /// </summary>
    private readonly Dictionary<string, FinanceQuote> _quotes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string?> _errors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tuple keys use default string equality, so symbol lookups here are case-sensitive, unlike
    /// _quotes and _errors.
    /// </summary>
    private readonly Dictionary<(string Symbol, FinanceRange Range), (FinanceQuote Quote, DateTimeOffset At)> _details = new();
    private List<FinanceWatchItem> _watchlist;
    private TimeSpan _interval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// MinValue makes the first RefreshIfDue call due at once.
    /// </summary>
    private DateTimeOffset _lastRefresh = DateTimeOffset.MinValue;
    /// <summary>
    /// Set from RetryAfter on a non-symbol error; non-forced refreshes are skipped until this time.
    /// </summary>
    private DateTimeOffset _blockedUntil = DateTimeOffset.MinValue;
    private WidgetDemand _demand;
    private CancellationTokenSource? _refreshCancel;

    public FinanceWidgetSource(
        IFinanceService service, JsonFinanceWatchlistStore store,
        DispatcherQueue dispatcher)
    {
        _service = service;
        _store = store;
        _dispatcher = dispatcher;
        // The spread builds a new list that this class edits and saves through Persist.
        _watchlist = [.. store.Load()];

        _timer = dispatcher.CreateTimer();
        // A tick only checks whether a refresh is due; _interval sets the real fetch cadence.
        _timer.Interval = TimeSpan.FromSeconds(30);
        _timer.Tick += (_, _) => RefreshIfDue();
    }

    public string Id => "finance";
    public event Action? Changed;

    public bool IsRefreshing { get; private set; }
    public string? GlobalError { get; private set; }
    public DateTimeOffset? LastUpdated { get; private set; }
    /// <summary>
    /// Builds a new list on each read, pairing each watch item with its cached quote and error, or
    /// null where there is none.
    /// </summary>
    public IReadOnlyList<FinanceEntry> Entries =>
        [.. _watchlist.Select(item => new FinanceEntry(
            item, _quotes.GetValueOrDefault(item.Symbol), _errors.GetValueOrDefault(item.Symbol)))];
    public int Count => _watchlist.Count;

    /// <summary>Applies the configuration; the change takes effect with the next refresh.</summary>
    public void Configure(WidgetSettings widgets)
    {
        // A missing or non-numeric option leaves the interval unchanged; 30 becomes 60 seconds and
        // 7200 becomes 3600.
        if (int.TryParse(widgets.GetOption(Id, "refreshSeconds"), out var seconds))
            _interval = TimeSpan.FromSeconds(Math.Clamp(seconds, 60, 3600));
    }

    public void SetDemand(WidgetDemand demand)
    {
        var previous = _demand;
        _demand = demand;
        if (demand == WidgetDemand.None)
        {
            _timer.Stop();
            return;
        }
        // The timer is restarted only when leaving None, because None is the only state that stops
        // it.
        if (previous == WidgetDemand.None)
            _timer.Start();
        // Opening the popover refreshes if the last attempt is over a minute old, even before the
        // interval. With a 5-minute interval and an attempt 2 minutes ago, it fetches.
        if (demand == WidgetDemand.Popover &&
            DateTimeOffset.Now - _lastRefresh > TimeSpan.FromMinutes(1))
            _ = RefreshAsync();
        else
            RefreshIfDue();
    }

    /// <summary>
    /// Force skips the _blockedUntil wait but is still refused within 10 seconds of the last
    /// attempt.
    /// </summary>
    public void RequestRefresh() => _ = RefreshAsync(force: true);

    private void RefreshIfDue()
    {
        if (DateTimeOffset.Now - _lastRefresh >= _interval)
            _ = RefreshAsync();
    }

    /// <summary>Fetches all watchlist quotes; a transient error keeps the last prices.</summary>
    public async Task RefreshAsync(bool force = false)
    {
        var started = DateTimeOffset.Now;
        if (IsRefreshing || (!force && started < _blockedUntil) ||
            (force && started - _lastRefresh < TimeSpan.FromSeconds(10)))
            return;
        IsRefreshing = true;
        // Records the start of the attempt, not its success, so a failed refresh also delays the
        // next due check.
        _lastRefresh = started;
        // Lets views show IsRefreshing before the network work begins.
        Raise();

        _refreshCancel?.Cancel();
        // The 30-second timeout covers the whole batch; on expiry, pending requests become
        // "timeout" errors.
        var cancel = _refreshCancel = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Snapshot so watchlist edits during the awaits don't change this batch.
        var items = _watchlist.ToList();
        string? global = null;
        // Limits the batch to four concurrent quote requests.
        var gate = new SemaphoreSlim(4);
        var results = await Task.WhenAll(items.Select(async item =>
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var symbol = item.Symbol;
                var quote = await _service.GetQuoteAsync(item.Symbol, FinanceRange.Day, cancel.Token).ConfigureAwait(false);
                return (Symbol: symbol, Quote: (FinanceQuote?)quote, Error: (FinanceServiceException?)null);
            }
            catch (FinanceServiceException ex)
            {
                return (Symbol: item.Symbol, Quote: null, Error: ex);
            }
            catch (OperationCanceledException ex)
            {
                return (Symbol: item.Symbol, Quote: null, Error: new FinanceServiceException("timeout", "The quote request timed out.", ex));
            }
            finally
            {
                gate.Release();
            }
        }).ToList());

        foreach (var result in results)
        {
            if (result.Quote is { } quote)
            {
                _quotes[result.Symbol] = quote;
                _errors.Remove(result.Symbol);
                _details[(result.Symbol, FinanceRange.Day)] = (quote, DateTimeOffset.Now);
            }
            else if (result.Error is { } error)
            {
                // "symbol" errors stay on that entry; every other code marks the whole refresh as
                // offline or rate-limited and keeps the old prices.
                if (error.Code == "symbol")
                    _errors[result.Symbol] = error.Message;
                else
                {
                    // If several entries fail this way, the last result in watchlist order sets
                    // the global state.
                    global = error.Code == "rate" ? "rate" : "offline";
                    if (error.RetryAfter is { } wait)
                        _blockedUntil = DateTimeOffset.Now + wait;
                }
            }
        }

        // Cleared when no non-symbol error occurred, even if every entry failed with a symbol
        // error.
        GlobalError = global;
        // LastUpdated moves only when at least one quote arrived.
        if (results.Any(result => result.Quote is not null))
            LastUpdated = DateTimeOffset.Now;

        IsRefreshing = false;
        Raise();
    }

    /// <summary>Quote for the popover, cached so revisits need no network.</summary>
    public async Task<FinanceQuote> GetDetailAsync(
        string symbol, FinanceRange range, CancellationToken cancellationToken)
    {
        // A hit under 3 minutes old returns without network. Otherwise it fetches and overwrites;
        // a failing fetch throws to the caller and caches nothing.
        if (_details.TryGetValue((symbol, range), out var cached) &&
            DateTimeOffset.Now - cached.At < DetailCacheTime)
            return cached.Quote!;
        var quote = await _service.GetQuoteAsync(symbol, range, cancellationToken);
        _details[(symbol, range)] = (quote, DateTimeOffset.Now);
        return quote;
    }

    public FinanceQuote? CachedDetail(string symbol, FinanceRange range) =>
        _details.TryGetValue((symbol, range), out var cached) ? cached.Quote : null;

    public Task<IReadOnlyList<FinanceSearchResult>> SearchAsync(
        string query, CancellationToken cancellationToken) =>
        _service.SearchAsync(query, cancellationToken);

    public bool Contains(string symbol) =>
        _watchlist.Any(item => string.Equals(item.Symbol, symbol, StringComparison.OrdinalIgnoreCase));

    public bool Add(string symbol, string? name = null)
    {
        var canonical = FinanceWatchlist.NormalizeSymbol(symbol);
        // Rejects symbols the normalizer returns null for, duplicates, and additions past 15
        // entries.
        if (canonical is null || Contains(canonical) || _watchlist.Count >= 15)
            return false;
        _watchlist.Add(new FinanceWatchItem(canonical, name));
        Persist();
        // This forced refresh is dropped if another attempt started under 10 seconds ago.
        _ = RefreshAsync(force: true);
        return true;
    }

    public void Remove(string symbol)
    {
        if (_watchlist.RemoveAll(item =>
                string.Equals(item.Symbol, symbol, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            // Detail cache entries for the symbol are kept.
            _quotes.Remove(symbol);
            _errors.Remove(symbol);
            Persist();
        }
    }

    public void Move(string symbol, int delta)
    {
        var index = _watchlist.FindIndex(item =>
            string.Equals(item.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return;
        // With 5 items, index 0 and delta -1 give target 0, so nothing moves; index 3 and delta 5
        // give target 4.
        var target = Math.Clamp(index + delta, 0, _watchlist.Count - 1);
        if (index == target)
            return;
        var item = _watchlist[index];
        _watchlist.RemoveAt(index);
        _watchlist.Insert(target, item);
        Persist();
    }

    private void Persist()
    {
        try
        {
            _store.Save(_watchlist);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // The in-memory list keeps working for this session.
        }
        Raise();
    }

    private void Raise()
    {
        // Changed handlers always run on the dispatcher thread, because refresh continuations may
        // resume on other threads.
        if (_dispatcher.HasThreadAccess)
            Changed?.Invoke();
        else
            _dispatcher.TryEnqueue(() => Changed?.Invoke());
    }

    public void Dispose()
    {
        _timer.Stop();
        _refreshCancel?.Cancel();
    }
}
