namespace Jaltatec.Core.Models;

/// <summary>
/// Pure, testable fullscreen/shell window-class rules.
/// </summary>
public static class FullscreenWindowClassifier
{
    /// <summary>WS_EX_TOOLWINDOW extended window style.</summary>
    private const long WsExToolWindow = 0x80L;

    /// <summary>
    /// True for tool windows (extended style includes WS_EX_TOOLWINDOW).
    /// </summary>
    public static bool IsOverlayWindow(long extendedStyle) => (extendedStyle & WsExToolWindow) != 0;

    /// <summary>
    /// Windows shell surfaces that are never work: the switcher surfaces
    /// (see <see cref="IsSwitcherSurface"/>) plus Progman, WorkerW,
    /// Shell_TrayWnd and Shell_SecondaryTrayWnd.
    /// </summary>
    public static bool IsShellSurface(string windowClassName) =>
        IsSwitcherSurface(windowClassName)
        || windowClassName is "Progman" or "WorkerW" or "Shell_TrayWnd"
            or "Shell_SecondaryTrayWnd";

    /// <summary>
    /// Transient shell surfaces made foreground by window-switching gestures:
    /// XamlExplorerHostIslandWindow, MultitaskingViewFrame, TaskSwitcherWnd
    /// and ForegroundStaging.
    /// </summary>
    public static bool IsSwitcherSurface(string windowClassName) =>
        windowClassName is "XamlExplorerHostIslandWindow"
            or "MultitaskingViewFrame"
            or "TaskSwitcherWnd"
            or "ForegroundStaging";

    /// <summary>
    /// Transient, non-work windows: the switcher surfaces plus the primary
    /// and secondary taskbars.
    /// </summary>
    public static bool IsTransientSurface(string windowClassName) =>
        IsSwitcherSurface(windowClassName)
        || windowClassName is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";

    /// <summary>
    /// True when <paramref name="windowBounds"/> approximately covers the whole
    /// <paramref name="monitorBounds"/>, or approximately covers the work area
    /// without a caption and without being maximized. Empty bounds are never
    /// fullscreen. <paramref name="tolerance"/> is the allowed deviation in
    /// pixels.
    /// </summary>
    public static bool IsFullscreen(
        PixelRect windowBounds,
        PixelRect monitorBounds,
        PixelRect workArea,
        bool hasCaption,
        bool isMaximized,
        int tolerance = 3)
    {
        // Rejects zero or negative sizes first, so an empty window can never match an empty
        // monitor or work area.
        if (windowBounds.Width <= 0 || windowBounds.Height <= 0)
        {
            return false;
        }

        // A match with the whole monitor counts whatever the caption and maximized state.
        if (windowBounds.ApproximatelyEquals(monitorBounds, tolerance))
        {
            return true;
        }

        // A work-area match counts only for captionless, non-maximized windows, so a maximized
        // window filling the work area is not fullscreen.
        return windowBounds.ApproximatelyEquals(workArea, tolerance)
            && !hasCaption
            && !isMaximized;
    }
}
