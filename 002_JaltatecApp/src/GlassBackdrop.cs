/*
 * Turns appearance settings into a WinUI element theme and an optional custom system backdrop.
 * Create returns an acrylic or Mica backdrop when the device supports it, and a null backdrop with
 * a false flag for any other material, an unsupported one or an exception. Both backdrop classes
 * create their controller when a target connects and build its configuration through
 * BuildConfiguration, so an explicit light or dark choice overrides the system theme. They rebuild
 * that configuration when the system default changes and dispose the controller on disconnect. The
 * acrylic backdrop also picks tint values by light or dark theme and popover use, and keeps an
 * input-active flag.
 */
using Jaltatec.Core.Interfaces;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System;
using Windows.UI;

namespace Jaltatec_App;

internal static class GlassBackdropFactory
{
    /// <summary>
    /// Case-insensitive; null, "system" and any unknown value give Default, which follows the
    /// inherited theme.
    /// </summary>
    public static ElementTheme ResolveElementTheme(string theme)
    {
        return (theme ?? "system").ToLowerInvariant() switch
        {
            "light" => ElementTheme.Light,
            "dark" => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
    }

    public static (SystemBackdrop? Backdrop, bool HasBackdrop) Create(
        string material,
        ElementTheme requestedTheme,
        bool isPopover,
        ILogger? logger = null)
    {
        // A null material counts as "solid"; every value other than acrylic or mica ends at the
        // final solid return.
        string normalized = (material ?? "solid").ToLowerInvariant();
        try
        {
            if (normalized == "acrylic")
            {
                // Support is checked before construction, so unsupported devices get a logged
                // warning instead of a backdrop that cannot render.
                if (DesktopAcrylicController.IsSupported())
                {
                    return (new GlassAcrylicBackdrop(
                        DesktopAcrylicKind.Thin,
                        requestedTheme,
                        isPopover), true);
                }
                logger?.Warning(
                    "DesktopAcrylic is not supported on this device; falling back to solid surface.");
                return (null, false);
            }

            if (normalized == "mica")
            {
                if (MicaController.IsSupported())
                {
                    return (new GlassMicaBackdrop(
                        MicaKind.BaseAlt,
                        requestedTheme), true);
                }
                logger?.Warning(
                    "Mica is not supported on this device; falling back to solid surface.");
                return (null, false);
            }
        }
        catch (Exception exception)
        {
            // Exceptions from the support check or construction are logged with their message and
            // fall through to the solid result.
            logger?.Warning(
                "Material " + normalized
                + " could not be initialized; using solid fallback: "
                + exception.Message);
        }

        return (null, false);
    }

    internal static SystemBackdropConfiguration BuildConfiguration(
        SystemBackdropConfiguration defaultConfig,
        ElementTheme requestedTheme)
    {
        // Only Light and Dark override; Default keeps whatever theme the system configuration
        // reports.
        SystemBackdropTheme theme = requestedTheme switch
        {
            ElementTheme.Light => SystemBackdropTheme.Light,
            ElementTheme.Dark => SystemBackdropTheme.Dark,
            _ => defaultConfig.Theme
        };
        // Input is always reported active here; the acrylic backdrop then overwrites this with its
        // own stored flag.
        return new SystemBackdropConfiguration
        {
            IsInputActive = true,
            IsHighContrast = defaultConfig.IsHighContrast,
            HighContrastBackgroundColor = defaultConfig.HighContrastBackgroundColor,
            Theme = theme
        };
    }

    internal static bool IsLightTheme(
        SystemBackdropConfiguration config,
        XamlRoot? xamlRoot)
    {
        if (config.Theme == SystemBackdropTheme.Light)
        {
            return true;
        }
        if (config.Theme == SystemBackdropTheme.Dark)
        {
            return false;
        }
        // For a Default theme the root content's actual theme decides; a null root or content that
        // is no FrameworkElement counts as dark.
        return xamlRoot?.Content is FrameworkElement element
            && element.ActualTheme == ElementTheme.Light;
    }
}

/// <summary>
/// Acrylic backdrop whose tint depends on the resolved theme and on popover use, with the
/// controller living from connect to disconnect.
/// </summary>
internal sealed class GlassAcrylicBackdrop : SystemBackdrop
{
    private readonly DesktopAcrylicKind _kind;
    private readonly ElementTheme _requestedTheme;
    private readonly bool _isPopover;
    private DesktopAcrylicController? _controller;
    private SystemBackdropConfiguration? _configuration;
    /// <summary>
    /// Starts true; a value set before connection is stored and applied when the target connects.
    /// </summary>
    private bool _isInputActive = true;

    public GlassAcrylicBackdrop(
        DesktopAcrylicKind kind,
        ElementTheme requestedTheme,
        bool isPopover)
    {
        _kind = kind;
        _requestedTheme = requestedTheme;
        _isPopover = isPopover;
    }

    internal void SetInputActive(bool active)
    {
        _isInputActive = active;
        if (_configuration != null)
        {
            // Changes the configuration object already handed to the controller, so a connected
            // backdrop picks up the new state.
            _configuration.IsInputActive = active;
        }
    }

