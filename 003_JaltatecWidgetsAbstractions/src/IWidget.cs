/*
 * A widget exposes a manifest, is initialized with a context, takes demand changes among Off, Bar
 * and Detail, and is disposed asynchronously.
 */
namespace Jaltatec.Widgets.Abstractions;

public enum WidgetDemand
{
    Off,
    Bar,
    Detail,
}

public interface IWidget : IAsyncDisposable
{
    WidgetManifest Manifest { get; }

    ValueTask InitializeAsync(
        IWidgetContext context,
        CancellationToken cancellationToken);

    ValueTask SetDemandAsync(WidgetDemand demand, CancellationToken cancellationToken);
}
