/*
 * Runs the bar application: the constructor builds services, widget sources, the module registry
 * and data providers, and Start loads settings, hooks events, creates one bar per enabled display
 * and starts the timers. From then on, foreground and fullscreen checks decide which bars are
 * visible, and visibility gates system and media polling, the clock timer, module demand and
 * content refreshes. Work happens on the UI dispatcher; events from other threads are queued onto
 * _dispatcherQueue, and flags such as _visibleRefreshQueued and _moduleRefreshQueued collapse
 * bursts into a single queued run. In-app settings edits follow one order: clone _settings, save,
 * ApplySettings, then reload the Settings window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jaltatec_App.Localization;
using Jaltatec_App.Notifications;
using Jaltatec_App.Settings;
using Jaltatec_App.Widgets;
using Jaltatec_App.Widgets.ActiveApp;
using Jaltatec_App.Widgets.AiUsage;
using Jaltatec_App.Widgets.Battery;
using Jaltatec_App.Widgets.BreakReminder;
using Jaltatec_App.Widgets.Bluetooth;
using Jaltatec_App.Widgets.Clock;
using Jaltatec_App.Widgets.Common;
using Jaltatec_App.Widgets.Cpu;
using Jaltatec_App.Widgets.Finance;
using Jaltatec_App.Widgets.Focus;
using Jaltatec_App.Widgets.Disk;
using Jaltatec_App.Widgets.Gpu;
using Jaltatec_App.Widgets.ClipboardHistory;
using Jaltatec_App.Widgets.Declarative;
using Jaltatec_App.Widgets.Keyboard;
using Jaltatec_App.Widgets.Media;
using Jaltatec_App.Widgets.Memory;
using Jaltatec_App.Widgets.NetworkStatus;
using Jaltatec_App.Widgets.NetworkTraffic;
using Jaltatec_App.Widgets.Privacy;
using Jaltatec_App.Widgets.Reminders;
using Jaltatec_App.Widgets.SystemTray;
using Jaltatec_App.Widgets.Uptime;
using Jaltatec_App.Widgets.Volume;
using Jaltatec_App.Widgets.Weather;
using Jaltatec_App.Widgets.GitHub;
using Jaltatec_App.Widgets.GoogleAnalytics;
using Jaltatec.Core.AiUsage;
using Jaltatec.Core.ClipboardHistory;
using Jaltatec.Core.Finance;
using Jaltatec.Core.GitHub;
using Jaltatec.Core.GoogleAnalytics;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Licensing;
using Jaltatec.Core.Models;
using Jaltatec.Core.Notifications;
using Jaltatec.Core.Reminders;
using Jaltatec.Core.Settings;
using Jaltatec.Core.Telemetry;
using Jaltatec.Core.Updates;
using Jaltatec.Core.Weather;
using Jaltatec.Core.Widgets;
using Jaltatec.Core.Widgets.Data;
using Jaltatec.Core.Widgets.Diagnostics;
using Jaltatec.Widgets.Runtime;
using Jaltatec.Widgets.Runtime.Scripting;
using Jaltatec.Widgets.Abstractions;
using GoogleAnalyticsService = Jaltatec.Core.GoogleAnalytics.GoogleAnalyticsApiService;
using Jaltatec.Windows.Audio;
using Jaltatec.Windows.ControlCenter;
using Jaltatec.Windows.Clock;
using Jaltatec.Windows.Display;
using Jaltatec.Windows.Fullscreen;
using Jaltatec.Windows.Foreground;
using Jaltatec.Windows.Lifecycle;
using Jaltatec.Windows.Logging;
using Jaltatec.Windows.Native;
using Jaltatec.Windows.Notifications;
using Jaltatec.Windows.Settings;
using Jaltatec.Windows.Tray;
using Jaltatec.Windows.Weather;
using Jaltatec.Windows.Widgets;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Win32;

namespace Jaltatec_App;

public sealed partial class JaltatecCoordinator : IDisposable
{
    /// <summary>
    /// Delay of the follow-up fullscreen check after a foreground event, and the longest interval
    /// used while waiting for a restore.
    /// </summary>
    private const int FullscreenRecheckMilliseconds = 150;

    private readonly ILogger _logger;
    /// <summary>
    /// Called with true to restart and false to exit.
    /// </summary>
    private readonly Action<bool> _requestShutdown;
    private readonly JsonSettingsService _settingsService;
    private readonly IClockService _clockService;
    private readonly IDisplayTopologyService _displayTopology;
    private readonly WindowsDisplayService _displayService;
    private readonly WindowsFullscreenDetectionService _fullscreenService;
    private readonly WindowsIconService _iconService;
    private readonly IBarWindowFactory _barWindowFactory;
    private readonly WindowsSystemTrayService _trayService;
    private readonly WindowsControlCenterService _controlCenterService;
    private readonly ISystemWidgetService _systemWidgetService;
    private readonly IAudioDeviceService _audioDeviceService;
    private readonly IMediaWidgetService _mediaWidgetService;
    private readonly IStartupService _startupService;
    private readonly LicenseService _licenseService;
    private readonly TelemetryService _telemetry;
    /// <summary>
    /// Hourly heartbeat and flush, created in StartTelemetry.
    /// </summary>
    private DispatcherQueueTimer? _telemetryTimer;
    /// <summary>
    /// Last license state seen, so TrackLicenseTransition reports only real changes.
    /// </summary>
    private LicenseStateKind _lastLicenseState;
    /// <summary>
    /// Keeps the telemetry enable check false until Start has loaded settings from disk, whatever
    /// the default of UsageStatistics is.
    /// </summary>
    private bool _settingsLoaded;
    private readonly DispatcherQueue _dispatcherQueue;
    /// <summary>
    /// One bar per display, keyed by the display's StableId without regard to case.
    /// </summary>
    private readonly Dictionary<string, IBarWindowController> _bars = new(StringComparer.OrdinalIgnoreCase);
    private readonly WidgetModuleRegistry _modules;
    /// <summary>
    /// The weather client keeps the HttpClient default timeout; the other service clients use 15
    /// seconds.
    /// </summary>
    private readonly HttpClient _weatherHttpClient = new();
    private readonly IWeatherService _weatherService;
    private readonly WindowsCurrentLocationProvider _weatherLocation = new();
    private readonly WeatherWidgetSource _weatherSource;
    private readonly HttpClient _gitHubHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    private readonly IGitHubService _gitHubService;
    private readonly GitHubWidgetSource _gitHubSource;
    private readonly HttpClient _aiUsageHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    private readonly IAiUsageService _aiUsageService;
    private readonly AiUsageWidgetSource _aiUsageSource;
    private readonly HttpClient _googleAnalyticsHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    private readonly IGoogleAnalyticsService _googleAnalyticsService;
    private readonly GoogleAnalyticsWidgetSource _googleAnalyticsSource;
    /// <summary>
    /// Version already announced this session; NotifyUpdateAvailable posts each version once.
    /// </summary>
    private string? _notifiedUpdateVersion;
    private readonly BreakReminderWidgetSource _breakReminderSource;
    private readonly HttpClient _financeHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    private readonly SystemMessageWindow _systemMessageWindow;
    private readonly RemindersWidgetSource _remindersSource;
    private readonly FinanceWidgetSource _financeSource;
    private readonly ClipboardWidgetSource _clipboardSource;
    private readonly SystemTrayWidgetSource _systemTraySource;
    private readonly NotificationService _notifications;
    private readonly NotificationWidgetSource _notificationSource;
    private NotificationToastWindow? _toastWindow;
    /// <summary>
    /// Read by the notification environment callback, which may run off the UI thread.
    /// </summary>
    private volatile bool _fullscreenActive;
    /// <summary>
    /// Bridge sources for state the coordinator publishes itself, each starting from an empty value
    /// until the first publish.
    /// </summary>
    private readonly StateBridgeSource<BatteryState> _batterySource = new("battery", new BatteryState(
        false,
        0,
        false));
    private readonly StateBridgeSource<NetworkState> _networkStatusSource = new("network", new NetworkState(
        false,
        string.Empty));
    private readonly StateBridgeSource<VolumeState> _volumeSource = new("volume", new VolumeState(
        false,
        0,
        string.Empty));
    private readonly StateBridgeSource<MediaState> _mediaSource = new("media", MediaState.Empty);
    private readonly StateBridgeSource<string> _activeAppSource = new("activeApp", string.Empty);
    private readonly StateBridgeSource<string> _clockSource = new("clock", string.Empty);
    /// <summary>
    /// Open popovers as pairs of upper-cased bar and module ids, consulted for module demand and
    /// volume fast polling.
    /// </summary>
    private readonly HashSet<(string BarId, string ModuleId)> _openPopovers = new();
    private readonly FullscreenVisibilityPolicy _fullscreenVisibility = new();
    private readonly HttpGetDataProvider _httpProvider;
    private readonly SystemNetworkChangeMonitor _networkChangeMonitor;
    private readonly IpGeolocationClient _ipGeolocationClient;
    private readonly PublicIpDataProvider _publicIpProvider;
    private readonly NetworkPingDataProvider _pingProvider;
    private readonly ApproximateLocationDataProvider _locationProvider;
    private readonly WeatherDataProvider _weatherProvider;
    private readonly ProcessScriptHost _scriptHost = new();
    private readonly ScriptHttpBridge _scriptHttp;
    private readonly FileWidgetLogStore _widgetLogs = new();
    private readonly WidgetSecretStore _widgetSecrets = new();
    private readonly WidgetStorageStore _widgetStorage = new();
    /// <summary>
    /// Secret store id for the Google Analytics service account.
    /// </summary>
    private const string GoogleAnalyticsSecretId = "google-analytics";
    private readonly JsonWidgetGrantStore _grants;
    private readonly JsonWidgetSettingsStore _widgetSettings;
    private readonly WidgetRevocationService _revocations;
    private readonly WidgetDataBroker _dataBroker;
    /// <summary>
    /// Data sources used only by providers, not shown as modules.
    /// </summary>
    private readonly IDisposable[] _systemDataSources;
    /// <summary>
    /// Package ids with a consent prompt queued or showing.
    /// </summary>
    private readonly HashSet<string> _consentPending = new(StringComparer.OrdinalIgnoreCase);
    private WidgetPackageCatalog? _packageCatalog;
    private DispatcherQueueTimer? _fullscreenPollTimer;
    /// <summary>
    /// Volatile because service callbacks read it on their own threads to skip work while every bar
    /// is hidden.
    /// </summary>
    private volatile bool _hasVisibleBars;
    private DispatcherQueueTimer? _fullscreenRecheckTimer;
    private DispatcherQueueTimer? _clockTimer;
    private DispatcherQueueTimer? _reconcileTimer;
    private DispatcherQueueTimer? _startupTrimTimer;
    private SettingsWindow? _settingsWindow;
    private IBarWindowController? _trayOwnerBar;
    private JaltatecSettings _settings = new();
    private bool _layoutEditing;
    /// <summary>
    /// Foreground window, its monitor and its classification as of the last committed fullscreen
    /// check.
    /// </summary>
    private nint _foregroundHandle;
    private nint _foregroundMonitor;
    private FullscreenWindowState _foregroundState;
    /// <summary>
    /// Bumped by InvalidateActiveApplication and compared with the version last requested, so the
    /// active app widget is refreshed once per change. The requested version starts at -1, so the
    /// first refresh always runs.
    /// </summary>
    private int _activeAppVersion;
    private int _requestedActiveAppVersion = -1;
    /// <summary>
    /// Set while a fullscreen check is queued, so foreground events arriving meanwhile add no work.
    /// </summary>
    private bool _foregroundRefreshQueued;
    /// <summary>
    /// An int so it can be flipped with Interlocked from any thread.
    /// </summary>
    private int _moduleRefreshQueued;
    private bool _visibleRefreshQueued;
    private bool _refreshVisibleWidgets;
    private bool _activeAppRefreshRunning;
    /// <summary>
    /// EffectiveSettings cache and the two inputs it was computed from.
    /// </summary>
    private JaltatecSettings? _cachedEffectiveSettings;
    private JaltatecSettings? _cachedEffectiveSource;
    private bool _cachedEffectiveProAccess;
    private WindowsForegroundWindowService? _foregroundService;
    /// <summary>
    /// _started is set near the end of Start; _stopping stops new work on every path that checks
    /// it.
    /// </summary>
    private bool _started;
    private bool _stopping;
    /// <summary>
    /// Marketplace downloads get a longer 30 second timeout.
    /// </summary>
    private readonly HttpClient _marketplaceHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };
    
    public ITelemetryService Telemetry => _telemetry;
    
    public IWidgetLogStore WidgetLogs => _widgetLogs;

    /// <summary>
    /// Builds every service and source but starts nothing; Start does that. The dispatcher queue is
    /// taken from the current thread, so the coordinator must be constructed on the UI thread.
    /// Notification, reminder, finance, clipboard, grant, widget setting and revocation files are
    /// placed next to the settings file, or in the app base directory when that path has no
    /// directory part.
    /// </summary>
    public JaltatecCoordinator(ILogger logger, Action<bool> requestShutdown)
    {
        _logger = logger;
        _requestShutdown = requestShutdown;
        _settingsService = new JsonSettingsService(logger);
        _clockService = new WindowsClockService();
        _displayTopology = new WindowsDisplayTopologyService(logger);
        _displayService = new WindowsDisplayService(logger);
        _fullscreenService = new WindowsFullscreenDetectionService();
        _iconService = new WindowsIconService(logger);
        var privacySource = new WindowsPrivacyWidgetSource(logger);
        var cpuSource = new NativeWidgetSource<CpuState>(
            new CpuWidget(logger),
            CpuState.Empty,
            WidgetStateProjection.FromPayload<CpuState>,
            logger);
        var memorySource = new NativeWidgetSource<MemoryState>(
            new MemoryWidget(logger),
            MemoryState.Empty,
            WidgetStateProjection.FromPayload<MemoryState>,
            logger);
        var networkTrafficSource = new NativeWidgetSource<NetworkTrafficState>(
            new NetworkTrafficWidget(logger),
            NetworkTrafficState.Empty,
            WidgetStateProjection.FromPayload<NetworkTrafficState>,
            logger);
        var diskSource = new NativeWidgetSource<DiskState>(
            new DiskWidget(logger),
            DiskState.Empty,
            WidgetStateProjection.FromPayload<DiskState>,
            logger);
        var uptimeSource = new NativeWidgetSource<UptimeState>(
            new UptimeWidget(),
            UptimeState.Empty,
            UptimeProjection.Project,
            logger);
        var gpuSource = new NativeWidgetSource<GpuState>(
            new GpuWidget(logger),
            GpuState.Empty,
            WidgetStateProjection.FromPayload<GpuState>,
            logger);
        var bluetoothSource = new NativeWidgetSource<BluetoothState>(
            new BluetoothWidget(logger),
            BluetoothState.Empty,
            WidgetStateProjection.FromPayload<BluetoothState>,
            logger);
        var focusSource = new NativeWidgetSource<FocusAssistState>(
            new FocusWidget(logger),
            FocusAssistState.Unknown,
            WidgetStateProjection.FromPayload<FocusAssistState>,
            logger);
        var keyboardSource = new NativeWidgetSource<KeyboardState>(
            new KeyboardWidget(logger),
            KeyboardState.Empty,
            WidgetStateProjection.FromPayload<KeyboardState>,
            logger);
        _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        // The environment callback reports whether Focus Assist is on and whether fullscreen
        // handling is hiding a bar, so the notification service can take both into account.
        _notifications = new NotificationService(
            new JsonNotificationStore(
                Path.Combine(
                    Path.GetDirectoryName(_settingsService.FilePath) ?? AppContext.BaseDirectory,
                    "notifications.json")),
            () => DateTimeOffset.Now,
            () => _settings.Notifications,
            () => new NotificationEnvironment(FocusWidget.ReadState().IsActive == true, _fullscreenActive));
        _notificationSource = new NotificationWidgetSource(_notifications);
        _weatherService = new OpenMeteoWeatherService(_weatherHttpClient);
        // The forecast delegate creates a new OpenMeteoWeatherService for each call, sharing the
        // one weather HttpClient.
        _weatherSource = new WeatherWidgetSource(
            _weatherService,
            (location, units, token) => new OpenMeteoWeatherService(_weatherHttpClient)
                .GetForecastAsync(location, units, token),
            _weatherLocation.GetCurrentLocationAsync,
            _dispatcherQueue);
        // Each service widget can open its own Settings page through SettingsRequested.
        _weatherSource.SettingsRequested += () => ShowSettings("weather");
        _gitHubService = new GitHubApiService(_gitHubHttpClient);
        _gitHubSource = new GitHubWidgetSource(_gitHubService, ReadGitHubToken, _dispatcherQueue);
        _gitHubSource.SettingsRequested += () => ShowSettings("github");
        // AI usage reads the same GitHub token as the GitHub widget.
        _aiUsageService = new AiUsageService(_aiUsageHttpClient, ReadGitHubToken);
        _aiUsageSource = new AiUsageWidgetSource(_aiUsageService, _dispatcherQueue);
        _aiUsageSource.SettingsRequested += () => ShowSettings("aiUsage");
        // Pinning a provider in the widget is saved through PinAiUsageProvider.
        _aiUsageSource.ProviderPinned += PinAiUsageProvider;
        _googleAnalyticsService = new GoogleAnalyticsService(_googleAnalyticsHttpClient);
        _googleAnalyticsSource = new GoogleAnalyticsWidgetSource(
            _googleAnalyticsService,
            ReadGoogleAnalyticsCredentials,
            _dispatcherQueue);
        _googleAnalyticsSource.SettingsRequested += () => ShowSettings("googleAnalytics");
        // Option changes made in the widget are saved through SaveGoogleAnalyticsOptions.
        _googleAnalyticsSource.OptionsChanged += SaveGoogleAnalyticsOptions;
        _breakReminderSource = new BreakReminderWidgetSource(_dispatcherQueue);
        var productivityDirectory = Path.GetDirectoryName(_settingsService.FilePath) ?? AppContext.BaseDirectory;
        _remindersSource = new RemindersWidgetSource(
            new JsonReminderStore(Path.Combine(productivityDirectory, "reminders.json")),
            _notifications,
            _dispatcherQueue);
        _financeSource = new FinanceWidgetSource(
            new YahooFinanceService(_financeHttpClient),
            new JsonFinanceWatchlistStore(Path.Combine(productivityDirectory, "finance-watchlist.json")),
            _dispatcherQueue);
        _systemMessageWindow = new SystemMessageWindow();
        // While a hotkey is being recorded, the message window's hotkeys are suspended.
        HotkeyRecorder.RecordingChanged += _systemMessageWindow.SuspendHotkeys;
        _clipboardSource = new ClipboardWidgetSource(
            new EncryptedClipboardStore(
                Path.Combine(productivityDirectory, "clipboard-history.bin")),
            _systemMessageWindow,
            _dispatcherQueue,
            () => OpenNotificationSource("clipboard"));
        _systemTraySource = new SystemTrayWidgetSource(
            new WindowsNotificationArea(logger),
            _dispatcherQueue);
        _audioDeviceService = new WindowsAudioDeviceService(logger);

        // Every built-in widget is registered here with its source and a view factory; package
        // widgets are added later by AddPackageModule.
        _modules = new WidgetModuleRegistry(
        [
            new WidgetModule(_notificationSource,
                () => new NotificationWidgetView(
                    _notificationSource,
                    _notifications,
                    () => _settings.Notifications,
                    SetDoNotDisturb,
                    () => ShowSettingsCategory("notifications"))),
            new WidgetModule(privacySource, () => new PrivacyWidgetView(privacySource, (usage, dpi) =>
            {
                // Icon lookup for a privacy usage entry: packaged apps and blank identifiers get
                // none. The identifier is used as a path when it names an existing file; otherwise
                // a running process with the usage name is searched for.
                if (usage.IsPackaged || string.IsNullOrWhiteSpace(usage.Identifier))
                {
                    return null;
                }

                var executablePath = File.Exists(usage.Identifier)
                    ? usage.Identifier
                    : TryFindRunningExecutablePath(usage.Name);
                return executablePath is null
                    ? null
                    : _iconService.GetIconPath(
                        new ActiveWindowInfo(0, usage.Name, usage.Name, executablePath), dpi);
            }, logger)),
            new WidgetModule(cpuSource, () => new CpuWidgetView(cpuSource)),
            new WidgetModule(memorySource, () => new MemoryWidgetView(memorySource)),
            new WidgetModule(networkTrafficSource, () => new NetworkTrafficWidgetView(networkTrafficSource)),
            new WidgetModule(diskSource, () => new DiskWidgetView(diskSource)),
            new WidgetModule(uptimeSource, () => new UptimeWidgetView(uptimeSource)),
            new WidgetModule(_weatherSource, () => new WeatherWidgetView(_weatherSource)),
            new WidgetModule(_gitHubSource, () => new GitHubWidgetView(_gitHubSource)),
            new WidgetModule(_aiUsageSource, () => new AiUsageWidgetView(_aiUsageSource)),
            new WidgetModule(_googleAnalyticsSource, () => new GoogleAnalyticsWidgetView(_googleAnalyticsSource)),
            new WidgetModule(gpuSource, () => new GpuWidgetView(gpuSource)),
            new WidgetModule(bluetoothSource, () => new BluetoothWidgetView(bluetoothSource)),
            new WidgetModule(keyboardSource, () => new KeyboardWidgetView(keyboardSource)),
            new WidgetModule(focusSource, () => new FocusWidgetView(focusSource)),
            new WidgetModule(_breakReminderSource, () => new BreakReminderWidgetView(_breakReminderSource)),
            new WidgetModule(_remindersSource, () => new RemindersWidgetView(_remindersSource)),
            new WidgetModule(_financeSource, () => new FinanceWidgetView(_financeSource)),
            new WidgetModule(_clipboardSource, () => new ClipboardWidgetView(_clipboardSource)),
            new WidgetModule(_systemTraySource, () => new SystemTrayWidgetView(
                _systemTraySource, logger, SaveTrayIconPreferences)),
            new WidgetModule(_batterySource, () => new BatteryWidgetView(_batterySource)),
            new WidgetModule(_networkStatusSource, () => new NetworkStatusWidgetView(_networkStatusSource)),
            new WidgetModule(_volumeSource, () => new VolumeWidgetView(
                _volumeSource, _audioDeviceService, logger)),
            new WidgetModule(_mediaSource, () => new MediaWidgetView(_mediaSource)),
            new WidgetModule(_activeAppSource, () => new ActiveAppWidgetView()),
            new WidgetModule(_clockSource, () => new ClockWidgetView(
                () => _clockService.Now,
                _remindersSource))
        ]);
        _httpProvider = new HttpGetDataProvider();
        _networkChangeMonitor = new SystemNetworkChangeMonitor();
        _ipGeolocationClient = new IpGeolocationClient();
        _publicIpProvider = new PublicIpDataProvider(
            _ipGeolocationClient,
            networkChangeMonitor: _networkChangeMonitor);
        _pingProvider = new NetworkPingDataProvider();
        _locationProvider = new ApproximateLocationDataProvider(
            new WindowsLocationProvider(logger),
            _ipGeolocationClient,
            networkChangeMonitor: _networkChangeMonitor);
        _weatherProvider = new WeatherDataProvider(_locationProvider);
        _grants = new JsonWidgetGrantStore(Path.Combine(
            Path.GetDirectoryName(_settingsService.FilePath) ?? AppContext.BaseDirectory,
            "widget-grants.json"));
        _widgetSettings = new JsonWidgetSettingsStore(Path.Combine(
            Path.GetDirectoryName(_settingsService.FilePath) ?? AppContext.BaseDirectory,
            "widget-settings.json"));
        var revocationDirectory = Path.GetDirectoryName(_settingsService.FilePath) ?? AppContext.BaseDirectory;
        _revocations = new WidgetRevocationService(Path.Combine(revocationDirectory, "revoked-widgets.json"),
            logger: logger);
        // The idle source feeds data providers but is not a module, so it is held in
        // _systemDataSources.
        var idleSource = new NativeWidgetSource<IdleState>(new IdleWidget(logger), IdleState.Empty,
            WidgetStateProjection.FromPayload<IdleState>, logger);
        _systemDataSources = [idleSource];
        IReadOnlyList<IDataProvider> systemProviders = SystemDataProvider.CreateAll(
            cpuSource, memorySource, networkTrafficSource, diskSource, uptimeSource, _batterySource, _volumeSource,
            _mediaSource, gpuSource, bluetoothSource, privacySource, focusSource, keyboardSource, idleSource);
        // System providers fill the front of the array and the five network, location and weather
        // providers the last five slots. With N system providers the indices run from 0 to N+4, so
        // N = 14 gives an array of 19 with the weather provider at index 18.
        var dataProviders = new IDataProvider[5 + systemProviders.Count];
        var systemIndex = 0;
        foreach (var systemProvider in systemProviders)
        {
            dataProviders[systemIndex] = systemProvider;
            systemIndex++;
        }

        dataProviders[systemIndex++] = _httpProvider;
        dataProviders[systemIndex++] = _publicIpProvider;
        dataProviders[systemIndex++] = _pingProvider;
        dataProviders[systemIndex++] = _locationProvider;
        dataProviders[systemIndex] = _weatherProvider;
        // The broker checks widget requests against _grants and writes to the widget logs.
        _dataBroker = new WidgetDataBroker(dataProviders, _grants, WidgetLogs);
        _scriptHttp = new ScriptHttpBridge(_dataBroker, null, WidgetLogs);
        _barWindowFactory = new BarWindowFactory(
            logger,
            _modules,
            _audioDeviceService);
        _trayService = new WindowsSystemTrayService();
        _controlCenterService = new WindowsControlCenterService(logger);
        _systemWidgetService = new WindowsSystemWidgetService(logger);
        _mediaWidgetService = new WindowsMediaWidgetService(logger);
        _startupService = new WindowsStartupService(logger);
        _licenseService = new LicenseService(logger);
        // Telemetry is enabled only once settings are loaded and usage statistics are on, and the
        // environment can switch it off entirely.
        _telemetry = new TelemetryService(
            logger,
            () => _settingsLoaded && _settings.Privacy.UsageStatistics,
            CreateTelemetrySnapshot,
            null,
            null,
            null,
            null,
            IsTelemetryForcedOff());
    }
    
    private static bool IsTelemetryForcedOff() => TelemetryService.IsDisabledByEnvironment();

    /// <summary>
    /// Builds the telemetry payload from the license and current settings. The install date is
    /// derived as the trial end minus 14 days. If the enabled-widget scan throws
    /// InvalidOperationException, the snapshot reports no widgets.
    /// </summary>
    private TelemetrySnapshot CreateTelemetrySnapshot()
    {
        var status = _licenseService.Status;
        var settings = _settings;
        IReadOnlyList<string> enabled = Array.Empty<string>();
        try
        {
            enabled = EnabledWidgetIds(settings);
        }
        catch (InvalidOperationException)
        {
            // The package catalog can change while it is being enumerated.
        }

        return new TelemetrySnapshot(
            GetAppVersion(),
            IsPackagedApp() ? "store" : "direct",
            TelemetryService.LicenseStateName(status.State),
            status.TrialEndsUtc.AddDays(-14),
            status.TrialEndsUtc,
            enabled.Count,
            enabled);
    }

    /// <summary>
    /// Lists catalog ids enabled in settings, then enabled package ids that the catalog does not
    /// know. Example: an enabled package whose folder has gone still appears, taken from the
    /// settings' module map.
    /// </summary>
    private static List<string> EnabledWidgetIds(JaltatecSettings settings)
    {
        var result = new List<string>();
        result.AddRange(WidgetCatalog.All
            .Where(descriptor => settings.Widgets.IsEnabled(descriptor.Id))
            .Select(descriptor => descriptor.Id));
        result.AddRange(settings.Widgets.Modules
            .Where(entry => entry.Value && WidgetCatalog.IsPackageId(entry.Key)
                && WidgetCatalog.Find(entry.Key) is null)
            .Select(entry => entry.Key));
        return result;
    }

    /// <summary>
    /// Reports the differences between two snapshots without case: ids only in current become
    /// enabled events, ids only in previous become disabled events.
    /// </summary>
    private void TrackWidgetChanges(JaltatecSettings previous, JaltatecSettings current)
    {
        var before = EnabledWidgetIds(previous).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var after = EnabledWidgetIds(current).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var id in after.Except(before, StringComparer.OrdinalIgnoreCase))
        {
            _telemetry.Track("widget_enabled", WidgetProps(id));
        }

        foreach (var id in before.Except(after, StringComparer.OrdinalIgnoreCase))
        {
            _telemetry.Track("widget_disabled", WidgetProps(id));
        }
    }

    private static Dictionary<string, object?> WidgetProps(string id) => new()
    {
        ["widgetId"] = TelemetryService.NormalizeWidgetId(id),
        ["kind"] = TelemetryService.WidgetKind(id)
    };

    /// <summary>
    /// Records start-up events and starts the hourly heartbeat. trial_started is sent only for a
    /// new install in the trial state within one day of the derived install date, which is 14 days
    /// before the trial end.
    /// </summary>
    private void StartTelemetry()
    {
        var status = _licenseService.Status;
        _lastLicenseState = status.State;
        var installedUtc = status.TrialEndsUtc.AddDays(-14);
        if (_telemetry.IsNewInstall && status.State == LicenseStateKind.Trial
            && DateTimeOffset.UtcNow - installedUtc < TimeSpan.FromDays(1))
        {
            _telemetry.Track("trial_started", new Dictionary<string, object?>
            {
                ["daysRemaining"] = status.TrialDaysRemaining
            });
        }

        _telemetry.Track("app_started", new Dictionary<string, object?>
        {
            ["licenseState"] = TelemetryService.LicenseStateName(status.State),
            ["firstRun"] = _telemetry.IsNewInstall
        });
        _telemetry.TrackHeartbeatIfDue();
        FlushTelemetryInBackground();

        _telemetryTimer = _dispatcherQueue.CreateTimer();
        _telemetryTimer.Interval = TimeSpan.FromHours(1);
        _telemetryTimer.Tick += (_, _) =>
        {
            _telemetry.TrackHeartbeatIfDue();
            FlushTelemetryInBackground();
        };
        _telemetryTimer.Start();
    }

    /// <summary>
    /// Reports only error entries. Package entries use the package sanitizer; other widgets use the
    /// message sanitizer with the runtime code as error type, or empty when none is found.
    /// </summary>
    private void OnWidgetLogEntry(object? sender, WidgetLogEntry entry)
    {
        if (entry.Level != WidgetLogLevel.Error)
        {
            return;
        }

        var widgetId = TelemetryService.NormalizeWidgetId(entry.WidgetId);
        _telemetry.ReportError(
            widgetId == "package"
                ? ErrorSanitizer.FromPackageWidget(entry.Source, entry.Message)
                : ErrorSanitizer.FromMessage("widget", entry.Message, widgetId, entry.Source) with
                {
                    Type = ErrorSanitizer.RuntimeCode(entry.Message) ?? string.Empty
                });
    }

    /// <summary>
    /// The flush runs on the thread pool and is not awaited.
    /// </summary>
    private void FlushTelemetryInBackground()
    {
        _ = Task.Run(() => _telemetry.FlushAsync());
    }

    /// <summary>
    /// Emits at most one license event per actual state change: any move into Pro is an activation,
    /// any move out of Pro a deactivation, and Trial to Expired a trial expiry. Other changes, such
    /// as Expired to Trial, emit nothing but still trigger a flush.
    /// </summary>
    private void TrackLicenseTransition(LicenseStatus status)
    {
        var previous = _lastLicenseState;
        _lastLicenseState = status.State;
        if (previous == status.State)
        {
            return;
        }

        if (status.State == LicenseStateKind.Pro)
        {
            _telemetry.Track("license_activated", new Dictionary<string, object?>
            {
                ["tier"] = status.Tier,
                ["from"] = TelemetryService.LicenseStateName(previous)
            });
        }
        else if (previous == LicenseStateKind.Pro)
        {
            _telemetry.Track("license_deactivated", new Dictionary<string, object?>
            {
                ["to"] = TelemetryService.LicenseStateName(status.State)
            });
        }
        else if (previous == LicenseStateKind.Trial && status.State == LicenseStateKind.Expired)
        {
            _telemetry.Track("trial_expired");
        }

        FlushTelemetryInBackground();
    }

    /// <summary>
    /// Settings after license limits are applied, cached until _settings is replaced by another
    /// object or Pro access changes. The cache compares references, so an in-place edit of
    /// _settings, as in CheckAndNotifyIfUpgraded or ShowSettingsCore, does not recompute it.
    /// </summary>
    private JaltatecSettings EffectiveSettings
    {
        get
        {
            var status = _licenseService.Status;
            if (_cachedEffectiveSettings is not null
                && ReferenceEquals(_cachedEffectiveSource, _settings)
                && _cachedEffectiveProAccess == status.HasProAccess)
            {
                return _cachedEffectiveSettings;
            }

            var projected = LicensePolicy.ProjectEffectiveSettings(_settings, status);
            _cachedEffectiveSource = _settings;
            _cachedEffectiveProAccess = status.HasProAccess;
            _cachedEffectiveSettings = projected;
            return projected;
        }
    }

    /// <summary>
    /// Package.Current throws when the process has no package identity, which is the unpackaged
    /// case.
    /// </summary>
    private static bool IsPackagedApp()
    {
        try
        {
            _ = Windows.ApplicationModel.Package.Current.Id;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only unpackaged installs run the built-in update check.
    /// </summary>
    private void StartUpdateChecks()
    {
        if (!IsPackagedApp())
        {
            _ = Task.Run(RunLegacyUpdateChecksAsync);
        }
    }

    /// <summary>
    /// Checks for updates 30 seconds after start and then every 12 hours until shutdown. The
    /// current version comes from GetAppVersion when it parses, otherwise from the assembly
    /// version, or 0.0. Failures are logged and the loop continues; found updates are announced on
    /// the dispatcher thread.
    /// </summary>
    private async Task RunLegacyUpdateChecksAsync()
    {
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        var checker = new UpdateChecker(httpClient);
        var currentVersion = UpdateChecker.TryParseVersion(GetAppVersion(), out var parsedVersion)
            ? parsedVersion
            : typeof(JaltatecCoordinator).Assembly.GetName().Version ?? new Version(0, 0);

        await Task.Delay(TimeSpan.FromSeconds(30));
        while (!_stopping)
        {
            try
            {
                var update = await checker.CheckAsync(currentVersion);
                if (update is not null)
                {
                    _dispatcherQueue.TryEnqueue(() => NotifyUpdateAvailable(update));
                }
            }
            catch (Exception exception)
            {
                TimingLog.DebugAsync(_logger, $"Update check failed: {exception.Message}");
            }

            await Task.Delay(TimeSpan.FromHours(12));
        }
    }

    /// <summary>
    /// Posts an update notice once per version per session, using the first three version parts.
    /// The download action doubles as the notification's default action, with its label removed.
    /// </summary>
    private void NotifyUpdateAvailable(AvailableUpdate update)
    {
        var version = update.Version.ToString(3);
        if (_stopping || _notifiedUpdateVersion == version)
        {
            return;
        }

        _notifiedUpdateVersion = version;
        _telemetry.Track("update_notice_shown", new Dictionary<string, object?>
        {
            ["version"] = version
        });
        var download = new NotificationAction(
            NotificationActionKind.OpenUri,
            L.T("notifications.update.download"),
            update.DownloadUrl.AbsoluteUri);
        var changelog = new NotificationAction(
            NotificationActionKind.OpenUri,
            L.T("notifications.update.changelog"),
            UpdateChecker.GetChangelogUrl(version));
        _notifications.Post(new NotificationRequest(
            "jaltatec",
            "Jaltatec",
            $"app-update:{version}",
            L.T("notifications.update.title").Replace("{version}", version),
            L.T("notifications.update.body"),
            "Download01Icon",
            0,
            NotificationPriority.Normal,
            false,
            download with { Label = null },
            [download, changelog]));
    }

    /// <summary>
    /// Posts a one-time notice when the running version differs from the last saved one. The new
    /// version is saved before anything else, so only a failed save can let the check repeat on a
    /// later start. The notice is posted only when IsUpgrade holds; otherwise the version is just
    /// recorded.
    /// </summary>
    private void CheckAndNotifyIfUpgraded()
    {
        var lastSeenVersion = _settings.LastSeenVersion;
        var currentVersion = GetAppVersion();

        if (string.Equals(lastSeenVersion, currentVersion, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Persist the current version immediately so the notification
        // fires only once regardless of how the app exits.
        _settings.LastSeenVersion = currentVersion;
        try
        {
            _settingsService.Save(_settings);
        }
        catch (Exception exception)
        {
            TimingLog.DebugAsync(_logger, $"Failed to persist LastSeenVersion: {exception.Message}");
        }

        if (!UpdateChecker.IsUpgrade(lastSeenVersion, currentVersion))
        {
            return;
        }

        // Fire after a short delay so the user can see the bars first.
        var delayTimer = _dispatcherQueue.CreateTimer();
        // One-shot two second delay; the tick stops the timer itself and skips posting during
        // shutdown.
        delayTimer.IsRepeating = false;
        delayTimer.Interval = TimeSpan.FromSeconds(2);
        delayTimer.Tick += (_, _) =>
        {
            delayTimer.Stop();
            if (_stopping)
            {
                return;
            }

            var changelogUrl = UpdateChecker.GetChangelogUrl(currentVersion);
            var whatsNew = new NotificationAction(
                NotificationActionKind.OpenUri,
                L.T("notifications.updated.action"),
                changelogUrl);
            _notifications.Post(new NotificationRequest(
                "jaltatec",
                "Jaltatec",
                $"app-updated:{currentVersion}",
                L.T("notifications.updated.title").Replace("{version}", currentVersion),
                L.T("notifications.updated.body"),
                "CheckmarkCircle02Icon",
                0,
                NotificationPriority.Normal,
                false,
                whatsNew with { Label = null },
                [whatsNew]));
        };
        delayTimer.Start();
    }

    /// <summary>
    /// Returns the app version as text. A packaged build uses its package version when major, minor
    /// or build is non-zero. Otherwise the informational version is cut at the first '+' or '-', so
    /// "2.4.1-beta+abc" gives "2.4.1". Last come the assembly version's first three parts, then
    /// "1.0.0".
    /// </summary>
    private static string GetAppVersion()
    {
        try
        {
            // Packaged builds report the package identity version.
            var version = Windows.ApplicationModel.Package.Current.Id.Version;
            if (version.Major > 0 || version.Minor > 0 || version.Build > 0)
            {
                return $"{version.Major}.{version.Minor}.{version.Build}";
            }
        }
        catch
        {
            // Unpackaged runs use the assembly version below.
        }

        var fallback = typeof(JaltatecCoordinator).Assembly;
        var informational = fallback
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?.Split('+', '-')[0]
            .Trim();
        if (!string.IsNullOrWhiteSpace(informational))
        {
            return informational;
        }

        return fallback.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    /// <summary>
    /// Starts the coordinator once; a second call does nothing. Settings are loaded and sources
    /// configured before anything reads them, and built-in sources are subscribed before the
    /// package catalog starts, since AddPackageModule subscribes package sources itself. Bars are
    /// created while _started is still false, so ReconcileBars skips its post-start refresh and
    /// shutdown checks; if no bar results, Start throws. The tray needs a bar window, so it is
    /// bound after that first reconcile.
    /// </summary>
    public void Start()
    {
        if (_started)
        {
            return;
        }

        _settings = _settingsService.Load();
        _settingsLoaded = true;
        WidgetLogs.EntryWritten += OnWidgetLogEntry;
        _notifications.ToastsChanged += OnToastsChanged;
        _notifications.SoundRequested += _ => WindowsNotificationSound.Play();
        _notifications.ActionInvoked += OnNotificationAction;
        _notifications.CanInvoke = CanInvokeNotificationAction;
        _weatherSource.Configure(_settings.Widgets.WeatherOptions);
        _gitHubSource.Configure(_settings.Widgets.GitHubOptions);
        _aiUsageSource.Configure(_settings.Widgets.AiUsageOptions);
        _googleAnalyticsSource.Configure(_settings.Widgets.GoogleAnalyticsOptions);
        _breakReminderSource.Configure(_settings.Widgets);
        ConfigureProductivitySources(_settings.Widgets);
        _systemTraySource.Configure(_settings.Widgets);
        // The startup flag is taken from the system rather than from the settings file.
        _settings.Startup.Enabled = _startupService.IsEnabled;
        _systemWidgetService.StateChanged += OnSystemWidgetStateChanged;
        _audioDeviceService.DefaultDeviceChanged += OnDefaultAudioDeviceChanged;
        _mediaWidgetService.StateChanged += OnMediaStateChanged;
        foreach (var module in _modules.Modules)
        {
            module.Source.Changed += OnModuleSourceChanged;
        }

        _revocations.LoadCached();
        _revocations.Changed += OnRevocationsChanged;
        StartPackageCatalog();

        // No bar exists yet, so the snapshot is taken without a reference window.
        var displays = _displayTopology.GetSnapshot();
        ReconcileBars(displays);
        if (_bars.Count == 0)
        {
            throw new InvalidOperationException("No usable display was found.");
        }

        _trayService.SettingsRequested += ShowSettings;
        _trayService.RestartRequested += () => _requestShutdown(true);
        _trayService.ExitRequested += () => _requestShutdown(false);
        RebindTrayOwner(initialize: true);
        _systemWidgetService.Start();
        _fullscreenRecheckTimer = _dispatcherQueue.CreateTimer();
        _fullscreenRecheckTimer.IsRepeating = false;
        // One-shot recheck after a foreground change; its interval is set each time it is started.
        _fullscreenRecheckTimer.Tick += (_, _) =>
        {
            _fullscreenRecheckTimer.Stop();
            RefreshFullscreenVisibility("recheck");
        };
        var foregroundService = new WindowsForegroundWindowService(_logger);
        foregroundService.ForegroundChanged += OnForegroundChanged;
        _foregroundService = foregroundService;
        foregroundService.Start();

        _reconcileTimer = _dispatcherQueue.CreateTimer();
        _reconcileTimer.IsRepeating = false;
        _reconcileTimer.Interval = TimeSpan.FromMilliseconds(250);
        // One-shot debounce for display changes, restarted by QueueReconcile; each tick refreshes
        // the topology before reconciling.
        _reconcileTimer.Tick += (_, _) =>
        {
            var started = Stopwatch.GetTimestamp();
            _displayTopology.Refresh();
            ReconcileBars(_displayTopology.GetSnapshot(GetReferenceWindow()));
            TimingLog.DebugAsync(
                _logger,
                $"Display reconcile: elapsedMs={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F2}.");
        };

        _fullscreenPollTimer = _dispatcherQueue.CreateTimer();
        _fullscreenPollTimer.Interval = TimeSpan.FromSeconds(1);
        // Checks the foreground once a second; RefreshFullscreenVisibility shortens this to 750 ms
        // while a bar is visible.
        _fullscreenPollTimer.Tick += (_, _) => RefreshFullscreenVisibility("poll");
        _fullscreenPollTimer.Start();

        _clockTimer = _dispatcherQueue.CreateTimer();
        // Interval and repeat mode are set later by ScheduleClockTimer.
        _clockTimer.Tick += OnClockTick;
        SystemEvents.TimeChanged += OnSystemTimeChanged;
        // Set before the steps below, several of which check _started.
        _started = true;
        _licenseService.StatusChanged += OnLicenseStatusChanged;
        StartTelemetry();
        // Revalidation runs without being awaited.
        _licenseService.RevalidateIfDueAsync(GetAppVersion());
        _revocations.Start();
        StartUpdateChecks();
        CheckAndNotifyIfUpgraded();
        RefreshFullscreenVisibility("startup");
        RequestPackageConsents();

        // Trim the startup working set once the startup spike has passed.
        // CompactOnce makes the LOH pass collect dead large objects instead
        // of just squeezing the surviving heap.
        _startupTrimTimer = _dispatcherQueue.CreateTimer();
        _startupTrimTimer.IsRepeating = false;
        _startupTrimTimer.Interval = TimeSpan.FromSeconds(12);
        _startupTrimTimer.Tick += (_, _) =>
        {
            _startupTrimTimer?.Stop();
            _startupTrimTimer = null;
            TrimProcessMemoryAsync();
        };
        _startupTrimTimer.Start();

        _logger.Information(
            $"Jaltatec coordinator started with {_bars.Count} bar(s), serverGC={GCSettings.IsServerGC}.");
    }

    /// <summary>
    /// The first bar's window handle, or 0 when there are no bars.
    /// </summary>
    private nint GetReferenceWindow() => _bars.Values.FirstOrDefault()?.Hwnd ?? 0;

    /// <summary>
    /// True when hwnd belongs to one of the bars, so the active app widget never shows a bar as the
    /// active app.
    /// </summary>
    private bool IsJaltatecWindow(nint hwnd) => _bars.Values.Any(bar => bar.Hwnd == hwnd);

    // Only called from an explicit settings change, never from a display
    // reconciliation; the reconciler updates the bar of a changed display
    // in place.
    private void RecreateBars()
    {
        // Drops all bars and builds them again for the current topology. The tray owner is
        // detached first because its window is about to be disposed; ReconcileBars then binds the
        // tray to a new bar. With _bars empty, every enabled display gets a new bar and the first
        // one created is primary.
        if (_stopping || _bars.Count == 0)
        {
            return;
        }

        if (_trayOwnerBar is not null)
        {
            _trayOwnerBar.MessageReceived -= OnTrayOwnerMessage;
            _trayOwnerBar = null;
        }

        foreach (var bar in _bars.Values.ToList())
        {
            bar.Hide(HideReason.User);
            bar.Dispose();
        }

        _bars.Clear();
        _openPopovers.Clear();
        ReconcileBars(_displayTopology.GetSnapshot(GetReferenceWindow()));
    }

    /// <summary>
    /// Brings _bars in line with the enabled displays: removes bars of displays that are gone or
    /// deselected, updates existing bars in place and creates bars for new displays. After startup
    /// an empty enabled set is ignored and the current bars kept, while ending with no bars at all
    /// requests shutdown. A failure to create one bar is logged and the other displays continue.
    /// </summary>
    private void ReconcileBars(IReadOnlyList<DisplayInfo> displays)
    {
        if (_stopping)
        {
            return;
        }

        var effective = EffectiveSettings;
        var enabledDisplays = displays
            .Where(display => IsDisplayEnabled(display, displays))
            .ToDictionary(display => display.StableId, StringComparer.OrdinalIgnoreCase);
        // Before startup an empty set falls through, and Start then throws because no bar was
        // created.
        if (_started && enabledDisplays.Count == 0)
        {
            _logger.Warning("No enabled display is available; keeping the current bars until the display topology changes.");
            return;
        }

        // Removed or deselected displays.
        foreach (var staleId in _bars.Keys.Where(key => !enabledDisplays.ContainsKey(key)).ToList())
        {
            // The tray owner loses its message handler before its window is disposed;
            // RebindTrayOwner picks a new owner below.
            if (_trayOwnerBar == _bars[staleId])
            {
                _trayOwnerBar.MessageReceived -= OnTrayOwnerMessage;
                _trayOwnerBar = null;
            }

            _bars[staleId].Hide(HideReason.User);
            _bars[staleId].Dispose();
            _bars.Remove(staleId);
            // Popover keys are stored upper-cased, so the bar id is normalized the same way before
            // matching.
            var staleKey = staleId.ToUpperInvariant();
            _openPopovers.RemoveWhere(open => open.BarId == staleKey);
        }

        // Added or changed displays.
        foreach (var display in enabledDisplays.Values)
        {
            if (_bars.TryGetValue(display.StableId, out var existing))
            {
                existing.UpdateDisplay(display, effective);
                continue;
            }

            IBarWindowController? bar = null;
            try
            {
                // Only a bar created while no other bar exists is marked primary.
                bar = _barWindowFactory.Create(primary: _bars.Count == 0);
                bar.DisplayChanged += QueueReconcile;
                bar.AppBarFullscreenChanged += OnAppBarFullscreenChanged;
                bar.ClosedUnexpectedly += () => _requestShutdown(false);
                bar.MediaCommandRequested += OnMediaCommandRequested;
                bar.ControlCenterActionRequested += OnControlCenterActionRequested;
                bar.ControlCenterSettingsRequested += ShowSettings;
                bar.ExitRequested += () => _requestShutdown(false);
                bar.WidgetConfigurationRequested += ShowSettings;
                bar.ControlCenterVolumeChanged += OnControlCenterVolumeChanged;
                bar.ControlCenterMuteRequested += OnControlCenterMuteRequested;
                bar.LayoutEditRequested += BeginLayoutEdit;
                bar.LayoutEditFinished += EndLayoutEdit;
                bar.LayoutChanged += OnLayoutChanged;
                var barId = display.StableId;
                // The display id is captured per bar so popover events are keyed to the right bar.
                bar.ModulePopoverChanged += (moduleId, open) => OnModulePopoverChanged(barId, moduleId, open);
                bar.Start(display, effective);
                _bars[display.StableId] = bar;
                // A bar created during layout editing joins edit mode at once.
                if (_layoutEditing)
                {
                    bar.BeginLayoutEdit();
                }
            }
            catch (Exception exception)
            {
                // A partly built bar is disposed and never added to _bars.
                bar?.Dispose();
                _logger.Error(
                    "Could not create a bar for a display; continuing with remaining displays.",
                    exception,
                    new Dictionary<string, object?>
                    {
                        [nameof(display)] = display.StableId
                    });
            }
        }

        // Also reached when bar creation failed on every remaining display.
        if (_started && _bars.Count == 0)
        {
            // Every visible display is gone.
            _requestShutdown(false);
            return;
        }

        RebindTrayOwner();
        if (_started)
        {
            // New or retained windows have fresh Win32 visibility state.
            RefreshFullscreenVisibility("reconcile");
            UpdateToasts();
            InvalidateActiveApplication();
            QueueVisibleRefresh(refreshWidgets: true);
        }
    }

    /// <summary>
    /// Makes the first bar the tray owner and routes its window messages to the tray service. The
    /// handler is removed before it is added, so rebinding the same bar never subscribes twice.
    /// Start initializes the tray with the window; later calls rebind it.
    /// </summary>
    private void RebindTrayOwner(bool initialize = false)
    {
        var owner = _bars.Values.FirstOrDefault();
        if (owner is null)
        {
            return;
        }

        if (_trayOwnerBar is not null && !ReferenceEquals(_trayOwnerBar, owner))
        {
            _trayOwnerBar.MessageReceived -= OnTrayOwnerMessage;
        }

        _trayOwnerBar = owner;
        _trayOwnerBar.MessageReceived -= OnTrayOwnerMessage;
        _trayOwnerBar.MessageReceived += OnTrayOwnerMessage;
        if (initialize)
        {
            _trayService.Initialize(owner.Hwnd);
        }
        else
        {
            _trayService.Rebind(owner.Hwnd);
        }
    }

    /// <summary>
    /// A display gets a bar only if the license allows it; then mode "all" shows every allowed
    /// display, an empty selection also shows every allowed display with a warning, and otherwise
    /// only listed StableIds, compared without case, are shown.
    /// </summary>
    private bool IsDisplayEnabled(
        DisplayInfo display,
        IReadOnlyList<DisplayInfo> allDisplays)
    {
        if (!LicensePolicy.IsDisplayAllowed(display, allDisplays, _licenseService.Status))
        {
            return false;
        }

        if (string.Equals(_settings.Displays.Mode, "all", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (_settings.Displays.Enabled.Count == 0)
        {
            _logger.Warning("Selected display mode has no enabled displays; keeping all displays visible.");
            return true;
        }

        return _settings.Displays.Enabled.Contains(
            display.StableId,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// License changes can be raised off the UI thread; the work is queued and repeats the
    /// _stopping check when it runs. The display set, demand, consent prompts and the Settings
    /// window all depend on the license.
    /// </summary>
    private void OnLicenseStatusChanged(LicenseStatus status)
    {
        if (_stopping)
        {
            return;
        }

        _dispatcherQueue.TryEnqueue(() =>
        {
            if (_stopping)
            {
                return;
            }

            TrackLicenseTransition(status);
            ReconcileBars(_displayTopology.GetSnapshot(GetReferenceWindow()));
            UpdateModuleDemand();
            QueueVisibleRefresh(refreshWidgets: true);
            RequestPackageConsents();
            _settingsWindow?.ViewModel.NotifyLicenseChanged();
        });
    }

    /// <summary>
    /// Each display change restarts the 250 ms timer, so a burst of changes leads to one reconcile
    /// after the last of them.
    /// </summary>
    private void QueueReconcile()
    {
        if (_stopping || _reconcileTimer is null)
        {
            return;
        }

        _reconcileTimer.Stop();
        _reconcileTimer.Start();
    }

    private void OnTrayOwnerMessage(uint message, nint wParam, nint lParam)
    {
        _trayService.HandleWindowMessage(message, wParam, lParam);
    }

    private void OnForegroundChanged()
    {
        QueueFullscreenCheck("foreground");
    }

    private void OnAppBarFullscreenChanged()
    {
        QueueFullscreenCheck("AppBar");
    }

    /// <summary>
    /// Queues one high-priority fullscreen check however many events arrive before it runs. The
    /// receive time is kept so the log can show how long the check waited. Afterwards the one-shot
    /// recheck is started at 150 ms unless the check already started it for a pending restore.
    /// </summary>
    private void QueueFullscreenCheck(string source)
    {
        if (_stopping || _foregroundRefreshQueued)
        {
            return;
        }

        var received = Stopwatch.GetTimestamp();
        // If queuing fails the flag stays false, so the next event can try again.
        _foregroundRefreshQueued = _dispatcherQueue.TryEnqueue(
            DispatcherQueuePriority.High,
            () =>
            {
                _foregroundRefreshQueued = false;
                if (!_started || _stopping || _fullscreenRecheckTimer is null)
                {
                    return;
                }

                // Stopped first so IsRunning below reflects only a start made by this check.
                _fullscreenRecheckTimer.Stop();
                RefreshFullscreenVisibility(source, received);
                if (!_fullscreenRecheckTimer.IsRunning)
                {
                    _fullscreenRecheckTimer.Interval = TimeSpan.FromMilliseconds(FullscreenRecheckMilliseconds);
                    _fullscreenRecheckTimer.Start();
                }
            });
    }

    /// <summary>
    /// Ignored while every bar is hidden. The queued work reads the latest state instead of the
    /// passed value, so a burst of events ends showing current values.
    /// </summary>
    private void OnSystemWidgetStateChanged(SystemWidgetState state)
    {
        if (!_hasVisibleBars)
        {
            return;
        }

        _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            var latest = _systemWidgetService.GetCurrent();
            PublishSystemState(latest);
            foreach (var bar in _bars.Values)
            {
                if (bar.IsVisible)
                {
                    SafeWidgetUpdate(bar, latest);
                }
            }
        });
    }

    private void PublishSystemState(SystemWidgetState state)
    {
        _batterySource.Publish(state.Battery, force: true);
        _networkStatusSource.Publish(state.Network, force: true);
        _volumeSource.Publish(state.Volume, force: true);
    }

    private void OnMediaStateChanged(MediaState state)
    {
        if (!_hasVisibleBars)
        {
            return;
        }

        _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            var latest = _mediaWidgetService.GetCurrent();
            _mediaSource.Publish(latest, force: true);
            foreach (var bar in _bars.Values)
            {
                if (bar.IsVisible)
                {
                    try
                    {
                        bar.UpdateMedia(latest, _settings);
                    }
                    catch (Exception exception)
                    {
                        _logger.Error(
                            $"Media widget update failed for {bar.Display.StableId}.",
                            exception);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Lets at most one RefreshModules wait in the queue. The flag is set atomically, and reset if
    /// queuing fails so a later change can try again. RefreshModules clears it at its start, so a
    /// change during a refresh queues another.
    /// </summary>
    private void OnModuleSourceChanged()
    {
        if (_hasVisibleBars && Interlocked.Exchange(ref _moduleRefreshQueued, 1) == 0
            && !_dispatcherQueue.TryEnqueue(
                DispatcherQueuePriority.Low,
                RefreshModules))
        {
            Interlocked.Exchange(ref _moduleRefreshQueued, 0);
        }
    }

    /// <summary>
    /// Ids are upper-cased so the set matches regardless of case; opening a popover is also
    /// recorded for telemetry. Demand and volume polling then follow the new set.
    /// </summary>
    private void OnModulePopoverChanged(string barId, string moduleId, bool open)
    {
        var key = (barId.ToUpperInvariant(), moduleId.ToUpperInvariant());
        if (open)
        {
            _openPopovers.Add(key);
            _telemetry.RecordWidgetOpen(moduleId);
        }
        else
        {
            _openPopovers.Remove(key);
        }

        UpdateModuleDemand();
        UpdateVolumeSampling();
    }

    /// <summary>
    /// Fast volume polling stays on while any bar has a volume popover open.
    /// </summary>
    private void UpdateVolumeSampling()
    {
        var any = false;
        foreach (var open in _openPopovers)
        {
            if (string.Equals(
                    open.ModuleId,
                    "volume",
                    StringComparison.OrdinalIgnoreCase))
            {
                any = true;
                break;
            }
        }

        _systemWidgetService.SetFastPolling(any);
    }

    private void OnDefaultAudioDeviceChanged()
    {
        _systemWidgetService.RequestRefresh();
    }

    private void RefreshModules()
    {
        Interlocked.Exchange(ref _moduleRefreshQueued, 0);
        if (!_started || _stopping)
        {
            return;
        }

        var settings = EffectiveSettings;
        foreach (var bar in _bars.Values.Where(candidate => candidate.IsVisible))
        {
            try
            {
                bar.UpdateModules(settings);
            }
            catch (Exception exception)
            {
                _logger.Error(
                    $"Widget module update failed for {bar.Display.StableId}.",
                    exception);
            }
        }
    }

    /// <summary>
    /// Sets each module's demand from whether it may run, whether any bar is visible and whether
    /// its popover is open. A module may run when the license allows it, settings enable it and the
    /// catalog does not mark it unavailable; an id unknown to the catalog counts as available
    /// because the lookup yields null, which is not false.
    /// </summary>
    private void UpdateModuleDemand()
    {
        if (_stopping)
        {
            return;
        }

        var barsVisible = false;
        foreach (var bar in _bars.Values)
        {
            if (bar.IsVisible)
            {
                barsVisible = true;
                break;
            }
        }

        foreach (var module in _modules.Modules)
        {
            var popoverOpen = false;
            foreach (var open in _openPopovers)
            {
                if (string.Equals(open.ModuleId, module.Id, StringComparison.OrdinalIgnoreCase))
                {
                    popoverOpen = true;
                    break;
                }
            }
            module.Source.SetDemand(WidgetDemandPolicy.Resolve(
                LicensePolicy.IsWidgetAllowed(module.Id, _licenseService.Status)
                    && _settings.Widgets.IsEnabled(module.Id)
                    && WidgetCatalog.Find(module.Id)?.IsAvailable != false,
                barsVisible,
                popoverOpen));
        }
    }

    /// <summary>
    /// Toast changes may come from any thread, so the update is queued.
    /// </summary>
    private void OnToastsChanged()
    {
        _dispatcherQueue.TryEnqueue(UpdateToasts);
    }

    /// <summary>
    /// Creates the toast window lazily on the first toast and keeps it afterwards. Toasts target a
    /// visible bar, preferring one on the primary display; with no visible bar the target is null.
    /// </summary>
    private void UpdateToasts()
    {
        if (_stopping)
        {
            return;
        }

        try
        {
            if (_toastWindow is null && _notifications.VisibleToasts.Count == 0)
            {
                return; // No toast ever shown and nothing pending: no window.
            }

            _toastWindow ??= new NotificationToastWindow(_notifications, _logger);
            var owner = _bars.Values
                .Where(candidate => candidate.IsVisible)
                .OrderByDescending(candidate => candidate.Display.IsPrimary)
                .FirstOrDefault();
            _toastWindow.SetTarget(owner?.Display, _settings);
            TimingLog.DebugAsync(
                _logger,
                $"Notification toasts: count={_notifications.VisibleToasts.Count}, bar={owner?.Display.StableId ?? "none"}.");
            _toastWindow.Render();
        }
        catch (Exception exception)
        {
            _logger.Error("Could not update the notification toasts.", exception);
        }
    }

    private void ConfigureProductivitySources(WidgetSettings widgets)
    {
        _remindersSource.Configure(widgets);
        _financeSource.Configure(widgets);
        _clipboardSource.Configure(widgets);
    }

    /// <summary>
    /// Decides which notification actions may run: only absolute http or https links; settings
    /// links only for the app itself or a registered module; widget events only for reminders or
    /// for an enabled package widget that runs a script. Every other kind is refused.
    /// </summary>
    private bool CanInvokeNotificationAction(
        JaltatecNotification notification,
        NotificationAction action)
    {
        return action.Kind switch
        {
            NotificationActionKind.OpenUri =>
                Uri.TryCreate(action.Value, UriKind.Absolute, out var uri)
                && uri.Scheme is "http" or "https",
            NotificationActionKind.OpenWidgetSettings =>
                notification.SourceId == "jaltatec"
                || _modules.Find(notification.SourceId) is not null,
            NotificationActionKind.WidgetEvent => notification.SourceId switch
            {
                "reminders" => true,
                _ => _modules.Find(notification.SourceId)?.Source is DeclarativeWidgetSource
                {
                    Script: not null
                } source && _settings.Widgets.IsEnabled(source.Id)
            },
            _ => false
        };
    }

    /// <summary>
    /// Runs a notification action, repeating the link check before opening anything. Links open
    /// through the shell and the returned process handle is disposed at once. Reminder events go to
    /// the reminders source on the dispatcher; script widgets receive "notification:" plus the
    /// event name, with the notification key as payload. Any failure is logged.
    /// </summary>
    private void OnNotificationAction(JaltatecNotification notification, NotificationAction action)
    {
        try
        {
            switch (action.Kind)
            {
                case NotificationActionKind.OpenUri:
                    if (Uri.TryCreate(action.Value, UriKind.Absolute, out var uri)
                        && uri.Scheme is "http" or "https")
                    {
                        using var browser = Process.Start(new ProcessStartInfo(uri.AbsoluteUri)
                        {
                            UseShellExecute = true
                        });
                    }

                    break;
                case NotificationActionKind.OpenWidgetSettings:
                    OpenNotificationSource(notification.SourceId);
                    break;
                case NotificationActionKind.WidgetEvent
                    when notification.SourceId == "reminders":
                    _dispatcherQueue.TryEnqueue(() =>
                        _remindersSource.HandleNotificationAction(notification.Key, action.Value));
                    break;
                case NotificationActionKind.WidgetEvent:
                    if (action.Value is { } eventName
                        && _modules.Find(notification.SourceId)?.Source is DeclarativeWidgetSource declarativeSource
                        && declarativeSource.Script is { } script)
                    {
                        script.EnqueueAction(
                            "notification:" + eventName,
                            eventName,
                            JsonSerializer.SerializeToElement(new { notificationKey = notification.Key }));
                    }

                    break;
            }
        }
        catch (Exception exception)
        {
            _logger.Error(
                $"Could not run a notification action ({action.Kind}).",
                exception);
        }
    }

    /// <summary>
    /// Opens the source's popover on a bar, trying bars on the primary display first, and falls
    /// back to the source's Settings page when no bar can open it.
    /// </summary>
    private void OpenNotificationSource(string sourceId)
    {
        if (sourceId == "jaltatec")
        {
            ShowSettings();
            return;
        }

        // Prefer the primary display, otherwise the first bar presenting the
        // source. A Settings tab is the final fallback.
        foreach (var bar in _bars.Values.OrderByDescending(candidate => candidate.Display.IsPrimary))
        {
            if (bar.OpenModulePopover(sourceId))
            {
                return;
            }
        }

        ShowSettings(sourceId);
    }

    /// <summary>
    /// Pins an AI usage provider to the bar and saves it; a provider already pinned, compared
    /// without case, changes nothing. A save failure is logged and the setting still applies for
    /// this session.
    /// </summary>
    private void PinAiUsageProvider(string providerId)
    {
        var options = (_settings.Widgets.AiUsageOptions ?? new AiUsageOptions()).Normalize();
        if (string.Equals(options.BarProvider, providerId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Settle any pending settings-dialog edit before rewriting the file:
        // the coordinator snapshot would otherwise clobber its selections.
        _settingsWindow?.ViewModel.FlushPendingSave();
        var updated = _settings.Clone();
        options.BarProvider = providerId;
        updated.Widgets.AiUsageOptions = options;
        try
        {
            _settingsService.Save(updated);
        }
        catch (Exception exception)
        {
            _logger.Error("Could not save the AI Usage bar provider.", exception);
        }

        ApplySettings(updated);
        _settingsWindow?.ViewModel.Reload(updated);
    }

    /// <summary>
    /// The save is not wrapped, so a save failure propagates before ApplySettings runs.
    /// </summary>
    private void SetDoNotDisturb(bool enabled)
    {
        var updated = _settings.Clone();
        updated.Notifications.DoNotDisturb = enabled;
        _settingsService.Save(updated);
        ApplySettings(updated);
        _settingsWindow?.ViewModel.Reload(updated);
    }

    /// <summary>
    /// Opens Settings on a category by id; an unknown id just opens Settings.
    /// </summary>
    private void ShowSettingsCategory(string categoryId)
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                ShowSettingsCore();
                if (_settingsWindow?.ViewModel is { } viewModel
                    && viewModel.Categories.FirstOrDefault(category => category.Id == categoryId) is { } category)
                {
                    viewModel.SelectedCategory = category;
                }
            }
            catch (Exception exception)
            {
                _logger.Error($"Could not open Settings ({categoryId}).", exception);
            }
        });
    }

    private void OnMediaCommandRequested(MediaCommand command)
    {
        _mediaWidgetService.ExecuteAsync(command);
    }

    /// <summary>
    /// Runs a package's media command only while the package is available and the broker authorizes
    /// "media.control", which it refuses by throwing UnauthorizedAccessException. Returns whether
    /// the command was started; the command itself is not awaited.
    /// </summary>
    private bool ExecuteWidgetMediaCommand(WidgetManifest manifest, MediaCommand command)
    {
        // A command queued before a revocation or availability change is
        // refused here, on the central executor.
        if (_stopping || !IsPackageAvailable(manifest))
        {
            return false;
        }

        try
        {
            _dataBroker.Authorize(manifest, "media.control");
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        _mediaWidgetService.ExecuteAsync(command);
        return true;
    }

    private void OnControlCenterActionRequested(ControlCenterAction action)
    {
        _controlCenterService.Execute(action);
    }

    private void OnControlCenterVolumeChanged(int percentage)
    {
        _systemWidgetService.SetVolume(percentage);
    }

    private void OnControlCenterMuteRequested()
    {
        _systemWidgetService.ToggleMute();
    }

    /// <summary>
    /// Updates one bar's system widgets with the effective settings, logging failures so other bars
    /// still update.
    /// </summary>
    private void SafeWidgetUpdate(IBarWindowController bar, SystemWidgetState state)
    {
        try
        {
            bar.UpdateWidgets(state, EffectiveSettings);
        }
        catch (Exception exception)
        {
            _logger.Error(
                $"Widget update failed for {bar.Display.StableId}.",
                exception);
        }
    }

    /// <summary>
    /// Reads and classifies the foreground window, asks the fullscreen policy which monitor to
    /// hide, and shows or hides each bar. A change in overall visibility switches system and media
    /// polling, the poll interval and the clock timer. Any change also updates demand, toasts, the
    /// active app widget and visible content. Timing is logged when something changed or the check
    /// took 2 ms or more.
    /// </summary>
    private void RefreshFullscreenVisibility(string source, long received = 0)
    {
        if (!_started || _stopping || _foregroundService is null)
        {
            return;
        }

        var started = Stopwatch.GetTimestamp();
        var hwnd = _foregroundService.GetCurrentHandle();
        // A zero handle maps to monitor 0 without calling the display service.
        var hmon = hwnd == 0 ? 0 : _displayService.GetMonitorHandle(hwnd);
        var state = _fullscreenService.Classify(hwnd, hmon);

        // Classification can be slow enough for the next foreground event to
        // arrive meanwhile. Commit only the current foreground, or leave the
        // state for that later event; never decide visibility from an
        // intermediate value.
        if (hwnd != _foregroundService.GetCurrentHandle())
        {
            return;
        }

        var classified = Stopwatch.GetTimestamp();
        // Compared with the last committed state, so any change of window, monitor or
        // classification refreshes the active app widget.
        var foregroundChanged = _foregroundHandle != hwnd
                                || _foregroundMonitor != hmon
                                || _foregroundState != state;

        _foregroundHandle = hwnd;
        _foregroundMonitor = hmon;
        _foregroundState = state;

        // The policy decides whether to hide a monitor and when the recheck
        // should run.
        var now = Environment.TickCount64;
        // Returns the monitor handle to hide, or 0 for none.
        var hiddenMonitor = _fullscreenVisibility.Update(state, hwnd, hmon, now);
        // While the policy waits to restore, the recheck fires at the restore time clamped to 1 to
        // 150 ms: 40 ms away gives 40, 400 gives 150 and a time already passed gives 1.
        if (_fullscreenVisibility.RestoreAtMilliseconds is { } restoreAt
            && _fullscreenRecheckTimer is { } timer
            && !timer.IsRunning)
        {
            _fullscreenRecheckTimer.Interval = TimeSpan.FromMilliseconds(
                Math.Clamp(restoreAt - now, 1, FullscreenRecheckMilliseconds));
            _fullscreenRecheckTimer.Start();
        }
        _fullscreenActive = hiddenMonitor != 0;
        var visibilityChanged = false;
        var anyVisible = false;
        foreach (var bar in _bars.Values)
        {
            // With no hidden monitor every bar is visible; otherwise only bars on other monitors.
            var shouldBeVisible = hiddenMonitor == 0 || bar.Display.Handle != hiddenMonitor;
            if (bar.IsVisible == shouldBeVisible)
            {
                anyVisible |= shouldBeVisible;
                continue;
            }
            try
            {
                if (shouldBeVisible)
                {
                    bar.Show();
                }
                else
                {
                    bar.Hide(HideReason.Fullscreen);
                }
                visibilityChanged = true;
            }
            catch (Exception exception)
            {
                _logger.Error(
                    $"Bar visibility update failed for {bar.Display.StableId}.",
                    exception);
            }

            // After a failed show or hide, the bar's actual visibility is counted.
            anyVisible |= bar.IsVisible;
        }

        var stateChanged = _hasVisibleBars != anyVisible;
        if (stateChanged)
        {
            _hasVisibleBars = anyVisible;
            _systemWidgetService.SetPollingEnabled(anyVisible);
            _mediaWidgetService.SetPollingEnabled(anyVisible);
            // 750 ms checks while a bar is visible, one second while all are hidden.
            _fullscreenPollTimer!.Interval = anyVisible
                ? TimeSpan.FromMilliseconds(750)
                : TimeSpan.FromSeconds(1);
            if (anyVisible)
            {
                ScheduleClockTimer();
            }
            else
            {
                // With no visible bar the clock stops; ScheduleClockTimer restarts it when a bar
                // reappears.
                _clockTimer!.Stop();
            }
        }
        if (visibilityChanged || stateChanged)
        {
            UpdateModuleDemand();
            UpdateToasts();
        }
        if (foregroundChanged || visibilityChanged || stateChanged)
        {
            InvalidateActiveApplication();
            QueueVisibleRefresh(refreshWidgets: visibilityChanged || stateChanged);
        }

        var elapsedMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        if (foregroundChanged || visibilityChanged || elapsedMs >= 2)
        {
            // Queue time exists only for checks that came through QueueFullscreenCheck with a
            // receive time.
            var queueMs = received == 0
                ? 0
                : Stopwatch.GetElapsedTime(received, started).TotalMilliseconds;
            TimingLog.DebugAsync(
                _logger,
                $"Foreground check: source={source}, hwnd=0x{hwnd:X}, state={state}, hiddenMonitor=0x{hiddenMonitor:X}, queueMs={queueMs:F2}, classifyMs={Stopwatch.GetElapsedTime(started, classified).TotalMilliseconds:F2}, elapsedMs={elapsedMs:F2}.");
        }
    }

    /// <summary>
    /// Marks the active app widget stale; RefreshVisibleContent notices the new version on its next
    /// run.
    /// </summary>
    private void InvalidateActiveApplication()
    {
        ++_activeAppVersion;
    }

    /// <summary>
    /// Queues one low-priority RefreshVisibleContent; later calls before it runs only OR in their
    /// widget flag. With every bar hidden nothing is queued, but the active app version still
    /// moves, so the next queued refresh catches up.
    /// </summary>
    private void QueueVisibleRefresh(bool refreshWidgets = false)
    {
        if (_stopping || !_hasVisibleBars)
        {
            return;
        }

        _refreshVisibleWidgets |= refreshWidgets;
        if (!_visibleRefreshQueued)
        {
            _visibleRefreshQueued = _dispatcherQueue.TryEnqueue(
                DispatcherQueuePriority.Low,
                RefreshVisibleContent);
        }
    }

    /// <summary>
    /// Runs the queued refresh: a full widget catch-up if one was requested, then an active app
    /// refresh when the version moved and no worker is running. While the foreground state is
    /// Unknown the active app refresh waits, unless the widget is off and only needs clearing.
    /// </summary>
    private void RefreshVisibleContent()
    {
        _visibleRefreshQueued = false;
        if (_stopping || !_hasVisibleBars)
        {
            return;
        }

        if (_refreshVisibleWidgets)
        {
            _refreshVisibleWidgets = false;
            RefreshVisibleWidgets();
        }

        if (!_activeAppRefreshRunning && _requestedActiveAppVersion != _activeAppVersion)
        {
            if (_foregroundState != FullscreenWindowState.Unknown || !_settings.Widgets.ActiveApp)
            {
                RefreshActiveApplication();
            }
        }
    }

    /// <summary>
    /// Publishes current system and media state to the bridge sources, then updates clock, system
    /// widgets, media and modules on every visible bar.
    /// </summary>
    private void RefreshVisibleWidgets()
    {
        var started = Stopwatch.GetTimestamp();
        var now = _clockService.Now;
        var systemState = _systemWidgetService.GetCurrent();
        PublishSystemState(systemState);
        var mediaState = _mediaWidgetService.GetCurrent();
        _mediaSource.Publish(mediaState, force: true);
        var settings = EffectiveSettings;
        foreach (var bar in _bars.Values.Where(candidate => candidate.IsVisible))
        {
            try
            {
                bar.UpdateClock(now, settings);
                bar.UpdateWidgets(systemState, settings);
                bar.UpdateMedia(mediaState, settings);
                bar.UpdateModules(settings);
            }
            catch (Exception exception)
            {
                _logger.Error(
                    $"Bar refresh failed for {bar.Display.StableId}.",
                    exception);
            }
        }

        TimingLog.DebugAsync(
            _logger,
            $"Visible widgets catch-up: elapsedMs={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F2}.");
    }

    /// <summary>
    /// Schedules the next clock tick. When the bar shows seconds the timer repeats every second;
    /// otherwise it fires once at the next minute boundary and OnClockTick schedules the following
    /// one. Nothing is scheduled while the clock widget is disabled or no bar is visible.
    /// </summary>
    private void ScheduleClockTimer()
    {
        if (_stopping || !_hasVisibleBars || _clockTimer is null)
        {
            return;
        }

        _clockTimer.Stop();
        if (!_settings.Widgets.IsEnabled("clock"))
        {
            return;
        }

        _clockTimer.IsRepeating = ClockFormatting.BarShowsSeconds(
            _settings.Appearance.GetClockOptions(), CultureInfo.CurrentCulture);
        if (_clockTimer.IsRepeating)
        {
            _clockTimer.Interval = TimeSpan.FromSeconds(1);
        }
        else
        {
            var now = _clockService.Now;
            _clockTimer.Interval = ClockFormatting.UntilNextMinute(now);
        }

        _clockTimer.Start();
    }

    private void OnClockTick(DispatcherQueueTimer timer, object? args)
    {
        if (_stopping || !_hasVisibleBars)
        {
            return;
        }

        RefreshClock();
        // One-shot minute ticks reschedule from the current time, so each tick targets the next
        // boundary afresh.
        if (!timer.IsRepeating)
        {
            ScheduleClockTimer();
        }
    }

    /// <summary>
    /// This event may arrive off the UI thread, so the work is queued; the clock is redrawn and
    /// rescheduled because the next minute boundary has moved.
    /// </summary>
    private void OnSystemTimeChanged(object? sender, EventArgs args)
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            if (_stopping || !_hasVisibleBars)
            {
                return;
            }

            RefreshClock();
            ScheduleClockTimer();
        });
    }

    private void RefreshClock()
    {
        var now = _clockService.Now;
        foreach (var bar in _bars.Values)
        {
            if (!bar.IsVisible)
            {
                continue;
            }

            try
            {
                bar.UpdateClock(now, _settings);
            }
            catch (Exception exception)
            {
                _logger.Error($"Clock widget update failed for {bar.Display.StableId}.", exception);
            }
        }
    }

    /// <summary>
    /// Refreshes the active app widget for the committed foreground window. A disabled widget, no
    /// foreground window or a bar's own window clears the widget at once. Otherwise a thread-pool
    /// worker reads the window and its icon once per distinct visible DPI, so bars at 96, 144 and
    /// 96 DPI need two icon lookups. The result is applied only if no newer invalidation happened
    /// and the window is still in front; a newer invalidation queues another refresh.
    /// _activeAppRefreshRunning keeps at most one worker running.
    /// </summary>
    private void RefreshActiveApplication()
    {
        var service = _foregroundService;
        var version = _activeAppVersion;
        var hwnd = _foregroundHandle;
        // Recorded before the worker starts, so the same version is not requested twice.
        _requestedActiveAppVersion = version;
        if (!_settings.Widgets.ActiveApp || hwnd == 0 || IsJaltatecWindow(hwnd))
        {
            ApplyActiveApplication(null, null);
            return;
        }

        // Each bar renders the icon at its own monitor's DPI, so rasterize
        // once per distinct visible DPI instead of stretching one bitmap.
        var visibleDpis = _bars.Values
            .Where(bar => bar.IsVisible)
            .Select(bar => bar.Display.Dpi)
            .Distinct()
            .ToArray();
        _activeAppRefreshRunning = true;
        _ = Task.Run(() =>
        {
            var taskStarted = Stopwatch.GetTimestamp();
            ActiveWindowInfo? activeWindow = null;
            var iconPaths = new Dictionary<uint, string?>();
            try
            {
                // Rechecking the foreground window here keeps a queued task
                // from doing work after the user has already moved on.
                if (_hasVisibleBars && hwnd == service!.GetCurrentHandle())
                {
                    activeWindow = service.ReadWindow(hwnd);
                }

                var metadataCompleted = Stopwatch.GetTimestamp();
                foreach (var dpi in visibleDpis)
                {
                    // Icon work stops as soon as the foreground changes or all bars hide.
                    if (!_hasVisibleBars || hwnd != service!.GetCurrentHandle())
                    {
                        break;
                    }

                    iconPaths[dpi] = _iconService.GetIconPath(activeWindow, dpi);
                }

                _logger.Debug(
                    $"Active app worker: hwnd=0x{hwnd:X}, metadataMs={Stopwatch.GetElapsedTime(taskStarted, metadataCompleted).TotalMilliseconds:F2}, iconMs={Stopwatch.GetElapsedTime(metadataCompleted).TotalMilliseconds:F2}.");
            }
            catch (Exception exception)
            {
                _logger.Error("Active app lookup failed.", exception);
            }

            // Results return to the dispatcher, where the running flag is cleared on every path.
            _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                _activeAppRefreshRunning = false;
                if (_stopping || !_hasVisibleBars)
                {
                    return;
                }

                // A stale result must never overwrite the state of a window
                // that became current while the worker was running.
                if (version != _activeAppVersion)
                {
                    QueueVisibleRefresh();
                    return;
                }

                if (hwnd == service!.GetCurrentHandle())
                {
                    ApplyActiveApplication(activeWindow, iconPaths);
                }
            });
        });
    }

    /// <summary>
    /// Updates every visible bar; each learns whether it sits on the foreground monitor and gets
    /// the icon rendered for its own DPI, or null when none was made.
    /// </summary>
    private void ApplyActiveApplication(
        ActiveWindowInfo? activeWindow,
        Dictionary<uint, string?>? iconPaths)
    {
        var started = Stopwatch.GetTimestamp();
        foreach (var bar in _bars.Values)
        {
            if (!bar.IsVisible)
            {
                continue;
            }

            try
            {
                bar.UpdateActiveApplication(
                    activeWindow,
                    bar.Display.Handle == _foregroundMonitor,
                    _settings,
                    iconPaths?.GetValueOrDefault(bar.Display.Dpi));
            }
            catch (Exception exception)
            {
                _logger.Error(
                    $"Active app widget update failed for {bar.Display.StableId}.",
                    exception);
            }
        }

        TimingLog.DebugAsync(
            _logger,
            $"Active app widget apply: hwnd=0x{_foregroundHandle:X}, elapsedMs={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F2}.");
    }

    /// <summary>
    /// Both overloads queue the work, so they can be called from any event handler.
    /// </summary>
    private void ShowSettings() => ShowSettings(null);

    /// <summary>
    /// Failures are logged instead of escaping the dispatcher callback.
    /// </summary>
    private void ShowSettings(string? widgetId)
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                ShowSettingsCore(widgetId);
            }
            catch (Exception exception)
            {
                _logger.Error($"Could not open Settings (widget {widgetId ?? "none"}).", exception);
            }
        });
    }

    /// <summary>
    /// Shows the single Settings window, creating it on first use. An existing window just opens
    /// the requested widget page and comes to front. A new window takes the startup flag from the
    /// system and a view model wired to ApplySettings; a requested widget page opens at low
    /// priority after the window has settled, and only if that same window is still open.
    /// </summary>
    private void ShowSettingsCore(string? widgetId = null)
    {
        if (_stopping)
        {
            return;
        }

        if (_settingsWindow is not null)
        {
            if (widgetId is not null)
            {
                _settingsWindow.ShowWidgetConfiguration(widgetId);
            }

            _settingsWindow.BringToFront();
            return;
        }

        var startupEnabled = _startupService.IsEnabled;
        _settings.Startup.Enabled = startupEnabled;
        var viewModel = new SettingsViewModel(
            _settings,
            _displayTopology.GetSnapshot(GetReferenceWindow()),
            startupEnabled,
            _settingsService,
            new DispatcherSettingsSaveTimer(_dispatcherQueue),
            GetAppVersion(),
            _settingsService.FilePath,
            _licenseService);
        viewModel.Telemetry = _telemetry;
        _settingsWindow = new SettingsWindow(viewModel, _clockService, _logger);
        _settingsWindow.EditBarRequested += BeginLayoutEdit;
        _settingsWindow.RestartRequested += () =>
        {
            viewModel.FlushPendingSave();
            _requestShutdown(true);
        };
        _settingsWindow.WidgetConfigurationFactory = CreatePackageConfiguration;
        _settingsWindow.WidgetRevocationsProvider = () => _revocations.Current;
        viewModel.SettingsChanged += ApplySettings;
        _settingsWindow.Closed += OnSettingsWindowClosed;
        _settingsWindow.BringToFront();
        if (widgetId is not null)
        {
            // Show the requested configuration once the new window has settled.
            var opened = _settingsWindow;
            _dispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
                () =>
                {
                    if (ReferenceEquals(_settingsWindow, opened))
                    {
                        opened.ShowWidgetConfiguration(widgetId);
                    }
                });
        }
    }

    /// <summary>
    /// Detaches the closed window's handlers, clears _settingsWindow so the next request builds a
    /// new one, and trims memory afterwards.
    /// </summary>
    private void OnSettingsWindowClosed(object sender, WindowEventArgs args)
    {
        if (_settingsWindow is not { } closed)
        {
            return;
        }

        closed.Closed -= OnSettingsWindowClosed;
        closed.ViewModel.SettingsChanged -= ApplySettings;
        closed.EditBarRequested -= BeginLayoutEdit;
        closed.WidgetConfigurationFactory = null;
        _settingsWindow = null;
        TrimProcessMemoryAsync();
    }

    private static void TrimProcessMemoryAsync()
    {
        _ = Task.Run(() =>
        {
            // Compact the LOH and collect aggressively; a plain GC.Collect()
            // leaves the LOH intact, so the working set would stay near peak
            // after the settings dialog closes.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            // Collecting again after finalizers have run reclaims objects that finalization
            // released.
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            Kernel32.TrimWorkingSet();
        });
    }

    /// <summary>
    /// Enters layout edit on every bar once; a failure on one bar is logged and the others
    /// continue. Bars created during editing join it in ReconcileBars.
    /// </summary>
    private void BeginLayoutEdit()
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            if (_stopping || _layoutEditing)
            {
                return;
            }

            _layoutEditing = true;
            foreach (var bar in _bars.Values)
            {
                try
                {
                    bar.BeginLayoutEdit();
                }
                catch (Exception exception)
                {
                    _logger.Error("Could not enter layout edit mode.", exception);
                }
            }
        });
    }

    /// <summary>
    /// Leaves layout edit on every bar, only if editing was on.
    /// </summary>
    private void EndLayoutEdit()
    {
        _dispatcherQueue.TryEnqueue(() =>
        {
            if (!_layoutEditing)
            {
                return;
            }

            _layoutEditing = false;
            foreach (var bar in _bars.Values)
            {
                bar.EndLayoutEdit();
            }
        });
    }

    /// <summary>
    /// The save is not wrapped, so a failure propagates before the change is applied.
    /// </summary>
    private void SaveTrayIconPreferences(TrayIconPreferences preferences)
    {
        // Save from the last full settings snapshot rather than reloading
        // from disk.
        var updated = _settings.Clone();
        updated.TrayIcons = preferences;
        _settingsService.Save(updated);
        ApplySettings(updated);
        _settingsWindow?.ViewModel.Reload(updated);
    }

    /// <summary>
    /// Applies and saves settings coming from a bar. The current startup flag is copied in so
    /// ApplySettings sees no startup change. Applying comes before saving, so a failed save is
    /// logged while the new layout stays in effect for this session.
    /// </summary>
    private void OnLayoutChanged(JaltatecSettings settings)
    {
        settings.Startup.Enabled = _settings.Startup.Enabled;
        ApplySettings(settings);
        try
        {
            _settingsService.Save(settings);
        }
        catch (Exception exception)
        {
            _logger.Error("Could not save the bar layout.", exception);
        }

        _settingsWindow?.ViewModel.Reload(settings);
    }

}
