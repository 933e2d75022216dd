using Jaltatec.Core.Widgets.Data;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime;

/// <summary>
/// One widget instance's view of the data broker. Every subscription is authorised through the
/// broker. While the demand is Off the providers are released (sampling pauses) and each
/// subscription keeps its last value; raising the demand subscribes them again. Dispose ends all
/// of them.
/// </summary>
public sealed class WidgetDataClient : IWidgetDataClient, IDisposable
{
    private readonly object _gate = new();
    private readonly WidgetDataBroker _broker;
    private readonly WidgetManifest _manifest;
    private readonly List<Subscription> _subscriptions = [];
    private WidgetDemand _demand;
    private bool _disposed;

    internal WidgetDataClient(WidgetDataBroker broker, WidgetManifest manifest, string instanceId)
    {
        _broker = broker;
        _manifest = manifest;
    }

    public void SetDemand(WidgetDemand demand)
    {
        Subscription[] affected;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            var wasOff = _demand == WidgetDemand.Off;
            _demand = demand;
            // Only a change between Off and on touches the providers.
            if (wasOff == (demand == WidgetDemand.Off))
            {
                return;
            }
            affected = [.. _subscriptions];
        }
        foreach (var subscription in affected)
        {
            if (demand == WidgetDemand.Off)
            {
                Observe(subscription.PauseAsync());
            }
            else
            {
                Observe(subscription.ResumeAsync(CancellationToken.None));
            }
        }
    }

    public async ValueTask<IWidgetDataSubscription> SubscribeAsync(WidgetDataQuery query, CancellationToken cancellationToken)
    {
        var permission = _broker.Authorize(_manifest, query.Capability);
        var provider = _broker.Provider(query.Capability);
        var subscription = new Subscription(this, provider, query, permission);
        bool active;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _subscriptions.Add(subscription);
            active = _demand != WidgetDemand.Off;
        }
        if (active)
        {
            try
            {
                await subscription.ResumeAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                await subscription.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
        return subscription;
    }

    public void Dispose()
    {
        Subscription[] open;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            open = [.. _subscriptions];
            _subscriptions.Clear();
        }
        foreach (var subscription in open)
        {
            subscription.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    private void Remove(Subscription subscription)
    {
        lock (_gate)
        {
            _subscriptions.Remove(subscription);
        }
    }

    private void Observe(Task operation)
    {
        operation.ContinueWith(
            task => _broker.Log(_manifest.Id, "Data subscription failed: " + task.Exception!.GetBaseException().Message, WidgetLogLevel.Error),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Stays valid across pauses: it forwards the provider's subscription while one is open and
    /// otherwise keeps the last snapshot it saw.
    /// </summary>
    private sealed class Subscription(WidgetDataClient owner, IDataProvider provider, WidgetDataQuery query, WidgetPermission permission)
        : IWidgetDataSubscription
    {
        private readonly SemaphoreSlim _gate = new(1, 1);
        private IWidgetDataSubscription? _inner;
        private WidgetSnapshot _last = WidgetSnapshot.Loading;
        private bool _disposed;

        public WidgetSnapshot Current => Volatile.Read(ref _inner)?.Current ?? Volatile.Read(ref _last);

        public event Action? Changed;

        public async Task ResumeAsync(CancellationToken cancellationToken)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_disposed || _inner is not null)
                {
                    return;
                }
                var inner = await provider.SubscribeAsync(query, permission, cancellationToken).ConfigureAwait(false);
                inner.Changed += OnInnerChanged;
                Volatile.Write(ref _inner, inner);
            }
            finally
            {
                _gate.Release();
            }
            Changed?.Invoke();
        }

        public async Task PauseAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await ReleaseInnerAsync().ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task ReleaseInnerAsync()
        {
            if (_inner is not { } inner)
            {
                return;
            }
            inner.Changed -= OnInnerChanged;
            Volatile.Write(ref _last, inner.Current);
            Volatile.Write(ref _inner, null);
            await inner.DisposeAsync().ConfigureAwait(false);
        }

        private void OnInnerChanged() => Changed?.Invoke();

        public async ValueTask DisposeAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                await ReleaseInnerAsync().ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
            owner.Remove(this);
        }
    }
}
