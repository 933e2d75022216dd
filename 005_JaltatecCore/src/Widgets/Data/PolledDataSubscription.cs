using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Core.Widgets.Data;

/// <summary>
/// A subscription that samples on its own loop: once at start, then every interval, and at once
/// after <see cref="Refresh"/> (a network change). A failed sample after a good one keeps the last
/// value, marked Stale with the new error code; before any good sample it reads Unavailable.
/// </summary>
internal sealed class PolledDataSubscription : IWidgetDataSubscription
{
    private readonly Func<CancellationToken, Task<WidgetSnapshot>> _sample;
    private readonly TimeSpan _interval;
    private readonly string _failureCode;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>Max count 1, so several refreshes before the loop wakes give one extra sample.</summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly SystemNetworkChangeMonitor? _monitor;
    private readonly Action? _onNetworkChange;
    private readonly Task _loop;
    private WidgetSnapshot _current = WidgetSnapshot.Loading;
    private int _disposed;

    public PolledDataSubscription(
        Func<CancellationToken, Task<WidgetSnapshot>> sample,
        TimeSpan interval,
        string failureCode,
        SystemNetworkChangeMonitor? monitor = null,
        Action? onNetworkChange = null)
    {
        _sample = sample;
        _interval = interval;
        _failureCode = failureCode;
        _monitor = monitor;
        _onNetworkChange = onNetworkChange;
        if (_monitor is not null)
        {
            _monitor.Changed += OnNetworkChanged;
        }
        _loop = Task.Run(RunAsync);
    }

    public WidgetSnapshot Current => Volatile.Read(ref _current);

    public event Action? Changed;

    public void Refresh()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        try
        {
            if (_wake.CurrentCount == 0)
            {
                _wake.Release();
            }
        }
        catch (SemaphoreFullException)
        {
        }
    }

    private void OnNetworkChanged()
    {
        _onNetworkChange?.Invoke();
        Refresh();
    }

    private async Task RunAsync()
    {
        var token = _stop.Token;
        while (!token.IsCancellationRequested)
        {
            WidgetSnapshot next;
            try
            {
                next = await _sample(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                next = WidgetSnapshot.Unavailable(_failureCode);
            }
            Publish(next);
            try
            {
                await _wake.WaitAsync(_interval, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void Publish(WidgetSnapshot next)
    {
        var previous = Current;
        if (next.Status is WidgetStatus.Unavailable or WidgetStatus.Loading && previous.Payload.HasValue)
        {
            next = previous with { Status = WidgetStatus.Stale, ErrorCode = next.ErrorCode };
        }
        Volatile.Write(ref _current, next);
        Changed?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        if (_monitor is not null)
        {
            _monitor.Changed -= OnNetworkChanged;
        }
        _stop.Cancel();
        await _loop.ConfigureAwait(false);
        _stop.Dispose();
        _wake.Dispose();
    }
}
