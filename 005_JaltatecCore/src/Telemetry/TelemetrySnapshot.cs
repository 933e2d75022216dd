namespace Jaltatec.Core.Telemetry;

/// <summary>Product state copied when telemetry is enabled; no packages, paths, files, or content.</summary>
public sealed record TelemetrySnapshot(
    string AppVersion,
    string Channel,
    string License,
    DateTimeOffset? TrialStartedUtc,
    DateTimeOffset? TrialEndsUtc,
    int WidgetsActive,
    IReadOnlyList<string>? Widgets = null);
