using System;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;
using Jaltatec.Windows.WindowManager;
using Jaltatec_App.Themes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using WinRT.Interop;

namespace Jaltatec_App.Widgets;

/// <summary>
/// Borderless, transparent popover window that hosts a widget's flyout content
/// — a "floating sidebar" decoupled from the bar: a rounded, themed glass panel
/// sized to its content and placed against the bar (see <see cref="PopoverPlacement"/>).
/// Owns the backdrop on the window. Reused across open/close and disposed with the host.
/// </summary>
public sealed partial class WidgetPopoverWindow : Microsoft.UI.Xaml.Window, IDisposable
{
    // Popover metrics (DIP).
    private const double GapDip = 6;
    private const double CornerRadiusDip = 8;
    private const double MinHeightDip = 120;

    // Fallback height when the content's natural height can't be measured, and the cap when
    // it is.
    private const double FallbackHeightDip = 400;
    private const double MaxHeightDip = 600;

    private readonly ILogger _logger;
    /// <summary>
    /// Kept in a field so RemoveHandler in ReleaseWindowResources gets the same delegate instance
    /// that was added.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Input.KeyEventHandler _keyDownHandler;

    private readonly WindowsOverlayWindowService _windowService = new WindowsOverlayWindowService();
    private Action? _resizeToContent;
    private Action<double>? _resizeToWidth;
    private ElementTheme? _appliedTheme;
    private string? _appliedMaterial;
    private bool _resizeQueued;
    private bool _started;
    private bool _visible;
    private bool _closed;

    public WidgetPopoverWindow(ILogger logger)
    {
        InitializeComponent();
        _logger = logger;

        // The panel draws its own backdrop behind XAML content; the window itself stays
        // borderless.
        ExtendsContentIntoTitleBar = true;

        // User X/Alt+F4 destroys the native window, so the window service can no longer
        // drive it. Treat the close as a hide so the host can drop and recreate it.
        Closed += OnClosed;

        // Track the content's natural height as the hosted view populates, so the window
        // is sized to fit it, and reapply the popover sections on each layout pass.
        ContentHost.SizeChanged += OnContentSizeChanged;
        ContentHost.LayoutUpdated += OnContentLayoutUpdated;

        // Click-away dismissal: a borderless always-on-top panel doesn't deactivate the
        // owning host window, so hide when this window is deactivated, except while the
        // bar asked to defer for a toggle-button click.
        Activated += OnActivated;

        // Escape dismisses the panel.
        _keyDownHandler = OnRootKeyDown;
        // handledEventsToo lets Escape dismiss the panel even when a focused child control has
        // already marked the key handled.
        RootGrid.AddHandler(UIElement.KeyDownEvent, _keyDownHandler, handledEventsToo: true);
    }

    private void OnContentLayoutUpdated(object? sender, object e) => PopoverSections.Apply(ContentHost);

