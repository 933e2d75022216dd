using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Core.Widgets.Data;

/// <summary>
/// One source of data a package widget may bind to, named by capability (<c>system.cpu</c>,
/// <c>http.get</c>, <c>weather</c>, …). The data broker authorises a request first and hands over
/// the manifest's permission for it, whose <c>scope</c> limits hosts where that applies.
/// </summary>
public interface IDataProvider
{
    bool Supports(string capability);

    /// <summary>
    /// Starts sampling for one subscriber; disposing the subscription stops it. Throws
    /// <see cref="NotSupportedException"/> for a schema version the provider does not serve and
    /// <see cref="ArgumentException"/> for invalid parameters.
    /// </summary>
    ValueTask<IWidgetDataSubscription> SubscribeAsync(
        WidgetDataQuery query,
        WidgetPermission permission,
        CancellationToken cancellationToken);
}
