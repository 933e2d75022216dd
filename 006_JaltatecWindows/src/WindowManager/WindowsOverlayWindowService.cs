using Jaltatec.Core.Models;
using Jaltatec.Windows.Native;

namespace Jaltatec.Windows.WindowManager;

/// <summary>Configures a native overlay window as a non-activating topmost visualization surface.</summary>
public sealed class WindowsOverlayWindowService
{
    private nint _hwnd;
    /// <summary>
    /// null = not tried yet; true = DWM round corner attribute was accepted;
    /// false = DWM attribute rejected (pre-Windows 11), fallback to SetWindowRgn.
    /// </summary>
    private bool? _dwmRounded;

    /// <summary>Applies tool-window styling and topmost z-order placement.</summary>
    public void Configure(nint hwnd, bool noActivate = false)
    {
        _hwnd = hwnd;
        long style = User32.GetWindowLongPtr(hwnd, User32.GwlStyle).ToInt64();
        // WS_CAPTION | WS_SYSMENU | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX
        style &= ~0x00CF0000L;
        User32.SetWindowLongPtr(hwnd, User32.GwlStyle, new nint(style));
        long exStyle = User32.GetWindowLongPtr(hwnd, User32.GwlExStyle).ToInt64();
        exStyle |= User32.WsExToolWindow;
        // Optional here, unlike the bar window, which always gets NoActivate.
        if (noActivate)
        {
            exStyle |= User32.WsExNoActivate;
        }
        exStyle &= ~User32.WsExAppWindow;
        User32.SetWindowLongPtr(hwnd, User32.GwlExStyle, new nint(exStyle));
        // SwpFrameChanged applies the style edits.
        User32.SetWindowPos(hwnd, User32.HwndTopmost, 0, 0, 0, 0,
            User32.SwpNoMove | User32.SwpNoSize | User32.SwpNoActivate | User32.SwpFrameChanged);
    }

    /// <summary>Moves the overlay with topmost z-order so it survives fullscreen apps and taskbar changes.</summary>
    public void SetBounds(PixelRect bounds, int cornerRadiusPixels)
    {
        User32.SetWindowPos(_hwnd, User32.HwndTopmost, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            User32.SwpNoActivate);
        // The region depends on size, so it is rebuilt on every move when DWM rounding is
        // unavailable.
        if (!TryUseDwmRoundedCorners())
        {
            ApplyRoundedRegion(bounds.Width, bounds.Height, cornerRadiusPixels);
        }
    }

    /// <summary>Lets DWM paint rounded corners (Windows 11). Returns false on older builds.</summary>
    private bool TryUseDwmRoundedCorners()
    {
        // Tried once and cached for this instance, even if Configure later sets another handle.
        if (_dwmRounded is null)
        {
            int preference = DwmApi.DwmWcpRound;
            _dwmRounded = DwmApi.DwmSetWindowAttribute(
                _hwnd, DwmApi.DwmaWindowCornerPreference, in preference, sizeof(int)) >= 0;
            // Runs once, with zero margins, whether or not the corner preference was accepted.
            DwmApi.Margins margins = default;
            DwmApi.DwmExtendFrameIntoClientArea(_hwnd, in margins);
        }
        return _dwmRounded.Value;
    }

    /// <summary>Fallback for Windows 10: clip the window to a rounded rectangle region.</summary>
    private void ApplyRoundedRegion(int width, int height, int cornerRadiusPixels)
    {
        // The ellipse size is twice the radius: radius 8 gives 16 by 16. A radius of 0 or less
        // gives 1, which is effectively square corners.
        int diameter = cornerRadiusPixels <= 0 ? 1 : cornerRadiusPixels * 2;
        // CreateRoundRectRgn is exclusive of its right/bottom edges, so size the region one pixel
        // larger to cover the whole window including the bottom-right pixel.
        nint region = User32.CreateRoundRectRgn(0, 0, width + 1, height + 1, diameter, diameter);
        // If creation fails, the window's previous region stays in place.
        if (region == 0)
        {
            return;
        }

        // The system takes ownership of the region only when SetWindowRgn succeeds.
        if (User32.SetWindowRgn(_hwnd, region, bRedraw: true) == 0)
        {
            User32.DeleteObject(region);
        }
    }

    public void Show()
    {
        User32.ShowWindow(_hwnd, User32.SwShow);
        // Unlike ShowNoActivate, this takes the foreground from the current app.
        User32.SetForegroundWindow(_hwnd);
    }

    /// <summary>Shows the overlay without activating it, preserving the foreground (fullscreen) app window.</summary>
    public void ShowNoActivate()
    {
        User32.ShowWindow(_hwnd, User32.SwShowNoActivate);
    }

    public void Hide()
    {
        User32.ShowWindow(_hwnd, User32.SwHide);
    }
}
