/*
 * Starts a WinUI application that allows only one running instance and forwards a deep link to
 * that instance when a second launch carries one. On launch it runs a data migration, builds a
 * file logger wrapped by an error-reporting logger, applies the saved UI language, then creates
 * the coordinator, registers the protocol and listens for deep links sent by later launches. The
 * UI, non-UI and unobserved-task exception handlers all log through the shared logger, which is
 * still null until launch creates it. Every exit path goes through RequestShutdown, which acts
 * only once, arms a forced exit, and queues Shutdown to release resources and optionally start a
 * new process.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Jaltatec.Core.Telemetry;
using Jaltatec.Core.Settings;
using Jaltatec.Core.Localization;
using Jaltatec.Windows.Lifecycle;
using Jaltatec.Windows.Logging;
using Jaltatec.Windows.Settings;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Jaltatec_App;

/// <summary>
/// Application entry point.
/// </summary>
public partial class App : Application
{
    private JaltatecCoordinator? _coordinator;
    private SingleInstance? _singleInstance;
    private ActivationChannel? _activationChannel;
    private WindowsFileLogger? _fileLogger;
    private ErrorReportingLogger? _logger;
    /// <summary>
    /// Set by the first RequestShutdown call, so later calls from the coordinator or the exception
    /// handlers return at once.
    /// </summary>
    private bool _shutdownRequested;

    public App()
    {
        InitializeComponent();
        UnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
            {
                _logger?.Critical("Unhandled exception outside the UI thread.", exception);
            }
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _logger?.Inner.Warning("Unobserved task exception: "
                + args.Exception.GetBaseException().Message);
            _logger?.Reporter?.ReportError(
                ErrorSanitizer.FromException(
                    "unobserved_task",
                    args.Exception.GetBaseException()));
            // Marking the exception observed keeps the runtime's unobserved-task policy from
            // escalating it.
            args.SetObserved();
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            // Runs before the logger exists, so if it throws, the outer catch logs nothing but
            // still shuts down with exit code 1.
            LegacyDataMigration.Run();

            _fileLogger = new WindowsFileLogger();
            _logger = new ErrorReportingLogger(_fileLogger);
            Strings.RegisterAssembly(typeof(App).Assembly);
            // A failure here is only a warning, and startup continues in whatever language Strings
            // already uses.
            try
            {
                Strings.SetLanguage(
                    new JsonSettingsService(_logger).Load().Appearance.Language);
            }
            catch (Exception ex)
            {
                _logger.Warning("Could not read the UI language: " + ex.Message);
            }
            _singleInstance = new SingleInstance("Local\\Jaltatec.SingleInstance");

            // The link is read before the instance check so that a second launch can forward it
            // instead of handling it.
            var deepLink = FindDeepLink();
            // If another process holds the named instance, this launch forwards its link if it has
            // one, then exits with code 0.
            if (!_singleInstance.TryAcquire())
            {
                if (deepLink is null
                    || !ActivationChannel.TrySend(deepLink))
                {
                    _logger.Information(
                        "A second launch was ignored because Jaltatec is already running.");
                }
                else
                {
                    _logger.Information(
                        "A deep link was forwarded to the running Jaltatec instance.");
                }
                RequestShutdown();
                return;
            }

            _coordinator = new JaltatecCoordinator(
                _logger,
                restart =>
                {
                    RequestShutdown(restart);
                });
            // Until this assignment the Reporter may be null, and the unobserved-task handler's ?.
            // call then skips the report.
            _logger.Reporter = _coordinator.Telemetry;
            _coordinator.Start();
            try
            {
                DeepLinkProtocolRegistration.EnsureRegistered("jaltatec");
            }
            catch (Exception ex)
            {
                _logger.Warning(
                    "Could not register the jaltatec:// protocol: "
                    + ex.Message);
            }
            // The channel is started only after the coordinator exists so every forwarded link has
            // a handler, and this launch's own link is then handled directly.
            _activationChannel = new ActivationChannel();
            _activationChannel.Received +=
                _coordinator.HandleDeepLink;
            _activationChannel.Start();
            if (deepLink is not null)
            {
                _coordinator.HandleDeepLink(deepLink);
            }
        }
        catch (Exception exception)
        {
            _logger?.Critical("Jaltatec startup failed.", exception);
            RequestShutdown(exitCode: 1);
        }
    }

    private void RequestShutdown(bool restart = false, int exitCode = 0)
    {
        if (_shutdownRequested)
        {
            return;
        }

        _shutdownRequested = true;
        Environment.ExitCode = exitCode;
        // Background watchdog that forces the process to exit after five seconds if orderly
        // shutdown stalls; being a background thread, it does not keep the process alive.
        new Thread(() =>
        {
            Thread.Sleep(TimeSpan.FromSeconds(5));
            Environment.Exit(exitCode);
        })
        {
            IsBackground = true
        }.Start();

        // Off the UI thread there is no queue, so Shutdown runs on the calling thread, as it also
        // does when enqueueing fails.
        var queue = DispatcherQueue.GetForCurrentThread();
        if (queue is null
            || !queue.TryEnqueue(DispatcherQueuePriority.High, () => Shutdown(restart)))
        {
            Shutdown(restart);
        }
    }

    private void Shutdown(bool restart)
    {
        try
        {
            _coordinator?.Dispose();
        }
        catch (Exception exception)
        {
            _logger?.Error("Jaltatec cleanup failed.", exception);
        }

        try
        {
            // The channel and single-instance handle are released before the restart so the new
            // process can acquire the instance.
            _activationChannel?.Dispose();
            _singleInstance?.Dispose();
            if (restart)
            {
                var processPath = Environment.ProcessPath;
                if (processPath is not null)
                {
                    // The using disposes only this process's handle to the new process, which
                    // keeps running.
                    using var replacement = Process.Start(
                        new ProcessStartInfo(processPath)
                        {
                            UseShellExecute = true
                        });
                }
            }
        }
        catch (Exception exception)
        {
            _logger?.Error(
                "Jaltatec could not release the single instance or restart.",
                exception);
        }
        finally
        {
            // Runs even when release or restart failed, and Exit is followed by Environment.Exit
            // if Exit throws.
            _fileLogger?.Dispose();
            try
            {
                Exit();
            }
            catch (Exception)
            {
                Environment.Exit(Environment.ExitCode);
            }
        }
    }

    private static string? FindDeepLink()
    {
        // Command-line arguments, minus the executable path, take precedence over protocol
        // activation data.
        var fromArgs = Jaltatec.Widgets.Runtime.JaltatecDeepLink.FindInArguments(
            Environment.GetCommandLineArgs().Skip(1));
        if (fromArgs is not null)
        {
            return fromArgs;
        }

        try
        {
            var activation =
                Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent()
                    .GetActivatedEventArgs();
            if (activation.Kind == Microsoft.Windows.AppLifecycle
                .ExtendedActivationKind.Protocol
                && activation.Data
                    is Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protocol)
            {
                return protocol.Uri?.AbsoluteUri;
            }
        }
        catch
        {
        }
        return null;
    }

    private void OnUnhandledException(
        object sender,
        Microsoft.UI.Xaml.UnhandledExceptionEventArgs args)
    {
        _logger?.Critical("Unhandled UI exception.", args.Exception);
        // Marking the exception handled keeps XAML from ending the process before RequestShutdown
        // can clean up with exit code 1.
        args.Handled = true;
        RequestShutdown(exitCode: 1);
    }
}
