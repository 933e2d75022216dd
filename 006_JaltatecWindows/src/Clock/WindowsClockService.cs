using Jaltatec.Core.Interfaces;

namespace Jaltatec.Windows.Clock;

/// <summary>The local wall clock, read fresh on every access so time-zone and DST changes show at once.</summary>
public sealed class WindowsClockService : IClockService
{
    public DateTime Now => DateTime.Now;
}
