namespace Jaltatec.Core.Telemetry;

/// <summary>Usage events and error reports, sent only with the user's consent.</summary>
public interface ITelemetryService
{
    void ReportError(ErrorReport report);

    void Track(string eventName, IReadOnlyDictionary<string, object?>? properties = null);
}
