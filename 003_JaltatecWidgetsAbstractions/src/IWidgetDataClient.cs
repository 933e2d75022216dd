/*
 * Data reaches a widget through subscriptions with a current snapshot and a change event, and the
 * widget publishes its own snapshots to a sink.
 */
namespace Jaltatec.Widgets.Abstractions;

public interface IWidgetDataClient
{
    ValueTask<IWidgetDataSubscription> SubscribeAsync(
        WidgetDataQuery query,
        CancellationToken cancellationToken);
}

public interface IWidgetDataSubscription : IAsyncDisposable
{
    WidgetSnapshot Current { get; }

    /// <summary>
    /// Carries no arguments, so handlers read Current.
    /// </summary>
    event Action? Changed;
}

public interface IWidgetStateSink
{
    void Publish(WidgetSnapshot snapshot);
}
