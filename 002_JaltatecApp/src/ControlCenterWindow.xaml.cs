/*
 * Hosts the ControlCenter view in a popover window that is kept out of the task switchers and
 * placed against a display's working area. ShowAt clamps the panel size to the space left beside
 * the bar, builds a relayout closure that measures the content and applies window bounds only when
 * they differ, then shows the window and starts the hardware session. Content height changes
 * re-run that closure through the dispatcher queue. Losing activation hides the window, stops the
 * session and raises Hidden. Closing or Dispose releases handlers, backdrop and content once, and
 * later calls then return early.
 */
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.Display;
using Jaltatec.Windows.WindowManager;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System;
using WinRT.Interop;

namespace Jaltatec_App;

public sealed partial class ControlCenterWindow : Window, IDisposable
{
    /// <summary>
    /// Upper limits in DIPs; ShowAt lowers width and maximum height further when the available area
    /// is smaller.
    /// </summary>
    private const double PanelWidthDip = 360;
    private const double PanelMaxHeightDip = 600;
    private const double PanelGapDip = 6;
    private const double PanelCornerRadiusDip = 12;
    private readonly ILogger _logger;
    private readonly ControlCenter _controlCenter;
    private readonly WindowsOverlayWindowService _windowService = new();
    /// <summary>
    /// Set by ShowAt and cleared by Hide and by release; while it is null, content size changes
    /// trigger no relayout.
    /// </summary>
    private Action? _resizeToContent;
    private ElementTheme? _appliedTheme;
    private string? _appliedMaterial;
    /// <summary>
    /// Keeps at most one relayout waiting in the dispatcher queue, however many size changes arrive
    /// before it runs.
    /// </summary>
    private bool _resizeQueued;
    /// <summary>
    /// True once the first ShowAt has configured and activated the window; Hide does nothing before
    /// that.
    /// </summary>
    private bool _started;
    private bool _visible;
    private bool _closed;
    public event Action? Hidden;

    public ControlCenterWindow(
        ControlCenter controlCenter,
        ILogger logger)
    {
        InitializeComponent();
        _controlCenter = controlCenter;
        _logger = logger;
        ExtendsContentIntoTitleBar = true;
        AppWindow.IsShownInSwitchers = false;
        RootFrame.Content = controlCenter;
        _controlCenter.LayoutContent.SizeChanged += OnContentSizeChanged;
        Closed += OnClosed;
        Activated += OnActivated;
    }

    public bool IsOpen => _visible && !_closed;
    public bool IsClosed => _closed;

