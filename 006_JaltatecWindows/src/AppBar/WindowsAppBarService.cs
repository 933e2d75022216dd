using System.Runtime.InteropServices;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.Native;

namespace Jaltatec.Windows.AppBar;

/// <summary>
/// Registers the bar window as a shell AppBar docked to the top edge of its monitor, so maximised
/// windows and the work area leave its strip free.
/// </summary>
public sealed class WindowsAppBarService : IAppBarService
{
    /// <summary>
    /// The shell posts ABN_* notifications with this message; it must stay the value
    /// WindowMessageHook listens for.
    /// </summary>
    private const uint AppBarCallbackMessage = 0x8002;
    private const uint AbmNew = 0x0;
    private const uint AbmRemove = 0x1;
    private const uint AbmQueryPos = 0x2;
    private const uint AbmSetPos = 0x3;
    private const uint AbeTop = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct AppBarData
    {
        public uint CbSize;
        public nint HWnd;
        public uint UCallbackMessage;
        public uint UEdge;
        public User32.Rect Rc;
        public nint LParam;
    }

    [DllImport("shell32.dll")]
    private static extern nuint SHAppBarMessage(uint message, ref AppBarData data);

    private readonly ILogger _logger;
    private nint _hwnd;

    public WindowsAppBarService(ILogger logger)
    {
        _logger = logger;
    }

    public bool IsRegistered { get; private set; }

    public PixelRect Register(nint hwnd, DisplayInfo display, int barHeight)
    {
        if (!IsRegistered)
        {
            _hwnd = hwnd;
            var data = NewData();
            data.UCallbackMessage = AppBarCallbackMessage;
            // ABM_NEW returns FALSE when the window is already an AppBar or the shell refuses.
            IsRegistered = SHAppBarMessage(AbmNew, ref data) != 0;
            if (!IsRegistered)
            {
                _logger.Warning($"SHAppBarMessage(ABM_NEW) failed for hwnd=0x{hwnd:X}.");
                return display.Bounds;
            }
        }

        return UpdatePosition(display, barHeight);
    }

    /// <summary>
    /// Asks the shell for a strip of the bar's height at the top of the monitor, lets it move the
    /// strip below other top AppBars, and reserves the result.
    /// </summary>
    public PixelRect UpdatePosition(DisplayInfo display, int barHeight)
    {
        int height = DpiMath.DipToPixels(barHeight, display.Dpi);
        var data = NewData();
        data.UEdge = AbeTop;
        data.Rc = new User32.Rect
        {
            Left = display.Bounds.Left,
            Top = display.Bounds.Top,
            Right = display.Bounds.Right,
            Bottom = display.Bounds.Top + height,
        };

        if (!IsRegistered)
        {
            return Convert(data.Rc);
        }

        SHAppBarMessage(AbmQueryPos, ref data);
        // QUERYPOS may move the top edge down; the height is re-applied from the adjusted top.
        data.Rc.Bottom = data.Rc.Top + height;
        SHAppBarMessage(AbmSetPos, ref data);
        // SETPOS can adjust the rectangle once more; the window takes whatever was reserved.
        return Convert(data.Rc);
    }

    /// <summary>Safe to call more than once; only a registered bar is removed.</summary>
    public void Unregister()
    {
        if (!IsRegistered)
        {
            return;
        }

        var data = NewData();
        SHAppBarMessage(AbmRemove, ref data);
        IsRegistered = false;
    }

    private AppBarData NewData() => new()
    {
        CbSize = (uint)Marshal.SizeOf<AppBarData>(),
        HWnd = _hwnd,
    };

    private static PixelRect Convert(User32.Rect rect) => new(rect.Left, rect.Top, rect.Right, rect.Bottom);
}
