/*
 * Controls the main window's native styles, position and visibility. ConfigureJaltatec stores the
 * handle and turns the window into a frameless, non-activating, topmost tool window. Every other
 * method acts on that stored handle, so ConfigureJaltatec must run first. Hide tries DWM cloaking
 * and drops the window out of the topmost band; ShowNoActivate either uncloaks it or shows it
 * through SetWindowPos, and puts it back in the topmost band. _cloaked and _canCloak carry state
 * from Hide to ShowNoActivate, calls that would change nothing return early, and each native call
 * is timed and logged.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.Logging;
using Jaltatec.Windows.Native;

namespace Jaltatec.Windows.WindowManager;

public sealed class WindowsWindowService(ILogger logger) : IWindowService
{
    private ILogger _windowLogger = logger;
    private const uint NoMoveOrActivate = User32.SwpNoSize | User32.SwpNoMove | User32.SwpNoActivate;
    private nint _hwnd;
    /// <summary>
    /// Starts true and becomes false for good after the first failed cloak, after which Hide falls
    /// back to the hide flag.
    /// </summary>
    private bool _canCloak = true;
    /// <summary>
    /// True only after DWM has accepted a cloak; it decides whether ShowNoActivate must uncloak and
    /// whether Hide omits the hide flag.
    /// </summary>
    private bool _cloaked;

    public void ConfigureJaltatec(nint hwnd)
    {
        _hwnd = hwnd;
        long style = User32.GetWindowLongPtr(hwnd, User32.GwlStyle).ToInt64();
        // WS_CAPTION | WS_SYSMENU | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX
        style &= ~0x00CF0000L;
        User32.SetWindowLongPtr(hwnd, User32.GwlStyle, new nint(style));

        long exStyle = User32.GetWindowLongPtr(hwnd, User32.GwlExStyle).ToInt64();
        // Tool window style without app-window style, plus no-activate, so clicks do not take
        // focus until SetActivatable(true) clears it.
        exStyle |= User32.WsExToolWindow | User32.WsExNoActivate;
        exStyle &= ~User32.WsExAppWindow;
        User32.SetWindowLongPtr(hwnd, User32.GwlExStyle, new nint(exStyle));

        // SwpFrameChanged makes the style edits above take effect.
        User32.SetWindowPos(hwnd, User32.HwndTopmost, 0, 0, 0, 0,
            User32.SwpNoMove | User32.SwpNoSize | User32.SwpNoActivate | User32.SwpFrameChanged);
    }

    public void SetBounds(PixelRect bounds)
    {
        // Skips the native move when GetWindowRect already matches all four edges; if
        // GetWindowRect fails, the move is still attempted.
        if (User32.GetWindowRect(_hwnd, out User32.Rect currentBounds) && currentBounds.Left == bounds.Left && currentBounds.Top == bounds.Top && currentBounds.Right == bounds.Right && currentBounds.Bottom == bounds.Bottom)
        {
            return;
        }

        long start = Stopwatch.GetTimestamp();
        // SwpNoZOrder makes the zero insert-after handle ignored, so the topmost placement set
        // elsewhere is kept.
        bool success = User32.SetWindowPos(_hwnd, 0, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            User32.SwpNoZOrder | User32.SwpNoActivate);
        TimingLog.DebugAsync(_windowLogger,
            $"SetWindowPos bounds: hwnd=0x{_hwnd:X}, success={success}, elapsedMs={Stopwatch.GetElapsedTime(start).TotalMilliseconds:F2}.");
    }

    public void SetActivatable(bool activatable)
    {
        long exStyle = User32.GetWindowLongPtr(_hwnd, User32.GwlExStyle).ToInt64();
        exStyle = activatable ? exStyle & ~User32.WsExNoActivate : exStyle | User32.WsExNoActivate;
        User32.SetWindowLongPtr(_hwnd, User32.GwlExStyle, new nint(exStyle));
        // Only the activatable path brings the window forward; turning activation off leaves focus
        // where it is.
        if (activatable)
        {
            User32.SetForegroundWindow(_hwnd);
        }
    }

    public void ShowNoActivate()
    {
        if (_cloaked)
        {
            // No show flag here because Hide left a cloaked window shown, only cloaked; uncloaking
            // afterwards makes it visible.
            SetTopmost(topmost: true, visibilityFlags: 0);
            SetCloak(false);
            return;
        }

        SetTopmost(topmost: true, visibilityFlags: User32.SwpShowWindow);
    }

    public void Hide()
    {
        if (_canCloak)
        {
            // If cloaking fails, _cloaked stays false, so the call below falls back to the hide
            // flag.
            SetCloak(true);
        }

        SetTopmost(topmost: false, visibilityFlags: _cloaked ? 0 : User32.SwpHideWindow);
    }

    private void SetCloak(bool cloak)
    {
        int enabled = cloak ? 1 : 0;
        long start = Stopwatch.GetTimestamp();
        int result = DwmApi.DwmSetWindowAttribute(_hwnd, DwmApi.DwmWaCloak, in enabled, sizeof(int));
        TimingLog.DebugAsync(_windowLogger,
            $"DWM cloak: hwnd=0x{_hwnd:X}, cloak={cloak}, result=0x{result:X8}, elapsedMs={Stopwatch.GetElapsedTime(start).TotalMilliseconds:F2}.");
        // A failed cloak disables cloaking instead of throwing, while a failed uncloak throws from
        // the HRESULT.
        if (result >= 0)
        {
            _cloaked = cloak;
        }
        else if (cloak)
        {
            _canCloak = false;
        }
        else
        {
            Marshal.ThrowExceptionForHR(result);
        }
    }

    private void SetTopmost(bool topmost, uint visibilityFlags)
    {
        nint exStyle = User32.GetWindowLongPtr(_hwnd, User32.GwlExStyle);
        bool currentlyTopmost = (exStyle.ToInt64() & User32.WsExTopmost) != 0;
        // Nothing to do when the topmost state already matches and no show or hide flag is
        // requested.
        if (currentlyTopmost == topmost && visibilityFlags == 0)
        {
            return;
        }

        uint flags = NoMoveOrActivate | visibilityFlags;
        // Example: Hide while already not topmost gives NoMoveOrActivate | SwpHideWindow |
        // SwpNoZOrder, so only visibility changes.
        if (currentlyTopmost == topmost)
        {
            flags |= User32.SwpNoZOrder;
        }

        long start = Stopwatch.GetTimestamp();
        bool success = User32.SetWindowPos(_hwnd, topmost ? User32.HwndTopmost : User32.HwndNotTopmost, 0, 0, 0, 0, flags);
        // The last error is read right after the call, before logging, and becomes the
        // Win32Exception below.
        int error = success ? 0 : Marshal.GetLastWin32Error();
        TimingLog.DebugAsync(_windowLogger,
            $"SetWindowPos visibility: hwnd=0x{_hwnd:X}, topmost={topmost}, flags=0x{flags:X}, error={error}, elapsedMs={Stopwatch.GetElapsedTime(start).TotalMilliseconds:F2}.");
        if (!success)
        {
            throw new Win32Exception(error);
        }
    }
}