    private void OnRootKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key != VirtualKey.Escape)
        {
            return;
        }

        args.Handled = true;
        Hide();
    }

    /// <summary>
    /// Raised when the popover hides, when a show finds no room below the bar, and when the
    /// window is closed through native means (user X/Alt+F4), so the host can drop its
    /// reference and stop toggles from targeting a closed window.
    /// </summary>
    public event Action? Hidden;

    /// <summary>
    /// Optional gate consulted before a click-away dismissal. The bar registers here so
    /// clicking its own toggle button hides this popover by letting the button's toggle do
    /// it (no hide-then-reopen flicker); returning true defers the dismissal.
    /// </summary>
    internal Func<bool>? DeferLightDismiss { get; set; }

    /// <summary>Whether the popover is currently shown. False once closed.</summary>
    public bool IsOpen => _visible && !_closed;

    /// <summary>Whether the window has been closed (user X/Alt+F4) and awaits host cleanup.</summary>
    public bool IsClosed => _closed;

    /// <summary>
    /// Applies theme and backdrop material; when the glass backdrop can't be used, the
    /// panel shows its solid layer instead.
    /// </summary>
    public void UpdateAppearance(JaltatecSettings settings)
    {
        if (_closed)
        {
            return;
        }

        var theme = GlassBackdropFactory.ResolveElementTheme(settings.Appearance.Theme);
        var material = settings.Appearance.Material;
        // The backdrop is rebuilt only when the theme or material (compared case-insensitively)
        // actually changes, so repeated settings pushes are cheap.
        if (_appliedTheme == theme && string.Equals(_appliedMaterial, material, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _appliedTheme = theme;
        _appliedMaterial = material;
        RootGrid.RequestedTheme = theme;

        var (windowBackdrop, usesGlass) = GlassBackdropFactory.Create(
            material,
            theme,
            isPopover: true);
        // If the window rejects the backdrop, the panel falls back to no backdrop and the solid
        // layer, so it never renders fully transparent.
        try
        {
            SystemBackdrop = windowBackdrop;
        }
        catch
        {
            SystemBackdrop = null;
            usesGlass = false;
        }

        PanelGlassLayer.Visibility = usesGlass ? Visibility.Visible : Visibility.Collapsed;
        PanelSolidLayer.Visibility = usesGlass ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shows <paramref name="content"/> in the panel, positioned per
    /// <see cref="PopoverPlacement"/> against <paramref name="display"/>'s working area below
    /// <paramref name="barHeightDip"/> and anchored at <paramref name="anchorLeftPx"/>.
    /// <paramref name="widthDip"/> is the requested width; it is clamped to the screen's current working-area
    /// width, and the height is taken from the content's natural height, clamped between the
    /// popover's minimum and maximum. The content is re-measured as it populates, so the window tracks its
    /// eventual size; the window is activated on first show only.
    /// </summary>
    public void ShowAt(
        DisplayInfo display,
        int barHeightDip,
        int anchorLeftPx,
        FrameworkElement content,
        double widthDip)
    {
        if (_closed)
        {
            return;
        }

        display = Jaltatec.Windows.Display.WindowsDisplayService.RefreshWorkingArea(display);
        var availableArea = PopoverPlacement.GetAvailableArea(display, barHeightDip, GapDip);
        // Zero width or height means the popover cannot fit anywhere below the bar.
        if (availableArea.Width == 0 || availableArea.Height == 0)
        {
            // The screen has no area below the bar (bar thicker than this monitor), so
            // nothing is shown. If the popover is visible, hide it; otherwise still raise
            // Hidden so the host's state resynchronizes before the user's next toggle.
            if (IsOpen)
            {
                Hide();
            }
            else
            {
                Hidden?.Invoke();
            }

            return;
        }

        // Reassign only a different element, so reopening the same widget keeps its existing
        // visual tree.
        if (!ReferenceEquals(ContentHost.Content, content))
        {
            ContentHost.Content = content;
        }

        // Clamp the panel to the screen's current working area if the
        // requested width exceeds it, so a wide popover is never clipped on smaller screens.
        var maxWidth = DpiMath.PixelsToDip(availableArea.Width, display.Dpi);
        // For example, a 480 DIP request on a 360 DIP working area gives 360.
        var width = Math.Min(widthDip, maxWidth);
        var cornerRadius = DpiMath.DipToPixels(CornerRadiusDip, display.Dpi);
        // Local to this ShowAt, so the first Resize of every show always pushes bounds, even when
        // the rect matches the previous show's.
        PixelRect? appliedBounds = null;

        // Captures width by reference, so ResizeToWidth's updates are seen by later content-driven
        // resizes.
        void Resize()
        {
            var border = PanelBorder.BorderThickness;
            // Max(0) keeps the measure width non-negative when borders exceed the clamped width.
            var contentWidth = Math.Max(0, width - border.Left - border.Right);
            var measuredHeight = PopoverLayout.MeasureHeight(
                               ContentHost,
                               new Windows.Foundation.Size(contentWidth, double.PositiveInfinity),
                               FallbackHeightDip,
                               _logger,
                               "widget popover") + border.Top + border.Bottom;
            var rect = PopoverPlacement.Place(
                availableArea,
                display.Dpi,
                width,
                Math.Clamp(measuredHeight, MinHeightDip, MaxHeightDip),
                anchorLeftPx);
            // SizeChanged can fire repeatedly with the same outcome, and this skips redundant
            // native bound updates.
            if (!appliedBounds.HasValue || rect != appliedBounds.Value)
            {
                _windowService.SetBounds(rect, cornerRadius);
                appliedBounds = rect;
            }
        }

        void ResizeToWidth(double requested)
        {
            var clamped = Math.Min(requested, maxWidth);
            // Exact comparison; a request that clamps to the current width does nothing.
            if (clamped == width)
            {
                return;
            }

            width = clamped;
            Resize();
        }

        // The native handle is configured once, before the first show; later shows reuse it.
        if (!_started)
        {
            _windowService.Configure(WindowNative.GetWindowHandle(this), noActivate: false);
        }

        // Installed before the first Resize so SizeChanged during measuring can queue a follow-up
        // resize.
        _resizeToContent = Resize;
        Resize();
        // Bounds are applied before the first Activate so the window first appears at its placed
        // size.
        if (!_started)
        {
            Activate();
            _started = true;
        }

        // Until a show completes, UpdateWidth is a no-op because this is null.
        _resizeToWidth = ResizeToWidth;
        _visible = true;
        _windowService.Show();
    }

    /// <summary>
    /// Resizes the popover horizontally (clamped to the screen's working area width)
    /// while keeping its position setup. Used when the position and content
    /// stay the same but the width changes.
    /// </summary>
    public void UpdateWidth(double widthDip) => _resizeToWidth?.Invoke(widthDip);

    private void OnContentSizeChanged(object? sender, SizeChangedEventArgs args)
    {
        // Width-only changes are ignored because the width is fixed by the caller, and at most one
        // resize is queued at a time.
        if (_resizeToContent is null || _resizeQueued || args.NewSize.Height == args.PreviousSize.Height)
        {
            return;
        }

        // Stores TryEnqueue's result, so a failed enqueue leaves the flag clear and a later size
        // change can queue again.
        _resizeQueued = DispatcherQueue.TryEnqueue(() =>
        {
            _resizeQueued = false;
            // Null-conditional because a hide between queueing and running clears the delegate.
            _resizeToContent?.Invoke();
        });
    }

    /// <summary>Hides the popover. Safe to call repeatedly or before it is first shown.</summary>
    public void Hide()
    {
        if (!_started || !_visible || _closed)
        {
            return;
        }

        _windowService.Hide();
        SetHidden();
    }

    /// <summary>
    /// Idempotent, so Hidden fires once per shown period even when Hide, Closed and Dispose
    /// overlap.
    /// </summary>
    private void SetHidden()
    {
        if (!_visible)
        {
            return;
        }

        _visible = false;
        _resizeToContent = null;
        _resizeToWidth = null;
        Hidden?.Invoke();
    }

    /// <summary>
    /// Light-dismiss the popover when the user clicks elsewhere (activation leaves this
    /// window). Clicking the anchoring bar's toggle button is the one exception — the bar
    /// registers itself via <see cref="DeferLightDismiss"/> so its own toggle hides the
    /// popover instead.
    /// </summary>
    private void OnActivated(object? sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState != WindowActivationState.Deactivated)
        {
            return;
        }

        try
        {
            // An exception from the gate is logged and the dismissal still happens.
            if (DeferLightDismiss?.Invoke() == true)
            {
                return;
            }
        }
        catch (Exception exception)
        {
            _logger.Error("Could not check widget popover dismissal.", exception);
        }

        Hide();
    }

    private void OnClosed(object? sender, WindowEventArgs args)
    {
        // Release runs first, so IsClosed is already true when Hidden fires and the host can drop
        // this instance.
        ReleaseWindowResources();
        SetHidden();
    }

    private void ReleaseWindowResources()
    {
        _closed = true;
        Activated -= OnActivated;
        Closed -= OnClosed;
        ContentHost.SizeChanged -= OnContentSizeChanged;
        ContentHost.LayoutUpdated -= OnContentLayoutUpdated;
        RootGrid.RemoveHandler(UIElement.KeyDownEvent, _keyDownHandler);
        SystemBackdrop = null;
        _appliedTheme = null;
        _appliedMaterial = null;
        _resizeToContent = null;
        _resizeToWidth = null;
        ContentHost.Content = null;
    }

    public void Dispose()
    {
        // After a native close, everything is already released, so Dispose does nothing.
        if (_closed)
        {
            return;
        }

        // OnClosed is unsubscribed here before Close, so it won't run, and SetHidden is called
        // explicitly afterwards.
        ReleaseWindowResources();
        Close();
        SetHidden();
    }
}
