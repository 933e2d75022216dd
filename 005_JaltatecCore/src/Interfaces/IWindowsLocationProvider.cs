using Jaltatec.Core.Widgets.Data;

namespace Jaltatec.Core.Interfaces;

/// <summary>The device position from Windows location services, when the user allows it.</summary>
public interface IWindowsLocationProvider
{
    Task<WindowsLocationReading> TryGetLocationAsync(CancellationToken cancellationToken);
}
