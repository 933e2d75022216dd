using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Widgets.Abstractions;
using WidgetDemand = Jaltatec.Core.Models.WidgetDemand;

namespace Jaltatec.Core.Widgets;

/// <summary>Publishes an existing sub-cycle state object in the same immutable snapshot form as native widgets.</summary>
public sealed class StateBridgeSource<TState> : IWidgetSource<TState>, ISharedWidgetSnapshotSource
	where TState : class
{
	private TState _current;
	private WidgetSnapshot _snapshot = WidgetSnapshot.Loading;

	public StateBridgeSource(string id, TState initial)
	{
		Id = id;
		_current = initial;
	}

	public string Id { get; }
	public TState Current => Volatile.Read(ref _current);
	public WidgetSnapshot Snapshot => Volatile.Read(ref _snapshot);
	public event Action? Changed;
	public event Action? SnapshotChanged;

	/// <summary>
	/// Returns false and raises nothing when the state Equals the current one, unless force is set.
	/// With notify false, Changed is suppressed but SnapshotChanged still fires.
	/// </summary>
	public bool Publish(TState state, bool notify = true, bool force = false)
	{
		if (!force && Equals(Volatile.Read(ref _current), state)) return false;
		Volatile.Write(ref _current, state);
		Volatile.Write(ref _snapshot, WidgetSnapshot.ReadyDeferred(state, DateTimeOffset.UtcNow));
		if (notify) Changed?.Invoke();
		SnapshotChanged?.Invoke();
		return true;
	}

	/// <summary>
	/// No widget stands behind this source, so demand and leases have no effect.
	/// </summary>
	public void SetDemand(WidgetDemand demand)
	{
	}

	public ISharedDemandLease AcquireDemand(WidgetDemand demand = WidgetDemand.Off) => NoLease.Instance;
	public void Dispose()
	{
	}

	private sealed class NoLease : ISharedDemandLease
	{
		public static NoLease Instance { get; } = new();
		public void Set(WidgetDemand demand)
		{
		}

		public void Dispose()
		{
		}
	}
}
