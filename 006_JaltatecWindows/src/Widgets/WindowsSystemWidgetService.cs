using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using NAudio.CoreAudioApi;

namespace Jaltatec.Windows.Widgets;

/// <summary>
/// Battery, network and volume state for the bar, with the volume controls. Network and
/// endpoint-volume events push changes; a timer reads the battery and is the backstop for the
/// rest, running faster while a volume surface is open. <see cref="StateChanged"/> is raised off
/// the UI thread.
/// </summary>
public sealed class WindowsSystemWidgetService : ISystemWidgetService, IDisposable
{
    private static readonly TimeSpan NormalInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FastInterval = TimeSpan.FromSeconds(1);

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public uint BatteryLifeTime;
        public uint BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    private readonly ILogger _logger;
    private readonly System.Threading.Timer _timer;
    private readonly object _gate = new();
    private readonly object _audioGate = new();
    private MMDeviceEnumerator? _enumerator;
    private MMDevice? _device;
    private string? _deviceId;
    /// <summary>
    /// Everything reads as unavailable until the first refresh; volatile so GetCurrent on any
    /// thread sees the last published state whole.
    /// </summary>
    private volatile SystemWidgetState _state = new(
        new BatteryState(false, 0, false),
        new NetworkState(false, string.Empty),
        new VolumeState(false, 0, string.Empty));
    private bool _started;
    private bool _pollingEnabled;
    private bool _fastPolling;
    /// <summary>
    /// 0 means idle; 1 means a pass is queued or owed. Only Interlocked touches it.
    /// </summary>
    private int _refreshPending;
    private volatile bool _disposed;
    private bool _audioFailureLogged;

    public WindowsSystemWidgetService(ILogger logger)
    {
        _logger = logger;
        // Created disarmed; only ArmTimer starts it.
        _timer = new System.Threading.Timer(_ => RequestRefresh(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <inheritdoc />
    public event Action<SystemWidgetState>? StateChanged;

    /// <inheritdoc />
    public SystemWidgetState GetCurrent() => _state;

    /// <summary>Subscribes to network changes and takes the first reading.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // Start runs once, and not at all after Dispose.
            if (_started || _disposed) return;
            _started = true;
        }

        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        RequestRefresh();
    }

    /// <inheritdoc />
    public void SetPollingEnabled(bool enabled)
    {
        lock (_gate)
        {
            if (_disposed || _pollingEnabled == enabled) return;
            _pollingEnabled = enabled;
            // Changed under _gate, which Dispose also holds while disposing the timer, so Change
            // is never called on a disposed timer.
            ArmTimer();
        }

        // Enabling also reads at once instead of waiting a full interval.
        if (enabled) RequestRefresh();
    }

    /// <inheritdoc />
    public void SetFastPolling(bool enabled)
    {
        lock (_gate)
        {
            if (_disposed || _fastPolling == enabled) return;
            _fastPolling = enabled;
            ArmTimer();
        }
    }

    /// <summary>Queues one refresh on the thread pool; requests during a refresh fold into one more pass.</summary>
    public void RequestRefresh()
    {
        // Only the caller that flips 0 to 1 queues work; later callers fold into the pass already
        // owed.
        if (_disposed || Interlocked.Exchange(ref _refreshPending, 1) != 0) return;
        ThreadPool.QueueUserWorkItem(static service => service.Refresh(), this, preferLocal: false);
    }

    /// <inheritdoc />
    public void SetVolume(int percentage)
    {
        try
        {
            lock (_audioGate)
            {
                var device = AttachDefaultDevice();
                if (device is null) return;
                // VolumeScale maps the percentage to the 0 to 1 scalar the endpoint takes.
                device.AudioEndpointVolume.MasterVolumeLevelScalar = VolumeScale.ToScalar(percentage);
            }
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException)
        {
            _logger.Error("Could not set the output volume.", exception);
        }

        // Reached after a change or a logged failure; with no default device the method has
        // already returned.
        RequestRefresh();
    }

    /// <inheritdoc />
    public void ToggleMute()
    {
        try
        {
            lock (_audioGate)
            {
                var device = AttachDefaultDevice();
                if (device is null) return;
                var volume = device.AudioEndpointVolume;
                // Read and write happen under _audioGate, so two toggles cannot both see the same
                // old value.
                volume.Mute = !volume.Mute;
            }
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException)
        {
            _logger.Error("Could not toggle mute.", exception);
        }

        RequestRefresh();
    }

    private void ArmTimer()
    {
        // Caller holds _gate.
        var interval = _fastPolling ? FastInterval : NormalInterval;
        // The period equals the due time, so the timer repeats; disabled polling sets both to
        // infinite.
        _timer.Change(_pollingEnabled ? interval : Timeout.InfiniteTimeSpan, _pollingEnabled ? interval : Timeout.InfiniteTimeSpan);
    }

    private void OnNetworkChanged(object? sender, EventArgs e) => RequestRefresh();

    private void OnVolumeNotification(AudioVolumeNotificationData data) => RequestRefresh();

    private void Refresh()
    {
        // The flag is cleared before reading, so a request arriving mid-read queues another pass.
        while (!_disposed && Interlocked.Exchange(ref _refreshPending, 0) != 0)
        {
            try
            {
                // Battery and network failures land in the catch below and keep the whole previous
                // state; ReadVolume handles its own COM failures.
                var state = new SystemWidgetState(ReadBattery(), ReadNetwork(), ReadVolume());
                // After Dispose nothing more is published.
                if (_disposed || state == _state) continue;
                _state = state;
                // Handlers run on a thread-pool thread; an exception from one is logged as a
                // refresh failure.
                StateChanged?.Invoke(state);
            }
            catch (Exception exception)
            {
                _logger.Error("System widget refresh failed; keeping the previous state.", exception);
            }
        }
    }

    private static BatteryState ReadBattery()
    {
        // BatteryFlag 128 is "no system battery" and 255 "unknown"; 255 percent is also unknown.
        if (!GetSystemPowerStatus(out var status) || status.BatteryFlag == 128 || status.BatteryFlag == 255 || status.BatteryLifePercent > 100)
        {
            return new BatteryState(false, 0, false);
        }

        // Flag 8 is "charging".
        var charging = (status.BatteryFlag & 8) != 0;
        return new BatteryState(true, status.BatteryLifePercent, charging);
    }

    /// <summary>
    /// The adapter that carries the default IPv4 route (an up adapter with a gateway), named by
    /// its kind, with its address.
    /// </summary>
    private static NetworkState ReadNetwork()
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            return new NetworkState(false, string.Empty);
        }

