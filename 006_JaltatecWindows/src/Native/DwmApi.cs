using System.Runtime.InteropServices;

namespace Jaltatec.Windows.Native;

/// <summary>
/// Desktop Window Manager attributes used to cloak the bar, round overlay corners and read the
/// visible frame of other windows.
/// </summary>
public static class DwmApi
{
    /// <summary>DWMWA_CLOAK: hides a window from view while it stays shown to the system.</summary>
    public const uint DwmWaCloak = 13;
    /// <summary>DWMWA_WINDOW_CORNER_PREFERENCE (Windows 11 and later).</summary>
    public const uint DwmaWindowCornerPreference = 33;
    /// <summary>DWMWCP_ROUND.</summary>
    public const int DwmWcpRound = 2;

    /// <summary>MARGINS: how far the frame extends into the client area on each side.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Margins
    {
        public int LeftWidth;
        public int RightWidth;
        public int TopHeight;
        public int BottomHeight;
    }

    /// <summary>Returns an HRESULT; negative values are failures.</summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(nint hwnd, uint attribute, in int value, int size);

    /// <summary>Reads a rectangle attribute such as DWMWA_EXTENDED_FRAME_BOUNDS (9).</summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, uint attribute, out User32.Rect value, int size);

    [DllImport("dwmapi.dll")]
    public static extern int DwmExtendFrameIntoClientArea(nint hwnd, in Margins margins);
}
