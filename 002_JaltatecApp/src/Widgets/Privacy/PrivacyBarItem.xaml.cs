/*
 * Shows a bar item that appears only while the camera or microphone is in use, with a separate
 * indicator for each. Update is the entry point: it sets visibility, then builds a tooltip and an
 * accessible name through two parallel formatters. Both formatters share FormatApps, which turns
 * an app list into a short localized phrase.
 */
using Jaltatec.Core.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using static Jaltatec_App.Localization.L;
namespace Jaltatec_App.Widgets.Privacy;

public sealed partial class PrivacyBarItem : UserControl
{
    public PrivacyBarItem()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Exposes the templated ItemButton to callers without exposing the rest of the control.
    /// </summary>
    public ButtonBase Button => ItemButton;

    public void Update(PrivacyState state)
    {
        // Collapsing the whole control when nothing is in use removes it from the bar's layout,
        // not just its indicators.
        Visibility = state.AnyInUse ? Visibility.Visible : Visibility.Collapsed;
        CameraIndicator.Visibility = state.CameraInUse ? Visibility.Visible : Visibility.Collapsed;
        MicrophoneIndicator.Visibility = state.MicrophoneInUse ? Visibility.Visible : Visibility.Collapsed;
        ToolTipService.SetToolTip(ItemButton, FormatTooltip(state));
        AutomationProperties.SetName(ItemButton, FormatAccessibleName(state));
    }

    private static string FormatTooltip(PrivacyState state)
    {
        if (!state.AnyInUse)
        {
            return Localization.L.T("privacy.title");
        }

        // When both devices are in use, the tooltip shows one line per device.
        if (state.CameraInUse && state.MicrophoneInUse)
        {
            return Localization.L.F("privacy.cameraBy", FormatApps(state.CameraApps))
                + "\n" + Localization.L.F("privacy.microphoneBy", FormatApps(state.MicrophoneApps));
        }

        return state.CameraInUse
            ? Localization.L.F("privacy.cameraBy", FormatApps(state.CameraApps))
            : Localization.L.F("privacy.microphoneBy", FormatApps(state.MicrophoneApps));
    }

    private static string FormatAccessibleName(PrivacyState state)
    {
        if (!state.AnyInUse)
        {
            return Localization.L.T("privacy.title");
        }

        if (state.CameraInUse && state.MicrophoneInUse)
        {
            // Joins with ". " instead of a newline, so the screen-reader name is read as two
            // sentences.
            return Localization.L.F("privacy.cameraBy", FormatApps(state.CameraApps))
                + ". " + Localization.L.F("privacy.microphoneBy", FormatApps(state.MicrophoneApps));
        }

        return state.CameraInUse
            ? Localization.L.F("privacy.cameraBy", FormatApps(state.CameraApps))
            : Localization.L.F("privacy.microphoneBy", FormatApps(state.MicrophoneApps));
    }

    /// <summary>
    /// An empty list yields an empty string. Beyond three apps, only the first two are named, plus
    /// the count of the rest. For five apps, that is two names and 3.
    /// </summary>
    private static string FormatApps(MetricSeries<PrivacyAppUsage> apps)
        => apps.Count switch
        {
            0 => string.Empty,
            1 => apps[0].Name,
            2 => Localization.L.F("privacy.apps.two", apps[0].Name, apps[1].Name),
            3 => Localization.L.F("privacy.apps.three", apps[0].Name, apps[1].Name, apps[2].Name),
            _ => Localization.L.F("privacy.apps.more", apps[0].Name, apps[1].Name, apps.Count - 2),
        };
}
