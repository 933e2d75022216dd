/*
 * Hosts one native widget, passing itself as the widget's context and state sink. The widget's
 * Publish calls are stamped with a sequence number. A non-ready snapshot keeps the last payload
 * marked stale. Each snapshot is projected into TState through the supplied delegate, and events
 * fire outside the lock. Demand from the host and from shared leases is reduced to its highest
 * value. It is forwarded to the widget only when it changes, and Dispose turns it off before
 * disposing the widget.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Widgets.Abstractions;
using WidgetDemand = Jaltatec.Core.Models.WidgetDemand;
using NativeDemand = Jaltatec.Widgets.Abstractions.WidgetDemand;

namespace Jaltatec.Core.Widgets;

/// <summary>Hosts a native widget and projects fresh snapshots into the shell's state.</summary>
public sealed class NativeWidgetSource<TState> : IWidgetSource<TState>, IWidgetContext, IWidgetStateSink, ISharedWidgetSnapshotSource
	where TState : class
{
	private readonly IWidget _widget;
	private readonly Func<WidgetSnapshot, TState, TState> _project;
	private readonly ILogger _logger;
	private readonly object _gate = new();
	private readonly IWidgetDataClient _data;
	private readonly WidgetSettingsSnapshot _settings;
	private readonly List<DemandLease> _leases = [];
	/// <summary>
	/// Demand set directly by the host, separate from any leases.
	/// </summary>
	private WidgetDemand _hostDemand;
	/// <summary>
	/// The last demand forwarded to the widget, used to skip repeated identical calls.
	/// </summary>
	private WidgetDemand _demand;
	private TState _current;
	private long _sequence;
	private WidgetSnapshot _snapshot = WidgetSnapshot.Loading;
	/// <summary>
	/// Set after one error is logged, and cleared only by a successful projection, which keeps
	/// failures from being logged on every update.
	/// </summary>
	private bool _failing;
	private bool _disposed;

	public NativeWidgetSource(
		IWidget widget,
		TState initial,
		Func<WidgetSnapshot, TState, TState> project,
		ILogger logger)
		: this(widget, initial, project, logger, null, null)
	{
	}

	public NativeWidgetSource(
		IWidget widget,
		TState initial,
		Func<WidgetSnapshot, TState, TState> project,
		ILogger logger,
		IWidgetDataClient? data,
		WidgetSettingsSnapshot? settings)
	{
		// Without a data client, subscriptions throw NotSupportedException.
		_data = data ?? NoDataClient.Instance;
		_settings = settings ?? WidgetSettingsSnapshot.Empty;
		_widget = widget;
		_current = initial;
		_project = project;
		_logger = logger;
		// Fields are assigned before initialization, because the widget may already call Publish
		// or demand methods during InitializeAsync.
		Id = widget.Manifest.Id;

		// Complete the widget's initialization synchronously here so the first render already
		// contains a live snapshot instead of remaining on the generic loading state until the next
		// refresh cycle.
		widget.InitializeAsync(this, CancellationToken.None).AsTask().GetAwaiter().GetResult();
	}

	public string Id { get; }
	public TState Current => Volatile.Read(ref _current);
	public event Action? Changed;
	public WidgetSnapshot Snapshot => Volatile.Read(ref _snapshot);
	public event Action? SnapshotChanged;

	string IWidgetContext.InstanceId => Id;
	WidgetSettingsSnapshot IWidgetContext.Settings => _settings;
	IWidgetDataClient IWidgetContext.Data => _data;
	IWidgetStateSink IWidgetContext.State => this;

	public void SetDemand(WidgetDemand demand)
	{
		lock (_gate) _hostDemand = demand;
		ApplyDemand();
	}

	public ISharedDemandLease AcquireDemand(WidgetDemand demand = WidgetDemand.Off)
	{
		var lease = new DemandLease(this, demand);
		lock (_gate) _leases.Add(lease);
		ApplyDemand();
		return lease;
	}

	private void ApplyDemand()
	{
		WidgetDemand requested;
		lock (_gate)
		{
			if (_disposed) return;
			requested = _hostDemand;
			// Takes the highest value by enum order. For example, host Bar plus a Detail lease
			// gives Detail, and disposing that lease falls back to Bar.
			foreach (var lease in _leases)
				if (lease.Demand > requested) requested = lease.Demand;
			if (requested == _demand) return;
			_demand = requested;
		}

		// Called outside the lock so the widget's own code never runs while _gate is held.
		Observe(_widget.SetDemandAsync(Map(requested), CancellationToken.None), "demand change");
	}

	public void Publish(WidgetSnapshot snapshot)
	{
		var projected = false;
		TState value = default!;
		lock (_gate)
		{
			if (_disposed) return;
			// The sequence rises on every publish, even when the retained payload is kept.
			var incoming = snapshot with { Sequence = ++_sequence };
			var retained = _snapshot;
			// Ready and Stale replace the snapshot. For any other status, an existing payload is
			// kept: after a Ready snapshot with sequence 7, an error yields that payload marked
			// Stale, with the new error code and sequence 8.
			var next = incoming.Status is WidgetStatus.Ready or WidgetStatus.Stale
				? incoming
				: retained.Payload.HasValue
					? retained with { Status = WidgetStatus.Stale, ErrorCode = incoming.ErrorCode, Sequence = incoming.Sequence }
					: incoming;
			Volatile.Write(ref _snapshot, next);

			try
			{
				// The projection sees the incoming snapshot, not the retained one.
				value = _project(incoming, _current);
				_failing = false;
				// Changed fires only when the new state is a different object that is also not
				// Equal.
				projected = !ReferenceEquals(value, _current) && !Equals(value, _current);
			}
			catch (Exception ex)
			{
				// Keep the previous projection for one bad value, but do not spam the shell at 1 Hz.
				LogOnce("projection failed; keeping the previous value.", ex);
			}
			if (projected) Volatile.Write(ref _current, value);
		}

		// SnapshotChanged fires for every accepted publish, even when the projection did not
		// change.
		SnapshotChanged?.Invoke();
		if (projected) Changed?.Invoke();
	}

	public void Dispose()
	{
		lock (_gate)
		{
			if (_disposed) return;
			// From here on, Publish and ApplyDemand do nothing.
			_disposed = true;
		}
		try
		{
			// Shutdown blocks the caller until the widget has turned off and disposed, and a
			// failure is logged, not thrown.
			_widget.SetDemandAsync(NativeDemand.Off, CancellationToken.None).AsTask().GetAwaiter().GetResult();
			_widget.DisposeAsync().AsTask().GetAwaiter().GetResult();
		}
		catch (Exception ex)
		{
			_logger.Error(Id + " widget failed to shut down.", ex, new Dictionary<string, object?> { ["widget"] = Id });
		}
	}

	private static NativeDemand Map(Core.Models.WidgetDemand demand) => demand switch
	{
		Core.Models.WidgetDemand.Bar => NativeDemand.Bar,
		Core.Models.WidgetDemand.Detail => NativeDemand.Detail,
		_ => NativeDemand.Off
	};

	private void Observe(ValueTask operation, string what)
	{
		// Synchronous success needs no continuation.
		if (operation.IsCompletedSuccessfully) return;
		// Only a faulted operation is logged; a cancelled one is ignored.
		operation.AsTask().ContinueWith(
			task => LogOnce(what + " failed.", task.Exception!.GetBaseException()),
			CancellationToken.None,
			TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
			TaskScheduler.Default);
	}

	private void LogOnce(string message, Exception exception)
	{
		if (_failing) return;
		_failing = true;
		_logger.Error(Id + " widget " + message, exception, new Dictionary<string, object?> { ["widget"] = Id });
	}

	private sealed class DemandLease(NativeWidgetSource<TState> owner, WidgetDemand demand) : ISharedDemandLease
	{
		/// <summary>
		/// 0 while active, 1 once released, switched atomically so Dispose runs only once.
		/// </summary>
		private int _released;
		public WidgetDemand Demand { get; private set; } = demand;

		public void Set(Core.Models.WidgetDemand demand)
		{
			// After release, changes are ignored.
			if (Volatile.Read(ref _released) != 0) return;
			lock (owner._gate) Demand = demand;
			owner.ApplyDemand();
		}

		public void Dispose()
		{
			if (Interlocked.Exchange(ref _released, 1) != 0) return;
			lock (owner._gate) owner._leases.Remove(this);
			owner.ApplyDemand();
		}
	}

	private sealed class NoDataClient : IWidgetDataClient
	{
		public static NoDataClient Instance { get; } = new();

		public ValueTask<IWidgetDataSubscription> SubscribeAsync(WidgetDataQuery query, CancellationToken cancellationToken) =>
			throw new NotSupportedException("Native widgets read the system directly until the data broker exists.");
	}
}
