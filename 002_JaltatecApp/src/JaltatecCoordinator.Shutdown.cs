using System;
using System.Linq;
using System.Threading.Tasks;
using Jaltatec_App.Widgets.Common;
using Microsoft.Win32;

namespace Jaltatec_App;

public sealed partial class JaltatecCoordinator
{
    /// <summary>
    /// How long shutdown waits for the last usage statistics to be sent; the App's watchdog ends
    /// the process after five seconds in any case.
    /// </summary>
    private static readonly TimeSpan TelemetryFlushTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Orderly shutdown, called once by App.Shutdown. Setting _stopping first turns every event
    /// handler and background loop into a no-op; then timers stop, windows close (which also
    /// releases the AppBar strips), and the services, sources, package catalog and broker
    /// resources are disposed. Each step logs its own failure, so later steps still run.
    /// </summary>
    public void Dispose()
    {
        if (_stopping)
        {
            return;
        }

        _stopping = true;
        CleanUp(() => _fullscreenPollTimer?.Stop(), "stop the fullscreen poll timer");
        CleanUp(() => _fullscreenRecheckTimer?.Stop(), "stop the fullscreen recheck timer");
        CleanUp(() => _clockTimer?.Stop(), "stop the clock timer");
        CleanUp(() => _reconcileTimer?.Stop(), "stop the display reconcile timer");
        CleanUp(() => _startupTrimTimer?.Stop(), "stop the startup trim timer");
        CleanUp(() => _telemetryTimer?.Stop(), "stop the telemetry timer");
        CleanUp(() => SystemEvents.TimeChanged -= OnSystemTimeChanged, "unhook the system time event");
        CleanUp(() => HotkeyRecorder.RecordingChanged -= _systemMessageWindow.SuspendHotkeys, "unhook the hotkey recorder");
        CleanUp(() => _foregroundService?.Dispose(), "stop the foreground window watch");

        // A pending settings edit is written before its window goes away.
        CleanUp(() => _settingsWindow?.ViewModel.FlushPendingSave(), "save pending settings");
        CleanUp(() => _settingsWindow?.Close(), "close the settings window");
        CleanUp(() => _toastWindow?.Close(), "close the notification toasts");
        foreach (var bar in _bars.Values.ToList())
        {
            CleanUp(() => bar.Hide(HideReason.User), $"hide the bar on {bar.Display.StableId}");
            CleanUp(bar.Dispose, $"close the bar on {bar.Display.StableId}");
        }

        _bars.Clear();
        _trayOwnerBar = null;
        CleanUp(_trayService.Dispose, "remove the tray icon");

        CleanUp(() => (_systemWidgetService as IDisposable)?.Dispose(), "stop the system widget service");
        CleanUp(() => (_mediaWidgetService as IDisposable)?.Dispose(), "stop the media service");
        CleanUp(() => (_audioDeviceService as IDisposable)?.Dispose(), "stop the audio device service");
        // Disposing the registry disposes every module source; the clipboard source saves its
        // history there.
        CleanUp(_modules.Dispose, "dispose the widget sources");
        foreach (var source in _systemDataSources)
        {
            CleanUp(source.Dispose, "dispose a system data source");
        }

        CleanUp(() => _packageCatalog?.Dispose(), "stop the widget package catalog");
        CleanUp(_revocations.Dispose, "stop the widget revocation checks");
        CleanUp(_networkChangeMonitor.Dispose, "stop the network change monitor");
        CleanUp(_systemMessageWindow.Dispose, "close the system message window");
        CleanUp(_licenseService.Dispose, "stop the license service");
        CleanUp(_notifications.Dispose, "save the notification history");
        // The flush runs on the thread pool so its awaits never need this (UI) thread.
        CleanUp(() => Task.Run(() => _telemetry.FlushAsync()).Wait(TelemetryFlushTimeout), "send pending usage statistics");

        CleanUp(_weatherHttpClient.Dispose, "release the weather connection");
        CleanUp(_gitHubHttpClient.Dispose, "release the GitHub connection");
        CleanUp(_aiUsageHttpClient.Dispose, "release the AI usage connection");
        CleanUp(_googleAnalyticsHttpClient.Dispose, "release the Google Analytics connection");
        CleanUp(_financeHttpClient.Dispose, "release the finance connection");
        CleanUp(_marketplaceHttpClient.Dispose, "release the marketplace connection");
        _logger.Information("Jaltatec coordinator stopped.");
    }
}
