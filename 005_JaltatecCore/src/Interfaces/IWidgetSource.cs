using Jaltatec.Widgets.Abstractions;
using WidgetDemand = Jaltatec.Core.Models.WidgetDemand;

namespace Jaltatec.Core.Interfaces;

/// <summary>
/// The data side of one bar module. The host sets its demand; Changed tells views to redraw.
/// </summary>
public interface IWidgetSource : IDisposable
{
    string Id { get; }

    event Action? Changed;

    void SetDemand(WidgetDemand demand);
}

/// <summary>A widget source whose current state views read directly.</summary>
public interface IWidgetSource<TState> : IWidgetSource
{
    TState Current { get; }
}

/// <summary>
/// A source whose snapshots other consumers (such as package widgets reading system data) may
/// share. A consumer holds a demand lease so the source keeps sampling at the highest demand
/// of the host and all open leases.
/// </summary>
public interface ISharedWidgetSnapshotSource
{
    string Id { get; }

    WidgetSnapshot Snapshot { get; }

    event Action? SnapshotChanged;

    ISharedDemandLease AcquireDemand(WidgetDemand demand = WidgetDemand.Off);
}

/// <summary>An open demand on a shared source; disposing it releases the demand.</summary>
public interface ISharedDemandLease : IDisposable
{
    void Set(WidgetDemand demand);
}
