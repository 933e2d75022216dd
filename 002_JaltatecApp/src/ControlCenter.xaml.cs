/*
 * Drives a control-center panel with quick-action tiles, a hardware card (airplane mode, hotspot,
 * brightness), an expandable Wi-Fi or Bluetooth device list, volume and media controls, and raises
 * events so the host can act on user choices. The host calls StartHardwareSession to subscribe to
 * Windows network, energy-saver and radio events and to load radios and brightness side by side,
 * and StopHardwareSession cancels the shared session token, unsubscribes and hides the hardware
 * UI. Windows callbacks are queued onto the UI thread through DispatcherQueue, and each one
 * re-checks the session, or its own token source, before touching controls. Flags such as
 * _updatingHardware and _suppressVolumeChange stop code-driven control updates from being handled
 * as user input. UpdateWidgets and UpdateMedia push host snapshots and skip work when a snapshot
 * equals the last one.
 */
using Jaltatec.Windows.ControlCenter;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Collections.Generic;
using System;
using WinRT.Interop;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Jaltatec_App.Themes;
using Windows.Devices.Radios;
using Windows.Foundation;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace Jaltatec_App
{
    public sealed partial class ControlCenter : UserControl
    {
        /// <summary>
        /// Watchers for paired classic and LE Bluetooth devices. QueueBluetoothUpdate checks
        /// membership in this list to drop events from watchers that have already been stopped.
        /// </summary>
        private readonly List<Windows.Devices.Enumeration.DeviceWatcher> _bluetoothWatchers = [];
        /// <summary>
        /// Devices keyed by DeviceInformation.Id, turned back into grouped rows on every watcher
        /// event. The dictionary is cleared together with the watchers.
        /// </summary>
        private readonly Dictionary<string, Windows.Devices.Enumeration.DeviceInformation> _bluetoothDevices = [];

        /// <summary>
        /// Association-endpoint property keys requested from the watchers. The connected flag picks
        /// each row's caption, and the container id groups endpoints that belong to one physical
        /// device.
        /// </summary>
        private const string ConnectedProperty = "System.Devices.Aep.IsConnected";
        private const string ContainerProperty = "System.Devices.Aep.ContainerId";
        /// <summary>
        /// A non-null value means a session is active. Its token is the parent of the Wi-Fi and
        /// brightness linked sources, so cancelling it also cancels those.
        /// </summary>
        private CancellationTokenSource? _hardwareSession;
        /// <summary>
        /// The refresh currently allowed to write the Wi-Fi list. It is non-null while a refresh
        /// runs, which HardwareNetworkStatusChanged checks so it does not start a second one.
        /// </summary>
        private CancellationTokenSource? _wifiRefresh;
        /// <summary>
        /// The pending debounced brightness write. While it is non-null, values reported by the
        /// brightness watcher are not pushed into the slider, so the user's drag is not
        /// overwritten.
        /// </summary>
        private CancellationTokenSource? _brightnessDelay;
        /// <summary>
        /// Allows only one brightness Set call to run at a time.
        /// </summary>
        private readonly SemaphoreSlim _brightnessWrite = new(1);
        private IReadOnlyList<Windows.Devices.Radios.Radio> _radios = [];
        private ILogger? _hardwareLogger;
        /// <summary>
        /// The radio kind whose detail card is open, or null when the card is collapsed.
        /// </summary>
        private Windows.Devices.Radios.RadioKind? _expandedRadio;
        /// <summary>
        /// Set while code assigns toggle or slider values, so the Toggled and ValueChanged handlers
        /// return early instead of acting on them.
        /// </summary>
        private bool _updatingHardware;
        /// <summary>
        /// In-flight flags that block re-entrant radio, Wi-Fi connect and hotspot operations.
        /// StopHardwareSession resets them, because the handlers leave them set when the session is
        /// cancelled.
        /// </summary>
        private bool _changingRadio;
        private bool _connectingWifi;
        private bool _changingHotspot;
        /// <summary>
        /// Tile tags hidden by settings, compared without regard to case.
        /// </summary>
        private readonly HashSet<string> _hiddenTiles = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both start true, so these tiles stay visible until the radio or theme query shows they
        /// are unavailable.
        /// </summary>
        private bool _bluetoothAvailable = true;
        private bool _darkModeAvailable = true;
        private Windows.Networking.NetworkOperators.NetworkOperatorTetheringManager? _hotspot;
        private WindowsBrightness? _brightness;
        private IDisposable? _brightnessWatcher;
        /// <summary>
        /// Fallback heights in DIPs: 300 with no media card, and 300 + 79 = 379 when the media card
        /// is visible.
        /// </summary>
        private const double BasePanelHeightDip = 300;
        private const double MediaModuleExtraHeightDip = 79;

        public ControlCenter()
        {
            InitializeComponent();
            // The constructor subscribes once. Loaded removes the handler and adds it again, so
            // there is exactly one subscription both on first load and on a reload after Unloaded
            // removed it.
            ModulesPanel.LayoutUpdated += OnModulesLayoutUpdated;
            Loaded += (_, _) =>
            {
                ModulesPanel.LayoutUpdated -= OnModulesLayoutUpdated;
                ModulesPanel.LayoutUpdated += OnModulesLayoutUpdated;
            };
            Unloaded += (_, _) => ModulesPanel.LayoutUpdated -= OnModulesLayoutUpdated;
        }

        /// <summary>
        /// Reapplies the popover section layout after every layout pass of the modules panel.
        /// </summary>
        private void OnModulesLayoutUpdated(object? sender, object e) =>
            PopoverSections.Apply(ModulesPanel);

        public event Action<ControlCenterAction>? ActionRequested;
        public event Action? SettingsRequested;
        public event Action<int>? VolumeChanged;
        public event Action? MuteRequested;
        public event Action<MediaCommand>? MediaCommandRequested;

        /// <summary>
        /// Exposed so the host can measure and place the panel border and its content.
        /// </summary>
        internal FrameworkElement LayoutPanel => PanelBorder;
        internal FrameworkElement LayoutContent => ModulesPanel;

        /// <summary>
        /// Used when the real content height cannot be measured, and it depends only on whether the
        /// media card is shown.
        /// </summary>
        internal double ComputeFallbackHeightDip()
        {
            double heightDip = BasePanelHeightDip;
            if (MediaCard.Visibility == Visibility.Visible)
                heightDip += MediaModuleExtraHeightDip;
            return heightDip;
        }

        /// <summary>
        /// Set while UpdateWidgets moves the volume slider, so the change is not echoed back
        /// through VolumeChanged.
        /// </summary>
        private bool _suppressVolumeChange;
        /// <summary>
        /// Last snapshots pushed by the host, compared by Equals to skip renders when nothing
        /// changed.
        /// </summary>
        private SystemWidgetState? _lastWidgetState;
        private MediaState? _lastMediaState;


        /// <summary>
        /// A second call while a session is active does nothing. Radios and brightness load at the
        /// same time. The hotspot is refreshed here and again after radios load, because its
        /// settings-button fallback depends on whether a Wi-Fi radio exists.
        /// </summary>
        internal async void StartHardwareSession(ILogger logger)
        {
            if (_hardwareSession is not null) return;
            _hardwareLogger = logger;
            _hardwareSession = new CancellationTokenSource();
            CancellationToken token = _hardwareSession.Token;
            // Both events are removed again in StopHardwareSession, and their handlers ignore
            // callbacks once the session is null.
            Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += HardwareNetworkStatusChanged;
            Windows.System.Power.PowerManager.EnergySaverStatusChanged += EnergySaverStatusChanged;
            RenderEnergySaver();
            RenderNightLight();
            RefreshWindowsTheme();
            // Both loads start before either is awaited, so the radio and brightness queries
            // overlap.
            Task radios = LoadRadiosAsync(token);
            Task brightness = LoadBrightnessAsync(token);
            // At this point _radios is still empty, so the hotspot settings button stays hidden
            // until LoadRadiosAsync refreshes again.
            RefreshHotspot();
            await Task.WhenAll(radios, brightness);
        }

        /// <summary>
        /// Cancels first, so pending continuations see the cancelled token and skip their UI
        /// updates. Everything below then tears down what the session created.
        /// </summary>
        internal void StopHardwareSession()
        {
            if (_hardwareSession is null) return;
            _hardwareSession.Cancel();
            _hardwareSession.Dispose();
            _hardwareSession = null;
            _wifiRefresh?.Cancel();
            _wifiRefresh?.Dispose();
            _wifiRefresh = null;
            _brightnessDelay?.Cancel();
            _brightnessDelay?.Dispose();
            _brightnessDelay = null;
            Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged -= HardwareNetworkStatusChanged;
            Windows.System.Power.PowerManager.EnergySaverStatusChanged -= EnergySaverStatusChanged;
            // Detaches from every radio enumerated in this session before the list is dropped.
            foreach (Windows.Devices.Radios.Radio radio in _radios) radio.StateChanged -= Radio_StateChanged;
            _radios = [];
            _hotspot = null;
            _brightnessWatcher?.Dispose();
            _brightnessWatcher = null;
            _brightness = null;
            // The toggle and connect handlers skip their finally resets when the token is
            // cancelled, so the flags are cleared here.
            _changingRadio = false;
            _connectingWifi = false;
            _changingHotspot = false;
            // Also stops the Bluetooth watchers and empties the device list.
            CollapseConnectivity();
            // The whole hardware card and the brightness controls are hidden until the next
            // session shows them again.
            HardwareCard.Visibility = Visibility.Collapsed;
            BrightnessSlider.Visibility = Visibility.Collapsed;
            BrightnessSettingsButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Enumerates the system radios. If the session ended during the await, the result is
        /// discarded so no StateChanged handlers are attached after Stop. Otherwise it attaches
        /// handlers, decides tile availability, then re-renders the tiles and the hotspot.
        /// </summary>
        private async Task LoadRadiosAsync(CancellationToken token)
        {
            try
            {
                IReadOnlyList<Windows.Devices.Radios.Radio> radios = await Windows.Devices.Radios.Radio.GetRadiosAsync();
                if (token.IsCancellationRequested) return;
                _radios = radios;
                foreach (Windows.Devices.Radios.Radio radio in _radios) radio.StateChanged += Radio_StateChanged;
                // The Bluetooth tile is kept only when at least one Bluetooth radio exists.
                _bluetoothAvailable = RadiosOfKind(Windows.Devices.Radios.RadioKind.Bluetooth).Length > 0;
                // Airplane mode is offered only when a Wi-Fi, mobile broadband or Bluetooth radio
                // exists.
                AirplaneButton.Visibility = VisibilityFor(_radios.Any(radio =>
                    radio.Kind is Windows.Devices.Radios.RadioKind.WiFi or
                    Windows.Devices.Radios.RadioKind.MobileBroadband or
                    Windows.Devices.Radios.RadioKind.Bluetooth));
                ReflowTiles();
                RenderRadios();
                RefreshHotspot();
            }
            catch (Exception error) when (!token.IsCancellationRequested)
            {
                // On failure the Bluetooth tile stays available and the airplane button is hidden.
                _hardwareLogger?.Error("Could not enumerate Windows radios.", error);
                _bluetoothAvailable = true;
                AirplaneButton.Visibility = Visibility.Collapsed;
                ReflowTiles();
            }
        }

        /// <summary>
        /// Reads brightness on the thread pool. A null result leaves the slider hidden. Otherwise
        /// it fills the slider, shows it, and then starts a watcher whose callbacks arrive off the
        /// UI thread.
        /// </summary>
        private async Task LoadBrightnessAsync(CancellationToken token)
        {
            try
            {
                WindowsBrightness? brightness = await Task.Run(WindowsBrightness.Read, token);
                if (token.IsCancellationRequested || brightness is null) return;
                _brightness = brightness;
                SetBrightnessSlider(brightness.Current);
                BrightnessSlider.Visibility = Visibility.Visible;
                UpdateHardwareCard();
                IDisposable watcher = await Task.Run(() => brightness.Watch(value =>
                {
                    _ = DispatcherQueue.TryEnqueue(() =>
                    {
                        // External changes are applied only while the session is live, no user
                        // write is pending, and brightness control has not been disabled by a
                        // failed write.
                        if (!token.IsCancellationRequested && _brightnessDelay is null && _brightness is not null)
                            SetBrightnessSlider(value);
                    });
                }), token);
                // If the session stopped while the watch was being set up, the watcher is disposed
                // at once so nothing outlives the session.
                if (token.IsCancellationRequested) { watcher.Dispose(); return; }
                _brightnessWatcher = watcher;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception error) { _hardwareLogger?.Error("Could not read display brightness.", error); }
        }

        /// <summary>
        /// Returns a snapshot array, which is empty before radios load or when none of that kind
        /// exist.
        /// </summary>
        private Windows.Devices.Radios.Radio[] RadiosOfKind(Windows.Devices.Radios.RadioKind kind) =>
            _radios.Where(radio => radio.Kind == kind).ToArray();

        /// <summary>
        /// Raised off the UI thread. The queued work ignores radios from an earlier session and
        /// re-renders the tiles, the expanded list when it matches the changed radio's kind, and
        /// the hotspot state.
        /// </summary>
        private void Radio_StateChanged(Windows.Devices.Radios.Radio sender, object args)
        {
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                if (_hardwareSession is null || !_radios.Contains(sender)) return;
                RenderRadios();
                if (_expandedRadio == sender.Kind) RefreshExpandedRadio();
                RefreshHotspot();
            });
        }

        /// <summary>
        /// The Wi-Fi list is refreshed without scanning, and only when the Wi-Fi card is open, no
        /// connect or refresh is running, and a Wi-Fi radio is on.
        /// </summary>
        private void HardwareNetworkStatusChanged(object? sender)
        {
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                if (_hardwareSession is null) return;
                RefreshHotspot();
                if (_expandedRadio == Windows.Devices.Radios.RadioKind.WiFi && !_connectingWifi && _wifiRefresh is null && RadioIsOn(Windows.Devices.Radios.RadioKind.WiFi))
                    _ = RefreshWifiAsync(scan: false);
            });
        }

        /// <summary>
        /// True when any radio of that kind reports On.
        /// </summary>
        private bool RadioIsOn(Windows.Devices.Radios.RadioKind kind) =>
            _radios.Any(radio => radio.Kind == kind && radio.State == Windows.Devices.Radios.RadioState.On);

        /// <summary>
        /// When a Wi-Fi radio is known, the tile follows the radio state. Otherwise it falls back
        /// to the host's network state and lights only for a connection whose type is "Wi-Fi"; for
        /// example, a wired connection with no radio list leaves the tile neutral.
        /// </summary>
        private void RenderWifiTile()
        {
            NetworkState? network = _lastWidgetState?.Network;
            bool enabled = RadiosOfKind(Windows.Devices.Radios.RadioKind.WiFi).Length > 0
                ? RadioIsOn(Windows.Devices.Radios.RadioKind.WiFi)
                : network?.IsConnected == true && string.Equals(network.ConnectionType, "Wi-Fi", StringComparison.OrdinalIgnoreCase);
            SetTileTone(WifiIconBadge, WifiIcon, enabled ? "Cool" : null);
        }

        private void EnergySaverStatusChanged(object? sender, object? args)
        {
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                if (_hardwareSession is not null) RenderEnergySaver();
            });
        }

        /// <summary>
        /// Uses the "Warm" tone while energy saver is on, and neutral otherwise.
        /// </summary>
        private void RenderEnergySaver()
        {
            SetTileTone(
                EnergyIconBadge,
                EnergyIcon,
                Windows.System.Power.PowerManager.EnergySaverStatus == Windows.System.Power.EnergySaverStatus.On ? "Warm" : null);
        }

        /// <summary>
        /// Always updates the Wi-Fi and Bluetooth tiles, and updates the card header and toggle
        /// only when a radio is expanded.
        /// </summary>
        private void RenderRadios()
        {
            RenderWifiTile();
            SetTileTone(BluetoothIconBadge, BluetoothIcon,
                RadioIsOn(Windows.Devices.Radios.RadioKind.Bluetooth) ? "Cool" : null);

            if (_expandedRadio is not { } kind) return;
            _updatingHardware = true;
            string title = kind == Windows.Devices.Radios.RadioKind.WiFi ? "Wi-Fi" : "Bluetooth";
            ConnectivitySectionTitle.Text = title;
            ConnectivitySectionIcon.Icon = kind == Windows.Devices.Radios.RadioKind.WiFi ? "Wifi01Icon" : BluetoothIcon.Icon;
            AutomationProperties.SetName(RadioToggle, title);
            RadioToggle.IsOn = RadioIsOn(kind);
            // The toggle is usable only when no change is in flight and at least one radio of the
            // kind reports On or Off. Radios that are all disabled or unknown leave it greyed out.
            RadioToggle.IsEnabled = !_changingRadio && RadiosOfKind(kind).Any(radio => radio.State is Windows.Devices.Radios.RadioState.On or Windows.Devices.Radios.RadioState.Off);
            _updatingHardware = false;
            // Scanning is offered only for Wi-Fi while its toggle reads on.
            ScanWifiButton.Visibility = VisibilityFor(kind == Windows.Devices.Radios.RadioKind.WiFi && RadioToggle.IsOn);
        }

        /// <summary>
        /// Any sender other than the Wi-Fi button is treated as Bluetooth. With no radio of that
        /// kind, the matching settings page is requested instead of opening the card.
        /// </summary>
        private void ConnectivityTile_Click(object sender, RoutedEventArgs args)
        {
            Windows.Devices.Radios.RadioKind kind = ReferenceEquals(sender, WifiButton)
                ? Windows.Devices.Radios.RadioKind.WiFi
                : Windows.Devices.Radios.RadioKind.Bluetooth;
            if (RadiosOfKind(kind).Length == 0)
            {
                ActionRequested?.Invoke(SettingsFor(kind));
                return;
            }

            // The card is always collapsed first. Clicking the open tile leaves it closed, and
            // clicking the other tile switches the card to that kind.
            bool opening = _expandedRadio != kind;
            CollapseConnectivity();
            if (!opening) return;

            _expandedRadio = kind;
            ConnectivityCard.Visibility = Visibility.Visible;
            RenderRadios();
            RefreshExpandedRadio();
        }

        /// <summary>
        /// Clearing _wifiRefresh makes a cancelled refresh see that it is no longer current, so its
        /// finally block leaves the field and the scan button alone.
        /// </summary>
        private void CollapseConnectivity()
        {
            _expandedRadio = null;
            _wifiRefresh?.Cancel();
            _wifiRefresh = null;
            StopBluetoothWatchers();
            ConnectivityItems.Children.Clear();
            ConnectivityStatus.Text = "";
            ConnectivityCard.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// When the radio is off, running work is stopped and the list is replaced by an off
        /// message. When it is on, Wi-Fi gets a list refresh without scanning. Bluetooth starts
        /// watchers only if none are running, so repeated state events do not create duplicates.
        /// </summary>
        private void RefreshExpandedRadio()
        {
            if (_expandedRadio is not { } kind) return;
            if (!RadioIsOn(kind))
            {
                _wifiRefresh?.Cancel();
                _wifiRefresh = null;
                StopBluetoothWatchers();
                ConnectivityItems.Children.Clear();
                ConnectivityStatus.Text = L.T("control.radioOff");
                return;
            }
            if (kind == Windows.Devices.Radios.RadioKind.WiFi) _ = RefreshWifiAsync(scan: false);
            else if (_bluetoothWatchers.Count == 0) StartBluetoothWatchers();
        }

        private static ControlCenterAction SettingsFor(Windows.Devices.Radios.RadioKind kind) =>
            kind == Windows.Devices.Radios.RadioKind.WiFi ? ControlCenterAction.Network : ControlCenterAction.Bluetooth;

        private void ConnectivitySettings_Click(object sender, RoutedEventArgs args)
        {
            // Does nothing when no radio card is open.
            if (_expandedRadio is { } kind) ActionRequested?.Invoke(SettingsFor(kind));
        }

        /// <summary>
        /// Ignores code-driven toggles and re-entry. It asks for radio access, then sets every
        /// radio of the expanded kind whose state differs from the requested one.
        /// </summary>
        private async void RadioToggle_Toggled(object sender, RoutedEventArgs args)
        {
            if (_updatingHardware || _changingRadio || _hardwareSession is null || _expandedRadio is not { } kind) return;
            CancellationToken token = _hardwareSession.Token;
            RadioState state = RadioToggle.IsOn ? RadioState.On : RadioState.Off;
            _changingRadio = true;
            RadioToggle.IsEnabled = false;
            bool failed = false;
            try
            {
                RadioAccessStatus access = await Windows.Devices.Radios.Radio.RequestAccessAsync();
                failed = access != RadioAccessStatus.Allowed;
                // The return still runs the finally block, which re-renders so the toggle snaps
                // back to the real radio state.
                if (failed || token.IsCancellationRequested) return;
                Windows.Devices.Radios.Radio[] radios = RadiosOfKind(kind);
                for (int index = 0; index < radios.Length; index += 1)
                {
                    Windows.Devices.Radios.Radio radio = radios[index];
                    token.ThrowIfCancellationRequested();
                    if (radio.State == state) continue;
                    // Once any radio fails, failed stays true for the rest of the loop, even if
                    // later radios succeed.
                    bool priorFailure = failed;
                    RadioAccessStatus result = await radio.SetStateAsync(state);
                    failed = priorFailure || result != RadioAccessStatus.Allowed;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception error)
            {
                failed = true;
                _hardwareLogger?.Error("Could not change Windows radio state.", error);
            }
            finally
            {
                // Skipped after the session is cancelled, because StopHardwareSession already
                // reset the flag and collapsed the card. The denial message is shown only if the
                // same kind is still expanded.
                if (!token.IsCancellationRequested)
                {
                    _changingRadio = false;
                    RenderRadios();
                    if (failed && _expandedRadio == kind) ConnectivityStatus.Text = L.T("control.radioDenied");
                }
            }
        }

        /// <summary>
        /// A manual refresh asks Windows for a fresh scan before listing networks.
        /// </summary>
        private async void ScanWifi_Click(object sender, RoutedEventArgs args) => await RefreshWifiAsync(scan: true);

        /// <summary>
        /// Cancels any earlier refresh so only the newest one writes the list. The new refresh is
        /// linked to the session token so StopHardwareSession also cancels it.
        /// </summary>
        private async Task RefreshWifiAsync(bool scan)
        {
            if (_hardwareSession is null || _expandedRadio != Windows.Devices.Radios.RadioKind.WiFi || !RadioIsOn(Windows.Devices.Radios.RadioKind.WiFi)) return;
            _wifiRefresh?.Cancel();
            using CancellationTokenSource refresh = CancellationTokenSource.CreateLinkedTokenSource(_hardwareSession.Token);
            _wifiRefresh = refresh;
            ScanWifiButton.IsEnabled = false;
            ConnectivityStatus.Text = L.T("control.scanning");
            try
            {
                // When scan is false this short-circuits to true without scanning. A false result
                // means the scan was refused, and cached networks are still listed.
                bool scanned = !scan || await WindowsConnectivity.ScanWifiAsync(refresh.Token);
                IReadOnlyList<WindowsWifiNetworks.Network> networks = await Task.Run(WindowsWifiNetworks.List, refresh.Token);
                if (refresh.IsCancellationRequested) return;
                ConnectivityItems.Children.Clear();
                foreach (WindowsWifiNetworks.Network network in networks)
                {
                    // Caption priority: connected first, then unavailable when the network cannot
                    // be joined, then saved, open, or setup required from the connection mode.
                    string caption = network.IsConnected
                        ? L.T("network.connected")
                        : !network.CanConnect
                            ? L.T("control.networkUnavailable")
                            : ControlCenterRules.GetWifiConnectionMode(network.Profile, network.IsOpen) switch
                            {
                                WifiConnectionMode.Saved => L.T("control.savedNetwork"),
                                WifiConnectionMode.Open => L.T("control.openNetwork"),
                                _ => L.T("control.setupRequired")
                            };
                    // The connected network gets a row with no action, so it renders as plain
                    // text.
                    AddConnectivityItem(network.Name, caption, network.IsConnected ? null : () => ConnectWifi(network));
                }
                // A refused scan shows its message even when networks were listed. An empty list
                // shows the no-networks text, and otherwise the status is cleared.
                ConnectivityStatus.Text = !scanned ? L.T("control.scanDenied") : networks.Count == 0 ? L.T("control.noNetworks") : "";
            }
            catch (OperationCanceledException) when (refresh.IsCancellationRequested) { }
            catch (Exception error)
            {
                if (!refresh.IsCancellationRequested)
                {
                    _hardwareLogger?.Error("Could not list Wi-Fi networks.", error);
                    ConnectivityItems.Children.Clear();
                    ConnectivityStatus.Text = L.T("control.networksUnavailable");
                }
            }
            finally
            {
                // Only the refresh that is still current clears the field and re-enables scanning,
                // so a superseded refresh cannot re-enable the button in the middle of a newer
                // one.
                if (ReferenceEquals(_wifiRefresh, refresh))
                {
                    _wifiRefresh = null;
                    ScanWifiButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Networks that cannot be joined or need setup send the user to network settings instead.
        /// Only one connection attempt runs at a time, and a successful attempt reloads the list if
        /// the Wi-Fi card is still open.
        /// </summary>
        private async void ConnectWifi(WindowsWifiNetworks.Network network)
        {
            if (!network.CanConnect || ControlCenterRules.GetWifiConnectionMode(network.Profile, network.IsOpen) == WifiConnectionMode.Setup)
            {
                ActionRequested?.Invoke(ControlCenterAction.Network);
                return;
            }
            if (_hardwareSession is null || _connectingWifi) return;
            CancellationToken token = _hardwareSession.Token;
            ConnectivityStatus.Text = L.T("control.connecting");
            _connectingWifi = true;
            try
            {
                await WindowsWifiNetworks.ConnectAsync(network, token);
                if (!token.IsCancellationRequested && _expandedRadio == Windows.Devices.Radios.RadioKind.WiFi)
                    await RefreshWifiAsync(scan: false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception error)
            {
                _hardwareLogger?.Error("Could not request Wi-Fi connection.", error);
                if (!token.IsCancellationRequested && _expandedRadio == Windows.Devices.Radios.RadioKind.WiFi)
                    ConnectivityStatus.Text = L.T("control.connectFailed");
            }
            finally
            {
                // When the session was cancelled, the flag is left for StopHardwareSession to
                // reset.
                if (!token.IsCancellationRequested) _connectingWifi = false;
            }
        }

        /// <summary>
        /// Starts one watcher for paired classic devices and one for paired LE devices as
        /// association endpoints, requesting the connected and container properties.
        /// </summary>
        private void StartBluetoothWatchers()
        {
            ConnectivityStatus.Text = L.T("control.findingPaired");
            try
            {
                foreach (string selector in new[]
                {
                   Windows.Devices.Bluetooth.BluetoothDevice.GetDeviceSelectorFromPairingState(true),
                    Windows.Devices.Bluetooth.BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)
                })
                {
                    Windows.Devices.Enumeration.DeviceWatcher watcher = Windows.Devices.Enumeration.DeviceInformation.CreateWatcher(
                        selector,
                        [ConnectedProperty, ContainerProperty],
                        Windows.Devices.Enumeration.DeviceInformationKind.AssociationEndpoint);
                    // Each watcher is added to the list before Start, so its earliest events pass
                    // the membership check in QueueBluetoothUpdate.
                    _bluetoothWatchers.Add(watcher);
                    watcher.Added += BluetoothAdded;
                    watcher.Updated += BluetoothUpdated;
                    watcher.Removed += BluetoothRemoved;
                    watcher.EnumerationCompleted += BluetoothEnumerationCompleted;
                    watcher.Start();
                }
            }
            catch (Exception error)
            {
                // Stops any watcher already started before the failure, so a partial set is not
                // left running.
                StopBluetoothWatchers();
                ConnectivityItems.Children.Clear();
                _hardwareLogger?.Error("Could not start Bluetooth device discovery.", error);
                ConnectivityStatus.Text = L.T("control.devicesUnavailable");
            }
        }

        /// <summary>
        /// Detaches handlers and calls Stop only in the Started or EnumerationCompleted states,
        /// where a running watcher can be stopped. Clearing the list turns callbacks that are
        /// already queued into no-ops.
        /// </summary>
        private void StopBluetoothWatchers()
        {
            foreach (Windows.Devices.Enumeration.DeviceWatcher watcher in _bluetoothWatchers)
            {
                watcher.Added -= BluetoothAdded;
                watcher.Updated -= BluetoothUpdated;
                watcher.Removed -= BluetoothRemoved;
                watcher.EnumerationCompleted -= BluetoothEnumerationCompleted;
                if (watcher.Status is Windows.Devices.Enumeration.DeviceWatcherStatus.Started or Windows.Devices.Enumeration.DeviceWatcherStatus.EnumerationCompleted)
                    watcher.Stop();
            }
            _bluetoothWatchers.Clear();
            _bluetoothDevices.Clear();
        }

        /// <summary>
        /// Each watcher event queues a change to _bluetoothDevices and a full rebuild of the rows.
        /// Updates for unknown ids are ignored.
        /// </summary>
        private void BluetoothAdded(Windows.Devices.Enumeration.DeviceWatcher watcher, Windows.Devices.Enumeration.DeviceInformation device) =>
            QueueBluetoothUpdate(watcher, () => _bluetoothDevices[device.Id] = device);

        private void BluetoothUpdated(Windows.Devices.Enumeration.DeviceWatcher watcher, Windows.Devices.Enumeration.DeviceInformationUpdate update) =>
            QueueBluetoothUpdate(watcher, () => { if (_bluetoothDevices.TryGetValue(update.Id, out Windows.Devices.Enumeration.DeviceInformation? device)) device.Update(update); });

        private void BluetoothRemoved(Windows.Devices.Enumeration.DeviceWatcher watcher, Windows.Devices.Enumeration.DeviceInformationUpdate update) =>
            QueueBluetoothUpdate(watcher, () => _bluetoothDevices.Remove(update.Id));

        /// <summary>
        /// Queues no change, but still triggers a rebuild so the status can switch from "finding"
        /// to "none paired" once all watchers finish.
        /// </summary>
        private void BluetoothEnumerationCompleted(Windows.Devices.Enumeration.DeviceWatcher watcher, object args) =>
            QueueBluetoothUpdate(watcher, () => { });

        /// <summary>
        /// Runs on the UI thread and drops events from watchers no longer in the list. The whole
        /// list is rebuilt each time, with groups ordered by the first device's name ignoring case.
        /// </summary>
        private void QueueBluetoothUpdate(Windows.Devices.Enumeration.DeviceWatcher watcher, Action update) =>
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                if (!_bluetoothWatchers.Contains(watcher)) return;
                update();
                ConnectivityItems.Children.Clear();
                // Groups by the container id when it is a non-empty Guid and by device id
                // otherwise, so the classic and LE endpoints of one device become a single row.
                foreach (IGrouping<string, Windows.Devices.Enumeration.DeviceInformation> group in _bluetoothDevices.Values
                    .GroupBy(device => device.Properties.TryGetValue(ContainerProperty, out object? value) && value is Guid container && container != Guid.Empty ? container.ToString() : device.Id)
                    .OrderBy(group => group.First().Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    string? name = group.Select(device => device.Name).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
                    object[] states = group.Select(device => device.Properties.GetValueOrDefault(ConnectedProperty)).ToArray();
                    // Any connected endpoint makes the row read connected, otherwise any explicit
                    // false reads disconnected. For example, states [null, false] give
                    // disconnected, and [null] gives status unavailable.
                    string caption = states.Contains(true) ? L.T("network.connected") :
                        states.Contains(false) ? L.T("network.disconnected") : L.T("control.statusUnavailable");
                    AddConnectivityItem(name ?? L.T("control.bluetoothDevice"), caption, () => ActionRequested?.Invoke(ControlCenterAction.Bluetooth));
                }
                // The status is blank when rows exist. It reports none paired only once every
                // watcher has completed enumeration, and keeps the finding text before that.
                ConnectivityStatus.Text = ConnectivityItems.Children.Count > 0
                    ? "" : _bluetoothWatchers.All(current => current.Status == Windows.Devices.Enumeration.DeviceWatcherStatus.EnumerationCompleted)
                        ? L.T("control.noPaired") : L.T("control.findingPaired");
            });

        /// <summary>
        /// A divider is placed before every row except the first. The name column stretches, and
        /// the caption column sizes to content up to 132 DIPs.
        /// </summary>
        private void AddConnectivityItem(string name, string caption, Action? activate)
        {
            if (ConnectivityItems.Children.Count > 0)
                ConnectivityItems.Children.Add(new Border { Style = (Style)Resources["RowDividerStyle"] });
            Grid content = new() { MinHeight = 36, ColumnSpacing = 8 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MaxWidth = 132 });
            content.Children.Add(new TextBlock { Text = name, Style = AppStyle("JaltatecPopoverLabel") });
            TextBlock statusText = new() { Text = caption, Style = AppStyle("JaltatecPopoverValue") };
            Grid.SetColumn(statusText, 1);
            content.Children.Add(statusText);
            if (activate is null)
            {
                ConnectivityItems.Children.Add(content);
                return;
            }
            // An actionable row is wrapped in a button, so the 36-DIP minimum height moves from
            // the grid to the button.
            content.MinHeight = 0;
            Button button = new()
            {
                Style = AppStyle("JaltatecMenuRow"),
                Content = content,
                MinHeight = 36,
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // The accessible name follows the kind expanded when the row is built: a localized
            // format for Bluetooth, and "name. caption." otherwise.
            AutomationProperties.SetName(button, _expandedRadio == Windows.Devices.Radios.RadioKind.Bluetooth
                ? L.F("controlCenter.bluetooth.openFor", name, caption)
                : name + ". " + caption + ".");
            button.Click += (_, _) => activate();
            ConnectivityItems.Children.Add(button);
        }

        /// <summary>
        /// Skipped while a hotspot toggle is in flight, so intermediate states do not flip the
        /// switch. Otherwise it reads the tethering manager again; any error clears it and is
        /// logged.
        /// </summary>
        private void RefreshHotspot()
        {
            if (_changingHotspot) return;
            Windows.Networking.NetworkOperators.TetheringOperationalState state =
                Windows.Networking.NetworkOperators.TetheringOperationalState.Unknown;
            try
            {
                _hotspot = WindowsConnectivity.GetHotspot();
                state = _hotspot?.TetheringOperationalState ?? Windows.Networking.NetworkOperators.TetheringOperationalState.Unknown;
            }
            catch (Exception error)
            {
                _hotspot = null;
                _hardwareLogger?.Error("Could not check mobile hotspot capability.", error);
            }
            _updatingHardware = true;
            // The toggle appears when a manager exists, and the settings button appears instead
            // when there is no manager but a Wi-Fi radio exists.
            HotspotToggle.Visibility = VisibilityFor(_hotspot is not null);
            HotspotSettingsButton.Visibility = VisibilityFor(_hotspot is null && RadiosOfKind(Windows.Devices.Radios.RadioKind.WiFi).Length > 0);
            if (_hotspot is not null)
            {
                HotspotToggle.IsOn = state == Windows.Networking.NetworkOperators.TetheringOperationalState.On;
                // Transitional or unknown tethering states disable the toggle.
                HotspotToggle.IsEnabled = state is Windows.Networking.NetworkOperators.TetheringOperationalState.On or Windows.Networking.NetworkOperators.TetheringOperationalState.Off;
            }
            _updatingHardware = false;
            UpdateHardwareCard();
        }

        /// <summary>
        /// Starts or stops tethering based on the switch. On failure it resyncs the toggle to the
        /// real state and requests the hotspot settings page.
        /// </summary>
        private async void HotspotToggle_Toggled(object sender, RoutedEventArgs args)
        {
            if (_updatingHardware || _changingHotspot || _hotspot is not { } hotspot || _hardwareSession is null) return;
            CancellationToken token = _hardwareSession.Token;
            bool turnOn = HotspotToggle.IsOn;
            bool failed = false;
            _changingHotspot = true;
            HotspotToggle.IsEnabled = false;
            try
            {
                Windows.Networking.NetworkOperators.NetworkOperatorTetheringOperationResult result = turnOn
                    ? await hotspot.StartTetheringAsync()
                    : await hotspot.StopTetheringAsync();
                failed = result.Status != Windows.Networking.NetworkOperators.TetheringOperationStatus.Success;
            }
            catch (Exception error)
            {
                failed = true;
                _hardwareLogger?.Error("Could not change mobile hotspot state.", error);
            }
            finally
            {
                if (!token.IsCancellationRequested)
                {
                    _changingHotspot = false;
                    RefreshHotspot();
                    if (failed) ActionRequested?.Invoke(ControlCenterAction.Hotspot);
                }
            }
        }

        /// <summary>
        /// Debounces slider changes: each change cancels the pending one, and only a value that
        /// survives 120 ms is written. For example, a drag through 40, 45 and 50 within 120 ms
        /// writes only 50.
        /// </summary>
        private async void BrightnessSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs args)
        {
            if (_updatingHardware || _brightness is not { } brightness || _hardwareSession is null) return;
            _brightnessDelay?.Cancel();
            using CancellationTokenSource delay = CancellationTokenSource.CreateLinkedTokenSource(_hardwareSession.Token);
            _brightnessDelay = delay;
            // Rounded to the nearest whole number and then narrowed to a byte.
            byte requested = (byte)Math.Round(args.NewValue);
            try
            {
                await Task.Delay(120, delay.Token);
                // If a newer change cancels the wait, the semaphore is never acquired, which is
                // why Release sits in the inner finally that only runs after a successful wait.
                await _brightnessWrite.WaitAsync(delay.Token);
                try
                {
                    await Task.Run(() => brightness.Set(requested), delay.Token);
                    // Snaps the slider to the nearest level the display supports, unless a newer
                    // change started during the write.
                    if (!delay.IsCancellationRequested)
                        SetBrightnessSlider(ControlCenterRules.SnapBrightness(requested, brightness.Levels));
                }
                finally { _brightnessWrite.Release(); }
            }
            catch (OperationCanceledException) when (delay.IsCancellationRequested) { }
            catch (Exception error)
            {
                _hardwareLogger?.Error("Could not change display brightness.", error);
                if (!delay.IsCancellationRequested)
                {
                    // A failed write turns off brightness control for the session and offers the
                    // settings button instead.
                    _brightnessWatcher?.Dispose();
                    _brightnessWatcher = null;
                    _brightness = null;
                    BrightnessSlider.Visibility = Visibility.Collapsed;
                    BrightnessSettingsButton.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // Only the change that is still current clears the field, which lets watcher
                // updates reach the slider again.
                if (ReferenceEquals(_brightnessDelay, delay)) _brightnessDelay = null;
            }
        }

        /// <summary>
        /// Moves the slider under _updatingHardware, so BrightnessSlider_ValueChanged ignores it.
        /// </summary>
        private void SetBrightnessSlider(byte value)
        {
            _updatingHardware = true;
            BrightnessSlider.Value = value;
            _updatingHardware = false;
        }

        /// <summary>
        /// The card is shown when at least one of its five controls is visible.
        /// </summary>
        private void UpdateHardwareCard()
        {
            HardwareCard.Visibility = VisibilityFor(
                AirplaneButton.Visibility == Visibility.Visible ||
                HotspotToggle.Visibility == Visibility.Visible ||
                HotspotSettingsButton.Visibility == Visibility.Visible ||
                BrightnessSlider.Visibility == Visibility.Visible ||
                BrightnessSettingsButton.Visibility == Visibility.Visible);
        }

#pragma warning disable WINRT_GENERATOR_UNSUPPORTED_AUTHORING_TYPE
        /// <summary>
        /// Tile options are applied on every call, even when the state is unchanged. After the
        /// equality check, only the network, battery and volume parts that changed are redrawn, and
        /// all three are drawn on the first call.
        /// </summary>
        public void UpdateWidgets(SystemWidgetState state, JaltatecSettings settings)
        {
            ApplyTileOptions(settings.Widgets);
            if (Equals(_lastWidgetState, state)) return;
            SystemWidgetState? previous = _lastWidgetState;
            _lastWidgetState = state;

            if (previous is null || previous.Network != state.Network)
            {
                string networkName = state.Network.IsConnected ? state.Network.ConnectionType : L.T("network.disconnected");
                WifiIcon.Icon = GetNetworkIcon(state.Network);
                RenderWifiTile();
                ToolTipService.SetToolTip(WifiButton, state.Network.IsConnected
                    ? L.F("control.networkTooltipConnected", networkName) : L.T("control.networkTooltipDisconnected"));
            }
            if (previous is null || previous.Battery != state.Battery)
            {
                if (state.Battery.IsAvailable)
                {
                    // Percentages are clamped to 0–100 before display, and the same clamp is
                    // applied to volume below.
                    int percentage = Math.Clamp(state.Battery.Percentage, 0, 100);
                    string caption = state.Battery.IsCharging ? $"{percentage}% · Carregando" : $"{percentage}%";
                    ToolTipService.SetToolTip(EnergyButton, "Energia · " + caption);
                }
                else ToolTipService.SetToolTip(EnergyButton, L.T("control.powerSaver"));
            }
            if (previous is null || previous.Volume != state.Volume)
            {
                int percentage = Math.Clamp(state.Volume.Percentage, 0, 100);
                VolumeValueText.Text = state.Volume.IsMuted ? L.T("volume.muted") : $"{percentage}%";
                MuteIcon.Icon = GetVolumeIcon(percentage, state.Volume.IsMuted);
                // Suppression keeps this code-driven move from raising VolumeChanged back to the
                // host.
                _suppressVolumeChange = true;
                VolumeSlider.Value = percentage;
                _suppressVolumeChange = false;
            }
        }

        /// <summary>
        /// Without a session the media card is hidden and its text is left as it was. Its
        /// visibility also feeds ComputeFallbackHeightDip.
        /// </summary>
        public void UpdateMedia(MediaState state, JaltatecSettings settings)
        {
            ApplyTileOptions(settings.Widgets);
            if (Equals(_lastMediaState, state)) return;
            _lastMediaState = state;

            MediaCard.Visibility = state.HasSession ? Visibility.Visible : Visibility.Collapsed;
            if (!state.HasSession) return;
            MediaStateCaptionText.Text = state.IsPlaying ? L.T("media.playing") : L.T("media.paused");
            MediaTitleText.Text = string.IsNullOrWhiteSpace(state.Title) ? L.T("media.untitled") : state.Title;
            MediaArtistText.Text = string.IsNullOrWhiteSpace(state.Artist) ? L.T("media.current") : state.Artist;
            MediaPlayIcon.Icon = state.IsPlaying ? "PauseIcon" : "PlayIcon";
            MediaPreviousButton.IsEnabled = state.CanControl;
            MediaPlayButton.IsEnabled = state.CanControl;
            MediaNextButton.IsEnabled = state.CanControl;
        }

        public void UpdateAppearance(JaltatecSettings settings, bool hasBackdrop = false)
        {
            // The glass and solid layers are exclusive: the glass layer shows only when the host
            // reports a backdrop.
            RequestedTheme = GlassBackdropFactory.ResolveElementTheme(settings.Appearance.Theme);
            PanelGlassLayer.Visibility = hasBackdrop ? Visibility.Visible : Visibility.Collapsed;
            PanelSolidLayer.Visibility = hasBackdrop ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// A null tone uses the app-wide neutral circle style and NeutralTileIconStyle. Tones such
        /// as "Cool" and "Warm" select badge and icon styles from this control's resources.
        /// </summary>
        private void SetTileTone(Border badge, HugeIcon icon, string? tone)
        {
            badge.Style = tone is null ? AppStyle("JaltatecControlCenterTileCircleStyle") : (Style)Resources[tone + "TileBadgeStyle"];
            icon.Style = (Style)Resources[(tone ?? "Neutral") + "TileIconStyle"];
        }
        private static Style AppStyle(string key) => (Style)Application.Current.Resources[key];

        /// <summary>
        /// Disconnected shows a disconnected icon, a connected type other than "Wi-Fi" shows the
        /// ethernet icon, and Wi-Fi shows the Wi-Fi icon.
        /// </summary>
        private static string GetNetworkIcon(NetworkState network)
        {
            if (!network.IsConnected) return "WifiDisconnected01Icon";
            return !string.Equals(network.ConnectionType, "Wi-Fi", StringComparison.OrdinalIgnoreCase)
                ? "ComputerEthernetIcon"
                : "Wifi01Icon";
        }

        private static string GetVolumeIcon(int percentage, bool isMuted) => VolumeScale.GetIcon(percentage, isMuted);


        /// <summary>
        /// The button's Tag names the action. Tags that are missing or do not parse to a
        /// ControlCenterAction are ignored.
        /// </summary>
        private void QuickAction_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button
                && button.Tag is string action
                && Enum.TryParse<ControlCenterAction>(action, out ControlCenterAction controlCenterAction))
            {
                ActionRequested?.Invoke(controlCenterAction);
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke();

        /// <summary>
        /// Updates the label at once and raises the rounded value. For example, 37.6 shows "38%"
        /// and raises 38.
        /// </summary>
        private void VolumeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_suppressVolumeChange) return;
            VolumeValueText.Text = $"{Math.Round(e.NewValue):0}%";
            VolumeChanged?.Invoke((int)Math.Round(e.NewValue));
        }

        private void MuteButton_Click(object sender, RoutedEventArgs e) => MuteRequested?.Invoke();
        private void MediaPreviousButton_Click(object sender, RoutedEventArgs e) => MediaCommandRequested?.Invoke(MediaCommand.Previous);
        private void MediaPlayButton_Click(object sender, RoutedEventArgs e) => MediaCommandRequested?.Invoke(MediaCommand.PlayPause);
        private void MediaNextButton_Click(object sender, RoutedEventArgs e) => MediaCommandRequested?.Invoke(MediaCommand.Next);

        /// <summary>
        /// A successful toggle updates the tile tone directly, and a failed one opens the night
        /// light settings.
        /// </summary>
        private void NightLightButton_Click(object sender, RoutedEventArgs args)
        {
            if (WindowsNightLight.TryToggle(out bool enabled)) SetTileTone(NightLightIconBadge, NightLightIcon, enabled ? "Warm" : null);
            else ActionRequested?.Invoke(ControlCenterAction.NightLight);
        }

        private void RenderNightLight()
        {
            // An unknown state (null) is treated as off.
            bool enabled = WindowsNightLight.IsEnabled() == true;
            SetTileTone(NightLightIconBadge, NightLightIcon, enabled ? "Warm" : null);
        }

        /// <summary>
        /// The menu is built on every click, with four projection modes, a separator and a settings
        /// entry.
        /// </summary>
        private void ProjectButton_Click(object sender, RoutedEventArgs args)
        {
            MenuFlyout menu = new()
            {
                Items =
            {
                ProjectMenuItem(L.T("control.projectInternal"), DisplayProjectionMode.Internal),
                ProjectMenuItem(L.T("control.projectClone"), DisplayProjectionMode.Clone),
                ProjectMenuItem(L.T("control.projectExtend"), DisplayProjectionMode.Extend),
                ProjectMenuItem(L.T("control.projectExternal"), DisplayProjectionMode.External),
                new MenuFlyoutSeparator()
            }
            };
            MenuFlyoutItem settings = new() { Text = L.T("control.projectSettings") };
            settings.Click += (_, _) => ActionRequested?.Invoke(ControlCenterAction.Project);
            menu.Items.Add(settings);
            menu.ShowAt(ProjectButton);
        }

        private MenuFlyoutItem ProjectMenuItem(string label, DisplayProjectionMode mode)
        {
            MenuFlyoutItem item = new() { Text = label };
            // When the display switch fails, the projection settings page is requested instead.
            item.Click += (_, _) => { if (!WindowsDisplaySwitch.TrySwitch(mode)) ActionRequested?.Invoke(ControlCenterAction.Project); };
            return item;
        }

        /// <summary>
        /// Reads the current mode and tries to set the opposite. On failure it re-reads the theme,
        /// which also hides the tile if the mode can no longer be read.
        /// </summary>
        private void DarkModeButton_Click(object sender, RoutedEventArgs args)
        {
            bool enabled = WindowsTheme.IsDarkMode() == true;
            if (WindowsTheme.TrySetDarkMode(!enabled))
                SetTileTone(DarkModeIconBadge, DarkModeIcon, !enabled ? "Cool" : null);
            else RefreshWindowsTheme();
        }

        private void RefreshWindowsTheme()
        {
            bool? enabled = WindowsTheme.IsDarkMode();
            // A null reading marks dark mode as unavailable, so ReflowTiles hides its tile.
            _darkModeAvailable = enabled is not null;
            SetTileTone(DarkModeIconBadge, DarkModeIcon, enabled == true ? "Cool" : null);
            ReflowTiles();
        }

        /// <summary>
        /// Reflows only when the hidden set actually changed, because this runs on every widget and
        /// media update.
        /// </summary>
        private void ApplyTileOptions(WidgetSettings widgets)
        {
            HashSet<string> hidden = ControlCenterTiles.All
                .Where(tile => !ControlCenterTiles.IsVisible(widgets, tile))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (_hiddenTiles.SetEquals(hidden)) return;
            _hiddenTiles.Clear();
            _hiddenTiles.UnionWith(hidden);
            ReflowTiles();
        }

        /// <summary>
        /// Packs visible tiles row by row into the grid's columns, so hidden tiles take no slot.
        /// For example, with 4 columns the sixth visible tile (index 5) lands in row 1, column 1.
        /// </summary>
        private void ReflowTiles()
        {
            int columns = TilesGrid.ColumnDefinitions.Count;
            int visible = 0;
            foreach (Button tile in TilesGrid.Children.OfType<Button>())
            {
                // A tile whose Tag is not a string gets an empty name and is always available.
                string name = tile.Tag as string ?? string.Empty;
                bool available = name switch
                {
                    "Bluetooth" => _bluetoothAvailable,
                    "DarkMode" => _darkModeAvailable,
                    _ => true
                };
                tile.Visibility = VisibilityFor(available && !_hiddenTiles.Contains(name));
                if (tile.Visibility != Visibility.Visible) continue;
                Grid.SetRow(tile, visible / columns);
                Grid.SetColumn(tile, visible % columns);
                visible += 1;
            }
        }

        private static Visibility VisibilityFor(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
    }
}
