using System.Net.NetworkInformation;

namespace Jaltatec.Core.Widgets.Data;

/// <summary>
/// Raises <see cref="Changed"/> once a burst of address or availability changes has settled, so
/// public-IP and location data are looked up again on a new network.
/// </summary>
public sealed class SystemNetworkChangeMonitor : IDisposable
{
    public static readonly TimeSpan DefaultSettle = TimeSpan.FromSeconds(3);

    private readonly object _gate = new();
    private readonly TimeSpan _settle;
    private Timer? _timer;
    private bool _disposed;

    public SystemNetworkChangeMonitor() : this(DefaultSettle)
    {
    }

    public SystemNetworkChangeMonitor(TimeSpan settle)
    {
        _settle = settle;
        _timer = new Timer(_ => Raise(), null, Timeout.Infinite, Timeout.Infinite);
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
    }

    /// <summary>May run on any thread.</summary>
    public event Action? Changed;

    private void OnAddressChanged(object? sender, EventArgs e) => Schedule();

    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => Schedule();

    /// <summary>Each event pushes the notice back, so a burst gives one notice.</summary>
    private void Schedule()
    {
        lock (_gate)
        {
            _timer?.Change(_settle, Timeout.InfiniteTimeSpan);
        }
    }

    private void Raise() => Changed?.Invoke();

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            NetworkChange.NetworkAddressChanged -= OnAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
            _timer?.Dispose();
            _timer = null;
        }
    }
}
