using System;
using System.Collections.Generic;
using Jaltatec.Core.Interfaces;

namespace Jaltatec.Core.Telemetry;

/// <summary>
/// An <see cref="ILogger"/> decorator that mirrors every Error/Critical that carries an
/// exception to the user error reporter. It does NOT log anything itself — it forwards to
/// the inner logger (identical pass-through for all levels), so composing it over the file
/// logger changes the log file not at all.
/// </summary>
public sealed class ErrorReportingLogger : ILogger
{
    public ErrorReportingLogger(ILogger inner)
    {
        Inner = inner;
    }

    public ILogger Inner { get; }

    /// <summary>
    /// Settable after construction. While it is null, errors are only forwarded to Inner.
    /// </summary>
    public ITelemetryService? Reporter { get; set; }

    public void Debug(string message) => Inner.Debug(message);

    public void Information(string message) => Inner.Information(message);

    public void Warning(string message) => Inner.Warning(message);

    public void Error(string message, Exception? exception = null, IReadOnlyDictionary<string, object?>? context = null)
    {
        Inner.Error(message, exception, context);
        // Inner logs first, so the entry is written before any report is attempted.
        Report("logged", message, exception);
    }

    public void Critical(string message, Exception? exception = null, IReadOnlyDictionary<string, object?>? context = null)
    {
        Inner.Critical(message, exception, context);
        // Critical reports use the "crash" kind, while Error uses "logged".
        Report("crash", message, exception);
    }

    private void Report(string kind, string message, Exception? exception)
    {
        // Messages without an exception are logged but never reported.
        if (Reporter is null || exception is null)
        {
            return;
        }

        try
        {
            Reporter.ReportError(ErrorSanitizer.FromException(kind, exception, message));
        }
        catch
        {
            // A reporting failure must never break logging or the app.
        }
    }
}
