/*
 * Subclasses one window by swapping its window procedure for WindowProc. It turns shell app-bar
 * notifications and display, setting, device and DPI messages into DisplayChanged and
 * AppBarFullscreenChanged events, then passes every message on to the saved previous procedure.
 * Install must run before any message is seen, and Dispose restores the saved procedure; calling
 * either one twice does nothing.
 */
using System.Runtime.InteropServices;
using Jaltatec.Core.Interfaces;
using Jaltatec.Windows.Logging;
using Jaltatec.Windows.Native;

namespace Jaltatec.Windows;

/// <summary>Receives window messages through a subclass hook.</summary>
public sealed class WindowMessageHook : IDisposable
{
    private const uint AppBarCallbackMessage = 0x8002;
    private const uint WmActivate = 0x0006;
    private const uint WmSettingChange = 0x001A;
    private const uint WmWindowPosChanged = 0x0047;
    private const uint WmDisplayChange = 0x007E;
    private const uint WmDeviceChange = 0x0219;
    private const uint WmDpiChanged = 0x02E0;

    private readonly nint _hwnd;
    private readonly ILogger _logger;
    /// <summary>
    /// Held in a field so the delegate stays alive while native code calls the function pointer
    /// made from it.
    /// </summary>
    private readonly User32.WindowProc _windowProc;
    private nint _previousProc;
    private bool _installed;

    public WindowMessageHook(nint hwnd, ILogger logger)
    {
        _hwnd = hwnd;
        _logger = logger;
        _windowProc = WindowProc;
    }

    public event Action? DisplayChanged;

    /// <summary>Raised when the shell reports a fullscreen application opening or closing.</summary>
    public event Action? AppBarFullscreenChanged;

    /// <summary>Raised for every window message received by the hooked window, before default processing.</summary>
    public event Action<uint, nint, nint>? MessageReceived;

    public void Install()
    {
        if (_installed)
        {
            return;
        }

        _previousProc = User32.SetWindowLongPtr(_hwnd, User32.GwlpWndProc, Marshal.GetFunctionPointerForDelegate(_windowProc));
        // A zero return leaves the hook marked uninstalled, so Dispose will not write back a zero
        // procedure.
        _installed = _previousProc != 0;
    }

    private nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        if (message == AppBarCallbackMessage)
        {
            TimingLog.DebugAsync(_logger, $"AppBar notification: hwnd=0x{hwnd:X}, code={wParam}, value={lParam}.");
            // Fullscreen open/close raises AppBarFullscreenChanged, and a position-changing notice
            // is treated as a display change; other codes are only logged.
            if (wParam == User32.AppBarFullscreenAppOpenedClosed)
            {
                AppBarFullscreenChanged?.Invoke();
            }
            else if (wParam == User32.AppBarPositionChanging)
            {
                DisplayChanged?.Invoke();
            }
        }
        else if (IsDisplayMessage(message))
        {
            TimingLog.DebugAsync(_logger, $"Window display message: hwnd=0x{hwnd:X}, message=0x{message:X}, wParam=0x{wParam:X}.");
            DisplayChanged?.Invoke();
        }
        else if (message is WmActivate or WmWindowPosChanged)
        {
            // Activation and position changes are only logged and raise no event.
            TimingLog.DebugAsync(_logger, $"Window state message: hwnd=0x{hwnd:X}, message=0x{message:X}, wParam=0x{wParam:X}.");
        }

        // MessageReceived sees every message, including those handled above, before it is
        // forwarded to the previous procedure.
        MessageReceived?.Invoke(message, wParam, lParam);
        return User32.CallWindowProc(_previousProc, hwnd, message, wParam, lParam);
    }

    private static bool IsDisplayMessage(uint message) =>
        message is WmSettingChange or WmDisplayChange or WmDeviceChange or WmDpiChanged;

    public void Dispose()
    {
        if (!_installed)
        {
            return;
        }

        // Putting back the saved procedure stops messages from reaching WindowProc.
        User32.SetWindowLongPtr(_hwnd, User32.GwlpWndProc, _previousProc);
        _installed = false;
    }
}
