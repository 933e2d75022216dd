using Jaltatec.Core.Interfaces;

namespace Jaltatec.Windows.Logging;

/// <summary>
/// Writes timing lines at debug level off the calling thread, so a window procedure or the UI
/// thread never waits on the log file while it measures itself.
/// </summary>
public static class TimingLog
{
    public static Task DebugAsync(ILogger logger, string message)
    {
        return Task.Run(() =>
        {
            try
            {
                logger.Debug(message);
            }
            catch (Exception)
            {
                // A timing line is never worth an unobserved task exception.
            }
        });
    }
}