    protected override void OnTargetConnected(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop connectedTarget,
        XamlRoot xamlRoot)
    {
        base.OnTargetConnected(connectedTarget, xamlRoot);
        // A repeated connect without a disconnect first disposes the previous controller.
        _controller?.Dispose();
        _controller = new DesktopAcrylicController
        {
            Kind = _kind
        };
        SystemBackdropConfiguration config = GlassBackdropFactory.BuildConfiguration(
            GetDefaultSystemBackdropConfiguration(connectedTarget, xamlRoot),
            _requestedTheme);
        config.IsInputActive = _isInputActive;
        _configuration = config;
        // The palette is set before the configuration and target are attached, so the first frame
        // uses the chosen tint.
        ApplyPalette(_controller, GlassBackdropFactory.IsLightTheme(config, xamlRoot), _isPopover);
        _controller.SetSystemBackdropConfiguration(config);
        _controller.AddSystemBackdropTarget(connectedTarget);
    }

    protected override void OnDefaultSystemBackdropConfigurationChanged(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop target,
        XamlRoot xamlRoot)
    {
        // Changes arriving before connect or after disconnect are ignored, as there is no
        // controller to update.
        if (_controller == null || target == null || xamlRoot == null)
        {
            return;
        }
        SystemBackdropConfiguration config = GlassBackdropFactory.BuildConfiguration(
            GetDefaultSystemBackdropConfiguration(target, xamlRoot),
            _requestedTheme);
        config.IsInputActive = _isInputActive;
        _configuration = config;
        // The palette is reapplied because a system theme change can flip a Default theme between
        // light and dark.
        ApplyPalette(_controller, GlassBackdropFactory.IsLightTheme(config, xamlRoot), _isPopover);
        _controller.SetSystemBackdropConfiguration(config);
    }

    protected override void OnTargetDisconnected(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop disconnectedTarget)
    {
        base.OnTargetDisconnected(disconnectedTarget);
        if (_controller == null)
        {
            return;
        }
        // The target is detached before disposal, and the cleared fields make later configuration
        // changes return early.
        _controller.RemoveSystemBackdropTarget(disconnectedTarget);
        _controller.Dispose();
        _controller = null;
        _configuration = null;
    }

    /// <summary>
    /// Four palettes: light ones use near-white tints and dark ones near-black, and popovers use
    /// higher opacities, e.g. light popover tint 0.42 and luminosity 0.66 against 0.28 and 0.52
    /// otherwise.
    /// </summary>
    private static void ApplyPalette(
        DesktopAcrylicController controller,
        bool isLight,
        bool isPopover)
    {
        if (isLight)
        {
            controller.TintColor = isPopover
                ? Color.FromArgb(255, 248, 248, 250)
                : Color.FromArgb(255, 244, 246, 252);
            controller.TintOpacity = isPopover ? 0.42f : 0.28f;
            controller.LuminosityOpacity = isPopover ? 0.66f : 0.52f;
            controller.FallbackColor = isPopover
                ? Color.FromArgb(255, 242, 242, 245)
                : Color.FromArgb(255, 236, 240, 246);
            return;
        }

        controller.TintColor = isPopover
            ? Color.FromArgb(255, 24, 24, 27)
            : Color.FromArgb(255, 18, 20, 28);
        controller.TintOpacity = isPopover ? 0.28f : 0.18f;
        controller.LuminosityOpacity = isPopover ? 0.54f : 0.38f;
        controller.FallbackColor = isPopover
            ? Color.FromArgb(255, 26, 26, 29)
            : Color.FromArgb(255, 22, 24, 32);
    }
}

/// <summary>
/// Mica backdrop with the same connect, change and disconnect lifecycle as the acrylic one, but no
/// palette or input-active tracking.
/// </summary>
internal sealed class GlassMicaBackdrop : SystemBackdrop
{
    private readonly MicaKind _kind;
    private readonly ElementTheme _requestedTheme;
    private MicaController? _controller;

    public GlassMicaBackdrop(MicaKind kind, ElementTheme requestedTheme)
    {
        _kind = kind;
        _requestedTheme = requestedTheme;
    }

    protected override void OnTargetConnected(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop connectedTarget,
        XamlRoot xamlRoot)
    {
        base.OnTargetConnected(connectedTarget, xamlRoot);
        // Reconnecting without a disconnect disposes the old controller first.
        _controller?.Dispose();
        _controller = new MicaController
        {
            Kind = _kind
        };
        SystemBackdropConfiguration config = GlassBackdropFactory.BuildConfiguration(
            GetDefaultSystemBackdropConfiguration(connectedTarget, xamlRoot),
            _requestedTheme);
        _controller.SetSystemBackdropConfiguration(config);
        _controller.AddSystemBackdropTarget(connectedTarget);
    }

    protected override void OnDefaultSystemBackdropConfigurationChanged(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop target,
        XamlRoot xamlRoot)
    {
        // Ignored until a controller exists, and again after disconnect clears it.
        if (_controller == null || target == null || xamlRoot == null)
        {
            return;
        }
        SystemBackdropConfiguration config = GlassBackdropFactory.BuildConfiguration(
            GetDefaultSystemBackdropConfiguration(target, xamlRoot),
            _requestedTheme);
        _controller.SetSystemBackdropConfiguration(config);
    }

    protected override void OnTargetDisconnected(
        Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop disconnectedTarget)
    {
        base.OnTargetDisconnected(disconnectedTarget);
        if (_controller == null)
        {
            return;
        }
        // The target is removed before the controller is disposed, and clearing it makes later
        // configuration changes return early.
        _controller.RemoveSystemBackdropTarget(disconnectedTarget);
        _controller.Dispose();
        _controller = null;
    }
}
