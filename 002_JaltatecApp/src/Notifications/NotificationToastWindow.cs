using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Core.Notifications;
using Jaltatec.Windows.Display;
using Jaltatec.Windows.WindowManager;
using Jaltatec_App.Localization;
using Jaltatec_App.Widgets.Common;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace Jaltatec_App.Notifications;

/// <summary>
/// The toast shelf: a borderless topmost window under the bar that lists the service's visible
/// toasts, on the left or right edge per the notification settings. It never takes the focus
/// and hides while there is nothing to show or no visible bar to sit under.
/// </summary>
internal sealed class NotificationToastWindow : Window
{
    private const double WidthDip = 360;
    private const double GapDip = 6;
    private const double CornerRadiusDip = 8;
    private const double FallbackHeightDip = 96;

    private readonly NotificationService _service;
    private readonly ILogger _logger;
    private readonly WindowsOverlayWindowService _windowService = new();
    private readonly Grid _root = new();
    private readonly StackPanel _list = new() { Spacing = 6, Padding = new Thickness(6) };
    private DisplayInfo? _display;
    private JaltatecSettings _settings = new();
    private ElementTheme? _appliedTheme;
    private string? _appliedMaterial;
    private bool _hasBackdrop;
    private bool _started;
    private bool _visible;

    public NotificationToastWindow(NotificationService service, ILogger logger)
    {
        _service = service;
        _logger = logger;
        ExtendsContentIntoTitleBar = true;
        AppWindow.IsShownInSwitchers = false;
        _root.Children.Add(_list);
        Content = _root;
        Closed += (_, _) => _visible = false;
    }

    /// <summary>The display whose bar the shelf sits under; null hides it.</summary>
    public void SetTarget(DisplayInfo? display, JaltatecSettings settings)
    {
        _display = display;
        _settings = settings;
    }

    public void Render()
    {
        var toasts = _service.VisibleToasts;
        if (_display is not { } target || toasts.Count == 0)
        {
            Hide();
            return;
        }

        ApplyAppearance();
        var theme = _appliedTheme ?? ElementTheme.Default;
        _list.Children.Clear();
        foreach (var toast in toasts)
        {
            var row = NotificationRow.Create(toast, new NotificationRowOptions(
                theme,
                ShowTime: false,
                // A toast without a runnable default action is simply read.
                Activate: () =>
                {
                    if (toast.Action is null || !_service.Invoke(toast.Id, -1))
                    {
                        _service.MarkRead(toast.Id);
                    }
                },
                RunAction: index => _service.Invoke(toast.Id, index),
                Close: () => _service.DismissToast(toast.Id),
                CloseLabel: L.T("common.close"),
                CanRun: action => _service.CanInvoke(toast, action)));
            _list.Children.Add(row);
        }

        var display = WindowsDisplayService.RefreshWorkingArea(target);
        var area = PopoverPlacement.GetAvailableArea(display, _settings.Bar.Height, GapDip);
        if (area.Width == 0 || area.Height == 0)
        {
            Hide();
            return;
        }

        var width = Math.Min(WidthDip, DpiMath.PixelsToDip(area.Width, display.Dpi));
        var maxHeight = DpiMath.PixelsToDip(area.Height, display.Dpi);
        var height = Math.Min(
            PopoverLayout.MeasureHeight(_list, new Windows.Foundation.Size(width, maxHeight), FallbackHeightDip, _logger, "Notification toasts"),
            maxHeight);
        // Left-positioned toasts start at the area's left edge; otherwise Place right-aligns them.
        int? anchorLeft = string.Equals(_settings.Notifications.Position, NotificationSettings.PositionLeft, StringComparison.OrdinalIgnoreCase)
            ? area.Left
            : null;
        var bounds = PopoverPlacement.Place(area, display.Dpi, width, height, anchorLeft);

        if (!_started)
        {
            _windowService.Configure(WindowNative.GetWindowHandle(this), noActivate: true);
        }

        _windowService.SetBounds(bounds, DpiMath.DipToPixels(CornerRadiusDip, display.Dpi));
        if (!_started)
        {
            // The first show creates the window without taking the focus; later shows go through
            // the window service.
            AppWindow.Show(activateWindow: false);
            _started = true;
        }
        else if (!_visible)
        {
            _windowService.ShowNoActivate();
        }

        _visible = true;
    }

    public void Hide()
    {
        if (!_started || !_visible)
        {
            return;
        }

        _visible = false;
        _windowService.Hide();
    }

    /// <summary>The theme and material follow the appearance settings, as the popovers do.</summary>
    private void ApplyAppearance()
    {
        var theme = GlassBackdropFactory.ResolveElementTheme(_settings.Appearance.Theme);
        var material = _settings.Appearance.Material;
        if (_appliedTheme != theme || !string.Equals(_appliedMaterial, material, StringComparison.OrdinalIgnoreCase))
        {
            _appliedTheme = theme;
            _appliedMaterial = material;
            _root.RequestedTheme = theme;
            var (backdrop, hasBackdrop) = GlassBackdropFactory.Create(material, theme, isPopover: true, _logger);
            try
            {
                SystemBackdrop = backdrop;
            }
            catch (Exception exception)
            {
                _logger.Warning("The toast backdrop could not be applied: " + exception.Message);
                SystemBackdrop = null;
                hasBackdrop = false;
            }

            _hasBackdrop = hasBackdrop;
        }

        // Without glass the shelf draws the solid popover surface.
        _root.Background = _hasBackdrop
            ? new SolidColorBrush(Microsoft.UI.Colors.Transparent)
            : NativeBarItem.ResolveBrush(_root.ActualTheme, "JaltatecPopoverSolidBackgroundBrush");
    }
}
