namespace Jaltatec.Core.Interfaces;

/// <summary>
/// The app's log sink. Error and Critical may carry the exception and a small context map.
/// </summary>
public interface ILogger
{
    void Debug(string message);

    void Information(string message);

    void Warning(string message);

    void Error(string message, Exception? exception = null, IReadOnlyDictionary<string, object?>? context = null);

    void Critical(string message, Exception? exception = null, IReadOnlyDictionary<string, object?>? context = null);
}