        NetworkInterface? best = null;
        UnicastIPAddressInformation? bestAddress = null;
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up
                || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            try
            {
                var properties = adapter.GetIPProperties();
                var hasGateway = properties.GatewayAddresses.Any(static item =>
                    item.Address.AddressFamily == AddressFamily.InterNetwork && !item.Address.Equals(IPAddress.Any));
                if (!hasGateway)
                {
                    continue;
                }

                // Null when the adapter has no IPv4 address; the state then carries no address.
                var address = properties.UnicastAddresses.FirstOrDefault(static item => item.Address.AddressFamily == AddressFamily.InterNetwork);
                // The faster link wins when several adapters have a gateway.
                if (best is null || adapter.Speed > best.Speed)
                {
                    best = adapter;
                    bestAddress = address;
                }
            }
            catch (NetworkInformationException)
            {
                // The adapter went away while it was read.
            }
        }

        return best is null
            ? new NetworkState(false, string.Empty)
            : new NetworkState(true, NetworkTrafficWidget.InterfaceType(best.NetworkInterfaceType), bestAddress?.Address.ToString());
    }

    private VolumeState ReadVolume()
    {
        try
        {
            lock (_audioGate)
            {
                var device = AttachDefaultDevice();
                if (device is null) return new VolumeState(false, 0, string.Empty);
                var volume = device.AudioEndpointVolume;
                // Reset on success, so the first failure after a recovery is logged again.
                _audioFailureLogged = false;
                return new VolumeState(volume.Mute, VolumeScale.ToPercent(volume.MasterVolumeLevelScalar), device.FriendlyName);
            }
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException)
        {
            if (!_audioFailureLogged)
            {
                _audioFailureLogged = true;
                _logger.Warning("Could not read the output volume: " + exception.Message);
            }

            // Dropping the device makes the next call attach afresh; meanwhile the last published
            // volume is kept.
            DetachDevice();
            return _state.Volume;
        }
    }

    /// <summary>
    /// The current default output device, re-attached (with its volume notifications) whenever
    /// Windows switched the default since the last call. Caller holds _audioGate.
    /// </summary>
    private MMDevice? AttachDefaultDevice()
    {
        _enumerator ??= new MMDeviceEnumerator();
        // No default output device: any attached one is dropped and none is reported.
        if (!_enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
        {
            DetachDevice();
            return null;
        }

        var current = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        // Same device, compared without case: the new wrapper is disposed and the attached one
        // kept, with its notification subscription.
        if (_device is not null && string.Equals(current.ID, _deviceId, StringComparison.OrdinalIgnoreCase))
        {
            current.Dispose();
            return _device;
        }

        DetachDevice();
        _device = current;
        _deviceId = current.ID;
        // Volume changes made anywhere raise a refresh through this subscription.
        current.AudioEndpointVolume.OnVolumeNotification += OnVolumeNotification;
        return current;
    }

    private void DetachDevice()
    {
        // The fields are cleared first, so even if unsubscribing throws no half-attached device
        // remains.
        var device = _device;
        _device = null;
        _deviceId = null;
        if (device is null) return;
        try
        {
            device.AudioEndpointVolume.OnVolumeNotification -= OnVolumeNotification;
        }
        catch (COMException)
        {
            // The endpoint was removed; its notifications are gone with it.
        }

        // Disposed after the unsubscribe, whether or not that threw.
        device.Dispose();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Set under _gate, where SetPollingEnabled, SetFastPolling and Start check it.
            _disposed = true;
            _timer.Dispose();
        }

        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        // Under _audioGate, so no volume call is mid-flight while the device and enumerator are
        // released.
        lock (_audioGate)
        {
            DetachDevice();
            _enumerator?.Dispose();
            _enumerator = null;
        }
    }
}