    public void UpdateAppearance(JaltatecSettings settings)
    {
        if (_closed)
        {
            return;
        }
        ElementTheme theme = GlassBackdropFactory.ResolveElementTheme(settings.Appearance.Theme);
        string material = settings.Appearance.Material;
        // The material is compared case-insensitively, as the factory lowercases it, so switching
        // between "Mica" and "mica" does not rebuild the backdrop.
        if (_appliedTheme == theme
            && string.Equals(_appliedMaterial, material, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _appliedTheme = theme;
        _appliedMaterial = material;

        RootGrid.RequestedTheme = theme;

        (SystemBackdrop? backdrop, bool hasBackdrop) =
            GlassBackdropFactory.Create(material, theme, true);
        // If assigning the backdrop throws, the window runs without one and the control center is
        // told there is no backdrop.
        try
        {
            SystemBackdrop = backdrop;
        }
        catch
        {
            SystemBackdrop = null;
            hasBackdrop = false;
        }

        _controlCenter.UpdateAppearance(settings, hasBackdrop);
    }

    public void DetachContent()
    {
        RootFrame.Content = null;
    }

    public void ShowAt(DisplayInfo display, int barHeightDip)
    {
        if (_closed)
        {
            return;
        }

        display = WindowsDisplayService.RefreshWorkingArea(display);
        PixelRect availableArea = PopoverPlacement.GetAvailableArea(
            display,
            barHeightDip,
            PanelGapDip);
        // With no room left beside the bar, the panel is hidden rather than placed in a zero-size
        // area.
        if (availableArea.Width == 0 || availableArea.Height == 0)
        {
            Hide();
            return;
        }
        // If the available width converts to 300 DIPs, the panel is 300 wide instead of 360.
        double width = Math.Min(
            PanelWidthDip,
            DpiMath.PixelsToDip(availableArea.Width, display.Dpi));
        double maxHeight = Math.Min(
            PanelMaxHeightDip,
            DpiMath.PixelsToDip(availableArea.Height, display.Dpi));
        _controlCenter.LayoutPanel.MaxHeight = maxHeight;
        int cornerRadius = DpiMath.DipToPixels(
            PanelCornerRadiusDip,
            display.Dpi);
        // Captured by the closure and reset on each ShowAt, so the first relayout always applies
        // bounds and later ones only when the placement changes.
        PixelRect? appliedBounds = null;

        // The native window is configured once, before its first activation.
        if (!_started)
        {
            _windowService.Configure(
                WindowNative.GetWindowHandle(this),
                false);
        }

        _resizeToContent = () =>
        {
            double measuredHeight = PopoverLayout.MeasureHeight(
                _controlCenter.LayoutPanel,
                new Windows.Foundation.Size(width, maxHeight),
                _controlCenter.ComputeFallbackHeightDip(),
                _logger,
                "Control Center");
            double height = Math.Min(measuredHeight, maxHeight);
            PixelRect bounds = PopoverPlacement.Place(
                availableArea,
                display.Dpi,
                width,
                height);
            if (bounds != appliedBounds)
            {
                _windowService.SetBounds(bounds, cornerRadius);
                appliedBounds = bounds;
            }
        };
        _resizeToContent();

        // Only the first show activates the window; later shows go through the window service
        // alone.
        if (!_started)
        {
            Activate();
            _started = true;
        }

        _visible = true;
        _windowService.Show();
        _controlCenter.StartHardwareSession(_logger);
    }

    private void OnContentSizeChanged(
        object sender,
        SizeChangedEventArgs args)
    {
        // Width is fixed by ShowAt, so only a height change needs a new placement.
        if (_resizeToContent == null || _resizeQueued
            || args.NewSize.Height == args.PreviousSize.Height)
        {
            return;
        }

        // If TryEnqueue fails the flag stays false, so a later size change can try again.
        _resizeQueued = DispatcherQueue.TryEnqueue(() =>
        {
            _resizeQueued = false;
            // Hide may clear the closure before the queued work runs, hence the null check.
            _resizeToContent?.Invoke();
        });
    }

    public void Hide()
    {
        if (!_started || !_visible || _closed)
        {
            return;
        }

        _visible = false;
        _resizeToContent = null;
        _controlCenter.StopHardwareSession();
        _windowService.Hide();
        Hidden?.Invoke();
    }

    private void OnActivated(
        object sender,
        WindowActivatedEventArgs args)
    {
        // Clicking outside the panel deactivates the window and so dismisses it.
        if (args.WindowActivationState
            == WindowActivationState.Deactivated)
        {
            Hide();
        }
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        ReleaseWindowResources();
    }

    private void ReleaseWindowResources()
    {
        _controlCenter.StopHardwareSession();
        _closed = true;
        _visible = false;
        _resizeToContent = null;
        _controlCenter.LayoutContent.SizeChanged -= OnContentSizeChanged;
        Activated -= OnActivated;
        // Unsubscribing Closed as well means this release cannot run twice through the event.
        Closed -= OnClosed;
        SystemBackdrop = null;
        _appliedTheme = null;
        _appliedMaterial = null;
        DetachContent();
    }

    public void Dispose()
    {
        // After a Close the handler has already released everything; otherwise release runs first
        // and Close then fires no handler, since it was removed.
        if (_closed)
        {
            return;
        }
        ReleaseWindowResources();
        Close();
    }
}
