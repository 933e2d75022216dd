using Jaltatec.Core.Widgets.Data;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Widgets.Runtime;

/// <summary>
/// The one gate between package widgets and data: a capability is served only when the manifest
/// declares it and the user's grant covers the manifest. Each widget instance gets its own
/// <see cref="WidgetDataClient"/>.
/// </summary>
public sealed class WidgetDataBroker
{
    private readonly IReadOnlyList<IDataProvider> _providers;
    private readonly JsonWidgetGrantStore _grants;
    private readonly IWidgetLogStore _logs;

    public WidgetDataBroker(IReadOnlyList<IDataProvider> providers, JsonWidgetGrantStore grants, IWidgetLogStore logs)
    {
        _providers = providers;
        _grants = grants;
        _logs = logs;
    }

    public WidgetDataClient CreateClient(WidgetManifest manifest, string instanceId) => new(this, manifest, instanceId);

    /// <summary>
    /// Returns the manifest's permission for <paramref name="capability"/>; its scope carries the
    /// hosts or paths. Throws <see cref="UnauthorizedAccessException"/> when the capability is not
    /// declared or the grant does not cover the manifest.
    /// </summary>
    public WidgetPermission Authorize(WidgetManifest manifest, string capability)
    {
        var permission = manifest.Permissions.FirstOrDefault(candidate => candidate.Capability == capability);
        if (permission is null)
        {
            Log(manifest.Id, $"Capability \"{capability}\" is not declared in the manifest.");
            throw new UnauthorizedAccessException($"{manifest.Id} does not declare {capability}.");
        }
        if (!_grants.Covers(manifest))
        {
            Log(manifest.Id, $"Capability \"{capability}\" is not granted.");
            throw new UnauthorizedAccessException($"{manifest.Id} has no grant for {capability}.");
        }
        return permission;
    }

    /// <summary>Throws <see cref="NotSupportedException"/> when no provider serves the capability.</summary>
    internal IDataProvider Provider(string capability)
        => _providers.FirstOrDefault(provider => provider.Supports(capability))
           ?? throw new NotSupportedException($"No data provider serves {capability}.");

    internal void Log(string widgetId, string message, WidgetLogLevel level = WidgetLogLevel.Warning)
        => _logs.Write(new WidgetLogEntry(DateTimeOffset.UtcNow, widgetId, level, "data", message));
}
