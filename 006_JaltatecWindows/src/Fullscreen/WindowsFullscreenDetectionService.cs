using System.Runtime.InteropServices;
using System.Text;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.Display;
using Jaltatec.Windows.Native;

namespace Jaltatec.Windows.Fullscreen;

/// <summary>
/// Implements <see cref="IFullscreenDetectionService"/>.
/// Compares the window bounds (the Desktop Window Manager extended frame bounds when available,
/// otherwise the window rectangle) with the monitor rectangle and the monitor work area.
/// </summary>
public sealed class WindowsFullscreenDetectionService : IFullscreenDetectionService
{
    private const int GwlStyle = -16;
    private const int GwlExStyle = -20;
    private const long WsCaption = 0x00C00000L;
    private const uint DwmwaExtendedFrameBounds = 9;
    /// <summary>
    /// Extended frame bounds are exact, so 3 px is enough. The window rectangle includes the
    /// invisible resize border, so it gets 12 px.
    /// </summary>
    private const int DwmBoundsTolerancePixels = 3;
    private const int WindowRectTolerancePixels = 12;
    private nint _classNameWindow;
    private string? _className;

    public FullscreenWindowState Classify(nint foregroundWindow, nint monitor)
    {
        // Unknown rather than NotFullscreen, so no decision is drawn from a missing, hidden or
        // minimised window.
        if (foregroundWindow == nint.Zero || monitor == nint.Zero || !User32.IsWindowVisible(foregroundWindow) ||
            User32.IsIconic(foregroundWindow))
        {
            return FullscreenWindowState.Unknown;
        }

        var windowClassName = GetClassName(foregroundWindow);

        // Tooltips, menus and input panels can be the transient foreground even when the
        // underlying game/media player remains fullscreen. Ignore only these bounded transient
        // surfaces and keep the previous full-screen decision.
        if (FullscreenWindowClassifier.IsTransientSurface(windowClassName) ||
            User32.GetWindowLongPtr(foregroundWindow, GwlExStyle).ToInt64() is var transientExtendedStyle &&
            FullscreenWindowClassifier.IsOverlayWindow(transientExtendedStyle))
        {
            return FullscreenWindowState.Unknown;
        }

        // Shell-owned windows must never be considered custom fullscreen surfaces. They are the
        // monitor fallback when the foreground window is no longer meaningful.
        if (foregroundWindow == User32.GetShellWindow() || FullscreenWindowClassifier.IsShellSurface(windowClassName))
            return FullscreenWindowState.NotFullscreen;

        // CbSize must be set before GetMonitorInfo or the call fails.
        var info = new User32.MonitorInfo { CbSize = Marshal.SizeOf<User32.MonitorInfo>() };
        // Without monitor bounds nothing can be compared, so the window is reported as not
        // fullscreen.
        if (!User32.GetMonitorInfo(monitor, ref info)) return FullscreenWindowState.NotFullscreen;

        var style = User32.GetWindowLongPtr(foregroundWindow, GwlStyle).ToInt64();
        // The caption flag and maximised state are passed to the classifier alongside both the
        // monitor rectangle and the work area.
        var hasFrame = (style & WsCaption) != 0;
        var isMaximized = User32.IsZoomed(foregroundWindow);
        var monitorRectangle = WindowsDisplayService.ToPixelRect(info.RcMonitor);
        var workArea = WindowsDisplayService.ToPixelRect(info.RcWork);

        // DWM bounds exclude the invisible resizable border used by ordinary windows on Windows 10/11.
        var dwmResult = DwmApi.DwmGetWindowAttribute(foregroundWindow, DwmwaExtendedFrameBounds,
            out var dwmRect, Marshal.SizeOf<User32.Rect>());
        var dwmRectangle = WindowsDisplayService.ToPixelRect(dwmRect);
        // A failed DWM call or an empty rectangle falls through to the window rectangle check.
        if (dwmResult == 0 && dwmRectangle.Width > 0 && dwmRectangle.Height > 0 &&
            FullscreenWindowClassifier.IsFullscreen(dwmRectangle, monitorRectangle, workArea, hasFrame,
                isMaximized, DwmBoundsTolerancePixels))
        {
            return FullscreenWindowState.Application;
        }

        // Some legacy, remote, DirectX or video windows do not report the complete DWM frame but
        // still have the full monitor bounds. In that case the window rectangle is checked with a
        // wider tolerance.
        if (User32.GetWindowRect(foregroundWindow, out var windowRect) &&
            FullscreenWindowClassifier.IsFullscreen(WindowsDisplayService.ToPixelRect(windowRect),
                monitorRectangle, workArea, hasFrame, isMaximized, WindowRectTolerancePixels))
        {
            return FullscreenWindowState.Application;
        }

        return FullscreenWindowState.NotFullscreen;
    }

    private string? GetClassName(nint window)
    {
        // Single-entry cache: repeated calls for the same handle reuse the last class name,
        // including a null result.
        if (window == _classNameWindow) return _className;

        var className = new StringBuilder(256);
        // A zero return from GetClassName caches null for this handle.
        _className = User32.GetClassName(window, className, className.Capacity) > 0 ? className.ToString() : null;
        _classNameWindow = window;
        return _className;
    }
}
