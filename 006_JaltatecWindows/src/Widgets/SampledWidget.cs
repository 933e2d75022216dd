using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Widgets.Abstractions;
using WidgetDemand = Jaltatec.Core.Models.WidgetDemand;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// Time-based widget base: sampling stops entirely when <see cref="IWidget.SetDemandAsync"/>
/// reports nothing holds the widget, the cadence is the one chosen by
/// <see cref="WidgetDemandPolicy"/>, and unchanged values are not republished. Failures are
/// logged once per outage and keep the last value, so transient COM or WMI errors never
/// blank a card.
/// </summary>
public abstract class SampledWidget<TState> : IWidget where TState : class {
  private readonly ILogger _logger;
  private readonly object _gate = new();
  private readonly object _sampleGate = new();
  private readonly Action _tickAction;
  private IWidgetStateSink? _state;
  private WidgetDemand _demand = WidgetDemand.None;
  private TState _current;
  private bool _hasPublished;
  private bool _failing;
  private bool _disposed;

  protected SampledWidget(string id, TState initial, ILogger logger) {
    _current = initial;
    _logger = logger;
    Manifest = new WidgetManifest(
        id,
        WidgetCatalog.Find(id)?.Name ?? id,
        "1.0.0",
        WidgetApi.Current,
        WidgetRuntimeKind.Native,
        []);
    _tickAction = Tick;
  }

  public WidgetManifest Manifest { get; }

  protected string Id => Manifest.Id;

  protected TState Current => Volatile.Read(ref _current);

  public ValueTask InitializeAsync(IWidgetContext context, CancellationToken cancellationToken) {
    _state = context.State;
    return ValueTask.CompletedTask;
  }

  public ValueTask SetDemandAsync(Jaltatec.Widgets.Abstractions.WidgetDemand demand, CancellationToken cancellationToken) {
    // Any unrecognised demand value is treated as None, which stops sampling.
    var normalized = demand switch {
      Jaltatec.Widgets.Abstractions.WidgetDemand.Bar => WidgetDemand.Summarized,
      Jaltatec.Widgets.Abstractions.WidgetDemand.Detail => WidgetDemand.Detailed,
      _ => WidgetDemand.None
    };

    lock (_gate) {
      // Repeating the current demand is a no-op, so it does not re-trigger the immediate sample
      // that Schedule fires.
      if (_disposed || normalized == _demand) {
        return ValueTask.CompletedTask;
      }

      _demand = normalized;
      var interval = GetSamplingInterval(normalized);
      if (interval is not null) {
        WidgetSamplingScheduler.Shared.Schedule(this, _tickAction, interval.Value);
      } else {
        WidgetSamplingScheduler.Shared.Unschedule(this);
      }
    }

    // Runs outside _gate, so an override never holds the demand lock.
    OnDemandChanged(normalized);
    return ValueTask.CompletedTask;
  }

  /// <summary>
  /// Whether the sample computed when the widget first becomes held is published even when
  /// it equals <see cref="Current"/>. Sensor-backed widgets need this: their "current"
  /// state can be restored from the settings file, and a later sample identical to that
  /// saved value would otherwise leave the host believing the widget has no fresh reading.
  /// </summary>
  protected virtual bool PublishInitialSample => false;

  /// <summary>
  /// The cadence for this demand tier, or <c>null</c> to stop sampling entirely. Override
  /// to trade freshness for cost — e.g. a widget whose event-driven part already keeps its
  /// values current can tick every few minutes here.
  /// </summary>
  protected virtual TimeSpan? GetSamplingInterval(WidgetDemand demand) => WidgetDemandPolicy.SamplingInterval(demand);

  protected virtual void OnDemandChanged(WidgetDemand demand) {
    // Override for event-driven providers with no poll to pause (e.g. a battery listener).
  }

  protected virtual void DisposeCore() {
    // Override in derived widgets to release their event subscriptions.
  }

  private void Tick() {
    // A still-running sample simply skips this slot rather than stacking up behind a
    // slow sensor call.
    if (!Monitor.TryEnter(_sampleGate)) {
      return;
    }

    try {
      TickCore();
    } finally {
      Monitor.Exit(_sampleGate);
    }
  }

  private void TickCore() {
    WidgetDemand demand;
    lock (_gate) {
      // Demand is read under the lock, but Sample runs outside it, so SetDemandAsync never waits
      // on a slow sensor.
      if (_disposed || _demand == WidgetDemand.None || _state is null) {
        return;
      }

      demand = _demand;
    }

    TState value;
    try {
      value = Sample(demand == WidgetDemand.Detailed);
      _failing = false;
    } catch (Exception error) {
      // Only the first failure of a run is logged; a successful sample resets the flag.
      if (!_failing) {
        _failing = true;
        _logger.Error(Id + " widget sampling failed; keeping the previous value.", error, new Dictionary<string, object?> {
          ["widget"] = Id
        });
      }

      return;
    }

    // Equality uses the state type's own Equals. PublishInitialSample forces only the first
    // publish past it.
    if (!PublishInitialSample || _hasPublished) {
      if (Equals(value, Current)) {
        return;
      }
    }

    _hasPublished = true;
    // Pairs with the Volatile.Read in Current, which derived samplers read from their own ticks.
    Volatile.Write(ref _current, value);
    _state.Publish(WidgetSnapshot.ReadyDeferred(value, DateTimeOffset.UtcNow, null));
  }

  protected abstract TState Sample(bool detailed);

  public ValueTask DisposeAsync() {
    lock (_gate) {
      if (_disposed) {
        return ValueTask.CompletedTask;
      }

      _disposed = true;
      // Unscheduling under the lock means any tick that still starts sees _disposed and returns.
      WidgetSamplingScheduler.Shared.Unschedule(this);
    }

    // Called once only, outside the lock, after the widget can no longer be scheduled.
    DisposeCore();
    GC.SuppressFinalize(this);
    return ValueTask.CompletedTask;
  }
}
