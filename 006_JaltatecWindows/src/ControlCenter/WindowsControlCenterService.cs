/*
 * Opens the Windows Settings page that matches a control-center action, so the user changes the
 * setting there rather than the code changing it directly. Execute maps the action to an
 * ms-settings URI, hands it to the shell, and logs a failed launch through the injected logger
 * instead of throwing.
 */
using System.Diagnostics;
using Jaltatec.Core.Interfaces;
using Jaltatec.Core.Models;

namespace Jaltatec.Windows.ControlCenter;

public sealed class WindowsControlCenterService
{
    private readonly ILogger _logger;

    public WindowsControlCenterService(ILogger logger)
    {
        _logger = logger;
    }

    public void Execute(ControlCenterAction action)
    {
        // Actions without a settings page map to null and are ignored. Brightness, AutoRotate and
        // Project share the display page; ColorFilter opens the ease-of-access page.
        var uri = action switch
        {
            ControlCenterAction.AirplaneMode => "ms-settings:network-airplanemode",
            ControlCenterAction.Wifi => "ms-settings:network-wifi",
            ControlCenterAction.Bluetooth => "ms-settings:bluetooth",
            ControlCenterAction.DoNotDisturb => "ms-settings:quiethours",
            ControlCenterAction.NightLight => "ms-settings:nightlight",
            ControlCenterAction.ColorFilter => "ms-settings:easeofaccess",
            ControlCenterAction.Brightness => "ms-settings:display",
            ControlCenterAction.BatterySaver => "ms-settings:batterysaver",
            ControlCenterAction.NearbyDevices => "ms-settings:crossdevice",
            ControlCenterAction.MobileHotspot => "ms-settings:network-mobilehotspot",
            ControlCenterAction.AutoRotate => "ms-settings:display",
            ControlCenterAction.Project => "ms-settings:display",
            _ => null,
        };

        if (uri is null) return;

        try
        {
            // UseShellExecute must be true because an ms-settings: URI is not an executable, so
            // only the shell's protocol association can open it.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The action and URI are logged as structured fields and the exception is swallowed,
            // so a shell error never reaches the caller.
            _logger.Error(
                $"Could not open Windows settings for {action}.",
                ex,
                new Dictionary<string, object?> { ["action"] = action.ToString(), ["uri"] = uri });
        }
    }
}
