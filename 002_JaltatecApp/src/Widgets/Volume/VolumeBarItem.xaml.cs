/*
 * Shows a volume reading on a button as an icon, a percentage text, or both, with a tooltip that
 * gives the level or says it is muted. Update compares the incoming state with the last one it
 * applied and returns early when they are equal, so the visuals are only rebuilt for a changed
 * state.
 */
using Jaltatec_App.Localization;
using Jaltatec.Core.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Jaltatec_App.Widgets.Volume;

public sealed partial class VolumeBarItem : UserControl
{
    private VolumeState? _last;
    /// <summary>
    /// Any value other than "percent" or "icon" leaves both the icon and the text visible.
    /// </summary>
    private string _display = "both";

    public VolumeBarItem()
    {
        InitializeComponent();
    }

    public ButtonBase Button => ItemButton;

    public void SetDisplay(string display)
    {
        if (_display == display)
        {
            return;
        }

        _display = display;
        VolumeIcon.Visibility = display == "percent" ? Visibility.Collapsed : Visibility.Visible;
        VolumeText.Visibility = display == "icon" ? Visibility.Collapsed : Visibility.Visible;
    }

    public void ApplyInnerGap(double innerGap)
    {
        ContentPanel.Spacing = innerGap;
    }

    public void Update(VolumeState state)
    {
        if (Equals(_last, state))
        {
            return;
        }
        _last = state;
        // A reported 120 becomes 100 and -5 becomes 0, so the icon, text and tooltip all see the
        // same in-range value.
        var percent = Math.Clamp(state.Percentage, 0, 100);
        VolumeIcon.Icon = VolumeScale.GetIcon(percent, state.IsMuted);
        // A level of zero gets the muted style even when IsMuted is false.
        VolumeIcon.Style = (Style)Resources[state.IsMuted || percent == 0 ? "StatusIconMutedStyle" : "StatusIconNormalStyle"];
        VolumeText.Text = VolumeScale.FormatPercent(percent, state.IsMuted);
        ToolTipService.SetToolTip(ItemButton, state.IsMuted ? L.T("volume.tooltipMuted") : L.F("volume.tooltipPercent", percent));
    }
}
