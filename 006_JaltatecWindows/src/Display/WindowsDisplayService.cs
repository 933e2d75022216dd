/*
 * Builds DisplayInfo records for the attached monitors from Win32 monitor enumeration and
 * GetMonitorInfo. GetDisplays enumerates every monitor through a callback that converts each
 * handle with ReadDisplay. When enumeration produces nothing, it falls back to the monitor nearest
 * a reference window. Both DPI and primary status are resolved for each monitor. GetPrimaryDisplay
 * and RefreshWorkingArea build on the same conversion, and the reference window steers DPI lookup
 * toward per-window DPI for the monitor that window is on.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.Native;

namespace Jaltatec.Windows.Display;

/// <summary>
/// Reads the current monitor topology from Win32.
/// </summary>
public sealed class WindowsDisplayService : IDisplayService
{
    private readonly ILogger _logger;

    public WindowsDisplayService(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns Windows' designated primary monitor.
    /// </summary>
    public DisplayInfo GetPrimaryDisplay(nint referenceWindow)
    {
        IReadOnlyList<DisplayInfo> displays = GetDisplays(referenceWindow);
        // Falls back to the first display when none is flagged primary, and throws only when the
        // list is empty.
        return displays.FirstOrDefault(display => display.IsPrimary)
            ?? displays.FirstOrDefault()
            ?? throw new InvalidOperationException("Windows did not report a display.");
    }

    /// <summary>
    /// Returns all currently attached monitors.
    /// </summary>
    public IReadOnlyList<DisplayInfo> GetDisplays(nint referenceWindow)
    {
        List<DisplayInfo> displays = [];
        // The delegate stays referenced by this local for the whole synchronous
        // EnumDisplayMonitors call; monitors that GetMonitorInfo rejects are simply left out.
        User32.EnumDisplayMonitorsProc callback = (nint monitor, nint hdc, ref User32.Rect clip, nint data) =>
        {
            DisplayInfo? display = ReadDisplay(monitor, referenceWindow);
            if (display is not null)
            {
                displays.Add(display);
            }

            // Returning true asks Windows to continue enumerating the remaining monitors.
            return true;
        };

        if (!User32.EnumDisplayMonitors(0, 0, callback, 0))
        {
            // Only a warning is logged, because any displays the callback already added are kept
            // and the fallback below may still fill an empty list.
            _logger.Warning("EnumDisplayMonitors failed; falling back to the reference monitor.");
        }

        // With no reference window (0) there is no fallback, so the returned list can be empty.
        if (displays.Count == 0 && referenceWindow != 0)
        {
            nint monitor = User32.MonitorFromWindow(referenceWindow, User32.MonitorDefaultToNearest);
            DisplayInfo? fallback = ReadDisplay(monitor, referenceWindow);
            if (fallback is not null)
            {
                displays.Add(fallback);
            }
        }

        return displays;
    }

    private DisplayInfo? ReadDisplay(nint monitor, nint referenceWindow)
    {
        // CbSize must be set to the Ex structure's size so that GetMonitorInfo also fills in the
        // device name.
        User32.MonitorInfoEx info = new()
        {
            CbSize = System.Runtime.InteropServices.Marshal.SizeOf<User32.MonitorInfoEx>(),
            SzDevice = string.Empty,
        };

        if (!User32.GetMonitorInfo(monitor, ref info))
        {
            return null;
        }

        uint dpi = GetDpi(monitor, referenceWindow);
        return new DisplayInfo(
            monitor,
            ToPixelRect(info.RcMonitor),
            ToPixelRect(info.RcWork),
            dpi,
            (info.DwFlags & User32.MonitorInfoFPrimary) != 0)
        {
            DeviceName = info.SzDevice ?? string.Empty,
            StableId = string.IsNullOrWhiteSpace(info.SzDevice)
                ? $"monitor-{monitor.ToInt64():X}"
                : info.SzDevice,
        };
    }

    public nint GetMonitorHandle(nint window)
    {
        return User32.MonitorFromWindow(window, User32.MonitorDefaultToNearest);
    }

    /// <summary>
    /// Refreshes working area after work-area changes without re-enumerating all displays.
    /// </summary>
    public static DisplayInfo RefreshWorkingArea(DisplayInfo display)
    {
        // The plain MonitorInfo structure is enough here because only the work rectangle is read.
        User32.MonitorInfo info = new()
        {
            CbSize = System.Runtime.InteropServices.Marshal.SizeOf<User32.MonitorInfo>(),
        };

        if (!User32.GetMonitorInfo(display.Handle, ref info))
        {
            // When the lookup fails, for example because the monitor is gone, the old record is
            // returned unchanged instead of throwing.
            return display;
        }

        return display with { WorkingArea = ToPixelRect(info.RcWork) };
    }

    private static uint GetDpi(nint monitor, nint referenceWindow)
    {
        // MONITOR_DEFAULTTONULL (0).
        nint referenceMonitor = referenceWindow != 0
            ? User32.MonitorFromWindow(referenceWindow, 0)
            : 0;

        // Per-window DPI is used only for the monitor that the reference window is on, and only
        // when it returns a positive value.
        if (referenceWindow != 0 && monitor == referenceMonitor)
        {
            uint dpi = User32.GetDpiForWindow(referenceWindow);
            if (dpi > 0)
            {
                return dpi;
            }
        }

        // A zero result means success; a failed call or a zero x value falls back to
        // User32.DefaultDpi.
        return User32.GetDpiForMonitor(monitor, User32.MdtEffectiveDpi, out uint x, out _) == 0 && x > 0
            ? x
            : User32.DefaultDpi;
    }

    internal static PixelRect ToPixelRect(User32.Rect rect)
    {
        // Right and Bottom are passed as edges and not converted to a width and height.
        return new PixelRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }
}
