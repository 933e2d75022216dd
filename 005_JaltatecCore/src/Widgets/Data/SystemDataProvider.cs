using Jaltatec.Core.Interfaces;
using Jaltatec.Widgets.Abstractions;
using WidgetDemand = Jaltatec.Core.Models.WidgetDemand;

namespace Jaltatec.Core.Widgets.Data;

/// <summary>
/// Shares a native widget's snapshots with package widgets under a <c>system.*</c> capability.
/// While subscribed it holds a demand lease on the source, so the source keeps sampling even when
/// its own bar module is hidden.
/// </summary>
public sealed class SystemDataProvider : IDataProvider
{
    /// <summary>
    /// The order <see cref="CreateAll"/> expects its sources in. Sources are matched by position,
    /// not by their ids (the traffic source is "networkTraffic" but serves system.network).
    /// </summary>
    public static IReadOnlyList<string> Capabilities { get; } =
    [
        "system.cpu", "system.memory", "system.network", "system.disk", "system.uptime", "system.battery",
        "system.volume", "system.media", "system.gpu", "system.bluetooth", "system.privacy", "system.focus",
        "system.keyboard", "system.idle",
    ];

    private readonly ISharedWidgetSnapshotSource _source;

    public SystemDataProvider(string capability, ISharedWidgetSnapshotSource source)
    {
        Capability = capability;
        _source = source;
    }

    public string Capability { get; }

    /// <summary>One provider per source, in the order of <see cref="Capabilities"/>.</summary>
    public static IReadOnlyList<IDataProvider> CreateAll(params ISharedWidgetSnapshotSource[] sources)
    {
        return sources.Select((source, index) => (IDataProvider)new SystemDataProvider(Capabilities[index], source)).ToArray();
    }

    public bool Supports(string capability) => capability == Capability;

    public ValueTask<IWidgetDataSubscription> SubscribeAsync(
        WidgetDataQuery query,
        WidgetPermission permission,
        CancellationToken cancellationToken)
    {
        DataParameters.RequireSchema(query, Capability);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IWidgetDataSubscription>(new Subscription(_source));
    }

    private sealed class Subscription : IWidgetDataSubscription
    {
        private readonly ISharedWidgetSnapshotSource _source;
        private readonly ISharedDemandLease _lease;
        private int _disposed;

        public Subscription(ISharedWidgetSnapshotSource source)
        {
            _source = source;
            _source.SnapshotChanged += OnSnapshotChanged;
            _lease = source.AcquireDemand(WidgetDemand.Bar);
        }

        public WidgetSnapshot Current => _source.Snapshot;

        public event Action? Changed;

        private void OnSnapshotChanged() => Changed?.Invoke();

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _source.SnapshotChanged -= OnSnapshotChanged;
                _lease.Dispose();
            }
            return ValueTask.CompletedTask;
        }
    }
}
