using System;

namespace Jaltatec.Core.Models;

/// <summary>
/// Tracks the display currently hidden by fullscreen work. Callers recompute
/// the state on foreground changes; holding this type between recomputations
/// lets the bar show after a delay without a display-owned timer.
/// </summary>
public sealed class FullscreenVisibilityPolicy
{
    /// <summary>
    /// Delay before restoring when the foreground window is not the one that
    /// caused the fullscreen state.
    /// </summary>
    public const int RestoreDelayMilliseconds = 250;

    /// <summary>
    /// Longer delay used when the foreground window is the same window that
    /// caused the fullscreen state.
    /// </summary>
    public const int FullscreenWindowRestoreDelayMilliseconds = 450;

    /// <summary>
    /// Zero means no display is hidden; Update returns this value.
    /// </summary>
    private nint _hiddenMonitor;
    private nint _fullscreenWindow;
    /// <summary>
    /// Foreground window whose continued focus is counting toward a restore, with the countdown
    /// start in _restoreSince.
    /// </summary>
    private nint _restoreWindow;
    private long? _restoreSince;

    /// <summary>
    /// The earliest moment at which the bar may show again, or null when no
    /// restore is pending.
    /// </summary>
    public long? RestoreAtMilliseconds
    {
        get
        {
            long? since = _restoreSince;
            // A countdown started at 1000 ends at 1450 if the pending window is the fullscreen
            // window, otherwise at 1250.
            long delay = _restoreWindow == _fullscreenWindow
                ? FullscreenWindowRestoreDelayMilliseconds
                : RestoreDelayMilliseconds;
            return since is null ? null : since.Value + delay;
        }
    }

    public nint Update(
        FullscreenWindowState state,
        nint foregroundWindow,
        nint monitor,
        long nowMilliseconds)
    {
        if (state == FullscreenWindowState.Application)
        {
            // Fullscreen always captures the monitor and window again and cancels any pending
            // restore.
            _hiddenMonitor = monitor;
            _fullscreenWindow = foregroundWindow;
            _restoreSince = null;
        }
        else if (state == FullscreenWindowState.Unknown
            || foregroundWindow == 0
            || monitor == 0)
        {
            // Cancels the countdown but keeps the display hidden, so switching gestures or a
            // missing handle never restore the bar.
            _restoreSince = null;
        }
        else if (_hiddenMonitor != 0)
        {
            // A first non-fullscreen update, or a change of foreground window, restarts the
            // countdown, so the restore needs at least two updates.
            if (_restoreSince is null || _restoreWindow != foregroundWindow)
            {
                _restoreWindow = foregroundWindow;
                _restoreSince = nowMilliseconds;
            }
            else if (nowMilliseconds >= RestoreAtMilliseconds)
            {
                _hiddenMonitor = 0;
                _fullscreenWindow = 0;
                _restoreSince = null;
            }
        }

        // Zero tells the caller to show the bar everywhere.
        return _hiddenMonitor;
    }
}
