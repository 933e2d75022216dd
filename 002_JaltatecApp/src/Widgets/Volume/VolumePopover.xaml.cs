/*
 * Shows the output volume, mute state and a list of audio devices, and reports user actions
 * through events instead of acting on them. UpdateVolume and UpdateDevices push outside state in,
 * while slider moves, device clicks and button clicks go out as events. _lastUserChangeTick is
 * shared by the slider handlers and UpdateVolume, so that incoming values don't pull the slider
 * away from where the user just left it.
 */
using Jaltatec_App.Icons;
using Jaltatec_App.Localization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Jaltatec.Core.Models;

namespace Jaltatec_App.Widgets.Volume;

public sealed partial class VolumePopover : UserControl
{
    /// <summary>
    /// Starts at half of long.MinValue so the hold window has already expired, and subtracting it
    /// from TickCount64 cannot overflow.
    /// </summary>
    private long _lastUserChangeTick = long.MinValue / 2;
    private IReadOnlyList<Jaltatec.Core.Models.AudioDeviceInfo>? _devices;
    private const long ExternalUpdateHoldMs = 600;

    public VolumePopover()
    {
        InitializeComponent();
        VolumeSlider.TrackStyle = (Style)Resources["VolumeTrackStyle"];
        VolumeSlider.ValueChanged += VolumeSlider_ValueChanged;
        VolumeSlider.PointerReleased += OnSliderPointerEnded;
        VolumeSlider.PointerCaptureLost += OnSliderPointerEnded;
    }

    public event Action<int>? VolumeChanged;
    public event Action? MuteRequested;
    public event Action<string>? DeviceSelected;
    public event Action? SettingsRequested;

    public void UpdateVolume(VolumeState state)
    {
        var volume = VolumeScale.ClampPercent(state.Percentage);
        ValueText.Text = state.IsMuted ? L.T("volume.muted") : VolumeScale.FormatPercent(volume, false);
        MuteIcon.Icon = VolumeScale.GetIcon(volume, state.IsMuted);
        MuteIcon.Style = (Style)Resources[state.IsMuted ? "VolumeMutedIconStyle" : "VolumeIconStyle"];
        VolumeSlider.FillStyle = (Style)Resources[state.IsMuted ? "VolumeMutedFillStyle" : "VolumeFillStyle"];
        DeviceSummaryText.Text = state.DeviceName;
        DeviceSummaryText.Visibility = string.IsNullOrWhiteSpace(state.DeviceName) ? Visibility.Collapsed : Visibility.Visible;
        // Text and icons above always follow the outside state, but the slider value is left alone
        // while dragging or within 600 ms of user input. For example, a release at tick 10000 and
        // an update at 10400 give 400 < 600, so the slider keeps the user's position.
        if (VolumeSlider.IsDragging || Environment.TickCount64 - _lastUserChangeTick < ExternalUpdateHoldMs)
        {
            return;
        }
        // Writes only when the difference is at least half a point, so 49.6 against 50 leaves the
        // slider unchanged.
        if (Math.Abs(VolumeSlider.Value - volume) >= 0.5)
        {
            VolumeSlider.Value = volume;
        }
    }

    public void UpdateDevices(IReadOnlyList<AudioDeviceInfo> devices)
    {
        // The first call always rebuilds, because _devices starts null. After that, an
        // element-by-element match with the stored list skips rebuilding the rows.
        if (_devices != null && _devices.SequenceEqual(devices))
        {
            return;
        }
        _devices = devices;
        DeviceList.Children.Clear();
        NoDevicesText.Visibility = devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var device in devices)
        {
            // Adds a divider only before the second and later rows, so dividers sit between
            // devices and never at the edges.
            if (DeviceList.Children.Count > 0)
            {
                DeviceList.Children.Add(new Border
                {
                    Style = (Style)Application.Current.Resources["JaltatecPopoverDivider"]
                });
            }
            DeviceList.Children.Add(CreateDeviceRow(device));
        }
    }

    private Button CreateDeviceRow(AudioDeviceInfo device)
    {
        // The check stays in the layout at opacity 0 for devices that aren't the default, so every
        // row keeps the same column width.
        var check = new HugeIcon
        {
            Style = (Style)Application.Current.Resources["JaltatecMenuRowCheckIconStyle"],
            Opacity = device.IsDefault ? 1 : 0
        };
        var title = new TextBlock
        {
            Text = device.Name,
            FontSize = (double)Application.Current.Resources["JaltatecSecondaryFontSize"],
            FontWeight = device.IsDefault ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        var content = new Grid { ColumnSpacing = 6 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(check, 1);
        content.Children.Add(title);
        content.Children.Add(check);
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["JaltatecMenuRow"],
            MinHeight = 36,
            Content = content,
            Tag = device.Id
        };
        ToolTipService.SetToolTip(button, device.Name);
        // Screen readers hear a formatted default-output label for the default device and the
        // plain name for the others.
        AutomationProperties.SetName(button, device.IsDefault ? L.F("volume.defaultOutput", device.Name) : device.Name);
        button.Click += DeviceButton_Click;
        return button;
    }

    private void DeviceButton_Click(object sender, RoutedEventArgs e)
    {
        // Reads back the Id stored in Tag and raises the event only when the tag is a string.
        if (sender is Button { Tag: string id })
        {
            DeviceSelected?.Invoke(id);
        }
    }

    private void OnSliderPointerEnded(object sender, PointerRoutedEventArgs e)
    {
        // Restarts the hold window when a drag ends, so the 600 ms counts from the release.
        _lastUserChangeTick = Environment.TickCount64;
    }

    private void VolumeSlider_ValueChanged(double value)
    {
        _lastUserChangeTick = Environment.TickCount64;
        // Rounds and clamps before raising the event. The label then shows the percentage even if
        // it showed the muted text before.
        var volume = VolumeScale.ClampPercent((int)Math.Round(value));
        ValueText.Text = VolumeScale.FormatPercent(volume, false);
        VolumeChanged?.Invoke(volume);
    }

    private void MuteButton_Click(object sender, RoutedEventArgs e)
    {
        MuteRequested?.Invoke();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        SettingsRequested?.Invoke();
    }
}
