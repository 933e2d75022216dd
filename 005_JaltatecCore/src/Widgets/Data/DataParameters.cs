using System.Text.Json;
using Jaltatec.Widgets.Abstractions;

namespace Jaltatec.Core.Widgets.Data;

/// <summary>Reads a data source's <c>params</c> block and a permission's <c>scope.hosts</c>.</summary>
public static class DataParameters
{
    public static string? String(WidgetDataQuery query, string name)
        => query.Parameters is { ValueKind: JsonValueKind.Object } parameters
           && parameters.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A number of seconds, clamped to <paramref name="minimum"/>; absent or not a number gives the
    /// default.
    /// </summary>
    public static TimeSpan Interval(WidgetDataQuery query, TimeSpan fallback, TimeSpan minimum)
    {
        if (query.Parameters is { ValueKind: JsonValueKind.Object } parameters
            && parameters.TryGetProperty("intervalSeconds", out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var seconds) && double.IsFinite(seconds))
        {
            var interval = TimeSpan.FromSeconds(Math.Min(seconds, TimeSpan.FromDays(1).TotalSeconds));
            return interval < minimum ? minimum : interval;
        }
        return fallback;
    }

    public static IReadOnlyList<string> Hosts(WidgetPermission permission)
        => permission.Scope is { ValueKind: JsonValueKind.Object } scope && scope.TryGetProperty("hosts", out var hosts)
           && hosts.ValueKind == JsonValueKind.Array
            ? hosts.EnumerateArray().Where(host => host.ValueKind == JsonValueKind.String).Select(host => host.GetString()!).ToArray()
            : [];

    public static void RequireSchema(WidgetDataQuery query, string capability)
    {
        if (query.SchemaVersion != 1)
        {
            throw new NotSupportedException($"{capability} serves schema version 1 only.");
        }
    }
}
